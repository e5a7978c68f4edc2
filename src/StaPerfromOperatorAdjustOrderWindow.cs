/*
 * Lists, page by page, the stock adjust orders tied to one employee's performance, prefilled from
 * the args the caller passes. Each preset key is optional. employee_id and operator_type also
 * disable their fields, while the time fields get the value, a defval and an empty send_qp
 * attribute. The search runs once when the window opens and again on the search button.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(Title = "员工操作的移位单数据",
            View = "statistic/sta_perform/sta_per_operator_adjust_order.html",
            Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_BORDER | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_OVERLAPPEDWINDOW,
            Width = 900, Height = 700)]
    public class StaPerfromOperatorAdjustOrderWindow : BaseWindow<Dictionary<String, Object>>
    {
        public StaPerfromOperatorAdjustOrderWindow()
            : base()
        { }

        protected override void OnLoad()
        {
            // Only keys present in args are applied; a missing key leaves that filter as the view
            // defines it.
            if (args.ContainsKey("employee_id"))
            {
                Q("[qp='employee_id']").SetValue(args["employee_id"].ToInteger())
                                        .SetState(ElementState.STATE_DISABLED);
            }

            if (args.ContainsKey("ct_from"))
            {
                Q("[qp='ct_from']").SetValue(args["ct_from"])
                                    .SetAttr("defval", args["ct_from"])
                                    .SetAttr("send_qp",string.Empty);
            }
            if (args.ContainsKey("ct_to"))
            {
                Q("[qp='ct_to']").SetValue(args["ct_to"])
                        .SetAttr("defval", args["ct_to"])
                        .SetAttr("send_qp", string.Empty);
            }

            if (args.ContainsKey("operator_type"))
            {
                Q("[qp='operator_type']").SetValue(args["operator_type"])
                                        .SetState(ElementState.STATE_DISABLED);
            }
            OnClickSearch();
        }

        /// <summary>
        /// Empty override, so unloading does nothing extra here.
        /// </summary>
        protected override void OnUnload() { }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            String filter = this.ToQueryParam(".flat_bar", "[qp]");
            // DbPageBind fills the list through a paged query, unlike the DbBind calls in the
            // statistic windows.
            Q("#perform_operator_adjust_order_list").DbPageBind("stock_adjust_query_by_perform", filter);
        }
    }
}
