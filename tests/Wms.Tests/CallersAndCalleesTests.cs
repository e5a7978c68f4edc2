/*
 * Scripted window sessions check that what one screen passes to the next screen, or to the server,
 * arrives in the form the receiver reads. Each test gives Fresh (or RunWith, for arguments built
 * in C#) a list of commands such as open, set, click, reply and close, and gets back the output as
 * an array of lines. It runs Clean over that array first. Assertions then look for exact SERVER
 * lines with their JSON arguments, ALERT texts, or the HTML that Screen picks out after a show
 * command. The class sits in xUnit's "host" collection, so it never runs in parallel with the
 * other classes in that collection.
 */
using System;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Callers and callees that meet, and the lines they rest on.
    /// </summary>
    [Collection("host")]
    public class CallersAndCalleesTests
    {
        [Fact]
        public void TaskDetailsAreFilteredByValuesSplitAtTheChosenSeparator()
        {
            // The separator field and the source ids are both set before the save, so the save
            // splits CK1;CK2 with the chosen separator. The assertion shows the result staged as a
            // JSON array of two ids.
            var output = Fresh("open ExportTaskDetailWindow", "click #btn_search_by_stockout_no",
                "set [field=tids_separator] 5", "set #src_tids CK1;CK2", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("SERVER sys_import_tmp [\"[\\\"CK1\\\",\\\"CK2\\\"]\"]", output);
        }

        [Fact]
        public void ReasonsAreListedAndSavedUnderTheClassTheirCallersPass()
        {
            // An order's cancel reasons (class 1), managed from the reason picker: a new reason is staged once.
            var output = Fresh("open ReasonSelectWindow {`title`:`取消原因`,`type`:1}",
                "reply cfg_oper_reason_list [{`rec_id`:3,`title`:`缺货`,`is_disabled`:0,`priority`:1,`is_builtin`:0}]", "click #btn_add",
                "click #btn_add", "set \"#reason_list tr:last-child [field=title]\" 客户拒收", "click #btn_save", "close", "close",
                "open FreezeOrderPolicyWindow", "close");
            Clean(output, "NO VIEW");
            // Class 1, given in the picker's type argument, reaches the list query unchanged.
            Assert.Contains("SERVER cfg_oper_reason_list [1]", output);
            // Single requires exactly one staging line. Splitting that line on the new title gives
            // one more piece than the title's occurrences, so a count of 1 shows the reason was
            // sent once, even though #btn_add was clicked twice.
            Assert.Equal(1, output.Single(l => l.StartsWith("SERVER sys_import_tmp")).Split(new[] { "客户拒收" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("SERVER cfg_oper_reason_update_insert [1]", output);
            // The order freeze reasons are class 2, as the order screens pass them.
            Assert.Contains("SERVER cfg_oper_reason_get_by_class [2]", output);
        }

        [Fact]
        public void AnUnchangedReasonIsNotSavedAgain()
        {
            // The reply is queued before the window opens, so the list loads with one reason.
            // Nothing is edited before the save.
            var output = Fresh("reply cfg_oper_reason_list [{`rec_id`:3,`title`:`缺货`,`is_disabled`:0,`priority`:1,`is_builtin`:0}]",
                "open ReasonListWindow {`reason_type`:1}", "click #btn_save", "close");
            Clean(output);
            // The list query must be the only server call. A save with no changed rows sends
            // neither a staging call nor an update.
            Assert.Equal(new[] { "SERVER cfg_oper_reason_list [1]" }, HostFixture.Server(output));
        }

        [Fact]
        public void APrintRemarkIsSavedWithNoReasonPicked()
        {
            // The remark is typed without picking a reason. The batch call still carries the text,
            // followed by the selected row's rec_id 5.
            var output = Fresh("reply stockout_print_pick_query [{`rec_id`:5,`picklist_no`:`P5`}]", "open PickingPrintQueryWindow",
                "select #picking_print_list > tr[rec_id=5]", "menu #mnu_add_remark",
                "set #pick_remark 加急", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("SERVER stockout_print_pick_add_remark_batch [\"加急\",5]", output);
            Assert.Contains("ALERT 仓储管理系统: 添加打印备注成功", output);
        }

        [Fact]
        public void PackerAndInspectorModeRegistersBoth()
        {
            // Register type 0 needs both the packer check and the inspector check before the order
            // number is confirmed. The switch to type 1 comes after the counter is shown, so it
            // cannot change the asserted lines.
            var output = Fresh("open PackagerRegisterWindow", "set #register_type_list 0",
                "set #packager_no K1", "reply hr_employee_packager_get_by_no {`employee_id`:22,`shortname`:`Bob`}", "click #btn_packager_check",
                "set #watcher_no W1", "reply hr_employee_watcher_get {`employee_id`:23,`shortname`:`Ann`}", "click #btn_watcher_check",
                "set #order_no CK801", "click #btn_confirm", "show #count_number", "set #register_type_list 1", "close");
            Clean(output);
            // One confirm gives two register calls in this order: id 22 with 0 in the third place,
            // then id 23 with 2, both for order CK801.
            Assert.Equal(new[] { "SERVER stockout_order_worker_register [22,\"CK801\",0,false,0]", "SERVER stockout_order_worker_register [23,\"CK801\",2,false,0]" },
                Server(output).Where(l => l.StartsWith("SERVER stockout_order_worker_register")));
            // After a single confirm, the counter reads one finished order.
            Assert.Contains("<span id=\"count_number\" style=\"color: blue\">已完成 1 单</span>", output);
        }

        [Fact]
        public void FastPackingAsksTheOrdersOwnVariantsOfABarcode()
        {
            // The order holds S51 and S52, two of each. The barcode reply offers three variants,
            // including S53, which is not on the order.
            var output = Fresh("open StockSplitOrderFasterCreateWindow", "set #edt_scan_no T9",
                "reply stockout_sales_trade_get {`stockout_id`:9,`logistics_id`:3,`logistics_no`:`SF1`,`owner_id`:1,`warehouse_id`:1,`status`:55,`logistics_type`:4,`trade_num`:1,`freeze_reason`:0}",
                "reply stockout_order_detail_get3 [{`rec_id`:1,`spec_id`:51,`spec_no`:`S51`,`num`:2,`check_num`:0,`scan_num`:0},{`rec_id`:2,`spec_id`:52,`spec_no`:`S52`,`num`:2,`check_num`:0,`scan_num`:0}]",
                "reply stockout_wholesale_box_count {`box_num`:0}", "click #btn_input_scan_no",
                "set #edt_barcode B1",
                "reply goods_barcode_get_by_barcode [{`spec_id`:51,`spec_no`:`S51`,`type`:0,`gross_weight`:1},{`spec_id`:52,`spec_no`:`S52`,`type`:0,`gross_weight`:1},{`spec_id`:53,`spec_no`:`S53`,`type`:0,`gross_weight`:1}]",
                "click #btn_barcode", "show #goods_barcode_list", "dblclick \"#goods_barcode_list>tr[data-spec_id='52']\"",
                "show \"#stockout_order_detail_list > tr[rec_id=2]\"", "close");
            Clean(output);
            // Exactly one barcode lookup is made, so picking from the list does not query again.
            Assert.Single(output, l => l.StartsWith("SERVER goods_barcode_get_by_barcode"));
            // The picker lists only variants that are on the order, so S53 is dropped from it.
            var picker = Screen(output, "<table id=\"goods_barcode_list\"");
            Assert.Contains("S52", picker);
            Assert.DoesNotContain("S53", picker);
            // Double-clicking spec 52 in the picker counts one scan against order line rec_id 2.
            Assert.Contains("<td field=\"scan_num\">1</td>", Screen(output, "<tr rec_id=\"2\""));
        }

        [Fact]
        public void ANewLoanLendsFromAPickedPositionAndIsSaved()
        {
            // The out side lends from owner 2 and the in side receives into owner 3, both in
            // warehouse 1. Three saves are clicked, and only the last has the stock_loan_edit
            // reply queued before it.
            var output = Fresh("open StockLoanWindow", "set #out_warehouse_id 1", "set #out_owner_id 2", "set #in_warehouse_id 1", "set #in_owner_id 3",
                "reply stock_spec_select_mode_spec [{`rec_id`:70,`spec_id`:7,`spec_no`:`S7`}]", "click #btn_out_add", "dblclick #goods_list > tr[rec_id=70]",
                "reply stock_spec_select_mode_multi [{`spec_id`:7,`spec_no`:`S7`,`num`:1,`available_num`:5,`position_id`:3,`position_no`:`A-1`,`batch_id`:0,`expire_date`:``,`defect`:0}]",
                "click #btn_save",
                "reply cfg_warehouse_position_select [{`rec_id`:4,`position_no`:`A-2`,`warehouse_id`:1,`batch_id`:9,`expire_date`:`2027-01-01`}]",
                "click \"#out_list > tr:not(.header) #btn_sel_pos\"", "dblclick #position_list > tr[rec_id=4]",
                "reply goods_spec_select [{`rec_id`:7,`spec_no`:`S7`}]", "click #btn_in_add", "dblclick #goods_list > tr[rec_id=7]",
                "reply goods_spec_get2 [{`spec_id`:7,`spec_no`:`S7`,`num`:1}]", "click #btn_save",
                "reply stock_loan_edit {`code`:0,`loan_id`:6}", "click #btn_save", "close");
            Clean(output);
            // The lent line takes the picked position's batch and expiry.
            Assert.Contains(output, l => l.StartsWith("SERVER sys_import_tmp [\"[[7,") && l.Contains("08-batch_id:0001-9;11-expire_date:0010-2027-01-01;13-available_num:0001-5;03-num:0001-1;") && l.EndsWith("11-position_id:0001-4\\\",1],[7,\\\"07-spec_no:0002-S7;10-goods_name:0000-;09-spec_name:0000-;11-position_no:0000-;08-batch_no:0000-;08-batch_id:0001-0;11-expire_date:0000-;03-num:0001-1;07-box_num:0000-;06-remark:0000-;10-inout_type:0001-1;07-spec_id:0001-7;06-defect:0001-0;11-position_id:0001-0\\\",1]]\"]"));
            Assert.Contains(output, l => l.StartsWith("SERVER stock_loan_edit [\"06-status:0000-;12-out_owner_id:0001-2;"));
            // Only one alert appears across the three saves, and it is the save success text.
            Assert.Equal(new[] { "保存成功" }, AlertMessages(output));
        }

        [Fact]
        public void AZonesGoodsMoveToAnEmptyPositionPickedFromEmptyOnes()
        {
            // The zone row is queried before the window opens. Checking it and opening position
            // detail loads the stock per position, and #empty_position is clicked with that row
            // selected.
            var output = Fresh("reply stock_zone_query [{`rec_id`:1,`stock_spec_id`:7,`zone_id`:2,`defect`:0}]", "open StockZoneQueryWindow",
                "check \"#stock_zone_list > tr[rec_id=1]\" on",
                "reply stock_detail_query_by_zone [{`rec_id`:5,`spec_id`:7,`warehouse_id`:1,`defect`:0,`position_no`:`A-1`}]", "menu #mnu_position_detail",
                "select #goods_position_stock_list > tr[rec_id=5]", "click #empty_position", "close", "close", "close");
            Clean(output);
            // The empty-position search carries the selected row's warehouse 1 and spec 7,
            // together with show_type 2.
            Assert.Contains("SERVER cfg_warehouse_position_select [\"12-warehouse_id:0001-1;07-spec_id:0001-7;09-show_type:0001-2\"]", output);
        }

        /// <summary>
        /// Unbound and UnboundStock are shared with the refused-save test below, which replays the
        /// same adjustment steps. The available number arrives as the string 5.0000.
        /// </summary>
        const string Unbound = "reply goods_spec_not_bind_pick_positon_query [{`rec_id`:7,`spec_no`:`S7`,`owner_id`:2,`available_num`:`5.0000`}]";
        const string UnboundStock = "reply stock_spec_select_mode_multi [{`spec_id`:7,`spec_no`:`S7`,`num`:0,`available_num`:5,`position_id`:3,`batch_id`:0,`expire_date`:``,`defect`:0,`unit_ratio`:0}]";

        [Fact]
        public void AnAdjustmentOfGoodsWithoutPickPositionListsThemForTheOwnerAndWarehouse()
        {
            var output = Fresh("open goodsNotBindPickPositionWindow", "set [qp=owner_id] 2", "set [qp=warehouse_id] 1", Unbound, "click #btn_search",
                "select #goods_list > tr[rec_id=7]", UnboundStock, "menu #mnu_add_adjust",
                "show #owner_id", "show #warehouse_id", "show #goods_list", "close", "close");
            Clean(output);
            // The selected goods row is staged as spec 7 with 0.0, and then the multi-mode stock
            // query is sent with 1.
            Assert.Contains("SERVER sys_import_tmp [\"[[7,0.0]]\"]", output);
            Assert.Contains("SERVER stock_spec_select_mode_multi [1]", output);
            Assert.Contains("SERVER cfg_warehouse_position_get_by_warehouse_type [1,1]", output);
            // Owner 2 from the query fields, and spec 7 with position 3 from the stock reply,
            // reach the adjustment window's owner select and goods row.
            Assert.Contains("<option value=\"2\" state=\"current checked\">", Screen(output, "<select id=\"owner_id\""));
            Assert.Matches("<tr data-spec_id=\"7\"[^>]* data-position_id=\"3\"", Screen(output, "<table id=\"goods_list\" fixedrows=\"1\" multiple"));
        }

        [Fact]
        public void RefusedTransferAndMoveOrderSavesListTheServersErrors()
        {
            // A transfer of owner 2's goods from warehouse 1 to warehouse 4 is saved twice, and
            // the second save gets a refused insert. An adjustment is then built as in the test
            // above, with quantity 2 and target position 4, and it is refused as well.
            var output = Fresh("open StockTransferWindow", "set #mode 0", "set #owner_id 2", "set #from_warehouse_id 1", "set #to_warehouse_id 4",
                "reply stock_spec_select_mode_spec [{`rec_id`:70,`spec_id`:7,`spec_no`:`S7`}]", "click #btn_add_spec", "dblclick #goods_list > tr[rec_id=70]",
                "reply stock_spec_select_mode_multi [{`spec_id`:7,`spec_no`:`S7`,`num`:1,`stock_num`:5,`position_id`:3,`batch_id`:0,`expire_date`:``,`defect`:0,`unit_ratio`:0}]",
                "click #btn_save", "reply stock_transfer_insert {`code`:1,`transfer_id`:3,`rec_id`:7,`error`:`库存不足`}", "click #btn_save",
                "show #error_list", "close", "close",
                "open goodsNotBindPickPositionWindow", "set [qp=owner_id] 2", "set [qp=warehouse_id] 1", Unbound, "click #btn_search",
                "select #goods_list > tr[rec_id=7]", UnboundStock, "menu #mnu_add_adjust",
                "set \"#goods_list > tr[rec_id=0] [field=num]\" 2", "set \"#goods_list > tr[rec_id=0] [field=to_position]\" 4",
                "reply stock_position_adjust_insert {`code`:1,`adjust_id`:5,`error`:`目标货位不存在`}", "click #btn_save",
                "show #error_list", "close", "close", "close");
            Clean(output);
            // Both error tables are shown, the transfer's first. The transfer row takes the
            // reply's rec_id 7 and the adjustment row takes its adjust_id 5; in each, the server's
            // error text is the only cell.
            var lists = output.Where(l => l.StartsWith("<table id=\"error_list\"")).ToArray();
            Assert.Equal(2, lists.Length);
            Assert.Contains("<tr rec_id=\"7\"><td field=\"error\" first=\"\">库存不足</td></tr>", lists[0]);
            Assert.Contains("<tr rec_id=\"5\"><td field=\"error\" first=\"\">目标货位不存在</td></tr>", lists[1]);
        }

        [Fact]
        public void AScaleSetUpAgainStillWeighsInKilograms()
        {
            // The scale is set up again, with port 2 and device type 0, before any reading is
            // taken.
            var output = Fresh("open GoodsWeightingWindow", "click #btn_set_electronic", "set #com_port 2", "set #device_type 0", "click #btn_save",
                "weigh 1250", "show #edt_weight", "close");
            Clean(output);
            // A raw reading of 1250 shows as 1.25, that is 1250 / 1000, in kilograms.
            Assert.Contains("<input id=\"edt_weight\" value=\"1.25\">", output);
        }

        [Fact]
        public void AMoveQuantityTypedAsNoNumberYetCountsAsNone()
        {
            // The window gets one row of arguments: spec 7, a packed string in the same
            // length-prefixed form, and 3.
            var args = new System.Collections.Generic.List<object> { new object[] { 7, "11-expire_date:0019-0000-00-00 00:00:00;08-batch_id:0001-0;06-defect:0001-0", 3 } };
            // The stock query reply comes before the class name, so it answers the window's load.
            var output = RunWith("reply stock_zone_query_new_query [{`rec_id`:5,`spec_id`:7,`owner_id`:2,`warehouse_id`:1,`spec_no`:`S7`,`stock_num`:9,`from_position`:3}]",
                "StockZoneQueryNewOrderWindow", args,
                "set \"#goods_list > tr[rec_id=5] [field=num]\" -", "show \"#goods_list > tr[rec_id=5]\"", "close");
            Clean(output);
            // A quantity of just "-" leaves row 5 white, the same as an untyped quantity.
            Assert.Contains("style=\"background: white\"", Screen(output, "<tr rec_id=\"5\""));
        }
    }
}
