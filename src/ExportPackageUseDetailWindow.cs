/*
 * Lists package-usage detail rows for a date range and exports them. Loading fills the start and
 * end dates, then searches once. Each search turns the [qp] elements of .flat_bar into a query
 * string and page-binds the detail list. Export writes out that list.
 */
using System;
using Htmlayout;

namespace RaldeRix.Control
{
    /// <summary>
    /// 导出包装使用详情
    /// </summary>
    [Window(Title = "导出包装使用详情", View = @"setting/strategy/package/package_use_detail_export.html",Style=Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    public class ExportPackageUseDetailWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The start day is seven days before the local machine's clock. For example, a local
            // Friday gives the previous Friday.
            var toDay = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
            Q("#start_day").SetValue(toDay).SetAttr("defval", toDay);
            // The end day comes from the session clock rather than DateTime.Now. Both dates are
            // also stored as defval on their fields.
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
            string queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            // Results are page-bound, so the list fetches further pages through the same query
            // string.
            Q("#package_use_detail_list").DbPageBind("package_use_analysis_detail_query", new object[] { queryParams });
        }

        [Click("#btn_export")]
        private void OnExport()
        {
            ExportListView("#package_use_detail_list");
        }

    }
}
