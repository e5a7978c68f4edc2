/*
 * Two query windows follow one pattern. On load, each puts today's date (from Session.Now, as
 * yyyy-MM-dd) into the #consign_from and #consign_to inputs and then runs its search. The search
 * collects the "[qp]" inputs under ".flat_bar" into a parameter string and binds a named paged
 * database query to the window's list. The windows differ only in their view, list element and
 * query name.
 */
using System;
using CommonUtil;
using Htmlayout;
using RaldeRix.Service;
using ZedGraph;

namespace RaldeRix.Control
{
    [Window(View = "consume/consume_stockin_collect.html", Title = "耗材入库汇总账",
    Style = Style.WS_THICKFRAME |
                Style.WS_MINIMIZEBOX |
                Style.WS_MAXIMIZEBOX |
                Style.WS_CAPTION,
        Width = 900, Height = 600)]
    public class ConsumeStockInCollectWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            string consignFrom = Session.Now.ToString("yyyy-MM-dd");
            // The date is written both as the input's value and as its "defval" attribute, so the
            // value and the recorded default start out equal.
            Q("#consign_from").SetValue(consignFrom, true).SetAttr("defval", consignFrom, true);
            string consignTo = Session.Now.ToString("yyyy-MM-dd");
            Q("#consign_to").SetValue(consignTo, true).SetAttr("defval", consignTo, true);
            // The search runs at the end of OnLoad, after the dates are set, so the first query
            // already carries today's range instead of empty inputs.
            OnClickSearch();
        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Only elements matching "[qp]" inside ".flat_bar" go into the parameter string.
            string param = ToQueryParam(".flat_bar", "[qp]");
            Q("#consume_stock_in_collect_list").DbPageBind("consume_stock_in_collect_query", param);
        }
    }
    [Window(View = "consume/consume_stockin_collect_detail.html", Title = "耗材入库明细账",
    Style = Style.WS_THICKFRAME |
                Style.WS_MINIMIZEBOX |
                Style.WS_MAXIMIZEBOX |
                Style.WS_CAPTION,
        Width = 900, Height = 600)]
    public class ConsumeStockInCollectDetailWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            string consignFrom = Session.Now.ToString("yyyy-MM-dd");
            Q("#consign_from").SetValue(consignFrom, true).SetAttr("defval", consignFrom, true);
            string consignTo = Session.Now.ToString("yyyy-MM-dd");
            Q("#consign_to").SetValue(consignTo, true).SetAttr("defval", consignTo, true);
            // As in the collect window, the dates must be set before this first search runs.
            OnClickSearch();
        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string param = ToQueryParam(".flat_bar", "[qp]");
            Q("#consume_stock_in_collect_detail_list").DbPageBind("consume_stock_in_collect_detail_query", param);
        }
    }


}
