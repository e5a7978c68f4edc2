/*
 * Drives the stock views through scripted steps and checks what the output records: server calls
 * with their arguments, screen markup, alerts, confirms and window closes. Each test hands Fresh a
 * list of steps in which every reply line sits ahead of the step whose server call it answers, so
 * the order of the strings is the order the view sees them. Clean runs on the output before any
 * assertion, and markup checks look at what Screen returns for a given opening tag. Saves are
 * checked through field strings in which each field is a two-digit name length, the name, a
 * four-digit value length and the value, as in 03-num:0001-2.
 */
using System;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Views that now hold what their code reads: the sales inspection and quick sort switches,
    /// split orders and their boxes, counting sub-orders and pages, BOMs and production orders
    /// with their row editors, and the print settings' required choices.
    /// </summary>
    [Collection("host")]
    public class ViewsStockTests
    {
        // ---- sales stock-out ----

        [Fact]
        public void InspectionSwitchesShowThePartsTheyName()
        {
            // Only the picture and barcode switches are clicked, so the body loses the nopic and
            // nobarcode markers while the untouched remark switch keeps noremark.
            var output = Fresh("open StockSalesInspectionWindow", "click #open_pic_show", "click #open_barcode_show", "show body", "close");
            Clean(output);
            var body = Screen(output, "<body");
            Assert.DoesNotContain("nopic", body);
            Assert.DoesNotContain("nobarcode", body);
            Assert.Contains("noremark", body);
        }

        [Fact]
        public void QuickSortSwitchesGroupSameGoodsAllowGoodsScansAndShowTheWeight()
        {
            // The three quick sort switches are turned on before pick number PK1 is scanned, and
            // one picklist row is queued ahead of the scan as the answer to its lookup.
            var output = Fresh("open StockSalesQuickSortWindow",
                "click [lp_key=stockout_sales_quick_sort_goods_same]", "click [lp_key=stockout_sales_quick_sort_scan_goods]",
                "click [lp_key=stockout_sales_quick_sort_weight]", "set #edt_scan_no PK1",
                "reply stockout_order_detail_by_picklist [{`logistics_id`:3,`stockout_id`:8,`spec_id`:7,`logistics_no`:`LN8`,`picklist_seq`:1,`status`:55,`consign_status`:0,`num`:2,`owner_id`:1,`picklist_no`:`PK1`}]",
                "click #btn_input_scan_no", "show #control_list", "show #div_weight", "close");
            Clean(output);
            // The lookup goes out with the scanned PK1 as its first argument.
            Assert.Contains("SERVER stockout_order_detail_by_picklist [\"PK1\",false,1]", output);
            // With same-goods grouping on, the control_list select is no longer disabled, and the
            // weight switch makes div_weight display as a block.
            Assert.DoesNotContain("disabled", Screen(output, "<select id=\"control_list\""));
            Assert.Contains("display: block", Screen(output, "<div id=\"div_weight\""));
        }

        // ---- split orders ----

        const string SalesOrder8 = "select `#stockout_order_type option[value='1']`\n"
            + "reply stockout_order_sales_query_for_pack [{`rec_id`:8,`stockout_no`:`CK8`,`src_order_no`:`T8`,`src_oms_no`:`O8`,`logistics_no`:``,`remark`:``,`modified`:``,`owner_id`:2,`warehouse_id`:3,`logistics_id`:0}]\n"
            + "click #btn_select_order\nselect `#stockout_sales_order_select_list > tr[rec_id='8']`\n"
            + "reply stockout_order_by_sales_for_pack [{`rec_id`:1,`spec_id`:7,`goods_id`:70,`spec_no`:`S7`,`goods_no`:`G7`,`goods_name`:`Cup`,`spec_code`:`C7`,`spec_name`:`Red`,`barcode`:`690`,`num`:2,`pack_num`:0,`contrast_num`:2}]";

        // The window keeps the order type chosen on this machine: the next run starts unchosen.
        const string ResetOrderType = "select `#stockout_order_type option[value='0']`";

        [Fact]
        public void SplitOrderScanAddsTheGoodsToTheNewBox()
        {
            // SalesOrder8 carries several steps joined by newlines: it picks order type 1, selects
            // order 8 and loads its one line of two cups with none packed. The status reply and
            // the box number reply B1 are queued ahead of the confirm and new-box clicks, before
            // barcode 690 is scanned.
            var output = Fresh("open StockSplitOrderCreateWindow", SalesOrder8, "click #btn_ok",
                "reply stockout_order_by_stockout_id {`status`:55}", "reply gain_fn_sys_no_value {`name`:`B1`}", "click #btn_add_pack",
                "set #edt_barcode 690", "reply goods_barcode_get_by_barcode [{`spec_id`:7,`num`:1}]", "click #btn_barcode",
                "show #stock_pack_detail_list", "show #stockout_order_detail_list", ResetOrderType, "close");
            Clean(output);
            // The barcode lookup puts 2, the owner_id of order 8 in the query reply, ahead of the
            // scanned barcode.
            Assert.Contains("SERVER goods_barcode_get_by_barcode [2,\"690\"]", output);
            // One scan whose reply gives num 1 puts one cup in the box, with an editable quantity
            // of 1.
            Assert.Contains("<td field=\"goods_no\">G7</td><td field=\"goods_name\">Cup</td><td field=\"spec_code\">C7</td><td field=\"spec_name\">Red</td><td field=\"barcode\">690</td><td><edit type=\"decimal\" field=\"num\" value=\"1\">",
                Screen(output, "<table id=\"stock_pack_detail_list\""));
            // The order line then reads 1 packed and 1 still to match: it arrived with num 2 and
            // contrast_num 2, and 2 - 1 = 1.
            Assert.Contains("<td field=\"pack_num\">1</td><td field=\"contrast_num\">1</td>", Screen(output, "<table id=\"stockout_order_detail_list\""));
        }

        [Fact]
        public void SplitOrderSavedBoxTakesAnEditedQuantity()
        {
            // Order 8 already has box B5 holding one cup with one still unpacked, so the box
            // detail loads row 11 at num 1, and the test raises it to 2 before confirming.
            var output = Fresh("open StockSplitOrderCreateWindow", SalesOrder8,
                "reply stockout_split_pack_order_by_stockout_id [{`rec_id`:5,`pack_no`:`B5`,`goods_count`:1,`logistics_id`:0,`logistics_no`:``,`remark`:``}]",
                "reply stockout_split_pack_order_detail_diff_get [{`spec_id`:7,`num`:2,`pack_num`:1}]", "click #btn_ok",
                "reply stockout_split_pack_order_detail_get [{`rec_id`:11,`spec_id`:7,`goods_id`:70,`spec_no`:`S7`,`goods_name`:`Cup`,`num`:1,`oldnum`:1,`remark`:``}]",
                "select `#stock_pack_list > tr[rec_id='5']`", "set `#stock_pack_detail_list > tr[rec_id='11'] edit[field=num]` 2",
                "reply stockout_order_by_stockout_id {`status`:55,`$keep`:true}", "reply stockout_split_pack_confirm {`pack_id`:5}", "click #btn_ensure", ResetOrderType, "close");
            Clean(output);
            // Row 11 goes to the import table with its edited num of 2, and fields missing from
            // the reply, such as goods_no and spec_code, go with zero-length values.
            Assert.Contains("SERVER sys_import_tmp [\"[[11,\\\"07-spec_no:0002-S7;08-goods_no:0000-;10-goods_name:0003-Cup;09-spec_code:0000-;09-spec_name:0000-;07-barcode:0000-;03-num:0001-2;06-remark:0000-;07-spec_id:0001-7;08-goods_id:0002-70\\\",0]]\"]", output);
            // The confirm names stockout 8 and box 5, and goods_count rises from the 1 in the box
            // reply to 2, matching the edited row.
            Assert.Contains("SERVER stockout_split_pack_confirm [8,\"07-pack_id:0001-5;07-pack_no:0002-B5;11-goods_count:0001-2;12-logistics_id:0001-0;12-logistics_no:0000-;06-remark:0000-\"]", output);
        }

        [Fact]
        public void SplitOrderBoxDetailSavesAnEditedQuantity()
        {
            // Both detail replies are queued before the window opens, and the open arguments name
            // stockout 8, box 5 and owner 2.
            var output = Fresh("reply stockout_order_detail_get3 [{`spec_id`:7,`goods_id`:70,`spec_no`:`S7`,`num`:3,`have_pack_num`:1}]",
                "reply stockout_split_pack_order_detail_get [{`rec_id`:11,`spec_id`:7,`goods_id`:70,`spec_no`:`S7`,`goods_name`:`Cup`,`num`:1}]",
                "open EditStockSplitOrderDetailWindow {`stockoutId`:8,`packId`:5,`ownerId`:2,`packNo`:`B5`,`logisticsId`:0,`logisticsNo`:``,`packCustomNo`:``,`remark`:``}",
                "set `#stock_pack_detail_list > tr[rec_id='11'] edit[field=num]` 2",
                "reply stockout_order_by_stockout_id {`status`:55}", "reply stockout_split_pack_confirm {`code`:0}", "click #btn_save");
            Clean(output);
            // Unlike the split order window's import, this row carries no barcode or remark field;
            // row 11 again leaves with num 2.
            Assert.Contains("SERVER sys_import_tmp [\"[[11,\\\"07-spec_no:0002-S7;08-goods_no:0000-;10-goods_name:0003-Cup;09-spec_code:0000-;09-spec_name:0000-;03-num:0001-2;07-spec_id:0001-7;08-goods_id:0002-70\\\",0]]\"]", output);
            // The window closes with 1 after the confirm reply.
            Assert.Contains("CLOSE EditStockSplitOrderDetailWindow 1", output);
        }

        // ---- counting ----

        [Fact]
        public void CountSubOrderRowShowsItsDetail()
        {
            // The sub-order query reply is queued before the window opens, so row 4 is listed from
            // the start.
            var output = Fresh("reply stock_pd_sub_query [{`rec_id`:4,`sub_no`:`PS4`,`pd_no`:`PD12`}]", "open StockPdSubQueryWindow",
                "reply stock_pd_sub_detail_get [{`rec_id`:1,`spec_no`:`M5`,`goods_name`:`Wood`,`new_num`:6}]",
                "select `#order_list > tr[rec_id='4']`", "show #order_detail_list", "close");
            Clean(output);
            // Selecting row 4 fetches its detail by the sub-order's rec_id alone.
            Assert.Contains("SERVER stock_pd_sub_detail_get [4]", output);
            Assert.Contains("<td field=\"goods_name\">Wood</td><td field=\"new_num\">6</td>", Screen(output, "<table id=\"order_detail_list\""));
        }

        [Fact]
        public void CountingSheetPagesSaveTheEditedPageFirst()
        {
            // Counting 3 opens at status 30 with two rows, and only row 21's new_num is changed,
            // from 7 to 6.
            var output = Fresh("reply stock_pd_counting_get {`warehouse_id`:2,`owner_id`:4,`remark`:``}",
                "reply stock_pd_counting_detail_get [{`rec_id`:21,`spec_id`:5,`position_id`:3,`defect`:0,`spec_no`:`M5`,`goods_name`:`Wood`,`stock_num`:7,`new_num`:7},{`rec_id`:22,`spec_id`:6,`position_id`:3,`defect`:0,`spec_no`:`M6`,`goods_name`:`Nail`,`stock_num`:2,`new_num`:null}]",
                "open StockPdCountingNewWindow {`countingId`:3,`status`:30}",
                "set `#goods_list > tr[rec_id='21'] [field=new_num]` 6", "click #btn_next_page", "close");
            Clean(output);
            // The next-page click first asks for confirmation, and the scripted answer is yes.
            Assert.Contains("CONFIRM 点击下一页将会保存当前页面的更改，是否继续？ -> yes", output);
            // Only the edited row 21 is imported; row 22, with its null new_num, is left out, and
            // the empty box_num and remark go with zero lengths.
            Assert.Contains("SERVER sys_import_tmp [\"[[21,\\\"07-new_num:0001-6;07-box_num:0000-;06-remark:0000-;07-spec_id:0001-5;11-position_id:0001-3;06-defect:0001-0\\\",2]]\"]", output);
            // The counting header is saved with the warehouse 2, owner 4 and empty remark from the
            // counting reply.
            Assert.Contains("SERVER stock_pd_counting_update [3,\"12-warehouse_id:0001-2;08-owner_id:0001-4;06-remark:0000-\"]", output);
            // The page change itself is passed on as a next_page call.
            Assert.Contains("XCALL next_page []", output);
        }

        // ---- production ----

        [Fact]
        public void EditedBomSavesItsLinesQuantities()
        {
            // BOM 3 is opened for editing with two detail replies, the first listing wood and the
            // second chair, and row 31 is raised from 2 to 3.
            var output = Fresh("reply goods_bom_query [{`rec_id`:3,`bom_name`:`Chair`,`bom_fee`:1.5,`bom_remark`:``,`owner_id`:4,`is_disabled`:0}]",
                "open BomProcessWindow", "select `#bom_list > tr[rec_id='3']`",
                "reply goods_bom_get_detail [{`rec_id`:31,`spec_id`:5,`spec_no`:`M5`,`goods_name`:`Wood`,`num`:2,`remark`:``}]",
                "reply goods_bom_get_detail [{`rec_id`:32,`spec_id`:6,`spec_no`:`P6`,`goods_name`:`Chair`,`num`:1,`remark`:``}]",
                "click #btn_modify", "set `#material_list > tr[rec_id='31'] edit[field=num]` 3", "click #btn_save", "close");
            Clean(output);
            // Rows are keyed by spec_id rather than detail rec_id: spec 5 with the edited 3 and
            // spec 6 unchanged at 1, carrying 0 and 1 in the order of the two detail replies.
            Assert.Contains("SERVER sys_import_tmp [\"[[5,\\\"03-num:0001-3;06-remark:0000-\\\",0],[6,\\\"03-num:0001-1;06-remark:0000-\\\",1]]\"]", output);
            // The header update repeats the owner, name, fee and remark from the query reply and
            // adds rec_id 3 as bom_id.
            Assert.Contains("SERVER goods_bom_update [{\"owner_id\":4,\"bom_name\":\"Chair\",\"bom_fee\":1.5,\"bom_remark\":\"\",\"bom_id\":3}]", output);
            // The edit window closes with 1 once saved.
            Assert.Contains("CLOSE BomDetailEditWindow 1", output);
        }

        [Fact]
        public void ProductionOrderQuantityEditGivesTheLineItsTotal()
        {
            // A run count of 3 and a per-run quantity of 4 are entered for the wood line, which
            // has 10 in stock.
            var output = Fresh("reply goods_bom_query [{`rec_id`:3,`bom_name`:`Chair`,`bom_fee`:1.5,`owner_id`:4,`is_disabled`:0}]",
                "open BomProcessWindow", "select `#bom_list > tr[rec_id='3']`",
                "reply goods_process_get_detail [{`rec_id`:0,`spec_id`:5,`spec_no`:`M5`,`goods_name`:`Wood`,`num`:2,`stock_num`:10}]",
                "reply goods_process_get_detail [{`rec_id`:0,`spec_id`:6,`spec_no`:`P6`,`goods_name`:`Chair`,`num`:1,`production_date`:`0000-00-00`,`expire_date`:`0000-00-00`}]",
                "click #btn_process", "set #process_count 3", "set `#material_list > tr edit[field=num]` 4", "show `#material_list > tr[rec_id='0']`", "close", "close");
            Clean(output, "NO VIEW");
            var line = Screen(output, "<tr rec_id=\"0\"");
            // The line total is runs times per-run quantity: 3 × 4 = 12.
            Assert.Contains("<td field=\"total_num\" not_insert=\"\">12</td>", line);
            // Twelve is more than the ten in stock.
            Assert.Contains("color: red", line);
        }

        [Fact]
        public void QuickStepProductionSendsTheEditedQuantities()
        {
            // Process order 9 at status 27 is opened for quick-step production; material row 31 is
            // raised from 2 to 3, and product row 32 stays at 1.
            var output = Fresh("reply goods_process_query [{`rec_id`:9,`process_no`:`P9`,`status`:27,`process_type`:0,`owner_id`:4,`out_warehouse_id`:1,`in_warehouse_id`:2}]",
                "open ProcessMgrWindow", "select `#process_list > tr[rec_id='9']`",
                "reply process_list_get_detail_info [{`rec_id`:31,`spec_id`:5,`process_no`:`P9`,`spec_no`:`M5`,`expect_num`:2,`num`:2,`stock_num`:5}]",
                "reply process_list_get_detail_info [{`rec_id`:32,`spec_id`:6,`process_no`:`P9`,`spec_no`:`P6`,`expect_num`:1,`num`:1,`production_date`:`0000-00-00`,`expire_date`:`0000-00-00`}]",
                "click #btn_quick_step_produce", "set `#material_list > tr[rec_id='31'] edit[field=num]` 3", "show `#material_list > tr[rec_id='31']`",
                "reply process_step_quick_produce []", "click #btn_producing", "close");
            Clean(output, "NO VIEW");
            // Both rows leave with rec_id 0. The material row carries is_product 0 and an out
            // position, and the product row carries is_product 1, its dates and an in position.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"03-num:0001-3;07-spec_id:0001-5;10-is_product:0001-0;15-position_out_id:0001-0\\\",0],[0,\\\"03-num:0001-1;15-production_date:0010-0000-00-00;11-expire_date:0010-0000-00-00;13-validity_days:0000-;08-batch_no:0000-;10-is_product:0001-1;14-position_in_id:0001-0\\\",0]]\"]", output);
        }

        [Fact]
        public void MassProductionSendsTheEditedRunsAndRemarksAndRefusesAFeeThatIsNoNumber()
        {
            // Two BOMs are ticked. BOM 3's runs go from 2 to 5 and its fee gets the non-number x;
            // BOM 4 gets a fee of 2.5 and remark R; operator 8 is chosen.
            var output = Fresh("reply goods_bom_query [{`rec_id`:3,`bom_name`:`A`,`owner_id`:4,`is_disabled`:0},{`rec_id`:4,`bom_name`:`B`,`owner_id`:4,`is_disabled`:0}]",
                "open BomProcessWindow", "select `#bom_list > tr[rec_id='3']`", "check `#bom_list > tr[rec_id='4']` on",
                "reply goods_bom_mass_production_list [{`rec_id`:3,`bom_id`:3,`bom_no`:`B3`,`bom_fee`:1,`process_count`:2},{`rec_id`:4,`bom_id`:4,`bom_no`:`B4`,`bom_fee`:0,`process_count`:1}]",
                "click #btn_process_more", "set `#bom_list > tr[rec_id='3'] [field=process_count]` 5",
                "set `#bom_list > tr[rec_id='3'] [field=bom_fee]` x", "set `#bom_list > tr[rec_id='4'] [field=bom_fee]` 2.5", "set `#bom_list > tr[rec_id='4'] [field=remark]` R",
                "set #operator_id 8", "click #btn_process", "close");
            Clean(output, "NO VIEW");
            // The bad fee raises the invalid-quantity alert, and the run still ends with the
            // success alert.
            Assert.Equal(new[] { "数量不合法，请重新输入！", "批量生产成功！" }, AlertMessages(output));
            // After the rejected x, BOM 3's fee goes as 0, and each row ends with the chosen
            // operator 8.
            Assert.Contains("SERVER sys_import_tmp [\"[[3,\\\"07-bom_fee:0001-0;06-bom_no:0002-B3;13-process_count:0001-5;06-remark:0000-\\\",8],[4,\\\"07-bom_fee:0003-2.5;06-bom_no:0002-B4;13-process_count:0001-1;06-remark:0001-R\\\",8]]\"]", output);
            // The mass production window closes with 1 after the save.
            Assert.Contains("CLOSE BomMassProductionWindow 1", output);
        }

        // ---- print settings ----

        [Fact]
        public void PrintSettingNeedsAPrinterAndATemplateBeforeItPrints()
        {
            // Transfer 8 is selected and print is clicked, opening the print setting window with
            // template 7 on offer. Print is clicked there too, and both windows are then closed.
            var output = Fresh("reply stock_transfer_query [{`rec_id`:8,`transfer_no`:`DB8`,`status`:20,`warehouse_id`:1}]",
                "open StockTransferQueryWindow", "select #order_list > tr[rec_id=8]",
                "reply cfg_print_template_by_type [{`rec_id`:7,`title`:`T7`}]", "click #btn_print",
                "click #btn_print", "close", "close");
            Clean(output);
            // The setting window closes with 2, and no template is ever fetched.
            Assert.Contains("CLOSE CommonPrintSettingWindow 2", output);
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER cfg_print_template_get"));
        }
    }
}
