/*
 * Lists sales stockout detail lines, running the filter-bar search both on load and from the
 * search button, and exports the list as displayed.
 */
using System;
using Htmlayout;
using RaldeRix.Service;
using CommonUtil;
using RaldeRix.Model;
using Microsoft.Win32;


namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stockout_sales_detail.html", Title = "���۳�����ϸ", Width = 1024, Height = 768, Style = Style.WS_OVERLAPPEDWINDOW)]
    class StockoutSalesDetailWindow : BaseWindow<Object>
    {
        public StockoutSalesDetailWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string doc = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_sales_list").DbPageBind("stockout_sales_detail_query", doc);
        }

        [Click("#btn_export")]
        void OnExport()
        {
            // Exports the rows currently bound in the list rather than running a new query.
            ExportListView("#stockout_sales_list");
        }
    }
}
