/*
 * Shows goods that have no alarm stock level. The list is filled once on load and again on each
 * search click, both through OnClickSearch, which pages query cfg_goods_no_alarm_stock_query using
 * the [qp] inputs in the .flat_bar toolbar as its filter.
 */
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    /// <summary>
    /// 无警戒库存窗体
    /// </summary>
    [Htmlayout.Window(View = "setting/basic/goods_alarm/goods_no_alarm_stock.html",
        Title = "无警戒库存货品",
        Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_TABSTOP,
        Width = 900, Height = 600)]
    class GoodsNoAlarmStockWindow : BaseWindow<object>
    {
        public GoodsNoAlarmStockWindow() { }

        protected override void OnLoad()
        {           
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            string filter = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_no_alarm_stock_list").DbPageBind("cfg_goods_no_alarm_stock_query", filter);
        }
    }
}
