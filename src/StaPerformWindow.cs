/*
 * Queries performance statistics for a day range that defaults to the first of the current month
 * through today. The search bar's [qp] fields form the query parameter. #seearch_type picks the
 * source: 0 uses the stored statistics query, and any other value uses the live one.
 */
namespace RaldeRix.Control
{
    using Htmlayout;
    using RaldeRix.Model;
    using RaldeRix.Service;
    using CommonUtil;

    [Window(Title="绩效统计", View="statistic/sta_perform/sta_perform.html", Width=900, Height=700, Style = Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX | Style.WS_DLGFRAME)]
    internal class StaPerformWindow : BaseWindow<object>
    {
        
        protected override void OnLoad()
        {
            // These dates carry no time part, unlike the shipping summary's range; defval keeps
            // them as the reset values.
            string str = Session.Now.ToString("yyyy-MM-01");
            this.Q("#start_day").SetValue(str, true).SetAttr("defval", str, true);
            string str2 = Session.Now.ToString("yyyy-MM-dd");
            this.Q("#end_day").SetValue(str2, true).SetAttr("defval", str2, true);
            this.OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string param = this.ToQueryParam(".flat_bar", "[qp]");
            if (this.Q("#seearch_type").GetValue().ToInteger() == 0)
            {
                this.Q("#perform_list").DbBind("stat_performance_query", new object[] {param});
            }
            else
            {
                this.Q("#perform_list").DbBind("stat_performance_live_query", new object[] {param});
            }
        }
    }
}
