/*
 * Each test runs a fresh host session from a script of canned replies and user actions on one
 * window, then checks the recorded output lines: SERVER calls, alert messages, rendered table
 * markup, or how the window closed. Several assertions match exact encoded arguments, so changing
 * a window's field order or encoding breaks them. The class belongs to the xUnit "host"
 * collection, so its tests do not run in parallel with other tests in that collection.
 */
using System;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Views and code that meet: loaded rows with their editors and columns, the
    /// buttons the code listens to, and commands that refuse instead of throwing.
    /// </summary>
    [Collection("host")]
    public class ViewsAndCodeTests
    {
        [Fact]
        public void LoadedReasonsCanBeRenamedAndDisabled()
        {
            // Row 3 is renamed and row 4's disabled flag is unticked. The save sends both rows,
            // each as its rec_id followed by an encoded string of its fields.
            var output = Fresh("reply cfg_oper_reason_list [{`rec_id`:3,`title`:`缺货`,`is_disabled`:0,`priority`:1,`is_builtin`:0},{`rec_id`:4,`title`:`超时`,`is_disabled`:1,`priority`:2,`is_builtin`:0}]",
                "open ReasonListWindow {`reason_type`:1}", "set \"#reason_list tr[rec_id=3] [field=title]\" 缺货了",
                "check \"#reason_list tr[rec_id=4] [field=is_disabled]\" off", "click #btn_save", "close");
            Clean(output);
            // Each field is written as a two-digit name length, the name, a four-digit value
            // length and the value: title has 5 letters and 缺货了 has 3 characters, which gives
            // 05-title:0003-缺货了. Priority is sent although the script never changes it.
            Assert.Contains("SERVER sys_import_tmp [\"[[3,\\\"05-title:0003-缺货了;11-is_disabled:0001-0;08-priority:0001-1\\\"],"
                + "[4,\\\"05-title:0002-超时;11-is_disabled:0001-0;08-priority:0001-2\\\"]]\"]", output);
        }

        [Fact]
        public void SmartRefundClearHidesTheReturnColumns()
        {
            // The search fills the goods list from the canned detail row, and the clear that
            // follows must still leave the return columns hidden.
            var output = Fresh("open SmartRefundStockinWindow", "set #search_value SF100",
                "reply smart_refund_detail_query [{`refund_id`:61,`spec_id`:51,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:1,`actual_num`:2}]",
                "click #btn_search", "click #btn_clear", "show #goods_list", "close");
            Clean(output);
            // The markup comes from the goods_list that the show step rendered after the clear.
            var list = Screen(output, "<table id=\"goods_list\"");
            Assert.Contains("hf=\"refund_no\" style=\"display: none\"", list);
            Assert.Contains("hf=\"actual_num\" style=\"display: none\"", list);
        }

        [Fact]
        public void ALentLineShowsThePickedBatch()
        {
            // A line is added to the out list through the spec pickers, then batch 7 is picked for
            // that line in the batch selector.
            var output = Fresh("open StockLoanWindow", "set #out_warehouse_id 1", "set #out_owner_id 2",
                "reply stock_spec_select_mode_spec [{`rec_id`:70,`spec_id`:7,`spec_no`:`S7`}]", "click #btn_out_add", "dblclick #goods_list > tr[rec_id=70]",
                "reply stock_spec_select_mode_multi [{`spec_id`:7,`spec_no`:`S7`,`num`:1,`available_num`:5,`position_id`:3,`batch_id`:0,`expire_date`:``,`defect`:0}]",
                "click #btn_save", "reply stock_goods_batch_select [{`rec_id`:7,`batch_no`:`B7`,`spec_no`:`S7`}]",
                "click \"#out_list > tr:not(.header) #btn_sel_batch\"", "dblclick \"#batch_list>tr[rec_id=7] td\"", "show #out_list", "close");
            Clean(output);
            // The row's batch_id input must show the batch number B7, not the batch's rec_id 7.
            Assert.Contains("<td><input field=\"batch_id\" value=\"B7\"><button id=\"btn_sel_batch\">", Screen(output, "<table id=\"out_list\""));
        }

        [Fact]
        public void MyBatchPoliciesAreTickedAndUntickedInTheirCheckBoxes()
        {
            // Policy 51 starts ticked and 52 unticked. Each is flipped, so the save sends each
            // rec_id with its new checked value: [[51,0],[52,1]].
            var output = Fresh("reply cfg_batch_policy_by_employee [{`rec_id`:51,`policy_name`:`A`,`checked`:1},{`rec_id`:52,`policy_name`:`B`,`checked`:0}]",
                "open PersonalBatchPolicyWindow", "check \"#batch_policy_list tr[rec_id=51] [field=checked]\" off",
                "check \"#batch_policy_list tr[rec_id=52] [field=checked]\" on", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("SERVER sys_import_tmp [\"[[51,0],[52,1]]\"]", output);
        }

        [Fact]
        public void TheCarEditButtonEditsTheChosenCar()
        {
            // The first edit click happens with no car selected and may only alert. After row 6 is
            // selected, the second click opens the editor, which is why two closes follow.
            var output = Fresh("reply consign_car_manage_query [{`rec_id`:6,`car_no`:`C6`,`status`:0}]", "open ConsignCarManageWindow",
                "click #btn_edit_car", "select #consign_car_manage_list > tr[rec_id=6]", "click #btn_edit_car", "close", "close");
            Clean(output);
            Assert.Equal(new[] { "请选择要修改的发货车次" }, AlertMessages(output));
            Assert.Contains("TITLE 编辑发货车次", output);
        }

        [Fact]
        public void AFinishedExportIsOpenedFromItsRowsDownloadButton()
        {
            // The pushed update marks task 4 as status 2 with a url. Clicking that row's download
            // link must pass the shell a full http address ending in the url.
            var output = Fresh("reply sys_export_task_query [{`rec_id`:4,`created`:`2026-01-02 03:04:05`,`status`:1,`progress`:0}]", "open ExportTaskWindow {}",
                "push 8 {`status`:2,`rec_id`:4,`status_name`:`完成`,`msg`:`ok`,`progress`:100,`url`:`/export/4.zip`}",
                "click \"#task_list>tr[rec_id=4] .download\"", "close");
            Clean(output);
            Assert.Contains(output, l => l.StartsWith("SHELL http://") && l.EndsWith("/export/4.zip"));
        }

        [Fact]
        public void StockInFromNoChosenArrivalIsRefused()
        {
            // The menu command runs with no arrival row chosen, so it must refuse with an alert
            // instead of throwing.
            var output = Fresh("reply stockin_arrival_query [{`rec_id`:5,`arrival_no`:`DH5`}]", "open StockInArrivalQueryWindow",
                "menu #mnu_stockin_order", "close");
            Clean(output);
            Assert.Equal(new[] { "请选择要处理的到货单" }, AlertMessages(output));
        }

        [Fact]
        public void StockInReceiptsPrintNothingAfterAServerError()
        {
            // A template with a goods table, whose lines the server fails to give.
            const string Print = "reply cfg_print_template_by_type [{`rec_id`:4,`title`:`T`}]\nclick #btn_print\nset #template_list 4\nset #printer_list Printer\n"
                + "reply cfg_print_template_get {`rec_id`:4,`title`:`T`,`json`:`{\\`clip\\`:0,\\`width\\`:\\`100\\`,\\`height\\`:\\`150\\`,\\`nodes\\`:[{\\`field\\`:\\`goods_orders\\`,"
                + "\\`desc\\`:\\`\\`,\\`dtype\\`:1,\\`t\\`:\\`\\`,\\`tab\\`:1,\\`width\\`:\\`80\\`,\\`cols\\`:[{\\`field\\`:\\`spec_no\\`,\\`title\\`:\\`S\\`,\\`t\\`:\\`\\`,\\`hide\\`:0,\\`width\\`:\\`20\\`}]}]}`}\n"
                + "reply stockin_order_detail_print_info {`error`:1105,`message`:`server down`}\nclick #btn_print";
            // The same print script runs on both stock-in query windows. Each detail fetch gets an
            // error reply, so each window must alert the server's message once.
            var output = Fresh("reply purchasein_order_query [{`rec_id`:5,`stockin_no`:`RK5`}]", "open PurchaseStockInQueryWindow",
                "check #purchasein_order_list>tr[rec_id=5] on", Print, "close",
                "reply stockin_order_query [{`rec_id`:7,`stockin_no`:`RK7`}]", "open StockInQueryWindow",
                "check #stockin_order_list>tr[rec_id=7] on", Print, "close");
            Clean(output);
            Assert.Equal(new[] { "server down", "server down" }, AlertMessages(output));
            // Neither window may print or send the stock-in print call after the error.
            Assert.DoesNotContain(output, l => l.StartsWith("PRINT") || l.StartsWith("SERVER stockin_order_print "));
        }

        [Fact]
        public void PdaPrintSettingsSaveAnOwnerWithNoSendBillPrinterChosen()
        {
            // Only the logistics print box and the port are set, and no send-bill printer is
            // chosen. The save must still go through with an empty port name and an empty ip.
            var output = Fresh("reply sys_goods_owner_list [{`owner_id`:93,`short_name`:`O93`}]", "open PdaPrintSettingWindow {`port_id`:1,`unique_code`:2}",
                "check #print_logistics on", "set #port 9100", "click #btn_save");
            Clean(output);
            Assert.Contains("SERVER cfg_print_port_update [\"09-port_name:0000-;02-ip:0000-;04-port:0004-9100\"]", output);
            // The close with result 1 must be the very last output line, so nothing runs after the
            // save closes the window.
            Assert.Equal("CLOSE PdaPrintSettingWindow 1", output.Last());
        }
    }
}
