/*
 * Shows a popup list of packing records by order: on load and on each search click, the .flat_bar
 * inputs marked [qp] become the query parameter for the paged stock_pack_export_by_orders_query
 * binding, and the export button passes that list to ExportListView.
 */
using System;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/export_stock_pack_by_orders.html",
        Title = "装箱单",
        Style = Style.WS_POPUPWINDOW | Style.WS_CAPTION | Style.WS_THICKFRAME,
        Width = 1024, Height = 768)]
    public class ExportStockPackByOrderWindow : BaseWindow<System.Collections.Generic.Dictionary<string, object>>
    {
        public ExportStockPackByOrderWindow()
        {
        }

        protected override void OnLoad()
        {
            // Searching on load fills the list before the user touches any filter.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            String param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_pack_export_by_orders_list").DbPageBind("stock_pack_export_by_orders_query", param);
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            ExportListView("#stock_pack_export_by_orders_list",false);
        }
    }
}
