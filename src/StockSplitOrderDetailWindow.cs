/*
 * Read-only view of one pack's detail lines. The pack id passed as args is kept and sent together
 * with the filter bar's [qp] inputs on every search, including the one run on load.
 */
using System;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "stock_out/stockout_sales/stockout_split_order_detail.html"
        , Title = "装箱单详情", Width = 800, Height = 600,
        Style = Style.WS_DLGFRAME)]
    public class StockSplitOrderDetailWindow : BaseWindow<long>
    {
        private long packId = 0;
        protected override void OnLoad()
        {
            this.packId = args;
            this.OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            String sql = ToQueryParam(".flat_bar", "[qp]");
            this.Q("#stockout_split_pack_detail").DbBind("stockout_split_pack_detail_query", sql, packId);
        }
    }
}
