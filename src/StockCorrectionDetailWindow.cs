/*
 * Shows a paged, read-only list of stock correction detail rows in a popup window, loading it once
 * when the window opens and again on every search click.
 */
using Htmlayout;
using RaldeRix.Model;
namespace RaldeRix.Control
{
    [Window(Title = "纠错单明细", View = "stock/stock_correction/stock_correction_detail.html", Style = Style.WS_CAPTION | Style.WS_POPUPWINDOW, Width = 960, Height = 640)]
    internal class StockCorrectionDetailWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();       
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Gathers the inputs marked qp inside the .flat_bar toolbar into one query string for
            // the paged query.
            string queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_correction_detail_list").DbPageBind("stock_correction_detail_query", queryParam);
        }
    }
}
