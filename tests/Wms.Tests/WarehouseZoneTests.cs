using System;
using System.Linq;
using Xunit;

namespace Wms.Tests
{
    /// <summary>
    /// Warehouses (list order, edit with logistics mapping and the shipping-address lookup),
    /// virtual warehouses, zones and positions (batch positions, groups), zone alarm stock.
    /// </summary>
    [Collection("host")]
    public class WarehouseZoneTests
    {
        // Scripts are written one command a line, with ` for the JSON quotes.
        static string[] Run(params string[] lines)
        {
            return HostFixture.Run(string.Join("\n", lines).Replace('`', '"'));
        }

        static void Clean(string[] output)
        {
            Assert.DoesNotContain(output, l => l.StartsWith("EXCEPTION") || l.StartsWith("NOT FOUND"));
        }

        static string[] Alerts(string[] output)
        {
            return output.Where(l => l.StartsWith("ALERT")).ToArray();
        }

        const string Warehouses = "reply sys_warehouse_query [{`rec_id`:1,`warehouse_no`:`W1`,`name`:`North`,`priority`:1},{`rec_id`:2,`warehouse_no`:`W2`,`name`:`South`,`priority`:2},{`rec_id`:3,`warehouse_no`:`W3`,`name`:`East`,`priority`:3}]";

        // ---- warehouses ----

        [Fact]
        public void WarehouseListSwapsPrioritiesOfMovedRowsAndSavesOnlyThose()
        {
            var output = Run(Warehouses, "open WarehouseManageWindow",
                "select #warehouse_list > tr[rec_id=3]", "click #btn_moveup", "show #warehouse_list",
                "click #btn_save", "close");
            Clean(output);
            var list = HostFixture.Screen(output, "<table id=\"warehouse_list\"");
            Assert.True(list.IndexOf("rec_id=\"3\"") < list.IndexOf("rec_id=\"2\""));
            Assert.Equal(new[] { "SERVER sys_warehouse_query [\"\"]", "SERVER sys_import_tmp [\"[[3,2],[2,3]]\"]",
                "SERVER sys_warehouse_update_priority []", "SERVER sys_warehouse_query [\"\"]" }, HostFixture.Server(output));
            Assert.Equal(new[] { "ALERT 仓储管理系统: 保存成功" }, Alerts(output));
        }

