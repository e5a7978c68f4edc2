/*
 * Scripted sessions drive the consign-car, shop, non-sales pick-list, split-order and unpick
 * screens. The tests then check the server calls, alerts, prints, confirmations and window closes
 * those screens produce. Run and RunWith call Host.Server.Forget before each script and turn
 * backticks into double quotes, so tests can write JSON without escaping. RunWith opens its window
 * with C# arguments before the typed commands run. Every test passes its output through Clean
 * first, so any EXCEPTION, NOT FOUND or NO VIEW line fails it before the other assertions. The
 * shared reply constants and Template keep server answers identical across tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Wms.Tests
{
    /// <summary>
    /// The consign cars with their waybill fill, the shops, the non-sales pick lists, the split
    /// (pack) orders with their waybill numbers, and the unpicked sort summary with its shortage
    /// print.
    /// </summary>
    [Collection("host")]
    public class ConsignAndSplitOrderTests
    {
        // Scripts are written one command a line, with ` for the JSON quotes.
        static string[] Run(params string[] lines)
        {
            Host.Server.Forget();
            // The lines are joined with newlines before the backtick swap, so a constant that
            // already holds a newline, such as Order9, yields two commands.
            return HostFixture.Run(string.Join("\n", lines).Replace('`', '"'));
        }

        // A window opened from C# with arguments JSON cannot give, then the typed commands.
        static string[] RunWith(string className, object args, params string[] lines)
        {
            Host.Server.Forget();
            // Capture gathers the output of both steps: opening the window with C# arguments, then
            // the commands read through a StringReader.
            return HostFixture.Capture(() =>
            {
                Host.Shell.Open(className, args);
                Host.Shell.Run(new StringReader(string.Join("\n", lines).Replace('`', '"')));
            });
        }

        static void Clean(string[] output)
        {
            // Only the first offending line is kept, and it becomes the failure message. When
            // there is none, bad is null and the assertion passes.
            var bad = output.FirstOrDefault(l => l.StartsWith("EXCEPTION") || l.StartsWith("NOT FOUND") || l.StartsWith("NO VIEW"));
            Assert.True(bad == null, bad);
        }

        static string[] Alerts(string[] output)
        {
            // ALERT lines are kept in the order they appear, so tests can compare the whole
            // sequence.
            return output.Where(l => l.StartsWith("ALERT")).ToArray();
        }

        // A print template of one text field per name given.
        static string Template(string command, params string[] fields)
        {
            // In C#, \\` is \` in the string, which Run turns into \", so the template json is a
            // JSON string nested inside the reply. Each node's text is the field name and a colon,
            // matching prints such as "picklist_no: P1".
            return "reply " + command + " {`rec_id`:4,`title`:`T`,`json`:`{\\`clip\\`:0,\\`width\\`:\\`100\\`,\\`height\\`:\\`150\\`,\\`nodes\\`:["
                + string.Join(",", fields.Select(f => "{\\`field\\`:\\`" + f + "\\`,\\`desc\\`:\\`" + f + ":\\`,\\`dtype\\`:1,\\`t\\`:\\`\\`,\\`nv\\`:1,\\`text\\`:\\`" + f + ":\\`,\\`value\\`:\\`\\`,\\`width\\`:\\`50\\`}"))
                + "]}`}";
        }

        /// <summary>
        /// Sets carrier 3's bill_type to 0. It is shared by the car-fill test and the hand-typed
        /// split-order waybill test.
        /// </summary>
        const string Logistics3 = "reply cfg_logistics_setting.bill_type [{`logistics_id`:3,`bill_type`:`0`}]";

        [Fact]
        public void ConsignCarWaybillsAreCheckedAgainstTheCarrierPatternThenFilledByItsRule()
        {
            // The car list loads three cars with empty waybills. Carrier 3 maps to logistics type
            // 19, whose pattern takes exactly ten digits.
            var output = Run("reply consign_car_manage_query [{`rec_id`:5,`car_no`:`C5`,`warehouse_id`:1,`logistics_id`:3}]",
                "open ConsignCarManageWindow",
                "select `#consign_car_manage_list > tr[rec_id=5]`",
                "reply consign_car_simple_query [{`rec_id`:5,`car_no`:`C5`,`logistics_no`:``},{`rec_id`:6,`car_no`:`C6`,`logistics_no`:``},{`rec_id`:7,`car_no`:`C7`,`logistics_no`:``}]",
                "reply cfg_logistics_setting.logistics_type [{`logistics_id`:3,`logistics_type`:`19`}]", Logistics3,
                "reply dict_logistics_regex [{`id`:19,`regex`:`^[0-9]{10}$`}]",
                "menu #mnu_fill_logistics",
                // The seed is the row above the current cell: first one that fails the pattern.
                "set `#car_list > tr[rec_id=5] [field=logistics_no]` 12345678",
                "focus `#car_list > tr[rec_id=6] [field=logistics_no]`",
                "click #btn_fill",
                "set `#car_list > tr[rec_id=5] [field=logistics_no]` 1234567896",
                "click #btn_fill",
                "click #btn_save");
            Clean(output);
            // 12345678 has eight digits, so the first fill is refused with this single alert. The
            // ten-digit 1234567896 then passes.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 物流单号格式不正确" }, Alerts(output));
            Assert.Contains("SERVER consign_car_simple_query [\"5\"]", output);
            // Rule 19: nine digits step by one, the last digit by one modulo 7.
            Assert.Contains("SERVER sys_import_tmp [\"[[5,\\\"1234567896\\\"],[6,\\\"1234567900\\\"],[7,\\\"1234567911\\\"]]\"]", output);
            Assert.Contains("SERVER consign_car_fill_logistics [false]", output);
            Assert.Contains("CLOSE StockConsignCarFillLogisticsWindow 1", output);
        }

        [Fact]
        public void ShopsAreAddedAndEditedWithTheirNumberAndOwnerLocked()
        {
            // The same list reply is used for the first load and queued again before the insert's
            // save, for the list query that follows it.
            const string Shops = "reply sys_shop_query [{`rec_id`:4,`shop_no`:`S4`,`shop_name`:`Old`}]";
            var output = Run(Shops, "open ShopWindow",
                "reply sys_goods_owner_list [{`owner_id`:1,`owner_name`:`O1`},{`owner_id`:2,`owner_name`:`O2`}]",
                "click #btn_add", "set `[field=owner_id]` 1", "set `[field=shop_no]` S9", "set `[field=shop_name]` New", Shops, "click #btn_save",
                "select `#shop_list > tr[rec_id=4]`",
                "reply sys_shop_get {`rec_id`:4,`owner_id`:2,`shop_no`:`S4`,`shop_name`:`Old`}",
                "reply sales_trade_for_shop {`num`:3}",
                "click #btn_modified", "show #shop_info",
                "set `[field=contact]` Ann",
                "reply sys_shop_update {`error`:101,`message`:`Duplicate entry for key 'UK_sys_shop_no'`}",
                "click #btn_save", "click #btn_save");
            Clean(output);
            // Fields that were left untouched are sent as empty strings.
            Assert.Contains("SERVER sys_shop_insert [{\"owner_id\":1,\"shop_no\":\"S9\",\"shop_name\":\"New\",\"contact\":\"\",\"telno\":\"\",\"address\":\"\"}]", output);
            // A shop with trades keeps its name too.
            Assert.Contains(output, l => l.Contains("<input field=\"shop_name\" required=\"\" state=\"disabled\" value=\"Old\">"));
            // The owner select is disabled and shows owner 2 from sys_shop_get.
            Assert.Contains(output, l => l.Contains("<select field=\"owner_id\" src=\"sys_goods_owner_list\" state=\"disabled\" value=\"2\">"));
            // The update's duplicate-key error on the shop number becomes this one alert.
            Assert.Equal(new[] { "ALERT 旺店通WMS: 店铺编号不能重复" }, Alerts(output));
            // Both saves after the edit send the same update with contact Ann; the error reply is
            // queued only once.
            Assert.Equal(2, output.Count(l => l == "SERVER sys_shop_update [{\"shop_id\":4},{\"owner_id\":2,\"shop_no\":\"S4\",\"shop_name\":\"Old\",\"contact\":\"Ann\",\"telno\":\"\",\"address\":\"\"}]"));
            Assert.Equal(2, output.Count(l => l == "CLOSE ShopSettingWindow 1"));
        }

        /// <summary>
        /// Status 10, not printed and allocated: this row passes each check the print button makes
        /// in the refused-print test below.
        /// </summary>
        const string Pick7 = "reply stockout_unsales_print_pick_query [{`rec_id`:7,`picklist_no`:`FJ7`,`pick_id`:7,`picker_id`:3,`status`:10,`picklist_print_status`:0,`pick_allocated`:1,`owner_id`:2,`warehouse_id`:1}]";

        [Fact]
        public void ANonSalesPickListPrintsItsStockoutsWithItsPicker()
        {
            var output = Run(Pick7, "open StockOutUnsalesPickQueryWindow",
                "select `#picking_unsales_print_list > tr[rec_id=7]`",
                "click #btn_print_unsales_picklist",
                "reply cfg_print_template_picklist [{`rec_id`:4,`title`:`Pick`}]",
                "set #template_list 4", "set #printer_list Printer",
                "reply stock_unsales_picking_list_detail [{`stockout_id`:11},{`stockout_id`:12}]",
                Template("cfg_print_template_get", "picklist_no", "picker_id"),
                "reply stockout_order_detail_sales_new_picklist [{`picklist_no`:`P1`,`print_batch_no`:`B1`,`num`:2,`spec_no`:`S1`}]",
                "click #btn_print");
            Clean(output);
            // The print log brackets the print: its last argument is 0 before the print and 1
            // after it.
            Assert.Contains("SERVER stock_pick_log_print [\"7\",4,0]", output);
            // The two stockout ids from the list detail reply are joined as "11,12".
            Assert.Contains("SERVER stockout_order_detail_sales_new_picklist [\"11,12\",0,false,0]", output);
            // picklist_no comes from the sales picklist reply (P1), and picker_id comes from the
            // list row (3).
            Assert.Contains("PRINT Printer page 1: picklist_no: P1 picker_id: 3", output);
            Assert.Contains("SERVER stockout_order_printed [\"11,12\",8,0,\"【操作页面：非销售分拣单管理】\"]", output);
            Assert.Contains("SERVER stock_pick_log_print [\"7\",4,1]", output);
        }

        [Fact]
        public void ANonSalesPickListTakesARemarkAndIsFinished()
        {
            // Reason 3 is picked by id, but the saved remark is the typed text. Pick7 is queued
            // again for the query after the save.
            var output = Run(Pick7, "open StockOutUnsalesPickQueryWindow",
                "select `#picking_unsales_print_list > tr[rec_id=7]`",
                "reply cfg_oper_reason_get_by_class [{`rec_id`:3,`title`:`易碎`}]",
                "menu #mnu_add_remark", "reply cfg_oper_reason_get_name {`title`:`易碎`}", "set #sel_item 3", "set #pick_remark Fragile", Pick7, "click #btn_save",
                "select `#picking_unsales_print_list > tr[rec_id=7]`", "click #btn_finish");
            Clean(output);
            Assert.Contains("SERVER stockout_unsales_print_pick_add_remark [\"Fragile\",7]", output);
            Assert.Contains("ALERT 仓储管理系统: 添加打印备注成功", output);
            // Finishing sends the selected row's rec_id 7.
            Assert.Contains("SERVER stockout_unsales_print_pick_finish [7]", output);
        }

        [Fact]
        public void SplitOrdersChangeCarrierGetWaybillsAndShip()
        {
            // Pack 21 belongs to stockout 8 on carrier 3 and has no waybill yet.
            var output = Run("reply stockout_split_pack_order_query [{`rec_id`:21,`pack_id`:21,`pack_no`:`X21`,`stockout_id`:8,`logistics_id`:3,`owner_id`:1,`warehouse_id`:1,`src_order_type`:1,`logistics_no`:``}]",
                "reply cfg_logistics_list [{`logistics_id`:3,`logistics_name`:`SF`}]", "open StockSplitOrderWindow",
                "select `#stockout_pack_list > tr[rec_id=21]`",
                "reply stockout_split_pack_order_chg_logistics [{`pack_id`:21,`pack_no`:`X21`,`error`:`已发货`}]",
                "menu `#mnu_set_logistics_id > li[value='3']`", "show #error_list", "close",
                "reply cfg_logistics_get {`bill_type`:2}", "reply sys_ext_cmd {`success`:1,`msg`:`SF100`}",
                "menu #mnu_create_logistics_no", "show #stockout_pack_list",
                "menu #mnu_stockout_consign");
            Clean(output);
            // The carrier change sends the new carrier 3 and the selected pack id as a string.
            Assert.Contains("SERVER stockout_split_pack_order_chg_logistics [3,\"21\"]", output);
            // The reply row that carries an error is listed in the error table.
            Assert.Contains("已发货", HostFixture.Screen(output, "<table id=\"error_list\""));
            // After cfg_logistics_get answers bill_type 2, the waybill is fetched through
            // sys_ext_cmd for carrier 3, stockout 8 and pack X21. The reply's msg, SF100, is the
            // new number.
            Assert.Contains("SERVER sys_ext_cmd [\"logistics\",\"multi_get_waybill\",3,8,\"X21\"]", output);
            // The new number is staged with pack 21 and a trailing 1, and it then shows in the
            // pack list.
            Assert.Contains("SERVER sys_import_tmp [\"[[21,\\\"SF100\\\",1]]\"]", output);
            Assert.Contains("<td field=\"logistics_no\">SF100</td>", HostFixture.Screen(output, "<table id=\"stockout_pack_list\""));
            // Shipping sends the pack's stockout 8.
            Assert.Contains("SERVER stockout_sales_consign [\"8\",0,1]", output);
            Assert.Contains("ALERT 仓储管理系统: 发货完成", output);
        }

        [Fact]
        public void SplitOrderWaybillsTypedByHandAreCheckedThenSaved()
        {
            // Rows 21 and 22 start without waybills. Carrier 3's type 2 pattern wants SF followed
            // by three digits.
            var output = Run("reply stockout_split_simple_query [{`rec_id`:21,`pack_no`:`X21`,`logistics_no`:``},{`rec_id`:22,`pack_no`:`X22`,`logistics_no`:``}]",
                Logistics3, "reply cfg_logistics_setting.logistics_type [{`logistics_id`:3,`logistics_type`:`2`}]",
                "reply dict_logistics_regex [{`id`:2,`regex`:`^SF[0-9]{3}$`}]",
                "open StockSplitOrderWriteLogisticsWindow {`orders`:[21,22],`logistics`:3}",
                "set `#trade_list > tr[rec_id=21] [field=logistics_no]` sf10", "click #btn_save",
                "set `#trade_list > tr[rec_id=21] [field=logistics_no]` sf100", "click #btn_save");
            Clean(output);
            // The order ids from the window argument are staged to load the rows.
            Assert.Contains("SERVER sys_import_tmp [\"[21,22]\"]", output);
            // sf10 has only two digits after the letters, so the first save is refused, with the
            // typed value quoted.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 物流单号“sf10”格式不正确" }, Alerts(output));
            // The second save asks for confirmation because row 22 is still empty, and the
            // scripted answer is yes. sf100 passes even though the pattern is written with
            // upper-case SF.
            Assert.Contains("CONFIRM 有物流单号未填，是否继续保存？ -> yes", output);
            // Both rows are sent, row 22 with an empty waybill.
            Assert.Contains("SERVER sys_import_tmp [\"[[21,\\\"sf100\\\"],[22,\\\"\\\"]]\"]", output);
            Assert.Contains("SERVER stockout_split_pack_order_fill_logistics []", output);
            Assert.Contains("CLOSE StockSplitOrderWriteLogisticsWindow 1", output);
        }

        [Fact]
        public void TheUnpickedSummaryPrintsAShortageSheetOfTheGoodsLeft()
        {
            // spec_detail holds spec 12 with 2 unpicked, and stockout_map holds stockout 8 with no
            // fields.
            var args = new Dictionary<string, object>
            {
                { "picklist_no", "FJ1" }, { "pick_id", 3 },
                { "spec_detail", new Dictionary<string, object> { { "12", 2 } } },
                { "stockout_map", new Dictionary<long, Dictionary<string, object>> { { 8, new Dictionary<string, object>() } } },
            };
            var output = RunWith("StockoutSalesSortUnpickWindow", args,
                "reply cfg_print_template_by_type [{`rec_id`:4,`title`:`Shortage`}]",
                "click #btn_print_unpick", "set #template_list 4", "set #printer_list Printer",
                Template("cfg_print_template_get", "pick_id", "goods_count"),
                "reply stockout_shortage_print_detail [{`spec_no`:`S12`,`num`:2}]",
                "click #btn_print",
                "click #btn_ok");
            Clean(output);
            // The unpick is recorded for picklist FJ1.
            Assert.Contains("SERVER stockout_sales_sort_unpick [\"FJ1\"]", output);
            // Spec 12 is staged with its count 2, sent as 2.0.
            Assert.Contains("SERVER sys_import_tmp [\"[[\\\"12\\\",2.0]]\"]", output);
            Assert.Contains("SERVER stockout_shortage_print_detail [3,3,2]", output);
            // pick_id prints as 3 from the arguments, and goods_count prints as 2.
            Assert.Contains("PRINT Printer page 1: pick_id: 3 goods_count: 2", output);
            Assert.Contains("CLOSE StockoutSalesSortUnpickWindow 1", output);
        }
        /// <summary>
        /// Two replies in one constant, split by the newline. The first is a line of three S51 with
        /// none packed; the second is the order, with waybill SF1 on carrier 3.
        /// </summary>
        const string Order9 = "reply stockout_order_by_sales_for_pack [{`rec_id`:1,`spec_id`:51,`spec_no`:`S51`,`goods_no`:`G5`,`goods_name`:`Tea`,`spec_name`:`Red`,`spec_code`:``,`barcode`:`B1`,`num`:3,`pack_num`:0,`contrast_num`:3}]\n"
            + "reply stockout_order_by_stockout_id {`owner_id`:1,`src_order_no`:`T9`,`logistics_no`:`SF1`,`logistics_id`:3,`status`:55}";

        [Fact]
        public void ScannedGoodsArePackedIntoABoxThatTakesTheOrderWaybill()
        {
            // The first scan of 1 is accepted, leaving 2. The second scan of 5 is more than those
            // 2, so it is refused.
            var output = Run(Order9, "open StockSplitOrderCreateForScanWindow {`stockout_id`:9}",
                "set #edt_barcode B1", "reply goods_barcode_get_by_barcode [{`spec_id`:51,`num`:1,`type`:0,`gross_weight`:0.5}]", "click #btn_barcode",
                "set #edt_barcode B1", "reply goods_barcode_get_by_barcode [{`spec_id`:51,`num`:5,`type`:0}]", "click #btn_barcode",
                "show #txt_result",
                "reply gain_fn_sys_no_value {`name`:`X1`}", "reply stockout_split_pack_confirm {`pack_id`:21}",
                "click #btn_pack", "show #txt_result", "show #stockout_order_detail_list");
            Clean(output);
            // The lookup sends 1, the order's owner_id, and the scanned barcode.
            Assert.Contains("SERVER goods_barcode_get_by_barcode [1,\"B1\"]", output);
            // Five more than the two left: refused, the box keeps one.
            Assert.Contains("<span id=\"txt_result\">该货品扫描数量过多</span>", output);
            // The box line is staged with num 1 for spec 51, the accepted scan.
            Assert.Contains(output, l => l.StartsWith("SERVER sys_import_tmp [\"[[0,") && l.Contains("03-num:0001-1;07-spec_id:0002-51"));
            // The first box takes the order's own waybill.
            Assert.Contains("SERVER stockout_split_pack_confirm [9,\"07-pack_no:0002-X1;12-logistics_id:0001-3;06-remark:0000-;12-logistics_no:0003-SF1\"]", output);
            Assert.Contains("<span id=\"txt_result\">X1装箱成功</span>", output);
            // The order line now shows 1 packed and 2 left to contrast, since 3 - 1 = 2.
            Assert.Contains("<td field=\"pack_num\">1</td><td field=\"contrast_num\">2</td>", HostFixture.Screen(output, "<table id=\"stockout_order_detail_list\""));
        }
        [Fact]
        public void FastPackingLoadsTheOrderChecksTheScanAndPacksTheBox()
        {
            // Queued twice, once for each pack-list query after the confirm.
            const string Packs = "reply stockout_split_pack_order_by_stockout_id [{`rec_id`:21,`pack_id`:21,`pack_no`:`X1`,`logistics_no`:`SF1`}]";
            var output = Run("open StockSplitOrderFasterCreateWindow",
                "set #edt_scan_no T9",
                "reply stockout_sales_trade_get {`stockout_id`:9,`logistics_id`:3,`logistics_no`:`SF1`,`owner_id`:1,`warehouse_id`:1,`status`:55,`logistics_type`:4,`trade_num`:1,`freeze_reason`:0}",
                "reply stockout_order_detail_get3 [{`rec_id`:1,`spec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`,`num`:2,`check_num`:0,`scan_num`:0,`unit_ratio`:0}]",
                "reply stockout_wholesale_box_count {`box_num`:0}",
                "click #btn_input_scan_no",
                "set #edt_barcode B1", "reply goods_barcode_get_by_barcode [{`spec_id`:51,`num`:1,`type`:0,`gross_weight`:0.5}]", "click #btn_barcode",
                "set #edt_barcode B1", "reply goods_barcode_get_by_barcode [{`spec_id`:51,`num`:1,`type`:0,`gross_weight`:0.5}]", "click #btn_barcode",
                "set #edt_barcode B1", "reply goods_barcode_get_by_barcode [{`spec_id`:51,`num`:1,`type`:0,`gross_weight`:0.5}]", "click #btn_barcode",
                "show #txt_result",
                "reply gain_fn_sys_no_value {`name`:`X1`}",
                "reply goods_spec_get2 [{`spec_id`:51,`goods_id`:5,`spec_no`:`S51`,`goods_no`:`G5`,`goods_name`:`Tea`,`spec_name`:`Red`,`spec_code`:``,`remark`:``}]",
                "reply stockout_split_pack_confirm {`pack_id`:21}", Packs, Packs,
                "click #btn_pack", "show #txt_result");
            Clean(output);
            Assert.Contains("SERVER stockout_sales_trade_get [\"T9\"]", output);
            Assert.Contains("SERVER stockout_order_detail_get3 [9]", output);
            Assert.Contains("SERVER goods_barcode_get_by_barcode [1,\"B1\"]", output);
            // Two of two checked: a third is refused.
            Assert.Contains("<span id=\"txt_result\" style=\"color: red\">校验量超过货品实际数量，请检查!</span>", output);
            // The staged box line has num 2, the two accepted scans, with the goods fields from
            // goods_spec_get2 in the length-prefixed form.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"07-spec_id:0002-51;08-goods_id:0001-5;07-spec_no:0003-S51;08-goods_no:0002-G5;10-goods_name:0003-Tea;09-spec_name:0003-Red;09-spec_code:0000-;06-remark:0000-;03-num:0001-2\\\",0]]\"]", output);
            Assert.Contains("SERVER stockout_split_pack_confirm [9,\"07-pack_no:0002-X1;12-logistics_id:0001-3;06-remark:0000-;12-logistics_no:0003-SF1\"]", output);
            // With the order's line fully checked, the pack is reported as the last box.
            Assert.Contains("<span id=\"txt_result\" style=\"color: blue\">最后一箱装入成功</span>", output);
        }
        [Fact]
        public void WaybillRulesStepTheCheckDigitNumberOrTheDigitsByTheIncrement()
        {
            // Carrier 4 maps to logistics type 3.
            var output = Run("reply consign_car_manage_query [{`rec_id`:5,`car_no`:`C5`,`warehouse_id`:1,`logistics_id`:4}]",
                "open ConsignCarManageWindow", "select `#consign_car_manage_list > tr[rec_id=5]`",
                "reply consign_car_simple_query [{`rec_id`:5,`car_no`:`C5`,`logistics_no`:``},{`rec_id`:6,`car_no`:`C6`,`logistics_no`:``},{`rec_id`:7,`car_no`:`C7`,`logistics_no`:``}]",
                "reply cfg_logistics_setting.logistics_type [{`logistics_id`:4,`logistics_type`:`3`}]",
                "reply cfg_logistics_setting.bill_type [{`logistics_id`:4,`bill_type`:`0`}]",
                "menu #mnu_fill_logistics", "show #rule",
                "set `#car_list > tr[rec_id=5] [field=logistics_no]` EA123456765CN",
                "focus `#car_list > tr[rec_id=6] [field=logistics_no]`", "click #btn_fill", "show #car_list",
                "set #rule 1", "set #auto_inc_val 5",
                "set `#car_list > tr[rec_id=5] [field=logistics_no]` SF0099X", "click #btn_fill", "show #car_list",
                // The check-digit rule takes 13 characters only.
                "set #rule 2", "click #btn_fill");
            Clean(output);
            // Logistics type 3 fills by the check-digit rule (2).
            Assert.Contains("<option value=\"2\" state=\"current checked\">", HostFixture.Screen(output, "<select id=\"rule\""));
            // Two car_list screens: the first from the check-digit fill, the second from the
            // increment fill.
            var screens = output.Where(l => l.StartsWith("<table id=\"car_list\"")).ToArray();
            // The eight-digit serial 12345676 steps to 12345677 and then 12345678, and each gets
            // its check digit worked out again (1 and 5). The seed's own check digit is not
            // carried on.
            Assert.Contains("value=\"EA123456771CN\"", screens[0]);
            Assert.Contains("value=\"EA123456785CN\"", screens[0]);
            // Rule 1 adds auto_inc_val 5 to the digit run 0099, keeping its four-digit width and
            // the letters around it: 0104 for car 6 and 0109 for car 7.
            Assert.Contains("value=\"SF0104X\"", screens[1]);
            Assert.Contains("value=\"SF0109X\"", screens[1]);
            // SF0099X has seven characters, so the check-digit fill refuses it. This is the only
            // alert, since the first two fills pass.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 单号格式不正确" }, Alerts(output));
        }

        [Fact]
        public void PrintedOrUnallocatedNonSalesPickListsAreNotPrintedAndCancelledOnesNotReprinted()
        {
            // Row 7 is already printed, and the first click has no row selected.
            var output = Run("reply stockout_unsales_print_pick_query [{`rec_id`:7,`pick_id`:7,`picklist_print_status`:1,`pick_allocated`:1,`status`:10}]",
                "open StockOutUnsalesPickQueryWindow", "click #btn_print_unsales_picklist",
                "select `#picking_unsales_print_list > tr[rec_id=7]`", "click #btn_print_unsales_picklist",
                "reply stockout_unsales_print_pick_query [{`rec_id`:8,`pick_id`:8,`picklist_print_status`:0,`pick_allocated`:0,`status`:5}]",
                "click #btn_search", "select `#picking_unsales_print_list > tr[rec_id=8]`",
                "click #btn_print_unsales_picklist", "click #btn_print_pick_again");
            Clean(output);
            // The alerts follow the clicks: nothing selected, row 7 printed, row 8 unallocated,
            // and then row 8's reprint refused with status 5.
            Assert.Equal(new[] {
                "ALERT 仓储管理系统: 请选择要打印的分拣单",
                "ALERT 仓储管理系统: 选中的分拣单中包含已打印分拣单的的出库单",
                "ALERT 仓储管理系统: 选中的分拣单中包含货位分配状态是未分配状态的单子",
                "ALERT 仓储管理系统: 选中的分拣单中包含已取消的分拣单" }, Alerts(output));
            // None of the refused prints logs a print.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stock_pick_log_print"));
        }
        [Fact]
        public void ABoxWhosePrintInformationFailsGetsNoWaybillPrinted()
        {
            // Pack 21 has waybill SF1 and has not been printed.
            var output = Run(Order9,
                "reply stockout_split_pack_order_by_stockout_id [{`rec_id`:21,`pack_id`:21,`pack_no`:`X1`,`logistics_no`:`SF1`,`logistics_id`:3,`logistics_print_status`:0,`owner_id`:1,`warehouse_id`:1}]",
                "open StockSplitOrderCreateForScanWindow {`stockout_id`:9}",
                "select `#stock_pack_list > tr[rec_id=21]`",
                "reply stockout_split_pack_order_check_print_info [{`pack_id`:21,`pack_no`:`X1`,`error`:`收件人地址为空`}]",
                "click #btn_print_pack_logistics", "show #error_list", "close");
            Clean(output);
            // The print check sends the selected pack id as a string.
            Assert.Contains("SERVER stockout_split_pack_order_check_print_info [\"21\"]", output);
            Assert.Contains("收件人地址为空", HostFixture.Screen(output, "<table id=\"error_list\""));
            // A failed check stops before the print setting window opens or anything prints.
            Assert.DoesNotContain(output, l => l.StartsWith("OPEN StockSalesPrintSettingWindow") || l.StartsWith("PRINT"));
        }
    }
}
