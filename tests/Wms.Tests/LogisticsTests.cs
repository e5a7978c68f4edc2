/*
 * Drives the logistics windows through scripted sessions and checks the transcript each session
 * leaves behind. Each test passes Lines a list of steps: opening windows, setting fields,
 * selecting rows, clicking buttons and menus, naming export files and answering confirms. Reply
 * steps among them supply the rows that a named server call gets back, and Lines returns the
 * output as a list of lines. The asserts then look in that output for the server calls with their
 * arguments, the alerts and confirms shown, window close results, exported row counts and rendered
 * markup. The class sits in the xUnit "host" collection, so its tests do not run in parallel with
 * other classes in that collection.
 */
using System;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Logistics: carriers and their authorizations, fee matching, owner logistics fees, fee accounting, pickers, tracking and its platforms, sending statistics, refund numbers, consign cars, forbidden-carrier policies.
    /// </summary>
    [Collection("host")]
    public class LogisticsTests
    {
        /// <summary>
        /// Moving the third carrier up one place swaps its priority with the carrier above it, and
        /// stages only the pairs that changed. The free-waybill search asks about the selected
        /// carrier before the new order is saved.
        /// </summary>
        [Fact]
        public void ManageListMovesAPriorityUpShowsFreeNumbersAndSaves()
        {
            // The three carriers start with priorities 1, 2 and 3. Record 3 is selected before
            // moving it, because the move button acts on the selected row.
            var output = Lines("reply cfg_logistics_query [{`rec_id`:1,`logistics_name`:`SF`,`priority`:1},{`rec_id`:2,`logistics_name`:`YTO`,`priority`:2},{`rec_id`:3,`logistics_name`:`ZTO`,`priority`:3}]",
                "open LogisticsManageWindow",
                "select #logistics_list > tr[rec_id=3]",
                "click #btn_moveup",
                "reply sys_ext_cmd [{`province`:`P`,`city`:`C`,`area`:`A`,`address_detail`:`D`,`quantity`:5}]",
                "click #btn_search_waybill_count",
                "close",
                "click #btn_save",
                "close");
            Clean(output);
            // The waybill count query is sent with the selected record id 3 after it has been
            // moved, so moving a row does not change which record is selected.
            Assert.Contains("SERVER sys_ext_cmd [\"logistics\",\"search_abled_waybill\",3]", output);
            // Worked example: record 3 goes from priority 3 to 2 and record 2 from 2 to 3. Each
            // staged pair is [rec_id, new priority], and record 1 is left out because it keeps
            // priority 1.
            Assert.Contains("SERVER sys_import_tmp [\"[[3,2],[2,3]]\"]", output);
            // The priority update takes no arguments, so it works from the pairs staged just
            // before it.
            Assert.Contains("SERVER cfg_logistics_update_priority []", output);
            Assert.Contains("ALERT 仓储管理系统: 保存成功", output);
        }

        /// <summary>
        /// Covers adding an authorization, saving an edit only when the number is not held by
        /// another record, and disabling one from the row menu.
        /// </summary>
        [Fact]
        public void AuthorizationsAreAddedEditedUniqueByNumberAndDisabled()
        {
            // The new authorization sets only its number and shop name. The auth type is never
            // touched, which is why it reaches the server as null.
            var output = Lines("open LogisticsAuthMgrWindow",
                "click #btn_add",
                "set [field=authorize_no] A5",
                "set [field=shop_name] Shop5",
                "reply cfg_logistics_auth_all [{`rec_id`:4,`authorize_no`:`A4`,`shop_name`:`S`,`auth_type`:0}]",
                "click #btn_save",
                "select #auto_list > tr[rec_id=4]",
                "reply cfg_logistics_auth_get {`authorize_id`:4,`authorize_no`:`A4`,`shop_name`:`S`,`auth_type`:0}",
                "click #btn_chg",
                "reply cfg_logistics_auth_get_by_no {`authorize_id`:5}",
                "click #btn_save",
                "reply cfg_logistics_auth_get_by_no {`authorize_id`:4}",
                "reply cfg_logistics_auth_all [{`rec_id`:4,`authorize_no`:`A4`,`shop_name`:`S`,`auth_type`:0}]",
                "click #btn_save",
                "select #auto_list > tr[rec_id=4]",
                "menu #mnu_disable_auth",
                "close");
            Clean(output);
            // The list reload is called with no filter, both when the window opens and after each
            // save.
            Assert.Contains("SERVER cfg_logistics_auth_all []", output);
            Assert.Contains("SERVER cfg_logistics_auth_insert [{\"auth_type\":null,\"authorize_no\":\"A5\",\"shop_name\":\"Shop5\"}]", output);
            // The first edit save gets back authorize_id 5 for the number while record 4 is being
            // edited. A different record therefore holds that number, and the save stops with this
            // alert.
            Assert.Contains("ALERT 仓储管理系统: 授权编号已存在", output);
            // The second lookup returns id 4, the record being edited, so the number counts as its
            // own and the update goes through. The update sends the id as the key in one object
            // and the fields in another.
            Assert.Contains("SERVER cfg_logistics_auth_update [{\"authorize_id\":4},{\"auth_type\":0,\"authorize_no\":\"A4\",\"shop_name\":\"S\"}]", output);
            // Disabling from the menu sends only the selected record id 4.
            Assert.Contains("SERVER cfg_logistics_auth_disabled [4]", output);
        }

        /// <summary>
        /// Insured block: the window opens with a JSON string of authorization info whose
        /// insures_type is 2. Changing that type to 1 hides the block again.
        /// </summary>
        [Fact]
        public void CarrierAuthorizationShowsTheInsuredBlockForFixedInsurance()
        {
            // The authorize_info value is a JSON string nested inside the window argument, so its
            // inner quotes are escaped once more.
            var output = Lines("open LogisticAuthorizeWindow {`logistics_type`:9,`bill_type`:0,`authorize_info`:`{\\`customer_code\\`:\\`C1\\`,\\`insures_type\\`:2}`,`logistics_id`:3}",
                "show #info_11",
                "set [field=customer_pwd] pw",
                "set [field=insures_type] 1",
                "show #info_11",
                "click #btn_save");
            Clean(output);
            // The waybill check is made with the logistics_id 3 taken from the window argument.
            Assert.Contains("SERVER stock_logistics_no_check_by_logisticsid [3]", output);
            // Fixed-amount insurance (type 2) shows the amount; another type hides it.
            var blocks = output.Where(l => l.StartsWith("<div id=\"info_11\"")).ToArray();
            // The first snapshot is taken right after opening, with type 2 from the stored info;
            // the second is taken after the type is set to 1.
            Assert.Contains("display: block", blocks[0]);
            Assert.Contains("display: none", blocks[1]);
            // Saving closes the window with result 1.
            Assert.Contains("CLOSE LogisticAuthorizeWindow 1", output);
        }

        /// <summary>
        /// Adds a fee for a region of warehouse 2, then tries to copy the matches between
        /// warehouses, once with source and target the same and once between two different ones.
        /// </summary>
        [Fact]
        public void MatchByWarehouseAddsAFeeAndCopiesBetweenWarehouses()
        {
            // The setting reply is given before the window opens, so the value it carries is read
            // while the window is being set up.
            var output = Lines("reply sys_setting_get {`value`:`1`}",
                "open LogisticsMatchWindow",
                "set #warehouse_list 2",
                "select #region_tree > option[value=0]",
                "click #btn_add_fee",
                "set [field=logistics_id] 1",
                "set [field=first_weight] 1",
                "set [field=first_price] 10",
                "set [field=weight_step1] 0",
                "set [field=unit_step1] 1",
                "set [field=price_step1] 2",
                "set [field=weight_step2] 0",
                "set [field=unit_step2] 0",
                "set [field=price_step2] 0",
                "set [field=weight_step3] 0",
                "set [field=unit_step3] 0",
                "set [field=price_step3] 0",
                "set [field=weight_step4] 0",
                "set [field=unit_step4] 0",
                "set [field=price_step4] 0",
                "click #btn_save",
                "click #btn_logistics_copy",
                "set #warehouse_list 1",
                "set #warehouse_list_get 1",
                "click #btn_logistics_copy",
                "set #warehouse_list_get 2",
                "reply cfg_logistics_match_copy {`code`:0}",
                "click #btn_logistics_copy",
                "close",
                "close");
            Clean(output);
            // Every fee field is sent as the string typed into it. target_id 2 is the warehouse
            // chosen in the list, and level 0 matches the tree option with value 0.
            Assert.Contains("SERVER cfg_logistics_fee_insert [{\"logistics_id\":\"1\",\"first_weight\":\"1\",\"first_price\":\"10\",\"weight_step1\":\"0\",\"unit_step1\":\"1\",\"price_step1\":\"2\",\"weight_step2\":\"0\",\"unit_step2\":\"0\",\"price_step2\":\"0\",\"weight_step3\":\"0\",\"unit_step3\":\"0\",\"price_step3\":\"0\",\"weight_step4\":\"0\",\"unit_step4\":\"0\",\"price_step4\":\"0\",\"path\":\"2#,#1\",\"target_id\":2,\"level\":0,\"curMode\":\"1-\"}]", output);
            Assert.Contains("ALERT 仓储管理系统: 保存成功！", output);
            // With both source and target set to warehouse 1 the copy is refused before any server
            // call.
            Assert.Contains("ALERT 仓储管理系统: 不能同仓库复制", output);
            // Each field is written as the name's length, a dash, the name, a colon, the value's
            // length in four digits, a dash and the value, with fields joined by semicolons. For
            // example, targetId has 8 letters and value "2", which gives "08-targetId:0001-2".
            // Source 1 and target 2 come from the two lists.
            Assert.Contains("SERVER cfg_logistics_match_copy [\"12-curMatchMode:0001-1;10-originalId:0001-1;08-targetId:0001-2\"]", output);
            // The copy reply carries code 0, which this alert follows.
            Assert.Contains("ALERT 仓储管理系统: 复制成功", output);
        }

        /// <summary>
        /// Double-clicking a carrier loads it for editing, and saving sends the whole edited
        /// record.
        /// </summary>
        [Fact]
        public void SettingListEditsACarrier()
        {
            var output = Lines("reply dict_logistics_list [{`rec_id`:3,`logistics_name`:`SF`,`logistics_code`:`SF`}]",
                "open LogisticsSettingWindow",
                "reply dict_logistics_get {`rec_id`:3,`logistics_name`:`SF`,`logistics_code`:`SF`,`query_url`:``}",
                "dblclick #logistics_list > tr[rec_id=3]",
                "set [field=query_url] http://q",
                "click #btn_save",
                "close");
            Clean(output);
            // The update is keyed by rec_id 3, with the loaded name and code kept and the new
            // query URL added.
            Assert.Contains("SERVER dict_logistics_upadte [3,{\"logistics_name\":\"SF\",\"logistics_code\":\"SF\",\"query_url\":\"http://q\"}]", output);
            Assert.Contains("ALERT 旺店通WMS: 保存成功！", output);
        }

        /// <summary>
        /// Picking a different policy for one carrier row loads that policy's areas and weights,
        /// then saves the change for the warehouse and owner of the selected row.
        /// </summary>
        [Fact]
        public void OwnerLogisticsChangesAPolicyAndSaves()
        {
            // The owner row carries warehouse 1, owner 2 and weight type 1, and these three values
            // come back in the final update.
            var output = Lines("reply owner_logistics_query [{`rec_id`:7,`warehouse_name`:`W1`,`owner_name`:`O2`,`warehouse_id`:1,`owner_id`:2,`weight_type_value`:1}]",
                "reply owner_logistics_policy_query [{`rec_id`:11,`policy_name`:`P11`,`logistics_type`:4},{`rec_id`:12,`policy_name`:`P12`,`logistics_type`:4}]",
                "open LogisticsOwnerPolicyWindow",
                "reply owner_logistics_detail_type [{`logistics_type`:4,`policy_id`:11,`policy_name`:`P11`},{`logistics_type`:4,`policy_id`:12,`policy_name`:`P12`}]",
                "reply owner_logistics_query [{`rec_id`:21,`logistics_id`:1,`logistics_type`:4,`policy_id`:11}]",
                "select #owner_logistics_list > tr[rec_id=7]",
                "reply owner_logistics_policy_area [{`detail_id`:1,`province_id`:1,`province`:`Zhejiang`,`city_id`:0,`city`:``,`is_all_check`:1}]",
                "reply owner_logistics_policy_weight [{`detail_id`:1,`weight`:1,`price`:8}]",
                "select #logistics_list > tr[rec_id=21]",
                "show #policy_detail",
                "reply owner_logistics_policy_area []",
                "reply owner_logistics_policy_weight []",
                "set `#logistics_list > tr[rec_id=21] [field=policy_id]` 12",
                "click #btn_save",
                "close");
            Clean(output);
            // The policy type list is asked for with no arguments.
            Assert.Contains("SERVER owner_logistics_detail_type []", output);
            // Selecting carrier row 21 shows its current policy 11, so the areas and weights of 11
            // are fetched.
            Assert.Contains("SERVER owner_logistics_policy_area [11]", output);
            Assert.Contains("SERVER owner_logistics_policy_weight [11]", output);
            // Setting the row's policy to 12 fetches the areas and weights of 12. The empty
            // replies queued for this leave the detail blank.
            Assert.Contains("SERVER owner_logistics_policy_area [12]", output);
            Assert.Contains("SERVER owner_logistics_policy_weight [12]", output);
            // Each staged row is [carrier row id, logistics_id, policy_id]: row 21, carrier 1, new
            // policy 12.
            Assert.Contains("SERVER sys_import_tmp [\"[[21,1,12]]\"]", output);
            // The update takes warehouse 1, owner 2 and weight type 1 from owner row 7. The
            // changed policy itself is carried by the staged rows.
            Assert.Contains("SERVER owner_logistics_update_policy [1,2,1]", output);
            Assert.Contains("ALERT 旺店通WMS: 保存成功", output);
        }

        /// <summary>
        /// Adding an owner that already exists shows a readable alert in place of the database
        /// message. A new policy then saves with a new area row and its weight step.
        /// </summary>
        [Fact]
        public void OwnerLogisticsAddsAnOwnerAndAPolicyWithItsWeights()
        {
            // The first save gets the duplicate-key error reply. The second click has no reply
            // queued after it.
            var output = Lines("open LogisticsOwnerPolicyWindow",
                "click #btn_add",
                "set [field=warehouse_id] 1",
                "set [field=owner_id] 2",
                "reply owner_logistics_add {`error`:101,`message`:`Duplicate entry for key 'UNI_cfg_owner_logistics_fee_un'`}",
                "click #btn_save",
                "click #btn_save",
                "click #btn_add_policy",
                "set [field=policy_name] P1",
                "click #btn_add_area",
                "set `#policy_detail > div[rec_id=-2] [field=weight]` 1",
                "set `#policy_detail > div[rec_id=-2] [field=price]` 8",
                "reply owner_logistics_policy_insert {`policy_id`:13}",
                "reply owner_logistics_policy_query [{`rec_id`:13,`policy_name`:`P1`,`logistics_type`:4}]",
                "click #btn_save",
                "close");
            Clean(output);
            // The add dialog loads its detail with id 0, as a new record.
            Assert.Contains("SERVER owner_logistics_detail [0]", output);
            // The weight type is never set in this script, so it is sent as null.
            Assert.Contains("SERVER owner_logistics_add [{\"warehouse_id\":1,\"owner_id\":2,\"weight_type\":null}]", output);
            // A server error 101 whose message names the owner fee unique key is shown as this
            // owner-and-warehouse-exists alert.
            Assert.Contains("ALERT 旺店通WMS: 该货主、仓库已存在", output);
            // The new area row has rec_id -2, and its weight 1 and price 8 are staged in the
            // length-prefixed form, such as 06-weight for the six letters of weight.
            Assert.Contains("SERVER sys_import_tmp [\"[[-2,\\\"06-weight:0001-1;05-price:0001-8\\\",1]]\"]", output);
            // A new policy is sent with policy_id 0. logistics_type is empty, with a length of
            // 0000, because it was never set.
            Assert.Contains("SERVER owner_logistics_policy_insert [\"11-policy_name:0002-P1;14-logistics_type:0000-;09-policy_id:0001-0\"]", output);
            // Worked check: the insert reply gives policy 13, and the reloaded list with that
            // policy comes before this alert.
            Assert.Contains("ALERT 仓储管理系统: 保存成功！", output);
        }

        /// <summary>
        /// A new fee bill is refused without a carrier, then submitted once it has one. Selecting
        /// the bill twice shows its log, and the check lists the bills that failed.
        /// </summary>
        [Fact]
        public void FeeMaintenanceSubmitsANewBillAndListsCheckErrors()
        {
            // The carrier list reply comes before the window opens, so carrier 3 can be chosen in
            // the bill form.
            var output = Lines("reply cfg_logistics_list [{`logistics_id`:3,`logistics_name`:`SF`}]", "open LogisticsPayMaintainWindow",
                "click #btn_new_order",
                "click #btn_save",
                "set [field=logistics_id] 3",
                "set [field=logistics_no] SF100",
                "set [field=post_cost] 12.5",
                "reply stockout_logistics_fee_query [{`rec_id`:8,`logistics_no`:`SF100`,`status`:20}]",
                "click #btn_submit",
                "select #order_list > tr[rec_id=8]",
                "reply stockout_logistics_log_get_by_order [{`operator_name`:`amy`,`message`:`new`}]",
                "select #order_list > tr[rec_id=8]",
                "reply stockout_logistics_check [{`rec_id`:8,`logistics_name`:`SF`,`logistics_no`:`SF100`,`error`:`no fee`}]",
                "click #btn_check",
                "close",
                "close");
            Clean(output);
            // The first save comes before any field is set, so the carrier check stops it.
            Assert.Contains("ALERT 旺店通WMS: 物流公司不能为空", output);
            // Fields not filled are sent as null for warehouse and owner, empty strings for buyer
            // and address, 0 for goods count and 0.0 for volume. The typed cost 12.5 arrives as a
            // number.
            Assert.Contains("SERVER logistics_info_insert [0,true,{\"warehouse_id\":null,\"owner_id\":null,\"logistics_id\":3,\"logistics_no\":\"SF100\",\"buyer_nick\":\"\",\"receiver_address\":\"\",\"goods_count\":0,\"volume\":0.0,\"post_cost\":12.5}]", output);
            Assert.Contains("ALERT 旺店通WMS: 递交成功", output);
            // No answer is queued before this confirm, and it shows as answered yes.
            Assert.Contains("CONFIRM 确定审核物流单吗？ -> yes", output);
            // The check is sent the selected bill's id 8 as a string.
            Assert.Contains("SERVER stockout_logistics_check [\"8\"]", output);
        }

        /// <summary>
        /// Settling a bill whose actual postage differs from the expected one asks first. Answering
        /// no cancels; a second save answered yes updates the bill and charges it.
        /// </summary>
        [Fact]
        public void PayAccountSettlesTheBillAfterConfirmingTheDifference()
        {
            // Bill 5 has status 1, and its detail and totals replies are queued before the select
            // and the double-click that fetch them.
            var output = Lines("reply logistics_fee_order_mgr [{`rec_id`:5,`order_no`:`JS5`,`status`:1,`logistics_type`:4}]",
                "open LogisticsPayMgrWindow",
                "reply logistics_fee_order_detail_show [{`rec_id`:1,`logistics_no`:`SF1`,`weight`:1,`postage`:8}]",
                "select #order_list > tr[rec_id=5]",
                "reply logistics_fee_order_detail_sum {`count`:1,`sum_weight`:1,`sum_import_weight`:1,`sum_postage`:8,`sum_import_postage`:9}",
                "dblclick #order_list > tr[rec_id=5]",
                "set #real_postage 9",
                "set #edt_summary ok",
                "no",
                "click #btn_save",
                "click #btn_save",
                "close",
                "close");
            Clean(output);
            // The list is loaded with an empty condition string.
            Assert.Contains("SERVER logistics_fee_order_mgr [\"\"]", output);
            // Bill 5's details are asked for twice: once with numeric zero bounds and once with
            // string bounds that include negative zeros. Both calls carry the bill id 5 last.
            Assert.Contains("SERVER logistics_fee_order_detail_show [0,0,0,0,5]", output);
            Assert.Contains("SERVER logistics_fee_order_detail_show [\"0\",\"-0\",\"0\",\"-0\",5]", output);
            Assert.Contains("SERVER logistics_fee_order_detail_sum [5]", output);
            // The totals reply gives count 1, weights 1 and 1, postage 8 and imported postage 9.
            // These lead the update, followed by 0.000 and 0 for the actual postage and summary.
            Assert.Contains("SERVER logistics_fee_order_update [\"1\",\"1\",\"1\",\"8\",\"9\",\"0.000\",0,5]", output);
            // The no queued before the save answers this confirm, because the typed postage 9 is
            // not the expected 8.
            Assert.Contains("CONFIRM 实际结算邮资与应结算邮资不符，是否继续结算？ -> no", output);
            Assert.Contains("ALERT 仓储管理系统: 已取消结算！", output);
            Assert.Contains("CONFIRM 实际结算邮资与应结算邮资不符，是否继续结算？ -> yes", output);
            // On the yes path the update carries the typed actual postage 9 and summary ok in
            // place of 0.000 and 0.
            Assert.Contains("SERVER logistics_fee_order_update [\"1\",\"1\",\"1\",\"8\",\"9\",\"9\",\"ok\",5]", output);
            // Charging follows the update for the same bill 5 and is followed by the success
            // alert.
            Assert.Contains("SERVER logistics_fee_order_charge [5]", output);
            Assert.Contains("ALERT 仓储管理系统: 结算成功！", output);
        }

        /// <summary>
        /// Each picker refuses to go on with no carrier chosen. The ticket picker then stages the
        /// ticked carriers and reports the one that was already linked.
        /// </summary>
        [Fact]
        public void PickersChooseACarrierAndTicketCarriers()
        {
            // The search fills the list, but OK is clicked before any row is picked, which gives
            // the first alert.
            var output = Lines("open LogisticsSelectedWindow {}",
                "set [qp=logistics_name] SF",
                "reply cfg_logistics_query [{`rec_id`:3,`logistics_no`:`L3`,`logistics_name`:`SF`}]",
                "click #btn_serach",
                "click #btn_ok",
                "dblclick #logistics_list > tr[rec_id=3]",
                "reply cfg_logistics_list_by_owner_id [{`logistics_id`:3,`logistics_name`:`SF`},{`logistics_id`:4,`logistics_name`:`YTO`}]",
                "open SelectLogisticsWindow {`ticket_id`:6,`owner_id`:2}",
                "click #btn_save",
                "set #logistics_id 3,4",
                "reply owner_logistics_ticket_detail_insert [{`logistics_name`:`YTO`,`message`:`exists`}]",
                "click #btn_save",
                "close",
                "reply ticket_logistics_no_query [{`rec_id`:1,`logistics_no`:`SF1`}]",
                "open TicketLogisticsNoWindow {`ticket_id`:6}",
                "close");
            Clean(output);
            // The two pickers use alerts that differ only in the trailing full-width mark.
            Assert.Contains("ALERT 仓储管理系统: 请选择物流公司！", output);
            Assert.Contains("ALERT 仓储管理系统: 请选择物流公司", output);
            // The ticket picker stages the ticked ids 3 and 4 as a flat array.
            Assert.Contains("SERVER sys_import_tmp [\"[3,4]\"]", output);
            // The insert takes owner 2 and ticket 6 from the window argument, and the carriers
            // come from the staged array.
            Assert.Contains("SERVER owner_logistics_ticket_detail_insert [2,6]", output);
        }

        /// <summary>
        /// Ticking a carrier for the current employee stages [logistics_id, checked] for each row
        /// and saves.
        /// </summary>
        [Fact]
        public void PersonalLogisticsSavesTheTickedCarriers()
        {
            var output = Lines("reply cfg_logistics_by_employee [{`rec_id`:1,`logistics_id`:3,`logistics_name`:`SF`,`checked`:0}]",
                "open PersonalLogisticsWindow",
                "set `#logistics_list > tr[rec_id=1] [field=checked]` 1",
                "click #btn_save",
                "close");
            Clean(output);
            Assert.Contains("SERVER cfg_logistics_by_employee []", output);
            // The staged pair uses logistics_id 3, not the row's rec_id 1, together with the
            // ticked value 1.
            Assert.Contains("SERVER sys_import_tmp [\"[[3,1]]\"]", output);
            // The update takes no arguments, so it depends on the pairs just staged.
            Assert.Contains("SERVER cfg_employee_logistics_update []", output);
            Assert.Contains("ALERT 仓储管理系统: 保存成功！", output);
        }

        /// <summary>
        /// Covers the tracking list: a shop search, a track query for the selected row, a platform
        /// switch, a repush that reports failures, a flag change and an export.
        /// </summary>
        [Fact]
        public void TrackingSearchesByShopQueriesSwitchesRepushesFlagsAndExports()
        {
            // The two flag replies come before opening: the first returns no flags and the second
            // returns flag 2. Flag 2 is the one picked later from the menu.
            var output = Lines("reply cfg_flags_get_by_class []", "reply cfg_flags_get_by_class [{`flag_id`:2,`flag_name`:`红`}]",
                "reply logsitics_platform_list [{`track_platform`:3,`name`:`快递100`}]", "open SendLogisticsTrackWindow",
                "set [qp=shop_id] 5",
                "reply logistics_track_query [{`rec_id`:31,`stockout_no`:`CK31`,`logistics_no`:`SF31`,`authorization_id`:2,`status`:1,`flag_id`:0},{`rec_id`:32,`stockout_no`:`CK32`,`logistics_no`:`SF32`,`authorization_id`:2,`status`:1,`flag_id`:0}]",
                "click #btn_search",
                "reply logistics_track_detail_get [{`track_time`:`2026-12-01`,`track_info`:`picked up`}]",
                "select #send_logistics_track_list > tr[rec_id=31]",
                "show #logistics_track_detail",
                "reply logistics_track_query_by_ids [{`rec_id`:31,`logistics_no`:`SF31`}]",
                "menu #mnu_query_track",
                "click #get_track",
                "reply logistics_track_query [{`rec_id`:31,`stockout_no`:`CK31`,`logistics_no`:`SF31`,`authorization_id`:2,`status`:1,`flag_id`:0}]",
                "close",
                "select #send_logistics_track_list > tr[rec_id=31]",
                "menu #mnu_change_platform > li[value=3]",
                "reply logistics_track_query [{`rec_id`:31,`stockout_no`:`CK31`,`logistics_no`:`SF31`,`authorization_id`:2,`status`:1,`flag_id`:0}]",
                "close",
                "reply logistics_track_repush [{`rec_id`:31,`stockout_no`:`CK31`,`error`:`closed`}]",
                "select #send_logistics_track_list > tr[rec_id=31]",
                "reply logistics_track_query [{`rec_id`:31,`stockout_no`:`CK31`,`logistics_no`:`SF31`,`authorization_id`:2,`status`:1,`flag_id`:0}]",
                "menu #mnu_repush",
                "close",
                "select #send_logistics_track_list > tr[rec_id=31]",
                "menu #mnu_chg_flag > li[value=2]",
                "file /tmp/track_export.csv",
                "reply logistics_track_query_new_export [{`stockout_no`:`CK31`,`logistics_no`:`SF31`}]",
                "click #bnt_export_new",
                "close");
            Clean(output);
            // The query-by-ids menu stages the selected row id 31 before the query.
            Assert.Contains("SERVER sys_import_tmp [\"[31]\"]", output);
            // The track fetch passes the row's authorization_id 2 and the staged id as a string.
            Assert.Contains("SERVER sys_ext_cmd [\"logistics\",\"get_logistics_track_detail\",2,\"31\"]", output);
            Assert.Contains("ALERT 仓储管理系统: 查询成功", output);
            // The platform change sends the selected id as a string together with the platform
            // value 3 from the menu item.
            Assert.Contains("SERVER logistics_track_platform_change [\"31\",3]", output);
            // The repush stages [rec_id, authorization_id] for each selected row, which here is
            // [31, 2].
            Assert.Contains("SERVER sys_import_tmp [\"[[31,2]]\"]", output);
            // The repush call itself takes no arguments. Its reply lists the row that failed.
            Assert.Contains("SERVER logistics_track_repush []", output);
            Assert.Contains("CONFIRM 确定要修改标记吗? -> yes", output);
            // After the confirm, the flag change sends only the chosen flag 2.
            Assert.Contains("SERVER logistics_track_chg_flag [2]", output);
            // The export writes the one row that the export query returned.
            Assert.Contains("EXPORT /tmp/track_export.csv 1", output);
        }

        /// <summary>
        /// Adds a tracking platform authorization, shows a readable alert when an edit hits a
        /// duplicate name, and disables one from the list.
        /// </summary>
        [Fact]
        public void TrackingPlatformsAreAddedEditedAndDisabled()
        {
            // The customer number entered in the form goes into the stored track_auth JSON string,
            // not into a field of its own.
            var output = Lines("open LogisticsTrackPlatformAuthorizationWindow",
                "click #btn_new",
                "set #track_platform 3",
                "set #auth_name K1",
                "set #customer_no C9",
                "reply logistics_track_platform_authorization_query [{`rec_id`:4,`auth_name_show`:`K1`,`auth_name`:`K1`,`track_platform`:3,`track_auth`:`{\\`customer_no\\`:\\`C9\\`,\\`password\\`:\\`\\`}`}]",
                "click #btn_save",
                "dblclick #platform_authorization_list > tr[rec_id=4]",
                "show #no_div",
                "set #customer_no C10",
                "reply logistics_track_platform_authorization_update {`error`:101,`message`:`Duplicate entry 'K1' for key 'UK_logistics_platform_authorization'`}",
                "click #btn_save",
                "close",
                "select #platform_authorization_list > tr[rec_id=4]",
                "reply logistics_track_platform_authorization_disabled [{`auth_name`:`K1`,`message`:`in use`}]",
                "click #btn_disable",
                "close",
                "close");
            Clean(output);
            // The track_auth value is a JSON string built from customer_no C9 and an empty
            // password, nested inside the insert object.
            Assert.Contains("SERVER logistics_track_platform_authorization_insert [{\"auth_name\":\"K1\",\"track_platform\":3,\"track_auth\":\"{\\\"customer_no\\\":\\\"C9\\\",\\\"password\\\":\\\"\\\"}\"}]", output);
            Assert.Contains("ALERT 仓储管理系统: 保存成功！", output);
            // The edit sends the same fields with the new customer number C10 and adds rec_id 4 to
            // the object.
            Assert.Contains("SERVER logistics_track_platform_authorization_update [{\"auth_name\":\"K1\",\"track_platform\":3,\"track_auth\":\"{\\\"customer_no\\\":\\\"C10\\\",\\\"password\\\":\\\"\\\"}\",\"rec_id\":4}]", output);
            // A server error 101 naming the platform authorization unique key is shown as the
            // duplicate-name alert.
            Assert.Contains("ALERT 旺店通WMS: 授权名称不能重复", output);
            // Disabling stages the selected id 4, and the disable call then takes no arguments.
            Assert.Contains("SERVER sys_import_tmp [\"[4]\"]", output);
            Assert.Contains("SERVER logistics_track_platform_authorization_disabled []", output);
        }

        /// <summary>
        /// The history tracking window adds the history flag to every search it sends.
        /// </summary>
        [Fact]
        public void HistoryTrackingAlwaysAsksForPastShipments()
        {
            var output = Lines("reply sys_shop_list [{`shop_id`:5,`shop_name`:`Shop5`}]", "open HisSendLogisticsTrackWindow",
                "reply his_logistics_track_query [{`rec_id`:9,`logistics_no`:`SF9`}]",
                "click #btn_search",
                "reply logistics_track_detail_get [{`track_time`:`t`,`track_info`:`i`}]",
                "select #send_logistics_track_list > tr[rec_id=9]",
                "set [qp=shop_id] 5",
                "click #btn_search",
                "close");
            Clean(output);
            // A search with no shop chosen sends only is_history set to 1.
            Assert.Contains("SERVER his_logistics_track_query [\"10-is_history:0001-1\"]", output);
            // A chosen shop goes to the query as the shop list, beside the history flag.
            Assert.Contains("SERVER his_logistics_track_query [\"09-shop_list:0001-5;10-is_history:0001-1;07-shop_id:0001-5\"]", output);
            // The detail fetch for row 9 passes a second argument of 1.
            Assert.Contains("SERVER logistics_track_detail_get [9,1]", output);
        }

        /// <summary>
        /// Sending statistics: an owner total on opening, a carrier total after switching type, a
        /// detail list, and a packager analysis with a total row that is exported.
        /// </summary>
        [Fact]
        public void SendingStatisticsCollectDetailAndPackageTotals()
        {
            // The collect window opens with nothing selected, which accounts for the first owner
            // total query.
            var output = Lines("open SendCollectWindow",
                "set #type_collect_list 3",
                "reply sta_send_collect_bylogistics [{`name`:`SF`,`order_count`:4,`goods_count`:9}]",
                "click #btn_search",
                "show #collect_list",
                "close",
                "reply sta_send_detail_query [{`rec_id`:1,`stockout_no`:`CK1`,`logistics_no`:`SF1`,`goods_count`:2}]",
                "open SendDetailWindow",
                "close",
                "open SendPackAnalysisWindow",
                "reply sta_send_packager_analysis [{`packager_name`:`amy`,`package_count`:3},{`packager_name`:`bob`,`package_count`:4}]",
                "click #btn_search",
                "show #trade_list",
                "file /tmp/pack.csv",
                "click #btn_export",
                "close");
            Clean(output);
            // The owner total is queried with an empty condition when the window opens.
            Assert.Contains("SERVER sta_send_collect_byowner [\"\"]", output);
            // Switching the type list to 3 changes the query to the per-carrier total.
            Assert.Contains("SERVER sta_send_collect_bylogistics [\"\"]", output);
            // The packager analysis query takes 3 and an empty condition string.
            Assert.Contains("SERVER sta_send_packager_analysis [3,\"\"]", output);
            // The export writes 3 rows: the two packagers plus the total row.
            Assert.Contains("EXPORT /tmp/pack.csv 3", output);
            // The per-carrier total shows the order count 4 from the reply.
            Assert.Contains("<td field=\"order_count\">4</td>", HostFixture.Screen(output, "<table id=\"collect_list\""));
            // The package analysis adds a total row under the rows it got.
            Assert.Contains("<td field=\"package_count\">7</td>", HostFixture.Screen(output, "<table id=\"trade_list\""));
        }

        /// <summary>
        /// Refund numbers are added with their carrier, saved with per-number errors, cut down by
        /// deleting a row and saving again, then searched and unpacked.
        /// </summary>
        [Fact]
        public void RefundNumbersAreEnteredSavedWithErrorsAndUnpacked()
        {
            // The first add comes before any carrier or number is set. Each later add takes the
            // current carrier 3 and the typed number.
            var output = Lines("reply cfg_logistics_list [{`logistics_id`:3,`logistics_name`:`SF`}]", "open RefundLogistiscsWindow {}",
                "click #btn_add",
                "set #logistics_id 3",
                "set #edt_logistics_no SF7",
                "click #btn_add",
                "set #edt_logistics_no SF8",
                "click #btn_add",
                "show #logistics_list",
                "reply stock_refund_logistics_insert [{`logistics_no`:`SF8`,`error`:`exists`}]",
                "click #btn_save",
                "close",
                "select #logistics_list > tr[data-logistics_no=SF7]",
                "yes",
                "menu #mnu_delete",
                "reply stock_refund_logistics_query [{`rec_id`:5,`logistics_no`:`SF8`}]",
                "click #btn_save",
                "reply stock_refund_logistics_query [{`rec_id`:5,`logistics_no`:`SF8`}]",
                "click #btn_search",
                "select #logistics_list > tr[rec_id=5]",
                "click #btn_unpack",
                "close");
            Clean(output);
            // Both numbers are staged as [logistics_id, number] with the same carrier 3.
            Assert.Contains("SERVER sys_import_tmp [\"[[3,\\\"SF7\\\"],[3,\\\"SF8\\\"]]\"]", output);
            // The insert takes no arguments. Its reply flags SF8 as existing, and the list stays
            // open with both rows.
            Assert.Contains("SERVER stock_refund_logistics_insert []", output);
            // The yes queued before the menu answers this delete confirm for row SF7.
            Assert.Contains("CONFIRM 是否删除该行信息? -> yes", output);
            // The second save stages only SF8, because SF7 was deleted.
            Assert.Contains("SERVER sys_import_tmp [\"[[3,\\\"SF8\\\"]]\"]", output);
            // Unpack sends the selected record id 5 as a string.
            Assert.Contains("SERVER stock_refund_logistics_unpack [\"5\"]", output);
        }

        /// <summary>
        /// Covers the logistics number entry, the shop address search and the consign car editing
        /// and export.
        /// </summary>
        [Fact]
        public void LogisticsNumbersAddressesAndConsignCars()
        {
            // The number window opens with SF1 in its list. Delete is clicked with no row
            // selected, which gives the first alert.
            var output = Lines("open WriteLogisticsNoWindow [`SF1`]",
                "set #edt_scan_no SF2",
                "click #btn_input_scan_no",
                "click #btn_logistics_delete",
                "show #logistics_no_list",
                "click #btn_save",
                "reply sys_shop_list [{`shop_id`:5,`shop_name`:`Shop5`}]", "open TopAddressQueryWindow {}",
                "click #btn_search",
                "set [field=shop_id] 5",
                "reply sys_ext_cmd [{`logistics_name`:`SF`,`province`:`Zhejiang`,`city`:`Hangzhou`,`district`:`Xihu`,`address`:`Road 1`}]",
                "click #btn_search",
                "dblclick `#logistics_list > tr:not(.header)`",
                "reply sys_warehouse_list [{`warehouse_id`:1,`name`:`W1`}]", "open ConsignCarManageEditWindow {}",
                "set #warehouse_id 1",
                "set #order_no T1",
                "reply sales_trade_scan_logistics [{`stockout_id`:70,`trade_no`:`T1`,`stockout_no`:`CK70`,`logistics_no`:`SF70`,`id_card`:``,`stockout_status`:55,`warehouse_id`:1}]",
                "click #btn_input_order_no",
                "set #consign_car_no CAR1",
                "set [field=driver] Li",
                "reply consign_car_manage_insert {`code`:0}",
                "click #btn_save",
                "reply consign_car_manage_export_query [{`rec_id`:1,`car_no`:`CAR1`,`stockout_no`:`CK70`,`logistics_no`:`SF70`}]",
                "open ConsignCarManageExportWindow [1]",
                "file /tmp/car.csv",
                "click #btn_export_detail",
                "close");
            Clean(output);
            // The delete needs a selected number, and none was selected.
            Assert.Contains("ALERT 仓储管理系统: 请选择要删除的物流单号", output);
            // The first address search comes before a shop is set, so it stops here.
            Assert.Contains("ALERT 仓储管理系统: 请先选择店铺", output);
            // With shop 5 set, the waybill search sends that shop id.
            Assert.Contains("SERVER sys_ext_cmd [\"logistics\",\"search_waybill\",5]", output);
            // Scanning the order number sends the typed trade number T1.
            Assert.Contains("SERVER sales_trade_scan_logistics [\"T1\"]", output);
            // The scanned stockout is staged as [0, its encoded stockout_id, 0]. Id 70 has two
            // digits, which gives 0002-70.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"11-stockout_id:0002-70\\\",0]]\"]", output);
            // Worked example: car_number and remark are empty with length 0000, driver Li has
            // length 0002 and car_no CAR1 has length 0004. warehouse_id 1 is the value chosen in
            // the list.
            Assert.Contains("SERVER consign_car_manage_insert [\"10-car_number:0000-;06-driver:0002-Li;06-remark:0000-;06-car_no:0004-CAR1;12-warehouse_id:0001-1\"]", output);
            Assert.Contains("ALERT 仓储管理系统: 保存成功", output);
            // The export window argument [1] is staged as the ids to export.
            Assert.Contains("SERVER sys_import_tmp [\"[1]\"]", output);
            // One exported row matches the single reply row.
            Assert.Contains("EXPORT /tmp/car.csv 1", output);
        }

        /// <summary>
        /// A forbidden-carrier policy is checked field by field before it saves. A new one saves
        /// with id 0 and a loaded one with its own id.
        /// </summary>
        [Fact]
        public void ForbiddenPolicyChecksItsFieldsAndSaves()
        {
            // Window argument 0 opens a new policy. The reason reply gives the list that reason 8
            // is chosen from.
            var output = Lines("reply cfg_oper_reason_get_by_class [{`reason_id`:8,`title`:`bad area`}]",
                "open ForbiddenLogisticsPolicyDetailWindow 0",
                "set [field=policy_name] Remote",
                "click #btn_save",
                "set [field=logistics_type] 4",
                "set [field=warehouse_ids] 1,2",
                "set [field=pcd] 1#2#3",
                "click #btn_save",
                "check `widget[type=radio][value='1']` on",
                "set #freeze_list 8",
                "click #btn_save",
                "reply cfg_forbidden_logistics_policy_get {`rec_id`:6,`policy_name`:`Remote`,`is_disabled`:0,`logistics_type`:`4`,`warehouse_ids`:`1`,`pcd`:`1#2`,`type`:1,`reason_id`:8}",
                "reply cfg_forbidden_logistics_policy_get {`rec_id`:6,`policy_name`:`Remote`,`is_disabled`:0,`logistics_type`:`4`,`warehouse_ids`:`1`,`pcd`:`1#2`,`type`:1,`reason_id`:8}",
                "open ForbiddenLogisticsPolicyDetailWindow 6",
                "click #btn_save");
            Clean(output);
            // The save with only a name set stops because no carrier type is chosen.
            Assert.Contains("ALERT 仓储管理系统: 请选择禁发物流类型！", output);
            // With type, warehouses and area set, the next save stops because no handling way is
            // chosen. The radio button and reason 8 are set after this alert.
            Assert.Contains("ALERT 仓储管理系统: 请选择处理方式", output);
            // Worked example: warehouse_ids 1,2 has 3 characters, which gives 0003, and pcd 1#2#3
            // has 5, which gives 0005. The trailing 0 is the new policy's id.
            Assert.Contains("SERVER cfg_forbidden_logistics_policy_update [\"11-policy_name:0006-Remote;11-is_disabled:0001-0;14-logistics_type:0001-4;13-warehouse_ids:0003-1,2;03-pcd:0005-1#2#3;04-type:0001-1;09-reason_id:0001-8\",0]", output);
            // Opening with 6 loads the stored policy through the two queued replies, and saving it
            // unchanged sends the stored values with id 6.
            Assert.Contains("SERVER cfg_forbidden_logistics_policy_update [\"11-policy_name:0006-Remote;11-is_disabled:0001-0;14-logistics_type:0001-4;13-warehouse_ids:0001-1;03-pcd:0003-1#2;04-type:0001-1;09-reason_id:0001-8\",6]", output);
        }

        /// <summary>
        /// A weight policy shows its weight steps and a formula policy shows its formula. The
        /// selected policy is then disabled and the reloaded list exported.
        /// </summary>
        [Fact]
        public void StockoutFeePoliciesShowTheirStepsOrFormulaDisableAndExport()
        {
            // Policy 4 charges by weight (charging_type 0) and policy 5 by formula (charging_type
            // 4, with formula a+b).
            var output = Lines("reply owner_stockout_query [{`rec_id`:4,`policy_name`:`Per weight`,`charging_type`:0},{`rec_id`:5,`policy_name`:`Formula`,`charging_type`:4,`formula`:`a+b`}]",
                "open StockoutOwnerPolicyWindow {}",
                "reply owner_stockout_policy_detail [{`weight`:1,`price`:3},{`weight`:5,`price`:9}]",
                "select #owner_stockout_list > tr[rec_id=4]",
                "show #bottom_tabs",
                "select #owner_stockout_list > tr[rec_id=5]",
                "show #bottom_tabs",
                "reply owner_stockout_query [{`rec_id`:4,`policy_name`:`Per weight`,`charging_type`:0}]",
                "click #btn_disable_policy",
                "file /tmp/stockout_policy.csv",
                "click #btn_export",
                "close");
            Clean(output);
            // Step details are fetched only for the weight policy 4. Selecting policy 5 shows its
            // formula without a detail query.
            Assert.Contains("SERVER owner_stockout_policy_detail [4]", output);
            // A weight policy lists its steps; a formula policy shows its formula instead.
            Assert.Contains(output, l => l.Contains("<input field=\"weight\" value=\"5\"> 价格 <input field=\"price\" value=\"9\">"));
            Assert.Contains(output, l => l.Contains("公式：a+b"));
            Assert.Contains("CONFIRM 是否确认停用选中的策略 -> yes", output);
            // Policy 5 was the last row selected, so it is the one staged for disabling.
            Assert.Contains("SERVER sys_import_tmp [\"[5]\"]", output);
            Assert.Contains("SERVER owner_stockout_policy_disable []", output);
            Assert.Contains("ALERT 仓储管理系统: 停用策略成功", output);
            // The export writes the one row left in the reloaded list.
            Assert.Contains("EXPORT /tmp/stockout_policy.csv 1", output);
        }

        /// <summary>
        /// Edits a fee and saves six times. Each of the first five saves breaks one rule, and the
        /// sixth passes.
        /// </summary>
        [Fact]
        public void FeeStepsMustBeFilledInOrderEndAtZeroAndGrow()
        {
            // The stored fee has first weight 1 and price 10, and a single zero step with unit 1
            // and price 2.
            var output = Lines("reply cfg_logistics_fee_get {`logistics_id`:1,`first_weight`:1,`first_price`:10,`weight_step1`:0,`unit_step1`:1,`price_step1`:2,`weight_step2`:0,`unit_step2`:0,`price_step2`:0,`weight_step3`:0,`unit_step3`:0,`price_step3`:0,`weight_step4`:0,`unit_step4`:0,`price_step4`:0}",
                "open LogisticsFeeWindow {`rec_id`:9}",
                "set [field=weight_step1] 3",
                "set [field=weight_step2]",
                "click #btn_save",
                "set [field=weight_step2] 5",
                "set [field=unit_step2] 1",
                "set [field=price_step2] 2",
                "set [field=weight_step3] 7",
                "set [field=unit_step3] 1",
                "set [field=price_step3] 2",
                "set [field=weight_step4] 9",
                "set [field=unit_step4] 1",
                "set [field=price_step4] 2",
                "click #btn_save",
                "set [field=weight_step4] 0",
                "set [field=price_step4] 0",
                "click #btn_save",
                "set [field=price_step4] 2",
                "set [field=first_price] 0",
                "click #btn_save",
                "set [field=first_price] 10",
                "set [field=first_weight] 4",
                "click #btn_save",
                "set [field=first_weight] 1",
                "click #btn_save");
            // Worked trace: step1 3 with step2 blank; then steps 3, 5, 7, 9 with none zero; then
            // step4 zero without price; then first price 0; then first weight 4, which is above
            // step1 3; then first weight 1 is saved.
            Clean(output);
            // A blank step, no closing zero step, a zero step without its unit and price, no first
            // price, a step not above the one before: each stops the save, in that order.
            Assert.Equal(new[] { "ALERT 仓储管理系统: 不能跳行或者空格填写！", "ALERT 仓储管理系统: 请在最后一个区间中重量区间填写0！",
                "ALERT 仓储管理系统: 在重量区间为0的时候，必须填写续重单位和单位资费!", "ALERT 仓储管理系统: 请输入首重及价格",
                "ALERT 仓储管理系统: 续重区间必须比前面的大", "ALERT 仓储管理系统: 保存成功！" }, output.Where(l => l.StartsWith("ALERT")));
            // The saved fee keeps step4's weight at 0 with unit 1 and price 2. Every field is sent
            // as a string, and the window's rec_id 9 is added.
            Assert.Contains("SERVER cfg_logistics_fee_update [{\"logistics_id\":\"1\",\"first_weight\":\"1\",\"first_price\":\"10\",\"weight_step1\":\"3\",\"unit_step1\":\"1\",\"price_step1\":\"2\",\"weight_step2\":\"5\",\"unit_step2\":\"1\",\"price_step2\":\"2\",\"weight_step3\":\"7\",\"unit_step3\":\"1\",\"price_step3\":\"2\",\"weight_step4\":\"0\",\"unit_step4\":\"1\",\"price_step4\":\"2\",\"rec_id\":9}]", output);
            // After the successful save the window closes with result 1.
            Assert.Contains("CLOSE LogisticsFeeWindow 1", output);
        }

        /// <summary>
        /// A bill can be changed only when one is selected and it is still being edited. A new bill
        /// needs a source order when it has a source type, and it needs a number that is not
        /// already used.
        /// </summary>
        [Fact]
        public void FeeBillsNeedTheirSourceOrderAndNumberAreUniqueAndOnlyEditingOnesChange()
        {
            // Bill 8 has status 30. Trying to modify it gives the alert that only bills being
            // edited can change.
            var output = Lines("reply stockout_logistics_fee_query [{`rec_id`:8,`logistics_no`:`SF100`,`status`:30}]", "reply cfg_logistics_list [{`logistics_id`:3,`logistics_name`:`SF`}]",
                "open LogisticsPayMaintainWindow",
                "click #btn_modify",
                "select #order_list > tr[rec_id=8]",
                "click #btn_modify",
                "click #btn_new_order",
                "set #src_order_type 1",
                "click #btn_save",
                "reply stockout_sales_order_select_query [{`rec_id`:31,`stockout_no`:`CK31`,`src_order_type`:1}]",
                "click #btn_select_order",
                "dblclick #order_list > tr[rec_id=31]",
                "set #src_order_type 0",
                "set [field=logistics_id] 3",
                "click #btn_save",
                "set [field=logistics_no] SF100",
                "reply logistics_info_insert {`error`:101,`message`:`Duplicate entry 'SF100' for key 'UK_consign_logistics_fee_logitics_no'`}",
                "click #btn_save",
                "close",
                "close");
            Clean(output);
            // The alerts come in this order: no bill selected, bill not being edited, source order
            // missing with type 1, number missing, and number already existing.
            Assert.Equal(new[] { "ALERT 旺店通WMS: 请选择您要修改的物流单", "ALERT 旺店通WMS: 编辑中的物流单才能修改",
                "ALERT 旺店通WMS: 出库单号不能为空", "ALERT 旺店通WMS: 物流单号不能为空", "ALERT 旺店通WMS: 物流已存在！" },
                output.Where(l => l.StartsWith("ALERT")));
            // Only the unique bill reached the server, and the dialog stayed open after it failed.
            // A bill switched to no source after an order was picked is sent without that order.
            Assert.StartsWith("SERVER logistics_info_insert [0,false,", output.Single(l => l.StartsWith("SERVER logistics_info_insert")));
            // The edit dialog closes with result 2 only on the script's first close, after the
            // failed save.
            Assert.Contains("CLOSE LogisticsInfoEditWindow 2", output);
        }

        /// <summary>
        /// Copies an owner's fees to other owners. It refuses an empty target and a target list
        /// that includes the source owner.
        /// </summary>
        [Fact]
        public void OwnerFeesAreCopiedToOtherOwnersNotBackToTheSource()
        {
            // Owner row 7 is warehouse 1, owner 2, and it is the source of the copy.
            var output = Lines("reply owner_logistics_query [{`rec_id`:7,`warehouse_name`:`W1`,`owner_name`:`O2`,`warehouse_id`:1,`owner_id`:2,`weight_type_value`:1}]",
                "open LogisticsOwnerPolicyWindow",
                "select #owner_logistics_list > tr[rec_id=7]",
                "click #btn_copy",
                "set [qp=to_warehouse_id] 1",
                "click #btn_copy",
                "set [qp=to_owner_id] 2,3",
                "click #btn_copy",
                "set [qp=to_owner_id] 3",
                "click #btn_copy",
                "close",
                "close");
            Clean(output);
            // The policy type list is asked for with no arguments, as in the other owner-fee
            // tests.
            Assert.Contains("SERVER owner_logistics_detail_type []", output);
            // The chosen owner's warehouse and owner come in as the source.
            Assert.Contains("ALERT 旺店通WMS: 请选择目标货主", output);
            // Owners 2 and 3 include the source owner 2 in warehouse 1, so the copy is refused.
            Assert.Contains("ALERT 旺店通WMS: 目标仓库货主中不能包含源仓库货主", output);
            // Worked example: from_warehouse_id has 17 letters, which gives 17-, and the sole
            // target owner 3 gives 11-to_owner_id:0001-3.
            Assert.Contains("SERVER cfg_owner_logistics_fee_copy [\"17-from_warehouse_id:0001-1;13-from_owner_id:0001-2;15-to_warehouse_id:0001-1;11-to_owner_id:0001-3\"]", output);
            Assert.Contains("ALERT 旺店通WMS: 复制成功", output);
        }

        /// <summary>
        /// Tracking can be queried by a typed list of logistics numbers split at a chosen
        /// separator.
        /// </summary>
        [Fact]
        public void TrackingIsQueriedByTheLogisticsNumbersEntered()
        {
            // Separator 4 splits at commas. The typed text has a space after one comma and an
            // empty part between two commas.
            var output = Lines("open SendLogisticsTrackWindow",
                "click #btn_track_query_by_logistic_nos",
                "click #btn_import_excel",
                "set [field=tids_separator] 4",
                "set #src_tids SF1, SF2,,SF3",
                "reply logistics_track_query [{`rec_id`:31,`logistics_no`:`SF1`}]",
                "click #btn_save",
                "close");
            Clean(output);
            // No file chosen: the Excel import does nothing. The typed numbers, split at the comma, are staged.
            Assert.Contains("SERVER sys_import_tmp [\"[\\\"SF1\\\",\\\"SF2\\\",\\\"SF3\\\"]\"]", output);
            // The query then only carries the more_logistics_no flag, so the numbers come from the
            // staged list.
            Assert.Contains("SERVER logistics_track_query [\"17-more_logistics_no:0001-1\"]", output);
        }
    }
}
