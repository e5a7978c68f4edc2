/*
 * These tests cover selects and menus that are filled from the server's list calls for owners,
 * warehouses, employees, carriers and shops. Each script queues the list replies, opens a window,
 * picks an option by its value, and then acts. The assertions check that the picked id shows up in
 * a later SERVER call or in a rendered row. Some list replies appear twice in a script, once for
 * each time the window is expected to ask for that list.
 */
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Selects and menus of owners, warehouses, carriers, employees and shops that no code fills
    /// list the server's records (their view's src), so a user picks one and the save or query
    /// carries its id.
    /// </summary>
    [Collection("host")]
    public class ViewsRecordSelectsTests
    {
        /// <summary>
        /// Three production windows are tested. The BOM editor's owner pick goes into the spec
        /// search, the process window's operator pick goes into its insert, and the mass-production
        /// operator pick goes into the import rows.
        /// </summary>
        [Fact]
        public void ProductionScreensTakeThePickedOwnerAndOperator()
        {
            // The two goods_process_get_detail replies supply one material line (M5, with stock)
            // and one product line (P6, with zero dates).
            var output = Fresh("reply sys_goods_owner_list [{`owner_id`:3,`owner_name`:`乙`}]", "open BomDetailEditWindow {`type`:0}",
                "select `#owner_id option[value='3']`", "click #btn_add_bom", "close", "close",
                "reply hr_employee_list [{`employee_id`:8,`fullname`:`李四`}]", "reply hr_employee_list [{`employee_id`:8,`fullname`:`李四`}]",
                "reply goods_process_get_detail [{`rec_id`:0,`spec_id`:5,`spec_no`:`M5`,`num`:2,`stock_num`:100}]",
                "reply goods_process_get_detail [{`rec_id`:0,`spec_id`:6,`spec_no`:`P6`,`num`:1,`production_date`:`0000-00-00`,`expire_date`:`0000-00-00`}]",
                "open ProcessNewWindow {`bomID`:3,`processID`:0,`ownerId`:4,`bomName`:`B`,`bomFee`:0,`bomRemark`:``}",
                "set #sel_outware 1", "set #sel_inware 2", "set #process_count 3", "select `[field=operator_id] option[value='8']`",
                "reply goods_process_insert {`process_id`:9}", "click #btn_save",
                "reply hr_employee_list [{`employee_id`:8,`fullname`:`李四`}]",
                "reply goods_bom_mass_production_list [{`bom_id`:5,`bom_no`:`B5`,`bom_fee`:1,`process_count`:2,`remark`:``}]",
                "open BomMassProductionWindow {`owner_id`:4,`ids`:[5]}", "select `#operator_id option[value='8']`", "click #btn_process");
            Clean(output);
            // owner_id has 8 letters and the value 3 has one character, which gives
            // 08-owner_id:0001-3.
            Assert.Contains("SERVER goods_spec_select [\"08-owner_id:0001-3\"]", output);
            // Only the operator part of the insert is matched, so the other encoded fields can
            // change freely.
            Assert.Contains(output, l => l.StartsWith("SERVER goods_process_insert [") && l.Contains(";11-operator_id:0001-8;"));
            // Each mass-production row is the BOM id, its encoded fields and the picked operator,
            // here [5, …, 8].
            Assert.Contains("SERVER sys_import_tmp [\"[[5,\\\"07-bom_fee:0001-1;06-bom_no:0002-B5;13-process_count:0001-2;06-remark:0000-\\\",8]]\"]", output);
            // One alert is expected for the process save and one for the batch run, in that order.
            Assert.Equal(new[] { "保存成功！", "批量生产成功！" }, AlertMessages(output));
        }

        [Fact]
        public void StockScreensQueryAndPickByThePickedWarehouseOwnerOrCounter()
        {
            // These two single-record replies are reused ahead of each window that lists
            // warehouses or owners.
            const string Warehouses = "reply sys_warehouse_list [{`warehouse_id`:1,`name`:`北仓`}]", Owners = "reply sys_goods_owner_list [{`owner_id`:2,`owner_name`:`甲`}]";
            // Five stock windows run in sequence, each opening after the list replies it needs
            // have been queued.
            var output = Fresh(Warehouses, Owners, "open WarehouseAutoTaskStockMgrWindow",
                "click `#warehouse_list option[value='1']`", "click `#owner_list option[value='2']`", "click #btn_search",
                // Unpicked again, so that the filters it keeps on this machine are empty for the next run.
                "click `#warehouse_list option[value='1']`", "click `#owner_list option[value='2']`", "click #btn_search", "close",
                "reply hr_employee_list [{`employee_id`:7,`fullname`:`张三`}]", "open StockPdAbnormalWindow", "click #detail",
                "select `#pder_id option[value='7']`", "click #btn_search", "close",
                Owners, Owners, "open ExportLoanDetailWindow", "select `#out_origin_owner_id option[value='2']`", "click #btn_search", "close",
                Warehouses, Owners, "open StockShortageSelectWindow {}", "select `#warehouse_id option[value='1']`", "select `#owner_id option[value='2']`",
                "reply sales_trade_lack_query [{`rec_id`:81,`spec_id`:7,`spec_no`:`S7`}]", "click #btn_search", "select #goods_list > tr[rec_id=81]", "menu #mnu_select",
                "show #spec_select_list", "close",
                Warehouses, Owners, "open StockSpecDefectTransferNewWindow", "select `#stockspec_transfer_type option[value='0']`",
                "select `#warehouse_list option[value='1']`", "select `#owner_list option[value='2']`", "click #btn_add_spec", "close", "close");
            Clean(output);
            // The value 5 for is_pop is not set anywhere in the script, so it comes from the
            // window itself. Only warehouse 1 and owner 2 come from the picks.
            Assert.Contains("SERVER stock_auto_task_query [\"06-is_pop:0001-5;12-warehouse_id:0001-1;08-owner_id:0001-2\"]", output);
            // The employee list fills the counter select on the stocktake window, and pder_id 7 is
            // the picked employee.
            Assert.Contains("SERVER stock_pd_detail_profit_and_loss [\"07-pder_id:0001-7\"]", output);
            Assert.Contains("SERVER stock_loan_detail_export_query [\"19-out_origin_owner_id:0001-2\"]", output);
            // The shortage picker copies row 81 into the selected list, carrying the picked owner
            // as data-owner_id.
            Assert.Contains("data-owner_id=\"2\"", Screen(output, "<table id=\"spec_select_list\""));
            // The defect transfer's spec picker sends the picked owner and warehouse along with
            // defect 0.
            Assert.Contains("SERVER stock_spec_select_mode_expire [\"08-owner_id:0001-2;12-warehouse_id:0001-1;06-defect:0001-0\"]", output);
        }

        [Fact]
        public void AReplenishmentAndAWeighingSaveThePickedEmployee()
        {
            // The replenishment window is opened with parallel arrays holding one element each,
            // all for spec 11. The adjust save must carry the operator picked from the employee
            // list.
            var output = Fresh("reply hr_employee_list [{`employee_id`:7,`fullname`:`张三`},{`employee_id`:8,`fullname`:`李四`}]",
                "reply stock_lack_goods_detail {`spec_id`:11,`spec_no`:`S1`,`pick_position_id`:3,`stock_position_id`:4,`stock_use_num`:2}",
                "open LackGoodsCreateOrderWindow {`spec_ids`:[11],`position_attributes`:[1],`pick_position_ids`:[3],`pick_stock_nums`:[0],`temp_stock_nums`:[5],"
                + "`stock_max_nums`:[10],`warehouse_ids`:[1],`owner_ids`:[2],`lack_nums`:[2],`stock_position_ids`:[4],`group_id`:0,`warehouse_id`:1,`owner_id`:`2`}",
                "select `[qp=adjust_operator_id] option[value='8']`", "click #btn_adjust_save",
                "reply sys_setting_get {`$args`:[`stockout_weight_register_packager`],`value`:`1`}", "reply hr_employee_list [{`employee_id`:8,`fullname`:`李四`}]",
                "open StockSalesWeightSendWindow", "reply hr_employee_packager_get_by_id {`employee_no`:`E8`}", "select `#packager_list option[value='8']`",
                "set #edt_trade_no LN5", "reply stockout_sales_trade_get {`trade_num`:1,`status`:55,`freeze_reason`:0,`consign_status`:1,`stockout_id`:5,`trade_id`:50,`owner_id`:1,`logistics_id`:3,"
                + "`logistics_no`:`LN5`,`packager_id`:0,`calc_weight`:1.2,`package_id`:0,`stockout_no`:`CK5`,`src_order_no`:`T5`}",
                "click #btn_input_tradeno", "weigh 1250", "reply stockout_sales_weight {`post_cost`:8.5}", "click #btn_save", "close");
            Clean(output);
            // The arguments are the picked operator 8, the owner passed in as the text "2", and
            // warehouse 1.
            Assert.Contains("SERVER stock_adjust_lack_order_insert [8,\"2\",1]", output);
            // The scale reading 1250 arrives as 1.25 in the weigh call, alongside stockout 5 and
            // packager 8.
            Assert.Contains("SERVER stockout_sales_weight [5,0,8,0.0,1.25]", output);
        }

        [Fact]
        public void CarrierAndPickerMenusChangeTheCheckedOrdersAndBoxes()
        {
            // This carrier reply is queued twice ahead of each window that uses it.
            const string Carriers = "reply cfg_logistics_list [{`logistics_id`:4,`logistics_name`:`顺丰`}]";
            // Row 9 is selected in the sales print window and then changed by three menu picks:
            // carrier 4, carrier 4 forced, and picker 7.
            var output = Fresh(Carriers, Carriers, "reply hr_employee_list [{`employee_id`:7,`fullname`:`张三`}]",
                "reply stockout_order_sales_print_query [{`rec_id`:9,`owner_id`:1,`logistics_id`:30,`warehouse_id`:1,`stockout_id`:9}]",
                "open StockSalesPrintWindow", "select #trade_list > tr[rec_id=9]", "menu `#mnu_chg_logistics li[value='4']`",
                "menu `#mnu_chg_logistics_force li[value='4']`", "menu `#mnu_add_picker li[value='7']`", "close",
                Carriers, Carriers, "open StockSplitOrderCreateWindow", "select `#stockout_order_type option[value='1']`",
                "reply stockout_order_sales_query_for_pack [{`rec_id`:8,`logistics_no`:``,`owner_id`:2,`warehouse_id`:3,`logistics_id`:0}]",
                "click #btn_select_order", "select `#stockout_sales_order_select_list > tr[rec_id='8']`", "click #btn_ok",
                "reply stockout_order_by_stockout_id {`status`:55,`$keep`:true}", "reply gain_fn_sys_no_value {`name`:`B1`}", "click #btn_add_pack",
                "select `#stock_pack_list > tr[rec_id='0']`", "reply cfg_logistics_byowner [{`logistics_id`:4}]", "reply cfg_logistics_get {`logistics_name`:`顺丰`,`bill_type`:0}",
                "menu `#mnu_chg_logistics_id li[value='4']`", "show #stock_pack_list", "select `#stockout_order_type option[value='0']`", "close");
            Clean(output);
            // The last argument separates the normal carrier change (0) from the forced one (1).
            Assert.Contains("SERVER stockout_order_chg_logistics [4,\"9\",0]", output);
            Assert.Contains("SERVER stockout_order_chg_logistics [4,\"9\",1]", output);
            // The picker call takes the selected stockout ids as text, followed by the picked
            // employee 7.
            Assert.Contains("SERVER stockout_order_add_picker [\"9\",7]", output);
            // In the split order window, the new pack row 0 takes carrier 4 from the menu, and the
            // rendered row shows it as data-logistics_id.
            Assert.Contains("data-logistics_id=\"4\"", Screen(output, "<table id=\"stock_pack_list\""));
        }

        [Fact]
        public void APdaPrintPortAndATemplateDownloadTakeThePickedWarehouseAndShop()
        {
            // Picking warehouse 1 on the PDA print window moves port 9 to that warehouse. The
            // template download is clicked once with no shop and again after shop 6 is picked.
            var output = Fresh("reply sys_setting_get {`$args`:[`pda_print_by_lan`],`value`:`0`}", "reply sys_warehouse_list [{`warehouse_id`:1,`name`:`北仓`}]",
                "reply cfg_print_port_get_name {`port_name`:`P9`,`port_id`:9}", "open PdaPrintWindow", "select `#sel_ware option[value='1']`", "close",
                "open CloudPrintTemplateWindow {`mask`:1}", "reply sys_shop_list [{`shop_id`:6,`shop_name`:`天猫店`}]", "click #btn_download",
                "select `[field=shop_name] option[value='6']`", "click #btn_download", "close");
            Clean(output);
            Assert.Contains("SERVER cfg_print_port_update_warehouse [9,\"1\"]", output);
            // Only the download made after the shop pick reaches the server, and it carries shop
            // id 6.
            Assert.Contains("SERVER sys_ext_cmd [\"logistics\",\"download_top_logistics_template\",6,0]", output);
            // A single success alert is expected, so the first click without a shop must raise
            // none.
            Assert.Equal(new[] { "下载成功" }, AlertMessages(output));
        }
    }
}
