/*
 * Drives whole screens through the host fixture and checks what they print. Each test passes a
 * script of commands (canned `reply` answers, `open`, `click`, `set`, `select`, `check`, `show`
 * and `close`) and then reads the lines of output. A `reply` comes before the action that asks for
 * it, and consecutive replies to the same call are queued in order, which is why some replies
 * appear twice. Assertions match the SERVER, OPEN, CLOSE, TITLE and ALERT lines and the markup
 * that `show` prints. Every test is in the "host" collection, so xUnit runs them one at a time
 * rather than in parallel.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// The native host's behaviors that screens read: list rows' data, tabs, options, colours,
    /// cloned states, frames, dates and typed window arguments.
    /// </summary>
    [Collection("host")]
    public class HostBehaviorsTests
    {
        // ---- list rows keep every value as data-NAME ----

        [Fact]
        public void RechargeRecordOpensItsDetail()
        {
            // Double-clicking row 12 should open the detail window; the two closes shut the detail
            // and then the list.
            var output = Fresh("reply fee_user_operation_log_query [{`rec_id`:12,`type_name`:`充值`,`amount`:100}]",
                "open UserRechargeRecordWindow", "dblclick \"#record_list > tr[rec_id=12]\"", "close", "close");
            Clean(output);
            Assert.Contains("OPEN UserRechargeRecordDetailWindow", output);
        }

        [Fact]
        public void DatePickersHandBackThePositionOfTheChosenRow()
        {
            // The window receives this dictionary as its argument, and the test reads the picked
            // row's rec_id back from it as position_id.
            var expire = new Dictionary<string, object> { { "spec_id", 51 } };
            var output = RunWith("reply stock_goods_expire_date_select [{`rec_id`:31,`spec_no`:`S1`,`position_no`:`A-01`,`expire_date`:`2025-01-01`}]",
                "ExpireDateSelectWindow", expire, "dblclick \"#expire_date_list > tr[rec_id=31]\"");
            Clean(output);
            // The expire picker's row has rec_id 31, so 31 comes back; the production picker below
            // should hand back 32 the same way.
            Assert.Equal(31, expire["position_id"]);
            var production = new Dictionary<string, object> { { "spec_id", 51 } };
            output = RunWith("reply stock_goods_production_date_select [{`rec_id`:32,`spec_no`:`S1`,`position_no`:`A-02`,`production_date`:`2024-01-01`}]",
                "ProductionDateSelectWindow", production, "dblclick \"#production_date_list > tr[rec_id=32]\"");
            Clean(output);
            Assert.Equal(32, production["position_id"]);
        }

        [Fact]
        public void ConsignCarIsEditedWithItsNumberAndWarehouse()
        {
            // The row carries only car_no and warehouse_id among the saved fields, so the edit
            // form starts with those and leaves the rest empty.
            var output = Fresh("reply consign_car_manage_query [{`rec_id`:4,`car_no`:`C4`,`logistics_no`:``,`status`:0,`status_name`:`new`,`warehouse_id`:2}]",
                "open ConsignCarManageWindow", "dblclick \"#consign_car_manage_list > tr[rec_id=4]\"",
                "reply consign_car_manage_update {`code`:0}", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("TITLE 编辑发货车次", output);
            // Each field is written as a two-digit name length, the name, a colon, a four-digit
            // value length, a dash and the value, ending in a semicolon. For example
            // "12-warehouse_id:0001-2" is the 12-letter name warehouse_id with the 1-character
            // value 2, and car_no C4 becomes "06-car_no:0002-C4".
            Assert.Contains("SERVER consign_car_manage_update [4,\"10-car_number:0000-;06-driver:0000-;06-remark:0000-;06-car_no:0002-C4;12-warehouse_id:0001-2\"]", output);
        }

        [Fact]
        public void ArrivalAmountFollowsTheCountAtThePrice()
        {
            // Stock-in type 2 enables picking a purchase order. The order's goods come back with
            // price 2.5 and num 5, and the script then sets the row's num to 3.
            var output = Fresh("open StockInArrivalNewWindow", "set #stock_in_type 2",
                "reply purchase_order_query [{`rec_id`:3,`purchase_sys_no`:`CG3`,`purchase_no`:`P3`,`owner_id`:1,`warehouse_id`:2,`provider_name`:`Acme`}]",
                "click #btn_select_order",
                "reply stockin_arrival_by_purchase [{`rec_id`:0,`spec_no`:`S1`,`goods_name`:`Tea`,`expect_num`:5,`num`:5,`spec_id`:51,`price`:2.5,`total_price`:12.5}]",
                "dblclick #purchase_order_list>tr[rec_id=3]", "set \"#goods_list > tr[data-spec_id=51] [field=num]\" 3",
                "show #goods_list", "close");
            Clean(output, "NO VIEW");
            // 3 at a price of 2.5 gives 7.5, printed with four decimals, replacing the 12.5 that
            // came with the row.
            Assert.Contains("<td field=\"total_price\">7.5000</td>", Screen(output, "<table id=\"goods_list\""));
        }

        [Fact]
        public void VirtualOwnerChangesItsRelatedOwners()
        {
            // The virtual owner has two related owners. Editing O2's short name in the
            // relationship window must change that row's data and mark it as changed.
            var output = Fresh("reply sys_virtual_owner_get {`owner_id`:3,`virtual_owner_no`:`VO1`,`name`:`Group`}",
                "reply sys_virtual_owner_relationship_get [{`rec_id`:1,`owner_no`:`VO1`,`short_name`:`Self`},{`rec_id`:2,`owner_no`:`O2`,`short_name`:`Two`}]",
                "open VirtualOwnerEditWindow {`virtual_owner_id`:9}", "click #btn_modify_owner",
                "set \"#owner_list > tr[data-owner_no=O2] [field=short_name]\" Deux", "click #btn_save", "show #owner_list", "close");
            Clean(output);
            Assert.Contains("CLOSE OwnerRelationshipEditWindow 1", output);
            // Every column is kept on the row as a data- attribute, and fields missing from the
            // reply default to "" or 否. changed="1" marks a row that was edited.
            Assert.Contains("data-short_name=\"Deux\" data-full_name=\"\" data-address=\"\" data-remark=\"\" data-is_update_goods=\"否\" data-is_bind_goods=\"否\" data-is_disabled=\"否\" changed=\"1\"><td field=\"owner_no\">O2</td><td field=\"short_name\">Deux</td>",
                Screen(output, "<table id=\"owner_list\""));
        }

        [Fact]
        public void PlatformOvertimeIsEditedFromItsRow()
        {
            // The overtime field is filled from the chosen row; only the remark is changed before
            // saving.
            var output = Fresh("reply platform_overtime_query [{`rec_id`:5,`platform_id`:1,`platform_name`:`淘宝`,`overtime`:48,`remark`:`a`}]",
                "open CheckPlatformOvertimeWindow", "dblclick \"#overtime_list > tr[rec_id=5]\"", "show #overtime",
                "set #remark b", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("<input id=\"overtime\" type=\"number\" value=\"48\">", output);
            // The update sends rec_id 5 and platform_id 1, then the overtime as the string "48"
            // and the new remark "b".
            Assert.Contains("SERVER platform_overtime_update [5,1,\"48\",\"b\"]", output);
        }
        // ---- tabs, colours, options and text runs ----

        [Fact]
        public void ConsumableChangeOpensTheOrderOfTheChosenTab()
        {
            // The history row belongs to the out-change tab. Double-clicking it should open the
            // stock-out order by the row's consumeio_id, not by its own rec_id.
            var output = Fresh("open ConsumeStockSpecChangeWindow {`consume_id`:7}",
                "reply consume_change_history_query [{`rec_id`:1,`order_no`:`CO1`,`num`:2,`type`:2,`consumeio_id`:41}]",
                "select \"#bottom_tabs [panel=consume_out_change_list]\"", "dblclick \"#consume_out_change_list > tr[rec_id=1]\"",
                "close", "close");
            Assert.Contains("OPEN ConsumeStockOutWindow", output);
            // The lookup uses 41, the row's consumeio_id, rather than its rec_id of 1.
            Assert.Contains("SERVER consume_stock_out_get_by_id [41]", output);
        }

        [Fact]
        public void ProductionStopsAtAMaterialShortOfStock()
        {
            // The first reply lists the material M5 (2 per unit, stock 5) and the second lists the
            // product. A count of 3 asks for 2 × 3 = 6 of M5, more than the 5 in stock.
            var output = Fresh("reply goods_process_get_detail [{`rec_id`:0,`spec_id`:5,`spec_no`:`M5`,`goods_name`:`Wood`,`num`:2,`stock_num`:5}]",
                "reply goods_process_get_detail [{`rec_id`:0,`spec_id`:6,`spec_no`:`P6`,`goods_name`:`Chair`,`num`:1,`production_date`:`0000-00-00`,`expire_date`:`0000-00-00`}]",
                "open ProcessNewWindow {`bomID`:3,`processID`:0,`ownerId`:4,`bomName`:`B`,`bomFee`:0,`bomRemark`:``}",
                "set #sel_outware 1", "set #sel_inware 2", "set #process_count 3", "click #btn_save", "close");
            // The shortage alert must be the only alert, and no insert may reach the server.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 原料数量不足" }, Alerts(output));
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER goods_process_insert"));
            // The quick-produce path on an existing order: material M5 needs 2 but only 1 is in
            // stock.
            output = Fresh("reply goods_process_query [{`rec_id`:9,`process_no`:`P9`,`status`:27,`process_type`:0,`owner_id`:4,`out_warehouse_id`:1,`in_warehouse_id`:2}]",
                "open ProcessMgrWindow", "select \"#process_list > tr[rec_id='9']\"",
                "reply process_list_get_detail_info [{`rec_id`:31,`spec_id`:5,`process_no`:`P9`,`spec_no`:`M5`,`expect_num`:2,`num`:2,`stock_num`:1}]",
                "reply process_list_get_detail_info [{`rec_id`:32,`spec_id`:6,`process_no`:`P9`,`spec_no`:`P6`,`expect_num`:1,`num`:1,`production_date`:`0000-00-00`,`expire_date`:`0000-00-00`}]",
                "click #btn_quick_step_produce", "click #btn_copy_metail_num", "click #btn_producing", "close", "close");
            // This path must show the same single alert and must not send the quick-produce
            // request.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 原料数量不足" }, Alerts(output));
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER process_step_quick_produce"));
        }

        [Fact]
        public void AnOwnerTickedAloneIsSavedForTheEmployeeAndTheGroup()
        {
            // The employee has owner 1 granted directly, that is neither denied nor through a
            // group. The test then ticks owner 2 in the owner tab.
            var output = Fresh("reply hr_employee_query [{`rec_id`:5,`user_no`:`E5`,`fullname`:`Amy`}]", "reply sys_goods_owner_list [{`owner_id`:1,`owner_name`:`O1`},{`owner_id`:2,`owner_name`:`O2`}]", "open EmployeeRightWindow",
                "select #employee_list>tr[rec_id=5]", "reply cfg_employee_owner_get [{`owner_id`:1,`is_denied`:0,`is_group`:0}]",
                "select \"#bottom_tab .strip > [panel=owner]\"", "click \"#owner_list option[value=2]\"", "click #btn_save", "close");
            Clean(output);
            // The temporary import for the employee holds only owner 2 paired with 1.
            // cfg_employee_owner_chg then applies it to employee 5.
            Assert.Contains("SERVER sys_import_tmp [\"[[2,1]]\"]", output);
            Assert.Contains("SERVER cfg_employee_owner_chg [5]", output);
            output = Fresh("reply cfg_right_group_all [{`group_id`:1,`group_name`:`G1`}]", "reply sys_goods_owner_list [{`owner_id`:1,`owner_name`:`O1`},{`owner_id`:2,`owner_name`:`O2`}]", "open RightGroupWindow", "select \"#group_root > option[value='1']\"", "reply cfg_right_group_owner_get [{`owner_id`:1}]",
                "select \"#right .strip > [panel=owner]\"", "click \"#owner_list option[value=2]\"", "click #btn_save", "close");
            Clean(output);
            // The group already had owner 1. After owner 2 is ticked, the group's save carries
            // both pairs, [1,1] and [2,1], for group 1.
            Assert.Contains("SERVER sys_import_tmp [\"[[1,1],[2,1]]\"]", output);
            Assert.Contains("SERVER cfg_right_group_owner_chg [1]", output);
        }

        [Fact]
        public void RightsFolderIsCheckedWhenAllItsRightsAre()
        {
            // The goods folder holds goods_add, granted directly, and goods_edit, granted through
            // a group. Both rights count as held.
            var output = Fresh("reply hr_employee_query [{`rec_id`:5,`user_no`:`E5`,`fullname`:`Amy`}]", "reply sys_goods_owner_list [{`owner_id`:1,`owner_name`:`O1`},{`owner_id`:2,`owner_name`:`O2`}]", "open EmployeeRightWindow",
                "select #employee_list>tr[rec_id=5]",
                "reply cfg_employee_rights_get [{`right_code`:`goods_add`,`is_denied`:0,`is_group`:0},{`right_code`:`goods_edit`,`is_denied`:0,`is_group`:1}]",
                "select \"#bottom_tab .strip > [panel=rights]\"", "show \"#rights_tree option[value=goods]\"", "close");
            Clean(output);
            // With every right under it held, the folder option is shown as checked, with oval 0.
            Assert.StartsWith("<option value=\"goods\" oval=\"0\" state=\"checked\">", Screen(output, "<option value=\"goods\""));
        }

        [Fact]
        public void AreaPickerHandsBackTheCheckedCityWithItsProvince()
        {
            // The picker receives a list with one area given only by its ids, province 33 and city
            // 3301.
            var area = new List<object> { new Dictionary<string, object> { { "province_id", 33 }, { "city_id", 3301 } } };
            var output = RunWith("AreaSelectWindow", new Dictionary<string, object> { { "area", area } }, "click #btn_save");
            Clean(output);
            var city = (Dictionary<string, object>)area.Single();
            // Saving fills in the names on the same dictionary: 33 becomes 浙江省 and 3301 becomes
            // 杭州市.
            Assert.Equal("浙江省", city["province"]);
            Assert.Equal("杭州市", city["city"]);
        }

        [Fact]
        public void FloatingStaticTextKeepsItsTextOnSave()
        {
            // The template holds one absolutely placed StaticText node whose value is "Hello" and
            // whose desc and t are empty.
            var output = Fresh("reply cfg_print_template_list [{`rec_id`:5,`title`:`Send A`}]", "reply dict_print_field_group_get [{`group_no`:`g1`,`title`:`Order`}]",
                "reply dict_print_field_get [{`group_no`:`g1`,`title`:`Order No`,`field`:`order_no`,`dtype`:1,`transform`:``,`desc`:``,`is_nv`:1,`is_abs_only`:0,`cols`:``}]",
                "open PrintTemplateWindow {`type`:`sendbill`,`float`:0}",
                "reply cfg_print_template_get {`rec_id`:5,`title`:`Send A`,`logistics_ids`:`1`,`json`:`{\\`clip\\`:0,\\`width\\`:\\`100\\`,\\`height\\`:\\`150\\`,"
                + "\\`nodes\\`:[{\\`field\\`:\\`StaticText\\`,\\`abs\\`:1,\\`left\\`:\\`1\\`,\\`top\\`:\\`2\\`,\\`desc\\`:\\`\\`,\\`dtype\\`:0,\\`t\\`:\\`\\`,\\`value\\`:\\`Hello\\`,\\`width\\`:\\`30\\`}]}`}",
                "dblclick #template_list > tr[rec_id=5]", "click #btn_save", "close");
            Clean(output);
            // The saved template JSON is sent as a string, so its quotes appear escaped, and the
            // static text's value must survive the round trip.
            Assert.Contains("\\\"value\\\":\\\"Hello\\\"", output.Single(l => l.StartsWith("SERVER cfg_print_template_update")));
        }

        [Fact]
        public void DesignerSavesTheLabelsOfItsTexts()
        {
            // One node is a bound field with the label text "No:", and the other is static text
            // with the value "Hello".
            var output = Fresh("reply cfg_print_template_list [{`rec_id`:5,`title`:`Send A`}]", "reply dict_print_field_group_get [{`group_no`:`g1`,`title`:`Order`}]",
                "open PrintTemplateWindow {`type`:`sendbill`,`float`:0}",
                "reply cfg_print_template_get {`rec_id`:5,`title`:`Send A`,`logistics_ids`:`1`,`json`:`{\\`clip\\`:0,\\`width\\`:\\`100\\`,\\`height\\`:\\`150\\`,\\`nodes\\`:["
                + "{\\`field\\`:\\`order_no\\`,\\`desc\\`:\\`No\\`,\\`dtype\\`:1,\\`t\\`:\\`\\`,\\`nv\\`:1,\\`text\\`:\\`No:\\`,\\`value\\`:\\`\\`},"
                + "{\\`field\\`:\\`StaticText\\`,\\`desc\\`:\\`\\`,\\`dtype\\`:0,\\`t\\`:\\`\\`,\\`value\\`:\\`Hello\\`}]}`}",
                "dblclick #template_list > tr[rec_id=5]", "click #btn_save", "close");
            Clean(output);
            var save = output.Single(l => l.StartsWith("SERVER cfg_print_template_update"));
            // The field's label must be saved under text, while the static text keeps its content
            // under value.
            Assert.Contains("\\\"text\\\":\\\"No:\\\"", save);
            Assert.Contains("\\\"value\\\":\\\"Hello\\\"", save);
        }

        [Fact]
        public void ALabelFloatedAndDockedAgainKeepsItsText()
        {
            // A copy of the order_no field is dropped onto the page, and the third property row is
            // set to true and then back to false (floated, then docked). A title is set so the new
            // template can be saved.
            var output = Fresh("reply dict_print_field_group_get [{`group_no`:`g1`,`title`:`Order`}]",
                "reply dict_print_field_get [{`group_no`:`g1`,`title`:`Order No`,`field`:`order_no`,`dtype`:1,`transform`:``,`desc`:``,`is_nv`:1,`is_abs_only`:0,`cols`:``}]",
                "open PrintTemplateWindow {`type`:`sendbill`,`float`:0}", "drop `[group=g1] .sprite[field=order_no]` on #content copy",
                "set `#prop_list tr:nth-child(3) > td:nth-child(2)` true", "set `#prop_list tr:nth-child(3) > td:nth-child(2)` false",
                "set `#middle .flat_bar [field=title]` T", "click #btn_save", "close");
            Clean(output);
            // The label is built from the field's title plus a colon ("Order No" becomes "Order
            // No:") and must still be present after the float and dock.
            Assert.Contains("\\\"text\\\":\\\"Order No:\\\"", output.Single(l => l.StartsWith("SERVER cfg_print_template_insert")));
        }
        [Fact]
        public void ShopLabelTemplatesAreSavedFromTheClonedRows()
        {
            // The `bartender` lines turn a printer list on (printers A and B) and then off. Each
            // window's shop list is answered separately, S51 for the first and S52 for the second.
            var output = Fresh("bartender A,B", "reply sys_shop_list [{`shop_id`:51,`shop_name`:`S51`}]", "open ShopTagPrintSetting", "click #btn_save",
                "open PdaPrintSettingWindow {`port_id`:1,`unique_code`:2}", "set #ip 127.0.0.1", "set #port 9100", "check #print_logistics on",
                "reply sys_shop_list [{`shop_id`:52,`shop_name`:`S52`}]", "click #print_shoptag", "click #btn_save", "bartender off");
            Clean(output);
            // Both settings windows must close with the result 1.
            Assert.Contains("CLOSE ShopTagPrintSetting 1", output);
            Assert.Contains("CLOSE PdaPrintSettingWindow 1", output);
        }
        [Fact]
        public void PreviewOfTwoOrdersShowsEachInItsFrame()
        {
            // One template reply is needed for each of the two orders, so this line is fed twice
            // below.
            const string Label = "reply cfg_print_template_get {`rec_id`:7,`title`:`SF label`,`json`:`{\\`clip\\`:0,\\`width\\`:\\`100\\`,\\`height\\`:\\`150\\`,\\`nodes\\`:[{\\`field\\`:\\`logistics_no\\`,\\`desc\\`:\\`No:\\`,\\`dtype\\`:1,\\`t\\`:\\`\\`,\\`nv\\`:1,\\`text\\`:\\`No:\\`,\\`value\\`:\\`\\`,\\`width\\`:\\`50\\`}]}`}";
            var output = Fresh("reply stockout_order_sales_print_query [{`rec_id`:9,`logistics_no`:`LN9`,`owner_id`:1,`logistics_id`:30,`warehouse_id`:1,`stockout_id`:9},"
                + "{`rec_id`:10,`logistics_no`:`LN10`,`owner_id`:1,`logistics_id`:30,`warehouse_id`:1,`stockout_id`:10}]",
                "open StockSalesPrintWindow", "select #trade_list > tr[rec_id=9]", "check \"#trade_list > tr[rec_id=10]\" on",
                "reply cfg_print_template_logistics [{`rec_id`:7,`title`:`SF label`}]", "click #btn_print_logistics_more",
                "set #template_list 7", "set #printer_list Printer", Label, Label,
                "reply stockout_order_sales_batch_get [{`stockout_id`:9,`logistics_no`:`LN9`,`owner_id`:1,`warehouse_id`:1,`shop_name`:`Shop`,`receiver_mobile`:``,`receiver_telno`:``,`picklist_no`:``,`order_seq`:{`$long`:1}},"
                + "{`stockout_id`:10,`logistics_no`:`LN10`,`owner_id`:1,`warehouse_id`:1,`shop_name`:`Shop`,`receiver_mobile`:``,`receiver_telno`:``,`picklist_no`:``,`order_seq`:{`$long`:2}}]",
                "reply sys_goods_owner_all [{`owner_id`:1,`owner_name`:`Acme`}]", "reply sys_warehouse_all [{`warehouse_id`:1,`warehouse_name`:`WH1`}]",
                "click #btn_preview", "show #docs", "close", "close", "close");
            Clean(output);
            // Each order has its own print.html frame. The second order's frame shows the label
            // "No:" and its own number LN10, in a box 50mm wide taken from the node's width of 50.
            Assert.Contains(output, l => l.Contains("<frame src=\"print.html\"") && l.Contains("<body><div field=\"logistics_no\" t=\"\" nv=\"\" style=\"width: 50mm\"><div><text>No:</text></div><div><text>LN10</text></div></div></body>"));
        }
        // ---- window arguments in the types the windows take ----

        [Fact]
        public void WindowsTakeTheirIdListsMapsAndRowsAsTheirCodeReadsThem()
        {
            // Each window receives its argument in a different shape: a list of statuses, a list
            // of ids, a map keyed by spec id, and a list of rows.
            var output = Fresh("open StockTransferOrderSelectWindow {`status`:[10,20]}", "close",
                "open StockSalesSingleSortPrintWindow {`stockoutIds`:[5,6]}", "close",
                "open StockinBarcodePrintWindow {`spec_ids`:{`51`:2},`printed_num`:{},`warehouse_id`:1,`owner_id`:2}", "close",
                "open StockSalesSortDetailWindow [{`stockout_no`:`CK1`,`picklist_seq`:`3`,`spec_no`:`S1`,`num`:2,`un_pick_num`:1},{`stockout_no`:`CK1`,`picklist_seq`:`3`,`spec_no`:`S2`,`num`:3,`un_pick_num`:0}]",
                "show #total_num", "tick", "show #btn_ok", "close");
            Assert.DoesNotContain(output, l => l.StartsWith("EXCEPTION"));
            // The status list [10,20] becomes the 5-character value "10,20" under the 14-letter
            // name default_status.
            Assert.Contains(output, l => l.StartsWith("SERVER stock_transfer_query [\"14-default_status:0005-10,20;"));
            Assert.Contains("SERVER stockout_order_single_sort_print_query [\"5,6\"]", output);
            // The map {51:2} becomes one row with spec 51 and count 2.0; since printed_num is
            // empty, the row ends in 0.
            Assert.Contains("SERVER sys_import_tmp [\"[[51,2.0,0]]\"]", output);
            // The total is the sum of the rows' num: 2 + 3 = 5.
            Assert.Contains("<input id=\"total_num\" readonly=\"\" value=\"5\">", output);
            // The sort detail's OK button takes the focus once the window is shown.
            Assert.Contains("<button id=\"btn_ok\" state=\"focus\">确定</button>", output);
        }
        [Fact]
        public void ProductionOrderListsItsMaterialsByItsId()
        {
            // Selecting order 31 must request its materials by that id and list them.
            var output = Fresh("reply goods_process_query [{`rec_id`:31,`process_no`:`P31`,`status`:23,`process_type`:0}]", "open ProcessMgrWindow",
                "reply goods_process_material_detail_byprocessid [{`rec_id`:21,`spec_no`:`M5`,`num`:4}]", "select \"#process_list > tr[rec_id='31']\"",
                "show #material_list", "close");
            Clean(output);
            Assert.Contains("SERVER goods_process_material_detail_byprocessid [31]", output);
            Assert.Contains("<td field=\"spec_no\">M5</td>", Screen(output, "<table id=\"material_list\""));
        }
        [Fact]
        public void VolumeRuleLooksUpTheSpecOfTheChosenPackage()
        {
            // The first reply answers a setting read. The package reply then ties package 7 to
            // spec 41, whose dimensions start at length 2.
            var output = Fresh("reply sys_setting_get {`value`:`1`}", "open PackageRuleEditWindow 0",
                "reply goods_goods_package [{`rec_id`:7,`name`:`Box`,`spec_id`:41}]", "set #owner_id 3",
                "reply goods_spec_get_by_spec_id {`length`:2,`width`:3,`height`:4}", "select \"#package_id option[value='7']\"", "show #length", "close");
            Clean(output);
            Assert.Contains("SERVER goods_spec_get_by_spec_id [41]", output);
            // The spec's length of 2 is copied into the length widget.
            Assert.Contains("<widget type=\"decimal\" id=\"length\" field=\"length\" value=\"2\"></widget>", output);
        }
        [Fact]
        public void MappingKeepsItsVirtualOwnerForTheGoodsPicker()
        {
            // The mapping's virtual_owner_id is 5, the second of the two virtual owners that are
            // offered.
            var output = Fresh("reply goods_mapping_get {`spec_id`:7,`origin_owner_id`:2,`spec_no`:`S7`,`virtual_spec_id`:9,`virtual_owner_id`:5}",
                "reply sys_virtual_owner_by_owner_id [{`rec_id`:4,`name`:`VA`},{`rec_id`:5,`name`:`VB`}]", "open GoodsMappingEditWindow {`origin_spec_id`:7}",
                "click #btn_add_spec", "close", "close");
            Clean(output);
            // Adding a spec opens the goods picker filtered by owner 5, written as the 8-letter
            // name owner_id with the 1-character value "5".
            Assert.Contains("SERVER goods_spec_select [\"08-owner_id:0001-5\"]", output);
        }
        [Fact]
        public void CheckableMenuItemsHoldTheirTicks()
        {
            // The main window's menu is only shown. The print window's menu item is clicked, and
            // that click should store the item's tick in local config.
            var output = Fresh("open MainWindowHook", "show #mnu_setting", "close",
                "open StockSalesPrintWindow", "click \"#mnu_setting > li[key=print_sort_by_goods]\"", "close");
            Clean(output);
            Assert.Contains(output, l => l.Trim() == "<li topic=\"order\" type=\"check\" state=\"checked\">订单</li>");
            // After the click, print_sort_by_goods reads as true even though false is passed as
            // the default.
            Assert.True(RaldeRix.Model.LDB.Cfg.Get("print_sort_by_goods", false));
        }
        [Fact]
        public void AReasonJustAddedIsListedToPick()
        {
            // The first reply fills the list when the window opens. After a reason is added, the
            // list is read again, and the second reply returns the new reason with the old one.
            var output = Fresh("reply cfg_oper_reason_get_by_class [{`rec_id`:1,`title`:`Late`}]", "open ReasonSelectWindow {`type`:2}",
                "reply cfg_oper_reason_get_by_class [{`rec_id`:1,`title`:`Late`},{`rec_id`:2,`title`:`Broken`}]", "click #btn_add", "close",
                "show #sel_item", "close");
            Clean(output);
            // The select lists both reasons in the order of the second reply.
            Assert.Contains("<select id=\"sel_item\"><option value=\"1\">Late</option><option value=\"2\">Broken</option></select>", output);
        }
    }
}
