/*
 * Child popup listing shortage rows. On load it attaches the list to sales_trade_lack_query and
 * runs one search. Each search click rebinds the paged list from the flat bar's [qp] filters.
 */
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "orders/sales/goods_gather.html", Title = "缺货汇总", Style = Style.WS_CHILD | Style.WS_POPUP, Width = 1024, Height = 768)]
    class GoodsGatherWindow : BaseWindow<object>
    {
        public GoodsGatherWindow() {}
        protected override void OnLoad()
        {
            Q("#goods_gather_list").Xcall("attach", "sales_trade_lack_query");
            OnClickSearch();
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            string query = ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_gather_list").DbPageBind("sales_trade_lack_query", query);
        }
    }
}
