/*
 * Shows electronic waybill sync records page by page and lets the user mark checked rows as synced
 * or queue them for another sync. Both actions walk the checked rows, check bill_type and
 * logistics_type, and collect each row's stockout id, logistics type and waybill number. A single
 * unsupported row stops the whole action. The collected list goes to sys_import_tmp before the
 * matching procedure runs, and the selected rows are then refreshed.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// [页面] 电子面单同步
    /// </summary>
    [Window(Title = "电子面单同步", View = "stock_out/stockout_sales/stockout_eorder/stock_syn_logistics.html", Style = Htmlayout.Style.WS_THICKFRAME, Width = 900, Height = 700)]
    class StockSynLogisticsWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#trade_list").DbPageBind("stock_logistics_sync_query", qp);
        }

        [Command("#mnu_li_set_sync_ok")]
        void OnCmdSetSyncSucc()
        {
            bool is_succ = true;
            string error_msg = string.Empty;
            List<object> detailParams = new List<object>();
            Q("#trade_list").ForEach((Htmlayout.Element element) =>
            {
                int bill_type = element.GetData("bill_type", 0);
                int logistic_id = element.GetData("logistics_type", 0);
                // Rows pass only with bill_type 1 and logistics_type 3, 4, 5 or 1311; any other
                // row sets is_succ to false.
                if (bill_type != 1 || (logistic_id != 3 && logistic_id != 4 && logistic_id != 5 && logistic_id != 1311))
                {
                    error_msg = "韵达,云栈,顺丰,保税区的不支持设置同步成功";
                    is_succ = false;
                }
                // Each entry is stockout id, carrier type and waybill number.
                detailParams.Add(new object[] { element.GetData("stockout_id", 0), element.GetData("logistics_type", 0), element.Field("logistics_no").GetValue() });
            }, ":root > tr:checked:not(.header)");
            if (!is_succ)
            {
                Alert(error_msg, false, "旺店通WMS");
                return;
            }
            // The serialized list is stored first, because the procedure that follows is called
            // with no rows of its own.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            DB.Exec("stockout_logistics_setsync_succ");
            RefreshSelectedTrades();
        }

        [Command("#mnu_li_resync")]
        void OnCmdReSync()
        {
            bool is_succ = true;
            string error_msg = string.Empty;
            List<object> detailParams = new List<object>();
            Q("#trade_list").ForEach((Htmlayout.Element element) =>
            {
                int bill_type = element.GetData("bill_type", 0);
                int logistic_id = element.GetData("logistics_type", 0);
                // Uses the same rule as marking synced. Here the return skips adding the failing
                // row, and is_succ still stops the whole action.
                if (bill_type != 1 || (logistic_id != 3 && logistic_id != 4 && logistic_id != 5 && logistic_id != 1311))
                {
                    error_msg = "韵达,云栈,顺丰,保税区的不支持重新同步";
                    is_succ = false;
                    return;
                }
                detailParams.Add(new object[] { element.GetData("stockout_id", 0), element.GetData("logistics_type", 0), element.Field("logistics_no").GetValue() });
            }, "tr:checked:not(.header)");

            if (!is_succ)
            {
                Alert(error_msg, false, "旺店通WMS");
                return;
            }
            // Each entry goes into the JSON as a three-item array, in the order stockout id,
            // logistics type, waybill number.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            DB.Exec("stockout_logistics_resync");
            RefreshSelectedTrades();
        }
        void RefreshSelectedTrades()
        {
            // Refreshes the selected rows of #trade_list after either action, with rec_id as the
            // key.
            RebindSelected("#trade_list", "stock_logistics_sync_cur_select", "rec_id", "stock_logistics_sync_query");
        }
    }
}
