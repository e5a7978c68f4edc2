/*
 * Runs the expiry query page, searching on load and on the button and paging results into
 * #stock_expire_list.
 */
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service; 

namespace RaldeRix.Control
{
    /// <summary>
    /// [页面] 到期查询
    /// </summary>
    [Window(View = "stock/stock_expire/stock_expire_query.html", Title = "到期查询", Width = 1024, Height = 768, Style = Htmlayout.Style.WS_THICKFRAME)]
    class StockExpireQueryWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // If any of the four date or validity inputs is flagged invalid, the search stops with
            // a message, so no malformed filter reaches the query.
            if (Q("#date_from[invalid],#date_to[invalid],#validity_from[invalid],#validity_to[invalid]") != null)
            {
                Alert("录入数字不是有效数字", false, "旺店通WMS");
                return;
            }
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_expire_list").DbPageBind("stock_expire_query", qp);
        }
    }
}
