/*
 * Drives scripted sessions of the performance statistics windows through HostFixture and checks
 * which server queries each window sends, with which filters, and what it renders. Scripts are
 * command lists (open, set, click, select, menu, show, close) with reply lines that line up canned
 * server answers ahead of the step that needs them. Filters are semicolon-separated pairs, each
 * written as a two-digit key length, the key, a four-digit value length and the value, so
 * "09-start_day:0010-2026-11-01" is the 9-letter key start_day and a 10-character date. Drill-down
 * windows opened from a summary carry the employee and the date range of their caller into their
 * own query.
 */
using System;
using System.Linq;
using Xunit;

namespace Wms.Tests
{
    /// <summary>
    /// The performance statistics screens: per-employee summaries searched by a date range, and
    /// the drill-downs to the orders one employee worked on.
    /// </summary>
    [Collection("host")]
    public class StatisticsPerformTests
    {
        /// <summary>
        /// One summary row for employee 5, used as the canned answer to a summary query so there is
        /// a row to select and a name to find in the rendered table.
        /// </summary>
        const string Employee = "[{\"employee_id\":5,\"employee_name\":\"Li\",\"order_num\":3,\"goods_num\":9}]";

        // The session clock is UTC+8.
        static string Today { get { return DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd"); } }

        /// <summary>
        /// Joins the commands with newlines into one script for HostFixture.Run and returns the
        /// recorded output lines, such as SERVER, TITLE, ALERT, OPEN and CLOSE lines and rendered
        /// elements.
        /// </summary>
        static string[] Run(params string[] lines)
        {
            return HostFixture.Run(string.Join("\n", lines));
        }


        [Fact]
        public void PerformSearchesStoredStatisticsThenLiveOnes()
        {
            // #start_day is shown before it is set, so the rendered input holds the window's
            // default; opening queries the stored statistics with an empty filter, and the search
            // with #seearch_type 1 goes to the live query carrying only start_day.
            var output = Run("open StaPerformWindow", "show #start_day", "set #seearch_type 1", "set #start_day 2026-11-01", "click #btn_search", "close");
            Assert.Equal(new[] { "SERVER stat_performance_query [\"\"]", "SERVER stat_performance_live_query [\"09-start_day:0010-2026-11-01\"]" }, HostFixture.Server(output));
            // The default start day is the first of the current month on the session clock: the
            // first 8 characters of Today, "yyyy-MM-", plus "01", so 2026-11-15 gives 2026-11-01.
            Assert.Contains("value=\"" + Today.Substring(0, 8) + "01\"", output.Single(l => l.StartsWith("<input")));
        }

        [Fact]
        public void LiveViewRefreshRebindsAllThreeTables()
        {
            // Opening and refreshing each query the pick, package and examine tables, so pick and
            // package are each counted twice; the examine table shows the row from the queued
            // reply.
            var output = Run("open StaLiveViewWindow", "reply sta_live_view_examine [{\"employee_name\":\"Wu\",\"order_num\":4,\"goods_num\":7}]",
                "click #btn_refresh", "show #examine_performance", "close");
            Assert.Equal(2, output.Count(l => l == "SERVER sta_live_view_pick []"));
            Assert.Equal(2, output.Count(l => l == "SERVER sta_live_view_package []"));
            Assert.Contains("<td field=\"employee_name\">Wu</td><td field=\"order_num\">4</td>", output.Single(l => l.StartsWith("<table")));
        }

        [Theory]
        [InlineData("StaPerfromAdjustWindow", "adjust", "hr_employee_list3", "hr_employee_list")]
        [InlineData("StaPerfromConsignWindow", "consign", "hr_employee_list3", "hr_employee_list")]
        [InlineData("StaPerfromCountingWindow", "counting", "hr_employee_list3", "hr_employee_list")]
        [InlineData("StaPerfromPackWindow", "pack", "hr_employee_list3", "hr_employee_list")]
        [InlineData("StaPerfromPutawayWindow", "putaway", "hr_employee_list3", "hr_employee_list")]
        [InlineData("StaPerfromSortingWindow", "sorting", "hr_employee_list3", "hr_employee_list")]
        [InlineData("StaPerfromStockWindow", "stock", "hr_employee_list3", "hr_employee_list")]
        [InlineData("StaPerfromWatcherWindow", "watcher", "hr_employee_list3", "hr_employee_list")]
        [InlineData("StaPerfromWeightWindow", "weight", "hr_employee_list4", "hr_employee_list2")]
        public void SummarySearchesByDateFlagAndSwitchesTheEmployeeList(string window, string kind, string withDeleted, string current)
        {
            var output = Run("reply sta_performance_" + kind + "_nodate_query " + Employee, "open " + window, "show #perform_list",
                "set #date_flag 1", "click #btn_search", "click #is_show_deleted_employee", "click #is_show_deleted_employee", "click #btn_export", "close");
            // Five calls in order: the current employee list and the dateless summary on open, the
            // dated summary once #date_flag is 1, then the first click on
            // #is_show_deleted_employee loads the list with deleted employees and the second
            // switches back. Only the weight window uses hr_employee_list4 and hr_employee_list2
            // instead of hr_employee_list3 and hr_employee_list.
            Assert.Equal(new[] { "SERVER " + current + " []", "SERVER sta_performance_" + kind + "_nodate_query [\"\"]", "SERVER sta_performance_" + kind + "_date_query [\"\"]",
                "SERVER " + withDeleted + " []", "SERVER " + current + " []" }, HostFixture.Server(output));
            Assert.Contains("<td field=\"employee_name\">Li</td>", output.Single(l => l.StartsWith("<table")));
            // Export goes to the host's ExportListView rather than to a server call, and the whole
            // script must run without any EXCEPTION or NOT FOUND line.
            Assert.Contains("HOST Htmlayout.Window::ExportListView", output);
            Assert.DoesNotContain(output, l => l.StartsWith("EXCEPTION") || l.StartsWith("NOT FOUND"));
        }

        [Theory]
        [InlineData("StaPerfromAdjustWindow", "adjust", "0001-8")]
        [InlineData("StaPerfromPutawayWindow", "putaway", "0001-9")]
        [InlineData("StaPerfromStockWindow", "stock", "0002-12")]
        public void StockMoveSummaryOpensTheEmployeesOrdersOfItsOperatorType(string window, string kind, string operatorType)
        {
            // The row is selected by the data-employee_id attribute from the canned summary;
            // #ct_from is set to a fixed time while #ct_to keeps its default.
            var output = Run("reply sta_performance_" + kind + "_nodate_query " + Employee, "open " + window,
                "set #ct_from 2026-12-01 00:00:00", "select \"#perform_list > tr[data-employee_id='5']\"", "menu #mnu_operator_stock_adjust",
                "show #operator_type", "close", "close");
            Assert.Contains("OPEN StaPerfromOperatorAdjustOrderWindow", output);
            // The drill-down query carries employee 5, the typed ct_from, a ct_to of today
            // 23:59:59 and the operator type fixed by the summary kind: 8 for adjust, 9 for
            // putaway, 12 for stock, each with its value length in front ("0001-8", "0002-12").
            Assert.Contains("SERVER stock_adjust_query_by_perform [\"11-employee_id:0001-5;07-ct_from:0019-2026-12-01 00:00:00;05-ct_to:0019-" + Today + " 23:59:59;13-operator_type:" + operatorType + "\"]", output);
            // The drill-down's operator type select is rendered disabled.
            Assert.Contains("state=\"disabled\"", output.Single(l => l.StartsWith("<select")));
            // The two closes shut the drill-down first, recorded with 2, and then the summary.
            Assert.Contains("CLOSE StaPerfromOperatorAdjustOrderWindow 2", output);
        }

        [Fact]
        public void LiveViewMenusOpenEachKindOfOrderOfTheEmployee()
        {
            var output = Run("reply sta_performance_live_query " + Employee, "open StaPerfromLiveViewWindow", "select \"#perform_list > tr\"",
                "menu #mnu_operator_stockout_order", "close", "menu #mnu_operator_stockout_order_unsales", "close",
                "menu #mnu_operator_stockin_order", "close", "menu #mnu_operator_split_pack_order", "close", "menu #mnu_operator_stock_adjust", "close", "close");
            // ct_from starts at today 00:00:00 and ct_to is empty, shown by its zero value length;
            // the live summary and every drill-down send this range, and only the stock-in
            // drill-down adds operator type 11.
            var range = "07-ct_from:0019-" + Today + " 00:00:00;05-ct_to:0000-";
            Assert.Equal(new[] { "SERVER sta_performance_live_query [\"" + range + "\"]",
                "SERVER stockout_order_query_by_perform [\"" + range + "\"]", "SERVER stockout_order_unsales_query_by_perform [\"" + range + "\"]",
                "SERVER stockin_order_query_by_perform [\"" + range + ";13-operator_type:0002-11\"]",
                "SERVER stockout_split_pack_order_query_by_perform [\"" + range + "\"]", "SERVER stock_adjust_query_by_perform [\"" + range + "\"]" }, HostFixture.Server(output).Where(l => l != "SERVER hr_employee_list []"));
            // Five menus open drill-downs but only four TITLE lines appear; the stock adjust
            // drill-down adds none.
            Assert.Equal(new[] { "TITLE 员工操作的销售出库单数据", "TITLE 员工操作的非销售出库单数据", "TITLE 员工操作的入库单数据", "TITLE 员工操作的装箱单数据" },
                output.Where(l => l.StartsWith("TITLE")).ToArray());
        }

        [Fact]
        public void PickingOpensTheEmployeesSalesOrders()
        {
            var output = Run("reply sta_performance_picking_nodate_query " + Employee, "open StaPerfromPickingWindow", "select \"#perform_list > tr\"",
                "menu #mnu_operator_stockout_order", "close", "close");
            // The second server call is the dateless picking summary sent on open, with order type
            // 1 and statistics type 0 by default.
            Assert.Equal("SERVER sta_performance_picking_nodate_query [\"10-order_type:0001-1;08-sta_type:0001-0\"]", HostFixture.Server(output)[1]);
            Assert.Contains("TITLE 员工操作的销售出库单数据", output);
            // The sales order drill-down from the picking summary spans the whole of today,
            // 00:00:00 to 23:59:59.
            Assert.Contains("SERVER stockout_order_query_by_perform [\"07-ct_from:0019-" + Today + " 00:00:00;05-ct_to:0019-" + Today + " 23:59:59\"]", output);
        }

        [Fact]
        public void PickingHidesPdaForNonSalesOrdersAndQueriesPdaSeparately()
        {
            var output = Run("open StaPerfromPickingWindow", "set [qp=order_type] 2", "show [qp=sta_type]", "set [qp=order_type] 1", "show [qp=sta_type]",
                "set #sta_type 1", "click #btn_search", "set #date_flag 1", "click #btn_search", "set #sta_type 0", "click #btn_search", "close");
            // Order type 2 hides the statistics option with value 1 and order type 1 shows it
            // again; the first and second rendered selects are those two snapshots.
            var shown = output.Where(l => l.StartsWith("<select")).ToArray();
            Assert.Contains("<option value=\"1\" style=\"display: none\">", shown[0]);
            Assert.Contains("<option value=\"1\" style=\"display: block\">", shown[1]);
            // Statistics type 1 switches the search to the PDA picking queries, dateless and then
            // dated after #date_flag 1, and type 0 returns to the plain dated query; calls are
            // compared by name, the second word of each SERVER line.
            Assert.Equal(new[] { "hr_employee_list", "sta_performance_picking_nodate_query", "sta_performance_pda_picking_nodate_query",
                "sta_performance_pda_picking_date_query", "sta_performance_picking_date_query" }, HostFixture.Server(output).Select(l => l.Split(' ')[1]).ToArray());
        }

        [Fact]
        public void ExamineGoodsUsesTheSalesQueriesOnlyForSalesOrders()
        {
            var output = Run("open StaPerfromExamineGoodsWindow", "set #sel_order_type 1", "click #btn_search", "set #date_flag 1", "click #btn_search",
                "set #sel_order_type 0", "click #btn_search", "close");
            // The first server call is skipped; after it, the opening search uses the plain
            // dateless query, order type 1 selects the sales variants, dateless then dated, and
            // order type 0 goes back to the plain dated query.
            Assert.Equal(new[] { "sta_performance_examinegoods_nodate_query", "sta_performance_examinegoods_nodate_sales_query",
                "sta_performance_examinegoods_date_sales_query", "sta_performance_examinegoods_date_query" }, HostFixture.Server(output).Skip(1).Select(l => l.Split(' ')[1]).ToArray());
        }

        [Fact]
        public void StockInUsesThePlainQueriesOnlyWhenASourceTypeIsChosen()
        {
            var output = Run("open StaPerfromStockInWindow", "set [qp=src_order_type] 2", "click #btn_search", "set #date_flag 1", "click #btn_search",
                "select \"[qp=src_order_type] > option[value='']\"", "click #btn_search", "close");
            // With no source order type the window uses the query2 variants with an empty filter;
            // choosing type 2 uses the plain queries with src_order_type, and picking the empty
            // option returns to query2.
            Assert.Equal(new[] { "SERVER sta_performance_stockin_nodate_query2 [\"\"]", "SERVER sta_performance_stockin_nodate_query [\"14-src_order_type:0001-2\"]",
                "SERVER sta_performance_stockin_date_query [\"14-src_order_type:0001-2\"]", "SERVER sta_performance_stockin_date_query2 [\"\"]" }, HostFixture.Server(output).Where(l => l != "SERVER hr_employee_list []"));
        }

        [Theory]
        [InlineData("StaPerfromAdjustWindow", "#mnu_operator_stock_adjust")]
        [InlineData("StaPerfromLiveViewWindow", "#mnu_operator_stockout_order")]
        [InlineData("StaPerfromLiveViewWindow", "#mnu_operator_stock_adjust")]
        [InlineData("StaPerfromPickingWindow", "#mnu_operator_stockout_order")]
        public void OrderMenuWithoutAnEmployeeAlertsAndOpensNothing(string window, string menu)
        {
            var output = Run("open " + window, "menu " + menu, "close");
            // The alert line ends with the prompt to select an employee.
            Assert.Contains(output, l => l.StartsWith("ALERT") && l.EndsWith(": 请选择员工"));
            // The only OPEN and CLOSE lines are those of the window itself, so the menu opens no
            // drill-down.
            Assert.Equal(2, output.Count(l => l.StartsWith("OPEN") || l.StartsWith("CLOSE")));
        }

        [Fact]
        public void OrderDrillDownKeepsTheCallersFiltersAndNeedsAnOrderType()
        {
            // The first drill-down is opened with employee 5, a one-day range and order type 3,
            // which it searches on open as operator type 11; a changed #ct_from then replaces only
            // the start of the range. The second is opened with only ct_from and sends no query,
            // neither on open nor on search.
            var output = Run("open StaPerfromOperatorOrderWindow {\"employee_id\":5,\"ct_from\":\"2026-12-01 00:00:00\",\"ct_to\":\"2026-12-02 00:00:00\",\"order_type\":3}",
                "set #ct_from 2026-11-01 00:00:00", "click #btn_search", "close",
                "open StaPerfromOperatorOrderWindow {\"ct_from\":\"2026-12-01 00:00:00\"}", "click #btn_search", "close");
            Assert.Equal(new[] { "SERVER stockin_order_query_by_perform [\"11-employee_id:0001-5;07-ct_from:0019-2026-12-01 00:00:00;05-ct_to:0019-2026-12-02 00:00:00;13-operator_type:0002-11\"]",
                "SERVER stockin_order_query_by_perform [\"11-employee_id:0001-5;07-ct_from:0019-2026-11-01 00:00:00;05-ct_to:0019-2026-12-02 00:00:00;13-operator_type:0002-11\"]" }, HostFixture.Server(output).Where(l => l != "SERVER hr_employee_list []"));
        }
    }
}
