/*
 * Lists sub-orders from the "stock_pd_sub_query" query in a paged grid filtered by the search bar,
 * and shows the selected row's detail lines in a bottom tab. Loading attaches the detail list to
 * its query and runs one search. Clicking a row passes its record id to BindTab, whose callback
 * binds the detail list when the tab is "order_detail".
 */
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "stock/stock_pd/stock_pd_sub_query.html", Title = "盘点子单管理", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
    class StockPdSubQueryWindow : BaseWindow<Dictionary<string, object>>
    {
        public StockPdSubQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#order_detail_list").Xcall("attach", "stock_pd_sub_detail_get");

            OnClickSearch();
        }

        protected override void OnUnload()
        {

        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Gathers the inputs marked [qp] inside .flat_bar into the single parameter string
            // passed to the paged query.
            string param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#order_list").DbPageBind("stock_pd_sub_query", param);
        }

        [ClickTR("#order_list")]
        void OnClickOrderList()
        {
            int id = (int)Q("#order_list>tr:checked").RecId();
            BindTab("#bottom_tabs", OnBindTab, id);
        }

        void OnBindTab(string name, Element el, int orderId)
        {
            // Tabs with any other name are left unbound.
            switch (name)
            {
                case "order_detail":
                    el.Q("#order_detail_list").DbPageBind("stock_pd_sub_detail_get", orderId);
                    break;
            }
        }
    }
}
