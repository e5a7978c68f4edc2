/*
 * Drives the stock counting, counting sheet, profit-and-loss, export and split-order screens
 * through scripted command lines, then checks the lines those scripts produce. SERVER lines record
 * calls made, ALERT lines record messages, and OPEN, CLOSE, DISABLED and EXPORT lines record
 * window and file events. Each test builds a script of open, set, select, menu, click and reply
 * steps and runs it through the shared host fixture. Filter and row texts in SERVER lines are
 * length-prefixed: "12-warehouse_id:0001-2" is a 12-character name, then a four-digit value length
 * of 1, then the value 2.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Stock counting (pd) screens: opening a count order with picked goods, entering the counted
    /// numbers, counting sheets, the profit-and-loss drill-down, the detail exports, and the
    /// split-order detail windows; then the rules they rest on.
    /// </summary>
    [Collection("host")]
    public class StockPdTests
    {
        /// <summary>
        /// Keeps only ALERT lines and cuts each after its first ": ", so "ALERT Title: message"
        /// gives "message"; tests compare these texts in order.
        /// </summary>
        static string[] Alerts(string[] output)
        {
            // The title is the screen's own; the message is what the rule says.
            return output.Where(l => l.StartsWith("ALERT ")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();
        }

        /// <summary>
        /// Canned reply for the goods position picker; its rec_id 5 is the row later selected with
        /// tr[rec_id='5'], and its spec_id 5 reappears in the import rows sent to the server.
        /// </summary>
        const string PickWood = "reply stock_spec_select_mode_goods_position [{`rec_id`:5,`spec_id`:5,`spec_no`:`M5`,`goods_name`:`Wood`,`defect`:0}]";

        [Fact]
        public void CountOrderIsOpenedWithThePickedGoodsOfItsWarehouse()
        {
            // Warehouse 2 and owner 4 are set before picking, so the picker's query carries both
            // filters and the multi-stock query gets them as [4,2]; the final #btn_submit click
            // sends the insert with is_submit 1, and the Q4 remark set just before it goes out as
            // 06-remark:0002-Q4.
            var output = Lines("open StockPdWindow", "set #warehouse_id 2", "set #owner_id 4", PickWood,
                "reply stock_spec_select_mode_multi [{`spec_id`:5,`position_id`:3,`batch_id`:0,`expire_date`:`0000-00-00 00:00:00`,`defect`:0,`spec_no`:`M5`,`goods_name`:`Wood`,`stock_num`:7}]",
                "click #btn_add_spec", "select \"#goods_list > tr[rec_id='5']\"", "menu #mnu_select", "click #btn_save",
                "set \"#basic_info [field=remark]\" Q4", "reply stock_pd_insert {`pd_id`:12}", "click #btn_submit", "close");
            Clean(output, "NO VIEW");
            // Server calls must appear in exactly this order once empty list loads (lines ending
            // "_list []") are dropped; the second sys_import_tmp row carries position 3 from the
            // multi-stock reply.
            Assert.Equal(new[] { "SERVER goods_brand_select_byowner [4]", "SERVER stock_spec_select_mode_goods_position [\"08-owner_id:0001-4;12-warehouse_id:0001-2\"]",
                "SERVER sys_import_tmp [\"[[5,0]]\"]", "SERVER stock_spec_select_mode_multi [4,2]",
                "SERVER sys_import_tmp [\"[[5,\\\"06-remark:0000-;07-spec_id:0001-5;11-position_id:0001-3;06-defect:0001-0;08-batch_id:0001-0;11-expire_date:0019-0000-00-00 00:00:00\\\",1]]\"]",
                "SERVER stock_pd_insert [\"12-warehouse_id:0001-2;08-owner_id:0001-4;04-mode:0001-0;06-remark:0002-Q4;09-is_submit:0001-1\"]" }, HostFixture.Server(output).Where(l => !l.EndsWith("_list []")));
            Assert.Equal(new[] { "开盘点单成功" }, Alerts(output));
        }

        [Fact]
        public void CountOrderWithoutGoodsIsNotSaved()
        {
            // Saving straight after opening, with no goods picked, must stop at the alert and send
            // nothing beyond empty list loads.
            var output = Lines("open StockPdWindow", "click #btn_save", "close");
            Assert.Equal(new[] { "请选择货品" }, Alerts(output));
            Assert.Empty(HostFixture.Server(output).Where(l => !l.EndsWith("_list []")));
        }

        [Fact]
        public void CountEntryOfANewOrderSendsTheCountedNumbers()
        {
            // Order 12 has status 30, the same status the entry window filters its own order list
            // on, so the menu item runs and loads the order with stock_pd_get [12].
            var output = Lines("reply stock_pd_query [{`rec_id`:12,`pd_no`:`PD12`,`status`:30,`warehouse_id`:2}]", "open StockPdQueryWindow",
                "select \"#order_list > tr[rec_id='12']\"",
                "reply stock_pd_get {`pd_no`:`PD12`,`warehouse_id`:2,`mode`:0,`owner_id`:4,`status`:30}",
                "reply stock_pd_detail_get [{`rec_id`:51,`spec_id`:5,`spec_no`:`M5`,`goods_name`:`Wood`,`stock_num`:7,`new_num`:0}]",
                "menu #mnu_pd_entry", "set \"#stock_pd_detail_list > tr[rec_id='51'] [field=new_num]\" 6",
                "reply stock_pd_entry []", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stock_pd_get [12]", output);
            // The edited count 6 is sent both inside the row text as new_num:0001-6 and as the
            // trailing 6.0, and position_id goes out as 0 where the detail reply gave none.
            Assert.Contains("SERVER sys_import_tmp [\"[[51,\\\"07-new_num:0001-6;07-box_num:0000-;06-remark:0000-;07-spec_id:0001-5;11-position_id:0001-0;06-defect:0001-0;08-batch_id:0001-0;11-expire_date:0019-0000-00-00 00:00:00\\\",6.0]]\"]", output);
            // The entry call takes the order id 12 and false; after it, the entry window closes,
            // which the CLOSE StockPdEntryWindow line records.
            Assert.Contains("SERVER stock_pd_entry [12,false]", output);
            Assert.Equal(new[] { "盘点完成" }, Alerts(output));
            Assert.Contains("CLOSE StockPdEntryWindow 1", output);
        }

        [Fact]
        public void CountEntryIsRefusedForAnOrderPastCounting()
        {
            // Status 40 differs from the 30 that the entry window's own order search asks for.
            var output = Lines("reply stock_pd_query [{`rec_id`:12,`pd_no`:`PD12`,`status`:40}]", "open StockPdQueryWindow",
                "select \"#order_list > tr[rec_id='12']\"", "menu #mnu_pd_entry", "close");
            // The popup update disables the item for that status, so it does not run.
            Assert.Contains("DISABLED #mnu_pd_entry", output);
            Assert.Empty(Alerts(output));
            Assert.DoesNotContain("OPEN StockPdEntryWindow", output);
        }

        [Fact]
        public void CountEntryRejectsAPickedOrderNotWaitingToBeCounted()
        {
            // The entry window searches only status-30 orders, but the reply hands back a
            // status-40 one. Picking it raises the first alert and leaves no order chosen. The
            // save then raises the second alert, and neither details nor entry are requested.
            var output = Lines("open StockPdEntryWindow", "reply stock_pd_query [{`rec_id`:12,`pd_sys_no`:`PD12`,`status`:40}]",
                "reply stock_pd_get {`pd_no`:`PD12`,`warehouse_id`:2,`mode`:0,`owner_id`:4,`status`:40}",
                "click #btn_pd_select", "select \"#stock_pd_list > tr[rec_id='12']\"", "click #btn_ok", "click #btn_save", "close");
            Assert.Contains("SERVER stock_pd_query [\"06-status:0002-30\"]", output);
            Assert.Equal(new[] { "该盘点单的状态不是待盘点", "请先选择盘点单" }, Alerts(output));
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stock_pd_detail_get") || l.StartsWith("SERVER stock_pd_entry"));
        }

        [Fact]
        public void CountEntryRefusesAScanOnAnOrderNotCountedByPosition()
        {
            // The window is opened with pdId 12 directly; the barcode lookup is sent with the
            // order's owner 4 and the scanned code, and the order's mode 0 then ends the scan with
            // the unsupported count type alert.
            var output = Fresh("reply stock_pd_get {`pd_no`:`PD12`,`warehouse_id`:2,`mode`:0,`owner_id`:4,`status`:30}",
                "reply stock_pd_detail_get [{`rec_id`:51,`spec_id`:5,`spec_no`:`M5`,`goods_name`:`Wood`,`stock_num`:7}]",
                "open StockPdEntryWindow {`pdId`:12}", "set #edt_barcode 6901",
                "reply goods_barcode_get_by_barcode [{`spec_id`:5,`num`:1}]", "click #btn_barcode", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER goods_barcode_get_by_barcode [4,\"6901\"]", output);
            Assert.Equal(new[] { "盘点类型不支持" }, Alerts(output));
        }

        [Fact]
        public void CountingSheetIsCreatedWithTheCountedDifference()
        {
            var output = Lines("open StockPdCountingQueryWindow", "click #btn_new", "set #warehouse_id 2", "set #owner_id 4", PickWood,
                "reply stock_spec_select_mode_multi [{`spec_id`:5,`position_id`:3,`defect`:0,`spec_no`:`M5`,`goods_name`:`Wood`,`stock_num`:7}]",
                "click #btn_add_spec", "select \"#goods_list > tr[rec_id='5']\"", "menu #mnu_select", "click #btn_save",
                "set \"#goods_list > tr[data-spec_id='5'] [field=new_num]\" 9", "show \"#goods_list > tr[data-spec_id='5'] [field=yk_num]\"",
                "reply stock_pd_counting_insert {`counting_id`:14}", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // Counted 9 against stock 7 gives a difference of 9 - 7 = 2, shown as 2.0000 in the
            // yk_num cell before saving.
            Assert.Contains("<td field=\"yk_num\" not_insert=\"\">2.0000</td>", output);
            // Unlike a count order row, a counting sheet row sends no batch or expiry fields.
            Assert.Contains("SERVER sys_import_tmp [\"[[5,\\\"07-new_num:0001-9;07-box_num:0000-;06-remark:0000-;07-spec_id:0001-5;11-position_id:0001-3;06-defect:0001-0\\\",1]]\"]", output);
            Assert.Contains("SERVER stock_pd_counting_insert [\"12-warehouse_id:0001-2;08-owner_id:0001-4;06-remark:0000-\"]", output);
            Assert.Equal(new[] { "清点开单成功！" }, Alerts(output));
            // Exactly two empty-filter searches of the counting list are expected over the whole
            // script.
            Assert.Equal(2, output.Count(l => l == "SERVER stock_pd_counting_query [\"\"]"));
        }

        [Fact]
        public void CountingSheetWithoutGoodsIsNotSaved()
        {
            var output = Lines("open StockPdCountingNewWindow", "click #btn_save", "close");
            Assert.Equal(new[] { "清点列表不能为空！" }, Alerts(output));
            Assert.Empty(HostFixture.Server(output).Where(l => !l.EndsWith("_list []")));
        }

        [Fact]
        public void ProfitAndLossOpensTheGoodsCountDetailOrTheOrderDetail()
        {
            // Double-clicking the summary row opens a goods detail keyed by spec_id 5. After
            // switching to the #detail list and searching, the row double-click opens the order
            // detail keyed by pd_id 12, so CommonDetailWindow opens twice.
            var output = Lines("reply stock_pd_profit_and_loss [{`rec_id`:1,`pd_id`:12,`spec_id`:5,`pd_no`:`PD12`,`spec_no`:`M5`,`yk_num`:-1}]",
                "open StockPdAbnormalWindow", "dblclick \"#pd_exceed_list > tr[rec_id='1'] td\"", "close",
                "click #detail", "reply stock_pd_detail_profit_and_loss [{`rec_id`:2,`pd_id`:12,`spec_id`:5,`pd_no`:`PD12`}]", "click #btn_search",
                "dblclick \"#pd_exceed_list > tr[rec_id='2'] td\"", "close", "close");
            Clean(output, "NO VIEW");
            Assert.Equal(2, output.Count(l => l == "OPEN CommonDetailWindow"));
            // Here the server lines are not filtered, so the employee list load on open is part of
            // the expected sequence.
            Assert.Equal(new[] { "SERVER hr_employee_list []", "SERVER stock_pd_profit_and_loss [\"\"]", "SERVER stock_pd_goods_detail_specifics [\"07-spec_id:0001-5\"]",
                "SERVER stock_pd_detail_profit_and_loss [\"\"]", "SERVER stock_pd_detail_specifics [12]" }, HostFixture.Server(output));
        }

        [Theory]
        [InlineData("StockPdDetailExportWindow", "stock_pd_detail_export_query", "pd_no")]
        [InlineData("StockPdCountingDetailExportWindow", "stock_pd_counting_detail_export_query", "pd_no")]
        [InlineData("StaPerfromPdWindow", "sta_performance_pd_nodate_query", "employee_id")]
        public void ExportWritesTheSearchedList(string window, string query, string filter)
        {
            // A unique temporary file per case keeps the three data rows from sharing a path; the
            // finally block removes it whether or not the asserts pass.
            var file = Path.Combine(Path.GetTempPath(), "wms-export-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                // The query parameter named by filter is set to 7, which must reach the search as
                // filter:0001-7.
                var output = Lines("open " + window, "set [qp=" + filter + "] 7", "reply " + query + " [{`rec_id`:1,`pd_no`:`PD1`,`employee_name`:`Li`}]",
                    "click #btn_search", "file " + file, "click #btn_export", "close");
                Clean(output, "NO VIEW");
                Assert.Contains(output, l => l.StartsWith("SERVER " + query + " [\"") && l.Contains(filter + ":0001-7"));
                Assert.Contains("EXPORT " + file + " 1", output);
                // One returned row is reported by EXPORT as 1, and the written file holds one line
                // more than that.
                Assert.Equal(2, File.ReadAllLines(file).Length);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CountDetailExportHidesAutoTaskColumnsWhenTheWarehouseHasNone()
        {
            // The first opening gets no setting reply and the second gets value 1; the auto-task
            // header must be hidden only in the first.
            var output = Lines("open StockPdDetailExportWindow", "show \"th[warehouse_auto_task]\"", "close",
                "reply sys_setting_get {`value`:`1`}", "open StockPdDetailExportWindow", "show \"th[warehouse_auto_task]\"", "close");
            // shown[0] and shown[1] are the header dumps from the first and second opening, in
            // script order.
            var shown = output.Where(l => l.StartsWith("<th")).ToArray();
            Assert.Contains("display: none", shown[0]);
            Assert.DoesNotContain("display: none", shown[1]);
        }

        [Fact]
        public void SplitOrderDetailsAreSearchedForTheirPack()
        {
            // The window is opened with 5, which each detail query passes as its last argument; it
            // searches once on open with an empty filter and again with spec_no M5.
            var output = Lines("reply stockout_split_pack_detail_query [{`rec_id`:1,`spec_no`:`M5`,`num`:2}]", "open StockSplitOrderDetailWindow 5",
                "set [qp=spec_no] M5", "click #btn_search", "close");
            Clean(output, "NO VIEW");
            Assert.Equal(new[] { "SERVER stockout_split_pack_detail_query [\"\",5]", "SERVER stockout_split_pack_detail_query [\"07-spec_no:0002-M5\",5]" },
                HostFixture.Server(output));
        }

        [Fact]
        public void SplitOrderNeedsAnOrderTypeAndAPackBeforeAnything()
        {
            // Both buttons are clicked with nothing set up; each raises its own alert, and no call
            // beyond empty list loads is sent.
            var output = Lines("open StockSplitOrderCreateWindow", "click #btn_select_order", "click #btn_ensure", "close");
            Assert.Equal(new[] { "请选择出库单据类型", "不存在可以保存的箱子" }, Alerts(output));
            Assert.Empty(HostFixture.Server(output).Where(l => !l.EndsWith("_list []")));
        }

        [Fact]
        public void PackDetailKeepsItsLastLine()
        {
            // Runs the script through the host shell directly, turning backticks into double
            // quotes for the JSON; packId 2 is what the detail query receives.
            var output = HostFixture.Capture(() => Host.Shell.Run(new StringReader(string.Join("\n",
                "reply stockout_split_pack_order_detail_get [{`rec_id`:1,`spec_id`:5,`spec_no`:`M5`,`num`:2}]",
                "open EditStockSplitOrderDetailWindow {`stockoutId`:1,`packId`:2,`ownerId`:4,`packNo`:`B1`,`logisticsId`:0,`logisticsNo`:``,`packCustomNo`:``,`remark`:``}",
                "select \"#stock_pack_detail_list > tr[rec_id='1']\"", "click #btn_detail_delete", "close").Replace('`', '"'))));
            Assert.Contains("SERVER stockout_split_pack_order_detail_get [2]", output);
            // Deleting the only line of a pack is refused with an alert asking to delete the whole
            // pack instead.
            Assert.Equal(new[] { "删除的是箱子的最后一条货品信息，请直接删除该箱！" }, Alerts(output));
        }
    }
}
