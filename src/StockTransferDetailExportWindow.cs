/*
 * Lists transfer-order detail rows for export. Every search re-reads six spec property names from
 * config. Each name is written into the #prop1 to #prop6 header cells and into a header map. The
 * map and the filter-bar parameters are then bound to the list together. A focus handler fills
 * delay-filled search fields, and export writes the bound list.
 */
using Htmlayout;
using CommonUtil;
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
	[Window(
		View = "stock/stock_transfer/stock_transfer_detail_export.html",
		Title = "导出调拨单明细",
		Style = Style.WS_THICKFRAME | Style.WS_MINIMIZE | Style.WS_MAXIMIZE | Style.WS_OVERLAPPEDWINDOW | Style.WS_POPUPWINDOW,
		Width = 1366,
		Height = 768)]
	class StockTransferDetailExportWindow : BaseWindow<Object>
	{
		Dictionary<string, string> specCustHeaders;

		public StockTransferDetailExportWindow() : base()
		{
		}

		protected override void OnLoad()
		{
			OnSearch();

		}

		[Click("#btn_search")]
		void OnSearch()
		{
			var queryParam = this.ToQueryParam(".flat_bar", "[qp]");

			// The map is rebuilt on each search, so a config change shows up without reopening the
			// window.
			specCustHeaders = new Dictionary<string, string>();
			for (int i=1; i <= 6; i++)
			{
				Q("#prop" + i).SetText(Cache.GetCfg("goods_spec_prop" + i, string.Empty), true);
				specCustHeaders["prop" + i] = Cache.GetCfg("goods_spec_prop" + i, string.Empty);
			}
			Q("#stock_transfer_detail_list").DbPageBind2("stock_transfer_detail_export",new object[]{ specCustHeaders, queryParam});
		}

		[GotFocus(".more_search [delay_fill]")]
		void OnLoadSpecProp(Element e)
		{
			// The fill argument is 20 plus the element's src attribute, which defaults to 0. For
			// example, src="3" gives 23.
			e.FillDelay(new Object[]{20 + e.AttrInt("src", 0)});
		}
		
		[Click("#btn_export")]
		void OnClickBtnExport()
		{
			this.ExportListView("#stock_transfer_detail_list", false);
		}
	}
}
