using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// Lets the user pick a sales refund order, limited to the statuses in args["status"], and
    /// returns its fields through args as the stock-in form reads them (the same keys as the
    /// purchase order picker).
    /// </summary>
    [Window(View = "orders/sales/sales_refund_select.html", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME | Style.WS_SYSMENU, Title = "选择销售退货单", Width = 960, Height = 640)]
    class SalesRefundOrderSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string qp = ToQueryParam(".flat_bar",
                new Dictionary<string, object>()
                {
                    {"default_status", String.Join(",", (List<int>) args["status"])}
                },
                "[qp]");
            Q("#refund_order_list").DbPageBind("sales_refund_query", qp);
        }

        [ClickTR("#refund_order_list")]
        void OnSelectOrderList()
        {
            var el = Q("#refund_order_list>tr:checked");
            if (el == null) return;
            Q("#refund_order_detail_list").DbBind("sales_refund_detail_get", el.RecId());
        }

        [Click("#btn_ok"), DblClickTR("#refund_order_list")]
        void OnSelected()
        {
            var el = Q("#refund_order_list > tr:checked:not(.header)");
            if (el == null) return;
            Dictionary<string, object> arg = args;
            arg["orderId"] = el.RecId();
            arg["ownerId"] = el.GetData("owner_id", 0);
            arg["orderNo"] = el.Field("refund_no").GetValue();
            arg["orderOmsNo"] = el.Field("src_refund_no").GetValue();
            arg["otherFee"] = el.GetData("other_fee", "0.0");
            arg["postFee"] = el.GetData("post_fee", "0.0");
            arg["warehouseId"] = el.GetData("warehouse_id", 0);
            arg["logisticsId"] = el.GetData("logistics_id", 0);
            arg["logisticsNo"] = el.Field("logistics_no").GetValue();
            arg["remark"] = el.Field("remark").GetValue();
            arg["modified"] = el.Field("modified").GetValue();
            EndDialog(IDOK);
        }
    }
}
