/*
 * Shows order-printing performance per employee for a time range that defaults to today, and loads
 * it as soon as the window opens. The #date_flag choice decides which of two database queries
 * fills the list, and the list can be exported.
 */
using System;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(Title = "打单绩效", 
            View = "statistic/sta_perform/sta_per_orderprinter_view.html",
            Style = Style.WS_MINIMIZEBOX
                  | Style.WS_MAXIMIZEBOX
                | Style.WS_BORDER
              | Style.WS_THICKFRAME
              | Style.WS_CAPTION
                  | Style.WS_OVERLAPPEDWINDOW,
            Width = 900, Height = 700)]
    public class StaPerfromOrderPrinterWindow : BaseWindow<object>
    {
        /// <summary>
        /// Values of #date_flag compared in OnClickSearch: 0 picks the nodate query, 1 picks the
        /// date query.
        /// </summary>
        private Int32 STAT_NO_DATE = 0;
        private Int32 STAT_HAVE_DATE = 1;

        public StaPerfromOrderPrinterWindow()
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

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The query runs inside a DB.Protect scope with 180000 as its second argument, and the
            // scope ends when the using block exits.
            using (DB.Protect(false, 180000))
            {
                String filter = this.ToQueryParam(".flat_bar", "[qp]");
                Int32 date_flag = Q("#date_flag").IntegerValue;
                // Any other #date_flag value binds nothing and leaves the list as it was.
                if (date_flag == STAT_NO_DATE)
                {
                    Q("#perform_list").DbBind("sta_performance_orderprinter_nodate_query", filter);
                }
                else if (date_flag == STAT_HAVE_DATE)
                {
                    Q("#perform_list").DbBind("sta_performance_orderprinter_date_query", filter);
                }
            }
        }

        [Click("#btn_export")]
        private void onClickExport()
        {
            // Exports the rows currently shown in #perform_list.
            ExportListView("#perform_list", true);
        }
    }
}
