/*
 * Drives the stock, batch, correction and expiry screens through scripted host sessions. Each test
 * checks the lines the session leaves behind: server requests, alerts, confirmations, opened and
 * closed windows, and rendered screen fragments. Each step list passes reply lines that queue a
 * server answer ahead of the click, selection or menu that sends the matching request. Assertions
 * pick out requests with their exact arguments, alert texts through AlertMessages, and markup
 * through HostFixture.Screen. Filter arguments travel as strings of length-prefixed pairs, name
 * length then name, value length then value, for example 09-stock_num:0001-3. The host collection
 * keeps these tests from running in parallel with the rest of that collection.
 */
using System;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Stock queries (stock, details, changes, positions, zones, age, abnormal positions), batches
    /// and their certificates, corrections, and expiry.
    /// </summary>
    [Collection("host")]
    public class StockQueryTests
    {
        /// <summary>
        /// Both canned replies answer the stock list's first load; backticks quote strings inside
        /// step lines, and Totals also answers later searches and the details screen.
        /// </summary>
        const string Totals = "reply stock_spec_total_query {`total_num`:5,`total_stock_num`:5,`total_defect_num`:0}";
        /// <summary>
        /// One stock row, rec_id 7 with warehouse 1 and owner 2; later steps select it by rec_id,
        /// and its spec number S7 shows again on the change screen.
        /// </summary>
        const string StockRows = "reply stock_spec_query [{`rec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`,`stock_num`:5,`available_num`:4,`warehouse_id`:1,`owner_id`:2,`img_url`:``}]";

        // ---- stock ----

        [Fact]
        public void StockListShowsTotalsTheRowsPositionsAndItsChangesWhoseRowsOpenTheirOrder()
        {
            // Each reply sits just ahead of the step that requests it: the position reply comes
            // before selecting row 7, and the goods and change-history replies come before the
            // change menu. The closing lines end the windows opened along the way.
            var output = Lines(StockRows, Totals, "open StockQueryWindow", "show #total_stock",
                "reply stock_spec_get_position_stock [{`rec_id`:1,`position_no`:`A1`,`stock_num`:5}]",
                "select #all_goods_list > tr[rec_id=7]", "show #goods_position_stock_list",
                "reply goods_spec_get_by_spec_id {`spec_no`:`S7`,`goods_name`:`Cup`}",
                "reply stock_change_history_query [{`rec_id`:3,`order_no`:`RK1`,`num`:5,`type`:1,`stockio_id`:9}]",
                "menu #mnu_stock_change", "show #spec_info", "dblclick #stock_in_change_list > tr[rec_id=3]",
                "close", "close", "close");
            // The total renders with four decimals, so total_stock_num 5 shows as 5.0000.
            Assert.Equal("<span id=\"total_stock\">5.0000</span>", HostFixture.Screen(output, "<span id=\"total_stock\""));
            // From the stock list the position lookup sends the row's spec id 7 with empty
            // warehouse and owner, unlike the details screen, which sends the row's own ids.
            Assert.Contains("SERVER stock_spec_get_position_stock [7,\"\",\"\"]", output);
            Assert.Contains(">A1</td>", HostFixture.Screen(output, "<table id=\"goods_position_stock_list\""));
            // The change list is limited to the goods and the in-stock tab (type 1) from the month's start.
            Assert.Contains("SERVER goods_spec_get_by_spec_id [7]", output);
            // Only the start and the end of the argument are fixed, leaving the dates in between
            // open; 0010 is the length of a yyyy-MM-dd value.
            Assert.Contains(output, l => l.StartsWith("SERVER stock_change_history_query [\"08-end_date:0010-") && l.EndsWith(";04-type:0001-1;07-spec_id:0001-7\"]"));
            // S7 here comes from the goods lookup's reply, which fills the spec_info panel.
            Assert.Contains(">S7</span>", HostFixture.Screen(output, "<div id=\"spec_info\""));
            // An in-stock change opens its stock-in order (a screen of the stock-in batch).
            Assert.Contains(output, l => l.StartsWith("OPEN StockInNewWindow") || l.EndsWith("stock_in/stockin_new.html"));
        }

        /// <summary>
        /// The first delete click has no row chosen and only alerts; the second comes after a fresh
        /// search and selecting row 7, so it confirms and sends the delete.
        /// </summary>
        [Fact]
        public void StockAddsChosenGoodsToTheWarehousesAndDeletesOnlyWhatTheServerAllows()
        {
            // Adding goods to all warehouses asks for confirmation first, then opens the goods
            // picker, whose search is answered by the goods_spec_select reply.
            var output = Lines(StockRows, Totals, "open StockQueryWindow",
                "reply goods_spec_select [{`rec_id`:8,`spec_no`:`S8`,`goods_name`:`Pan`}]",
                "click #btn_addspec", "click #btn_search", "close",
                "click #btn_delspec",
                StockRows, Totals, "click #btn_search", "select #all_goods_list > tr[rec_id=7]",
                "reply stock_spec_del_goodsspec [{`spec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`}]",
                "click #btn_delspec", "close", "close");
            Assert.Contains("CONFIRM 确定将货品添加到所有仓库吗? -> yes", output);
            Assert.Contains("OPEN GoodsSpecSelectWindow", output);
            // Only one alert appears, for the delete with nothing selected; the server's reply
            // naming row 7 goes to an error list instead.
            Assert.Equal(new[] { "请选择要删除的库存货品" }, AlertMessages(output));
            Assert.Contains("CONFIRM 确定要删除货品吗? -> yes", output);
            // The argument list is left open after the bracket, so the way the chosen rows are
            // sent is not pinned down.
            Assert.Contains(output, l => l.StartsWith("SERVER stock_spec_del_goodsspec ["));
            // The goods that could not be deleted are listed.
            Assert.Contains("OPEN ErrorListWindow", output);
        }

        [Fact]
        public void StockDetailsSearchByWarehouseAndOpenTheChangesOfTheRowsOwner()
        {
            // The first search has x in the quantity filter and must be refused on screen; the
            // second has 3 and is answered by the second Totals reply.
            var output = Lines(Totals, "open StockDetailQueryWindow",
                "reply stock_spec_detail_query [{`rec_id`:7,`spec_id`:7,`spec_no`:`S7`,`warehouse_id`:1,`owner_id`:2}]", Totals,
                "set #stock_num x", "click #btn_search", "set #stock_num 3", "click #btn_search",
                "reply stock_spec_get_position_stock [{`rec_id`:1,`position_no`:`A1`}]",
                "select #all_goods_list > tr[rec_id=7]",
                "menu #mnu_stock_change", "close", "close");
            Clean(output, "NO VIEW");
            // The one alert belongs to the non-numeric x; the value 3 passes.
            Assert.Equal(new[] { "录入数字不是有效数字" }, AlertMessages(output));
            // stock_num has 9 letters and the value 3 has one character, giving
            // 09-stock_num:0001-3.
            Assert.Contains("SERVER stock_spec_detail_query [\"09-stock_num:0001-3\"]", output);
            // Selecting row 7 here passes its warehouse 1 and owner 2, not the empty strings the
            // stock list sends.
            Assert.Contains("SERVER stock_spec_get_position_stock [7,1,2]", output);
            // The row's owner goes to the change screen with the goods.
            Assert.Contains("OPEN StockChangeWindow", output);
            // The owner filter may sit anywhere in the argument, while the spec id must close it.
            Assert.Contains(output, l => l.StartsWith("SERVER stock_change_history_query [\"") && l.Contains("owner_id:0001-2") && l.EndsWith("07-spec_id:0001-7\"]"));
        }

        [Fact]
        public void PositionChangesAreSearchedForTheGoodsAndPosition()
        {
            // The window opens with arguments; the yyyy-MM-dd days pass unchanged into start_date
            // and end_date, each with a value ten characters long.
            var output = Lines("open StockPositionChangeWindow {`spec_id`:7,`warehouse_id`:`1`,`position_no`:`A1`,`startDay`:`2026-11-01`,`endDay`:`2026-11-30`}", "close");
            Clean(output, "NO VIEW");
            // Dropping the lines that end in _list [] leaves exactly two requests in this order:
            // the goods lookup, then the position history with position_no A1 of length 0002.
            Assert.Equal(new[] { "SERVER goods_spec_get_by_spec_id [7]",
                "SERVER stock_position_change_history_query [\"07-spec_id:0001-7;12-warehouse_id:0001-1;11-position_no:0002-A1;10-start_date:0010-2026-11-01;08-end_date:0010-2026-11-30\"]" }, HostFixture.Server(output).Where(l => !l.EndsWith("_list []")));
        }

        [Fact]
        public void ChangesWithoutGoodsAreRefused()
        {
            // spec_id 0 with a blank warehouse and owner stands for no goods chosen.
            var output = Lines("open StockChangeWindow {`spec_id`:0,`warehouse_id`:``,`owner_id`:``}", "close");
            Assert.Equal(new[] { "选择货品有误!" }, AlertMessages(output));
            // Apart from list loads, nothing reaches the server once the goods are refused.
            Assert.Empty(HostFixture.Server(output).Where(l => !l.EndsWith("_list []")));
        }

        // ---- query screens ----

        [Theory]
        [InlineData("StockAbnormalPositionWindow", "stock_abnormal_position_query", "[qp=position_no]", "A1", "11-position_no:0002-A1")]
        [InlineData("StockPositionQueryWindow", "stock_position_query", "[qp=position_no]", "A1", "11-position_no:0002-A1")]
        [InlineData("StockExpireQueryWindow", "stock_expire_query", "#validity_to", "30", "09-date_from:0000-;07-date_to:0000-;11-validity_to:0002-30")]
        [InlineData("StockPositionAdjustDetailWindow", "stock_position_adjust_detail_query", "[qp=adjust_no]", "YW1", "09-adjust_no:0003-YW1")]
        [InlineData("StockThermalStatWindow", "cfg_logistics_num_query", "[qp=logistics_id]", "3", "12-logistics_id:0001-3;10-start_date:0000-;08-end_date:0000-")]
        public void QueryScreensSearchWithTheirFilters(string window, string command, string filter, string value, string param)
        {
            // Each row opens its window, types the value into its filter field and searches. The
            // expected argument holds every filter the screen sends, including empty ones such as
            // date_from:0000- on the expiry screen.
            var output = Lines("open " + window, "set " + filter + " " + value, "click #btn_search", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER " + command + " [\"" + param + "\"]", output);
        }

        [Fact]
        public void StockAgeChecksTheAgeRangeBeforeItSearches()
        {
            // A lower bound of 30 above an upper bound of 10 is refused; raising the upper bound
            // to 60 lets the search go out.
            var output = Lines("open StockAgeWindow", "set #age_from 30", "set #age_to 10", "click #btn_search",
                "set #age_to 60", "click #btn_search", "close");
            Clean(output, "NO VIEW");
            Assert.Equal(new[] { "库龄天数筛选条件输入有误！" }, AlertMessages(output));
            // Only the valid range is sent: age_from (8 letters) with 30, and age_to (6 letters)
            // with 60.
            Assert.Contains("SERVER stock_age_query [\"08-age_from:0002-30;06-age_to:0002-60\"]", output);
        }

        [Fact]
        public void ZoneStockOpensItsPositionsAndAMoveOrderForTheCheckedOnes()
        {
            // The zone row carries stock_spec_id 7, zone_id 3 and defect 0 for the position menu.
            // The position row 9 carries spec 7 and position 4 for the move order, whose goods
            // reply proposes a move to position 8.
            var output = Lines("reply stock_zone_query [{`rec_id`:1,`zone_no`:`Z1`,`stock_spec_id`:7,`zone_id`:3,`defect`:0}]",
                "open StockZoneQueryWindow", "select #stock_zone_list > tr[rec_id=1]",
                "reply stock_detail_query_by_zone [{`rec_id`:9,`position_no`:`A1`,`spec_id`:7,`position_id`:4,`batch_id`:0,`defect`:0,`expire_date`:``}]",
                "menu #mnu_position_detail", "select #goods_position_stock_list > tr[rec_id=9]",
                "reply stock_zone_query_new_query [{`rec_id`:9,`spec_no`:`S7`,`owner_id`:2,`warehouse_id`:1,`spec_id`:7,`unit_ratio`:6,`stock_num`:40,`max_stock`:50,`from_stock_num`:30,`from_pre_num`:5,`from_position`:4,`to_position`:8}]",
                "menu #mnu_new_order", "click #btn_use_box", "show #goods_list",
                "reply stock_zone_query_new_order {`code`:0}",
                "click #btn_save", "close", "close");
            Clean(output, "NO VIEW");
            // The zone row reaches the server through sys_import_tmp as [stock_spec_id, zone_id,
            // defect] = [7,3,0]; the zone query then goes out with no arguments of its own.
            Assert.Contains("SERVER sys_import_tmp [\"[[7,3,0]]\"]", output);
            Assert.Contains("SERVER stock_detail_query_by_zone []", output);
            // The checked position row goes the same way: spec 7, a filter string of its empty
            // expire date, batch 0 and defect 0, then position 4.
            Assert.Contains("SERVER sys_import_tmp [\"[[7,\\\"11-expire_date:0000-;08-batch_id:0001-0;06-defect:0001-0\\\",4]]\"]", output);
            // By box: capacity 50, stock 30 and 5 coming leave room for 15, that is 2 boxes of 6.
            var goods = HostFixture.Screen(output, "<table id=\"goods_list\"");
            Assert.Contains("field=\"box_num\" value=\"2\"", goods);
            // num is box_num times unit_ratio, 2 × 6 = 12, which is three short of the 15 free
            // units because only whole boxes count.
            Assert.Contains("field=\"num\" value=\"12\"", goods);
            // The new order is saved with the goods row's owner 2 and warehouse 1 and an empty
            // remark.
            Assert.Contains("SERVER stock_zone_query_new_order [\"08-owner_id:0001-2;12-warehouse_id:0001-1;06-remark:0000-\"]", output);
            Assert.Contains("ALERT 仓储管理系统: 新建成功", output);
            // The move-order dialog closes with 1 after the save succeeds.
            Assert.Contains("CLOSE StockZoneQueryNewOrderWindow 1", output);
        }

        // ---- batches ----

        const string BatchRows = "reply stock_goods_batch_query [{`rec_id`:3,`batch_no`:`B3`,`owner_name`:`Own`}]";

        [Fact]
        public void BatchesAreEditedCreatedDisabledAndRecovered()
        {
            // The first change click has no row chosen and alerts; the second edits row 3, whose
            // get reply fills the dialog. Disable and recover each reselect row 3 and take a fresh
            // BatchRows reply for the reload.
            var output = Lines(BatchRows, "open StockBatchQueryWindow", "click #btn_chg",
                "select #batch_list > tr[rec_id=3]",
                "reply stock_goods_batch_get {`rec_id`:3,`batch_no`:`B3`,`owner_id`:2,`remark`:`old`}",
                "click #btn_chg", "set \"#batch_info [field=remark]\" new", "click #btn_save",
                "reply stock_goods_batch_get {`rec_id`:3,`batch_no`:`B3`,`owner_name`:`Own`,`remark`:`new`}",
                "click #btn_new", "set \"#batch_info [field=batch_no]\" B4", BatchRows, "click #btn_save",
                "select #batch_list > tr[rec_id=3]", BatchRows, "click #btn_disable",
                "select #batch_list > tr[rec_id=3]", BatchRows, "menu #mnu_recover", "close");
            Clean(output, "NO VIEW");
            // The three alerts come in step order: the change with no selection, then disable,
            // then recover.
            Assert.Equal(new[] { "请选择修改的批次", "停用成功", "恢复成功" }, AlertMessages(output));
            // The update sends id 3 and the whole form: the untouched insert_num as null,
            // is_disabled as false, and only remark changed to new.
            Assert.Contains("SERVER stock_goods_batch_update [3,{\"batch_no\":\"B3\",\"owner_id\":2,\"remark\":\"new\",\"insert_num\":null,\"is_disabled\":false}]", output);
            Assert.Contains("TITLE 新建批次", output);
            // A new batch with only a number typed sends owner null and an empty remark.
            Assert.Contains("SERVER stock_goods_batch_insert [{\"batch_no\":\"B4\",\"owner_id\":null,\"remark\":\"\",\"insert_num\":null,\"is_disabled\":false}]", output);
            // Disable and recover each pass the selected row through sys_import_tmp as [3], so
            // this line appears twice, and the two commands themselves carry no arguments.
            Assert.Equal(2, output.Count(l => l == "SERVER sys_import_tmp [\"[3]\"]"));
            Assert.Contains("SERVER stock_goods_batch_disable []", output);
            Assert.Contains("SERVER stock_goods_batch_recover []", output);
        }

        [Fact]
        public void ADuplicateBatchNumberIsToldAndTheDialogStaysOpen()
        {
            // The insert reply carries error 101 with the database's duplicate-key text, which the
            // screen turns into its own message.
            var output = Lines("open StockBatchQueryWindow", "click #btn_new", "set \"#batch_info [field=batch_no]\" B3",
                "reply stock_goods_batch_insert {`error`:101,`message`:`Duplicate entry 'B3' for key 'UK_stock_goods_batch_no'`}",
                "click #btn_save", "close", "close");
            Assert.Equal(new[] { "同一货主批次编号不能重复" }, AlertMessages(output));
            // The dialog is still open after the failed save and is ended by the first close, with
            // result 2 rather than the 1 a successful save gives elsewhere.
            Assert.Contains("CLOSE StockBatchNewWindow 2", output);
        }

        [Fact]
        public void GoodsBatchShowsItsCertificatesEditsAndRefusesAnEleventhImage()
        {
            // Builds ten image entries, rec_id 11 through 20, to fill the certificate list to its
            // limit of ten.
            var ten = string.Join(",", Enumerable.Range(11, 10).Select(i => "{`rec_id`:" + i + ",`img_url`:`u`}"));
            // With ten images listed the upload is refused with an alert; with an empty list the
            // host upload runs.
            var output = Lines("reply goods_batch_query [{`rec_id`:5,`batch_no`:`GB5`,`spec_no`:`S1`}]",
                "open StockGoodsBatchQueryWindow",
                "reply stock_order_correlate_img_get [{`rec_id`:11,`img_url`:`http://img/1.png`,`remark`:`cert`}]",
                "select #batch_list > tr[rec_id=5]", "show #picture_panel",
                "reply goods_batch_get {`batch_no`:`GB5`,`owner_id`:2}",
                "dblclick #batch_list > tr[rec_id=5]", "set \"#batch_info [field=remark]\" r",
                "reply goods_batch_query [{`rec_id`:5,`batch_no`:`GB5`,`spec_no`:`S1`}]", "click #btn_save",
                "select #batch_list > tr[rec_id=5]",
                "reply stock_order_correlate_img_get [" + ten + "]", "click #btn_upload_pic",
                "reply stock_order_correlate_img_get []", "click #btn_upload_pic",
                "click #btn_disable", "close");
            Clean(output, "NO VIEW");
            // Selecting batch 5 fetches its images with the batch id and 0.
            Assert.Contains("SERVER stock_order_correlate_img_get [5,0]", output);
            // Each image renders as a picture with its rec_id, and its remark becomes the caption.
            Assert.Contains("<li><picture src=\"http://img/1.png\" rec_id=\"11\"></picture><span>cert</span></li>", HostFixture.Screen(output, "<div id=\"picture_panel\""));
            // Double-clicking row 5 opens the edit dialog from goods_batch_get. The update sends
            // id 5, the fetched number and owner, null dates and the typed remark.
            Assert.Contains("SERVER goods_batch_update [5,{\"batch_no\":\"GB5\",\"owner_id\":2,\"production_date\":null,\"expire_date\":null,\"remark\":\"r\"}]", output);
            // The upload is the host's (a file dialog and an upload); the stand-in uploads nothing.
            Assert.Equal(new[] { "批次合格证数量已有10张，请先删除再上传", "停用成功" }, AlertMessages(output));
            Assert.Contains("HOST CommonUtil.Utils::OrderImageUpload", output);
            // Disabling sends no arguments; its success alert is the second one above.
            Assert.Contains("SERVER goods_batch_disable []", output);
        }

        [Fact]
        public void ACertificateIsDeletedFromTheImageItsMenuWasOpenedOn()
        {
            // The delete menu is opened on picture 11 in the panel, so that image's rec_id is the
            // one deleted.
            var output = Lines("reply goods_batch_query [{`rec_id`:5,`batch_no`:`GB5`}]", "open StockGoodsBatchQueryWindow",
                "reply stock_order_correlate_img_get [{`rec_id`:11,`img_url`:`u`,`remark`:`cert`}]",
                "select #batch_list > tr[rec_id=5]", "menu #mnu_pic_delete on #picture_panel picture[rec_id=11]", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("CONFIRM 确定删除此批次合格证吗？ -> yes", output);
            Assert.Contains("SERVER stock_order_correlate_img_delete [11]", output);
            // There are two fetches: one when batch 5 is selected, and one to reload the panel
            // after the delete.
            Assert.Equal(2, output.Count(l => l == "SERVER stock_order_correlate_img_get [5,0]"));
            Assert.Equal(new[] { "删除成功" }, AlertMessages(output));
        }

        // ---- corrections ----

        const string CorrectionRows = "reply stock_correction_query [{`rec_id`:4,`correction_no`:`JC4`,`owner_id`:2},{`rec_id`:5,`correction_no`:`JC5`,`owner_id`:3}]";

        [Fact]
        public void CorrectionsShowTheirDetailAndChangeTheSyncStatusOfOneOwnersOrders()
        {
            // Row 4 (owner 2) is selected to show its detail, then the sync menu item with value 1
            // changes it; the reply marks that row with an error text.
            var output = Lines(CorrectionRows, "open StockCorrectionQueryWindow",
                "reply stock_correction_detail_get [{`rec_id`:1,`spec_no`:`S1`,`num`:2}]",
                "select #order_list > tr[rec_id=4]", "show #order_detail_list",
                "reply stock_correction_chg_sync [{`rec_id`:4,`correction_no`:`JC4`,`error`:`已回传`}]",
                CorrectionRows, "menu #mnu_chg_sync > li[value=1]", "close", "close");
            Clean(output, "NO VIEW");
            Assert.Contains(">S1</td>", HostFixture.Screen(output, "<table id=\"order_detail_list\""));
            Assert.Contains("CONFIRM 确定要修改回传状态吗？ -> yes", output);
            // The chosen correction goes to the server as [4] before the change.
            Assert.Contains("SERVER sys_import_tmp [\"[4]\"]", output);
            // chg_sync takes the menu value 1 and the owner 2 of the chosen rows.
            Assert.Contains("SERVER stock_correction_chg_sync [1,2]", output);
            // A reply row carrying an error opens the error list.
            Assert.Contains("OPEN ErrorListWindow", output);
        }

        [Fact]
        public void TheSyncStatusChangesOnlyForOrdersOfOneOwner()
        {
            // The first menu use has nothing chosen; the second has rows 4 and 5, whose owners 2
            // and 3 differ.
            var output = Lines(CorrectionRows, "open StockCorrectionQueryWindow", "menu #mnu_chg_sync > li[value=1]",
                "select #order_list > tr[rec_id=4]", "check \"#order_list > tr[rec_id=5]\" on", "menu #mnu_chg_sync > li[value=1]", "close");
            Assert.Equal(new[] { "请选择要修改的纠错单", "所选单据货主不一致，请重新选择" }, AlertMessages(output));
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stock_correction_chg_sync"));
        }

        [Fact]
        public void CorrectionDetailsSearch()
        {
            var output = Lines("open StockCorrectionDetailWindow", "set [qp=correction_no] JC4", "click #btn_search", "close");
            Clean(output, "NO VIEW");
            // Opening the screen searches once with an empty filter string; the search with
            // correction_no (13 letters, value JC4 of length 3) follows.
            Assert.Equal(new[] { "SERVER stock_correction_detail_query [\"\"]", "SERVER stock_correction_detail_query [\"13-correction_no:0003-JC4\"]" }, HostFixture.Server(output).Where(l => !l.EndsWith("_list []")));
        }

        [Fact]
        public void ACorrectionChecksQuantityAndDatesThenSavesWithTheNewBatchDates()
        {
            // The steps hit each check in turn: no quantity; 9 above available_num 5; production
            // 2026-12-01 after expiry 2026-11-01; a server refusal with code 1 whose message is
            // shown; and finally code 0, which closes the window.
            var output = Lines("reply stock_crorrection_info_get {`spec_no`:`S1`,`expire_date`:`2027-01-01`,`available_num`:5,`validity_days`:0}",
                "open StockCorrectionWindow {`owner_id`:2,`spec_id`:7,`position_id`:3}",
                "click #btn_save", "set #new_num 9", "click #btn_save", "set #new_num 2",
                "set #new_production_date 2026-12-01", "set #new_expire_date 2026-11-01", "click #btn_save",
                "set #new_expire_date 2027-06-01", "reply stock_spec_detail_correction {`code`:1,`message`:`库存不足`}", "click #btn_save",
                "reply stock_spec_detail_correction {`code`:0}", "click #btn_save");
            Clean(output, "NO VIEW");
            Assert.Equal(new[] { "纠错数量不能为空或者零", "纠错数量不能大于可纠数量", "生产日期不能大于有效期", "库存不足" }, AlertMessages(output));
            // The info lookup sends the window's owner, spec and position as one JSON object.
            Assert.Contains("SERVER stock_crorrection_info_get [{\"owner_id\":2,\"spec_id\":7,\"position_id\":3}]", output);
            // validity_days is worked out from the new dates rather than taken from the info's 0:
            // from 2026-12-01 to 2027-06-01 is 31+31+28+31+30+31 = 182 days, a three-character
            // value.
            Assert.Contains("SERVER stock_spec_detail_correction [\"08-owner_id:0001-2;07-spec_id:0001-7;11-position_id:0001-3;07-new_num:0001-2;15-new_expire_date:0010-2027-06-01;12-new_batch_no:0000-;19-new_production_date:0010-2026-12-01;13-validity_days:0003-182;06-remark:0000-\"]", output);
            // The window closes with 1 only after the save is answered with code 0.
            Assert.Contains("CLOSE StockCorrectionWindow 1", output);
        }

        [Fact]
        public void ACorrectionTakesItsNewBatchFromTheOwnersBatches()
        {
            // Double-clicking batch B3 in the batch selector writes its number into the
            // new_batch_no input.
            var output = Lines("reply stock_crorrection_info_get {`spec_no`:`S1`,`expire_date`:`2027-01-01`,`available_num`:5}",
                "open StockCorrectionWindow {`owner_id`:2,`spec_id`:7}",
                "reply stock_goods_batch_select [{`rec_id`:3,`batch_no`:`B3`}]", "click #btn_sel_batch",
                "dblclick #batch_list > tr[rec_id=3]", "show [field=new_batch_no]", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("OPEN BatchSelectWindow", output);
            Assert.Contains("<input field=\"new_batch_no\" value=\"B3\">", output);
        }

        // ---- expiry ----

        [Fact]
        public void ExpiryRatioFlagsAddARowAndSaveTheChangedOnes()
        {
            // The advance-day and flag replies load the window; a new row is added at the end, and
            // its two ratio fields are typed.
            var output = Lines("reply expire_ratio_flag_advance_day_get {`advance_day`:7}",
                "reply cfg_expire_ratio_flags_get [{`rec_id`:2,`min_ratio`:0,`max_ratio`:0.5,`bg_color`:`#ff0000`,`font_color`:`#000000`,`is_disabled`:0}]",
                "open StockExpireRatioFlagWindow", "click #btn_new",
                "set \"#flag_list > tr:last-child [field=min_ratio]\" 0.5", "set \"#flag_list > tr:last-child [field=max_ratio]\" 0.8",
                "click #btn_save");
            Clean(output, "NO VIEW");
            // The new row goes to the server with id 0, so only the start of the import line is
            // fixed.
            Assert.Contains(output, l => l.StartsWith("SERVER sys_import_tmp [\"[[0,"));
            // The edit command carries no arguments; the rows were sent through sys_import_tmp
            // first.
            Assert.Contains("SERVER expire_ratio_flags_edit []", output);
            Assert.Contains("CLOSE StockExpireRatioFlagWindow 1", output);
        }

        [Fact]
        public void ARatioThatIsNoNumberIsResetAndANewAdvanceDayResendsEveryFlag()
        {
            // Row 2's max_ratio gets abc and advance_day changes from 7 to 10; the edit reply
            // names a refused flag.
            var output = Lines("reply expire_ratio_flag_advance_day_get {`advance_day`:7}",
                "reply cfg_expire_ratio_flags_get [{`rec_id`:2,`min_ratio`:0,`max_ratio`:0.5,`bg_color`:`#ff0000`,`font_color`:`#000000`,`is_disabled`:0}]",
                "open StockExpireRatioFlagWindow", "set \"#flag_list > tr[rec_id=2] [field=max_ratio]\" abc",
                "set #advance_day 10", "reply expire_ratio_flags_edit [{`flag_name`:`red`,`message`:`重叠`}]",
                "click #btn_save", "close", "close");
            Clean(output, "NO VIEW");
            // The single alert is for the non-numeric ratio.
            Assert.Equal(new[] { "请输入有效数据！" }, AlertMessages(output));
            // abc is replaced by 0, and advance_day 10 is appended to row 2's fields even though
            // that row was otherwise unchanged, so every flag is resent when the advance day
            // changes.
            Assert.Contains("SERVER sys_import_tmp [\"[[2,\\\"09-min_ratio:0001-0;09-max_ratio:0001-0;08-bg_color:0007-#ff0000;10-font_color:0007-#000000;11-is_disabled:0001-0;11-advance_day:0002-10\\\",2]]\"]", output);
            // The flags the server refused are listed, and the dialog stays open.
            Assert.Contains("TITLE 编辑到期比例标记失败", output);
            // Result 2, together with the failure list titled above, shows the dialog kept open
            // after the refused save.
            Assert.Contains("CLOSE StockExpireRatioFlagWindow 2", output);
        }

        [Fact]
        public void ExpiredGoodsMoveToAnotherWarehouseOfTheSameOwner()
        {
            // The source warehouse 1 and owner 2 come from the opening arguments, and detail_infos
            // [[7,3]] is the list of goods to move.
            var output = Lines("open StockExpireCreateTransferWindow {`warehouse_id`:1,`owner_id`:2,`detail_infos`:[[7,3]]}",
                "click #btn_save", "set #to_warehouse_id 1", "click #btn_save",
                "set #to_warehouse_id 4", "set #remark expired", "click #btn_save");
            Clean(output, "NO VIEW");
            // There are three saves: no target, then target 1, which equals the source, then
            // target 4.
            Assert.Equal(new[] { "请选择目标仓库", "同仓库间不能调拨", "调拨成功！" }, AlertMessages(output));
            // The detail list goes through sys_import_tmp unchanged before the transfer.
            Assert.Contains("SERVER sys_import_tmp [\"[[7,3]]\"]", output);
            // Only the target warehouse is checked inside the transfer's filter string.
            Assert.Contains(output, l => l.StartsWith("SERVER stock_transfer_quick [\"") && l.Contains("to_warehouse_id:0001-4"));
            Assert.Contains("CLOSE StockExpireCreateTransferWindow 1", output);
        }
    }
}
