/*
 * Drives the trade windows through scripted host sessions and checks the lines each session
 * prints: server calls with their arguments, alerts, confirms, titles, markup and window closes.
 * Each test passes a script to Lines or RunWith, which the static using lets it call unqualified.
 * Reply steps come before the action whose server call should receive them, so the script's order
 * is the session's order. RunWith also hands the window a dictionary, and several tests read back
 * what the window wrote into it. Conditions in server arguments are written as key and value
 * pairs: the key's length, the key, a colon, the value's length and the value, such as
 * 12-trade_status:0005-11,17.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Trade: the trade list and trade management, the trade pickers and the order
    /// modify, block reason, split and freeze policies, and the examine performance screen.
    /// </summary>
    [Collection("host")]
    public class TradeTests
    {
        /// <summary>
        /// Opening the list runs an unfiltered query, and searching with statuses 11 and 17 ticked
        /// sends them both as a plain list and as an encoded condition. Freezing the selected trade
        /// 101 sends its id through sys_import_tmp, then fetches reasons of class 2 and freezes
        /// with reason 7.
        /// </summary>
        [Fact]
        public void TradeListSearchesByStatusShowsTheTradeAndFreezesItWithAReason()
        {
            // The first reply answers the query made on opening; the second, with full rows,
            // answers the search.
            var output = Lines("reply sales_trade_query [{`rec_id`:101,`trade_no`:`T101`}]",
                "open TradeQueryWindow", "check \"[qp=trade_status] option[value=11]\" on", "check \"[qp=trade_status] option[value=17]\" on",
                "reply sales_trade_query [{`rec_id`:101,`trade_no`:`T101`,`receiver_area`:`Beijing`,`receiver_address`:`Road 1`,`buyer_message`:`fast`,`cs_remark`:``,`print_remark`:``,`trade_status`:11,`freeze_reason`:0,`logistics_id`:3,`warehouse_id`:2}]",
                "click #btn_search",
                "reply sales_trade_order_query [{`rec_id`:1,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:2}]",
                "select #trade_list>tr[rec_id=101]", "show #mid_bar", "show #goods_list",
                "reply cfg_oper_reason_get_by_class [{`id`:7,`name`:`lack`}]",
                "reply sales_trade_cur_select [{`trade_id`:101,`trade_no`:`T101`,`trade_status`:10}]",
                "menu #mnu_freeze", "select \"#sel_item option[value=7]\"", "click #btn_save",
                "show #trade_list", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER sales_trade_query [\"0\",\"\"]", output);
            // Here 12 is the length of trade_status, and 0005 is the length of 11,17.
            Assert.Contains("SERVER sales_trade_query [\"11,17\",\"12-trade_status:0005-11,17\"]", output);
            // The area goes before the address on the trade's bar; its goods are on the first tab.
            Assert.Contains("<span field=\"receiver_address\">Beijing Road 1</span>", output.Single(l => l.Contains("field=\"receiver_address\">Beijing")));
            // For a list selection the goods query puts the trade id second; the detail window
            // further down puts it first.
            Assert.Contains("SERVER sales_trade_order_query [0,101]", output);
            Assert.Contains("<td field=\"goods_name\">Tea</td>", HostFixture.Screen(output, "<table id=\"goods_list\""));
            Assert.Contains("SERVER sys_import_tmp [\"[101]\"]", output);
            Assert.Contains("SERVER cfg_oper_reason_get_by_class [2]", output);
            Assert.Contains("SERVER sales_trade_freeze [7]", output);
            // Status 10 comes from the sales_trade_cur_select reply, not from the search's 11, so
            // this shows the row was redrawn after the freeze.
            Assert.Contains("data-trade_status=\"10\"", HostFixture.Screen(output, "<table id=\"trade_list\""));
        }

        /// <summary>
        /// A check with nothing selected only alerts. The check of 101 has no scripted reply and
        /// its row is expected to go. The reply for 102 carries an error, which opens a separate
        /// problem list, and the two closes shut that list and then the management window.
        /// </summary>
        [Fact]
        public void TradeManagementChecksTradesDroppingThosePassedAndListingTheRest()
        {
            var output = Lines("reply sales_trade_query [{`rec_id`:101,`trade_no`:`T101`,`receiver_area`:`Beijing`,`receiver_address`:`Road 1`,`buyer_message`:``,`cs_remark`:``,`print_remark`:``,`warehouse_id`:2},{`rec_id`:102,`trade_no`:`T102`,`receiver_area`:``,`receiver_address`:``,`buyer_message`:``,`cs_remark`:``,`print_remark`:``,`warehouse_id`:2}]",
                "open TradeMgrWindow", "click #btn_check",
                "reply sales_trade_order_query [{`rec_id`:1,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:2}]",
                "select #trade_list>tr[rec_id=101]", "click #btn_check", "show #trade_list",
                "select #trade_list>tr[rec_id=102]",
                "reply sales_trade_check [{`rec_id`:102,`trade_no`:`T102`,`error`:`stock short`}]",
                "click #btn_check", "show #error_list", "close", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("ALERT 仓储管理系统: 请选择订单", output);
            Assert.Contains("SERVER sales_trade_order_query [101]", output);
            Assert.Contains("SERVER sales_trade_check [\"101\",false]", output);
            // A trade that passed leaves the list.
            Assert.DoesNotContain("rec_id=\"101\"", HostFixture.Screen(output, "<table id=\"trade_list\""));
            Assert.Contains("SERVER sales_trade_check [\"102\",false]", output);
            Assert.Contains("TITLE 问题订单列表", output);
            // The error text of the reply row is shown as a cell of the problem list.
            Assert.Contains("stock short", HostFixture.Screen(output, "<table id=\"error_list\""));
        }

        /// <summary>
        /// The window gets tradeId 101 from its arguments and loads that trade. Extracting the
        /// typed address asks the server for place codes. Saving sends the places by name with the
        /// new address and the trade id, and the window then closes as the last output.
        /// </summary>
        [Fact]
        public void TradeModifyTakesTheAddressPartsFromTheServerAndSavesTheTrade()
        {
            var output = RunWith("reply sales_trade_get {`trade_id`:101,`receiver_province`:1,`receiver_city`:2,`receiver_district`:3,`receiver_address`:`Road 1`}",
                "TradeModifyWindow", new Dictionary<string, object> { { "tradeId", 101 } }, "show [field=receiver_address]",
                "set [field=receiver_address] Chaoyang Road 9",
                "reply sys_addr_extract {`province`:11,`city`:1101,`district`:110105}",
                "click #btn_addr_extract", "click #btn_save");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER sales_trade_get [101]", output);
            // The field is first filled from the loaded trade, before the set step replaces it.
            Assert.Contains("value=\"Road 1\"", output.Single(l => l.StartsWith("<input field=\"receiver_address\"")));
            Assert.Contains("SERVER sys_addr_extract [\"Chaoyang Road 9\"]", output);
            // The places found are shown, and saved, by their names.
            Assert.Contains("SERVER sales_trade_update [\"08-province:0003-北京市;04-city:0003-市辖区;08-district:0003-朝阳区;16-receiver_address:0015-Chaoyang Road 9;08-trade_id:0003-101\"]", output);
            Assert.Equal("CLOSE TradeModifyWindow 1", output.Last());
        }

        /// <summary>
        /// Four pickers run in turn, each with its own dictionary, so the values each one writes
        /// back can be checked apart.
        /// </summary>
        [Fact]
        public void TradePickersHandBackTheChosenTradeItsCustomerAndTheBlockReason()
        {
            var trade = new Dictionary<string, object> { { "phone_no", "138" } };
            // The phone_no passed in becomes the query condition. A double-click loads the
            // customer and writes orderId, objectNo and warehouseId into the same dictionary.
            var output = RunWith("", "TradeSelectWindow", trade,
                "reply sales_trade_query [{`rec_id`:101,`trade_no`:`T101`,`shop_id`:4,`buyer_nick`:`bob`,`receiver_name`:`Bob`,`customer_id`:9,`warehouse_id`:2}]",
                "click #btn_search",
                "reply crm_customer_get {`customer_id`:9,`nickname`:`bobby`}",
                "dblclick #trade_list>tr[rec_id=101]");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER sales_trade_query [0,\"08-phone_no:0003-138\"]", output);
            // Assert.Equal compares these as boxed objects, so orderId must be a long and
            // warehouseId an int.
            Assert.Equal(101L, trade["orderId"]);
            Assert.Equal("bobby", trade["objectNo"]);
            Assert.Equal(2, trade["warehouseId"]);

            // A customer the server does not have still hands the trade back, with no nickname.
            var unknown = new Dictionary<string, object>();
            // No crm_customer_get reply is scripted for customer 8, yet the picker still closes
            // and writes an empty objectNo.
            output = RunWith("", "TradeSelectWindow", unknown,
                "reply sales_trade_query [{`rec_id`:102,`trade_no`:`T102`,`customer_id`:8}]", "click #btn_search",
                "dblclick #trade_list>tr[rec_id=102]");
            Clean(output, "NO VIEW");
            Assert.Equal("CLOSE TradeSelectWindow 1", output.Last());
            Assert.Equal("", unknown["objectNo"]);

            // A trade that a task already names is taken only when the user goes on.
            var task = new Dictionary<string, object>();
            // The correlate reply names an existing order, so the double-click meets a confirm,
            // and answering no leaves the picker open. OK asks again. With no scripted answer that
            // confirm is recorded as yes, and trade 101 is written to orderId.
            output = RunWith("", "SalesTradeSelectWindow", task,
                "reply sales_trade_query_select [{`rec_id`:101,`trade_no`:`T101`}]", "click #btn_search",
                "reply oa_task_correlate_sales_trade {`order_no`:`OA1`}", "no", "dblclick #trade_list>tr[rec_id=101]",
                "reply oa_task_correlate_sales_trade {`order_no`:`OA1`}", "click #btn_ok");
            Clean(output, "NO VIEW");
            Assert.Contains("CONFIRM 订单:OA1已经存在关联事务，是否继续创建？ -> no", output);
            Assert.Contains("CONFIRM 订单:OA1已经存在关联事务，是否继续创建？ -> yes", output);
            Assert.Equal(101L, task["orderId"]);

            var block = new Dictionary<string, object>();
            // The chosen option value 2 is written back under id when the window saves.
            output = RunWith("", "TradeBlockReasonWindow", block, "select \"#block_id option[value=2]\"", "click #btn_save");
            Assert.Equal("CLOSE TradeBlockReasonWindow 1", output.Last());
            Assert.Equal(2, block["id"]);
        }

        /// <summary>
        /// haveGoods preloads spec 51 with a quantity of 2, fetched by id on opening, and
        /// goodsRelation 1 preselects the relation list. The new-goods picker adds spec 52, fetched
        /// the same way. After the two saves the window closes and writes specInfo and
        /// goodsRelation at the top level of args.
        /// </summary>
        [Fact]
        public void TradeGoodsPickerShowsTheGoodsGivenAddsPickedOnesAndHandsBackAll()
        {
            var args = new Dictionary<string, object>
            {
                { "haveGoods", new Dictionary<string, object> { { "specInfo", new List<object> { new Dictionary<string, object> { { "specId", 51 }, { "num", 2 }, { "specType", 1 } } } } } },
                { "goodsRelation", 1 },
            };
            var output = RunWith("reply goods_spec_get_by_spec_id {`spec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`}",
                "TradeGoodsSelectWindow", args, "show #goods_relation",
                "reply goods_spec_select [{`rec_id`:52,`spec_no`:`S52`}]",
                "click #btn_new_goods", "check \"#goods_list>tr[rec_id=52]\" on", "menu #mnu_select",
                "reply goods_spec_get_by_spec_id {`spec_id`:52,`spec_no`:`S52`,`goods_name`:`Cup`}",
                "click #btn_save", "click #btn_save");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER goods_spec_get_by_spec_id [51]", output);
            Assert.Contains("value=\"1\"", HostFixture.Screen(output, "<select id=\"goods_relation\""));
            Assert.Contains("SERVER goods_spec_get_by_spec_id [52]", output);
            Assert.Equal("CLOSE TradeGoodsSelectWindow 1", output.Last());
            var specs = ((List<object>)args["specInfo"]).Cast<Dictionary<string, object>>().ToList();
            // The unboxing cast needs specId to hold longs, while num is compared against boxed
            // ints: the preloaded 2, then 1 for the added spec.
            Assert.Equal(new long[] { 51, 52 }, specs.Select(d => (long)d["specId"]));
            Assert.Equal(new object[] { 2, 1 }, specs.Select(d => d["num"]));
            Assert.Equal(1, args["goodsRelation"]);
        }

        /// <summary>
        /// The detail window opens with trade id 101 and fills its grid and the buyer message span
        /// from sales_trade_get. The examine performance screen queries with 0 and lists the
        /// operator rows it gets back.
        /// </summary>
        [Fact]
        public void TradeDetailAndExaminePerformanceShowWhatTheServerHolds()
        {
            var output = Lines("reply sales_trade_get {`trade_id`:101,`trade_no`:`T101`,`buyer_nick`:`bob`,`buyer_message`:`fast`,`cs_remark`:``,`print_remark`:``}",
                "reply sales_trade_order_query [{`rec_id`:1,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:2}]",
                "open SalesTradeDetailWindow 101", "show #trade_detail", "show #buyer_message", "close",
                "reply sta_live_view_examine [{`rec_id`:1,`operator_name`:`amy`,`order_count`:5,`goods_count`:9}]",
                "open ExaminePerformWindow", "show #examine_performance", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER sales_trade_order_query [101,0]", output);
            Assert.Contains("<td field=\"buyer_nick\">bob</td>", HostFixture.Screen(output, "<table id=\"trade_detail\""));
            Assert.Contains("<span id=\"buyer_message\">fast</span>", output);
            Assert.Contains("SERVER sta_live_view_examine [0]", output);
            Assert.Contains("<td field=\"operator_name\">amy</td>", HostFixture.Screen(output, "<table id=\"examine_performance\""));
        }

        /// <summary>
        /// Saving a new service remark rule is refused for an empty keyword and then for a missing
        /// handling choice. The first insert gets a duplicate key error, and the repeated insert
        /// succeeds, after which the list reloads with rule 6. The price setting is sent on both
        /// settings saves; the first save stops at the empty freeze reason after the price has
        /// gone.
        /// </summary>
        [Fact]
        public void FreezePolicyAddsAServiceRemarkRuleAndSavesTheSettings()
        {
            var output = Lines("reply cfg_trade_freeze_policy_all [{`rec_id`:5,`keyword`:`urgent`,`is_disabled`:0}]",
                "open FreezeOrderPolicyWindow",
                "reply cfg_oper_reason_get_by_class [{`id`:7,`name`:`lack`}]",
                "click #btn_service_new", "click #btn_save", "set [field=keyword] refund", "click #btn_save",
                "click \"widget[type=radio][value=0]\"", "select \"#freeze_list option[value=7]\"",
                "reply cfg_trade_freeze_policy_insert {`error`:101,`message`:`Duplicate entry 'refund' for key 'cfg_trade_freeze_policy_class_and_keyword_and_type'`}",
                "click #btn_save",
                "reply cfg_trade_freeze_policy_all [{`rec_id`:5,`keyword`:`urgent`,`is_disabled`:0},{`rec_id`:6,`keyword`:`refund`,`is_disabled`:0}]",
                "click #btn_save", "show #service_freeze_list",
                "set [qp=freeze_price] 500", "click #btn_save",
                "set #price_freeze_id 7", "set #invoice_freeze_id 7", "set #trade_flag 2", "click #btn_save",
                "set #print_remark_begin [", "click #btn_save_cut_out", "set #print_remark_end ]", "click #btn_save_cut_out",
                "click #open_service_remark_freeze", "close");
            Clean(output, "NO VIEW");
            // Class 1 is the service remark policy.
            Assert.Contains("SERVER cfg_trade_freeze_policy_all [1]", output);
            Assert.Contains("TITLE 客服备注策略", output);
            // Only these two alerts carry this title, in this order: the keyword check first, then
            // the handling check.
            Assert.Equal(new[] { "ALERT 星河仓储: 关键词不能为空", "ALERT 星河仓储: 请选择处理方式" }, output.Where(l => l.StartsWith("ALERT 星河仓储")));
            // A rule that already exists is refused and the dialog stays open to be saved again.
            Assert.Contains("该类型下策略已存在!", AlertMessages(output));
            // A count of 2 shows the refused insert was repeated with unchanged arguments.
            Assert.Equal(2, output.Count(l => l == "SERVER cfg_trade_freeze_policy_insert [1,\"refund\",7,0,0,0]"));
            Assert.Contains("rec_id=\"6\"", HostFixture.Screen(output, "<table id=\"service_freeze_list\""));
            // A setting with no value stops the save there.
            Assert.Contains("ALERT 仓储管理系统: 冻结原因不能为空", output);
            Assert.Equal(2, output.Count(l => l == "SERVER sys_setting_set [\"order_freeze_price\",500,\"system\",0,0]"));
            Assert.Contains("SERVER sys_setting_set [\"order_price_freezon_reason\",7,\"system\",0,0]", output);
            Assert.Contains("SERVER sys_setting_set [\"order_flag_unit_ratio\",2,\"system\",0,0]", output);
            Assert.Contains("ALERT 仓储管理系统: 保存成功", output);
            Assert.Contains("ALERT 仓储管理系统: 请输入完整前后缀", output);
            // The cut-out save only alerts while just the prefix is set. Once both are set it
            // sends print_remark_end. These settings carry no trailing zeros, unlike the freeze
            // settings.
            Assert.Contains("SERVER sys_setting_set [\"print_remark_end\",\"]\",\"system\"]", output);
            Assert.Contains("SERVER sys_setting_set [\"open_service_remark_freeze\",1,\"system\"]", output);
        }

        /// <summary>
        /// Finishing with nothing moved only alerts. Each double-click moves one piece: two clicks
        /// on a row of 3 give a new row of 2, weighing 2 × 0.5 = 1.0, shown to four places.
        /// Continuing sends the moved goods, splits trade 101 and leaves 3 − 2 = 1 on the main row.
        /// </summary>
        [Fact]
        public void SplitMovesDoubleClickedGoodsToTheNewTradeAndSendsThem()
        {
            var output = Lines("reply sales_trade_get {`trade_id`:101,`trade_no`:`T101`,`buyer_nick`:`bob`}",
                "reply sales_trade_split_detail_get [{`rec_id`:1,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:3,`left_num`:3,`split_num`:0,`single_weight`:0.5,`weight`:1.5,`spec_id`:51,`defect`:0}]",
                "open TradeSplitWindow 101", "click #btn_finish",
                "dblclick #main_goods_list>tr[rec_id=1]", "dblclick #main_goods_list>tr[rec_id=1]",
                "show #new_goods_list", "show #new_weight", "click #btn_continue", "show #main_goods_list", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER sales_trade_split_detail_get [101]", output);
            Assert.Contains("ALERT 仓储管理系统: 请选择拆分货品", output);
            Assert.Contains("<td field=\"num\">2</td>", HostFixture.Screen(output, "<table id=\"new_goods_list\""));
            Assert.Contains("<span id=\"new_weight\">1.0000</span>", output);
            // Only the start and a few pairs of the encoded row are matched, so other keys may sit
            // between them.
            Assert.Contains(output, l => l.StartsWith("SERVER sys_import_tmp [\"[[0,\\\"07-spec_no:0002-S1;") && l.Contains("03-num:0001-2;") && l.Contains("07-spec_id:0002-51;06-defect:0001-0"));
            Assert.Contains("SERVER sales_trade_split [101,0]", output);
            // What was split off leaves the trade.
            Assert.Contains("<td field=\"left_num\">1</td><td field=\"split_num\">0</td>", HostFixture.Screen(output, "<table id=\"main_goods_list\""));
        }

        /// <summary>
        /// Saving with no goods only alerts. Adding shared goods asks for the goods common to
        /// trades 101 and 102 and lists spec 51 with quantity 2. The save sends that goods row and
        /// then one row per trade led by -3, calls the custom split with split type 1 and relation
        /// 2, closes, and leaves an error entry in args.
        /// </summary>
        [Fact]
        public void CustomSplitTakesTheGoodsTheTradesShareAndSendsThemWithTheTrades()
        {
            var args = new Dictionary<string, object> { { "trade_ids", new List<long> { 101, 102 } } };
            var output = RunWith("", "TradeSplitCustomWindow", args, "click #btn_save",
                "reply trade_split_get_public_goods [{`spec_id`:51,`num`:2}]",
                "reply goods_spec_get_info {`spec_id`:51,`spec_no`:`S1`,`goods_name`:`Tea`}",
                "click #btn_add_public_spec", "show #goods_list",
                "set #split_type 1", "set #split_relation 2", "click #btn_save");
            Clean(output, "NO VIEW");
            Assert.Contains("ALERT 仓储管理系统: 请选择货品", output);
            Assert.Contains("SERVER trade_split_get_public_goods [\"101,102\"]", output);
            Assert.Contains("value=\"2\"", HostFixture.Screen(output, "<table id=\"goods_list\""));
            Assert.Contains("SERVER sys_import_tmp [\"[[51,\\\"\\\",2],[-3,101,0],[-3,102,0]]\"]", output);
            Assert.Contains("SERVER sales_trade_split_custom [1,2,0]", output);
            Assert.Equal("CLOSE TradeSplitCustomWindow 1", output.Last());
            // The indexer throws if the key is missing, so this needs the key present and
            // non-null.
            Assert.NotNull(args["error"]);
        }

        /// <summary>
        /// Selecting policy 4 loads its goods. In the edit window, owner 1 becomes the goods
        /// picker's condition, and the two picked specs are fetched one at a time and counted as 2.
        /// Both start at trade_seq 1, so the save is refused until spec 52 gets 2. The save then
        /// sends the goods and the policy with policy_id 0, and the list is queried again, so the
        /// empty-condition query appears twice.
        /// </summary>
        [Fact]
        public void SplitPolicyIsMadeOfPickedGoodsInDifferentTradeOrder()
        {
            var output = Lines("reply trade_split_consist_query [{`rec_id`:4,`policy_name`:`P4`}]",
                "open TradeSplitConsistPolicyWindow",
                "reply trade_split_detail_get_by_policy_id [{`rec_id`:1,`spec_no`:`S1`,`num`:1,`trade_seq`:1}]",
                "select #trade_split_list>tr[rec_id=4]",
                "click #btn_add", "set [field=policy_name] Cups", "set #owner_list 1", "set #warehouse_list 2",
                "reply goods_spec_select [{`rec_id`:51,`spec_no`:`S51`},{`rec_id`:52,`spec_no`:`S52`}]",
                "click #btn_add", "check \"#goods_list>tr[rec_id=51]\" on", "check \"#goods_list>tr[rec_id=52]\" on", "menu #mnu_select",
                "reply goods_spec_get_by_spec_id {`spec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`}",
                "reply goods_spec_get_by_spec_id {`spec_id`:52,`spec_no`:`S52`,`goods_name`:`Cup`}",
                "click #btn_save", "show #goods_count", "click #btn_save",
                "set \"#goods_list>tr[data-spec_id=52] [field=trade_seq]\" 2", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER trade_split_detail_get_by_policy_id [4]", output);
            // The goods picker is for the policy's owner.
            Assert.Contains("SERVER goods_spec_select [\"08-owner_id:0001-1\"]", output);
            Assert.Contains("<span id=\"goods_count\">2</span>", output);
            Assert.Contains("ALERT 仓储管理系统: 所有货品订单序号不能相同！", output);
            // Rows keep the picking order, 51 then 52, each with num 1 and its own trade_seq.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,\\\"07-spec_no:0003-S51;10-goods_name:0003-Tea;03-num:0001-1;09-trade_seq:0001-1;07-spec_id:0002-51\\\"],[0,\\\"07-spec_no:0003-S52;10-goods_name:0003-Cup;03-num:0001-1;09-trade_seq:0001-2;07-spec_id:0002-52\\\"]]\"]", output);
            Assert.Contains("SERVER trade_split_policy_edit [\"11-policy_name:0004-Cups;08-owner_id:0001-1;12-warehouse_id:0001-2;11-is_disabled:0001-0;09-policy_id:0001-0\"]", output);
            Assert.Contains("CLOSE TradeSplitConsistPolicyEditWindow 1", output);
            Assert.Equal(2, output.Count(l => l == "SERVER trade_split_consist_query [\"\"]"));
        }

        /// <summary>
        /// Saving writes the logistics id, the customer remark and the buyer message in that order,
        /// each as a string, so the untouched buyer message goes as an empty string.
        /// </summary>
        [Fact]
        public void SplitRuleSavesItsThreeSettings()
        {
            var output = Lines("reply cfg_logistics_list [{`logistics_id`:3,`logistics_name`:`SF`}]", "open TradeSplitRuleWindow", "select \"#logistics_id option[value=3]\"", "set #cs_remark split", "click #btn_save", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER sys_setting_get [\"trade_split_rule_cs_remark\"]", output);
            Assert.Equal(new[] { "SERVER sys_setting_set [\"trade_split_rule_logistics_id\",\"3\",\"system\"]", "SERVER sys_setting_set [\"trade_split_rule_cs_remark\",\"split\",\"system\"]", "SERVER sys_setting_set [\"trade_split_rule_buyer_message\",\"\",\"system\"]" },
                output.Where(l => l.StartsWith("SERVER sys_setting_set")));
            Assert.Contains("ALERT 仓储管理系统: 保存成功", output);
        }

        /// <summary>
        /// Seven settings replies give the window the machine's switch, field names, port and path.
        /// A scan with no warehouse only alerts. Barcode B1 matches two rows, so a picker opens and
        /// the double-click chooses spec 52 for inspection. The returned stockout is listed, its
        /// logistics type 9 is looked up as code SF, and a message built from the reply is expected
        /// at the machine.
        /// </summary>
        [Fact]
        public void ScanAnyGoodsExamineChecksTheScannedGoodsOrderAndTellsThePackagingMachine()
        {
            // Binding to port 0 lets the operating system pick a free port. The listener is
            // stopped at once so the machine can bind that port.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The try keeps the finally's Stop running even when an assertion fails.
            Host.PackMachine.Start(port);
            try
            {
                var output = Lines(
                    // The machine's settings: on, its field names, its port and path.
                    "reply sys_setting_get {`value`:`1`}", "reply sys_setting_get {`value`:`ExpressCompanyCode`}",
                    "reply sys_setting_get {`value`:`ExpressFaceCode`}", "reply sys_setting_get {`value`:`Sku`}",
                    "reply sys_setting_get {`value`:`OrderId`}", "reply sys_setting_get {`value`:`" + port + "`}",
                    "reply sys_setting_get {`value`:`/SmartPack/Examine`}",
                    "open ScanAnyGoodsExamineWindow",
                    "check \"widget[lp_key=stockout_sales_any_goods_inspection_print]\" off",
                    "check \"widget[lp_key=open_auto_pack_machine]\" on",
                    "click #btn_input_scan_no",
                    "reply cfg_warehouse_position_get_by_warehouse_type [{`id`:9,`name`:`A-1`}]",
                    "set #warehouse_list 2", "set #owner_list 1", "set #position_list 9", "set #scan_no B1",
                    "reply goods_barcode_get_by_barcode [{`spec_id`:51,`type`:0},{`spec_id`:52,`type`:0,`barcode`:`B1`,`spec_no`:`S2`}]",
                    "reply goods_spec_get {`spec_id`:52,`spec_no`:`S2`,`goods_name`:`Cup`,`img_url`:``}",
                    "reply stockout_order_any_goods_inspection [{`code`:0,`success_order_count`:1,`pick_id`:3,`picklist_no`:`JH3`,`stockout_id`:77,`stockout_no`:`CK77`,`logistics_id`:4,`logistics_type`:9,`logistics_no`:`SF777`,`src_oms_no`:`OMS77`}]",
                    "reply dict_logistics_get2.logistics_code [{`id`:9,`code`:`SF`}]",
                    "click #btn_input_scan_no", "dblclick \"#goods_barcode_list>tr[data-spec_id=52] td\"",
                    "show #print_order_list", "close");
                // Lines starting with EXCEPTION or NOT FOUND fail the test here.
                Assert.DoesNotContain(output, l => l.StartsWith("EXCEPTION") || l.StartsWith("NOT FOUND"));
                Assert.Contains("ALERT 仓储管理系统: 仓库不能为空", output);
                // A barcode of two goods: the picker is given the two rows and the chosen one is examined.
                Assert.Contains("CLOSE GoodsBarcodeSelectWindow 1", output);
                // Fields with no value are sent as length 0000 with nothing after the dash.
                Assert.Contains("SERVER stockout_order_any_goods_inspection [\"22-continuity_print_count:0001-1;08-owner_id:0001-1;07-spec_id:0002-52;12-warehouse_id:0001-2;11-position_id:0001-9;07-pick_id:0001-0;12-logistics_id:0000-;07-shop_id:0000-\"]", output);
                Assert.Contains("<td field=\"stockout_no\">CK77</td>", HostFixture.Screen(output, "<table id=\"print_order_list\""));
                // ExpressFaceCode is the logistics_no SF777, ExpressCompanyCode the looked-up SF,
                // OrderId the src_oms_no OMS77 and Sku the scanned B1, under the key names the
                // settings replies gave.
                const string sent = "{\"Body\":{\"ExpressFaceCode\":\"SF777\",\"ExpressCompanyCode\":\"SF\",\"OrderId\":\"OMS77\",\"Sku\":\"B1\"},\"Code\":\"1\",\"Msg\":\"\"}";
                // Received is polled up to 50 times at 100 ms, about five seconds, so a message
                // that arrives late still counts.
                for (int i = 0; i < 50 && !Host.PackMachine.Received.Contains(sent); i++)
                    System.Threading.Thread.Sleep(100);
                Assert.Contains(sent, Host.PackMachine.Received);
            }
            finally
            {
                Host.PackMachine.Stop();
            }
        }

        /// <summary>
        /// Scanning pick list JH1 loads its two orders, and the control list then shows value 3, so
        /// later scans are read as barcodes. B1 gives spec 51, which is matched to order T1 in JH1,
        /// and stockout 77 with its detail is loaded. The detail asks for one piece with none
        /// checked, so one scan completes it: the goods go through sys_import_tmp, stockout 77 is
        /// examined, and the counter shows the first of two orders.
        /// </summary>
        [Fact]
        public void FindOrderByGoodsTakesThePickListFindsTheScannedGoodsOrderAndExaminesIt()
        {
            var output = Lines("open FindOrderByGoodsExamineWindow",
                "set #control_list 1", "set #edt_scan_no JH1",
                "reply stockout_print_batch_detail_get [{`pick_id`:3,`owner_id`:1,`src_order_no`:`T1`,`status`:55,`consign_status`:0},{`pick_id`:3,`owner_id`:1,`src_order_no`:`T2`,`status`:55,`consign_status`:0}]",
                "click #btn_input_scan_no", "show #control_list",
                "set #edt_scan_no B1",
                "reply goods_barcode_get_by_barcode [{`spec_id`:51,`type`:0,`is_sn_enable`:0}]",
                "reply find_order_no_by_spec_id [{`src_order_no`:`T1`}]",
                "reply stockout_src_order_no_get {`stockout_id`:77,`trade_id`:101,`src_order_no`:`T1`,`stockout_no`:`CK77`,`status`:55,`consign_status`:0,`picker_id`:0,`warehouse_id`:2,`owner_id`:1,`logistics_id`:4,`logistics_no`:`SF777`}",
                "reply stockout_order_by_stockout_id {`stockout_id`:77,`status`:55,`freeze_reason`:0,`consign_status`:0,`src_order_no`:`T1`,`logistics_type`:9}",
                "reply stockout_sales_examine {`code`:0,`message`:``}",
                "reply stockout_order_detail_get [{`rec_id`:1,`spec_id`:51,`spec_no`:`S1`,`goods_name`:`Tea`,`barcode`:`B1`,`num`:1,`check_num`:0}]",
                "click #btn_input_scan_no", "show #count_number", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("SERVER stockout_print_batch_detail_get [\"JH1\"]", output);
            // With the pick list taken, the next scans are barcodes.
            Assert.Contains("value=\"3\"", HostFixture.Screen(output, "<select id=\"control_list\""));
            Assert.Contains("SERVER goods_barcode_get_by_barcode [1,\"B1\"]", output);
            Assert.Contains("SERVER find_order_no_by_spec_id [\"JH1\",51]", output);
            Assert.Contains("SERVER stockout_order_detail_get [77]", output);
            // Its one piece is scanned: the order is examined at once.
            Assert.Contains("SERVER sys_import_tmp [\"[[51,\\\"\\\",1]]\"]", output);
            // Only the stockout id is pinned; the rest of the examine arguments is not matched.
            Assert.Contains(output, l => l.StartsWith("SERVER stockout_sales_examine [77,"));
            Assert.Contains("<span id=\"count_number\">第1单，共2单</span>", output);
        }
    }
}
