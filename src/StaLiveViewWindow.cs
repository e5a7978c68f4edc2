/*
 * Shows live pick, examine and package performance in three tables, each bound from its own
 * parameterless query. The same refresh runs on open and on the refresh button.
 */
namespace RaldeRix.Control
{
    using Htmlayout;
    using RaldeRix.Model;
    using RaldeRix.Service;
    using CommonUtil;

    [Window(Title="实时绩效", View="statistic/sta_perform/sta_live_per.html", Width=900, Height=700, Style = Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX | Style.WS_DLGFRAME)]
    internal class StaLiveViewWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            this.OnClickRefresh();
        }

        [Click("#btn_refresh")]
        private void OnClickRefresh()
        {
            this.Q("#pick_performance").DbBind("sta_live_view_pick", new object[0]);
            this.Q("#examine_performance").DbBind("sta_live_view_examine", new object[0]);
            this.Q("#package_performance").DbBind("sta_live_view_package", new object[0]);
        }
        
        protected override void OnUnload()
        {
        }

    }
}
