/*
 * Shows a filtered, paged list of loan orders so the caller can pick one, with out-detail and
 * in-detail tabs for the checked row. The caller's args dictionary both configures the window (the
 * "status" list and "inout_type") and carries the result back. On load the window reveals the
 * virtual-owner controls when that setting is 1, presets the status filter and the selected tab,
 * then runs the first search. OK or a double-click copies the chosen order's fields into args and
 * closes with IDOK.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{

    /// <summary>
    /// 借调单选择
    /// </summary>
    [Window(View = "stock/stock_transfer/stock_loan_select.html", Title = "借调单选择",
        Style = Style.WS_POPUPWINDOW | Style.WS_CAPTION | Style.WS_THICKFRAME,
        Width = 960, Height = 640)]
    class StockLoanOrderSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        public StockLoanOrderSelectWindow() { }

        protected override void OnLoad()
        {
            // The setting's "value" is parsed as a long, and only exactly 1 shows the two
            // virtual-owner controls; a missing row leaves them hidden.
            var row = DB.Row("sys_setting_get", "virtual_owner_manage");
            if (row != null && long.Parse(row["value"].ToString()) == 1)
            {
                Q("#virtual_owner_out").SetStyleAttr("display", "block", true);
                Q("#virtual_owner_in").SetStyleAttr("display", "block", true);
            }
            if (args != null && args.ContainsKey("status"))
            {
                
                // Preselects the status filter from the caller's list of ints.
                Element.SelectOrderStatusHandler(Q("[qp='status']"), (List<int>)args["status"]);
            }
            // An inout_type of 1 moves the selected flag from the out-detail panel to the
            // in-detail panel; any other value keeps the view's default tab.
            if (args.ContainsKey("inout_type") && args["inout_type"].ToInteger() == 1)
            {
                Q("[panel='in_detail']").SetAttr("selected", string.Empty, true);
                Q("[panel='out_detail']").RemoveAttr("selected", true);
            }

            Q("#out_detail_list").Xcall("attach", "stock_loan_query_out_detail_get");
            Q("#in_detail_list").Xcall("attach", "stock_loan_query_in_detail_get");

            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The caller's status list is joined into default_status, so [20, 30] becomes "20,30",
            // alongside the [qp] filters under .flat_bar; OnLoad calls this, so args must hold
            // "status" before the first search.
            string whereSql = ToQueryParam(".flat_bar", new Dictionary<string, object> { { "default_status", string.Join(",", (List<int>)args["status"]) } }, "[qp]");
            Q("#order_list").DbPageBind("stock_loan_query", whereSql);
        }

        [ClickTR("#order_list")]
        void OnClickTr()
        {
            // The header row is excluded so only a data row's id reaches the tabs.
            Element elTr = Q("#order_list>tr:checked:not(.header)");
            if (elTr == null) return;

            BindTab("#bottom_tabs", OnBindTab, elTr.RecId());
        }

        void OnBindTab(string name, Element el, long orderId)
        {
            // Tab names other than the two detail tabs bind nothing.
            switch (name)
            {
                case "out_detail":
                    el.Q("#out_detail_list").DbBind("stock_loan_query_out_detail_get", orderId);
                    break;
                case "in_detail":
                    el.Q("#in_detail_list").DbBind("stock_loan_query_in_detail_get", orderId);
                    break;
            }
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Expanding another tab rebinds it for the row that is already checked.
            OnClickTr();
        }

        [Click("#btn_ok")]
        [DblClickTR("#order_list")]
        void OnSelectedDClick()
        {
            // OK and double-click both end here; without a checked data row nothing is written and
            // the dialog stays open.
            Element el = Q("#order_list > tr:checked:not(.header)");
            if (el == null) return;

            args["orderId"] = el.RecId();
            // ownerId starts as the row's owner_id and is replaced when inout_type is present: 0
            // takes the out_* owner, origin owner and warehouse, and any other value takes the
            // in_* ones.
            args["ownerId"] = el.GetData("owner_id", 0);
            args["orderNo"] = el.Field("loan_no").GetValue();
            args["orderOmsNo"] = string.Empty;
            if (args.ContainsKey("inout_type"))
            {
                if (args["inout_type"].ToInteger() == 0)
                {
                    args["ownerId"] = el.GetData("out_owner_id", 0);
                    args["origin_owner_id"] = el.GetData("out_origin_owner_id", 0);
                    args["warehouseId"] = el.GetData("out_warehouse_id", 0);
                }
                else
                {
                    args["ownerId"] = el.GetData("in_owner_id", 0);
                    args["origin_owner_id"] = el.GetData("in_origin_owner_id", 0);
                    args["warehouseId"] = el.GetData("in_warehouse_id", 0);
                }
            }

            args["logisticsId"] = el.GetData("logistics_id", 0);
            // Fees, logistics number and receiver address are fixed values rather than being read
            // from the row.
            args["postFee"] = "0";
            args["otherFee"] = "0";
            args["logisticsNo"] = string.Empty;
            args["remark"] = el.Field("remark").GetValue();
            args["modified"] = el.Field("modified").GetValue();
            args["receiver_name"] = el.Field("contact").GetValue();
            args["receiver_telno"] = el.Field("telno").GetValue();
            args["receiver_address"] = string.Empty;
            // Ending with IDOK signals the caller that args now holds the picked order.
            EndDialog(IDOK);
        }
    }

}
