/*
 * Shows a paged list of defect-transfer detail rows, filtered by the [qp] inputs in the filter
 * bar. The search runs on load and on the search button, and the export button exports the list as
 * it is currently shown.
 */
using System;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
	[Window(View = "stock/stock_spec_defect_transfer/export_defect_detail.html",
		Title = "正残转换单详情",
		Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME,
		Width = 1024, Height = 768)]
	public class ExportDefectTransferDetailWindow : BaseWindow<Object>
	{

		protected override void OnLoad() 
        {
            
            OnSearch();
        }

		[Click("#btn_search")]
		private void OnSearch()
		{
		  string qp = ToQueryParam(".flat_bar", "[qp]");
		  Q("#defect_detail_export_list").DbPageBind("stock_defect_export_query", qp);
		}
		private void UnLoad()
        { 
        
        }

		[Click("#btn_export")]
		void OnClickBtnExport()
		{
		  ExportListView("#defect_detail_export_list", false);
		}
		
	}
}
