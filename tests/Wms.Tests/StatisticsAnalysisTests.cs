/*
 * Drives each statistics window through HostFixture.Run scripts and checks the SERVER calls, the
 * ALERT and CONFIRM lines, and the HTML that `show` prints. Run wraps the fixture and fails a test
 * on any EXCEPTION, NOT FOUND or NO VIEW line. Screen cuts one printed block out of the output so
 * that asserts look only inside it. The first group of tests walks one screen each. The second
 * group covers the refusals and confirmations the screens depend on: missing choices, bad numbers,
 * rights, status and confirm prompts. A `reply` line queues the answer for the next call of that
 * name. A `no` line answers only the next confirm, and an unanswered confirm shows as `-> yes`.
 */
using System;
using System.Linq;
using Xunit;

namespace Wms.Tests
{
    /// <summary>
    /// The statistics and analysis screens: other fees (with the fee edit dialog and the dialogs it
    /// opens), the data analyses, the boards and schedules, the live view settings, logistics fees
    /// and the storage fee details.
    /// </summary>
    [Collection("host")]
    public class StatisticsAnalysisTests
    {
        /// <summary>
        /// Row 5 has status 0 and row 6 has status 1; the permission test relies on this, because
        /// row 6 is refused for editing and row 5 is not.
        /// </summary>
        const string Fees = "reply other_fee_query [{\"rec_id\":5,\"class_name\":\"搬运费\",\"cost\":10,\"status\":0},{\"rec_id\":6,\"class_name\":\"包材费\",\"cost\":3,\"status\":1}]\n";

        // The fee list, filled by a search.
        static string OpenFees(string more)
        {
            // The fee list query runs again on the search click, so the queued Fees answer is
            // consumed there.
            return "open OtherFeeStaWindow\n" + Fees + "click #btn_search\n" + more;
        }

        // Every handler runs to its end: no exception escapes and every element it names is there.
        static string[] Run(string script)
        {
            var output = HostFixture.Run(script);
            // Every test in this class goes through this helper, so a handler that throws, or
            // names an element or view the host cannot find, fails the test even when its asserts
            // pass.
            Assert.DoesNotContain(output, l => l.StartsWith("EXCEPTION") || l.StartsWith("NOT FOUND") || l.StartsWith("NO VIEW"));
            return output;
        }

        static string Today()
        {
            // Uses the session clock, so expected default dates match what the windows compute
            // from the same source.
            return RaldeRix.Service.Session.Now.ToString("yyyy-MM-dd");
        }

        // A screen that `show` printed: its lines from the one that starts with start (the index-th
        // such) up to the next line of the host's own (OPEN, SERVER, ALERT...).
        static string Screen(string[] output, string start, int index = 0)
        {
            // ElementAt throws when fewer than index+1 lines start with start, which fails the
            // test rather than returning an empty block.
            var from = output.Select((l, i) => new { l, i }).Where(x => x.l.StartsWith(start)).ElementAt(index).i;
            // The block ends at the first line that starts with an all-capitals word followed by a
            // space or the line's end, such as "SERVER x" or "CLOSE". HTML lines start with "<"
            // and never stop it.
            var lines = output.Skip(from + 1).TakeWhile(l => !System.Text.RegularExpressions.Regex.IsMatch(l, "^[A-Z]+( |$)"));
            // The starting line itself stays in the result, so callers can assert on attributes
            // that sit on it.
            return string.Join("\n", new[] { output[from] }.Concat(lines));
        }

        // ---- one test per screen ----

