/*
 * A window runs its position query as soon as it loads and again on each #btn_search click. It
 * binds the "sta_position_analysis" paged query to #sta_position_list, filtered by the "[qp]"
 * inputs under ".flat_bar".
 */
using System;
using System.IO.Compression;
using CommonUtil;
using Htmlayout;
using RaldeRix.Service;
using ZedGraph;

namespace RaldeRix.Control
{
    [Window(Title = "货位分析",
        View = "statistic/sta_data/sta_position.html",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_CAPTION,
        Width = 900, Height = 700)]
    class StaPositionWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            // No input defaults are set here, so the first query uses whatever the view's inputs
            // already hold.
            OnClickSearch();
        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string param = ToQueryParam(".flat_bar", "[qp]");
            Q("#sta_position_list").DbPageBind("sta_position_analysis", param);
        }

    }
}
