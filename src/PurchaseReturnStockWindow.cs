/*
 * Popup picker for a single purchase return. The status list in args drives both the status filter
 * on load and the default_status parameter of every search, so each search needs a List<int> under
 * status. Clicking a row shows its details. OK or a double-click copies the row's fields into args
 * and ends the dialog with result 1.
 */
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;
using System.Collections.Generic;

namespace RaldeRix.Control
{
    [Window(View = "orders/purchase/purchase_return_select.html", Style = Style.WS_POPUP, Title = "选择采购退货单", Width = 960, Height = 640)]
    class PurchaseReturnStockWindow : BaseWindow<Dictionary<string, object>>
    {
        public PurchaseReturnStockWindow()
        {
        }
        protected override void OnLoad()
        {
            if (args != null && args.ContainsKey("status"))
            {
                Element.SelectOrderStatusHandler(Q("[qp='status']"), (List<int>)args["status"]);
            }
            Q("#purchase_return_detail_list").Xcall("attach", "purchase_return_detail_selected_by_orderid");
            OnClickSearch(); 
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The status list is joined as comma text, so [40, 50] becomes "40,50", and passed
            // alongside the [qp] filters.
            string query = ToQueryParam(".flat_bar",new Dictionary<string,object>{
                {"default_status",string.Join(",",(List<int>)args["status"])}
            }, "[qp]");
            Q("#purchase_return_list").DbPageBind("purchase_return_query", query);
        }

        //选择订单
        [ClickTR("#purchase_return_list")]
        void OnSelectOrderList()
        {
            Element tr = Q("#purchase_return_list>tr:checked");
            if (tr == null) return;

            long purchase_return_id = tr.RecId();
            Q("#purchase_return_detail_list").DbBind("purchase_return_detail_selected_by_orderid", purchase_return_id);
        }

        [Click("#btn_ok"), DblClickTR("#purchase_return_list")]
        void OnClickOK()
        {
            Element tr = Q("#purchase_return_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择采购退货单", false, "仓储管理系统"); return;
            }
            // retArgs is the same dictionary the caller passed in, so these keys are what the
            // caller reads after result 1. Missing row data defaults to 0 or "0.0".
            var retArgs = args;
            retArgs["orderId"] = tr.RecId();
            retArgs["orderNo"] = tr.Field("return_sys_no").GetValue();
            retArgs["orderOmsNo"] = tr.Field("return_no").GetValue();
            retArgs["ownerId"] = tr.GetData("owner_id", 0);
            retArgs["warehouseId"] = tr.GetData("warehouse_id", 0);
            retArgs["logisticsId"] = tr.GetData("logistics_id", 0);
            retArgs["postFee"] = tr.GetData("post_fee", "0.0");
            retArgs["otherFee"] = tr.GetData("other_fee", "0.0");
            retArgs["remark"] = tr.Field("remark").GetValue();
            retArgs["provider_name"] = tr.Field("provider_name").GetValue();
            retArgs["modified"] = tr.Field("modified").GetValue();
            EndDialog(1);
        }
    }
}