        [Fact]
        public void NewOtherFeeLinksAnInboundOrderAndSavesTheTypedFields()
        {
            // The fee record picks up order_no and order_id from the inbound order chosen by
            // double-click. The list answer queued after the insert is consumed by the refresh
            // after saving.
            var output = Run(OpenFees(
                "click #btn_add\nset #warehouse_id 1\nset #owner_id 2\nset #class_id 3\nset #order_type 1\n" +
                "reply stockin_order_query [{\"rec_id\":31,\"stockin_no\":\"RK001\",\"owner_id\":2,\"warehouse_id\":1}]\n" +
                "click #btn_select_order\ndblclick \"#stockin_order_list > tr[rec_id=31] > td\"\n" +
                "set \"[field=num]\" 2\nset \"[field=cost]\" 12.5\n" +
                "reply other_fee_insert {\"affected_rows\":1,\"insert_id\":9}\n" +
                "reply other_fee_query [{\"rec_id\":9,\"class_name\":\"搬运费\",\"cost\":12.5,\"status\":0}]\n" +
                "click #btn_save\nshow #other_fee_list\nclose"));
            // In the expected filter strings, the two-digit number before each name equals the
            // name's length (warehouse_id has 12 characters), and the four-digit number before
            // each value equals the value's length.
            Assert.Contains("SERVER stockin_order_query [\"12-warehouse_id:0001-1;08-owner_id:0001-2\"]", output);
            var insert = Screen(output, "SERVER other_fee_insert [{");
            // order_id is expected as the string "31", while the other ids are numbers.
            foreach (var field in new[] { "\"warehouse_id\":1", "\"owner_id\":2", "\"class_id\":3", "\"order_type\":1", "\"order_no\":\"RK001\"", "\"order_id\":\"31\"", "\"num\":2", "\"cost\":12.5" })
                Assert.Contains(field, insert);
            Assert.Contains(output, l => l.EndsWith(": 新建成功"));
            var closed = Array.IndexOf(output, "CLOSE OtherFeeEditWindow 1");
            Assert.True(closed > 0);
            // The refresh after saving sends start_date and end_date with zero-length values, and
            // it must directly follow the dialog closing.
            Assert.Equal("SERVER other_fee_query [\"10-start_date:0000-;08-end_date:0000-\"]", output[closed + 1]);
            Assert.Contains("rec_id=\"9\"", Screen(output, "<table id=\"other_fee_list\""));
        }

        [Fact]
        public void PackageUseAnalysisSearchesFromAWeekAgoToToday()
        {
            // Computed from DateTime.Now, to match the default that the window puts in start_day.
            var weekAgo = DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd");
            var output = Run("open PackageUseAnalysisWindow\nshow .flat_bar\nset #start_day 2026-01-05\nclick #btn_search\nclose");
            // output[1] is the query sent on open; its filter is empty even though the date fields
            // have defaults.
            Assert.Equal("SERVER package_use_analysis_query [\"\"]", output[1]);
            Assert.Contains("id=\"start_day\" qp=\"start_day\" defval=\"" + weekAgo + "\" value=\"" + weekAgo + "\"", Screen(output, "<div class=\"flat_bar\""));
            Assert.Contains("id=\"end_day\" qp=\"end_day\" defval=\"" + Today() + "\"", Screen(output, "<div class=\"flat_bar\""));
            // After start_day is edited, the expected filter carries start_day alone; end_day,
            // left at its default, is not sent.
            Assert.Contains("SERVER package_use_analysis_query [\"09-start_day:0010-2026-01-05\"]", output);
        }

        [Fact]
        public void PackageWeightRangesTitleTheColumnsAndComeBackNextTime()
        {
            // weight2_from is set to nothing; it is left out of the query and leaves the second
            // heading with an open lower bound.
            var output = Run("open PackageWeightAnalyzeWindow\n" +
                "set [qp=weight1_from] 1\nset [qp=weight1_to] 3\nset [qp=weight2_from] \nset [qp=weight2_to] 5\n" +
                "click #btn_search\nshow #sta_package_weight_list\nclose\nopen PackageWeightAnalyzeWindow\nclose");
            var query = "SERVER stockout_order_sta_package_weight_query [\"12-weight1_from:0001-1;10-weight1_to:0001-3;10-weight2_to:0001-5\"]";
            // The same query appears twice, once for the search and once on reopening, which shows
            // the ranges were kept between openings.
            Assert.Equal(2, output.Count(l => l == query));
            var heads = Screen(output, "<table");
            Assert.Contains(">重量区间(1kg--3kg)<", heads);
            Assert.Contains(">邮资成本(kg--5kg)<", heads);
            // Range 3 was never filled, so its heading keeps the bare title with no bounds.
            Assert.Contains(">重量区间3<", heads);
        }

        [Fact]
        public void PicklistAnalysisStartsOnTheFirstOfTheMonth()
        {
            // The expected default start is day 01 of the session's current month.
            var first = RaldeRix.Service.Session.Now.ToString("yyyy-MM-01");
            var output = Run("reply stat_picklist_query [{\"rec_id\":1,\"picklist_no\":\"P1\",\"order_num\":4}]\nopen PicklistAnalysisWindow\nshow\n" +
                "set #pick_start_time 2026-02-01\nclick #btn_search\nclose");
            var screen = Screen(output, "<html>");
            Assert.Contains("id=\"pick_start_time\" qp=\"pick_start_time\" defval=\"" + first + "\"", screen);
            Assert.Contains("<td field=\"picklist_no\">P1</td>", screen);
            Assert.Contains("SERVER stat_picklist_query [\"15-pick_start_time:0010-2026-02-01\"]", output);
        }

