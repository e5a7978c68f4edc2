/*
 * Fills a per-employee performance list in a popup from the pack queries, picking the undated or
 * the dated one by the integer in #date_flag. Loading sets the range to the session day and
 * searches once. Unlike the plainer windows here, the search builds parameters and binds inside a
 * DB.Protect scope. Export takes the list as it currently stands.
 */
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(Title = "打包绩效", View = "statistic/sta_perform/sta_per_pack_view.html", Style = Style.WS_POPUPWINDOW, Width = 900, Height = 700)]
    public class StaPerfromPackWindow : BaseWindow<object>
    {
        /// <summary>
        /// The only accepted flag values. Anything else binds nothing and keeps the old rows.
        /// </summary>
        int STAT_NO_DATE = 0;
        int STAT_HAVE_DATE = 1;
        public StaPerfromPackWindow()
        {

        }

        protected override void OnLoad()
        {
            // Whole session day as text, from midnight to 23:59:59. It is written as both value
            // and defval.
            string ctfrom = Session.Now.ToString("yyyy-MM-dd 00:00:00");
            string ctto = Session.Now.ToString("yyyy-MM-dd 23:59:59");
            this.Q("#ct_from").SetValue(ctfrom).SetAttr("defval", ctfrom);
            this.Q("#ct_to").SetValue(ctto).SetAttr("defval", ctto);
            // Runs after the range is set, so the opening query uses it.
            OnClickSearch();
        }

        [Click("#is_show_deleted_employee")]
        private void OnClickShowDeletedEmployee()
        {
            if (this.Q("#is_show_deleted_employee").BoolValue == true)
            {
                // Swaps the select's source only; the search must be run again for the choice to
                // count.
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
            // The scope is disposed when the block ends, including when DbBind throws, because of
            // the using statement.
            using (DB.Protect(false, 180000))
            {
                string param = this.ToQueryParam(".flat_bar", "[qp]");
                int type = Q("#date_flag").IntegerValue;
                if(type == STAT_NO_DATE)
                    Q("#perform_list").DbBind("sta_performance_pack_nodate_query", param);
                else if(type == STAT_HAVE_DATE)
                    Q("#perform_list").DbBind("sta_performance_pack_date_query", param);
            }
        }

        [Click("#btn_export")]
        private void onClickExport()
        {
            // No search runs before exporting.
            ExportListView("#perform_list", true);
        }
    }
}
