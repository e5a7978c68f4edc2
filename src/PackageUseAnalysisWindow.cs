/*
 * Shows package-usage totals for a date range and opens a detail export window. Loading presets
 * the start date to seven days before the local clock and the end date to the session's date, then
 * searches once. Searches page-bind the list from the [qp] fields in .flat_bar.
 */
using System;
using Htmlayout;

namespace RaldeRix.Control
{
    /// <summary>
    /// 包装使用分析
    /// </summary>
    [Window(View = @"setting/strategy/package/package_use_analysis.html", Title = "包装使用情况分析", Style = Style.WS_DLGFRAME, Width = 1024, Height = 768)]
    class PackageUseAnalysisWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            var toDay = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
            Q("#start_day").SetValue(toDay).SetAttr("defval", toDay);
            // The end date uses the session clock, while the start date above uses the local
            // clock.
            var toDay3 = RaldeRix.Service.Session.Now.ToString("yyyy-MM-dd");
            Q("#end_day").SetValue(toDay3).SetAttr("defval", toDay3);
            OnClickSearch();
        }

        /// <summary>
        /// 搜索按钮事件
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string queryParams = this.ToQueryParam(".flat_bar","[qp]");
            // Binds through the summary query, not the detail query used by the export window.
            Q("#package_use_list").DbPageBind("package_use_analysis_query", new object[] { queryParams });
        }

        /// <summary>
        /// 导出事件
        /// </summary>
        [Click("#btn_export")]
        private void OnClickExport()
        {
            // The export window runs its own search and export. Its result triggers nothing here.
            if (DoModal("ExportPackageUseDetailWindow") != IDOK)
                return;         
        }

    }
}