        [Fact]
        public void HotSalesAnalysisShowsTheShareOfTheSelectedGoods()
        {
            // Row 11 is selected and row 12 is checked; both must go into the temporary import as
            // [11,12].
            var output = Run("open StaPopWindow\n" +
                "reply stat_stockout_order_detail_pop_analyse [{\"rec_id\":11,\"spec_no\":\"S1\"},{\"rec_id\":12,\"spec_no\":\"S2\"}]\n" +
                "set [qp=goods_type_count] 10\nclick #btn_search\nselect \"#sta_pop_list > tr[rec_id=11]\"\ncheck \"#sta_pop_list > tr[rec_id=12]\" on\n" +
                "reply stat_analyse_data_show {\"current_pop_goods_num\":20,\"current_pop_position_num\":15,\"current_pop_order_num\":45,\"all_order_num\":180,\"expect_pop_order_num\":60}\n" +
                "click #btn_percent_analyse\nshow\nclose\nclose");
            // The analysis call repeats the list's filter, including goods_type_count_type at its
            // default 0.
            var filter = "[\"21-goods_type_count_type:0001-0;16-goods_type_count:0002-10\"]";
            Assert.Contains("SERVER sys_import_tmp [\"[11,12]\"]", output);
            Assert.Contains("SERVER stat_analyse_data_show " + filter, output);
            var screen = Screen(output, "<html><head><title>分析数据展示");
            // The expected 25.00% equals current_pop_order_num 45 over all_order_num 180.
            Assert.Contains("<span field=\"current_pop_percent\">25.00%</span>", screen);
            // Two rows were picked (11 and 12), which gives the selected goods count of 2.
            Assert.Contains("<span field=\"select_pop_goods_num\">2</span>", screen);
            // 33.33% equals expect_pop_order_num 60 over all_order_num 180, rounded to two places.
            Assert.Contains("<span field=\"select_pop_percent\">33.33%</span>", screen);
            Assert.Contains("qp=\"goods_type_count\" value=\"10\"", screen);
        }

        [Fact]
        public void PositionAnalysisSendsTheTypedPosition()
        {
            var output = Run("open StaPositionWindow\nset [qp=position_no] A-01\nclick #btn_search\nclose");
            // Lines ending in `_list []` are left out as lookup lists; what remains is the empty
            // query on open, then the search with the typed position.
            Assert.Equal(new[] { "SERVER sta_position_analysis [\"\"]", "SERVER sta_position_analysis [\"11-position_no:0004-A-01\"]" },
                output.Where(l => l.StartsWith("SERVER") && !l.EndsWith("_list []")));
        }

        [Fact]
        public void ReplenishmentZoneTypePicksTheQuery()
        {
            var output = Run("open StaReplenishmentWindow\nset [qp=zone_type] 3\nclick #btn_search\nclose");
            // Opening queries the pick zone with zone_type 2, and choosing 3 switches the search
            // to the stock-up zone query, so zone_type decides which call is made.
            Assert.Equal(new[] { "SERVER sta_replenishment_analysis_pickzone [\"09-zone_type:0001-2\"]", "SERVER sta_replenishment_analysis_stockupzone [\"09-zone_type:0001-3\"]" },
                output.Where(l => l.StartsWith("SERVER")));
        }

        [Fact]
        public void TradeProcessChartKeepsTheChosenSteps()
        {
            var output = Run("open StaSalesTradeProcessWindow\nset #mask 2,5\nclick #btn_search\nclose\nopen StaSalesTradeProcessWindow\nshow #mask\nclose");
            var browse = output.Where(l => l.StartsWith("BROWSE")).ToList();
            // The chart page loads three times: on opening, on the search, and on reopening.
            Assert.Equal(3, browse.Count);
            Assert.Matches(@"/basic_service/statistics/php/echarts\.php\?sid=\w+&&mask=18&&warehouse=&&owner=$", browse[1]);
            // The reopened window loads the same URL as the search, so the chosen steps were
            // stored.
            Assert.Equal(browse[1], browse[2]);
            Assert.Contains("value=\"2,5\"", Screen(output, "<select id=\"mask\""));
        }

