/*
 * These tests cover selects that the window code reads but never fills. They must be populated
 * from the server's lists so that a user's pick by option value reaches the next server call.
 * Lists answers four lists with one record each, every time they are asked for, so tests need not
 * count list requests. Scripts are often built by concatenating the opening steps, the picks split
 * on '|', and the closing steps.
 */
using System;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Selects of owners, warehouses, carriers, employees, shops and flags that the code reads but
    /// never fills list the server's records (their view's src): a user picks from them.
    /// </summary>
    [Collection("host")]
    public class ViewsSelectsTests
    {
        // One record of each list, answered every time that list is asked for.
        const string Lists = "reply sys_warehouse_list {`$keep`:true,`warehouse_id`:5,`name`:`South`}\n"
            + "reply sys_goods_owner_list {`$keep`:true,`owner_id`:2,`owner_name`:`O2`}\n"
            + "reply cfg_logistics_list {`$keep`:true,`logistics_id`:21,`logistics_name`:`SF`}\n"
            + "reply hr_employee_list {`$keep`:true,`employee_id`:8,`fullname`:`Zhang`}";

        /// <summary>
        /// Unlike Lists, this reply carries no $keep, so tests queue it once for each time it is
        /// used.
        /// </summary>
        const string TwoWarehouses = "reply sys_warehouse_list [{`warehouse_id`:1,`name`:`North`},{`warehouse_id`:4,`name`:`East`}]";

        /// <summary>
        /// Each case gives the window, the type to set, the picks joined by '|', and a fragment the
        /// insert must contain. The fragments are length-prefixed: employee_id has 11 letters,
        /// which gives 11-employee_id:0001-8.
        /// </summary>
        [Theory]
        [InlineData("ConsumeStockOutWindow", "#stock_out_type 1", "[field=owner_id] option[value='2']|[field=employee_id] option[value='8']", "08-owner_id:0001-2;11-employee_id:0001-8;")]
        [InlineData("ConsumeStockOutWindow", "#stock_out_type 2", "[field=to_warehouse_id] option[value='5']", ";15-to_warehouse_id:0001-5;")]
        [InlineData("ConsumeStockInWindow", "#stock_in_type 2", "[field=from_warehouse_id] option[value='5']", ";17-from_warehouse_id:0001-5;")]
        public void ConsumablesOrdersSaveTheEmployeeAndWarehousesPickedFromTheLists(string window, string type, string picks, string saved)
        {
            // The insert call and its reply differ only in "in" or "out", chosen from the window
            // name.
            var io = window == "ConsumeStockInWindow" ? "in" : "out";
            // The script is Lists, the open and the type setting, one select per pick, then adding
            // consumable 7, saving, setting its quantity to 3 and submitting with a canned insert
            // reply.
            var output = Fresh(new[] { Lists, "open " + window, "set " + type }.Concat(picks.Split('|').Select(p => "select `" + p + "`")).Concat(new[] {
                "reply consume_goods_query [{`rec_id`:7,`consume_no`:`C7`,`consume_name`:`Box`}]",
                "reply consume_goods_select {`consume_id`:7,`consume_no`:`C7`,`consume_name`:`Box`,`unit_ratio`:0,`unit`:1}",
                "click #btn_add_consume", "select \"#consume_list > tr[rec_id='7']\"", "menu #mnu_select", "click #btn_save",
                "set \"#consume_list > tr[data-consume_id='7'] [field=num]\" 3",
                "reply consume_stock_" + io + "_insert {`consume_" + io + "_id`:21,`code`:0}", "click #btn_submit", "close" }).ToArray());
            Clean(output, "NO VIEW");
            // Only the fragment for the picked fields is matched, so the other insert arguments
            // can vary.
            Assert.Contains(output, l => l.StartsWith("SERVER consume_stock_" + io + "_insert [") && l.Contains(saved));
            // A single alert is expected across the save and the submit.
            Assert.Equal(new[] { "保存成功!" }, AlertMessages(output));
        }

        [Fact]
        public void TransfersAndLoansTakeTheWarehousesPickedFromTheLists()
        {
            // Warehouses 1 and 4, as the other transfer tests pick (the window keeps its last choice).
            var output = Fresh(TwoWarehouses, TwoWarehouses, "open StockTransferWindow", "set #mode 0", "set #owner_id 2",
                "select `#to_warehouse_id option[value='4']`", "select `#from_warehouse_id option[value='1']`", "click #btn_add_spec", "close", "close",
                TwoWarehouses, TwoWarehouses, "open StockExpireCreateTransferWindow {`warehouse_id`:1,`owner_id`:2,`detail_infos`:[[7,3]]}",
                "select `#to_warehouse_id option[value='4']`", "click #btn_save",
                TwoWarehouses, TwoWarehouses, "reply sys_goods_owner_list [{`owner_id`:2,`owner_name`:`O2`}]", "open StockLoanWindow",
                "select `#out_owner_id option[value='2']`", "select `#out_warehouse_id option[value='1']`", "click #btn_out_add", "close", "close");
            Clean(output, "NO VIEW");
            // The stock transfer's spec picker gets owner 2 and source warehouse 1.
            Assert.Contains("SERVER stock_spec_select_mode_spec [\"08-owner_id:0001-2;12-warehouse_id:0001-1\"]", output);
            // The expiry transfer saves from warehouse 1 to the picked warehouse 4, with an empty
            // remark.
            Assert.Contains("SERVER stock_transfer_quick [\"08-owner_id:0001-2;17-from_warehouse_id:0001-1;15-to_warehouse_id:0001-4;06-remark:0000-\"]", output);
            // The loan's out-side spec picker sends the same owner and warehouse plus defect 0.
            Assert.Contains("SERVER stock_spec_select_mode_spec [\"08-owner_id:0001-2;12-warehouse_id:0001-1;06-defect:0001-0\"]", output);
        }

        [Fact]
        public void QualityCheckScansForTheOwnerPickedFromTheList()
        {
            // The first confirm comes before any owner is picked and may only alert. After owner 2
            // is picked, the second confirm looks up barcode 690 for that owner.
            var output = Fresh(Lists, "open GoodsQualityCheckWindow", "set #barcode 690", "click #btn_confirm",
                "select `#zalnoza_ownerid option[value='2']`", "click #btn_confirm", "close");
            Clean(output);
            Assert.Equal(new[] { "请选择货主" }, AlertMessages(output));
            Assert.Contains("SERVER goods_barcode_get_by_barcode [2,\"690\",63]", output);
        }

        [Fact]
        public void AnAdjustmentOfGoodsWithoutPickPositionIsMadeInTheWarehousePickedFromTheList()
        {
            // The owner is typed into its query field while the warehouse is clicked in the list.
            // The adjust menu on row 7 then opens the position adjust window.
            var output = Fresh(Lists, "open goodsNotBindPickPositionWindow", "set [qp=owner_id] 2", "click `[qp=warehouse_id] option[value='5']`",
                "reply goods_spec_not_bind_pick_positon_query [{`rec_id`:7,`spec_no`:`S7`,`owner_id`:2,`available_num`:`5.0000`}]", "click #btn_search",
                "select #goods_list > tr[rec_id=7]", "menu #mnu_add_adjust", "close", "close");
            Clean(output);
            Assert.Contains("SERVER goods_spec_not_bind_pick_positon_query [\"08-owner_id:0001-2;12-warehouse_id:0001-5\"]", output);
            Assert.Contains("OPEN StockPositionAdjustWindow", output);
            // The opened adjust window asks for positions of warehouse 5, the one picked in the
            // list.
            Assert.Contains("SERVER cfg_warehouse_position_get_by_warehouse_type [5,1]", output);
        }

        [Fact]
        public void PrintBatchPolicySavesThePickedWarehousesOwnersProvincesShopsCarriersAndFlags()
        {
            // Four flag replies answer the four flag requests in the order the window makes them:
            // two for class 9, then two for class 2, as the first assertion checks.
            var output = Fresh(Lists, "reply dict_province_list [{`province_id`:33,`name`:`Zhejiang`}]", "reply sys_shop_list [{`shop_id`:6,`shop_name`:`S6`}]",
                "reply cfg_flags_get_by_class [{`flag_id`:4,`flag_name`:`Urgent`}]", "reply cfg_flags_get_by_class [{`flag_id`:7,`flag_name`:`Slow`}]",
                "reply cfg_flags_get_by_class [{`flag_id`:12,`flag_name`:`Fragile`}]", "reply cfg_flags_get_by_class [{`flag_id`:13,`flag_name`:`Cold`}]",
                "open PrintBatchPolicyEditWindow", "set [field=policy_no] P1", "set [field=policy_name] Batch", "set #interval_time 10",
                "set #bn_from 1", "set #bn_to 20", "click `[field=warehouse_list] option[value='5']`", "click `[field=owner_list] option[value='2']`",
                "click `[field=province_list] option[value='33']`", "click `[field=shop_list] option[value='6']`",
                "click `[field=logistics_list] option[value='21']`", "click `[field=flag_id] option[value='4']`",
                "click `[field=not_flag_id] option[value='7']`", "click `[field=goods_flag_id] option[value='12']`",
                "click `[field=ungoods_flag_id] option[value='13']`", "click #btn_save");
            Clean(output);
            Assert.Equal(new[] { "SERVER cfg_flags_get_by_class [9,false]", "SERVER cfg_flags_get_by_class [9,false]", "SERVER cfg_flags_get_by_class [2,false]",
                "SERVER cfg_flags_get_by_class [2,false]" }, Server(output).Where(l => l.Contains("flags")));
            // Single also fails if the insert is sent more than once.
            var save = output.Single(l => l.StartsWith("SERVER cfg_print_batch_policy_insert"));
            // List fields are length-prefixed like single values: province 33 has two characters,
            // which gives 13-province_list:0002-33.
            Assert.Contains(";14-warehouse_list:0001-5;10-owner_list:0001-2;13-province_list:0002-33;09-shop_list:0001-6;14-logistics_list:0002-21;", save);
            Assert.Contains(";07-flag_id:0001-4;11-not_flag_id:0001-7;13-goods_flag_id:0002-12;15-ungoods_flag_id:0002-13;", save);
            // A successful save closes the editor with result 1.
            Assert.Contains("CLOSE PrintBatchPolicyEditWindow 1", output);
        }

        [Theory]
        [InlineData("SmartRefundStockinWindow")]
        [InlineData("StockinBatchPurchase")]
        public void LabelScreensListTheLabelProgramsTemplatesAndThePrinters(string window)
        {
            var output = Fresh(Lists, "bartender Refund", "open " + window, "show #print_template", "show #printer_list", "bartender off", "close");
            Clean(output);
            // The template select must hold the Refund template with value 1, marked current and
            // checked, and the printer select must hold a Printer entry.
            Assert.Contains("<option value=\"1\" state=\"current checked\">Refund</option>", Screen(output, "<select id=\"print_template\""));
            Assert.Contains("<option value=\"Printer\">Printer</option>", Screen(output, "<select id=\"printer_list\""));
        }

        /// <summary>
        /// Each case is a '|'-separated script that runs after Lists, paired with the start of a
        /// SERVER line it must produce. The picks use Lists' warehouse 5, owner 2, carrier 21 and
        /// employee 8, plus their own replies where needed.
        /// </summary>
        [Theory]
        [InlineData("open TradeMgrWindow|reply sales_trade_query [{`rec_id`:11,`trade_no`:`T11`}]|click #btn_search|select #trade_list > tr[rec_id=11]|select `#trade_logistics option[value='21']`",
            "SERVER sales_trade_chg_logistics [21,\"11\",0]")]
        [InlineData("open FreezeOrderPolicyDetailWindow {`class_id`:1}|select `#warehouse_list option[value='5']`", "SERVER cfg_warehouse_logistics_map_match_select [5]")]
        [InlineData("open AreaAliasWindow|select `#region_tree option[value='33']`|select `#logistics option[value='21']`|set #edt_alias ZJ|click #btn_save",
            "SERVER cfg_logistics_area_alias_insert [{\"path\":\"21#,33\",\"logistics_id\":21,")]
        [InlineData("open PickingPrintQueryWindow|reply stockout_print_pick_query [{`rec_id`:3,`picklist_no`:`PK3`}]|click #btn_search|select #picking_print_list > tr[rec_id=3]|select `#picker_list option[value='8']`",
            "SERVER stockout_print_pick_set_picker [8,3]")]
        [InlineData("open StockSalesInspectionWindow|select `#picker_list option[value='8']`", "SERVER hr_employee_picker_get_by_id [8]")]
        [InlineData("open FindOrderByGoodsExamineWindow|select `#packager_list option[value='8']`", "SERVER hr_employee_packager_get_by_id [8]")]
        [InlineData("open OtherStockoutNewWindow|select `#warehouse_id option[value='5']`|select `#owner_id option[value='2']`|click #btn_add_spec|close",
            "SERVER stock_spec_select_mode_expire [\"08-owner_id:0001-2;12-warehouse_id:0001-5\"]")]
        [InlineData("reply dict_print_field_group_get [{`group_no`:`g1`,`title`:`Order`}]|open PrintTemplateWindow {`type`:`sendbill`,`mask`:7,`float`:0}|click #btn_new"
            + "|set `#middle .flat_bar [field=title]` B|click `[field=logistics_ids] option[value='21']`|click `[field=owner_ids] option[value='2']`"
            + "|click `[field=warehouse_ids] option[value='5']`|click #btn_save", "SERVER cfg_print_template_insert [{\"title\":\"B\",\"logistics_ids\":\"21\",\"owner_ids\":\"2\",\"warehouse_ids\":\"5\",")]
        public void APickFromTheServersListReachesTheServer(string lines, string sent)
        {
            // A close is appended so that every case ends its window the same way.
            var output = Fresh(new[] { Lists }.Concat(lines.Split('|')).Concat(new[] { "close" }).ToArray());
            Clean(output, "NO VIEW");
            // Only the prefix is compared, so trailing arguments such as the rest of the template
            // fields are not checked.
            Assert.Contains(output, l => l.StartsWith(sent));
        }
    }
}
