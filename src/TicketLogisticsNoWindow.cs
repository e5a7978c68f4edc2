/*
 * Lists the logistics numbers recorded under one ticket. The args ticket_id is merged into the
 * .flat_bar [qp] query values, so each search, including the first one on load, stays limited to
 * that ticket.
 */
using System.Collections.Generic;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/owner_logistics/ticket_logistics_no_select.html", Title = "查看物流单号", Width = 800, Height = 600)]
    class TicketLogisticsNoWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            object ticketId = args["ticket_id"];
            string qp = ToQueryParam(".flat_bar", new Dictionary<string, object>() { { "ticket_id", ticketId } }, "[qp]");
            Q("#logistics_list").DbPageBind("ticket_logistics_no_query", qp);
        }
    }
}