        [Fact]
        public void WarehouseBoardChartsTheCountsAndOpensTheScreenBehindOne()
        {
            var output = Run("open MainWindowHook\n" +
                "reply sta_schedules_query {\"sales_out_count\":3,\"virtual_position_count\":4,\"unknow_position_count\":1,\"adjust_position_count\":3,\"sales_sync_error\":2,\"out_of_date_goods\":5}\n" +
                "open StaSalesWarehouseBoardWindow\nshow\nclick \"span[for=sales_out_count]\"\nclose\nclose");
            // MainWindowHook is opened first. The board's schedule query is sent with two empty
            // arguments and 2.
            Assert.Contains("SERVER sta_schedules_query [\"\",\"\",2]", output);
            var browse = output.Where(l => l.StartsWith("BROWSE")).ToList();
            // Counts missing from the reply go into the chart URLs as 0; only the reported ones
            // carry their values.
            Assert.Contains(browse, l => l.EndsWith("echarts_virtual_position.php?unknow_position_count=1&&adjust_position_count=3&&pd_position_count=0&&consign_position_count=0&&replenishment_position_count=0"));
            Assert.Contains(browse, l => l.EndsWith("echarts_sync_failure.php?sales_order_count=2&&unsales_order_count=0&&stockin_order_count=0&&pd_order_count=0"));
            Assert.Contains(browse, l => l.EndsWith("echarts_exception_data.php?sales_trade_late_delivery=0&&nearly_up_to_date=0&&out_of_date_goods=5"));
            // The order process chart is expected to load twice, unlike the other charts.
            Assert.Equal(2, browse.Count(l => l.Contains("echarts_order_process.php")));
            var screen = Screen(output, "<html><head><title>仓库看板");
            Assert.Contains("<span id=\"exception_data_count\">5</span>", screen);
            Assert.Contains("<div id=\"thumbs_up\" style=\"display: none\">", screen);
            // Clicking a count reopens the screen named for it, passing the count's name as the
            // first field.
            Assert.Contains(output, l => l.StartsWith("REOPEN StockoutSalesOrderWindow {\"name\":\"sales_out_count\""));
        }

        [Fact]
        public void SchedulesCountTheWaitingWorkAndOpenItsScreen()
        {
            var output = Run("open MainWindowHook\n" +
                "reply sta_schedules_query {\"sales_out_count\":3,\"purchase_order_count\":1,\"not_on_screen\":7}\n" +
                "open StaSchedulesWindow\nshow #schedules\nclick \"span[for=purchase_order_count]\"\nclose\nclose");
            // This screen sends the same query with 0,0, and the count's click passes owner_id and
            // warehouse_id as 0 to the target window.
            Assert.Contains("SERVER sta_schedules_query [0,0]", output);
            var screen = Screen(output, "<div id=\"schedules\"");
            // Each count is shown with the unit 个 and carries the target window it opens.
            Assert.Contains("for=\"sales_out_count\" target=\"StockoutSalesOrderWindow\">3个</span>", screen);
            Assert.Contains("for=\"purchase_order_count\" target=\"PurchaseOrderQueryWindow\">1个</span>", screen);
            Assert.Contains("REOPEN PurchaseOrderQueryWindow {\"name\":\"purchase_order_count\",\"owner_id\":0,\"warehouse_id\":0}", output);
        }

        [Fact]
        public void SpecGroupTypesPickTheirQueries()
        {
            var output = Run("open StaSpecGroupWindow\nset [qp=group_type] 2\nclick #btn_search\nset [qp=group_type] 3\nclick #btn_search\nset [qp=group_type] 4\nclick #btn_search\nclose");
            // Four queries come from three searches, because opening runs the by_single query
            // before any group type is set.
            Assert.Equal(new[] { "sta_spec_group_by_single", "sta_spec_group_by_group", "sta_spec_group_by_same_goods", "sta_spec_group_by_pre_goods" },
                output.Where(l => l.StartsWith("SERVER")).Select(l => l.Split(' ')[1]));
        }

        [Fact]
        public void SpecPositionSourceAndWayPickTheirQueries()
        {
            var output = Run("open StaSpecPositionWindow\nset #statistics_way 1\nclick #btn_search\nset #consign_type 1\nclick #btn_search\nset #statistics_way 0\nclick #btn_search\nclose");
            // The opening query plus three searches: statistics_way picks plain or frequency, and
            // consign_type 1 moves each to its consign variant.
            Assert.Equal(new[] { "stockout_order_detail_position_analyse", "stockout_order_detail_position_frequency_analyse",
                "stockout_order_detail_position_consign_frequency_analyse", "stockout_order_detail_position_consign_analyse" },
                output.Where(l => l.StartsWith("SERVER")).Select(l => l.Split(' ')[1]));
        }

