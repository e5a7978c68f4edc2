/*
 * Lists counting-sheet detail rows so they can be exported. On load, elements carrying the
 * warehouse_auto_task attribute are hidden when that config value is false, and a search is run
 * right away. The search binds #stock_pd_counting_detail with the filter values from .flat_bar,
 * and the export button passes that same list to ExportListView.
 */
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;
using RaldeRix.Service;
using System.Net.Sockets;
using ZedGraph;

#pragma warning disable 109

namespace RaldeRix.Control
{	[Window(View = "stock/stock_pd/stock_pd_counting_detail_export.html",
        Title = "导出清点单明细", Style = Style.WS_OVERLAPPED,
        Width = 1366, Height = 768)]
	public class StockPdCountingDetailExportWindow : BaseWindow<object>
	{
        public StockPdCountingDetailExportWindow()
		{
		}

        protected override void OnLoad()
        {
            var task = RaldeRix.Model.Cache.Config.Get("warehouse_auto_task", false, false);
            if (task == false)
            {
                this.S("[warehouse_auto_task]").SetStyleAttr("display", "none");
            }
            this.OnClickSearch();
        }

        [Click("#btn_search")]
		private void OnClickSearch()
		{
            var cqp = this.ToQueryParam(".flat_bar", "[qp]");
            // The filter values are wrapped in a one-element object array and handed to the paged
            // binding.
            this.Q("#stock_pd_counting_detail").DbPageBind("stock_pd_counting_detail_export_query",new object[] { cqp });
        }

        [Click("#btn_export")]
        private void OnClickBtnExport()
        {
            ExportListView("#stock_pd_counting_detail", false);
        }
    }
}
