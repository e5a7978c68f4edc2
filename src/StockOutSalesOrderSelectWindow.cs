/*
 * A dialog for choosing one sales stockout order. OnLoad may preset and lock the status filter,
 * the search page-binds the orders, and clicking a row loads that order's details. OK or a double
 * click writes the chosen order's fields into args and ends the dialog with 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stockout_sales_order_select.html", Title = "选择销售出库单", Style = Htmlayout.Style.WS_DLGFRAME, Width = 960, Height = 640)]
    class StockOutSalesOrderSelectWindow : BaseWindow<Dictionary<string, Object>>
    {
        public StockOutSalesOrderSelectWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            // args["status"] must hold a List<int>, because the cast throws for any other type.
            if (args != null && args.ContainsKey("status"))
            {
                Element.SelectOrderStatusHandler(Q("[qp='status']"), (List<int>)args["status"]);
            }
            // Any lock key, whatever its value, disables the status list.
            if (args.ContainsKey("lock"))
            {
                Q("#status_list").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            Q("#stockout_sales_order_select_detail_list").Xcall("attach", "stockout_sales_detail_get");
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string doc = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_sales_order_select_list").DbPageBind("stockout_order_sales_query_for_pack", doc);
        }

        [ClickTR("#stockout_sales_order_select_list")]
        void OnSelectOrderList()
        {
            var info = Q("#stockout_sales_order_select_list>tr:checked");
            if (info == null)
                return;
            long orderId = info.RecId();
            Q("#stockout_sales_order_select_detail_list").DbBind("stockout_sales_detail_get", orderId);
        }

        [Click("#btn_ok")]
        [DblClickTR("#stockout_sales_order_select_list")]
        void OnSelectedDClick()
        {
            // The header row is excluded, and with nothing checked the dialog simply stays open.
            var selected = Q("#stockout_sales_order_select_list > tr:checked:not(.header)");
            if (selected == null)
                return;
            // Results are written into args itself, not a new dictionary, so the caller reads them
            // from the object it passed in.
            var r = args;
            r["orderId"] = selected.RecId();
            r["ownerId"] = selected.GetData("owner_id", 0);
            r["stockoutNo"] = selected.Field("stockout_no").GetValue();
            r["orderNo"] = selected.Field("src_order_no").GetValue();
            r["orderOmsNo"] = selected.Field("src_oms_no").GetValue();
            r["warehouseId"] = selected.GetData("warehouse_id", 0);
            r["modified"] = selected.Field("modified").GetValue();
            r["remark"] = selected.Field("remark").GetValue().ToString();
            r["logisticsId"] = selected.GetData("logistics_id", 0);
            r["logisticsNo"] = selected.Field("logistics_no").GetValue();
            EndDialog(1);
        }
    }
}
