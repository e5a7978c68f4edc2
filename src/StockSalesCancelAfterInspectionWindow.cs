/*
 * Lists outbound orders that were cancelled after inspection, shows the checked order's detail in
 * a tab, and marks an order as dealt with. After each search or deal action, focus returns to the
 * logistics number field so scanning can continue without a click. A deal_status of 1 marks an
 * order as already handled.
 */
namespace RaldeRix.Control
{
    using Htmlayout;
    using System;
    using RaldeRix.Model;
    using RaldeRix.Service;
    using CommonUtil;

    [Window(View = "stock_out/stockout_sales/stock_sales_cancel_after_inspection.html", Title = "验货后已取消", Width = 700, Height = 350, Style = Style.WS_MINIMIZE | Style.WS_MINIMIZEBOX | Style.WS_DLGFRAME)]
    internal class StockSalesCancelAfterInspectionWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            this.OnSearch();
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            string param = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#stockout_order_cancel_list").DbPageBind("stockout_order_cancel_after_inspection_query", new object[] { param });
            // Focus is set through a 10 ms timeout instead of during the bind call.
            Window.SetTimeout(delegate {
                this.Q("[field='logistics_no']").SetState(ElementState.STATE_FOCUS, 0, true);
            }, 10);
        }

        [ClickTR("#stockout_order_cancel_list")]
        private void OnClickStockoutOrderCancelList()
        {
            var checkedTr = this.Q("#stockout_order_cancel_list > tr:checked");
            if (checkedTr == null)
                return;
            long selectId = checkedTr.RecId();
            // BindTab passes the row id on to OnBindTab for the tab that is shown.
            base.BindTab("#bottom_tabs", new Action<string, Element, long>(this.OnBindTab), selectId, new object[0]);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            this.OnClickStockoutOrderCancelList();
        }

        private void OnBindTab(string name, Element el, long selectId)
        {
            // Only the detail tab is filled; other tab names are ignored.
            if (name == "stockout_order_detail")
            {
                el.Q("#stockout_order_detail_list").DbBind("stockout_sales_detail_get", new object[] { selectId });
            }
        }

        [Command("#deal_order")]
        private void OnClickDealOrder()
        {
            long id = this.Q("#stockout_order_cancel_list").SelectedRow().RecId();
            // An id of 0 is taken to mean no row is selected.
            if (id == 0L)
            {
                this.Alert("请选择订单", false, "仓储管理系统");
                return;
            }
            // deal_status is read with a default of 0, so a row lacking it counts as unhandled.
            if (this.Q("#stockout_order_cancel_list > tr:checked").GetData("deal_status", 0) == 1)
            {
                this.Alert("该单已处理，无需再处理！", false, "仓储管理系统");
                return;
            }
            if (!this.Confirm("确认处理？", "仓储管理系统"))
            {
                return;
            }
            DB.Exec("stockout_order_cancel_after_inspection_update", new object[] { id });
            this.Q("#stockout_order_cancel_list").Xcall("refresh", new object[0]);
            Window.SetTimeout(delegate {
                this.Q("[field='logistics_no']").SetState(ElementState.STATE_FOCUS, 0, true);
            }, 10);
        }
    }
}
