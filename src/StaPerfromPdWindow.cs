/*
 * Fills a per-employee performance list in a popup from the pd queries, choosing the undated or
 * the dated one by #date_flag. Loading sets the range to the session day and runs one search. The
 * employee checkbox changes only which named source fills the employee select, and export uses the
 * list as last bound.
 */
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(Title = "盘点绩效", View = "statistic/sta_perform/sta_per_pd_view.html", Style = Style.WS_POPUPWINDOW, Width = 900, Height = 700)]
    public class StaPerfromPdWindow : BaseWindow<object>
    {
        /// <summary>
        /// Compared with #date_flag. A value outside these two makes the search do nothing.
        /// </summary>
        int STAT_NO_DATE = 0;
        int STAT_HAVE_DATE = 1;
        public StaPerfromPdWindow()
        {

        }

        protected override void OnLoad()
        {
            // Session-day range ending at 23:59:59. The same strings are stored in defval.
            string ctfrom = Session.Now.ToString("yyyy-MM-dd 00:00:00");
            string ctto = Session.Now.ToString("yyyy-MM-dd 23:59:59");
            this.Q("#ct_from").SetValue(ctfrom).SetAttr("defval", ctfrom);
            this.Q("#ct_to").SetValue(ctto).SetAttr("defval", ctto);
            // Must follow the two assignments so the first query sees the day range.
            OnClickSearch();
        }

        [Click("#is_show_deleted_employee")]
        private void OnClickShowDeletedEmployee()
        {
            if (this.Q("#is_show_deleted_employee").BoolValue == true)
            {
                // The list itself is not re-queried here.
                this.Q("[qp='employee_id']").DbBindSelect("hr_employee_list3");
            }
            else
            {
                this.Q("[qp='employee_id']").DbBindSelect("hr_employee_list");
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string param = this.ToQueryParam(".flat_bar", "[qp]");
            int type = Q("#date_flag").IntegerValue;
            // Both queries receive the identical parameter string; only the query name depends on
            // the flag.
            if(type == STAT_NO_DATE)
                this.Q("#perform_list").DbBind("sta_performance_pd_nodate_query", param);
            else if(type == STAT_HAVE_DATE)
                this.Q("#perform_list").DbBind("sta_performance_pd_date_query", param);
        }

        [Click("#btn_export")]
        private void onClickExport()
        {
            // Exports the current contents without searching again.
            ExportListView("#perform_list", true);
        }
    }
}
