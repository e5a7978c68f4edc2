/*
 * Dialog for picking a purchase order. args["status"], a list of status codes, presets the status
 * filter and is also sent as default_status with every search. The checked order's details are
 * shown below the list. On OK or double-click, the order's fields are copied into args for the
 * caller, along with a list of all checked orders.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "orders/purchase/purchase_order_select.html", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME | Style.WS_SYSMENU, Title = "选择采购单", Width = 960, Height = 640)]
    class PurchaseOrderSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            if (args != null && args.ContainsKey("status"))
            {
                Element.SelectOrderStatusHandler(Q("[qp='status']"), (List<int>)args["status"]);
            }
            Q("#purchase_order_detail_list").Xcall("attach", "purchase_order_detail_get");
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The search reads args["status"] without checking it, so the dialog needs a status
            // list; for example [20,40] is sent as default_status "20,40".
            string qp = ToQueryParam(".flat_bar", 
                new Dictionary<string, object>()
                {
                    {"default_status", String.Join(",", (List<int>) args["status"])}
                }, 
                "[qp]");
            Q("#purchase_order_list").DbPageBind("purchase_order_query", qp);
        }

        [ClickTR("#purchase_order_list")]
        void OnSelectOrderList()
        {
            var el = Q("#purchase_order_list>tr:checked");
            if (el == null) return;
            long purchaseId = el.RecId();
            // The detail list follows the checked order.
            Q("#purchase_order_detail_list").DbBind("purchase_order_detail_get", purchaseId);
        }
        [Click("#btn_ok"), DblClickTR("#purchase_order_list")]
        void OnSelectedDClick()
        {
            // Header rows are excluded; with nothing checked, the dialog stays open.
            var el = Q("#purchase_order_list > tr:checked:not(.header)");
            if (el == null) return;
            // 填充对象
            Dictionary<string, object> arg = args;
            arg["orderId"] = el.RecId();
            arg["ownerId"] = el.GetData("owner_id", 0);
            arg["orderNo"] = el.Field("purchase_sys_no").GetValue();
            arg["orderOmsNo"] = el.Field("purchase_no").GetValue();
            // When the row lacks the data, fees default to the string "0.0", ids to 0 and texts to
            // empty.
            arg["otherFee"] = el.GetData("other_fee", "0.0");
            arg["postFee"] = el.GetData("post_fee", "0.0");
            arg["warehouseId"] = el.GetData("warehouse_id", 0);
            arg["logisticsId"] = el.GetData("logistics_id", 0);
            arg["logisticsNo"] = el.Field("logistics_no").GetValue();
            arg["remark"] = el.Field("remark").GetValue();
            arg["provider_name"] = el.Field("provider_name").GetValue();
            arg["modified"] = el.Field("modified").GetValue();
            arg["provider_no"] = el.GetData("provider_no", "");
            arg["origin_owner_id"] = el.GetData("origin_owner_id", 0);
            arg["logistics_name"] = el.GetData("logistics_name", "");
            arg["sender_name"] = el.GetData("sender_name", "");
            arg["sender_mobile"] = el.GetData("sender_mobile", "");
            arg["sender_telno"] = el.GetData("sender_telno", "");
            arg["sender_address"] = el.GetData("sender_address", "");
            // A caller that lets several orders be picked (multi_selectable) gets every checked
            // order in orderList, with multi_rows_flag set when there are more than one.
            var orderList = new List<Dictionary<string, object>>();
            // orderList gets one entry per checked row, with orderId, provider_name and
            // provider_no.
            ForEach(tr => orderList.Add(new Dictionary<string, object> { { "orderId", tr.RecId() }, { "provider_name", tr.Field("provider_name").GetValue() }, { "provider_no", tr.GetData("provider_no", "") } }),
                "#purchase_order_list > tr:checked:not(.header)");
            // Three checked rows with multi_selectable true give true. A single row, or a missing
            // or false multi_selectable, gives false. orderList is set either way.
            arg["multi_rows_flag"] = args.ContainsKey("multi_selectable") && args["multi_selectable"].ToBool() && orderList.Count > 1;
            arg["orderList"] = orderList;
            EndDialog(IDOK);
        }
    }
}
