/*
 * Runs slow-moving stock analysis. On load both date fields get today's date, also stored as their
 * defval, and a search runs. Each search first syncs the zone field's visibility with the
 * is_position checkbox. It then binds the paged list to the position-level query when that
 * checkbox's query parameter is true, and to the spec-level query otherwise.
 */
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;
namespace RaldeRix.Control
{
    [Window(Title = "滞销分析", View = "statistic/sta_data/sta_unmarketable.html", Style = Style.WS_OVERLAPPEDWINDOW, Width = 900, Height = 700)]
    class StaUnmarketableWindow : BaseWindow<object>
    {
        public StaUnmarketableWindow()
        {

        }

        protected override void OnLoad()
        {
            string nowDate = RaldeRix.Service.Session.Now.ToString("yyyy-MM-dd");
            Q("#start_day").SetValue(nowDate, true).SetAttr("defval", nowDate, true);
            string endDate = RaldeRix.Service.Session.Now.ToString("yyyy-MM-dd");
            Q("#end_day").SetValue(endDate, true).SetAttr("defval", endDate, true);
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Called first so the zone field's visibility matches the checkbox before the
            // parameters are read.
            OnChangeZoneNo();
            string qp = ToQueryParam(".flat_bar", "[qp]");
            bool position = Q("[qp=is_position]").GetValue().ToBool();
            if (position)
            {
                Q("#sta_unmarketable_list").DbPageBind("sta_spec_unmarketable_position_query", qp);
            }            
            else
            {
                Q("#sta_unmarketable_list").DbPageBind("sta_spec_unmarketable_query", qp);
            }            
        }


        [Click("#is_position")]
        private void OnChangeZoneNo()
        {
            bool position = Q("#is_position").BoolValue;
            if(position)
            {
                // The zone filter is shown only for position-level analysis.
                Q("#zone_no").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#zone_no").SetStyleAttr("display", "none", true);
            }
        }

    }
}
