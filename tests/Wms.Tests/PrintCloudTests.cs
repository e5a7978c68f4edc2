/*
 * Drives the client's printing windows through scripts and checks what they recorded: sales
 * document batches printed as printer jobs, print status changes, a batch's print queues, labels
 * sent to a platform print component, and labels printed with the label program. It also covers
 * print requests a PDA sends to a local port, pick list remarks, component template setup, and an
 * export of order printer performance. Each test passes a script to Fresh and asserts after Clean.
 * Script lines such as "components on", "bartender ..." and "pda host:port path" turn those
 * outside parties on or off, or make them send a request. The shared replies Trade9, Label,
 * Masters and BoxLabel are queued before the step that reads them.
 */
using System;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Sales document printing (print jobs on local printers, print status), labels printed on
    /// the logistics platforms' print components over WebSocket, labels printed through BarTender,
    /// and the reprint of a scanned order's logistics bill.
    /// </summary>
    [Collection("host")]
    public class PrintCloudTests
    {
        /// <summary>
        /// One sales stock-out, id 9 with logistics_id 30, shared by the sales print tests.
        /// </summary>
        const string Trade9 = "reply stockout_order_sales_print_query [{`rec_id`:9,`trade_sys_no`:`CK9`,`src_order_no`:`T9`,`logistics_no`:`LN9`,`receiver_name`:`Amy`,`owner_id`:1,`logistics_id`:30,`src_order_id`:90,`warehouse_id`:1,`stockout_id`:9}]";
        /// <summary>
        /// Template 7 has one node bound to logistics_no with the text "No:" and width 50, so a
        /// printed page for LN9 reads "No: LN9". The inner quotes are escaped backticks, so the
        /// JSON sits inside the reply as a string.
        /// </summary>
        const string Label = "reply cfg_print_template_get {`rec_id`:7,`title`:`SF label`,`json`:`{\\`clip\\`:0,\\`width\\`:\\`100\\`,\\`height\\`:\\`150\\`,\\`nodes\\`:[{\\`field\\`:\\`logistics_no\\`,\\`desc\\`:\\`No:\\`,\\`dtype\\`:1,\\`t\\`:\\`\\`,\\`nv\\`:1,\\`text\\`:\\`No:\\`,\\`value\\`:\\`\\`,\\`width\\`:\\`50\\`}]}`}";
        /// <summary>
        /// Two reply lines joined by a newline in one script entry, giving owner and warehouse
        /// master data for the printed documents.
        /// </summary>
        const string Masters = "reply sys_goods_owner_all [{`owner_id`:1,`owner_name`:`Acme`,`mobile`:`13800001111`}]\nreply sys_warehouse_all [{`warehouse_id`:1,`warehouse_name`:`WH1`,`mobile`:`13900002222`,`telno`:`010-1`}]";

        [Fact]
        public void SalesPrintMakesABatchAndPrintsTheLogisticsBillsAsAPrinterJob()
        {
            // The first print click has no row selected. The second opens the print dialog, where
            // template 7 and the printer are chosen. The replies for the new batch, the current
            // batch, the template, the batch's orders and the masters are queued before the final
            // print click.
            var output = Fresh(Trade9, "open StockSalesPrintWindow", "click #btn_print_logistics",
                "select #trade_list > tr[rec_id=9]",
                "reply cfg_print_template_logistics [{`rec_id`:7,`title`:`SF label`}]", "click #btn_print_logistics",
                "set #template_list 7", "set #printer_list Printer",
                "reply stockout_order_new_print_batch []", "reply stockout_print_batch_get_current {`rec_id`:4,`batch_no`:`B4`,`order_count`:1}",
                Label,
                "reply stockout_order_sales_batch_get [{`stockout_id`:9,`logistics_no`:`LN9`,`receiver_name`:`Amy`,`owner_id`:1,`warehouse_id`:1,`shop_name`:`Shop`,`receiver_mobile`:`139`,`receiver_telno`:``,`picklist_no`:``,`order_seq`:{`$long`:1}}]",
                Masters, "click #btn_print", "show #print_list", "show #batch_list", "close");
            Clean(output);
            // The argument list holds logistics_id 30 from Trade9 and the stock-out ids as the
            // string "9".
            Assert.Contains("SERVER stockout_order_new_print_batch [0,2,30,\"\",\"9\",0]", output);
            // The page text is the node's label followed by the bound logistics number.
            Assert.Contains("PRINT Printer page 1: No: LN9", output);
            Assert.Contains("PRINT Printer job \"物流单\" 1 page(s)", output);
            // The printer reports the job printed: the batch's orders are marked printed.
            Assert.Contains("SERVER stockout_order_printed [\"9\",2]", output);
            // The job's row in the print list ends in the finished status.
            Assert.Contains("<td field=\"status\">完成</td>", HostFixture.Screen(output, "<table id=\"print_list\""));
            // The batch from the current-batch reply, B4, shows in the batch list.
            Assert.Contains("data-batch_no=\"B4\"", HostFixture.Screen(output, "<table id=\"batch_list\""));
        }

        [Fact]
        public void SalesPrintStatusIsSetForTheChosenDocuments()
        {
            // OK is clicked once with nothing changed, then again after setting the logistics
            // status to 0.
            var output = Fresh(Trade9, "open StockSalesPrintWindow", "select #trade_list > tr[rec_id=9]",
                "menu #mnu_mark_print", "click #btn_ok", "click `[name=logistics_status][value='0']`", "click #btn_ok", "close");
            Clean(output);
            // Leaving every status as it is changes nothing.
            Assert.Contains("ALERT 仓储管理系统: 至少要修改一种单据打印状态", output);
            // Statuses left alone go as -1 and the chosen logistics status as 0; ids are a string
            // here.
            Assert.Contains("SERVER stockout_order_print_set [{\"ids\":\"9\",\"mask\":2,\"sendbill_status\":-1,\"logistics_status\":0,\"picklist_status\":-1}]", output);
            Assert.Contains("CLOSE StockSalesPrintStatusWindow 1", output);
            // The chosen id 9 is also imported.
            Assert.Contains("SERVER sys_import_tmp [\"[9]\"]", output);
        }

        [Fact]
        public void ACainiaoLabelIsSentToThePrintComponentWithThePrinterChosenForTheCompany()
        {
            // The settings and dictionary replies mark logistics 77 as printed through the
            // component, and template 12 is bound to it. The PDA settings save template 12 and the
            // printer for 77. Then the reprint window finds order T77 with stock-out 770 and
            // status 55 and prints it.
            var output = Fresh("components on",
                "reply sys_setting_get {`$args`:[`yz_logistics_use_cainiao_print`],`$keep`:true,`value`:`1`}",
                "reply cfg_logistics_setting.bill_type [{`logistics_id`:77,`bill_type`:`2`}]",
                "reply cfg_logistics_setting.logistics_type [{`logistics_id`:77,`logistics_type`:`5`}]",
                "reply dict_logistics_get2.is_cainiao_print [{`logistics_type`:5,`is_cainiao_print`:`1`}]",
                "reply cfg_cainiao_print_template_logistics [{`rec_id`:12,`template_name`:`CN std`,`logistics_ids`:`77`}]",
                "reply cfg_logistics_list [{`logistics_id`:77,`logistics_name`:`ZTO`}]",
                // The PDA print settings keep the company's component template and printer.
                "open PdaPrintSettingWindow {`port_id`:1,`unique_code`:2}",
                "set `#logistics_list > tr[rec_id=77] widget.logistics_template` 12",
                "set `#logistics_list > tr[rec_id=77] widget.logistics_printers` Printer",
                "check #print_logistics on", "set #ip 127.0.0.1", "set #port 9100", "click #btn_save",
                "open ScanOrderNoPrintLogisticsWindow", "set #order_no T77",
                "reply stockout_sales_trade_get {`trade_num`:1,`stockout_id`:770,`logistics_id`:77,`logistics_type`:5,`logistics_no`:`ZT77`,`pack_id`:0,`status`:55}",
                "reply cfg_cainiao_print_template_get_one {`rec_id`:12,`user_std_template_url`:`http://std/77`,`user_std_template_custom_url`:``,`custom_fields`:``,`template_id`:0}",
                "reply cfg_print_template_ [{`rec_id`:12,`title`:`CN std`}]",
                "click #btn_print", "set #template_list 12", "set #printer_list Printer",
                "reply stockout_order_sales_batch_get [{`stockout_id`:770,`logistics_no`:`ZT77`,`receiver_name`:`Bo`,`owner_id`:1,`warehouse_id`:1,`shop_name`:`Shop`,`receiver_mobile`:`139`,`receiver_telno`:``,`picklist_no`:``,`order_seq`:{`$long`:1}}]",
                Masters, "click #btn_print", "close", "components off");
            Clean(output);
            // The PDA print settings close with result 1 on save.
            Assert.Contains("CLOSE PdaPrintSettingWindow 1", output);
            // Here ids is the number 770 and all three statuses are 0.
            Assert.Contains("SERVER stockout_order_print_set [{\"ids\":770,\"mask\":2,\"sendbill_status\":0,\"logistics_status\":0,\"picklist_status\":0}]", output);
            // Single also checks that exactly one message went to the component.
            var sent = output.Single(l => l.StartsWith("PRINT component cainiao "));
            Assert.Contains("\"cmd\":\"print\"", sent);
            Assert.Contains("\"printer\":\"Printer\"", sent);
            Assert.Contains("\"documentID\":\"770\"", sent);
            // The template URL comes from the component template reply's standard template URL.
            Assert.Contains("\"templateURL\":\"http://std/77\"", sent);
            // No alert at all, so none of the refusals below were hit.
            Assert.DoesNotContain(output, l => l.StartsWith("ALERT"));
            Assert.Contains("SERVER stockout_order_printed_again [\"770\",5]", output);
        }

        [Fact]
        public void ScannedReprintRefusesUnknownSeveralAndCancelledOrders()
        {
            // Five print clicks fail in turn: an empty number, an unknown order with no reply,
            // trade_num 2, logistics_id 0, and status 5. Status 55 passes in the previous test.
            var output = Fresh("open ScanOrderNoPrintLogisticsWindow", "click #btn_print",
                "set #order_no X", "click #btn_print",
                "set #order_no Y", "reply stockout_sales_trade_get {`trade_num`:2,`stockout_id`:1,`logistics_id`:3,`logistics_type`:0,`logistics_no`:`L`,`pack_id`:0,`status`:55}", "click #btn_print",
                "set #order_no Z", "reply stockout_sales_trade_get {`trade_num`:1,`stockout_id`:1,`logistics_id`:0,`logistics_type`:0,`logistics_no`:`L`,`pack_id`:0,`status`:55}", "click #btn_print",
                "set #order_no W", "reply stockout_sales_trade_get {`trade_num`:1,`stockout_id`:1,`logistics_id`:31,`logistics_type`:0,`logistics_no`:`L`,`pack_id`:0,`status`:5}", "click #btn_print",
                "close");
            Clean(output);
            // One alert per refusal, in the script's order.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 订单编号不能为空", "ALERT 仓储管理系统: 订单不存在",
                "ALERT 仓储管理系统: 一个物流单号包含两条或以上订单记录 请扫描订单编号", "ALERT 仓储管理系统: 未设置物流公司", "ALERT 仓储管理系统: 订单已取消" },
                output.Where(l => l.StartsWith("ALERT")));
            // No refusal reaches a printer.
            Assert.DoesNotContain(output, l => l.StartsWith("PRINT"));
        }

        [Fact]
        public void BoxCodeLabelsArePrintedThroughBarTenderWithTheirCopies()
        {
            // The formats "BoxLabel,ShelfLabel" become template values 1 and 2. Template 1 prints,
            // then the program is switched off and the window reopened.
            var output = Fresh("bartender BoxLabel,ShelfLabel",
                "reply goods_boxcode_more_goods_print_get_info [{`rec_id`:3,`boxcode`:`BX3`,`goods_name`:`Tea`,`print_count`:2}]",
                "open GoodsBoxcodeMoreGoodsPrintWindow [3]", "show #print_template",
                "set #printer_list Printer", "set #print_template 1", "click #btn_print", "close",
                "bartender off", "open GoodsBoxcodeMoreGoodsPrintWindow", "close");
            Clean(output);
            // The label formats open in BarTender are the templates to choose from.
            Assert.Contains("<option value=\"2\">ShelfLabel</option>", HostFixture.Screen(output, "<select id=\"print_template\""));
            // Printing asks for confirmation, which the script answers yes.
            Assert.Contains("CONFIRM 确认打印箱码？ -> yes", output);
            // The copy count x2 is the row's print_count 2.
            Assert.Contains(output, l => l.StartsWith("PRINT Printer label \"BoxLabel\" x2: 货品=Tea"));
            // With BarTender not running there is nothing to print with.
            Assert.Contains(output, l => l.EndsWith("无法连接到BarTender!"));
        }

        [Fact]
        public void PickListsAreSearchedShowTheirOrdersAndTakeAPrintRemark()
        {
            // The search sends "11-picklist_no:0002-P5". Selecting row 5 loads its orders. The
            // remark dialog takes reason 3 and the text "urgent".
            var output = Fresh("reply stockout_print_pick_query [{`rec_id`:5,`picklist_no`:`P5`}]",
                "open PickingPrintQueryWindow", "set [qp=picklist_no] P5",
                "reply stockout_print_pick_query [{`rec_id`:5,`picklist_no`:`P5`}]", "click #btn_search",
                "select #picking_print_list > tr[rec_id=5]",
                "reply cfg_oper_reason_get_by_class [{`rec_id`:3,`title`:`Rush`}]", "menu #mnu_add_remark",
                "reply cfg_oper_reason_get_name {`title`:`Rush`}", "set #sel_item 3", "set #pick_remark urgent", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("SERVER stockout_print_pick_query [\"11-picklist_no:0002-P5\"]", output);
            Assert.Contains("SERVER picking_list_detail [5]", output);
            // A print remark is added to the chosen pick list.
            Assert.Contains("TITLE 打印备注", output);
            // The remark text goes first and pick list 5 after it.
            Assert.Contains("SERVER stockout_print_pick_add_remark_batch [\"urgent\",5]", output);
            Assert.Contains("ALERT 仓储管理系统: 添加打印备注成功", output);
        }
    

        /// <summary>
        /// Box template 8 has one node bound to boxcode with the text "Box:"; the PDA test queues
        /// it twice.
        /// </summary>
        const string BoxLabel = "reply cfg_print_template_get {`rec_id`:8,`title`:`Box label`,`is_disabled`:0,`json`:`{\\`clip\\`:0,\\`width\\`:\\`100\\`,\\`height\\`:\\`50\\`,\\`nodes\\`:[{\\`field\\`:\\`boxcode\\`,\\`desc\\`:\\`Box:\\`,\\`dtype\\`:1,\\`t\\`:\\`\\`,\\`nv\\`:1,\\`text\\`:\\`Box:\\`,\\`value\\`:\\`\\`,\\`width\\`:\\`50\\`}]}`}";

        [Fact]
        public void APdaAsksForABoxCodeLabelAndTheWindowPrintsIt()
        {
            // The settings save the port and choose template 8 and the printer. The first PDA
            // request has only the warehouse and is answered code 10, asking for a box code. The
            // second carries BX31, which is queried, printed and answered code 0.
            var output = Fresh("reply cfg_print_port_get_name {`port_name`:`P1`,`port_id`:3}",
                "open StockPdaBoxcodePrintWindow",
                // The settings point the port at this machine and choose the label and printer.
                "reply cfg_print_port_get {`port_name`:`P1`,`ip`:`127.0.0.1`,`port`:18766}",
                "reply cfg_print_template_by_type [{`rec_id`:8,`title`:`Box label`}]", "click #btn_setting",
                "set `#boxcode_list > tr widget.boxcode_template` 8", "set `#boxcode_list > tr widget.boxcode_printers` Printer",
                "reply cfg_print_port_get {`port_name`:`P1`,`ip`:`127.0.0.1`,`port`:18766}", "click #btn_save",
                "pda 127.0.0.1:18766 /print?warehouse_id=2",
                "reply stock_boxcode_query {`rec_id`:31,`boxcode`:`BX31`}", BoxLabel, BoxLabel,
                "reply boxcode_print_info [{`rec_id`:31,`boxcode`:`BX31`}]",
                "pda 127.0.0.1:18766 /print?boxcode=BX31&warehouse_id=2",
                "show #boxcode_list", "close");
            Clean(output);
            Assert.Contains("SERVER cfg_print_port_update [\"09-port_name:0002-P1;02-ip:0009-127.0.0.1;04-port:0005-18766\"]", output);
            Assert.Contains("PDA {\"code\":10,\"message\":\"请输入箱码\",\"info\":\"\"}", output);
            Assert.Contains("SERVER stock_boxcode_query [\"BX31\"]", output);
            Assert.Contains("PRINT Printer page 1: Box: BX31", output);
            Assert.Contains("PRINT Printer job \"箱码\" 1 page(s)", output);
            Assert.Contains("PDA {\"code\":0,\"message\":\"打印成功\",\"info\":\"打印成功\"}", output);
            Assert.Contains("<td field=\"boxcode\">BX31</td>", HostFixture.Screen(output, "<table id=\"boxcode_list\""));
        }
    

        [Fact]
        public void ComponentTemplatesAreGivenTheirCompaniesAndDownloadedForOne()
        {
            // Saving before a template is double-clicked is refused. The double-click loads
            // template 21 with carrier 3, and the save stores carriers 3 and 4. The first download
            // click opens the download dialog; the next, with no carrier, is refused; the third
            // downloads for carrier 3.
            var output = Fresh("reply cfg_cainiao_print_template_list [{`rec_id`:21,`template_name`:`YJ std`}]",
                "reply cfg_logistics_yj_list [{`logistics_id`:3,`logistics_name`:`YJ`},{`logistics_id`:4,`logistics_name`:`YD`}]",
                "open CloudPrintTemplateWindow {`mask`:3}", "click #btn_save",
                "reply cfg_cainiao_print_template_get {`rec_id`:21,`logistics_ids`:`3`}", "dblclick #template_list > tr[rec_id=21]",
                "show #pic", "set #logistics_list 3,4", "click #btn_save",
                "click #btn_download", "click #btn_download", "set [field=logistics_id] 3", "click #btn_download", "close");
            Clean(output);
            Assert.Contains("ALERT 仓储管理系统: 请双击选择要保存的模板！", output);
            // The YunJi component shows no preview.
            Assert.Contains("<div id=\"pic\">此打印组件暂不支持预览</div>", output);
            // The encoded save holds the 3-character "3,4" and rec_id 21.
            Assert.Contains("SERVER cfg_cainiao_print_template_save [\"13-logistics_ids:0003-3,4;06-rec_id:0002-21\"]", output);
            Assert.Contains("TITLE 云集模板下载", output);
            Assert.Contains("ALERT 仓储管理系统: 请选择物流", output);
            // The download is an external command naming carrier 3.
            Assert.Contains("SERVER sys_ext_cmd [\"logistics\",\"download_yj_logistics_template\",3,0]", output);
            Assert.Contains("ALERT 仓储管理系统: 下载成功", output);
        }
    

        [Fact]
        public void ThePrintQueueOfABatchShowsEachQueuesDocumentsAndMarksThemPrinted()
        {
            // Queue "[[1,2],[4]]" makes a first queue of document types 1 and 2 and a second of
            // type 4. Viewing the queue before a batch is chosen is refused. The type 2 entry of
            // order 9 is then marked printed.
            var output = Fresh("reply stockout_print_batch_recent [{`rec_id`:4,`batch_no`:`B4`,`order_count`:2,`plan_id`:3,`queue`:`[[1,2],[4]]`,`logistics_id`:30}]",
                "open StockSalesPrintWindow", "menu #mnu_view_queue", "select #batch_list > tr[rec_id=4]",
                "reply stockout_order_by_batch_no [{`stockout_id`:8,`src_order_no`:`T8`,`picklist_no`:`PK1`,`picklist_print_status`:0,`sendbill_print_status`:1,`logistics_print_status`:0},{`stockout_id`:9,`src_order_no`:`T9`,`picklist_no`:`PK1`,`picklist_print_status`:0,`sendbill_print_status`:0,`logistics_print_status`:0}]",
                "menu #mnu_view_queue", "show #queues",
                "select `#queues div[type=\"2\"][order_id=\"9\"]`", "click #btn_mark_printed", "close", "close");
            Clean(output);
            Assert.Contains("ALERT 仓储管理系统: 请选择批次", output);
            // The batch's orders are loaded by its batch number.
            Assert.Contains("SERVER stockout_order_by_batch_no [\"B4\"]", output);
            var queues = HostFixture.Screen(output, "<div id=\"queues\"");
            // Send bill and logistics bill in the first queue, the pick list once in the second.
            Assert.Contains("<span>发货单+物流单</span>", queues);
            // Order 8's send bill has sendbill_print_status 1 and is shown printed.
            Assert.Contains("<div type=\"1\" order_id=\"8\" printed=\"\"><text>发货单:T8</text></div>", queues);
            // Both orders share pick list PK1, and here order 8 carries it.
            Assert.Contains("<div type=\"4\" order_id=\"8\"><text>分拣单:PK1</text></div>", queues);
            // Marking the type 2 entry sends mask 2, the same mask the logistics bill print uses
            // in this file.
            Assert.Contains(output, l => l.StartsWith("SERVER stockout_order_print_set") && l.Contains("\"mask\":2"));
        }
    

        [Fact]
        public void APdaSendsAPickListAndTheWindowPrintsItsLogisticsBills()
        {
            // The settings give carrier 35 template 7 and the printer, with logistics printing on.
            // The PDA then sends pick list PK1 for picker 2. Its one order is printed and answered
            // code 0.
            var output = Fresh("reply cfg_print_port_get_name {`port_name`:`P9`,`port_id`:9}", "open PdaPrintWindow",
                // The settings point the port at this machine and give the company its template and printer.
                "reply cfg_print_port_get {`port_name`:`P9`,`ip`:`127.0.0.1`,`port`:18767}",
                "reply cfg_print_template_logistics [{`rec_id`:7,`title`:`SF label`,`logistics_ids`:`35`}]",
                "reply cfg_logistics_list [{`logistics_id`:35,`logistics_name`:`SF`}]", "click #btn_setting",
                "set `#logistics_list > tr[rec_id=35] widget.logistics_template` 7",
                "set `#logistics_list > tr[rec_id=35] widget.logistics_printers` Printer",
                "check #print_logistics on",
                "reply cfg_print_port_get {`port_name`:`P9`,`ip`:`127.0.0.1`,`port`:18767}", "click #btn_save",
                "reply stockout_order_detail_by_picklist [{`stockout_id`:8,`stockout_no`:`CK8`,`logistics_id`:35,`logistics_no`:`LN8`,`picklist_seq`:1,`owner_id`:1,`remark`:``,`spec_id`:7,`num`:1}]",
                Label,
                "reply stockout_order_sales_batch_get [{`stockout_id`:8,`logistics_no`:`LN8`,`receiver_name`:`Amy`,`owner_id`:1,`warehouse_id`:1,`shop_name`:`Shop`,`receiver_mobile`:`139`,`receiver_telno`:``,`picklist_no`:``,`order_seq`:{`$long`:1}}]",
                Masters, "pda 127.0.0.1:18767 /print?picklist_no=PK1&picker_id=2", "show #order_list", "close");
            Clean(output);
            // The pick list number is passed with two zeros.
            Assert.Contains("SERVER stockout_order_detail_by_picklist [\"PK1\",0,0]", output);
            Assert.Contains("PRINT Printer page 1: No: LN8", output);
            // The job takes the pick list's logistics bill name.
            Assert.Contains("PRINT Printer job \"分拣单物流单\" 1 page(s)", output);
            Assert.Contains("PDA {\"code\":0,\"message\":\"打印成功\",\"info\":\"打印成功\"}", output);
            // The order from the pick list shows in the window's order list.
            Assert.Contains("<td field=\"stockout_no\">CK8</td>", HostFixture.Screen(output, "<table id=\"order_list\""));
        }
    

        [Fact]
        public void ScannedGoodsBarcodesArePrintedThroughBarTenderWithTheirCounts()
        {
            // The custom property titles of goods and specs are settings of the server.
            var titles = Enumerable.Range(1, 6).SelectMany(i => new[] {
                "reply sys_setting_get {`$args`:[`goods_spec_prop" + i + "`],`$keep`:true,`value`:`P" + i + "`}",
                "reply sys_setting_get {`$args`:[`goods_prop" + i + "`],`$keep`:true,`value`:`G" + i + "`}" });
            // The first print has no rows and is refused. Scanning 690 finds spec S7, and its
            // print info gives a count of 3. That count shows in the window and becomes the label
            // copy count.
            var output = Fresh(titles.Concat(new[] { "bartender Shelf,Goods", "open StockBarcodePrintWindow",
                "set #printer_list Printer", "set #print_template 2", "click #btn_print",
                "set #edt_barcode 690", "reply goods_barcode_get_by_barcode [{`spec_id`:7,`num`:1,`spec_no`:`S7`}]",
                "reply goods_spec_barcode_printinfo [{`spec_id`:7,`position_id`:0,`spec_no`:`S7`,`goods_name`:`Cup`,`barcode`:`690`,`num`:3}]",
                "click #btn_barcode", "show #goods_count", "click #btn_print", "close", "bartender off" }).ToArray());
            Clean(output);
            Assert.Contains("ALERT 旺店通WMS: 没有要打印的数据，请添加!", output);
            // The print info request carries the spec number, position_id 0 and the trailing
            // values 0 and -1.
            Assert.Contains("SERVER goods_spec_barcode_printinfo [\"S7\",0,0,-1]", output);
            Assert.Contains("<span id=\"goods_count\">3</span>", output);
            Assert.Contains("CONFIRM 确认打印条码？ -> yes", output);
            // Template 2 chooses the second format, "Goods".
            Assert.Contains(output, l => l.StartsWith("PRINT Printer label \"Goods\" x3: 商家编码=S7 货品名称=Cup 条码=690"));
        }
    

        [Fact]
        public void OrderPrinterPerformanceIsSearchedByDateAndExported()
        {
            // A fresh file name under the temp folder; the finally block deletes it even when an
            // assertion fails.
            var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wms-perf-" + Guid.NewGuid().ToString("N") + ".csv");
            try
            {
                // Opening queries without dates. The search after setting date_flag 1 uses the
                // dated query, whose reply the export then writes.
                var output = Fresh("reply sta_performance_orderprinter_nodate_query [{`employee_name`:`Amy`,`order_count`:3,`goods_count`:5}]",
                    "open StaPerfromOrderPrinterWindow", "click #is_show_deleted_employee", "set #date_flag 1",
                    "reply sta_performance_orderprinter_date_query [{`employee_name`:`Amy`,`order_count`:3,`goods_count`:5}]", "click #btn_search",
                    "file " + file, "click #btn_export", "close");
                Clean(output);
                // The employee list is requested; the script toggles showing deleted employees.
                Assert.Contains("SERVER hr_employee_list3 []", output);
                Assert.Contains("SERVER sta_performance_orderprinter_date_query [\"09-date_flag:0001-1\"]", output);
                Assert.Contains("EXPORT " + file + " 1", output);
                // The whole file is the header row and one data row, in the reply's field order.
                Assert.Equal(new[] { "员工,订单数,货品数", "Amy,3,5" }, System.IO.File.ReadAllLines(file));
            }
            finally
            {
                System.IO.File.Delete(file);
            }
        }
    

        [Fact]
        public void ShopTagsOfAStockOutAreListedAndPrintedThroughBarTender()
        {
            // Stock-out 5's goods are loaded. Printing before a printer is chosen is refused; the
            // second print goes to template 1, "Tag".
            var output = Fresh("bartender Tag", "reply stock_sales_hand_tag_print_get_goods [{`rec_id`:1,`spec_no`:`S7`,`goods_name`:`Cup`,`num`:2}]",
                "open ShopTagBarcodePrintWindow 5", "show #total_num", "click #btn_print",
                "set #printer_list Printer", "set #print_template 1", "click #btn_print", "close", "bartender off");
            Clean(output);
            Assert.Contains("SERVER stock_sales_hand_tag_print_get_goods [5]", output);
            Assert.Contains("ALERT 仓储管理系统: 请选择打印机！", output);
            Assert.Contains("CONFIRM 确认打印吊牌？ -> yes", output);
            // One label a piece: the stock-out quantity is the number to print.
            Assert.Contains(output, l => l.StartsWith("PRINT Printer label \"Tag\" x2: 商家编码=S7 货品名称=Cup 数量=2"));
        }
    

        [Fact]
        public void EachShopKeepsItsTagLabelFormatByName()
        {
            // Shop 4 is given format 2, TagB, and saved. Reopening shows TagB selected for shop 4.
            // With the label program off, opening the window gives the connection alert.
            var output = Fresh("bartender TagA,TagB", "reply sys_shop_list [{`shop_id`:4,`shop_name`:`Shop4`}]",
                "open ShopTagPrintSetting", "set #printer_list Printer",
                "set `#shop_tag_list > tr[rec_id=4] #shop_tag_template` 2", "click #btn_save",
                "reply sys_shop_list [{`shop_id`:4,`shop_name`:`Shop4`}]", "open ShopTagPrintSetting", "show #shop_tag_list", "close",
                "bartender off", "open ShopTagPrintSetting", "close");
            Clean(output);
            Assert.Contains("CLOSE ShopTagPrintSetting 1", output);
            Assert.Contains("<option value=\"2\" state=\"current checked\">TagB</option>", HostFixture.Screen(output, "<table id=\"shop_tag_list\""));
            Assert.Contains("ALERT 仓储管理系统: 无法连接到BarTender!", output);
        }
    

        [Fact]
        public void ProductBarcodesArePrintedThroughBarTenderAsManyAsProduced()
        {
            // The print window receives the id list [11], which reaches the server as the string
            // "11".
            var output = Fresh("bartender Product",
                "reply process_barcode_print_get_goods_info [{`rec_id`:11,`spec_no`:`P1`,`goods_name`:`Box`,`num`:4,`print_count`:4}]",
                "open ProcessProductBarcodePrintWindow [11]", "show #total_num",
                "set #printer_list Printer", "set #print_template 1", "click #btn_print", "close", "bartender off");
            Clean(output);
            Assert.Contains("SERVER process_barcode_print_get_goods_info [\"11\"]", output);
            // The total is the row's num 4.
            Assert.Contains("<span id=\"total_num\">4</span>", output);
            // The copy count x4 is the row's print_count 4.
            Assert.Contains(output, l => l.StartsWith("PRINT Printer label \"Product\" x4: 商家编码=P1 货品名称=Box 数量=4"));
        }
    

        [Fact]
        public void SalesPrintPreviewShowsTheBillsThroughTheTemplateThenPrintsThem()
        {
            // The same batch order reply is used for both the preview and the print.
            var batch = "reply stockout_order_sales_batch_get [{`stockout_id`:9,`logistics_no`:`LN9`,`receiver_name`:`Amy`,`owner_id`:1,`warehouse_id`:1,`shop_name`:`Shop`,`receiver_mobile`:`139`,`receiver_telno`:``,`picklist_no`:``,`order_seq`:{`$long`:1}}]";
            var current = "reply stockout_print_batch_get_current {`rec_id`:4,`batch_no`:`B4`,`order_count`:1}";
            // The preview reads the template, the batch and the masters. Printing from it then
            // needs the batch creation and current-batch replies queued twice and three times, and
            // the template and batch again.
            var output = Fresh(Trade9, "open StockSalesPrintWindow", "select #trade_list > tr[rec_id=9]",
                "reply cfg_print_template_logistics [{`rec_id`:7,`title`:`SF label`}]", "click #btn_print_logistics_more",
                "set #template_list 7", "set #printer_list Printer", Label, batch, Masters,
                "click #btn_preview", "show #docs",
                // Printing from the preview makes the batch and prints it as a job.
                "reply stockout_order_new_print_batch []", "reply stockout_order_new_print_batch []", current, current, current,
                Label, batch, "click #btn_print", "show #print_list", "close");
            Clean(output);
            Assert.Contains("OPEN PrintPreviewWindow", output);
            // The preview is the template bound with the order, on the page of the print document.
            Assert.Contains(output, l => l.Trim().StartsWith("<div id=\"template\"") && l.Contains("<body><div field=\"logistics_no\" t=\"\" nv=\"\" style=\"width: 50mm\"><div><text>No:</text></div><div><text>LN9</text></div></div></body>"));
            Assert.Contains("CLOSE PrintPreviewWindow 1", output);
            Assert.Contains("PRINT Printer page 1: No: LN9", output);
            // As in the plain sales print, the printed orders are marked with "9" and 2.
            Assert.Contains("SERVER stockout_order_printed [\"9\",2]", output);
            Assert.Contains("<td field=\"status\">完成</td>", HostFixture.Screen(output, "<table id=\"print_list\""));
        }
    }
}
