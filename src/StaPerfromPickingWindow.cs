/*
 * Shows picking performance per employee for a time range that defaults to today, loaded when the
 * window opens. It also offers export and a command that opens the checked employee's sales
 * stockout orders. The search picks one of four queries from #date_flag (0 or 1) and #sta_type (0
 * for the general query, 1 for the PDA one). The order type selection decides whether sta_type
 * option 1 is offered, and the search repeats that check so the options also match on first load.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(Title = "拣货绩效", 
            View = "statistic/sta_perform/sta_per_picking_view.html",
            Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_BORDER | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_OVERLAPPEDWINDOW,
            Width = 900, Height = 700)]
    public class StaPerfromPickingWindow : BaseWindow<object>
    {
        /// <summary>
        /// Values of #date_flag compared in OnClickSearch: 0 picks a nodate query, 1 picks a date
        /// query.
        /// </summary>
        private Int32 STAT_NO_DATE = 0;
        private Int32 STAT_HAVE_DATE = 1;

        public StaPerfromPickingWindow()
            : base()
        { }

        protected override void OnLoad()
        {
            // The range defaults to the whole current day by Session.Now, and defval stores the
            // same value as each field's default.
            String ct_from = Session.Now.ToString("yyyy-MM-dd 00:00:00");
            String ct_to = Session.Now.ToString("yyyy-MM-dd 23:59:59");
            Q("#ct_from").SetValue(ct_from)
                    .SetAttr("defval", ct_from);
            Q("#ct_to").SetValue(ct_to)
                    .SetAttr("defval", ct_to);
            OnClickSearch();
        }

        /// <summary>
        /// Checking the box reloads the employee choices from hr_employee_list3, and unchecking it
        /// reloads them from hr_employee_list.
        /// </summary>
        [Click("#is_show_deleted_employee")]
        private void OnClickShowDeletedEmployee()
        {
            if (Q("#is_show_deleted_employee").BoolValue == true)
            {
                Q("[qp='employee_id']").DbBindSelect("hr_employee_list3");
            }
            else
            {
                Q("[qp='employee_id']").DbBindSelect("hr_employee_list");
            }
        }

        /// <summary>
        /// 非销售出库单,PDA没有统计,所以将PDA的统计选项隐藏，要是选中了PDA,则将非销售出库单隐藏
        /// </summary>
        [SelectChanged("[qp='order_type']")]
        private void OnClickSelectChanged()
        {
            Int32 order_type = Q("[qp='order_type']").IntegerValue;
            // Order type 2 hides sta_type option 1 and shows option 0; any other order type shows
            // both options.
            if (order_type != 2)
            {
                Q("[qp='sta_type']").Q("option[value='0']").SetStyleAttr("display", "block");
                Q("[qp='sta_type']").Q("option[value='1']").SetStyleAttr("display", "block");
            }
            else
            {
                Q("[qp='sta_type']").Q("option[value='0']").SetStyleAttr("display", "block");
                Q("[qp='sta_type']").Q("option[value='1']").SetStyleAttr("display", "none");
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Int32 order_type = Q("[qp='order_type']").IntegerValue;
            // Repeats the rule from OnClickSelectChanged, so it also holds on the first search run
            // from OnLoad, before any selection change.
            if (order_type != 2)
            {
                Q("[qp='sta_type']").Q("option[value='0']").SetStyleAttr("display", "block");
                Q("[qp='sta_type']").Q("option[value='1']").SetStyleAttr("display", "block");
            }
            else
            {
                Q("[qp='sta_type']").Q("option[value='0']").SetStyleAttr("display", "block");
                Q("[qp='sta_type']").Q("option[value='1']").SetStyleAttr("display", "none");
            }
            // The query runs inside a DB.Protect scope with 180000 as its second argument, and the
            // scope ends when the using block exits.
            using (DB.Protect(false, 180000))
            {
                String filter = this.ToQueryParam(".flat_bar", "[qp]");
                Int32 date_flag = Q("#date_flag").IntegerValue;
                Int32 sta_type = Q("#sta_type").IntegerValue;
                // A date_flag or sta_type other than 0 or 1 binds nothing and leaves the list as
                // it was.
                if (date_flag == STAT_NO_DATE)
                {
                    if (sta_type == 0)
                    {
                        Q("#perform_list").DbBind("sta_performance_picking_nodate_query", filter);
                    }else if (sta_type == 1)
                    {
                        Q("#perform_list").DbBind("sta_performance_pda_picking_nodate_query", filter);
                    }
                }
                else if (date_flag == STAT_HAVE_DATE)
                {
                    if (sta_type == 0)
                    {
                        Q("#perform_list").DbBind("sta_performance_picking_date_query", filter);
                    }
                    else if (sta_type == 1)
                    {
                        Q("#perform_list").DbBind("sta_performance_pda_picking_date_query", filter);
                    }
                }
            }
        }

        [Command("#mnu_operator_stockout_order")]
        private void OnClickOperatorStockoutOrder()
        {
            // Needs a checked employee row. The detail window gets its employee_id, the current
            // time range and order type 1, which StaPerfromOperatorOrderWindow treats as sales
            // stockout.
            Element tr = Q("#perform_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择员工", false);
                return;
            }

            Dictionary<string, Object> p = new Dictionary<string, object>();
            p["employee_id"] = tr.GetData("employee_id", 0);
            p["ct_from"] = Q("[qp='ct_from']").GetValue();
            p["ct_to"] = Q("[qp='ct_to']").GetValue();
            p["order_type"] = 1; //销售出库单

            DoModal<StaPerfromOperatorOrderWindow, Dictionary<string, Object>>(null, p);
        }

        /// <summary>
        /// 导出数据
        /// </summary>
        [Click("#btn_export")]
        private void onClickExport()
        {
            // Exports the rows currently shown in #perform_list.
            ExportListView("#perform_list", true);
        }
    }
}
