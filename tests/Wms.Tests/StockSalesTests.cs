/*
 * Drives the sales stock-out screens through scripted host sessions, where each reply line queues
 * the server answer for a later step. Each test checks the session's requests, alerts, printed
 * pages and rendered fragments. The scanning screens take an order, waybill, pick list or barcode
 * from an input and a button and look it up on the server. Refusals appear in the txt_tradeerror
 * panel, and the tests collect those panels in the order shown. The print flows share the Label
 * template and the Batch and Masters replies: templates are fetched for the order's logistics id,
 * a template and printer are chosen in the setting dialog, and the page is built from the
 * template's nodes.
 */
using System;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Sales stock-out: shipping confirmation with its logistics print, package weighing on the
    /// scale, empty packs, batch weighing, batch pick lists, abnormal and cancelled-after-inspection
    /// orders.
    /// </summary>
    [Collection("host")]
    public class StockSalesTests
    {
        /// <summary>
        /// Template 7 has two text nodes, logistics_no labelled No: and receiver_name labelled To:,
        /// so a printed page reads No: then the waybill and To: then the receiver.
        /// </summary>
        const string Label = "reply cfg_print_template_get {`rec_id`:7,`title`:`SF label`,`json`:`{\\`clip\\`:0,\\`width\\`:\\`100\\`,\\`height\\`:\\`150\\`,\\`nodes\\`:["
            + "{\\`field\\`:\\`logistics_no\\`,\\`desc\\`:\\`No:\\`,\\`dtype\\`:1,\\`t\\`:\\`\\`,\\`nv\\`:1,\\`text\\`:\\`No:\\`,\\`value\\`:\\`\\`,\\`width\\`:\\`50\\`},"
            + "{\\`field\\`:\\`receiver_name\\`,\\`desc\\`:\\`To:\\`,\\`dtype\\`:1,\\`t\\`:\\`\\`,\\`nv\\`:1,\\`text\\`:\\`To:\\`,\\`value\\`:\\`\\`,\\`width\\`:\\`50\\`}]}`}";
        /// <summary>
        /// The print data for stockout 9: waybill LN100, receiver Amy, owner 1 and warehouse 1,
        /// matching the fields the Label nodes read.
        /// </summary>
        const string Batch = "reply stockout_order_sales_batch_get [{`stockout_id`:9,`logistics_no`:`LN100`,`receiver_name`:`Amy`,`owner_id`:1,`warehouse_id`:1,`shop_name`:`Shop`,`receiver_mobile`:`139`,`receiver_telno`:``,`picklist_no`:``,`order_seq`:{`$long`:1}}]";
        /// <summary>
        /// Three replies in one string, split by newlines, answer the owner, shop and warehouse
        /// list requests.
        /// </summary>
        const string Masters = "reply sys_goods_owner_all [{`owner_id`:1,`owner_name`:`Acme`}]\nreply sys_shop_all [{`owner_id`:1,`shop_name`:`Shop`}]\nreply sys_warehouse_all [{`warehouse_id`:1,`warehouse_name`:`WH1`}]";

        [Fact]
        public void ConfirmShipsTheScannedOrderAndPrintsItsLogisticsBillThroughTheTemplate()
        {
            // The steps confirm once with nothing typed, then with LN404, which has no reply
            // queued. They then tick the print option and confirm LN100, whose status 55 order
            // ships and opens the print setting dialog.
            var output = Fresh("open StockSalesConfirmWindow",
                "click #btn_confirm", "set #edt_trade_no LN404", "click #btn_confirm",
                "check `widget[lp_key=stockout_sales_consign_print]` on",
                "set #edt_trade_no LN100",
                "reply stockout_sales_trade_get {`trade_num`:1,`status`:55,`stockout_id`:9,`logistics_no`:`LN100`,`logistics_id`:3,`stockout_no`:`CK9`,`src_order_no`:`T9`}",
                "click #btn_confirm",
                // The print setting dialog: the company's logistics templates and this machine's printers.
                "reply cfg_print_template_logistics [{`rec_id`:7,`title`:`SF label`}]",
                "set #template_list 7", "set #printer_list Printer", Label, Batch, Masters,
                "click #btn_print", "show #count_number", "close");
            Clean(output);
            // The unknown waybill is looked up as typed.
            Assert.Contains("SERVER stockout_sales_trade_get [\"LN404\"]", output);
            // The shipment carries stockout_id 9 from the trade reply.
            Assert.Contains("SERVER stockout_sales_consign [9,1,1]", output);
            // The templates are chosen by the trade's logistics_id 3.
            Assert.Contains("SERVER cfg_print_template_logistics [3]", output);
            Assert.Contains("CLOSE StockSalesPrintSettingWindow 1", output);
            // The page joins each node's text and value: No: LN100 To: Amy.
            Assert.Contains("PRINT Printer page 1: No: LN100 To: Amy", output);
            // The print job is named after the waybill.
            Assert.Contains("PRINT Printer job \"物流单LN100\" 1 page(s)", output);
            Assert.Contains("SERVER stockout_order_printed [9,258]", output);
            // The counter shows one finished order after the print.
            Assert.Contains("已完成 1 单", HostFixture.Screen(output, "<span id=\"count_number\""));
        }

        [Fact]
        public void ConfirmRefusesAWaybillOfSeveralOrdersAndACancelledOrder()
        {
            // The first scan returns two orders for one waybill and the second returns a cancelled
            // order (status 5); printing with no order then alerts.
            var output = Fresh("open StockSalesConfirmWindow",
                "set #edt_trade_no LN1", "reply stockout_sales_trade_get {`trade_num`:2}", "click #btn_confirm", "show #txt_tradeerror",
                "set #edt_trade_no T2", "reply stockout_sales_trade_get {`trade_num`:1,`status`:5}", "click #btn_confirm", "show #txt_tradeerror",
                "click #btn_print", "close");
            Clean(output);
            var shown = output.Where(l => l.StartsWith("<div id=\"txt_tradeerror\"")).ToArray();
            Assert.Contains("一个物流单号包含两条或以上订单记录 请扫描订单编号", shown[0]);
            Assert.Contains("订单:T2 已取消", shown[1]);
            // Neither refused scan sends a shipment.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stockout_sales_consign"));
            Assert.Contains("ALERT 旺店通WMS: 请扫描订单", output);
        }

        /// <summary>
        /// A weighable order: status 55, not frozen, consign_status 1, owner 1, and no package or
        /// packer set.
        /// </summary>
        const string Trade5 = "reply stockout_sales_trade_get {`trade_num`:1,`status`:55,`freeze_reason`:0,`consign_status`:1,`stockout_id`:5,`trade_id`:50,`owner_id`:1,`logistics_id`:3,`logistics_no`:`LN5`,`packager_id`:0,`calc_weight`:1.2,`package_id`:0,`stockout_no`:`CK5`,`src_order_no`:`T5`}";

        [Fact]
        public void WeightSendTakesTheScaleReadingForTheScannedOrder()
        {
            // Saving before any scan comes first. With the scale read automatically, scanning LN5
            // loads the order, and the scale then reads 1250, which the save uses.
            var output = Fresh("open StockSalesWeightSendWindow", "click #btn_save",
                "check #auto_read_escale on", "set #edt_trade_no LN5", Trade5, "click #btn_input_tradeno",
                "weigh 1250", "reply stockout_sales_weight {`post_cost`:8.5}", "click #btn_save",
                "show [field=post_cost]", "show #txt_tradeerror", "close");
            Clean(output);
            // Packages are looked up for the order's owner 1 once the scan is accepted.
            Assert.Contains("SERVER goods_package_get_by_owner [1]", output);
            // Grams from the scale, saved in kilograms.
            Assert.Contains("SERVER stockout_sales_weight [5,0,0,0.0,1.25]", output);
            // The server's post_cost 8.5 is written back into the form.
            Assert.Contains("value=\"8.5\"", HostFixture.Screen(output, "<input type=\"decimal\" field=\"post_cost\""));
            Assert.Contains("称重成功", HostFixture.Screen(output, "<div id=\"txt_tradeerror\""));
        }

        [Fact]
        public void WeightSendRefusesFrozenCancelledAndAlreadyWeighedOrders()
        {
            // Each scan trips a different check: A is frozen (freeze_reason 2), B is cancelled
            // (status 5), and C is already weighed (consign_status 2).
            var output = Fresh("open StockSalesWeightSendWindow",
                "set #edt_trade_no A", "reply stockout_sales_trade_get {`trade_num`:1,`freeze_reason`:2}", "click #btn_input_tradeno", "show #txt_tradeerror",
                "set #edt_trade_no B", "reply stockout_sales_trade_get {`trade_num`:1,`freeze_reason`:0,`status`:5}", "click #btn_input_tradeno", "show #txt_tradeerror",
                "set #edt_trade_no C", "reply stockout_sales_trade_get {`trade_num`:1,`freeze_reason`:0,`status`:55,`consign_status`:2}", "click #btn_input_tradeno", "show #txt_tradeerror",
                "close");
            Clean(output);
            var shown = output.Where(l => l.StartsWith("<div id=\"txt_tradeerror\"")).ToArray();
            Assert.Contains("订单A 已经冻结", shown[0]);
            Assert.Contains("订单B 已取消", shown[1]);
            Assert.Contains("订单:C 已经称重", shown[2]);
            // None of the three reaches the package lookup that an accepted scan makes.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER goods_package_get_by_owner"));
        }

        [Fact]
        public void EmptyPacksAreAddedOneToAHundredAtATime()
        {
            // 0 falls below the lower bound and 101 above the upper, so only 3 is sent.
            var output = Fresh("open StockSalesAddEmptyPackWindow {`type`:1,`stockout_id`:5,`logistics_id`:2}",
                "set #increment_val 0", "click #btn_ok", "set #increment_val 101", "click #btn_ok",
                "set #increment_val 3", "click #btn_ok");
            Clean(output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 生成空箱数不能低于1个", "ALERT 仓储管理系统: 一次性生成空箱数不能大于100个" }, output.Where(l => l.StartsWith("ALERT")));
            // The arguments are the opening stockout_id 5, logistics_id 2 and the count 3.
            Assert.Contains("SERVER stockout_split_order_add_empty_pack [5,2,3]", output);
            Assert.Contains("CLOSE StockSalesAddEmptyPackWindow 1", output);
        }

        [Fact]
        public void BatchWeighingNeedsAWeightAndListsTheOrdersThatFailed()
        {
            // The first save has no weight. The second sends 2.5, fails for CK1 and opens the
            // error list; once that list is closed, saving again sends the same request and closes
            // the window.
            var output = Fresh("open StockSalesBatchWeighingWindow true", "click #btn_save", "set [field=weight] 2.5",
                "reply stock_sales_batch_weighing [{`rec_id`:1,`stockout_no`:`CK1`,`error`:`locked`}]", "click #btn_save",
                "close", "click #btn_save");
            Clean(output);
            Assert.Contains("ALERT 仓储管理系统: 请填入重量!", output);
            // The weight goes as the typed string "2.5", between null and false, and both saves
            // send the same line.
            Assert.Equal(2, output.Count(l => l == "SERVER stock_sales_batch_weighing [null,\"2.5\",false]"));
            Assert.Contains("OPEN ErrorListWindow", output);
            Assert.Contains("CLOSE StockSalesBatchWeighingWindow 1", output);
        }

        [Fact]
        public void BatchPickListsAreMadeForTheTickedCompaniesAfterConfirm()
        {
            // SF has 12 orders waiting and YT has 2. The first create has no pick size, the second
            // has no company ticked, and the third ticks SF.
            var output = Fresh("reply stock_sales_logistics_trade_count [{`logistics_id`:3,`logistics_name`:`SF`,`trade_count`:12},{`logistics_id`:4,`logistics_name`:`YT`,`trade_count`:2}]",
                "open StockSalesBatchNewPickWindow", "click #new_pick", "set #pick_num 10", "click #new_pick",
                "check `#logistics_list > tr[rec_id=3] .is_check` on",
                "reply stock_sales_batch_new_pick {`pick_count`:2}", "click #new_pick", "close");
            Clean(output);
            // Opening reads the setting on whether a batch must set a cart type.
            Assert.Contains("SERVER sys_setting_get [\"create_batch_must_set_cart_type\",0,0]", output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请输入分拣单包含订单数", "ALERT 仓储管理系统: 请至少选择一个物流公司", "ALERT 仓储管理系统: 创建成功，创建2个分拣单" }, output.Where(l => l.StartsWith("ALERT")));
            // The pick size goes as a filter string (pick_num, value 10), and the ticked company
            // id goes as the string "3".
            Assert.Contains("SERVER stock_sales_batch_new_pick [\"08-pick_num:0002-10\",\"3\"]", output);
        }

        [Fact]
        public void CancelledAfterInspectionOrdersShowTheirGoodsAndAreDealtWithOnce()
        {
            // Row 9 has deal_status 1 and row 8 has deal_status 0; selecting each and using the
            // deal menu tries both.
            var output = Fresh("reply stockout_order_cancel_after_inspection_query [{`rec_id`:8,`stockout_no`:`CK8`,`stockout_id`:8,`deal_status`:0},{`rec_id`:9,`stockout_no`:`CK9`,`stockout_id`:9,`deal_status`:1}]",
                "open StockSalesCancelAfterInspectionWindow",
                "reply stockout_sales_detail_get [{`spec_no`:`S1`,`num`:2}]",
                "select #stockout_order_cancel_list > tr[rec_id=9]", "menu #deal_order",
                "select #stockout_order_cancel_list > tr[rec_id=8]", "menu #deal_order", "close");
            // Row 9 is refused at once because it was already dealt with.
            Assert.Contains("ALERT 仓储管理系统: 该单已处理，无需再处理！", output);
            Assert.Contains("CONFIRM 确认处理？ -> yes", output);
            Assert.Contains("SERVER stockout_order_cancel_after_inspection_update [8]", output);
            // Only the undealt row 8 is updated.
            Assert.DoesNotContain("SERVER stockout_order_cancel_after_inspection_update [9]", output);
        }

        [Fact]
        public void AbnormalOrdersShowTheGoodsOfTheChosenOrder()
        {
            // The opening load and the search each take their own reply.
            var output = Fresh("reply stockout_order_abnormal_query [{`rec_id`:8,`stockout_no`:`CK8`,`stockout_id`:8}]",
                "open StockSalesAbnormalWindow", "set [qp=src_order_no] T8", "reply stockout_order_abnormal_query [{`rec_id`:8,`stockout_no`:`CK8`,`stockout_id`:8}]", "click #btn_search",
                "reply stockout_sales_abnormal_detail_get [{`spec_no`:`S1`,`goods_name`:`Tea`,`num`:2}]",
                "select #stockout_order_abnormal_list > tr[rec_id=8]", "show #stockout_order_detail_list", "close");
            Clean(output);
            // src_order_no has 12 letters and T8 two characters; the rest of the filter is left
            // open.
            Assert.Contains(output, l => l.StartsWith("SERVER stockout_order_abnormal_query [\"12-src_order_no:0002-T8"));
            // The detail is fetched by the row's stockout_id 8.
            Assert.Contains("SERVER stockout_sales_abnormal_detail_get [8]", output);
            Assert.Contains(">Tea</td>", HostFixture.Screen(output, "<table id=\"stockout_order_detail_list\""));
        }
    

        [Fact]
        public void InspectionChecksTheScannedGoodsAgainstTheOrderAndExaminesItWhenComplete()
        {
            // Order T8 needs two of barcode 690. The first scan checks one; the second completes
            // the order, and with examine answered code 0 the order is examined.
            var output = Fresh("open StockSalesInspectionWindow",
                "set #edt_scan_no T8",
                "reply stockout_sales_trade_get {`trade_num`:1,`trade_id`:80,`stockout_id`:8,`logistics_id`:3,`logistics_no`:`LN8`,`logistics_type`:2,`status`:55,`freeze_reason`:0,`consign_status`:0,`picker_id`:0,`owner_id`:1,`src_order_no`:`T8`,`stockout_no`:`CK8`}",
                "reply stockout_order_detail_get [{`rec_id`:1,`spec_id`:7,`spec_no`:`S7`,`barcode`:`690`,`goods_name`:`Cup`,`num`:2,`check_num`:0,`is_not_need_examine`:0,`img_url`:``}]",
                "click #btn_input_scan_no", "show #control_list",
                "set #edt_scan_no 690", "reply goods_barcode_get_by_barcode [{`spec_id`:7,`num`:1}]", "click #btn_input_scan_no",
                "show `#goods_list > tr[rec_id=\"1\"]`",
                "set #edt_scan_no 690", "reply goods_barcode_get_by_barcode [{`spec_id`:7,`num`:1}]",
                "reply stockout_sales_examine {`code`:0}", "click #btn_input_scan_no", "close");
            Clean(output);
            // After the order the scan goes on to its goods.
            Assert.Contains("<option value=\"3\" state=\"current checked\">", HostFixture.Screen(output, "<select id=\"control_list\""));
            // The goods row's checked count shows 1 after the first barcode.
            Assert.Contains("value=\"1\"", HostFixture.Screen(output, "<tr rec_id=\"1\""));
            // Each barcode scan sends its own lookup.
            Assert.Equal(2, output.Count(l => l == "SERVER goods_barcode_get_by_barcode [1,\"690\"]"));
            // Examine goes out once, when check_num reaches num 2, for stockout 8.
            Assert.Single(output, l => l == "SERVER stockout_sales_examine [8,0,0]");
        }

        [Fact]
        public void FillLogisticsSavesTheNumbersTypedForTheOrdersAfterAskingAboutBlanks()
        {
            // Orders 5 and 6 open with empty waybills. The first save, with only 5 filled, is
            // declined at the blanks prompt.
            var output = Fresh("reply stockout_order_print_simple_query [{`rec_id`:5,`src_order_no`:`T5`,`receiver_name`:`Amy`,`logistics_no`:``},{`rec_id`:6,`src_order_no`:`T6`,`receiver_name`:`Bo`,`logistics_no`:``}]",
                "open StockSalesFillLogisticsWindow {`orders`:[5,6],`logistics`:41,`printBtn`:false}",
                "set `#trade_list > tr[rec_id=5] edit` SF1001", "no", "click #btn_save",
                "set `#trade_list > tr[rec_id=6] edit` SF1002", "click #btn_save");
            Clean(output);
            // The order ids are sent as one comma-joined string.
            Assert.Contains("SERVER stockout_order_print_simple_query [\"5,6\"]", output);
            Assert.Contains("CONFIRM 有物流单号未填，是否继续保存？ -> no", output);
            // The declined save sends nothing, so a single import holds both typed waybills.
            Assert.Single(output, l => l.StartsWith("SERVER sys_import_tmp"));
            Assert.Contains("SERVER sys_import_tmp [\"[[5,\\\"SF1001\\\"],[6,\\\"SF1002\\\"]]\"]", output);
            Assert.Contains("CLOSE StockSalesFillLogisticsWindow 1", output);
        }
    

        [Fact]
        public void QuickSortLoadsThePickListAndSortsItsOrdersThenReleasesTheCart()
        {
            // Sorting and scanning before a pick list is typed come first. PK1 then loads one
            // order of goods S7, after which sorting sends the order and releases the cart.
            var output = Fresh("open StockSalesQuickSortWindow", "click #btn_sort", "click #btn_input_scan_no",
                "set #edt_scan_no PK1",
                "reply stockout_order_detail_by_picklist [{`logistics_id`:3,`stockout_id`:8,`spec_id`:7,`logistics_no`:`LN8`,`picklist_seq`:1,`status`:55,`consign_status`:0,`num`:2,`owner_id`:1,`picklist_no`:`PK1`}]",
                "reply stockout_order_detail_get [{`rec_id`:1,`spec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`,`num`:2,`check_num`:0,`img_url`:``}]",
                "click #btn_input_scan_no", "show #goods_list", "click #btn_sort", "show #txt_tradeerror", "close");
            Clean(output);
            // This screen looks the pick list up with false and 0, where single inspection uses
            // false and 2.
            Assert.Contains("SERVER stockout_order_detail_by_picklist [\"PK1\",false,0]", output);
            Assert.Contains(">Cup</td>", HostFixture.Screen(output, "<table id=\"goods_list\""));
            // The order to sort goes through sys_import_tmp as [8] before stockout_order_sorted.
            Assert.Contains("SERVER sys_import_tmp [\"[8]\"]", output);
            Assert.Contains(output, l => l.StartsWith("SERVER stockout_order_sorted [\"11-picklist_no:0003-PK1;"));
            Assert.Contains("SERVER stockout_order_release_cart [\"PK1\"]", output);
            // The last panel text reports that sorting is complete.
            Assert.Contains("分拣全部完成", output.Last(l => l.StartsWith("<div id=\"txt_tradeerror\"")));
            // Sorting before a pick list is scanned does nothing.
            Assert.Single(output, l => l.StartsWith("SERVER stockout_order_sorted"));
        }
    

        [Fact]
        public void SingleInspectionChecksEachGoodsOfThePickListAndReprintsTheChosenOrders()
        {
            // Reprint before any scan asks for goods. PK2 loads stockout 8, and scanning 690
            // inspects it fully (all_ins 1). Reprint then queries that order and prints through
            // the setting dialog.
            var output = Fresh("open StockSalesSingleInspectionWindow", "click #btn_reprint", "show #txt_tradeerror",
                "set #edt_picklist_no PK2",
                "reply stockout_order_detail_by_picklist [{`stockout_id`:8,`spec_id`:7,`num`:1,`is_examined`:0,`owner_id`:1,`picklist_no`:`PK2`}]",
                "click #btn_input_scan_no", "show #picklist_info",
                "set #edt_picklist_no 690",
                "reply stockout_order_single_inspection {`stockout_id`:8,`logistics_id`:33,`logistics_no`:`LN8`,`all_ins`:1,`spec_no`:`S7`,`src_order_no`:`T8`}",
                "click #btn_input_scan_no", "show #txt_tradeerror",
                "reply stockout_order_sort_print_query [{`rec_id`:8,`stockout_no`:`CK8`,`logistics_no`:`LN8`,`logistics_id`:33}]",
                "click #btn_reprint",
                "reply cfg_print_template_logistics [{`rec_id`:7,`title`:`SF label`}]", "click #btn_print",
                "set #template_list 7", "set #printer_list Printer", Label,
                "reply stockout_order_sales_batch_get [{`stockout_id`:8,`logistics_no`:`LN8`,`receiver_name`:`Amy`,`owner_id`:1,`warehouse_id`:1,`shop_name`:`Shop`,`receiver_mobile`:`139`,`receiver_telno`:``,`picklist_no`:``,`order_seq`:{`$long`:1}}]",
                Masters, "click #btn_print", "close");
            Clean(output);
            var shown = output.Where(l => l.StartsWith("<div id=\"txt_tradeerror\"")).ToArray();
            Assert.Contains("请扫描货品", shown[0]);
            Assert.Contains("SERVER stockout_order_detail_by_picklist [\"PK2\",false,2]", output);
            Assert.Contains("value=\"PK2\"", HostFixture.Screen(output, "<div id=\"picklist_info\""));
            // Inspection sends the pick list, the barcode, 1 and false.
            Assert.Contains("SERVER stockout_order_single_inspection [\"PK2\",\"690\",1,false]", output);
            Assert.Contains("出库单全部验货成功", shown[1]);
            // The reprint query and the printed mark send stockout id 8 as the string "8", where
            // the confirm screen sends a number.
            Assert.Contains("SERVER stockout_order_sort_print_query [\"8\"]", output);
            Assert.Contains("CLOSE StockSalesSortPrintWindow 1", output);
            Assert.Contains("PRINT Printer page 1: No: LN8 To: Amy", output);
            Assert.Contains("SERVER stockout_order_printed [\"8\",258]", output);
        }
    

        [Fact]
        public void SortPutsEachScannedGoodsIntoItsOrdersBoxAndAsksBeforeFinishingEarly()
        {
            // PK3 holds two orders of goods 7: stockout 8 at seq 1 needing 2, and stockout 9 at
            // seq 2 needing 1. One barcode scan is followed by a declined early finish and a
            // second sort click.
            var output = Fresh("open StockSalesSortWindow", "set #edt_picklist_no PK3",
                "reply stockout_order_detail_by_picklist [{`stockout_id`:8,`logistics_id`:3,`spec_id`:7,`picklist_seq`:1,`logistics_no`:`LN8`,`num`:2,`owner_id`:1,`picklist_no`:`PK3`},{`stockout_id`:9,`logistics_id`:3,`spec_id`:7,`picklist_seq`:2,`logistics_no`:`LN9`,`num`:1,`owner_id`:1,`picklist_no`:`PK3`}]",
                "click #btn_confirm", "show #panel",
                "set #edt_picklist_no 690", "reply goods_barcode_get_by_barcode [{`spec_id`:7,`num`:1,`type`:0}]", "click #btn_confirm",
                "show #panel", "no", "click #btn_sort", "click #btn_sort", "close");
            Clean(output);
            var panels = output.Where(l => l.StartsWith("<div id=\"panel\"")).ToArray();
            // One box per order of the pick list, counting its goods.
            Assert.Contains("<div id=\"2\"><span>2</span><div left=\"1\">0/1</div>", panels[0]);
            // The first order takes the scanned goods.
            Assert.Contains("<div id=\"1\" status=\"1\" state=\"current\"><span>1</span><div left=\"1\">1/2</div>", panels[1]);
            // The prompt is declined once, so only the second click sends the sort.
            Assert.Contains("CONFIRM 还有未完成分拣的订单，确定分拣完成吗? -> no", output);
            Assert.Single(output, l => l.StartsWith("SERVER stockout_order_sorted [\"11-picklist_no:0003-PK3;"));
            // Both orders of the pick list are sent as [8,9].
            Assert.Contains("SERVER sys_import_tmp [\"[8,9]\"]", output);
        }
    }
}
