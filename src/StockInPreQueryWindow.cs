/*
 * Lists pre-inbound orders and shows the detail of the selected order. Loading the window and
 * clicking the search button both run the same search: it collects the filter values under
 * .flat_bar that carry the qp attribute and page-binds the order list with the
 * stockin_pre_order_query query. Clicking an order row passes that row's record id to the bottom
 * tabs, where only the detail tab loads data for it.
 */
using System.Collections.Generic;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "stock_in/stockin_pre_query.html", Title = "预入库单管理", Style = Style.WS_SIZABLE_DLG,
        Width = 700, Height = 350)]
#pragma warning disable CS0436
    internal class StockInPreQueryWindow : BaseWindow<Dictionary<string, object>>
#pragma warning restore CS0436
    {

        /// <summary>
        /// 初始化
        /// </summary>
        protected override void OnLoad()
        {
            // Runs the search once on open so the list is filled using the filter inputs' initial
            // values.
            OnClickSearch();
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#stockin_pre_order_list").DbPageBind("stockin_pre_order_query", qp);
        }

        /// <summary>
        /// 订单列表切换，加载该订单内的商品列表
        /// </summary>
        [ClickTR("#stockin_pre_order_list")]
        private void OnClickStockPreOrderList()
        {
            Htmlayout.Element el = Q("#stockin_pre_order_list>tr:checked");
            // If no row is checked, the bottom tabs keep their previous content.
            if (el == null)
            {
                return;
            }

            long preOrderId = el.RecId();
            BindTab("#bottom_tabs", OnBindTab, preOrderId);
        }

        private void OnBindTab(string name, Htmlayout.Element el, long preId)
        {
            switch (name)
            {
                // The detail list is bound by the pre-order id taken from the checked row; every
                // other tab name falls through and loads nothing.
                case "stockin_pre_order_detail":
                    el.Q("#stockin_pre_order_detail").DbBind("stockin_pre_detail_get_by_preid", preId);
                    break;
                default:
                    break;
            }
        }
    }
}
