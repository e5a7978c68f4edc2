/*
 * Runs a popup dialog that adds or edits one goods alarm-stock record, where args is the record id
 * and any value above 0 means edit mode. On load it fills the position-type list and, in edit
 * mode, binds the stored record and hides the spec picker so the spec cannot change. In add mode
 * the picker opens a single-choice spec selector and copies the chosen spec's fields into the
 * form. Save checks the numbers, then inserts or updates through the form binding and closes with
 * 1 on success.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/goods_alarm/goods_alarm_stock_detail.html", Title = "添加警戒库存", Style = Style.WS_POPUPWINDOW, Width = 400, Height = 450)]
    class GoodsAlarmStockDetailWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            Q("#position_type").DbBindSelect("cfg_warehouse_position_type", false);
            // Any args of 0 or less is add mode, so the form starts empty and the title stays as
            // declared.
            if (args > 0)
            {
                Q("#goods_alarm_stock_detail").DbBind("cfg_goods_alarm_stock_get", args);
                S("#btn_sel_spec").SetStyleAttr("display", "none");
                SetTitle("修改警戒库存");
            }
        }

        [Click("#btn_sel_spec")]
        private void OnClickAddSpec()
        {
            var kv = new Dictionary<string, object>();
            // The selector is asked for a single spec, and the chosen id is read back from this
            // same kv dictionary under "spec_id".
            kv["single"] = 1;
            if (DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, kv) != 1)
            {
                return;
            }

            // The form shows only what the selector returned, so the full spec row is fetched to
            // fill the number, owner and goods name fields.
            var row = DB.Row("goods_spec_get_by_spec_id", kv["spec_id"]);
            if (row == null)
            {
                Alert("查询货品出错");
                return;
            }
            Q("[field=spec_id]").SetValue(row["spec_id"]);
            Q("[field=spec_no]").SetValue(row["spec_no"]);
            Q("[field=owner_id]").SetValue(row["owner_id"]);
            Q("[field=goods_no]").SetValue(row["goods_no"]);
            Q("[field=goods_name]").SetValue(row["goods_name"]);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Fields already flagged invalid by the view's edit validation stop the save before
            // any conversion to decimal.
            if (Q("#goods_alarm_stock_detail").Q("edit[field=\"max_stock\"][invalid],edit[field=\"alarm_stock\"][invalid]") != null)
            {
                Alert("录入数字不合法!");
                return;
            }
            decimal alarmStock = Q("[field=alarm_stock]").GetValue().ToDecimal();
            decimal maxStock = Q("[field=max_stock]").GetValue().ToDecimal();
            if (alarmStock == 0)
            {
                Alert("警戒库存不能为0!");
                return;
            }
            // A max stock of 0 means no upper limit: alarm 5 with max 0 passes, while alarm 5 with
            // max 3 is rejected.
            if (maxStock != 0 && alarmStock > maxStock)
            {
                Alert("货位最大库存不能小于警戒库存!");
                return;
            }
            try
            {
                if (args > 0)
                {
                    Q("#goods_alarm_stock_detail").DbUpdate("cfg_goods_alarm_stock_update", args);
                }
                else
                {
                    Q("#goods_alarm_stock_detail").DbInsert("cfg_goods_alarm_stock_insert");
                }
            }
            catch (DbException dbe)
            {
                // A unique-index violation on the spec is shown as the duplicate message instead
                // of the raw database error.
                ShowException(dbe, new Dictionary<string, string>{
                    {"IX_cfg_goods_alarm_stock_spec_id","货品的此货位类型警戒库存已存在！"}
                });
                return;
            }
            EndDialog(1);
        }
    }
}
