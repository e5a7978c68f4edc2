/*
 * Fills a per-employee performance list in a popup from the weight queries inside a DB.Protect
 * scope, choosing the undated or the dated one by #date_flag. Loading sets the range to the
 * session day and runs one search. The employee checkbox uses a different pair of sources from the
 * other windows here.
 */
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(Title = "称重绩效", View = "statistic/sta_perform/sta_per_weight_view.html", Style = Style.WS_POPUPWINDOW, Width = 900, Height = 700)]
    public class StaPerfromWeightWindow : BaseWindow<object>
    {
        /// <summary>
        /// A #date_flag value outside these two makes the search bind nothing.
        /// </summary>
        int STAT_NO_DATE = 0;
        int STAT_HAVE_DATE = 1;
        public StaPerfromWeightWindow()
        {

        }

        protected override void OnLoad()
        {
            // Session-day range ending at 23:59:59, also saved as defval.
            string ctfrom = Session.Now.ToString("yyyy-MM-dd 00:00:00");
            string ctto = Session.Now.ToString("yyyy-MM-dd 23:59:59");
            this.Q("#ct_from").SetValue(ctfrom).SetAttr("defval", ctfrom);
            this.Q("#ct_to").SetValue(ctto).SetAttr("defval", ctto);
            // Runs after the range fields are filled, so the first query uses them.
            OnClickSearch();
        }

        [Click("#is_show_deleted_employee")]
        private void OnClickShowDeletedEmployee()
        {
            if (this.Q("#is_show_deleted_employee").BoolValue == true)
            {
                // This window binds hr_employee_list4 and hr_employee_list2, where the others use
                // hr_employee_list3 and hr_employee_list. Either way, the list waits for the next
                // search.
                this.Q("[qp='employee_id']").DbBindSelect("hr_employee_list4");
            }
            else
            {
                this.Q("[qp='employee_id']").DbBindSelect("hr_employee_list2");
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Disposed at the end of the block by using, even if DbBind throws.
            using (DB.Protect(false, 180000))
            {
                string param = this.ToQueryParam(".flat_bar", "[qp]");
                int type = Q("#date_flag").IntegerValue;
                if(type == STAT_NO_DATE)
                    this.Q("#perform_list").DbBind("sta_performance_weight_nodate_query", param);
                else if(type == STAT_HAVE_DATE)
                    this.Q("#perform_list").DbBind("sta_performance_weight_date_query", param);
            }
        }

        [Click("#btn_export")]
        private void onClickExport()
        {
            // Exports the current contents without searching first.
            ExportListView("#perform_list", true);
        }
    }
}
