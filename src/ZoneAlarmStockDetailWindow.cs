/*
 * Dialog for adding or editing a zone alarm stock entry. Its args is the record id, and 0 means a
 * new entry. For a new entry the user picks a spec and a zone through two selection dialogs; the
 * chosen row is looked up again and copied into the form. Save checks the form in a fixed order
 * and confirms that the warehouse belongs to the owner. It then updates or inserts and ends with 1
 * on success.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/zone_alarm/zone_alarm_stock_detail.html", Title = "添加警戒库存", Width = 400, Height = 450, Style = Style.WS_THICKFRAME)]
    class ZoneAlarmStockDetailWindow : BaseWindow<int>
    {
        /// <summary>
        /// The alarm stock as loaded for an edit; save compares against it to skip a write that
        /// changes nothing.
        /// </summary>
        private decimal oldAlarmStock;

        protected override void OnLoad()
        {
            // In edit mode the spec and zone are fixed, so both selection buttons are hidden.
            if (args > 0)
            {
                Q("#zone_alarm_stock_detail").DbBind("cfg_zone_alarm_stock_get", args);
                S("#btn_sel_spec").SetStyleAttr("display", "none");
                S("#btn_sel_zone").SetStyleAttr("display", "none");
                oldAlarmStock = Q("[field=alarm_stock]").GetValue().ToDecimal();
                SetTitle("修改警戒库存");
            }
        }

        [Click("#btn_sel_spec")]
        void OnClickAddSpec()
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["single"] = 1;
            // p carries single=1 into the dialog, and spec_id is read back from p once the dialog
            // ends with 1.
            if (this.DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, p) != 1)
            {
                return;
            }
            //查询出规格信息
            Row row = DB.Row("goods_spec_get_by_spec_id", p["spec_id"]);
            
            // If the spec is not found, the form is left unchanged.
            if (row == null)
            {
                Alert("查询货品出错");
                return;
            }

            //选择捡回的结果
            Q("[field=spec_id]").SetValue(row["spec_id"]);
            Q("[field=spec_no]").SetValue(row["spec_no"]);
            Q("[field=owner_id]").SetValue(row["owner_id"]);
            Q("[field=goods_no]").SetValue(row["goods_no"]);
            Q("[field=goods_name]").SetValue(row["goods_name"]);
            Q("[field=spec_name]").SetValue(row["spec_name"]);
        }

        [Click("#btn_sel_zone")]
        void OnClickAddZone()
        {
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["single"] = 1;

            // ZoneSelectWindow, when single is set, writes zone_id into its args and ends with 1
            // once a row is checked.
            if (this.DoModal<ZoneSelectWindow, Dictionary<string, object>>(null, p) != 1)
            {
                return;
            }

            //查询出货区信息
            Row row = DB.Row("zone_detail_get", p["zone_id"]);

            if (row == null)
            {
                Alert("查询货区出错");
                return;
            }

            Q("[field=zone_id]").SetValue(row["zone_id"]);
            Q("[field=zone_no]").SetValue(row["zone_no"]);
            Q("[field=warehouse_id]").SetValue(row["warehouse_id"]);
        }

        //保存货区警戒库存
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (string.IsNullOrEmpty(Q("[field='spec_no']").StringValue))
            {
                Alert("商家编码不能为空");
                return;
            }

            if (Q("#owner_list").IntegerValue == 0)
            {
                Alert("请选择货主");
                return;
            }

            if (string.IsNullOrEmpty(Q("[field='zone_no']").StringValue))
            {
                Alert("货区编号不能为空");
                return;
            }

            if (Q("#warehouse_list").IntegerValue == 0)
            {
                Alert("请选择仓库");
                return;
            }

            // Trim makes a value of only spaces count as empty.
            if (string.IsNullOrEmpty(Q("[field='alarm_stock']").StringValue.Trim()))
            {
                Alert("警戒库存不能为空");
                return;
            }
            // A field carrying the invalid attribute holds a value the view rejected as a number.
            if (Q("[field='alarm_stock'][invalid]") != null)
            {
                Alert("警戒库存数字不合法!");
                return;
            }
            decimal alarmStock = Q("[field=alarm_stock]").GetValue().ToDecimal();
            // Zero is rejected, so a saved entry always has a nonzero alarm stock.
            if (alarmStock == 0)
            {
                Alert("警戒库存不能为0!");
                return;
            }

            // If no row exists for this warehouse and owner pair, the warehouse is not one of the
            // owner's.
            Row row = DB.Row("cfg_owner_warehouse_get", Q("#warehouse_list").IntegerValue, Q("[field=owner_id]").IntegerValue);
            if (row == null)
            {
                Alert("仓库不属于该货主");
                return;
            }

            // An edit with the same alarm stock, for example 10 loaded and 10 saved, ends with 2
            // and writes nothing. ZoneAlarmStockWindow refreshes only on 1.
            if (args > 0 && alarmStock == oldAlarmStock)
            {
                EndDialog(2);
                return;
            }
            try
            {
                if (args > 0)
                {//修改
                    int id = args;
                    Q("#zone_alarm_stock_detail").DbUpdate("cfg_zone_alarm_stock_update", id, alarmStock);
                }
                else
                {//插入 
                    Q("#zone_alarm_stock_detail").DbInsert("cfg_zone_alarm_stock_insert");
                }
            }
            catch (DbException ex)
            {
                // A clash on IX_cfg_zone_alarm_stock_spec_id is shown as an existing alarm stock
                // for this goods in this zone. The dialog stays open.
                ShowException(ex, new Dictionary<string, string>() { { "IX_cfg_zone_alarm_stock_spec_id", "货品此货区的警戒库存已存在！" } });
                return;
            }
            if (args > 0)
            {
                Alert("修改成功");
            }
            else
            {
                Alert("添加成功");
            }

            EndDialog(1);
        }
    }
}
