/*
 * Shows package-policy detail rows that match the filter bar and exports them. Loading runs one
 * search. A search first rejects goods-count range edits marked invalid. Otherwise it builds a
 * query string from the [qp] elements in .flat_bar and page-binds the detail list. Export writes
 * out that same list.
 */
using Htmlayout;

namespace RaldeRix.Control
{
    /// <summary>
    /// 导出包装策略详情
    /// </summary>
    [Window(Title = "导出策略明细", View = @"setting/strategy/package/policy_detail_export.html", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    public class ExportPackageDetailWindow : BaseWindow<object>
    {
         protected override void OnLoad()
         {
             OnClickSearch();
         }

         [Click("#btn_search")]
         private void OnClickSearch()
         {
             // The invalid check only looks inside .more_search, but the clearing below runs
             // across the whole window. The search then stops, so the list keeps its previous
             // contents.
             if (Q(".more_search").Q("edit[qp='gc_from'][invalid],edit[qp='gc_to'][invalid]") != null)
             {
                 S("edit[qp=gc_from][invalid],edit[qp=gc_to][invalid]").SetValue("");
                 S("edit[qp=gc_from],edit[qp=gc_to]").RemoveAttr("invalid");
                 Alert("查询条件中的货品数量不是有效数字");
                 return;
             }
             // Only elements inside .flat_bar that carry a qp attribute become query parameters.
             string queryParams = this.ToQueryParam(".flat_bar", "[qp]");
             Q("#package_rule_detail_list").DbPageBind("cfg_package_match_by_composition_detail_query", new object[] { queryParams });
         }
         

         [Click("#btn_export")]
         private void OnExport()
         {
             // Exports whatever the last search bound, page by page as the list holds it.
             ExportListView("#package_rule_detail_list");
         }
    }
}
