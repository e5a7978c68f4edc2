/*
 * Drives scripted sessions of the stock movement windows through HostFixture and checks the server
 * calls, alerts, confirmations, titles, window closes, rendered tables and exported files each
 * session records. Scripts line up canned replies ahead of the step that consumes them, so the
 * order of reply and action lines matters. Order lines are written to sys_import_tmp before the
 * call that saves their order; each line is a key, its fields in the key-length and value-length
 * encoding (for example "07-spec_no:0002-S7") and a trailing mode number. Goods pickers open from
 * an add button and their own btn_save hands the chosen goods back, so many scripts click btn_save
 * once for the picker and once more for the order.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Stock movements: loans, transfers, position adjustments, defect transfers, pick-area
    /// shortage and replenishment, serial numbers, waybill numbers and the logistics scan.
    /// </summary>
    [Collection("host")]
    public class StockMoveTests
    {
        // ---- loans ----

        const string LoanRows = "reply stock_loan_query [{`rec_id`:6,`loan_no`:`JD6`,`status`:30,`note_count`:0}]";

        [Fact]
        public void LoansAreCheckedAndTheFailuresOfASubmitListed()
        {
            // Loan 6 is selected to load its lent lines, then checked and submitted, with a
            // stock_loan_cur_select reply of status 40 queued ahead of each action and a submit
            // reply that carries an error row.
            var output = Lines(LoanRows, "open StockLoanQueryWindow",
                "reply stock_loan_query_out_detail_get [{`rec_id`:1,`spec_no`:`S1`,`num`:2}]",
                "select #order_list > tr[rec_id=6]", "show #out_detail_list",
                "reply stock_loan_cur_select [{`loan_id`:6,`loan_no`:`JD6`,`status`:40}]", "click #btn_check",
                "reply stock_loan_submit [{`loan_id`:6,`loan_no`:`JD6`,`title`:``,`error`:`状态不正确`}]",
                "reply stock_loan_cur_select [{`loan_id`:6,`loan_no`:`JD6`,`status`:40}]", "click #btn_submit",
                "close", "close");
            Clean(output, "NO VIEW");
            // The lent lines of the selected loan are rendered in #out_detail_list.
            Assert.Contains(">S1</td>", HostFixture.Screen(output, "<table id=\"out_detail_list\""));
            Assert.Contains("CONFIRM 确定审核借调单？ -> yes", output);
            // The selected loan id, 6, is written to sys_import_tmp once before the check and once
            // before the submit.
            Assert.Equal(2, output.Count(l => l == "SERVER sys_import_tmp [\"[6]\"]"));
            Assert.Contains("SERVER stock_loan_check []", output);
            Assert.Contains("SERVER stock_loan_submit []", output);
            // Only the check reports success by alert; the failed submit opens the list of failed
            // submissions instead.
            Assert.Equal(new[] { "审核成功" }, AlertMessages(output));
            Assert.Contains("TITLE 递交借调单失败列表", output);
        }

        [Fact]
        public void ALoanOpensFromTheListAndSavesBothSidesLines()
        {
            // Double-clicking the row opens the editor, which is filled from the queued header and
            // from one lent and one borrowed line before the save.
            var output = Lines("reply stock_loan_query [{`rec_id`:6,`loan_no`:`JD6`,`status`:20}]", "open StockLoanQueryWindow",
                "select #order_list > tr[rec_id=6]",
                "reply stock_loan_get {`rec_id`:6,`status`:20,`out_owner_id`:2,`in_owner_id`:3,`out_warehouse_id`:1,`in_warehouse_id`:1,`remark`:`r`}",
                "reply stock_loan_query_out_detail_edit [{`rec_id`:11,`spec_id`:7,`spec_no`:`S7`,`num`:2,`available_num`:5,`position_id`:3}]",
                "reply stock_loan_query_in_detail_edit [{`rec_id`:12,`spec_id`:7,`spec_no`:`S7`,`num`:2,`position_id`:4}]",
                "dblclick #order_list > tr[rec_id=6]",
                "reply stock_loan_edit {`code`:0,`loan_id`:6}", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // The edit title shows the editor opened on a stored loan.
            Assert.Contains("TITLE 编辑借调单", output);
            // Lent lines are inout type 0, borrowed ones 1; both are updates (mode 2) of saved lines.
            Assert.Contains("SERVER sys_import_tmp [\"[[11,\\\"07-spec_no:0002-S7;10-goods_name:0000-;09-spec_name:0000-;11-position_no:0000-;08-batch_no:0000-;11-expire_date:0000-;13-available_num:0001-5;03-num:0001-2;07-box_num:0000-;06-remark:0000-;10-inout_type:0001-0;07-spec_id:0001-7;06-defect:0001-0;08-batch_id:0001-0;11-position_id:0001-3\\\",2],[12,\\\"07-spec_no:0002-S7;10-goods_name:0000-;09-spec_name:0000-;11-position_no:0000-;08-batch_no:0000-;11-expire_date:0000-;03-num:0001-2;07-box_num:0000-;06-remark:0000-;10-inout_type:0001-1;07-spec_id:0001-7;06-defect:0001-0;08-batch_id:0001-0;11-position_id:0001-4\\\",2]]\"]", output);
            // The header ends with loan_id 6 and is_submit 0; fields the reply lacks, such as
            // contact and telno, go out with a zero value length.
            Assert.Contains("SERVER stock_loan_edit [\"06-status:0002-20;12-out_owner_id:0001-2;19-out_origin_owner_id:0000-;16-out_warehouse_id:0001-1;11-in_owner_id:0001-3;18-in_origin_owner_id:0000-;15-in_warehouse_id:0001-1;07-contact:0000-;05-telno:0000-;06-remark:0001-r;07-loan_no:0000-;09-is_submit:0001-0;07-loan_id:0001-6\"]", output);
            Assert.Equal(new[] { "保存成功" }, AlertMessages(output));
            // After a successful save the editor closes with 1.
            Assert.Contains("CLOSE StockLoanWindow 1", output);
        }

        [Fact]
        public void ALoanNeedsLinesOnBothSidesWithinTheStockAndTwoOwners()
        {
            // The first editor has lent lines but no borrowed ones and is refused for that; the
            // second has lines on both sides but owner 2 on both, which is refused too.
            var output = Lines("reply stock_loan_get {`rec_id`:6,`status`:20,`out_owner_id`:2,`in_owner_id`:2,`out_warehouse_id`:1,`in_warehouse_id`:1}",
                "reply stock_loan_query_out_detail_edit [{`rec_id`:11,`spec_id`:7,`num`:9,`available_num`:5}]",
                "open StockLoanWindow {`loanId`:6}", "click #btn_save",
                "reply stock_loan_get {`rec_id`:6,`status`:20,`out_owner_id`:2,`in_owner_id`:2,`out_warehouse_id`:1,`in_warehouse_id`:1}",
                "reply stock_loan_query_out_detail_edit [{`rec_id`:11,`spec_id`:7,`num`:9,`available_num`:5}]",
                "reply stock_loan_query_in_detail_edit [{`rec_id`:12,`spec_id`:7,`num`:2}]",
                "open StockLoanWindow {`loanId`:6}", "click #btn_save", "close", "close");
            Assert.Equal(new[] { "请选择借入货品", "借入货主和借出货主不能相同" }, AlertMessages(output));
            // Neither refused save reaches stock_loan_edit.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stock_loan_edit"));
        }

        [Fact]
        public void ABorrowedLinePickedFromTheGoodsCountsItsBoxesByTheUnitRatio()
        {
            // Selector template for a field of a body row, not the header, of the borrowed list;
            // {0} takes the field name.
            var line = "\"#in_list > tr:not(.header) [field={0}]\"";
            // The goods picker opens from #btn_in_add, the double-click chooses spec 7, and
            // btn_save confirms the picker, after which goods_spec_get2 supplies the line with a
            // unit ratio of 6.
            var output = Lines("open StockLoanWindow", "set #in_warehouse_id 1", "set #in_owner_id 3",
                "reply goods_spec_select [{`rec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`}]", "click #btn_in_add",
                "dblclick #goods_list > tr[rec_id=7]",
                "reply goods_spec_get2 [{`spec_id`:7,`spec_no`:`S7`,`num`:1,`unit_ratio`:6}]", "click #btn_save",
                "set " + string.Format(line, "num") + " 15", "show " + string.Format(line, "box_num"),
                "set " + string.Format(line, "box_num") + " 3", "show " + string.Format(line, "num"),
                "show #in_goods_count", "close");
            Clean(output, "NO VIEW");
            // Borrowed goods are listed for the chosen in-owner, 3.
            Assert.Contains("SERVER goods_spec_select [\"08-owner_id:0001-3\"]", output);
            // The chosen spec 7 with a number of 1.0 is written to sys_import_tmp.
            Assert.Contains("SERVER sys_import_tmp [\"[[7,1.0]]\"]", output);
            // 15 pieces at 6 a box are 2 whole boxes; 3 boxes are 18 pieces.
            Assert.Contains("<td field=\"box_num\" filter=\"number\">2</td>", output);
            Assert.Contains("<td field=\"num\" filter=\"number\">18</td>", output);
            // The goods count follows the last quantity, 18, rather than the earlier 15.
            Assert.Contains("<span id=\"in_goods_count\">18</span>", output);
        }

        [Fact]
        public void ALentLineIsPickedFromTheWarehouseStockWithItsAvailableNumber()
        {
            // Lent goods come from the stock picker of out-warehouse 1 and out-owner 2, and the
            // chosen row is stock record 70.
            var output = Lines("open StockLoanWindow", "set #out_warehouse_id 1", "set #out_owner_id 2",
                "reply stock_spec_select_mode_spec [{`rec_id`:70,`spec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`}]",
                "click #btn_out_add", "dblclick #goods_list > tr[rec_id=70]",
                "reply stock_spec_select_mode_multi [{`spec_id`:7,`spec_no`:`S7`,`num`:2,`batch_id`:0,`expire_date`:``,`position_id`:3,`defect`:0,`available_num`:5,`unit_ratio`:2}]",
                "click #btn_save", "show #out_list", "close");
            Clean(output, "NO VIEW");
            // The picked stock record and its number, resolved in the picker's (default) mode 0.
            Assert.Contains("SERVER sys_import_tmp [\"[[70,1.0]]\"]", output);
            Assert.Contains("SERVER stock_spec_select_mode_multi [0,0]", output);
            var lent = HostFixture.Screen(output, "<table id=\"out_list\"");
            // The lent line keeps the available number of 5 from the picker's reply.
            Assert.Contains("<td field=\"available_num\">5</td>", lent);
            // Box count is the number divided by the unit ratio: 2 at 2 a box is 1 box.
            Assert.Contains("<td field=\"box_num\" filter=\"number\">1</td>", lent);
        }

        [Fact]
        public void CopyingTheLentLinesBorrowsTheirGoodsNumbersAndRemarks()
        {
            // Two stock records are picked for the lent side; "gift" is typed as the remark of the
            // S8 row only, and #btn_copy_out copies the lent lines into the borrowed list.
            var output = Fresh("open StockLoanWindow", "set #out_warehouse_id 1", "set #out_owner_id 2",
                "reply stock_spec_select_mode_spec [{`rec_id`:70,`spec_id`:7,`spec_no`:`S7`},{`rec_id`:71,`spec_id`:8,`spec_no`:`S8`}]",
                "click #btn_out_add", "dblclick #goods_list > tr[rec_id=70]", "dblclick #goods_list > tr[rec_id=71]",
                "reply stock_spec_select_mode_multi [{`spec_id`:7,`spec_no`:`S7`,`goods_no`:`G7`,`goods_name`:`Tea`,`num`:2,`available_num`:5,`position_id`:3,`batch_id`:0,`expire_date`:``,`defect`:0},"
                + "{`spec_id`:8,`spec_no`:`S8`,`goods_no`:`G8`,`goods_name`:`Cup`,`num`:4,`available_num`:5,`position_id`:3,`batch_id`:0,`expire_date`:``,`defect`:0}]",
                "click #btn_save", "set \"#out_list > tr[data-spec_id='8'] [field=remark]\" gift", "click #btn_copy_out", "show #in_list", "close");
            Clean(output);
            var borrowed = Screen(output, "<table id=\"in_list\"");
            // The borrowed list holds S7 with Tea, a row with S8's number 4, and S8's remark
            // beside its goods number G8, kept as a hidden field marked not_insert and not_used.
            Assert.Contains("<td field=\"spec_no\">S7</td><td field=\"goods_name\">Tea</td>", borrowed);
            Assert.Contains("<td field=\"num\" filter=\"number\">4</td>", borrowed);
            Assert.Contains("<input field=\"remark\" value=\"gift\"><input type=\"hidden\" field=\"goods_no\" not_insert=\"\" not_used=\"\" value=\"G8\">", borrowed);
        }

        [Fact]
        public void LoanDetailsAreSearchedAndExported()
        {
            // A temporary file with a unique name per run receives the export and is deleted at
            // the end.
            var file = Path.Combine(Path.GetTempPath(), "stock-loan-" + Guid.NewGuid().ToString("N") + ".csv");
            var output = Lines("open StockLoanQueryWindow", "click #btn_loan_detail",
                "reply stock_loan_detail_export_query [{`rec_id`:1,`loan_no`:`JD1`,`spec_no`:`S1`,`goods_name`:`Cup, big`,`num`:3}]",
                "set [qp=loan_no] JD1", "click #btn_search", "file " + file, "click #btn_export", "close", "close");
            Clean(output, "NO VIEW");
            // The search sends the typed loan number as its only filter.
            Assert.Contains("SERVER stock_loan_detail_export_query [\"07-loan_no:0003-JD1\"]", output);
            Assert.Contains("EXPORT " + file + " 1", output);
            // The CSV has a header row and one data row; the goods name holding a comma is quoted,
            // "Cup, big".
            Assert.Equal(new[] { "借调单号,商家编码,货品名称,数量", "JD1,S1,\"Cup, big\",3" }, File.ReadAllLines(file));
            File.Delete(file);
        }

        // ---- transfers ----

        [Fact]
        public void ATransferOpensFromTheListSavesItsTypedQuantityAndAsksForPrintSettings()
        {
            // Transfer 8 loads its details on selection; the double-click opens the editor with a
            // mode 0 header and one line with 9 in stock, whose number goes from 3 to 4 before
            // saving. A new search and selection then leads to the print button.
            var output = Lines("reply stock_transfer_query [{`rec_id`:8,`transfer_no`:`DB8`,`status`:20,`warehouse_id`:1}]",
                "open StockTransferQueryWindow",
                "reply stock_transfer_detail_get [{`rec_id`:1,`spec_no`:`S1`,`num`:2}]", "select #order_list > tr[rec_id=8]",
                "reply stock_transfer_get {`status`:20,`mode`:0,`owner_id`:2,`from_warehouse_id`:1,`to_warehouse_id`:4,`remark`:`r`}",
                "reply stock_transfer_detail_get [{`rec_id`:21,`spec_id`:7,`spec_no`:`S7`,`stock_num`:9,`num`:3}]",
                "dblclick #order_list > tr[rec_id=8]", "set \"#goods_list > tr[rec_id=21] [field=num]\" 4",
                "reply stock_transfer_update {`code`:0}", "click #btn_save",
                "reply stock_transfer_query [{`rec_id`:8,`transfer_no`:`DB8`,`status`:20,`warehouse_id`:1}]", "click #btn_search",
                "select #order_list > tr[rec_id=8]", "click #btn_print", "close", "close");
            Clean(output, "NO VIEW");
            // The edit title shows the editor opened on a stored transfer.
            Assert.Contains("TITLE 编辑调拨单", output);
            Assert.Contains("SERVER sys_import_tmp [\"[[21,\\\"07-spec_no:0002-S7;10-goods_name:0000-;16-from_position_no:0000-;09-stock_num:0001-9;11-to_position:0000-;03-num:0001-4;07-box_num:0000-;06-remark:0000-;07-spec_id:0001-7;06-defect:0001-0;08-batch_id:0001-0;11-expire_date:0019-0000-00-00 00:00:00\\\",2]]\"]", output);
            // The update passes the transfer id, 8, ahead of the encoded header.
            Assert.Contains("SERVER stock_transfer_update [8,\"06-status:0002-20;04-mode:0001-0;08-owner_id:0001-2;17-from_warehouse_id:0001-1;15-to_warehouse_id:0001-4;07-contact:0000-;05-telno:0000-;07-address:0000-;06-remark:0001-r;11-transfer_no:0000-;09-is_submit:0001-0\"]", output);
            Assert.Contains("CLOSE StockTransferWindow 1", output);
            // The transfer's print settings (type 4, stock_transfer); cancelled, nothing prints.
            Assert.Contains("SERVER cfg_print_template_by_type [\"stock_transfer\"]", output);
            Assert.Contains("CLOSE CommonPrintSettingWindow 2", output);
        }

        [Fact]
        public void ANewTransferTakesGoodsPickedFromTheSourceWarehouseAndIsInserted()
        {
            // A mode 0 transfer from warehouse 1 to 4 for owner 2; the first btn_save confirms the
            // goods picker and the second inserts the transfer.
            var output = Lines("open StockTransferWindow", "set #mode 0", "set #owner_id 2", "set #from_warehouse_id 1", "set #to_warehouse_id 4",
                "reply stock_spec_select_mode_spec [{`rec_id`:70,`spec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`}]",
                "click #btn_add_spec", "dblclick #goods_list > tr[rec_id=70]",
                "reply stock_spec_select_mode_multi [{`spec_id`:7,`spec_no`:`S7`,`num`:1,`stock_num`:5,`position_id`:3,`batch_id`:0,`expire_date`:``,`defect`:0,`unit_ratio`:0}]",
                "click #btn_save", "reply stock_transfer_insert {`code`:0,`transfer_id`:3}", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // Here the multi-select resolution takes 0 and 1, where the loan's lent side took 0
            // and 0.
            Assert.Contains("SERVER stock_spec_select_mode_multi [0,1]", output);
            // A new line is keyed by its spec id, 7, with mode 1, to_position 0 and an empty
            // expiry.
            Assert.Contains("SERVER sys_import_tmp [\"[[7,\\\"07-spec_no:0002-S7;10-goods_name:0000-;16-from_position_no:0000-;09-stock_num:0001-5;11-to_position:0001-0;03-num:0001-1;07-box_num:0000-;06-remark:0000-;07-spec_id:0001-7;06-defect:0001-0;08-batch_id:0001-0;11-expire_date:0000-\\\",1]]\"]", output);
            // The insert carries an empty status and no transfer id.
            Assert.Contains("SERVER stock_transfer_insert [\"06-status:0000-;04-mode:0001-0;08-owner_id:0001-2;17-from_warehouse_id:0001-1;15-to_warehouse_id:0001-4;07-contact:0000-;05-telno:0000-;07-address:0000-;06-remark:0000-;11-transfer_no:0000-;09-is_submit:0001-0\"]", output);
            Assert.Equal(new[] { "保存成功" }, AlertMessages(output));
        }

        [Fact]
        public void ANoteIsAddedToATransferAndItsCountShown()
        {
            // Transfer 8 is selected and a note added; the note's save sends type 0, the order id
            // and the message, and the returned note_count is what the list then shows.
            var output = Lines("reply stock_transfer_query [{`rec_id`:8,`transfer_no`:`DB8`,`status`:20,`note_count`:0}]",
                "open StockTransferQueryWindow", "select #order_list > tr[rec_id=8]", "click #btn_add_note",
                "set #message check", "reply common_order_note_insert {`note_count`:1}", "click #btn_save",
                "show #note_count", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER common_order_note_insert [{\"type\":0,\"order_id\":8,\"message\":\"check\"}]", output);
            Assert.Contains("<span id=\"note_count\">1</span>", output);
        }

        [Fact]
        public void ATransferRefusesMoreThanTheStockAndSavesNothing()
        {
            // Opening with a transferId loads the stored transfer; the number 10 exceeds the stock
            // of 9, so the save stops at an alert.
            var output = Lines("reply stock_transfer_get {`status`:20,`mode`:0,`owner_id`:2,`from_warehouse_id`:1,`to_warehouse_id`:4}",
                "reply stock_transfer_detail_get [{`rec_id`:21,`spec_id`:7,`stock_num`:9,`num`:3}]",
                "open StockTransferWindow {`type`:0,`transferId`:8,`status`:20,`warehouseId`:1}",
                "set \"#goods_list > tr[rec_id=21] [field=num]\" 10", "click #btn_save", "close");
            Assert.Equal(new[] { "不能大于库存数量" }, AlertMessages(output));
            // No update is sent for the refused save.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stock_transfer_update"));
        }

        [Fact]
        public void CopyingTheStockIntoAStoredTransferSavesEveryRowWithItsCopiedNumber()
        {
            var output = Fresh("reply stock_transfer_get {`status`:20,`mode`:0,`owner_id`:2,`from_warehouse_id`:1,`to_warehouse_id`:4}",
                "reply stock_transfer_detail_get [{`rec_id`:21,`spec_id`:7,`stock_num`:9,`num`:3},{`rec_id`:22,`spec_id`:8,`stock_num`:5,`num`:1}]",
                "open StockTransferWindow {`type`:0,`transferId`:8,`status`:20,`warehouseId`:1}",
                "click #btn_copy_stock", "reply stock_transfer_update {`code`:0}", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER sys_import_tmp [\"[[21,\\\"07-spec_no:0000-;10-goods_name:0000-;16-from_position_no:0000-;09-stock_num:0001-9;11-to_position:0000-;03-num:0001-9;07-box_num:0000-;06-remark:0000-;07-spec_id:0001-7;06-defect:0001-0;08-batch_id:0001-0;11-expire_date:0019-0000-00-00 00:00:00\\\",2],"
                + "[22,\\\"07-spec_no:0000-;10-goods_name:0000-;16-from_position_no:0000-;09-stock_num:0001-5;11-to_position:0000-;03-num:0001-5;07-box_num:0000-;06-remark:0000-;07-spec_id:0001-8;06-defect:0001-0;08-batch_id:0001-0;11-expire_date:0019-0000-00-00 00:00:00\\\",2]]\"]", output);
            // One save alert covers both lines.
            Assert.Equal(new[] { "保存成功" }, AlertMessages(output));
        }

        [Fact]
        public void TransferDetailsAreSearchedWithTheGoodsPropertiesAndExported()
        {
            var file = Path.Combine(Path.GetTempPath(), "stock-transfer-" + Guid.NewGuid().ToString("N") + ".csv");
            var output = Lines("open StockTransferDetailExportWindow", "set [qp=transfer_no] DB1",
                "reply stock_transfer_detail_export [{`rec_id`:1,`transfer_no`:`DB1`,`spec_no`:`S1`,`num`:2}]",
                "click #btn_search", "file " + file, "click #btn_export", "close");
            Clean(output, "NO VIEW");
            // The detail search sends the transfer number as its only filter.
            Assert.Contains("SERVER stock_transfer_detail_export [\"11-transfer_no:0003-DB1\"]", output);
            Assert.Contains("EXPORT " + file + " 1", output);
            File.Delete(file);
        }

        // ---- position adjustments ----

        [Fact]
        public void AnAdjustmentIsCheckedThenOpenedAndItsTypedQuantitySaved()
        {
            var output = Lines("reply stock_position_adjust_query [{`rec_id`:9,`adjust_no`:`YW9`,`status`:30}]",
                "open StockPositionAdjustQueryWindow", "select #order_list > tr[rec_id=9]",
                "reply stock_position_adjust_cur_select [{`rec_id`:9,`adjust_no`:`YW9`,`status`:40}]", "click #btn_check",
                "reply stock_position_adjust_get {`status`:20,`owner_id`:2,`warehouse_id`:1,`type`:0}",
                "reply stock_position_adjust_detail_get [{`rec_id`:31,`spec_id`:7,`spec_no`:`S7`,`available_num`:9,`num`:3,`to_position`:`B1`}]",
                "dblclick #order_list > tr[rec_id=9]", "set \"#goods_list > tr[rec_id=31] [field=num]\" 4",
                "reply stock_position_adjust_update {`code`:0}", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // The check asks for confirmation before stock_position_adjust_check is sent.
            Assert.Contains("CONFIRM 确定审核移位单？ -> yes", output);
            Assert.Contains("SERVER stock_position_adjust_check []", output);
            Assert.Contains("TITLE 编辑移位单", output);
            Assert.Contains("SERVER sys_import_tmp [\"[[31,\\\"07-spec_no:0002-S7;10-goods_name:0000-;16-from_position_no:0000-;13-available_num:0001-9;11-to_position:0002-B1;03-num:0001-4;07-box_num:0000-;06-remark:0000-;07-spec_id:0001-7;06-defect:0001-0;08-batch_id:0001-0;11-expire_date:0019-0000-00-00 00:00:00\\\",2]]\"]", output);
            // The update passes the adjustment id, 9, ahead of the header with status 20, type 0
            // and is_submit 0.
            Assert.Contains("SERVER stock_position_adjust_update [9,\"06-status:0002-20;08-owner_id:0001-2;12-warehouse_id:0001-1;04-type:0001-0;06-remark:0000-;09-adjust_no:0000-;09-is_submit:0001-0\"]", output);
            // Two alerts, in order: the check's success and then the save's.
            Assert.Equal(new[] { "审核成功", "保存成功" }, AlertMessages(output));
            Assert.Contains("CLOSE StockPositionAdjustWindow 1", output);
        }

        [Fact]
        public void ANewAdjustmentNeedsGoodsThenTakesThosePickedByPositionAndIsInserted()
        {
            // The first save, with no goods, is refused; after owner and warehouse are set, goods
            // come through the position-mode picker, the second save confirms the picker and the
            // third inserts the adjustment.
            var output = Lines("open StockPositionAdjustWindow", "click #btn_save", "set #owner_id 2", "set #warehouse_id 1",
                "reply stock_spec_select_mode_position [{`rec_id`:70,`spec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`}]",
                "click #btn_add_spec", "dblclick #goods_list > tr[rec_id=70]",
                "reply stock_spec_select_mode_multi [{`spec_id`:7,`spec_no`:`S7`,`num`:1,`available_num`:5,`position_id`:3,`batch_id`:0,`expire_date`:``,`defect`:0,`unit_ratio`:0}]",
                "click #btn_save", "reply stock_position_adjust_insert {`code`:0,`adjust_id`:3}", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            Assert.Equal(new[] { "请选择移位货品", "保存成功" }, AlertMessages(output));
            // In this window the multi-select resolution takes the single argument 1.
            Assert.Contains("SERVER stock_spec_select_mode_multi [1]", output);
            Assert.Contains("SERVER stock_position_adjust_insert [\"06-status:0000-;08-owner_id:0001-2;12-warehouse_id:0001-1;04-type:0001-0;06-remark:0000-;09-adjust_no:0000-;09-is_submit:0001-0\"]", output);
        }

        [Fact]
        public void AnAdjustmentScansAPositionFirstThenTheGoodsOnIt()
        {
            // A goods barcode scanned before any position is refused; A-01 then resolves to
            // position 3 and becomes the current position, and the next scan of 6901 looks up its
            // spec and the stock line on that position.
            var output = Lines("open StockPositionAdjustWindow", "set #owner_id 2", "set #warehouse_id 1",
                "set #edt_barcode 6901", "click #btn_barcode",
                "set #edt_barcode A-01", "reply cfg_warehouse_position_getby_position_no {`rec_id`:3,`position_no`:`A-01`}", "click #btn_barcode",
                "set #edt_barcode 6901", "reply goods_barcode_get_by_barcode [{`spec_id`:7,`num`:1}]",
                "reply stock_spec_select_mode_single {`rec_id`:70}",
                "reply stock_spec_select_mode_multi [{`spec_id`:7,`spec_no`:`S7`,`num`:1,`available_num`:5,`position_id`:3,`batch_id`:0,`expire_date`:``,`defect`:0,`unit_ratio`:0}]",
                "click #btn_barcode", "show #txt_barcode", "show #goods_count", "close");
            Clean(output, "NO VIEW");
            Assert.Equal(new[] { "请先扫描货位" }, AlertMessages(output));
            // The goods are looked up on the scanned position (3) of the warehouse for the owner.
            Assert.Contains("SERVER goods_barcode_get_by_barcode [2,\"6901\"]", output);
            Assert.Contains("SERVER stock_spec_select_mode_single [7,2,1,1,3,0,\"\"]", output);
            Assert.Contains("SERVER sys_import_tmp [\"[[70,1.0]]\"]", output);
            // The label shows the current position once a scan resolves it.
            Assert.Contains("<span id=\"txt_barcode\">当前货位：A-01</span>", output);
            // One goods line of number 1 is listed after the scan.
            Assert.Contains("<span id=\"goods_count\">1</span>", output);
        }

        [Fact]
        public void AnAllocationRefusedForAZeroRowLeavesTheOtherAdjustmentRowsUndeleted()
        {
            var output = Fresh("reply stock_position_adjust_get {`status`:20,`owner_id`:2,`warehouse_id`:1,`type`:0}",
                "reply stock_position_adjust_detail_get [{`rec_id`:31,`spec_id`:7,`num`:3,`to_position`:`B1`},{`rec_id`:32,`spec_id`:8,`num`:0,`to_position`:`B1`}]",
                "open StockPositionAdjustWindow {`adjustId`:9}", "menu \"#alloc_position > li[value='0']\"",
                "reply stock_position_adjust_update {`code`:0}", "click #btn_save");
            Clean(output, "NO VIEW");
            Assert.Equal(new[] { "货品列表中有数量为0的货品，请填写数量再分配货位", "保存成功" }, AlertMessages(output));
            // The save writes an empty list to sys_import_tmp, so no line of the adjustment is
            // sent.
            Assert.Contains("SERVER sys_import_tmp [\"[]\"]", output);
        }

        // ---- defect transfers ----

        const string DefectTransfer = "reply stock_defect_transfer_get {`owner_id`:2,`warehouse_id`:1,`status`:0,`transfer_type`:1,`origin_owner_id`:0,`goods_count`:1,`remark`:`r`}";

        [Fact]
        public void ADefectTransferIsSubmittedThenOpenedAndSaved()
        {
            // Transfer 12 is selected, which loads its details, and submitted after a
            // confirmation; the double-click then opens the editor, and two more header replies
            // are queued ahead of its save.
            var output = Lines("reply stock_defect_transfer_query [{`rec_id`:12,`transfer_no`:`ZC12`,`status`:10}]",
                "open StockSpecDefectTransferQueryWindow",
                "reply stock_defect_transfer_detail_get_by_transfer_id [{`rec_id`:1,`spec_no`:`S1`,`num`:2}]",
                "select #stock_defect_transfer_list > tr[rec_id=12]", "click #btn_submit",
                DefectTransfer, "reply stock_defect_transfer_detail_new_get_by_transfer_id [{`rec_id`:41,`spec_id`:7,`spec_no`:`S7`,`available_num`:9,`num`:3}]",
                "dblclick #stock_defect_transfer_list > tr[rec_id=12]",
                DefectTransfer, DefectTransfer, "click #btn_save", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("CONFIRM 确定递交正残转换单？ -> yes", output);
            Assert.Contains("SERVER stock_defect_transfer_submit []", output);
            Assert.Contains("TITLE 编辑正残转换单", output);
            // The update passes id 12, the header with transfer type 1 and remark r, and false.
            Assert.Contains("SERVER stock_defect_transfer_update [12,\"13-transfer_type:0001-1;12-warehouse_id:0001-1;08-owner_id:0001-2;15-origin_owner_id:0000-;06-remark:0001-r\",false]", output);
            Assert.Equal(new[] { "递交成功", "保存成功" }, AlertMessages(output));
            // After the save the editor closes with 1.
            Assert.Contains("CLOSE StockSpecDefectTransferNewWindow 1", output);
        }

        [Fact]
        public void ANewDefectTransferTakesTheGoodsPickedFromStockAndIsInserted()
        {
            // A type 0 defect transfer for warehouse 1 and owner 2; the first btn_save confirms
            // the expiry-mode picker and the second inserts, after which the returned transfer_id
            // 15 reloads the header.
            var output = Lines("open StockSpecDefectTransferNewWindow", "set #stockspec_transfer_type 0",
                "set #warehouse_list 1", "set #owner_list 2",
                "reply stock_spec_select_mode_expire [{`rec_id`:70,`spec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`}]",
                "click #btn_add_spec", "dblclick #goods_list > tr[rec_id=70]",
                "reply stock_spec_select_mode_multi [{`spec_id`:7,`spec_no`:`S7`,`num`:1,`available_num`:5,`stock_num`:5,`position_id`:3,`batch_id`:0,`expire_date`:``}]",
                "click #btn_save",
                "reply stock_defect_transfer_insert {`transfer_id`:15}",
                "reply stock_defect_transfer_get {`owner_id`:2,`warehouse_id`:1,`status`:0,`transfer_type`:0,`origin_owner_id`:0,`goods_count`:1}",
                "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // The picker runs in expiry mode (3) and its picked record with its number is resolved so.
            Assert.Contains("SERVER sys_import_tmp [\"[[70,1.0]]\"]", output);
            Assert.Contains("SERVER stock_spec_select_mode_multi [3,0]", output);
            // A new line is keyed by spec 7 with mode 0, out-position 3 and in-position 0.
            Assert.Contains("SERVER sys_import_tmp [\"[[7,\\\"07-spec_no:0002-S7;10-goods_name:0000-;15-position_out_no:0000-;14-position_in_no:0000-;08-batch_no:0000-;08-batch_id:0001-0;11-expire_date:0000-;09-stock_num:0001-5;13-available_num:0001-5;03-num:0001-1;07-box_num:0000-;06-remark:0000-;07-spec_id:0001-7;15-position_out_id:0001-3;14-position_in_id:0001-0\\\",0]]\"]", output);
            // The insert sends the header without an id and the flag false.
            Assert.Contains("SERVER stock_defect_transfer_insert [\"13-transfer_type:0001-0;12-warehouse_id:0001-1;08-owner_id:0001-2;15-origin_owner_id:0000-;06-remark:0000-\",false]", output);
            // The header is reloaded by the id the insert returned.
            Assert.Contains("SERVER stock_defect_transfer_get [15]", output);
        }

        [Fact]
        public void ADefectTransferRefusesMoreThanTheAvailableStock()
        {
            var output = Lines(DefectTransfer, "reply stock_defect_transfer_detail_new_get_by_transfer_id [{`rec_id`:41,`spec_id`:7,`available_num`:2,`num`:3}]",
                "open StockSpecDefectTransferNewWindow {`transferId`:12}", "click #btn_save", "close");
            Assert.Equal(new[] { "转换数量不能大于可出库存量" }, AlertMessages(output));
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stock_defect_transfer_update"));
        }

        [Fact]
        public void AFailedPositionAllocationKeepsTheDefectTransferRowsAsTheyWere()
        {
            var output = Fresh(DefectTransfer, "reply stock_defect_transfer_detail_new_get_by_transfer_id [{`rec_id`:1,`spec_id`:7,`available_num`:9,`num`:2},{`rec_id`:2,`spec_id`:8,`available_num`:9,`num`:3}]",
                "open StockSpecDefectTransferNewWindow {`transferId`:12}", "select #goods_list > tr[rec_id=2]", "click #btn_delete",
                "reply stock_defect_transfer_alloc_position {`error`:1,`message`:`x`}", "menu \"#alloc_position > li[value='0']\"",
                "show #goods_list", "close");
            Clean(output, "NO VIEW");
            Assert.Equal(new[] { "x" }, AlertMessages(output));
            var goods = Screen(output, "<table id=\"goods_list\"");
            // The deleted line stays in the table with its stored data attributes and a deleted
            // attribute.
            Assert.Contains("<tr rec_id=\"2\" data-rec_id=\"2\" data-spec_id=\"8\" data-available_num=\"9\" data-num=\"3\" deleted=\"\"", goods);
            Assert.Contains("<td field=\"num\">2</td>", goods);
        }

        // ---- shortage and replenishment ----

        [Fact]
        public void PickShortageCopiesTheStockIntoBoxesAndCreatesTheMoveOrder()
        {
            // One pick-area shortage: spec 7 on position 3 with 12 in stock and a unit ratio of 6.
            var shortage = "reply stock_shortage_query [{`rec_id`:51,`spec_id`:7,`position_id`:3,`spec_no`:`S7`,`stock_num`:12,`store_num`:1,`lack_num`:4,`unit_ratio`:6}]";
            var output = Lines("open StockShortageMgrWindow", "set [qp=warehouse_id] 1", shortage, "click #btn_search",
                "click #btn_copy_stock", "show #goods_list",
                "reply stock_position_adjust_replenish {`code`:0}", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // The search filters by the warehouse set in the query panel.
            Assert.Contains("SERVER stock_shortage_query [\"12-warehouse_id:0001-1\"]", output);
            // 12 pieces at 6 a box are 2 boxes.
            var goods = HostFixture.Screen(output, "<table id=\"goods_list\"");
            Assert.Contains("field=\"num\" value=\"12\"", goods);
            Assert.Contains("field=\"box_num\" value=\"2.0000\"", goods);
            // Each line goes out as spec, number and position, [7,12.0,3].
            Assert.Contains("SERVER sys_import_tmp [\"[[7,12.0,3]]\"]", output);
            // The replenish call carries warehouse 1 and owner 0, no owner having been set in the
            // script.
            Assert.Contains("SERVER stock_position_adjust_replenish [\"12-warehouse_id:0001-1;08-owner_id:0001-0\"]", output);
            Assert.Equal(new[] { "保存成功" }, AlertMessages(output));
        }

        [Fact]
        public void PickShortageAppliesTheLastTypedNumberToEveryRow()
        {
            var row = "\"#goods_list > tr[rec_id=51] [field=num]\"";
            // Two shortage rows; the first apply-all click comes before any number is typed, then
            // 6 is typed into row 51 and applied from the button.
            var output = Lines("reply stock_shortage_query [{`rec_id`:51,`spec_id`:7,`position_id`:3,`spec_no`:`S7`,`stock_num`:12,`store_num`:1,`lack_num`:4,`unit_ratio`:6},{`rec_id`:52,`spec_id`:8,`position_id`:4,`spec_no`:`S8`,`stock_num`:30,`store_num`:0,`lack_num`:9,`unit_ratio`:0}]",
                "open StockShortageMgrWindow", "click #btn_apply_all",
                "focus " + row, "set " + row + " 6", "focus #btn_apply_all", "click #btn_apply_all",
                "show #goods_list", "show #all_count", "close");
            Clean(output, "NO VIEW");
            // Both rows take 6; only the one with a unit ratio gets its boxes (6 at 6 a box).
            var goods = HostFixture.Screen(output, "<table id=\"goods_list\"");
            // Counts the rows with number 6 by splitting the table text on that attribute.
            Assert.Equal(2, goods.Split(new[] { "field=\"num\" value=\"6\"" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("field=\"box_num\" value=\"1.0000\"", goods);
            // The total is 6 + 6 = 12.
            Assert.Contains("<span id=\"all_count\">12</span>", output);
        }

        [Fact]
        public void ShortGoodsArePickedIntoTheChosenListForTheCaller()
        {
            // Saving before any goods are chosen alerts; a search by warehouse and owner lists the
            // short goods, the menu moves the selected row into the chosen list, and the next save
            // closes the window with 1.
            var output = Lines("open StockShortageSelectWindow {}", "click #btn_save",
                "set #warehouse_id 1", "set #owner_id 2",
                "reply sales_trade_lack_query [{`rec_id`:81,`spec_id`:7,`spec_no`:`S7`,`lack_count`:3}]", "click #btn_search",
                "select #goods_list > tr[rec_id=81]", "menu #mnu_select", "show #spec_select_list", "click #btn_save");
            Clean(output, "NO VIEW");
            Assert.Equal(new[] { "请选择货品" }, AlertMessages(output));
            Assert.Contains("SERVER sales_trade_lack_query [\"12-warehouse_id:0001-1;08-owner_id:0001-2\"]", output);
            Assert.Contains(">S7</td>", HostFixture.Screen(output, "<table id=\"spec_select_list\""));
            Assert.Contains("CLOSE StockShortageSelectWindow 1", output);
        }

        [Fact]
        public void BatchReplenishmentCreatesMoveOrdersForTheGivenWarehouseAndOwner()
        {
            // The first run creates no orders and reports that nothing needs replenishing; the
            // second creates 2 and shows that count in its success message.
            var output = Lines("open StockBatchReplenishWindow {`warehouse_id`:1,`owner_id`:2}",
                "reply stock_batch_replenish {`create_order_num`:0}", "click #btn_save",
                "reply stock_batch_replenish {`create_order_num`:2}", "click #btn_save");
            Clean(output, "NO VIEW");
            Assert.Equal(new[] { "没有要补货的货品", "创建成功,移位单创建成功2个" }, AlertMessages(output));
            // Both runs send the warehouse and owner passed in on opening.
            Assert.Contains("SERVER stock_batch_replenish [\"12-warehouse_id:0001-1;08-owner_id:0001-2\"]", output);
            // The window closes with 1 after orders are created.
            Assert.Contains("CLOSE StockBatchReplenishWindow 1", output);
        }

        // ---- serial numbers, waybill numbers, the logistics scan ----

        [Fact]
        public void ASerialNumberIsChangedInItsWarehouseAndMustBeUnique()
        {
            // Serial record 3 in warehouse 1 is opened; an empty serial is refused, SN2 first
            // fails with the unique-key error, and the next save sends SN2 again and closes the
            // window.
            var output = Lines("reply stock_goods_sn_get {`sn`:`SN1`,`warehouse_id`:1,`spec_no`:`S7`}",
                "open StockSnEditWindow {`recId`:3,`status`:0}", "set [field=sn]", "click #btn_save",
                "set [field=sn] SN2", "reply stock_goods_sn_update {`error`:101,`message`:`Duplicate entry 'SN2' for key 'UK_stock_goods_sn'`}",
                "click #btn_save", "click #btn_save");
            // The empty serial and the duplicate each raise their own alert, in that order.
            Assert.Equal(new[] { "序列号不能为空", "序列号不能重复" }, AlertMessages(output));
            // Each update sends the serial, warehouse id 1 and record id 3; the empty attempt
            // sends none, so the count is 2.
            Assert.Equal(2, output.Count(l => l == "SERVER stock_goods_sn_update [\"SN2\",1,3]"));
            Assert.Contains("CLOSE StockSnEditWindow 1", output);
        }

        [Fact]
        public void WaybillNumbersAreRecycledOnlyWhenWaitingAndVoidedOnlyWhenUnused()
        {
            // Waybill 61 is listed with status 5 and 62 with status 0. Recycling 62 and voiding 61
            // are refused by their list status; voiding 62 and recycling 61 go through, with a
            // status reply queued for each.
            var output = Lines("reply stock_logistics_no_mgr [{`rec_id`:61,`logistics_no`:`YT1`,`status`:5},{`rec_id`:62,`logistics_no`:`YT2`,`status`:0}]",
                "open StockLogisticsNoMgrWindow", "select #logistics_no_list > tr[rec_id=62]", "menu #mnu_li_logistics_recyle",
                "reply stock_logistics_mgr_cur_select [{`rec_id`:62,`logistics_no`:`YT2`,`status`:9}]", "menu #mnu_li_logistics_Invalid",
                "select #logistics_no_list > tr[rec_id=61]", "menu #mnu_li_logistics_Invalid",
                "reply stock_logistics_mgr_cur_select [{`rec_id`:61,`logistics_no`:`YT1`,`status`:6}]", "menu #mnu_li_logistics_recyle", "close");
            Clean(output, "NO VIEW");
            // The two refusals, in order: recycling 62, then voiding 61.
            Assert.Equal(new[] { "只有待回收的物流单号才可以回收", "只有待使用状态才可以手动作废" }, AlertMessages(output));
            // Each accepted action first writes the waybill id to sys_import_tmp.
            Assert.Contains("SERVER sys_import_tmp [\"[62]\"]", output);
            Assert.Contains("SERVER stock_logistics_no_set_invalid []", output);
            Assert.Contains("SERVER sys_import_tmp [\"[61]\"]", output);
            // Recycling cancels the waybill through the logistics extension command, with the id
            // passed as text.
            Assert.Contains("SERVER sys_ext_cmd [\"logistics\",\"cancel_waybill\",\"61\"]", output);
        }

        [Fact]
        public void WaybillSyncIsSetOrRedoneForTheCheckedOrdersOfSupportedCarriers()
        {
            // Row 71 (bill type 1, logistics type 3, stockout 9) is set synced and then resynced;
            // row 72 (bill type 0, logistics type 8) is refused.
            var output = Lines("reply stock_logistics_sync_query [{`rec_id`:71,`stockout_no`:`CK1`,`logistics_no`:`123`,`bill_type`:1,`logistics_type`:3,`stockout_id`:9},{`rec_id`:72,`stockout_no`:`CK2`,`logistics_no`:`456`,`bill_type`:0,`logistics_type`:8,`stockout_id`:10}]",
                "open StockSynLogisticsWindow", "select #trade_list > tr[rec_id=71]", "menu #mnu_li_set_sync_ok", "menu #mnu_li_resync",
                "select #trade_list > tr[rec_id=72]", "menu #mnu_li_set_sync_ok", "close");
            Clean(output, "NO VIEW");
            // Both accepted actions write stockout id, logistics type and waybill number,
            // [9,3,"123"]; row 72 writes nothing, so the count is exactly 2.
            Assert.Equal(2, output.Count(l => l == "SERVER sys_import_tmp [\"[[9,3,\\\"123\\\"]]\"]"));
            Assert.Contains("SERVER stockout_logistics_setsync_succ []", output);
            Assert.Contains("SERVER stockout_logistics_resync []", output);
            // The refusal names the carriers for which setting sync success is not supported.
            Assert.Equal(new[] { "韵达,云栈,顺丰,保税区的不支持设置同步成功" }, AlertMessages(output));
        }

        [Fact]
        public void ScannedWaybillsAddTheirOrdersOnceSumTheGoodsAndExport()
        {
            var file = Path.Combine(Path.GetTempPath(), "stock-scan-" + Guid.NewGuid().ToString("N") + ".csv");
            // The same reply for waybill YT9, naming trade T5 and stockout 9, is queued for each
            // scan.
            var trade = "reply sales_trade_scan_logistics [{`trade_id`:5,`trade_no`:`T5`,`logistics_no`:`YT9`,`logistics_type`:1,`trade_status`:1,`sync_status`:3,`stockout_id`:9}]";
            var output = Lines("open ScanLogisticsWindow", "set #logistics_no YT9", trade,
                "reply stockout_order_detail_getinfo [{`spec_id`:7,`spec_no`:`S7`,`num`:2}]", "click #btn_input_logistics_no",
                "set #logistics_no YT9", trade, "click #btn_input_logistics_no",
                "show #logistics_order_count", "show #goods_info", "file " + file, "click #btn_export", "close");
            Clean(output, "NO VIEW");
            // The goods of the scanned order are loaded by its stockout id, 9.
            Assert.Contains("SERVER stockout_order_detail_getinfo [9]", output);
            // The second scan of YT9 finds T5 already listed and alerts, leaving one order in the
            // count.
            Assert.Equal(new[] { "订单: T5 已在列表中!" }, AlertMessages(output));
            Assert.Equal("<span id=\"logistics_order_count\">1</span>", HostFixture.Screen(output, "<span id=\"logistics_order_count\""));
            // The goods of the order are rendered in #goods_info.
            Assert.Contains(">S7</td>", HostFixture.Screen(output, "<table id=\"goods_info\""));
            // The export is recorded with the chosen file name, which is deleted afterwards.
            Assert.Contains("EXPORT " + file + " 1", output);
            File.Delete(file);
        }
    }
}