        [Fact]
        public void UnmarketableByPositionShowsTheZoneFilter()
        {
            var output = Run("open StaUnmarketableWindow\nshow #zone_no\nclick #is_position\nset #zone_no Z1\nclick #btn_search\nshow #zone_no\nclose");
            // Opening sends is_position as 0, and clicking the box sets it to 1, which switches
            // the call to the position query with zone_no.
            Assert.Equal("SERVER sta_spec_unmarketable_query [\"11-is_position:0001-0\"]", output[1]);
            Assert.Contains("SERVER sta_spec_unmarketable_position_query [\"11-is_position:0001-1;07-zone_no:0002-Z1\"]", output);
            var shown = output.Where(l => l.StartsWith("<input id=\"zone_no\"")).ToList();
            // The first printed zone_no input is the one from before the click and the second from
            // after, so hidden must turn into shown.
            Assert.Contains("display: none", shown[0]);
            Assert.Contains("display: block", shown[1]);
        }

        [Fact]
        public void LiveViewSettingsAreSavedAndShownAgain()
        {
            // The same opening argument is used twice; the second opening must show the values
            // saved by the first.
            const string open = "open StatisticsLiveViewSettingWindow {\"monitor\":[{\"Key\":1,\"Value\":\"DISPLAY1\"},{\"Key\":2,\"Value\":\"DISPLAY2\"}]}\n";
            var output = Run(open + "set #roll_num 12\nset #roll_second 5\nset #data_type examine\ncheck #is_roll on\nset #slogan_text Go\nset #monitor 2\nclick #btn_save\n" +
                open + "show\nclose");
            Assert.Contains("CLOSE StatisticsLiveViewSettingWindow 1", output);
            var screen = Screen(output, "<html>");
            // The saved monitor key 2 comes back as the current choice, with its display name from
            // the opening argument.
            Assert.Contains("<option value=\"2\" state=\"current checked\">DISPLAY2</option>", screen);
            Assert.Contains("<input type=\"number\" id=\"roll_num\" value=\"12\">", screen);
            Assert.Contains("<input type=\"number\" id=\"roll_second\" value=\"5\">", screen);
            Assert.Contains("<option value=\"examine\" state=\"current checked\">", screen);
            Assert.Contains("<input type=\"checkbox\" id=\"is_roll\" state=\"checked\">", screen);
            Assert.Contains("<input id=\"slogan_text\" value=\"Go\">", screen);
        }

        [Fact]
        public void LogisticsFeesShowTotalsAndCancelReportsTheFailures()
        {
            const string sum = "reply stockout_logistics_order_fee_sum {\"order_count\":2,\"total_weight\":1.5,\"total_postage\":12}\n";
            var output = Run("reply stockout_logistics_order_fee [{\"rec_id\":7,\"logistics_no\":\"L7\",\"status\":0},{\"rec_id\":8,\"logistics_no\":\"L8\",\"status\":1}]\n" + sum +
                "open LogisticsPayWindow\nshow #total_info\nselect \"#logistics_list > tr[rec_id=7]\"\ncheck \"#logistics_list > tr[rec_id=8]\" on\n" +
                "reply stockout_logistics_order_cancel [{\"rec_id\":7,\"logistics_no\":\"L7\",\"title\":\"t\",\"error\":\"已取消\"}]\n" + sum +
                "menu #mnu_postage_cancel\nshow #error_list\nclose\nclose");
            Assert.Contains("<span field=\"total_postage\">12</span>", Screen(output, "<div id=\"total_info\""));
            // No `no` is queued, so the cancel prompt is confirmed by default.
            Assert.Contains("CONFIRM 确定取消该物流单吗? -> yes", output);
            var cancel = Array.IndexOf(output, "SERVER stockout_logistics_order_cancel []");
            // The selected row 7 and the checked row 8 are sent to the temporary import just
            // before the cancel call, which itself carries no rows.
            Assert.Equal("SERVER sys_import_tmp [\"[7,8]\"]", output[cancel - 1]);
            Assert.Equal("SERVER stockout_logistics_order_fee [\"\"]", output[cancel + 1]);
            // After cancelling, the list and the totals are queried again in that order, each with
            // an empty filter.
            Assert.Equal("SERVER stockout_logistics_order_fee_sum [\"\"]", output[cancel + 2]);
            Assert.Contains("<td field=\"error\">已取消</td>", Screen(output, "<table id=\"error_list\""));
        }

