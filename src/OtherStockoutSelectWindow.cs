/*
 * A dialog for picking one other-outbound order. On load it applies the status list from args to
 * the status filter, searches and attaches the detail grid; each search also sends those statuses
 * joined by commas as default_status. Clicking a row binds the detail tab. Double-clicking copies
 * the row's fields into args and ends the dialog with 1, so the caller reads them from its own
 * dictionary.
 */
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control {
    [Window(View = "orders/other/other_stockout_select.html", Title = "选择其他出库单据",
            Style = Style.WS_SYSMENU | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_DLGFRAME,
            Width = 960, Height = 640)]
    class OtherStockoutSelectWindow : BaseWindow<Dictionary<string, object>> {
        /// <summary>
        /// Error window that OnUnload ends if it was set.
        /// </summary>
        Window errorWin;

        public OtherStockoutSelectWindow() : base() { }

        protected override void OnLoad() {
            if (args != null && args.ContainsKey("status")) {
                Element.SelectOrderStatusHandler(Q("[qp='status']"), (List<int>)args["status"]);
            }
            OnClickSearch();
            Q("#otherout_order_detail_list").Xcall("attach", "stock_other_out_detail_get");
        }

        protected override void OnUnload() {
            try {
                if (errorWin != null) {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException) { }
            errorWin = null;
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            // Unlike OnLoad, this reads args["status"] without a check, so args must hold a
            // List<int> there; for example [40, 50] is sent as "40,50".
            var where = this.ToQueryParam(".flat_bar", new Dictionary<string, object> { { "default_status", string.Join(",", (List<int>)args["status"]) } }, "[qp]");
            Q("#otherout_order_list").DbPageBind("stock_other_out_order_query", where);
        }

        [ClickTR("#otherout_order_list>tr:not(.header)")]
        void OnClickOrderList() {
            var order = Q("#otherout_order_list>tr:checked");
            if (order == null) { return; }
            var recId = order.RecId();
            BindTab("#bottom_tabs", OnBindTab, recId);
        }

        void OnBindTab(string name, Element el, long otherOutId) {
            switch (name) {
                case "other_out_order_detail":
                    // Only the detail tab is bound; other tab names do nothing.
                    el.Q("#otherout_order_detail_list").DbBind("stock_other_out_detail_get", otherOutId);  //订单商品详情
                    break;
            }
        }

        [Htmlayout.DblClickTR("#otherout_order_list")]
        void OnDoubleClickList() {
            var order = Q("#otherout_order_list>tr:checked");
            if (order == null) {
                Alert("请选择其它出库单据");
                return;
            }
            // retArgs is the same dictionary as args, so the caller's dictionary receives these
            // keys; ids default to 0 and fees to the string "0.0".
            var retArgs = args;
            retArgs["orderId"] = order.RecId();
            retArgs["orderNo"] = order.Field("other_out_sys_no").GetValue();
            retArgs["orderOmsNo"] = order.Field("other_out_no").GetValue();
            retArgs["ownerId"] = order.GetData("owner_id", 0);
            retArgs["warehouseId"] = order.GetData("warehouse_id", 0);
            retArgs["logisticsId"] = order.GetData("logistics_id", 0);
            retArgs["postFee"] = order.GetData("post_fee", "0.0");
            retArgs["otherFee"] = order.GetData("other_fee", "0.0");
            retArgs["remark"] = order.Field("remark").GetValue();
            retArgs["modified"] = order.Field("modified").GetValue();
            EndDialog(1);
        }
    }
}
