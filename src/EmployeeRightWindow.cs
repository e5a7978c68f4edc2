/*
 * A window that lists employees (filtered by a search form and a department tree) and shows the
 * selected employee's login accounts, permission groups, permission tree, owner and warehouse
 * access, field rights and login log in a bottom tab control. Picking an employee row enables the
 * tabs and hands OnBindTab to BindTab with the employee id. OnBindTab then loads one tab, chosen
 * by its name, through named DB queries. Edits are tracked on the page: list options carry a
 * "changed" attribute, and tree nodes carry an "oval" attribute holding the value they had when
 * loaded. OnSave sends only those differences, each area staged as JSON through sys_import_tmp
 * just before its own change call, and then unbinds the tabs so they reload.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    /// <summary>
    /// Resizable, minimisable child window of 900 by 600 whose layout and element ids come from the
    /// named view file.
    /// </summary>
    [Window(Style=Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width=900, Height=600, Title="员工权限", View="setting/safety/employee_right_manage.html")]
    class EmployeeRightWindow : BaseWindow<object>
    {
        /// <summary>
        /// Attaches the login list to its account query so later Xcall("refresh") calls can reload
        /// it, then fills the employee list straight away.
        /// </summary>
        protected override void OnLoad()
        {
            Q("#login_list").Xcall("attach", "sys_login_account_by_userid");
            OnSearch();
        }

        [Click("#btn_search"), SelectChanged("#department_tree")]
        private void OnSearch()
        {
            // Runs on the search button and on every department tree selection change, so the tree
            // acts as part of the filter; parameters are gathered by ToQueryParam from body using
            // the [qp] selector.
            var kw = ToQueryParam("body", "[qp]");
            Q("#employee_list").DbPageBind("hr_employee_query", kw, 0);
        }

        [Command("#mnu_modify_secrect")]
        private void OnModifyPassword()
        {
            var e = Q("#employee_list tr:checked");
            if (e == null)
            {
                Alert("请先选择员工！");
                return;
            }
            // Opens the password editor for the checked employee; the dialog result is ignored and
            // nothing on this window is reloaded.
            DoModal<SecretEditWindow, Dictionary<string, object>>(null, new Dictionary<string, object>() { { "employeeId", e.RecId() } });
        }

        [Click(".btn_sel_all")]
        private void OnSelectAll(Element e)
        {
            // Both selection buttons climb to the nearest ancestor div that has a name attribute,
            // which is the tab panel holding them, and act on the select widget inside it; a panel
            // without one is left alone.
            var chkbox = e.SelectParent("div[name]").Q("widget[type=select]");
            if (chkbox == null) return;
            chkbox.S("option").SetState(ElementState.STATE_CHECKED);
            // Marking every option "changed" makes OnSave treat all of them as edited, so each
            // option in the list gets an entry in the staged JSON, not just those whose state
            // moved.
            chkbox.S("option").SetAttr("changed", 1);
        }

        [Click(".btn_rsel")]
        private void OnRevSelect(Element e)
        {
            var chkbox = e.SelectParent("div[name]").Q("widget[type=select]");
            if (chkbox == null) return;
            chkbox.ForEach((Element element)=>{
                // Flips each option's checked flag individually, so checked options become
                // unchecked and the rest become checked.
                element.ChangeState(!element.GetState(ElementState.STATE_CHECKED), ElementState.STATE_CHECKED, true);
            }, "option");
            chkbox.S("option").SetAttr("changed", 1);
        }

        [Click(".btn_reset")]
        private void OnResetGropRight(Element e)
        {
            // Needs a checked employee row; with none the button silently does nothing.
            Element employee_list = Q("#employee_list > tr:checked");
            if (employee_list == null)
            {
                return;
            }

            if(!Confirm("确定要重置权限为组权限吗?", "旺店通WMS")) {
                return;
            }

            int employeeId = (int)employee_list.RecId();

            // The panel's name is passed both to the reset procedure and to OnBindTab as the tab
            // name, so it must match one of the case labels there for the panel to reload.
            string name = e.SelectParent("div[name]").Attr("name");


            DB.Exec("cfg_employee_right_reset_group_right", name, employeeId);

            // Save is disabled because the reset has already been written and the panel is about
            // to be reloaded from the database.
            Q("#btn_save").SetState(ElementState.STATE_DISABLED, 0, true);


            this.OnBindTab(name, e, employeeId);

        }


        [ClickTR("#employee_list")]
        private void OnSelectEmployee()
        {
            // With no employee checked the whole tab control is disabled, which keeps the tab
            // loaders from running without an id.
            Element employee_list = Q("#employee_list > tr:checked");
            if(employee_list == null){
                Q("#bottom_tab").SetState( ElementState.STATE_DISABLED, 0, true);
                return;
            }
            int employeeId = (int)employee_list.RecId();
            Q("#bottom_tab").SetState(0, ElementState.STATE_DISABLED, true);
            Q("#btn_save").SetState(ElementState.STATE_DISABLED, 0, true);

            //重置页签状态
            S("#bottom_tab option[changed]").RemoveAttr("changed");

            // Save starts disabled for a newly selected employee, and any "changed" marks left
            // from the previous employee have already been cleared above.
            BindTab("#bottom_tab", OnBindTab, employeeId);
        }

        [Expanded("#bottom_tab")]
        private void OnTabsSwitch()
        {
            // Expanding a tab reloads it for the checked employee; with no selection the tabs are
            // disabled instead.
            Element employee = Q("#employee_list > tr:checked");
            if (employee == null) {
                Q("#bottom_tab").SetState(ElementState.STATE_DISABLED, 0, true);
                return;
            }

            BindTab("#bottom_tab", OnBindTab, employee.RecId());
        }

        /// <summary>
        /// Loads one bottom tab for an employee, chosen by the tab's name; an unknown name does
        /// nothing, and el is not used by any case.
        /// </summary>
        private void OnBindTab(string name, Element el, long employeeId)
        {
            switch(name)
            {
                case "login":{
                    Q("#login_list").DbBind("sys_login_account_by_userid", employeeId);
                    break;
                }
                case "rights_group":{
                    Q("#group_list").DbBindList("cfg_employee_right_group_get", employeeId);
                    break;
                }
                case "rights":{
                    LoadRights(employeeId);
                    break;
                }
                case "owner":{
                    var el_owner = Q("#owner_list");
                    
                    // Every option is first cleared of its check and priv mark, so an option with
                    // no row in the result ends up unchecked and unmarked.
                    foreach(var child in el_owner.Children) {
                        child.SetState(0, ElementState.STATE_CHECKED, true).RemoveAttr("priv", true);
                    }
                    var rs = DB.Rows("cfg_employee_owner_get", employeeId);
                    foreach (var row in rs)
                    {
                        int owner_id = (int)row["owner_id"];
                        // Rows whose id has no matching option in the list are skipped.
                        Element option = el_owner.Q("option[value="+owner_id+"]");
                        if (option == null) { continue; }

                        // A row checks its option only when is_denied is 0, and gives it the priv
                        // mark only when is_group is 0.
                        if((int)row["is_denied"] == 0)
                        {   
                            option.SetState(ElementState.STATE_CHECKED, 0, true);
                        }
                        if((int)row["is_group"] == 0) {
                            option.SetAttr("priv", "", true);
                        }
                    }
                    break;
                }
                case "warehouse":{
                    var el_warehouse = Q("#warehouse_list");

                    foreach(var child in el_warehouse.Children) {
                        child.SetState(0, ElementState.STATE_CHECKED, true).RemoveAttr("priv", true);
                    }
                    var rs = DB.Rows("cfg_employee_warehouse_get", employeeId);
                    foreach (var row in rs) {
                        int warehouse_id = (int)row["warehouse_id"];
                        Element option = el_warehouse.Q("option[value="+warehouse_id+"]");
                        if (option == null){ continue; }
                        if((int)row["is_denied"] == 0){   
                            option.SetState( ElementState.STATE_CHECKED, 0, true);
                        }
                        if((int)row["is_group"] == 0){
                            option.SetAttr("priv", "", true);
                        }
                    }
                    break;
                }
                case "field":{
                    // The row holds three bitmasks; option value n maps to bit 1 << n. Example:
                    // value 3 gives bit 8; if mask has bit 8 the check comes from field_rights and
                    // priv is set, otherwise it comes from group_field_rights and priv is removed.
                    var row = DB.Row("hr_employee_field_rights", employeeId);
                    int rights = (int)row["field_rights"];
                    int groupRights = (int)row["group_field_rights"];
                    int mask = (int)row["field_mask"];


                    ForEach((Element element) =>{

                        int val = element.AttrInt("value", 0);
                        // Option values need to stay within 0 to 31, because C# uses only the low
                        // five bits of an int shift count, so a value of 32 would land on bit 0.
                        int mask_bit = 1 << val;

                        if((mask & mask_bit) != 0) {
                    
                            element.ChangeState(((rights & mask_bit) != 0), ElementState.STATE_CHECKED, true)
                                .SetAttr("priv", "", true);

                        }else{
                            element.ChangeState(((groupRights & mask_bit) != 0), ElementState.STATE_CHECKED, true)
                                .RemoveAttr("priv", true);
                        }

                    }, "#field_list option");


                    break;
                }
                case "other_rights":{
                    // Reads the same row as the field tab, so the two lists share one set of bits
                    // and their option values must not overlap.
                    var row = DB.Row("hr_employee_field_rights", employeeId);
                    int rights = (int)row["field_rights"];
                    int groupRights = (int)row["group_field_rights"];
                    int mask = (int)row["field_mask"];


                    ForEach((Element element) =>{

                        int val = element.AttrInt("value", 0);
                        int mask_bit = 1 << val;

                        if((mask & mask_bit) != 0) {
                    
                            element.ChangeState(((rights & mask_bit) != 0), ElementState.STATE_CHECKED, true)
                                .SetAttr("priv", "", true);

                        }else{
                            element.ChangeState(((groupRights & mask_bit) != 0), ElementState.STATE_CHECKED, true)
                                .RemoveAttr("priv", true);
                        }

                    }, "#other_rights_list option");


                    break;
                }

                case "login_log": {
                    Q("#login_log").DbBind("sys_log_other_login", employeeId);
                    break;
                }
            }
        }

        /// <summary>
        /// Recursively sets one rights tree node and returns -1 for a non-option or an empty value,
        /// 0 for unchecked, 1 for partly checked and 2 for checked. A node's state is taken from
        /// the children that return something other than -1: the first one's state is adopted, and
        /// any later differing state gives 1. Example: children returning 2 and 0 give 1, and
        /// children returning 2 and 2 give 2. Only a node with no such children uses its own map
        /// entry for its checked state.
        /// </summary>
        private int LoadNode(Element e, Dictionary<string, int[]> map)
        {
            if(e.TagName != "option")
            {
                return -1;
            }

            string right_code = e.Attr("value");
            if(string.IsNullOrEmpty(right_code)){
                return -1;
            }

            int count = e.ChildrenCount;

            int folder_state = -1;

            for(int i = 0; i < count; i++)
            {
                var element = e.Child(i);

                int state = LoadNode(element, map);
                if(state == -1){ continue;}
                if(folder_state == -1) {
                    folder_state = state;
                }else if(state != folder_state){
                    folder_state = 1;
                }
            }

            // Map entries hold is_denied and is_group; after the next steps the flag is true only
            // when a row exists with is_denied equal to 0, which is treated as granted.
            bool _is_deny = map.ContainsKey(right_code);
            
            if(_is_deny && map[right_code][1] == 0){
                e.SetAttr("priv", "", true);
            }else{
                e.RemoveAttr("priv", true);
            }

            if(_is_deny && map[right_code][0] != 0){
                _is_deny = false;
            }

            // oval records the loaded value (1 granted, 0 not) and is what OnSave compares each
            // node against to find edits.
            e.SetAttr("oval", _is_deny? 1 : 0, true);

            // Leaf case: checked with the incomplete flag cleared when granted, otherwise both
            // flags cleared.
            if(folder_state == -1) { 
                
                if(_is_deny){
                    e.SetState( ElementState.STATE_CHECKED, ElementState.STATE_INCOMPLETE, true);
                    folder_state = 2;
                }else{
                    e.SetState( 0, ElementState.STATE_CHECKED|ElementState.STATE_INCOMPLETE, true);
                    folder_state = 0;
                }
                
            }else if(folder_state == 0) {
                e.SetState( 0, ElementState.STATE_CHECKED|ElementState.STATE_INCOMPLETE, true);
            }else if(folder_state == 1) {
                // Mixed children give an incomplete, unchecked parent.
                e.SetState( ElementState.STATE_INCOMPLETE, ElementState.STATE_CHECKED, true);
            }else if(folder_state == 2) {
                e.SetState( ElementState.STATE_CHECKED, ElementState.STATE_INCOMPLETE, true);
            }

            return folder_state;
        }

        /// <summary>
        /// Builds a map from right_code to [is_denied, is_group]; a right_code that repeats keeps
        /// its last row. Then walks each top-level tree node and disables save, since the tree now
        /// matches the database.
        /// </summary>
        private void LoadRights(long employeeId)
        {
            var rights_map = new Dictionary<string, int[]>();
            var rs = DB.Rows("cfg_employee_rights_get", employeeId);
            foreach (var row in rs)
            {
                rights_map[(string)row["right_code"]] = new int[] {(int)row["is_denied"], (int)row["is_group"]};
            }

            var root = Q("#rights_tree");
            for(int i = 0, count = root.ChildrenCount; i < count; i++)
            {
                LoadNode(root.Child(i), rights_map);
            }
            Q("#btn_save").SetState(ElementState.STATE_DISABLED, 0, true);
        }

        [Click("#btn_add_login")]
        private void OnAddLogin()
        {
            var employee = Q("#employee_list > tr:checked");
            if(employee == null)
            {
                return;
            }
            // The login list is refreshed only when the account dialog returns 1.
            if(DoModal<AccountEditWindow, Dictionary<string, object>>(null, new Dictionary<string, object>() { { "employeeId", employee.RecId() } }) == 1)
            {
                Q("#login_list").Xcall("refresh");
            }
        }

        [Click("#btn_del_login")]
        private void OnDelLogin()
        {
            var login = Q("#login_list > tr:checked");
            if(login == null)
            {
                Alert("请先选择要删除的帐号！");
                return;
            }
            // The account text is read only to show it in the confirmation prompt.
            string account = login.Q("[field='account']").GetText();

            if (!Confirm("确定想要删除帐号：“"+account+"”?", "旺店通WMS"))
            {
                return;
            }

            
            DB.Exec("sys_login_account_delete", login.RecId());

            // The row is removed from the list directly rather than rebinding it.
            login.Destroy(true);
        }

        [Click("#btn_save")]
        private void OnSave(Element e)
        {
            var employeeEl = Q("#employee_list > tr:checked");
            if(employeeEl == null)
            {
                Alert("请选择员工");
                return;
            }

            long employeeId = employeeEl.RecId();

            List<object> pars = new List<object>();

            ForEach((Element element)=>{
                int groupId = element.AttrInt("value", 0);

                if(element.GetState(ElementState.STATE_CHECKED))
                {
                    // Each group entry is [groupId, 1] when checked and [groupId, 0] when not.
                    pars.Add(new int[] { groupId, 1 });
                }else{
                    pars.Add(new object[] { groupId, 0 });
                }
            }, "#group_list option[changed]");

            if(pars.Count > 0)
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(pars));
                DB.Exec("cfg_employee_right_group_chg", employeeId);

                S("#group_list option[changed]").RemoveAttr("changed");

                // Unbinding the tabs makes them reload from the database the next time they are
                // bound.
                UnbindTab("#bottom_tab");

                pars = new List<object>();
            }

            
            //权限修改
            Q("#rights_tree").Traverse((Element el)=>{
                if (el.TagName != "option")
                {
                    return;
                    
                }

                string right_code = el.Attr("value");
                if (string.IsNullOrEmpty(right_code))
                {
                    return;
                }

                // A partly checked folder counts as granted. Example: a folder with one checked
                // child is incomplete, so it yields 1.
                int val = el.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? 1 : 0;

                //oval
                if(val == el.AttrInt("oval", 0)){
                    return;
                }

                // Only nodes whose value differs from oval are sent, as [right_code, 0 or 1].
                pars.Add(new object[]{right_code, val});
                
            });

            if(pars.Count > 0)
            {
                string json = JSON.Stringify(pars);
                DB.Exec("sys_import_tmp", json);

                DB.Exec("cfg_employee_rights_chg", employeeId);

                // After the change is written, oval is brought up to the saved value so a second
                // save sends nothing for the same edits.
                Q("#rights_tree").Traverse((Element el)=>{
                    if (el.TagName != "option")
                    {
                        return;
                        
                    }

                    int val = el.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? 1 : 0;

                    //oval
                    if(val == el.AttrInt("oval", 0))
                    {
                        return;
                    }

                    el.SetAttr("oval", val, true);
                });

                pars = new List<object>();

                //重置权限显示页签
                UnbindTab("#bottom_tab");


            }


            // Owners are sent only when at least one option is marked changed, and only the marked
            // options are included.
            if(Q("#owner_list option[changed]") != null)
            {

                ForEach((Element element)=>{
                    int owner_id = element.AttrInt("value", 0);

                    if(element.GetState(ElementState.STATE_CHECKED))
                    {
                        pars.Add(new int[] { owner_id, 1 });
                    }else{
                        pars.Add(new int[] { owner_id, 0 });
                    }
                }, "#owner_list option[changed]");

                DB.Exec("sys_import_tmp", JSON.Stringify(pars));
                DB.Exec("cfg_employee_owner_chg", employeeId);

                S("#owner_list option[changed]").RemoveAttr("changed");

                pars = new List<object>();

                UnbindTab("#bottom_tab");
            }

            // Same pattern as owners, but for warehouse access.
            if(Q("#warehouse_list option[changed]") != null)
            {

                ForEach((Element element)=>{
                    int warehouse_id = element.AttrInt("value", 0);

                    if(element.GetState(ElementState.STATE_CHECKED))
                    {
                        pars.Add(new int[] { warehouse_id, 1 });
                    }else{
                        pars.Add(new int[] { warehouse_id, 0 });
                    }
                }, "#warehouse_list option[changed]");

                DB.Exec("sys_import_tmp", JSON.Stringify(pars));
                DB.Exec("cfg_employee_warehouse_chg", employeeId);

                S("#warehouse_list option[changed]").RemoveAttr("changed");

                pars = new List<object>();

                UnbindTab("#bottom_tab");
            }

            if(Q("#field_list option[changed]") != null || Q("#other_rights_list option[changed]") != null)
            {
                // A list without edits is reloaded so its options reflect the stored values.
                if(Q("#field_list option[changed]") == null)
                {
                    OnBindTab("field", e, employeeId);
                }
                if(Q("#other_rights_list option[changed]") == null)
                {
                    OnBindTab("other_rights", e, employeeId);
                }
                // Both lists feed one combined value. Every listed option's bit goes into mask and
                // checked ones also go into field_rights. Example: option 0 checked and option 2
                // unchecked give mask 5 and field_rights 1, so every listed bit is stored as the
                // employee's own setting.
                int field_rights = 0;
                int mask = 0;
                ForEach((Element element)=>{
                    int val = element.AttrInt("value", 0);

                    int mask_bit = 1 << val;
                    mask |= mask_bit;

                    if(element.GetState(ElementState.STATE_CHECKED))
                    {
                        field_rights |= mask_bit;
                    }
                    
                }, "#field_list option");

                ForEach((Element element)=>{
                    int val = element.AttrInt("value", 0);

                    int mask_bit = 1 << val;
                    mask |= mask_bit;

                    if(element.GetState(ElementState.STATE_CHECKED))
                    {
                        field_rights |= mask_bit;
                    }
                    
                }, "#other_rights_list option");

                // Field rights are passed as a named parameter dictionary instead of staged JSON.
                DB.Exec("hr_employee_chg_field_rights", new Dictionary<string, object>(){ {"employee_id", employeeId}, {"field_rights", field_rights}, {"field_mask", mask} });

                S("#field_list option[changed]").RemoveAttr("changed");
                S("#other_rights_list option[changed]").RemoveAttr("changed");

                UnbindTab("#bottom_tab");
            }

            // e is the save button itself, disabled until a later load or edit enables it again.
            e.SetState(ElementState.STATE_DISABLED, 0, true);
            Alert("保存成功！");
        }


        [Click("#btn_expand")]
        private void OnClickExpand()
        {
            // Expands every collapsed node in the rights tree; nodes already expanded are left
            // alone.
            ForEach((Element element)=>{
                if (element.GetState( ElementState.STATE_COLLAPSED)){
                    element.SetState( ElementState.STATE_EXPANDED, 0, true);
                }
            }, "#rights_tree option");
        }

        [Click("#btn_close")]
        private void OnClickClose()
        {
            // Collapses every expanded node in the rights tree; the mirror of OnClickExpand.
            ForEach((Element element)=>{
                if (element.GetState(ElementState.STATE_EXPANDED)){
                    element.SetState( ElementState.STATE_COLLAPSED, 0, true);
                }
            }, "#rights_tree option");
        }
    }
}
