/*
 * Exercises the production screens (bills of materials, production orders and their allocation,
 * checking and producing) and the consumables screens (goods, stock in and out, stock and change
 * history), plus the list exports, through a scripted host. Each test builds a script of commands:
 * open a window, set fields, click, select or check rows, pick menu items, answer confirmations
 * and queue canned server replies with "reply". It runs the script with Lines or Fresh and filters
 * the resulting output lines by prefix: SERVER for calls sent, ALERT, CONFIRM, OPEN, CLOSE and
 * TITLE. Server payloads are compared as exact strings, so they pin down the field encoding, the
 * argument order and the call order. The "host" collection puts every test on the shared fixture,
 * and xUnit does not run tests of one collection in parallel.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Production (BOMs, production orders) and consumables (goods, stock in/out, stock) screens,
    /// and the list exports: each job through the host, then the rules the screens rest on.
    /// </summary>
    [Collection("host")]
    public class ProcessTests
    {
        /// <summary>
        /// Canned goods-spec rows written with backticks in the script. Wood (spec 5) is picked as
        /// a material and Chair (spec 6) as a product.
        /// </summary>
        const string Wood = "{`rec_id`:5,`spec_no`:`M5`,`goods_name`:`Wood`}";
        const string Chair = "{`rec_id`:6,`spec_no`:`P6`,`goods_name`:`Chair`}";

        [Fact]
        public void NewBomPicksMaterialAndProductThenProducesAndDisables()
        {
            // Builds a new BOM for owner 4. The first Wood reply answers the material picker, and
            // the second answers the spec info lookup. The same pair is then queued for Chair,
            // which is added as the product. After the header is saved, the queued bom query reply
            // lists BOM 3 so that it can be selected and disabled.
            var output = Lines("open BomProcessWindow", "click #btn_new", "set #owner_id 4",
                "reply goods_spec_select [" + Wood + "]", "reply goods_spec_get_info " + Wood, "click #btn_add_bom",
                "select \"#goods_list > tr[rec_id='5']\"", "menu #mnu_select", "click #btn_save",
                "reply goods_spec_select [" + Chair + "]", "reply goods_spec_get_info " + Chair, "click #btn_add_product",
                "select \"#goods_list > tr[rec_id='6']\"", "menu #mnu_select", "click #btn_save",
                "set \"#header [field=bom_name]\" Chair",
                "reply goods_bom_query [{`rec_id`:3,`bom_name`:`Chair`,`bom_fee`:1.5,`owner_id`:4,`is_disabled`:0}]",
                "click #btn_save", "select \"#bom_list > tr[rec_id='3']\"", "click #btn_disable", "close");
            Clean(output, "NO VIEW");
            // Dropping calls that end in "_list []" leaves out parameterless list loads. Filters
            // use a length-prefixed form: "08-owner_id:0001-4" is the 8-character name, then the
            // value length padded to four digits, then the value. Each sys_import_tmp row holds
            // the spec id, its encoded fields and a last flag, 0 for the material and 1 for the
            // product. bom_fee goes out as null because no fee was typed. Disabling sends 1 with
            // BOM 3 and then reloads that BOM.
            Assert.Equal(new[] { "SERVER goods_bom_query [\"\"]", "SERVER goods_brand_select_byowner [4]", "SERVER goods_spec_select [\"08-owner_id:0001-4\"]",
                "SERVER goods_spec_get_info [5]", "SERVER goods_brand_select_byowner [4]", "SERVER goods_spec_select [\"08-owner_id:0001-4\"]", "SERVER goods_spec_get_info [6]",
                "SERVER sys_import_tmp [\"[[5,\\\"03-num:0001-1;06-remark:0000-\\\",0],[6,\\\"03-num:0001-1;06-remark:0000-\\\",1]]\"]",
                "SERVER goods_bom_insert [{\"owner_id\":4,\"bom_name\":\"Chair\",\"bom_fee\":null,\"bom_remark\":\"\"}]",
                "SERVER goods_bom_query [\"\"]", "SERVER goods_bom_get_detail [0,3]", "SERVER goods_bom_disable_or_enable [1,3]", "SERVER goods_bom_get [3]" },
                HostFixture.Server(output).Where(l => !l.EndsWith("_list []")));
            // The detail editor closes with result 1 once the save has gone through.
            Assert.Contains("CLOSE BomDetailEditWindow 1", output);
            // The alert carries the system title and the text "disabled successfully".
            Assert.Contains("ALERT 仓储管理系统: 停用成功", output);
        }

        [Fact]
        public void BomsAreSearchedByAPastedListOfNames()
        {
            // Pastes "A1, B2," with separator choice 4. The expected import holds only A1 and B2,
            // so the space is trimmed and the empty piece after the trailing comma is dropped.
            var output = Lines("open BomProcessWindow", "click #btn_search_by_bom_names", "set \"[field=tids_separator]\" 4", "set #src_tids A1, B2,",
                "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // After the names are imported, the BOM query is re-run with the more_bom_names flag
            // set to 1 in place of an empty filter.
            Assert.Equal(new[] { "SERVER goods_bom_query [\"\"]", "SERVER sys_import_tmp [\"[\\\"A1\\\",\\\"B2\\\"]\"]",
                "SERVER goods_bom_query [\"14-more_bom_names:0001-1\"]" }, HostFixture.Server(output).Where(l => !l.EndsWith("_list []")));
        }

        [Fact]
        public void BomListOpensAProductionOrderOfTheCheckedBomAndSavesIt()
        {
            // The first get_detail reply fills the material list and the second fills the product
            // list, in the order the window asks for them. Out warehouse 1, in warehouse 2 and 3
            // runs are set before saving. The insert reply gives the new order id 9.
            var output = Lines("reply goods_bom_query [{`rec_id`:3,`bom_name`:`Chair`,`bom_fee`:1.5,`owner_id`:4,`is_disabled`:0}]",
                "open BomProcessWindow", "select \"#bom_list > tr[rec_id='3']\"",
                "reply goods_process_get_detail [{`rec_id`:0,`spec_id`:5,`spec_no`:`M5`,`goods_name`:`Wood`,`num`:2,`stock_num`:100}]",
                "reply goods_process_get_detail [{`rec_id`:0,`spec_id`:6,`spec_no`:`P6`,`goods_name`:`Chair`,`num`:1,`production_date`:`0000-00-00`,`expire_date`:`0000-00-00`}]",
                "click #btn_process", "set #sel_outware 1", "set #sel_inware 2", "set #process_count 3",
                "reply goods_process_insert {`process_id`:9}", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // Material details are requested with BOM id 3 and a 0 in the fourth place.
            Assert.Contains("SERVER goods_process_get_detail [0,0,3,0,0]", output);
            // Product details use the same call with a 1 in the fourth place.
            Assert.Contains("SERVER goods_process_get_detail [0,0,3,1,0]", output);
            // total_fee is bom_fee times process_count: 1.5 × 3 gives "4.5000", which is sent with
            // four decimals and length 6. The unset finish date goes out as the ten-character zero
            // date. The trailing false is the second argument of the insert.
            Assert.Contains("SERVER goods_process_insert [\"15-origin_owner_id:0000-;12-process_type:0001-0;08-owner_id:0001-4;16-out_warehouse_id:0001-1;15-in_warehouse_id:0001-2;13-process_count:0001-3;11-operator_id:0000-;19-prepare_finish_date:0010-0000-00-00;06-remark:0000-;08-bom_name:0005-Chair;07-bom_fee:0003-1.5;09-total_fee:0006-4.5000;10-bom_remark:0000-\",false]", output);
            // The material line goes with its quantity a run and its spec.
            Assert.Contains(HostFixture.Server(output), l => l.StartsWith("SERVER sys_import_tmp [\"[[0,\\\"03-num:0001-2;06-remark:0000-;07-spec_id:0001-5;10-is_product:0001-0;"));
            // Exactly one alert is raised, the "saved successfully" message, so no validation rule
            // fired on this input.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 保存成功！" }, output.Where(l => l.StartsWith("ALERT")));
            // Result 1 on close means the order was stored.
            Assert.Contains("CLOSE ProcessNewWindow 1", output);
        }

        [Fact]
        public void EditedBomWithEmptyListsImportsUnderTheOwnerChosenLast()
        {
            // A unique temporary CSV is used so that runs don't clash. Its header is merchant code
            // and quantity, and it has one row: M5 with quantity 2.
            var file = Path.Combine(Path.GetTempPath(), "wms-bom-" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(file, "商家编码,数量\nM5,2\n");
            // Two empty detail replies answer the material and product loads of BOM 9, which is
            // opened for editing under owner 4. The owner is then switched to 5 before the import
            // is run.
            var output = Fresh("reply goods_bom_get_detail []", "reply goods_bom_get_detail []",
                "open BomDetailEditWindow {`type`:1,`bom_id`:9,`owner_id`:4,`bom_name`:`B`}",
                "set #owner_id 5", "file " + file, "click #btn_im_bom", "close");
            // The import goes out under BOM 9 with owner 5, the owner chosen last, rather than the
            // 4 the BOM was opened with.
            Assert.Contains(output, l => l.StartsWith("SERVER import_goods2 [9,1,0,0,5,"));
        }

        [Fact]
        public void MaterialPickedForALiveRowOfTheLookedUpDefectAddsToItsQuantity()
        {
            // The stored material row is spec 5 with defect 1 and quantity 3. Picking spec 5 again
            // returns goods info with the same defect value, so the pick is merged into that row.
            var output = Fresh("reply goods_process_get_detail [{`rec_id`:0,`spec_id`:5,`spec_no`:`M5`,`num`:3,`stock_num`:100,`defect`:1}]",
                "reply goods_process_get_detail []",
                "open ProcessNewWindow {`bomID`:3,`processID`:0,`ownerId`:4,`bomName`:`B`,`bomFee`:0,`bomRemark`:``}", "set #sel_outware 1",
                "reply goods_spec_select [" + Wood + "]", "click #btn_add_material", "select \"#goods_list > tr[rec_id='5']\"", "menu #mnu_select",
                "reply goods_process_get_goods_info [{`spec_id`:5,`spec_no`:`M5`,`defect`:1,`available_num`:100,`defect_available_num`:5}]",
                "click #btn_save", "show #material_list", "close");
            // The merged row's quantity is 3 + 1 = 4, rather than a second row holding 1.
            Assert.Contains("field=\"num\" value=\"4\"", Screen(output, "<table id=\"material_list\""));
        }

        [Fact]
        public void CheckedBomsOfOneOwnerAreProducedTogether()
        {
            // Two enabled BOMs of owner 4 are marked: BOM 3 by selection and BOM 4 by its check
            // box. The mass production list reply supplies each BOM's number, fee and run count
            // for the batch window.
            var output = Lines("reply goods_bom_query [{`rec_id`:3,`bom_name`:`A`,`owner_id`:4,`is_disabled`:0},{`rec_id`:4,`bom_name`:`B`,`owner_id`:4,`is_disabled`:0}]",
                "open BomProcessWindow", "select \"#bom_list > tr[rec_id='3']\"", "check \"#bom_list > tr[rec_id='4']\" on",
                "reply goods_bom_mass_production_list [{`rec_id`:3,`bom_id`:3,`bom_no`:`B3`,`bom_fee`:1,`process_count`:2},{`rec_id`:4,`bom_id`:4,`bom_no`:`B4`,`bom_fee`:0,`process_count`:1}]",
                "click #btn_process_more", "set #operator_id 8", "click #btn_process", "close");
            Clean(output, "NO VIEW");
            // The marked BOM ids go out as one comma-joined string.
            Assert.Contains("SERVER goods_bom_mass_production_list [\"3,4\"]", output);
            // Each row holds the BOM id, its encoded fee, number, run count and remark, and ends
            // with operator 8, which was set once for the whole batch. A fee of 1 is sent as
            // "0001-1" and a fee of 0 as "0001-0".
            Assert.Contains("SERVER sys_import_tmp [\"[[3,\\\"07-bom_fee:0001-1;06-bom_no:0002-B3;13-process_count:0001-2;06-remark:0000-\\\",8],[4,\\\"07-bom_fee:0001-0;06-bom_no:0002-B4;13-process_count:0001-1;06-remark:0000-\\\",8]]\"]", output);
            // The batch is produced by a call with no arguments, after the rows have been
            // imported.
            Assert.Contains("SERVER goods_bom_mass_process []", output);
            // Result 1 on close means the batch call finished without error.
            Assert.Contains("CLOSE BomMassProductionWindow 1", output);
        }

        /// <summary>
        /// Owner 5 against owner 4 gives "the selected BOMs have different owners, batch production
        /// cannot be used".
        /// </summary>
        [Theory]
        [InlineData("5", "0", "选择的物料清单的货主不一致，不能使用批量生产")]
        [InlineData("4", "1", "选择的物料清单中存在停用的清单，不能生产")]
        public void BomsOfTwoOwnersOrADisabledOneAreNotProducedTogether(string owner, string disabled, string alert)
        {
            // The owner and disabled values of the second BOM are spliced into the canned reply,
            // while the first BOM stays owner 4 and enabled.
            var output = Lines("reply goods_bom_query [{`rec_id`:3,`owner_id`:4,`is_disabled`:0},{`rec_id`:4,`owner_id`:" + owner + ",`is_disabled`:" + disabled + "}]",
                "open BomProcessWindow", "select \"#bom_list > tr[rec_id='3']\"", "check \"#bom_list > tr[rec_id='4']\" on", "click #btn_process_more", "close");
            Assert.Contains("ALERT 仓储管理系统: " + alert, output);
            // Either check stops the batch before its window opens.
            Assert.DoesNotContain("OPEN BomMassProductionWindow", output);
        }

        /// <summary>
        /// Each case fixes the earlier fields so that the next rule is the one that fails. The
        /// order is out warehouse, then in warehouse, then a nonzero run count, then a finish date
        /// not before today. A newline inside an input separates several script commands.
        /// </summary>
        [Theory]
        [InlineData("", "请选择出库仓库")]
        [InlineData("set #sel_outware 1", "请选择入库仓库")]
        [InlineData("set #sel_outware 1\nset #sel_inware 2\nset #process_count 0", "生产次数不能为0")]
        [InlineData("set #sel_outware 1\nset #sel_inware 2\nset #prepare_finish_date 2000-01-01", "预计完成时间不能小于今天")]
        public void ProductionOrderIsNotSavedWithoutWarehousesRunsOrAFutureFinishDate(string input, string alert)
        {
            // An empty input leaves both warehouses unset, so the first rule fails.
            var output = Lines("reply goods_process_get_detail [{`rec_id`:0,`spec_id`:5,`spec_no`:`M5`,`num`:2,`stock_num`:100}]",
                "reply goods_process_get_detail [{`rec_id`:0,`spec_id`:6,`spec_no`:`P6`,`num`:1,`production_date`:`0000-00-00`,`expire_date`:`0000-00-00`}]",
                "open ProcessNewWindow {`bomID`:3,`processID`:0,`ownerId`:4,`bomName`:`B`,`bomFee`:0,`bomRemark`:``}", input, "click #btn_save", "close");
            // Exactly one alert is expected, so the check stops at the first rule that fails.
            Assert.Equal(new[] { "ALERT 仓储管理系统: " + alert }, output.Where(l => l.StartsWith("ALERT")));
            // No insert is sent for any failing case.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER goods_process_insert"));
        }

        [Fact]
        public void ProductionOrderInStockOutIsProducedWithTheRealRuns()
        {
            // The manager lists order 9 with status 23. The first material reply answers the
            // detail load on selection. The cur_select, material and product replies then answer
            // the producing window: 2 planned runs, a material using 2 per run and a product
            // making 1 per run.
            var output = Lines("reply goods_process_query [{`rec_id`:9,`process_no`:`P9`,`status`:23,`process_type`:0,`owner_id`:4}]",
                "open ProcessMgrWindow", "reply goods_process_material_detail_byprocessid [{`rec_id`:21,`spec_no`:`M5`,`num`:4}]",
                "select \"#process_list > tr[rec_id='9']\"",
                "reply goods_process_cur_select {`rec_id`:9,`process_no`:`P9`,`process_count`:2}",
                "reply goods_process_material_detail_byprocessid [{`rec_id`:21,`spec_no`:`M5`,`goods_name`:`Wood`,`temp_num`:2,`stock_num`:100}]",
                "reply goods_process_product_detail_byprocessid [{`rec_id`:22,`spec_no`:`P6`,`goods_name`:`Chair`,`temp_num`:1,`stock_num`:0}]",
                "click #btn_producing", "set #reality_count 2", "reply goods_process_producing {`code`:0}", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // With 2 real runs, product row 22 gets 1 × 2 = "2.0000" and material row 21 gets 2 ×
            // 2 = "4.0000". The product row is listed first, and bad_num is left empty.
            Assert.Contains("SERVER sys_import_tmp [\"[[22,\\\"03-num:0006-2.0000;07-bad_num:0000-\\\"],[21,\\\"03-num:0006-4.0000;07-bad_num:0000-\\\"]]\"]", output);
            // The real run count and the order id are sent together with the empty remark.
            Assert.Contains("SERVER goods_process_producing [\"13-reality_count:0001-2;06-remark:0000-;09-processID:0001-9\"]", output);
            Assert.Contains("CLOSE ProcessProducingWindow 1", output);
        }

        [Fact]
        public void ProductionOrdersAreCheckedWithFailuresListedAndNoted()
        {
            // Order 9 with status 21 fails the check, and the failure reply is shown in a list
            // window. The first "close" closes that list, not the manager window. A note is then
            // added, and its reply sets the note count to 1.
            var output = Lines("reply goods_process_query [{`rec_id`:9,`process_no`:`P9`,`status`:21,`process_type`:0,`note_count`:0}]", "open ProcessMgrWindow",
                "select \"#process_list > tr[rec_id='9']\"", "reply goods_process_check [{`rec_id`:9,`process_no`:`P9`,`title`:`t`,`error`:`原料不足`}]",
                "click #btn_check", "close", "click #btn_add_note", "set #message 加急", "reply common_order_note_insert {`note_count`:1}", "click #btn_save",
                "show #note_count", "close");
            Clean(output, "NO VIEW");
            // The checked order id goes out as a string.
            Assert.Contains("SERVER goods_process_check [\"9\"]", output);
            // The failures window title reads "production order check failure reasons".
            Assert.Contains("TITLE 生产单审核失败原因", output);
            // The note is sent with type 1, the order id and the message text, which means
            // "urgent".
            Assert.Contains("SERVER common_order_note_insert [{\"type\":1,\"order_id\":9,\"message\":\"加急\"}]", output);
            // The count shown comes from the insert reply's note_count.
            Assert.Contains("<span id=\"note_count\">1</span>", output);
        }

        [Fact]
        public void ProducingAnOrderNotYetOutOfStockIsRefused()
        {
            // With status 22 producing is refused with "production order status is incorrect",
            // while status 23 in the earlier test is accepted.
            var output = Lines("reply goods_process_query [{`rec_id`:9,`process_no`:`P9`,`status`:22,`process_type`:0}]",
                "open ProcessMgrWindow", "select \"#process_list > tr[rec_id='9']\"", "click #btn_producing", "close");
            Assert.Contains("ALERT 仓储管理系统: 生产单状态不正确", output);
            Assert.DoesNotContain("OPEN ProcessProducingWindow", output);
        }

        [Fact]
        public void AFinishedQuickProductionOrderOpensItsBarcodePrint()
        {
            // Status 28 with process_type 0 passes the barcode check. The two closes shut the
            // print window and then the manager.
            var output = Lines("reply goods_process_query [{`rec_id`:9,`process_no`:`P9`,`status`:28,`process_type`:0}]",
                "open ProcessMgrWindow", "select \"#process_list > tr[rec_id='9']\"", "click #btn_print_barcode", "close", "close");
            Clean(output, "NO VIEW");
            // The alert that must not appear says only finished quick production orders can print
            // barcodes.
            Assert.DoesNotContain("ALERT 仓储管理系统: 只有已完成状态的快速生产可以打印条码", output);
            Assert.Contains("OPEN ProcessProductBarcodePrintWindow", output);
        }

        [Fact]
        public void ProductionLinesAreAllocatedPositionsByTheMenusModeOnceTheWarehousesArePicked()
        {
            // Two product rows share position A-11 and differ only in spec. The same list is
            // reused as the stock-in allocation reply.
            const string Products = "[{`rec_id`:0,`spec_id`:6,`spec_no`:`P6`,`num`:1,`validity_days`:30,`position_id`:11,`position_no`:`A-11`,`batch_id`:0,`expire_date`:`0000-00-00`,`defect`:0,`error_code`:0},"
                + "{`rec_id`:0,`spec_id`:8,`spec_no`:`P8`,`num`:1,`validity_days`:30,`position_id`:11,`position_no`:`A-11`,`batch_id`:0,`expire_date`:`0000-00-00`,`defect`:0,`error_code`:0}]";
            // The first two menu picks come before any warehouse is set. After the warehouses are
            // picked, stock-out mode 0, the stock-in pick menu and stock-in modes 1 and 2 are
            // tried in turn.
            var output = Fresh("reply goods_process_get_detail [{`rec_id`:0,`spec_id`:5,`spec_no`:`M5`,`num`:2,`stock_num`:100},{`rec_id`:0,`spec_id`:7,`spec_no`:`M7`,`num`:1,`stock_num`:100}]",
                "reply goods_process_get_detail " + Products,
                "open ProcessNewWindow {`bomID`:3,`processID`:0,`ownerId`:4,`bomName`:`B`,`bomFee`:0,`bomRemark`:``}",
                "menu `#stockout_alloc_position > li[value='0']`", "menu `#stockin_alloc_position > li[value='2']`",
                "set #sel_outware 1", "set #sel_inware 2", "menu `#stockout_alloc_position > li[value='0']`",
                "reply stockin_order_alloc_position " + Products, "menu `#mnu_stockin_pick_position > li`",
                "menu `#stockin_alloc_position > li[value='1']`", "menu `#stockin_alloc_position > li[value='2']`", "close");
            Clean(output);
            // The two early picks only raise "choose the outgoing warehouse" and "choose the
            // incoming warehouse" and send nothing.
            Assert.Equal(new[] { "请选择出货仓库", "请选择入货仓库" }, AlertMessages(output));
            // Three calls reach the server: stock-out mode 0 for warehouse 1, the pick menu as
            // stock-in mode 0, and stock-in mode 2 for warehouse 2. Mode 1 sends no allocation
            // call in this run. Each call carries owner 4 and the warehouse as its filter.
            Assert.Equal(new[] { "SERVER stockout_order_alloc_position [\"08-owner_id:0001-4;12-warehouse_id:0001-1\",0]",
                "SERVER stockin_order_alloc_position [\"08-owner_id:0001-4;12-warehouse_id:0001-2\",0]",
                "SERVER stockin_order_alloc_position [\"08-owner_id:0001-4;12-warehouse_id:0001-2\",2]" }, HostFixture.Server(output).Where(l => l.Contains("_alloc_position")));
            // The quick-step window takes owner 4 and warehouses 1 and 2 from order 9, status 27.
            // Its allocation menus therefore work without any warehouse being set.
            output = Fresh("reply goods_process_query [{`rec_id`:9,`process_no`:`P9`,`status`:27,`process_type`:0,`owner_id`:4,`out_warehouse_id`:1,`in_warehouse_id`:2}]",
                "open ProcessMgrWindow", "select \"#process_list > tr[rec_id='9']\"",
                "reply process_list_get_detail_info [{`rec_id`:31,`spec_id`:5,`process_no`:`P9`,`spec_no`:`M5`,`expect_num`:2,`num`:2,`stock_num`:10}]",
                "reply process_list_get_detail_info [{`rec_id`:32,`spec_id`:6,`process_no`:`P9`,`spec_no`:`P6`,`expect_num`:1,`num`:1,`validity_days`:30,`production_date`:`0000-00-00`,`expire_date`:`0000-00-00`}]",
                "click #btn_quick_step_produce", "menu `#stockout_alloc_position > li`", "menu `#stockin_alloc_position > li[value='3']`", "close", "close");
            Clean(output);
            // The first stock-out item allocates with mode 0, and stock-in item 3 allocates with
            // mode 3.
            Assert.Equal(new[] { "SERVER stockout_order_alloc_position [\"08-owner_id:0001-4;12-warehouse_id:0001-1\",0]",
                "SERVER stockin_order_alloc_position [\"08-owner_id:0001-4;12-warehouse_id:0001-2\",3]" }, HostFixture.Server(output).Where(l => l.Contains("_alloc_position")));
        }

        [Fact]
        public void AProductWithoutValidityDaysOrExpiryIsAllocatedWithItsProductionDateAsExpiry()
        {
            // The product row starts with 30 validity days, a set production date and a zero
            // expiry date.
            var output = Fresh("reply goods_process_get_detail [{`rec_id`:0,`spec_id`:5,`spec_no`:`M5`,`num`:2,`stock_num`:100}]",
                "reply goods_process_get_detail [{`rec_id`:0,`spec_id`:8,`spec_no`:`P8`,`num`:1,`validity_days`:30,`production_date`:`2026-12-01`,`expire_date`:`0000-00-00`}]",
                "open ProcessNewWindow {`bomID`:3,`processID`:0,`ownerId`:4,`bomName`:`B`,`bomFee`:0,`bomRemark`:``}",
                "set #sel_outware 1", "set #sel_inware 2", "set `#product_list edit[field=validity_days]` ",
                "menu `#stockin_alloc_position > li[value='2']`", "close");
            Clean(output);
            // With validity days empty and expiry zero, the production date is sent as both
            // production_date and expire_date, and validity_days is sent empty.
            Assert.Contains("15-production_date:0010-2026-12-01;11-expire_date:0010-2026-12-01;13-validity_days:0000-;", HostFixture.Server(output).Single(l => l.Contains("spec_no:0002-P8")));
        }

        [Fact]
        public void AFailedAllocationRestoresTheStoredProductsQuantitiesAndKeepsTheDeletedOneDeleted()
        {
            // Opens stored order 9, whose product rows 31 and 32 hold quantities 2 and 3. Row 32
            // is selected and double-clicked, which marks it deleted. Allocation then fails with
            // error 1.
            var output = Fresh("reply goods_process_cur_select {`rec_id`:9,`status`:20,`process_type`:0,`owner_id`:4,`out_warehouse_id`:1,`in_warehouse_id`:2,`process_count`:1}",
                "reply goods_process_get_produce_info [{`rec_id`:31,`spec_id`:6,`spec_no`:`P6`,`num`:2,`total_num`:2},{`rec_id`:32,`spec_id`:8,`spec_no`:`P8`,`num`:3,`total_num`:3}]",
                "open ProcessNewWindow {`processID`:9,`bomID`:0}", "select \"#product_list > tr[rec_id='32']\"", "dblclick \"#product_list > tr[rec_id='32'] td\"",
                "reply stockin_order_alloc_position {`error`:1,`message`:`x`}", "menu `#stockin_alloc_position > li[value='2']`", "show #product_list", "close");
            Clean(output);
            // Splitting the table markup on "<tr " gives one piece per row, each starting with its
            // rec_id attribute.
            var rows = Screen(output, "<table id=\"product_list\"").Split(new[] { "<tr " }, StringSplitOptions.None);
            // After the failed allocation, row 31 shows its stored quantity 2 again.
            Assert.Contains("field=\"num\" value=\"2\"", rows.Single(r => r.StartsWith("rec_id=\"31\"")));
            Assert.DoesNotContain("deleted", rows.Single(r => r.StartsWith("rec_id=\"31\"")));
            // Row 32 is still marked deleted after the restore.
            Assert.Contains("deleted", rows.Single(r => r.StartsWith("rec_id=\"32\"")));
        }

        [Fact]
        public void QuickStepProductionProducesTheCheckedOrdersLines()
        {
            // Order 9 with status 27 is produced from the quick-step window. The two detail
            // replies answer its material and product loads.
            var output = Lines("reply goods_process_query [{`rec_id`:9,`process_no`:`P9`,`status`:27,`process_type`:0,`owner_id`:4,`out_warehouse_id`:1,`in_warehouse_id`:2}]",
                "open ProcessMgrWindow", "select \"#process_list > tr[rec_id='9']\"",
                "reply process_list_get_detail_info [{`rec_id`:31,`spec_id`:5,`process_no`:`P9`,`spec_no`:`M5`,`expect_num`:2,`num`:2,`stock_num`:10}]",
                "reply process_list_get_detail_info [{`rec_id`:32,`spec_id`:6,`process_no`:`P9`,`spec_no`:`P6`,`expect_num`:1,`num`:1,`production_date`:`0000-00-00`,`expire_date`:`0000-00-00`}]",
                "click #btn_quick_step_produce", "reply process_step_quick_produce []", "click #btn_producing", "close");
            Clean(output, "NO VIEW");
            // The detail load sends the order id as a string, followed by 1 and 0.
            Assert.Contains("SERVER process_list_get_detail_info [\"9\",1,0]", output);
            // Arguments are the order id, owner 4, out warehouse 1 and in warehouse 2, all taken
            // from the listed order.
            Assert.Contains("SERVER process_step_quick_produce [\"9\",4,1,2]", output);
            // The alert text means "production finished".
            Assert.Contains("ALERT 仓储管理系统: 生产完毕！", output);
            Assert.Contains("CLOSE ProcessQuickStepProduceWindow 1", output);
        }

        [Fact]
        public void ConsumableIsCreatedWithAGeneratedNumber()
        {
            // The create button fetches a number from the system sequence, which fills consume_no
            // with HC0001 before the name, price and unit ratio are typed.
            var output = Lines("open ConsumeSpecWindow", "click #btn_add_consume", "reply gain_fn_sys_no_value {`name`:`HC0001`}", "click #btn_create",
                "set \"[field=consume_name]\" Tape", "set \"[field=price]\" 2.5", "set \"[field=unit_ratio]\" 10",
                "reply consume_goods_insert {`affected_rows`:1,`insert_id`:7}", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // The sequence is asked for by the name "consume_goods".
            Assert.Contains("SERVER gain_fn_sys_no_value [\"consume_goods\"]", output);
            // The first object holds only the picture url, and the second holds the whole record.
            // The typed unit ratio 10 is sent as the number 10.0.
            Assert.Contains("SERVER consume_goods_insert [{\"img_url\":\"\"},{\"consume_no\":\"HC0001\",\"consume_name\":\"Tape\",\"consume_code\":\"\",\"price\":2.5,\"unit_ratio\":10.0,\"is_disabled\":false,\"img_url\":\"\"}]", output);
            Assert.Contains("CLOSE ConsumeSpecDetailWindow 1", output);
            // The goods list is queried twice with an empty filter, once when the window opens and
            // once after the new item is saved.
            Assert.Equal(2, output.Count(l => l == "SERVER consume_goods_query [\"\"]"));
        }

        /// <summary>
        /// Each case fills the earlier fields so that the next rule fails. The order is number,
        /// then name, then a numeric price. A price of "x" gives "the price entered is not a valid
        /// number".
        /// </summary>
        [Theory]
        [InlineData("", "耗材品编号不能为空")]
        [InlineData("set \"[field=consume_no]\" H1", "耗材品名称不能为空")]
        [InlineData("set \"[field=consume_no]\" H1\nset \"[field=consume_name]\" T\nset \"[field=price]\" x\nset \"[field=unit_ratio]\" 1", "价格录入的不是有效数字")]
        public void ConsumableNeedsNumberNameAndValidPrice(string input, string alert)
        {
            // An empty object opens the editor for a new consumable.
            var output = Lines("open ConsumeSpecDetailWindow {}", input, "click #btn_save", "close");
            Assert.Equal(new[] { "ALERT 仓储管理系统: " + alert }, output.Where(l => l.StartsWith("ALERT")));
            // A failed check sends nothing at all to the server.
            Assert.Empty(HostFixture.Server(output));
        }

        [Fact]
        public void DisablingAConsumableInStockIsRefused()
        {
            // Consumable 7 is loaded, and disabling it is attempted. The stock lookup reply
            // reports 3 in stock.
            var output = Lines("reply consume_goods_get {`consume_no`:`H1`,`consume_name`:`T`,`price`:1,`unit_ratio`:1,`is_disabled`:false}",
                "open ConsumeSpecDetailWindow {`consumeId`:7}", "set \"[field=is_disabled]\" on",
                "reply consume_stock_spec_get_stocknum_by_consume_id {`stock_num`:3}", "click #btn_save", "close");
            // The alert says the consumable has stock and cannot be disabled, so any stock above
            // zero blocks disabling.
            Assert.Contains("ALERT 仓储管理系统: 该耗材品有库存，不能停用", output);
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER consume_goods_update"));
        }

        [Fact]
        public void EditedConsumableKeepsItsStoredPicture()
        {
            // Only the name is edited. The stored picture url comes from the get reply.
            var output = Lines("reply consume_goods_get {`consume_no`:`H1`,`consume_name`:`T`,`price`:1,`unit_ratio`:1,`is_disabled`:false,`img_url`:`http://img/h1.png`}",
                "open ConsumeSpecDetailWindow {`consumeId`:7}", "set \"[field=consume_name]\" Tape",
                "reply consume_goods_update {`affected_rows`:1}", "click #btn_save");
            Clean(output, "NO VIEW");
            // The stored url appears both in the key object next to consume_id 7 and in the
            // record, so saving does not blank the picture.
            Assert.Contains("SERVER consume_goods_update [{\"consume_id\":7,\"img_url\":\"http://img/h1.png\"},{\"consume_no\":\"H1\",\"consume_name\":\"Tape\",\"consume_code\":\"\",\"price\":1.0,\"unit_ratio\":1.0,\"is_disabled\":false,\"img_url\":\"http://img/h1.png\"}]", output);
            Assert.Contains("CLOSE ConsumeSpecDetailWindow 1", output);
        }

        [Fact]
        public void ConsumablesStockInIsSubmittedWithThePickedLines()
        {
            // Stock-in type 1 picks consumable 7, whose unit ratio is 10 and unit is 1, and the
            // quantity is set to 20 on its row.
            var output = Lines("open ConsumeStockInWindow", "set #stock_in_type 1",
                "reply consume_goods_query [{`rec_id`:7,`consume_no`:`C7`,`consume_name`:`Box`}]",
                "reply consume_goods_select {`consume_id`:7,`consume_no`:`C7`,`consume_name`:`Box`,`unit_ratio`:10,`unit`:1}",
                "click #btn_add_consume", "select \"#consume_list > tr[rec_id='7']\"", "menu #mnu_select", "click #btn_save",
                "set \"#consume_list > tr[data-consume_id='7'] [field=num]\" 20", "show #consume_count",
                "reply consume_stock_in_insert {`consume_in_id`:11,`code`:0}", "click #btn_submit", "close");
            Clean(output, "NO VIEW");
            // The picker fetches the chosen consumable by its id.
            Assert.Contains("SERVER consume_goods_select [{\"consume_id\":7}]", output);
            // The count shown is the quantity total with four decimals.
            Assert.Contains("<span id=\"consume_count\">20.0000</span>", output);
            // box_num is quantity divided by unit ratio: 20 / 10 gives "2.0000". The row also
            // carries the consume id, type 1 and unit 1, and ends with 0.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"03-num:0002-20;07-box_num:0006-2.0000;05-price:0000-;06-remark:0000-;10-consume_id:0001-7;04-type:0001-1;04-unit:0001-1\\\",0]]\"]", output);
            // The order header starts with type 1, and the insert's last argument is true.
            Assert.Contains(output, l => l.StartsWith("SERVER consume_stock_in_insert [\"04-type:0001-1;") && l.EndsWith(",true]"));
            // This alert ends with an ASCII "!", unlike the production save alert.
            Assert.Contains("ALERT 仓储管理系统: 保存成功!", output);
        }

        [Fact]
        public void ConsumablesStockOutForAnEmployeeIsSavedAndReloaded()
        {
            // Type 1 needs an owner and an employee, set here to 4 and 8. The picked consumable
            // has unit ratio 0, and quantity 3 is entered.
            var output = Lines("open ConsumeStockOutWindow", "set #stock_out_type 1", "set \"[field=owner_id]\" 4", "set \"[field=employee_id]\" 8",
                "reply consume_goods_query [{`rec_id`:7,`consume_no`:`C7`,`consume_name`:`Box`}]",
                "reply consume_goods_select {`consume_id`:7,`consume_no`:`C7`,`consume_name`:`Box`,`unit_ratio`:0,`unit`:1}",
                "click #btn_add_consume", "select \"#consume_list > tr[rec_id='7']\"", "menu #mnu_select", "click #btn_save",
                "set \"#consume_list > tr[data-consume_id='7'] [field=num]\" 3",
                "reply consume_stock_out_insert {`consume_out_id`:21,`code`:0}", "reply consume_stock_out_get_by_id {`consume_out_id`:21,`type`:1,`status`:5}",
                "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // With unit ratio 0, box_num is sent empty ("0000-") instead of being divided.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"03-num:0001-3;07-box_num:0000-;05-price:0000-;06-remark:0000-;10-consume_id:0001-7;04-type:0001-1;04-unit:0001-1\\\",0]]\"]", output);
            // Every header field is encoded, including the empty ones, and the insert's last
            // argument is false.
            Assert.Contains("SERVER consume_stock_out_insert [\"04-type:0001-1;08-owner_id:0001-4;11-employee_id:0001-8;15-to_warehouse_id:0000-;07-contact:0000-;05-telno:0000-;07-address:0000-;12-logistics_id:0000-;12-logistics_no:0000-;07-flag_id:0000-;06-remark:0000-\",false]", output);
            // The new id 21 from the insert reply is used to reload the header.
            Assert.Contains("SERVER consume_stock_out_get_by_id [21]", output);
            // The rows are reloaded by the same id.
            Assert.Contains("SERVER consume_stock_out_detail_get_by_consumeoutid [21]", output);
        }

        [Fact]
        public void ARemarkAppliedToAllRowsOfAStoredStockOutIsSavedWithEveryRow()
        {
            // Selects the remark editor of stored row 41.
            var remark = "\"#consume_list > tr[rec_id='41'] [field=remark]\"";
            // Stored stock-out 5 has rows 41 and 42. The remark is typed on row 41 and then
            // applied to every row with the apply-all button, which is focused before it is
            // clicked.
            var output = Fresh("reply consume_stock_out_get_by_id {`consume_out_id`:5,`type`:1,`status`:5,`owner_id`:4,`employee_id`:8,`$keep`:true}",
                "reply consume_stock_out_detail_get_by_consumeoutid [{`rec_id`:41,`consume_id`:7,`consume_no`:`C7`,`num`:2},{`rec_id`:42,`consume_id`:8,`consume_no`:`C8`,`num`:3}]",
                "open ConsumeStockOutWindow {`consumeoutId`:5}", "focus " + remark, "set " + remark + " 急用", "focus #btn_apply_all", "click #btn_apply_all",
                "reply consume_stock_out_update {`code`:0}", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            var rows = HostFixture.Server(output).Single(l => l.StartsWith("SERVER sys_import_tmp"));
            // Splitting on the encoded remark gives one more piece than it has occurrences, so the
            // 2 here means both rows carry it.
            Assert.Equal(2, rows.Split(new[] { "06-remark:0002-急用" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void StockOutOrdersAreCheckedThenCompletedOnlyWhenConfirmed()
        {
            // A "no" command answers the next confirmation and unanswered ones default to yes. The
            // check is therefore confirmed, the first complete is declined and the second is
            // confirmed.
            var output = Lines("reply consume_stock_out_query [{`rec_id`:21,`consume_out_no`:`CO21`,`consume_out_id`:21}]", "open ConsumeStockOutManangeWindow",
                "select \"#stockout_order_list > tr[rec_id='21']\"", "click #btn_check", "no", "click #btn_stockout_complete", "click #btn_stockout_complete", "close");
            Clean(output, "NO VIEW");
            // The flags lookup for class 0 runs twice while the window opens. Check and complete
            // each send the order id as a string and then a parameterless cur_select. Complete
            // appears only once because the declined attempt sends nothing.
            Assert.Equal(new[] { "SERVER cfg_flags_get_by_class [0,false]", "SERVER cfg_flags_get_by_class [0,false]", "SERVER consume_stock_out_query [\"\"]", "SERVER consume_stock_out_detail_get_by_consumeoutid [21]",
                "SERVER consume_stock_out_check [\"21\"]", "SERVER consume_stock_out_cur_select []",
                "SERVER consume_stock_out_complete [\"21\"]", "SERVER consume_stock_out_cur_select []" }, HostFixture.Server(output));
            // The prompts ask to confirm checking and completing the consumables stock-out order,
            // and each is shown with the answer given.
            Assert.Equal(new[] { "CONFIRM 确定审核耗材出库单吗? -> yes", "CONFIRM 确认完成耗材出库单吗? -> no", "CONFIRM 确认完成耗材出库单吗? -> yes" },
                output.Where(l => l.StartsWith("CONFIRM")).ToArray());
        }

        /// <summary>
        /// Type 0 means no type is chosen. Type 1 (employee use) needs owner and employee, and type
        /// 2 (transfer) needs a target warehouse.
        /// </summary>
        [Theory]
        [InlineData("0", "", "请选择出库类型")]
        [InlineData("1", "", "员工领用类型需要选择货主和员工")]
        [InlineData("2", "", "调拨出库类型需要选择目标仓库")]
        [InlineData("2", "set \"[field=to_warehouse_id]\" 3", "请选择出库货品")]
        public void ConsumablesStockOutNeedsItsTypesParties(string type, string input, string alert)
        {
            var output = Lines("open ConsumeStockOutWindow", "set #stock_out_type " + type, input, "click #btn_save", "close");
            Assert.Equal(new[] { "ALERT 仓储管理系统: " + alert }, output.Where(l => l.StartsWith("ALERT")));
            // Only the flags lookup made while opening is sent, so nothing is saved.
            Assert.Equal(new[] { "SERVER cfg_flags_get_by_class [0,false]" }, HostFixture.Server(output).Where(l => !l.EndsWith("_list []")));
        }

        [Fact]
        public void StockInOrdersAreCheckedWithTheirErrorsListedAndOpenReadOnly()
        {
            // Stock-in 11 fails its check with a shortage error. The cur_select reply then
            // refreshes the row to status 10. After the error list is closed, a double-click opens
            // the order with one row of quantity 5.
            var output = Lines("reply consume_stock_in_query [{`rec_id`:11,`consume_in_no`:`CI11`,`status`:5,`consume_in_id`:11}]",
                "open ConsumeStockInManangeWindow", "select \"#stockin_order_list > tr[rec_id='11']\"",
                "reply consume_stock_in_check [{`rec_id`:11,`consume_in_no`:`CI11`,`error`:`库存不足`}]",
                "reply consume_stock_in_cur_select [{`rec_id`:11,`consume_in_no`:`CI11`,`status`:10,`consume_in_id`:11}]",
                "click #btn_check", "close",
                "reply consume_stock_in_get_by_id {`consume_in_id`:11,`type`:1,`status`:10}",
                "reply consume_stock_in_detail_get_by_consumeinid [{`rec_id`:41,`consume_no`:`C7`,`num`:5}]",
                "dblclick \"#stockin_order_list > tr[rec_id='11'] td\"", "show #consume_count", "show #btn_add_consume", "close", "close");
            Clean(output, "NO VIEW");
            // Stock-in screens look up flags of class 16, where stock-out uses class 0. The
            // sequence is the open, row details, check, refresh, then opening the order window
            // with its own flags, header and rows.
            Assert.Equal(new[] { "SERVER cfg_flags_get_by_class [16,false]", "SERVER cfg_flags_get_by_class [16,false]",
                "SERVER consume_stock_in_query [\"\"]", "SERVER consume_stock_in_detail_get_by_consumeinid [11]",
                "SERVER consume_stock_in_check [\"11\"]", "SERVER consume_stock_in_cur_select []", "SERVER cfg_flags_get_by_class [16,false]",
                "SERVER consume_stock_in_get_by_id [11]", "SERVER consume_stock_in_detail_get_by_consumeinid [11]" }, HostFixture.Server(output).Where(l => !l.EndsWith("_list []")));
            // The title means "consumables stock-in check error list".
            Assert.Contains("TITLE 耗材入库单审核错误列表", output);
            Assert.Contains("<span id=\"consume_count\">5.0000</span>", output);
            // The order opened at status 10 shows its add button as disabled.
            Assert.Contains(output, l => l.StartsWith("<button id=\"btn_add_consume\"") && l.Contains("disabled"));
        }

        [Fact]
        public void ConsumablesAreAddedToStockAndThoseNotDeletableAreListed()
        {
            // Consumable 7 is added to stock through the picker, and a delete is then tried. The
            // delete reply lists the rows that could not be removed, with the reason "has stock".
            var output = Lines("open ConsumeStockSpecWindow", "reply consume_goods_query [{`rec_id`:7,`consume_no`:`C7`,`consume_name`:`Box`}]",
                "click #btn_addconsume", "select \"#consume_list > tr[rec_id='7']\"", "menu #mnu_select",
                "reply consume_stock_spec_query [{`rec_id`:7,`consume_no`:`C7`,`consume_name`:`Box`,`stock_num`:2}]", "click #btn_save",
                "select \"#all_goods_list > tr[rec_id='7']\"",
                "reply consume_stock_spec_del [{`consume_id`:7,`consume_no`:`C7`,`consume_name`:`Box`,`message`:`有库存`}]", "click #btn_delconsume", "close", "close");
            Clean(output, "NO VIEW");
            // The picker lists only enabled consumables, filtered by is_disabled 0. The picked ids
            // are imported, added with a parameterless call and the stock list is reloaded. The
            // delete sends the id string and reloads the list again.
            Assert.Equal(new[] { "SERVER consume_stock_spec_query [\"\"]", "SERVER consume_goods_query [\"11-is_disabled:0001-0\"]",
                "SERVER sys_import_tmp [\"[7]\"]", "SERVER consume_stock_spec_add_consume []", "SERVER consume_stock_spec_query [\"\"]",
                "SERVER consume_stock_spec_del [\"7\"]", "SERVER consume_stock_spec_query [\"\"]" }, HostFixture.Server(output));
            // The rows returned by the delete are shown under the title "consumables that cannot
            // be deleted".
            Assert.Contains("TITLE 不可删除耗材品列表", output);
        }

        [Fact]
        public void StockChangeHistoryOpensTheOrderOfAnInRow()
        {
            // Opens the change history of consumable 7. The double-clicked row is type 1 and names
            // order 11.
            var output = Lines("reply consume_change_history_query [{`rec_id`:1,`order_no`:`CI11`,`type`:1,`consumeio_id`:11}]",
                "open ConsumeStockSpecChangeWindow {`consume_id`:7}", "dblclick \"#consume_in_change_list > tr[rec_id='1'] td\"", "close", "close");
            Assert.Contains("SERVER consume_goods_get [7]", output);
            // The history filter ends with type 1 and consume_id 7. Only its end is checked, so
            // its earlier fields are not fixed here.
            Assert.Contains(output, l => l.StartsWith("SERVER consume_change_history_query [\"") && l.EndsWith(";04-type:0001-1;10-consume_id:0001-7\"]"));
            // A type 1 row loads the stock-in order by its consumeio_id and opens the stock-in
            // window.
            Assert.Contains("SERVER consume_stock_in_get_by_id [11]", output);
            Assert.Contains("OPEN ConsumeStockInWindow", output);
        }

        /// <summary>
        /// Each export window is paired with the query its search sends.
        /// </summary>
        [Theory]
        [InlineData("ExportBomDetailWindow", "goods_bom_detail_query")]
        [InlineData("ExportDefectTransferDetailWindow", "stock_defect_export_query")]
        [InlineData("ExportPackageDetailWindow", "cfg_package_match_by_composition_detail_query")]
        [InlineData("ExportPackageUseDetailWindow", "package_use_analysis_detail_query")]
        [InlineData("ExportProcessOutWindow", "goods_process_export_query")]
        [InlineData("ExportPurchaseOrderDetailWindow", "purchase_export_query")]
        [InlineData("ExportStockPackByOrderWindow", "stock_pack_export_by_orders_query")]
        [InlineData("ExportStockPackWindow", "stock_pack_export_query")]
        [InlineData("ExportTradeSplitConsistWindow", "trade_split_policy_detail_export")]
        [InlineData("ConsumeStockInDetailExportWindow", "consume_stock_in_detail_export")]
        public void ExportWindowWritesTheListItSearched(string window, string query)
        {
            // A unique temporary file receives the export and is deleted in finally, even if an
            // assert fails.
            var file = Path.Combine(Path.GetTempPath(), "wms-export-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                // Consumables windows are searched by consume_no and the others by order_no. The
                // reply carries both fields so that one canned pair of rows fits every window.
                var output = Lines("open " + window, "set \"[qp=" + (window.StartsWith("Consume") ? "consume_no" : "order_no") + "]\" A1",
                    "reply " + query + " [{`rec_id`:1,`order_no`:`A1`,`consume_no`:`A1`,`num`:2},{`rec_id`:2,`order_no`:`A1`,`consume_no`:`A1`,`num`:3}]",
                    "click #btn_search", "file " + file, "click #btn_export", "close");
                Clean(output, "NO VIEW");
                // The searched value A1 is sent as the length-prefixed filter on the matching
                // field.
                Assert.Contains("SERVER " + query + " [\"" + (window.StartsWith("Consume") ? "10-consume_no" : "08-order_no") + ":0002-A1\"]", output);
                // The export reports the file path and the count of 2 rows written.
                Assert.Contains("EXPORT " + file + " 2", output);
                var lines = File.ReadAllLines(file);
                // The file holds a header line plus the two rows.
                Assert.Equal(3, lines.Length);
                // The first data row ends with its num value 2.
                Assert.EndsWith("2", lines[1]);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void FormulaTemplatesSendOnlyRenamedAndDeletedRows()
        {
            // Template 3 is renamed from A to A2, and template 5 is selected and deleted, while
            // template 4 is left as it is. The window argument 5 is passed on to the list call.
            var output = Lines("reply formula_template_list [{`rec_id`:3,`template_name`:`A`},{`rec_id`:4,`template_name`:`B`},{`rec_id`:5,`template_name`:`C`}]",
                "open FormulaTemplateWindow 5", "set \"#template_list > tr[rec_id='3'] [field=template_name]\" A2",
                "select \"#template_list > tr[rec_id='5']\"", "click #btn_delete", "click #btn_save");
            // Only changed rows are imported, each as id, name and flag: 0 for the rename and 1
            // for the delete, which keeps its old name C. The parameterless update call follows
            // the import.
            Assert.Equal(new[] { "SERVER formula_template_list [5]", "SERVER sys_import_tmp [\"[[3,\\\"A2\\\",0],[5,\\\"C\\\",1]]\"]", "SERVER formula_template_update []" },
                HostFixture.Server(output));
            Assert.Contains("CLOSE FormulaTemplateWindow 1", output);
        }
    }
}
