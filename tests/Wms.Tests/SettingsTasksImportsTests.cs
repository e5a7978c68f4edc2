/*
 * Drives the warehouse client's settings, task and import windows through the shared host and
 * checks what they send to the server, write to files and show on screen. Each test queues server
 * replies as "reply" lines, opens a window and scripts clicks, selections and confirmations ("yes"
 * answers the next confirmation), then matches the captured output: SERVER lines for calls and
 * their arguments, ALERT, TITLE, OPEN and CLOSE lines, EXPORT lines and rendered markup. RunWith
 * opens a window from C# with an argument dictionary, so a test can read back the values the
 * window writes into it. Encoded field lists in the expected calls give the key length, key, value
 * length and value, e.g. 05-title:0002-少件 for a five-letter key and a two-character value.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Tasks (the task manager with the task form, its pickers, the batch dialog and the detail
    /// export), SN codes (with the SN editor), the Excel column import (with the column picker, read
    /// through the Excel stand-in), the list screens that search by imported values or export, the
    /// import records and results, the date and provider pickers, async tasks, error alerts and the
    /// transfer adjustment.
    /// </summary>
    [Collection("host")]
    public class SettingsTasksImportsTests
    {
        // A window opened from C# with arguments that it writes its answer into, then the commands.
        static string[] RunWith(string className, object args, string script, string replies = "")
        {
            return HostFixture.Capture(() =>
            {
                // Replies are fed in before the window opens so that the calls it makes while
                // opening find their answers; backticks become double quotes so the JSON can sit
                // inside C# strings without escaping.
                Host.Shell.Run(new StringReader(replies.Replace('`', '"')));
                // The window gets the caller's dictionary itself, which is why tests such as the
                // picker and import tests can assert on keys it adds after the script runs.
                Host.Shell.Open(className, args);
                Host.Shell.Run(new StringReader(script.Replace('`', '"')));
            });
        }

        static string Csv(string text)
        {
            // The "N" format gives 32 hex digits with no hyphens, so parallel or repeated runs
            // never share a file; each caller deletes the file when done.
            var file = Path.Combine(Path.GetTempPath(), "wms-import-" + System.Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>
        /// Task 11 carries an image list with an empty middle entry, used to show that blanks are
        /// skipped; task 12 has none. The reply is queued again before each step that reloads the
        /// task list.
        /// </summary>
        const string Tasks = "reply oa_task_sales_query [{`rec_id`:11,`title`:`破损`,`status`:10,`image_urls`:`http://img/a.jpg,,http://img/b.jpg`},{`rec_id`:12,`title`:`少件`,`status`:10}]\n";
        /// <summary>
        /// Three setting replies, queued ahead of every opening of the task form.
        /// </summary>
        const string Props = "reply sys_setting_get {`value`:`颜色`}\nreply sys_setting_get {`value`:`尺码`}\nreply sys_setting_get {`value`:`批次`}\n";

        // ---- one test per screen ----

        [Fact]
        public void TaskManagerShowsATasksImagesAndCreatesATaskForAProvider()
        {
            // Selects task 11 and its image tab, then creates a task of object type 1, picking
            // provider 4 by double-click and adding one detail line before saving.
            var output = Lines(Tasks + "open TaskManagementWindow\nselect #task_list>tr[rec_id=11]\n" +
                "select \"#bottom_tabs .strip > [panel=task_image]\"\nshow #image_area\n" +
                Props + "reply information_type_list [{`class_id`:1,`class_name`:`售后`}]\nclick #btn_new\nset #edt_title 少件\nset \"[field=class_id]\" 1\nset \"[field=object_type]\" 1\n" +
                "reply purchase_provider_query [{`rec_id`:4,`provider_no`:`P4`,`provider_name`:`Acme`}]\n" +
                "click #btn_object_name\ndblclick \"#provider_list>tr[rec_id=4] td\"\n" +
                "click #btn_add_detail\nset \"#detail_list>tr:last-child [field=body]\" 联系供应商\nclick #btn_save\nshow #edt_title\nclose\nclose");
            // Empty entries of the image list are skipped.
            Assert.Equal("<div id=\"image_area\"><picture src=\"http://img/a.jpg\"></picture><picture src=\"http://img/b.jpg\"></picture></div>", HostFixture.Screen(output, "<div id=\"image_area\""));
            // The provider picker first queries with an empty search text and 1.
            Assert.Contains("SERVER purchase_provider_query [\"\",1]", output);
            // Detail lines are staged through sys_import_tmp as [0, fields] rows; the body key has
            // 4 letters and the value 5 characters.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"04-body:0005-联系供应商\\\"]]\"]", output);
            // A new task is sent with id 0 (the modify test sends 11); object_name and object_id
            // come from the picked provider row, and order_id is 0 because no order was chosen.
            Assert.Contains(output, l => l.StartsWith("SERVER oa_task_edit [0,\"05-title:0002-少件;") && l.Contains(";08-class_id:0001-1;") &&
                l.Contains(";11-object_type:0001-1;11-object_name:0004-Acme;") && l.EndsWith(";08-order_id:0001-0;09-object_id:0001-4\"]"));
            Assert.Contains("ALERT 仓储管理系统: 保存成功！", output);
            // Saved, the form is cleared for the next task.
            Assert.Contains("<edit id=\"edt_title\" field=\"title\" value=\"\"></edit>", output);
        }

        [Fact]
        public void TasksAreCancelledWithAReasonAndChangedInABatch()
        {
            // The "yes" before the cancel click answers its confirmation; reason 3 is then chosen,
            // and Tasks is queued again for the reload after saving. Task 11 stays selected while
            // 12 is checked for the batch change.
            var output = Lines(Tasks + "open TaskManagementWindow\nselect #task_list>tr[rec_id=11]\n" +
                "reply cfg_oper_reason_get_by_class [{`id`:3,`title`:`重复`}]\nyes\nclick #btn_task_cancel\n" +
                "select \"#sel_item option[value='3']\"\n" + Tasks + "click #btn_save\n" +
                "select #task_list>tr[rec_id=11]\ncheck #task_list>tr[rec_id=12] on\nclick #btn_modify\n" +
                "set \"[field=status]\" 20\nset #task_content 已处理\nclick #btn_save\nclose");
            // Task cancel reasons are fetched with class 8; SN freezing below uses 12.
            Assert.Contains("SERVER cfg_oper_reason_get_by_class [8]", output);
            // The selected ids are staged first and the cancel call right after carries only the
            // reason id, so the two lines must be adjacent.
            Assert.Equal(new[] { "SERVER sys_import_tmp [\"[11]\"]", "SERVER oa_task_cancel [3]" },
                HostFixture.Server(output).SkipWhile(l => !l.StartsWith("SERVER sys_import_tmp")).Take(2));
            // The selected row and the checked row are both staged, giving [11,12].
            Assert.Contains("SERVER sys_import_tmp [\"[11,12]\"]", output);
            Assert.Contains("SERVER oa_task_modify_batch [20,\"已处理\"]", output);
            // The batch window closes with result 1 after a successful save.
            Assert.Contains("CLOSE ModifyTaskBatchWindow 1", output);
        }

        [Fact]
        public void TaskDetailsAreExportedToTheChosenFile()
        {
            var file = Path.Combine(Path.GetTempPath(), "wms-tasks-" + System.Guid.NewGuid().ToString("N") + ".csv");
            // The "file" line sets the save path the export dialog will receive, so it must come
            // before the export click.
            var output = Lines("reply oa_task_sales_export_query [{`rec_id`:1,`title`:`破损`,`body`:`联系`}]\nopen ExportTaskDetailWindow\n" +
                "file " + file + "\nclick #btn_export\nclose");
            // The export query sends export_detail set to 1, a 13-letter key with a one-character
            // value.
            Assert.Contains("SERVER oa_task_sales_export_query [\"13-export_detail:0001-1\"]", output);
            Assert.Contains("EXPORT " + file + " 1", output);
            // The reply has no time field, so the single data row ends with an empty third column
            // and a trailing comma.
            Assert.Equal(new[] { "标题,内容,时间", "破损,联系," }, File.ReadAllLines(file));
            File.Delete(file);
        }

        [Fact]
        public void SnCodesAreSearchedByAnExcelColumnEditedAndUnbound()
        {
            // The second data row has an empty sn, which the import must drop.
            var file = Csv("sn,remark\nSN8,a\n,b\nSN9,c\n");
            const string sns = "reply stock_goods_sn_query [{`rec_id`:8,`sn`:`SN8`,`status`:20,`warehouse_id`:1},{`rec_id`:9,`sn`:`SN9`,`status`:40,`sn_type`:1,`warehouse_id`:1}]\n";
            // Search by SN opens the Excel import, whose column picker is shown and set to column
            // 1 (sn); saving the search re-queries the list, then SN 8 is edited and SN 9 unbound.
            var output = Lines(sns + "open SNManageWindow\nclick #btn_search_by_sn\n" +
                "file " + file + "\nclick #btn_import_excel\nshow #selector\nselect \"#selector option[value='1']\"\nclick #btn_confirm\n" + sns + "click #btn_save\n" +
                "select #stock_goods_sn_list>tr[rec_id=8]\nreply stock_goods_sn_get {`sn`:`SN8`,`warehouse_id`:1}\n" +
                "click #btn_edit_sncode\nset \"#sn_info [field=sn]\" SN8-A\n" + sns + "click #btn_save\n" +
                "select #stock_goods_sn_list>tr[rec_id=9]\nclick #btn_unbind_sncode\nclose");
            // Deleting the file before the asserts keeps it from being left behind when one of
            // them fails.
            File.Delete(file);
            // The column picker offers the sheet's header cells.
            Assert.Contains("<optgroup label=\"EXCEL列\"><option value=\"1\">sn</option><option value=\"2\">remark</option></optgroup>", HostFixture.Screen(output, "<widget type=\"select\" id=\"selector\""));
            Assert.Contains("TITLE 选择EXCEL中“SN码”列", output);
            // Only SN8 and SN9 are staged: the blank cell of the second row is skipped.
            Assert.Contains("SERVER sys_import_tmp [\"[\\\"SN8\\\",\\\"SN9\\\"]\"]", output);
            Assert.Contains("SERVER stock_goods_sn_query [\"07-more_sn:0001-1\"]", output);
            // The update sends the new code, the warehouse 1 from stock_goods_sn_get and the row
            // id 8.
            Assert.Contains("SERVER stock_goods_sn_update [\"SN8-A\",1,8]", output);
            // The unbound row is staged as its id paired with its sn_type, so row 9 gives [9,1],
            // and the unbind call itself carries no arguments.
            Assert.Contains("SERVER sys_import_tmp [\"[[9,1]]\"]", output);
            Assert.Contains("SERVER stock_goods_sn_unbind []", output);
        }

        [Fact]
        public void RefundDetailsAreSearchedByTypedLogisticsNumbersAndExported()
        {
            var file = Path.Combine(Path.GetTempPath(), "wms-refund-" + System.Guid.NewGuid().ToString("N") + ".csv");
            // The typed numbers carry a space and an empty entry between commas; separator option
            // 4 splits them on commas.
            var output = Lines("open ExportRefundDetailWindow\nclick #btn_search_by_logistics_nos\n" +
                "set #src_tids L1, L2,,L3\nset \"[field=tids_separator]\" 4\n" +
                "reply sales_refund_detail_query [{`rec_id`:1,`refund_no`:`R1`,`logistics_no`:`L1`,`spec_no`:`S1`,`num`:1}]\nclick #btn_save\n" +
                "file " + file + "\nclick #btn_sales_refund_detail_export\nclose");
            // Spaces are trimmed and the empty entry dropped, leaving three numbers.
            Assert.Contains("SERVER sys_import_tmp [\"[\\\"L1\\\",\\\"L2\\\",\\\"L3\\\"]\"]", output);
            // Both flags go into one encoded list, joined by a semicolon.
            Assert.Contains("SERVER sales_refund_detail_query [\"17-more_logistics_no:0001-1;13-export_detail:0001-1\"]", output);
            Assert.Contains("EXPORT " + file + " 1", output);
            // Only the last line is checked, which is the one data row: refund number, logistics
            // number, spec number and count.
            Assert.Equal("R1,L1,S1,1", File.ReadAllLines(file).Last());
            File.Delete(file);
        }

        [Fact]
        public void BoxcodesAreDisabledAndTheirDetailExported()
        {
            var file = Path.Combine(Path.GetTempPath(), "wms-boxcode-" + System.Guid.NewGuid().ToString("N") + ".csv");
            // "yes" confirms the disable; the detail export opens a second window, so two closes
            // are needed.
            var output = Lines("reply goods_boxcode_more_goods_query [{`rec_id`:5,`boxcode`:`BX5`}]\nopen GoodsBoxCodeMoreGoodsWindow\n" +
                "select #more_goods_boxcode_list>tr[rec_id=5]\nyes\nclick #btn_disabled\n" +
                "reply goods_boxcode_more_goods_detail [{`rec_id`:1,`boxcode`:`BX5`,`spec_no`:`S1`,`num`:2}]\nclick #btn_export_detail\n" +
                "file " + file + "\nclick #btn_export\nclose\nclose");
            Assert.Contains("SERVER goods_boxcode_detail_get [5]", output);
            // The boxcode id goes as the string "5", followed by 1.
            Assert.Contains("SERVER goods_boxcode_more_boxcode_is_disabled [\"5\",1]", output);
            Assert.Contains("EXPORT " + file + " 1", output);
            // The export writes a header row and one row per detail record.
            Assert.Equal(new[] { "箱码,商家编码,数量", "BX5,S1,2" }, File.ReadAllLines(file));
            File.Delete(file);
        }

        [Fact]
        public void ImportRecordsAndResultsAreResumedCommittedAndDeleted()
        {
            var record = new Dictionary<string, object> { { "type", "goods" } };
            // The confirmation is answered before the commit click; the reply is passed as
            // RunWith's replies so it is queued before the window opens.
            var output = RunWith("ImportRecordWindow", record, "select #record_list>tr[rec_id=6]\nyes\nclick #btn_commit",
                "reply tmp_import_record_query [{`rec_id`:6,`file_name`:`a.xlsx`}]");
            // Committing writes commit and importId back into the argument dictionary; the id
            // arrives as a long, so the test compares with 6L rather than 6.
            Assert.Equal(true, record["commit"]);
            Assert.Equal(6L, record["importId"]);
            // The same record is then deleted, and a result row of import 6 is deleted from the
            // results window.
            output = Lines("reply tmp_import_record_query [{`rec_id`:6,`file_name`:`a.xlsx`}]\nopen ImportRecordWindow {`type`:`goods`}\n" +
                "select #record_list>tr[rec_id=6]\nyes\nclick #btn_delete\nclose\n" +
                "reply tmp_import_detail_result_query [{`rec_id`:1,`line_no`:2,`result`:`失败`}]\nopen ImportResultWindow {`nImportID`:6}\n" +
                "select #result_list>tr[rec_id=1]\nyes\nclick #btn_delete\nshow #result_list\nclose");
            // The record query is filtered by the type passed in the arguments.
            Assert.Contains("SERVER tmp_import_record_query [\"goods\"]", output);
            Assert.Contains("SERVER tmp_import_record_delete [6]", output);
            // A result row is deleted by an object holding its rec_id, while a record is deleted
            // by its bare id.
            Assert.Contains("SERVER tmp_import_detail_result_delete [{\"rec_id\":1}]", output);
            // After the delete the results table no longer shows the row.
            Assert.DoesNotContain("rec_id=\"1\"", HostFixture.Screen(output, "<table id=\"result_list\""));
        }

        [Fact]
        public void ImportFieldsMapTheSheetColumnsAndRememberTheMapping()
        {
            // Options are the sheet's columns by id and title, cols the fields to fill, each with
            // a require flag.
            var options = new object[] {
                new Dictionary<string, object> { { "id", 1 }, { "title", "编码" } },
                new Dictionary<string, object> { { "id", 2 }, { "title", "名称" } } };
            var cols = new object[] {
                new Dictionary<string, object> { { "field", 101 }, { "title", "编码" }, { "require", 1 } },
                new Dictionary<string, object> { { "field", 102 }, { "title", "备注" }, { "require", 0 } } };
            // Pressing OK with no manual choice writes the automatic mapping back under "map".
            var args = new Dictionary<string, object> { { "type", "provider" }, { "options", options }, { "cols", cols } };
            RunWith("ImportFieldWindow", args, "click #btn_ok");
            // The column of the same title is taken; the other stays unmapped.
            Assert.Equal("[{\"db\":101,\"xls\":1}]", Newtonsoft.Json.JsonConvert.SerializeObject(args["map"]));
            // Opened again, the saved mapping is applied.
            var again = new Dictionary<string, object> { { "type", "provider" }, { "options", options }, { "cols", cols } };
            // A fresh dictionary with the same type and columns shows the field list from the
            // remembered mapping.
            var output = RunWith("ImportFieldWindow", again, "show #field_list\nclose");
            // Field 101 shows its required flag and the menu set to sheet column 1.
            Assert.Contains("<tr rec_id=\"101\"><td data-require=\"1\">编码</td><td><button type=\"menu\" value=\"1\">", HostFixture.Screen(output, "<table id=\"field_list\""));
        }

        [Fact]
        public void PickersAnswerTheChosenRow()
        {
            // position_no starts empty and is filled in by the picked row.
            var expire = new Dictionary<string, object> { { "spec_id", 3 }, { "spec_no", "S1" }, { "owner_id", 1 }, { "warehouse_id", 2 }, { "position_no", "" } };
            var output = RunWith("ExpireDateSelectWindow", expire, "dblclick \"#expire_date_list>tr[rec_id=31] td\"",
                "reply stock_goods_expire_date_select [{`rec_id`:31,`spec_no`:`S1`,`position_no`:`A-01`,`expire_date`:`2027-01-01`}]");
            // The encoded query adds defect as 0 and leaves out the empty position_no.
            Assert.Contains("SERVER stock_goods_expire_date_select [\"06-defect:0001-0;07-spec_id:0001-3;07-spec_no:0002-S1;08-owner_id:0001-1;12-warehouse_id:0001-2\"]", output);
            // Double-clicking a row writes its expiry date and position back into the dictionary.
            Assert.Equal("2027-01-01", expire["expire_date"]);
            Assert.Equal("A-01", expire["position_no"]);

            var sheet = new Dictionary<string, object> { { "options", new object[] { "Sheet1", "Sheet2" } } };
            RunWith("SelectExcelSheetWindow", sheet, "select \"#sheet_list option[value='Sheet2']\"\nclick #btn_ok");
            // The chosen sheet name is written back as activeSheet.
            Assert.Equal("Sheet2", sheet["activeSheet"]);

            var provider = new Dictionary<string, object>();
            RunWith("ProvidersSelectWindow", provider, "dblclick \"#provider_list>tr[rec_id=4] td\"",
                "reply purchase_provider_query [{`rec_id`:4,`provider_no`:`P4`,`provider_name`:`Acme`}]");
            // The provider id comes back as a long under provider_id, the name under objectName.
            Assert.Equal(4L, provider["provider_id"]);
            Assert.Equal("Acme", provider["objectName"]);
        }

        [Fact]
        public void AsyncTasksClearTheFailedOnesAndErrorsAreShown()
        {
            // taskType 1 and targetType 2 are passed to every call; "yes" confirms the clear, and
            // the error window is confirmed last.
            var output = Lines("reply sys_asyn_task_query [{`rec_id`:1,`trade_no`:`T1`,`status`:`失败`}]\nopen AsynTaskWindow {`taskType`:1,`targetType`:2}\n" +
                "yes\nclick #btn_clear\nclose\n" +
                "open ErrorAlertWindow {`error`:`库存不足`}\nshow #error_text\nclick #confirm");
            // Only one query reply is queued, yet the list is queried again after clearing, giving
            // exactly three server calls in this order.
            Assert.Equal(new[] { "SERVER sys_asyn_task_query [1,2,\"\"]", "SERVER sys_asyn_task_clear_failed [1,2]", "SERVER sys_asyn_task_query [1,2,\"\"]" }, HostFixture.Server(output));
            Assert.Contains("<div id=\"error_text\">库存不足</div>", output);
            // Confirming the error window closes it with result 1 as the very last output line.
            Assert.Equal("CLOSE ErrorAlertWindow 1", output.Last());
        }

        [Fact]
        public void TransferAdjustmentStocksInTheEnteredQuantities()
        {
            // The replies fill the current out order, its two detail rows and the warehouse and
            // owner lists; only row 21 gets an in quantity of 4.
            var output = Lines("reply other_out_order_cur_select {`stockout_no`:`CK1`,`warehouse_id`:1,`owner_id`:1}\n" +
                "reply stock_other_out_detail_get [{`rec_id`:21,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:5,`spec_id`:3},{`rec_id`:22,`spec_no`:`S2`,`goods_name`:`Cup`,`num`:2,`spec_id`:4}]\n" +
                "reply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]\nreply sys_goods_owner_list [{`owner_id`:1,`owner_name`:`O1`}]\n" +
                "open TransferAdjustWindow {`otherStockoutId`:9}\n" +
                "set \"#other_out_detail_list>tr[rec_id=21] [field=in_num]\" 4\nclick #btn_save");
            // Only the row with a quantity goes in.
            Assert.Contains("SERVER sys_import_tmp [\"[[21,\\\"07-spec_no:0002-S1;10-goods_name:0003-Tea;03-num:0001-5;06-in_num:0001-4;07-spec_id:0001-3\\\",0]]\"]", output);
            // The header keeps the empty logistics_no as a zero-length value
            // (12-logistics_no:0000-), and the call ends with 1.
            Assert.Contains("SERVER stock_other_in_order_insert [\"11-stockout_no:0003-CK1;12-warehouse_id:0001-1;08-owner_id:0001-1;12-logistics_no:0000-;06-remark:0004-调拨纠错\",1]", output);
            // A successful save closes the window with result 1.
            Assert.Equal("CLOSE TransferAdjustWindow 1", output.Last());
        }

        [Fact]
        public void ATaskIsModifiedWithItsOrderShown()
        {
            // Task 11's info links order 70 of type 1, so the form also fetches that trade to show
            // its number and amount.
            var output = Lines(Tasks + "open TaskManagementWindow\nselect #task_list>tr[rec_id=11]\n" + Props +
                "reply oa_task_get_info {`title`:`破损`,`class_id`:1,`order_id`:70,`order_type`:1,`image`:`http://img/a.jpg`,`prop1`:``,`prop2`:``,`prop3`:``}\n" +
                "reply sales_trade_get {`trade_no`:`T70`,`shop_name`:`店`,`src_tids`:`X1`,`total_amount`:`12.5`,`warehouse_id`:1,`owner_id`:1,`goods_count`:`3`,`goods_type_count`:2}\n" +
                "reply information_type_list [{`class_id`:1,`class_name`:`售后`}]\nclick #btn_modify\nset #edt_title 破损2\nclick #btn_save\nclose");
            Assert.Contains("TITLE 修改事务", output);
            // The trade is fetched by the task's order_id.
            Assert.Contains("SERVER sales_trade_get [70]", output);
            // The modify call carries the task id 11; the single stored image is sent with a
            // trailing comma, 17 characters in all, and the amount string 12.5 is 4 characters.
            Assert.Contains(output, l => l.StartsWith("SERVER oa_task_edit [11,\"05-title:0003-破损2;") && l.Contains(";10-order_type:0001-1;08-order_no:0003-T70;") &&
                l.Contains(";12-order_amount:0004-12.5;") && l.Contains(";10-image_urls:0017-http://img/a.jpg,;08-order_id:0002-70;"));
            // Modifying reuses the new-task form, which closes with result 1 after saving.
            Assert.Contains("CLOSE NewTaskWindow 1", output);
        }

        [Fact]
        public void TasksChangeTheirFlagAndClassAndAreFilteredByPastedNumbers()
        {
            // Task 11's flag is set from #task_flag after a confirmation; task 12's class is
            // changed by menu, then the list is searched by the pasted trade number T1.
            var output = Lines("reply cfg_flags_get_by_class [{`flag_id`:1,`flag_name`:`红`}]\nreply information_type_list [{`class_id`:2,`class_name`:`投诉`}]\n" +
                Tasks + "open TaskManagementWindow\nselect #task_list>tr[rec_id=11]\nyes\n" + Tasks + "set #task_flag 1\n" +
                "select #task_list>tr[rec_id=12]\nyes\nmenu \"#mnu_chg_class li[value='2']\"\n" +
                "click #btn_search_by_trade_nos\nset #src_tids T1\nclick #btn_save\nclose");
            // As with cancelling, the selected id is staged and the flag call right after carries
            // only the flag id.
            Assert.Equal(new[] { "SERVER sys_import_tmp [\"[11]\"]", "SERVER oa_task_change_flag [1]" },
                HostFixture.Server(output).SkipWhile(l => !l.StartsWith("SERVER sys_import_tmp")).Take(2));
            // The class change sends the task id as the string "12" and the class id 2.
            Assert.Contains("SERVER oa_task_chg_class [\"12\",2]", output);
            Assert.Contains("SERVER sys_import_tmp [\"[\\\"T1\\\"]\"]", output);
            // The search sends more_trade_nos set to 1 once the numbers are staged.
            Assert.Contains("SERVER oa_task_sales_query [\"14-more_trade_nos:0001-1\"]", output);
        }

        [Fact]
        public void SnCodesChangeFlagAndAreFrozenWithAReasonAndUnfrozen()
        {
            // The row carries spec_id and owner_id, which the position stock tab needs.
            const string sn = "reply stock_goods_sn_query [{`rec_id`:8,`sn`:`SN8`,`status`:20,`warehouse_id`:1,`spec_id`:3,`owner_id`:1}]\n";
            // Two flag replies are queued, the first empty; the position stock tab is opened, the
            // flag is changed by menu, a freeze reason is chosen and the row is unfrozen.
            var output = Lines("reply cfg_flags_get_by_class []\nreply cfg_flags_get_by_class [{`flag_id`:1,`flag_name`:`红`}]\n" + sn + "open SNManageWindow\nselect #stock_goods_sn_list>tr[rec_id=8]\n" +
                "select \"#bottom_tabs .strip > [panel=goods_position_stock]\"\n" +
                "yes\nmenu \"#mnu_chg_flag li[value='1']\"\n" +
                "reply cfg_oper_reason_get_by_class [{`id`:3,`title`:`质检`}]\nmenu #mnu_freeze\nselect \"#sel_item option[value='3']\"\nclick #btn_save\n" +
                "yes\nmenu #mnu_unfreeze\nclose");
            // spec_id 3 comes first, followed by the warehouse and owner, both 1 here.
            Assert.Contains("SERVER stock_spec_get_position_stock [3,1,1]", output);
            Assert.Contains("SERVER stock_sn_change_flag [1,\"8\"]", output);
            Assert.Contains("SERVER cfg_oper_reason_get_by_class [12]", output);
            // Freezing sends the chosen reason id 3 and the SN id as the string "8".
            Assert.Contains("SERVER stock_sn_freeze_unfreeze [3,\"8\"]", output);
            // A reason of 0 unfreezes.
            Assert.Contains("SERVER stock_sn_freeze_unfreeze [0,\"8\"]", output);
            // The current-row fetch appears exactly three times across the flag change, freeze and
            // unfreeze.
            Assert.Equal(3, output.Count(l => l == "SERVER stock_goods_sn_cur_select []"));
        }

        [Fact]
        public void CommonDetailExportsItsList()
        {
            var file = Path.Combine(Path.GetTempPath(), "wms-detail-" + System.Guid.NewGuid().ToString("N") + ".csv");
            // sqls maps index 0 to the query the detail window runs; ids is passed to it as one
            // string.
            var args = new Dictionary<string, object> { { "ids", "1,2" }, { "type", 1 }, { "title", "申通" }, { "sqls", new Dictionary<int, string> { { 0, "sto_waybill_query" } } } };
            var output = RunWith("CommonDetailWindow", args, "file " + file + "\nclick #btn_export\nclose", "reply sto_waybill_query [{`rec_id`:1,`logistics_no`:`L1`}]");
            // The ids string is sent unchanged as the query's only argument.
            Assert.Contains("SERVER sto_waybill_query [\"1,2\"]", output);
            Assert.Contains("EXPORT " + file + " 1", output);
            File.Delete(file);
        }

        [Fact]
        public void SavedSearchesAreLoadedFromTheLocalDatabasePickedAndDeleted()
        {
            // Saved searches are read from the local database under keys made of "qc_", the window
            // key and two numbered parts; this row has a memo and query values and user_id 1.
            RaldeRix.Model.LDB.Exec("replace into user_data(key,data,parent_tag,user_id) values(?,?,?,?)", "qc_stock_test--3--5", "{\"memo\":\"常用\",\"qps\":{\"spec_no\":\"S1\"}}", 0, 1);
            // A second saved search for the same key, with user_id 0 and only a memo.
            RaldeRix.Model.LDB.Exec("replace into user_data(key,data,parent_tag,user_id) values(?,?,?,?)", "qc_stock_test--3--6", "{\"memo\":\"旧的\"}", 0, 0);
            var pick = new Dictionary<string, object> { { "key", "stock_test" }, { "dockable", false } };
            // Selecting option 5 picks that search without a further click.
            var output = RunWith("SearchConditionWindow", pick, "show #search_tree\nselect \"#search_tree option[value='5']\"");
            // The option uses the memo as its label and carries the whole stored JSON,
            // HTML-escaped, in its data attribute.
            Assert.Contains("<option value=\"5\" data=\"{&quot;memo&quot;:&quot;常用&quot;,&quot;qps&quot;:{&quot;spec_no&quot;:&quot;S1&quot;}}\" parent_tag=\"0\" private=\"\" leaf=\"\" state=\"expanded\">常用</option>",
                HostFixture.Screen(output, "<select id=\"search_tree\""));
            // Picking writes cmd "query" and the raw stored JSON back into the dictionary.
            Assert.Equal("query", pick["cmd"]);
            Assert.Equal("{\"memo\":\"常用\",\"qps\":{\"spec_no\":\"S1\"}}", pick["query"]);
            output = RunWith("SearchConditionWindow", new Dictionary<string, object> { { "key", "stock_test" }, { "dockable", false } },
                "select \"#search_tree option[value='6']\"\nyes\nclick #btn_delete\nclose");
            // The delete sends 3, the key with its qc_ prefix and the search id 6; the 3 matches
            // the middle number in the stored keys.
            Assert.Contains("SERVER cfg_user_data_delete [3,\"qc_stock_test\",6]", output);
            // The deleted search is gone from the local database; the other stays.
            int left = RaldeRix.Model.LDB.Rows("select key from user_data where key like ?", "qc_stock_test%").Count;
            // Only search 5 remains.
            Assert.Equal(1, left);
        }

        // ---- the rules these screens rest on ----

        [Fact]
        public void ExcelImportNeedsAHeaderAColumnAndKeepsValuesUpTo500Characters()
        {
            // Two empty lines give a sheet with no header cells.
            var empty = Csv("\n\n");
            // The header is "no"; the second value is 501 characters, one over the limit, and A3
            // follows it.
            var longValue = Csv("no\nA1\n" + new string('x', 501) + "\nA3\n");
            // The first import click has no file chosen; the empty file then raises the header
            // alert; the long file opens the column picker, where confirming without a column only
            // alerts and the close ends the picker; the last pass picks column 1 and confirms.
            var output = Lines("open ExcelColumnImportWindow {`column_name`:`单号`}\n" +
                "click #btn_import_excel\n" +
                "file " + empty + "\nclick #btn_import_excel\n" +
                "file " + longValue + "\nclick #btn_import_excel\nclick #btn_confirm\nclose\n" +
                "file " + longValue + "\nclick #btn_import_excel\nselect \"#selector option[value='1']\"\nclick #btn_confirm\nshow #src_tids\nclose");
            File.Delete(empty);
            File.Delete(longValue);
            // No file chosen: nothing happens (the host's own FILE and EXCEL lines aside).
            var shown = output.Where(l => !l.StartsWith("FILE") && !l.StartsWith("EXCEL")).ToArray();
            // With FILE and EXCEL lines removed, the window opening comes first, the header alert
            // second and the picker third, which shows the click without a file produced nothing.
            Assert.Equal("OPEN ExcelColumnImportWindow", shown[0]);
            Assert.Equal("OPEN ExcelFieldSelectWindow", shown[2]);
            Assert.Contains("ALERT 仓储管理系统: 表头为空，请检查EXCEL格式！", output);
            Assert.Contains("ALERT 云仓WMS: 请选择单号", output);
            // The picker closed by the script rather than by confirming ends with result 2.
            Assert.Contains("CLOSE ExcelFieldSelectWindow 2", output);
            Assert.Contains("ALERT 仓储管理系统: 单号超过500,超过部分忽略!", output);
            // Only A1 reaches the text area: reading stops at the over-long value, so A3 after it
            // is dropped too.
            Assert.Contains("<textarea id=\"src_tids\">A1</textarea>", output);
        }

        [Fact]
        public void TaskImagesMustBeHttpPicturesAndAreUploadedFromAFile()
        {
            // The upload file has a .csv name, and the upload step still accepts it.
            var image = Csv("x");
            // Four image URLs are tried in turn: a malformed one, an ftp one, a gif and an https
            // jpeg; then one upload click with no file chosen and one with the file.
            var output = Lines(Props + "open NewTaskWindow {}\n" +
                "click #btn_add_image\nset #content1 http:/\nclick #btn_ok\n" +
                "click #btn_add_image\nset #content1 ftp://img/x.jpg\nclick #btn_ok\n" +
                "click #btn_add_image\nset #content1 http://img/x.gif\nclick #btn_ok\n" +
                "click #btn_add_image\nset #content1 https://img/x.jpeg\nclick #btn_ok\n" +
                "click #btn_upload_image\nfile " + image + "\nclick #btn_upload_image\nshow #image_area\nclose");
            File.Delete(image);
            Assert.Contains("ALERT 仓储管理系统: 格式不正确", output);
            Assert.Contains("ALERT 仓储管理系统: URL只支持HTTP或HTTPS", output);
            Assert.Contains("ALERT 仓储管理系统: 请选择'jpg,png,bmp,jpeg'类型文档！", output);
            // A cancelled upload adds nothing; the chosen file is uploaded.
            Assert.Single(output, l => l == "ALERT 仓储管理系统: 上传成功");
            var area = HostFixture.Screen(output, "<div id=\"image_area\"");
            // sign 1 marks an image added by URL, sign 2 an uploaded file, whose src is the file's
            // absolute URI.
            Assert.Contains("<picture src=\"https://img/x.jpeg\" src_url=\"https://img/x.jpeg\" sign=\"1\">", area);
            Assert.Contains("<picture src=\"" + new System.Uri(image).AbsoluteUri + "\" src_url=\"" + new System.Uri(image).AbsoluteUri + "\" sign=\"2\">", area);
        }

        [Fact]
        public void TaskFormNeedsATitleAClassAndAnOrderForItsType()
        {
            // Each save and picker click lacks one more piece: title, class, order for order type
            // 2, then with order type 0 both the order and object pickers refuse to open.
            var output = Lines(Props + "reply information_type_list [{`class_id`:1,`class_name`:`售后`}]\nopen NewTaskWindow {}\nclick #btn_save\nset #edt_title 少件\nclick #btn_save\n" +
                "set \"[field=class_id]\" 1\nset \"[field=order_type]\" 2\nclick #btn_save\n" +
                "set \"[field=order_type]\" 0\nclick #btn_order_no\nclick #btn_object_name\nclose");
            Assert.Contains("ALERT 仓储管理系统: 事务标题不能为空", output);
            Assert.Contains("ALERT 仓储管理系统: 请选择事务类别", output);
            Assert.Contains("ALERT 仓储管理系统: 请选择关联单据", output);
            Assert.Contains("ALERT 仓储管理系统: 请先选择关联业务", output);
            Assert.Contains("ALERT 仓储管理系统: 请选择关联对象", output);
            // None of these attempts reaches the server's task edit.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER oa_task_edit"));
        }
    }
}
