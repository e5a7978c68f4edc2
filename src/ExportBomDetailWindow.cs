/*
 * Shows a searchable, paged list of bill-of-materials details and exports it. The search runs once
 * on load and again on each search click, with filters taken from the [qp] fields inside
 * .flat_bar.
 */
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using System;

namespace RaldeRix.Control
{
    [Window(View = "goods/goods_process/bom_detail_query.html", Title = "物料清单详情", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    public class ExportBomDetailWindow : BaseWindow<Object>
    {
        public ExportBomDetailWindow()
        {
        }
        protected override void OnLoad()
        {
            OnSearch();
        }
        [Click("#btn_search")]
        private void OnSearch()
        {
            this.Q("#bom_export_list").DbPageBind("goods_bom_detail_query", this.ToQueryParam(".flat_bar", "[qp]"));
        }
        private void UnLoad()
        {

        }

        [Click("#btn_export")]
        private void OnClickBtnExport()
        {
            // Exports the list view's rows as currently bound by the last search.
            this.ExportListView("#bom_export_list");
        }
    }
}
