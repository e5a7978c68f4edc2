/*
 * Fills a per-employee performance list in a popup from the stock-in queries inside a DB.Protect
 * scope. Two inputs pick one of four query names: #date_flag decides undated or dated, and an
 * empty src_order_type selects the variants ending in 2. Loading sets the range to the session day
 * and searches once. Export uses whatever is bound.
 */
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(Title = "入库绩效", View = "statistic/sta_perform/sta_per_stockin_view.html", Style = Style.WS_POPUPWINDOW, Width = 900, Height = 700)]
    public class StaPerfromStockInWindow : BaseWindow<object>
    {
        /// <summary>
        /// Flag values outside these two make the search bind nothing in either branch.
        /// </summary>
        int STAT_NO_DATE = 0;
        int STAT_HAVE_DATE = 1;
        public StaPerfromStockInWindow()
        {

        }

        protected override void OnLoad()
        {
            // The range spans the session day up to 23:59:59 and is also kept in defval.
            string ctfrom = Session.Now.ToString("yyyy-MM-dd 00:00:00");
            string ctto = Session.Now.ToString("yyyy-MM-dd 23:59:59");
            this.Q("#ct_from").SetValue(ctfrom).SetAttr("defval", ctfrom);
            this.Q("#ct_to").SetValue(ctto).SetAttr("defval", ctto);
            // Placed after the range is set so the initial query uses it.
            OnClickSearch();
        }

        [Click("#is_show_deleted_employee")]
        private void OnClickShowDeletedEmployee()
        {
            if (this.Q("#is_show_deleted_employee").BoolValue == true)
            {
                // Only the select's source changes; search again to apply it.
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
            using (DB.Protect(false, 180000))
            {
                string param = this.ToQueryParam(".flat_bar", "[qp]");
                int type = Q("#date_flag").IntegerValue;
                string src_order_type = Q("[qp='src_order_type']").StringValue;
                // Only an exact empty string leads here; a null StringValue would compare unequal
                // and take the else branch.
                if (src_order_type == string.Empty)
                {
                    if(type == STAT_NO_DATE)
                        this.Q("#perform_list").DbBind("sta_performance_stockin_nodate_query2", param);
                    else if(type == STAT_HAVE_DATE)
                        this.Q("#perform_list").DbBind("sta_performance_stockin_date_query2", param);
                }
                else
                {
                    // With src_order_type set, the plain query names are used; the parameter
                    // string is the same in all four cases.
                    if (type == STAT_NO_DATE)
                        this.Q("#perform_list").DbBind("sta_performance_stockin_nodate_query", param);
                    else if(type == STAT_HAVE_DATE)
                        this.Q("#perform_list").DbBind("sta_performance_stockin_date_query", param);
                }
            }
        }

        [Click("#btn_export")]
        private void onClickExport()
        {
            // Exports the current list without searching first.
            ExportListView("#perform_list", true);
        }
    }
}
