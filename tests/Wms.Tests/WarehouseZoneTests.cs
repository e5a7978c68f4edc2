/*
 * Drives the warehouse, virtual-warehouse, zone, position, position-group and zone alarm stock
 * windows through scripted steps and checks what they did. Each test builds one script for Lines
 * out of canned server replies and user actions such as open, select, click, set, check, menu and
 * dblclick, plus yes/no answers. Each reply is written ahead of the step whose server call uses
 * it. The recorded output is passed to Clean and then searched: SERVER lines for calls and
 * payloads, ALERT and CONFIRM lines for messages, CLOSE lines for dialog results, and Screen for
 * markup dumped by a show step. Payload fields carry length prefixes: warehouse_no has 12
 * characters and W4 has 2, giving 12-warehouse_no:0002-W4.
 */
using System;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Warehouses (list order, edit with logistics mapping and the shipping-address lookup),
    /// virtual warehouses, zones and positions (batch positions, groups), zone alarm stock.
    /// </summary>
    [Collection("host")]
    public class WarehouseZoneTests
    {
        /// <summary>
        /// Three warehouses whose priorities equal their rec_ids 1 to 3, so a moved row's new
        /// priority can be read off its neighbour. Tests put it ahead of the step that opens a
        /// window listing warehouses.
        /// </summary>
        const string Warehouses = "reply sys_warehouse_query [{`rec_id`:1,`warehouse_no`:`W1`,`name`:`North`,`priority`:1},{`rec_id`:2,`warehouse_no`:`W2`,`name`:`South`,`priority`:2},{`rec_id`:3,`warehouse_no`:`W3`,`name`:`East`,`priority`:3}]";

        // ---- warehouses ----

        [Fact]
        public void WarehouseListSwapsPrioritiesOfMovedRowsAndSavesOnlyThose()
        {
            // Row 3 is moved above row 2, and the list is shown before the save so its row order
            // can be checked.
            var output = Lines(Warehouses, "open WarehouseManageWindow",
                "select #warehouse_list > tr[rec_id=3]", "click #btn_moveup", "show #warehouse_list",
                "click #btn_save", "close");
            Clean(output);
            var list = HostFixture.Screen(output, "<table id=\"warehouse_list\"");
            // Row 3 must now come before row 2 in the shown table markup.
            Assert.True(list.IndexOf("rec_id=\"3\"") < list.IndexOf("rec_id=\"2\""));
            // Only the two swapped rows are staged, as [rec_id, priority] pairs: row 3 takes
            // priority 2 and row 2 takes priority 3. Row 1 keeps priority 1 and is left out. After
            // the priority update the list is queried again.
            Assert.Equal(new[] { "SERVER sys_warehouse_query [\"\"]", "SERVER sys_import_tmp [\"[[3,2],[2,3]]\"]",
                "SERVER sys_warehouse_update_priority []", "SERVER sys_warehouse_query [\"\"]" }, HostFixture.Server(output));
            Assert.Equal(new[] { "ALERT 仓储管理系统: 保存成功" }, Alerts(output));
        }

        [Fact]
        public void WarehouseListDoesNotMoveTheFirstRowAndSavesNothingUnchanged()
        {
            // The first move-up has no row selected and raises the select-a-row alert. The test
            // then selects row 2 and moves it up before saving.
            var output = Lines(Warehouses, "open WarehouseManageWindow", "click #btn_moveup",
                "select #warehouse_list > tr[rec_id=2]", "click #btn_moveup", "click #btn_save", "close");
            Clean(output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择行！", "ALERT 仓储管理系统: 保存成功" }, Alerts(output));
            // Save still reports success but stages nothing.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER sys_import_tmp"));
        }

        [Fact]
        public void NewWarehouseGetsTheDefaultCarriersAndTheLookedUpAddress()
        {
            // The shop list and address replies come before the address-query steps that use them.
            // An empty sys_warehouse_query reply is set up ahead of the save.
            var output = Lines(Warehouses, "open WarehouseManageWindow", "click #btn_add",
                "set \"#warehouse_info [field=warehouse_no]\" W4", "set \"#warehouse_info [field=name]\" West",
                "reply sys_shop_list [{`shop_id`:5,`shop_name`:`Shop5`}]", "click #btn_top_address_query", "set [field=shop_id] 5",
                "reply sys_ext_cmd [{`province`:`浙江`,`city`:`杭州`,`district`:`西湖`,`address`:`文三路`}]",
                "click #btn_search", "dblclick \"#logistics_list > tr:nth-child(2)\"",
                "reply sys_warehouse_query []", "click #btn_save", "close");
            Clean(output);
            // The search for shop 5 goes through the ext command with the logistics and
            // search_waybill arguments. Picking a result by double-click closes the address window
            // with result 1.
            Assert.Contains("SERVER sys_ext_cmd [\"logistics\",\"search_waybill\",5]", output);
            Assert.Contains("CLOSE TopAddressQueryWindow 1", output);
            // The eighteen default carriers are staged as new mappings.
            var staged = output.Single(l => l.StartsWith("SERVER sys_import_tmp"));
            // Each staged new mapping begins with "[0,", so splitting on that marker gives one
            // more piece than there are rows: 18 rows give 19 pieces.
            Assert.Equal(18, staged.Split(new[] { "[0," }, StringSplitOptions.None).Length - 1);
            Assert.Contains("oms_logistics_code:0002-SF", staged);
            var insert = output.Single(l => l.StartsWith("SERVER sys_warehouse_insert"));
            // The name field follows the same prefix rule as the number: name has 4 characters and
            // West has 4, giving 04-name:0004-West.
            Assert.Contains("12-warehouse_no:0002-W4;04-name:0004-West", insert);
            // The looked-up address fills the four address fields. 浙江 counts as 2 characters, so
            // its value prefix is 0002.
            Assert.Contains("08-province:0002-浙江;04-city:0002-杭州;08-district:0002-西湖;07-address:0003-文三路", insert);
            Assert.Contains("CLOSE WarehouseEditWindow 1", output);
        }

        [Fact]
        public void EditWarehouseAsksBeforeDisablingOneWithStockAndDeletesSavedMappings()
        {
            // The 'no' answers the stock confirm raised by the first save, so it sits just before
            // that click. The second save gets a fresh stock reply of 5 and no scripted answer.
            var output = Lines(Warehouses, "open WarehouseManageWindow", "select #warehouse_list > tr[rec_id=1]",
                "reply sys_warehouse_get {`rec_id`:1,`warehouse_no`:`W1`,`name`:`North`,`is_disabled`:0}",
                "reply cfg_warehouse_logistics_map_select [{`rec_id`:7,`oms_logistics_name`:`顺丰`,`oms_logistics_code`:`SF`}]",
                "click #btn_chg", "show [field=warehouse_no]",
                "check [field=is_disabled] on", "reply stock_spec_stock_num {`num`:5}", "no", "click #btn_save",
                "select #company_list > tr[rec_id=7]", "click #btn_del_logistiscs_map",
                "reply stock_spec_stock_num {`num`:5}", "click #btn_save", "close");
            Clean(output);
            // An edited warehouse shows its number read-only.
            Assert.Contains("readonly=\"\" value=\"W1\"", HostFixture.Screen(output, "<input field=\"warehouse_no\""));
            Assert.Contains("CONFIRM 仓库有库存，是否依然停用? -> no", output);
            // The declined first save sends no update, so exactly one update reaches the server.
            Assert.Single(output, l => l.StartsWith("SERVER sys_warehouse_update"));
            // Deleting saved mapping 7 stages it with an empty payload and a trailing 1, where new
            // rows in other tests carry 0.
            Assert.Contains("SERVER sys_import_tmp [\"[[7,\\\"\\\",1]]\"]", output);
            // The single update targets rec_id 1 and carries is_disabled 1.
            Assert.Contains(output, l => l.StartsWith("SERVER sys_warehouse_update [1,") && l.Contains("11-is_disabled:0001-1"));
            Assert.Contains("CLOSE WarehouseEditWindow 1", output);
        }

        [Fact]
        public void WarehouseSaveNamesADuplicateNumber()
        {
            // A server error with code 101 on insert is shown as the duplicate-number alert
            // instead of the raw message. The dialog then closes with result 2 rather than the 1
            // seen after successful saves.
            var output = Lines("open WarehouseEditWindow {}", "set [field=warehouse_no] W1",
                "reply sys_warehouse_insert {`error`:101,`message`:`Duplicate entry 'W1' for key 'UK_sys_warehouse_no'`}",
                "click #btn_save", "close");
            Assert.Contains("ALERT 旺店通WMS: 仓库编号不能重复", output);
            Assert.Contains("CLOSE WarehouseEditWindow 2", output);
        }

        // ---- virtual warehouses ----

        [Fact]
        public void VirtualWarehouseIsMadeFromPickedWarehouses()
        {
            // The first save has no linked warehouses and is refused. The Warehouses reply then
            // feeds the picker opened by add-warehouse, and selecting row 2 twice makes the second
            // menu select raise the already-selected alert.
            var output = Lines("open VirtualWarehouseManageWindow", "click #btn_add",
                "set [field=virtual_warehouse_no] V1", "set [field=name] Virtual", "click #btn_save",
                Warehouses, "click #btn_add_warehouse",
                "select #warehouse_list > tr[rec_id=1]", "menu #mnu_select",
                "select #warehouse_list > tr[rec_id=2]", "menu #mnu_select", "menu #mnu_select",
                "reply sys_warehouse_get_list [{`warehouse_no`:`W1`,`name`:`North`},{`warehouse_no`:`W2`,`name`:`South`}]",
                "click #btn_save", "reply sys_virtual_warehouse_insert []", "click #btn_save", "close");
            Clean(output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 虚拟仓必须关联相应的实体仓，请点击[添加仓库]进行添加!",
                "ALERT 仓储管理系统: 仓库已经选择了!", "ALERT 仓储管理系统: 保存成功" }, Alerts(output));
            // Closing the picker stages the chosen ids [1,2], and their rows come back from the
            // get_list reply.
            Assert.Contains("SERVER sys_import_tmp [\"[1,2]\"]", output);
            Assert.Contains("CLOSE WarehouseSelectWindow 1", output);
            // Each picked warehouse is staged as a new row with rec_id 0, its length-prefixed
            // number and a trailing 0.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"12-warehouse_no:0002-W1\\\",0],[0,\\\"12-warehouse_no:0002-W2\\\",0]]\"]", output);
            // remark is empty, so its value prefix is 0000 with nothing after the dash.
            Assert.Contains("SERVER sys_virtual_warehouse_insert [\"20-virtual_warehouse_no:0002-V1;04-name:0007-Virtual;11-is_disabled:0001-0;06-remark:0000-\"]", output);
            Assert.Contains("CLOSE VirtualWarehouseEditWindow 1", output);
        }

        [Fact]
        public void VirtualWarehouseSaveListsTheWarehousesThatFailed()
        {
            // The loaded virtual warehouse is already disabled and linked to W1, so saving raises
            // the linked-warehouse confirm. No script line answers it, and it is recorded as yes.
            var output = Lines("reply sys_virtual_warehouse_query [{`rec_id`:5,`virtual_warehouse_no`:`V1`,`name`:`Virtual`}]",
                "open VirtualWarehouseManageWindow", "select #virtual_warehouse_list > tr[rec_id=5]",
                "reply sys_virtual_warehouse_get {`virtual_warehouse_no`:`V1`,`name`:`Virtual`,`is_disabled`:1}",
                "reply sys_virtual_warehouse_relationship_get [{`rec_id`:8,`warehouse_no`:`W1`,`name`:`North`}]",
                "click #btn_chg",
                "reply sys_virtual_warehouse_relationship_get [{`rec_id`:8,`warehouse_no`:`W1`,`name`:`North`}]",
                "reply sys_virtual_warehouse_update [{`warehouse_no`:`W1`,`error_msg`:`has stock`}]",
                "click #btn_save", "close", "close", "close");
            Clean(output);
            Assert.Contains("CONFIRM 虚拟仓已经关联实体仓，是否依然停用？ -> yes", output);
            // The update sends the virtual warehouse fields first and rec_id 5 last.
            Assert.Contains("SERVER sys_virtual_warehouse_update [\"20-virtual_warehouse_no:0002-V1;04-name:0007-Virtual;11-is_disabled:0001-1;06-remark:0000-\",5]", output);
            // A row with an error_msg returned by the update opens the error list window, and the
            // edit window does not close with result 1.
            Assert.Contains("OPEN ErrorListWindow", output);
            Assert.DoesNotContain("CLOSE VirtualWarehouseEditWindow 1", output);
        }

        [Fact]
        public void VirtualWarehousePickerHandsBackTheChosenIds()
        {
            // multiple 1 opens the picker for more than one row. Both rows are picked, then row 6
            // is removed from the selected list before saving.
            var output = Lines("reply sys_virtual_warehouse_query [{`rec_id`:5,`virtual_warehouse_no`:`V1`,`name`:`Virtual`},{`rec_id`:6,`virtual_warehouse_no`:`V2`,`name`:`Other`}]",
                "open VirtualWarehouseSelectWindow {`multiple`:1}",
                "select #virtual_warehouse_list > tr[rec_id=5]", "menu #mnu_select",
                "select #virtual_warehouse_list > tr[rec_id=6]", "menu #mnu_select",
                "select #virtual_warehouse_select_list > tr[rec_id=6]", "click #btn_delete",
                "show #virtual_warehouse_select_list", "click #btn_save");
            Clean(output);
            var picked = HostFixture.Screen(output, "<table id=\"virtual_warehouse_select_list\"");
            Assert.Contains("rec_id=\"5\"", picked);
            Assert.DoesNotContain("rec_id=\"6\"", picked);
            Assert.Contains("CLOSE VirtualWarehouseSelectWindow 1", output);
        }

        // ---- zones and positions ----

        const string Zones = "reply cfg_warehouse_zone_query [{`rec_id`:4,`zone_no`:`A`,`name`:`Pick A`,`warehouse_id`:2,`type`:2}]";
        /// <summary>
        /// Two positions of zone A (zone rec_id 4 in warehouse 2), given as the list reply once a
        /// zone is chosen.
        /// </summary>
        const string Positions = "reply cfg_warehouse_position_query [{`rec_id`:11,`position_no`:`A-01`},{`rec_id`:12,`position_no`:`A-02`}]";

        [Fact]
        public void ZoneListShowsItsPositionsAndAddsOneInTheChosenZone()
        {
            // Choosing zone 4 queries its positions, and checking show-disabled queries them
            // again. A new position is then added in that zone.
            var output = Lines(Zones, "open ZonePositionMgrWindow", Positions, "select #zone_list > tr[rec_id=4]",
                "check #show_disabled on", "click #btn_add_position", "set [field=position_no] A-03", "click #btn_save", "close");
            Clean(output);
            // The zone's rec_id and warehouse_id are sent with show_disabled 0, then with 1 once
            // the box is checked.
            Assert.Contains("SERVER cfg_warehouse_position_query [\"07-zone_id:0001-4;12-warehouse_id:0001-2;13-show_disabled:0001-0\"]", output);
            Assert.Contains("SERVER cfg_warehouse_position_query [\"07-zone_id:0001-4;12-warehouse_id:0001-2;13-show_disabled:0001-1\"]", output);
            // The insert takes the chosen zone's warehouse and zone ids as its first argument and
            // the form fields as its second.
            Assert.Contains(output, l => l.StartsWith("SERVER cfg_warehouse_position_insert [{\"warehouse_id\":2,\"zone_id\":4},{\"position_no\":\"A-03\""));
            Assert.Contains("ALERT 仓储管理系统: 保存成功！", output);
            // Three queries are made: on zone choice, on the show-disabled toggle, and after the
            // insert.
            Assert.Equal(3, output.Count(l => l.StartsWith("SERVER cfg_warehouse_position_query")));
        }

        [Fact]
        public void PositionWithGoodsCannotBeDisabled()
        {
            // Disabling position 11 is tried twice. The goods count reply of 3 blocks the first
            // save, and 0 lets the second go through.
            var output = Lines(Zones, "open ZonePositionMgrWindow", Positions, "select #zone_list > tr[rec_id=4]",
                "select #position_list > tr[rec_id=11]", "reply cfg_warehouse_position_get {`position_no`:`A-01`,`is_disabled`:0}",
                "click #btn_edit_position", "check [field=is_disabled] on",
                "reply stock_spec_position_get_by_position_id {`num`:3}", "click #btn_save",
                "reply stock_spec_position_get_by_position_id {`num`:0}", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("ALERT 仓储管理系统: 该货位上存在货品，不能停用", output);
            // The update keys on position 11 and sends is_disabled true with type null.
            Assert.Contains("SERVER cfg_warehouse_position_update [{\"position_id\":11},{\"position_no\":\"A-01\",\"type\":null,\"is_disabled\":true}]", output);
            Assert.Contains("CLOSE PositionDetailWindow 1", output);
        }

        [Fact]
        public void BatchPositionsAreEveryCombinationOfTheRanges()
        {
            // Range one runs 1 to 2 and range two runs 1 to 3, each joined with a dash after zone
            // number A. The template shows the first and last names.
            var output = Lines(Zones, "open ZonePositionMgrWindow", "select #zone_list > tr[rec_id=4]", "click #btn_batch_add_position",
                "show #zone_name", "set #edt_begin1 1", "set #edt_end1 2", "set #edt_separator1 -",
                "set #edt_begin2 1", "set #edt_end2 3", "set #edt_separator2 -", "click #btn_template", "show #template_position",
                "click #btn_save", "close");
            Clean(output);
            Assert.Contains("value=\"A\"", HostFixture.Screen(output, "<input id=\"zone_name\""));
            Assert.Contains("value=\"A-1-1\"> 到 <input id=\"end_position\" readonly=\"\" value=\"A-2-3\"", HostFixture.Screen(output, "<div id=\"template_position\""));
            // 2 values times 3 values gives 6 positions. The confirm is not answered by the script
            // and shows yes.
            Assert.Contains("CONFIRM 即将生成6个货位，请仔细核查，生成之后将不能删除 -> yes", output);
            // Names are staged with the first range outermost: A-1-1, A-1-2, A-1-3, then A-2-1 to
            // A-2-3. Each is a new row with rec_id 0.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"A-1-1\\\",0],[0,\\\"A-1-2\\\",0],[0,\\\"A-1-3\\\",0],[0,\\\"A-2-1\\\",0],[0,\\\"A-2-2\\\",0],[0,\\\"A-2-3\\\",0]]\"]", output);
            // The batch insert takes warehouse 2 and zone 4 from the zone the window was opened
            // for.
            Assert.Contains("SERVER cfg_warehouse_position_batch_insert [2,4,0]", output);
            Assert.Contains("CLOSE BatchAddPositionWindow 1", output);
        }

        [Fact]
        public void BatchPositionsNeedARangeWhoseStartIsNotAboveItsEnd()
        {
            // The window is opened directly with the zone values it needs. The first save has no
            // range set, and the second has start 5 above end 2.
            var output = Lines("open BatchAddPositionWindow {`zone_id`:4,`warehouse_id`:2,`zone_no`:`A`,`type`:2}",
                "click #btn_save", "set #edt_begin1 5", "set #edt_end1 2", "click #btn_save", "close");
            Clean(output);
            // Each failed save gives its own alert and stages nothing.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 选择行数不得小于1", "ALERT 仓储管理系统: 起始数值要小于终止数值" }, Alerts(output));
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER sys_import_tmp"));
        }

        [Fact]
        public void ZoneSaveAllowsTheHotFlagOnPickingZonesOnly()
        {
            // A new zone of type 1 with the hot flag checked is refused, and unchecking the flag
            // lets the same zone save. Zone 4 is then edited and disabled while its goods-count
            // reply is 2.
            var output = Lines("open ZonePositionMgrWindow", "click #btn_add_zone", "set [field=zone_no] B", "set [field=type] 1",
                "check [field=is_pop] on", "click #btn_save", "check [field=is_pop] off", Zones, "click #btn_save",
                "select #zone_list > tr[rec_id=4]", "reply cfg_warehouse_zone_get {`zone_no`:`A`,`warehouse_id`:2,`type`:2,`is_disabled`:0,`is_pop`:0}",
                "click #btn_chg_zone", "show [field=zone_no]", "check [field=is_disabled] on",
                "reply stock_spec_position_get_zone_by_zone_id {`num`:2}", "click #btn_save", "close", "close");
            Clean(output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 只有拣货区可以设置成热卖货区", "ALERT 仓储管理系统: 保存成功！", "ALERT 仓储管理系统: 该货区存放有货品，不能停用" }, Alerts(output));
            // warehouse_id is null and the unchecked flags are sent as false.
            Assert.Contains("SERVER cfg_warehouse_zone_insert [{\"warehouse_id\":null,\"zone_no\":\"B\",\"name\":\"\",\"type\":1,\"is_pop\":false,\"is_disabled\":false}]", output);
            // An edited zone shows its number field as disabled.
            Assert.Contains("state=\"disabled\"", HostFixture.Screen(output, "<input field=\"zone_no\""));
            // The blocked disable sends no zone update.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER cfg_warehouse_zone_update"));
        }

        [Fact]
        public void PositionTypeOfTheCheckedPositionsIsChangedFromTheMenu()
        {
            // The type menu is first used before any zone or position is chosen. After choosing
            // zone 4 and checking position 12, the 'no' declines the next menu's confirm, and the
            // third use goes ahead.
            var output = Lines("reply cfg_warehouse_position_type [{`rec_id`:1,`name`:`Pick`},{`rec_id`:2,`name`:`Store`}]", Zones, "open ZonePositionMgrWindow",
                "menu \"#mnu_position_type > li[value='2']\"", Positions, "select #zone_list > tr[rec_id=4]",
                "select #position_list > tr[rec_id=12]", "no", "menu \"#mnu_position_type > li[value='2']\"",
                Positions, "menu \"#mnu_position_type > li[value='2']\"", "close");
            Clean(output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择要修改的货位" }, Alerts(output));
            // Only the accepted change stages the checked id, so [12] appears exactly once.
            Assert.Single(output, l => l == "SERVER sys_import_tmp [\"[12]\"]");
            // The change is sent with the menu item's value 2.
            Assert.Contains("SERVER cfg_warehouse_position_type_change [2]", output);
            // Two position queries are made: one on zone choice and one after the type change.
            Assert.Equal(2, output.Count(l => l.StartsWith("SERVER cfg_warehouse_position_query")));
        }

        // ---- position groups ----

        [Fact]
        public void GroupPositionsAreAddedFromTheZoneListAndAnExcelColumn()
        {
            // Temporary CSV with a No,Position header and two position numbers, used as the file
            // picked for import.
            var csv = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllText(csv, "No,Position\n1,A-01\n2,A-02\n");
            // Group 3 already holds position 11. In edit, 12 is added with the add button and 11
            // by double-click, and option 2 of the column selector picks the Position column.
            var output = Lines("reply cfg_warehouse_group_query [{`rec_id`:3,`group_no`:`G1`,`name`:`Fast`}]", "open GroupPositionMgrWindow",
                "reply cfg_warehouse_group_detail_get_by_groupid [{`rec_id`:11,`position_no`:`A-01`}]", "select #group_position_list > tr[rec_id=3]",
                "reply cfg_warehouse_group_detail_get_by_groupid [{`rec_id`:11,`position_no`:`A-01`}]", Positions,
                "click #btn_edt_group", "show #edt_no",
                "select #zone_pos_list > tr[rec_id=12]", "click #pos_add", "dblclick #zone_pos_list > tr[rec_id=11]",
                "show #group_pos_list",
                "set #sel_warelist 2", "click #btn_search_by_position", "file " + csv, "click #btn_import_excel",
                "select \"#selector option[value=2]\"", "click #btn_confirm", "click #btn_save",
                "click #btn_save", "show #txt_message", "close", "close");
            // The file is removed before the asserts so that a failing assert does not leave it
            // behind.
            System.IO.File.Delete(csv);
            Clean(output);
            Assert.Contains("value=\"G1\"", HostFixture.Screen(output, "<input id=\"edt_no\""));
            var group = HostFixture.Screen(output, "<table id=\"group_pos_list\"");
            // The double-clicked 11 is already held, so the list has two rows. Splitting on the
            // row marker therefore gives three pieces.
            Assert.Equal(2, group.Split(new[] { "<tr rec_id" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("TITLE 选择EXCEL中“货位”列", output);
            // The chosen column's values are staged as an array of strings.
            Assert.Contains("SERVER sys_import_tmp [\"[\\\"A-01\\\",\\\"A-02\\\"]\"]", output);
            // Searching by position sends query_by_position 1 with warehouse 2, both
            // length-prefixed.
            Assert.Contains("SERVER cfg_warehouse_position_query [\"17-query_by_position:0001-1;12-warehouse_id:0001-2\"]", output);
            // The saved group lists position ids 11 and 12 as one comma string, followed by group
            // id 3.
            Assert.Contains("SERVER cfg_warehouse_group_detail_set [\"11,12\",3]", output);
            Assert.Contains(">保存成功</span>", HostFixture.Screen(output, "<span id=\"txt_message\""));
        }

        [Fact]
        public void GroupAddsAllFoundPositionsToThoseItHoldsAndSplitsAPastedListBySemicolons()
        {
            // The add window is opened for group 3, which holds 11. Add-all takes position 12 from
            // the query reply.
            var output = Lines("reply cfg_warehouse_group_detail_get_by_groupid [{`rec_id`:11,`position_no`:`A-01`}]", Positions,
                "open GroupAddPositionWindow {`group_id`:3,`group_no`:`G1`,`group_name`:`Fast`}",
                "reply cfg_warehouse_position_query [{`rec_id`:12,`position_no`:`A-02`}]", "click #pos_add_all", "click #btn_save",
                "set #sel_warelist 2", "click #btn_search_by_position", "set \"[field=tids_separator]\" 5", "set #src_tids A-01;A-02", "click #btn_save", "close");
            Clean(output);
            // Newly found 12 comes before the held 11 in the saved list.
            Assert.Contains("SERVER cfg_warehouse_group_detail_set [\"12,11\",3]", output);
            // Separator option 5 with the pasted text A-01;A-02 stages two entries.
            Assert.Contains("SERVER sys_import_tmp [\"[\\\"A-01\\\",\\\"A-02\\\"]\"]", output);
        }

        [Fact]
        public void GroupsAreMadeEditedAndDeleted()
        {
            const string Groups = "reply cfg_warehouse_group_query [{`rec_id`:3,`group_no`:`G1`,`name`:`Fast`}]";
            // Edit is tried with no group selected, then G2 is added and G1 renamed. The first
            // delete is declined by 'no' and the second goes through.
            var output = Lines(Groups, "open GroupPositionMgrWindow", "click #btn_chg_group", "click #btn_add_group",
                "set [field=group_no] G2", "set [field=name] Slow", Groups, "click #btn_save",
                "select #group_position_list > tr[rec_id=3]", "reply cfg_warehouse_group_get {`group_no`:`G1`,`name`:`Fast`}",
                "click #btn_chg_group", "set [field=name] Faster", Groups, "click #btn_save",
                "select #group_position_list > tr[rec_id=3]", "no", "click #btn_del_group", "click #btn_del_group", "close");
            Clean(output);
            // The no-selection alert comes first.
            Assert.Equal("ALERT 仓储管理系统: 请选择分组", Alerts(output)[0]);
            Assert.Contains("SERVER cfg_warehouse_group_insert [{\"group_no\":\"G2\",\"name\":\"Slow\",\"remark\":\"\"}]", output);
            Assert.Contains("SERVER cfg_warehouse_group_update [3,{\"group_no\":\"G1\",\"name\":\"Faster\",\"remark\":\"\"}]", output);
            // The declined delete sends nothing, so the delete call appears once.
            Assert.Single(output, l => l == "SERVER cfg_warehouse_group_delete [3]");
        }

        [Fact]
        public void GroupPositionsAreDeletedBySelection()
        {
            // Delete-all with no row selected raises an alert. After row 12 is selected, only that
            // position is removed.
            var output = Lines("reply cfg_warehouse_group_detail_get_by_condition [{`rec_id`:11,`position_no`:`A-01`},{`rec_id`:12,`position_no`:`A-02`}]",
                "open GroupDelPositionWindow {`group_id`:3}", "click #pos_del_all",
                "select #position_list > tr[rec_id=12]", "click #pos_del_all", "close");
            Clean(output);
            // The second server call loads the group's positions with group_id 3, length-prefixed.
            Assert.Equal("SERVER cfg_warehouse_group_detail_get_by_condition [\"08-group_id:0001-3\"]", HostFixture.Server(output)[1]);
            // Deletion passes the group id and the selected position ids as a string.
            Assert.Contains("SERVER cfg_warehouse_group_detail_delete_by_positionId [3,\"12\"]", output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择要删除的货位", "ALERT 仓储管理系统: 删除成功！" }, Alerts(output));
        }

        // ---- zone alarm stock ----

        [Fact]
        public void ZoneAlarmStockIsAddedForAPickedGoodsAndZone()
        {
            // Selecting row 6 loads its log, and a new record takes spec 7 (owner 2) and zone 4
            // (warehouse 2). The first save has alarm stock 0. The second has no owner-warehouse
            // reply and is refused, and the third succeeds once that reply is set.
            var output = Lines("reply cfg_zone_alarm_stock_query [{`rec_id`:6,`zone_no`:`A`,`spec_no`:`S1`,`alarm_stock`:5}]", "open ZoneAlarmStockWindow",
                "reply zone_alarm_log_search [{`operator_name`:`amy`,`message`:`set 5`}]", "select #zone_alarm_stock_list > tr[rec_id=6]",
                "click #btn_add_zone_alarm_stock",
                "reply goods_spec_select [{`rec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`}]", "click #btn_sel_spec",
                "reply goods_spec_get_by_spec_id {`spec_id`:7,`spec_no`:`S7`,`owner_id`:2,`goods_no`:`G7`,`goods_name`:`Cup`,`spec_name`:`L`}",
                "dblclick #goods_list > tr[rec_id=7]",
                "reply cfg_warehouse_zone_query [{`rec_id`:4,`name`:`Pick A`,`zone_no`:`A`,`warehouse_id`:2}]", "click #btn_sel_zone",
                "reply zone_detail_get {`zone_id`:4,`zone_no`:`A`,`warehouse_id`:2}", "dblclick #zone_list > tr[rec_id=4]",
                "set [field=alarm_stock] 0", "click #btn_save", "set [field=alarm_stock] 8",
                "click #btn_save", "reply cfg_owner_warehouse_get {`rec_id`:1}", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("SERVER zone_alarm_log_search [6]", output);
            Assert.Contains("SERVER zone_detail_get [4]", output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 警戒库存不能为0!", "ALERT 仓储管理系统: 仓库不属于该货主", "ALERT 仓储管理系统: 添加成功" }, Alerts(output));
            // The owner-warehouse check sends owner 2 and warehouse 2, taken from the picked spec
            // and zone.
            Assert.Contains("SERVER cfg_owner_warehouse_get [2,2]", output);
            // Spec and zone ids are sent as strings.
            Assert.Contains(output, l => l.StartsWith("SERVER cfg_zone_alarm_stock_insert [{\"spec_id\":\"7\",\"zone_id\":\"4\",\"spec_no\":\"S7\""));
            Assert.Contains("CLOSE ZoneAlarmStockDetailWindow 1", output);
        }

        [Fact]
        public void ZoneAlarmStockEditSkipsAnUnchangedValueAndDeleteAsksFirst()
        {
            const string Alarm = "reply cfg_zone_alarm_stock_query [{`rec_id`:6,`zone_no`:`A`,`spec_no`:`S1`,`alarm_stock`:5}]";
            const string Detail = "reply cfg_zone_alarm_stock_get {`spec_id`:1,`spec_no`:`S1`,`owner_id`:2,`zone_id`:4,`zone_no`:`A`,`warehouse_id`:2,`alarm_stock`:5}";
            // The detail window is opened twice: once saved with the unchanged value 5, then with
            // alarm stock 9. Deleting row 6 is confirmed without a scripted answer.
            var output = Lines(Alarm, "open ZoneAlarmStockWindow", "select #zone_alarm_stock_list > tr[rec_id=6]",
                Detail, "click #btn_chg_zone_alarm_stock", "show #btn_sel_zone",
                "reply cfg_owner_warehouse_get {`rec_id`:1}", "click #btn_save",
                Detail, "click #btn_chg_zone_alarm_stock", "set [field=alarm_stock] 9", "reply cfg_owner_warehouse_get {`rec_id`:1}", Alarm, "click #btn_save",
                "select #zone_alarm_stock_list > tr[rec_id=6]", "click #btn_delete", "close");
            Clean(output);
            // When editing, the zone picker button is hidden.
            Assert.Contains("display: none", HostFixture.Screen(output, "<button id=\"btn_sel_zone\""));
            // Saving the unchanged value 5 closes with result 2.
            Assert.Contains("CLOSE ZoneAlarmStockDetailWindow 2", output);
            // The changed value reaches the update as 9.0, after rec_id 6.
            Assert.Contains(output, l => l.StartsWith("SERVER cfg_zone_alarm_stock_update [6,9.0,{"));
            Assert.Contains("CONFIRM 是否删除警戒库存记录？ -> yes", output);
            // Delete passes the rec_id as a string.
            Assert.Contains("SERVER cfg_zone_alarm_stock_delete [\"6\"]", output);
        }
    }
}