        [Fact]
        public void StorageFeeDetailsTakeTheFiltersAsTheyStand()
        {
            var output = Run("open OwnerStorageFeeStaWindow {\"warehouse_id\":2,\"owner_id\":3,\"start_date\":\"2026-11-01\",\"end_date\":\"2026-11-15\"}\n" +
                "set #end_date 2026-11-30\nclick #btn_detail\nshow .flat_bar\nclose\nclose");
            // The first query takes the window's opening argument as it stands.
            Assert.Contains("SERVER owner_storage_fee_query [\"12-warehouse_id:0001-2;08-owner_id:0001-3;10-start_date:0010-2026-11-01;08-end_date:0010-2026-11-15\"]", output);
            Assert.Contains("OPEN OwnerStorageFeeDetailStaWindow", output);
            // The detail query takes the filters as they stand when the button is clicked, so the
            // edited end_date 2026-11-30 replaces 2026-11-15.
            Assert.Contains("SERVER owner_storage_fee_detail_query [\"12-warehouse_id:0001-2;08-owner_id:0001-3;10-start_date:0010-2026-11-01;08-end_date:0010-2026-11-30\"]", output);
            Assert.Contains("id=\"end_date\" qp=\"end_date\" send_qp=\"\" defval=\"2026-11-30\" value=\"2026-11-30\"", Screen(output, "<div class=\"flat_bar\""));
            // Only the detail window is closed with 2 here; the first close in the script applies
            // to it.
            Assert.Contains("CLOSE OwnerStorageFeeDetailStaWindow 2", output);
        }

        // ---- the rules these screens rest on ----

        [Fact]
        public void OnlyPendingFeesOpenForEditingAndBothEditPathsNeedTheRight()
        {
            // Row 6 has status 1, so modify is refused. The first double-click on row 5 has no
            // queued rights answer and is refused. Only the second double-click, with both answers
            // queued, opens the dialog.
            var output = Run(OpenFees("select \"#other_fee_list > tr[rec_id=6]\"\nreply cfg_employee_rights_get_by_code {\"rec_id\":1}\nclick #btn_modify\n" +
                "dblclick \"#other_fee_list > tr[rec_id=5] > td\"\n" +
                "reply cfg_employee_rights_get_by_code {\"rec_id\":1}\n" +
                "reply other_fee_info_get {\"rec_id\":5,\"warehouse_id\":1,\"owner_id\":2,\"class_id\":3,\"order_type\":0,\"num\":2,\"cost\":10,\"remark\":\"r\"}\n" +
                "dblclick \"#other_fee_list > tr[rec_id=5] > td\"\nshow #other_fee_info\nclose\nclose"));
            Assert.Contains(output, l => l.EndsWith(": 待审核的才可以修改!"));
            // The other_fee_modify right is asked for on all three attempts, including the one
            // refused for status.
            Assert.Equal(3, output.Count(l => l == "SERVER cfg_employee_rights_get_by_code [\"other_fee_modify\"]"));
            Assert.Contains(output, l => l.EndsWith(": 您的权限不够！"));
            Assert.Single(output, l => l == "OPEN OtherFeeEditWindow");
            Assert.Contains("SERVER other_fee_info_get [5]", output);
            var screen = Screen(output, "<div id=\"other_fee_info\"");
            // An existing fee opens with warehouse, owner and order choice disabled.
            Assert.Contains("<select id=\"warehouse_id\" field=\"warehouse_id\" src=\"sys_warehouse_list\" state=\"disabled\" value=\"1\">", screen);
            Assert.Contains("<select id=\"owner_id\" field=\"owner_id\" src=\"sys_goods_owner_list\" state=\"disabled\" value=\"2\">", screen);
            Assert.Contains("<button id=\"btn_select_order\" state=\"disabled\">", screen);
        }

        [Fact]
        public void EditedFeeUpdatesByIdAndAnEmptyQuantityIsSavedAsZero()
        {
            // num is set to nothing; Fees is queued again for the list refresh after saving.
            var output = Run(OpenFees("select \"#other_fee_list > tr[rec_id=5]\"\n" +
                "reply other_fee_info_get {\"rec_id\":5,\"warehouse_id\":1,\"owner_id\":2,\"class_id\":3,\"order_type\":0,\"num\":2,\"cost\":10,\"remark\":\"r\"}\n" +
                "reply cfg_employee_rights_get_by_code {\"rec_id\":1}\nclick #btn_modify\nset \"[field=num]\" \nset \"[field=cost]\" 12.5\n" + Fees + "click #btn_save\nclose"));
            var update = Screen(output, "SERVER other_fee_update [5,{");
            // The empty quantity is saved as 0, while remark keeps the value loaded from
            // other_fee_info_get.
            Assert.Contains("\"num\":0", update);
            Assert.Contains("\"cost\":12.5", update);
            Assert.Contains("\"remark\":\"r\"", update);
            Assert.Contains(output, l => l.EndsWith(": 更新成功"));
            Assert.Contains("CLOSE OtherFeeEditWindow 1", output);
        }

