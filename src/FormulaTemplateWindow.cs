/*
 * Edits the formula templates listed for the id passed as args. Delete only flags the checked
 * rows. Save stages the flagged and changed rows through sys_import_tmp and runs one update
 * procedure.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "common/formula_template.html", Title = "公式模板", Style = Style.WS_CAPTION | Style.WS_SYSMENU, Width = 500, Height = 500)]
    class FormulaTemplateWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            Q("#template_list").DbBind("formula_template_list", args);
        }

        [Click("#btn_delete")]
        void OnClickDelete()
        {
            if (Q("#template_list>tr:not(.header):checked") == null)
            {
                Alert("请选择要删除的公式模板!");
                return;
            }

            if (!Confirm("确定要删除公式模板吗？"))
                return;
            Q("#template_list").ForEach(element =>
            {
                // Rows are only flagged as deleted here; nothing reaches the database until save.
                element.SetAttr("deleted", 1, true);
            }, "tr:not(.header):checked");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
                return;
            var detailParams = new List<object>();

            Q("#template_list").ForEach(element =>
            {
                // Rows with neither a changed nor a deleted mark are skipped. Each remaining row
                // is sent as [rec id, name, 1 if deleted else 0].
                if (!element.AttrExists("changed") && !element.AttrExists("deleted"))
                {
                    return;
                }
                detailParams.Add(new object[]{
                                element.RecId(),
                                element.Field("template_name").StringValue,
                                element.AttrExists("deleted") ? 1 : 0
                            });
            }, "tr:not(.header)");
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            try
            {
                DB.Exec("formula_template_update");
            }
            catch (DbException e)
            {
                // A unique-key violation on UK_cfg_ui_layout is shown as a name-already-exists
                // message, and the dialog stays open.
                ShowException(e, new Dictionary<string, string>
                {
                    { "UK_cfg_ui_layout","名称已经存在！" }
                });
                return;
            }
            Alert("保存成功");
            EndDialog(1);
        }

    }
}
