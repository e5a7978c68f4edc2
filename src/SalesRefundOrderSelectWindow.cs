/*
 * Lists sales refund orders through the server command sales_refund_query, filtered by the search
 * bar and, if given, by preset statuses. It hands the chosen row back by writing its fields into
 * the caller's own args dictionary before closing with IDOK. OnLoad presets the status filter and
 * runs the first search.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    /// <summary>
    /// Dialog for picking one sales refund order to receive (stock-in, arrival and quality
    /// check screens): args["status"] presets the status filter; on a double click or OK the
    /// chosen refund's key fields and its sender go back into the caller's args, and the dialog
    /// closes with IDOK.
    /// </summary>
    [Window(View = "orders/sales/sales_refund_select.html", Title = "选择退货单", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    class SalesRefundOrderSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            if (args != null && args.ContainsKey("status"))
            {
                // args["status"] must be a List<int>, or this cast throws.
                Element.SelectOrderStatusHandler(Q("[qp='status']"), (List<int>)args["status"]);
            }
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Preset statuses go as one comma-joined string: a list of 10 and 30 gives "10,30".
            // With no preset it is an empty string.
            string qp = ToQueryParam(".flat_bar", new Dictionary<string, object>()
            {
                {"default_status", args != null && args.ContainsKey("status") ? String.Join(",", (List<int>)args["status"]) : ""}
            }, "[qp]");
            Q("#refund_order_list").DbPageBind("sales_refund_query", qp);
        }

        [Click("#btn_ok"), DblClickTR("#refund_order_list")]
        void OnSelected()
        {
            var el = Q("#refund_order_list > tr:checked:not(.header)");
            // With no checked row nothing is written and the dialog stays open.
            if (el == null) return;
            // arg is the caller's own dictionary, so args must be non-null here and the caller
            // sees each key set below.
            Dictionary<string, object> arg = args;
            arg["orderId"] = el.RecId();
            arg["orderNo"] = el.Field("refund_no").GetValue();
            arg["orderOmsNo"] = el.Field("src_refund_no").GetValue();
            arg["ownerId"] = el.GetData("owner_id", 0);
            arg["origin_owner_id"] = el.GetData("origin_owner_id", 0);
            arg["warehouseId"] = el.GetData("warehouse_id", 0);
            arg["logisticsId"] = el.GetData("logistics_id", 0);
            arg["logistics_name"] = el.Field("logistics_name").GetValue();
            arg["logisticsNo"] = el.Field("logistics_no").GetValue();
            // Missing fees default to the string "0.0", while ids default to 0.
            arg["postFee"] = el.GetData("post_fee", "0.0");
            arg["otherFee"] = el.GetData("other_fee", "0.0");
            arg["sender_name"] = el.Field("sender_name").GetValue();
            arg["sender_mobile"] = el.GetData("sender_mobile", "");
            arg["sender_telno"] = el.GetData("sender_telno", "");
            arg["sender_address"] = el.GetData("sender_address", "");
            arg["remark"] = el.Field("remark").GetValue();
            arg["modified"] = el.GetData("modified", "");
            arg["provider_name"] = el.GetData("provider_name", "");
            // The dialog closes only after every key is set.
            EndDialog(IDOK);
        }
    }
}
