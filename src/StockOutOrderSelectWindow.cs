/*
 * Dialog for picking one stock-out order: the optional "type" argument presets the source order
 * type, then locks it together with the status filter, before the first search. Clicking a row
 * binds its detail tab. OK or double-click copies the chosen row's fields into args and ends the
 * dialog with 1, and the caller reads them from that dictionary.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
	[Window(View = "stock_out/stockout_unsales/stockout_select.html", Title = "选择出库单", Style = Style.WS_OVERLAPPEDWINDOW, Width = 960, Height = 640)]
	class StockOutOrderSelectWindow : BaseWindow<Dictionary<string, object>>
	{
		protected override void OnLoad()
		{
			if (args.ContainsKey("type"))
			{
				switch (args["type"].ToInteger())
				{
					case 2: Q("[qp='src_order_type']").SetValue(6, true); break;//调拨单
					case 3: Q("[qp='src_order_type']").SetValue(3, true); break;//盘点单
					case 4: Q("[qp='src_order_type']").SetValue(8, true); break;//采购&验收单
					// Any other type leaves the source filter at its default but still locks it
					// and the status filter below.
					default: break;
				}

				Q("[qp='src_order_type']").SetState(ElementState.STATE_DISABLED, 0, true);
				Q("[qp='status']").SetValue(55, true);
				Q("[qp='status']").SetState(ElementState.STATE_DISABLED, 0, true);
			}
			Q("#stockout_order_detail_list").Xcall("attach", "stockout_order_detail_get_by_stockoutid");
			OnClickSearch();
		}
		
		[Click("#btn_search")]
		void OnClickSearch()
		{
			string qp = ToQueryParam(".flat_bar", "[qp]");
			Q("#stockout_order_list").DbPageBind("stockout_order_unsales_query", qp);
		}

        [ClickTR("#stockout_order_list")]
        void OnClickStockOrderList()
        {
			var tr = Q("#stockout_order_list>tr:checked");
			if (tr == null) return;
			var stockoutId = tr.RecId();
			var SrcOrderId = tr.GetData("src_order_id", 0);
			// The source order id is passed on for the shared BindTab signature; the only tab
			// handled uses just the stock-out id.
			BindTab("#bottom_tabs", OnBindTab,stockoutId, SrcOrderId);
		}       

		[Expanded("#bottom_tabs")]
		void OnBottomTabsSwitch()
		{
			OnClickStockOrderList();
		}

		void OnBindTab(string name, Htmlayout.Element el, long stockoutId,long SrcOrderId)
		{
			switch (name)
			{
				case "stockout_order_detail":
					el.Q("#stockout_order_detail_list").DbBind("stockout_order_detail_get_by_stockoutid", stockoutId);
					break;
			}
		}
		
		[Click("#btn_ok")]
        [DblClickTR("#stockout_order_list")]
        void OnSelectedDClick()
        {
			// Header rows are excluded, so only a real order row can be picked; with none checked
			// the dialog stays open.
			var tr = Q("#stockout_order_list > tr:checked:not(.header)");
			if (tr == null) return;
			var args = this.args;
            args["orderId"] = tr.RecId();
            args["ownerId"] = tr.GetData("owner_id", 0);
            args["stockoutNo"] = tr.Field("stockout_no").GetValue();
            args["orderNo"] = tr.Field("src_order_no").GetValue();
			args["orderOmsNo"] = tr.Field("src_oms_no").GetValue();
            args["warehouseId"] = tr.GetData("warehouse_id", 0);
            // remark is converted to a string, while the other fields are stored as returned by
            // GetValue or GetData.
            args["remark"] = tr.Field("remark").GetValue().ToString();
            args["logisticsId"] = tr.GetData("logistics_id", 0);
            args["logisticsNo"] = tr.Field("logistics_no").GetValue();
			EndDialog(1);
        }
	}
}
