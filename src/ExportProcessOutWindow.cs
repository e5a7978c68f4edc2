/*
 * Window that lists query results built from the search bar's filters in the #process_list view,
 * fills that list when it opens and on each search click, and exports the list on the export
 * button.
 */
using System.Collections.Generic;
using Htmlayout;

namespace RaldeRix.Control
{
    /// <summary>
    /// 加工查询-导出窗口控制类
    /// </summary>
    [Window(View = "goods/goods_process/export_process.html", Title = "导出", Style = (Style)1375797248u, Width = 900, Height = 600)]
    public class ExportProcessOutWindow : BaseWindow<Dictionary<string, object>>
    {
        public ExportProcessOutWindow()
        {
        }

        protected override void OnLoad()
        {
            // Reuses the search handler so the list is filled before the user clicks search.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string sf = ToQueryParam(".flat_bar", "[qp]");
            Q("#process_list").DbPageBind("goods_process_export_query", sf);
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            ExportListView("#process_list", true);
        }
    }
}
