/*
 * Shows barcode print records in a paged list. Loading the window runs the same handler as the
 * search button, so the list opens already filled from the toolbar's current [qp] filter fields
 * through barcode_print_record_get.
 */
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(
       Title = "打印记录",
       View = "stock/stock_barcode_print/stock_barcode_print_record.html",
       Style = Style.WS_THICKFRAME | Style.WS_SYSMENU | Style.WS_MINIMIZE,
       Width = 960,
       Height = 640)]
    partial class BarcodePrintRecordWindow : BaseWindow<object>
    {
        public BarcodePrintRecordWindow()
        { }

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        /// <summary>
        /// 查询打印记录
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            string queryParama = ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbPageBind("barcode_print_record_get", queryParama);
        }
    }
}
