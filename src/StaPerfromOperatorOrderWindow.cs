/*
 * Shows, page by page, the orders an employee handled for performance, for one of four order kinds
 * chosen by the caller's order_type. OnLoad presets the employee and time filters from args, then
 * adapts the filter bar and title to the order kind. OnClickSearch reads order_type again and
 * picks the matching paged query. Without order_type, or with a value outside 1 to 4, the layout
 * is left unchanged and no query is bound.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(Title = "员工操作数据（有关绩效）",
            View = "statistic/sta_perform/sta_per_operator_order.html",
            Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_BORDER | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_OVERLAPPEDWINDOW,
            Width = 900, Height = 700)]
    public class StaPerfromOperatorOrderWindow : BaseWindow<Dictionary<String, Object>>
    {
        /// <summary>
        /// Values must match the numbers that StaPerfromLiveViewWindow and StaPerfromPickingWindow
        /// send as order_type.
        /// </summary>
        enum OrderType
        {
            SALES_TRADE = 1,           //销售出库单
            UNSALES_STOCKOUT_ORDER = 2,//非销售出库单
            STOCKIN_ORDER = 3,         //入库单
            SPLIT_PACK_ORDER = 4      //装箱单
        }

        public StaPerfromOperatorOrderWindow()
            : base()
        { }

        protected override void OnLoad()
        {
            if (args.ContainsKey("employee_id"))
            {
                // The employee filter is disabled so the list stays tied to the caller's employee.
                Q("[qp='employee_id']").SetValue(args["employee_id"].ToInteger())
                                        .SetState(ElementState.STATE_DISABLED);
            }

            if (args.ContainsKey("ct_from"))
            {
                // The time range is copied as given, stored as defval and marked with an empty
                // send_qp attribute.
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
            if (args.ContainsKey("order_type"))
            {
                OrderType ot = (OrderType)args["order_type"].ToInteger();
                switch (ot)
                {
                    case OrderType.SALES_TRADE:
                        // Sales and non-sales stockout hide operator type option 11 and the pack
                        // number field; non-sales also hides the operate method field.
                        Q("#operator_type option[value='11']").SetStyleAttr("display", "none");
                        Q("#pack_no").SetStyleAttr("display", "none");
                        SetTitle("员工操作的销售出库单数据");
                        break;
                    case OrderType.UNSALES_STOCKOUT_ORDER:
                        Q("#operator_type option[value='11']").SetStyleAttr("display", "none");
                        Q("#pack_no").SetStyleAttr("display", "none");
                        Q("#operate_method").SetStyleAttr("display", "none");
                        SetTitle("员工操作的非销售出库单数据");
                        break;
                    case OrderType.STOCKIN_ORDER:
                        // For stock-in orders the operator type is fixed: option 11 is checked, 11
                        // becomes the default and the field is disabled.
                        Q("#operator_type option[value='11']").SetState(ElementState.STATE_CHECKED);
                        Q("#operator_type").SetAttr("defval", 11)
                                            .SetAttr("send_qp",string.Empty);
                        Q("#operator_type").SetState(ElementState.STATE_DISABLED);
                        Q("#pack_no").SetStyleAttr("display", "none");
                        SetTitle("员工操作的入库单数据");
                        break;
                    case OrderType.SPLIT_PACK_ORDER:
                        // Split-pack orders keep the pack number field but hide the operate method
                        // and source order fields.
                        Q("#operate_method").SetStyleAttr("display", "none");
                        Q("#src_order_no").SetStyleAttr("display", "none");
                        SetTitle("员工操作的装箱单数据");
                        break;
                }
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
            // The order kind comes from args on every search, not from the view, so the query
            // cannot change after the window opens.
            if (args.ContainsKey("order_type"))
            {
                OrderType ot = (OrderType)args["order_type"].ToInteger();
                switch (ot)
                {
                    case OrderType.SALES_TRADE:
                        Q("#perform_operator_order_list").DbPageBind("stockout_order_query_by_perform", filter);
                        break;
                    case OrderType.UNSALES_STOCKOUT_ORDER:
                        Q("#perform_operator_order_list").DbPageBind("stockout_order_unsales_query_by_perform", filter);
                        break;
                    case OrderType.STOCKIN_ORDER:
                        Q("#perform_operator_order_list").DbPageBind("stockin_order_query_by_perform", filter);
                        break;
                    case OrderType.SPLIT_PACK_ORDER:
                        Q("#perform_operator_order_list").DbPageBind("stockout_split_pack_order_query_by_perform", filter);
                        break;
                }            
            }
        }
    }
}
