/*
 * Opens the consumable stock-out summary with both consign date fields preset to today, then runs
 * one search. Each search click rebuilds the parameter string from the toolbar's [qp] inputs and
 * binds "consume_stockout_collect_query" to the summary list.
 */
using System;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using ZedGraph;
using System.Drawing.Drawing2D;


namespace RaldeRix.Control
{
    /// <summary>
    /// 耗材品出库汇总结
    /// </summary>
    [Window(View = "consume/consume_stockout_collect.html",
        Style = (
        Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_VISIBLE), Title = "耗材出库汇总账", Width = 900, Height = 600)]
    public class ConsumeStockOutCollectWindow : BaseWindow<Object>
    {
        //界面加载
        protected override void OnLoad()
        {
            String date = Session.Now.ToString("yyyy-MM-dd");
            Q("#consign_from").SetValue(date, true).SetAttr("defval", date);

            date = Session.Now.ToString("yyyy-MM-dd");
            Q("#consign_to").SetValue(date, true).SetAttr("defval", date);

            // Runs only after both dates are set, so the first query covers just today, with from
            // and to on the same day.
            OnClickSearch();
        }

        //查询
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            String queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#consume_stock_out_collect_list").DbPageBind("consume_stockout_collect_query", queryParams);
        }

    }
}
