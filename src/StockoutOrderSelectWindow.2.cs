/*
 * Lets the user pick a stockout order and return it to the caller through the caller's own
 * argument dictionary. args must hold "type" as a List<int>, which is sent to the query as a
 * comma-joined src_order_type. A double-click copies the checked row's ids and fields into args
 * and ends the dialog with 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// 出库单选择界面
    /// </summary>
    [Window(View = "statistic/accounting/stouckout_order_select.html", Title = "出库单选择",
        Style = Htmlayout.Style.WS_BORDER | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_POPUPWINDOW
                | Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_MINIMIZEBOX | Htmlayout.Style.WS_VISIBLE,
        Width = 960, Height = 640)]
    class StockoutOrderSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The cast throws if "type" is missing or is not a List<int>.
            List<int> type = (List<int>)args["type"];
            // The list becomes a comma-separated parameter: {3,5,6} is sent as "3,5,6".
            String qp = ToQueryParam(".flat_bar", new Dictionary<string, object>{
                {"src_order_type", String.Join(",", type)}            
            }, "[qp]");
            // A single type selects the sales-order query; two or more select the other query.
            if (type.Count == 1)
            {
                Q("#order_list").DbPageBind("stockout_sales_order_select_query", qp);
            }
            else
            {
                Q("#order_list").DbPageBind("stockout_unsales_order_select_query", qp);
            }

        }

        /// <summary>
        /// 选择按钮
        /// </summary>
        [DblClickTR("#order_list")]
        private void OnClickOK()
        {
            Element tr = Q("#order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择出库单", false, "旺店通WMS");
                return;
            }
            // retDic is the caller's dictionary itself, so the values written here are what the
            // caller reads once this dialog returns 1.
            Dictionary<string, object> retDic = args;
            retDic["stockoutId"] = tr.RecId();
            retDic["stockoutNo"] = tr.Field("stockout_no").GetValue();
            // Ids are taken from row data with a default of 0 when a row lacks the value.
            retDic["logisticsId"] = tr.GetData("logistics_id", 0);
            retDic["logisticsNo"] = tr.Field("logistics_no").GetValue();
            retDic["goodsCount"] = tr.Field("goods_count").GetValue();
            retDic["postCost"] = tr.Field("post_cost").GetValue();
            retDic["warehouseId"] = tr.GetData("warehouse_id", 0);
            retDic["ownerId"] = tr.GetData("owner_id", 0);
            int srcOrderType = tr.GetData("src_order_type", 0);
            // Buyer nick and receiver address are returned only for source type 1; every other
            // type returns empty strings.
            retDic["buyerNick"] = srcOrderType == 1 ? tr.Field("buyer_nick").GetValue() : String.Empty;
            retDic["receiverAddress"] = srcOrderType == 1 ? tr.Field("receiver_address").GetValue() : String.Empty;

            EndDialog(1);
        }
    }
}