        [Fact]
        public void FeeSaveStopsOnAMissingChoiceOrABadNumberAndShowsAServerError()
        {
            // Each save fixes one more problem: no warehouse, no owner, no class, then the cost
            // abc. Only the fifth save reaches the server, and it fails with a queued duplicate
            // error.
            var output = Run(OpenFees("click #btn_add\nclick #btn_save\nset #warehouse_id 1\nclick #btn_save\nset #owner_id 2\nclick #btn_save\n" +
                "set #class_id 3\nset \"[field=cost]\" abc\nclick #btn_save\nset \"[field=cost]\" 5\n" +
                "reply other_fee_insert {\"error\":101,\"message\":\"Duplicate entry 'x' for key 'uk_other_fee'\"}\nclick #btn_save\nclose\nclose"));
            var alerts = output.Where(l => l.StartsWith("ALERT")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToList();
            // The alerts appear in the same order as the checks, and the server's message is shown
            // word for word.
            Assert.Equal(new[] { "仓库不能为空!", "货主不能为空!", "费用类别不能为空!", "金额不合法!", "Duplicate entry 'x' for key 'uk_other_fee'" }, alerts);
            Assert.Single(output, l => l.StartsWith("SERVER other_fee_insert"));
            Assert.Contains("CLOSE OtherFeeEditWindow 2", output);
        }

        [Fact]
        public void ChangingTheWarehouseOfALinkedFeeAsksFirst()
        {
            // The `no` answers the warehouse-change prompt, so the warehouse and linked order
            // stay; the owner change that follows is confirmed by default and clears the link.
            var output = Run(OpenFees("click #btn_add\nset #warehouse_id 1\nset #order_type 1\n" +
                "reply stockin_order_query [{\"rec_id\":31,\"stockin_no\":\"RK001\"}]\n" +
                "click #btn_select_order\ndblclick \"#stockin_order_list > tr[rec_id=31] > td\"\n" +
                "no\nset #warehouse_id 4\nshow #other_fee_info\nset #owner_id 2\nshow #other_fee_info\nclose\nclose"));
            Assert.Contains("CONFIRM 更改仓库之后，需要重新选择关联单据，是否继续？ -> no", output);
            Assert.Contains("CONFIRM 更改货主之后，需要重新选择关联单据，是否继续？ -> yes", output);
            var screens = new[] { Screen(output, "<div id=\"other_fee_info\""), Screen(output, "<div id=\"other_fee_info\"", 1) };
            Assert.Contains("<select id=\"warehouse_id\" field=\"warehouse_id\" src=\"sys_warehouse_list\" value=\"1\">", screens[0]);
            Assert.Contains("id=\"edt_order\" field=\"order_no\" readonly=\"\" value=\"RK001\"", screens[0]);
            Assert.Contains("id=\"edt_order\" field=\"order_no\" readonly=\"\" value=\"\"", screens[1]);
            // Clearing the link empties order_no and sets order_id to 0.
            Assert.Contains("id=\"tmp_order_id\" field=\"order_id\" value=\"0\"", screens[1]);
        }

        [Fact]
        public void FeeClassesAreAddedFromTheEditDialog()
        {
            var output = Run(OpenFees("click #btn_add\n" +
                "reply information_type_list [{\"rec_id\":1,\"type_name\":\"搬运费\",\"is_disabled\":0}]\nclick #btn_add_class\n" +
                "click #btn_new\nclick #btn_save\nset \"#class_list > tr[changed] [field=type_name]\" 包材费\nclick #btn_save\nclose\nclose"));
            // Opening the class list asks for type 3; the save sends the same 3.
            Assert.Contains("SERVER information_type_list [3,false]", output);
            Assert.Contains("TITLE 其它费用类别", output);
            // The first save has an empty new row and is refused for the missing name.
            Assert.Contains(output, l => l.EndsWith(": 名称不能为空"));
            // The changed row is sent as id 0, name and 0, as a JSON string inside the argument.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"包材费\\\",0]]\"]", output);
            Assert.Contains("SERVER information_type_save [3]", output);
            Assert.Contains("CLOSE NewClassWindow 1", output);
        }

        [Fact]
        public void FeeCheckNeedsASelectionAndAConfirmAndListsTheFailures()
        {
            var output = Run(OpenFees("click #btn_uncheck\nselect \"#other_fee_list > tr[rec_id=5]\"\ncheck \"#other_fee_list > tr[rec_id=6]\" on\n" +
                "no\nmenu #mnu_cancel\n" +
                "reply other_fee_check_uncheck_cancel [{\"rec_id\":6,\"name\":\"包材费\",\"error\":\"已审核\"}]\nclick #btn_check\nshow #error_list\nclose\nclose"));
            // Uncheck with nothing selected is refused before any call is made.
            Assert.Contains(output, l => l.EndsWith(": 请选择需要反审核的费用"));
            Assert.Contains("CONFIRM 确定取消费用吗? -> no", output);
            Assert.Single(output, l => l.StartsWith("SERVER other_fee_check_uncheck_cancel"));
            // The selected and checked rows are sent as "5,6" with 0. The declined cancel sends
            // nothing, so this is the only such call.
            Assert.Contains("SERVER other_fee_check_uncheck_cancel [\"5,6\",0]", output);
            Assert.Contains("TITLE 其它费用审核错误列表", output);
            // The failures are listed in a separate window titled for fee check errors.
            Assert.Contains("<tr rec_id=\"6\"><td field=\"name\" first=\"\">包材费</td><td field=\"error\">已审核</td></tr>", Screen(output, "<table id=\"error_list\""));
        }

        [Fact]
        public void AFailedFeeImportIsReported()
        {
            var output = Run("open OtherFeeStaWindow\nclick \"[import_code='owner_other_fee'] button\"\nclose");
            Assert.Contains(output, l => l.EndsWith(": 导入失败"));
            // A failed import does not refresh the list; the only fee query is the one on opening.
            Assert.Single(output, l => l.StartsWith("SERVER other_fee_query"));
        }

        [Fact]
        public void BadWeightRangeStopsTheSearch()
        {
            var output = Run("open PackageWeightAnalyzeWindow\nset [qp=weight3_to] x\nclick #btn_search\nclose");
            Assert.Contains(output, l => l.StartsWith("ALERT") && l.EndsWith(": 重量区间数字不合法"));
            // The invalid weight3_to value stops the search, so the only SERVER line is the query
            // sent on opening.
            Assert.Single(output, l => l.StartsWith("SERVER"));
        }

        [Fact]
        public void HotSalesAnalysisNeedsSelectedGoods()
        {
            var output = Run("open StaPopWindow\nmenu #mnu_percent_analyse\nclose");
            Assert.Contains(output, l => l.EndsWith(": 请选择货品"));
            // Without selected goods, neither the temporary import nor the analysis window
            // happens.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER sys_import_tmp") || l.StartsWith("OPEN StaAnalyseDataWindow"));
        }

        [Fact]
        public void LiveViewSettingsNeedPositiveRowsAndInterval()
        {
            // roll_num 0 and then roll_second 0 are each refused, so the window never saves and
            // closes with 2.
            var output = Run("open StatisticsLiveViewSettingWindow {\"monitor\":[]}\nset #roll_num 0\nclick #btn_save\nset #roll_num 5\nset #roll_second 0\nclick #btn_save\nclose");
            Assert.Contains(output, l => l.EndsWith(": 行数必须大于0"));
            Assert.Contains(output, l => l.EndsWith(": 滚动间隔必须大于0"));
            Assert.Contains("CLOSE StatisticsLiveViewSettingWindow 2", output);
        }

        [Fact]
        public void LogisticsCancelNeedsARowAndAConfirm()
        {
            var output = Run("reply stockout_logistics_order_fee [{\"rec_id\":7,\"logistics_no\":\"L7\"}]\nreply stockout_logistics_order_fee_sum {\"order_count\":1}\n" +
                "open LogisticsPayWindow\nclick #btn_cencal\nselect \"#logistics_list > tr[rec_id=7]\"\nno\nclick #btn_cencal\nclose");
            Assert.Contains(output, l => l.EndsWith(": 请选择要处理的行"));
            Assert.Contains("CONFIRM 确定取消该物流单吗? -> no", output);
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER sys_import_tmp") || l.StartsWith("SERVER stockout_logistics_order_cancel"));
        }
    }
}
