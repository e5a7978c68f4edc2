/*
 * Main screen for zone alarm stock entries. It has a paged list searched from the .flat_bar [qp]
 * fields and a bottom log tab bound to the checked entry. It also has actions to add, edit, delete
 * and import entries. Add and edit both open ZoneAlarmStockDetailWindow, passing 0 or the row id,
 * and refresh the list only when that dialog ends with 1.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/zone_alarm/zone_alarm_stock.html", Title = "货区警戒库存", Width = 400, Height = 250)]
    class ZoneAlarmStockWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q("#zone_alarm_log_list").Xcall("attach", "zone_alarm_log_search");
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#zone_alarm_stock_list").DbPageBind("cfg_zone_alarm_stock_query", qp);
        }

        [ClickTR("#zone_alarm_stock_list")]
        void OnClickTrGoodsBoxcodeList()
        {
            Element e = Q("#zone_alarm_stock_list > tr:checked");
            if (e == null)
            {
                return;
            }
            // RecId is cast to int to match OnBindTab's recId parameter.
            BindTab("#bottom_tabs", OnBindTab, (int)e.RecId());
        }

        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            // A tab switch binds again from the checked row; with no row checked, nothing is
            // bound.
            OnClickTrGoodsBoxcodeList();
        }

        void OnBindTab(string name, Element el, int recId)
        {
            switch (name)
            {
                // Only the log tab has content to bind.
                case "zone_alarm_log":
                    el.Q("#zone_alarm_log_list").DbBind("zone_alarm_log_search", recId);
                    break;
            }
        }

        [Click("#btn_add_zone_alarm_stock")]
        void OnClickAddZoneAlarmStock()
        {
            // Passing 0 puts the detail dialog in add mode.
            int status = this.DoModal<ZoneAlarmStockDetailWindow, int>(null, 0);
            if (status == 1)
            {   //添加后，刷新父窗口 
                Q("#zone_alarm_stock_list").Xcall("refresh");
            }
        }

        [Click("#btn_delete")]
        void OnClickDeleteZoneAlarmStock()
        {
            List<long> recIds = Q("#zone_alarm_stock_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {   //没有选中，提示选中后再删除 
                Alert("请选择要删除的记录");
                return;
            }
            if (!Confirm("是否删除警戒库存记录？"))
            {
                return;
            }
            // ImportArray's returned string is the delete's argument. There is no success message,
            // only the refresh.
            string ids = DB.ImportArray(recIds);
            DB.Exec("cfg_zone_alarm_stock_delete", ids);
            Q("#zone_alarm_stock_list").Xcall("refresh");
        }

        [Click("#btn_chg_zone_alarm_stock"), DblClickTR("#zone_alarm_stock_list")]
        void OnClickModGoodsAlarmStock()
        {
            Element e = Q("#zone_alarm_stock_list > tr:checked");
            if (e == null)
            {
                Alert("请选择需要修改的货区");
                return;
            }
            int recId = (int)e.RecId();
            // The row id puts the detail dialog in edit mode. A result of 2, meaning nothing
            // changed, skips the refresh.
            int status = this.DoModal<ZoneAlarmStockDetailWindow, int>(null, recId);
            if (status == 1)
            {   //修改后，刷新父窗口 
                Q("#zone_alarm_stock_list").Xcall("refresh");
            }
        }

        [Click("[import_code='zone_alarm_stock'] button")]
        void OnImportZoneAlarm(Element btn)
        {
            // The import control returns either a dictionary carrying an "error" message or a
            // value that ToInteger reads as 0 on failure.
            object result = Q("[import_code=zone_alarm_stock]").Xcall("import", 0);
            if (result is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)result)["error"]);
                return;
            }

            if ((result as object).ToInteger() == 0)
            {
                Alert("导入失败");
                return;
            }

            Q("#zone_alarm_stock_list").Xcall("refresh");
        }
    }
}
