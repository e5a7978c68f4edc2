using System;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Callers and callees that now meet, and lines restored to the first commit's.
    /// </summary>
    [Collection("host")]
    public class CodeMends2Tests
    {
        [Fact]
        public void TaskDetailsAreFilteredByValuesSplitAtTheChosenSeparator()
        {
            var output = Fresh("open ExportTaskDetailWindow", "click #btn_search_by_stockout_no",
                "set [field=tids_separator] 5", "set #src_tids CK1;CK2", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("SERVER sys_import_tmp [\"[\\\"CK1\\\",\\\"CK2\\\"]\"]", output);
        }

        [Fact]
        public void ReasonsAreListedAndSavedUnderTheClassTheirCallersPass()
        {
            // An order's cancel reasons (class 1), managed from the reason picker: a new reason is staged once.
            var output = Fresh("open ReasonSelectWindow {`title`:`取消原因`,`type`:1}",
                "reply cfg_oper_reason_list [{`rec_id`:3,`title`:`缺货`,`is_disabled`:0,`priority`:1,`is_builtin`:0}]", "click #btn_add",
                "click #btn_add", "set \"#reason_list tr:last-child [field=title]\" 客户拒收", "click #btn_save", "close", "close",
                "open FreezeOrderPolicyWindow", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER cfg_oper_reason_list [1]", output);
            Assert.Single(output, l => l.StartsWith("SERVER sys_import_tmp") && l.Contains("客户拒收"));
            Assert.Equal(1, output.Single(l => l.StartsWith("SERVER sys_import_tmp")).Split(new[] { "客户拒收" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("SERVER cfg_oper_reason_update_insert [1]", output);
            // The order freeze reasons are class 2, as the order screens pass them.
            Assert.Contains("SERVER cfg_oper_reason_get_by_class [2]", output);
        }

        [Fact]
        public void APrintRemarkIsSavedWithNoReasonPicked()
        {
            var output = Fresh("reply stockout_print_pick_query [{`rec_id`:5,`picklist_no`:`P5`}]", "open PickingPrintQueryWindow",
                "select #picking_print_list > tr[rec_id=5]", "menu #mnu_add_remark",
                "set #pick_remark 加急", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("SERVER stockout_print_pick_add_remark_batch [\"加急\",5]", output);
            Assert.Contains("ALERT 仓储管理系统: 添加打印备注成功", output);
        }

        [Fact]
        public void PackerAndInspectorModeRegistersBoth()
        {
            var output = Fresh("open PackagerRegisterWindow", "set #register_type_list 0",
                "set #packager_no K1", "reply hr_employee_packager_get_by_no {`employee_id`:22,`shortname`:`Bob`}", "click #btn_packager_check",
                "set #watcher_no W1", "reply hr_employee_watcher_get {`employee_id`:23,`shortname`:`Ann`}", "click #btn_watcher_check",
                "set #order_no CK801", "click #btn_confirm", "show #count_number", "set #register_type_list 1", "close");
            Clean(output);
            Assert.Equal(new[] { "SERVER stockout_order_worker_register [22,\"CK801\",0,false,0]", "SERVER stockout_order_worker_register [23,\"CK801\",2,false,0]" },
                Server(output).Where(l => l.StartsWith("SERVER stockout_order_worker_register")));
            Assert.Contains("<span id=\"count_number\" style=\"color: blue\">已完成 1 单</span>", output);
        }

        [Fact]
        public void FastPackingAsksTheOrdersOwnVariantsOfABarcode()
        {
            var output = Fresh("open StockSplitOrderFasterCreateWindow", "set #edt_scan_no T9",
                "reply stockout_sales_trade_get {`stockout_id`:9,`logistics_id`:3,`logistics_no`:`SF1`,`owner_id`:1,`warehouse_id`:1,`status`:55,`logistics_type`:4,`trade_num`:1,`freeze_reason`:0}",
                "reply stockout_order_detail_get3 [{`rec_id`:1,`spec_id`:51,`spec_no`:`S51`,`num`:2,`check_num`:0,`scan_num`:0},{`rec_id`:2,`spec_id`:52,`spec_no`:`S52`,`num`:2,`check_num`:0,`scan_num`:0}]",
                "reply stockout_wholesale_box_count {`box_num`:0}", "click #btn_input_scan_no",
                "set #edt_barcode B1",
                "reply goods_barcode_get_by_barcode [{`spec_id`:51,`spec_no`:`S51`,`type`:0,`gross_weight`:1},{`spec_id`:52,`spec_no`:`S52`,`type`:0,`gross_weight`:1},{`spec_id`:53,`spec_no`:`S53`,`type`:0,`gross_weight`:1}]",
                "click #btn_barcode", "show #goods_barcode_list", "dblclick \"#goods_barcode_list>tr[data-spec_id='52']\"",
                "show \"#stockout_order_detail_list > tr[rec_id=2]\"", "close");
            Clean(output);
            Assert.Single(output, l => l.StartsWith("SERVER goods_barcode_get_by_barcode"));
            var picker = Screen(output, "<table id=\"goods_barcode_list\"");
            Assert.Contains("S52", picker);
            Assert.DoesNotContain("S53", picker);
            Assert.Contains("<td field=\"scan_num\">1</td>", Screen(output, "<tr rec_id=\"2\""));
        }
    }
}
