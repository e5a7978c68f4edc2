/*
 * These tests cover windows whose views hold values that their code reads: a picker searching with
 * its caller's owner, recycle bins asking for deleted rows, saved-search groups, package rule
 * columns, and editors whose typed cells reach the save. RunWith opens one window with a parameter
 * dictionary, while Fresh runs a whole script. Both return output lines that are checked for
 * SERVER calls, alerts and rendered markup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Views that hold what their code reads: pickers that search for their caller, the recycle
    /// bins, the saved-search tree, the package rule columns.
    /// </summary>
    [Collection("host")]
    public class ViewsSettingsTests
    {
        [Fact]
        public void BomPickerSearchesTheCallersOwner()
        {
            // The picker is opened with owner_id 4, and its query appends that owner after the
            // not-disabled filter. Double-clicking row 3 closes it with result 1.
            var output = RunWith("reply goods_bom_query [{`rec_id`:3,`bom_name`:`Chair`}]", "BomSelectWindow",
                new Dictionary<string, object> { { "owner_id", 4 } }, "dblclick \"#bom_list>tr[rec_id=3] td\"");
            Clean(output);
            Assert.Contains("SERVER goods_bom_query [\"11-is_disabled:0001-0;08-owner_id:0001-4\"]", output);
            Assert.Equal("CLOSE BomSelectWindow 1", output.Last());
        }

        [Fact]
        public void RecycleBinsAskForDeletedRows()
        {
            // Both recycle bins query on open without any user action, each filtering on
            // is_deleted 1.
            var output = Fresh("open GoodsDeletedWindow", "close", "open GoodsSpecDeletedWindow", "close");
            Clean(output);
            Assert.Contains("SERVER goods_goods_query [\"10-is_deleted:0001-1\"]", output);
            Assert.Contains("SERVER goods_spec_query [\"10-is_deleted:0001-1\"]", output);
        }

        [Fact]
        public void KitEditorSavesTheEditedQuantityOfASavedPart()
        {
            // Saved part row 1 has its quantity changed from 2 to 4 before the save.
            var output = Fresh("reply goods_suite_info {`suite_id`:3,`spec_id`:33,`owner_id`:1,`spec_no`:`K3`,`goods_name`:`Kit`}",
                "reply goods_suite_detail [{`rec_id`:1,`spec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`,`spec_name`:`Red`,`num`:2}]",
                "open GoodsSuiteEditWindow 3", "set \"#suite_detail>tr[rec_id=1] [field=num]\" 4", "show #suite_detail", "click #btn_save");
            Clean(output);
            // S51 has three characters, which gives 0003-S51. The quantity is sent as 4, the
            // edited value.
            Assert.Contains("SERVER sys_import_tmp [\"[[1,\\\"07-spec_no:0003-S51;10-goods_name:0003-Tea;09-spec_name:0003-Red;03-num:0001-4;07-spec_id:0002-51\\\",0]]\"]", output);
            // The rendered decimal cell must also hold the edited value 4.
            Assert.Contains("<input type=\"decimal\" field=\"num\" value=\"4\">", HostFixture.Screen(output, "<table id=\"suite_detail\""));
        }

        [Fact]
        public void SavedSearchGroupsAreSavedOnEnterAndOnFocusLoss()
        {
            // A saved group row is written to the local store before the window opens, so the tree
            // starts with an existing entry.
            RaldeRix.Model.LDB.Exec("replace into user_data(key,data,parent_tag,user_id) values(?,?,?,?)", "qc_views_test--3--5", "{\"memo\":\"Mine\"}", 0, 1);
            // The first new group is committed with Enter, and the second by moving focus to the
            // reset button. Each must send exactly one insert.
            var output = RunWith("SearchConditionWindow", new Dictionary<string, object> { { "key", "views_test" }, { "dockable", false } },
                "click #btn_new_group", "set \"#search_tree option[edit] > text\" Ours", "reply cfg_user_data_insert {`tag`:7}",
                "key \"#search_tree option[edit]\" Enter",
                "click #btn_new_group", "focus \"#search_tree option[edit] > text\"", "set \"#search_tree option[edit] > text\" Theirs",
                "reply cfg_user_data_insert {`tag`:8}", "focus #btn_reset", "close");
            Clean(output);
            // The comparison covers every SERVER line, so any extra server call fails the test.
            Assert.Equal(new[] { "SERVER cfg_user_data_insert [3,\"qc_views_test\",1,0,\"{\\\"memo\\\":\\\"Ours\\\"}\"]",
                "SERVER cfg_user_data_insert [3,\"qc_views_test\",1,0,\"{\\\"memo\\\":\\\"Theirs\\\"}\"]" }, HostFixture.Server(output));
        }

        [Fact]
        public void PackageRulesHideTheVolumeColumnsByWeight()
        {
            // The rule list is laid out by weight, so the volume column is hidden and weight1 is
            // visible.
            var output = Fresh("open PackageRuleWindow", "show #package_rule_list", "close");
            Clean(output);
            var list = HostFixture.Screen(output, "<table id=\"package_rule_list\"");
            Assert.Contains("<td field=\"volume\" hf=\"volume\" style=\"display: none\">", list);
            Assert.Contains("<td field=\"weight1\" hf=\"weight1\">", list);
        }

        [Fact]
        public void CountEntryTakesCountsOnUncountedLines()
        {
            var output = Fresh("reply stock_pd_get {`pd_no`:`PD12`,`warehouse_id`:2,`mode`:0,`owner_id`:4,`status`:30}",
                "reply stock_pd_detail_get [{`rec_id`:51,`spec_id`:5,`spec_no`:`M5`,`goods_name`:`Wood`,`stock_num`:7,`unit_ratio`:12},{`rec_id`:52,`spec_id`:6,`spec_no`:`M6`,`goods_name`:`Pine`,`stock_num`:3}]",
                "open StockPdEntryWindow {`pdId`:12}", "set \"#stock_pd_detail_list > tr[rec_id='51'] [field=new_num]\" 30",
                "click #btn_set_zero", "reply stock_pd_entry []", "click #btn_save");
            Clean(output, "NO VIEW");
            // The expire date 0000-00-00 00:00:00 has 19 characters, which gives 0019. Each row
            // ends with its new count as a decimal.
            Assert.Contains("SERVER sys_import_tmp [\"[[51,\\\"07-new_num:0002-30;07-box_num:0006-2.5000;06-remark:0000-;07-spec_id:0001-5;11-position_id:0001-0;06-defect:0001-0;08-batch_id:0001-0;11-expire_date:0019-0000-00-00 00:00:00\\\",30.0],"
                + "[52,\\\"07-new_num:0001-0;07-box_num:0001-0;06-remark:0000-;07-spec_id:0001-6;11-position_id:0001-0;06-defect:0001-0;08-batch_id:0001-0;11-expire_date:0019-0000-00-00 00:00:00\\\",0.0]]\"]", output);
            Assert.Equal(new[] { "盘点完成" }, AlertMessages(output));
        }

        [Fact]
        public void BoxCodeQuantitiesAreTypedInTheirCells()
        {
            // The first save, with "4x" in the quantity cell, must alert. After "4" is typed, the
            // second save goes through.
            var output = Fresh("reply goods_boxcode_more_goods_get {`boxcode_id`:11,`owner_id`:2,`boxcode_no`:`XM2`}",
                "reply goods_boxcode_detail_get [{`rec_id`:21,`spec_id`:7,`spec_no`:`S7`,`num`:3}]",
                "open GoodsBoxCodeMoreGoodsAddWindow {`type`:1,`boxcode_id`:11}", "set \"#goods_list > tr[rec_id=21] td[field=num]\" 4x", "click #btn_save",
                "set \"#goods_list > tr[rec_id=21] td[field=num]\" 4", "reply goods_boxcode_more_goods_update {`code`:0}", "click #btn_save");
            Clean(output);
            Assert.Equal("数量录入不是有效数字", AlertMessages(output).First());
            // Single confirms that the rejected save sent no import at all.
            Assert.Single(output, l => l.StartsWith("SERVER sys_import_tmp"));
            Assert.Contains("SERVER sys_import_tmp [\"[[21,\\\"07-spec_id:0001-7;03-num:0001-4\\\",0]]\"]", output);
        }

        [Fact]
        public void ACarrierAddedToAnOwnerLoadsItsPoliciesAndIsSaved()
        {
            // Row 7 is chosen and a carrier row is added. Setting carrier 5 makes the window fetch
            // that carrier's type 4 and load that type's policies into the row's policy select.
            var output = Fresh("reply owner_logistics_query [{`rec_id`:7,`warehouse_name`:`W1`,`owner_name`:`O2`,`warehouse_id`:1,`owner_id`:2,`weight_type_value`:1}]",
                "reply cfg_logistics_list [{`logistics_id`:3,`logistics_name`:`SF`},{`logistics_id`:5,`logistics_name`:`YTO`}]",
                "reply owner_logistics_policy_query [{`rec_id`:11,`policy_name`:`P11`,`logistics_type`:4}]", "open LogisticsOwnerPolicyWindow", "select #owner_logistics_list > tr[rec_id=7]", "click #btn_add_logistics",
                "reply cfg_logistics_get {`logistics_id`:5,`logistics_type`:4}", "reply owner_logistics_policy_get_by_type [{`policy_id`:11,`policy_name`:`P11`}]",
                "set `#logistics_list > tr:last-child #logistics` 5", "show `#logistics_list > tr:last-child [field=policy_id]`",
                "set `#logistics_list > tr:last-child [field=policy_id]` 11", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("SERVER cfg_logistics_get [5]", output);
            Assert.Contains("SERVER owner_logistics_policy_get_by_type [4]", output);
            Assert.Contains("<option value=\"11\">P11</option>", Screen(output, "<select field=\"policy_id\""));
            // The saved row begins with 0 and then holds carrier 5 and policy 11.
            Assert.Contains("SERVER sys_import_tmp [\"[[0,5,11]]\"]", output);
        }
    }
}
