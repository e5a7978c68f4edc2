/*
 * Shows the paged ticket change log, searched with the values of the .flat_bar [qp] fields, and
 * exports the list as displayed. The first search runs on load with whatever filters the view
 * starts with.
 */
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/owner_logistics/owner_logistics_ticket_change_log.html", Title = "充值记录", Width = 1366, Height = 768,Style = Style.WS_THICKFRAME)]
    class OwnerLogisticsTicketChangeLogWindow:BaseWindow<long>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#ticket_change_log_list").DbPageBind("ticket_change_log_query",qp);
        }

        [Click("#btn_export")]
        void OnClickBtnExport()
        {
            ExportListView("#ticket_change_log_list");
        }

    }
}
