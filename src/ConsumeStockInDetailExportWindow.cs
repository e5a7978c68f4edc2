/*
 * Shows the consumable stock-in detail list. On load and on each search click, the toolbar's [qp]
 * inputs become a parameter string, which is passed with the query name
 * "consume_stock_in_detail_export" to the paged binding of #goods_list. The export button hands
 * that same list to ExportListView.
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
    /// 耗材入库明细导出窗口
    /// </summary>
    ///
    [Window(View = "consume/consume_stock_in_detail_export.html",
    Style = (Style.WS_MAXIMIZEBOX |
        Style.WS_MINIMIZEBOX | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_POPUP | Style.WS_VISIBLE),
                Title = "耗材入库明细导出", Width = 1024, Height = 600)]
    internal class ConsumeStockInDetailExportWindow : BaseWindow<int>
    {
        //界面加载
        protected override void OnLoad()
        {
            OnSearch();
        }


        //查询
        [Click("#btn_search")]
        private void OnSearch()
        {


            String queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbPageBind("consume_stock_in_detail_export", queryParams);
        }

        //导出excel
        [Click("#btn_export")]
        private void OnClickBtnExport()
        {
            // Works on the same #goods_list element that OnSearch binds, so a search changes what
            // the export reads.
            ExportListView("#goods_list", false);

        }
    }
}
