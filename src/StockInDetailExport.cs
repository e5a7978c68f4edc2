/*
 * One window offers two stock-in export views, and the integer window argument chooses between
 * them using the constants declared here. With 0 it shows inbound detail lines with three
 * configurable property captions. With 1 it shows a goods summary under a different title.
 * Searching rebinds the same grid with the matching query, and export writes that grid out.
 */
namespace RaldeRix.Control
{
    using System;
    using System.Collections.Generic;
    using RaldeRix.Model;
    using Htmlayout;
    using CommonUtil;
    using RaldeRix.Service;

    /// <summary>
    /// Mode values passed as the window argument.
    /// </summary>
    class StockinExport
    {
        public const int STOCKIN_DETAIL_EXPORT = 0;
        public const int STOCKIN_GOODS_SUMMARY_EXPORT = 1;
    }

    //入库明细导出
    [Window(View = "stock_in/stockin_detail_export.html", Title = "入库明细导出", Style = Style.WS_POPUPWINDOW, Width = 1024, Height = 600)]
    class StockInDetailExportWindow : BaseWindow<Int32>
    {
        private Dictionary<string, string> stockinDetailCustHeaders;

        protected override void OnLoad()
        {
            // Detail mode hides the show-style control; any other argument keeps that control and
            // retitles the window as a goods summary export.
            if (args == StockinExport.STOCKIN_DETAIL_EXPORT)
            {
                this.Q("#show_style").SetStyleAttr("display", "none");
            }
            else
            {
                SetTitle("货品摘要导出");
            }
            OnSearch();
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            string param = this.ToQueryParam(".flat_bar", "[qp]");
            // Only an argument of exactly 1 binds the summary query; every other value falls
            // through to the detail query.
            if (args == StockinExport.STOCKIN_GOODS_SUMMARY_EXPORT)
            {
                this.Q("#goods_list").DbPageBind("stockin_order_export_goods_summary", new object[] { param });

            }
            else
            {
                stockinDetailCustHeaders = new Dictionary<string, string>();
                for (int i = 1; i <= 3; i++)
                {
                    // The captions are rebuilt from configuration on every search, and an unset
                    // entry becomes an empty string.
                    stockinDetailCustHeaders["stockin_detail_prop" + i] = Cache.GetCfg("stockin_detail_prop" + i, String.Empty);
                }
                this.Q("#goods_list").DbPageBind2("stockin_detail_export", new object[] { stockinDetailCustHeaders, param });
            }
        }

        [Click("#btn_export")]
        private void OnClickBtnExport()
        {
            this.ExportListView("#goods_list");
        }
    }
}
