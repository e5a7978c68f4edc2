/*
 * Opens the consumable stock-out detail ledger maximized and fills #ct_from and #ct_to with
 * today's date before running the first search. Later search clicks rebuild the parameter string
 * from the toolbar's [qp] inputs and bind "consume_stock_out_collect_detail" to
 * #stock_out_collect_list. OnUnload does nothing.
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
    /// 耗材出库明细账
    /// </summary>
    ///
    [Window(View = "consume/consume_stock_out_detail.html",
    Style = (
        Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_MAXIMIZE | Style.WS_VISIBLE),
                Title = "耗材出库汇明细账", Width = 960, Height = 640)]
    internal class ConsumeStockOutDetailWindow : BaseWindow<Object>
    {
        //界面加载
        protected override void OnLoad()
        {

            String date = Session.Now.ToString("yyyy-MM-dd");
            Q("#ct_from").SetValue(date, true).SetAttr("defval", date);

            date = Session.Now.ToString("yyyy-MM-dd");
            Q("#ct_to").SetValue(date, true).SetAttr("defval", date);

            // Called last, so the first query already sees both date fields set, with from and to
            // on the same day.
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
            String queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_out_collect_list").DbPageBind("consume_stock_out_collect_detail", queryParams);
        }

    }
}
