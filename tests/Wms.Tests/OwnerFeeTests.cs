/*
 * Drives the warehouse client through scripted sessions and checks what it recorded, for the owner
 * screens: virtual owners and their linked owners, the owner picker, origin-owner stock,
 * consumable mappings, automated storage stock, owner fee summaries and details, storage fee
 * policies and logistics ticket quotas. Each test passes a script to Lines, calls Clean, then
 * asserts on the SERVER, ALERT, CONFIRM, OPEN, CLOSE, TITLE and EXPORT lines, or on a window's
 * markup cut out by Screen. In each script a reply line sits ahead of the UI step that makes the
 * matching server call. The shared reply strings Owners, OwnerRows, Policies and Tickets are
 * reused by several tests. The collection attribute puts these tests in xUnit's "host" collection,
 * so they do not run in parallel with other tests in that collection.
 */
using System;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Owners: virtual owners and their related owners, origin-owner stock, consumable mapping,
    /// owners' fees (order, storage, stock-in), storage fee policies, and owners' logistics
    /// ticket quotas.
    /// </summary>
    [Collection("host")]
    public class OwnerFeeTests
    {
        /// <summary>
        /// Owner picker reply with two owners, rec_id 1 and 2; the rows the scripts select by
        /// rec_id must be among these.
        /// </summary>
        const string Owners = "reply sys_goods_owner_query [{`rec_id`:1,`owner_no`:`O1`,`short_name`:`One`},{`rec_id`:2,`owner_no`:`O2`,`short_name`:`Two`}]";
        /// <summary>
        /// Rows for owners O1 and O2 with full name, address and remark; queued ahead of the save
        /// that follows picking owners.
        /// </summary>
        const string OwnerRows = "reply sys_owner_get_list [{`rec_id`:4,`owner_no`:`O1`,`short_name`:`One`,`full_name`:`One Ltd`,`address`:`A`,`remark`:``},{`rec_id`:5,`owner_no`:`O2`,`short_name`:`Two`,`full_name`:`Two Ltd`,`address`:`B`,`remark`:``}]";

        // ---- virtual owners ----

        [Fact]
        public void VirtualOwnerIsMadeFromPickedOwnersWithTheirFlags()
        {
            // The saves run in a fixed order: with no owner linked, then with update-goods on for
            // both owners, then with it on only for the first owner but bind-goods off, and last
            // with both flags on for the first owner. The three rejected saves and the accepted
            // one give the four alerts checked below, in the same order.
            var output = Lines("reply sys_virtual_owner_query [{`rec_id`:9,`virtual_owner_no`:`VO1`,`name`:`Group`}]", "open VirtualGoodsOwnerWindow",
                "reply sys_virtual_owner_relationship_get [{`rec_id`:1,`owner_no`:`O1`,`short_name`:`One`}]", "select #virtual_owner_list > tr[rec_id=9]",
                "click #btn_add", "set [qp=owner_id] 3", "click #btn_save",
                Owners, "click #btn_add_owner", "select #owner_list > tr[rec_id=1]", "menu #mnu_select",
                "select #owner_list > tr[rec_id=2]", "menu #mnu_select", OwnerRows, "click #btn_save",
                "click #btn_modify_owner",
                "check \"#owner_list > tr:nth-child(2) [field=is_update_goods]\" on", "check \"#owner_list > tr:nth-child(3) [field=is_update_goods]\" on",
                "click #btn_save", "check \"#owner_list > tr:nth-child(3) [field=is_update_goods]\" off", "click #btn_save",
                "check \"#owner_list > tr:nth-child(2) [field=is_bind_goods]\" on", "click #btn_save",
                "reply sys_virtual_owner_insert []", "click #btn_save", "close");
            Clean(output);
            // Selecting virtual owner 9 fetches its linked owners with its rec_id as the only
            // argument.
            Assert.Contains("SERVER sys_virtual_owner_relationship_get [9]", output);
            // Setting the owner field to 3 loads that owner by id.
            Assert.Contains("SERVER sys_goods_owner_get2 [3]", output);
            // Alerts yields the alert lines in order, so this checks both the count, four, and the
            // order of the rejections before the success.
            Assert.Equal(new[] { "ALERT 云仓WMS: 虚拟货主必须关联相应的实体货主，请点击[添加货主]进行添加!",
                "ALERT 旺店通WMS: 【更新虚拟货主货品】只允许有一个货主开启，请检查后重新点击保存。",
                "ALERT 旺店通WMS: 开启【更新虚拟货主货品】后，必须也开启【绑定货主对照表】。", "ALERT 云仓WMS: 保存成功" }, Alerts(output));
            // The picked rec_ids 1 and 2 are imported as a JSON array.
            Assert.Contains("SERVER sys_import_tmp [\"[1,2]\"]", output);
            Assert.Contains("CLOSE OwnerRelationshipEditWindow 1", output);
            // Each linked owner is encoded as key length, key, value length, value:
            // "08-owner_no:0002-O1" because "owner_no" has 8 characters and "O1" has 2. The first
            // owner carries the flags left on by the last edits, both 1; the second has both at 0.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"08-owner_no:0002-O1;15-is_update_goods:0001-1;13-is_bind_goods:0001-1;11-is_disabled:0001-0\\\",0],[0,\\\"08-owner_no:0002-O2;15-is_update_goods:0001-0;13-is_bind_goods:0001-0;11-is_disabled:0001-0\\\",0]]\"]", output);
            // Only the prefix is matched, so the rest of the insert payload is free to vary.
            Assert.Contains(output, l => l.StartsWith("SERVER sys_virtual_owner_insert [\"08-owner_id:0001-3;"));
            Assert.Contains("CLOSE VirtualOwnerEditWindow 1", output);
        }

        [Fact]
        public void VirtualOwnerEditAsksBeforeDisablingAndKeepsTheOwnerLocked()
        {
            // The virtual owner comes back disabled while an owner is still linked, so saving asks
            // for confirmation; the script answers "no", which must stop the update call.
            var output = Lines("reply sys_virtual_owner_query [{`rec_id`:9,`virtual_owner_no`:`VO1`,`name`:`Group`}]", "open VirtualGoodsOwnerWindow",
                "select #virtual_owner_list > tr[rec_id=9]",
                "reply sys_virtual_owner_get {`owner_id`:3,`virtual_owner_no`:`VO1`,`name`:`Group`,`is_disabled`:1}",
                "reply sys_virtual_owner_relationship_get [{`rec_id`:1,`owner_no`:`O1`,`short_name`:`One`,`is_update_goods`:`否`,`is_bind_goods`:`否`,`is_disabled`:`否`}]",
                "click #btn_chg", "show [qp=owner_id]",
                "reply sys_virtual_owner_relationship_get [{`rec_id`:1,`owner_no`:`O1`}]", "no", "click #btn_save", "close", "close");
            Clean(output);
            // In edit mode the owner selector is disabled.
            Assert.Contains("state=\"disabled\"", HostFixture.Screen(output, "<select qp=\"owner_id\""));
            Assert.Contains("CONFIRM 虚拟货主已经关联实体货主，是否依然停用？ -> no", output);
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER sys_virtual_owner_update"));
        }

        [Fact]
        public void VirtualOwnerKeepsTheOwnerOfItsOwnNumber()
        {
            // O1's owner number differs from the virtual owner number VO1, but here row 1 carries
            // VO1 itself, which is the owner that must be kept; row 2, O2, may be removed.
            const string Related = "reply sys_virtual_owner_relationship_get [{`rec_id`:1,`owner_no`:`VO1`,`short_name`:`Self`},{`rec_id`:2,`owner_no`:`O2`,`short_name`:`Two`}]";
            // Row 1 is deleted twice, the first time with "no" queued, and row 2 once; the second
            // Related reply feeds the refetch, so the linked list is requested exactly twice.
            var output = Lines("reply sys_virtual_owner_get {`owner_id`:3,`virtual_owner_no`:`VO1`,`name`:`Group`}", Related,
                "open VirtualOwnerEditWindow {`virtual_owner_id`:9}", "select #owner_list > tr[rec_id=1]", "no", "click #btn_del_owner",
                Related, "click #btn_del_owner", "select #owner_list > tr[rec_id=2]", "click #btn_del_owner", "show #owner_list", "close");
            Clean(output);
            // Only one refusal is expected, for the owner matching the virtual owner number.
            Assert.Equal(new[] { "ALERT 云仓WMS: 必须保留与虚拟货主编号一致的实体货主" }, Alerts(output));
            Assert.Equal(2, output.Count(l => l == "SERVER sys_virtual_owner_relationship_get [9]"));
            // The removed row 2 stays in the table and is flagged deleted.
            Assert.Contains("<tr rec_id=\"2\" data-rec_id=\"2\" data-owner_no=\"O2\" data-short_name=\"Two\" deleted=\"\" state=\"current\">", HostFixture.Screen(output, "<table id=\"owner_list\""));
        }

        [Fact]
        public void OwnerPickerSingleChoiceHandsBackTheOwner()
        {
            // A double-click on a row picks it and closes the picker with result 1.
            var output = Lines(Owners, "open OwnerSelectWindow {}", "dblclick #owner_list > tr[rec_id=2]");
            Clean(output);
            Assert.Contains("CLOSE OwnerSelectWindow 1", output);
        }

        [Fact]
        public void OriginOwnerStockSearchesByTheFilters()
        {
            var output = Lines("open StockOriginOwnerQueryWindow {}", "set [qp=spec_no] S1", "click #btn_search", "close");
            Clean(output);
            // Opening the window searches with an empty filter. Setting spec_no then gives
            // "07-spec_no:0002-S1": a 7-character key and a 2-character value. Calls ending in
            // "_list []" are dropped, so only the two queries are compared, in order.
            Assert.Equal(new[] { "SERVER stock_origin_owner_query [\"\"]", "SERVER stock_origin_owner_query [\"07-spec_no:0002-S1\"]" }, HostFixture.Server(output).Where(l => !l.EndsWith("_list []")));
        }

        // ---- consumable mapping ----

        [Fact]
        public void ConsumableMappingMapsQuicklyAndByHand()
        {
            // Row 5 is mapped by hand (is_auto 0) and row 6 automatically (is_auto 1); the last
            // step relies on row 6 to be refused.
            const string Mapping = "reply consume_goods_mapping_query [{`rec_id`:5,`consume_name`:`Box`,`owner_name`:`One`,`is_auto`:0},{`rec_id`:6,`consume_name`:`Bag`,`is_auto`:1}]";
            // Quick mapping is saved first with every owner selected but no consumable, which
            // gives the first alert. Consumables 8 and 9 are then checked and saved. After that
            // row 5 is edited by hand to package 21, and finally editing row 6 is refused.
            var output = Lines(Mapping, "open ConsumeSpecMappingWindow",
                "reply consume_spec_mapping_log [{`operator_name`:`amy`,`message`:`mapped`}]", "select #goods_list > tr[rec_id=5]",
                "reply sys_goods_owner_list [{`owner_id`:1,`owner_name`:`One`},{`owner_id`:2,`owner_name`:`Two`}]",
                "reply consume_goods_query [{`rec_id`:8,`consume_no`:`C8`,`consume_name`:`Box`},{`rec_id`:9,`consume_no`:`C9`,`consume_name`:`Bag`}]",
                "click #btn_quick_mapping", "click `div[name=owner] .btn_sel_all`", "click #btn_save",
                "check `#consume_list option[value='8']` on", "check `#consume_list option[value='9']` on", Mapping, "click #btn_save",
                "reply consume_spec_mapping_detail {`spec_id`:20,`owner_id`:2,`consume_name`:`Box`,`owner_name`:`One`}",
                "select #goods_list > tr[rec_id=5]", "click #btn_chg_goods", "show #package_id", "set #package_id 21", Mapping, "click #btn_save",
                "select #goods_list > tr[rec_id=6]", "click #btn_chg_goods", "close");
            Clean(output);
            Assert.Contains("SERVER consume_spec_mapping_log [5]", output);
            Assert.Equal(new[] { "ALERT 云仓WMS: 请选择耗材！", "ALERT 云仓WMS: 快速映射成功", "ALERT 云仓WMS: 映射成功", "ALERT 云仓WMS: 自动映射的货品映射不能修改" }, Alerts(output));
            Assert.Contains("SERVER consume_goods_query [\"\"]", output);
            // The quick mapping imports [id, kind] pairs: owners 1 and 2 with 0, consumables 8 and
            // 9 with 1.
            Assert.Contains("SERVER sys_import_tmp [\"[[1,0],[2,0],[8,1],[9,1]]\"]", output);
            Assert.Contains("SERVER consume_spec_mapping_quick []", output);
            // The package list is loaded for owner_id 2 from the detail reply, not for the owner
            // name shown in the grid.
            Assert.Contains("SERVER goods_goods_package [2]", output);
            // The package selector starts at the detail's spec_id 20.
            Assert.Contains("value=\"20\"", HostFixture.Screen(output, "<select id=\"package_id\""));
            // The manual mapping sends the row's rec_id 5 and the chosen package 21.
            Assert.Contains("SERVER consume_spec_mapping [5,21]", output);
        }

        [Fact]
        public void ConsumableMappingIsDisabledAndFailuresAreListed()
        {
            const string Mapping = "reply consume_goods_mapping_query [{`rec_id`:5,`consume_name`:`Box`}]";
            // The disable step's confirm is answered yes; its reply reports row 5 as failed, so a
            // failure window opens. That window is closed before row 5 is enabled again.
            var output = Lines(Mapping, "open ConsumeSpecMappingWindow",
                "select #goods_list > tr[rec_id=5]", "reply consume_spec_mapping_enabled [{`rec_id`:5,`consume_name`:`Box`,`owner_name`:`One`,`error`:`in use`}]",
                Mapping, "menu #mnu_disabled", "close", "select #goods_list > tr[rec_id=5]", "menu #mnu_enabled", "close");
            Clean(output);
            Assert.Contains("CONFIRM 确定要停用选中的货品映射吗？ -> yes", output);
            // Disabling passes true and enabling passes false.
            Assert.Contains("SERVER consume_spec_mapping_enabled [true]", output);
            Assert.Contains("TITLE 货品映射停用失败原因", output);
            Assert.Contains("SERVER consume_spec_mapping_enabled [false]", output);
            Assert.Contains("ALERT 云仓WMS: 启用成功", output);
        }

        // ---- automated storage stock ----

        [Fact]
        public void AutomatedStorageStockRemembersTheFiltersAndSearchesByImportedCodes()
        {
            // The first session searches with warehouses 1 and 2. The second opening shows the
            // same selection again, then searches by the imported codes S1;S2 with separator 5.
            var output = Lines("open WarehouseAutoTaskStockMgrWindow", "set #warehouse_list 1,2", "click #btn_search", "close",
                "open WarehouseAutoTaskStockMgrWindow", "show #warehouse_list",
                "click #btn_stock_detail_search_by_spec_no", "set #src_tids S1;S2", "set [field=tids_separator] 5", "click #btn_save", "close");
            Clean(output);
            // is_pop 5 goes along in the filter although the script never sets it;
            // "12-warehouse_id:0003-1,2" holds a 3-character value.
            Assert.Contains("SERVER stock_auto_task_query [\"06-is_pop:0001-5;12-warehouse_id:0003-1,2\"]", output);
            Assert.Contains("value=\"1,2\"", HostFixture.Screen(output, "<select id=\"warehouse_list\""));
            Assert.Contains("SERVER sys_import_tmp [\"[\\\"S1\\\",\\\"S2\\\"]\"]", output);
            // Searching by imported codes puts "12-more_spec_no:0001-1" in front of the remembered
            // filters, while the codes themselves travel through sys_import_tmp.
            Assert.Contains("SERVER stock_auto_task_query [\"12-more_spec_no:0001-1;06-is_pop:0001-5;12-warehouse_id:0003-1,2\"]", output);
        }

        // ---- owners' fees ----

        [Fact]
        public void OwnerFeesOpenTheirDetailsForTheChosenOwner()
        {
            // The summary row gives warehouse 2 and owner 3. Each detail menu opens a window and
            // is closed in turn, and the order-fee detail also runs a search by imported logistics
            // numbers with separator 4.
            var output = Lines("reply owner_fee_query [{`rec_id`:1,`owner_name`:`One`,`warehouse_id`:2,`owner_id`:3}]", "open OwnerFeeStaWindow",
                "set #start_date 2026-12-01", "set #end_date 2026-12-10", "select #owner_fee_list > tr[rec_id=1]",
                "menu #order_fee_detail", "show #owner_id", "click #btn_owner_fee_search_by_logistics_nos", "set #src_tids SF1,SF2", "set [field=tids_separator] 4", "click #btn_save", "close",
                "menu #stockin_fee_detail", "close", "menu #storage_fee_detail", "close", "close");
            Clean(output);
            // The detail's filters start at what the summary handed over, and are sent.
            const string Chosen = "12-warehouse_id:0001-2;08-owner_id:0001-3;10-start_date:0010-2026-12-01;08-end_date:0010-2026-12-10";
            Assert.Contains("SERVER owner_order_fee_detail_query [\"" + Chosen + "\"]", output);
            // The detail keeps the handed-over owner 3 and does not let it change.
            Assert.Contains("state=\"disabled\" value=\"3\"", HostFixture.Screen(output, "<select id=\"owner_id\""));
            Assert.Contains("SERVER sys_import_tmp [\"[\\\"SF1\\\",\\\"SF2\\\"]\"]", output);
            // "more_logistics_no" has 17 characters; its flag 1 is put in front of the handed-over
            // filters.
            Assert.Contains("SERVER owner_order_fee_detail_query [\"17-more_logistics_no:0001-1;" + Chosen + "\"]", output);
            Assert.Contains("SERVER owner_stockin_fee_query [\"" + Chosen + "\"]", output);
            Assert.Contains("SERVER owner_storage_fee_query [\"" + Chosen + "\"]", output);
            // The storage fee detail opens in its own window.
            Assert.Contains("OPEN OwnerStorageFeeStaWindow", output);
        }

        // ---- storage fee policies ----

        const string Policies = "reply owner_storage_policy_query [{`rec_id`:4,`name`:`Std`,`price`:1.5}]";

        [Fact]
        public void StoragePoliciesAreAddedEditedDisabledDeletedAndExported()
        {
            // GetTempFileName creates an empty temporary file; the export writes into it.
            var file = System.IO.Path.GetTempFileName();
            // The script adds "Cold", edits policy 4's price to 1.8, disables policy 4, declines
            // the delete with "no", then exports. Policies is queued again before each save so the
            // list can reload.
            var output = Lines(Policies, "open StorageOwnerPolicyWindow {}", "click #btn_add_policy",
                "set [field=name] Cold", "set [field=price] 2.5", "set [field=charging_date] 2026-12-01", Policies, "click #btn_save",
                "select #owner_storage_policy_list > tr[rec_id=4]", "reply owner_storage_policy_get {`name`:`Std`,`price`:1.5,`charging_date`:`2026-11-01`}",
                "click #btn_chg_policy", "set [field=price] 1.8", Policies, "click #btn_save",
                "select #owner_storage_policy_list > tr[rec_id=4]", Policies, "click #btn_disable_policy",
                "select #owner_storage_policy_list > tr[rec_id=4]", "no", "click #btn_del_policy",
                "reply owner_storage_policy_query [{`name`:`Std`,`price`:1.5}]", "file " + file, "click #btn_export", "close");
            Clean(output);
            // Fields left empty are still sent, with length 0000.
            Assert.Contains("SERVER owner_storage_policy_insert [\"04-name:0004-Cold;12-warehouse_id:0000-;08-owner_id:0000-;13-charging_date:0010-2026-12-01;05-price:0003-2.5;06-remark:0000-\"]", output);
            // The name and charging date come from the get reply and only the price changes;
            // policy_id 4 is appended last, "09-policy_id:0001-4".
            Assert.Contains("SERVER owner_storage_policy_update [\"04-name:0003-Std;12-warehouse_id:0000-;08-owner_id:0000-;13-charging_date:0010-2026-11-01;05-price:0003-1.8;06-remark:0000-;09-policy_id:0001-4\"]", output);
            Assert.Contains("SERVER owner_storage_policy_disable_or_enable [1]", output);
            Assert.Contains("ALERT 仓储管理系统: 停用策略成功", output);
            // The declined confirmation means no delete call is made.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER owner_storage_policy_delete"));
            Assert.Contains("EXPORT " + file + " 1", output);
            // The export's header row holds the columns of the query reply, name and price.
            Assert.Equal("name,price", System.IO.File.ReadAllLines(file)[0]);
            System.IO.File.Delete(file);
        }

        [Fact]
        public void StoragePolicyRefusesAnInvalidPriceAndNamesADuplicate()
        {
            // The price "abc" blocks the first save before any server call, so exactly one insert
            // is made. The server's duplicate-key error 101 on that insert becomes a name-exists
            // alert, and the window stays open.
            var output = Lines("open StorageOwnerPolicyDetailWindow 0", "set [field=price] abc", "click #btn_save", "set [field=price] 3",
                "reply owner_storage_policy_insert {`error`:101,`message`:`Duplicate entry for key 'UNI_cfg_owner_storage_charge_policy_name'`}",
                "click #btn_save", "close");
            Clean(output);
            Assert.DoesNotContain("CLOSE StorageOwnerPolicyDetailWindow 1", output);
            Assert.Single(output, l => l.StartsWith("SERVER owner_storage_policy_insert"));
            Assert.Contains("ALERT 旺店通WMS: 策略名称已存在", output);
        }

        // ---- owners' logistics tickets ----

        const string Tickets = "reply owner_logistics_tickets_query [{`rec_id`:1,`ticket_id`:1,`owner_id`:2,`ticket_name`:`T1`,`available_num`:100,`is_disabled`:0,`is_unlimited`:0,`is_recycle`:1}]";

        [Fact]
        public void TicketQuotasAreMadeEditedAndToppedUp()
        {
            // Four dialogs run on ticket row 1: new, modify, top-up by 20 with remark "top", and
            // deduction of 5. The deduction's reply lists a failure.
            var output = Lines(Tickets, "open OwnerLogisticsTicketsWindow",
                "reply owner_logistics_tickets_detail_get [{`rec_id`:7,`logistics_name`:`SF`}]", "select #owner_logistics_list > tr[rec_id=1]",
                "click #btn_new", "set #owner_id 2", "set #ticket_name T2", "set #available_num 50", Tickets, "click #btn_save",
                "select #owner_logistics_list > tr[rec_id=1]", "click #btn_modify", "show #available_num", "set #ticket_name T1b", Tickets, "click #btn_save",
                "select #owner_logistics_list > tr[rec_id=1]", "click #btn_add_ticket", "set #num 20", "set #remark top", Tickets, "click #btn_save",
                "select #owner_logistics_list > tr[rec_id=1]", "click #btn_minus_ticket", "set #num 5",
                "reply owner_logistics_tickets_change [{`ticket_name`:`T1`,`message`:`not enough`}]", "click #btn_save", "close", "close");
            Clean(output);
            // Selecting the row loads its carriers by the row's ticket id.
            Assert.Contains("SERVER owner_logistics_tickets_detail_get [1]", output);
            // The insert sends the starting count as its own object, ahead of owner and name.
            Assert.Contains(output, l => l.StartsWith("SERVER owner_logistics_ticket_insert [{\"available_num\":50},{\"owner_id\":2,\"ticket_name\":\"T2\""));
            // On modify, the available count is locked at the list's 100.
            Assert.Contains("state=\"disabled\" value=\"100\"", HostFixture.Screen(output, "<input type=\"number\" id=\"available_num\""));
            Assert.Contains(output, l => l.StartsWith("SERVER owner_logistics_ticket_update [{\"ticket_id\":1},{\"owner_id\":2,\"ticket_name\":\"T1b\""));
            Assert.Contains("TITLE 充值物流单", output);
            // Top-up sends 1, 20, "top" and deduction sends 2, 5 with an empty remark; the first
            // argument is what tells the two kinds of change apart on the same row.
            Assert.Contains("SERVER owner_logistics_tickets_change [1,20,\"top\"]", output);
            Assert.Contains("SERVER owner_logistics_tickets_change [2,5,\"\"]", output);
            // A reply with messages opens the error list, and the change window still closes with
            // result 1.
            Assert.Contains("OPEN ErrorListWindow", output);
            Assert.Contains("CLOSE LogisticsTicketsChangeWindow 1", output);
        }

        [Fact]
        public void TicketQuotaCarriersAreAddedAndRemovedAndItsNumbersShown()
        {
            // The first save has no carrier and is refused. Carriers 3 and 4 are then saved and
            // detail row 7 is deleted. After that the ticket's numbers are listed and the change
            // log is exported.
            var output = Lines(Tickets, "open OwnerLogisticsTicketsWindow",
                "reply owner_logistics_tickets_detail_get [{`rec_id`:7,`logistics_name`:`SF`}]", "select #owner_logistics_list > tr[rec_id=1]",
                "click #btn_add_logisitics", "click #btn_save", "set #logistics_id 3,4",
                "reply owner_logistics_tickets_detail_get [{`rec_id`:7,`logistics_name`:`SF`}]", "click #btn_save",
                "select #logistics_detail_list > tr[rec_id=7]", "click #btn_del_logisitics",
                "menu #mnu_select", "close", "click #btn_ticket_change_log", "click #btn_export", "close", "close");
            Clean(output);
            // Carrier choices are loaded for the row's owner 2.
            Assert.Contains("SERVER cfg_logistics_list_by_owner_id [2]", output);
            Assert.Contains("SERVER sys_import_tmp [\"[3,4]\"]", output);
            // The carrier insert passes owner 2 and ticket 1 from the selected row; the carriers
            // themselves are imported just above.
            Assert.Contains("SERVER owner_logistics_ticket_detail_insert [2,1]", output);
            // The detail row id is sent as a string.
            Assert.Contains("SERVER owner_logistics_delete_logistics [\"7\"]", output);
            Assert.Contains("SERVER ticket_logistics_no_query [\"09-ticket_id:0001-1\"]", output);
            Assert.Contains("SERVER ticket_change_log_query [\"\"]", output);
            Assert.Contains(output, l => l.StartsWith("EXPORT "));
            // Exactly three alerts, in this order: no carrier, saved, deleted.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择物流公司", "ALERT 仓储管理系统: 保存成功！", "ALERT 仓储管理系统: 删除成功" }, Alerts(output));
        }
    }
}
