/*
 * Display-only dialog that copies the analysis values passed in args into its fields on load and
 * has no handlers of its own.
 */
using System.Collections.Generic;

using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    /**
     * @Html:/statistic/sta_data/sta_analyse_data.html
     * @Title:分析数据展示
     */
    [Window(Title = "分析数据展示"
        , View = "statistic/sta_data/sta_analyse_data.html"
        , Style = Style.WS_DLGFRAME | Style.WS_THICKFRAME, Width = 650
        , Height = 630)]
    class StaAnalyseDataWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // Every key read here must be present in args, since the dictionary indexer throws
            // KeyNotFoundException for a missing key.
            Q("#start_day").SetValue(this.args["start_day"], true);
            Q("#end_day").SetValue(this.args["end_day"], true);
            Q("[qp='warehouse_id']").SetValue(this.args["warehouse_id"], true);
            Q("[qp='goods_type_count_type']").SetValue(this.args["goods_type_count_type"], true);
            Q("[qp='goods_type_count']").SetValue(this.args["goods_type_count"], true);
            Q("[field='current_pop_goods_num']").SetValue(this.args["current_pop_goods_num"], true);
            Q("[field='current_pop_position_num']").SetValue(this.args["current_pop_position_num"], true);
            Q("[field='current_pop_num']").SetValue(this.args["current_pop_num"], true);
            // The percentage arrives as a preformatted string such as "25.00", and the suffix
            // turns it into "25.00%".
            Q("[field='current_pop_percent']").SetValue(this.args["current_pop_percent"] + "%", true);
            Q("[field='select_pop_goods_num']").SetValue(this.args["select_pop_goods_num"], true);
            Q("[field='select_pop_num']").SetValue(this.args["select_pop_num"], true);
            Q("[field='select_pop_percent']").SetValue(this.args["select_pop_percent"] + "%", true);
        }
    }
}
