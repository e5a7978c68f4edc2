/*
 * Shows the signed-in user's batch policies in a checkbox list and saves the changed ticks. On
 * load, the employee field is filled with Session.UID() and disabled, so the list is tied to that
 * user. On save, each changed row becomes a [rec_id, 0/1] pair. The pairs are sent as a JSON array
 * through sys_import_tmp, and then the update procedure runs.
 */
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using System;
using System.Collections.Generic;


namespace RaldeRix.Control
{
    [Window(View = "setting/personal/personal_batch_policy.html", Title = "我的批次策略",
       Style = Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_DLGFRAME,
       Width = 900, Height = 600)]
    class PersonalBatchPolicyWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q("#employee_id").SetValue(Session.UID()).
                SetState(ElementState.STATE_DISABLED, 0, true);
            Q("#batch_policy_list").DbBind("cfg_batch_policy_by_employee");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            List<object> tempArr = new List<object>();
            // The selector keeps only rows marked changed, skipping the header and filter rows. A
            // ticked row with rec_id 7 becomes [7, 1]; an unticked one becomes [7, 0].
            Q("#batch_policy_list").ForEach(e =>
            {

                bool flag = e.Field("checked").BoolValue;
                if (flag)
                {
                    tempArr.Add(new object[] { e.GetData("rec_id", 0), 1 });
                }
                else
                {
                    tempArr.Add(new object[] { e.GetData("rec_id", 0), 0 });
                }

            }, "tr[changed]:not(.header):not(.lv_filter)");
            try
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(tempArr));
                // The update gets no arguments of its own, so the rows reach it only through the
                // sys_import_tmp call just before it.
                DB.Exec("cfg_employee_batch_policy_update");
            }
            catch (Exception e)
            {
                this.Alert(e.Message);
                return;
            }
            this.Alert("保存成功！");
            Q("#batch_policy_list").Xcall("refresh");
        }

    }

}
