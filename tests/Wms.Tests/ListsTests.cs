/*
 * Checks lists that screens fill from server replies when they open and reload after a change, and
 * the area trees built from division codes. Each test queues the replies that a window's loads
 * will take, runs a Fresh script, and compares the exact SERVER lines printed, in order, along
 * with the markup that show prints. Queued replies of one name answer that name's calls in order,
 * so a second reply placed before a button click is what the reload after that click receives.
 */
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Lists that their views load from the server (src) when they open and on refresh, and the
    /// area trees filled from the shipped division codes.
    /// </summary>
    [Collection("host")]
    public class ListsTests
    {
        [Fact]
        public void WarehousePolicyListsTheWarehousesAndSavesOnlyTheTickedDistrict()
        {
            // Warehouse 6 covers province 12; the user opens city 3302's districts and ticks one.
            var output = Fresh("reply sys_warehouse_query [{`rec_id`:5,`warehouse_no`:`W1`,`name`:`杭州仓`},{`rec_id`:6,`warehouse_no`:`W2`,`name`:`北京仓`}]",
                "open WarehousePolicyWindow", "show #warehouse_coverage_list",
                "reply cfg_warehouse_area_get_level2 [{`province_id`:12,`city_id`:0,`level`:1}]",
                "select #warehouse_coverage_list > tr[rec_id=6]",
                "select \"#area_tree option[value='3302']\"", "check \"#area_tree option[value='330203']\" on",
                "show \"#area_tree option[value='33']\"", "click #btn_save", "close");
            Clean(output);
            // The first row, warehouse 5, is current and checked right after opening.
            Assert.Matches("<tr rec_id=\"5\"[^>]* state=\"current checked\">", Screen(output, "<table id=\"warehouse_coverage_list\""));
            // Only the first three calls are compared: the warehouse query with an empty filter,
            // then the log and areas of warehouse 5; selecting warehouse 6 adds calls after these.
            Assert.Equal(new[] { "SERVER sys_warehouse_query [\"\"]", "SERVER cfg_warehouse_area_log_query [5]", "SERVER cfg_warehouse_area_get_level2 [5]" },
                HostFixture.Server(output).Take(3));
            // The city picked is current, neither it nor its other districts ticked; it and its province are incomplete.
            var province = Screen(output, "<option value=\"33\"");
            Assert.Contains("<option value=\"3302\" level=\"2\" loaded=\"1\" state=\"current expanded incomplete\">", province);
            Assert.Contains("<option value=\"330203\" level=\"3\" changed=\"\" state=\"checked\">", province);
            Assert.DoesNotMatch("<option value=\"330205\"[^>]*checked", province);
            // Saving inserts only the ticked district, with its province and city, for warehouse 6
            // and deletes nothing, leaving province 12 untouched.
            Assert.Equal(new[] { "SERVER cfg_warehouse_area_insert [6,33,3302,330203]" }, HostFixture.Server(output).Where(l => l.Contains("cfg_warehouse_area_insert") || l.Contains("cfg_warehouse_area_delete")));
            // One alert, with this message, confirms the save.
            Assert.Equal(new[] { "保存成功！" }, AlertMessages(output));
        }

        [Fact]
        public void ExportTasksAreListedAndTheCheckedOnesStopped()
        {
            // The second query reply is queued after the row is selected, so it answers the reload
            // after the stop and shows task 2 stopped.
            var output = Fresh("reply sys_export_task_query [{`rec_id`:1,`created`:`2020-01-02 03:04:05`,`status`:`导出中`},{`rec_id`:2,`created`:`2020-01-02 03:04:06`,`status`:`导出中`}]",
                "open ExportTaskWindow", "select #task_list > tr[rec_id=2]",
                "reply sys_export_task_query [{`rec_id`:1,`created`:`2020-01-02 03:04:05`,`status`:`导出中`},{`rec_id`:2,`created`:`2020-01-02 03:04:06`,`status`:`已停止`}]",
                "click #btn_stop", "show #task_list", "close");
            Clean(output);
            // The stop sends the selected task's rec_id as a string, and the list reloads with the
            // same empty arguments as on opening.
            Assert.Equal(new[] { "SERVER sys_export_task_query []", "SERVER sys_export_task_stop [\"2\"]", "SERVER sys_export_task_query []" }, HostFixture.Server(output));
            Assert.Contains("<td field=\"status\">已停止</td>", Screen(output, "<table id=\"task_list\""));
        }

        [Fact]
        public void EmployeeCheckStepListsTheEmployeesAndSavesTheTickedLevels()
        {
            // The window takes warehouse, owner, step and name from JSON; the employee query goes
            // first with an empty filter and 0.
            var output = Fresh("reply hr_employee_query [{`rec_id`:7,`user_no`:`E7`,`fullname`:`张三`},{`rec_id`:8,`user_no`:`E8`,`fullname`:`李四`}]",
                "open EmployeeCheckStepWindow {`warehouse_id`:1,`owner_id`:2,`check_step`:3,`name`:`入库`}",
                "select #employee_list > tr[rec_id=8]", "check \"[name=check_level][value='2']\" on", "click #btn_save", "close");
            Clean(output);
            // The ticked level for employee 8 is sent first as a temporary import row, then the
            // save call for warehouse 1 and owner 2.
            Assert.Equal(new[] { "SERVER hr_employee_query [\"\",0]", "SERVER sys_import_tmp [\"[[8,4,0]]\"]", "SERVER hr_employee_check_step_save [1,2]" },
                HostFixture.Server(output));
            Assert.Equal(new[] { "保存成功" }, AlertMessages(output));
        }

        [Fact]
        public void GoodsOwnersAreListedAndReloadedAfterANewOneIsSaved()
        {
            // The second query reply answers the reload after the insert, so the list shows the
            // new owner beside the old one.
            var output = Fresh("reply sys_goods_owner_query [{`rec_id`:3,`owner_no`:`O3`,`owner_name`:`货主3`}]",
                "open GoodsOwnerWindow", "click #btn_add", "set [field=owner_no] O4", "set [field=owner_name] 货主4",
                "reply sys_goods_owner_query [{`rec_id`:3,`owner_no`:`O3`,`owner_name`:`货主3`},{`rec_id`:4,`owner_no`:`O4`,`owner_name`:`货主4`}]",
                "click #btn_save", "show #goods_owner_list", "close");
            Clean(output);
            // Fields left unset in the new owner go as empty strings.
            Assert.Equal(new[] { "SERVER sys_goods_owner_query [\"\"]", "SERVER sys_goods_owner_insert [{\"owner_no\":\"O4\",\"owner_name\":\"货主4\",\"contact\":\"\",\"telno\":\"\",\"address\":\"\"}]",
                "SERVER sys_goods_owner_query [\"\"]" }, HostFixture.Server(output));
            var list = Screen(output, "<table id=\"goods_owner_list\"");
            Assert.Contains("<tr rec_id=\"3\"", list);
            Assert.Contains("<td field=\"owner_name\">货主4</td>", list);
        }

        [Fact]
        public void AFlagListShowsTheRepliedFlagsAndReloadsThemAfterTheFlagManager()
        {
            // Four replies are queued in pairs, and the count of 5 calls with the same arguments
            // covers the loads on opening and the reloads after the flag manager.
            var output = Fresh("reply cfg_flags_get_by_class [{`flag_id`:3,`flag_name`:`红旗`}]", "reply cfg_flags_get_by_class [{`flag_id`:3,`flag_name`:`红旗`}]",
                "open StockInQueryWindow", "show #stockin_flag", "show #mnu_chg_flag",
                "reply cfg_flags_get_by_class []", "reply cfg_flags_get_by_class [{`flag_id`:3,`flag_name`:`红旗`},{`flag_id`:4,`flag_name`:`蓝旗`}]",
                "click #btn_flag", "close", "show #stockin_flag", "close");
            Clean(output);
            var selects = output.Where(l => l.StartsWith("<select id=\"stockin_flag\"")).ToArray();
            // The select starts with a 0 option before the flags replied.
            Assert.Matches("<option value=\"0\">无</option><option value=\"3\">[^/]*红旗[^/]*</option></select>", selects[0]);
            Assert.Contains("<li value=\"3\"><span field=\"flag_id\">3</span><span field=\"flag_name\">红旗</span></li>", Screen(output, "<menu id=\"mnu_chg_flag\""));
            Assert.Matches("<option value=\"4\">[^/]*蓝旗", selects[1]);
            // The menu reloads with its own arguments after the flag manager, as the select does.
            Assert.Equal(5, HostFixture.Server(output).Count(l => l == "SERVER cfg_flags_get_by_class [11,false]"));
        }

        [Fact]
        public void APerformanceViewListsItsEmployeesWhenItOpens()
        {
            // The employee list is the first call on opening, with no arguments.
            var output = Fresh("reply hr_employee_list [{`employee_id`:5,`fullname`:`Li`}]", "open StaPerfromPackWindow", "show [qp=employee_id]", "close");
            Clean(output);
            Assert.Equal("SERVER hr_employee_list []", HostFixture.Server(output)[0]);
            Assert.Matches("<option value=\"5\">[^/]*Li", Screen(output, "<select qp=\"employee_id\""));
        }

        [Fact]
        public void ANewOtherFeeChoosesFromTheServersWarehousesOwnersAndClasses()
        {
            // The warehouse, owner and class lists each come from their own reply, queued before
            // the window opens.
            var output = Fresh("reply sys_warehouse_list [{`warehouse_id`:1,`name`:`北仓`}]", "reply sys_goods_owner_list [{`owner_id`:2,`owner_name`:`甲`}]",
                "reply other_fee_class_list_all [{`class_id`:3,`class_name`:`搬运费`}]", "open OtherFeeEditWindow {}",
                "select \"#warehouse_id option[value='1']\"", "select \"#owner_id option[value='2']\"", "select \"#class_id option[value='3']\"",
                "click #btn_save", "close");
            Clean(output);
            // Only the prefix is checked: the picked ids 1, 2 and 3 lead the insert, and the
            // fields after them are not fixed by the test.
            Assert.Contains(output, l => l.StartsWith("SERVER other_fee_insert [{\"warehouse_id\":1,\"owner_id\":2,\"class_id\":3,"));
            Assert.Equal(new[] { "新建成功" }, AlertMessages(output));
        }

        [Fact]
        public void LogisticsMatchSetsAFeeForAProvinceAndForACity()
        {
            // The logistics list reply sits inside the steps, before each add-fee click, so each
            // fee dialog gets its own.
            var fee = new[] { "reply cfg_logistics_list [{`logistics_id`:4,`logistics_name`:`顺丰`}]", "click #btn_add_fee",
                "select \"[field=logistics_id] option[value='4']\"", "set [field=first_weight] 1", "set [field=first_price] 10",
                "set [field=weight_step1] 0", "set [field=unit_step1] 1", "set [field=price_step1] 2", "click #btn_save" };
            // The same fee steps run once with province 33 selected and once with city 3301.
            var output = Fresh(new[] { "open LogisticsMatchWindow", "select \"#region_tree option[value='33']\"" }.Concat(fee)
                .Concat(new[] { "select \"#region_tree option[value='3301']\"" }).Concat(fee).Concat(new[] { "close" }).ToArray());
            Clean(output);
            var inserts = HostFixture.Server(output).Where(l => l.StartsWith("SERVER cfg_logistics_fee_insert")).ToArray();
            Assert.Equal(2, inserts.Length);
            // The path holds the region chain with logistics id 4 after #, and level is 1 for the
            // province and 2 for the city.
            Assert.Contains("\"path\":\"0#,33,#4\",\"target_id\":0,\"level\":1", inserts[0]);
            Assert.Contains("\"path\":\"0#,33,3301,#4\",\"target_id\":0,\"level\":2", inserts[1]);
        }
    }
}
