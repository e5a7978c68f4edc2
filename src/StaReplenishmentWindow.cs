/*
 * Shows replenishment statistics for a date range. On load both date inputs are set to today's
 * date and a search runs once. Each search sends the filter bar's parameter string to one of two
 * paged queries, chosen by the zone type filter.
 */
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(Title="补货统计",View = "statistic/sta_data/sta_replenishment.html", Style = Style.WS_OVERLAPPED, Width = 900, Height = 700)]
    public class StaReplenishmentWindow : BaseWindow<object>
    {
        public StaReplenishmentWindow()
        {
        }

        protected override void OnLoad()
        {
            string str = Session.Now.ToString("yyyy-MM-dd");
            Q("#start_day").SetValue(str, true).SetAttr("defval", str, true);
            string str2 = Session.Now.ToString("yyyy-MM-dd");
            Q("#end_day").SetValue(str2, true).SetAttr("defval", str2, true);
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string param = this.ToQueryParam(".flat_bar", "[qp]");
            // Zone type 2 binds the pick-zone query and zone type 3 binds the stock-up-zone query.
            // Any other value runs no query, so the list keeps what it showed before.
            if (Q("[qp='zone_type']").IntegerValue == ((int)zoneType.PICK_ZONE).ToInteger())
            {
                Q("#sta_replenishment_list").DbPageBind("sta_replenishment_analysis_pickzone", param);
            }
            else if (Q("[qp='zone_type']").IntegerValue == ((int)zoneType.STOCK_UP_ZONE).ToInteger())
            {
                Q("#sta_replenishment_list").DbPageBind("sta_replenishment_analysis_stockupzone", param);
            }
        }

        /// <summary>
        /// These values are compared directly with the integer read from the zone_type filter, so
        /// they must match what that input yields.
        /// </summary>
        enum zoneType
        {
            PICK_ZONE = 2,
            STOCK_UP_ZONE = 3
        }

    }
}
