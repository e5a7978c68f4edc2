/*
 * Popup window that lists purchase-return outbound detail rows in a paged grid and exports them.
 * On load and on every search click it reads the filter bar into a query string and reloads the
 * captions of six goods-spec property columns and three purchase-return property columns from
 * configuration. Both caption maps are passed with the query to the paged binding. Export writes
 * out whatever the grid currently holds.
 */
namespace RaldeRix.Control
{
    using System;
    using System.Collections.Generic;
    using RaldeRix.Model;
    using Htmlayout;
    using CommonUtil;
    using RaldeRix.Service;

    //采购退货出库明细导出
    [Window(View = "stock_out/stockout_unsales/purchase_return_detail_export.html", Title = "导出采购退货出库明细", Style = Style.WS_POPUPWINDOW, Width = 1366, Height = 768)]
    class PurchaseReturnDetailExportWindow : BaseWindow<object>
    {
        /// <summary>
        /// Column key to caption map for the six goods-spec property columns, rebuilt on each
        /// search.
        /// </summary>
        private Dictionary<string, string> specCustHeaders;
        //采购退货信息
        private Dictionary<string, string> PurchaseReturnPropHeaders;

        protected override void OnLoad()
        {
            OnSearch();
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            string param = this.ToQueryParam(".flat_bar", "[qp]");

            specCustHeaders = new Dictionary<string, string>();
            // Captions are read again on every search, so a configuration change shows up without
            // reopening the window; an unset entry falls back to an empty string.
            for (int i = 1; i <= 6; i++)
            {
                this.Q("#prop" + i).SetText(Cache.GetCfg("goods_spec_prop" + i, String.Empty), true);
                specCustHeaders["prop" + i] = Cache.GetCfg("goods_spec_prop" + i, String.Empty);
            }

            PurchaseReturnPropHeaders = new Dictionary<string, string>();
            for (int i = 1; i <= 3; i++)
            {
                this.Q("#purchase_return_prop" + i).SetText(Cache.GetCfg("purchase_return_prop" + i, String.Empty), true);
                PurchaseReturnPropHeaders["purchase_return_prop" + i] = Cache.GetCfg("purchase_return_prop" + i, String.Empty);
            }

            // The spec map, then the purchase-return map, then the query string; this argument
            // order must match what the purchase_return_detail_export binding expects.
            this.Q("#purchase_return_detail_list").DbPageBind2("purchase_return_detail_export", new object[] { specCustHeaders, PurchaseReturnPropHeaders, param });
        }

        [GotFocus(".more_search [delay_fill]")]
        private void OnLoadSpecProp(Element e)
        {
            // Lazy-filled filter dropdowns load on first focus from source 20 plus the element's
            // src attribute, so src 3 asks for source 23 and a missing src asks for 20.
            e.FillDelay(20 + e.AttrInt("src", 0));
        }

        [Click("#btn_export")]
        private void OnClickBtnExport()
        {
            this.ExportListView("#purchase_return_detail_list");
        }
    }
}
