/*
 * Manages the list of employee positions in a dialog. It loads every position into #position_list
 * and lets the user add, edit or delete one. Add and edit both open TextInputWindow with a shared
 * dictionary: "title" and "title2" set the two labels, and the dialog writes the entered name and
 * level back into "body" and "body2". After each database change, the list is either refreshed or
 * only the affected row is rebound, so the view matches the table.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// [页面]员工编辑--添加职位
    /// </summary>
    [Window(View = "setting/basic/employee/add_position.html", Title = "员工编辑-添加职位", Width = 960, Height = 640, 
        Style = Style.WS_OVERLAPPED)]
    class AddPositionWindow : BaseWindow<bool>
    {
        protected override void OnLoad()
        {
            Q("#position_list").DbBind("hr_employee_position_all"); 
        }
        /// <summary>
        /// [方法] 新增[职位]弹出输入框
        /// </summary>
        [Click("#btn_new_position")]
        void OnAddPosition()
        { 
            // The same dictionary is passed in and read back after the modal closes; a return of 1
            // is the only result treated as confirmed.
            Dictionary<string, object> postioninfo = new Dictionary<string, object>();
            postioninfo["title"] = "职位："; 
            postioninfo["title2"] = "级别："; 
            if (DoModal<TextInputWindow, Dictionary<string, object>>(null, postioninfo) == 1)
            {
                try
                {
                    // The level must be one or more digits only: "3" or "12" pass, while "", "3a"
                    // or "-1" are rejected before any insert is attempted.
                    Regex reg = new Regex(@"^\d+$");
                    if (!reg.IsMatch((string)postioninfo["body2"]))
                    {
                        Alert("职位级别只能为数字", false, "旺店通WMS");
                        return;
                    }
                    DB.Exec("hr_employee_position_insert", new Dictionary<string, object>
                    {
                        {"title",postioninfo["body"] }, 
                        {"level",postioninfo["body2"] } 
                    });
                    
                    // Refreshing the whole list makes the new row appear together with the id the
                    // database gave it.
                    Q("#position_list").Xcall("refresh");
                }
                catch (DbException e)
                {
                    // A duplicate name surfaces here as a DbException; the second argument is the
                    // text shown for it.
                    ShowException(e, "已存在同名职位!");
                }
            }
        }
        /// <summary>
        /// [方法] 编辑[职位]弹出输入框
        /// </summary>
        [Click("#btn_modify")][DblClickTR("#position_list > tr")]
        void OnModify()
        {  
            Dictionary<string, object> postioninfo = new Dictionary<string, object>();
            Htmlayout.Element position_list = Q("#position_list >tr:checked");
            if (position_list == null) {
                Alert("请选择要编辑的行！", false, "旺店通WMS");
                return;
            }
            long position_id = position_list.RecId();
            // Pre-fills the dialog with the row's current title and level, so the user edits them
            // rather than retyping them.
            Dictionary<string, object> row = position_list.Inputs("[field]:not([not_update]):not([not_insert])");
            postioninfo["title"] = "职位：";
            postioninfo["body"] = row["title"];
            postioninfo["title2"] = "级别：";
            postioninfo["body2"] = row["level"];
             
                if (DoModal<TextInputWindow, Dictionary<string, object>>(null, postioninfo) == 1)
            {
                try
                {
                    DB.Exec("hr_employee_position_update", new Dictionary<string, object>{
                        {"title",postioninfo["body"] }, 
                        {"level",postioninfo["body2"] }, 
                        {"position_id", position_id}
                    });
                    

                    // Rebinds only the edited row from the database and sets rec_id on it again,
                    // so later edits and deletes still find the same record.
                    position_list.Bind("hr_employee_position_get", position_id).SetAttr("rec_id", position_id);
                }
                catch (DbException e)
                {
                    ShowException(e, "已存在同名职位!");
                }
            }
        }
        /// <summary>
        /// [方法] 删除[职位]
        /// </summary>
        [Click("#btn_delete")]
        void OnDelete()
        {
            Htmlayout.Element position_list = Q("#position_list >tr:checked");
            if (position_list == null) {
                Alert("请选择要删除的行！", false, "旺店通WMS");
                return;
            }
             if ( !(Confirm("确定要删除该职位？", "旺店通WMS")))
            {
                return; 
            }
            try
            {
                long position_id = position_list.RecId();
                DB.Exec("hr_employee_position_delete", position_id);
                // The row leaves the view only after the delete succeeds; on failure it stays and
                // the in-use message is shown.
                position_list.Destroy(true);
            }
            catch (DbException e)
            {
                ShowException(e, "使用中，无法删除！");
            }
        }
    } 
}
