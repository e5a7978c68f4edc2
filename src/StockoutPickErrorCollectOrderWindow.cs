/*
 * Window listing stock-out orders with pick errors over a registration date range, defaulting to
 * the start of the day three months back through the end of today and querying once on load.
 */
using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stockout_pick_error_collect_order.html",
        Title = "拣货出错单据汇总",
        Style = Style.WS_BORDER,
        Width = 700,
        Height = 350)]
    class StockoutPickErrorCollectOrderWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q("#order_list").Xcall("attach", "stockout_pick_error_collect_order_query");
            var from = System.DateTime.Now.AddMonths(-3).ToString("yyyy-MM-dd 00:00:00");
            Q("[qp='register_from']").SetValue(from, true).SetAttr("defval", from, true);
            var to = System.DateTime.Now.ToString("yyyy-MM-dd 23:59:59");
            Q("[qp='register_to']").SetValue(to, true).SetAttr("defval", to, true);
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            // When both bounds read as the all-zero date, the default range is restored before
            // querying; a single zero bound is sent as it is.
            if (Q("[qp='register_to']").StringValue == "0000-00-00 00:00:00" && Q("[qp='register_from']").StringValue == "0000-00-00 00:00:00")
            {
                Q("[qp='register_to']").SetValue(System.DateTime.Now.ToString("yyyy-MM-dd 23:59:59"), true);
                Q("[qp='register_from']").SetValue(System.DateTime.Now.AddMonths(-3).ToString("yyyy-MM-dd 00:00:00"), true);
            }
            // Parameters come from every [qp] element inside .flat_bar, and the list is filled one
            // page at a time.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#order_list").DbPageBind("stockout_pick_error_collect_order_query", param);

        }
    }
}
