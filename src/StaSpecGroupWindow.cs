/*
 * Shows goods-combination analysis for a date range, with both dates set to today on load and one
 * search run at once. The search reads the group type filter and binds one list to one of four
 * paged queries. All four queries take the same parameter string built from the filter bar.
 */
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using Htmlayout;

namespace RaldeRix.Control
{
     [Window(Title = "货品搭配分析", View = "statistic/sta_data/sta_spec_group.html", Style = Style.WS_OVERLAPPED, Width = 900, Height = 700)]
    public class StaSpecGroupWindow : BaseWindow<object>
    {
        public StaSpecGroupWindow()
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
            // The group type is read once and compared with the four enum values in turn. A type
            // outside 1 to 4 binds nothing, so the list keeps its previous contents.
            int groupType = Q("[qp='group_type']").IntegerValue;
            if (groupType == ((int)GROUPTYPE.SINGLE).ToInteger())
            {
                Q("#sta_spec_group_list").DbPageBind("sta_spec_group_by_single", param);
            }
            else if (groupType == ((int)GROUPTYPE.GROUP).ToInteger())
            {
                Q("#sta_spec_group_list").DbPageBind("sta_spec_group_by_group", param); 
            }
            else if (groupType == ((int)GROUPTYPE.SAME_GOODS).ToInteger())
            {
                Q("#sta_spec_group_list").DbPageBind("sta_spec_group_by_same_goods", param);
            }
            else if ( groupType == ((int)GROUPTYPE.PRE_GOODS).ToInteger())
            {
                Q("#sta_spec_group_list").DbPageBind("sta_spec_group_by_pre_goods", param);
            }
        }

        /// <summary>
        /// These integers must match the values the group_type filter yields, because the search
        /// compares them directly.
        /// </summary>
        enum GROUPTYPE
        {
            SINGLE = 1,
            GROUP = 2,
            SAME_GOODS = 3,
            PRE_GOODS = 4
        }

    }
}
