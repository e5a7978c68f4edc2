/*
 * A window that lists stock pack details for export. Opening it runs the same search as the search
 * button: it passes the .flat_bar and [qp] selectors to ToQueryParam and binds the resulting query
 * string to a paged list. The export button exports that same list.
 */
using Htmlayout;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "stock_out/stockout_sales/export_stock_pack.html", Title = "装箱详情", Style = Style.WS_OVERLAPPEDWINDOW | Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    public class ExportStockPackWindow : BaseWindow<object>
    {
        #region Window事件
        public ExportStockPackWindow()
        {
        }

        protected override void OnLoad()
        {
            // The list starts empty until a search runs, so it is filled as soon as the window
            // opens.
            OnSearch();
        }
        #endregion

        #region 标准事件
        // 查询
        [Click("#btn_search")]
        void OnSearch()
        {
            string q = ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_pack_detail_export_list").DbPageBind("stock_pack_export_query", q);
        }
        #endregion

        void UnLoad()
        {
        }

        [Click("#btn_export")]
        void OnClickBtnExport() {
            // This reads the list that OnSearch fills, so both places must keep the same element
            // id.
            ExportListView("#stock_pack_detail_export_list", false);
        }
    }
}
