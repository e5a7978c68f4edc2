/*
 * Shows a paged list of the operation log entries tied to one recharge record. The int window
 * argument is that record's id, passed to the query on load and on each search.
 */
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/sys/user_recharge_record_detail.html",
            Title = "充值记录详情",
            Style = Style.WS_POPUPWINDOW,
            Width = 800, Height = 600)]
    public class UserRechargeRecordDetailWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string query_param = ToQueryParam(".flat_bar", "[qp]");
            // This is the same query the record list window uses for its operation log type. That
            // window passes 0 here, while this window passes the chosen rec_id.
            Q("#record_detail_list").DbPageBind("fee_user_operation_log_query", 
                query_param, args);
        }
    }
}
