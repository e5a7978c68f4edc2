/*
 * Lets the user pick one stock-count order from a list filtered to the status given in args, then
 * writes that order's id, number, warehouse and creator into args and ends with 1. args must
 * contain "status", because every search reads it.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "stock/stock_pd/stock_pd_select.html", Title = "盘点单查询", Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class StockPdSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        public StockPdSelectWindow() : base() { }

        protected override void OnLoad()
        {
            if (args != null && args.ContainsKey("status"))
            {
                // The cast requires args["status"] to hold a boxed int.
                List<int> status = new List<int> { (int)args["status"] };
                Element.SelectOrderStatusHandler(Q("[qp='status']"), status);
            }
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The status from args is always added to the toolbar's query parameters.
            string result = ToQueryParam(".flat_bar", new Dictionary<string, object>() { { "status", args["status"].ToInteger() } }, "[qp]");
            Q("#stock_pd_list").DbPageBind("stock_pd_query", result);
        }

        [Click("#btn_ok")]
        [DblClickTR("#stock_pd_list")]
        private void OnClickOK()
        {
            Element order = Q("#stock_pd_list > tr:checked");
            if (order == null)
            {
                Alert("请选择盘点单");
                return;
            }
            // param aliases args, so the picked values are written into the argument dictionary
            // itself.
            var param = args;
            param["orderId"] = order.RecId();
            param["orderNo"] = order.Field("pd_sys_no").GetValue();

            param["warehouseId"] = order.GetData("warehouse_id", 0);
            param["warehouseName"] = order.Field("warehouse_id").GetValue();


            param["objectId"] = order.GetData("creator_id", 0);
            // objectNo is the creator id passed through Session.Transform with "employee_name2".
            param["objectNo"] = Session.Transform("employee_name2", order.GetData("creator_id", 0));
            EndDialog(1);
        }


    }
}
