/*
 * Shows a paged list of deduction fee details for the record id passed in as the window argument.
 * It queries once on load and again on each search click.
 */
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/sys/deduction_fee_detail.html",
        Title = "扣费明细",
        Style = Style.WS_POPUPWINDOW,
        Width = 900, Height = 600)]
    public class DeductionFeeDetailWindow : BaseWindow<long>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string query_param = ToQueryParam(".flat_bar", "[qp]");
            // The long window argument is passed to the query as an extra value, next to the
            // filter fields marked qp inside .flat_bar.
            Q("#deduction_detail_list").DbPageBind("sys_deduction_fee_detail_query", 
                query_param, args);
        }
    }
}
