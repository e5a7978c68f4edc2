/*
 * Exercises warehouse-operation windows by scripting steps through Lines and checking the output's
 * server calls, screen markup, alerts, titles and window closes. Replies are queued just ahead of
 * the step whose server call they answer, and a reply is queued twice where the window queries
 * twice. The allocation tests share one position stock reply of two positions holding 3 and 4.
 * They trace how quantities, entered by hand or by auto allocation, must add up to the stock-out
 * quantity before being sent. Saved rows go through the import table as length-prefixed field
 * strings before the call that uses them.
 */
using System;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Position allocation for stock-out (custom, appointed, multi-position), containers,
    /// workbenches, automated storage (staging positions, tasks), warehouse choice by area and
    /// its priorities, area aliases, the position map and employee positions.
    /// </summary>
    [Collection("host")]
    public class WarehouseOperationsTests
    {
        // ---- allocation ----

        const string PositionStock = "reply cfg_warehouse_position_stock_num_query [{`rec_id`:11,`position_no`:`A-01`,`batch_no`:``,`expire_date`:``,`available_num`:3,`allocate_num`:0,`batch_id`:0},{`rec_id`:12,`position_no`:`A-02`,`batch_no`:``,`expire_date`:``,`available_num`:4,`allocate_num`:0,`batch_id`:0}]";

        [Fact]
        public void CustomAllocationAppointsPositionsPerGoodsThenSavesThem()
        {
            // Stock-out 9 in warehouse 2 has one line of 5 cups still marked as not allocated, so
            // the first confirm is refused before any position is appointed.
            var output = Lines("reply stockout_order_get_by_stockoutid {`stockout_no`:`SO1`,`warehouse_id`:2}",
                "reply stockout_order_detail_sales_get_by_stockoutid2 [{`rec_id`:31,`spec_id`:7,`spec_no`:`S7`,`goods_no`:`G7`,`goods_name`:`Cup`,`spec_code`:`C`,`spec_name`:`L`,`num`:5,`status`:`否`}]",
                "open CustomAllocatePositionWindow {`stockout_id`:9}", "click #btn_ensure_allocate",
                "select #stockout_order_detail_list > tr[rec_id=31]", PositionStock,
                "reply stockout_order_detail_position_get_by_detail_id {`spec_no`:`S7`,`goods_name`:`Cup`,`stockout_num`:5}",
                "click #appoint_position", "show #not_allocate_num",
                "select #position_list > tr[rec_id=11]", "menu #mnu_auto_allocate",
                "set \"#position_list > tr[rec_id=12] [field=allocate_num]\" 3", "set \"#position_list > tr[rec_id=12] [field=allocate_num]\" 2",
                "show #allocate_num", "click #btn_save", "show #stockout_order_detail_list",
                "reply stockout_order_custom_allocate_position {`code`:0}", "click #btn_ensure_allocate");
            Clean(output);
            // The stock query in the appoint window is built from the order's warehouse 2 and the
            // line's spec 7.
            Assert.Contains("SERVER cfg_warehouse_position_stock_num_query [\"12-warehouse_id:0001-2;07-spec_id:0001-7\"]", output);
            // Before anything is allocated, the unallocated quantity equals the stock-out quantity
            // of 5.
            Assert.Contains("value=\"5\"", HostFixture.Screen(output, "<input type=\"number\" id=\"not_allocate_num\""));
            // Auto allocation takes position 11's 3 available. Setting position 12 to 3 would make
            // 6, over the 5 needed, and is refused; 2 brings the total to 3 + 2 = 5.
            Assert.Contains("value=\"5\"", HostFixture.Screen(output, "<input type=\"number\" id=\"allocate_num\""));
            // The three alerts come, in order, from the unallocated line, the over-quantity entry
            // on position 12 and the final success.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 存在分配状态为否的货品，请指定货位后重试。", "ALERT 仓储管理系统: 货品数量超过未分配数量，请重新输入",
                "ALERT 仓储管理系统: 自定义货位分配成功" }, Alerts(output));
            Assert.Contains("CLOSE AppointPositionAllocateWindow 1", output);
            // After the appoint window saves, the line's status reads 是 in the list.
            Assert.Contains("<td field=\"status\">是</td>", HostFixture.Screen(output, "<table id=\"stockout_order_detail_list\""));
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"11-position_id:0002-11;07-spec_id:0001-7;08-batch_id:0001-0;11-expire_date:0000-;12-allocate_num:0001-3;24-stockout_order_detail_id:0002-31\\\",0],[0,\\\"11-position_id:0002-12;07-spec_id:0001-7;08-batch_id:0001-0;11-expire_date:0000-;12-allocate_num:0001-2;24-stockout_order_detail_id:0002-31\\\",0]]\"]", output);
            // The final confirm sends only stockout_id 9.
            Assert.Contains("SERVER stockout_order_custom_allocate_position [9]", output);
            Assert.Contains("CLOSE CustomAllocatePositionWindow 1", output);
        }

        [Fact]
        public void AppointedAllocationMustCoverTheStockOutQuantity()
        {
            // Only 2 of the 5 to stock out are allocated on position 11 before saving.
            var output = Lines(PositionStock, "reply stockout_order_detail_position_get_by_detail_id {`stockout_num`:5}",
                "open AppointPositionAllocateWindow {`stockout_order_detail_id`:31,`warehouse_id`:2,`spec_id`:7,`allocate_status`:`否`}",
                "set \"#position_list > tr[rec_id=11] [field=allocate_num]\" 2", "click #btn_save", "close");
            Clean(output);
            // The save is refused because 2 does not equal the stock-out quantity of 5.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 已分配数量不等于出库数量，请修改数量后重试！" }, Alerts(output));
            // The window, closed without a save, returns 2.
            Assert.Contains("CLOSE AppointPositionAllocateWindow 2", output);
        }

        [Fact]
        public void MultiPositionAllocationReallocatesPartOfAPosition()
        {
            // Position 19 holds 6 to stock out. Asking to reallocate 7 is refused, and 2 leaves 2
            // to place elsewhere, which position 11 then takes.
            var output = Lines("reply stockout_order_detail_position_get2 {`spec_no`:`S7`,`position_no`:`A-09`,`stockout_num`:6}", PositionStock,
                "open MultiPositionAllocateWindow {`stockout_order_detail_position_id`:40,`stockout_id`:9,`position_id`:19,`expire_date`:``,`batch_id`:0,`spec_id`:7,`warehouseId`:2}",
                "set [field=reallocate_num] 7", "click #btn_ensure_allocate",
                "set [field=reallocate_num] 2", "show #not_allocate_num",
                "set \"#position_list > tr[rec_id=11] [field=allocate_num]\" 2",
                "reply stockout_order_detail_appoint_position {`code`:0}", "click #btn_ensure_allocate");
            Clean(output);
            // The detail query uses the open arguments stockout_id 9, position_id 19, the empty
            // expire_date, batch_id 0 and spec_id 7.
            Assert.Contains("SERVER stockout_order_detail_position_get2 [9,19,\"\",0,7]", output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 重新分配数量不能大于出库数量！请修改重新分配数量后重试！" }, Alerts(output));
            Assert.Contains("value=\"2\"", HostFixture.Screen(output, "<input type=\"number\" id=\"not_allocate_num\""));
            // This import row has no trailing value after its field string, unlike the custom
            // allocation rows.
            Assert.Contains("SERVER sys_import_tmp [\"[[11,\\\"12-allocate_num:0001-2;11-expire_date:0000-;08-batch_id:0001-0\\\"]]\"]", output);
            // The appoint call carries the original position 19 and the reallocated 2.
            Assert.Contains("SERVER stockout_order_detail_appoint_position [\"08-batch_id:0001-0;07-spec_id:0001-7;11-position_id:0002-19;11-stockout_id:0001-9;11-expire_date:0000-;14-reallocate_num:0001-2\"]", output);
            Assert.Contains("CLOSE MultiPositionAllocateWindow 1", output);
        }

        [Fact]
        public void AutoAllocationFillsARowOnlyUpToItsAvailableStock()
        {
            // Of a reallocation of 5, position 11 is first set by hand to 1; auto allocation over
            // ticked positions 11 and 12 then replaces that.
            var output = Lines("reply stockout_order_detail_position_get2 {`spec_no`:`S7`,`position_no`:`A-09`,`stockout_num`:6}", PositionStock,
                "open MultiPositionAllocateWindow {`stockout_order_detail_position_id`:40,`stockout_id`:9,`position_id`:19,`expire_date`:``,`batch_id`:0,`spec_id`:7,`warehouseId`:2}",
                "set [field=reallocate_num] 5", "set \"#position_list > tr[rec_id=11] [field=allocate_num]\" 1",
                "select #position_list > tr[rec_id=11]", "check \"#position_list > tr[rec_id=12]\" on", "menu #mnu_auto_allocate",
                "reply stockout_order_detail_appoint_position {`code`:0}", "click #btn_ensure_allocate");
            Clean(output);
            Assert.Empty(Alerts(output));
            // Position 11 is filled to its 3 available, and position 12 takes only the remaining 5
            // - 3 = 2 though it holds 4, so no alert is raised.
            Assert.Contains("SERVER sys_import_tmp [\"[[11,\\\"12-allocate_num:0001-3;11-expire_date:0000-;08-batch_id:0001-0\\\"],[12,\\\"12-allocate_num:0001-2;11-expire_date:0000-;08-batch_id:0001-0\\\"]]\"]", output);
            Assert.Contains("CLOSE MultiPositionAllocateWindow 1", output);
        }

        // ---- containers and workbenches ----

        [Fact]
        public void ContainerIsMadeWithPositionsPickedInItsWarehouse()
        {
            // A new container C1 in warehouse 2 gets position 11 from the picker, with remark top,
            // before saving.
            var output = Lines("open StockContainerQueryWindow", "click #btn_new", "set [field=container_no] C1", "set #warehouse_list 2",
                "reply cfg_warehouse_position_select [{`rec_id`:11,`position_no`:`A-01`,`warehouse_id`:2}]", "click #btn_add_position",
                "reply cfg_warehouse_position_get_by_ids [{`rec_id`:11,`position_no`:`A-01`}]", "dblclick #position_list > tr[rec_id=11]",
                "set \"#position_list input[field=remark]\" top", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("TITLE 新建容器", output);
            // The position picker is limited to the chosen warehouse 2.
            Assert.Contains("SERVER cfg_warehouse_position_select [\"12-warehouse_id:0001-2\"]", output);
            // The picked rows are fetched again by their ids, sent as the text "11".
            Assert.Contains("SERVER cfg_warehouse_position_get_by_ids [\"11\"]", output);
            // The container's positions go to the import table as position id and remark, ahead of
            // the insert.
            Assert.Contains("SERVER sys_import_tmp [\"[[11,\\\"top\\\",0]]\"]", output);
            // The insert sends the number and warehouse, with is_disabled false.
            Assert.Contains("SERVER stock_container_insert [{\"container_no\":\"C1\",\"warehouse_id\":2,\"is_disabled\":false}]", output);
            Assert.Contains("CLOSE StockContainerEditWindow 1", output);
        }

        [Fact]
        public void BusyContainerIsNotEditedAndDisablingListsFailures()
        {
            // Container 3 has status 1, which the edit step treats as not idle.
            const string Containers = "reply stock_container_query [{`rec_id`:3,`container_no`:`C1`,`status`:1}]";
            // Disabling with nothing selected is refused first. Container 3 is then selected,
            // loading its positions, and the edit is refused because of its status.
            var output = Lines(Containers, "open StockContainerQueryWindow", "click #btn_disable",
                "reply stock_container_position_get [{`rec_id`:11,`position_no`:`A-01`}]", "select #container_list > tr[rec_id=3]",
                "click #btn_modify", "reply stock_container_disable [{`rec_id`:3,`container_no`:`C1`,`error`:`in use`}]",
                "menu #mnu_disable", "close", "close");
            Clean(output);
            Assert.Contains("SERVER stock_container_position_get [3]", output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择要停用的容器", "ALERT 仓储管理系统: 非空闲状态不可修改" }, Alerts(output));
            // The disable menu sends the selected rec_id 3 through the import table, then calls
            // disable with no arguments.
            Assert.Contains("SERVER sys_import_tmp [\"[3]\"]", output);
            Assert.Contains("SERVER stock_container_disable []", output);
            // A reply row with an error opens the window listing why disabling failed.
            Assert.Contains("TITLE 停用失败原因", output);
        }

        [Fact]
        public void WorkbenchIsEditedWhenIdleAndItsPickListUnbound()
        {
            // Workbench 3 has status 0 and workbench 4 status 1; 4 is tried first to get the
            // refusal, then 3 is edited.
            var output = Lines("reply stockout_sales_workbench_query [{`rec_id`:3,`workbench_no`:`WB1`,`workbench_name`:`Bench`,`status`:0},{`rec_id`:4,`workbench_no`:`WB2`,`status`:1}]",
                "open StockoutWorkbenchQueryWindow {}",
                "reply stockout_pick_by_workbench_id [{`rec_id`:70,`picklist_no`:`P70`}]", "select #workbench_list > tr[rec_id=3]",
                "select #picking_print_list > tr[rec_id=70]", "menu #mun_unbind_one",
                "select #workbench_list > tr[rec_id=4]", "click #btn_chg", "select #workbench_list > tr[rec_id=3]",
                "reply stockout_sales_workbench_get {`workbench_no`:`WB1`,`workbench_name`:`Bench`,`warehouse_id`:2,`workbench_type`:1}",
                "click #btn_chg", "show #examine_type", "set [field=workbench_name] Bench2",
                "reply stockout_sales_workbench_get {`workbench_no`:`WB1`,`workbench_name`:`Bench2`,`warehouse_id`:2,`workbench_type`:1}",
                "click #btn_save", "show #workbench_list", "click #btn_new", "click #btn_add_class", "close", "click #btn_save", "close", "close");
            Clean(output);
            // The single-unbind menu acts on the selected pick list 70.
            Assert.Contains("SERVER stockout_workbench_unbind_pick_order_one [70]", output);
            // A workbench_type of 1 in the get reply shows the examine type block.
            Assert.Contains("display: block", HostFixture.Screen(output, "<div id=\"examine_type\""));
            // The update names workbench 3, keeps the fields from the get reply, and sends the
            // unset examine_type and group_id as null.
            Assert.Contains("SERVER stockout_workbench_update [3,{\"workbench_no\":\"WB1\",\"workbench_name\":\"Bench2\",\"warehouse_id\":2,\"workbench_type\":1,\"examine_type\":null,\"group_id\":null,\"is_disabled\":false}]", output);
            Assert.Contains(">Bench2</td>", HostFixture.Screen(output, "<table id=\"workbench_list\""));
            // Adding a class on a new workbench asks for information types with 4 and false;
            // saving that workbench with no name gives the last alert.
            Assert.Contains("SERVER information_type_list [4,false]", output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 强制取消关联成功", "ALERT 仓储管理系统: 非空闲状态不可修改", "ALERT 仓储管理系统: 保存成功", "ALERT 仓储管理系统: 工作台名称不能为空" }, Alerts(output));
        }

        // ---- automated storage ----

        const string Staging = "reply warehouse_auto_position_query [{`rec_id`:5,`position_no`:`Z-01`,`zone_no`:`A`,`zone_name`:`Pick A`}]";

        [Fact]
        public void StagingPositionIsLinkedToAPickedPositionAndZone()
        {
            // Saving a link before a position is picked is refused. Position 11 and zone 4 are
            // then picked and saved, and a later change to staging row 5 meets a duplicate-key
            // error reply.
            var output = Lines(Staging, "open WarehouseAutoZancunWindow",
                "reply warehouse_auto_zancun_log [{`operator_name`:`amy`,`message`:`new`}]", "select #position_info > tr[rec_id=5]",
                "click #btn_new_goods_barcode", "click #btn_save",
                "reply cfg_warehouse_position_select [{`rec_id`:11,`position_no`:`Z-02`,`warehouse_id`:2}]", "click #btn_sel_position",
                "dblclick #position_list > tr[rec_id=11]",
                "reply cfg_warehouse_zone_query [{`rec_id`:4,`name`:`Pick A`,`warehouse_id`:2,`zone_no`:`A`}]", "click #btn_sel_zone",
                "dblclick #zone_list > tr[rec_id=4]", Staging, "click #btn_save",
                "reply warehouse_auto_zancun_by_recid {`position_id`:11,`position_no`:`Z-01`,`zone_id`:4,`zone_no`:`A`,`zone_name`:`Pick A`,`warehouse_id`:2}",
                "select #position_info > tr[rec_id=5]", "click #btn_chg_goods_barcode",
                "reply warehouse_auto_zancun_update {`error`:101,`message`:`Duplicate entry for key 'UK_warehouse_auto_zancun_zone'`}",
                "click #btn_save", "close", "close");
            Clean(output);
            // Selecting staging row 5 loads its log by rec_id.
            Assert.Contains("SERVER warehouse_auto_zancun_log [5]", output);
            // Zones on offer are limited to warehouse 2 and type 2.
            Assert.Contains("SERVER cfg_warehouse_zone_query [\"12-warehouse_id:0001-2;04-type:0001-2\"]", output);
            // The insert sends position_id and zone_id as strings taken from the picked rows,
            // while warehouse_id is a number.
            Assert.Contains("SERVER warehouse_auto_zancun_insert [{\"warehouse_id\":2,\"position_id\":\"11\",\"position_no\":\"Z-02\",\"zone_id\":\"4\",\"zone_no\":\"A\",\"zone_name\":\"Pick A\",\"remark\":\"\"}]", output);
            // The duplicate-key error shows as the third alert, under a different window title
            // from the first two.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择自动化仓储暂存货位", "ALERT 仓储管理系统: 新建成功", "ALERT 旺店通WMS: 所选关联货区已存在" }, Alerts(output));
            Assert.Contains("TITLE 修改自动化仓储暂存区关联", output);
            // The edit window closes with 2 after the failed save.
            Assert.Contains("CLOSE WarehouseAutoPositionNewWindow 2", output);
        }

        [Fact]
        public void StagingPositionsAreEnabledAndDisabledAndRowsReloaded()
        {
            // Enabling with nothing selected is refused. With row 5 selected, a reply row carrying
            // an error brings up the failure list, and the "no" step answers the disable prompt.
            var output = Lines(Staging, "open WarehouseAutoZancunWindow", "click #btn_enabled",
                "select #position_info > tr[rec_id=5]", "reply warehouse_auto_zancun_enabled [{`rec_id`:5,`zone_no`:`A`,`error`:`busy`}]",
                "click #btn_enabled", "close", "select #position_info > tr[rec_id=5]", "no", "click #btn_disabled", "close");
            Clean(output);
            Assert.Equal("ALERT 仓储管理系统: 请选择要启用的关联货区", Alerts(output)[0]);
            // Enabling sends its rows through an argument-less call.
            Assert.Contains("SERVER warehouse_auto_zancun_enabled []", output);
            Assert.Contains("TITLE 关联货区启用失败原因", output);
            // After the failure list closes, the staging rows are reloaded by an argument-less
            // query.
            Assert.Contains("SERVER warehouse_auto_position_cur_select []", output);
            // Answering no to the disable prompt means no disable call is made.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER warehouse_auto_zancun_disabled"));
        }

        [Fact]
        public void AutomatedTasksAreRetriedCancelledAndResyncedByStatus()
        {
            // Task 8 has status 40 and push status 2; task 9 has status 10 and push status 1.
            const string Tasks = "reply position_auto_task_query [{`rec_id`:8,`task_no`:`T8`,`status`:40,`push_status`:2},{`rec_id`:9,`task_no`:`T9`,`status`:10,`push_status`:1}]";
            // Cancel and retry are both refused on task 9. Retry then goes through on task 8, and
            // its push status is set to 3 from the menu.
            var output = Lines(Tasks, "open WarehouseAutoTaskWindow {}",
                "reply stock_auto_task_order_detail_get [{`spec_no`:`S1`,`num`:2}]", "select #task_list > tr[rec_id=9]",
                "click #btn_task_cancel", "click #btn_retry",
                "select #task_list > tr[rec_id=8]", Tasks, "click #btn_retry",
                "select #task_list > tr[rec_id=8]", "reply stock_auto_task_chg_sync [{`rec_id`:8,`task_no`:`T8`,`error`:`pushed`}]",
                "menu \"#mnu_chg_sync > li[value='3']\"", "close", "close");
            Clean(output);
            // Selecting task 9 loads its detail by rec_id.
            Assert.Contains("SERVER stock_auto_task_order_detail_get [9]", output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 状态为执行失败且推送成功以及待执行且推送失败时才能取消", "ALERT 仓储管理系统: 只有执行失败的单子可以重新执行" }, Alerts(output));
            // Retry goes out as an argument-less call.
            Assert.Contains("SERVER stock_auto_task_retry []", output);
            // The chosen menu value 3 is the only argument of the push-status change.
            Assert.Contains("SERVER stock_auto_task_chg_sync [3]", output);
            // A reply row with an error opens the list of failed push-status changes.
            Assert.Contains("TITLE 修改立库单推送状态失败列表", output);
        }

        // ---- warehouse choice by area ----

        [Fact]
        public void WarehousePrioritiesAreListedPerAreaAndSaved()
        {
            // The first reply answers the query made on opening, and the second the query made
            // once area 33 is selected.
            var output = Lines("reply warehouse_list_query_by_address [{`rec_id`:1,`warehouse_no`:`W1`,`name`:`North`,`inherit`:`否`,`warehouse_priority`:1}]",
                "open WarehousePolicyPriorityWindow",
                "reply warehouse_list_query_by_address [{`rec_id`:1,`warehouse_no`:`W1`,`name`:`North`,`inherit`:`否`,`warehouse_priority`:1}]",
                "select \"#area_tree option[value='33']\"",
                "set \"#warehouse_coverage_list > tr[rec_id=1] [field=warehouse_priority]\" 2", "close");
            Clean(output);
            // With no area chosen, the query has empty province and city at level 0; choosing 33
            // sets province 33 at level 1.
            Assert.Contains("SERVER warehouse_list_query_by_address [{\"province\":\"\",\"city\":\"\",\"level\":0}]", output);
            Assert.Contains("SERVER warehouse_list_query_by_address [{\"province\":33,\"city\":\"\",\"level\":1}]", output);
            // Changing warehouse 1's priority to 2 saves it straight away, with the priority sent
            // as the string "2".
            Assert.Contains("SERVER cfg_warehouse_area_update_priority [1,\"2\"]", output);
        }

        [Fact]
        public void WarehouseCoverageNeedsAWarehouseAndOpensThePriorities()
        {
            // Saving with no warehouse chosen is refused, and the priority button opens the
            // priority window.
            var output = Lines("open WarehousePolicyWindow", "click #btn_save", "click #btn_set_warehouse_priority", "close", "close");
            Clean(output);
            Assert.Equal(new[] { "ALERT 仓储WMS: 请选择仓库" }, Alerts(output));
            Assert.Contains("OPEN WarehousePolicyPriorityWindow", output);
        }

        [Fact]
        public void UntickingAProvinceOfAWholeCountryCoverageSavesTheOtherProvinces()
        {
            // Warehouse 5 covers the whole country (province 0, city 0, level 0), and province 33
            // is then unticked.
            var output = Lines("reply sys_warehouse_query [{`rec_id`:5,`warehouse_no`:`W1`,`name`:`杭州仓`}]",
                "reply cfg_warehouse_area_get_level2 [{`province_id`:0,`city_id`:0,`level`:0}]", "open WarehousePolicyWindow",
                "check \"#area_tree option[value='33']\" off", "click #btn_save", "close");
            Clean(output);
            // Only the area insert and delete calls are kept, in the order they were sent.
            var writes = Server(output).Where(l => l.Contains("cfg_warehouse_area_insert") || l.Contains("cfg_warehouse_area_delete")).ToArray();
            // The whole-country row is deleted first, as warehouse 5 with zeros.
            Assert.Equal("SERVER cfg_warehouse_area_delete [5,0,0,0]", writes.FirstOrDefault());
            // Each remaining province is then inserted on its own, such as province 11.
            Assert.Contains("SERVER cfg_warehouse_area_insert [5,11,0,0]", writes);
            // The unticked province 33 is not among the inserts.
            Assert.DoesNotContain(writes, l => l.StartsWith("SERVER cfg_warehouse_area_insert [5,33,"));
            Assert.Equal(new[] { "保存成功！" }, AlertMessages(output));
        }

        [Fact]
        public void AreaAliasIsSavedPerCarrierAndRegionAndClearedToInherit()
        {
            // Saving with no region is refused. Carrier 3 and city 3301 are then chosen, and the
            // alias reply 浙 is shown before 杭 is entered and saved. Finally the inherit box is
            // ticked.
            var output = Lines("open AreaAliasWindow", "click #btn_save", "set #logistics 3",
                "reply cfg_logistics_area_alias_query {`alias_name`:`浙`,`level`:1}", "select \"#region_tree option[value='3301']\"",
                "show #edt_alias", "set #edt_alias 杭", "click #btn_save", "show #txt_info",
                "reply cfg_logistics_area_alias_query {`alias_name`:`浙`,`level`:1}", "check #inherit on", "close");
            Clean(output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择地区" }, Alerts(output));
            // The alias query names carrier 3, province 33 and city 3301, with an empty district.
            Assert.Contains("SERVER cfg_logistics_area_alias_query [{\"logistics_id\":3,\"province\":33,\"city\":3301,\"district\":\"\"}]", output);
            Assert.Contains("value=\"浙\"", HostFixture.Screen(output, "<input id=\"edt_alias\""));
            // The insert builds path 3#,33,3301 from carrier, province and city, at level 2.
            Assert.Contains("SERVER cfg_logistics_area_alias_insert [{\"path\":\"3#,33,3301\",\"logistics_id\":3,\"level\":2,\"alias_name\":\"杭\",\"province_id\":33,\"city_id\":3301,\"district_id\":0}]", output);
            Assert.Contains(">保存成功</span>", HostFixture.Screen(output, "<span id=\"txt_info\""));
            // Ticking inherit asks for confirmation, which is answered yes.
            Assert.Contains("CONFIRM 确定要使用上一级设置吗？ -> yes", output);
            // Inheriting deletes the alias by the same path it was saved under.
            Assert.Contains("SERVER cfg_logistics_area_alias_delete [\"3#,33,3301\"]", output);
        }

        // ---- position map, employee positions, warehouse download ----

        [Fact]
        public void PositionMapBrowsesTheHotPositionPage()
        {
            // The map opens in a host window and browses to the hot position home page with an sid
            // parameter.
            var output = Lines("open GroupPositionDrawWindow true", "close");
            Clean(output);
            Assert.Contains("HOST Htmlayout.Window::ShowWindow", output);
            Assert.Contains(output, l => l.StartsWith("BROWSE http://") && l.Contains("/basic_service/hot_pos/php/home.php?sid="));
        }

        [Fact]
        public void EmployeePositionsAreAddedWithANumericLevelAndDeleted()
        {
            // Position 2, titled Lead, has level 3.
            const string Titles = "reply hr_employee_position_all [{`rec_id`:2,`title`:`Lead`,`level`:3}]";
            // A new position with level x is refused, then level 2 is inserted; position 2 is
            // changed to level 4 and finally deleted.
            var output = Lines(Titles, "open AddPositionWindow true", "click #btn_new_position",
                "set #content1 Picker", "set #content2 x", "click #btn_ok",
                "click #btn_new_position", "set #content1 Picker", "set #content2 2", Titles, "click #btn_ok",
                "select #position_list > tr[rec_id=2]", "click #btn_modify", "set #content2 4", "click #btn_ok",
                "click #btn_delete", "close");
            Clean(output);
            // The level must be a number.
            Assert.Contains("ALERT 旺店通WMS: 职位级别只能为数字", output);
            // The entered level is sent as the string "2".
            Assert.Contains("SERVER hr_employee_position_insert [{\"title\":\"Picker\",\"level\":\"2\"}]", output);
            // The update adds the selected position's rec_id as position_id.
            Assert.Contains("SERVER hr_employee_position_update [{\"title\":\"Lead\",\"level\":\"4\",\"position_id\":2}]", output);
            // Editing position 2 first fetches it by id.
            Assert.Contains("SERVER hr_employee_position_get [2]", output);
            Assert.Contains("SERVER hr_employee_position_delete [2]", output);
        }

        [Fact]
        public void WarehouseDownloadListsThePlatformShops()
        {
            var output = Lines("open WarehouseDownloadWindow", "close");
            Clean(output);
            // Opening the download window asks for the platform shops with 1.
            Assert.Contains("SERVER sys_shop_platform [1]", output);
        }
    }
}
