/*
 * Edits one employee. args is the employee id: 0 for a new employee, while a positive id loads the
 * existing record. Saving collects the form fields, folds the chosen role checkboxes into one
 * roles_mask number, then inserts or updates and closes with 1. Positions can be added from here
 * through AddPositionWindow, after which the position picker is refreshed.
 */
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// [页面] 用于新增员工，编辑员工信息，新增员工职位
    /// </summary>
    [Window(View = "setting/basic/employee/employee_edit.html", Title = "员工信息", Width = 960, Height = 600, 
        Style = Style.WS_OVERLAPPED)]
    class EmployeeEditWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            if (args > 0)
            {
                Q("#employee").DbBind("hr_employee_get", args);
            }
        }
        /// <summary>
        /// Sums the chosen values into one integer, and null means no role and gives 0. For
        /// example, choices {1, 4} give 5, which equals their bitwise OR only when each value is a
        /// distinct power of two.
        /// </summary>
        int ToBinary(int[] choice)
        {
            if (choice == null)
            {
                return 0;
            }
            int ret = 0;
            for (int i = 0; i < choice.Length; ++i)
            {
                ret += choice[i];
            }
            return ret;
        }
        /// <summary>
        /// [方法] 添加职位
        /// </summary>
        [Click("#btn_add_position")]
        void OnClickAddPosition()
        {
            // The dialog's result is ignored; the picker is refreshed either way, so new positions
            // show up in it.
            DoModal<AddPositionWindow, bool>(null, default);
            Q("widget[field='position_id']").Xcall("refresh");
        }
        /// <summary>
        /// [方法] 保存员工
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }
            int id = args;
            Dictionary<string, object> employee = Q("#employee").Inputs("[field]:not([not_update]):not([not_insert])");
            try
            {
                // The form yields roles_mask as an int array; it is replaced by the summed number
                // before the database call.
                employee["roles_mask"] = ToBinary((int[])employee["roles_mask"]);

                if (id == 0)
                {
                    DB.Exec("hr_employee_insert", employee);// 新增员工
                }
                else
                {
                    // employee_id is added only for updates and tells the procedure which row to
                    // change.
                    employee["employee_id"] = id;
                    DB.Exec("hr_employee_update", employee);
                }
            }
            catch (DbException e)
            {
                ShowException(e, new Dictionary<string, string>{
                    {"UK_hr_employee_user_no", "相同 \"编号\"  的员工已经存在！" },
                    {"UK_hr_employee_shortname", "相同 \"简称\" 的员工已经存在！" }
                });
                return;
            }
            Alert("保存成功！", false, "旺店通WMS");
            EndDialog(1);
        }
    }
}
