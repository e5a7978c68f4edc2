/*
 * Lists abnormal stock-out orders in a paged search. After each search it puts focus back on the
 * logistics number field. Clicking an order binds the detail tab to that order's stockout_id.
 */
using System;
using Htmlayout;

using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stock_sales_abnormal.html", Title = "异常订单", 
                Style = Style.WS_OVERLAPPED, Width = 700, Height = 350)]
	class StockSalesAbnormalWindow : BaseWindow<Object>
	{
        public StockSalesAbnormalWindow ()
		{
		}

        protected override void OnLoad()
        {
            Q("#stockout_order_detail_list").Xcall("attach", "stockout_sales_abnormal_detail_get");
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_order_abnormal_list")
                .DbPageBind("stockout_order_abnormal_query", new object[]{ qp });
            // The 10 ms delay moves focus to the logistics number field after the bind, so the
            // user can scan or type the next number straight away.
            Window.SetTimeout(() => {
                Q("[field='logistics_no']").SetState(ElementState.STATE_FOCUS, 0, true);
            }, 10);
        }

        [ClickTR("#stockout_order_abnormal_list")]
        void OnClickStockoutOrderCancelList()
        {
            var trChecked = Q("#stockout_order_abnormal_list > tr:checked");
            if (trChecked == null)
                return;
            // Uses the row's stockout_id data, read as 0 when missing, rather than its record id.
            var selectId = trChecked.GetData("stockout_id", 0);
            BindTab("#bottom_tabs", OnBindTab, selectId);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickStockoutOrderCancelList();
        }

        void OnBindTab(string name, Element el, long selectId)
        {
            switch (name){
                case "stockout_order_detail":
                    // The only tab handled here; other tab names bind nothing.
                    el.Q("#stockout_order_detail_list")
                        .DbBind("stockout_sales_abnormal_detail_get", new object[]{selectId});
                    break;
            }
        }
	}
}
