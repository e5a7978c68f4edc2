/*
 * Lists earlier import records for args["type"] and lets the user resume, restart or commit one of
 * them, or delete the checked ones. The choice goes back to the caller through args, and the
 * dialog closes with IDOK.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "common/import/import_record.html", Title = "导入记录", Width = 700, Height = 350)]
    class ImportRecordWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            Q("#record_list").DbPageBind("tmp_import_record_query", args["type"]);
        }

        [Click("#btn_import,#btn_resume_import,#btn_commit"), DblClickTR("#record_list")]
        void OnImport(Element e)
        {
            Element el = Q("#record_list > tr:checked");
            if (el == null)
            {
                Alert("请选择记录", false, Title);
                return;
            }
            long recId = el.RecId();
            // The id of the triggering element picks the mode. The resume button and a
            // double-click on the list set continue to true. Re-import asks for confirmation and
            // sets continue to false. Commit asks for confirmation and sets commit to true,
            // leaving continue unset.
            switch (e.Attr("id"))
            {
                case "btn_resume_import":
                case "record_list":
                    args["continue"] = true;
                    break;
                case "btn_import":
                    if (!Confirm("重新导入将清除之前的导入数据，是否要重新导入？", Title))
                        return;
                    args["continue"] = false;
                    break;
                case "btn_commit":
                    if (!Confirm("确定立即提交已导入的数据？", Title))
                        return;
                    args["commit"] = true;
                    break;
            }
            // importId is the rec_id of the checked record and is set for all three modes.
            args["importId"] = recId;
            EndDialog(IDOK);
        }

        [Click("#btn_delete")]
        void OnClickDelete()
        {
            if (!Confirm("确定删除导入记录？", Title))
                return;
            // Each checked row is deleted by its rec_id, and the list is refreshed once at the
            // end.
            ForEach(element =>
            {
                DB.Exec("tmp_import_record_delete", element.RecId());
            }, "#record_list > tr:checked");
            Q("#record_list").Xcall("refresh");
        }
    }
}
