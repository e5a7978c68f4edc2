/*
 * Shows a paged list of trade split policy details filtered by the search bar, loading it when the
 * window opens and again on each search, and exports that list as displayed.
 */
using Htmlayout;
using RaldeRix;

namespace RaldeRix.Control
{
    /// <summary>
    /// 导出策略
    /// </summary>
    [Window(Title = "导出策略明细", View = "setting/strategy/trade_split/trade_split_consist_export.html", Width = 1024, Height = 768, Style = Style.WS_BORDER | Style.WS_CAPTION | Style.WS_THICKFRAME)]
    public class ExportTradeSplitConsistWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        #region 列表操作

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Collects the inputs under .flat_bar that carry the qp attribute into one query
            // string, which is the single argument of the paged query.
            string searchParams = ToQueryParam(".flat_bar", "[qp]");
            Q("#trade_split_detail_list").DbPageBind("trade_split_policy_detail_export", new object[] { searchParams });
        }

        [Click("#btn_export")]
        private void OnExport()
        {
            ExportListView("#trade_split_detail_list");
        }
        #endregion
    }
}
