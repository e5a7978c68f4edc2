/*
 * Shows a paged list of stock alarm entries filtered by the toolbar fields and keeps it current
 * after adds, edits and imports. Each action that changes data, the modal detail dialog or the
 * import, refreshes the list only when it reports success, so the list is not rebound otherwise.
 */
using System.Collections.Generic;
using RaldeRix.Model;
using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/goods_alarm/goods_alarm_stock.html",
        Title = "警戒库存",
        Style = Style.WS_OVERLAPPED,
        Width = 400, Height = 250)]
    class GoodsAlarmStockWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }
        /************************************  查询  ************************************/
        // 查询按键
        [Click("#btn_search")]
        void OnClickSearch()
        {            
            // Collects the inputs marked [qp] inside .flat_bar into one query parameter, so the
            // search uses whatever filters are set at that moment; OnLoad calls this too, so the
            // first view uses the default filter values.
            string qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_alarm_stock_list").DbPageBind("cfg_goods_alarm_stock_query", qp);
        }

        /************************************  添加/删除  ************************************/  
        // 添加警戒货品
        [Click("#btn_add_goods_alarm_stock")]
        void OnClickAddGoodsAlarmStock()
        {
            var r = DoModal("GoodsAlarmStockDetailWindow", null);
            // The dialog is expected to return 1 when it saved something; any other result leaves
            // the list as it is.
            if (r == 1)
            {
                Q("#goods_alarm_stock_list").Xcall("refresh");
            }
        }

        // 修改警戒货品
        [Click("#btn_chg_goods_alarm_stock"), DblClickTR("#goods_alarm_stock_list")]
        void OnClickModGoodsAlarmStock()
        {
            var e = Q("#goods_alarm_stock_list > tr:checked");
            if (e == null)
            {
                Alert("请选择需要修改的货品", false, "仓储管理系统");
                return;
            }
            // The checked row's record id is passed to the detail window as its argument, so the
            // same dialog opens for that record instead of blank as in the add case.
            int rec_id = (int)e.RecId();
            var r = DoModal<GoodsAlarmStockDetailWindow, int>(null, rec_id);
            if (r == 1)
            {
                Q("#goods_alarm_stock_list").Xcall("refresh");
            }
        }


        [Click("[import_code='goods_alarm_stock'] button")]
        void OnImportGoodsAlarm(Element btn)
        {
            object r = Q("[import_code=goods_alarm_stock]").Xcall("import", 0);
            // A failed import comes back as a dictionary whose "error" entry is shown before the
            // handler stops; otherwise the result is read as a number, and 0 is treated as nothing
            // imported.
            if (r is Dictionary<string, object>)
            {
                Alert((r as Dictionary<string, object>)["error"] as string, false, "仓储管理系统");
                return;
            }
            if (r.ToInteger() == 0)
            {
                Alert("导入失败", false, "仓储管理系统");
                return;
            }
            Alert("导入成功", false, "仓储管理系统");
            Q("#goods_alarm_stock_list").Xcall("refresh");
        }
    }
}
