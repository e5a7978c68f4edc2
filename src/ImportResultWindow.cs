/*
 * Shows the per-row results of one import, identified by args["nImportID"], and lets the user
 * delete the checked result rows.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "common/import/import_result.html", Title = "导入记录", Width = 960, Height = 640, Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME | Style.WS_SYSMENU | Style.WS_CAPTION)]
    class ImportResultWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            Q("#result_list").DbPageBind("tmp_import_detail_result_query", (int)args["nImportID"]);
        }

        [Click("#btn_delete")]
        void OnClickDelete()
        {
            List<long> selection = Q("#result_list").SelectedRowsId(false);
            // Does nothing when no row is selected.
            if (selection.Count == 0) return;
            if (!Confirm("确定删除导入结果？", Title))
                return;
            ForEach(element =>
            {
                DB.Exec("tmp_import_detail_result_delete", new Dictionary<string, object>()
                {
                    {"rec_id", element.RecId()}
                });
                // Each row is removed from the view right after its database delete, so the list
                // is not rebound.
                element.Destroy(true);
            }, "#result_list > tr:checked");
        }
    }
}
