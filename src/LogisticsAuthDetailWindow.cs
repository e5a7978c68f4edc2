/*
 * Adds or edits one logistics authorization record, where args is the record id and 0 means a new
 * record. For a positive id, OnLoad binds #auth_info to the stored record and sets an empty
 * disabled attribute on auth_type. Saving first rejects an authorization number that is already in
 * use, then updates or inserts the record. It closes with IDOK only on success, and any
 * exception's message is shown in an alert.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/logistics/logistics_auth_detail.html",
                Style = Style.WS_CAPTION | Style.WS_THICKFRAME,
                Title = "热敏授权明细", Width = 550, Height = 350)]
    class LogisticsAuthDetailWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            if (this.args > 0)
            {
                Q("#auth_info").DbBind("cfg_logistics_auth_get", this.args);
                Q("[field=auth_type]").SetAttr("disabled", string.Empty);
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            try
            {
                object objAuthNo = Q("[field=authorize_no]").GetValue();
                Row row = DB.Row("cfg_logistics_auth_get_by_no", objAuthNo);
                if (row != null)
                {
                    // A match is allowed only when it is the record being edited. For example,
                    // editing id 5 with a number that belongs to id 5 passes, but a number owned
                    // by id 7 is rejected. For a new record any match is rejected, and a negative
                    // args value passes both checks and goes on to insert.
                    if (this.args > 0 && this.args != (int)row["authorize_id"])
                    {
                        //修改的时候，原来的授权编号可以重新保存，否则提示
                        Alert("授权编号已存在");
                        return;
                    }
                    else if (this.args == 0)
                    {
                        Alert("授权编号已存在");
                        return;
                    }
                }
                if (this.args > 0)
                {
                    //修改授权码信息
                    Q("#auth_info").DbUpdate("cfg_logistics_auth_update", new Dictionary<string, object> { { "authorize_id", this.args } });
                }
                else
                {
                    Q("#auth_info").DbInsert("cfg_logistics_auth_insert");
                }
                this.EndDialog(IDOK);
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
            }

        }
    }
}
