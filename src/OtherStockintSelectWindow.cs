/*
 * Lets the user pick one incoming stock order from a list filtered by the status codes the caller
 * passes in args["status"], and shows the details of the order that is clicked. Double-clicking a
 * row writes that order's fields into the caller's own argument dictionary and closes the dialog
 * with 1, which the caller reads as a successful pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control {

    [WindowAttribute(View = "orders/other/other_stockin_select.html", Title = "其他入库单据查询", Style = Style.WS_DLGFRAME, Width = 960, Height = 640)]
    class OtherStockintSelectWindow : BaseWindow<Dictionary<string, object>> {
        Window errorWin = null;

        public OtherStockintSelectWindow() {}

        protected override void OnLoad() {
            if(this.args != null && this.args.ContainsKey("status")) {
                // The caller's status list preselects the status filter in the view.
                Element.SelectOrderStatusHandler(Q("[qp='status']"), (List<int>)this.args["status"]);
            }
            OnClickSearch();
            Q("#otherin_order_detail_list").Xcall("attach", "stock_other_in_detail_get");
        }

        protected override void OnUnload() {
            try {
                if(this.errorWin != null) {
                    this.errorWin.EndDialog(1);
                }
            }
            catch(DbException) {
            }
            this.errorWin = null;
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            // The caller's status list is also sent as default_status, joined with commas; for
            // example, a list of 10 and 20 becomes "10,20".
            string qp = ToQueryParam(".flat_bar", new Dictionary<string, object> { { "default_status", String.Join(",", (List<int>)this.args["status"]) } }, "[qp]");
            Q("#otherin_order_list").DbPageBind("stock_other_in_order_query", qp);
        }

        [ClickTR("#otherin_order_list>tr:not(.header)")]
        void OnClickOrderList() {
            Element el = Q("#otherin_order_list>tr:checked");
            if(el == null) {
                return;
            }
            long otherInId = el.RecId();
            // Binds the details tab to the clicked row's id when that tab is expanded.
            BindTab("#bottom_tabs", OnBindTab, otherInId);
        }

        void OnBindTab(string name, Element el, long otherInId) {
            switch(name) {
                case "other_in_order_detail":
                    el.Q("#otherin_order_detail_list").DbBind("stock_other_in_detail_get", otherInId);
                    break;
            }
        }

        [DblClickTR("#otherin_order_list")]
        void OnDoubleClickList() {
            Element el = Q("#otherin_order_list>tr:checked");
            if(el == null) {
                Alert("请选择其它出库单据", false, "速仓WMS");
                return;
            }
            // This is the same dictionary object the caller passed in, so everything written here
            // is visible to the caller after the dialog returns.
            Dictionary<string, object> dic = this.args;
            dic["orderId"] = el.RecId();
            dic["orderNo"] = el.Field("other_in_sys_no").GetValue();
            dic["orderOmsNo"] = el.Field("other_in_no").GetValue();
            dic["ownerId"] = el.GetData("owner_id", 0);
            dic["warehouseId"] = el.GetData("warehouse_id", 0);
            dic["logisticsId"] = el.GetData("logistics_id", 0);
            dic["logisticsNo"] = el.Field("logistics_no").GetValue();
            // The fees fall back to the string "0.0", and the ids fall back to 0, when the row has
            // no such data.
            dic["postFee"] = el.GetData("post_fee", "0.0");
            dic["otherFee"] = el.GetData("other_fee", "0.0");
            dic["remark"] = el.Field("remark").GetValue();
            dic["modified"] = el.Field("modified").GetValue();
            dic["origin_owner_id"] = el.GetData("origin_owner_id", 0);
            dic["provider_name"] = el.GetData("provider_name", "");
            dic["logistics_name"] = el.GetData("logistics_name", "");
            dic["sender_name"] = el.GetData("sender_name", "");
            dic["sender_mobile"] = el.GetData("sender_mobile", "");
            dic["sender_telno"] = el.GetData("sender_telno", "");
            dic["sender_address"] = el.GetData("sender_address", "");
            // Closing with 1 tells the caller that the dictionary now holds a picked order.
            EndDialog(1);
        }

    }
}
