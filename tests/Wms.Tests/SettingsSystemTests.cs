/*
 * Runs the system settings screens through scripted host sessions passed to Lines, then checks the
 * server calls, alerts, confirms, closes and screen markup in the output. The first group follows
 * one screen each through a normal edit. The last group checks the validation rules that must stop
 * a save before anything is written. Config is the shared reply for the settings form: four stored
 * values plus the answer to a single setting read. Query filters appear encoded as key length,
 * key, value length and value, with the groups joined by semicolons.
 */
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// System settings: the settings form, custom settings, document numbering, cleaning, the
    /// system log, custom property names and lists, platform overtime (with its editor), the local
    /// paths and quick inputs, notifications (with the editor), recharge records (with the
    /// deduction detail), providers (with the provider editor), owners, logistics, workbench
    /// binding and the upgrade log.
    /// </summary>
    [Collection("host")]
    public class SettingsSystemTests
    {
        /// <summary>
        /// sys_available_stock is a bit set over the stock states, with state n as bit 2^(n-1). So
        /// 5 = 1 + 4 marks states 1 and 3.
        /// </summary>
        const string Config = "reply sys_setting_get_by_class [{`key`:`order_file_interval`,`value`:`30`},{`key`:`sys_goods_no_unique`,`value`:`1`},{`key`:`sys_available_stock`,`value`:`5`},{`key`:`sys_weight_unit`,`value`:`1`}]\n" +
            "reply sys_setting_get {`value`:`1`}\n";

        // ---- one test per screen ----

        [Fact]
        public void SettingsFormShowsTheStoredValuesAndWritesTheChangedOnes()
        {
            var output = Lines(Config + "open SysConfigWindow\n" +
                "show \"[key=sys_available_stock]\"\n" +
                "set \"[key=order_file_interval]\" 60\n" +
                "check \"#condition widget[stock='2']\" on\n" +
                "check \"[name=sys_weight_unit][value='1']\" off\ncheck \"[name=sys_weight_unit][value='0']\" on\n" +
                "click #btn_save");
            // 5 = the first and the third stock state.
            Assert.Contains("<widget type=\"checkbox\" stock=\"1\" state=\"checked\">", HostFixture.Screen(output, "<div key=\"sys_available_stock\""));
            Assert.Contains("<widget type=\"checkbox\" stock=\"3\" state=\"checked\">", HostFixture.Screen(output, "<div key=\"sys_available_stock\""));
            // Only the changed settings are written, in this order, each tagged system. Checking
            // stock state 2 adds bit 2 to the stored 5, giving 7. The weight unit goes as the
            // string 0 and the interval as the number 60.
            Assert.Equal(new[] {
                "SERVER sys_setting_set [\"order_file_interval\",60,\"system\"]",
                "SERVER sys_setting_set [\"sys_weight_unit\",\"0\",\"system\"]",
                "SERVER sys_setting_set [\"sys_available_stock\",7,\"system\"]" },
                HostFixture.Server(output).Where(l => l.StartsWith("SERVER sys_setting_set")));
            // A successful save closes the form with result 1 as the last output line.
            Assert.Equal("CLOSE SysConfigWindow 1", output.Last());
        }

        [Fact]
        public void CustomSettingsAreAddedForAnOwnerOrAWarehouse()
        {
            // The window first reads virtual_owner_manage. With that setting at 0, owner 1 with
            // warehouse 0 is inserted as [1,0] and the window closes with 1.
            var output = Lines("reply sys_goods_owner_list [{`owner_id`:1,`owner_name`:`O1`}]\nreply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]\nreply sys_setting_get {`value`:`0`}\nopen AddCustomSettingWindow\n" +
                "set #owner_id 1\nset #warehouse_id 0\nclick #btn_save");
            Assert.Contains("SERVER sys_setting_get [\"virtual_owner_manage\"]", output);
            Assert.Contains("SERVER sys_setting_user_defined_insert [1,0]", output);
            Assert.Equal("CLOSE AddCustomSettingWindow 1", output.Last());
        }

        [Fact]
        public void NumberingRowsAreEditedInPlaceAndSaved()
        {
            // Change puts the selected row into edit mode. The update sends the key with the
            // edited prefix and length, plus the untouched date form 1.
            var output = Lines("reply sys_no_cfg_all [{`rec_id`:`stockin_no`,`name`:`入库单`,`prefix`:`RK`,`date_form`:1,`postfix_len`:4}]\n" +
                "open SysNoWindow\nselect #sys_no_list>tr[rec_id=stockin_no]\nclick #btn_chg\n" +
                "set \"#sys_no_list>tr[rec_id=stockin_no] input[field=prefix]\" IN\n" +
                "set \"#sys_no_list>tr[rec_id=stockin_no] [field=postfix_len]\" 6\nclick #btn_save\nshow #sys_no_list\nclose");
            Assert.Contains("SERVER sys_no_cfg_update [{\"key\":\"stockin_no\",\"prefix\":\"IN\",\"date_form\":1,\"postfix_len\":6}]", output);
            Assert.Contains("ALERT 仓储管理系统: 保存成功", output);
            // Saved, the row leaves edit mode and its date form is locked again.
            Assert.Contains("<widget type=\"select\" field=\"date_form\" disabled=\"\" state=\"disabled\" value=\"1\">", HostFixture.Screen(output, "<table id=\"sys_no_list\""));
        }

        [Fact]
        public void CleaningRunsTheChosenOperationAfterConfirming()
        {
            // The first run has no option chosen and alerts. The queued no cancels the confirm of
            // the second run, and yes lets the third through, so clean option 2 is the only server
            // call.
            var output = Lines("open SysCleanWindow\nclick #btn_exec\nclick \"[name=options][value='2']\"\nno\nclick #btn_exec\nyes\nclick #btn_exec\nclose");
            Assert.Contains("ALERT 旺店通WMS: 请选择清除内容", output);
            Assert.Single(HostFixture.Server(output));
            Assert.Contains("SERVER implement_clean [2]", output);
            Assert.Contains("ALERT 旺店通WMS: 清理成功！", output);
        }

        [Fact]
        public void SystemLogSearchesTodayByDefault()
        {
            // The search on open sends an empty filter. operator_name is 13 characters and amy is
            // 3, hence 13-operator_name:0003-amy.
            var output = Lines("reply sys_log_other_search [{`rec_id`:1,`operator_name`:`amy`,`message`:`登录`}]\nopen SyslogWindow\n" +
                "set \"[qp=operator_name]\" amy\nclick #btn_search\nclose");
            // Today's dates are the defaults, so they are left out of the query.
            Assert.Equal(new[] { "SERVER sys_log_other_search [\"\"]", "SERVER sys_log_other_search [\"13-operator_name:0003-amy\"]" }, HostFixture.Server(output));
        }

        [Fact]
        public void PropertyNamesAreSavedPerTabAndAColumnIsCleared()
        {
            // The goods tab is type 1, and all six property names are sent, with unset ones as
            // empty strings. Deleting the prop2 column asks to confirm the irreversible clear,
            // then sends type 1 and column 2.
            var output = Lines("open SettingPropWindow\n" +
                "set \"[name=goods] [name=prop1] edit\" 颜色\nset \"[name=goods] [name=prop2] edit\" 尺码\nclick #btn_save\n" +
                "yes\nclick \"[name=goods] [name=prop2] #btn_del\"\nclose");
            Assert.Contains("SERVER sys_setting_prop_update [{\"type\":1,\"prop1\":\"颜色\",\"prop2\":\"尺码\",\"prop3\":\"\",\"prop4\":\"\",\"prop5\":\"\",\"prop6\":\"\"}]", output);
            Assert.Contains("ALERT 云仓管理: 保存成功", output);
            Assert.Contains("CONFIRM 本操作将会清空货品表中尺码列的内容，且清空操作不可恢复，是否继续？ -> yes", output);
            Assert.Contains("SERVER sys_setting_prop_clear [1,2]", output);
        }

        [Fact]
        public void PropertyListsAddAValueToTheChosenProperty()
        {
            // Choosing node 11 loads its values. The added row goes through the import table as a
            // pair: 0 and its encoded name with priority 0. The save call then names property 11.
            var output = Lines("open SettingTablePropWindow\n" +
                "reply cfg_custom_prop_get_by_type [{`rec_id`:3,`prop_name`:`红`}]\n" +
                "select \"#prop_tree option[value='11']\"\nclick #btn_add\n" +
                "set \"#prop_list>tr:last-child [field=prop_name]\" 蓝\nclick #btn_save\nclose");
            Assert.Contains("SERVER cfg_custom_prop_get_by_type [11]", output);
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"09-prop_name:0001-蓝;08-priority:0001-0\\\"]]\"]", output);
            Assert.Contains("SERVER cfg_custom_prop_save [11]", output);
        }

        [Fact]
        public void PlatformOvertimeIsAddedAndEdited()
        {
            const string list = "reply platform_overtime_query [{`rec_id`:2,`platform_name`:`淘宝`,`overtime`:24,`remark`:`r`,`platform_id`:1}]\n";
            // Saving without an overtime alerts. With 48 and platform 2, the insert sends the
            // overtime as the string 48 and an empty remark, and the editor closes with 1. The
            // list is then queried again, two queries in all.
            var output = Lines(list + "open CheckPlatformOvertimeWindow\nclick #btn_add\nclick #btn_save\n" +
                "set #overtime 48\nselect \"#platform_id option[value='2']\"\n" + list + "click #btn_save\n" +
                "select #overtime_list>tr[rec_id=2]\nshow #overtime_list\nclose");
            Assert.Contains("ALERT 仓储管理系统: 请填写平台罚款时间", output);
            Assert.Contains("SERVER platform_overtime_insert [2,\"48\",\"\"]", output);
            Assert.Contains("CLOSE PlatformOvertimeSettingWindow 1", output);
            Assert.Equal(2, output.Count(l => l == "SERVER platform_overtime_query []"));
        }

        [Fact]
        public void LocalPathsAndQuickInputsAreKept()
        {
            // /proc/nowhere is refused as not writable, and the reopened window shows the writable
            // folder saved after it. The quick input set to 轻放 replaces the second of the three
            // stored entries and is saved with type 2.
            var output = Lines("open PDFPathWindow\nset #path /tmp/wms-pdfs\nclick #btn_save\nopen PDFPathWindow\nshow #path\nclose\n" +
                "open PicturePathWindow\nset #path /proc/nowhere\nclick #btn_save\nset #path /tmp/wms-images-test\nclick #btn_save\n" +
                "open PicturePathWindow\nshow #path\nclose\n" +
                "reply cfg_user_data_quick_input {`data`:`加急,易碎,到付`}\nopen QuickInputsSetWindow {`type`:2}\nset #qt2 轻放\nclick #btn_save");
            // The PDF folder is a local setting: the next open reads it back.
            Assert.Contains("<input id=\"path\" value=\"/tmp/wms-pdfs\">", output);
            Assert.Contains("ALERT 旺店通WMS: 该目录不可写，请选择其它目录", output);
            Assert.Contains("<input id=\"path\" value=\"/tmp/wms-images-test\">", output);
            Assert.Contains("SERVER cfg_user_data_update_quick_input [\"加急,轻放,到付\",2]", output);
        }

        [Fact]
        public void NotificationsAreSentEditedAndDeleted()
        {
            const string list = "reply aux_notification_all [{`rec_id`:3,`title`:`停电通知`}]\n";
            // The employee list is replied twice. The new notice goes out with sender 1
            // (06-sender:0001-1) and an empty message. The update sends sender null and the
            // fetched message m.
            var output = Lines(list + "open NotificationManageWindow\nreply hr_employee_list [{`employee_id`:1,`fullname`:`Admin`},{`employee_id`:2,`fullname`:`Amy`}]\nreply hr_employee_list [{`employee_id`:1,`fullname`:`Admin`},{`employee_id`:2,`fullname`:`Amy`}]\nclick #btn_new_message\n" +
                "set \"#content [field=title]\" 盘点通知\ncheck \"[qp=receiver_id] option[value='2']\" on\n" + list + "click #btn_save\n" +
                "select #notification_list>tr[rec_id=3]\nreply aux_notification_get {`title`:`停电通知`,`message`:`m`}\n" +
                "click #btn_modify\nset \"#content [field=title]\" 停电通知2\n" + list + "click #btn_save\n" +
                "select #notification_list>tr[rec_id=3]\nyes\nclick #btn_delete\nclose");
            // The sender is the user; the receivers go through the import table.
            Assert.Contains("SERVER sys_import_tmp [\"[2]\"]", output);
            Assert.Contains("SERVER aux_notification_insert [\"06-sender:0001-1;05-title:0004-盘点通知;07-message:0000-\"]", output);
            Assert.Contains("SERVER aux_notification_update [3,{\"sender\":null,\"title\":\"停电通知2\",\"message\":\"m\"}]", output);
            Assert.Contains(output, l => l.StartsWith("SERVER aux_notification_delete [\""));
        }

        [Fact]
        public void RechargeRecordsSwitchListsAndShowTheDeductionDetail()
        {
            // The window opens on type 1, and its search goes to the operation log with 0.
            // Choosing type 2 switches the search to the recharge records. The detail window for
            // record 7 queries the deductions and the operation log with 7 and empty dates.
            var output = Lines("open UserRechargeRecordWindow\nset \"[qp=type]\" 2\n" +
                "reply user_recharge_record_query [{`rec_id`:7,`type_name`:`扣费`,`amount`:100}]\nclick #btn_search\n" +
                "select #record_list>tr[rec_id=7]\nmenu #mnu_deduction_detail\nclose\nclose\n" +
                "open UserRechargeRecordDetailWindow 7\nclose");
            Assert.Contains("SERVER fee_user_operation_log_query [\"04-type:0001-1;10-start_time:0000-;08-end_time:0000-\",0]", output);
            Assert.Contains("SERVER user_recharge_record_query [\"04-type:0001-2;10-start_time:0000-;08-end_time:0000-\"]", output);
            Assert.Contains("SERVER sys_deduction_fee_detail_query [\"10-start_time:0000-;08-end_time:0000-\",7]", output);
            Assert.Contains("SERVER fee_user_operation_log_query [\"10-start_time:0000-;08-end_time:0000-\",7]", output);
        }

        [Fact]
        public void ProvidersAreAddedEditedAndDisabled()
        {
            const string list = "reply purchase_provider_query [{`rec_id`:4,`provider_no`:`P4`,`provider_name`:`Acme`}]\n";
            const string acme = "reply purchase_provider_get {`provider_id`:4,`owner_id`:1,`provider_no`:`P4`,`provider_name`:`Acme`,`create_method`:1}\n";
            // The add sends owner 1 and the typed number and name, with blank contact details. The
            // edit fetches provider 4, replied twice, adds contact Li, and sends the id apart from
            // the fields. Disabling passes [4] through the import table and then sends status 1.
            var output = Lines(list + "open ProviderWindow\nreply sys_goods_owner_list [{`owner_id`:1,`owner_name`:`O1`}]\nclick #btn_add\nset \"#provider_info [field=owner_id]\" 1\n" +
                "set \"#provider_info [field=provider_no]\" P9\nset \"#provider_info [field=provider_name]\" Zeta\n" + list + "click #btn_save\n" +
                "select #provider_list>tr[rec_id=4]\nreply sys_goods_owner_list [{`owner_id`:1,`owner_name`:`O1`}]\n" + acme + acme + "click #btn_modified\nset \"#provider_info [field=contact]\" Li\n" + list + "click #btn_save\n" +
                "select #provider_list>tr[rec_id=4]\nclick #btn_disabled\nclose");
            Assert.Contains("SERVER purchase_provider_insert [{\"owner_id\":1,\"provider_no\":\"P9\",\"provider_name\":\"Zeta\",\"contact\":\"\",\"telno\":\"\",\"address\":\"\"}]", output);
            Assert.Contains("SERVER purchase_provider_update [{\"provider_id\":4},{\"owner_id\":1,\"provider_no\":\"P4\",\"provider_name\":\"Acme\",\"contact\":\"Li\",\"telno\":\"\",\"address\":\"\"}]", output);
            Assert.Contains("SERVER sys_import_tmp [\"[4]\"]", output);
            Assert.Contains("SERVER purchase_provider_chg_disable_status [1]", output);
            Assert.Contains("ALERT 仓储管理系统: 停用成功！", output);
        }

        [Fact]
        public void OwnersLogisticsAndWorkbenchesAreSaved()
        {
            // Each editor closes with 1 after its insert. The logistics insert carries
            // is_support_cod true and ratio 0.5; the ratio field is only open once cash on
            // delivery is checked.
            var output = Lines("open GoodsOwnerEditWindow\nset \"#goods_owner_info [field=owner_no]\" O2\nset \"#goods_owner_info [field=owner_name]\" Beta\nclick #btn_save\n" +
                "open LogisticsEditWindow\nset \"#logistics_info [field=logistics_no]\" L1\nset \"#logistics_info [field=logistics_name]\" 顺丰\n" +
                "check \"[field=is_support_cod]\" on\nset \"[field=commission_ratio]\" 0.5\nclick #btn_save\n" +
                "open WorkbenchBindWindow {}\nset #workbench_no W01\nclick #btn_save");
            Assert.Contains("SERVER sys_goods_owner_insert [{\"owner_no\":\"O2\",\"owner_name\":\"Beta\",\"contact\":\"\",\"telno\":\"\",\"address\":\"\"}]", output);
            Assert.Contains("SERVER cfg_logistics_insert [{\"logistics_no\":\"L1\",\"logistics_name\":\"顺丰\",\"logistics_type\":0,\"bill_type\":0,\"authorize_info\":\"\",\"is_support_cod\":true,\"commission_ratio\":0.5,\"prop1\":\"\",\"prop2\":\"\",\"prop3\":\"\"}]", output);
            Assert.Contains("SERVER workbench_bind_employee [\"W01\"]", output);
            Assert.Equal(new[] { "CLOSE GoodsOwnerEditWindow 1", "CLOSE LogisticsEditWindow 1", "CLOSE WorkbenchBindWindow 1" }, output.Where(l => l.StartsWith("CLOSE")));
        }

        [Fact]
        public void UpgradeLogShowsThisVersionsNotesAndOpensTheFullLog()
        {
            // The window browses the notes of one version, not all. The more button opens the full
            // log through the shell with version all.
            var output = Lines("open UpgradeLogWindow\nclick #btn_more\nclose");
            Assert.Contains(output, l => l.StartsWith("BROWSE http://www.wms-vendor.example/wms/upgrade.php?version=") && !l.EndsWith("=all"));
            Assert.Contains("SHELL http://www.wms-vendor.example/wms/upgrade.php?version=all", output);
        }

        // ---- the rules these screens rest on ----

        [Fact]
        public void SettingsAreCheckedBeforeAnyIsWritten()
        {
            // Interval 20 is under the 30 day minimum, and stock_clean_interval 9 is over the 7
            // day maximum. Postfix lengths 11 and 0 fall outside 1 to 10. None of these saves
            // writes numbering or closes the form.
            var output = Lines(Config + "open SysConfigWindow\nset \"[key=order_file_interval]\" 20\nclick #btn_save\n" +
                "set \"[key=order_file_interval]\" 30\nset \"[key=stock_clean_interval]\" 9\nclick #btn_save\nclose\n" +
                "reply sys_no_cfg_all [{`rec_id`:`stockin_no`,`name`:`入库单`,`prefix`:`RK`,`date_form`:1,`postfix_len`:4}]\n" +
                "open SysNoWindow\nset \"#sys_no_list>tr[rec_id=stockin_no] [field=postfix_len]\" 11\nclick #btn_save\n" +
                "set \"#sys_no_list>tr[rec_id=stockin_no] [field=postfix_len]\" 0\nclick #btn_save\nclose");
            Assert.Contains("ALERT 仓储管理系统: 自动归档时间最小为30天", output);
            Assert.Contains("ALERT 仓储管理系统: 自动清理库存同步记录时间最大为7天", output);
            Assert.Contains("ALERT 仓储管理系统: 自增值位数不能大于10", output);
            Assert.Contains("ALERT 仓储管理系统: 自增值位数要大于零", output);
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER sys_no_cfg_update") || l.StartsWith("CLOSE SysConfigWindow 1"));
        }

        [Fact]
        public void CustomSettingsRefuseAllOwnersWithAllWarehousesOrUnderVirtualOwners()
        {
            // Owner 0 with warehouse 0 is refused because a global setting exists. With virtual
            // owners on (value 1), owner 0 is refused even for warehouse 1. Owner 1 with warehouse
            // 1 reaches the server once, and its duplicate key error 101 is shown as an
            // already-exists alert.
            var output = Lines("reply sys_setting_get {`value`:`0`}\nopen AddCustomSettingWindow\nset #owner_id 0\nset #warehouse_id 0\nclick #btn_save\nclose\n" +
                "reply sys_goods_owner_list [{`owner_id`:1,`owner_name`:`O1`}]\nreply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]\nreply sys_setting_get {`value`:`1`}\nopen AddCustomSettingWindow\nset #owner_id 0\nset #warehouse_id 1\nclick #btn_save\n" +
                "set #owner_id 1\nreply sys_setting_user_defined_insert {`error`:101,`message`:`Duplicate entry for key 'UK_sys_setting_user_defined_owner_and_warehouse'`}\nclick #btn_save\nclose");
            Assert.Contains("ALERT 仓储管理系统: 系统中已存在全局配置，不能独立添加全部货主、全部仓库的功能配置！", output);
            Assert.Contains("ALERT 仓储管理系统: 开启虚拟货主管理时，不允许添加货主为全部的系统自定义配置。", output);
            Assert.Single(output, l => l.StartsWith("SERVER sys_setting_user_defined_insert"));
            Assert.Contains(output, l => l.StartsWith("ALERT") && l.Contains("该货主、仓库已在自定义配置中存在"));
        }

        [Fact]
        public void CommissionRatioIsAtMostOneAndOnlyForCashOnDelivery()
        {
            // The ratio field starts disabled. With COD checked, a ratio of 1.5 is refused before
            // any insert.
            var output = Lines("open LogisticsEditWindow\nshow \"[field=commission_ratio]\"\ncheck \"[field=is_support_cod]\" on\n" +
                "set \"#logistics_info [field=logistics_no]\" L1\nset \"#logistics_info [field=logistics_name]\" 顺丰\n" +
                "set \"[field=commission_ratio]\" 1.5\nclick #btn_save\nclose");
            Assert.Contains("state=\"disabled\"", HostFixture.Screen(output, "<input type=\"decimal\" field=\"commission_ratio\""));
            Assert.Contains("ALERT 仓储管理系统: 佣金比例不能大于1", output);
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER cfg_logistics_insert"));
        }
    }
}
