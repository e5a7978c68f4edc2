/*
 * Provides the windows for managing employees and departments, plus dialogs for color flags, goods
 * owners and logistics settings. Each class is tied to an HTML view by its Window attribute, and
 * its handlers are tied to elements by selector attributes such as Click, KeyDown and
 * SelectChanged. Lists are filled through named DB procedures with DbPageBind or DbBind. Bulk
 * operations first send a JSON id list through "sys_import_tmp" and then call a second procedure
 * that gets at most an owner id. Child dialogs open through DoModal, and where the caller checks
 * for a result of 1 it refreshes the affected list only then.
 */
using Htmlayout;
using System;
using RaldeRix.Model;
using System.Collections.Generic;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(Style = Style.WS_OVERLAPPED, View = "setting/basic/employee/employee.html", Title = "员工", Width = 800, Height = 600)]
    class EmployeeManageWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the trimmed name a department option had before editing began, and stays empty for
        /// a brand-new option. Escape and a failed save use it to choose between restoring that
        /// name and dropping the option.
        /// </summary>
        string editContent = string.Empty;

        public EmployeeManageWindow()
        {
        }

        protected override void OnLoad()
        {
            // Fills the employee grid once with whatever the filter controls and the department
            // tree hold at load time.
            OnSearch();
        }

        [Click("#btn_em_add_department")]
        void OnClickAddDepartment()
        {
            editContent = string.Empty;
            // A new department goes under the checked tree option, or under the company root when
            // nothing is checked.
            Element root = Q("#department_tree option:checked");
            if (root == null)
                root = Q("#company_name");

            // The "edit" attribute routes key and blur events to OnKeyDown and OnLostEditFocus,
            // whose selectors match "option[edit]". No value is set here, and the blur handler
            // inserts when AttrInt("value") reads 0.
            Element option = new Element("option", null).SetAttr("edit", string.Empty);
            // Checking and expanding the option makes it the visible selection, and focusing its
            // first child puts the caret in the name input.
            option.AppendTo(root).SetState(ElementState.STATE_CHECKED).SetState(ElementState.STATE_EXPANDED)
                .Child(0).SetState(ElementState.STATE_FOCUS);
        }
        [Click("#btn_em_edit_department")]
        [Event(Code = 1, Cmd = 0x10005, Target = "#goods_class option")]
        void OnClickModifyDepartment()
        {
            // Cleared before the checks so that an early return leaves no stale name behind.
            editContent = string.Empty;
            Element el = Q("#department_tree option:checked");
            if (el == null)
            {
                Alert("请选择要编辑的部门！");
                return;
            }
            // The company root is never renamed.
            if (el.Test("#company_name"))
                return;

            Element input = el.SetAttr("edit", string.Empty)
                .SetState(ElementState.STATE_CHECKED).SetState(ElementState.STATE_EXPANDED).Child(0).SetState(ElementState.STATE_FOCUS);
            // The whole name is selected so typing replaces it, and the trimmed old name is kept
            // for Escape and for failed saves.
            input.Xcall("selectAll", true);
            editContent = ((string)input.GetValue()).Trim();
        }

        [Click("#btn_department_deleted")]
        void OnClickDepartmentDeleted()
        {
            // Reloads the tree only when the department recycle bin returns 1.
            if (DoModal<DepartmentDeletedWindow, bool>(null, default) == 1)
                Q("#department_tree").Xcall("refresh");
        }

        /// <summary>
        /// Handles only options that are not being edited, and ignores key events bubbling up from
        /// their children. Key code 113 (F2) starts a rename, and returning false leaves the event
        /// unconsumed.
        /// </summary>
        [KeyDown("#department_tree option:not([edit])")]
        bool OnKeyDown2(Element e, KeyArguments evt)
        {
            if (!e.Equals(evt.Target))
                return false;

            if (evt.KeyCode == 113u)
                OnClickModifyDepartment();

            return false;
        }

        [KeyDown("#department_tree option[edit]")]
        bool OnKeyDown(Element e, KeyArguments evt)
        {
            // Enter (13) commits through the same path as losing focus, so both ways of finishing
            // an edit save identically.
            if (evt.KeyCode == 13u)
            {
                OnLostEditFocus(e);
                return true;
            }

            // Escape (27) cancels the edit. An existing department gets its old name back and
            // leaves edit mode, while a new option (editContent empty) is removed from the tree.
            if (evt.KeyCode == 27u)
            {
                if (!string.IsNullOrEmpty(editContent))
                {
                    e.RemoveAttr("edit");
                    e.Child(0).SetValue(editContent);
                }
                else
                    e.Destroy();

                return true;
            }

            return false;
        }

        [LostFocus("#department_tree option[edit]")]
        void OnLostEditFocus(Element el)
        {
            // Checks run in this order: the reserved literal, blank text on an existing record,
            // blank text on a new option, and then the save. For example, recId 12 renamed to
            // "Sales" runs hr_department_update, while recId 0 under parent value 5 runs
            // hr_department_insert with parent_id 5.
            string content = el.Child(0).GetText().Trim();
            // A name equal to this fixed literal is rejected as a duplicate, and the option is put
            // straight back into edit mode with focus.
            if (content == "全部")
            {
                Alert("存在同名节点！");
                el.SetAttr("edit", string.Empty).SetState(ElementState.STATE_CHECKED).SetState(ElementState.STATE_EXPANDED)
                    .Child(0).SetState(ElementState.STATE_FOCUS);
                return;
            }

            int recId = el.AttrInt("value");
            // The parent's value becomes parent_id for an insert, so a new option created under
            // the company root takes whatever value the root element carries.
            int parentid = el.Parent.AttrInt("value");
            // An existing department left blank has only its tree option removed, and no procedure
            // is called here.
            if (string.IsNullOrEmpty(content) && recId != 0)
            {
                el.Destroy();
                return;
            }

            if (string.IsNullOrEmpty(content))
            {
                Alert("内容不能为空,请重新输入！");
                if (string.IsNullOrEmpty(editContent))
                    el.Child(0).SetValue(editContent);
                el.SetState(ElementState.STATE_CHECKED).SetState(ElementState.STATE_EXPANDED)
                    .Child(0).SetState(ElementState.STATE_FOCUS);
                return;
            }

            // Edit mode ends before the DB call, and the catch block adds the attribute back if
            // the write fails.
            el.RemoveAttr("edit");
            try
            {
                if (recId != 0)
                    DB.Exec("hr_department_update", new Dictionary<string, object> { { "department_name", content }, { "id", recId } });
                else
                {
                    Row row = DB.Row("hr_department_insert", new Dictionary<string, object> {
                        { "department_name", content }, 
                        { "parent_id", parentid } });
                    // Storing the new department_id as the option's value makes later edits of
                    // this option take the update branch instead of inserting again.
                    el.SetAttr("value", row["department_id"]);
                }
            }
            catch (DbException ex)
            {
                // After a DB error, the previous name is restored when there was one and the
                // option reopens for editing so the user can correct it.
                ShowException(ex, "存在同名节点！");
                if (!string.IsNullOrEmpty(editContent))
                    el.Child(0).SetValue(editContent);
                el.SetAttr("edit", string.Empty).SetState(ElementState.STATE_CHECKED).SetState(ElementState.STATE_EXPANDED)
                    .Child(0).SetState(ElementState.STATE_FOCUS);
            }
        }

        [Click("#btn_em_del_department")]
        void OnClickDelDepartment()
        {
            // A tree value of 0 is treated as nothing to delete.
            int departId = (int)Q("#department_tree").GetValue();
            if (departId == 0)
            {
                Alert("请选择要删除的项目！");
                return;
            }

            if (!Confirm("确定删除部门“" + Q("#department_tree option:checked").Child(0).GetText() + "”？"))
                return;

            // Any row from hr_department_get_subid blocks the delete, so a department can be
            // removed only once it has no children.
            Row row = DB.Row("hr_department_get_subid", departId);
            if (row != null)
            {
                Alert("含有子部门，不能直接删除！");
                return;
            }

            try
            {
                // The id is staged as a one-element JSON array, for example "[7]" for department
                // 7, before hr_department_delete runs. The option is destroyed only after both
                // calls succeed.
                DB.Exec("sys_import_tmp", JSON.Stringify(new int[] { departId }));
                DB.Exec("hr_department_delete", departId);
                Element el = Q("#department_tree option:checked");
                el.Destroy();
            }
            catch (DbException ex)
            {
                // Translates the foreign-key constraint raised when employees still reference the
                // department into a message the user can act on.
                ShowException(ex, new Dictionary<string, string> { 
                    {"FK_hr_employee_department_id", "部门使用中,不可删除"}
                });
            }
        }

        [Click("#btn_em_add_employee")]
        void OnClickAddEmployee()
        {
            // With no id passed (default 0), the edit dialog opens for a new employee.
            if (DoModal<EmployeeEditWindow, int>(null, default) == 1)
                Q("#employee_table_detail").Xcall("refresh");
        }

        [Click("#btn_em_edit_employee")]
        [DblClickTR("#employee_table_detail")]
        void OnClickEditEmployee()
        {
            Element el = Q("#employee_table_detail > tr:checked");
            if (el == null)
            {
                Alert("请选择要修改的条目!");
                return;
            }
            // After a successful edit, only this row is rebound from hr_employee_get2 and its
            // rec_id is reset, so the grid is not reloaded as a whole.
            int employeeId = (int)el.RecId();
            if (DoModal<EmployeeEditWindow, int>(null, employeeId) == 1)
                el.Bind("hr_employee_get2", employeeId).SetAttr("rec_id", employeeId);
        }

        [Click("#btn_em_del_employee")]
        [Command("#mnu_delete")]
        void OnClickDelEmployee()
        {
            // Every checked row is deleted in one call, with the ids staged first for
            // hr_employee_del. The checked rows leave the DOM only after both calls succeed, so a
            // DbException leaves the grid unchanged.
            List<long> recIds = Q("#employee_table_detail").SelectedRowsId();
            if (recIds.Count == 0)
            {
                Alert("请选择要删除的条目!");
                return;
            }

            if (!Confirm("确定要删除选定的员工？"))
                return;

            try
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(recIds));
                DB.Exec("hr_employee_del");

                S("#employee_table_detail > tr:checked").Destroy();
            }
            catch (DbException ex)
            {
                ShowException(ex, "使用中，不能直接删除！");
            }
        }

        [Click("#btn_deleted")]
        void OnClickDeleted()
        {
            // The grid is refreshed whatever the recycle bin returns, because restores may already
            // have run inside it.
            DoModal<EmployeeDeletedWindow, bool>(null, default);

            Q("#employee_table_detail").Xcall("refresh");
        }

        [Command("#mnu_show_login_account")]
        void OnMenuShowLoginAccount()
        {
            // With no selected row, nothing happens and no message is shown.
            Element tr = Q("#employee_table_detail").SelectedRow();
            if (tr == null)
                return;

            DoModal<LoginAccountWindow, int>(null, (int)tr.RecId());
        }

        [Command("#mnu_show_dyncode_secret")]
        void OnMenuShowSynCodeSecret()
        {
            Element tr = Q("#employee_table_detail").SelectedRow();
            if (tr == null)
                return;

            // Collects the employee id, the row's shortname field and the stored secret into the
            // dictionary the secret dialog reads.
            long employeeId = tr.RecId();
            var name = tr.Field("shortname").GetValue();
            Row row = DB.Row("hr_employee_get_dyncode_secret", employeeId);

            var sec = new Dictionary<string, object>();
            sec.Add("employee_id", employeeId);
            sec.Add("name", name);
            sec.Add("secret", row["secret"]);
            DoModal<LoginSafeSecretWindow, Dictionary<string, object>>(null, sec);
        }

        [Click("#btn_search")]
        [SelectChanged("#department_tree")]
        void OnSearch()
        {
            // The query parameters come from [qp] elements in the toolbar and the left panel, so
            // changing the department tree selection also filters the grid. The deleted-employee
            // window runs the same procedure with 1 instead of 0.
            string qp = this.ToQueryParam(".flat_bar,#left", "[qp]");
            Q("#employee_table_detail").DbPageBind("hr_employee_query", qp, 0);
        }
    };

    [Window(View = "setting/basic/employee/employee_deleted.html", Title = "员工管理--员工回收站", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    class EmployeeDeletedWindow : BaseWindow<bool>
    {
        /// <summary>
        /// The failure-list window opened by OnRestore, which OnUnload closes with IDOK so it does
        /// not stay open after this dialog.
        /// </summary>
        Window errorWin;

        public EmployeeDeletedWindow()
        { }

        protected override void OnLoad()
        {
            OnSearch();
        }

        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(IDOK);
            }
            catch (Model.DbException) { }
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            string qp = this.ToQueryParam(".flat_bar,#left", "[qp]");
            Q("#employee_table_detail").DbPageBind("hr_employee_query", qp, 1);
        }

        [Click("#btn_restore")]
        void OnRestore()
        {
            List<long> recIds = Q("#employee_table_detail").SelectedRowsId();
            if (recIds.Count == 0)
            {
                Alert("请选择要恢复的员工！");
                return;
            }

            if (!Confirm("确定恢复选定的员工?"))
                return;

            // The selected ids are staged first, and hr_employee_restore then works on that staged
            // list.
            DB.Exec("sys_import_tmp", JSON.Stringify(recIds));

            // Any returned rows are shown in a failure list with employee number and reason
            // columns. The grid is refreshed whether or not failures came back.
            RowSet rows = DB.Rows("hr_employee_restore");
            if (rows.Count > 0)
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "恢复失败列表",
                    Head = new TupleList { { "employee_no", "员工编号" }, 
                     { "reason", "原因" }},
                    Rows = rows,
                });			

            Q("#employee_table_detail").Xcall("refresh");
        }
    }

    /// <summary>
    /// The caller passes a dictionary in args, and on OK this window writes objectId, objectNO and
    /// objectName into it before closing with IDOK. This gives the caller the pick in its own
    /// dictionary.
    /// </summary>
    [Window(Style = Style.WS_CAPTION | Style.WS_SYSMENU, View = "setting/basic/employee/employee_select.html", Title = "选择员工", Width = 960, Height = 640)]
    class EmployeeSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        public EmployeeSelectWindow()
        { }

        protected override void OnLoad()
        {
            OnSearch();
        }

        [Click("#btn_search")]
        [SelectChanged("#department_tree")]
        void OnSearch()
        {
            // Unlike the manager window, only [qp] elements inside the toolbar are collected here,
            // together with the left panel.
            string qp = this.ToQueryParam(".flat_bar [qp],#left", "[qp]");
            Q("#employee_table_detail").DbPageBind("hr_employee_query", qp, 0);
        }

        [Click("#btn_ok")]
        [DblClickTR("#employee_table_detail")]
        void OnDoubleClickEmployee()
        {
            Element el = Q("#employee_table_detail > tr:checked");
            if (el == null)
            {
                Alert("请选择员工！");
                return;
            }

            // Reads the row's field values, leaving out fields marked not_update or not_insert,
            // and takes employee_no and fullname from them.
            var inputs = el.Inputs("[field]:not([not_update]):not([not_insert])");
            args["objectId"] = el.RecId();
            args["objectNO"] = inputs["employee_no"];
            args["objectName"] = inputs["fullname"];

            EndDialog(IDOK);
        }
    }

    [Window(View = "setting/basic/employee/department_deleted.html", Title = "员工管理--部门回收站", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    class DepartmentDeletedWindow : BaseWindow<bool>
    {
        /// <summary>
        /// Same role as in the employee recycle bin: the failure list is closed when this dialog
        /// unloads.
        /// </summary>
        Window errorWin;

        public DepartmentDeletedWindow()
        { }

        protected override void OnLoad()
        {
            OnSearch();
        }

        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(IDOK);
            }
            catch (Model.DbException) { }
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            string qp = this.ToQueryParam(".flat_bar [qp],#left", "[qp]");
            Q("#department_table_detail").DbPageBind("hr_department_query", qp, 1);
        }

        [Click("#btn_restore")]
        void OnRestore()
        {
            List<long> recIds = Q("#department_table_detail").SelectedRowsId();
            if (recIds.Count == 0)
            {
                Alert("请选择要恢复的部门！");
                return;
            }

            if (!Confirm("确定恢复选定的部门?"))
                return;

            // The ids are staged before hr_department_restore, which reports failed departments by
            // name and reason.
            DB.Exec("sys_import_tmp", JSON.Stringify(recIds));

            RowSet rows = DB.Rows("hr_department_restore");
            if (rows.Count > 0)
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "恢复失败列表",
                    Head = new TupleList { { "department_name", "部门名称" }, 
                     { "reason", "原因" }},
                    Rows = rows,
                });

            Q("#department_table_detail").Xcall("refresh");
        }
    }

    /// <summary>
    /// args is the flag class passed by the caller, used both to load the flags and as flag_class
    /// for new rows. Only rows marked "changed" are written when saving.
    /// </summary>
    [Window(View = "setting/basic/flag.html", Title = "颜色标记", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 800, Height = 580)]
    public class FlagWindow : BaseWindow<int>
    {
        static Action<Element> rs;
        public FlagWindow()
        {
        }

        protected override void OnLoad()
        {
            Load(false);
        }

        [ButtonStateChanged("#sel_disable")]
        void OnSelDisabled()
        {
            bool showDisabled = (bool)Q("#sel_disable").Value;
            Load(showDisabled);
        }

        void Load(bool showDisabled)
        {
            Element el = Q("#flag_list");
            el.DbBind("cfg_flags_get_by_class", args, showDisabled);
            // Built-in flags (data-is_builtin=1) keep the name they have, because their flag_name
            // field is read-only.
            el.ForEach(e => e.Field("flag_name").SetState(ElementState.STATE_READONLY), "tr[data-is_builtin=1]");
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            // New rows are cloned from a hidden template row and start with a white background and
            // black font.
            Element flag = Q("#flag_list_temp > tr").Clone();
            // OnClickSave skips all writes and just closes unless #flag_list carries the "changed"
            // attribute.
            Q("#flag_list").Append(flag).SetAttr("changed", string.Empty);
            flag.Field("bg_color").SetValue("#ffffff");
            flag.Field("font_color").SetValue("#000000");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
                return;

            var el = Q("#flag_list");
            if (!el.AttrExists("changed"))
            {
                EndDialog(IDOK);
                return;
            }

            // The flag class is copied to a local before the ForEach lambda uses it.
            int tmpFlagClass = args;
            try
            {
                el.ForEach(e =>
                {
                    var recordId = e.AttrInt("rec_id");
                    var inputs = e.Inputs("[field]:not([not_update]):not([not_insert])");
                    // A positive rec_id is updated under flag_id. Anything else is a new row,
                    // inserted with the window's flag class.
                    if (recordId > 0)
                    {
                        inputs["flag_id"] = recordId;
                        DB.Exec("cfg_flags_update", inputs);
                    }
                    else
                    {
                        inputs["flag_class"] = tmpFlagClass;
                        DB.Exec("cfg_flags_insert", inputs);
                    }
                }, "tr[changed]");
            }
            catch (Exception ex)
            {
                // The first failing row stops the loop and the dialog stays open. Every exception
                // type is reported with the duplicate-name message.
                ShowException(ex, "标记名称不能重复");
                return;
            }

            // Drops the cached cfg_flags_style result so flag styles are read again after the
            // change.
            Cache.RemoveSQL("cfg_flags_style");

            EndDialog(IDOK);
        }
    }

    /// <summary>
    /// args 0 means a new goods owner and a positive value is the owner id to edit. When editing,
    /// the owner number is disabled so it cannot change.
    /// </summary>
    [Window(View = "setting/basic/goods_owner/goods_owner_detail.html", Title = "货主设置", Width = 700, Height = 350)]
    class GoodsOwnerEditWindow : BaseWindow<int>
    {
        public GoodsOwnerEditWindow()
        { }


        protected override void OnLoad()
        {
            if (args > 0)
            {
                Q("#goods_owner_info").DbBind("sys_goods_owner_get", args);
                Q("[field='owner_no']").SetState(ElementState.STATE_DISABLED);
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate())
                return;

            try
            {
                Element el = Q("#goods_owner_info");
                if (args == 0)
                    el.DbInsert("sys_goods_owner_insert");
                else
                    el.DbUpdate("sys_goods_owner_update", new Dictionary<string, int> { { "owner_id", args } });
            }
            catch (DbException ex)
            {
                // Maps the unique constraints on owner number and owner name to separate messages.
                ShowException(ex, new Dictionary<string, string> { 
                    {"UK_sys_goods_owner_no", "货主编号不能重复"},
                    {"UK_sys_goods_owner_name", "货主名称不能重复"}
                });
                return;
            }

            // Both cached owner queries are removed so that lists elsewhere pick up the change.
            Cache.RemoveSQL("sys_goods_owner_all");
            Cache.RemoveSQL("sys_goods_owner_list");

            EndDialog(IDOK);
        }
    };

    [Window(View = "setting/basic/goods_owner/goods_owner_mgr.html", Style = Style.WS_OVERLAPPED, Title = "货主管理", Width = 900, Height = 600)]
    class GoodsOwnerWindow : BaseWindow<object>
    {
        public GoodsOwnerWindow()
        { }

        protected override void OnLoad()
        {
            // Attaches the owner-warehouse query to the warehouse list, which OnBindTab and the
            // add and delete handlers then rebind per owner.
            Q("#warehouse_list").Xcall("attach", "cfg_owner_warehouse_get_byowner");
        }

        protected override void OnUnload()
        { }

        [Click("#btn_add")]
        void OnClickAddGoodsOwner()
        {
            if (DoModal<GoodsOwnerEditWindow, int>(null, default) == 1)
                Q("#goods_owner_list").Xcall("refresh");
        }

        [Click("#btn_chg")]
        [DblClickTR("#goods_owner_list")]
        void OnClickChgGoodsOwner()
        {
            Element el = Q("#goods_owner_list > tr:checked");
            if (el == null)
            {
                Alert("请选择货主!");
                return;
            }

            if (DoModal<GoodsOwnerEditWindow, int>(null, (int)el.RecId()) == 1)
                Q("#goods_owner_list").Xcall("refresh");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            Element el = Q("#goods_owner_list > tr:checked");
            if (el == null)
            {
                Alert("请选择货主!");
                return;
            }

            // Writes happen only when the warehouse list is marked "changed". Its selected ids are
            // sent comma-joined, for example [3, 8] becomes "3,8". The save button is disabled and
            // a success message shown in either case.
            bool answer = Q("#warehouse_list").AttrExists("changed");
            if (answer)
            {
                int[] selectedIds = (int[])Q("#warehouse_list").Value;
                DB.Exec("cfg_owner_warehouse_insert", new Dictionary<string, object>
                {
                    { "owner_id", el.RecId() },
                    { "warehouse_ids", string.Join(",", selectedIds) }
                });
                Q("#warehouse_list").RemoveAttr("changed");
            }

            Q("#btn_save").SetState(ElementState.STATE_DISABLED);
            Alert("保存成功");
        }

        [ClickTR("#goods_owner_list > tr:not(.header)")]
        void OnClickOwnerList(Element tr)
        {
            // Falls back to the checked row when no row is passed in, and does nothing if neither
            // exists.
            if (tr == null)
                tr = Q("#goods_owner_list > tr:checked");
            if (tr == null)
                return;

            BindTab("#bottom_tabs", OnBindTab, (int)tr.RecId());
        }

        void OnBindTab(string name, Element el, int ownerId)
        {
            switch (name)
            {
                // The logistics tab loads nothing, and only the warehouse tab binds data for the
                // owner.
                case "logistics_list":
                    break;
                case "warehouse_list":
                    el.Q("#warehouse_list").DbBind("cfg_owner_warehouse_get_byowner", ownerId);
                    break;
                default:
                    break;
            }
        }

        [Click("#btn_add_ware")]
        void OnClickAddWarehouse()
        {
            // The selection dialog is told to allow multiple picks, and on OK it leaves the chosen
            // ids under "recIds" in this same dictionary.
            var selWin = new Dictionary<string, object> { { "multiple", 1 } };
            Element gl = Q("#goods_owner_list > tr:checked");
            if (gl == null)
            {
                Alert("请选择货主!");
                return;
            }

            long ownerId = gl.RecId();
            if (DoModal<WarehouseSelectWindow, Dictionary<string, object>>(null, selWin) == 1)
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(selWin["recIds"]));
                // Here the insert procedure gets only the owner id, with the warehouse ids staged
                // just before. OnClickSave calls the same procedure with a dictionary instead.
                DB.Exec("cfg_owner_warehouse_insert", ownerId);
                Q("#warehouse_list").DbBind("cfg_owner_warehouse_get_byowner", ownerId);
                Alert("添加成功");
            }
        }

        [Click("#btn_del_ware")]
        void OnClickDelWarehouse()
        {
            Element el = Q("#goods_owner_list > tr:checked");
            if (el == null)
                return;

            List<long> recIds = Q("#warehouse_list").SelectedRowsId();
            if (recIds.Count == 0)
            {
                Alert("请选择要删除的仓库");
                return;
            }

            long ownerId = el.RecId();
            DB.Exec("sys_import_tmp", JSON.Stringify(recIds));
            // The selected warehouse ids are staged, then unlinked from the checked owner, and the
            // list is reloaded for that owner.
            DB.Exec("cfg_owner_warehouse_delete", ownerId);
            Q("#warehouse_list").DbBind("cfg_owner_warehouse_get_byowner", ownerId);
            Alert("删除成功");
        }
    };

    [Window(View = "setting/basic/logistics/logistics_detail.html", Title = "物流设置", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 800, Height = 350)]
    class LogisticsEditWindow : BaseWindow<int>
    {
        public LogisticsEditWindow()
        { }


        /// <summary>
        /// args 0 creates a new logistics record, while a positive id loads it and locks its
        /// number, logistics type and bill type.
        /// </summary>
        protected override void OnLoad()
        {
            if (args > 0)
            {
                Q("#logistics_info").DbBind("cfg_logistics_get", args);
                Q("[field='logistics_no']").SetState(ElementState.STATE_DISABLED);
                Field("logistics_type").SetState(ElementState.STATE_DISABLED);
                Field("bill_type").SetState(ElementState.STATE_DISABLED);
            }

            // Labels logistics_prop1 to logistics_prop3 with configured captions followed by a
            // colon.
            for (int i = 1; i <= 3; i++)
                Q("#logistics_prop" + i).SetText(Cache.GetCfg("logistics_prop" + i) + ":");

            // Sets the commission field's initial enabled state from the loaded cash-on-delivery
            // value.
            OnChangeIsSupportCod();
        }

        [Click("#btn_logistics_authorize")]
        void OnLogisticsAuthorize()
        {
            int logisticsId = args;
            int logisticsType = (int)Field("logistics_type").GetValue();
            int billType = (int)Field("bill_type").GetValue();
            // A logistics type is required before authorizing, because the authorize dialog gets
            // the type and bill type together with the current authorization text.
            if (logisticsType == 0)
            {
                Alert("请选择物流类型");
                return;
            }
            var param = new Dictionary<string, object> { 
                { "authorize_info", Field("authorize_info").GetValue() },
                { "logistics_type", logisticsType },
                { "bill_type", billType },
                { "logistics_id", logisticsId }
            };
            // The authorize dialog writes its result back into param["authorize_info"], which is
            // copied to the field only when it returns 1.
            if (DoModal<LogisticAuthorizeWindow, Dictionary<string, object>>(null, param) == 1)
                Field("authorize_info").SetValue(param["authorize_info"]);
            OnChangeIsSupportCod();
        }

        [GotFocus("#logistics_info [delay_fill]")]
        void OnClickGetLogisticsProp(Element e)
        {
            e.FillDelay(30 + e.AttrInt("src"));
        }

        [SelectChanged("widget[field='logistics_type'],widget[field='bill_type']")]
        void OnTypeChanged()
        {
            // Authorization depends on the logistics type and bill type, so changing either one
            // clears any existing authorization text after warning the user.
            string content = (string)Field("authorize_info").GetValue();
            if (content.Length > 0)
            {
                Alert("授权信息已作废，请重新填写授权信息");
                Field("authorize_info").SetValue(string.Empty);
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate())
                return;

            var val = Q("[field='commission_ratio']").GetValue();
            // A commission ratio above 1 is rejected: 1.5 fails and 1 passes.
            if (val.ToDecimal() > 1)
            {
                Alert("佣金比例不能大于1");
                return;
            }

            try
            {
                int logisticsId = args;
                if (logisticsId == 0)
                    Q("#logistics_info").DbInsert("cfg_logistics_insert");
                else
                    Q("#logistics_info").DbUpdate("cfg_logistics_update", logisticsId);
            }
            catch (DbException ex)
            {
                // Maps the unique constraints on logistics name and number to separate messages,
                // and the dialog stays open.
                ShowException(ex, new Dictionary<string, string> { 
                            { "UK_cfg_logistics_name", "物流名称不能重复" },
                        { "UK_cfg_logistics_no", "物流编号不能重复" } }
                    );
                return;
            }

            Alert("保存成功！");
            EndDialog(IDOK);
        }

        [ButtonStateChanged("[field='is_support_cod']")]
        void OnChangeIsSupportCod()
        {
            // When cash on delivery is off, the commission ratio is disabled and reset to 0. When
            // it is on, the opposite SetState call enables the field again.
            bool value = Q("[field='is_support_cod']").GetValue().ToBool();
            if (value)
                Q("[field='commission_ratio']").SetState(0, ElementState.STATE_DISABLED);
            else
                Q("[field='commission_ratio']").SetState(ElementState.STATE_DISABLED, 0).SetValue(0d);
        }
    };

}
