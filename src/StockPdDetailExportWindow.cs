/*
 * Lists stock-count detail rows for export. On load, it hides the [warehouse_auto_task] controls
 * unless that config is on, then searches once. Each search first rejects an invalid yk_from or
 * yk_to quantity bound, then binds the list from the filter bar. Export writes the currently bound
 * list.
 */
using Htmlayout;
using CommonUtil;
using System;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(
		View = "stock/stock_pd/stock_pd_detail_export.html",
        Title = "导出盘点单明细",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZE | Style.WS_MAXIMIZE | Style.WS_OVERLAPPEDWINDOW | Style.WS_POPUPWINDOW,
		Width = 1366,
		Height = 768)]
    public class StockPdDetailExportWindow : BaseWindow<Object>
	{
        public StockPdDetailExportWindow():base()
        {
        }

        protected override void OnLoad()
        {
            // If the config value is absent, it reads as false, and the automatic-task controls
            // are hidden.
            var warehouseAutoTask = Cache.Config.Get("warehouse_auto_task", false, false);
            if (!warehouseAutoTask)
            {
                S("[warehouse_auto_task]").SetStyleAttr("display", "none");
            }

            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // An invalid bound is cleared and unflagged so the field is reset. An alert is shown
            // and the search stops without rebinding. yk_from is checked first, so one click
            // reports at most one bad bound.
            if (Q("#yk_from[invalid]") != null)
            {
                Q("#yk_from").SetValue(String.Empty, true).RemoveAttr("invalid", true);
                this.Alert("数量不合法，请重新输入！", false, "仓易WMS");
                return;
            }
            if (Q("#yk_to[invalid]") != null)
            {
                Q("#yk_to").SetValue(String.Empty, true).RemoveAttr("invalid", true);
                this.Alert("数量不合法，请重新输入！", false, "仓易WMS");
                return;
            }
			
			// Both bounds have passed at this point. An empty bound is read like any other filter
			// value.
			var queryParam = this.ToQueryParam( ".flat_bar","[qp]");
			Q("#stock_pd_detail").DbPageBind("stock_pd_detail_export_query", new object[]{queryParam});
        }

        [Click("#btn_export")]
        private void OnClickBtnExport()
        {
            ExportListView("#stock_pd_detail", false);
        }
    }
}
