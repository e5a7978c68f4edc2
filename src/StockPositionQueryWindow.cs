/*
 * Lists stock by warehouse position: on load and on each search click, it turns the [qp] inputs in
 * the .flat_bar toolbar into query parameters and page-binds the list.
 */
using Htmlayout;
namespace RaldeRix.Control
{
    [Window(View = "stock/stock_position/stock_position_query.html", Title = "货位库存管理", Style = Style.WS_OVERLAPPEDWINDOW, Width = 1024, Height = 768)]
    class StockPositionQueryWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var condition = ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_position_list").DbPageBind("stock_position_query", condition);
        }
    }
}
