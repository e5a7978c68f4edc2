/*
 * Shows owner fee totals for a date range and opens detail dialogs for the row the user has
 * checked. OnLoad puts today's date into both date fields, keeps it as their defval attribute, and
 * runs a search. The search gathers every [qp] field under .flat_bar into a query string and binds
 * the pages from owner_fee_query into #owner_fee_list. Each of the three detail commands reads the
 * checked row's warehouse_id and owner_id (0 when absent) and the current date fields. It then
 * opens the order, storage or stock-in fee window modally with them.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;


namespace RaldeRix.Control
{
    [Window(View = "statistic/sta_owner_fee/owner_fee_sta.html", Title = "货主费用",
                     Style = Htmlayout.Style.WS_CAPTION
                     | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_CHILD, Width = 1024, Height = 768)]
    public class OwnerFeeStaWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {

            // Both bounds come from Session.Now in yyyy-MM-dd form, so the first search covers a
            // single day.
            String startDate = Session.Now.ToString("yyyy-MM-dd");
            String endDate = Session.Now.ToString("yyyy-MM-dd");

            Q("#start_date").SetValue(startDate).SetAttr("defval", startDate);
            Q("#end_date").SetValue(endDate).SetAttr("defval", endDate);
            // The search runs once here, so the list is filled when the window opens, using the
            // dates just set.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string queryParam = ToQueryParam(".flat_bar", "[qp]");
            Q("#owner_fee_list").DbPageBind("owner_fee_query", queryParam);
        }

        [Command("#order_fee_detail")]
        void OnStockoutFeeDetail()
        {
            Element selectedRow = Q("#owner_fee_list > tr:checked");
            // Nothing opens when no row is checked.
            if (selectedRow == null) return;
            // 发货费用明细 需要  仓库编号 ，货主编号 ，开始时间 ，结束时间 
            var ret = new Dictionary<string, object>() { { "warehouse_id", selectedRow.GetData("warehouse_id", 0) }, { "owner_id", selectedRow.GetData("owner_id", 0) }, { "start_date", Q("#start_date").GetValue() }, { "end_date", Q("#end_date").GetValue() } };
            // These four keys must match what OwnerOrderFeeStaWindow.OnLoad reads from args,
            // because it indexes each key directly.
            DoModal<OwnerOrderFeeStaWindow, Dictionary<string, object>>(null, ret);
        }

        [Command("#storage_fee_detail")]
        void OnStorageFeeDetail()
        {
            Element selectedRow = Q("#owner_fee_list > tr:checked");
            if (selectedRow == null) return;
            var ret = new Dictionary<string, object>() { { "warehouse_id", selectedRow.GetData("warehouse_id", 0) }, { "owner_id", selectedRow.GetData("owner_id", 0) }, { "start_date", Q("#start_date").GetValue() }, { "end_date", Q("#end_date").GetValue() } };
            DoModal<OwnerStorageFeeStaWindow, Dictionary<string, object>>(null, ret);
        }

        [Command("#stockin_fee_detail")]
        void OnStockinFeeDetail()
        {
            Element selectedRow = Q("#owner_fee_list > tr:checked");
            if (selectedRow == null) return;
            var ret = new Dictionary<string, object>() { { "warehouse_id", selectedRow.GetData("warehouse_id", 0) }, { "owner_id", selectedRow.GetData("owner_id", 0) }, { "start_date", Q("#start_date").GetValue() }, { "end_date", Q("#end_date").GetValue() } };
            DoModal<OwnerStockinFeeStaWindow, Dictionary<string, object>>(null, ret);
        }
    }
}
