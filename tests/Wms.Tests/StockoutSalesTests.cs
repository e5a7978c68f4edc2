/*
 * Drives the sales stock-out windows through scripted shell commands and checks the captured
 * output lines. Each reply line supplies the server's answer for a later call, and the script then
 * opens a window and plays selects, clicks, field sets, menu picks and closes. The HostFixture
 * helpers run the script and return the output as a string array. Assertions read SERVER lines for
 * calls and their arguments, and ALERT, CONFIRM, TITLE, CLOSE and EXPORT lines for dialogs.
 * Rendered HTML fragments are read through Screen. Where a window must receive or fill an argument
 * dictionary, the test opens it with Host.Shell directly inside Capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Sales stock-out: the sales stock-out order list and its archive, detail lists and their
    /// exports, split orders, SN detail, logistics tracking, pick errors, wholesale pick boxes,
    /// and goods shortage with its replenishment orders.
    /// </summary>
    [Collection("host")]
    public class StockoutSalesTests
    {
        // ---- sales stock-out orders ----

        const string Sales5 = "reply stockout_order_sales_query [{`rec_id`:5,`stockout_no`:`CK5`,`logistics_no`:`L5`,`trade_id`:9,`note_count`:2,`flag_id`:0}]";

        /// <summary>
        /// Confirming order 5 fails on the server with a per-order error, which opens the error
        /// list. Forcing it needs the password returned by sys_setting_get, so a wrong entry only
        /// alerts and the right one resends consign.
        /// </summary>
        [Fact]
        public void SalesOrderConfirmShowsFailuresAndForcesThemWithThePassword()
        {
            // The plain and forced consign calls differ only in the second argument, ["5",0,1]
            // against ["5",1,1]. The bad-password attempt makes no server call, so the forced line
            // appears exactly once.
            var output = Lines(Sales5, "open StockoutSalesOrderWindow",
                "select `#stockout_sales_list > tr[rec_id=5]`",
                "reply stockout_sales_consign [{`rec_id`:5,`stockout_no`:`CK5`,`error`:`未称重`}]",
                "click #btn_confirm", "show #error_list",
                "select `#error_list > tr[rec_id=5]`",
                "reply sys_setting_get {`value`:`pw`}", "click #btn_force_confirm", "set #content1 bad", "click #btn_ok",
                "reply sys_setting_get {`value`:`pw`}", "click #btn_force_confirm", "set #content1 pw", "click #btn_ok",
                "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockout_sales_detail_get [5]", output);
            // The confirm prompt is answered yes without a script line for it; the
            // logistics-change test below scripts "no" to get the other answer.
            Assert.Contains("CONFIRM 确定完成发货吗？ -> yes", output);
            Assert.Contains("SERVER stockout_sales_consign [\"5\",0,1]", output);
            // Screen looks up the rendered element that starts with the given tag, so the error
            // text is checked inside the error table only.
            Assert.Contains("未称重", HostFixture.Screen(output, "<table id=\"error_list\""));
            // Alerts keeps only ALERT lines in order, so this Equal also proves that the correct
            // password and the second consign raised no alert.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 强制发货密码错误" }, Alerts(output));
            Assert.Single(output, l => l == "SERVER stockout_sales_consign [\"5\",1,1]");
            // Nothing failed the second time: the error list closes.
            Assert.Contains("CLOSE ErrorListWindow 1", output);
        }

        /// <summary>
        /// Reverting examination with nothing selected alerts and stops. The only revert that
        /// reaches the server is therefore the weight revert made after row 5 is chosen.
        /// </summary>
        [Fact]
        public void SalesOrderRevertsFlagsAndFreezesTheCheckedOrders()
        {
            var output = Lines(Sales5, "open StockoutSalesOrderWindow",
                "menu #mnu_revert_examine",
                "select `#stockout_sales_list > tr[rec_id=5]`",
                "menu #mnu_revert_weight",
                "menu `#mnu_chg_flag > li[value='0']`",
                "reply cfg_oper_reason_get_by_class [{`rec_id`:3,`title`:`缺货`}]",
                "menu #mnu_freeze", "set #sel_item 3", "click #btn_save",
                "menu #mnu_unfreeze",
                "close");
            Clean(output, "NO VIEW");
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择销售出库订单", "ALERT 仓储管理系统: 冻结成功", "ALERT 仓储管理系统: 解冻成功" }, Alerts(output));
            Assert.Contains("SERVER stockout_order_revert [\"5\",2,0]", output);
            Assert.Contains("SERVER stockout_order_chg_flag [\"5\",0]", output);
            // Freezing first loads the reasons of class 100, and the reason picked (3) is sent
            // with the order ids. Unfreezing reuses the same call with 0 in its place.
            Assert.Contains("SERVER cfg_oper_reason_get_by_class [100]", output);
            Assert.Contains("SERVER stockout_order_other_freeze [3,\"5\"]", output);
            Assert.Contains("SERVER stockout_order_other_freeze [0,\"5\"]", output);
        }

        [Fact]
        public void SalesOrderChecksInAndOutAndForcesCheckoutOnlyWithThePassword()
        {
            // The checkout error reply is placed before the second forced attempt. The
            // bad-password attempt never reaches the server, so that reply answers the forced
            // checkout ["5",1].
            var output = Lines(Sales5, "open StockoutSalesOrderWindow",
                "select `#stockout_sales_list > tr[rec_id=5]`",
                "menu #mnu_checkin", "menu #mnu_checkout",
                "reply sys_setting_get {`value`:`pw`}", "menu #mnu_force_checkout", "set #content1 bad", "click #btn_ok",
                "reply stockout_order_checkout [{`rec_id`:5,`stockout_no`:`CK5`,`error`:`已签出`}]",
                "reply sys_setting_get {`value`:`pw`}", "menu #mnu_force_checkout", "set #content1 pw", "click #btn_ok",
                "show #error_list", "close",
                "menu #mnu_force_cancel",
                "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockout_order_checkin [\"5\",0]", output);
            Assert.Contains("SERVER stockout_order_checkout [\"5\",0]", output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 强制签出密码错误" }, Alerts(output));
            Assert.Contains("SERVER stockout_order_checkout [\"5\",1]", output);
            // A failed forced checkout opens the error list under the checkout-failure title. That
            // list is closed before the force-cancel menu, which needs no password here.
            Assert.Contains("TITLE 出库单签出失败原因", output);
            Assert.Contains("已签出", HostFixture.Screen(output, "<table id=\"error_list\""));
            Assert.Contains("SERVER stockout_order_force_cancel [\"5\"]", output);
        }

        /// <summary>
        /// The window is opened with a name and owner_id, which add owner_id, status and
        /// is_examined terms to every query it makes.
        /// </summary>
        [Fact]
        public void SalesOrderSearchStagesSeveralTrackingNumbersAndRefusesFullWidthCommas()
        {
            var output = Lines("open StockoutSalesOrderWindow {`name`:`sales_examine_count`,`owner_id`:2}",
                "set [qp=logistics_no] A1,,B2", "click #btn_search",
                "set [qp=logistics_no] A1，B2", "click #btn_search",
                "close");
            Clean(output, "NO VIEW");
            // Filters are serialized as length-prefixed pairs. "17-more_logistics_no:0001-0" is a
            // 17-character key followed by the 1-character value "0", and "06-status:0002--2"
            // carries the 2-character value "-2". The opening query is the third server line once
            // lines ending in "_list []" are skipped.
            Assert.Equal("SERVER stockout_order_sales_query [\"17-more_logistics_no:0001-0;08-owner_id:0001-2;06-status:0002--2;11-is_examined:0001-0\"]", HostFixture.Server(output).Where(l => !l.EndsWith("_list []")).ElementAt(2));
            // "A1,,B2" is staged as its two non-empty numbers. The query then sets
            // more_logistics_no to 1 while still carrying the raw 6-character text as
            // logistics_no.
            Assert.Contains("SERVER sys_import_tmp [\"[\\\"A1\\\",\\\"B2\\\"]\"]", output);
            Assert.Contains("SERVER stockout_order_sales_query [\"17-more_logistics_no:0001-1;08-owner_id:0001-2;06-status:0002--2;11-is_examined:0001-0;12-logistics_no:0006-A1,,B2\"]", output);
            // The full-width comma is refused before any query, which is why only the opening
            // query and the first search are counted.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 物流单号之间请用英文逗号隔开！" }, Alerts(output));
            Assert.Equal(2, output.Count(l => l.StartsWith("SERVER stockout_order_sales_query")));
        }

        [Fact]
        public void ArchivedSalesOrdersShowTheirTabsAndAreUnfiled()
        {
            // The archive window queries with is_history 1. Its trade, log and note calls are
            // keyed by the row's trade_id 9, while the detail call uses rec_id 5.
            var output = Lines(Sales5, "open HisStockoutSalesOrderWindow",
                "reply his_stockout_sales_detail_get [{`rec_id`:1,`spec_no`:`S1`,`num`:3}]",
                "select `#stockout_sales_list > tr[rec_id=5]`",
                "reply his_sales_trade_get {`trade_no`:`T9`,`owner_id`:2,`warehouse_id`:1}",
                "select `#bottom_tabs .strip > [panel=sales_trade]`",
                "select `#bottom_tabs .strip > [panel=stockout_sales_log]`",
                "select `#bottom_tabs .strip > [panel=note_list]`",
                "show #note_count", "show `[name=sales_trade]`",
                "menu #mnu_unfile", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockout_order_sales_query [\"17-more_logistics_no:0001-0;10-is_history:0001-1\"]", output);
            Assert.Contains("SERVER his_stockout_sales_detail_get [5]", output);
            Assert.Contains("SERVER his_sales_trade_get [9]", output);
            Assert.Contains("<span field=\"trade_no\">T9</span>", HostFixture.Screen(output, "<div name=\"sales_trade\""));
            Assert.Contains("SERVER his_sales_trade_log_get [0,9]", output);
            Assert.Contains("SERVER common_order_note_get [1,0,9]", output);
            // The badge shows the row's note_count 2 even though no note reply is queued.
            Assert.Equal("<span id=\"note_count\">2</span>", HostFixture.Screen(output, "<span id=\"note_count\""));
            // Unfiling sends the id as the string "5" and reports success by alert.
            Assert.Contains("SERVER sales_trade_unfile [\"5\"]", output);
            Assert.Contains("ALERT 仓储管理系统: 反归档成功", output);
        }

        [Fact]
        public void DetailListsExportTheRowsTheyShow()
        {
            // The export target is handed to the window by the "file" script line placed before
            // the export click.
            var file = Path.Combine(Path.GetTempPath(), "stockout-detail.csv");
            var output = Lines("reply stockout_sales_detail_query [{`rec_id`:1,`stockout_no`:`CK1`,`spec_no`:`S,1`,`goods_name`:`Tea`,`num`:2}]",
                "open StockoutSalesDetailWindow", "file " + file, "click #btn_export", "close",
                "open HisStockoutSalesDetailWindow", "close",
                "open ExportGoodsSummaryWindow", "show [qp=ft_from]", "click #btn_export", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockout_sales_detail_query [\"\"]", output);
            Assert.Contains("EXPORT " + file + " 1", output);
            // The CSV header is the window's column titles. The spec "S,1" is quoted because it
            // contains a comma, while the other fields are written bare.
            Assert.Equal(new[] { "出库单号,商家编码,货品名称,数量", "CK1,\"S,1\",Tea,2" }, File.ReadAllLines(file));
            // The archive detail window sends the same query with only the is_history 1 term.
            Assert.Contains("SERVER stockout_sales_detail_query [\"10-is_history:0001-1\"]", output);
            Assert.Contains("SERVER stockout_sales_detail_goods_summary [\"\"]", output);
            // No summary reply is queued, so that export writes zero rows. The EXPORT line ends
            // with the row count, as the single-row detail export above ends with 1.
            Assert.Contains(output, l => l.StartsWith("EXPORT ") && l.EndsWith(" 0"));
            // The goods summary covers this month by default (its reset value too).
            var from = DateTime.Now.ToString("yyyy-MM-01 00:00:00");
            // Both defval and value hold the first day of the current month at midnight, so
            // resetting the field restores the same start.
            Assert.Equal("<input type=\"datetime\" qp=\"ft_from\" defval=\"" + from + "\" value=\"" + from + "\">", HostFixture.Screen(output, "<input type=\"datetime\" qp=\"ft_from\""));
        }

        [Fact]
        public void SmallQueriesOfTheSalesStockout()
        {
            // The split window's search returns order 6, and selecting it loads that order's packs
            // by rec_id 6.
            var output = Lines("open StockOutOrderSplitWindow",
                "reply stockout_order_for_pack_query [{`rec_id`:6,`stockout_no`:`CK6`,`pack_count`:2}]", "click #btn_search",
                "reply stockout_split_pack_order_get [{`rec_id`:1,`pack_no`:`P1`,`spec_no`:`S1`,`num`:1}]",
                "select `#stockout_order_list > tr[rec_id=6]`", "close",
                "open StockoutSnDetailWindow", "set [qp=order_type] 2", "show #sales_order_info", "close",
                "reply logistics_track_detail_get_for_stockout [{`time`:`t1`,`context`:`已揽收`}]",
                "open StockoutSearchLogisticsInfoWindow {`logistics_no`:`L1`,`logistics_id`:3}", "show #logistics_track_detail", "close",
                "open StockoutPickErrorCollectOrderWindow", "show [qp=register_from]", "show [qp=register_to]", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockout_split_pack_order_get [6]", output);
            // The SN window starts with order_type 1 and the sales SN query. Setting order_type to
            // 2 switches to the non-sales query and hides sales_order_info.
            Assert.Contains("SERVER stockout_order_sales_detail_sn_query [\"10-order_type:0001-1\"]", output);
            Assert.Contains("SERVER stockout_order_unsales_detail_sn_query [\"10-order_type:0001-2\"]", output);
            Assert.Contains("style=\"display: none\"", HostFixture.Screen(output, "<span id=\"sales_order_info\""));
            // The track query uses the logistics_no the window was opened with plus 0, not the
            // logistics_id 3 it was also given.
            Assert.Contains("SERVER logistics_track_detail_get_for_stockout [\"L1\",0]", output);
            Assert.Contains("<td field=\"context\">已揽收</td>", HostFixture.Screen(output, "<table id=\"logistics_track_detail\""));
            // Pick errors of the last three months by default.
            var from = DateTime.Now.AddMonths(-3).ToString("yyyy-MM-dd 00:00:00");
            // The range runs from midnight three months back to 23:59:59 today, both computed when
            // the assertion runs.
            var to = DateTime.Now.ToString("yyyy-MM-dd 23:59:59");
            Assert.Contains("value=\"" + from + "\"", HostFixture.Screen(output, "<input type=\"datetime\" qp=\"register_from\""));
            Assert.Contains("value=\"" + to + "\"", HostFixture.Screen(output, "<input type=\"datetime\" qp=\"register_to\""));
            Assert.Contains("SERVER stockout_pick_error_collect_order_query [\"\"]", output);
        }

        [Fact]
        public void PreSaleShipmentsAreSearchedByAPastedListOfTrackingNumbers()
        {
            // The search by tracking numbers saves "L1,,L2 " with separator option 4. The later
            // dialog, by source numbers, is closed without saving.
            var output = Lines("reply pre_sales_stockout_order_query [{`rec_id`:1,`src_order_no`:`CK1`}]",
                "open PreSalesStockout0rderWindow",
                "click #btn_print_search_by_logistics_nos",
                "set [field=tids_separator] 4", "set #src_tids L1,,L2 ", "click #btn_save",
                "click #btn_print_search_by_src_nos", "close",
                "close");
            Clean(output, "NO VIEW");
            // The opening query, with an empty filter, is the second output line once lines ending
            // in "_list []" are skipped.
            Assert.Equal("SERVER pre_sales_stockout_order_query [\"\"]", output.Where(l => !l.EndsWith("_list []")).ElementAt(1));
            // The empty entry and the trailing space are dropped before the numbers are staged.
            Assert.Contains("SERVER sys_import_tmp [\"[\\\"L1\\\",\\\"L2\\\"]\"]", output);
            Assert.Contains("SERVER pre_sales_stockout_order_query [\"17-more_logistics_no:0001-1\"]", output);
            // Cancelled: no search.
            Assert.Equal(2, output.Count(l => l.StartsWith("SERVER pre_sales_stockout_order_query")));
        }

        [Fact]
        public void PreSaleShipmentsTakeTheNumbersFromAColumnOfAnExcelFile()
        {
            var file = Path.Combine(Path.GetTempPath(), "stockout-src-nos.csv");
            // The third data row has an empty src_order_no cell, to show that blank cells are
            // skipped.
            File.WriteAllLines(file, new[] { "name,src_order_no", "a,CK1", "b,", "c,CK3" });
            // Import is clicked once before the file path is given and once after. The second
            // click opens the column chooser, whose options number the header cells from 1.
            var output = Lines("open PreSalesStockout0rderWindow",
                "click #btn_print_search_by_src_nos",
                "click #btn_import_excel",
                "file " + file, "click #btn_import_excel",
                "show #selector", "set #selector 2", "click #btn_confirm",
                "show #src_tids", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("TITLE 选择EXCEL中“仓储单号”列", output);
            Assert.Contains("<option value=\"1\">name</option><option value=\"2\">src_order_no</option>", HostFixture.Screen(output, "<widget type=\"select\" id=\"selector\""));
            // The column's cells below the header, blanks skipped, one a line by default.
            Assert.Contains("SERVER sys_import_tmp [\"[\\\"CK1\\\",\\\"CK3\\\"]\"]", output);
            // Source numbers set more_src_order_no rather than more_logistics_no.
            Assert.Contains("SERVER pre_sales_stockout_order_query [\"17-more_src_order_no:0001-1\"]", output);
        }

        // ---- sorting, workbench, logistics change after consign, picture inspection ----

        [Fact]
        public void OrderPickerForSortingGroupsTheChosenOrdersByLogistics()
        {
            // The window writes its result into args: one entry per logistics_id, keyed by the id
            // as a string, and one under select_order_list.
            var args = new Dictionary<string, List<long>>();
            var output = HostFixture.Capture(() =>
            {
                // Host.Shell.Run reads the script as given, so this reply uses escaped double
                // quotes where the Lines scripts use backticks.
                Host.Shell.Run(new StringReader("reply stockout_order_sales_query_for_pick [{\"rec_id\":5,\"stockout_no\":\"CK5\",\"picklist_no\":\"FJ1\",\"logistics_id\":3},{\"rec_id\":6,\"stockout_no\":\"CK6\",\"picklist_no\":\"FJ1\",\"logistics_id\":4},{\"rec_id\":7,\"stockout_no\":\"CK7\",\"picklist_no\":\"FJ1\",\"logistics_id\":3}]"));
                Host.Shell.Open("StockOutOrderForPickSelectWindow", args);
                // Saving with an empty choice alerts first. Orders 5, 6 and 7 are then checked and
                // added twice, and 6 is removed before the final save.
                Host.Shell.Run(new StringReader(string.Join("\n", "click #btn_save",
                    "check \"#order_list > tr[rec_id=5]\" on", "check \"#order_list > tr[rec_id=6]\" on", "check \"#order_list > tr[rec_id=7]\" on",
                    "menu #mnu_select", "menu #mnu_select",
                    "select \"#order_select_list > tr[rec_id=6]\"", "click #btn_delete", "click #btn_save")));
            });
            Clean(output, "NO VIEW");
            Assert.Contains("TITLE 选择要打印的出库单", output);
            // No quick sort window is open: no pick list is preset.
            Assert.Contains("SERVER stockout_order_sales_query_for_pick [\"\"]", output);
            Assert.Equal(new[] { "ALERT 旺店通WMS: 当前选择单据列表为空!" }, Alerts(output));
            // Orders 5 and 7 share logistics_id 3, and order 6 with logistics 4 was deleted. There
            // is therefore no "4" key, and each remaining order appears once despite the two
            // selects.
            Assert.Equal(new long[] { 5, 7 }, args["3"]);
            Assert.False(args.ContainsKey("4"));
            Assert.Equal(new long[] { 5, 7 }, args["select_order_list"]);
        }

        [Fact]
        public void WorkbenchIsRecommendedForTheScannedOrderAndItsPrintIsChecked()
        {
            // The first confirm, with no order number, raises no alert. Printing before a
            // workbench is confirmed does.
            var output = Lines("reply workbench_class_list_all [{`class_id`:1,`class_name`:`一组`}]", "open StockoutWorkbenchRecommendWindow",
                "click #btn_confirm", "click #btn_print_logistics",
                "set #order_no XS1", "set #group_id 1",
                "reply stockout_workbench_recommend [{`workbench_no`:`W3`,`canceled_pick_seq`:`2`,`pick_no`:`FJ1`,`order_count`:2,`abnormal_count`:0}]",
                "click #btn_confirm", "show #txt_workbench",
                "reply stockout_order_collection_get_by_pickno [{`pick_id`:7,`order_num`:2,`logistics_print_status`:0,`pick_allocated`:0,`pick_logistics_no`:0,`logistics_id`:3,`stockout_id`:5}]",
                "click #btn_print_logistics",
                "check #picker_register on", "set #order_no XS2", "click #btn_confirm",
                "set #picker_no E5", "reply hr_employee_picker_get {`employee_id`:5,`shortname`:`amy`}", "click #btn_picker_check",
                "reply stockout_workbench_recommend [{`code`:1,`message`:`没有可用工作台`}]", "set #order_no XS2", "click #btn_confirm",
                "show #txt_error", "check #picker_register off", "close");
            Clean(output, "NO VIEW");
            // The second alert comes from pick_allocated 0 in the collection reply and stops the
            // print, so no stock_pick_log_print call follows.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 打印物流单前请先确认工作台", "ALERT 仓储管理系统: 选中的分拣单中包含货位分配状态是未分配状态的单子" }, Alerts(output));
            // The recommend arguments are the picker's employee id, the order number, the
            // picker-register checkbox and the group id. The two calls [0,"XS1",false,1] and
            // [5,"XS2",true,1] show them changing.
            Assert.Contains("SERVER stockout_workbench_recommend [0,\"XS1\",false,1]", output);
            Assert.Contains("推荐工作台：W3", string.Join("\n", output));
            Assert.Contains("已取消订单分拣序号：2", string.Join("\n", output));
            Assert.Contains("SERVER stockout_order_collection_get_by_pickno [\"FJ1\"]", output);
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stock_pick_log_print"));
            // With pickers registered, the order needs a picker first, then goes with the picker's id.
            Assert.Contains("SERVER hr_employee_picker_get [\"E5\"]", output);
            Assert.Contains("SERVER stockout_workbench_recommend [5,\"XS2\",true,1]", output);
            // A reply with code 1 shows its message in red in txt_error rather than as an alert.
            Assert.Equal("<div id=\"txt_error\" style=\"color: red\">没有可用工作台</div>", HostFixture.Screen(output, "<div id=\"txt_error\""));
        }

        /// <summary>
        /// This order is one the change window accepts: status 95, no freeze reason, and
        /// checkouter_id 0, so the current user 1 is not blocked. Its owner 2 is used to list the
        /// carriers.
        /// </summary>
        const string Shipped5 = "reply stockout_order_get_for_logistics {`status`:95,`freeze_reason`:0,`checkouter_id`:0,`@cur_uid`:1,`owner_id`:2,`warehouse_id`:1,`logistics_id`:3,`logistics_no`:`L5`,`stockout_id`:5,`stockout_no`:`CK5`,`src_order_no`:`T5`,`src_oms_no`:``,`picklist_no`:`P1`}";

        [Fact]
        public void LogisticsOfAShippedOrderIsChangedToTheNewCarrierAndNumber()
        {
            // A cfg_logistics_get reply is queued before each carrier choice and save. The first
            // save, made before any scan, alerts.
            var output = Lines("open StockOutChgLogisticsAfterConsignWindow",
                "reply cfg_logistics_get null", "click #btn_save",
                "set #edt_scan_no L5", Shipped5, "reply cfg_logistics_byowner [{`rec_id`:4,`name`:`顺丰`}]", "click #btn_input_scan_no",
                "show [field=stockout_no]",
                "reply cfg_logistics_get {`bill_type`:0,`logistics_type`:2}", "set #logistics_select_list 4",
                "reply cfg_logistics_get {`bill_type`:0,`logistics_type`:2}", "click #btn_save",
                "set [field=logistics_create_no] SF1",
                "reply cfg_logistics_get {`bill_type`:0,`logistics_type`:2}", "click #btn_save",
                "close");
            Assert.DoesNotContain(output, l => l.StartsWith("EXCEPTION") || l.StartsWith("NOT FOUND"));
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请扫描仓储单号或物流单号", "ALERT 仓储管理系统: 物流单号不能为空" }, Alerts(output));
            Assert.Contains("SERVER stockout_order_get_for_logistics [\"L5\"]", output);
            Assert.Contains("value=\"CK5\"", HostFixture.Screen(output, "<input field=\"stockout_no\""));
            Assert.Contains("SERVER cfg_logistics_byowner [2]", output);
            // The new carrier 4 and number SF1 are sent with stockout_id 5 from the scanned order.
            // The earlier save with an empty number was refused by alert.
            Assert.Contains("SERVER stockout_order_force_chg_logistics [5,4,\"SF1\"]", output);
            // Saved: the logistics bill is marked to print again.
            Assert.Contains("SERVER stockout_order_print_set [{\"ids\":5,\"mask\":2,\"sendbill_status\":0,\"logistics_status\":0,\"picklist_status\":0}]", output);
        }

        [Fact]
        public void DecliningTheCarrierSwitchKeepsTheNumberWithTheKeptCarrier()
        {
            // Carrier 4 is chosen and SF1 typed before switching to 6. The "no" line answers the
            // switch prompt, so carrier 4 and SF1 stay and are saved.
            var output = Lines("open StockOutChgLogisticsAfterConsignWindow",
                "set #edt_scan_no L5", Shipped5, "reply cfg_logistics_byowner [{`rec_id`:4,`name`:`顺丰`},{`rec_id`:6,`name`:`中通`}]", "click #btn_input_scan_no",
                "reply cfg_logistics_get {`bill_type`:0,`logistics_type`:2}", "set #logistics_select_list 4",
                "set [field=logistics_create_no] SF1", "no", "set #logistics_select_list 6",
                "reply cfg_logistics_get {`bill_type`:0,`logistics_type`:2}", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("CONFIRM 切换物流公司会清除物流单号,是否继续？ -> no", output);
            Assert.Contains("SERVER stockout_order_force_chg_logistics [5,4,\"SF1\"]", output);
        }

        [Fact]
        public void LogisticsChangeRefusesOrdersNotShippedFrozenOrCheckedOutByOthers()
        {
            // X1 has no reply and is reported missing. X2 to X4 each trip one rule in turn: status
            // 55 is not shipped, freeze_reason 3 is frozen, and checkouter 7 differs from the
            // current user 1.
            var output = Lines("open StockOutChgLogisticsAfterConsignWindow",
                "set #edt_scan_no X1", "click #btn_input_scan_no",
                "set #edt_scan_no X2", "reply stockout_order_get_for_logistics {`status`:55}", "click #btn_input_scan_no",
                "set #edt_scan_no X3", "reply stockout_order_get_for_logistics {`status`:95,`freeze_reason`:3}", "click #btn_input_scan_no",
                "set #edt_scan_no X4", "reply stockout_order_get_for_logistics {`status`:95,`freeze_reason`:0,`checkouter_id`:7,`@cur_uid`:1}", "click #btn_input_scan_no",
                "close");
            Clean(output, "NO VIEW");
            Assert.Equal(new[] { "ALERT 仓储管理系统: 输入的物流单号或仓储单号不存在!", "ALERT 仓储管理系统: 订单不是已发货状态，不可进行操作",
                "ALERT 仓储管理系统: 该订单已冻结", "ALERT 仓储管理系统: 该出库单被他人签出" }, Alerts(output));
        }

        [Fact]
        public void PictureInspectionShowsTheOrderGoodsAndExaminesIt()
        {
            // T5 has status 55, no freeze and consign_status 0, and gives stockout_id 5 for the
            // detail and examine calls.
            const string Trade5 = "reply stockout_sales_trade_get {`trade_id`:9,`stockout_id`:5,`logistics_id`:3,`logistics_no`:`L5`,`trade_num`:1,`picker_id`:0,`status`:55,`freeze_reason`:0,`consign_status`:0,`logistics_type`:2,`src_order_no`:`T5`}";
            // control_list is set to 2 before scanning. T4, with status 5, is reported as
            // cancelled in txt_error.
            var output = Lines("open StockoutSalesPictureInspectionWindow",
                "set #control_list 2", "set #edt_scan_no T4",
                "reply stockout_sales_trade_get {`trade_id`:8,`stockout_id`:4,`logistics_id`:3,`logistics_no`:`L4`,`trade_num`:1,`picker_id`:0,`status`:5,`logistics_type`:2}",
                "click #btn_input_scan_no", "show #txt_error",
                "set #edt_scan_no T5", Trade5,
                "reply stockout_order_detail_get [{`spec_id`:51,`spec_no`:`S51`,`num`:2,`img_url`:``}]",
                "click #btn_input_scan_no", "show #panel", "show `#sales_trade_base_info`",
                "reply stockout_sales_examine {`code`:0}", "click #btn_save", "show #txt_error",
                "close");
            Clean(output, "NO VIEW");
            // A cancelled order is refused on the screen (no alert box unless so set).
            Assert.Empty(Alerts(output));
            Assert.Equal("<span id=\"txt_error\" style=\"color: red\">单据已取消</span>", output.First(l => l.StartsWith("<span id=\"txt_error\"")));
            Assert.Contains("SERVER stockout_sales_trade_get [\"T5\"]", output);
            Assert.Contains("SERVER stockout_order_detail_get [5]", output);
            // The single detail line becomes one picture with its quantity 2, and the empty
            // img_url leaves src empty.
            Assert.Equal("<div id=\"panel\"><ul class=\"imglist\"><li><picture src=\"\"></picture><div><text>2</text></div></li></ul></div>", HostFixture.Screen(output, "<div id=\"panel\""));
            Assert.Contains("<span field=\"logistics_no\">L5</span>", HostFixture.Screen(output, "<div id=\"sales_trade_base_info\""));
            // Confirmed by the button: examined as with the universal barcode (flag 8).
            Assert.Contains("SERVER stockout_sales_examine [5,0,8]", output);
            // Success is written in blue into the same txt_error span that showed the cancellation
            // in red.
            Assert.Equal("<span id=\"txt_error\" style=\"color: blue\">验货完成</span>", output.Last(l => l.StartsWith("<span id=\"txt_error\"")));
        }

        // ---- wholesale pick boxes ----

        const string Boxes = "reply stockout_wholesale_box_query [{`rec_id`:3,`box_no`:`K3`,`status`:0},{`rec_id`:4,`box_no`:`K4`,`status`:1}]";

        [Fact]
        public void WholesaleBoxesAreCreatedEditedReleasedAndDisabled()
        {
            // The Boxes reply is given again before each action that reloads the list: after
            // saving the new box and after the force release.
            var output = Lines(Boxes, "open StockoutWholesaleBoxQueryWindow",
                "click #btn_new", "set `#box_info [field=box_no]` K9",
                "reply stockout_wholesale_box_insert {`affected_rows`:1,`insert_id`:9}",
                Boxes, "click #btn_save",
                "select `#box_list > tr[rec_id=3]`",
                "reply stockout_wholesale_box_get {`box_no`:`K3`,`remark`:`r`}",
                "click #btn_modify", "set `#box_info [field=remark]` new",
                "reply stockout_wholesale_box_get {`rec_id`:3,`box_no`:`K3`,`remark`:`new`}",
                "click #btn_save",
                "select `#box_list > tr[rec_id=4]`", "click #btn_modify",
                Boxes, "click #btn_force_release",
                "select `#box_list > tr[rec_id=4]`",
                "reply stockout_wholesale_box_disable [{`rec_id`:4,`box_list`:`K4`,`error`:`使用中`}]",
                "click #btn_disable", "show #error_list", "close",
                "close");
            Clean(output, "NO VIEW");
            Assert.Contains("TITLE 新建拣货筐", output);
            // A new box is sent with is_disabled false and an empty remark along with the typed
            // number.
            Assert.Contains("SERVER stockout_wholesale_box_insert [{\"box_no\":\"K9\",\"is_disabled\":false,\"remark\":\"\"}]", output);
            Assert.Contains(output, l => l.StartsWith("SERVER stockout_wholesale_box_update [3,{\"box_no\":\"K3\""));
            // Box 3 is read twice, once when its edit opens and once more around the save, each
            // read taking one box_get reply.
            Assert.Equal(2, output.Count(l => l == "SERVER stockout_wholesale_box_get [3]"));
            // Box 4 has status 1, so modifying it alerts instead of opening the edit; box 3, with
            // status 0, could be edited.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 非空闲状态不可修改", "ALERT 仓储管理系统: 强制释放成功" }, Alerts(output));
            Assert.Contains("SERVER stockout_wholesale_box_force_release [4]", output);
            // Disabling stages the selected ids as [4] before the call, and each returned error
            // row is shown in the error list.
            Assert.Contains("SERVER sys_import_tmp [\"[4]\"]", output);
            Assert.Contains("使用中", HostFixture.Screen(output, "<table id=\"error_list\""));
        }

        // ---- shortage and replenishment ----

        const string Lack7 = "reply stockout_order_detail_lack_goods [{`rec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`,`position_attribute`:`拣货`,`pick_position_id`:3,`stock_position_id`:4,`pick_stock_num`:1,`temp_stock_num`:0,`stock_max_num`:20,`warehouse_id`:1,`owner_id`:2,`status`:1,`lack_num`:6}]";
        /// <summary>
        /// The shortage row and this detail share spec 7, pick position 3 and stock position 4. The
        /// detail's unit_ratio 3 drives the box counts below.
        /// </summary>
        const string Detail7 = "reply stock_lack_goods_detail {`spec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`,`pick_position_id`:3,`stock_position_id`:4,`unit_ratio`:3}";

        [Fact]
        public void ShortageMakesAReplenishmentOrderWithAllocatedPositions()
        {
            // LackGoodsWindow is opened with an empty argument object, so warehouse and owner are
            // set by hand before creating.
            var output = Lines(Lack7, "open LackGoodsWindow {}",
                "set [qp=warehouse_id] 1", "set [qp=owner_id] 2",
                "select `#goods_gather_list > tr[rec_id=7]`",
                Detail7, "click #btn_create",
                "click #btn_copy_pick_num", "show #lack_goods_list",
                "reply stock_lack_goods_alloc_position [{`spec_id`:7,`spec_no`:`S7`,`pick_position_id`:3,`warehouse_id`:1,`stock_position_id`:4,`stock_use_num`:6,`stock_max_num`:20,`position_attribute`:`拣货`,`error_code`:0,`pick_position_no`:`A-1`,`lack_num`:6,`unit_ratio`:3,`box_num`:2,`base_unit`:`个`,`aux_unit`:``,`aux_unit_ratio`:0}]",
                "click #btn_alloc_position",
                "set `#lack_goods_list > tr:not(.header) [field=stock_use_num]` 9",
                "show `#lack_goods_list > tr:not(.header) [field=box_num]`",
                "reply stock_adjust_lack_order_insert {`code`:0}",
                "click #btn_adjust_save", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stock_lack_goods_detail [{\"stock_position_id\":4,\"spec_id\":7,\"pick_position_id\":3,\"warehouse_id\":1}]", output);
            // The copied quantity is converted to boxes by the row's unit ratio.
            Assert.Contains("<td field=\"stock_use_num\" filter=\"number\">6</td><td field=\"box_num\" filter=\"number\">2</td>", HostFixture.Screen(output, "<table id=\"lack_goods_list\""));
            // Allocation sends warehouse 1, owner "2" as a string, and 0. Its reply row then fills
            // the table.
            Assert.Contains("SERVER stock_lack_goods_alloc_position [1,\"2\",0]", output);
            // Typing 9 into stock_use_num recomputes box_num with ratio 3: 9 / 3 = 3, just as the
            // copied 6 gave 2.
            Assert.Equal("<td field=\"box_num\" filter=\"number\">3</td>", HostFixture.Screen(output, "<td field=\"box_num\""));
            // Saving stages each row as [spec, pick position], here [[7,3]]. It then checks for
            // pending moves for owner "2" and warehouse 1, and with no rows returned it goes on.
            Assert.Contains("SERVER sys_import_tmp [\"[[7,3]]\"]", output);
            Assert.Contains("SERVER stock_adjust_by_spec_query [\"2\",1]", output);
            var insert = Array.IndexOf(output, "SERVER stock_adjust_lack_order_insert [0,\"2\",1]");
            Assert.True(insert > 0);
            // The line before the insert carries the edited row, so the save uses 9 and 3 rather
            // than the copied 6 and 2.
            Assert.Contains("13-stock_use_num:0001-9;07-box_num:0001-3;", output[insert - 1]);
            Assert.Contains("ALERT 仓储管理系统: 保存成功", output);
            Assert.Contains("CLOSE LackGoodsCreateOrderWindow 1", output);
            // The shortage list is queried on open and again after the order is saved.
            Assert.Equal(2, output.Count(l => l.StartsWith("SERVER stockout_order_detail_lack_goods")));
        }

        [Fact]
        public void ShortageNeedsOneWarehouseAndOwnerAndGoodsNotYetAssigned()
        {
            // Row 7 passes every rule, row 8 has pick_position_id 0, and row 9 has status 2. The
            // script walks through no selection, no warehouse and owner, two owners, the empty
            // position and the status, in that order.
            var output = Lines("reply stockout_order_detail_lack_goods [{`rec_id`:7,`pick_position_id`:3,`stock_position_id`:4,`warehouse_id`:1,`owner_id`:2,`status`:1,`lack_num`:6},{`rec_id`:8,`pick_position_id`:0,`stock_position_id`:4,`warehouse_id`:1,`owner_id`:2,`status`:1,`lack_num`:2},{`rec_id`:9,`pick_position_id`:3,`stock_position_id`:4,`warehouse_id`:1,`owner_id`:2,`status`:2,`lack_num`:2}]",
                "open LackGoodsWindow {}",
                "click #btn_create",
                "select `#goods_gather_list > tr[rec_id=8]`", "click #btn_create",
                "set [qp=warehouse_id] 1", "set [qp=owner_id] 2,3", "click #btn_create",
                "set [qp=owner_id] 2", "click #btn_create",
                "select `#goods_gather_list > tr[rec_id=9]`", "click #btn_create", "menu #mnu_assign",
                "close");
            Clean(output, "NO VIEW");
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择需要生成补货单的货品", "ALERT 仓储管理系统: 请选择仓库货主",
                "ALERT 仓储管理系统: 生成补货单只能选择同一货主", "ALERT 仓储管理系统: 选择的货品中有缺货货位为空的货品",
                "ALERT 仓储管理系统: 选择的货品中有已指定或补货中的货品", "ALERT 仓储管理系统: 选择的货品中有已指定或补货中的货品" }, Alerts(output));
            // None of the six refusals opens the create window or sends an assign call.
            Assert.DoesNotContain(output, l => l.StartsWith("OPEN LackGoodsCreateOrderWindow") || l.StartsWith("SERVER stock_assign_shortage_goods"));
        }

        [Fact]
        public void ShortageAssignsAndClearsGoodsForTheSelectedOrders()
        {
            // Opening with selected_order 1 and trade_ids 100 and 101 adds selected_order to the
            // query, and the trade ids are staged through sys_import_tmp.
            var args = new Dictionary<string, object> { { "selected_order", 1 }, { "trade_ids", new List<long> { 100, 101 } } };
            var output = HostFixture.Capture(() =>
            {
                // Run takes the script as given, so backticks are replaced by double quotes first.
                Host.Shell.Run(new StringReader(Lack7.Replace('`', '"')));
                Host.Shell.Open("LackGoodsWindow", args);
                Host.Shell.Run(new StringReader(string.Join("\n",
                    "select `#goods_gather_list > tr[rec_id=7]`",
                    "reply stock_assign_shortage_goods [{`spec_id`:7,`spec_no`:`S7`,`warehouse_name`:`主仓`,`error`:`无库存`}]",
                    "menu #mnu_assign", "show #error_list", "close",
                    "menu #mnu_clear_assign", "close").Replace('`', '"')));
            });
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockout_order_detail_lack_goods [\"14-selected_order:0001-1;18-shortage_area_type:0001-0;12-collect_type:0001-0\"]", output);
            var assign = Array.IndexOf(output, "SERVER stock_assign_shortage_goods []");
            // Assign stages each row as [rec_id, encoded row, 0] just before the call. The fields
            // use the filter encoding: "13-stock_max_num:0002-20" is a 13-character key and a
            // 2-character value.
            Assert.Equal("SERVER sys_import_tmp [\"[[7,\\\"16-pick_position_id:0001-3;17-stock_position_id:0001-4;12-warehouse_id:0001-1;08-owner_id:0001-2;08-lack_num:0001-6;13-stock_max_num:0002-20;07-spec_id:0001-7\\\",0]]\"]", output[assign - 1]);
            // The selected orders go back to the staging table after each use of it.
            Assert.Equal("SERVER sys_import_tmp [\"[100,101]\"]", output[assign + 1]);
            Assert.Contains("无库存", HostFixture.Screen(output, "<table id=\"error_list\""));
            // Clearing stages [row, stock position, pick position], here [[7,4,3]], before the
            // clear call.
            Assert.Contains("SERVER sys_import_tmp [\"[[7,4,3]]\"]", output);
            Assert.Contains("SERVER stock_clear_assign_shortage_goods []", output);
            Assert.Contains("ALERT 仓储管理系统: 取消指定成功", output);
            Assert.Equal(2, output.Count(l => l == "SERVER sys_import_tmp [\"[100,101]\"]"));
        }

        [Fact]
        public void ReplenishmentRefusesAFractionUnderIntegerCountingAndGoodsInAPendingMove()
        {
            // The helper replays the same create-and-save run. Only the sys_setting_get reply
            // given before create and the reply to the pending-move query change, and 2.5 is typed
            // as the quantity each time.
            Func<string, string, string[]> save = (config, moves) => Lines(Lack7, "open LackGoodsWindow {}",
                "set [qp=warehouse_id] 1", "set [qp=owner_id] 2", "select `#goods_gather_list > tr[rec_id=7]`",
                Detail7, config, "click #btn_create",
                "set `#lack_goods_list > tr:not(.header) [field=stock_use_num]` 2.5",
                moves, "click #btn_adjust_save", "close", "close");
            // With the setting at 1, integer counting is on and 2.5 is refused with the integer
            // alert.
            var output = save("reply sys_setting_get {`value`:`1`}", "");
            Assert.Equal(new[] { "ALERT 仓储管理系统: 整数配置下，不允许输入小数" }, Alerts(output));
            // With the setting at 0 the fraction passes, but the single row returned by the
            // pending-move query blocks the save.
            output = save("reply sys_setting_get {`value`:`0`}", "reply stock_adjust_by_spec_query [{`rec_id`:1}]");
            Assert.Equal(new[] { "ALERT 仓储管理系统: 存在单品在拣货上架类型移位单中" }, Alerts(output));
            Assert.Contains("SERVER stock_adjust_by_spec_query [\"2\",1]", output);
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stock_adjust_lack_order_insert"));
        }
    }
}
