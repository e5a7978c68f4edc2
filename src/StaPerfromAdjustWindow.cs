/*
 * Fills a per-employee performance list in a popup with one of two named queries, chosen by
 * whether #date_flag asks for the undated or the dated statistic. On load the time range is set to
 * the session day and a search runs at once. The filter bar, the checked row and the current range
 * inputs together feed the operator detail dialog. Export works on whatever the list holds at that
 * moment.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(Title = "入库移位绩效", View = "statistic/sta_perform/sta_per_adjust_view.html", Style = Style.WS_POPUPWINDOW, Width = 900, Height = 700)]
    public class StaPerfromAdjustWindow : BaseWindow<object>
    {
        /// <summary>
        /// Compared with the integer value of #date_flag. Any other value makes a search bind
        /// nothing, so the previous rows stay on screen.
        /// </summary>
        int STAT_NO_DATE = 0;
        int STAT_HAVE_DATE = 1;
        public StaPerfromAdjustWindow()
        {

        }

        protected override void OnLoad()
        {
            // The range covers the whole session day as text and ends at 23:59:59. Each string is
            // written both as the value and as defval.
            string ctfrom = Session.Now.ToString("yyyy-MM-dd 00:00:00");
            string ctto = Session.Now.ToString("yyyy-MM-dd 23:59:59");
            this.Q("#ct_from").SetValue(ctfrom).SetAttr("defval", ctfrom);
            this.Q("#ct_to").SetValue(ctto).SetAttr("defval", ctto);
            // Runs after both fields are set, so the first query already uses the day range.
            OnClickSearch();
        }

        [Click("#is_show_deleted_employee")]
        private void OnClickShowDeletedEmployee()
        {
            if (this.Q("#is_show_deleted_employee").BoolValue == true)
            {
                // Only the data source of the employee select changes here. The list is not
                // queried again until the next search.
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
            if(type == STAT_NO_DATE)
                this.Q("#perform_list").DbBind("sta_performance_adjust_nodate_query", param);
            else if(type == STAT_HAVE_DATE)
                this.Q("#perform_list").DbBind("sta_performance_adjust_date_query", param);
        }

        [Command("#mnu_operator_stock_adjust")]
        private void OnClickOperatorStockAdjust()
        {
            // With no checked row this is null, so the alert shows and no dialog opens.
            var item = Q("#perform_list > tr:checked");
            if (item == null)
            {
                Alert("请选择员工", false, "旺店通WMS");
                return;
            }

            Dictionary<string, object> param = new Dictionary<string, object>();
            param["employee_id"] = item.GetData("employee_id");
            // The range is read at click time, so edits made after the last search reach the
            // dialog even though the list still shows older results.
            param["ct_from"] = this.Q("[qp='ct_from']").GetValue();
            param["ct_to"] = this.Q("[qp='ct_to']").GetValue();
            // This value is fixed per window. The putaway and stock windows here pass 9 and 12
            // instead.
            param["operator_type"] = 8;
            DoModal<StaPerfromOperatorAdjustOrderWindow, Dictionary<string, object>>(null, param, null);
        }

        [Click("#btn_export")]
        private void onClickExport()
        {
            // No search runs first, so the export reflects the last bound result.
            ExportListView("#perform_list", true);
        }
    }
}
