/*
 * Drives the booted host through scripted shell commands to check the services that screens rely
 * on: pushed messages, timer ticks, confirm prompts on close, the main frame, popup menus, imports
 * and downloads, rights, and mouse presses and drops. Each test writes its script with backticks
 * for JSON quotes and runs it through Fresh, which drops queued replies before and after so none
 * leaks between tests. Server replies are queued with reply ahead of the command whose call they
 * answer. Assertions read the printed lines: SERVER calls, ALERT and CONFIRM prompts, OPEN and
 * CLOSE events, and the markup that show prints. All tests share the one host of the "host"
 * collection, so state left by one run, such as an open window or a saved setting, carries into
 * the next.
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
    /// The host's services as the screens use them: push messages, timers, closing a window,
    /// the main frame, popup menus, imports, the session and rights.
    /// </summary>
    [Collection("host")]
    public class HostServicesTests
    {
        // ---- push messages and timers ----

        // The PDA print window in its server-relayed mode (not by LAN): the port it gets is 9.
        const string PdaByServer = "reply sys_setting_get {`$args`:[`pda_print_by_lan`],`value`:`0`}\nreply cfg_print_port_get_name {`port_name`:`P9`,`port_id`:9}\nopen PdaPrintWindow";

        /// <summary>
        /// Finds the code that the PDA print window sent on opening, as the third argument of the
        /// status update for port 9 whose first argument is 5; later pushes and the close check
        /// must quote it. First throws if no such call was printed.
        /// </summary>
        static string UniqueCode(string[] output)
        {
            // The group is the digits before the closing bracket, so [5,9,123] gives "123", which
            // the tests splice into scripts unquoted, as a JSON number.
            return Regex.Match(output.First(l => l.StartsWith("SERVER cfg_print_port_update_status [5,9,")), @"\[5,9,(\d+)\]").Groups[1].Value;
        }

        /// <summary>
        /// The window opens in one Fresh run and gets the push in the next, so it stays open
        /// between runs; the push of type 12 names port 9 and the window's code, and the window
        /// answers by querying that pick list's details.
        /// </summary>
        [Fact]
        public void APickListRelayedByTheServerIsPrintedByThePdaPrintWindow()
        {
            var code = UniqueCode(Fresh(PdaByServer));
            var output = Fresh("push 12 {`port_id`:9,`unique_code`:" + code + ",`picklist_no`:`PK1`,`picker_id`:2}", "close");
            Assert.Contains("SERVER stockout_order_detail_by_picklist [\"PK1\",0,0]", output);
        }

        [Fact]
        public void ThePdaPrintWindowKeepsItsPortAliveAndMarksItClosedOnClose()
        {
            // tick fires the window's timer once, which sends the keep-alive for port 9; closing
            // updates the port's status to 0 with the same code, where opening had sent 5.
            var code = UniqueCode(Fresh(PdaByServer));
            var output = Fresh("tick", "close");
            Assert.Contains("SERVER cfg_print_port_keep_alive [9,\"\"]", output);
            Assert.Contains("SERVER cfg_print_port_update_status [0,9," + code + "]", output);
            // Closed, it is sent nothing more.
            output = Fresh("tick", "push 12 {`port_id`:9,`unique_code`:" + code + ",`picklist_no`:`PK1`,`picker_id`:2}");
            // Once closed, the window gets neither the timer nor the push, so no keep-alive and no
            // pick list query appear.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER cfg_print_port_keep_alive") || l.StartsWith("SERVER stockout_order_detail_by_picklist"));
        }

        [Fact]
        public void TheExaminePerformanceRefreshesOnItsTimer()
        {
            // Only one tick is sent, yet two identical queries are expected, so the screen also
            // queries once outside the timer during this open, tick, close run.
            var output = Fresh("open ExaminePerformWindow", "tick", "close");
            Assert.Equal(2, output.Count(l => l == "SERVER sta_live_view_examine [0]"));
        }

        [Fact]
        public void AnExportTaskPushedFinishedDownloadsItsFile()
        {
            // A fresh temp path per run keeps runs apart; the download itself is checked against
            // export_4.zip in the temp folder, named after task 4, not against this path.
            var file = Path.Combine(Path.GetTempPath(), "wms-export-" + Guid.NewGuid().ToString("N") + ".csv");
            // The queued query lists task 4 as unfinished; push 8 then reports it finished with a
            // relative url, and selecting its row before the download menu picks which task to
            // fetch.
            var output = Fresh("reply sys_export_task_query [{`rec_id`:4,`created`:`2026-01-02 03:04:05`,`status`:1,`progress`:0}]", "open ExportTaskWindow {}",
                "push 8 {`status`:2,`rec_id`:4,`status_name`:`完成`,`msg`:`ok`,`progress`:100,`url`:`/export/4.zip`}",
                "select #task_list>tr[rec_id=4]", "file " + file, "menu #download", "close");
            Assert.DoesNotContain(output, l => l.StartsWith("ALERT"));
            Assert.Contains(output, l => l.StartsWith("DOWNLOAD http://") && l.EndsWith("/export/4.zip " + Path.Combine(Path.GetTempPath(), "export_4.zip")));
        }

        // ---- closing a window ----

        [Fact]
        public void AScanWindowWithUnpackedGoodsStaysOpenWhenTheUserSaysNo()
        {
            // The barcode reply makes B1 spec 51 at 1 per scan, so one of the order's 3 units is
            // scanned and none packed; answers are queued before each close, no for the first and
            // yes for the second.
            var output = Fresh("reply stockout_order_by_sales_for_pack [{`rec_id`:1,`spec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`,`barcode`:`B1`,`num`:3,`pack_num`:0,`contrast_num`:3}]",
                "reply stockout_order_by_stockout_id {`owner_id`:1,`src_order_no`:`T9`,`logistics_no`:`SF1`,`logistics_id`:3,`status`:55}",
                "open StockSplitOrderCreateForScanWindow {`stockout_id`:9}",
                "set #edt_barcode B1", "reply goods_barcode_get_by_barcode [{`spec_id`:51,`num`:1,`type`:0}]", "click #btn_barcode",
                "no", "close", "yes", "close");
            // Both prompts are the same question, and the count of 2 shows it was asked at each
            // close.
            Assert.Equal(2, output.Count(l => l == "CONFIRM 存在已扫描的货品没有装箱，是否退出 -> no" || l == "CONFIRM 存在已扫描的货品没有装箱，是否退出 -> yes"));
            // Kept at the first close; the second ends it with the code it set itself.
            Assert.Single(output, l => l.StartsWith("CLOSE StockSplitOrderCreateForScanWindow"));
            Assert.Contains("CLOSE StockSplitOrderCreateForScanWindow 1", output);
        }

        // ---- the main frame ----

        [Fact]
        public void TheDoorClosingWindowRemovesItsItemFromTheMainFrame()
        {
            // Host.Program.Open gets the window's name as its argument list, outside Fresh; its
            // output is captured apart from the script's and joined to it.
            var output = Capture(() => Host.Program.Open(new[] { "CloseDoorWindow" }));
            output = output.Concat(Fresh("click #btn_complete", "show #main_menu", "close")).ToArray();
            Clean(output);
            Assert.Contains("ALERT 旺店通WMS: 操作成功！", output);
            // After completion the main menu markup must no longer hold the item whose id contains
            // li_implement.
            Assert.DoesNotContain("li_implement", Screen(output, "<menu id=\"main_menu\""));
            Assert.Contains("CLOSE MainWindowHook 2", output);
        }

        [Fact]
        public void TheMainFrameMenuOpensTheScreenItNames()
        {
            // An empty argument array is passed where the door closing test passes a window name.
            var output = Capture(() => Host.Program.Open(new string[0]));
            // The menu item's target attribute names the screen that opens; the closes come after
            // that screen, after the welcome screen's link is clicked, and once more at the end.
            output = output.Concat(Fresh("menu `#main_menu li[target=StockPdQueryWindow]`", "close", "click #qq_no", "close", "close")).ToArray();
            Clean(output);
            Assert.Contains("OPEN StockPdQueryWindow", output);
            // The screen opened from the menu queries at once with an empty filter string.
            Assert.Contains("SERVER stock_pd_query [\"\"]", output);
            // The welcome screen's QQ number opens a chat with it.
            Assert.Contains(output, l => l.StartsWith("SHELL QQ"));
        }

        // ---- popup menus ----

        [Fact]
        public void TheCarMenuOffersOnlyWhatTheCarsStatusAllows()
        {
            // The only car has status 1; selecting its row sets what the menus act on before both
            // items are tried.
            var output = Fresh("reply consign_car_manage_query [{`rec_id`:5,`car_no`:`C5`,`status`:1,`status_name`:`已装车`}]",
                "open ConsignCarManageWindow", "select `#consign_car_manage_list > tr[rec_id=5]`",
                "menu #mnu_car_finish", "menu #mnu_revert_finish", "show #consign_car_manage_ctx_menu", "close");
            // Lines are trimmed because Capture trims only line ends, and the menu's item lines
            // may start indented.
            Assert.Contains("<li id=\"mnu_car_finish\" state=\"disabled\">完成装车</li>", output.Select(l => l.Trim()));
            // A loaded car is not loaded again: the disabled item does not run.
            Assert.Contains("DISABLED #mnu_car_finish", output);
            // Exactly one update call is expected, from the revert item; the disabled finish item
            // adds none.
            Assert.Equal(new[] { "SERVER consign_car_manage_update_status [2]" }, HostFixture.Server(output).Where(l => l.Contains("update_status")));
        }

        // ---- imports ----

        [Fact]
        public void AnImportSendsTheFilesRowsUnderItsCode()
        {
            // A temp file per run holds a header row and two data rows.
            var file = Path.Combine(Path.GetTempPath(), "wms-import-" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(file, "批次,货品\nP1,Tea\nP2,Milk\n");
            // The reply for stock_batch is queued before the click that calls it, and the button
            // is found by its import_code attribute.
            var output = Fresh("open StockBatchQueryWindow", "file " + file, "reply stock_batch {`affected_rows`:2}",
                "click `[import_code='stock_batch'] button`", "close");
            // The rows, header included, travel as one JSON string after the argument 0, so their
            // quotes appear escaped twice in C#.
            Assert.Contains("SERVER stock_batch [0,\"[[\\\"批次\\\",\\\"货品\\\"],[\\\"P1\\\",\\\"Tea\\\"],[\\\"P2\\\",\\\"Milk\\\"]]\"]", output);
            Assert.Contains("ALERT 旺店通WMS: 导入成功", output);
        }

        [Fact]
        public void TheImportFieldsWindowTakesTheSheetColumnsAndFieldsGivenAsJson()
        {
            // The opening arguments give the type, the options to pick from, and the sheet columns
            // with field id and required flag.
            var output = Fresh("open ImportFieldWindow {`type`:`f2`,`options`:[{`id`:1,`title`:`编码`}],`cols`:[{`field`:101,`title`:`编码`,`require`:1}]}",
                "show #field_list", "click #btn_ok");
            Clean(output);
            // The column becomes a row keyed by its field 101, with its required flag as
            // data-require and a menu button whose value is option 1.
            Assert.Contains("<tr rec_id=\"101\"><td data-require=\"1\">编码</td><td><button type=\"menu\" value=\"1\">", Screen(output, "<table id=\"field_list\""));
            // OK closes the window with code 1.
            Assert.Contains("CLOSE ImportFieldWindow 1", output);
        }

        // ---- the server ----

        [Fact]
        public void AKeptReplyAnswersEveryCall()
        {
            // $keep leaves the reply queued after use, so it answers both the query on opening and
            // the one from the search button.
            var output = Fresh("reply stock_pd_query {`$keep`:true,`rec_id`:12,`pd_no`:`PD12`,`status`:40}", "open StockPdQueryWindow",
                "click #btn_search", "show #order_list", "close");
            Clean(output);
            Assert.Equal(2, output.Count(l => l.StartsWith("SERVER stock_pd_query")));
            Assert.Contains("PD12", Screen(output, "<table id=\"order_list\""));
        }

        // ---- the session and rights ----

        [Fact]
        public void ANonAdminUserCannotSwitchLoginControl()
        {
            // WMS_UID 2 sets the session's user for this run; the finally resets it so later
            // tests, which share the host, run as the default user.
            Environment.SetEnvironmentVariable("WMS_UID", "2");
            try
            {
                var output = Fresh("open LoginSafeWindow", "show #enable_login_ctl", "close");
                // The login control select is printed disabled for this user.
                Assert.StartsWith("<select id=\"enable_login_ctl\" disabled=\"\" state=\"disabled\"", Screen(output, "<select id=\"enable_login_ctl\""));
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMS_UID", null);
            }
        }

        [Fact]
        public void AShippedOrderShowsItsLogisticsCompanyByName()
        {
            // The logistics list is queued before the window opens, so the id 4 in the trade reply
            // can be shown by its name.
            var output = Fresh("reply cfg_logistics_list [{`logistics_id`:4,`logistics_name`:`顺丰`}]", "open StockSalesConfirmWindow",
                "set #edt_trade_no L1",
                "reply stockout_sales_trade_get {`stockout_id`:9,`logistics_id`:4,`logistics_no`:`L1`,`trade_num`:1,`status`:55,`stockout_no`:`CK9`}",
                "click #btn_confirm", "show #trade_info", "close");
            Assert.Contains("<edit field=\"logistics_name\" readonly=\"\" value=\"顺丰\"></edit>", Screen(output, "<div id=\"trade_info\""));
        }

        [Fact]
        public void FastPackingRecordsTheOrderWhenTheUserHoldsTheRight()
        {
            // The user's switch is on, and the recorder set up (working from then on).
            Fresh("open StockSplitOrderFasterCreateWindow", "click #open_video", "close", "open VideoSettingWindow {}", "click #btn_save");
            // $args names the argument each reply is for; $keep lets the setting reply answer
            // every such call, and the rights reply gives the user the video right.
            var output = Fresh("reply sys_setting_get {`$args`:[`sys_video_ext_open_in_faster_pack`],`$keep`:true,`value`:`1`}",
                "reply cfg_employee_rights_get_by_code {`$args`:[`stockout_split_order_faster_open_video`],`rec_id`:1}",
                "open StockSplitOrderFasterCreateWindow", "set #edt_scan_no T9",
                "reply stockout_sales_trade_get {`stockout_id`:9,`logistics_id`:3,`logistics_no`:`SF1`,`owner_id`:1,`warehouse_id`:1,`status`:55,`logistics_type`:4,`trade_num`:1,`freeze_reason`:0}",
                "reply stockout_order_detail_get3 [{`rec_id`:1,`spec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`,`num`:2,`check_num`:0,`scan_num`:0,`unit_ratio`:0}]",
                "reply stockout_wholesale_box_count {`box_num`:0}", "reply video_insert {`file_name`:`V9`}",
                "click #btn_input_scan_no", "close");
            // No settings window opens, since the recorder was set up in the first run.
            Assert.DoesNotContain("OPEN VideoSettingWindow", output);
            // The video record is inserted for stockout 9, and its reply's file name, plus .mp4,
            // is what the host recorder is started with.
            Assert.Contains("SERVER video_insert [5,9,\"\"]", output);
            Assert.Contains(output, l => l.StartsWith("HOST CommonUtil.Utils::VideoNewRecord ") && l.EndsWith("V9.mp4"));
        }

        // ---- video, images and the Excel dialog ----

        [Fact]
        public void AVideoOnTheVideoServerThatCannotBeFetchedIsReported()
        {
            // The video is fetched over FTP from the host and port that the server reply gave,
            // named by file_name plus .mp4, into the temp folder.
            var output = Fresh("reply sys_setting_get {`value`:`0`}",
                "reply stockout_order_video_query [{`rec_id`:51,`order_no`:`CK51`,`server_id`:3,`file_size`:10,`file_name`:`CK51_1`}]",
                "open VideoManageWindow", "select #video_list > tr[rec_id=51]",
                "reply sys_video_server_get_simple {`host`:`127.0.0.1`,`user`:`u`,`password`:`p`,`port`:9}",
                "menu #mnu_play_video", "show #ctx_menu", "close");
            Assert.Contains("DOWNLOAD ftp://127.0.0.1:9/CK51_1.mp4 " + Path.Combine(Path.GetTempPath(), "CK51_1.mp4"), output);
            // The fetch fails, so an alert is shown and no SHELL line shows a player being
            // started.
            Assert.Contains("ALERT 云仓WMS: 视频获取失败", output);
            Assert.DoesNotContain(output, l => l.StartsWith("SHELL"));
            // The menu offers what the local recording plan allows: no recorder download.
            Assert.Contains("<li id=\"mnu_download_video\" state=\"disabled\">下载</li>", output.Select(l => l.Trim()));
        }

        [Fact]
        public void TheWaybillDesignerOffersTheBackgroundImagesShipped()
        {
            // The designer opens with one field group; the background button lists the images
            // shipped, here only blank.png, and choosing it sets the page's background picture.
            var output = Fresh("reply dict_print_field_group_get [{`group_no`:`g1`,`title`:`Order`}]",
                "reply dict_print_field_get [{`group_no`:`g1`,`title`:`Order No`,`field`:`order_no`,`dtype`:1,`transform`:``,`desc`:``,`is_nv`:1,`is_abs_only`:0,`cols`:``}]",
                "open PrintTemplateWindow {`type`:`sendbill`,`float`:0}", "click #btn_bg_img", "show #image_list",
                "select `#image_list > option`", "click #btn_ok", "show picture.bg", "close");
            Assert.Contains("<select id=\"image_list\" size=\"10\"><option>blank.png</option></select>", output);
            // Only the start and end of src are checked, since the folder between them is a file
            // URL that depends on where the tests run.
            Assert.Contains(output, l => l.StartsWith("<picture class=\"bg\" src=\"file://") && l.EndsWith("blank.png\"></picture>"));
        }

        [Fact]
        public void TheExcelImportDialogAsksForData()
        {
            // Saving with nothing entered alerts, and the close that follows gives code 2.
            var output = Fresh("open ExcelColumnImportWindow {}", "click #btn_save", "close");
            Assert.Contains("ALERT 仓储管理系统: 请输入数据", output);
            Assert.Contains("CLOSE ExcelColumnImportWindow 2", output);
        }

        // ---- mouse presses and drops ----

        [Fact]
        public void TheTitlesIconOpensTheSelectedTradesPrintRemark()
        {
            // The press on the title alone opens nothing; only the press on its icon opens the
            // remark window, which is why OPEN appears once.
            var output = Fresh("reply sales_trade_query [{`rec_id`:101,`trade_no`:`T101`,`print_remark`:``}]", "open TradeQueryWindow",
                "select #trade_list>tr[rec_id=101]", "press #print_title", "press #print_title icon",
                "set #message fragile", "click #btn_save", "show `#trade_list > tr[rec_id=101] > td[field=print_remark]`", "close");
            Assert.Single(output, l => l == "OPEN PrintRemarkWindow");
            Assert.Contains("<td field=\"print_remark\">fragile</td>", output);
            // Saving sends the trade id and remark and updates the list's cell without a reload.
            Assert.Contains("SERVER sales_trade_update_print_remark [{\"trade_id\":101,\"print_remark\":\"fragile\"}]", output);
        }

        [Fact]
        public void TheGoodsFiltersIconClearsIt()
        {
            // Pressing the field's icon clears it, so show prints the span empty.
            var output = Fresh("open StockSalesPrintWindow", "set #txt_goodsinfo abc", "press #txt_goodsinfo icon", "show #txt_goodsinfo", "close");
            Assert.Contains("<span id=\"txt_goodsinfo\"></span>", output);
        }

        [Fact]
        public void DocumentsDraggedIntoThePrintQueuesAreSaved()
        {
            // Each drop puts one document type into one queue, so the insert carries queues
            // [[2],[4]] as a string inside the JSON object, beside the plan name that was set.
            var output = Fresh("open PrintPlanWindow 0", "set [field=plan_name] P1",
                "drop `#panel > .doc[type='2']` on `#queues > .queue:first-child`", "drop `#panel > .doc[type='4']` on `#queues > .queue:nth-child(2)`",
                "click #btn_save");
            Assert.Contains("SERVER cfg_print_plan_insert [{\"plan_name\":\"P1\",\"pick_bill_size\":null,\"remark\":\"\",\"queues\":\"[[2],[4]]\",\"is_empty\":0}]", output);
        }

        [Fact]
        public void TheDesignerAddsAFieldDroppedOnThePageSelectsItAndDeletesIt()
        {
            // The copy drop adds a sprite for order_no that shows its title and a placeholder,
            // already current; pressing the page and then the sprite selects it, and the delete
            // menu removes it.
            var output = Fresh("reply dict_print_field_group_get [{`group_no`:`g1`,`title`:`Order`}]",
                "reply dict_print_field_get [{`group_no`:`g1`,`title`:`Order No`,`field`:`order_no`,`dtype`:1,`transform`:``,`desc`:``,`is_nv`:1,`is_abs_only`:0,`cols`:``}]",
                "open PrintTemplateWindow {`type`:`sendbill`,`float`:0}", "drop `[group=g1] .sprite[field=order_no]` on #content copy", "show #content",
                "press #content", "press `#content > .sprite`", "menu #mnu_del", "show #content", "close");
            Clean(output);
            // Two page prints are taken, before and after the delete.
            var pages = output.Where(l => l.StartsWith("<div id=\"content\"")).ToArray();
            Assert.Equal("<div id=\"content\" class=\"sprite\"><div class=\"sprite\" field=\"order_no\" desc=\"Order No\" nv=\"\" dtype=\"1\" t=\"\" state=\"current\"><div><text>Order No:</text></div><div><text>XXXXXX</text></div></div></div>", pages[0]);
            Assert.Equal("<div id=\"content\" class=\"sprite\"></div>", pages[1]);
        }
    }
}
