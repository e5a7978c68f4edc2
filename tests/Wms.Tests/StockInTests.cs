/*
 * Drives the stock-in windows through text scripts run on the shared "host" collection fixture,
 * then checks the lines those runs emit. A script queues server answers with reply lines before
 * the open, click, set, select, menu or close step that makes the call, so the order of script
 * lines matters. The output records server calls as SERVER lines with their arguments, along with
 * ALERT, CONFIRM, TITLE, OPEN, CLOSE and EXPORT lines. Screen picks out a rendered table, input or
 * span. Filters and rows travel as length-prefixed pairs: 07-spec_no:0002-S1 is a seven-character
 * key with a two-character value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Stock-in: stock-in, purchase, purchase-return, other stock-in, quality and
    /// arrival lists; the stock-in, arrival, quality and other stock-in editors with their source
    /// order pickers; pre-entry, batch purchase scanning, smart refund, exports and fee policies.
    /// </summary>
    [Collection("host")]
    public class StockInTests
    {
        // ---- lists ----

        [Fact]
        public void StockInListChecksTheChosenOrderAndListsWhatTheServerRefused()
        {
            // The list reply comes first because opening the window reads the list. The detail
            // reply is used when row 5 is selected. The check reply is a refusal row carrying an
            // error, which makes the window show an error list.
            var output = Lines("reply stockin_order_query [{`rec_id`:5,`stockin_no`:`RK5`,`status`:30,`src_order_id`:9,`flag_id`:0,`note_count`:0}]",
                "open StockInQueryWindow",
                "reply stockin_order_detail_get_by_stockinid [{`rec_id`:1,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:5}]",
                "select #stockin_order_list>tr[rec_id=5]", "show #stockin_order_detail_list",
                "reply stockin_order_check [{`rec_id`:5,`stockin_no`:`RK5`,`error`:`locked`}]",
                "click #btn_check", "close", "close");
            // Each test hands its whole output to Clean with the NO VIEW marker before asserting
            // on single lines.
            Clean(output, "NO VIEW");
            // Selecting row 5 asks for that order's details by its rec_id, and the returned goods
            // row is rendered into the detail table.
            Assert.Contains("SERVER stockin_order_detail_get_by_stockinid [5]", output);
            Assert.Contains("<td field=\"goods_name\">Tea</td>", HostFixture.Screen(output, "<table id=\"stockin_order_detail_list\""));
            // Checking asks for confirmation first. The run answers yes, and the id then goes to
            // the server as a string in a one-element list.
            Assert.Contains("CONFIRM 确定审核入库单吗? -> yes", output);
            Assert.Contains("SERVER stockin_order_check [\"5\"]", output);
            // A reply row that carries an error opens the error list, recognised here by its
            // title.
            Assert.Contains("TITLE 入库单审核错误列表", output);
        }

        [Fact]
        public void PurchaseOrderListSubmitsTheChosenOrderAndRereadsItsRow()
        {
            // The first deliver click comes before any row is selected, so it only alerts. The
            // second click, after row 3 is selected, delivers.
            var output = Lines("reply purchase_order_query [{`rec_id`:3,`purchase_no`:`CG3`,`status`:20,`flag_id`:0,`note_count`:0}]",
                "open PurchaseOrderQueryWindow", "click #btn_deliver",
                "select #purchase_order_list>tr[rec_id=3]",
                "reply purchase_order_cur_select [{`purchase_id`:3,`purchase_no`:`CG3`,`status`:40}]",
                "click #btn_deliver", "show #purchase_order_list", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("ALERT 采购单: 请选择采购单", output);
            // Delivery stages the chosen ids as a JSON array string through sys_import_tmp. The
            // deliver call itself then takes no arguments, so the staging call has to come first.
            Assert.Contains("SERVER sys_import_tmp [\"[3]\"]", output);
            Assert.Contains("SERVER purchase_order_deliver []", output);
            Assert.Contains("ALERT 采购单: 递交成功", output);
            // After delivering, the status cell shows the 40 from the purchase_order_cur_select
            // reply instead of the 20 from the list.
            Assert.Contains("<td field=\"status\">40</td>", HostFixture.Screen(output, "<table id=\"purchase_order_list\""));
        }

        [Fact]
        public void PurchaseReturnListSubmitsTheChosenReturn()
        {
            // Selecting return 6 loads its details by id. As in the purchase order list, the
            // deliver call takes no arguments.
            var output = Lines("reply purchase_return_query [{`rec_id`:6,`return_no`:`TH6`,`status`:20,`flag_id`:0,`note_count`:0}]",
                "open PurchaseReturnQueryWindow", "select #purchase_return_list>tr[rec_id=6]",
                "reply purchase_return_cur_select [{`return_id`:6,`return_no`:`TH6`,`status`:40}]",
                "click #btn_deliver", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER purchase_return_detail_get [6]", output);
            Assert.Contains("SERVER purchase_return_deliver []", output);
            Assert.Contains("ALERT 仓储管理系统: 递交成功", output);
        }

        [Fact]
        public void OtherStockInListChecksAndSubmitsTheChosenOrder()
        {
            // Checking sends the id as a string plus a 0 flag and, with no reply queued for it,
            // reports success. Delivery gets a reply row with an error, which opens the delivery
            // error list.
            var output = Lines("reply stock_other_in_order_query [{`rec_id`:4,`other_in_sys_no`:`QT4`,`status`:20,`flag_id`:0,`note_count`:0}]",
                "open OtherStockinQueryWindow", "select #otherin_order_list>tr[rec_id=4]",
                "click #btn_check",
                "reply other_stockin_order_deliver [{`rec_id`:4,`other_in_no`:`QT4`,`error`:`locked`}]",
                "click #btn_deliver", "close", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stock_other_in_order_check [\"4\",0]", output);
            Assert.Contains("ALERT 速仓WMS: 审核成功", output);
            Assert.Contains("SERVER other_stockin_order_deliver []", output);
            Assert.Contains("TITLE 其他入库单递交", output);
        }

        // ---- editors ----

        [Fact]
        public void StockInFromAPurchaseOrderTakesItsGoodsAndSavesTheOrder()
        {
            // Clicking the order picker before a stock-in type is set only alerts. Type 2 then
            // opens the purchase order picker, and double-clicking row 3 closes it with result 1
            // and loads that order's goods.
            var output = Lines("open StockInNewWindow", "click #btn_select_order", "set #stock_in_type 2",
                "reply purchase_order_query [{`rec_id`:3,`purchase_sys_no`:`CG3`,`purchase_no`:`P3`,`owner_id`:1,`warehouse_id`:2,`provider_name`:`Acme`,`remark`:`r`,`modified`:`2024-01-01`}]",
                "click #btn_select_order",
                "reply stockin_order_by_purchase [{`rec_id`:0,`spec_no`:`S1`,`goods_name`:`Tea`,`expect_num`:5,`num`:5,`spec_id`:51,`src_order_detail_id`:9}]",
                "dblclick #purchase_order_list>tr[rec_id=3]",
                "reply stockin_order_insert {`stockin_id`:15,`code`:0}",
                "reply stockin_order_get_by_stockin_id {`stockin_id`:15,`src_order_type`:2,`status`:20,`owner_id`:1,`warehouse_id`:2,`src_order_id`:3,`goods_count`:5}",
                "click #btn_save", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("ALERT 仓储管理系统: 请先选择入库类型", output);
            // The picker's filter is default_status 40,50: a 14-character key and a 5-character
            // value.
            Assert.Contains("SERVER purchase_order_query [\"14-default_status:0005-40,50\"]", output);
            Assert.Contains("CLOSE PurchaseOrderSelectWindow 1", output);
            Assert.Contains("SERVER stockin_order_by_purchase [3]", output);
            // Goods rows are staged through sys_import_tmp before the insert. Each row carries
            // source order type 2 and the source detail id 9 from the purchase reply.
            Assert.Contains(output, l => l.StartsWith("SERVER sys_import_tmp [\"[[0,\\\"07-spec_no:0002-S1;") && l.Contains("07-spec_id:0002-51;14-src_order_type:0001-2;19-src_order_detail_id:0001-9"));
            // The insert carries the purchase's own number P3 as src_oms_no and ends with a false
            // flag. After saving, the order is reread by the id 15 taken from the insert reply.
            Assert.Contains(output, l => l.StartsWith("SERVER stockin_order_insert [") && l.Contains("10-src_oms_no:0002-P3") && l.EndsWith(",false]"));
            Assert.Contains("ALERT 仓储管理系统: 保存成功!", output);
            Assert.Contains("SERVER stockin_order_get_by_stockin_id [15]", output);
        }

        [Fact]
        public void StockInPositionAllocationStoppedByAZeroRowLeavesTheOtherRowsInTheOrder()
        {
            // The window opens on an existing stock-in 5 whose second goods row has a quantity of
            // 0.
            var output = Fresh("reply stockin_order_get_by_stockin_id {`stockin_id`:5,`src_order_type`:2,`status`:20,`owner_id`:1,`warehouse_id`:2,`src_order_id`:3,`goods_count`:5}",
                "reply stockin_order_detail_new_get_by_stockinid [{`rec_id`:11,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:5,`spec_id`:51},{`rec_id`:12,`spec_no`:`S2`,`goods_name`:`Cup`,`num`:0,`spec_id`:52}]",
                "open StockInNewWindow {`stockinId`:5}",
                "menu `#alloc_position > li[value='2']`", "show #goods_list", "close");
            // The menu item with value 2 starts position allocation. The zero-quantity row Cup
            // stops it before any server call, and neither row is marked deleted in the rendered
            // list.
            Clean(output, "NO VIEW");
            Assert.Contains("ALERT 仓储管理系统: 货品列表中有数量为0的货品，请填写数量再分配货位", output);
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stockin_order_alloc_position"));
            Assert.DoesNotContain("deleted", HostFixture.Screen(output, "<table id=\"goods_list\""));
        }

        [Fact]
        public void QualityCheckOfAnOtherStockInTakesItsGoodsAndSavesTheCounts()
        {
            // Type 7 makes an other stock-in the source. Each goods row from
            // stockin_order_by_other_in is followed by a goods_spec_quality_select call for its
            // spec_id.
            var output = Lines("open QualityNewWindow", "click #btn_select_order", "set #stock_in_type 7",
                "reply stock_other_in_order_query [{`rec_id`:4,`other_in_sys_no`:`QT4`,`other_in_no`:`O4`,`owner_id`:1,`warehouse_id`:2,`logistics_no`:``,`remark`:``,`modified`:`2024-01-01`}]",
                "click #btn_select_order",
                "reply stockin_order_by_other_in [{`rec_id`:0,`spec_id`:51,`expect_num`:5,`remark`:`box`}]",
                "reply goods_spec_quality_select {`spec_id`:51,`spec_no`:`S1`,`goods_name`:`Tea`,`expect_num`:0}",
                "dblclick #otherin_order_list>tr[rec_id=4]",
                "set \"#goods_list>tr[data-spec_id=51] [field=qualified_num]\" 4",
                "set \"#goods_list>tr[data-spec_id=51] [field=disqualified_num]\" 1",
                "reply quality_order_insert {`quality_id`:21,`code`:0}",
                "reply quality_order_get {`quality_id`:21,`src_order_type`:7,`status`:20,`owner_id`:1,`warehouse_id`:2,`src_order_id`:4,`qualified_count`:4,`disqualified_count`:1}",
                "click #btn_save", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("ALERT 仓储管理系统: 请先选择入库单类型", output);
            Assert.Contains("CLOSE OtherStockintSelectWindow 1", output);
            Assert.Contains("SERVER stockin_order_by_other_in [4]", output);
            Assert.Contains("SERVER goods_spec_quality_select [{\"spec_id\":51}]", output);
            // The row's total and rate follow the typed counts; the row goes with the order's type.
            Assert.Contains(output, l => l.StartsWith("SERVER sys_import_tmp [") && l.Contains("13-qualified_num:0001-4;16-disqualified_num:0001-1;09-total_num:0006-5.0000;14-qualified_rate:0008-80.0000%;06-remark:0003-box;07-spec_id:0002-51;14-src_order_type:0001-7"));
            // The insert names the source by its other_in_no O4, not the system number QT4. Saving
            // then rereads the details of the new quality order 21.
            Assert.Contains(output, l => l.StartsWith("SERVER quality_order_insert [") && l.Contains("10-src_oms_no:0002-O4") && l.EndsWith(",false]"));
            Assert.Contains("ALERT 仓储管理系统: 保存成功", output);
            Assert.Contains("SERVER quality_order_detail_get [21]", output);
        }

        /// <summary>
        /// Setting type 2 before the picker is opened avoids the type alert seen in the other
        /// editors.
        /// </summary>
        [Fact]
        public void ArrivalFromAPurchaseOrderTakesItsGoodsAndSavesTheArrival()
        {
            // The purchase picker hands back no sender: the arrival leaves those fields blank.
            var output = Lines("open StockInArrivalNewWindow", "set #stock_in_type 2",
                "reply purchase_order_query [{`rec_id`:3,`purchase_sys_no`:`CG3`,`purchase_no`:`P3`,`owner_id`:1,`warehouse_id`:2,`provider_name`:`Acme`,`remark`:`r`,`modified`:`2024-01-01`}]",
                "click #btn_select_order",
                "reply stockin_arrival_by_purchase [{`rec_id`:0,`spec_no`:`S1`,`goods_name`:`Tea`,`expect_num`:5,`num`:5,`spec_id`:51,`price`:2}]",
                "dblclick #purchase_order_list>tr[rec_id=3]",
                "reply stockin_arrival_order_insert {`arrival_id`:31,`code`:0}",
                "reply stockin_arrival_get {`arrival_id`:31,`src_order_type`:2,`status`:20,`owner_id`:1,`origin_owner_id`:0,`warehouse_id`:2,`goods_count`:5}",
                "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // Owner 1 is also looked up through sys_origin_owner_by_virtual_owner_all.
            Assert.Contains("SERVER sys_origin_owner_by_virtual_owner_all [1]", output);
            Assert.Contains("SERVER stockin_arrival_by_purchase [3]", output);
            Assert.Contains(output, l => l.StartsWith("SERVER sys_import_tmp [") && l.Contains("03-num:0001-5;") && l.Contains("07-spec_id:0002-51;14-src_order_type:0001-2"));
            // The provider name Acme is passed on, while sender_name goes with a value length of
            // 0000.
            Assert.Contains(output, l => l.StartsWith("SERVER stockin_arrival_order_insert [") && l.Contains("13-provider_name:0004-Acme;11-sender_name:0000-;") && l.EndsWith(",false]"));
            Assert.Contains("ALERT 仓储管理系统: 保存成功", output);
            Assert.Contains("SERVER stockin_arrival_get [31]", output);
        }

        [Fact]
        public void ArrivalListReceivesTheChosenArrivalsAndListsTheFailures()
        {
            // Selecting arrival 8 loads its details. The one-click stock-in asks for confirmation
            // and sends the id as a string, and the error row in its reply opens the error list.
            var output = Lines("reply stockin_arrival_query [{`rec_id`:8,`arrival_no`:`DH8`,`status`:40}]",
                "open StockInArrivalQueryWindow", "select #stockin_arrival_list>tr[rec_id=8]",
                "reply stockin_arrival_auto_in [{`rec_id`:8,`arrival_no`:`DH8`,`error`:`no position`}]",
                "click #btn_arrival_stockin", "close", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockin_arrival_detail_get [8]", output);
            Assert.Contains("CONFIRM 确定要将到货单全部入库吗? -> yes", output);
            Assert.Contains("SERVER stockin_arrival_auto_in [\"8\"]", output);
            Assert.Contains("TITLE 到货单一键上架错误列表", output);
            // The arrival list is queried with an empty filter exactly twice in the run, so it is
            // read once more after its first load.
            Assert.Equal(2, output.Count(l => l == "SERVER stockin_arrival_query [\"\"]"));
        }

        [Fact]
        public void PurchaseStockInListSumsTheChosenOrdersGoodsAndChecksThem()
        {
            // Both stock-ins are ticked with check steps rather than selected, so both ids reach
            // the collect and check calls.
            var output = Lines("reply purchasein_order_query [{`rec_id`:5,`stockin_no`:`RK5`,`status`:30},{`rec_id`:6,`stockin_no`:`RK6`,`status`:30}]",
                "open PurchaseStockInQueryWindow",
                "check #purchasein_order_list>tr[rec_id=5] on", "check #purchasein_order_list>tr[rec_id=6] on",
                "reply stockin_order_collect [{`rec_id`:1,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:3},{`rec_id`:2,`spec_no`:`S2`,`goods_name`:`Cup`,`num`:4}]",
                "menu #mnu_purchasein_collect", "show #total_num", "show #goods_list", "close",
                "click #btn_check", "close");
            Clean(output, "NO VIEW");
            // The chosen orders go to the collect window as [id, 0, 0] each, staged before its query.
            Assert.Contains("SERVER sys_import_tmp [\"[[5,0,0],[6,0,0]]\"]", output);
            // The collect query turns off details and shortage. The total of 7 is the sum of the
            // two returned rows, 3 plus 4.
            Assert.Contains("SERVER stockin_order_collect [\"11-show_detail:0001-0;13-show_shortage:0001-0\"]", output);
            Assert.Contains("<span id=\"total_num\">7</span>", output);
            // With details and shortage off, the batch, expiry, zone, position and shortage
            // columns are hidden in the goods table.
            Assert.Contains("hide_column=\"batch_id,expire_date,zone_id,position_no,shortage_num\"", HostFixture.Screen(output, "<table id=\"goods_list\""));
            // Checking sends both ticked ids joined as "5,6" plus a 0 flag.
            Assert.Contains("SERVER stockin_order_check [\"5,6\",0]", output);
        }

        [Fact]
        public void OtherStockInTakesPickedGoodsOfTheOwnerAndSavesTheOrder()
        {
            // Choosing owner 1 loads that owner's warehouses, so that reply must come before the
            // owner step. Picking goods 51 then asks goods_spec_stock_other_in_order for its
            // details under owner 1 and warehouse 2.
            var output = Lines("open OtherStockinNewWindow",
                "reply cfg_owner_warehouse_get_byowner2 [{`id`:2,`name`:`WH2`}]",
                "set #owner_list 1", "set #warehouse_list 2",
                "reply goods_spec_select [{`rec_id`:51,`spec_no`:`S51`},{`rec_id`:52,`spec_no`:`S52`}]",
                "click #btn_add_goods", "check \"#goods_list>tr[rec_id=51]\" on", "menu #mnu_select",
                "reply goods_spec_stock_other_in_order {`spec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`,`unit_ratio`:4}",
                "click #btn_save", "show #goods_list",
                "reply stock_other_in_order_insert {`order_id`:41}",
                "click #btn_save",
                // The window stays open for the next order, which is a new one.
                "reply cfg_owner_warehouse_get_byowner2 [{`id`:2,`name`:`WH2`}]",
                "set #owner_list 1", "set #warehouse_list 2",
                "reply stock_other_in_order_insert {`order_id`:42}",
                "click #btn_save", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER cfg_owner_warehouse_get_byowner2 [1]", output);
            Assert.Contains("SERVER goods_spec_stock_other_in_order [{\"owner_id\":1,\"warehouse_id\":2,\"spec_id\":51}]", output);
            // One piece of a goods of four a box is a quarter box.
            Assert.Contains("field=\"box_num\" value=\"0.2500\"", HostFixture.Screen(output, "<table id=\"goods_list\""));
            // The picked row is staged with num 1 and spec 51 ahead of the insert.
            Assert.Contains(output, l => l.StartsWith("SERVER sys_import_tmp [\"[[0,") && l.Contains("03-num:0001-1;") && l.Contains("07-spec_id:0002-51"));
            // The identical insert appears twice and no update ever does. After the first save the
            // window starts a fresh order, so the second save inserts again rather than updating
            // order 41.
            Assert.Equal(2, output.Count(l => l == "SERVER stock_other_in_order_insert [\"08-owner_id:0001-1;12-warehouse_id:0001-2;11-other_in_no:0000-;06-remark:0000-\",0]"));
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stock_other_in_order_update"));
            Assert.Contains("ALERT 仓储管理系统: 保存成功", output);
        }

        [Fact]
        public void PreStockInListShowsAnOrdersGoodsAndItsEditorChecksIt()
        {
            // Selecting pre-entry order 7 fetches its details. The editor then reads the order,
            // its rows, and the positions for warehouse 2 and owner 1, in that argument order.
            var output = Lines("reply stockin_pre_order_query [{`rec_id`:7,`pre_no`:`YR7`,`status`:20}]",
                "open StockInPreQueryWindow",
                "reply stockin_pre_detail_get_by_preid [{`rec_id`:71,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:3}]",
                "select #stockin_pre_order_list>tr[rec_id=7]", "close",
                "reply stockin_pre_order_by_preid {`pre_id`:7,`pre_no`:`YR7`,`status`:20,`owner_id`:1,`warehouse_id`:2,`remark`:``}",
                "reply stockin_pre_edit_get_by_preid [{`rec_id`:71,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:3,`position_no`:`A-1`,`batch_no`:``,`production_date`:`0000-00-00`,`expire_date`:`0000-00-00`,`validity_days`:0,`spec_id`:51,`position_id`:9,`defect`:0}]",
                "reply cfg_warehouse_position_get_by_warehouse_type [{`id`:9,`name`:`A-1`}]",
                "open StockInPreEditWindow {`preId`:7}",
                "reply sys_goods_owner_get {`owner_id`:1,`is_validity_manange`:0}",
                "reply stockin_pre_order_update {`code`:0}",
                "click #btn_check");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockin_pre_detail_get_by_preid [7]", output);
            Assert.Contains("SERVER cfg_warehouse_position_get_by_warehouse_type [2,1]", output);
            // The batch rule is the warehouse's and owner's setting.
            Assert.Contains("SERVER sys_setting_get [\"stockin_order_batch\",2,1]", output);
            // Checking goes through the update call with the order id, the header pairs and a true
            // flag. The editor then closes itself with result 1 as the run's last line.
            Assert.Contains("SERVER stockin_pre_order_update [7,\"08-owner_id:0001-1;12-warehouse_id:0001-2;06-remark:0000-\",true]", output);
            Assert.Contains("ALERT 仓储管理系统: 审核成功", output);
            Assert.Equal("CLOSE StockInPreEditWindow 1", output.Last());
        }

        [Fact]
        public void PreStockInEditorRefusesToSaveARowWithoutAPosition()
        {
            // The second row, Cup, has position_id 0 and an empty position_no, and that is the row
            // the save refuses.
            var output = Fresh("reply stockin_pre_order_by_preid {`pre_id`:7,`pre_no`:`YR7`,`status`:20,`owner_id`:1,`warehouse_id`:2,`remark`:``}",
                "reply stockin_pre_edit_get_by_preid [{`rec_id`:71,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:3,`position_no`:`A-1`,`batch_no`:``,`production_date`:`0000-00-00`,`expire_date`:`0000-00-00`,`validity_days`:0,`spec_id`:51,`position_id`:9,`defect`:0},{`rec_id`:72,`spec_no`:`S2`,`goods_name`:`Cup`,`num`:2,`position_no`:``,`batch_no`:``,`production_date`:`0000-00-00`,`expire_date`:`0000-00-00`,`validity_days`:0,`spec_id`:52,`position_id`:0,`defect`:0}]",
                "reply cfg_warehouse_position_get_by_warehouse_type [{`id`:9,`name`:`A-1`}]",
                "open StockInPreEditWindow {`preId`:7}",
                "reply sys_goods_owner_get {`owner_id`:1,`is_validity_manange`:0}",
                "reply stockin_pre_order_update {`code`:0}",
                "click #btn_save", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("ALERT 仓储管理系统: 入库货位不能为空", output);
            // Nothing is sent when a row lacks a position, even though an update reply is queued.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER stockin_pre_order_update"));
        }

        [Fact]
        public void BatchPurchaseCountsScannedGoodsAgainstTheOrdersAndSubmitsThem()
        {
            // Owner and warehouse are set before the picker. Double-clicking order 3 consumes
            // three queued replies: its details, its totals and its per-spec counts.
            var output = Lines("open StockinBatchPurchase", "set #owner_list 1", "set #warehouse_list 2",
                "reply purchase_order_query [{`rec_id`:3,`purchase_sys_no`:`CG3`,`purchase_no`:`P3`,`owner_id`:1,`warehouse_id`:2,`provider_name`:`Acme`,`provider_no`:`AC`,`remark`:``,`modified`:`2024-01-01`}]",
                "click #btn_select_order",
                "reply purchase_order_detail_get_by_purchase_ids [{`rec_id`:91,`spec_no`:`S1`,`goods_name`:`Tea`,`expect_num`:5,`in_num`:0,`packed_num`:0,`out_range_num`:0,`gross_weight`:1,`spec_id`:51},{`rec_id`:92,`spec_no`:`S2`,`goods_name`:`Cup`,`expect_num`:5,`in_num`:0,`packed_num`:0,`out_range_num`:0,`gross_weight`:1,`spec_id`:52}]",
                "reply purchase_order_get_by_purchase_ids [{`rec_id`:3,`purchase_no`:`P3`,`expect_num`:10,`in_num`:0}]",
                "reply purchase_order_detail_get_by_purchase_ids_ex [{`purchase_id`:3,`spec_id`:51,`expect_num`:5,`in_num`:0},{`purchase_id`:3,`spec_id`:52,`expect_num`:5,`in_num`:0}]",
                "dblclick #purchase_order_list>tr[rec_id=3]",
                "set #edt_barcode B1",
                "reply goods_barcode_get_by_barcode [{`spec_id`:51,`type`:1,`num`:2,`gross_weight`:1}]",
                "click #btn_barcode",
                // A barcode that two goods of the orders share: the picker shows those two.
                "set #edt_barcode B9",
                "reply goods_barcode_get_by_barcode [{`spec_id`:51,`type`:0,`barcode`:`B9`,`spec_no`:`S1`,`gross_weight`:1},{`spec_id`:52,`type`:0,`barcode`:`B9`,`spec_no`:`S2`,`gross_weight`:1}]",
                "click #btn_barcode", "show #goods_barcode_list", "dblclick \"#goods_barcode_list>tr[data-spec_id=52] td\"",
                "show #order_detail_list",
                "set #position_list 9",
                "reply stockin_order_batch_purchase_insert {`code`:0,`error_msg`:``}",
                "click #btn_submit", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("CLOSE PurchaseOrderSelectWindow 1", output);
            // The detail query takes warehouse 2, owner 1 and the chosen ids as a string.
            Assert.Contains("SERVER purchase_order_detail_get_by_purchase_ids [2,1,\"3\"]", output);
            // A scan sends a 1 with the barcode. B1 comes back with type 1 and num 2, and the list
            // later shows in_num 2 for it.
            Assert.Contains("SERVER goods_barcode_get_by_barcode [1,\"B1\"]", output);
            // The scan rules are the warehouse's and owner's settings.
            Assert.Contains("SERVER sys_setting_get [\"stockin_purchase_check_num\",2,1]", output);
            // Barcode B9 matches two goods of the order, so the barcode picker lists both. The
            // double-click on spec 52 closes it with result 1.
            Assert.Contains("<td field=\"spec_no\">S2</td>", HostFixture.Screen(output, "<table id=\"goods_barcode_list\""));
            Assert.Contains("CLOSE GoodsBarcodeSelectWindow 1", output);
            // Worked counts: spec 51 has in_num 2 from the B1 scan, and spec 52 has 1 from the
            // single B9 pick. Both are staged against purchase 3 with expect_num 5.
            var list = HostFixture.Screen(output, "<table id=\"order_detail_list\"");
            Assert.Contains("<td field=\"in_num\">2</td>", list);
            Assert.Contains("<td field=\"in_num\">1</td>", list);
            Assert.Contains("SERVER sys_import_tmp [\"[[3,\\\"10-expect_num:0001-5;06-in_num:0001-2\\\",51],[3,\\\"10-expect_num:0001-5;06-in_num:0001-1\\\",52]]\"]", output);
            // Submitting sends warehouse 2, owner 1 and the position 9 set just before.
            Assert.Contains("SERVER stockin_order_batch_purchase_insert [2,1,9]", output);
            Assert.Contains("ALERT 仓储管理系统: 提交成功", output);
        }

        [Fact]
        public void SmartRefundFindsTheReturnByItsTrackingNumberAndReceivesItsGoods()
        {
            // With search type 1, the value SF100 is searched. The found row supplies the
            // logistics and buyer fields that are later sent on save.
            var output = Lines("open SmartRefundStockinWindow", "set #owner_list 1", "set #warehouse_list 2",
                "set #search_type 1", "set #search_value SF100",
                "reply smart_refund_detail_query [{`refund_id`:61,`spec_id`:51,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:1,`logistics_no`:`SF100`,`logistics_name`:`SF`,`tel_no`:`138`,`buyer_nick`:`bob`,`name`:`Bob`,`src_tid`:`T1`}]",
                "click #btn_search", "show #search_type",
                "reply smart_refund_stockin_create {`code`:0,`message`:``}",
                "click #btn_save_refund_goods", "show #attention_message", "show #goods_list", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER smart_refund_detail_query [\"SF100\",1,1,2]", output);
            // Found: the next scans are goods barcodes.
            Assert.Contains("value=\"6\"", HostFixture.Screen(output, "<select id=\"search_type\""));
            // The found goods row is staged with refund_id 61 and empty defect, actual_num and
            // position_name values.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"07-spec_no:0002-S1;10-goods_name:0003-Tea;06-defect:0000-;03-num:0001-1;10-actual_num:0000-;13-position_name:0000-;07-spec_id:0002-51;09-refund_id:0002-61\\\",0]]\"]", output);
            // The create call carries the return's logistics and buyer fields, then warehouse 2,
            // owner 1 and position 0, since no position was set.
            Assert.Contains("SERVER smart_refund_stockin_create [\"14-logistics_name:0002-SF;12-logistics_no:0005-SF100;06-tel_no:0003-138;10-buyer_nick:0003-bob;04-name:0003-Bob;07-src_tid:0002-T1;12-warehouse_id:0001-2;08-owner_id:0001-1;11-position_id:0001-0\"]", output);
            Assert.Contains("退货成功", HostFixture.Screen(output, "<span id=\"attention_message\""));
            // After the save succeeds, the goods list no longer shows S1.
            Assert.DoesNotContain("<td field=\"spec_no\">S1</td>", HostFixture.Screen(output, "<table id=\"goods_list\""));
        }

        [Fact]
        public void PreEntryAsksTheOmsForTheCountedGoodsAndShowsTheNewAmounts()
        {
            // The first update click comes before any goods are added, so it only alerts.
            // Double-clicking spec row 1 adds it to the selection, where its num is set to 6.
            var output = Lines("reply pre_entry_goods_query [{`rec_id`:1,`spec_no`:`S1`,`goods_name`:`Tea`,`owner_id`:3,`warehouse_id`:2,`pre_in_num`:2,`spec_id`:51}]",
                "open PreEntryGoodsMgrWindow", "click #btn_update",
                "dblclick #spec_list>tr[rec_id=1]",
                "set \"#select_spec_list>tr[data-spec_id=51] [field=num]\" 6",
                "reply sys_ext_cmd [{`spec_id`:51,`owner_id`:3,`warehouse_id`:2,`success`:1,`msg`:`6`}]",
                "click #btn_update", "show #select_spec_list", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("ALERT 仓储管理系统: 请添加要更新预入量的货品", output);
            // The OMS command receives spec 51, the amount 6, owner 3 and warehouse 2, all as
            // strings and all matching the listed row.
            Assert.Contains("SERVER sys_ext_cmd [\"oms\",\"get_goods_pre_entry_num\",\"51\",\"6\",\"3\",\"2\"]", output);
            Assert.Contains("ALERT 仓储管理系统: 预留量更新成功", output);
            Assert.Contains("<td field=\"pre_in_num\">6</td>", HostFixture.Screen(output, "<table id=\"select_spec_list\""));
            // The plain list is queried with an empty filter twice in the run.
            Assert.Equal(2, output.Count(l => l == "SERVER pre_entry_goods_query [\"\"]"));
        }

        [Fact]
        public void GoodsPackBoxesTheStockInsGoodsAndHandsBackTheBoxes()
        {
            // The dictionary goes into the window and is read after the run for what the window
            // hands back.
            var args = new Dictionary<string, object>();
            var output = RunWith("StockinGoodsPackWindow", args,
                "reply stockin_order_query [{`rec_id`:5,`stockin_no`:`RK5`,`owner_id`:1,`warehouse_id`:2}]",
                "click #btn_select_order",
                "reply stockin_order_detail_get_by_id [{`rec_id`:1,`spec_no`:`S1`,`goods_name`:`Tea`,`stockin_num`:6,`have_pack_num`:0,`no_pack_num`:6,`num`:4,`spec_id`:51,`position_id`:9,`position_no`:`A-1`}]",
                "dblclick #stockin_order_list>tr[rec_id=5]",
                // Another order picked, and its clearing declined: the boxes stay with order 5.
                "reply stockin_order_query [{`rec_id`:6,`stockin_no`:`RK6`,`owner_id`:3,`warehouse_id`:4}]",
                "click #btn_select_order", "no", "dblclick #stockin_order_list>tr[rec_id=6]",
                "click #btn_pack", "show #stock_goods_info", "click #btn_create_boxcode");
            Clean(output, "NO VIEW");
            // Picking order 5 fetches its stock-in details by that id.
            Assert.Contains("SERVER stockin_order_detail_get_by_id [5]", output);
            // Four of six packed: two left, and the entry is cleared for the next box.
            var goods = HostFixture.Screen(output, "<table id=\"stock_goods_info\"");
            // Packing 4 of the 6 gives have_pack_num 4 and no_pack_num 6 - 4 = 2, shown with four
            // decimals.
            Assert.Contains("<td field=\"have_pack_num\">4</td><td field=\"no_pack_num\">2.0000</td>", goods);
            Assert.Equal("CLOSE StockinGoodsPackWindow 1", output.Last());
            // Owner 1 and warehouse 2 belong to order 5, since the switch to order 6 was declined
            // with the no step.
            Assert.Equal(1, args["owner_id"]);
            Assert.Equal(2, args["warehouse_id"]);
            // The single box holds spec S1 with the packed num 4 and spec_id 51.
            var box = ((List<Dictionary<string, object>>)args["boxcode_list"]).Single();
            Assert.Equal("S1", box["spec_no"]);
            Assert.Equal(4, box["num"]);
            Assert.Equal(51, box["spec_id"]);
        }

        [Fact]
        public void StockInFeePolicyRebuildsItsFormulaTriesItAndSavesIt()
        {
            // Double-clicking policy 3 loads it with policy_get. That formula, goods_count * 2.5,
            // differs from the list row's, and the container shows the loaded one.
            var output = Lines("reply owner_stockin_query [{`rec_id`:3,`policy_name`:`P3`,`formula`:`goods_count * 2`}]",
                "open StockinOwnerPolicyWindow",
                "reply owner_stockin_policy_get {`policy_id`:3,`policy_name`:`P3`,`owner_id`:1,`warehouse_id`:2,`order_type`:2,`formula`:`goods_count * 2.5`}",
                "dblclick #stockin_policy_list>tr[rec_id=3]", "show #container",
                "click #btn_clear", "click \"#elements div[v=weight]\"", "click \"#elements div[v='+']\"", "click \"#elements div[v=goods_count]\"",
                "reply owner_formula_imitate [{`rec_id`:1,`fee`:15}]",
                "click #btn_formula_test", "show #formula_table", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            // The stored formula is parsed back into its tokens.
            Assert.Contains("<div id=\"container\"><div id=\"caret\"></div><div v=\"goods_count\" sp=\"\">货品数量</div><div v=\"*\" sp=\"\">*</div><div v=\"num\"><text>2.5</text></div></div>", output);
            // The formula test stages one sample row of counts, weight and volume with an empty
            // stockin_fee. The fee of 15 from the imitate reply fills that column.
            Assert.Contains("SERVER sys_import_tmp [\"[[1,\\\"16-goods_type_count:0001-2;11-goods_count:0002-10;06-weight:0001-5;06-volume:0001-1;11-stockin_fee:0000-\\\",0]]\"]", output);
            // After clearing, clicking weight, plus and goods_count builds the formula that the
            // test call sends.
            Assert.Contains(output, l => l.StartsWith("SERVER owner_formula_imitate [\"") && l.Contains("weight") && l.Contains("+") && l.Contains("goods_count"));
            Assert.Contains("<td field=\"stockin_fee\">15</td>", HostFixture.Screen(output, "<table id=\"formula_table\""));
            // Saving sends the policy's name, owner, warehouse, order type and id before the
            // formula, and closes the detail window with result 1.
            Assert.Contains(output, l => l.StartsWith("SERVER owner_stockin_policy_edit [\"11-policy_name:0002-P3;08-owner_id:0001-1;12-warehouse_id:0001-2;10-order_type:0001-2;09-policy_id:0001-3;07-formula:"));
            Assert.Contains("CLOSE StockinOwnerPolicyDetailWindow 1", output);
            Assert.Equal(2, output.Count(l => l == "SERVER owner_stockin_query [\"\"]"));
        }

        [Fact]
        public void QualityListChecksAnOrderAndReceivesItsRejectedGoods()
        {
            var output = Lines("reply quality_order_query [{`rec_id`:21,`quality_no`:`ZJ21`,`status`:40}]",
                "open QualityQueryWindow", "select #quality_order_list>tr[rec_id=21]",
                "reply quality_order_query [{`rec_id`:21,`quality_no`:`ZJ21`,`status`:40}]",
                "click #btn_check", "select #quality_order_list>tr[rec_id=21]",
                "reply quality_order_get {`quality_id`:21,`src_order_type`:2,`src_order_id`:3,`owner_id`:1,`warehouse_id`:2}",
                "menu #mnu_unquality_stockin", "close",
                "click #btn_export_detail", "close", "close");
            Clean(output, "NO VIEW");
            // Selecting quality order 21 loads its details, and checking sends its id as a string.
            Assert.Contains("SERVER quality_order_detail_get [21]", output);
            Assert.Contains("SERVER quality_order_check [\"21\"]", output);
            // The stock-in window opens for a new order from the reviewed quality check.
            Assert.Contains("OPEN StockInNewWindow", output);
            // The stock-in editor opened from the rejected-goods menu reports 2 when the script's
            // close step shuts it.
            Assert.Contains("CLOSE StockInNewWindow 2", output);
            // The detail export queries quality_detail_export with an empty filter.
            Assert.Contains("SERVER quality_detail_export [\"\"]", output);
        }

        [Fact]
        public void SourcePickersHandBackTheRefundAndTheArrivalChosen()
        {
            // Type 4 makes the picker a sales refund picker with the same 40,50 status filter. The
            // chosen refund's goods come from stockin_order_by_sales_refund.
            var output = Lines("open StockInNewWindow", "set #stock_in_type 4",
                "reply sales_refund_query [{`rec_id`:61,`refund_no`:`TK61`,`src_refund_no`:`R61`,`owner_id`:1,`warehouse_id`:2,`sender_name`:`Bob`,`logistics_no`:`SF1`,`remark`:``}]",
                "click #btn_select_order",
                "reply stockin_order_by_sales_refund [{`rec_id`:0,`spec_no`:`S1`,`goods_name`:`Tea`,`expect_num`:1,`num`:1,`spec_id`:51}]",
                "dblclick #refund_order_list>tr[rec_id=61]", "show #edt_order", "close",
                "open QualityNewWindow", "set #stock_in_type 2",
                "reply stockin_arrival_query [{`rec_id`:8,`arrival_no`:`DH8`,`src_order_no`:`CG3`,`owner_id`:1,`warehouse_id`:2,`number`:5,`remark`:``,`provider_name`:`Acme`,`logistics_name`:``,`logistics_no`:``,`sender_address`:``,`sender_telno`:``,`sender_mobile`:``,`sender_name`:``,`modified`:``}]",
                "click #btn_arrival_order",
                "reply stockin_arrival_detail_get [{`spec_id`:51,`num`:5,`stockin_num`:2,`remark`:``}]",
                "reply goods_spec_quality_select {`spec_id`:51,`spec_no`:`S1`,`goods_name`:`Tea`,`expect_num`:0}",
                "dblclick #stockin_arrival_list>tr[rec_id=8]", "show #goods_list", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER sales_refund_query [\"14-default_status:0005-40,50\"]", output);
            Assert.Contains("SERVER stockin_order_by_sales_refund [61]", output);
            // The order field shows the refund's own number TK61, not its source number R61.
            Assert.Contains("value=\"TK61\"", HostFixture.Screen(output, "<input id=\"edt_order\""));
            Assert.Contains("CLOSE StockInArrivalSelectWindow 1", output);
            // In the quality window, type 2 uses the arrival picker, and the chosen arrival's
            // details are fetched by id 8.
            Assert.Contains("SERVER stockin_arrival_detail_get [8]", output);
            // What is still to come: five arrived, two already in.
            Assert.Contains("<td field=\"expect_num\">3</td>", HostFixture.Screen(output, "<table id=\"goods_list\""));
        }

        [Fact]
        public void AColumnSetOnARowOfASetStaysInTheSetAndTheOtherRowsReadItAsNull()
        {
            // The RowSet is built with 2 and two column names. Rows are filled through its
            // non-public Add method, reached by reflection.
            var rows = new RaldeRix.Model.RowSet(2, new[] { "spec_id", "num" });
            var add = typeof(RaldeRix.Model.RowSet).GetMethod("Add", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Pairing each value with its index sends even positions to column 0 and odd ones to
            // column 1, so 51 and 5 form the first row and 52 and 7 the second.
            foreach (var v in new object[] { 51, 5, 52, 7 }.Select((v, i) => new { v, i }))
                add.Invoke(rows, new object[] { v.i % 2, v.v });
            foreach (RaldeRix.Model.Row row in rows)
                if ((int)row["spec_id"] == 51)
                    row["expect_num"] = 3;
            // Setting expect_num on one row adds the column to the whole set. The first row reads
            // 3, the second reads null, and both list all three keys in order.
            Assert.Equal(3, rows[0]["expect_num"]);
            Assert.Null(rows[1]["expect_num"]);
            Assert.Equal(new[] { "spec_id", "num", "expect_num" }, rows[1].Select(p => p.Key));
        }

        // ---- exports and plain lists ----

        [Fact]
        public void DetailExportsWriteTheListedRowsToTheChosenFile()
        {
            // A GUID in the file name keeps runs apart in the shared temp directory, and the file
            // is deleted once it has been read.
            var file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stockin-export-" + Guid.NewGuid().ToString("N") + ".csv");
            // The file step before the export click supplies the path that the export writes to.
            var output = Lines("reply stockin_detail_purchase_export [{`rec_id`:1,`stockin_no`:`RK1`,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:3}]",
                "open StockInDetailPurchaseExportWindow", "file " + file, "click #btn_export", "close",
                "reply stockin_detail_export [{`rec_id`:2,`stockin_no`:`RK2`,`spec_no`:`S2`,`goods_name`:`Cup`,`num`:1}]",
                "open StockInDetailExportWindow 0", "click #btn_export", "close",
                "open QualityDetailExportWindow 0", "close",
                "open PurchaseReturnDetailExportWindow", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockin_detail_purchase_export [\"\"]", output);
            // The EXPORT line carries the chosen path followed by 1.
            Assert.Contains("EXPORT " + file + " 1", output);
            // Index 1 skips the header line. The four filled fields are followed by six empty
            // ones.
            Assert.Equal("RK1,S1,Tea,3,,,,,,", System.IO.File.ReadAllLines(file)[1]);
            System.IO.File.Delete(file);
            // Mode 0 is the detail export, whose list has the stock-in prop captions.
            Assert.Contains("SERVER stockin_detail_export [\"\"]", output);
            // The second export had no file step, so its EXPORT line names another path. The last
            // two windows are only opened and closed, yet each still queries its export list.
            Assert.Contains(output, l => l.StartsWith("EXPORT ") && l.EndsWith(" 1") && !l.Contains(file));
            Assert.Contains("SERVER quality_detail_export [\"\"]", output);
            Assert.Contains(output, l => l.StartsWith("SERVER purchase_return_detail_export ["));
        }

        [Fact]
        public void SerialNumberAndInOutListsQueryWithTheirFilters()
        {
            // The empty-filter query comes before the search, and the search then sends the sn
            // field as a pair.
            var output = Lines("reply stockin_order_detail_sn_query [{`rec_id`:1,`stockin_no`:`RK1`,`spec_no`:`S1`,`sn`:`SN1`}]",
                "open StockInSnDetailWindow", "set [qp=sn] SN1", "click #btn_search", "close",
                "open StockinoutCollectWindow", "set #date_from 2024-01-01", "click #btn_search", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockin_order_detail_sn_query [\"\"]", output);
            Assert.Contains("SERVER stockin_order_detail_sn_query [\"02-sn:0003-SN1\"]", output);
            // Today's dates are the defaults, which the query leaves out.
            Assert.Contains("SERVER stockinout_collect_query [\"\"]", output);
            // Only the changed start date goes into the filter, as date_from with a ten-character
            // value.
            Assert.Contains("SERVER stockinout_collect_query [\"09-date_from:0010-2024-01-01\"]", output);
        }

        [Fact]
        public void PurchaseReturnPickerHandsBackTheChosenReturn()
        {
            // The status list holding 40 becomes the picker's default_status filter, a
            // two-character value.
            var args = new Dictionary<string, object> { { "status", new List<int> { 40 } } };
            var output = RunWith("PurchaseReturnStockWindow", args,
                "reply purchase_return_query [{`rec_id`:6,`return_sys_no`:`TH6`,`return_no`:`R6`,`owner_id`:1,`warehouse_id`:2,`provider_name`:`Acme`,`remark`:``,`modified`:``}]",
                "click #btn_search",
                "reply purchase_return_detail_selected_by_orderid [{`rec_id`:1,`spec_no`:`S1`}]",
                "select #purchase_return_list>tr[rec_id=6]", "click #btn_ok");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER purchase_return_query [\"14-default_status:0002-40\"]", output);
            Assert.Contains("SERVER purchase_return_detail_selected_by_orderid [6]", output);
            Assert.Equal("CLOSE PurchaseReturnStockWindow 1", output.Last());
            // The picker hands back the return's id as a long, its system number TH6, and
            // warehouse 2 as an int.
            Assert.Equal(6L, args["orderId"]);
            Assert.Equal("TH6", args["orderNo"]);
            Assert.Equal(2, args["warehouseId"]);
        }
    }
}
