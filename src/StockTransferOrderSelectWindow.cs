/*
 * Lets the user pick a stock transfer order from a searchable list and hands it back to the
 * caller. On load, any status list passed in args sets the status filter, the detail list is
 * prepared and a first search runs. Checking an order row loads its details. Pressing OK or
 * double-clicking a row copies that order's fields into the shared args dictionary and closes with
 * result 1.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "stock/stock_transfer/stock_transfer_select.html", Title = "调拨单选择", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 960, Height = 640)]
    class StockTransferOrderSelectWindow : BaseWindow<Dictionary<string, Object>>
    {
        public StockTransferOrderSelectWindow()
        {

        }

        protected override void OnLoad()
        {
            // The status filter is set only when the caller passes a "status" entry.
            if (args != null && args.ContainsKey("status"))
            {
                var element = Q("[qp='status']");
                Element.SelectOrderStatusHandler(element, (List<int>)args["status"]);
            }
            Q("#order_detail_list").Xcall("attach", new object[] { "stock_transfer_detail_get" });
            OnClickSearch();
        }

        protected override void OnUnload()
        {

        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The status list is joined into text, so [1, 2] becomes "1,2" under "default_status".
            var queryParam = ToQueryParam(".flat_bar", new Dictionary<string, object> { { "default_status", String.Join(",", (List<int>)args["status"]) } }, "[qp]");
            Q("#order_list").DbPageBind("stock_transfer_query", queryParam);
        }

        [ClickTR("#order_list")]
        void OnClickTr()
        {
            var tr=Q("#order_list>tr:checked:not(.header)");
            if (tr == null)
                return;
            // The detail list is rebound using the record id of the checked row.
            Q("#order_detail_list").DbBind("stock_transfer_detail_get", tr.RecId());
        }

        [Click("#btn_ok")][DblClickTR("#order_list")]
        void OnSelectedDClick()
        {
            var tr = Q("#order_list > tr:checked:not(.header)");
            if (tr == null) return;
            // arg refers to the same dictionary as args, so the caller sees the fields written
            // below.
            var arg = args;
            arg["orderId"] = tr.RecId();
            arg["ownerId"] = tr.GetData("owner_id", 0);
            arg["orderNo"] = tr.Field("transfer_sys_no").GetValue();
            arg["orderOmsNo"] = string.Empty;
            if (args.ContainsKey("type"))
            {
                // Type 1 takes the source warehouse and type 2 the destination. Any other value
                // leaves "warehouseId" unset.
                if (args["type"].ToInteger() == 1)
                    arg["warehouseId"] = tr.GetData("from_warehouse_id", 0);
                else if (args["type"].ToInteger() == 2)
                    arg["warehouseId"] = tr.GetData("to_warehouse_id", 0);
            }
            arg["logisticsId"] = tr.GetData("logistics_id", 0);
            // Fees and tracking number start as fixed empty or zero values.
            arg["postFee"] = "0";
            arg["otherFee"] = "0";
            arg["logisticsNo"] = string.Empty;
            arg["remark"] = tr.Field("remark").GetValue();
            arg["modified"] = tr.Field("modified").GetValue();
            // Result 1 signals that an order was chosen.
            EndDialog(1);
        }
    }
}
