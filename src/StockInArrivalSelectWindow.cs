/*
 * Modal picker for an arrival order. The caller passes a dictionary in args, which may hold a
 * status list and a source order type. Search binds a paged arrival list, and a single click loads
 * the checked arrival's detail lines. A double-click on exactly one selected row copies that row's
 * fields into the same args dictionary and ends the dialog with 1, so the caller reads the choice
 * from its own dictionary.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 到货单选择窗口
    /// </summary>
    [Window(
        View = "stock_in/stockin_arrival_select.html",
        Title = "选择到货单",
        Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_MAXIMIZEBOX,
        Width = 1024, Height = 768)]
    class StockInArrivalSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        public StockInArrivalSelectWindow()
        {
        }

        //加载事件
        protected override void OnLoad()
        {
            if (args != null && args.ContainsKey("status"))
            {
                // The status filter is preselected from the caller's list of statuses.
                Element.SelectOrderStatusHandler(Q("[qp='status']"), (List<int>)args["status"]);
            }
            if (args != null && args.ContainsKey("src_order_type"))
            {
                // The source order type is fixed: its value is set, the field is disabled so the
                // user cannot change it, and it is marked with keep_qp.
                Q("[qp='src_order_type']").SetValue(args["src_order_type"].ToInteger(), true)
                                          .SetState(ElementState.STATE_DISABLED, 0, true)
                                          .SetAttr("keep_qp", string.Empty, true);
            }
            // The detail list is attached to stockin_arrival_detail_get before the first search
            // runs.
            Q("#stockin_arrival_detail_list").Xcall("attach", "stockin_arrival_detail_get");
            OnClickSearch();
        }

        /// <summary>
        /// 查询事件
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // args["status"] is read without a check, so the caller must supply a List<int> under
            // status. The list is joined with commas, so [10, 20] becomes "10,20", and sent as
            // default_status together with the bar's [qp] fields.
            string qp = ToQueryParam(".flat_bar", new Dictionary<string, object>{ {"default_status",string.Join(",",(List<int>)args["status"])} }, "[qp]");
            Q("#stockin_arrival_list").DbPageBind("stockin_arrival_query", qp);
        }

        /// <summary>
        /// stockin_arrival  a <tr>被click时执行的函数
        /// </summary>
        [ClickTR("#stockin_arrival_list>tr:not(.header)")]
        void OnClickStockarrivalList()
        {
            var tr = Q("#stockin_arrival_list>tr:checked");
            // If no row is checked, the detail list keeps its previous contents.
            if (tr == null)
            {
                return;
            }
            var arrivalId = tr.RecId();

            Q("#stockin_arrival_detail_list").DbBind("stockin_arrival_detail_get", arrivalId);
        }

        /// <summary>
        /// 双击下传采购订单
        /// </summary>
        [DblClickTR("#stockin_arrival_list")]
        void SelectPurchaseOrders()
        {
            // Exactly one selected row is required; with zero or several rows, the double-click
            // does nothing.
            int selCnt = Q("#stockin_arrival_list").SelectedRowsId(false).Count;
            if (selCnt != 1)
                return;

            var tr = Q("#stockin_arrival_list > tr:checked");
            // data refers to the same dictionary as args, not a copy, so the caller sees these
            // entries after DoModal returns.
            var data = args;
            data["orderId"] = tr.RecId();
            data["orderNo"] = tr.Field("src_order_no").GetValue();
            data["arrivalNo"] = tr.Field("arrival_no").GetValue();
            // The second argument of GetData is the fallback value: 0 for the ids and "0.0" for
            // the fees.
            data["ownerId"] = tr.GetData("owner_id",0);
            data["origin_owner_id"] = tr.GetData("origin_owner_id", 0);
            data["otherFee"] = tr.GetData("other_fee","0.0");
            data["postFee"] = tr.GetData("post_fee","0.0");
            data["warehouseId"] = tr.GetData("warehouse_id",0);
            data["logisticsId"] = tr.GetData("logistics_id",0);
            data["logisticsNo"] = tr.Field("logistics_no").GetValue();
            data["number"] = tr.Field("number").IntegerValue;
            data["remark"] = tr.Field("remark").GetValue();
            data["provider_name"] = tr.Field("provider_name").GetValue();
            data["logistics_name"] = tr.Field("logistics_name").GetValue();
            data["sender_address"] = tr.Field("sender_address").GetValue();
            data["sender_telno"] = tr.Field("sender_telno").GetValue();
            data["sender_mobile"] = tr.Field("sender_mobile").GetValue();
            data["sender_name"] = tr.Field("sender_name").GetValue();
            data["modified"] = tr.Field("modified").GetValue();
            // srcOrderId comes from the row's data-src_order_id attribute rather than from a field
            // cell.
            data["srcOrderId"] = tr.Attr("data-src_order_id");
            // Result 1 tells the caller that args now holds a selection.
            EndDialog(1);
        }

    }
}
