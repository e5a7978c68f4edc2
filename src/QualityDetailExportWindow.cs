/*
 * Pages quality-check detail rows filtered by the .flat_bar query fields and exports them. The
 * search runs once on load and again each time the search button is pressed.
 */
using System;

namespace RaldeRix.Control
{
    /*
     * 质检单明细查询导出
     */
    [Htmlayout.WindowAttribute(View = "stock_in/quality_detail_export.html", Title = "质检明细导出",
                Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_OVERLAPPED,
                Width = 1024, Height = 600)]
    internal class QualityDetailExportWindow : BaseWindow<Int32>
    {
        public QualityDetailExportWindow()
        {
        }

        protected override void OnLoad()
        {
            OnSearch();
        }

        [Htmlayout.Click("#btn_search")]
        void OnSearch()
        {
            String criteria = ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbPageBind("quality_detail_export", criteria);
        }

        [Htmlayout.Click("#btn_export")]
        void OnClickBtnExport()
        {
            // Export works on goods_list as it is currently bound, so the output reflects the last
            // search.
            ExportListView("#goods_list", false);
        }
    }
}
