/*
 * Creates or edits one department in a dialog, chosen by args["id"]. An id of 0 means a new
 * department under args["parentId"], and a positive id loads and updates that record. On save it
 * validates the form and writes through insert or update. A duplicate-name key error is mapped to
 * a readable message, and the dialog ends with 1 only on success.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// [功能] 员工管理—> 信息操作
    /// </summary>
    [Window(View = "setting/basic/employee/department_edit.html", Title = "员工管理--信息操作", Width = 500, Height = 150, Style = Htmlayout.Style.WS_DLGFRAME | Htmlayout.Style.WS_SYSMENU)]
    class DepartmentEditWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            int id = args["id"].ToInteger();
            if (id > 0)
                Q("#department").DbBind("hr_department_get_info", id);

        }
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }
            try
            {
                int id = args["id"].ToInteger();
                if (id == 0)
                {
                    // parent_id is added from args; the remaining values come from the #department
                    // form.
                    Q("#department").DbInsert("hr_department_insert", 
                        new Dictionary<string, object>{
                            {"parent_id",args["parentId"] } 
                        });
                }
                else
                {
                    Q("#department").DbUpdate("hr_department_update", id);
                }
            }
            catch (DbException e)
            {
                // The key name of the unique index is matched to the message to show; other errors
                // fall back to ShowException's default handling.
                ShowException(e, new Dictionary<string, string>  { { "UK_hr_department_name", "部门名称不能重复" } });
                return;
            }
            Alert("保存成功！", false, "旺店通WMS");
            EndDialog(1);
        }
    } 
}
