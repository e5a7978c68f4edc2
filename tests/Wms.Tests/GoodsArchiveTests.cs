/*
 * Drives the goods screens through HostFixture scripts and checks the recorded output. SERVER
 * lines give each call with its arguments, CONFIRM lines give the question and its answer, CLOSE
 * lines give the window and its close code, and Screen cuts out the markup a list held at a show
 * step. Each reply line sets what the matching server call returns, so it is placed before the
 * step that makes that call. A script line of no answers the next confirmation with no; otherwise
 * the recorded answer is yes. Pickers run through RunWith with an argument dictionary, which the
 * tests read back afterwards for what the picker returned.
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
    /// The goods archive (with the goods edit dialog, the goods recycle bin and the flag manager),
    /// the variant list (with its recycle bin), the barcodes (with the barcode dialog and the variant
    /// picker), the kits (with the kit editor), and the pickers: stock items, barcodes, batches,
    /// production orders, background images, and the shortage summary.
    /// </summary>
    [Collection("host")]
    public class GoodsArchiveTests
    {
        /// <summary>
        /// Two goods rows: goods 5 carries flag 2, and goods 6 has no flag field.
        /// </summary>
        const string Goods = "reply goods_goods_query [{`rec_id`:5,`goods_no`:`G5`,`goods_name`:`Tea`,`flag_id`:2},{`rec_id`:6,`goods_no`:`G6`,`goods_name`:`Cup`}]\n";
        /// <summary>
        /// The pair of replies the goods edit dialog reads when it opens goods 5. First comes the
        /// goods record, whose owner_id 1 drives the brand lookup. Then come its variants 51 and 52
        /// with their barcodes.
        /// </summary>
        const string Tea = "reply goods_goods_get {`goods_id`:5,`owner_id`:1,`goods_no`:`G5`,`goods_name`:`Tea`,`brand_id`:3}\n" +
            "reply goods_spec_get_bygoodsid [{`rec_id`:51,`spec_no`:`S51`,`spec_name`:`Red`,`barcode`:`B1`},{`rec_id`:52,`spec_no`:`S52`,`spec_name`:`Blue`,`barcode`:`B2`}]\n";
        /// <summary>
        /// Three variants of the same goods, 51 to 53, as the variant list's search returns them.
        /// </summary>
        const string Specs = "reply goods_spec_query [{`rec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`,`spec_name`:`Red`,`flag_id`:0},{`rec_id`:52,`spec_no`:`S52`,`goods_name`:`Tea`,`spec_name`:`Blue`},{`rec_id`:53,`spec_no`:`S53`,`goods_name`:`Tea`,`spec_name`:`Gold`}]\n";
        /// <summary>
        /// Barcodes 9 and 10, belonging to variants 51 and 52, as the barcode window lists them.
        /// </summary>
        const string Barcodes = "reply goods_barcode_query [{`rec_id`:9,`barcode`:`B1`,`spec_no`:`S51`,`goods_name`:`Tea`,`spec_name`:`Red`},{`rec_id`:10,`barcode`:`B2`,`spec_no`:`S52`,`goods_name`:`Tea`,`spec_name`:`Blue`}]\n";
        /// <summary>
        /// Kits 3 and 4. Kit 3's goods_id 30 and spec_id 33 are what its log request sends, in that
        /// order.
        /// </summary>
        const string Suites = "reply goods_suite_query [{`rec_id`:3,`spec_no`:`K3`,`goods_name`:`Kit`,`spec_id`:33,`goods_id`:30,`flag_id`:0},{`rec_id`:4,`spec_no`:`K4`,`goods_name`:`Kit4`,`spec_id`:44,`goods_id`:40}]\n";
        /// <summary>
        /// What the kit editor reads when it opens kit 3: the kit header with owner 1, then its
        /// single part, variant 51 at quantity 2.
        /// </summary>
        const string Kit3 = "reply goods_suite_info {`suite_id`:3,`spec_id`:33,`owner_id`:1,`spec_no`:`K3`,`goods_no`:`K`,`goods_name`:`Kit`,`short_name`:`k`}\n" +
            "reply goods_suite_detail [{`rec_id`:1,`spec_no`:`S51`,`goods_name`:`Tea`,`spec_name`:`Red`,`num`:2,`spec_id`:51}]\n";

        // ---- one test per screen ----

        [Fact]
        public void GoodsArchiveListsTheGoodsAndTheTabsFollowTheCheckedRow()
        {
            // The typed filter goods_no G becomes 08-goods_no:0001-G. Selecting row 5 fetches its
            // variants, and opening the log tab fetches its log. Closing the archive yields code
            // 2.
            var output = Lines("open GoodsArchiveWindow\n" + Goods + "set [qp=goods_no] G\nclick #btn_search\n" +
                "reply goods_spec_get_bygoodsid [{`rec_id`:51,`spec_no`:`S51`,`spec_name`:`Red`}]\n" +
                "select #goods_list>tr[rec_id=5]\n" +
                "reply goods_log_by_goodsid [{`rec_id`:1,`operator_name`:`amy`,`message`:`created`}]\n" +
                "select \"#bottom_tabs .strip > [panel=goods_log]\"\nselect \"#bottom_tabs .strip > [panel=goods_spec]\"\n" +
                "show #goods_spec_list\nshow #goods_log_list\nclose");
            Assert.Contains("SERVER goods_goods_query [\"08-goods_no:0001-G\"]", output);
            Assert.Contains("SERVER goods_spec_get_bygoodsid [5]", output);
            // Back on the variant tab for the same goods: it is not asked again.
            Assert.Single(output, l => l.StartsWith("SERVER goods_spec_get_bygoodsid"));
            Assert.Contains("SERVER goods_log_by_goodsid [5]", output);
            Assert.Contains("<td field=\"spec_no\">S51</td>", HostFixture.Screen(output, "<table id=\"goods_spec_list\""));
            Assert.Contains("<td field=\"operator_name\">amy</td>", HostFixture.Screen(output, "<table id=\"goods_log_list\""));
            Assert.Equal("CLOSE GoodsArchiveWindow 2", output.Last());
        }

        [Fact]
        public void GoodsEditSavesTheTypedNameAndTheArchiveRebindsTheRow()
        {
            // Double-clicking goods 5 opens the edit dialog, which looks up brands for owner 1
            // taken from the goods record. On save, the edited variant 52 is staged through
            // sys_import_tmp. Then goods_goods_update carries the goods fields in length-prefixed
            // form, here the nine-character Green Tea as 0009. Once the dialog closes with 1, the
            // archive's very next call re-reads goods 5, and the row shows the new name.
            var output = Lines("open GoodsArchiveWindow\n" + Goods + "click #btn_search\n" + Tea +
                "reply goods_brand_select_byowner [{`id`:3,`name`:`Acme`}]\n" +
                "dblclick \"#goods_list>tr[rec_id=5] td\"\n" +
                "set \"#goods_baseinfo [field=goods_name]\" Green Tea\n" +
                "set \"#goods_spec_list>tr[rec_id=52] [field=spec_name]\" Navy\n" +
                "reply goods_goods_update {`dup_no`:``}\n" +
                "reply goods_goods_get {`goods_id`:5,`goods_no`:`G5`,`goods_name`:`Green Tea`}\n" +
                "click #btn_save\nshow #goods_list\nclose");
            Assert.Contains("SERVER goods_brand_select_byowner [1]", output);
            Assert.Contains("SERVER sys_import_tmp [\"[[52,\\\"07-spec_no:0003-S52;09-spec_name:0004-Navy;", string.Join("\n", output));
            Assert.Contains("SERVER goods_goods_update [5,\"08-owner_id:0001-1;08-goods_no:0002-G5;10-goods_name:0009-Green Tea;08-brand_id:0001-3;", string.Join("\n", output));
            var closed = Array.IndexOf(output, "CLOSE GoodsEditWindow 1");
            Assert.True(closed > 0);
            Assert.Equal("SERVER goods_goods_get [5]", output[closed + 1]);
            Assert.Contains("<td field=\"goods_name\">Green Tea</td>", HostFixture.Screen(output, "<table id=\"goods_list\""));
        }

        [Fact]
        public void GoodsFlagManagerSavesTheEditedAndTheNewFlags()
        {
            // Flag 1 is builtin and so is shown read-only. Checking sel_disable reloads the list
            // with true as the second argument, and unchecking reloads it with false. Save sends
            // the renamed flag 2 as an update with its colours. It sends the new row as an insert
            // with a white background, a black font and the archive's flag class 2.
            var output = Lines("open GoodsArchiveWindow\n" +
                "reply cfg_flags_get_by_class [{`rec_id`:1,`flag_name`:`Urgent`,`bg_color`:`#ff0000`,`font_color`:`#000000`,`is_builtin`:1},{`rec_id`:2,`flag_name`:`Mine`,`bg_color`:`#00ff00`,`font_color`:`#000000`,`is_builtin`:0}]\n" +
                "click #btn_flag\nshow #flag_list\n" +
                "check #sel_disable on\n" +
                "reply cfg_flags_get_by_class [{`rec_id`:2,`flag_name`:`Mine`,`bg_color`:`#00ff00`,`font_color`:`#000000`,`is_builtin`:0}]\n" +
                "check #sel_disable off\n" +
                "set \"#flag_list>tr[rec_id=2] [field=flag_name]\" Ours\n" +
                "click #btn_new\nset \"#flag_list>tr:last-child [field=flag_name]\" New\n" +
                "click #btn_save\nclose");
            Assert.Contains("<td field=\"flag_name\" state=\"readonly\">Urgent</td>", HostFixture.Screen(output, "<table id=\"flag_list\""));
            // The flag select and menu load on open and again after the dialog (the menu with its own arguments, not its refresh's -2).
            Assert.Equal(new[] { "SERVER cfg_flags_get_by_class [2,false]", "SERVER cfg_flags_get_by_class [2,false]", "SERVER cfg_flags_get_by_class [2,false]",
                "SERVER cfg_flags_get_by_class [2,true]", "SERVER cfg_flags_get_by_class [2,false]", "SERVER cfg_flags_get_by_class [2,false]", "SERVER cfg_flags_get_by_class [2,false]" },
                output.Where(l => l.StartsWith("SERVER cfg_flags_get_by_class")));
            Assert.Contains("SERVER cfg_flags_update [{\"flag_name\":\"Ours\",\"bg_color\":\"#00ff00\",\"font_color\":\"#000000\",\"flag_id\":2}]", output);
            Assert.Contains("SERVER cfg_flags_insert [{\"flag_name\":\"New\",\"bg_color\":\"#ffffff\",\"font_color\":\"#000000\",\"flag_class\":2}]", output);
            Assert.Contains("CLOSE FlagWindow 1", output);
            Assert.Equal("CLOSE GoodsArchiveWindow 2", output.Last());
        }

        [Fact]
        public void GoodsRecycleBinRestoresAndListsWhatCouldNotBeRestored()
        {
            // Restore with nothing checked only warns. With rows 7 and 8 checked, their ids are
            // staged and goods_goods_restore is called with no arguments. The row it returns opens
            // an error list in place of the success message. The close lines show the error list,
            // then the recycle bin, then the archive closing.
            var output = Lines("open GoodsArchiveWindow\n" +
                "reply goods_goods_query [{`rec_id`:7,`goods_no`:`G7`,`goods_name`:`Old`},{`rec_id`:8,`goods_no`:`G8`,`goods_name`:`Older`}]\n" +
                "click #btn_deleted\nclick #btn_restore\n" +
                "check #goods_list>tr[rec_id=7] on\ncheck #goods_list>tr[rec_id=8] on\n" +
                "reply goods_goods_restore [{`goods_no`:`G8`,`goods_name`:`Older`,`spec_no`:`S8`,`spec_name`:`x`,`error`:`dup`}]\n" +
                "click #btn_restore\nshow #error_list\nclose\nclose\nclose");
            Assert.Contains(output, l => l.EndsWith(": 请选择货品"));
            Assert.Contains("SERVER sys_import_tmp [\"[7,8]\"]", output);
            Assert.Contains("SERVER goods_goods_restore []", output);
            Assert.Contains("<td field=\"error\">dup</td>", HostFixture.Screen(output, "<table id=\"error_list\""));
            Assert.DoesNotContain(output, l => l.EndsWith(": 恢复成功！"));
            Assert.Equal(new[] { "CLOSE ErrorListWindow 2", "CLOSE GoodsDeletedWindow 2", "CLOSE GoodsArchiveWindow 2" }, output.Where(l => l.StartsWith("CLOSE")));
        }

        [Fact]
        public void VariantBarcodesAreAddedEditedAndSavedForTheCheckedVariant()
        {
            // Selecting variant 51 loads its barcodes. On save, the new row is inserted under
            // variant 51, and the edit of saved barcode 9 is sent as an update by its rec_id. The
            // variant is then re-read, and its list row shows B1Y as the barcode. The barcode list
            // is re-read as well and now holds row 10.
            var output = Lines("open GoodsSpecWindow\n" + Specs + "click #btn_search\n" +
                "reply goods_barcode_query_byspecid [{`rec_id`:9,`barcode`:`B1`,`is_master`:1}]\n" +
                "select #spec_list>tr[rec_id=51]\n" +
                "click #btn_barcode_new\nset \"#goods_barcode_list>tr:last-child [field=barcode]\" B1X\n" +
                "select #goods_barcode_list>tr[rec_id=9]\nclick #btn_barcode_chg\n" +
                "set \"#goods_barcode_list>tr[rec_id=9] [field=barcode]\" B1Y\n" +
                "reply goods_spec_get {`spec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`,`spec_name`:`Red`,`barcode`:`B1Y`}\n" +
                "reply goods_barcode_query_byspecid [{`rec_id`:9,`barcode`:`B1Y`,`is_master`:1},{`rec_id`:10,`barcode`:`B1X`,`is_master`:0}]\n" +
                "click #btn_barcode_save\nshow #spec_list\nshow #goods_barcode_list\nclose");
            Assert.Contains("SERVER goods_barcode_query_byspecid [51]", output);
            Assert.Contains("SERVER goods_barcode_update [9,\"B1Y\"]", output);
            Assert.Contains("SERVER goods_barcode_insert [51,\"B1X\"]", output);
            Assert.Contains(output, l => l.EndsWith(": 保存成功!"));
            Assert.Contains("<td field=\"barcode\">B1Y</td>", HostFixture.Screen(output, "<table id=\"spec_list\""));
            Assert.Contains("<tr rec_id=\"10\" data-rec_id=\"10\" data-barcode=\"B1X\" data-is_master=\"0\"><td field=\"barcode\">B1X</td>", HostFixture.Screen(output, "<table id=\"goods_barcode_list\""));
        }

        [Fact]
        public void VariantRecycleBinRestoresTheCheckedVariant()
        {
            // Restoring the selected variant asks first and sends its id as a spec_id object. On
            // success the row leaves the recycle bin's list.
            var output = Lines("open GoodsSpecWindow\n" +
                "reply goods_spec_query [{`rec_id`:60,`spec_no`:`S60`,`goods_name`:`Old`,`spec_name`:`X`}]\n" +
                "click #btn_deleted\nselect #spec_list>tr[rec_id=60]\nclick #btn_restore\nshow #spec_list\nclose\nclose");
            Assert.Contains("CONFIRM 确定要恢复该单品吗？ -> yes", output);
            Assert.Contains("SERVER goods_spec_restore [{\"spec_id\":60}]", output);
            Assert.Contains(output, l => l.EndsWith(": 恢复成功!"));
            Assert.DoesNotContain("rec_id=\"60\"", HostFixture.Screen(output, "<table id=\"spec_list\""));
            Assert.Equal(new[] { "CLOSE GoodsSpecDeletedWindow 2", "CLOSE GoodsSpecWindow 2" }, output.Where(l => l.StartsWith("CLOSE")));
        }

        [Fact]
        public void NewBarcodeTakesAVariantFromThePickerAndBuildsTheCode()
        {
            // Setting owner 1 filters the variant picker by that owner. Double-clicking variant 51
            // closes the picker with 1 and reads that variant. The generated barcode G501 is
            // goods_no G5 followed by spec_code 01, and the insert sends it with the variant's
            // fields.
            var output = Lines("open GoodsBarCodeWindow\nclick #btn_new_goods_barcode\nset #owner 1\n" +
                "reply goods_spec_select [{`rec_id`:51,`spec_no`:`S51`,`goods_no`:`G5`,`goods_name`:`Tea`,`spec_code`:`01`,`spec_name`:`Red`}]\n" +
                "click #btn_add_spec\n" +
                "reply goods_spec_get {`spec_id`:51,`spec_no`:`S51`,`goods_no`:`G5`,`goods_name`:`Tea`,`spec_code`:`01`,`spec_name`:`Red`}\n" +
                "dblclick \"#goods_list>tr[rec_id=51] td\"\nclick #btn_auto_barcode\n" +
                "reply goods_barcode_insert {`affected_rows`:1,`insert_id`:11}\n" +
                "reply goods_barcode_query [{`rec_id`:11,`barcode`:`G501`,`spec_no`:`S51`,`goods_name`:`Tea`,`spec_name`:`Red`}]\n" +
                "click #btn_save\nshow #goods_barcode_info\nclose");
            Assert.Contains("SERVER goods_spec_select [\"08-owner_id:0001-1\"]", output);
            Assert.Contains("CLOSE GoodsSpecSelectWindow 1", output);
            Assert.Contains("SERVER goods_spec_get [51]", output);
            Assert.Contains("SERVER goods_barcode_insert [51,{\"owner_id\":1,\"spec_no\":\"S51\",\"goods_no\":\"G5\",\"goods_name\":\"Tea\",\"spec_name\":\"Red\",\"spec_code\":\"01\",\"barcode\":\"G501\"}]", output);
            Assert.Contains(output, l => l.EndsWith(": 新建成功"));
            var closed = Array.IndexOf(output, "CLOSE GoodsBarCodeNewWindow 1");
            // The barcode list is queried again right after the dialog closes, with an empty
            // filter, and then shows the new row 11.
            Assert.Equal("SERVER goods_barcode_query [\"\"]", output[closed + 1]);
            Assert.Contains("rec_id=\"11\"", HostFixture.Screen(output, "<table id=\"goods_barcode_info\""));
        }

        [Fact]
        public void KitListEnablesTheCheckedKitsAndShowsTheirPartsAndLog()
        {
            // Selecting kit 3 loads its parts, and the log tab asks by goods_id 30 and then
            // spec_id 33. Enabling asks first, stages the checked kit ids and calls
            // goods_suite_enabled with no arguments. It then rebinds the row from
            // goods_suite_cur_select, so the new name Kit (on) shows.
            var output = Lines("open GoodsSuiteWindow\n" + Suites + "click #btn_search\n" +
                "reply goods_suite_detail [{`rec_id`:1,`spec_no`:`S51`,`goods_name`:`Tea`,`num`:2}]\n" +
                "select #suite_list>tr[rec_id=3]\n" +
                "reply goods_log_by_specid [{`rec_id`:1,`operator_name`:`amy`,`message`:`m`}]\n" +
                "select \"#bottom_tabs .strip > [panel=suite_log]\"\nshow #goods_spec_list\n" +
                "reply goods_suite_cur_select [{`suite_id`:3,`spec_no`:`K3`,`goods_name`:`Kit (on)`}]\n" +
                "click #btn_enabled\nshow #suite_list\nclose");
            Assert.Contains("SERVER goods_suite_detail [3]", output);
            Assert.Contains("SERVER goods_log_by_specid [30,33]", output);
            Assert.Contains("<td field=\"num\">2</td>", HostFixture.Screen(output, "<table id=\"goods_spec_list\""));
            Assert.Contains("CONFIRM 确认启用选中的组合装么？ -> yes", output);
            Assert.Contains("SERVER sys_import_tmp [\"[3]\"]", output);
            Assert.Contains("SERVER goods_suite_enabled []", output);
            Assert.Contains(output, l => l.EndsWith(": 启用成功"));
            Assert.Contains("<td field=\"goods_name\">Kit (on)</td>", HostFixture.Screen(output, "<table id=\"suite_list\""));
        }

        [Fact]
        public void KitEditorAddsPartsFromThePickerAndStagesThemBeforeTheUpdate()
        {
            // The picker adds variants 51 and 52 to its selection list through the menu. On save,
            // the new S52 part is filled in from goods_spec_get_info.
            var output = Lines("open GoodsSuiteWindow\n" + Suites + "click #btn_search\nselect #suite_list>tr[rec_id=3]\n" + Kit3 +
                "click #btn_chg\n" +
                "reply goods_spec_select [{`rec_id`:51,`spec_no`:`S51`,`goods_no`:`G5`,`goods_name`:`Tea`,`spec_code`:`01`,`spec_name`:`Red`},{`rec_id`:52,`spec_no`:`S52`,`goods_no`:`G5`,`goods_name`:`Tea`,`spec_code`:`02`,`spec_name`:`Blue`}]\n" +
                "click #btn_add_spec\n" +
                "check \"#goods_list>tr[rec_id=51]\" on\ncheck \"#goods_list>tr[rec_id=52]\" on\nmenu #mnu_select\nshow #spec_select_list\n" +
                "reply goods_spec_get_info {`spec_no`:`S52`,`goods_name`:`Tea`,`spec_name`:`Blue`}\n" +
                "click #btn_save\nshow #suite_detail\n" +
                "reply goods_suite_info {`suite_id`:3,`spec_no`:`K3`,`goods_name`:`Kit 2`}\n" +
                "click #btn_save\nshow #suite_list\nclose");
            Assert.Contains("SERVER goods_spec_select [\"08-owner_id:0001-1\"]", output);
            Assert.Equal(2, HostFixture.Screen(output, "<table id=\"spec_select_list\"").Split(new[] { "<tr rec_id=" }, StringSplitOptions.None).Length - 1);
            // S51 was listed already: its quantity grows; S52 comes in as a new row.
            var detail = HostFixture.Screen(output, "<table id=\"suite_detail\"");
            Assert.Contains("<input type=\"decimal\" field=\"num\" value=\"3\">", detail);
            Assert.Contains("<td field=\"spec_no\">S52</td>", detail);
            Assert.Contains("SERVER goods_spec_get_info [52]", output);
            var staged = Array.FindIndex(output, l => l.StartsWith("SERVER sys_import_tmp"));
            // Each staged entry is [rec_id, fields, flag]. The saved part keeps rec_id 1 and the
            // new part has 0. The last element is 0 here, while the deletion tests stage 1 there.
            // goods_suite_update follows the staging directly, starting with the kit's own fields.
            Assert.Equal("SERVER sys_import_tmp [\"[[1,\\\"07-spec_no:0003-S51;10-goods_name:0003-Tea;09-spec_name:0003-Red;03-num:0001-3;07-spec_id:0002-51\\\",0],[0,\\\"07-spec_no:0003-S52;10-goods_name:0003-Tea;09-spec_name:0004-Blue;03-num:0001-1;07-spec_id:0002-52\\\",0]]\"]", output[staged]);
            Assert.StartsWith("SERVER goods_suite_update [3,\"07-spec_id:0002-33;08-owner_id:0001-1;07-spec_no:0002-K3;", output[staged + 1]);
            Assert.Contains("CLOSE GoodsSuiteEditWindow 1", output);
            // The kit list re-reads kit 3 only after the staging and the update.
            Assert.Contains("SERVER goods_suite_info [3]", output.Skip(staged));
            Assert.Contains("<td field=\"goods_name\">Kit 2</td>", HostFixture.Screen(output, "<table id=\"suite_list\""));
        }

        [Fact]
        public void StockItemPickerCollectsTheCheckedRowsWithTheirPositions()
        {
            // mode and multiple shape the picker but are not sent; the query carries only the
            // owner and the warehouse.
            var args = new Dictionary<string, object> { { "owner_id", 1 }, { "warehouse_id", 2 }, { "mode", 1 }, { "multiple", 1 } };
            var output = RunWith("reply stock_spec_select_mode_position [{`rec_id`:71,`spec_no`:`S51`,`spec_name`:`Red`,`position_no`:`A-1`,`spec_id`:51,`position_id`:7,`defect`:0},{`rec_id`:72,`spec_no`:`S52`,`spec_name`:`Blue`,`position_no`:`A-2`,`spec_id`:52,`position_id`:8,`defect`:1}]",
                "WareSpecSelectWindow", args,
                "check \"#goods_list>tr[rec_id=71]\" on\ncheck \"#goods_list>tr[rec_id=72]\" on\nmenu #mnu_select\n" +
                "dblclick \"#goods_list>tr[rec_id=71] td\"\nclick #btn_save");
            // Leaving out the lines ending in _list [], the picker's second recorded line is the
            // brand lookup for owner 1.
            Assert.Equal("SERVER goods_brand_select_byowner [1]", output.Where(l => !l.EndsWith("_list []")).ElementAt(1));
            Assert.Contains("SERVER stock_spec_select_mode_position [\"08-owner_id:0001-1;12-warehouse_id:0001-2\"]", output);
            Assert.Equal("CLOSE WareSpecSelectWindow 1", output.Last());
            Assert.Equal(new long[] { 71, 72 }, (List<long>)args["recIds"]);
            // Row 71 was both added by the menu and double-clicked, and it comes back with 2. Row
            // 72 was only added and comes back with 1. The other returned lists keep the same row
            // order.
            Assert.Equal(new object[] { 2, 1 }, (List<object>)args["numArr"]);
            Assert.Equal(new[] { 51, 52 }, (List<int>)args["specIds"]);
            Assert.Equal(new[] { 0, 1 }, (List<int>)args["defects"]);
            Assert.Equal(new[] { 7, 8 }, (List<int>)args["positionIds"]);
        }

        [Fact]
        public void BarcodePickerReturnsTheCheckedVariantsOnePieceEach()
        {
            var args = new Dictionary<string, object> { { "owner_id", 1 }, { "barcode", "B1" } };
            var output = RunWith("reply goods_barcode_fuzzy_get [{`rec_id`:1,`barcode`:`B1`,`spec_no`:`S51`,`spec_id`:51},{`rec_id`:2,`barcode`:`B1`,`spec_no`:`S52`,`spec_id`:52},{`rec_id`:3,`barcode`:`B10`,`spec_no`:`S53`,`spec_id`:53}]",
                "BarcodeSelectWindow", args,
                "check \"#barcode_list>tr[rec_id=1]\" on\ncheck \"#barcode_list>tr[rec_id=3]\" on\nclick #btn_save");
            // The owner is fixed as the default value: only the barcode is asked for.
            Assert.Equal(new[] { "SERVER goods_barcode_fuzzy_get [\"07-barcode:0002-B1\"]" }, output.Where(l => l.StartsWith("SERVER") && !l.EndsWith("_list []")));
            Assert.Equal("CLOSE BarcodeSelectWindow 1", output.Last());
            // Row 3's barcode B10 is not the B1 that was searched, yet it is returned. Each
            // checked variant comes back with a count of 1.
            Assert.Equal(new object[] { 51, 53 }, (List<object>)args["specids"]);
            Assert.Equal(new object[] { 1, 1 }, (List<object>)args["nums"]);
        }

        [Fact]
        public void BatchPickerSearchesTheGivenItemAndReturnsTheBatch()
        {
            // The keys are passed in camelCase, but the query uses warehouse_id, show_all 0,
            // owner_id and spec_id, in that order. Double-clicking batch 8 returns its rec_id as a
            // long together with its batch_no.
            var args = new Dictionary<string, object> { { "ownerId", 1 }, { "specId", 51 }, { "warehouseId", 2 } };
            var output = RunWith("reply stock_goods_batch_select [{`rec_id`:8,`batch_no`:`P8`,`spec_no`:`S51`,`goods_name`:`Tea`}]",
                "BatchSelectWindow", args,
                "dblclick \"#batch_list>tr[rec_id=8] td\"");
            Assert.Equal("SERVER stock_goods_batch_select [\"12-warehouse_id:0001-2;08-show_all:0001-0;08-owner_id:0001-1;07-spec_id:0002-51\"]", output.Where(l => !l.EndsWith("_list []")).ElementAt(1));
            Assert.Equal("CLOSE BatchSelectWindow 1", output.Last());
            Assert.Equal(8L, args["batch_id"]);
            Assert.Equal("P8", args["batch_no"]);
        }

        [Fact]
        public void GoodsByBarcodePickerReturnsTheChosenVariant()
        {
            var args = new Dictionary<string, object> { { "owner_id", 1 }, { "barcode", "B1" } };
            var output = RunWith("reply goods_barcode_get_by_barcode [{`rec_id`:1,`barcode`:`B1`,`spec_no`:`S51`,`spec_id`:51},{`rec_id`:2,`barcode`:`B1`,`spec_no`:`S52`,`spec_id`:52}]",
                "GoodsBarcodeSelectWindow", args,
                "show #goods_barcode_list\ndblclick \"#goods_barcode_list>tr[rec_id=2] td\"");
            // This lookup sends the owner and the barcode as plain arguments, not as a
            // length-prefixed string. The chosen row's spec_id comes back as an int.
            Assert.Equal("SERVER goods_barcode_get_by_barcode [1,\"B1\"]", output[1]);
            Assert.Equal("CLOSE GoodsBarcodeSelectWindow 1", output.Last());
            Assert.Equal(52, args["spec_id"]);
        }

        [Fact]
        public void ProductionOrderPickerShowsMaterialsAndReturnsTheOrder()
        {
            var args = new Dictionary<string, object> { { "status", new List<int> { 40 } }, { "operate_type", 1 } };
            var output = RunWith("", "GoodsProcessSelectWindow", args,
                "reply goods_process_select_query [{`rec_id`:12,`process_no`:`P12`,`oms_process_no`:`O12`,`remark`:`r`,`modified`:`2024-01-02`,`source_id`:3,`in_warehouse_id`:4,`out_warehouse_id`:5}]\n" +
                "set [qp=process_no] P1\nclick #btn_search\n" +
                "reply goods_process_material_detail_byprocessid [{`rec_id`:1,`spec_no`:`S51`,`goods_name`:`Tea`,`num`:2}]\n" +
                "select #process_list>tr[rec_id=12]\nshow #process_detail_list\nclick #btn_ok");
            // The status list [40] becomes default_status:0002-40, and the typed process_no is
            // appended last. Selecting order 12 loads its materials. OK returns the order's id as
            // a long, with its numbers and its warehouses under camelCase keys.
            Assert.Contains(output, l => l.StartsWith("SERVER goods_process_select_query [\"14-default_status:0002-40;12-operate_type:0001-1;") && l.EndsWith(";10-process_no:0002-P1\"]"));
            Assert.Contains("SERVER goods_process_material_detail_byprocessid [12]", output);
            Assert.Contains("<td field=\"spec_no\">S51</td>", HostFixture.Screen(output, "<table id=\"process_detail_list\""));
            Assert.Equal("CLOSE GoodsProcessSelectWindow 1", output.Last());
            Assert.Equal(12L, args["orderId"]);
            Assert.Equal("P12", args["orderNo"]);
            Assert.Equal("O12", args["orderOmsNo"]);
            Assert.Equal(4, args["inWarehouseId"]);
            Assert.Equal(5, args["outWarehouseId"]);
        }

        [Fact]
        public void ShortageSummarySearchesWithTheTypedFilter()
        {
            var output = Lines("reply sales_trade_lack_query [{`rec_id`:1,`spec_no`:`S51`,`goods_name`:`Tea`,`lack_num`:3}]\n" +
                "open GoodsGatherWindow\nshow #goods_gather_list\nset [qp=spec_no] S51\nclick #btn_search\nclose");
            // The summary queries once on open with an empty filter and again with the typed
            // spec_no. Both rows of the markup come from the single reply.
            Assert.Equal(new[] { "SERVER sales_trade_lack_query [\"\"]", "SERVER sales_trade_lack_query [\"07-spec_no:0003-S51\"]" }, output.Where(l => l.StartsWith("SERVER") && !l.EndsWith("_list []")));
            Assert.Contains("<td field=\"lack_num\">3</td>", HostFixture.Screen(output, "<table"));
            Assert.Equal("CLOSE GoodsGatherWindow 2", output.Last());
        }

        [Fact]
        public void BackgroundPickerListsOnlyImagesAndReturnsTheChosenName()
        {
            // A fresh temporary folder gets five empty files. Three have extensions the picker
            // lists, one of them in upper case; the bmp and jpeg files must be left out.
            var dir = Path.Combine(Path.GetTempPath(), "wms-bg-" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(dir);
            foreach (var name in new[] { "a.png", "b.JPG", "c.gif", "d.bmp", "e.jpeg" })
                File.WriteAllText(dir + name, "");
            var args = new Dictionary<string, string> { { "dir", dir } };
            // OK with nothing selected raises an alert. After the second option is selected, OK
            // closes the picker with 1 and writes the chosen name into args.
            var output = RunWith("", "BgImageSelectWindow", args,
                "show #image_list\nclick #btn_ok\nselect \"#image_list > option:nth-child(2)\"\nclick #btn_ok");
            var options = HostFixture.Screen(output, "<select id=\"image_list\"");
            foreach (var name in new[] { "a.png", "b.JPG", "c.gif" })
                Assert.Contains(">" + name + "<", options);
            Assert.DoesNotContain("d.bmp", options);
            Assert.DoesNotContain("e.jpeg", options);
            Assert.Contains("ALERT 旺店通WMS: 请选择图片", output);
            Assert.Equal("CLOSE BgImageSelectWindow 1", output.Last());
            // The order of the options is not assumed, so the returned name only has to be one of
            // the three images.
            Assert.Contains(args["name"], new[] { "a.png", "b.JPG", "c.gif" });
            Directory.Delete(dir, true);
        }

        // ---- the rules these screens rest on ----

        [Fact]
        public void ArchiveActionsWithoutACheckedRowOnlyWarn()
        {
            // Without a checked row, change, delete and flag change each warn and do nothing more.
            // Change calls the choice invalid, and the other two ask for goods. The server sees
            // only the flag loads and the goods queries from opening and from searching.
            var output = Lines("open GoodsArchiveWindow\n" + Goods + "click #btn_search\n" +
                "click #btn_chg_goods\nclick #btn_del_goods\nmenu \"#mnu_chg_flag > li\"\nclose");
            Assert.Contains(output, l => l.EndsWith(": 选择货品无效，请重新选择!"));
            Assert.Equal(2, output.Count(l => l.EndsWith(": 请选择货品")));
            Assert.DoesNotContain(output, l => l.StartsWith("OPEN GoodsEditWindow") || l.StartsWith("CONFIRM"));
            Assert.Equal(new[] { "cfg_flags_get_by_class", "cfg_flags_get_by_class", "goods_goods_query", "goods_goods_query" }, output.Where(l => l.StartsWith("SERVER") && !l.Contains("sys_setting_get") && !l.EndsWith("_list []")).Select(l => l.Split(' ')[1]));
        }

        [Fact]
        public void ArchiveDeleteAsksFirstThenRemovesOnlyTheCheckedRows()
        {
            // Selecting row 5 is enough for delete. The first confirmation is answered no and
            // nothing is sent. The menu's delete is answered yes; it stages 5, deletes with no
            // arguments and then reports success, in that order. Row 5 leaves the list and row 6
            // stays.
            var output = Lines("open GoodsArchiveWindow\n" + Goods + "click #btn_search\nselect #goods_list>tr[rec_id=5]\n" +
                "no\nclick #btn_del_goods\nmenu #mnu_delete\nshow #goods_list\nclose");
            Assert.Equal(2, output.Count(l => l.StartsWith("CONFIRM 确定删除所选货品吗？")));
            Assert.Single(output, l => l == "SERVER sys_import_tmp [\"[5]\"]");
            var staged = Array.IndexOf(output, "SERVER sys_import_tmp [\"[5]\"]");
            Assert.Equal("SERVER goods_goods_delete []", output[staged + 1]);
            Assert.EndsWith(": 删除成功", output[staged + 2]);
            var list = HostFixture.Screen(output, "<table id=\"goods_list\"");
            Assert.DoesNotContain("rec_id=\"5\"", list);
            Assert.Contains("rec_id=\"6\"", list);
        }

        [Fact]
        public void ArchiveFlagChangeStagesTheCheckedGoodsAndRebindsThem()
        {
            // The first flag menu item is refused at its confirmation, then accepted. The selected
            // goods are staged and goods_goods_chg_flag is called with 0. goods_goods_cur_select
            // then returns the changed row, which replaces both the cells and the data attributes
            // of row 5.
            var output = Lines("open GoodsArchiveWindow\n" + Goods + "click #btn_search\nselect #goods_list>tr[rec_id=5]\n" +
                "no\nmenu \"#mnu_chg_flag > li\"\n" +
                "reply goods_goods_cur_select [{`goods_id`:5,`goods_no`:`G5`,`goods_name`:`Tea!`,`flag_id`:0}]\n" +
                "menu \"#mnu_chg_flag > li\"\nshow #goods_list\nclose");
            Assert.Equal(new[] { "CONFIRM 确定要修改所选货品标记吗？ -> no", "CONFIRM 确定要修改所选货品标记吗？ -> yes" }, output.Where(l => l.StartsWith("CONFIRM")));
            var staged = Array.IndexOf(output, "SERVER sys_import_tmp [\"[5]\"]");
            Assert.Equal("SERVER goods_goods_chg_flag [0]", output[staged + 1]);
            Assert.Equal("SERVER goods_goods_cur_select []", output[staged + 2]);
            Assert.Contains("<tr rec_id=\"5\" data-rec_id=\"5\" data-goods_no=\"G5\" data-goods_name=\"Tea!\" data-flag_id=\"0\"", HostFixture.Screen(output, "<table id=\"goods_list\""));
            Assert.Contains("<td field=\"goods_name\">Tea!</td>", HostFixture.Screen(output, "<table id=\"goods_list\""));
        }

        [Fact]
        public void NewGoodsNeedsAVariantAndADeletedDuplicateIsSavedOnlyWhenConfirmed()
        {
            // Saving a new goods with no variant warns before any server call except the settings
            // and custom-property loads. The first insert ends with 1, reports G1 as a duplicate
            // of a deleted goods, and the confirmation is refused. The second click repeats this
            // and is confirmed, and the retry is sent with 0 and succeeds. Only the two clicks
            // stage the variant S1; the confirmed retry does not stage it again.
            var output = Lines("open GoodsEditWindow {`goods_id`:0,`type`:0}\nclick #btn_save\n" +
                "click #btn_spec_new\nset \"#goods_spec_list>tr:last-child [field=spec_no]\" S1\n" +
                "set \"#goods_baseinfo [field=goods_no]\" G1\n" +
                "reply goods_goods_insert {`dup_no`:`G1`}\nno\nclick #btn_save\n" +
                "reply goods_goods_insert {`dup_no`:`G1`}\nreply goods_goods_insert {`dup_no`:``,`goods_id`:77}\nclick #btn_save");
            var cfgDone = Array.FindIndex(output, l => l.EndsWith(": 货品至少需要一个规格!"));
            Assert.True(cfgDone > 0);
            Assert.DoesNotContain(output.Take(cfgDone), l => l.StartsWith("SERVER") && !l.Contains("cfg_custom_prop") && !l.Contains("sys_setting_get") && !l.EndsWith("_list []"));
            var inserts = output.Where(l => l.StartsWith("SERVER goods_goods_insert")).ToList();
            Assert.Equal(3, inserts.Count);
            Assert.EndsWith(",1]", inserts[0]);
            Assert.EndsWith(",1]", inserts[1]);
            Assert.EndsWith(",0]", inserts[2]);
            Assert.Contains("08-goods_no:0002-G1", inserts[2]);
            Assert.Equal(new[] { "no", "yes" }, output.Where(l => l.Contains("与已删除的货品重复，继续使用该商家编码请确认！！ -> ")).Select(l => l.Substring(l.LastIndexOf(' ') + 1)));
            Assert.Equal(2, output.Count(l => l.StartsWith("SERVER sys_import_tmp [\"[[0,\\\"07-spec_no:0002-S1;")));
            Assert.Equal("CLOSE GoodsEditWindow 1", output.Last());
        }

        [Fact]
        public void GoodsEditStagesDeletionsFirstAndMapsKeyErrors()
        {
            // Deleting with no selection warns. Saved variant 51 is confirmed and stays in the
            // list marked deleted, while an unsaved row is confirmed and removed at once. The
            // duplicate-key error 101 on UX_goods_spec_no shows its mapped message, no success
            // message follows, and one edited row remains.
            var output = Lines(Tea + "open GoodsEditWindow {`goods_id`:5,`type`:0}\n" +
                "click #btn_spec_del\nselect #goods_spec_list>tr[rec_id=51]\nclick #btn_spec_del\n" +
                "click #btn_spec_new\nselect \"#goods_spec_list>tr:last-child\"\nclick #btn_spec_del\n" +
                "click #btn_spec_new\nset \"#goods_spec_list>tr:last-child [field=spec_no]\" S53\n" +
                "reply goods_goods_update {`error`:101,`message`:`Duplicate entry 'S53' for key 'UX_goods_spec_no'`}\n" +
                "click #btn_save\nshow #goods_spec_list\nclose");
            Assert.Contains(output, l => l.EndsWith(": 请先选择单品!"));
            Assert.Equal(2, output.Count(l => l == "CONFIRM 确定删除所选单品吗？ -> yes"));
            // The saved 51 is staged as a deletion ahead of the new row; the unsaved row went at once.
            Assert.Contains("SERVER sys_import_tmp [\"[[51,\\\"\\\",1],[0,\\\"07-spec_no:0003-S53;", string.Join("\n", output));
            Assert.Contains(output, l => l.EndsWith(": 商家编码不能重复"));
            Assert.DoesNotContain(output, l => l.EndsWith(": 保存成功！"));
            var list = HostFixture.Screen(output, "<table id=\"goods_spec_list\"");
            Assert.Contains("<tr rec_id=\"51\" data-rec_id=\"51\" data-spec_no=\"S51\" data-spec_name=\"Red\" data-barcode=\"B1\" deleted=\"\">", list);
            Assert.Single(list.Split(new[] { "<tr edit=" }, StringSplitOptions.None).Skip(1));
            Assert.Equal("CLOSE GoodsEditWindow 2", output.Last());
        }

        [Fact]
        public void TheLastVariantOfAGoodsCannotBeDeleted()
        {
            // With one variant left, delete warns without asking, and the row stays unmarked.
            var output = Lines("reply goods_goods_get {`goods_id`:5,`owner_id`:1,`goods_no`:`G5`,`goods_name`:`Tea`,`brand_id`:0}\n" +
                "reply goods_spec_get_bygoodsid [{`rec_id`:51,`spec_no`:`S51`,`spec_name`:`Red`}]\n" +
                "open GoodsEditWindow {`goods_id`:5,`type`:0}\nselect #goods_spec_list>tr[rec_id=51]\nclick #btn_spec_del\nshow #goods_spec_list\nclose");
            Assert.Contains(output, l => l.EndsWith(": 货品至少要有一个规格"));
            Assert.DoesNotContain(output, l => l.StartsWith("CONFIRM"));
            Assert.DoesNotContain("deleted", HostFixture.Screen(output, "<table id=\"goods_spec_list\""));
        }

        [Fact]
        public void GoodsOpenedReadOnlyKeepsItsVariantsClosed()
        {
            // Type 1 opens the dialog read-only. Changing a variant makes no row editable, and the
            // btn_click block is hidden.
            var output = Lines(Tea + "open GoodsEditWindow {`goods_id`:5,`type`:1}\n" +
                "select #goods_spec_list>tr[rec_id=51]\nclick #btn_spec_chg\nshow #goods_spec_list\nshow #btn_click\nclose");
            Assert.DoesNotContain("edit=", HostFixture.Screen(output, "<table id=\"goods_spec_list\""));
            Assert.Contains("style=\"display: none\"", HostFixture.Screen(output, "<div id=\"btn_click\""));
        }

        [Fact]
        public void FlagManagerClosesWithoutWritingWhenNothingChangedAndNamesADuplicate()
        {
            // Saving the flag window unchanged closes it with 1 and sends nothing. The single
            // update, of the renamed flag, fails on UK_cfg_flags and shows its mapped message. The
            // window then stays open until it is closed with 2.
            var flags = "reply cfg_flags_get_by_class [{`rec_id`:2,`flag_name`:`Mine`,`bg_color`:`#00ff00`,`font_color`:`#000000`,`is_builtin`:0}]\n";
            var output = Lines(flags + "open FlagWindow 3\nclick #btn_save\n" + flags + "open FlagWindow 3\n" +
                "set \"#flag_list>tr[rec_id=2] [field=flag_name]\" Other\n" +
                "reply cfg_flags_update {`error`:101,`message`:`Duplicate entry 'Other' for key 'UK_cfg_flags'`}\n" +
                "click #btn_save\nclose");
            Assert.Equal("CLOSE FlagWindow 1", output.First(l => l.StartsWith("CLOSE")));
            Assert.Single(output, l => l.StartsWith("SERVER cfg_flags_update"));
            Assert.Contains(output, l => l.EndsWith(": 标记名称不能重复"));
            Assert.Equal("CLOSE FlagWindow 2", output.Last());
        }

        [Fact]
        public void VariantDeleteKeepsTheVariantsThatFailedAndListsWhy()
        {
            // Variant delete sends the checked ids as one comma-joined string. The reply names
            // variant 52 twice with two reasons, and the error list shows them. Variant 52 stays,
            // while 51 and 53, absent from the reply, leave the list.
            var output = Lines("open GoodsSpecWindow\n" + Specs + "click #btn_search\n" +
                "check #spec_list>tr[rec_id=51] on\ncheck #spec_list>tr[rec_id=52] on\ncheck #spec_list>tr[rec_id=53] on\n" +
                "reply goods_spec_delete [{`rec_id`:52,`spec_no`:`S52`,`error`:`has stock`},{`rec_id`:52,`spec_no`:`S52`,`error`:`in order`}]\n" +
                "click #btn_del_spec\nshow #error_list\nclose\nshow #spec_list\nclose");
            Assert.Contains("SERVER goods_spec_delete [\"51,52,53\"]", output);
            Assert.Contains("<td field=\"error\">in order</td>", HostFixture.Screen(output, "<table id=\"error_list\""));
            var list = HostFixture.Screen(output, "<table id=\"spec_list\"");
            Assert.Contains("rec_id=\"52\"", list);
            Assert.DoesNotContain("rec_id=\"51\"", list);
            Assert.DoesNotContain("rec_id=\"53\"", list);
        }

        [Fact]
        public void VariantBarcodeRulesUnsavedRowsStayLocalAndDuplicatesAreNamed()
        {
            // Adding a barcode before any variant is selected warns. An unsaved row cannot be made
            // master, and deleting it after confirmation makes no server call. The insert of B2
            // fails on UK_goods_barcode, and its mapped message shows in place of the success
            // message. Refusing to delete saved row 9 keeps it. Making row 9 master is followed by
            // re-reading variant 51 and its barcodes, and only then by the success message.
            var output = Lines("open GoodsSpecWindow\nclick #btn_barcode_new\n" + Specs + "click #btn_search\n" +
                "reply goods_barcode_query_byspecid [{`rec_id`:9,`barcode`:`B1`,`is_master`:1}]\n" +
                "select #spec_list>tr[rec_id=51]\n" +
                "click #btn_barcode_new\nselect \"#goods_barcode_list>tr:last-child\"\nmenu #mnu_made_master\nmenu #mnu_del\n" +
                "click #btn_barcode_new\nset \"#goods_barcode_list>tr:last-child [field=barcode]\" B2\n" +
                "reply goods_barcode_insert {`error`:101,`message`:`Duplicate entry 'B2' for key 'UK_goods_barcode'`}\n" +
                "click #btn_barcode_save\n" +
                "select #goods_barcode_list>tr[rec_id=9]\nno\nmenu #mnu_del\n" +
                "reply goods_spec_get {`spec_id`:51,`spec_no`:`S51`,`goods_name`:`Tea`,`spec_name`:`Red`}\n" +
                "menu #mnu_made_master\nclose");
            Assert.Contains(output, l => l.EndsWith(": 请选择货品"));
            Assert.Contains(output, l => l.EndsWith(": 请先保存再设置主条码"));
            // The unsaved row goes without the server; the saved one is kept on "no".
            Assert.Equal(new[] { "CONFIRM 确定要删除此条码吗？ -> yes", "CONFIRM 确定要删除此条码吗？ -> no" }, output.Where(l => l.StartsWith("CONFIRM")));
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER goods_barcode_delete"));
            Assert.Contains("SERVER goods_barcode_insert [51,\"B2\"]", output);
            Assert.Contains(output, l => l.EndsWith(": 同一货主条码不能重复"));
            Assert.DoesNotContain(output, l => l.EndsWith(": 保存成功!"));
            var master = Array.IndexOf(output, "SERVER goods_barcode_made_master [9]");
            Assert.Equal("SERVER goods_spec_get [51]", output[master + 1]);
            Assert.Equal("SERVER goods_barcode_query_byspecid [51]", output[master + 2]);
            Assert.EndsWith(": 设置成功", output[master + 3]);
        }

        [Fact]
        public void VariantRestoreAsksFirstAndKeepsTheRowWhenTheCodeIsTaken()
        {
            // Restore with no selection warns, and a refused confirmation sends nothing, so only
            // one restore call is made. Its duplicate-key error on UX_goods_spec_no gets a
            // different message here than in the goods edit dialog, and the row stays.
            var output = Lines("reply goods_spec_query [{`rec_id`:60,`spec_no`:`S60`,`goods_name`:`Old`,`spec_name`:`X`}]\n" +
                "open GoodsSpecDeletedWindow\nclick #btn_restore\nselect #spec_list>tr[rec_id=60]\nno\nclick #btn_restore\n" +
                "reply goods_spec_restore {`error`:101,`message`:`Duplicate entry 'S60' for key 'UX_goods_spec_no'`}\n" +
                "click #btn_restore\nshow #spec_list\nclose");
            Assert.Contains(output, l => l.EndsWith(": 请选择单品"));
            Assert.Single(output, l => l.StartsWith("SERVER goods_spec_restore"));
            Assert.Contains(output, l => l.EndsWith(": 商家编码已被占用"));
            Assert.Contains("rec_id=\"60\"", HostFixture.Screen(output, "<table id=\"spec_list\""));
        }

        [Fact]
        public void BarcodeEditRulesUnchangedClosesAndDuplicatesAreNamed()
        {
            // Barcode 9's record, read each time its change dialog opens.
            var nine = "reply goods_barcode_get_by_recid {`rec_id`:9,`spec_id`:51,`owner_id`:1,`barcode`:`B1`,`spec_no`:`S51`,`goods_no`:`G5`}\n";
            // Saving a new barcode with nothing chosen warns, and the dialog is then closed with
            // 2. Saving a change with no edit also ends with code 2 and sends no update. The
            // changed barcode B2 makes the one update, whose duplicate error on the owner key is
            // shown before the dialog is closed.
            var output = Lines(Barcodes + "open GoodsBarCodeWindow\nclick #btn_new_goods_barcode\nclick #btn_save\nclose\n" +
                "select #goods_barcode_info>tr[rec_id=9]\n" + nine + "click #btn_chg_goods_barcode\nclick #btn_save\n" +
                nine + "click #btn_chg_goods_barcode\nset \"#goods_barcode_detail_info [field=barcode]\" B2\n" +
                "reply goods_barcode_update {`error`:101,`message`:`Duplicate entry 'B2' for key 'UK_goods_barcode_owner_id'`}\n" +
                "click #btn_save\nclose\nclose");
            Assert.Contains(output, l => l.EndsWith(": 请选择货品"));
            Assert.Equal(new[] { "CLOSE GoodsBarCodeNewWindow 2", "CLOSE GoodsBarCodeNewWindow 2", "CLOSE GoodsBarCodeNewWindow 2", "CLOSE GoodsBarCodeWindow 2" },
                output.Where(l => l.StartsWith("CLOSE")));
            Assert.Single(output, l => l.StartsWith("SERVER goods_barcode_update [9,{") && l.Contains("\"barcode\":\"B2\""));
            Assert.Contains(output, l => l.EndsWith(": 同一货主条码不能重复"));
            Assert.Equal(2, output.Count(l => l == "SERVER goods_barcode_get_by_recid [9]"));
        }

        [Fact]
        public void DeletingSeveralBarcodesNeedsTheBatchPassword()
        {
            // Deleting two checked barcodes asks for a password in #content1, which is compared
            // with the value from sys_setting_get. The answer guess is refused with a message and
            // deletes nothing, and the second dialog is closed unanswered. The answer pw deletes 9
            // and 10 as one comma-joined string and empties the list.
            var output = Lines(Barcodes + "open GoodsBarCodeWindow\n" +
                "check #goods_barcode_info>tr[rec_id=9] on\ncheck #goods_barcode_info>tr[rec_id=10] on\n" +
                "click #btn_del_goods_barcode\nset #content1 guess\nreply sys_setting_get {`value`:`pw`}\nclick #btn_ok\n" +
                "click #btn_del_goods_barcode\nclose\n" +
                "click #btn_del_goods_barcode\nset #content1 pw\nreply sys_setting_get {`value`:`pw`}\nclick #btn_ok\n" +
                "show #goods_barcode_info\nclose");
            Assert.Contains(output, l => l.EndsWith(": 批量删除条码密码不正确"));
            Assert.Single(output, l => l.StartsWith("SERVER goods_barcode_delete"));
            Assert.Contains("SERVER goods_barcode_delete [\"9,10\"]", output);
            Assert.DoesNotContain("rec_id=", HostFixture.Screen(output, "<table id=\"goods_barcode_info\""));
        }

        [Fact]
        public void KitActionsConfirmAndListTheKitsThatFailed()
        {
            // Delete with nothing checked warns. Disabling kits 3 and 4 calls goods_suite_disabled
            // with no arguments; kit 4 comes back as failed, so an error list opens and no success
            // message shows. Delete is then refused once and accepted once. The accepted delete of
            // 3,4 is directly followed by a fresh kit query, answered by the second Suites reply.
            var output = Lines("open GoodsSuiteWindow\n" + Suites + "click #btn_search\nclick #btn_del\n" +
                "check #suite_list>tr[rec_id=3] on\ncheck #suite_list>tr[rec_id=4] on\n" +
                "reply goods_suite_disabled [{`suite_id`:4,`spec_no`:`K4`,`error`:`in use`}]\n" +
                "reply goods_suite_cur_select [{`suite_id`:3,`spec_no`:`K3`,`goods_name`:`Kit`},{`suite_id`:4,`spec_no`:`K4`,`goods_name`:`Kit4`}]\n" +
                "click #btn_disabled\nshow #error_list\nclose\n" +
                "no\nclick #btn_del\n" + Suites + "click #btn_del\nclose");
            Assert.Contains(output, l => l.EndsWith(": 请选择要删除的组合装"));
            Assert.Contains("SERVER goods_suite_disabled []", output);
            Assert.Contains("<td field=\"error\">in use</td>", HostFixture.Screen(output, "<table id=\"error_list\""));
            Assert.DoesNotContain(output, l => l.EndsWith(": 停用成功"));
            Assert.Single(output, l => l.StartsWith("SERVER goods_suite_delete"));
            var deleted = Array.IndexOf(output, "SERVER goods_suite_delete [\"3,4\"]");
            Assert.StartsWith("SERVER goods_suite_query [", output[deleted + 1]);
        }

        [Fact]
        public void KitEditorNeedsABaseItemAndANewOwnerDropsTheParts()
        {
            var picked = "reply goods_spec_select [{`rec_id`:66,`spec_no`:`K6`}]\n";
            // The editor opens kit 3 and adds S52; choosing variant 66 of owner 2 as the kit then
            // drops the parts. Saved part 1 stays, marked deleted with quantity 0, while the
            // unsaved S52 disappears. Only the deletion is staged before the update carries spec
            // 66 and owner 2. The duplicate error on UK_goods_suite_id shows its mapped message. A
            // new kit opened with 0 refuses to add parts before the kit is chosen.
            var output = Lines(Kit3 + "open GoodsSuiteEditWindow 3\n" +
                "reply goods_spec_select [{`rec_id`:52,`spec_no`:`S52`}]\nclick #btn_add_spec\ndblclick \"#goods_list>tr[rec_id=52] td\"\n" +
                "reply goods_spec_get_info {`spec_no`:`S52`,`goods_name`:`Tea`,`spec_name`:`Blue`}\nclick #btn_save\n" +
                picked + "click #btn_sel_spec\n" +
                "reply goods_spec_get_by_spec_id {`spec_id`:66,`spec_no`:`K6`,`owner_id`:2,`goods_no`:`K6`,`goods_name`:`Kit6`,`short_name`:`k6`}\n" +
                "dblclick \"#goods_list>tr[rec_id=66] td\"\n" +
                "show #suite_detail\n" +
                "reply goods_suite_update {`error`:101,`message`:`Duplicate entry '66' for key 'UK_goods_suite_id'`}\n" +
                "click #btn_save\nclose\n" +
                "open GoodsSuiteEditWindow 0\nclick #btn_add_spec\nclose");
            var detail = HostFixture.Screen(output, "<table id=\"suite_detail\"");
            Assert.Contains("<tr rec_id=\"1\" data-rec_id=\"1\" data-spec_no=\"S51\" data-goods_name=\"Tea\" data-spec_name=\"Red\" data-num=\"2\" data-spec_id=\"51\" deleted=\"\"><td field=\"spec_no\">S51</td><td field=\"goods_name\">Tea</td><td field=\"spec_name\">Red</td><td><input type=\"decimal\" field=\"num\" value=\"0\"></td></tr>", detail);
            Assert.DoesNotContain("S52", detail);
            Assert.Contains("SERVER sys_import_tmp [\"[[1,\\\"07-spec_id:0002-51\\\",1]]\"]", output);
            Assert.Contains(output, l => l.StartsWith("SERVER goods_suite_update [3,\"07-spec_id:0002-66;08-owner_id:0001-2;"));
            Assert.Contains(output, l => l.EndsWith(": 组合装在系统中已存在"));
            Assert.Contains(output, l => l.EndsWith(": 请先选择组合装"));
            Assert.Equal(new[] { "CLOSE GoodsSpecSelectWindow 1", "CLOSE GoodsSpecSelectWindow 1", "CLOSE GoodsSuiteEditWindow 2", "CLOSE GoodsSuiteEditWindow 2" }, output.Where(l => l.StartsWith("CLOSE")));
        }

        [Fact]
        public void VariantPickerAsksBeforeClearingAndWillNotReturnAnEmptyList()
        {
            // Saving an empty selection warns, here twice. Clearing asks first, so the refused
            // clear keeps both rows. Deleting row 52 asks and then removes it, and the list shown
            // before the accepted clear holds only 51.
            var output = Lines("reply goods_spec_select [{`rec_id`:51,`spec_no`:`S51`},{`rec_id`:52,`spec_no`:`S52`}]\n" +
                "open GoodsSpecSelectWindow {}\nclick #btn_save\n" +
                "check \"#goods_list>tr[rec_id=51]\" on\ncheck \"#goods_list>tr[rec_id=52]\" on\nmenu #mnu_select\n" +
                "no\nclick #btn_clear\nselect \"#spec_select_list>tr[rec_id=52]\"\nclick #btn_delete\nshow #spec_select_list\n" +
                "click #btn_clear\nclick #btn_save\nclose");
            Assert.Equal(2, output.Count(l => l.EndsWith(": 当前选择单品列表为空!")));
            Assert.Equal(new[] { "CONFIRM 确认清空当前已选择单品列表? -> no", "CONFIRM 确认删除当前单品? -> yes", "CONFIRM 确认清空当前已选择单品列表? -> yes" }, output.Where(l => l.StartsWith("CONFIRM")));
            var list = HostFixture.Screen(output, "<table id=\"spec_select_list\"");
            Assert.Contains("rec_id=\"51\"", list);
            Assert.DoesNotContain("rec_id=\"52\"", list);
            Assert.Equal("CLOSE GoodsSpecSelectWindow 2", output.Last());
        }

        [Fact]
        public void StockItemPickerNeedsAWarehouseForSeveralAndReturnsOneInSingleMode()
        {
            // With multiple set and no warehouse, a double-click warns about the warehouse and
            // save warns about the goods, and the window is closed with 2. In single mode 0, a
            // double-click closes the picker with 1 and writes the row back. specId holds the
            // row's rec_id 71 as a long, alongside its number, name and code.
            var rows = "reply stock_spec_select_mode_spec [{`rec_id`:71,`spec_no`:`S51`,`spec_name`:`Red`,`spec_code`:`01`}]";
            var several = new Dictionary<string, object> { { "multiple", 1 } };
            var first = RunWith(rows, "WareSpecSelectWindow", several, "dblclick \"#goods_list>tr[rec_id=71] td\"\nclick #btn_save\nclose");
            Assert.Contains(first, l => l.EndsWith(": 请选择仓库!"));
            Assert.Contains(first, l => l.EndsWith(": 请选择货品"));
            Assert.Equal("CLOSE WareSpecSelectWindow 2", first.Last());
            var one = new Dictionary<string, object> { { "mode", 0 } };
            var second = RunWith(rows, "WareSpecSelectWindow", one, "dblclick \"#goods_list>tr[rec_id=71] td\"");
            Assert.Equal("CLOSE WareSpecSelectWindow 1", second.Last());
            Assert.Equal(71L, one["specId"]);
            Assert.Equal("S51", one["specNo"]);
            Assert.Equal("Red", one["specName"]);
            Assert.Equal("01", one["specCode"]);
        }
    }
}
