/*
 * A child window that lists historical sales stock-out detail rows and can export them. Loading
 * the window runs the same search as the search button, so the list is filled before the user
 * touches the filter bar.
 */
using CommonUtil;
using System.Collections.Generic;
using RaldeRix.Service;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(
         View = "stock_out/stockout_sales/his_stockout_sales_detail.html",
         Title = "历史销售出库明细",
         Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
         Width = 1024,
         Height = 768
         )]
    class HisStockoutSalesDetailWindow : BaseWindow<object>
    {
        public HisStockoutSalesDetailWindow()
            : base()
        {

        }
        protected override void OnLoad()
        {
            OnClickSearch();
        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            {

                // The fields collected from the .flat_bar filter bar get is_history set to 1
                // before the paged query is bound to the list.
                var args = this.ToQueryParam(".flat_bar", new Dictionary<string, object>
                {
                    {"is_history",1}
                });

                this.Q("#stockout_sales_list").DbPageBind("stockout_sales_detail_query", args);
            }
        }

        [Click("#btn_export")]
        private void OnExport()
        {
            this.ExportListView("#stockout_sales_list");
        }

    }
}
