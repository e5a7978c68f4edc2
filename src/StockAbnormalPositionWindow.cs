/*
 * Shows a paged list of abnormal stock positions, queried through stock_abnormal_position_query
 * with the [qp] filters under .flat_bar; the list loads on open and again on each search click.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Service;
using RaldeRix.Model;
namespace RaldeRix.Control
{
    [Window(View = "stock/stock_mgr/stock_abnormal_position.html", Title = "异常货位", Style = Style.WS_OVERLAPPED, Width = 1500, Height = 800)]
    public class StockAbnormalPositionWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        /// <summary>
        /// 点击查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbPageBind("stock_abnormal_position_query", queryParams);
        }
    }
}
