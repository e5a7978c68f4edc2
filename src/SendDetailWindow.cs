/*
 * A read-only shipment detail report whose time range defaults to the whole of the current session
 * day. OnLoad fills both ends of the range and runs the first search at once. Each search pages
 * #send_detail_list using the query parameters from the filter bar.
 */
using System;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
namespace RaldeRix.Control
{
    [Window(Title="发货明细账", View = "statistic/sta_send/send_detail.html", Style = Style.WS_THICKFRAME, Width = 960, Height = 640)]
    class SendDetailWindow : BaseWindow<object>
    {
        public SendDetailWindow()
        {
        }
        protected override void OnLoad()
        {
            // The dates come from Session.Now, not from the local clock. For a session date of
            // 2024-03-05 the range is 2024-03-05 00:00:00 to 2024-03-05 23:59:59.
            DateTime Start = Session.Now;
            String From = Start.ToString("yyyy-MM-dd");
            From += " 00:00:00";
            // The same value is stored as defval too, which keeps the default alongside the
            // current field value.
            Q("#consign_from").SetValue(From).SetAttr("defval", From);
            DateTime End = Session.Now;
            String To = End.ToString("yyyy-MM-dd");
            To += " 23:59:59";
            Q("#consign_to").SetValue(To).SetAttr("defval", To);
            OnClickSearch();
        }
        protected override void OnUnload()
        {
        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#send_detail_list").DbPageBind("sta_send_detail_query", qp);
        }
    }
}
