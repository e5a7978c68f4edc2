/*
 * Shows a paged, filterable list of purchase order details. It searches once on load, rebinds from
 * the .flat_bar filters on each search click, and exports whatever the list holds when the export
 * button is pressed.
 */
using System;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "orders/purchase/export_purchase_detail.html", Title = "采购单详情", Style = Style.WS_CAPTION | Style.WS_SYSMENU, Width = 1024, Height = 768)]
    public class ExportPurchaseOrderDetailWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar");
            Q("#purchase_detail_export_list").DbPageBind("purchase_export_query", queryParam);
        }

        [Click("#btn_export")]
        void OnClickBtnExport()
        {
            ExportListView("#purchase_detail_export_list");
        }
    }
}
