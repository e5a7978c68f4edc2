/*
 * Drives the warehouse client's non-sales stock-out windows through scripted steps and checks the
 * server calls, alerts, confirmations, dialog titles, closes and rendered markup that come out.
 * Each test builds a script of open, set, click, check, menu and reply steps with Lines or
 * RunWith. A canned reply is placed ahead of the action that makes the matching call. The
 * assertions then match output lines by prefix such as SERVER, ALERT, CONFIRM, TITLE, CLOSE or
 * EXPORT. Many request payloads use one field encoding, key length, key, colon, four-digit value
 * length, dash and value, so OUT1 under other_out_no becomes 12-other_out_no:0004-OUT1. The class
 * joins the xUnit "host" collection, so its tests never run in parallel with other tests in that
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Non-sales stock-out: other stock-out orders (entry, management, picker, detail export),
    /// stock-out order entry and management, the order pickers, pick orders and collect areas,
    /// inspection, print status, and the stock-out fee policy editor.
    /// </summary>
    [Collection("host")]
    public class StockoutOrdersTests
    {
        // ---- other stock-out orders ----

        [Fact]
        public void OtherStockoutEntryAddsPickedGoodsAndSavesTheOrderWithItsLines()
        {
            // Owner 2 and warehouse 1 are set before the picker opens, because the picker query is
            // built from them. The picked row arrives with num 2 and unit_ratio 4. The first save
            // is made with no order number, and only the save after the edit produces the insert.
            // The line's num is then set to 8.
            var output = Lines("reply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]", "reply sys_goods_owner_list [{`owner_id`:2,`owner_name`:`O2`}]", "open OtherStockoutNewWindow",
                "set #owner_id 2", "set #warehouse_id 1",
                "reply stock_spec_select_mode_expire [{`rec_id`:51,`spec_no`:`S51`,`spec_id`:51,`batch_id`:0,`expire_date`:``,`defect`:0}]",
                "click #btn_add_spec",
                "check `#goods_list>tr[rec_id=51]` on", "menu #mnu_select",
                "reply stock_spec_select_mode_multi [{`spec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`,`batch_id`:0,`expire_date`:``,`defect`:0,`unit_ratio`:4,`num`:2}]",
                "click #btn_save",
                "set `#goods_list > tr[data-spec_id=51] edit[field=num]` 8",
                "set `#basic_info [field=other_out_no]` OUT1",
                "reply stock_other_out_insert {`code`:0,`otherout_id`:12}",
                "click #btn_save", "show #goods_list", "close");
            // Every assertion below reads the same output array, in the order the steps produced
            // it.
            Clean(output, "NO VIEW");
            // The picker gets the owner and warehouse chosen here; its choice is staged first.
            Assert.Contains("SERVER goods_brand_select_byowner [2]", output);
            // The checked picker row rec_id 51 is staged as [51,1.0] before the multi-select call.
            // The pinned argument 3 of that call is compared as it stands.
            Assert.Contains("SERVER sys_import_tmp [\"[[51,1.0]]\"]", output);
            Assert.Contains("SERVER stock_spec_select_mode_multi [3]", output);
            // sys_import_tmp is called twice, once for the picker choice and once for the order
            // lines, so the last call is the one that carries the lines.
            var staged = Array.FindLastIndex(output, l => l.StartsWith("SERVER sys_import_tmp"));
            // The edited quantity 8 goes out as 03-num:0001-8: the key num has 3 characters and
            // the value 8 has 1. Empty fields such as remark still appear, with length 0000.
            Assert.Equal("SERVER sys_import_tmp [\"[[51,\\\"03-num:0001-8;06-remark:0000-;07-spec_id:0002-51;06-defect:0001-0;08-batch_id:0001-0;11-expire_date:0000-\\\",1]]\"]", output[staged]);
            // The insert must follow the staged lines at once (staged + 1), and this is a plain
            // save, so is_submit is 0. other_out_no OUT1 has 4 characters, which gives 0004.
            Assert.Equal("SERVER stock_other_out_insert [\"12-warehouse_id:0001-1;08-owner_id:0001-2;12-other_out_no:0004-OUT1;06-remark:0000-;09-is_submit:0001-0\"]", output[staged + 1]);
            // Success is reported through an alert and not through a server error list.
            Assert.Contains("ALERT 仓储管理系统: 保存成功", output);
            // Saved: the list is emptied and the window locked until reset.
            Assert.DoesNotContain("data-spec_id", HostFixture.Screen(output, "<table id=\"goods_list\""));
        }

        /// <summary>
        /// Several script steps are packed into one string separated by newlines and passed as a
        /// single step argument. This picks S51 with num 2 and S52 with num 5, both with unit_ratio
        /// 1.
        /// </summary>
        const string TwoGoodsPicked = "reply stock_spec_select_mode_expire [{`rec_id`:51,`spec_no`:`S51`,`spec_id`:51,`batch_id`:0,`expire_date`:``,`defect`:0},{`rec_id`:52,`spec_no`:`S52`,`spec_id`:52,`batch_id`:0,`expire_date`:``,`defect`:0}]\n" +
            "click #btn_add_spec\ncheck `#goods_list>tr[rec_id=51]` on\ncheck `#goods_list>tr[rec_id=52]` on\nmenu #mnu_select\n" +
            "reply stock_spec_select_mode_multi [{`spec_id`:51,`spec_no`:`S51`,`batch_id`:0,`expire_date`:``,`defect`:0,`unit_ratio`:1,`num`:2},{`spec_id`:52,`spec_no`:`S52`,`batch_id`:0,`expire_date`:``,`defect`:0,`unit_ratio`:1,`num`:5}]\n" +
            "click #btn_save";

        /// <summary>
        /// Apply-all takes its value from the quantity cell that lost focus last, not from the cell
        /// that holds the focus now.
        /// </summary>
        [Fact]
        public void OtherStockoutAppliesTheCellLastLeftToAllRows()
        {
            // The focus moves from row 51 to row 52, so row 51's cell, holding 2, is the one last
            // left. Row 52 still holds 5 at this point.
            var output = Lines("reply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]", "reply sys_goods_owner_list [{`owner_id`:2,`owner_name`:`O2`}]", "open OtherStockoutNewWindow",
                "set #owner_id 2", "set #warehouse_id 1", TwoGoodsPicked,
                "focus `#goods_list > tr[data-spec_id=51] edit[field=num]`", "focus `#goods_list > tr[data-spec_id=52] edit[field=num]`",
                "click #btn_apply_all", "show #goods_list", "close");
            Clean(output);
            // Both rows must now read 2, so the pattern matches twice. If row 52's 5 had been
            // applied, it would match zero times.
            Assert.Equal(2, Regex.Matches(Screen(output, "<table id=\"goods_list\""), "field=\"num\" filter=\"number\" value=\"2\"").Count);
        }

        /// <summary>
        /// A failed insert must not leave its returned id behind to turn a later save into an
        /// update.
        /// </summary>
        [Fact]
        public void OtherStockoutClearedAfterAServerIdDeletesItsRows()
        {
            // The insert reply has code 1, a failure, even though it carries otherout_id 12. The
            // close dismisses the error window. Clear then empties the rows before the second
            // save.
            var output = Lines("reply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]", "reply sys_goods_owner_list [{`owner_id`:2,`owner_name`:`O2`}]", "open OtherStockoutNewWindow",
                "set #owner_id 2", "set #warehouse_id 1", TwoGoodsPicked,
                "reply stock_other_out_insert {`code`:1,`otherout_id`:12,`rec_id`:0,`error`:`库存不足`}", "click #btn_save", "close",
                "click #btn_clear", "click #btn_save", "close");
            // The second save stops at the empty-goods check. Earlier alerts, if any, are ignored
            // by taking only the last one.
            Assert.Equal("ALERT 仓储管理系统: 请选择移位货品", Alerts(output).Last());
            // Joining the lines lets one substring check catch an update call with any arguments.
            Assert.DoesNotContain("SERVER stock_other_out_update", string.Join("\n", output));
        }

        /// <summary>
        /// Submit is refused twice before anything reaches the server: first with no goods, then
        /// with a line whose num is 0. Only the third submit, with num 3, sends the insert, and the
        /// server rejects it.
        /// </summary>
        [Fact]
        public void OtherStockoutEntryNeedsGoodsAPositiveQuantityAndAcceptsNoServerError()
        {
            var output = Lines("reply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]", "reply sys_goods_owner_list [{`owner_id`:2,`owner_name`:`O2`}]", "open OtherStockoutNewWindow", "set #owner_id 2", "set #warehouse_id 1",
                "click #btn_submit",
                "reply stock_spec_select_mode_expire [{`rec_id`:51,`spec_no`:`S51`,`spec_id`:51,`batch_id`:0,`expire_date`:``,`defect`:0}]",
                "click #btn_add_spec", "check `#goods_list>tr[rec_id=51]` on", "menu #mnu_select",
                "reply stock_spec_select_mode_multi [{`spec_id`:51,`spec_no`:`S51`,`batch_id`:0,`expire_date`:``,`defect`:0,`unit_ratio`:4,`num`:0}]",
                "click #btn_save",
                "click #btn_submit",
                "set `#goods_list > tr[data-spec_id=51] edit[field=num]` 3",
                "reply stock_other_out_insert {`code`:1,`otherout_id`:13,`rec_id`:0,`error`:`库存不足`}",
                "click #btn_submit", "show #error_list", "close", "close");
            // Exactly two alerts, in this order: the empty-goods refusal, then the zero-quantity
            // refusal. The server's stock error does not become an alert.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择移位货品", "ALERT 仓储管理系统: 数量必须大于零" }, Alerts(output));
            // One insert call proves that the two refused submits made no server call.
            Assert.Single(output, l => l.StartsWith("SERVER stock_other_out_insert"));
            // A server rejection on submit opens an error list window under this title, showing
            // the reply's error text.
            Assert.Contains("TITLE 提交业务出库单失败", output);
            Assert.Contains("库存不足", HostFixture.Screen(output, "<table id=\"error_list\""));
        }

        /// <summary>
        /// Selecting a row loads its detail and note count. Check, deliver and cancel each act on
        /// the selected order, and cancel first asks for a reason.
        /// </summary>
        [Fact]
        public void OtherStockoutListChecksDeliversAndCancelsTheCheckedOrderWithAReason()
        {
            // The list reply carries note_count 1, which must show in the note counter once row 4
            // is selected.
            var output = Lines("reply stock_other_out_order_query [{`rec_id`:4,`other_out_sys_no`:`QT4`,`status`:20,`note_count`:1}]",
                "open OtherStockoutQueryWindow",
                "select `#otherout_order_list > tr[rec_id=4]`",
                "show #note_count",
                "reply stock_other_out_order_check [{`rec_id`:4,`order_no`:`QT4`,`error`:`库存不足`}]",
                "click #btn_check", "show #error_list", "close",
                "click #btn_deliver",
                "reply cfg_oper_reason_get_by_class [{`rec_id`:3,`title`:`不要了`}]",
                "click #btn_close", "set #sel_item 3", "click #btn_save",
                "close");
            // The check reply's error row is shown in an error list and is not raised as an alert.
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stock_other_out_detail_get [4]", output);
            Assert.Equal("<span id=\"note_count\">1</span>", HostFixture.Screen(output, "<span id=\"note_count\""));
            // The check sends the order id as a string, "4", while the detail read sends the
            // number 4.
            Assert.Contains("SERVER stock_other_out_order_check [\"4\"]", output);
            Assert.Contains("库存不足", HostFixture.Screen(output, "<table id=\"error_list\""));
            // Deliver is sent with no arguments, so the order it acts on reaches the server only
            // through the staging call counted below.
            Assert.Contains("SERVER other_stockout_order_deliver []", output);
            Assert.Contains("ALERT 仓储管理系统: 递交成功", output);
            // The checked ids are staged, then the reason picked in the dialog goes with the cancel.
            Assert.Contains("SERVER cfg_oper_reason_get_by_class [5]", output);
            // The cancel carries 3, the rec_id of the reason chosen in #sel_item. The class 5 sent
            // for the reason list is pinned as it stands.
            Assert.Contains("SERVER other_stockout_order_cancel [3]", output);
            Assert.Contains("ALERT 仓储管理系统: 取消成功", output);
            // Check, deliver and cancel each stage the selection once, which makes three. A fourth
            // staging call, or a missing one, fails here.
            Assert.Equal(3, output.Count(l => l == "SERVER stock_other_out_order_cur_select []"));
        }

        /// <summary>
        /// The detail window reads three settings when it opens, queries at once with only the
        /// detail flag, and adds the number filter after Search.
        /// </summary>
        [Fact]
        public void OtherStockoutDetailExportSearchesLineRows()
        {
            // Search is clicked after the number is typed, so the second query carries the filter.
            var output = Lines("open OtherOutOrderDetailWindow", "set [qp=other_out_no] QT4", "click #btn_search", "close");
            Clean(output, "NO VIEW");
            // The count counts all three setting reads together, so it catches a missing read or a
            // repeated one.
            Assert.Equal(3, output.Count(l => l == "SERVER sys_setting_get [\"other_out_prop1\"]" || l == "SERVER sys_setting_get [\"other_out_prop2\"]" || l == "SERVER sys_setting_get [\"other_out_prop3\"]"));
            Assert.Contains("SERVER stock_other_out_order_detail_query [\"09-is_detail:0001-1\"]", output);
            // other_out_no has 12 characters and QT4 has 3, which gives 12-other_out_no:0003-QT4
            // after the detail flag.
            Assert.Contains("SERVER stock_other_out_order_detail_query [\"09-is_detail:0001-1;12-other_out_no:0003-QT4\"]", output);
        }

        // ---- stock-out order entry and list ----

        const string OtherOut12 = "reply stock_other_out_order_query [{`rec_id`:12,`other_out_sys_no`:`QT12`,`other_out_no`:`B12`,`owner_id`:2,`warehouse_id`:1,`logistics_id`:3,`post_fee`:`5.0`,`remark`:`r`,`modified`:`2026-12-01`}]";

        /// <summary>
        /// Type 8 ties the stock-out order to an other stock-out order. The order is chosen in a
        /// picker, its planned quantities are copied into num, and it is submitted after a
        /// duplicate warning.
        /// </summary>
        [Fact]
        public void StockoutEntryTakesTheSourceOrderCopiesThePlannedQuantitiesAndSubmits()
        {
            // OtherOut12 supplies the picker's list. Double-clicking row 12 loads its lines with
            // expect_num 3, num 0 and unit_ratio 3. Submit gets back an existing stockout_id 29
            // for the same source, which is what raises the confirmation.
            var output = Lines("reply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]", "reply sys_goods_owner_list [{`owner_id`:2,`owner_name`:`O2`}]", "reply cfg_logistics_list [{`logistics_id`:3,`logistics_name`:`SF`}]", "open StockOutNewWindow",
                "set #stock_out_type 8",
                OtherOut12, "click #btn_select_order",
                "reply stockout_order_by_otherout [{`rec_id`:0,`spec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`,`expect_num`:3,`num`:0,`unit_ratio`:3,`src_order_detail_id`:8}]",
                "dblclick `#otherout_order_list > tr[rec_id=12]`",
                "click #btn_copy_num", "show #goods_list",
                "reply stockout_order_by_src_order_no [{`stockout_id`:29}]",
                "reply stockout_order_unsales_insert {`stockout_id`:30}",
                "click #btn_submit", "close");
            Clean(output, "NO VIEW");
            // The source order picker lists other stock-out orders waiting to go out.
            Assert.Contains("SERVER stock_other_out_order_query [\"14-default_status:0005-40,50\"]", output);
            // The lines are requested with the warehouse, order and owner of the chosen source row
            // (1, 12 and 2).
            Assert.Contains("SERVER stockout_order_by_otherout [{\"warehouse_id\":1,\"other_out_id\":12,\"owner_id\":2}]", output);
            var list = HostFixture.Screen(output, "<table id=\"goods_list\"");
            // Copying sets num to the planned 3. box_num is num divided by unit_ratio: 3 / 3 = 1,
            // shown to four places as 1.0000.
            Assert.Contains("<td field=\"num\">3</td><td field=\"box_num\">1.0000</td>", list);
            // An order already made from this source asks first (answered yes).
            Assert.Contains("CONFIRM 此业务单据已存在出库单，是否继续？ -> yes", output);
            // The staged lines are expected just before the insert, so insert - 1 is checked
            // against them.
            var insert = Array.FindIndex(output, l => l.StartsWith("SERVER stockout_order_unsales_insert"));
            // The copied num 3 and box_num 1.0000 (6 characters, hence 0006) are staged for the
            // one line.
            Assert.Equal("SERVER sys_import_tmp [\"[[0,\\\"07-spec_no:0003-S51;10-goods_name:0003-Tea;10-expect_num:0001-3;09-stock_num:0000-;03-num:0001-3;07-box_num:0006-1.0000;11-position_id:0000-;06-remark:0000-;07-spec_id:0002-51\\\",0]]\"]", output[insert - 1]);
            // The header maps source fields: src_order_no takes the sys number QT12, src_oms_no
            // takes other_out_no B12, and post_cost takes post_fee 5.0. The trailing true comes
            // from Submit.
            Assert.Equal("SERVER stockout_order_unsales_insert [\"12-src_order_no:0004-QT12;12-src_order_id:0002-12;10-src_oms_no:0003-B12;12-warehouse_id:0001-1;08-owner_id:0001-2;12-logistics_id:0001-3;12-logistics_no:0000-;09-post_cost:0003-5.0;07-flag_id:0001-0;06-remark:0001-r\",true]", output[insert]);
            Assert.Contains("ALERT 仓储管理系统: 提交成功", output);
        }

        /// <summary>
        /// Selecting a source or adding goods needs a stock-out type first. Submit is refused while
        /// a line's quantity is 0.
        /// </summary>
        [Fact]
        public void StockoutEntryNeedsATypeASourceOrderAndNonZeroQuantities()
        {
            // With type 0, both the source picker and add-goods are tried. Then a real source with
            // num 0 is chosen and submitted.
            var output = Lines("open StockOutNewWindow", "set #stock_out_type 0",
                "click #btn_select_order", "click #btn_add_spec",
                "set #stock_out_type 8", OtherOut12, "click #btn_select_order",
                "reply stockout_order_by_otherout [{`rec_id`:0,`spec_id`:51,`spec_no`:`S51`,`expect_num`:3,`num`:0,`unit_ratio`:3}]",
                "dblclick `#otherout_order_list > tr[rec_id=12]`",
                "click #btn_submit", "close");
            Clean(output, "NO VIEW");
            // The two clicks made with type 0 give the first two alerts, and the zero quantity
            // gives the third.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请先选择出库类型", "ALERT 仓储管理系统: 选择要出库的单据", "ALERT 仓储管理系统: 出库数量不能为0" }, Alerts(output));
            // No refusal may reach the insert.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stockout_order_unsales_insert"));
        }

        /// <summary>
        /// With type 10, goods come from barcode scans. An unknown barcode is refused, and a
        /// repeated barcode adds to the same line.
        /// </summary>
        [Fact]
        public void StockoutEntryOfOtherKindScansGoodsIntoTheListAndAddsUpRepeats()
        {
            // The spec reply is queued once only, because the second scan of the same barcode must
            // reuse the row already in the list.
            const string Spec51 = "reply goods_spec_stockout_select {`spec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`,`unit_ratio`:2,`stock_num`:9,`defect`:0}";
            // 690009 gets an empty lookup. 690001 maps to spec 51 with 2 pieces per scan. The line
            // is deleted at the end to check the total drops.
            var output = Lines("reply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]", "reply sys_goods_owner_list [{`owner_id`:2,`owner_name`:`O2`}]", "open StockOutNewWindow", "set #stock_out_type 10",
                "set #owner_list 2", "set #warehouse_list 1",
                "set #edt_barcode 690009", "reply goods_barcode_get_by_barcode []", "click #btn_barcode",
                "set #edt_barcode 690001", "reply goods_barcode_get_by_barcode [{`spec_id`:51,`num`:2}]", Spec51, "click #btn_barcode",
                "set #edt_barcode 690001", "reply goods_barcode_get_by_barcode [{`spec_id`:51,`num`:2}]", "click #btn_barcode",
                "show `#goods_list > tr[data-spec_id='51']`", "show #goods_count",
                "select `#goods_list > tr[data-spec_id='51']`", "click #btn_delete", "show #goods_count",
                "close");
            Clean(output, "NO VIEW");
            // Only the empty lookup raises an alert.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 没找到该条码对应的货品" }, Alerts(output));
            // The spec is read once, with owner 2, warehouse 1, spec 51 and defect 0. The repeat
            // scan makes no second read.
            Assert.Single(output, l => l == "SERVER goods_spec_stockout_select [{\"owner_id\":2,\"warehouse_id\":1,\"spec_id\":51,\"defect\":0}]");
            var row = HostFixture.Screen(output, "<tr data-spec_id=\"51\"");
            // Two scans of 2 give num 4. box_num = 4 / unit_ratio 2 = 2.0000.
            Assert.Contains("<td field=\"num\" filter=\"number\">4.0000</td><td field=\"box_num\" filter=\"number\" not_used=\"\">2.0000</td>", row);
            // The goods counter shows 4.0000 after the scans and 0.0000 after the line is deleted.
            Assert.Equal(new[] { "<span id=\"goods_count\">4.0000</span>", "<span id=\"goods_count\">0.0000</span>" }, output.Where(l => l.StartsWith("<span id=\"goods_count\"")).ToArray());
        }

        /// <summary>
        /// Every action but the first is made with order 30 selected. The first uncheck, made with
        /// nothing selected, is refused with an alert.
        /// </summary>
        [Fact]
        public void StockoutListRunsItsActionsOnTheCheckedOrder()
        {
            // This local constant hides the class-level Order30 inside this method only.
            const string Order30 = "reply stockout_order_unsales_query [{`rec_id`:30,`stockout_no`:`CK30`,`src_order_type`:8,`src_order_id`:12}]";
            // The menu item with value 1 drives the sync change. Opening the log tab and the edit
            // menu come last, and Order30 is queued again for the edit.
            var output = Lines(Order30, "open StockOutQueryWindow",
                "click #btn_uncheck",
                "select `#stockout_order_list > tr[rec_id=30]`",
                "click #btn_uncheck", "click #btn_order_can", "menu #mnu_stockout_consign", "menu #mnu_stockout_submit",
                "menu `#mnu_chg_sync > li[value='1']`",
                "reply stock_inout_log_get_by_stock [{`rec_id`:1,`operator_name`:`amy`,`message`:`审核`}]",
                "select `#bottom_tabs .strip > [panel=stockout_order_log]`",
                Order30, "menu #mnu_stockout_edit",
                "close");
            Clean(output, "NO VIEW");
            // The only alert is the refusal of the uncheck made with nothing selected.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择要反审核的出库单" }, Alerts(output));
            Assert.Contains("SERVER stockout_check_unsales_writeoff [\"30\"]", output);
            Assert.Contains("SERVER stockout_check_unsales_cancel [\"30\"]", output);
            // Consign sends the id as a string, followed by two zeros that are pinned as they
            // stand.
            Assert.Contains("SERVER stockout_consign_unsales [\"30\",0,0]", output);
            Assert.Contains("SERVER stockout_order_submit [\"30\"]", output);
            // The first argument 1 is the value of the chosen menu item. The 2 is pinned as it
            // stands.
            Assert.Contains("SERVER stockout_order_chg_sync [1,2]", output);
            // The log tab is read by source order and stock-out order.
            Assert.Contains("SERVER stock_inout_log_get_by_stock [12,30,2]", output);
            Assert.Contains("SERVER stockout_order_edit [\"30\"]", output);
            // Five staging calls are pinned across the actions, so one extra or one fewer fails.
            Assert.Equal(5, output.Count(l => l == "SERVER stockout_order_cur_select []"));
        }

        /// <summary>
        /// Opening the list with a counter's parameters filters it. Double-clicking a row opens the
        /// entry window on that order, and Save there sends an update and closes with result 1.
        /// </summary>
        [Fact]
        public void StockoutListChecksAndOpensTheOrderForEditing()
        {
            // The check reply returns an error row for order 30, shown in a titled error window.
            // The two stockout_order_unsales_get replies queued before Save serve the reads that
            // Save makes.
            var output = Lines("reply stockout_order_unsales_query [{`rec_id`:30,`stockout_no`:`CK30`,`src_order_type`:8,`src_order_id`:12,`note_count`:0}]",
                "open StockOutQueryWindow {`name`:`other_stockout_check_count`,`owner_id`:2,`warehouse_id`:1}",
                "select `#stockout_order_list > tr[rec_id=30]`",
                "reply stockout_check_unsales [{`rec_id`:30,`stockout_no`:`CK30`,`error`:`库存不足`}]",
                "click #btn_check", "close",
                "reply stockout_order_unsales_get {`stockout_id`:30,`owner_id`:2,`warehouse_id`:1,`status`:48,`src_order_type`:8,`goods_count`:3,`src_order_no`:`QT12`}",
                "reply stockout_order_detail_new_get_by_stockoutid [{`rec_id`:81,`spec_id`:51,`spec_no`:`S51`,`num`:3}]",
                "dblclick `#stockout_order_list > tr[rec_id=30]`",
                "show #goods_list",
                "reply stockout_order_unsales_get {`stockout_id`:30,`owner_id`:2,`warehouse_id`:1,`status`:48,`src_order_type`:8,`goods_count`:3}",
                "reply stockout_order_unsales_get {`stockout_id`:30,`stockout_no`:`CK30`,`status`:48}",
                "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // Opened from the dashboard counter: other stock-outs waiting to be checked.
            Assert.Contains("SERVER stockout_order_unsales_query [\"12-warehouse_id:0001-1;08-owner_id:0001-2;14-src_order_type:0001-8;06-status:0002-50\"]", output);
            // The check sends the id as a string, then two zeros pinned as they stand.
            Assert.Contains("SERVER stockout_check_unsales [\"30\",0,0]", output);
            Assert.Contains("TITLE 非销售出库单审核错误列表", output);
            // The entry window loads the order being edited and saves it as an update.
            Assert.Contains("SERVER stockout_order_unsales_get [30]", output);
            // The detail read is keyed by the loaded order's warehouse 1, id 30 and owner 2.
            Assert.Contains("SERVER stockout_order_detail_new_get_by_stockoutid [{\"warehouse_id\":1,\"stockout_id\":30,\"owner_id\":2}]", output);
            Assert.Contains("<tr rec_id=\"81\"", HostFixture.Screen(output, "<table id=\"goods_list\""));
            // The existing id 30 leads to an update, not an insert, and its encoded fields are not
            // pinned beyond the opening quote.
            Assert.Contains(output, l => l.StartsWith("SERVER stockout_order_unsales_update [30,\""));
            Assert.Contains("ALERT 仓储管理系统: 保存成功", output);
            // The entry window closes with result 1 after a successful save.
            Assert.Contains("CLOSE StockOutNewWindow 1", output);
        }

        /// <summary>
        /// Each picker gets a dictionary from the caller, reads its filter from it, and writes the
        /// chosen order's fields back into it.
        /// </summary>
        [Fact]
        public void StockoutPickersHandTheChosenOrderBackToTheCaller()
        {
            // Type 3 becomes the src_order_type filter of the query.
            var unsales = new Dictionary<string, object> { { "type", 3 } };
            var output = RunWith("StockOutOrderSelectWindow", unsales,
                "reply stockout_order_unsales_query [{`rec_id`:30,`stockout_no`:`CK30`,`src_order_no`:`PD3`,`src_oms_no`:``,`owner_id`:2,`warehouse_id`:1,`logistics_id`:0,`logistics_no`:``,`remark`:`r`}]",
                "click #btn_search", "select `#stockout_order_list > tr[rec_id=30]`", "click #btn_ok");
            Clean(output, "NO VIEW");
            // The status filter 55 is added beside the type.
            Assert.Contains("SERVER stockout_order_unsales_query [\"14-src_order_type:0001-3;06-status:0002-55\"]", output);
            // Assert.Equal compares boxed values here, so orderId must be stored as a long (30L)
            // while ownerId below must be an int. The same number of another type would fail.
            Assert.Equal(30L, unsales["orderId"]);
            Assert.Equal("CK30", unsales["stockoutNo"]);
            Assert.Equal(2, unsales["ownerId"]);

            // The sales picker's filter is the status list [55] together with lock 1.
            var sales = new Dictionary<string, object> { { "status", new List<int> { 55 } }, { "lock", 1 } };
            // Selecting row 40 loads its detail lines. The double-click returns the row.
            output = RunWith("StockOutSalesOrderSelectWindow", sales,
                "reply stockout_order_sales_query_for_pack [{`rec_id`:40,`stockout_no`:`XS40`,`src_order_no`:`T40`,`owner_id`:2,`warehouse_id`:1,`remark`:``}]",
                "click #btn_search", "reply stockout_sales_detail_get [{`rec_id`:1,`spec_no`:`S1`,`num`:1}]",
                "select `#stockout_sales_order_select_list > tr[rec_id=40]`", "dblclick `#stockout_sales_order_select_list > tr[rec_id=40]`");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockout_sales_detail_get [40]", output);
            Assert.Equal(40L, sales["orderId"]);
            // orderNo takes the row's src_order_no T40, not its stockout_no XS40.
            Assert.Equal("T40", sales["orderNo"]);

            // A list of types is sent joined with commas: [2, 3] becomes "2,3", 3 characters, so
            // 0003.
            var settle = new Dictionary<string, object> { { "type", new List<int> { 2, 3 } } };
            output = RunWith("StockoutOrderSelectWindow", settle,
                "reply stockout_unsales_order_select_query [{`rec_id`:30,`stockout_no`:`CK30`,`src_order_type`:2,`logistics_no`:`L1`,`goods_count`:3,`post_cost`:1}]",
                "click #btn_search", "dblclick `#order_list > tr[rec_id=30]`");
            Clean(output, "NO VIEW");
            // Several types are the non-sales orders; only sales orders carry buyer and address.
            Assert.Contains("SERVER stockout_unsales_order_select_query [\"14-src_order_type:0003-2,3\"]", output);
            // stockoutId is stored as a long, like orderId above.
            Assert.Equal(30L, settle["stockoutId"]);
            Assert.Equal(string.Empty, settle["buyerNick"]);
        }

        // ---- pick orders and collect areas ----

        const string Pick7 = "reply stockout_pick_query [{`rec_id`:7,`pick_id`:7,`pick_no`:`JH7`,`status`:30,`order_type`:2,`print_status`:0}]";

        /// <summary>
        /// Selecting a pick loads its detail. Finish reports errors in a titled window. Revoke
        /// succeeds on the status-30 pick. Export writes the detail rows to the file chosen in the
        /// file step.
        /// </summary>
        [Fact]
        public void PickListFinishesRevokesAndExportsItsDetail()
        {
            // The file step supplies the save path before Export is clicked. The reply feeds one
            // detail row.
            var output = Lines(Pick7, "open StockOutPickQueryWindow",
                "select `#stockout_pick_list > tr[rec_id=7]`",
                "reply stockout_pick_finish [{`pick_id`:7,`pick_no`:`JH7`,`error`:`未拣完`}]",
                "click #btn_pick_finish", "close",
                "click #btn_revoke_pick",
                "reply stockout_pick_detail_export [{`rec_id`:1,`pick_no`:`JH7`,`spec_no`:`S1`,`position_no`:`A-1`,`num`:2}]",
                "click #btn_pick_export", "file " + Path.Combine(Path.GetTempPath(), "stockout-pick.csv"), "click #btn_export", "close",
                "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockout_pick_detail_by_pick_id [7]", output);
            Assert.Contains("SERVER stockout_pick_finish [\"7\"]", output);
            Assert.Contains("TITLE 拣货单拣货完成错误列表", output);
            Assert.Contains("SERVER stockout_pick_revoke [\"7\"]", output);
            Assert.Contains("ALERT 仓储管理系统: 撤销成功！", output);
            // The trailing 1 on the EXPORT line pins the exported count as it stands.
            Assert.Contains("EXPORT " + Path.Combine(Path.GetTempPath(), "stockout-pick.csv") + " 1", output);
            // The CSV holds a header line and one row, in the order pick number, spec number,
            // position and quantity.
            Assert.Equal(new[] { "拣货单号,商家编码,货位,数量", "JH7,S1,A-1,2" }, File.ReadAllLines(Path.Combine(Path.GetTempPath(), "stockout-pick.csv")));
        }

        /// <summary>
        /// Cancel needs a pick with status 20 and order_type 2, and revoke needs status 30, as row
        /// 7 in the test above shows. Each refusal is checked on a row that breaks one rule.
        /// </summary>
        [Fact]
        public void PickListCancelsOnlyWaitingSortingOrdersAndRevokesOnlyPickingOnes()
        {
            // Row 7 has status 30, row 8 has type 1, and row 9 alone has status 20 and type 2.
            var output = Lines("reply stockout_pick_query [{`rec_id`:7,`pick_id`:7,`status`:30,`order_type`:2},{`rec_id`:8,`pick_id`:8,`status`:20,`order_type`:1},{`rec_id`:9,`pick_id`:9,`status`:20,`order_type`:2}]",
                "open StockOutPickQueryWindow",
                "menu #mnu_stockout_pick_cancel",
                "select `#stockout_pick_list > tr[rec_id=7]`", "menu #mnu_stockout_pick_cancel",
                "select `#stockout_pick_list > tr[rec_id=8]`", "menu #mnu_stockout_pick_cancel", "click #btn_revoke_pick",
                "select `#stockout_pick_list > tr[rec_id=9]`", "menu #mnu_stockout_pick_cancel",
                "close");
            Clean(output, "NO VIEW");
            // The alerts, in order: nothing selected, row 7's status, row 8's type, row 8's
            // revoke, and finally row 9's success.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择拣货单", "ALERT 仓储管理系统: 只有待拣货的拣货单才能取消，请重新选择！",
                "ALERT 仓储管理系统: 取消拣货单只支持单据类型为分拣单的拣货单，请重新选择！", "ALERT 仓储管理系统: 只有拣货中的拣货单才可以撤销，请重新选择！",
                "ALERT 仓储管理系统: 取消成功！" }, Alerts(output));
            // Only row 9 reaches the server, once.
            Assert.Single(output, l => l.StartsWith("SERVER stockout_pick_cancel"));
            Assert.Contains("SERVER stockout_pick_cancel [\"9\"]", output);
        }

        /// <summary>
        /// Selecting an area loads its log. New opens an edit window that refuses an empty number,
        /// then inserts and closes with 1.
        /// </summary>
        [Fact]
        public void CollectAreaIsCreatedWithANumberAndItsLogShown()
        {
            // The first save in the edit window is made with the number still empty, and only the
            // second save, after A2 is typed, sends the insert.
            var output = Lines("reply stockout_collect_area_query [{`rec_id`:3,`collect_area_no`:`A1`}]",
                "open StockOutCollectAreaQueryWindow",
                "reply stockout_pick_log [{`rec_id`:1,`operator_name`:`amy`,`message`:`关联`}]",
                "select `#collect_area_list > tr[rec_id=3]`",
                "click #btn_new", "click #btn_save", "set #collect_area A2",
                "reply stockout_collect_area_insert {`affected_rows`:1,`insert_id`:4}",
                "click #btn_save",
                "close");
            Clean(output, "NO VIEW");
            // 3 is the selected area's rec_id. The 2 is pinned as it stands.
            Assert.Contains("SERVER stockout_pick_log [3,2]", output);
            Assert.Contains("TITLE 新建集货区", output);
            Assert.Contains("ALERT 仓储管理系统: 集货区编号不能为空", output);
            Assert.Contains(output, l => l.StartsWith("SERVER stockout_collect_area_insert [{\"collect_area_no\":\"A2\""));
            Assert.Contains("CLOSE StockOutCollectAreaEditWindow 1", output);
            // The list query with an empty filter is pinned at two calls, so one extra reload or
            // one missing reload fails the test.
            Assert.Equal(2, output.Count(l => l == "SERVER stockout_collect_area_query [\"\"]"));
        }

        // ---- inspection ----

        const string Order30 = "reply stockout_order_get {`stockout_id`:30,`stockout_no`:`CK30`,`consign_status`:0,`status`:55,`src_order_type`:8,`logistics_id`:3,`picker_id`:0,`owner_id`:2}";
        /// <summary>
        /// One line for spec 51 with num 2 and check_num 0, so two scans of one piece complete it.
        /// </summary>
        const string Lines30 = "reply stockout_order_detail_get [{`rec_id`:1,`spec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`,`num`:2,`check_num`:0,`is_not_need_examine`:0}]";
        /// <summary>
        /// Each scan of this barcode counts one piece of spec 51.
        /// </summary>
        const string Scan51 = "reply goods_barcode_get_by_barcode [{`spec_id`:51,`num`:1}]";

        /// <summary>
        /// The scan box first takes the order number, then goods barcodes. When the scanned count
        /// reaches the line's num, the order is examined.
        /// </summary>
        [Fact]
        public void InspectionScansTheOrderThenItsGoodsUntilTheCountsMatch()
        {
            // The mode is set to 2 before the order number is scanned. The first scan brings the
            // count to 1 of 2, and the second brings it to 2 of 2, which triggers the examine
            // reply queued with it.
            var output = Lines("open StockOutInspectionWindow",
                "set #control_list 2", "set #edt_scan_no CK30", Order30, Lines30, "click #btn_input_scan_no",
                "show #control_list",
                "set #edt_scan_no 690001", Scan51, "click #btn_input_scan_no", "show #txt_scan_goodscount",
                "set #edt_scan_no 690001", Scan51, "reply stockout_order_examine {`code`:0}", "click #btn_input_scan_no",
                "show #txt_error", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockout_order_get [\"CK30\"]", output);
            Assert.Contains("SERVER stockout_order_detail_get [30]", output);
            // After the order, the scan box takes goods barcodes of the order's owner.
            Assert.Contains("value=\"3\"", HostFixture.Screen(output, "<select id=\"control_list\""));
            // The barcode lookup carries the order's owner_id 2 next to the barcode.
            Assert.Contains("SERVER goods_barcode_get_by_barcode [2,\"690001\"]", output);
            Assert.Equal("<span id=\"txt_scan_goodscount\">1</span>", HostFixture.Screen(output, "<span id=\"txt_scan_goodscount\""));
            // Examine is sent for order 30 with two zeros pinned as they stand.
            Assert.Contains("SERVER stockout_order_examine [30,0,0]", output);
            Assert.Contains(">验货完成</span>", HostFixture.Screen(output, "<span id=\"txt_error\""));
        }

        /// <summary>
        /// An order is refused when its status is not 55 or when consign_status is already 1. A
        /// barcode of goods outside the order asks once to register a pick error.
        /// </summary>
        [Fact]
        public void InspectionRefusesOrdersNotWaitingAndRegistersAPickErrorForForeignGoods()
        {
            // CK31 has status 50 and CK32 has consign_status 1. CK30 is accepted, and then spec
            // 59, which is not in its lines, is scanned twice.
            var output = Lines("open StockOutInspectionWindow",
                "set #control_list 2", "set #edt_scan_no CK31",
                "reply stockout_order_get {`stockout_id`:31,`status`:50,`consign_status`:0,`src_order_type`:8}", "click #btn_input_scan_no",
                "set #edt_scan_no CK32",
                "reply stockout_order_get {`stockout_id`:32,`status`:55,`consign_status`:1,`src_order_type`:8}", "click #btn_input_scan_no",
                "set #edt_scan_no CK30", Order30, Lines30, "click #btn_input_scan_no",
                "set #edt_scan_no 690009", "reply goods_barcode_get_by_barcode [{`spec_id`:59,`num`:1}]", "click #btn_input_scan_no",
                "set #edt_scan_no 690009", "reply goods_barcode_get_by_barcode [{`spec_id`:59,`num`:1}]", "click #btn_input_scan_no",
                "close");
            Clean(output, "NO VIEW");
            // One alert each for CK31 and CK32. The foreign goods raise a confirmation, not an
            // alert.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 出库单号: CK31 状态错误,只有已审核的出库单才能出库验货!", "ALERT 仓储管理系统: 出库单号: CK32 已出库验货!" }, Alerts(output));
            // Goods not in the order: a pick error is registered once (confirmed), then only noted.
            Assert.Contains("CONFIRM 出库单不包含该货品,确定该出库单拣货出错吗？ -> yes", output);
            // Only one pick error call is made for the two foreign scans.
            Assert.Single(output, l => l == "SERVER stockout_sales_pick_error [30,0]");
        }

        /// <summary>
        /// A pick error needs an order. A picker_id on the order loads the picker's number. Save is
        /// refused while the counts are not matched, and hanging stores the ticked line.
        /// </summary>
        [Fact]
        public void InspectionTicksALineHangsTheOrderAndRegistersAPickError()
        {
            var output = Lines("open StockOutInspectionWindow",
                "click #btn_pick_error",
                "set #control_list 2", "set #edt_scan_no CK30",
                "reply stockout_order_get {`stockout_id`:30,`stockout_no`:`CK30`,`consign_status`:0,`status`:55,`src_order_type`:8,`logistics_id`:3,`picker_id`:5,`owner_id`:2}",
                "reply hr_employee_picker_get_by_id {`employee_id`:5,`employee_no`:`E5`}",
                "reply stockout_order_detail_get [{`rec_id`:1,`spec_id`:51,`spec_no`:`S51`,`num`:2,`check_num`:0,`is_not_need_examine`:0},{`rec_id`:2,`spec_id`:52,`spec_no`:`S52`,`num`:1,`check_num`:0,`is_not_need_examine`:0}]",
                "click #btn_input_scan_no", "show #edt_user_no_picker",
                "click #btn_pick_error",
                "check `#goods_list > tr[rec_id=1] [field=is_checkbox]` on",
                "click #btn_save",
                "click #btn_hang",
                "close");
            Clean(output, "NO VIEW");
            // The first alert is the pick error with no order. The second comes from Save while
            // the scanned counts do not match.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择出库单", "ALERT 仓储管理系统: 请确认出库数量正确!" }, Alerts(output));
            // The order's picker is shown by employee number.
            Assert.Equal("<span id=\"edt_user_no_picker\">工号:E5</span>", HostFixture.Screen(output, "<span id=\"edt_user_no_picker\""));
            Assert.Contains("CONFIRM 确定该出库单拣货出错吗？ -> yes", output);
            // The pick error is sent for order 30 with a 0 pinned as it stands.
            Assert.Contains("SERVER stockout_sales_pick_error [30,0]", output);
            // Hanging keeps the lines already counted in full (the ticked one) on the server.
            Assert.Equal(new[] { "SERVER stockout_order_detail_update [{\"stockout_id\":30,\"spec_id\":51,\"scan_type\":2}]" }, output.Where(l => l.StartsWith("SERVER stockout_order_detail_update")).ToArray());
            // Neither Save nor Hang examines the order.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stockout_order_examine"));
        }

        // ---- print status ----

        [Fact]
        public void PrintStatusDialogSetsTheLogisticsStatusOfTheOrders()
        {
            // The order ids are passed in as a list and sent joined as "3,4".
            var ids = new List<long> { 3, 4 };
            // OK is clicked once with nothing checked, which is refused, and again after logistics
            // status 1 is checked.
            var output = RunWith("StockUnSalesPrintStatusWindow", ids,
                "click #btn_ok", "check `[name=logistics_status][value='1']` on", "click #btn_ok");
            Clean(output, "NO VIEW");
            Assert.Equal(new[] { "ALERT 仓储管理系统: 至少要修改一种单据打印状态" }, Alerts(output));
            // The ids, the mask 16 and the chosen status 1 go in one call. The mask value is
            // compared as it stands.
            Assert.Contains("SERVER stockout_unsales_print_set [{\"ids\":\"3,4\",\"mask\":16,\"logistics_status\":1}]", output);
            // Closing with 1 must be the very last output line.
            Assert.Equal("CLOSE StockUnSalesPrintStatusWindow 1", output.Last());
        }

        // ---- stock-out fee policy ----

        [Fact]
        public void FeePolicyShowsTheStoredFormulaTriesItAndSavesIt()
        {
            // Policy 9 is loaded with charging_type 4 and a formula containing a comparison, a
            // product and a string. The backslash escapes the backticks around x inside the
            // script's own backtick quoting.
            var output = Lines("reply formula_template_list [{`rec_id`:3,`title`:`重量公式`}]",
                "reply owner_stockout_policy_get {`policy_name`:`P1`,`warehouse_id`:1,`owner_id`:2,`charging_type`:4,`formula`:`IF(weight > 1,weight * 2,\\`x\\`)`}",
                "reply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]", "reply sys_goods_owner_list [{`owner_id`:2,`owner_name`:`O2`}]", "open StockoutOwnerPolicyDetailWindow 9",
                "show #container",
                "reply owner_formula_imitate [{`rec_id`:1,`fee`:`3.0000`}]",
                "click #btn_formula_test", "show [field=stockout_fee]",
                "click #btn_save");
            Clean(output, "NO VIEW");
            // Each token is one div: the field weight shows a display label, numbers and strings
            // wrap their text, > is marked with sp and escaped as &gt;, and the caret div comes
            // first.
            Assert.Equal("<div id=\"container\"><div id=\"caret\"></div><div v=\"IF\">IF</div><div v=\"(\">(</div><div v=\"weight\">重量</div><div v=\">\" sp=\"\">&gt;</div><div v=\"num\"><text>1</text></div><div v=\",\">,</div><div v=\"weight\">重量</div><div v=\"*\">*</div><div v=\"num\"><text>2</text></div><div v=\",\">,</div><div v=\"str\"><text>x</text></div><div v=\")\">)</div></div>",
                HostFixture.Screen(output, "<div id=\"container\""));
            // Test run: one sample row is staged (1 goods type, 2 goods, weight 1.5, volume 0)
            // before the formula is tried.
            Assert.Contains("SERVER sys_import_tmp [\"[[1,\\\"16-goods_type_count:0001-1;11-goods_count:0001-2;06-weight:0003-1.5;06-volume:0001-0\\\",0]]\"]", output);
            // Rebuilt from tokens, the formula sends "weight*2" with no spaces, while the spaces
            // around > stay.
            Assert.Contains("SERVER owner_formula_imitate [\"IF(weight > 1,weight*2,\\\"x\\\")\"]", output);
            // The fee 3.0000 from the trial reply is written into the fee field.
            Assert.Contains("value=\"3.0000\"", HostFixture.Screen(output, "<input field=\"stockout_fee\""));
            // The rebuilt formula IF(weight > 1,weight*2,"x") is 27 characters, giving 0027.
            // policy_id 9 comes from the window's open argument.
            Assert.Contains("SERVER owner_stockout_policy_insert [\"11-policy_name:0002-P1;12-warehouse_id:0001-1;08-owner_id:0001-2;13-charging_type:0001-4;18-calc_weight_backup:0000-;10-trunc_mode:0000-;09-policy_id:0001-9;07-formula:0027-IF(weight > 1,weight*2,\\\"x\\\")\"]", output);
            Assert.Equal("CLOSE StockoutOwnerPolicyDetailWindow 1", output.Last());
        }

        /// <summary>
        /// In both the stock-out and the stock-in policy windows, a stored == must come back as a
        /// single token followed by the number, not as two = tokens.
        /// </summary>
        [Fact]
        public void FeePolicyFormulasReadAnEqualityBackAsOneToken()
        {
            // The stock-out window is opened and closed first, then the stock-in list is opened
            // and row 3 is double-clicked to open its policy.
            var output = Lines("reply formula_template_list []",
                "reply owner_stockout_policy_get {`policy_name`:`P1`,`warehouse_id`:1,`owner_id`:2,`charging_type`:4,`formula`:`IF(weight == 1,2,3)`}",
                "open StockoutOwnerPolicyDetailWindow 9", "show #container", "close",
                "reply owner_stockin_query [{`rec_id`:3,`policy_name`:`P3`,`formula`:`goods_count`}]", "open StockinOwnerPolicyWindow",
                "reply owner_stockin_policy_get {`policy_id`:3,`policy_name`:`P3`,`owner_id`:1,`warehouse_id`:2,`order_type`:2,`formula`:`IF(weight == 1,2,3)`}",
                "dblclick #stockin_policy_list>tr[rec_id=3]", "show #container", "close", "close");
            Clean(output, "NO VIEW");
            // Both containers must show the == token followed by the number 1.
            Assert.Equal(2, output.Count(l => l.StartsWith("<div id=\"container\"") && l.Contains("<div v=\"==\" sp=\"\">==</div><div v=\"num\"><text>1</text>")));
        }

        /// <summary>
        /// A new policy sends its intervals as staged lines. A formula test is refused when the
        /// formula is empty, and a template that cannot be parsed is refused.
        /// </summary>
        [Fact]
        public void FeePolicyIntervalsAreSentAsLinesAndAnEmptyOrBrokenFormulaIsRefused()
        {
            // Two intervals are added and the second is deleted, so one row is left, with end 5
            // and fee 2.5.
            var output = Lines("reply formula_template_list []",
                "open StockoutOwnerPolicyDetailWindow 0",
                "set `#policy_info [field=policy_name]` P2",
                "click .add_interval", "click .add_interval", "click `.tr > div:nth-child(2) .btn_delete`",
                "set `.tr > div [field=end_value]` 5", "set `.tr > div [field=fee]` 2.5",
                "click #btn_save");
            Clean(output, "NO VIEW");
            // Only the kept interval is staged: an empty start, end 5, and fee 2.5, whose 3
            // characters give 0003.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"11-start_value:0000-;09-end_value:0001-5;03-fee:0003-2.5;10-step_value:0000-;08-step_fee:0000-\\\",0]]\"]", output);
            // With no charging type chosen, the insert still goes out, with charging_type and
            // formula both empty.
            Assert.Contains(output, l => l.StartsWith("SERVER owner_stockout_policy_insert [\"11-policy_name:0002-P2;") && l.Contains("13-charging_type:0000-;") && l.EndsWith("07-formula:0000-\"]"));

            // Charging type 4 is set before an empty formula is tried. Then template 3 loads the
            // text "weight | 2".
            output = Lines("reply formula_template_list [{`rec_id`:3,`title`:`坏公式`}]",
                "open StockoutOwnerPolicyDetailWindow 0",
                "set `#policy_info [field=charging_type]` 4",
                "click #btn_formula_test",
                "reply cfg_user_data_get {`data`:`weight | 2`}", "set #template_list 3",
                "show #container", "close");
            Assert.Equal(new[] { "ALERT 仓储管理系统: 公式不能为空", "ALERT 仓储管理系统: 公式格式不正确" }, Alerts(output));
            // Neither refusal tries the formula on the server.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER owner_formula_imitate"));
            // Parsing stops at the lone '|': the tokens before it stay.
            Assert.Equal("<div id=\"container\" state=\"focus\"><div id=\"caret\"></div><div v=\"weight\">重量</div></div>", HostFixture.Screen(output, "<div id=\"container\""));
        }
    }
}
