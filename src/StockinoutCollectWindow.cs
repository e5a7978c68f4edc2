/*
 * Shows a paged stock in and out summary for a date range. On load, both date fields are set to
 * today, and the same value is stored as their defval attribute. The first search then runs at
 * once.
 */
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Control;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(Title = "出入库汇总账", View = "statistic/sta_stock/stock_inout_collect.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    internal class StockinoutCollectWindow : BaseWindow<object>
    {
        public StockinoutCollectWindow() { }

        protected override void OnLoad()
        {
            var date = Session.Now.ToString("yyyy-MM-dd");
            Q("#date_from").SetValue(date).SetAttr("defval", date);
            var dateTo = Session.Now.ToString("yyyy-MM-dd");
            Q("#date_to").SetValue(dateTo).SetAttr("defval", dateTo);
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Later searches read whatever [qp] fields under .flat_bar currently hold, including
            // both dates.
            var qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_inout_collect_list").DbPageBind("stockinout_collect_query", qp);
        }
    }
}
