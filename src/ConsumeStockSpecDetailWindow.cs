/*
 * Opens the consumable stock detail query maximized and runs one search at load. Each search click
 * turns the toolbar's [qp] inputs into a parameter string and binds
 * "consume_stock_spec_detail_query" to #all_goods_list. OnUnload does nothing.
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
    /// 耗材品库存详情查询
    /// </summary>
    [Window(View = "consume/consume_stock_spec_detail.html",
        Style = (
        Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_MAXIMIZE | Style.WS_VISIBLE), Title = "耗材库存详情", Width = 900, Height = 600)]
    public class ConsumeStockSpecDetailWindow : BaseWindow<Object>
    {
        //界面加载
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        //界面卸载调用函数
        protected override void OnUnload()
        {
        }

        //查询
        [Click("#btn_search")]
        private void OnClickSearch()
        {

            // Reads the inputs at click time, so toolbar edits take effect on the next click.
            String queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#all_goods_list").DbPageBind("consume_stock_spec_detail_query", queryParams);
        }

    }
}
