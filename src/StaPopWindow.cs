/*
 * Hot-selling analysis window that pages a sales query over a date range, defaulting to the
 * current month. Analyse imports the selected goods ids and reads one summary row using the same
 * filter. It then derives two order percentages from that row and shows them, with the filter
 * values, in StaAnalyseDataWindow.
 */
using System;
using System.Collections.Generic;

using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    /**
     * @Html:/statistic/sta_data/sta_pop.html
     * @Title:热卖分析
     */
    [Window(Title = "热卖分析"
        , View = "statistic/sta_data/sta_pop.html"
        , Style = Style.WS_SYSMENU | Style.WS_THICKFRAME, Width = 900
        , Height = 700)]
    class StaPopWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The "01" literal makes the start the first day of the current month, e.g. any day in
            // a month gives that month's day 01; the same value is also stored as defval.
            string start_day = Session.Now.ToString("yyyy-MM-01");
            Q("#start_day").SetValue(start_day, true).SetAttr("defval", start_day, true);
            string end_day = Session.Now.ToString("yyyy-MM-dd");
            Q("#end_day").SetValue(end_day, true).SetAttr("defval", end_day, true);
            this.OnClickSearch();
        }


        /**
         * 查询
         * @QueryWhere:[qp]
         */
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var sql_filter = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#sta_pop_list").DbPageBind("stat_stockout_order_detail_pop_analyse", sql_filter);
        }


        /**
         * 分析
         * @SelectedRows:#sta_pop_list
         * @QueryWhere:[qp]
         */
        [Command("#mnu_percent_analyse"), Click("#btn_percent_analyse")]
        private void OnClickAnalyse()
        {
            // A count of 0 stops with an alert before anything is imported.
            var goods_list = Q("#sta_pop_list").SelectedRowsId();
            if (goods_list.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            // Ids are imported before the summary row is read, with the same filter as the search.
            DB.Exec("sys_import_tmp", JSON.Stringify(goods_list));
            var sql_filter = this.ToQueryParam(".flat_bar", "[qp]");
            var row = DB.Row("stat_analyse_data_show", sql_filter);
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["start_day"] = Q("#start_day").GetValue();
            args["end_day"] = Q("#end_day").GetValue();
            args["warehouse_id"] = Q("[qp='warehouse_id']").IntegerValue;
            args["goods_type_count_type"] = Q("[qp='goods_type_count_type']").IntegerValue;
            args["goods_type_count"] = Q("[qp='goods_type_count']").StringValue;
            args["current_pop_goods_num"] = row["current_pop_goods_num"].ToInteger();
            args["current_pop_position_num"] = row["current_pop_position_num"].ToInteger();
            // Percentage of orders for current hot goods, two decimals: e.g. 30 of 120 orders
            // gives 30 * 100d / 120 = 25.0, shown as "25.00"; the 100d makes the division floating
            // point.
            args["current_pop_percent"] = Convert.ToDouble(row["current_pop_order_num"].ToInteger() * 100d / row["all_order_num"].ToInteger()).ToString("0.00");
            args["current_pop_num"] = row["current_pop_order_num"].ToInteger();
            // Selected count comes from the grid selection, not from the summary row.
            args["select_pop_goods_num"] = goods_list.Count;
            args["select_pop_num"] = row["expect_pop_order_num"].ToInteger();
            args["select_pop_percent"] = Convert.ToDouble(row["expect_pop_order_num"].ToInteger() * 100d / row["all_order_num"].ToInteger()).ToString("0.00");
            // The result is ignored, since the dialog only displays values.
            this.DoModal<StaAnalyseDataWindow, Dictionary<string, object>>(null, args, null);
        }
    }
}
