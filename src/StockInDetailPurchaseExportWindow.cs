/*
 * Lists purchase stock-in detail lines in a paged grid and exports them. Each search reads the
 * filter bar and rebuilds three stock-in detail property captions and six goods-spec captions from
 * configuration. The spec captions are also written into the page's header cells. Both maps go
 * ahead of the query string into the paged binding.
 */
namespace RaldeRix.Control
{
    using System;
    using System.Collections.Generic;
    using RaldeRix.Model;
    using Htmlayout;
    using CommonUtil;
    using RaldeRix.Service;

    //采购入库明细导出
    [Window(View = "stock_in/stockin_detail_purchase_export.html", Title = "采购入库明细导出", Style = Style.WS_POPUPWINDOW, Width = 1024, Height = 600)]
    class StockInDetailPurchaseExportWindow : BaseWindow<Int32>
    {
        private Dictionary<string, string> stockinDetailCustHeaders;
        private Dictionary<string, string> specCustHeaders;

        protected override void OnLoad()
        {
            OnSearch();
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            string param = this.ToQueryParam(".flat_bar", "[qp]");

            stockinDetailCustHeaders = new Dictionary<string, string>();
            specCustHeaders = new Dictionary<string, string>();
            for (int i = 1; i <= 3; i++)
            {
                stockinDetailCustHeaders["stockin_detail_prop" + i] = Cache.GetCfg("stockin_detail_prop" + i, String.Empty);
            }
            // Each spec caption is written to its #propN header and stored in the map under propN,
            // both from the same configuration entry.
            for (int i = 1; i <= 6; i++)
            {
                this.Q("#prop" + i).SetText(Cache.GetCfg("goods_spec_prop" + i, String.Empty), true);
                specCustHeaders["prop" + i] = Cache.GetCfg("goods_spec_prop" + i, String.Empty);
            }
            // The detail captions, then the spec captions, then the query; this order must match
            // the stockin_detail_purchase_export binding.
            this.Q("#goods_list").DbPageBind2("stockin_detail_purchase_export", new object[] { stockinDetailCustHeaders, specCustHeaders, param });
        }

        [GotFocus(".more_search [delay_fill]")]
        private void OnLoadSpecProp(Element e)
        {
            // Lazy-filled filter dropdowns load on first focus from source 20 plus the src
            // attribute, so src 2 asks for source 22.
            e.FillDelay(20 + e.AttrInt("src", 0));
        }

        [Click("#btn_export")]
        private void OnClickBtnExport()
        {
            this.ExportListView("#goods_list");
        }
    }
}
