/*
 * Drives the picking, packing and video windows through the shared host with typed scripts, then
 * checks the lines the host printed: SERVER calls with their JSON arguments, ALERT and CONFIRM
 * texts, CLOSE results, DEVICE and HOST calls, and screens printed by `show`. In each script, a
 * `reply name payload` line supplies the answer that a later server call of that name receives, so
 * it is placed before the open or click that makes the call. Every test calls Clean first, so any
 * EXCEPTION or NOT FOUND line anywhere in the run fails the test before the specific checks. All
 * tests share one booted host through the "host" collection, so replies left waiting can outlive a
 * test; Fresh clears them before and after its run.
 */
using System;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Picking and packing: auto package and scale settings, package rules and policies, owner package fees, performance boards, picker and packer registration, picking carts, pre-packaged policies, many-package scans, and video (servers, subtitles, settings with the camera recorder, recordings).
    /// </summary>
    [Collection("host")]
    public class PickPackVideoTests
    {
        /// <summary>
        /// Saves the auto package machine's network settings, and shows that a save is refused
        /// until a usable port is given.
        /// </summary>
        [Fact]
        public void AutoPackageMachineSettingNeedsAPortAndIsSaved()
        {
            // The first save, with port 0, stops at the alert asking for a network port. The
            // second save, with port 9000 and an interface name, writes both settings and closes
            // the window.
            var output = Lines("open AutoPackageSettingWindow",
                "set #web_post 0",
                "click #btn_save",
                "set #web_post 9000",
                "set #web_interface_name /Pack",
                "click #btn_save");
            Clean(output);
            Assert.Contains("ALERT 旺店通WMS: 请填写网络端口号", output);
            // Each value goes under its own setting key with the "system" scope. The port is sent
            // as a JSON number and the interface name as a JSON string.
            Assert.Contains("SERVER sys_setting_set [\"auto_package_machine_LAN_port\",9000,\"system\"]", output);
            Assert.Contains("SERVER sys_setting_set [\"auto_package_machine_interface_name\",\"/Pack\",\"system\"]", output);
            Assert.Contains("ALERT 旺店通WMS: 保存成功", output);
            // A CLOSE line ending in 1 is how the host reports that the window closed with a
            // positive result.
            Assert.Contains("CLOSE AutoPackageSettingWindow 1", output);
        }

        [Fact]
        public void CloseDoorFinishesTheInitialisation()
        {
            // The main window hook is opened first, so that after the close-door window completes,
            // `show #main_menu` prints the menu as it stands.
            var output = Lines("open MainWindowHook", "open CloseDoorWindow",
                "click #btn_complete", "show #main_menu", "close");
            Clean(output);
            Assert.Contains("SERVER sys_setting_finish_init []", output);
            Assert.Contains("ALERT 旺店通WMS: 操作成功！", output);
            // The main frame loses its initialisation entry.
            Assert.Contains(output, l => l.Contains("target=\"StockPdQueryWindow\""));
            // The stock count entry must still be in the menu, while the element named
            // li_implement must be gone.
            Assert.DoesNotContain(output, l => l.Contains("li_implement"));
        }

        [Fact]
        public void PackageRulesCheckOwnerWeightsAndPackageThenSave()
        {
            // Trace of the steps: a save with no owner is refused; owner 2 with weight1 2 and
            // weight2 1 fails the weight order; weight2 5 passes that check but no package is
            // chosen; owner 3 with package 41 inserts; then row 9 is double-clicked and its
            // weight2 is raised to 6.
            var output = Lines("open PackageRuleWindow",
                "click #btn_add",
                "click #btn_save",
                "set #owner_id 2",
                "set [field=weight1] 2",
                "set [field=weight2] 1",
                "click #btn_save",
                "set [field=weight2] 5",
                "click #btn_save",
                "reply goods_goods_package [{`spec_id`:41,`spec_name`:`Box S`}]",
                "set #owner_id 3",
                "set #package_id 41",
                "reply cfg_package_match_query [{`rec_id`:9,`owner_name`:`O3`,`package_name`:`Box S`,`weight1`:2,`weight2`:5}]",
                "click #btn_save",
                "reply cfg_package_match_get {`owner_id`:3,`package_id`:41,`weight1`:2,`weight2`:5}",
                "dblclick #package_rule_list > tr[rec_id=9]",
                "set [field=weight2] 6",
                "click #btn_save",
                "close");
            Clean(output);
            // Each owner change reloads the owner's packages. The initial owner 0 gives [0], and
            // the later owners give [2] and [3].
            Assert.Contains("SERVER goods_goods_package [0]", output);
            Assert.Contains("ALERT 云仓管理: 请选择货主！", output);
            Assert.Contains("SERVER goods_goods_package [2]", output);
            Assert.Contains("ALERT 云仓管理: 重量1应小于重量2", output);
            Assert.Contains("ALERT 云仓管理: 选择的包装不能为空", output);
            Assert.Contains("SERVER goods_goods_package [3]", output);
            // Weights typed as 2 and 5 are sent as 2.0 and 5.0. Length, width, height and volume
            // were never set, so they go as null.
            Assert.Contains("SERVER cfg_package_match_insert [{\"owner_id\":3,\"package_id\":41,\"weight1\":2.0,\"weight2\":5.0,\"length\":null,\"width\":null,\"height\":null,\"volume\":null}]", output);
            Assert.Contains("ALERT 云仓管理: 保存成功！", output);
            // The update passes rec_id 9 first, then the record that cfg_package_match_get loaded,
            // with only weight2 changed to 6.0.
            Assert.Contains("SERVER cfg_package_match_update [9,{\"owner_id\":3,\"package_id\":41,\"weight1\":2.0,\"weight2\":6.0,\"length\":null,\"width\":null,\"height\":null,\"volume\":null}]", output);
        }

        [Fact]
        public void CompositionPolicyPicksAPackageSavesAndListsDisableErrors()
        {
            // Sets up a new policy for warehouse 1 and owner 2. A save without a name sends
            // nothing checked here. Once the name is set and the Box spec (rec_id 41) is chosen
            // from the goods picker, the save succeeds.
            var output = Lines("open PolicyByOrderCompositionWindow",
                "reply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]", "reply sys_goods_owner_list [{`owner_id`:2,`owner_name`:`O2`}]",
                "click #btn_add", "set #warehouse_list 1", "set #owner_list 2",
                "click #btn_save",
                "set [field=policy_name] Pair",
                "reply goods_spec_select [{`rec_id`:41,`spec_no`:`BOX`,`goods_name`:`Box`}]",
                "click #btn_sel_spec",
                "dblclick #goods_list > tr[rec_id=41]",
                "reply cfg_package_match_by_composition_query [{`rec_id`:12,`policy_name`:`Pair`}]",
                "click #btn_save",
                "reply package_rule_detail_get_by_policy_id [{`rec_id`:1,`spec_no`:`S1`,`num`:2}]",
                "select #package_rule_list > tr[rec_id=12]",
                "reply package_policy_by_composition_enable_or_disable [{`rec_id`:12,`policy_name`:`Pair`,`error`:`in use`}]",
                "click #btn_disable_policy",
                "close",
                "close");
            Clean(output);
            // The policy's detail rows travel as a JSON string through sys_import_tmp ahead of the
            // edit call. No details were added here, so the string is the empty array.
            Assert.Contains("SERVER sys_import_tmp [\"[]\"]", output);
            // Fields are sent as length-prefixed pairs. In 11-policy_name:0004-Pair, policy_name
            // has 11 characters and Pair has 4. So the empty disable_time becomes 0000-, package
            // 41 becomes 0002-41, and policy_id 0 is sent for a policy not yet saved.
            Assert.Contains("SERVER package_policy_by_composition_edit [\"11-policy_name:0004-Pair;12-warehouse_id:0001-1;08-owner_id:0001-2;12-disable_time:0000-;09-policy_id:0001-0;10-package_id:0002-41\"]", output);
            Assert.Contains("ALERT 仓储管理系统: 保存成功！", output);
            // Confirms are answered yes by default, so the disable goes ahead. The call passes the
            // selected rec_id as the string "12", followed by 1.
            Assert.Contains("CONFIRM 是否确认停用选中的策略 -> yes", output);
            Assert.Contains("SERVER package_policy_by_composition_enable_or_disable [\"12\",1]", output);
        }

        [Fact]
        public void OwnerPackageFeesAddAPackagePriceDisableAndExport()
        {
            // The spec picked with a double-click is loaded by its id through
            // goods_spec_get_by_spec_id before it joins the list. Its price is then set in the row
            // matched by data-spec_id.
            var output = Lines("open PackageOwnerPolicyWindow {}",
                "reply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]", "reply sys_goods_owner_list [{`owner_id`:2,`owner_name`:`O2`}]",
                "click #btn_add_policy", "set #warehouse_id 1", "set #owner_id 2",
                "reply goods_spec_select [{`rec_id`:41,`spec_no`:`BOX`,`goods_name`:`Box`}]",
                "click #btn_add",
                "dblclick #goods_list > tr[rec_id=41]",
                "reply goods_spec_get_by_spec_id {`spec_id`:41,`spec_no`:`BOX`,`goods_name`:`Box`}",
                "click #btn_save",
                "show #goods_list",
                "set `#goods_list > tr[data-spec_id='41'] [field=price]` 1.5",
                "reply package_policy_query [{`rec_id`:3,`warehouse_name`:`W1`,`owner_name`:`O2`}]",
                "click #btn_save",
                "select #package_policy_list > tr[rec_id=3]",
                "click #btn_disable_policy",
                "file /tmp/pkg.csv",
                "click #btn_export",
                "close");
            Clean(output);
            // Detail rows are sent as [id, fields] pairs, with 0 for a new row. Because the field
            // text sits inside a JSON string, its quotes show up escaped in the printed line.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"07-spec_no:0003-BOX;10-goods_name:0003-Box;05-price:0003-1.5;07-spec_id:0002-41\\\"]]\"]", output);
            // The policy itself goes in the same length-prefixed form; the empty remark is written
            // as 0000- and the new policy as policy_id 0.
            Assert.Contains("SERVER owner_package_policy_edit [\"12-warehouse_id:0001-1;08-owner_id:0001-2;06-remark:0000-;09-policy_id:0001-0\"]", output);
            Assert.Contains("ALERT 仓储管理系统: 保存成功！", output);
            Assert.Contains("CONFIRM 是否确认停用选中的策略 -> yes", output);
            // Disabling sends the selected rec_id 3 through sys_import_tmp first. The
            // enable_or_disable call that follows carries only the flag 1.
            Assert.Contains("SERVER sys_import_tmp [\"[3]\"]", output);
            Assert.Contains("SERVER owner_package_policy_enable_or_disable [1]", output);
            Assert.Contains("ALERT 仓储管理系统: 停用策略成功", output);
            Assert.Contains("SERVER owner_package_policy_export [false]", output);
            // The export writes to the path given by the `file` line, which comes just before the
            // export click.
            Assert.Contains("EXPORT /tmp/pkg.csv 0", output);
        }

        [Fact]
        public void PerformanceBoardsAndPersonalBatchPolicies()
        {
            // Each reply comes before its open because the two boards and the batch policy list
            // load their data as the window opens.
            var output = Lines("reply sta_live_view_package [{`packager_name`:`amy`,`package_count`:12,`goods_count`:30}]",
                "open PackagePerformWindow",
                "show #package_performance",
                "close",
                "reply sta_live_view_pick [{`picker_name`:`bob`,`order_count`:7,`goods_count`:21}]",
                "open PickPerformWindow",
                "show #pick_performance",
                "close",
                "reply cfg_batch_policy_by_employee [{`rec_id`:4,`policy_name`:`Morning`,`checked`:0}]",
                "open PersonalBatchPolicyWindow",
                "set `#batch_policy_list > tr[rec_id=4] [field=checked]` 1",
                "click #btn_save",
                "close");
            Clean(output);
            // Both boards ask for their data with the argument 0; the batch policy list asks with
            // no arguments.
            Assert.Contains("SERVER sta_live_view_package [0]", output);
            Assert.Contains("SERVER sta_live_view_pick [0]", output);
            Assert.Contains("SERVER cfg_batch_policy_by_employee []", output);
            // Ticking the checkbox of row 4 sends [[4,1]], the rec_id and its new checked value,
            // and then the update runs with no arguments.
            Assert.Contains("SERVER sys_import_tmp [\"[[4,1]]\"]", output);
            Assert.Contains("SERVER cfg_employee_batch_policy_update []", output);
            Assert.Contains("ALERT 仓储管理系统: 保存成功！", output);
            // Screen requires exactly one line that starts with the table tag, so a board printed
            // twice would make this check throw.
            Assert.Contains("<td field=\"package_count\">12</td>", HostFixture.Screen(output, "<table id=\"package_performance\""));
            Assert.Contains("<td field=\"order_count\">7</td>", HostFixture.Screen(output, "<table id=\"pick_performance\""));
        }

        [Fact]
        public void PickerPackagerAndUnsalesRegistration()
        {
            // A confirm before any picker is scanned sends nothing. After picker P1 is found as
            // employee 21, orders CK1 and CK2 are registered. The reply to CK2 has count 0 and a
            // message, and txt_error is shown after it. The packer and unsales windows then
            // register CK3 and QT1.
            var output = Lines("open PickerRegisterWindow",
                "click #btn_confirm",
                "set #picker_no P1",
                "reply hr_employee_picker_get {`employee_id`:21,`shortname`:`Amy`}",
                "click #btn_picker_check",
                "set #order_no CK1",
                "click #btn_confirm",
                "show #txt_error",
                "set #order_no CK2",
                "reply stockout_order_worker_register [{`count`:0,`message`:`CK2 not found`}]",
                "click #btn_confirm",
                "show #txt_error",
                "close",
                "open PackagerRegisterWindow",
                "set #packager_no K1",
                "reply hr_employee_packager_get_by_no {`employee_id`:22,`shortname`:`Bob`}",
                "click #btn_packager_check",
                "set #order_no CK3",
                "click #btn_confirm",
                "show #count_number",
                "close",
                "open UnsalesPickerRegisterWindow",
                "set #picker_no P1",
                "reply hr_employee_picker_get {`employee_id`:21,`shortname`:`Amy`}",
                "click #btn_picker_check",
                "set #order_no QT1",
                "click #btn_confirm",
                "show #txt_error",
                "close");
            Clean(output);
            // A picker registration passes the employee id, the order number, 1 and two false
            // flags. The packer registration for CK3 passes 0 and ends in 0 instead.
            Assert.Contains("SERVER stockout_order_worker_register [21,\"CK1\",1,false,false]", output);
            Assert.Contains("SERVER stockout_order_worker_register [21,\"CK2\",1,false,false]", output);
            Assert.Contains("SERVER stockout_order_worker_register [22,\"CK3\",0,false,0]", output);
            // The unsales picker window uses its own call: employee id, order number and one flag.
            Assert.Contains("SERVER stockout_unsales_order_pick_worker_register [21,\"QT1\",false]", output);
        }

        [Fact]
        public void UnsalesPickerRegistrationForgetsAPickerWhoseLookupFailed()
        {
            // Fresh clears any waiting replies, so the P9 lookup, which has no reply of its own,
            // cannot pick up one left by another test.
            var output = Fresh("open UnsalesPickerRegisterWindow",
                "set #picker_no P1",
                "reply hr_employee_picker_get {`employee_id`:21,`shortname`:`Amy`}",
                "click #btn_picker_check",
                "set #picker_no P9",
                "click #btn_picker_check",
                "set #order_no QT1",
                "click #btn_confirm",
                "show #txt_error",
                "close");
            Clean(output);
            // Once the second lookup fails, the picker found by the first one is no longer used,
            // so the confirm asks for a picker to be scanned.
            Assert.Contains("请扫描拣货员", HostFixture.Screen(output, "<div id=\"txt_error\""));
            // No registration call of any kind may go out when no picker is held.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stockout_unsales_order_pick_worker_register"));
        }

        [Fact]
        public void PickingCartsAreAddedUniqueByNumberEditedAndDisabled()
        {
            // The first insert gets error 101 with a duplicate-key message on the cart number
            // index. The window turns this into the alert that cart numbers must not repeat, and
            // the retry with C2 succeeds.
            var output = Lines("open PickingCarQueryWindow",
                "click #btn_new",
                "set [field=cart_no] C1",
                "reply picking_cart_insert {`error`:101,`message`:`Duplicate entry 'C1' for key 'IX_picking_cart_no'`}",
                "click #btn_save",
                "set [field=cart_no] C2",
                "reply picking_cart_query [{`rec_id`:6,`cart_no`:`C2`,`status`:0}]",
                "click #btn_save",
                "reply picking_cart_log [{`operator_name`:`amy`,`message`:`new`}]",
                "select #cart_list > tr[rec_id=6]",
                "reply picking_cart_get {`cart_no`:`C2`,`cart_name`:``,`is_disabled`:0}",
                "click #btn_modify",
                "set [field=cart_name] Cart two",
                "reply picking_cart_get {`rec_id`:6,`cart_no`:`C2`,`cart_name`:`Cart two`,`status`:0}",
                "click #btn_save",
                "click #btn_force_release",
                "reply picking_cart_disable [{`rec_id`:6,`cart_no`:`C2`,`error`:`busy`}]",
                "click #btn_disable",
                "close",
                "close");
            Clean(output);
            // is_disabled is null on insert, but the update sends 0, which is the value
            // picking_cart_get returned for the record being edited.
            Assert.Contains("SERVER picking_cart_insert [{\"cart_no\":\"C1\",\"cart_name\":\"\",\"is_disabled\":null}]", output);
            Assert.Contains("ALERT 旺店通WMS: 拣货车编号不能重复", output);
            Assert.Contains("SERVER picking_cart_insert [{\"cart_no\":\"C2\",\"cart_name\":\"\",\"is_disabled\":null}]", output);
            // Selecting row 6 loads that cart's log by its rec_id.
            Assert.Contains("SERVER picking_cart_log [6]", output);
            Assert.Contains("SERVER picking_cart_update [6,{\"cart_no\":\"C2\",\"cart_name\":\"Cart two\",\"is_disabled\":0}]", output);
            // The cart list gave cart 6 status 0, and force release on it is refused with the
            // alert that an idle cart needs no release.
            Assert.Contains("ALERT 仓储管理系统: 空闲状态不用释放", output);
            Assert.Contains("SERVER sys_import_tmp [\"[6]\"]", output);
            // The disable takes its ids from the sys_import_tmp call before it, so the call itself
            // has no arguments.
            Assert.Contains("SERVER picking_cart_disable []", output);
        }

        [Fact]
        public void PrePackagedPoliciesAreAddedDisabledAndExported()
        {
            // The export is clicked twice: once before any file is chosen, and again after `file`
            // sets the path. Only the second click prints an EXPORT line here.
            var output = Lines("open PrePackagedPolicyWindow",
                "reply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]", "reply sys_goods_owner_list [{`owner_id`:2,`owner_name`:`O2`}]",
                "click #btn_add_policy", "set [field=warehouse_id] 1", "set [field=owner_id] 2",
                "set [field=policy_name] Gift",
                "set [field=weight] 1.5",
                "reply cfg_pre_packaged_policy_insert {`code`:0}",
                "reply cfg_pre_packaged_policy_query [{`rec_id`:7,`policy_name`:`Gift`,`owner_id`:2}]",
                "click #btn_save",
                "reply cfg_pre_packaged_policy_detail_get [{`rec_id`:1,`spec_no`:`S1`,`num`:2}]",
                "select #pre_packaged_list > tr[rec_id=7]",
                "show #pre_packaged_detail_list",
                "click #btn_disable_policy",
                "reply pre_packaged_policy_export_query [{`rec_id`:1,`policy_name`:`Gift`,`spec_no`:`S1`,`goodscount`:1,`positioncount`:2}]",
                "click #btn_export",
                "file /tmp/prepack.csv",
                "click #btn_export",
                "close",
                "close");
            Clean(output);
            Assert.Contains("SERVER sys_import_tmp [\"[]\"]", output);
            // score is sent as 0001-0 even though it was never set. Weight 1.5 is sent as text of
            // length 3.
            Assert.Contains("SERVER cfg_pre_packaged_policy_insert [\"11-policy_name:0004-Gift;12-warehouse_id:0001-1;08-owner_id:0001-2;06-weight:0003-1.5;05-score:0001-0\"]", output);
            Assert.Contains("ALERT 星河仓储: 保存成功", output);
            Assert.Contains("CONFIRM 是否确认停用选中的预打包策略 -> yes", output);
            // Disabling policy 7 follows the same pattern as elsewhere: the id goes through
            // sys_import_tmp, and then the disable call runs with no arguments.
            Assert.Contains("SERVER sys_import_tmp [\"[7]\"]", output);
            Assert.Contains("SERVER cfg_pre_packaged_policy_disable []", output);
            Assert.Contains("ALERT 星河仓储: 停用预打包策略成功", output);
            Assert.Contains("EXPORT /tmp/prepack.csv 1", output);
        }

        [Fact]
        public void ManyPackagesAreScannedIntoTheTrade()
        {
            // The trade's earlier packages load as the window opens. A confirm with nothing
            // scanned alerts. XX has no reply from goods_goods_package_get and is rejected as an
            // invalid package. BOX-S resolves to spec 41.
            var output = Lines("reply get_package_by_trade_id [{`package_name`:`Box A`}]",
                "open ScanManyPackageWindow {`trade_id`:5,`owner_id`:2,`recomand_package_id`:0,`warehouse_id`:1}",
                "click #btn_confirm",
                "set #edt_scan_no XX",
                "click #btn_input_scan_no",
                "set #edt_scan_no BOX-S",
                "reply goods_goods_package_get {`spec_id`:41,`NAME`:`Box S`}",
                "reply sales_trade_ext_get {`recomm_package_source`:0}",
                "click #btn_input_scan_no",
                "show #package_list",
                "click #btn_confirm");
            Clean(output);
            // The earlier packages are asked for by trade_id 5 from the opening arguments.
            Assert.Contains("SERVER get_package_by_trade_id [5]", output);
            Assert.Contains("ALERT 仓储管理系统: 请扫描包装条码", output);
            Assert.Contains("ALERT 仓储管理系统: 无效包装", output);
            // The scanned package heads the list, kept by its spec id, and the dialog ends.
            Assert.Contains("<tr data-rec_id=\"41\"><td field=\"package_name\">Box S</td></tr>", HostFixture.Screen(output, "<table id=\"package_list\""));
            // The final confirm closes the dialog with 1.
            Assert.Contains("CLOSE ScanManyPackageWindow 1", output);
        }

        [Fact]
        public void TheRecommendedPackageIsAddedAfterAnEarlierPackage()
        {
            // Here recomand_package_id is 41 and the reply says recomm_package_source is 1.
            // Scanning package 41 after the earlier Box A raises no alert at all, and the confirm
            // closes the window.
            var output = Fresh("reply get_package_by_trade_id [{`package_name`:`Box A`}]",
                "open ScanManyPackageWindow {`trade_id`:5,`owner_id`:2,`recomand_package_id`:41,`warehouse_id`:1}",
                "set #edt_scan_no BOX-S",
                "reply goods_goods_package_get {`spec_id`:41,`NAME`:`Box S`}",
                "reply sales_trade_ext_get {`recomm_package_source`:1}",
                "click #btn_input_scan_no",
                "click #btn_confirm");
            Clean(output);
            // Alerts filters the ALERT lines, so an empty result means the scan and the confirm
            // passed with no message.
            Assert.Empty(Alerts(output));
            Assert.Contains("CLOSE ScanManyPackageWindow 1", output);
        }

        [Fact]
        public void VideoServersAreAddedUniqueByHostAndUserAndEdited()
        {
            // The setting reply comes before the open because the window reads it while loading. A
            // save with empty fields follows btn_add. The first full insert then hits the unique
            // key on host and user, and changing the user to admin2 lets the second insert
            // through.
            var output = Lines("reply sys_setting_get {`value`:`1`}",
                "open VideoServerManageWindow",
                "click #btn_add",
                "click #btn_save",
                "set [field=name] NVR1",
                "set [field=host] nvr1.lan",
                "set [field=port] 8000",
                "set [field=user] admin",
                "reply sys_video_server_insert {`error`:101,`message`:`Duplicate entry for key 'UK_sys_video_server_host_user'`}",
                "click #btn_save",
                "set [field=user] admin2",
                "reply sys_video_server_query [{`rec_id`:3,`name`:`NVR1`,`host`:`nvr1.lan`,`port`:8000,`user`:`admin2`}]",
                "click #btn_save",
                "reply sys_video_server_get {`name`:`NVR1`,`host`:`nvr1.lan`,`port`:8000,`user`:`admin2`,`password`:``}",
                "dblclick #video_server_list > tr[rec_id=3]",
                "set [field=password] pw",
                "click #btn_save",
                "close");
            Clean(output);
            // The insert passes {"type":1} and the form fields as two separate objects; the
            // password is sent as an empty string.
            Assert.Contains("SERVER sys_video_server_insert [{\"type\":1},{\"name\":\"NVR1\",\"host\":\"nvr1.lan\",\"port\":8000,\"user\":\"admin\",\"password\":\"\"}]", output);
            Assert.Contains("ALERT 旺店通WMS: 主机和用户名不能重复", output);
            Assert.Contains("SERVER sys_video_server_insert [{\"type\":1},{\"name\":\"NVR1\",\"host\":\"nvr1.lan\",\"port\":8000,\"user\":\"admin2\",\"password\":\"\"}]", output);
            // The double-click loads server 3 through sys_video_server_get. The update then passes
            // server_id 3 with the loaded fields and the new password.
            Assert.Contains("SERVER sys_video_server_update [{\"server_id\":3},{\"name\":\"NVR1\",\"host\":\"nvr1.lan\",\"port\":8000,\"user\":\"admin2\",\"password\":\"pw\"}]", output);
        }

        [Fact]
        public void SubtitlesAreAddedAndSaved()
        {
            // tr:last-child selects the row that btn_add has just appended, so each set goes to
            // the new subtitle.
            var output = Lines("open VideoShowSubtitleSettingWindow",
                "click #btn_add",
                "set `#show_subtitle_list > tr:last-child [field=subtitle]` Order {trade_no}",
                "set `#show_subtitle_list > tr:last-child [field=order_type]` 1",
                "set `#show_subtitle_list > tr:last-child [field=show_position]` 5",
                "click #btn_save",
                "close");
            Clean(output);
            // Fields left unset go with their defaults: topleft_x, topleft_y and is_disabled are
            // sent as 0. The subtitle "Order {trade_no}" has 16 characters, hence 0016.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"10-order_type:0001-1;08-subtitle:0016-Order {trade_no};13-show_position:0001-5;09-topleft_x:0001-0;09-topleft_y:0001-0;11-is_disabled:0001-0\\\"]]\"]", output);
            // The update call runs with no arguments once the rows are in sys_import_tmp.
            Assert.Contains("SERVER video_show_subtitle_update []", output);
            Assert.Contains("ALERT 云仓WMS: 保存成功！", output);
        }

        [Fact]
        public void VideoRemarkHandsTheTextBack()
        {
            // The title from the opening arguments is printed as TITLE. Saving the edited text
            // closes the window with 1. The playback window is then opened with the argument 1 and
            // closed, and Clean checks that this raised nothing.
            var output = Lines("open VideoRemarkWindow {`title`:`备注`,`message`:`old`}",
                "set #message broken seal",
                "click #btn_save",
                "open PlaybackVideoWindow 1",
                "close");
            Clean(output);
            Assert.Contains("TITLE 备注", output);
            Assert.Contains("CLOSE VideoRemarkWindow 1", output);
        }

        [Fact]
        public void VideoSettingPicksAFolderSavesAndPreviewsACamera()
        {
            // One copy of the server list serves the first open. The second open gets the setting
            // and two more copies, all read while it loads.
            const string Servers = "reply sys_video_server_query [{`rec_id`:3,`name`:`NVR1`}]";
            // The first window picks a folder, which is shown in its span, selects server 3 and
            // saves. That save resolves the server's host, user and port, which reach the
            // recorder. The second window previews on server 3 and saves.
            var output = Lines(Servers, "open VideoSettingWindow {}",
                "file /tmp/videos",
                "click #btn_video_path_zalnoza",
                "show #video_tmp_path_zalnoza",
                "set #server_id 3",
                "reply sys_video_server_get_simple {`host`:`nvr1.lan`,`user`:`u`,`password`:`p`,`port`:21}",
                "click #btn_save",
                "reply sys_setting_get {`value`:`1`}", Servers, Servers,
                "open VideoSettingWindow {}",
                "set #hik_server_id 3",
                "click #btn_preview",
                "show #video_msg",
                "click #btn_save");
            Clean(output);
            // The run must alert once that no recording device was detected.
            Assert.Contains("ALERT 旺店通WMS: 未检测到录像设备！", output);
            // A preview logs in to the recorder of server 3, reads its channel, previews channel 0
            // and stops. Contains checks that each line is present, but not their order.
            Assert.Contains("DEVICE HikvisionVideo 3 Login", output);
            Assert.Contains("DEVICE HikvisionVideo 3 GetChannel", output);
            Assert.Contains("DEVICE HikvisionVideo 3 Preview 0", output);
            Assert.Contains("DEVICE HikvisionVideo 3 StopPreview", output);
            Assert.Contains("<span id=\"video_tmp_path_zalnoza\">/tmp/videos</span>", output);
            // The recorder uploads to the chosen server from now on (the password is not printed).
            Assert.Contains("HOST CommonUtil.VideoUtils::ChangeUploadServer 3 nvr1.lan u 21", output);
            Assert.Contains("<div id=\"video_msg\">预览成功</div>", output);
        }

        /// <summary>
        /// With no server chosen, a save asks whether recordings should stay local. The window must
        /// stay open after a no and close only after a yes.
        /// </summary>
        [Fact]
        public void VideoSettingWithNoServerStaysOpenWhenLocalSavingIsDeclined()
        {
            // A bare `no` or `yes` line sets the answer for the next confirm, which is then
            // recorded in the CONFIRM line.
            var output = Lines("open VideoSettingWindow {}", "no", "click #btn_save", "yes", "click #btn_save");
            // Assert.Equal on the filtered lines checks their order as well, so no CLOSE may come
            // between the two confirms.
            Assert.Equal(new[] { "CONFIRM 录制的视频将保存在本地，不上传到服务器，确定吗？ -> no", "CONFIRM 录制的视频将保存在本地，不上传到服务器，确定吗？ -> yes", "CLOSE VideoSettingWindow 1" },
                output.Where(l => l.StartsWith("CONFIRM") || l.StartsWith("CLOSE")));
        }

        [Fact]
        public void VideoManagePlaysBackDownloadsRemarksAndDeletes()
        {
            // In the first pass the setting is 1, and deleting is disabled. Playback, download and
            // the remark still run against the row's server 3, channel 2 and its created and time
            // values. The second pass, with setting 0, deletes.
            var output = Lines("reply sys_setting_get {`value`:`1`}",
                "reply stockout_order_video_query [{`rec_id`:51,`order_no`:`CK51`,`created`:`2026-12-01 10:00:00`,`time`:`2026-12-01 10:05:00`,`remark`:``,`server_id`:3,`channel_id`:2,`file_name`:`CK51_1`}]",
                "open VideoManageWindow",
                "select #video_list > tr[rec_id=51]",
                "menu #mnu_playback_video",
                "menu #mnu_stop_playback_video",
                "menu #mnu_download_video",
                "show #progress_div",
                "menu #mnu_set_remark",
                "set #message broken seal",
                "reply stockout_order_video_query [{`rec_id`:51,`order_no`:`CK51`,`remark`:`broken seal`,`server_id`:3}]",
                "click #btn_save",
                "select #video_list > tr[rec_id=51]",
                "menu #mnu_delete",
                "close",
                // A local recording (plan 0) is deleted; the recorder's (plan 1) is not.
                "reply sys_setting_get {`value`:`0`}",
                "reply stockout_order_video_query [{`rec_id`:51,`order_no`:`CK51`,`server_id`:3}]",
                "open VideoManageWindow",
                "select #video_list > tr[rec_id=51]",
                "reply video_record_delete []",
                "menu #mnu_delete",
                "close");
            Clean(output);
            Assert.Contains("DISABLED #mnu_delete", output);
            Assert.Contains("DEVICE HikvisionVideo 3 Login", output);
            // Playback passes the channel and the row's created and time values as its start and
            // end.
            Assert.Contains("DEVICE HikvisionVideo 3 Playback 2 2026-12-01 10:00:00 2026-12-01 10:05:00", output);
            Assert.Contains("DEVICE HikvisionVideo 3 StopPlayback", output);
            Assert.Contains("ALERT 云仓WMS: 停止回放成功", output);
            // The recording goes to the set video folder (else the program's) under order number and end time.
            Assert.Contains(output, l => l.StartsWith("DEVICE HikvisionVideo 3 Download 2 2026-12-01 10:00:00 2026-12-01 10:05:00 ") && l.EndsWith("CK51-20261201100500.mp4"));
            // The recorder here holds no recordings: the download fails.
            Assert.Contains("ALERT 云仓WMS: no recording on channel 2", output);
            // The remark goes with the row id 51 through sys_import_tmp, and the update's only
            // argument is the text.
            Assert.Contains("SERVER sys_import_tmp [\"[51]\"]", output);
            Assert.Contains("SERVER video_remark_update [\"broken seal\"]", output);
            Assert.Contains("SERVER video_record_delete []", output);
            // The delete is confirmed by the reply to video_record_delete and the alert that the
            // recording was deleted.
            Assert.Contains("ALERT 云仓WMS: 删除异常视频记录成功", output);
        }

        [Fact]
        public void PackerRegistrationNeedsTheWorkersItsModeNames()
        {
            // Every confirm here is missing a worker, so txt_error is shown three times and no
            // registration call goes out.
            var output = Lines("open PackagerRegisterWindow",
                "set #register_type_list 0",
                "set #order_no CK1",
                "click #btn_confirm",
                "show #txt_error",
                "set #packager_no K1",
                "reply hr_employee_packager_get_by_no {`employee_id`:22,`shortname`:`Bob`}",
                "click #btn_packager_check",
                "set #order_no CK1",
                "click #btn_confirm",
                "show #txt_error",
                "set #register_type_list 2",
                "set #order_no CK2",
                "click #btn_confirm",
                "show #txt_error",
                "set #register_type_list 1",
                "close");
            Clean(output);
            // Packer and inspector: the packer is asked for first, then the inspector; inspector only: the inspector.
            Assert.Equal(new[] { "<div id=\"txt_error\" style=\"color: red\">未扫描打包员</div>",
                "<div id=\"txt_error\" style=\"color: red\">未扫描检视员</div>", "<div id=\"txt_error\" style=\"color: red\">未扫描检视员</div>" },
                output.Where(l => l.StartsWith("<div id=\"txt_error\"")));
            // The check covers every registration call, whatever its arguments.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stockout_order_worker_register"));
        }

        [Fact]
        public void PrePackagedGoodsAreAddedByPolicyAndNeedAPositionEach()
        {
            // The same policy is double-clicked twice, each time with its own detail reply, so S41
            // ends up counted twice. The first save is refused because the S41 row has no
            // position. Position 88 is then chosen from the picker for that row, and the second
            // save closes the window.
            var output = Lines("reply cfg_pre_packaged_policy_select [{`rec_id`:7,`policy_name`:`Gift`,`number`:0,`last_num`:0}]",
                "open PrePackagedGoodsSelectWindow {`owner_id`:2,`warehouse_id`:1}",
                "reply cfg_pre_packaged_policy_detail_get [{`spec_id`:41,`spec_no`:`S41`,`num`:2}]",
                "dblclick #policy_list > tr[rec_id=7]",
                "reply cfg_pre_packaged_policy_detail_get [{`spec_id`:41,`spec_no`:`S41`,`num`:2}]",
                "dblclick #policy_list > tr[rec_id=7]",
                "show #spec_select_list",
                "click #btn_save",
                "reply cfg_warehouse_position_select [{`rec_id`:88,`position_no`:`A-01-01`,`zone_name`:`Z1`}]",
                "click `#spec_select_list > tr[data-spec_id='41'] #btn_sel_pos`",
                "dblclick #position_list > tr[rec_id=88]",
                "click #btn_save");
            Clean(output);
            // Each policy taken adds its goods once more (two of S41 per policy).
            Assert.Contains("<td field=\"number\">4</td>", HostFixture.Screen(output, "<table id=\"spec_select_list\""));
            Assert.Contains("ALERT 仓储管理系统: 货品中货位不能为空", output);
            // The position picker is asked for the goods' positions in the policy's warehouse.
            Assert.Contains("SERVER cfg_warehouse_position_select [\"12-warehouse_id:0001-1;07-spec_id:0002-41;09-show_type:0001-1\"]", output);
            // After position 88 is set, the save is accepted and the window closes with 1.
            Assert.Contains("CLOSE PrePackagedGoodsSelectWindow 1", output);
        }

        [Fact]
        public void PrePackagedPolicyPositionsAreAddedRemovedAndSaved()
        {
            // Both replies come before the open of policy 7, because the policy and its specific
            // positions load with the window. Position 89 is added from the picker, row 3 is
            // removed after a confirm, and the policy is saved twice.
            var output = Lines("reply cfg_pre_packaged_policy_get {`policy_name`:`Gift`,`warehouse_id`:1,`owner_id`:2,`weight`:1,`score`:0}",
                "reply cfg_pre_packaged_policy_specific_mode_get [{`rec_id`:3,`position_no`:`A-01-01`,`zone_type`:`pick`,`priority`:1}]",
                "open PrePackagedPolicyEditWindow 7",
                "reply cfg_warehouse_position_select [{`rec_id`:89,`position_no`:`A-01-02`,`zone_name`:`Z1`}]",
                "click #btn_add_position",
                "reply cfg_warehouse_position_get_by_position_id {`rec_id`:89,`position_no`:`A-01-02`,`position_type`:1,`zone_type`:1,`is_pop`:0,`warehouse_id`:1}",
                "dblclick #position_list > tr[rec_id=89]",
                "select #position_list > tr[rec_id=3]",
                "click #btn_del_position",
                "reply cfg_pre_packaged_policy_update {`code`:1,`message`:`in use`}",
                "click #btn_save",
                "reply cfg_pre_packaged_policy_update {`code`:0}",
                "click #btn_save");
            Clean(output);
            Assert.Contains("CONFIRM 确定要删除选中的指定货位吗？ -> yes", output);
            // The removed row 3 goes with empty field text and 1. The new position goes with id 0,
            // its fields (an empty priority and position_id 89) and 0.
            Assert.Contains("SERVER sys_import_tmp [\"[[3,\\\"\\\",1],[0,\\\"08-priority:0000-;11-position_id:0002-89\\\",0]]\"]", output);
            Assert.Contains("SERVER cfg_pre_packaged_policy_update [7,\"11-policy_name:0004-Gift;12-warehouse_id:0001-1;08-owner_id:0001-2;06-weight:0001-1;05-score:0001-0\"]", output);
            // The first update returns code 1, and its message is shown in the failure alert. The
            // edits stay in place, so the second save sends the same import and update and
            // succeeds.
            Assert.Contains("ALERT 星河仓储: 修改预打包策略失败:in use", output);
            Assert.Contains("SERVER sys_import_tmp [\"[[3,\\\"\\\",1],[0,\\\"08-priority:0000-;11-position_id:0002-89\\\",0]]\"]", output);
            Assert.Contains("SERVER cfg_pre_packaged_policy_update [7,\"11-policy_name:0004-Gift;12-warehouse_id:0001-1;08-owner_id:0001-2;06-weight:0001-1;05-score:0001-0\"]", output);
            Assert.Contains("ALERT 星河仓储: 保存成功", output);
        }
    }
}
