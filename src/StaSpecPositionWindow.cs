/*
 * Shows an analysis of goods by storage position. On open, the date range defaults to the first
 * day of the current month through today, and a search runs at once. Each search chooses one of
 * four database queries from two dropdowns: consign type picks which set of queries to use, and
 * statistics way picks a plain or a frequency analysis.
 */
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "statistic/sta_data/sta_spec_position.html", Title = "货品货位分析",
        Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME,
        Width = 900, Height = 700)]
    class StaSpecPositionWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // For example, on the 15th of a month the range runs from the 1st to the 15th of that
            // month.
            string firstDay= Session.Now.ToString("yyyy-MM-01");
            Q("#start_day").SetValue(firstDay).SetAttr("defval", firstDay);

            string endDay = Session.Now.ToString("yyyy-MM-dd");
            Q("#end_day").SetValue(endDay).SetAttr("defval", endDay);

            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string query = ToQueryParam(".flat_bar");

            int consignType = Q("#consign_type").IntegerValue;
            int statisticsWay = Q("#statistics_way").IntegerValue;
            // Any nonzero statistics way takes the frequency branch, so consign type 1 with way 2
            // uses the consign frequency query. Consign types other than 0 and 1 match no case and
            // leave the list unbound.
            switch (consignType)
            {
                case 0:
                    if (statisticsWay == 0)
                        Q("#sta_spec_position_list").DbPageBind("stockout_order_detail_position_analyse", query);
                    else
                        Q("#sta_spec_position_list").DbPageBind("stockout_order_detail_position_frequency_analyse", query);
                    break;
                case 1:
                    if (statisticsWay == 0)
                        Q("#sta_spec_position_list").DbPageBind("stockout_order_detail_position_consign_analyse", query);
                    else
                        Q("#sta_spec_position_list").DbPageBind("stockout_order_detail_position_consign_frequency_analyse", query);
                    break;
            }
        }
    }
}