        [Fact]
        public void WarehouseListDoesNotMoveTheFirstRowAndSavesNothingUnchanged()
        {
            var output = Run(Warehouses, "open WarehouseManageWindow", "click #btn_moveup",
                "select #warehouse_list > tr[rec_id=2]", "click #btn_moveup", "click #btn_save", "close");
            Clean(output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择行！", "ALERT 仓储管理系统: 保存成功" }, Alerts(output));
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER sys_import_tmp"));
        }

        [Fact]
        public void NewWarehouseGetsTheDefaultCarriersAndTheLookedUpAddress()
        {
            var output = Run(Warehouses, "open WarehouseManageWindow", "click #btn_add",
                "set \"#warehouse_info [field=warehouse_no]\" W4", "set \"#warehouse_info [field=name]\" West",
                "click #btn_top_address_query", "set [field=shop_id] 5",
                "reply sys_ext_cmd [{`province`:`浙江`,`city`:`杭州`,`district`:`西湖`,`address`:`文三路`}]",
                "click #btn_search", "dblclick \"#logistics_list > tr:nth-child(2)\"",
                "reply sys_warehouse_query []", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("SERVER sys_ext_cmd [\"logistics\",\"search_waybill\",5]", output);
            Assert.Contains("CLOSE TopAddressQueryWindow 1", output);
            // The eighteen default carriers are staged as new mappings.
            var staged = output.Single(l => l.StartsWith("SERVER sys_import_tmp"));
            Assert.Equal(18, staged.Split(new[] { "[0," }, StringSplitOptions.None).Length - 1);
            Assert.Contains("oms_logistics_code:0002-SF", staged);
            var insert = output.Single(l => l.StartsWith("SERVER sys_warehouse_insert"));
            Assert.Contains("12-warehouse_no:0002-W4;04-name:0004-West", insert);
            Assert.Contains("08-province:0002-浙江;04-city:0002-杭州;08-district:0002-西湖;07-address:0003-文三路", insert);
            Assert.Contains("CLOSE WarehouseEditWindow 1", output);
        }

        [Fact]
        public void EditWarehouseAsksBeforeDisablingOneWithStockAndDeletesSavedMappings()
        {
            var output = Run(Warehouses, "open WarehouseManageWindow", "select #warehouse_list > tr[rec_id=1]",
                "reply sys_warehouse_get {`rec_id`:1,`warehouse_no`:`W1`,`name`:`North`,`is_disabled`:0}",
                "reply cfg_warehouse_logistics_map_select [{`rec_id`:7,`oms_logistics_name`:`顺丰`,`oms_logistics_code`:`SF`}]",
                "click #btn_chg", "show [field=warehouse_no]",
                "check [field=is_disabled] on", "reply stock_spec_stock_num {`num`:5}", "no", "click #btn_save",
                "select #company_list > tr[rec_id=7]", "click #btn_del_logistiscs_map",
                "reply stock_spec_stock_num {`num`:5}", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("readonly=\"\" value=\"W1\"", HostFixture.Screen(output, "<input field=\"warehouse_no\""));
            Assert.Contains("CONFIRM 仓库有库存，是否依然停用? -> no", output);
            Assert.Single(output, l => l.StartsWith("SERVER sys_warehouse_update"));
            Assert.Contains("SERVER sys_import_tmp [\"[[7,\\\"\\\",1]]\"]", output);
            Assert.Contains(output, l => l.StartsWith("SERVER sys_warehouse_update [1,") && l.Contains("11-is_disabled:0001-1"));
            Assert.Contains("CLOSE WarehouseEditWindow 1", output);
        }

        [Fact]
        public void WarehouseSaveNamesADuplicateNumber()
        {
            var output = Run("open WarehouseEditWindow {}", "set [field=warehouse_no] W1",
                "reply sys_warehouse_insert {`error`:101,`message`:`Duplicate entry 'W1' for key 'UK_sys_warehouse_no'`}",
                "click #btn_save", "close");
            Assert.Contains("ALERT 旺店通WMS: 仓库编号不能重复", output);
            Assert.Contains("CLOSE WarehouseEditWindow 2", output);
        }

        // ---- virtual warehouses ----

        [Fact]
        public void VirtualWarehouseIsMadeFromPickedWarehouses()
        {
            var output = Run("open VirtualWarehouseManageWindow", "click #btn_add",
                "set [field=virtual_warehouse_no] V1", "set [field=name] Virtual", "click #btn_save",
                Warehouses, "click #btn_add_warehouse",
                "select #warehouse_list > tr[rec_id=1]", "menu #mnu_select",
                "select #warehouse_list > tr[rec_id=2]", "menu #mnu_select", "menu #mnu_select",
                "reply sys_warehouse_get_list [{`warehouse_no`:`W1`,`name`:`North`},{`warehouse_no`:`W2`,`name`:`South`}]",
                "click #btn_save", "reply sys_virtual_warehouse_insert []", "click #btn_save", "close");
            Clean(output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 虚拟仓必须关联相应的实体仓，请点击[添加仓库]进行添加!",
                "ALERT 仓储管理系统: 仓库已经选择了!", "ALERT 仓储管理系统: 保存成功" }, Alerts(output));
            Assert.Contains("SERVER sys_import_tmp [\"[1,2]\"]", output);
            Assert.Contains("CLOSE WarehouseSelectWindow 1", output);
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"12-warehouse_no:0002-W1\\\",0],[0,\\\"12-warehouse_no:0002-W2\\\",0]]\"]", output);
            Assert.Contains("SERVER sys_virtual_warehouse_insert [\"20-virtual_warehouse_no:0002-V1;04-name:0007-Virtual;11-is_disabled:0001-0;06-remark:0000-\"]", output);
            Assert.Contains("CLOSE VirtualWarehouseEditWindow 1", output);
        }

        [Fact]
        public void VirtualWarehouseSaveListsTheWarehousesThatFailed()
        {
            var output = Run("reply sys_virtual_warehouse_query [{`rec_id`:5,`virtual_warehouse_no`:`V1`,`name`:`Virtual`}]",
                "open VirtualWarehouseManageWindow", "select #virtual_warehouse_list > tr[rec_id=5]",
                "reply sys_virtual_warehouse_get {`virtual_warehouse_no`:`V1`,`name`:`Virtual`,`is_disabled`:1}",
                "reply sys_virtual_warehouse_relationship_get [{`rec_id`:8,`warehouse_no`:`W1`,`name`:`North`}]",
                "click #btn_chg",
                "reply sys_virtual_warehouse_relationship_get [{`rec_id`:8,`warehouse_no`:`W1`,`name`:`North`}]",
                "reply sys_virtual_warehouse_update [{`warehouse_no`:`W1`,`error_msg`:`has stock`}]",
                "click #btn_save", "close", "close", "close");
            Clean(output);
            Assert.Contains("CONFIRM 虚拟仓已经关联实体仓，是否依然停用？ -> yes", output);
            Assert.Contains("SERVER sys_virtual_warehouse_update [\"20-virtual_warehouse_no:0002-V1;04-name:0007-Virtual;11-is_disabled:0001-1;06-remark:0000-\",5]", output);
            Assert.Contains("OPEN ErrorListWindow", output);
            Assert.DoesNotContain("CLOSE VirtualWarehouseEditWindow 1", output);
        }

        [Fact]
        public void VirtualWarehousePickerHandsBackTheChosenIds()
        {
            var output = Run("reply sys_virtual_warehouse_query [{`rec_id`:5,`virtual_warehouse_no`:`V1`,`name`:`Virtual`},{`rec_id`:6,`virtual_warehouse_no`:`V2`,`name`:`Other`}]",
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
    }
}
