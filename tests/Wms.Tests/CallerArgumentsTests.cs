/*
 * Each test drives one or more screens through the scripted host: Fresh takes the steps in order
 * (open a window, queue a server reply, click, set, select, answer a file dialog, close) and
 * returns the output lines. The assertions then check those lines: SERVER lines with the exact
 * arguments a screen sent, OPEN, CLOSE and EXPORT lines, and rendered markup picked out with
 * Screen. A reply is always queued before the step whose server call it answers. The saved field
 * strings follow one pattern, for example 08-owner_id:0001-2, where 08 is the length of owner_id
 * and 0001 the length of the value 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Callers and callees that now meet: each screen run with its caller's argument and rows.
    /// </summary>
    [Collection("host")]
    public class CallerArgumentsTests
    {
        /// <summary>
        /// The export runs from the list screen: the first click opens the flow, the file step
        /// answers the save dialog with the temporary path, and the second click writes the detail
        /// rows returned by stock_transfer_detail_export.
        /// </summary>
        [Fact]
        public void TheTransferListExportsTheListedTransferDetails()
        {
            // A fresh GUID in the name keeps parallel or repeated runs from reading each other's
            // file; the test deletes it at the end.
            var file = Path.Combine(Path.GetTempPath(), "transfer-detail-" + Guid.NewGuid().ToString("N") + ".csv");
            var output = Fresh("open StockTransferQueryWindow",
                "reply stock_transfer_detail_export [{`rec_id`:1,`transfer_no`:`DB8`,`spec_no`:`S7`,`goods_name`:`Cup`,`num`:3}]",
                "click #btn_export", "file " + file, "click #btn_export", "close", "close");
            Clean(output, "NO VIEW", "NO WINDOW");
            // The trailing 1 is the count of exported rows, matching the single row in the queued
            // reply.
            Assert.Contains("EXPORT " + file + " 1", output);
            // The header is followed by one row whose columns come from transfer_no, spec_no,
            // goods_name and num of the reply, in that order.
            Assert.Equal(new[] { "调拨单号,商家编码,货品名称,数量", "DB8,S7,Cup,3" }, File.ReadAllLines(file));
            File.Delete(file);
        }

        [Fact]
        public void TheTradeListOpensTheGoodsSummary()
        {
            var output = Fresh("open TradeQueryWindow",
                "reply sales_trade_lack_query [{`rec_id`:1,`spec_no`:`S51`,`lack_num`:3}]",
                "click #btn_goods_sum", "close", "close");
            Clean(output, "NO VIEW", "NO WINDOW");
            Assert.Contains("OPEN GoodsGatherWindow", output);
            // The goods summary window queries the lack list with an empty string as its only
            // argument.
            Assert.Contains("SERVER sales_trade_lack_query [\"\"]", output);
        }

        [Fact]
        public void DoubleClickInTheTradeErrorListSearchesThatTrade()
        {
            // The trade list must hold row 102 before the check, so its query reply comes ahead of
            // opening TradeMgrWindow.
            var output = Fresh("reply sales_trade_query [{`rec_id`:102,`trade_no`:`T102`,`warehouse_id`:2}]",
                "open TradeMgrWindow", "select #trade_list>tr[rec_id=102]",
                "reply sales_trade_check [{`rec_id`:102,`trade_no`:`T102`,`error`:`stock short`}]",
                "click #btn_check", "dblclick #error_list > tr[rec_id=102]", "close", "close");
            Clean(output, "NO VIEW");
            // The double click on the error row searches by trade number: 0004-T102 is the
            // four-character value T102.
            Assert.Contains(output, l => l.StartsWith("SERVER sales_trade_query [") && l.Contains("trade_no:0004-T102"));
        }

        [Fact]
        public void TheSourcePositionPickedForAMoveOrderRowIsShownAndSaved()
        {
            // Row 9 of the move order belongs to spec 7, which matches the first entry of the
            // window argument [[7,3,0]].
            var output = Fresh("reply stock_zone_query_new_query [{`rec_id`:9,`spec_no`:`S7`,`owner_id`:2,`warehouse_id`:1,`spec_id`:7,`defect`:0,`batch_id`:``,`expire_date`:`0000-00-00 00:00:00`,`stock_num`:0,`max_stock`:0,`from_stock_num`:0,`from_pre_num`:0,`to_position`:8}]",
                "open StockZoneQueryNewOrderWindow [[7,3,0]]",
                "reply stock_spec_select_mode_expire [{`rec_id`:70,`spec_no`:`S7`,`position_id`:4,`position_no`:`A1`,`batch_id`:2,`batch_no`:`B2`,`expire_date`:`2027-01-01`,`stock_num`:120,`reserve_num`:20}]",
                "click #btn_sel_pos", "dblclick #goods_list > tr[rec_id=70]", "show #goods_list",
                "set \"#goods_list > tr[rec_id=9] [field=num]\" 5",
                "reply stock_zone_query_new_order {`code`:0}", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // Screen returns the rendered goods table so its cells can be checked after the
            // position is picked.
            var goods = HostFixture.Screen(output, "<table id=\"goods_list\"");
            Assert.Contains("<span field=\"from_position_no\">A1</span>", goods);
            // The shown stock is the picked position's available amount: stock_num 120 minus
            // reserve_num 20 gives 100, printed with four decimals.
            Assert.Contains("<td field=\"stock_num\">100.0000</td>", goods);
            // The saved row starts with spec 7 and carries the picked position_id 4 as
            // from_position, a one-character value.
            Assert.Contains(output, l => l.StartsWith("SERVER sys_import_tmp [\"[[7,") && l.Contains("from_position:0001-4"));
            Assert.Contains("CLOSE StockZoneQueryNewOrderWindow 1", output);
        }

        [Fact]
        public void DoubleClickOpensTheOtherStockInOrderAndRefreshesItsRow()
        {
            // Three replies answer, in order, the load of order 4, the save, and the reload that
            // refreshes the list row with status 30.
            var output = Fresh("reply stock_other_in_order_query [{`rec_id`:4,`other_in_sys_no`:`QT4`,`status`:20}]",
                "open OtherStockinQueryWindow",
                "reply stock_other_in_order_get {`rec_id`:4,`status`:20,`owner_id`:2,`warehouse_id`:1,`goods_count`:0}",
                "reply stock_other_in_order_update {`affected_rows`:1}",
                "reply stock_other_in_order_get {`rec_id`:4,`other_in_sys_no`:`QT4`,`status`:30}",
                "dblclick #otherin_order_list > tr[rec_id=4]", "click #btn_save", "show #otherin_order_list", "close");
            Clean(output, "NO VIEW");
            // Owner 2 and warehouse 1 come from the loaded order; other_in_no and remark were left
            // empty, so their lengths are 0000.
            Assert.Contains("SERVER stock_other_in_order_update [4,\"08-owner_id:0001-2;12-warehouse_id:0001-1;11-other_in_no:0000-;06-remark:0000-\",0]", output);
            Assert.Contains("CLOSE OtherStockinNewWindow 1", output);
            // After the edit window closes, the list row shows the reloaded status 30 rather than
            // the original 20.
            Assert.Contains("<td field=\"status\">30</td>", HostFixture.Screen(output, "<table id=\"otherin_order_list\""));
        }

        [Fact]
        public void RefusedPurchaseReturnsAreListed()
        {
            // Delivering row 6 gets back a row with an error field, which the screen lists in an
            // error dialog.
            var output = Fresh("reply purchase_return_query [{`rec_id`:6,`return_no`:`TH6`,`status`:20}]",
                "open PurchaseReturnQueryWindow", "select #purchase_return_list>tr[rec_id=6]",
                "reply purchase_return_deliver [{`rec_id`:6,`return_no`:`TH6`,`error`:`locked`}]",
                "click #btn_deliver", "show #error_list", "close", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("TITLE 采购单递交", output);
            // The error text from the reply must appear in the error table.
            Assert.Contains("locked", HostFixture.Screen(output, "<table id=\"error_list\""));
        }

        [Fact]
        public void TheWaybillSyncSendsTheWaybillNumberAsText()
        {
            // Row 71 carries stockout_id 9 and logistics_type 5, which lead the row sent to
            // sys_import_tmp.
            var output = Fresh("reply stock_logistics_sync_query [{`rec_id`:71,`stockout_no`:`CK1`,`logistics_no`:`SF1234567890`,`bill_type`:1,`logistics_type`:5,`stockout_id`:9}]",
                "open StockSynLogisticsWindow", "select #trade_list > tr[rec_id=71]", "menu #mnu_li_set_sync_ok", "close");
            Clean(output, "NO VIEW");
            // The waybill number is sent as a quoted string inside the nested JSON, followed by
            // the call that marks the sync done.
            Assert.Contains("SERVER sys_import_tmp [\"[[9,5,\\\"SF1234567890\\\"]]\"]", output);
            Assert.Contains("SERVER stockout_logistics_setsync_succ []", output);
        }

        [Fact]
        public void PdaPrintSettingsKeepTheSendBillAndShopTagChoices()
        {
            // The first pass ticks both boxes and saves; the window is reopened to see that they
            // stay ticked, then both are unticked and saved again.
            var output = Fresh("open PdaPrintSettingWindow {`port_id`:1,`unique_code`:2}",
                "check #print_sendbill on", "check #print_shoptag on", "set #port 9100", "click #btn_save",
                "open PdaPrintSettingWindow {`port_id`:1,`unique_code`:2}", "show #print_sendbill", "show #print_shoptag",
                "check #print_sendbill off", "check #print_shoptag off", "set #port 9100", "click #btn_save");
            Clean(output, "NO VIEW");
            // The first rendered checkbox lines come from the show steps after the reopen, before
            // the boxes are cleared.
            Assert.Contains("checked", output.First(l => l.StartsWith("<input type=\"checkbox\" id=\"print_sendbill\"")));
            Assert.Contains("checked", output.First(l => l.StartsWith("<input type=\"checkbox\" id=\"print_shoptag\"")));
            // After the second save the stored setting is false, so the untick reached the
            // configuration.
            Assert.False(RaldeRix.Model.LDB.Cfg.Get("pda_print_sendbill", false));
        }
        [Fact]
        public void StockInOpensForTheSourceOrderOfAQualityCheckOrAnArrival()
        {
            // The quality check has src_order_type 2 and src_order_id 3, so the stock-in is built
            // from purchase order 3.
            var output = Fresh("reply quality_order_query [{`rec_id`:21,`quality_no`:`ZJ21`,`status`:40}]",
                "open QualityQueryWindow", "select #quality_order_list>tr[rec_id=21]",
                "reply quality_order_get {`quality_id`:21,`src_order_type`:2,`src_order_id`:3,`src_order_no`:`CG3`,`src_oms_no`:`P3`,`status`:40,`owner_id`:1,`warehouse_id`:2}",
                "reply stockin_order_by_purchase [{`rec_id`:0,`spec_no`:`S1`,`num`:5,`spec_id`:51,`src_order_detail_id`:9}]",
                "reply stockin_order_insert {`stockin_id`:15,`code`:0}",
                "reply stockin_order_get_by_stockin_id {`stockin_id`:15,`src_order_type`:2,`status`:20,`owner_id`:1,`warehouse_id`:2,`src_order_id`:3,`goods_count`:5}",
                "menu #mnu_quality_stockin", "click #btn_save", "close",
                "reply stockin_arrival_query [{`rec_id`:8,`arrival_no`:`DH8`,`status`:40}]",
                "open StockInArrivalQueryWindow", "select #stockin_arrival_list>tr[rec_id=8]",
                "reply stockin_arrival_get {`arrival_id`:8,`src_order_type`:7,`src_order_id`:4,`src_order_no`:`QT4`,`status`:40,`owner_id`:1,`warehouse_id`:2}",
                "reply stockin_order_by_other_in [{`rec_id`:0,`spec_no`:`S1`,`num`:5,`spec_id`:51}]",
                "reply stockin_order_insert {`stockin_id`:16,`code`:0}",
                "menu #mnu_stockin_order", "click #btn_submit", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER quality_order_get [21]", output);
            Assert.Contains("SERVER stockin_order_by_purchase [3]", output);
            // Each detail row goes through sys_import_tmp with rec_id 0 and keeps its spec_id 51,
            // the source type 2 and the source detail 9.
            Assert.Contains(output, l => l.StartsWith("SERVER sys_import_tmp [\"[[0,\\\"07-spec_no:0002-S1;") && l.Contains("07-spec_id:0002-51;14-src_order_type:0001-2;19-src_order_detail_id:0001-9"));
            // The first stock-in is saved with the button whose final insert argument is false;
            // src_oms_no P3 and order number CG3 come from the quality check.
            Assert.Contains("SERVER stockin_order_insert [\"14-src_order_type:0001-2;12-src_order_no:0003-CG3;12-src_order_id:0001-3;08-owner_id:0001-1;12-warehouse_id:0001-2;10-src_oms_no:0002-P3;12-logistics_id:0000-;12-logistics_no:0000-;08-post_fee:0000-;09-other_fee:0000-;06-remark:0000-\",false]", output);
            // The arrival list passes the chosen arrival; the order goes with its source order.
            Assert.Contains("SERVER stockin_arrival_get [8]", output);
            Assert.Contains("SERVER stockin_order_by_other_in [4]", output);
            // The arrival's source type 7 and order 4 lead to other-in rows, and its submit ends
            // the insert with true.
            Assert.Contains(output, l => l.StartsWith("SERVER stockin_order_insert [\"14-src_order_type:0001-7;12-src_order_no:0003-QT4;12-src_order_id:0001-4;") && l.EndsWith(",true]"));
            // Both stock-in windows must close with result 1, one for each source screen.
            Assert.Equal(2, output.Count(l => l == "CLOSE StockInNewWindow 1"));
            // The arrival list queries twice, once on open and once after the stock-in closes.
            Assert.Equal(2, output.Count(l => l == "SERVER stockin_arrival_query [\"\"]"));
        }

        [Fact]
        public void QualityChecksAndArrivalsSaveTheirSourceOrderAndArrival()
        {
            // Type 2 takes its source from the arrival picked by double click, whose detail row
            // and spec details are queued before that pick.
            var output = Fresh("open QualityNewWindow", "set #stock_in_type 2",
                "reply stockin_arrival_query [{`rec_id`:8,`arrival_no`:`DH8`,`src_order_no`:`CG3`,`owner_id`:1,`warehouse_id`:2,`src_order_id`:3}]",
                "click #btn_arrival_order",
                "reply stockin_arrival_detail_get [{`rec_id`:0,`spec_id`:51,`num`:5,`stockin_num`:1,`remark`:``}]",
                "reply goods_spec_quality_select {`spec_id`:51,`spec_no`:`S1`,`goods_name`:`Tea`,`expect_num`:0}",
                "dblclick #stockin_arrival_list>tr[rec_id=8]",
                "set \"#goods_list>tr[data-spec_id=51] [field=qualified_num]\" 4",
                "reply quality_order_insert {`quality_id`:22,`code`:0}",
                "reply quality_order_get {`quality_id`:22,`src_order_type`:2,`status`:20,`owner_id`:1,`warehouse_id`:2,`src_order_id`:3,`qualified_count`:4,`disqualified_count`:0}",
                "click #btn_save", "close",
                "open StockInArrivalNewWindow", "set #stock_in_type 2",
                "reply purchase_order_query [{`rec_id`:3,`purchase_sys_no`:`CG3`,`purchase_no`:`P3`,`owner_id`:1,`warehouse_id`:2,`provider_name`:`Acme`,`remark`:``,`modified`:``}]",
                "click #btn_select_order",
                "reply stockin_arrival_by_purchase [{`rec_id`:0,`spec_no`:`S1`,`num`:5,`spec_id`:51,`price`:2}]",
                "dblclick #purchase_order_list>tr[rec_id=3]",
                "reply stockin_arrival_order_insert {`arrival_id`:31,`code`:0}",
                "reply stockin_arrival_get {`arrival_id`:31,`src_order_type`:2,`status`:20,`owner_id`:1,`origin_owner_id`:0,`warehouse_id`:2,`goods_count`:5}",
                "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // The quality number is empty, and the arrival DH8 with id 8 is saved beside the
            // purchase order CG3 it came from.
            Assert.Contains(output, l => l.StartsWith("SERVER quality_order_insert [\"10-quality_no:0000-;14-src_order_type:0001-2;12-src_order_no:0003-CG3;12-src_order_id:0001-3;10-arrival_no:0003-DH8;10-arrival_id:0001-8;"));
            // The arrival saved from purchase order 3 carries source type 2, number CG3 and id 3.
            Assert.Contains(output, l => l.StartsWith("SERVER stockin_arrival_order_insert [\"14-src_order_type:0001-2;12-src_order_no:0003-CG3;12-src_order_id:0001-3;"));
        }
        [Fact]
        public void ScannedReturnGoodsFillTheReturnUpToItsActualNumberAndAreSavedWithTheirDefect()
        {
            // The return found by waybill SF100 has num 1 against actual_num 2, so it can take one
            // more scanned piece.
            var output = Fresh("open SmartRefundStockinWindow", "set #owner_list 1", "set #warehouse_list 2",
                "set #search_type 1", "set #search_value SF100",
                "reply smart_refund_detail_query [{`refund_id`:61,`spec_id`:51,`spec_no`:`S1`,`goods_name`:`Tea`,`defect`:0,`num`:1,`actual_num`:2,`logistics_no`:`SF100`}]",
                "click #btn_search",
                "reply goods_barcode_get_by_barcode {`$keep`:true,`spec_id`:51,`num`:1}",
                "set #search_value 69021", "click #btn_search",
                "reply goods_spec_smart_refund_select {`spec_id`:51,`spec_no`:`S1`,`goods_name`:`Tea`,`defect`:0}",
                "set #search_value 69021", "click #btn_search",
                "reply smart_refund_stockin_create {`code`:0,`message`:``}",
                "click #btn_save_refund_goods", "close");
            Clean(output, "NO VIEW");
            // The return's row takes the first scan (2 of its 2); the next goes to a row of its own.
            Assert.Contains("SERVER goods_spec_smart_refund_select [51,false]", output);
            // The first scan raises the return row from 1 to 2, reaching actual_num 2; the second
            // scan adds a separate row with num 1, an empty actual_num and refund_id 0.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"07-spec_no:0002-S1;10-goods_name:0003-Tea;06-defect:0001-0;03-num:0001-2;10-actual_num:0001-2;13-position_name:0000-;07-spec_id:0002-51;09-refund_id:0002-61\\\",0],[0,\\\"07-spec_no:0002-S1;10-goods_name:0003-Tea;06-defect:0001-0;03-num:0001-1;10-actual_num:0000-;13-position_name:0000-;07-spec_id:0002-51;09-refund_id:0001-0\\\",0]]\"]", output);
        }
        [Fact]
        public void ATypedNumberInAStockInFeeFormulaIsSaved()
        {
            // The policy starts with formula goods_count; the clear button empties it before
            // pieces are clicked in again.
            var output = Fresh("reply owner_stockin_query [{`rec_id`:3,`policy_name`:`P3`,`formula`:`goods_count`}]",
                "open StockinOwnerPolicyWindow",
                "reply owner_stockin_policy_get {`policy_id`:3,`policy_name`:`P3`,`owner_id`:1,`warehouse_id`:2,`order_type`:2,`formula`:`goods_count`}",
                "dblclick #stockin_policy_list>tr[rec_id=3]", "click #btn_clear",
                "click \"#elements div[v=goods_count]\"", "click \"#elements div[v='*']\"", "click \"#elements div[v=num]\"",
                "show #container", "set \"#container div[v=num]\" 1.5", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // The number piece is itself the edit whose value the formula takes.
            Assert.Contains("<div v=\"*\" sp=\"\">*</div><div v=\"num\">0</div>", output.First(l => l.StartsWith("<div id=\"container\"")));
            // The saved formula is rebuilt from the pieces with their spacing: " goods_count  *
            // 1.5" has 19 characters, hence 0019.
            Assert.Contains("SERVER owner_stockin_policy_edit [\"11-policy_name:0002-P3;08-owner_id:0001-1;12-warehouse_id:0001-2;10-order_type:0001-2;09-policy_id:0001-3;07-formula:0019- goods_count  * 1.5\"]", output);
        }

        [Fact]
        public void ImportedGoodsOfAnOtherStockOutAreListedWithTheirQuantities()
        {
            // The CSV holds a header and one data row, spec code S7 with quantity 2.
            var file = Path.Combine(Path.GetTempPath(), "wms-import-" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllText(file, "商家编码,数量\nS7,2\n");
            var output = Fresh("open OtherStockoutNewWindow", "file " + file, "reply owner_goodslist_for_add {`affected_rows`:1}",
                "reply stockout_new_get_import_specids [{`spec_id`:7,`num`:2,`remark`:`r`}]",
                "reply stock_spec_select_mode_multi [{`spec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`,`batch_id`:0,`expire_date`:``,`defect`:0,`unit_ratio`:1,`num`:2}]",
                "click `[import_code=owner_goodslist_for_add] button`", "show #goods_list", "close");
            Clean(output);
            // The import sends spec 7 with its quantity as a decimal, 2.0.
            Assert.Contains("SERVER sys_import_tmp [\"[[7,2.0]]\"]", output);
            // The listed row shows quantity 2 in an editable number field.
            Assert.Contains("<edit field=\"num\" filter=\"number\" value=\"2\"></edit>", Screen(output, "<table id=\"goods_list\""));
        }

        [Fact]
        public void AreasPickedForALogisticsFeeShowTheirProvinceAndAreSaved()
        {
            // Ticking two cities of province 33 without the province itself, then saving, fills
            // the area column; the policy is then named and saved.
            var output = Fresh("open LogisticsOwnerDetailWindow {`policy_id`:0}", "click \"#policy_detail .fee_edit\"",
                "check \"#area_tree option[value='3301']\" on", "check \"#area_tree option[value='3303']\" on", "click #btn_save",
                "show \"#policy_detail .area\"", "set [field=policy_name] P1", "reply owner_logistics_policy_insert {`policy_id`:4}", "click #btn_save");
            Clean(output);
            // Two cities ticked alone: their province is incomplete, and they are saved with it.
            Assert.Contains("<span class=\"area\">浙江省(杭州市,温州市)</span>", output);
            // Each city is saved as its own row under province 33 with is_all_check 0.
            Assert.Contains("SERVER sys_import_tmp [\"[[-1,\\\"11-province_id:0002-33;07-city_id:0004-3301;08-province:0003-浙江省;04-city:0003-杭州市;12-is_all_check:0001-0\\\",0],"
                + "[-1,\\\"11-province_id:0002-33;07-city_id:0004-3303;08-province:0003-浙江省;04-city:0003-温州市;12-is_all_check:0001-0\\\",0]]\"]", output);
            // The province ticked: all its cities are, and it is shown by its name alone.
            output = Fresh("open LogisticsOwnerDetailWindow {`policy_id`:0}", "click \"#policy_detail .fee_edit\"",
                "check \"#area_tree option[value='33']\" on", "click #btn_save", "show \"#policy_detail .area\"", "close");
            // Ticking province 33 ticks all its cities, and the area shows only the province name.
            Assert.Contains("<span class=\"area\">浙江省</span>", output);
        }
    }
}
