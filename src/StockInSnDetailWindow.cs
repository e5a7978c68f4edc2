/*
 * Shows the SN code details of stock-in orders in a paged list, loaded once on open and again on
 * each search click, filtered by the [qp] fields of the .flat_bar toolbar.
 */
using System.Collections.Generic;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "stock_in/stockin_sn_detail.html", Title = "入库sn码明细", Style = Style.WS_THICKFRAME | Style.WS_CAPTION, Width = 700, Height = 350)]
    class StockInSnDetailWindow : BaseWindow<Dictionary<string, object>>
    {

        protected override void OnLoad()
        {
            OnClickSearch();
        }
        
        [Click("#btn_search")]//查询
        private void OnClickSearch()
        {
            string where = ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_sn_detail_list").DbPageBind("stockin_order_detail_sn_query", where);
        }

    }
}
