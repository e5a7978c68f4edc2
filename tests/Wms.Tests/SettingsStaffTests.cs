/*
 * UI scripts drive the staff, rights, login-account and security screens through the shared host
 * fixture. The asserts then check the text lines that come back: server calls with their JSON
 * arguments, alerts, confirmations, window opens and closes, and rendered markup. In each script,
 * every `reply` line sits ahead of the step that makes the matching server call, so a canned
 * answer is ready when the screen asks. Server arguments are matched as exact strings. A change in
 * field order or number formatting in what the screens send will fail these asserts.
 */
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Staff and access: the employee manager (with the employee editor, the dynamic-code dialog
    /// and the department tree), employee rights (with the password dialog), right groups, login
    /// accounts (with the account editor), the batch account dialog, the security center and the
    /// safe-login screen (with the IP and account whitelist editors).
    /// </summary>
    [Collection("host")]
    public class SettingsStaffTests
    {
        // ---- one test per screen ----

        [Fact]
        public void EmployeeManagerEditsAnEmployeeShowsItsDynamicCodeAndDeletes()
        {
            // Employee 5 is picked before each action because the edit, dynamic-code and delete
            // steps all work on the selected row. The department is picked in the tree before its
            // delete.
            var output = Lines(
                "reply hr_employee_query [{`rec_id`:5,`employee_no`:`E5`,`shortname`:`amy`,`fullname`:`Amy Li`}]\n" +
                "reply hr_department_query [{`rec_id`:1,`department_name`:`仓储部`}]\n" +
                "open EmployeeManageWindow\n" +
                "select #employee_table_detail>tr[rec_id=5]\n" +
                "reply hr_employee_get {`employee_id`:5,`user_no`:`E5`,`fullname`:`Amy Li`,`shortname`:`amy`,`position_id`:0}\n" +
                "click #btn_em_edit_employee\n" +
                "set \"#employee [field=fullname]\" Amy Wang\n" +
                "check \"#employee [field=roles_mask] option[value='2']\" on\n" +
                "check \"#employee [field=roles_mask] option[value='4']\" on\n" +
                "click #btn_save\n" +
                "select #employee_table_detail>tr[rec_id=5]\n" +
                "reply hr_employee_get_dyncode_secret {`secret`:`ABC234`}\n" +
                "menu #mnu_show_dyncode_secret\nshow #dyncode2\nclose\n" +
                "select #employee_table_detail>tr[rec_id=5]\nyes\nclick #btn_em_del_employee\n" +
                "select \"#department_tree option[value='1']\"\nyes\nclick #btn_em_del_department\nclose");
            // The roles are summed into one mask.
            Assert.Contains("SERVER hr_employee_update [{\"user_no\":\"E5\",\"fullname\":\"Amy Wang\",\"shortname\":\"amy\",\"mobile\":\"\",\"email\":\"\",\"position_id\":0,\"roles_mask\":6,\"employee_id\":5}]", output);
            // The editor closing with 1 shows the save went through, not a cancel.
            Assert.Contains("CLOSE EmployeeEditWindow 1", output);
            // The dynamic-code menu asks for the secret by employee id alone.
            Assert.Contains("SERVER hr_employee_get_dyncode_secret [5]", output);
            // The secret from the reply is rendered as a barcode image source on the dialog, so
            // the asserted value comes straight from the canned `ABC234`.
            Assert.Contains("src=\"barcode:encoding=58;notext=1;value=ABC234\"", HostFixture.Screen(output, "<img id=\"dyncode2\""));
            // Deleting sends the selected ids as a JSON string through sys_import_tmp. The delete
            // call that follows it carries no arguments. SkipWhile and Take(2) pin these as two
            // adjacent calls in that order.
            Assert.Equal(new[] { "SERVER sys_import_tmp [\"[5]\"]", "SERVER hr_employee_del []" },
                HostFixture.Server(output).SkipWhile(l => !l.StartsWith("SERVER sys_import_tmp")).Take(2));
            // The confirmation quotes the department name taken from the department query reply.
            // It is answered by the `yes` placed before the delete click.
            Assert.Contains("CONFIRM 确定删除部门“仓储部”？ -> yes", output);
            // The department delete sends only the tree option's value, 1.
            Assert.Contains("SERVER hr_department_delete [1]", output);
        }

        /// <summary>
        /// No department is selected before the add, so the new one is created at the top level.
        /// </summary>
        [Fact]
        public void EmployeeManagerAddsADepartmentFromTheTreeEditor()
        {
            // The name is typed into the tree's inline edit option. Enter on that option commits
            // it and triggers the insert.
            var output = Lines("open EmployeeManageWindow\nclick #btn_em_add_department\n" +
                "set \"#department_tree option[edit] > text\" 质检部\n" +
                "reply hr_department_insert {`department_id`:8}\n" +
                "key \"#department_tree option[edit]\" Enter\nshow #department_tree\nclose");
            // With nothing selected in the tree the new department is sent with parent_id 0.
            Assert.Contains("SERVER hr_department_insert [{\"department_name\":\"质检部\",\"parent_id\":0}]", output);
            // The id 8 in the tree comes from the insert reply, and the new option ends up
            // checked, expanded and focused.
            Assert.Contains("<option value=\"8\" state=\"checked expanded\"><text state=\"focus\">质检部</text>", HostFixture.Screen(output, "<widget type=\"select\" id=\"department_tree\""));
        }

        [Fact]
        public void EmployeeRightsSaveTheOwnerTabAndChangeAPassword()
        {
            // Employee 5 is chosen first, because the owner tab and the password dialog both act
            // on the selected employee.
            var output = Lines(
                "reply hr_employee_query [{`rec_id`:5,`user_no`:`E5`,`fullname`:`Amy`}]\nreply sys_goods_owner_list [{`owner_id`:1,`owner_name`:`O1`},{`owner_id`:2,`owner_name`:`O2`}]\n" +
                "open EmployeeRightWindow\n" +
                "reply sys_login_account_by_userid [{`rec_id`:9,`account`:`amy`}]\n" +
                "select #employee_list>tr[rec_id=5]\n" +
                "reply cfg_employee_owner_get [{`owner_id`:1,`is_denied`:0,`is_group`:0}]\n" +
                "select \"#bottom_tab .strip > [panel=owner]\"\nshow #owner_list\n" +
                "click \"[name=owner] .btn_rsel\"\nclick #btn_save\n" +
                "menu #mnu_modify_secrect\nset #pwd abc12345!\nset #pwd_confim abc12345!\nclick #btn_save\nclose");
            // Opening the owner tab loads that employee's stored owner rights.
            Assert.Contains("SERVER cfg_employee_owner_get [5]", output);
            // Owner 1 is checked because the stored row for it has is_denied 0.
            Assert.Contains("<option value=\"1\" priv=\"\" state=\"checked\">", HostFixture.Screen(output, "<widget type=\"select\" id=\"owner_list\""));
            // Reversed: owner 1 off, owner 2 on.
            Assert.Contains("SERVER sys_import_tmp [\"[[1,0],[2,1]]\"]", output);
            // The change call carries only the employee id and follows the sys_import_tmp upload
            // of the owner pairs.
            Assert.Contains("SERVER cfg_employee_owner_chg [5]", output);
            // The password reaches the server as the MD5 hex of what was typed, keyed by
            // employee_id.
            Assert.Contains("SERVER hr_employee_update_pwd [{\"employee_id\":5,\"password\":\"" + MD5("abc12345!") + "\"}]", output);
            // The password dialog closing with 1 confirms it accepted the matching, strong pair.
            Assert.Contains("CLOSE SecretEditWindow 1", output);
        }

        /// <summary>
        /// Group 3 is added, group 1 gets its owners saved, and group 2 is deleted after a
        /// confirmation.
        /// </summary>
        [Fact]
        public void RightGroupsAddAGroupSaveItsOwnersAndDeleteOne()
        {
            // Only owner 2 is stored for group 1, yet select-all marks both owners before the
            // save.
            var output = Lines("reply cfg_right_group_all [{`group_id`:1,`group_name`:`仓管组`},{`group_id`:2,`group_name`:`拣货组`}]\n" +
                "reply sys_goods_owner_list [{`owner_id`:1,`owner_name`:`O1`},{`owner_id`:2,`owner_name`:`O2`}]\nopen RightGroupWindow\nclick #btn_add_group\n" +
                "set \"#group_root > option[edit] > text\" 打包组\n" +
                "reply cfg_right_group_insert {`group_id`:3}\n" +
                "key \"#group_root > option[edit]\" Enter\n" +
                "select \"#group_root > option[value='1']\"\n" +
                "reply cfg_right_group_owner_get [{`owner_id`:2}]\n" +
                "select \"#right .strip > [panel=owner]\"\nclick \"[name=owner] .btn_sel_all\"\nclick #btn_save\n" +
                "select \"#group_root > option[value='2']\"\nyes\nclick #btn_del_group\nclose");
            // The new group is inserted with its name only, and the id 3 comes back in the reply.
            Assert.Contains("SERVER cfg_right_group_insert [{\"group_name\":\"打包组\"}]", output);
            // Selecting group 1 loads its rights as well as the employees in it.
            Assert.Contains("SERVER cfg_group_right_get [1]", output);
            Assert.Contains("SERVER cfg_employee_right_group_employee [1]", output);
            // Each pair is owner id and flag. After select-all both owners carry 1, whatever was
            // stored.
            Assert.Contains("SERVER sys_import_tmp [\"[[1,1],[2,1]]\"]", output);
            Assert.Contains("SERVER cfg_right_group_owner_chg [1]", output);
            // The delete sends only the group id of the selected option, 2.
            Assert.Contains("SERVER cfg_right_group_delete [2]", output);
        }

        /// <summary>
        /// The first save happens before any employee is chosen. The account is then built from
        /// employee 1's names, and record 1 is refused for modify while record 7 is deleted.
        /// </summary>
        [Fact]
        public void LoginAccountsAddAnAccountWithAPasswordAndKeepTheBuiltInOne()
        {
            // The account list reply is given twice: once for opening the window and once again
            // ahead of the second save.
            const string accounts = "reply sys_login_account_all [{`rec_id`:1,`account`:`admin`},{`rec_id`:7,`account`:`amy`}]\n";
            var output = Lines(accounts + "open LoginAccountWindow\n" +
                "reply hr_employee_list [{`employee_id`:1,`fullname`:`Boss Wang`}]\nclick #btn_new_account\nclick #btn_save\n" +
                "reply hr_employee_get {`employee_id`:1,`employee_no`:`E1`,`shortname`:`boss`,`fullname`:`Boss Wang`,`has_password`:0}\n" +
                "select \"#select_user option[value='1']\"\nshow #select_account\n" +
                "select \"#select_account option:nth-child(2)\"\nset #pwd abc12345\nset #pwd_confim abc12345\n" + accounts +
                "click #btn_save\n" +
                "select #account_detail>tr[rec_id=1]\nclick #btn_modify_account\n" +
                "select #account_detail>tr[rec_id=7]\nyes\nclick #btn_del_account\nclose");
            // Until an employee is chosen the account names are empty and saving asks for one.
            Assert.DoesNotContain(output, l => l.StartsWith("EXCEPTION"));
            // This alert comes from the first save, clicked with no employee chosen.
            Assert.Contains("ALERT 仓储管理系统: 请选择员工！", output);
            // The account names offered are the employee's own names.
            Assert.Contains("<option>E1</option><option>boss</option><option>Boss Wang</option>", HostFixture.Screen(output, "<widget type=\"select\" id=\"select_account\""));
            // The account `boss` is the second option, picked with nth-child(2). The password goes
            // out as MD5 hex.
            Assert.Contains("SERVER sys_login_account_insert [{\"employee_id\":1,\"account\":\"boss\",\"password\":\"" + MD5("abc12345") + "\"}]", output);
            // Record 1 is the built-in account, so modify stops with an alert.
            Assert.Contains("ALERT 仓储管理系统: 系统内置账号，不能修改！", output);
            // Deleting the ordinary account 7 sends its record id once `yes` answers the
            // confirmation.
            Assert.Contains("SERVER sys_login_account_delete [7]", output);
        }

        [Fact]
        public void SecurityCenterAddsAWhitelistIpAndSavesTheChangedSettings()
        {
            var output = Lines("open SecurityCenterWindow\n" +
                "reply sys_client_ip {`client_ip`:`10.0.0.8`}\n" +
                "reply cfg_login_ip_whitelist_all [{`rec_id`:4,`ip`:`10.0.0.1`}]\n" +
                "select \"#login_tabs .strip > [panel=ip_whitelist]\"\n" +
                "click #btn_new_ip\nset #ip_ipvalue 10.0.0.9\n" +
                "reply cfg_login_ip_whitelist_all [{`rec_id`:4,`ip`:`10.0.0.1`},{`rec_id`:5,`ip`:`10.0.0.9`}]\n" +
                "click #btn_save\n" +
                "select #ip_list>tr[rec_id=4]\nyes\nclick #btn_delete_ip\n" +
                "select \"#login_tabs .strip > [panel=security_setting]\"\n" +
                "set #enable_export_ctl 1\nset #enable_fuzzy_ctl 10\nclick #btn_save\nclose");
            // A single address is sent as both ends of a range, followed by 1 and false.
            Assert.Contains("SERVER cfg_login_ip_whitelist_insert [\"10.0.0.9\",\"10.0.0.9\",1,false]", output);
            Assert.Contains("CLOSE LoginIpDetailWindow 1", output);
            // The whitelist delete sends both the record id and its IP from the list row.
            Assert.Contains("SERVER cfg_login_ip_whitelist_delete [4,\"10.0.0.1\"]", output);
            // Only the settings that were changed are written.
            Assert.Equal(new[] { "SERVER sys_setting_set [\"export_mobile_auth_check\",1,\"system\",0,0]", "SERVER sys_setting_set [\"sys_employee_fuzzy_click_count\",\"10\",\"system\",0,0]" },
                HostFixture.Server(output).Where(l => l.StartsWith("SERVER sys_setting_set")));
            // The success alert follows the settings save.
            Assert.Contains("ALERT 仓储管理系统: 保存成功", output);
        }

        /// <summary>
        /// The account whitelist edit, the empty new entry and the IP log action each run on their
        /// own tab of the same window.
        /// </summary>
        [Fact]
        public void SafeLoginEditsAWhitelistedAccountAndWhitelistsALoggedIp()
        {
            var output = Lines("reply sys_setting_get {`value`:`0`}\nreply sys_client_ip {`client_ip`:`10.0.0.8`}\nopen LoginSafeWindow\n" +
                "reply cfg_login_user_whitelist_all [{`rec_id`:2,`shortname`:`amy`,`is_disabled`:0}]\n" +
                "select \"#login_tabs .strip > [panel=user_whitelist]\"\n" +
                "select #user_list>tr[rec_id=2]\n" +
                "reply cfg_login_user_whitelist_get {`employee_id`:2,`is_disabled`:0}\n" +
                "click #btn_modify_user\ncheck \"#user_info [field=is_disabled]\" on\nclick #btn_save\n" +
                "click #btn_new_user\nclick #btn_save\nclose\n" +
                "reply cfg_login_ip_log_get_all [{`rec_id`:1,`ip`:`10.1.1.1`,`fullname`:`amy`}]\n" +
                "select \"#login_tabs .strip > [panel=login_ip_log]\"\n" +
                "select #login_ip_log>tr[rec_id=1]\nyes\nclick #btn_add_whitelist\nclose");
            Assert.Contains("SERVER cfg_login_user_whitelist_get [2]", output);
            // Checking the box sends is_disabled as a JSON boolean, not 0 or 1.
            Assert.Contains("SERVER cfg_login_user_whitelist_update [{\"employee_id\":2,\"is_disabled\":true}]", output);
            // A new entry needs an employee.
            Assert.Contains("ALERT 仓储管理系统: 请选择员工！", output);
            // Whitelisting a logged IP first asks whether that IP already exists.
            Assert.Contains("SERVER cfg_login_ip_whitelist_exists_ip [\"10.1.1.1\"]", output);
            // Unlike the security center insert, the trailing values here are 0 and 0.
            Assert.Contains("SERVER cfg_login_ip_whitelist_insert [\"10.1.1.1\",\"10.1.1.1\",0,0]", output);
        }

        /// <summary>
        /// The same save is clicked twice: first with one refused employee, then with none.
        /// </summary>
        [Fact]
        public void BatchAccountsSetOnePasswordAndListTheRefusedEmployees()
        {
            // The window is opened with the id list "3,4", which is passed through to the server
            // unchanged.
            var output = Lines("open AccountBatchEditWindow \"3,4\"\n" +
                "set #pwd abcdefg1!\nset #cpwd abcdefg1!\nset #select_account_type 1\n" +
                "reply set_login_account_batch [{`rec_id`:4,`employee_no`:`E4`,`error`:`账号已存在`}]\n" +
                "click #btn_save\nshow #error_list\nclose\n" +
                "reply set_login_account_batch []\nclick #btn_save");
            // Both saves send the id list, account type 1 and the MD5 hex of the password, so the
            // call appears exactly twice.
            Assert.Equal(2, output.Count(l => l == "SERVER set_login_account_batch [\"3,4\",1,\"" + MD5("abcdefg1!") + "\"]"));
            // A non-empty refusal list from the server opens the error list window.
            Assert.Contains("OPEN ErrorListWindow", output);
            // The empty second reply leads to the success alert.
            Assert.Contains("ALERT 仓储管理系统: 设置成功！", output);
            // After success the window closes itself with 1, and that close is the very last
            // output line.
            Assert.Equal("CLOSE AccountBatchEditWindow 1", output.Last());
        }

        /// <summary>
        /// Each recycle bin is opened from the manager, and one row is restored from each.
        /// </summary>
        [Fact]
        public void RecycleBinsRestoreEmployeesAndDepartments()
        {
            // The employee restore reply lists E6 as failed, which brings up the failure list
            // window. The two `close` lines shut that list and then the bin.
            var output = Lines("open EmployeeManageWindow\n" +
                "reply hr_employee_query [{`rec_id`:6,`employee_no`:`E6`,`fullname`:`Cy`}]\nclick #btn_deleted\n" +
                "select #employee_table_detail>tr[rec_id=6]\nyes\nreply hr_employee_restore [{`employee_no`:`E6`,`reason`:`编号重复`}]\nclick #btn_restore\nclose\nclose\n" +
                "reply hr_department_query [{`rec_id`:3,`department_name`:`旧部门`}]\nclick #btn_department_deleted\n" +
                "select #department_table_detail>tr[rec_id=3]\nyes\nclick #btn_restore\nclose\nclose");
            // The deleted view re-runs the query with an empty search and flag 1.
            Assert.Contains("SERVER hr_employee_query [\"\",1]", output);
            Assert.Contains("SERVER hr_employee_restore []", output);
            // What could not be restored is listed.
            Assert.Contains("TITLE 恢复失败列表", output);
            Assert.Contains("SERVER hr_department_query [\"\",1]", output);
            // The department restore passes its ids through sys_import_tmp, as the employee delete
            // does, followed by an argument-less restore call.
            Assert.Equal(new[] { "SERVER sys_import_tmp [\"[3]\"]", "SERVER hr_department_restore []" },
                HostFixture.Server(output).SkipWhile(l => l != "SERVER sys_import_tmp [\"[3]\"]").Take(2));
        }

        /// <summary>
        /// The two setting replies feed the score mark when the window opens. The open button then
        /// turns a safeguard on.
        /// </summary>
        [Fact]
        public void SecurityCenterTurnsOnASafeguardAndSearchesTheDataMonitor()
        {
            var output = Lines("reply sys_setting_get {`value`:`0`}\nreply sys_setting_get {`value`:`1`}\nopen SecurityCenterWindow\nshow #mark\nclick #btn_open\n" +
                "select \"#login_tabs .strip > [panel=employee_data_monitor]\"\nset \"#search_condition edit\" amy\nclick #btn_search\nclose");
            // One safeguard off of two: 90 points.
            Assert.EndsWith(">90</span>", HostFixture.Screen(output, "<span id=\"mark\""));
            // The safeguard that gets turned on is login IP control, set to 1.
            Assert.Contains("SERVER sys_setting_set [\"login_enable_ip_control\",1,\"system\",0,0]", output);
            // Only the scheme and the `&&type=2` suffix of the opened address are checked.
            Assert.Contains(output, l => l.StartsWith("BROWSE http://") && l.EndsWith("&&type=2"));
            // Each part of the search string carries its length: 08 for the eight letters of
            // "fullname" and 0003 for the three of "amy".
            Assert.Contains("SERVER cfg_login_employee_data_monitor_query [\"08-fullname:0003-amy\"]", output);
        }

        /// <summary>
        /// Resetting the secret needs a confirmation. Changing one's own password goes through the
        /// dialog opened without an employee id.
        /// </summary>
        [Fact]
        public void DynamicCodeIsResetAndOwnPasswordChanged()
        {
            var output = Lines("reply hr_employee_query [{`rec_id`:5,`employee_no`:`E5`,`shortname`:`amy`}]\nopen EmployeeManageWindow\n" +
                "select #employee_table_detail>tr[rec_id=5]\nreply hr_employee_get_dyncode_secret {`secret`:`ABC234`}\nmenu #mnu_show_dyncode_secret\n" +
                "yes\nreply hr_employee_get_dyncode_secret {`secret`:`XYZ777`}\nclick #reset_secret\nshow #dyncode2\nclick .link\nclose\nclose\n" +
                "open SecretEditWindow\nset #old_pwd old12345\nset #pwd abcdefg1\nset #pwd_confim abcdefg1\nclick #btn_save");
            // The reset is sent for the selected employee 5 after `yes`.
            Assert.Contains("SERVER hr_employee_reset_dyncode_secret [5]", output);
            // The barcode now shows the secret from the second reply, so the dialog redraws after
            // the reset.
            Assert.Contains("src=\"barcode:encoding=58;notext=1;value=XYZ777\"", HostFixture.Screen(output, "<img id=\"dyncode2\""));
            Assert.Contains("SHELL http://downloads.example/update/authenticator.apk", output);
            // The self-service change sends the old and new passwords, both as MD5 hex, in that
            // order.
            Assert.Contains("SERVER hr_employee_chg_pwd [\"" + MD5("old12345") + "\",\"" + MD5("abcdefg1") + "\"]", output);
            // On success the dialog closes with 1, and that close is the last output line.
            Assert.Equal("CLOSE SecretEditWindow 1", output.Last());
        }

        // ---- the rules these screens rest on ----

        [Fact]
        public void PasswordsMustMatchAndBeStrong()
        {
            // The first batch save has mismatched entries. The rest pair weak passwords with the
            // batch window and with the dialog opened for employee 5.
            var output = Lines("open AccountBatchEditWindow \"3\"\n" +
                "set #pwd abcdefg1!\nset #cpwd abcdefg2!\nclick #btn_save\n" +
                "set #pwd abcdefgh1\nset #cpwd abcdefgh1\nclick #btn_save\n" +
                "set #pwd ab1!\nset #cpwd ab1!\nclick #btn_save\nclose\n" +
                "open SecretEditWindow {`employeeId`:5}\nset #pwd abcdefgh\nset #pwd_confim abcdefgh\nclick #btn_save\nclose");
            // The mismatch alert comes from the pair ending in 1! and 2!.
            Assert.Contains("ALERT 仓储管理系统: 两次输入的密码不一致！", output);
            // Letters and digits without a special character, or too short, are weak.
            Assert.Equal(2, output.Count(l => l == "ALERT 仓储管理系统: 请使用安全密码！至少8个字符，包括字母、数字和特殊字符"));
            // None of the rejected attempts reaches the server.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER set_login_account_batch") || l.StartsWith("SERVER hr_employee_update_pwd"));
        }

        [Fact]
        public void WhitelistIpsMustBeValidAndARangeMustRiseAndTheBuiltInAccountStays()
        {
            // The first two saves use an address with an octet of 300 and one with only three
            // octets. The range is then tried falling, then rising.
            var output = Lines("open LoginIpDetailWindow\n" +
                "set #ip_ipvalue 10.0.0.300\nclick #btn_save\n" +
                "set #ip_ipvalue 10.0.0\nclick #btn_save\n" +
                "check #ip_address off\ncheck #ip_range on\nset #ip_minvalue 10.0.0.9\nset #ip_maxvalue 10.0.0.1\nclick #btn_save\n" +
                "set #ip_maxvalue 10.0.1.1\nclick #btn_save\n" +
                "reply sys_login_account_all [{`rec_id`:1,`account`:`admin`}]\n" +
                "open LoginAccountWindow\nselect #account_detail>tr[rec_id=1]\nclick #btn_del_account\nclose");
            // Each of the two malformed addresses brings the same alert.
            Assert.Equal(2, output.Count(l => l == "ALERT 仓储管理系统: 请输入正确的IP地址"));
            Assert.Contains("ALERT 仓储管理系统: 起始IP不能大于结束IP!", output);
            // The insert takes the range's end first.
            Assert.Contains("SERVER cfg_login_ip_whitelist_insert [\"10.0.1.1\",\"10.0.0.9\",1,false]", output);
            // There is no `yes` in the script: the built-in account is refused before any
            // confirmation.
            Assert.Contains("ALERT 仓储管理系统: 系统内置账号，不能删除！", output);
            // No account delete call is made at all.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER sys_login_account_delete"));
        }

        [Fact]
        public void FieldRightsSavedFromOneTabKeepTheOtherTabsStoredRights()
        {
            // The stored rights hold only bit 9 (512) in both the rights and the mask.
            const string rights = "reply hr_employee_field_rights {`field_rights`:512,`group_field_rights`:0,`field_mask`:512}\n";
            // The stored-rights reply is given twice: when the employee is picked, and again just
            // before the save.
            var output = Fresh("reply hr_employee_query [{`rec_id`:5,`user_no`:`E5`,`fullname`:`Amy`}]\nopen EmployeeRightWindow\n" +
                "select #employee_list>tr[rec_id=5]\n" + rights +
                "select \"#bottom_tab .strip > [panel=field]\"\ncheck \"#field_list option[value='0']\" on\n" + rights +
                "click #btn_save\nclose");
            // Option 9 of the other rights, never shown, stays on beside the field option 0.
            Assert.Contains("SERVER hr_employee_chg_field_rights [{\"employee_id\":5,\"field_rights\":513,\"field_mask\":771}]", output);
        }

        /// <summary>
        /// The expected password strings are built here. Each is the lowercase hex of the MD5 hash
        /// of the UTF-8 bytes, 32 characters long, and these must match what the screens send.
        /// </summary>
        static string MD5(string s)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return string.Concat(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }
    }
}
