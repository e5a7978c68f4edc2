/*
 * Drives the goods and storage windows through scripted host sessions and checks the trace each
 * session leaves. Each test passes script lines to Lines, or runs Host.Shell directly inside
 * Capture, then calls Clean on the result. It asserts on the recorded lines: SERVER calls with
 * their arguments, ALERT and CONFIRM texts, TITLE, and CLOSE with a result code, plus rendered
 * markup picked out with Screen or Server. A "reply" line is queued ahead of the open, click or
 * menu step whose server call it answers. The shared constants hold such replies, and PickSpec
 * builds the gesture that chooses a goods row in the picker.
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
    /// Box codes (list, new, edit, multi-goods, picker), goods capacity, goods mapping, alarm
    /// stock, goods positions and position types, goods without a pick position, quality check,
    /// pallets, and weighing with its scale settings.
    /// </summary>
    [Collection("host")]
    public class GoodsStorageTests
    {
        // In the single-choice goods picker, a double click on the goods picks it.
        static string PickSpec(int specId)
        {
            // The row's rec_id is the spec id taken from the goods_spec_select reply, so
            // PickSpec(7) only finds a row when SpecRows was queued before the picker opened.
            return "dblclick #goods_list > tr[rec_id=" + specId + "]";
        }

        /// <summary>
        /// The picker's list reply, with two goods whose rec_id values 7 and 8 are what PickSpec
        /// targets; tests queue it just before the click that opens the picker.
        /// </summary>
        const string SpecRows = "reply goods_spec_select [{`rec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`},{`rec_id`:8,`spec_no`:`S8`,`goods_name`:`Pan`}]";
        /// <summary>
        /// Reply for the lookup made after goods 7 is picked. Its owner 2 and unit_ratio 12 reach
        /// the box-code dialog, where 12 shows up as the number per box.
        /// </summary>
        const string Spec7 = "reply goods_spec_get_by_spec_id {`spec_id`:7,`spec_no`:`S7`,`owner_id`:2,`goods_no`:`G7`,`goods_name`:`Cup`,`unit_ratio`:12.0}";

        // ---- box codes ----

        [Fact]
        public void BoxCodeListShowsTheLogAndMakesANewBoxCodeForTheChosenOwner()
        {
            // Selecting row 3 loads its log. Setting the owner filter to 2 lets the new-box-code
            // dialog open. Picking goods 7 fills the quantity from its unit ratio, "create" asks
            // gain_fn_sys_no_value for the code XM0001, and "add" stages the goods and then
            // inserts.
            var output = Lines("reply goods_boxcode_query [{`rec_id`:3,`boxcode_no`:`BX3`,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:6}]",
                "open GoodsBoxCodeWindow",
                "reply goods_boxcode_log_search [{`rec_id`:1,`operator_name`:`amy`,`message`:`created`}]",
                "select #goods_boxcode_info > tr[rec_id=3]",
                "set [qp=owner_id] 2",
                SpecRows, Spec7,
                "reply gain_fn_sys_no_value {`name`:`XM0001`}",
                "reply goods_boxcode_insert [{`rec_id`:9,`boxcode_no`:`XM0001`}]",
                "click #btn_new_goods_boxcode",
                "click #btn_sel_spec", PickSpec(7),
                "click #btn_create", "show [field=num]", "click #btn_add",
                "show #boxcode_log_list", "close");
            Clean(output);
            // The log search is keyed by the selected row's rec_id, 3.
            Assert.Contains("SERVER goods_boxcode_log_search [3]", output);
            // The log table must show the operator from the log reply.
            Assert.Contains(">amy</td>", HostFixture.Screen(output, "<table id=\"boxcode_log_list\""));
            // The owner chosen on the list goes to the dialog and on to the goods picker.
            Assert.Contains("SERVER goods_spec_select [\"08-owner_id:0001-2\"]", output);
            // The spec's unit ratio becomes the number per box.
            Assert.Contains("value=\"12\"", HostFixture.Screen(output, "<input type=\"number\" field=\"num\""));
            // Before the insert, the goods is staged through sys_import_tmp as one row: the spec
            // id as the string "7", the owner 2, and 1.
            Assert.Contains("SERVER sys_import_tmp [\"[[\\\"7\\\",2,1]]\"]", output);
            // The insert takes the number per box, 12, taken from the spec's unit ratio, and the
            // code returned by gain_fn_sys_no_value.
            Assert.Contains("SERVER goods_boxcode_insert [12,\"XM0001\"]", output);
            // The dialog closes with 1 after a successful save. The line recorded right after that
            // close must be the list's reload.
            var saved = Array.IndexOf(output, "CLOSE GoodsBoxcodeAddWindow 1");
            Assert.True(saved > 0);
            // The list is asked again with the filters it was bound with.
            Assert.Equal("SERVER goods_boxcode_query [\"\"]", output[saved + 1]);
        }

        [Fact]
        public void BoxCodeNewNeedsAnOwnerAndTheDialogChecksGoodsQuantityAndCode()
        {
            // The first "new" click has no owner and is refused by the list window. After the
            // owner is set, the dialog opens and "add" is tried three times: with no goods, with
            // goods whose unit_ratio 0 leaves the quantity at 0, and with quantity 4 but no code,
            // since "create" is never clicked.
            var output = Lines("open GoodsBoxCodeWindow", "click #btn_new_goods_boxcode",
                "set [qp=owner_id] 2", "click #btn_new_goods_boxcode",
                "click #btn_add",
                SpecRows, "reply goods_spec_get_by_spec_id {`spec_id`:7,`spec_no`:`S7`,`owner_id`:2,`goods_no`:`G7`,`goods_name`:`Cup`,`unit_ratio`:0}",
                "click #btn_sel_spec", PickSpec(7), "click #btn_add",
                "set [field=num] 4", "click #btn_add", "close", "close");
            Clean(output);
            var alerts = output.Where(l => l.StartsWith("ALERT")).ToArray();
            // The first alert comes from the list window and carries a different caption from the
            // three raised by the dialog; the order of the array is the order of the failed steps.
            Assert.Equal(new[] { "ALERT 旺店通WMS: 请选择货主后新建箱码", "ALERT 仓储管理系统: 没有选择货品", "ALERT 仓储管理系统: 货品数量不能为空或0", "ALERT 仓储管理系统: 箱码不能为空" }, alerts);
            // None of the refused adds reaches either the staging call or the insert.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER goods_boxcode_insert") || l.StartsWith("SERVER sys_import_tmp"));
            // Closing the dialog without a save reports 2.
            Assert.Contains("CLOSE GoodsBoxcodeAddWindow 2", output);
        }

        /// <summary>
        /// A list row for box code 3 holding 12 per box; the edit tests compare the typed quantity
        /// against this 12.
        /// </summary>
        const string Box3 = "reply goods_boxcode_query [{`rec_id`:3,`boxcode_no`:`BX3`,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:12}]";
        /// <summary>
        /// The record the edit dialog loads for row 3. Its owner 2 is shown, but locked, in the
        /// dialog.
        /// </summary>
        const string Box3Get = "reply goods_boxcode_get_by_recid {`rec_id`:3,`spec_id`:7,`owner_id`:2,`boxcode_no`:`BX3`,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:12}";

        [Fact]
        public void BoxCodeEditSavesTheNewQuantityAndReloadsThatRow()
        {
            // The first edit click has no row selected and is refused. The double click then opens
            // the editor, which loads row 3 once. After saving 24, the list loads row 3 again
            // using the second get reply, whose num is 24, and redraws that row.
            var output = Lines(Box3, "open GoodsBoxCodeWindow", "click #btn_chg_goods_boxcode",
                Box3Get, "dblclick #goods_boxcode_info > tr[rec_id=3]",
                "show #owner", "set [field=num] 24",
                "reply goods_boxcode_get_by_recid {`rec_id`:3,`spec_id`:7,`boxcode_no`:`BX3`,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:24}",
                "click #btn_save", "show #goods_boxcode_info", "close");
            Clean(output);
            Assert.Contains("ALERT 旺店通WMS: 请选择要修改的箱码！", output);
            Assert.Contains("TITLE 编辑箱码", output);
            // The owner is locked while editing.
            Assert.Contains("state=\"disabled\" value=\"2\"", HostFixture.Screen(output, "<select id=\"owner\""));
            // The update takes the record id and the new quantity, sent as a double, so 24 goes
            // out as 24.0.
            Assert.Contains("SERVER goods_boxcode_update [3,24.0]", output);
            Assert.Contains("CLOSE GoodsBoxCodeNewWindow 1", output);
            // Two loads of row 3: one when the editor opens, one when the list refreshes the row
            // after the dialog closed with 1.
            Assert.Equal(2, output.Count(l => l == "SERVER goods_boxcode_get_by_recid [3]"));
            Assert.Contains("<td field=\"num\">24</td>", HostFixture.Screen(output, "<table id=\"goods_boxcode_info\""));
        }

        [Fact]
        public void BoxCodeEditRefusesZeroAndSkipsTheServerWhenTheQuantityIsUnchanged()
        {
            // A quantity of 0 is refused. Typing 12, the value already loaded, makes the save
            // close the dialog with 2 and skip the server.
            var output = Lines(Box3, "open GoodsBoxCodeWindow", "select #goods_boxcode_info > tr[rec_id=3]",
                Box3Get, "click #btn_chg_goods_boxcode",
                "set [field=num] 0", "click #btn_save", "set [field=num] 12", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("ALERT 旺店通WMS: 每箱数量必须大于0", output);
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER goods_boxcode_update"));
            // Closed with 2: the list does not reload the row.
            Assert.Contains("CLOSE GoodsBoxCodeNewWindow 2", output);
            // Only the editor's own load happens; a close with 2 does not trigger the row refresh.
            Assert.Single(output, l => l == "SERVER goods_boxcode_get_by_recid [3]");
        }

        [Fact]
        public void BoxCodeDialogKeepsTheSpecPickedInIt()
        {
            // Opened for a new box code (no record id): the save needs the spec picked here.
            var output = Lines("open GoodsBoxCodeNewWindow 0", "click #btn_save",
                SpecRows, "reply goods_spec_get {`spec_id`:8,`spec_no`:`S8`,`goods_name`:`Pan`}",
                "click #btn_add_spec", PickSpec(8), "set [field=num] 6", "click #btn_save");
            // The first save has no goods and is refused. The spec picked with #btn_add_spec is
            // then loaded by its id through goods_spec_get.
            Clean(output);
            Assert.Contains("ALERT 旺店通WMS: 请选择货品", output);
            Assert.Contains("SERVER goods_spec_get [8]", output);
            // A new box code is written through the same update call, using record id 0 and the
            // quantity 6 sent as 6.0.
            Assert.Contains("SERVER goods_boxcode_update [0,6.0]", output);
            Assert.Contains("CLOSE GoodsBoxCodeNewWindow 1", output);
        }

        [Fact]
        public void BoxCodePickerCountsRepeatedBoxesAndHandsBackParallelLists()
        {
            // The dictionary is passed into the window and read back after the window closes. The
            // results are written into it under recIds, numArr and specIds, next to the owner_id
            // given here.
            var args = new Dictionary<string, object> { { "owner_id", 2 } };
            var output = HostFixture.Capture(() =>
            {
                // The box list reply is queued before the window opens, because the window queries
                // as it opens.
                Host.Shell.Run(new StringReader("reply goods_boxcode_query [{\"rec_id\":3,\"boxcode_no\":\"BX3\",\"num\":12,\"spec_id\":7},{\"rec_id\":4,\"boxcode_no\":\"BX4\",\"num\":6,\"spec_id\":8}]"));
                // The window is opened through Host.Shell.Open rather than an "open" script line,
                // so the test keeps its own reference to the args dictionary.
                Host.Shell.Open("GoodsBoxcodeSelectWindow", args);
                // Saving with nothing chosen is refused. Box 3 is double-clicked twice and box 4
                // is added through the context menu before the final save.
                Host.Shell.Run(new StringReader(string.Join("\n", "click #btn_save",
                    "dblclick #goods_boxcode_list > tr[rec_id=3]", "dblclick #goods_boxcode_list > tr[rec_id=3]",
                    "select #goods_boxcode_list > tr[rec_id=4]", "menu #mnu_select",
                    "show #owner_id", "click #btn_save")));
            });
            Clean(output);
            // Server calls ending in "_list []" are skipped. The first remaining call must be the
            // box query filtered by the owner from args, written as the name length 08, the name,
            // the value length 0001 and the value 2.
            Assert.Equal("SERVER goods_boxcode_query [\"08-owner_id:0001-2\"]", HostFixture.Server(output).Where(l => !l.EndsWith("_list []")).First());
            // The owner passed in by the caller cannot be changed in the picker.
            Assert.Contains("state=\"disabled\"", HostFixture.Screen(output, "<select id=\"owner_id\""));
            Assert.Contains("ALERT 仓储管理系统: 请选择货品", output);
            Assert.Contains("CLOSE GoodsBoxcodeSelectWindow 1", output);
            // The three lists are parallel by position. Box 3 comes first with count 2, because it
            // was picked twice, and spec 7. Box 4 follows with count 1 and spec 8. The lists hold
            // different element types: long ids, object counts and int spec ids.
            Assert.Equal(new List<long> { 3, 4 }, args["recIds"]);
            Assert.Equal(new object[] { 2, 1 }, ((List<object>)args["numArr"]).ToArray());
            Assert.Equal(new List<int> { 7, 8 }, args["specIds"]);
        }

        // ---- multi-goods box codes ----

        [Fact]
        public void MultiGoodsBoxCodeMergesRepeatedGoodsAndSavesDetailsBeforeTheHeader()
        {
            // Type 0 opens the dialog for a new box code. Goods 7 is picked once, which loads it
            // with goods_spec_get_by_spec_id, then picked twice more in a second picker session.
            // "create" fetches the code XM0002, and the final save stages the details and then
            // inserts the header.
            var output = Lines("open GoodsBoxCodeMoreGoodsAddWindow {`type`:0}", "set #owner_id 2",
                SpecRows, "click #btn_add_spec", "dblclick #goods_list > tr[rec_id=7]",
                "reply goods_spec_get_by_spec_id {`spec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`}", "click #btn_save",
                SpecRows, "click #btn_add_spec", "dblclick #goods_list > tr[rec_id=7]", "dblclick #goods_list > tr[rec_id=7]", "click #btn_save",
                "show #goods_list",
                "reply gain_fn_sys_no_value {`name`:`XM0002`}", "click #btn_create",
                "reply goods_boxcode_more_goods_insert {`code`:0,`boxcode_id`:11}", "click #btn_save");
            Clean(output);
            Assert.Contains("TITLE 新建多货品箱码", output);
            Assert.Contains("SERVER goods_spec_select [\"08-owner_id:0001-2\"]", output);
            // Picked again, the goods keeps its one row and the quantities add up.
            Assert.Single(output, l => l.StartsWith("SERVER goods_spec_get_by_spec_id"));
            // The merged row keeps rec_id 0 because it is not saved yet. Three picks of goods 7
            // add up to 3, shown with four decimals as 3.0000.
            Assert.Contains("<tr data-spec_id=\"7\" data-spec_no=\"S7\" data-goods_name=\"Cup\" rec_id=\"0\" state=\"checked\"><td field=\"spec_no\">S7</td><td field=\"goods_name\">Cup</td><td field=\"spec_name\"></td><td field=\"num\" style=\"behavior:decimal\" value=\"3.0000\"></td></tr>",
                HostFixture.Screen(output, "<table id=\"goods_list\""));
            // Takes the server calls from the first staging call onward and requires exactly two
            // in order: the detail rows first, then the header. Each staged row is rec_id, a field
            // string and a flag. For example, "07-spec_id:0001-7" is a 7-letter name followed by a
            // 1-character value, and "03-num:0006-3.0000" is a 3-letter name followed by a
            // 6-character value.
            var saves = HostFixture.Server(output).Skip(Array.FindIndex(HostFixture.Server(output), l => l.StartsWith("SERVER sys_import_tmp"))).ToArray();
            Assert.Equal(new[] {
                "SERVER sys_import_tmp [\"[[0,\\\"07-spec_id:0001-7;03-num:0006-3.0000\\\",0]]\"]",
                "SERVER goods_boxcode_more_goods_insert [\"08-owner_id:0001-2;10-boxcode_no:0006-XM0002\"]" }, saves);
            // A successful insert, which returns code 0 and a boxcode_id, is announced before the
            // dialog closes with 1.
            Assert.Contains("ALERT 旺店通WMS: 新建成功", output);
            Assert.Contains("CLOSE GoodsBoxCodeMoreGoodsAddWindow 1", output);
        }

        [Fact]
        public void MultiGoodsBoxCodeEditSendsDeletedRowsFirstAndShowsTheServersRefusal()
        {
            // Type 1 with boxcode_id 11 loads the header and its two detail rows. Delete with no
            // row selected is refused. For row 22, the first confirm is answered "no" and the
            // second, left unanswered, goes through. The save then gets code 3 back. Finally the
            // owner change is refused once and then accepted.
            var output = Lines("reply goods_boxcode_more_goods_get {`boxcode_id`:11,`owner_id`:2,`boxcode_no`:`XM2`}",
                "reply goods_boxcode_detail_get [{`rec_id`:21,`spec_id`:7,`spec_no`:`S7`,`num`:3},{`rec_id`:22,`spec_id`:8,`spec_no`:`S8`,`num`:1}]",
                "open GoodsBoxCodeMoreGoodsAddWindow {`type`:1,`boxcode_id`:11}",
                "click #btn_delete", "select #goods_list > tr[rec_id=22]", "no", "click #btn_delete", "click #btn_delete",
                "reply goods_boxcode_more_goods_update {`code`:3,`message`:`box in use`}", "click #btn_save",
                "no", "set #owner_id 3", "show #owner_id", "set #owner_id 3", "close");
            Clean(output);
            Assert.Contains("TITLE 修改多货品箱码", output);
            Assert.Contains("ALERT 旺店通WMS: 请选择要删除的单品", output);
            // One confirm is answered "no" and the other, with no scripted answer, goes ahead;
            // both carry the same question.
            Assert.Equal(2, output.Count(l => l.StartsWith("CONFIRM 确定要删除所选单品吗?")));
            // The deleted row 22 is sent first, with an empty field string and flag 1. The kept
            // row 21 follows with flag 0, and its loaded num 3 is sent as "3", not in the 3.0000
            // form used for new rows.
            Assert.Contains("SERVER sys_import_tmp [\"[[22,\\\"\\\",1],[21,\\\"07-spec_id:0001-7;03-num:0001-3\\\",0]]\"]", output);
            // The update takes the box code id 11 and the header string, where the 3 in "0003" is
            // the length of XM2.
            Assert.Contains("SERVER goods_boxcode_more_goods_update [11,\"08-owner_id:0001-2;10-boxcode_no:0003-XM2\"]", output);
            // A nonzero code shows the server's message after the fixed failure text.
            Assert.Contains("ALERT 旺店通WMS: 修改多货品箱码失败:box in use", output);
            // A changed owner asks first: "no" puts the owner back, "yes" empties the goods.
            Assert.Contains("value=\"2\"", HostFixture.Screen(output, "<select id=\"owner_id\""));
            // Both owner changes ask first. The first is answered "no", which leaves owner 2 on
            // screen; the second, unanswered, goes ahead.
            Assert.Equal(2, output.Count(l => l.StartsWith("CONFIRM 更改货主之后")));
            Assert.Contains("CLOSE GoodsBoxCodeMoreGoodsAddWindow 2", output);
        }

        [Fact]
        public void MultiGoodsBoxCodeChecksWeightsAndWholeNumbersBeforeSaving()
        {
            // Three sys_setting_get replies are queued ahead of the window opening. Goods 7 and 8
            // are picked and returned with the picker's save. The next save gets gross weights 2
            // and 0 and is refused for the missing weight. The one after gets 6 and 6, raises the
            // overweight confirm, and is answered "no". Typing 1.5 then meets the whole-number
            // rule.
            var output = Lines("reply sys_setting_get {`value`:`1`}", "reply sys_setting_get {`value`:`1`}", "reply sys_setting_get {`value`:`10`}",
                "open GoodsBoxCodeMoreGoodsAddWindow {`type`:0}", "set #owner_id 2", "set [field=boxcode_no] XM1",
                SpecRows, "reply goods_spec_get_by_spec_id {`spec_id`:7,`spec_no`:`S7`}", "reply goods_spec_get_by_spec_id {`spec_id`:8,`spec_no`:`S8`}",
                "click #btn_add_spec", "dblclick #goods_list > tr[rec_id=7]", "dblclick #goods_list > tr[rec_id=8]", "click #btn_save",
                "reply goods_spec_get {`gross_weight`:2}", "reply goods_spec_get {`gross_weight`:0}", "click #btn_save",
                "reply goods_spec_get {`gross_weight`:6}", "reply goods_spec_get {`gross_weight`:6}", "no", "click #btn_save",
                "set \"#goods_list > tr[data-spec_id=7] > [field=num]\" 1.5", "click #btn_save", "close");
            Clean(output);
            // A gross weight of 0 counts as an unmaintained weight and stops the save before any
            // confirm.
            Assert.Contains("ALERT 旺店通WMS: 存在未维护重量货品，请先维护货品重量！", output);
            Assert.Contains("CONFIRM 箱码内货品超重，是否继续？ -> no", output);
            Assert.Contains("ALERT 旺店通WMS: 整数配置下，不允许输入小数", output);
            // Every save is stopped, by the missing weight, by the "no" to the overweight
            // question, or by the whole-number check, so nothing is staged or inserted.
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER sys_import_tmp") || l.StartsWith("SERVER goods_boxcode_more_goods_insert"));
        }

        // ---- goods capacity ----

        const string Capacities = "reply goods_capacity_relationship_query [{`rec_id`:5,`spec_no`:`S1`,`warehouse_name`:`W1`,`salver_capacity`:40},{`rec_id`:6,`spec_no`:`S2`}]";

        [Fact]
        public void CapacityListAddsEditsAndDeletesCapacities()
        {
            // Adding goods 7 to warehouse 1 with capacity 30 first checks the warehouse against
            // the owner, then inserts and reloads the list. Editing row 5 loads it, changes the
            // capacity to 45 and checks the owner's warehouse again. Deleting row 6 is confirmed
            // by default, staged and deleted.
            var output = Lines(Capacities, "open GoodsCapacityMgrWindow",
                "click #btn_add_goods_capacity", SpecRows, Spec7, "click #btn_sel_spec", PickSpec(7),
                "set #warehouse_list 1", "set [field=salver_capacity] 30", "reply cfg_owner_warehouse_get {`rec_id`:1}",
                Capacities, "click #btn_save",
                "select #goods_capacity_list > tr[rec_id=5]",
                "reply goods_capacity_relationship_get {`spec_id`:7,`spec_no`:`S1`,`owner_id`:2,`warehouse_id`:1,`salver_capacity`:40}",
                "click #btn_chg_goods_capacity", "set [field=salver_capacity] 45", "reply cfg_owner_warehouse_get {`rec_id`:1}",
                Capacities, "click #btn_save",
                "select #goods_capacity_list > tr[rec_id=6]", "click #btn_delete_goods_capacity", "close");
            Clean(output);
            // Both saves check the owner-warehouse link, with warehouse 1 and owner 2.
            Assert.Equal(2, output.Count(l => l == "SERVER cfg_owner_warehouse_get [1,2]"));
            // spec_id and owner_id are sent as strings from the picked spec's reply, while
            // warehouse_id and salver_capacity are sent as numbers.
            Assert.Contains("SERVER goods_capacity_relationship_insert [{\"spec_id\":\"7\",\"owner_id\":\"2\",\"spec_no\":\"S7\",\"goods_no\":\"G7\",\"goods_name\":\"Cup\",\"warehouse_id\":1,\"salver_capacity\":30}]", output);
            Assert.Contains("ALERT 仓储管理系统: 添加成功", output);
            Assert.Contains("SERVER goods_capacity_relationship_get [5]", output);
            // The update is keyed by the row's rec_id 5 and ends with the same warehouse and the
            // new capacity, 45.
            Assert.Contains(output, l => l.StartsWith("SERVER goods_capacity_relationship_update [5,{") && l.Contains("\"warehouse_id\":1,\"salver_capacity\":45}"));
            Assert.Contains("ALERT 仓储管理系统: 修改成功", output);
            Assert.Contains("CONFIRM 确认删除选择的货品容量信息吗？ -> yes", output);
            // The rows to delete are staged as a JSON id list first; the delete call itself takes
            // no arguments.
            Assert.Contains("SERVER sys_import_tmp [\"[6]\"]", output);
            Assert.Contains("SERVER goods_capacity_relationship_delete []", output);
            Assert.Contains("ALERT 仓储管理系统: 货品容量删除成功", output);
        }

        [Fact]
        public void CapacityEditChecksItsFieldsTheOwnersWarehouseAndDuplicates()
        {
            // Delete and edit with no row selected are refused. Then an empty add dialog is saved
            // again and again while its fields are filled one at a time: goods, warehouse, a
            // non-numeric "x", and 30. With no cfg_owner_warehouse_get reply queued, the link
            // check refuses. Once a link reply is queued, the insert's duplicate-key error comes
            // back.
            var output = Lines("open GoodsCapacityMgrWindow", "click #btn_delete_goods_capacity", "click #btn_chg_goods_capacity",
                "click #btn_add_goods_capacity", "click #btn_save",
                SpecRows, Spec7, "click #btn_sel_spec", PickSpec(7), "click #btn_save",
                "set #warehouse_list 1", "click #btn_save",
                "set [field=salver_capacity] x", "click #btn_save",
                "set [field=salver_capacity] 30", "click #btn_save",
                "reply cfg_owner_warehouse_get {`rec_id`:1}",
                "reply goods_capacity_relationship_insert {`error`:101,`message`:`Duplicate entry '7-1' for key 'UX_goods_capacity_relationshop_spec_warehouse'`}",
                "click #btn_save", "close", "close");
            Clean(output);
            // Drops everything up to ": " so only the message texts are compared, whatever their
            // caption.
            var alerts = output.Where(l => l.StartsWith("ALERT")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();
            // Eight alerts in step order. The last is the dialog's own duplicate message, shown in
            // place of the server's raw text.
            Assert.Equal(new[] { "请选择要删除的信息", "请选择要修改的信息", "商家编码不能为空", "请选择仓库", "托盘容量不能为空", "托盘容量数字不合法", "仓库不属于该货主", "该货品在该仓库已存在容量记录！" }, alerts);
            // Closing the dialog after the refused insert reports 2.
            Assert.Contains("CLOSE GoodsCapacityEditWindow 2", output);
        }

        // ---- goods mapping ----

        const string Mappings = "reply goods_mapping_query [{`rec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`,`is_update_goods`:0},{`rec_id`:8,`spec_no`:`S8`,`is_update_goods`:1}]";
        /// <summary>
        /// The mapping record of goods 7. Its origin owner 2 is used to list the virtual owners,
        /// and virtual_spec_id 0 means nothing is mapped yet.
        /// </summary>
        const string Mapping7 = "reply goods_mapping_get {`spec_id`:7,`origin_owner_id`:2,`origin_owner_name`:`Acme`,`spec_no`:`S7`,`virtual_spec_id`:0}";

        [Fact]
        public void MappingEditPicksAVirtualGoodsOfTheVirtualOwnerAndRebindsTheRow()
        {
            // Selecting row 7 loads its log. The modify menu loads the mapping and the virtual
            // owners of origin owner 2. Choosing virtual owner 5 limits the picker to that owner's
            // goods, and picking 9 fills the virtual code. After the save, the row is loaded again
            // from the second goods_mapping_get reply.
            var output = Lines(Mappings, "open GoodsMappingWindow",
                "reply goods_mapping_log [{`rec_id`:1,`message`:`mapped`}]", "select #goods_list > tr[rec_id=7]",
                Mapping7, "reply sys_virtual_owner_by_owner_id [{`owner_id`:5,`owner_name`:`Virtual`}]", "menu #mnu_modify",
                "set #virtual_owner 5",
                "reply goods_spec_select [{`rec_id`:9,`spec_no`:`V9`}]", "click #btn_add_spec", "dblclick #goods_list > tr[rec_id=9]",
                "show [field=virtual_spec_no]",
                "reply goods_mapping_get {`spec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`,`virtual_owner_name`:`Virtual`,`virtual_spec_no`:`V9`}",
                "click #btn_save", "show #goods_list", "close");
            Clean(output);
            Assert.Contains("SERVER goods_mapping_log [7]", output);
            Assert.Contains("SERVER sys_virtual_owner_by_owner_id [2]", output);
            Assert.Contains("SERVER goods_spec_select [\"08-owner_id:0001-5\"]", output);
            Assert.Contains("value=\"V9\"", HostFixture.Screen(output, "<input field=\"virtual_spec_no\""));
            // The insert pairs the original spec 7 with the picked virtual goods, whose picker
            // rec_id is 9.
            Assert.Contains("SERVER goods_mapping_insert [7,9]", output);
            Assert.Contains("ALERT 旺店通WMS: 关联成功", output);
            // The list row is rebound from the reloaded record and now shows V9.
            Assert.Contains("<td field=\"virtual_spec_no\">V9</td>", HostFixture.Screen(output, "<table id=\"goods_list\""));
        }

        [Fact]
        public void MappingIsRefusedForUpdatingOwnersAndNeedsAnUnusedVirtualGoods()
        {
            // Edit with nothing selected is refused. Row 8 has is_update_goods 1 and is refused
            // before any load. Row 7 opens, and its first save, with no virtual goods, is refused.
            // After goods 9 is picked, the insert's duplicate-key error becomes the dialog's own
            // message.
            var output = Lines(Mappings, "open GoodsMappingWindow", "click #btn_chg_goods",
                "reply goods_mapping_log []", "select #goods_list > tr[rec_id=8]", "click #btn_chg_goods",
                "reply goods_mapping_log []", "select #goods_list > tr[rec_id=7]",
                Mapping7, "click #btn_chg_goods", "click #btn_save",
                "set #virtual_owner 5", "reply goods_spec_select [{`rec_id`:9,`spec_no`:`V9`}]", "click #btn_add_spec", "dblclick #goods_list > tr[rec_id=9]",
                "reply goods_mapping_insert {`error`:101,`message`:`Duplicate entry '9' for key 'UK_goods_mapping_virtual_spec_id'`}",
                "click #btn_save", "close", "close");
            Clean(output);
            var alerts = output.Where(l => l.StartsWith("ALERT")).ToArray();
            Assert.Equal(new[] { "ALERT 旺店通WMS: 选择货品无效，请重新选择!", "ALERT 旺店通WMS: 货品的原货主开启了更新虚拟货主货品，不能修改映射!",
                "ALERT 旺店通WMS: 请选择虚拟货品", "ALERT 旺店通WMS: 同一原货主下的虚拟货主商家编码不能重复" }, alerts);
            // Only row 7 gets as far as loading its mapping.
            Assert.Single(output, l => l.StartsWith("SERVER goods_mapping_get"));
            Assert.Contains("CLOSE GoodsMappingEditWindow 2", output);
        }

        // ---- alarm stock ----

        [Fact]
        public void AlarmStockAddsAGoodsForAPositionTypeAndEditsAnother()
        {
            // The add dialog loads the position types, picks goods 7 for type 2 with alarm 10 and
            // max 100, and saves. Double-clicking row 4 opens the editor, where only the alarm
            // stock is changed to 8.
            var output = Lines("reply cfg_goods_alarm_stock_query [{`rec_id`:4,`spec_no`:`S1`,`alarm_stock`:5,`max_stock`:50}]",
                "open GoodsAlarmStockWindow",
                "reply cfg_warehouse_position_type [{`flag_id`:1,`flag_name`:`Pick`},{`flag_id`:2,`flag_name`:`Store`}]",
                "click #btn_add_goods_alarm_stock", SpecRows, Spec7, "click #btn_sel_spec", PickSpec(7),
                "set #position_type 2", "set [field=alarm_stock] 10", "set [field=max_stock] 100",
                "reply cfg_goods_alarm_stock_query [{`rec_id`:4,`spec_no`:`S1`,`alarm_stock`:5,`max_stock`:50}]", "click #btn_save",
                "reply cfg_goods_alarm_stock_get {`spec_id`:3,`spec_no`:`S1`,`position_type`:1,`alarm_stock`:5,`max_stock`:50}",
                "dblclick #goods_alarm_stock_list > tr[rec_id=4]", "show #btn_sel_spec", "set [field=alarm_stock] 8", "click #btn_save",
                "close");
            Clean(output);
            // The same call goes out with false here and with true in the position-type window
            // after #sel_disable is clicked.
            Assert.Contains("SERVER cfg_warehouse_position_type [false]", output);
            // The alarm and maximum stock are sent as doubles, and the spec fields as strings from
            // the spec reply.
            Assert.Contains("SERVER cfg_goods_alarm_stock_insert [{\"spec_id\":\"7\",\"owner_id\":\"2\",\"spec_no\":\"S7\",\"goods_no\":\"G7\",\"goods_name\":\"Cup\",\"position_type\":2,\"alarm_stock\":10.0,\"max_stock\":100.0}]", output);
            Assert.Contains("TITLE 修改警戒库存", output);
            // While editing, the goods cannot be changed, so its picker button is hidden.
            Assert.Contains("style=\"display: none\"", HostFixture.Screen(output, "<button id=\"btn_sel_spec\""));
            // The update keeps position_type 1 and max_stock 50 from the loaded record and carries
            // only the new alarm stock 8.
            Assert.Contains(output, l => l.StartsWith("SERVER cfg_goods_alarm_stock_update [4,{") && l.EndsWith("\"position_type\":1,\"alarm_stock\":8.0,\"max_stock\":50.0}]"));
            Assert.Equal(2, output.Count(l => l == "CLOSE GoodsAlarmStockDetailWindow 1"));
            // One query when the window opens and one after each of the two saves that closed with
            // 1.
            Assert.Equal(3, output.Count(l => l.StartsWith("SERVER cfg_goods_alarm_stock_query")));
        }

        [Fact]
        public void AlarmStockNeedsValidNonZeroNumbersWithinTheMaximumAndOneEntryPerType()
        {
            // The detail window is opened directly for record 4. The steps are: a non-numeric
            // maximum, alarm 0, alarm 60 against maximum 50, and then maximum 0 with a server
            // duplicate-key error.
            var output = Lines("reply cfg_goods_alarm_stock_get {`spec_id`:3,`spec_no`:`S1`,`position_type`:1,`alarm_stock`:5,`max_stock`:50}",
                "open GoodsAlarmStockDetailWindow 4",
                "set [field=max_stock] abc", "click #btn_save",
                "set [field=max_stock] 50", "set [field=alarm_stock] 0", "click #btn_save",
                "set [field=alarm_stock] 60", "click #btn_save",
                "set [field=max_stock] 0",
                "reply cfg_goods_alarm_stock_update {`error`:101,`message`:`Duplicate entry '3-1' for key 'IX_cfg_goods_alarm_stock_spec_id'`}",
                "click #btn_save", "close");
            Clean(output);
            var alerts = output.Where(l => l.StartsWith("ALERT")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();
            // With no maximum (0) any alarm stock passes to the server.
            Assert.Equal(new[] { "录入数字不合法!", "警戒库存不能为0!", "货位最大库存不能小于警戒库存!", "货品的此货位类型警戒库存已存在！" }, alerts);
            // Only the last attempt reaches the server, carrying 60.0 and 0.0.
            Assert.Single(output, l => l.StartsWith("SERVER cfg_goods_alarm_stock_update [4,{") && l.EndsWith("\"alarm_stock\":60.0,\"max_stock\":0.0}]"));
            // The dialog stays open after the duplicate error and is closed with 2.
            Assert.Contains("CLOSE GoodsAlarmStockDetailWindow 2", output);
        }

        [Fact]
        public void NoAlarmStockListSearchesWithTheFilterBar()
        {
            // Opening queries with an empty filter. The search then sends owner 2 and spec_no S1,
            // where "07-spec_no:0002-S1" is a 7-letter name followed by a 2-character value.
            var output = Lines("open GoodsNoAlarmStockWindow", "set [qp=owner_id] 2", "set [qp=spec_no] S1",
                "reply cfg_goods_no_alarm_stock_query [{`rec_id`:7,`spec_no`:`S1`,`goods_name`:`Cup`}]", "click #btn_search",
                "show #goods_no_alarm_stock_list", "close");
            Clean(output);
            // The server lines are filtered the same way as in the box-code picker test, leaving
            // just the two no-alarm queries.
            Assert.Equal(new[] { "SERVER cfg_goods_no_alarm_stock_query [\"\"]", "SERVER cfg_goods_no_alarm_stock_query [\"08-owner_id:0001-2;07-spec_no:0002-S1\"]" }, HostFixture.Server(output).Where(l => !l.EndsWith("_list []")));
            Assert.Contains("<td field=\"goods_name\">Cup</td>", HostFixture.Screen(output, "<table id=\"goods_no_alarm_stock_list\""));
        }

        // ---- goods positions ----

        const string Positions = "reply cfg_goods_position_query [{`rec_id`:4,`position_no`:`A-1`,`spec_no`:`S1`},{`rec_id`:5,`position_no`:`A-2`,`spec_no`:`S2`}]";

        [Fact]
        public void GoodsPositionAddsAGoodsToAPickedPositionAndDeletesWithReasons()
        {
            // Adding picks goods 7 and then position 12 from the position picker. Position 12 is
            // loaded for its warehouse, zone and zone type. After the save the list reloads.
            // Deleting row 4 is confirmed by default, and the server answers with a failure row,
            // which opens the error list, and the list reloads again.
            var output = Lines(Positions, "open GoodsPositionWindow",
                "click #btn_add_goods_position", SpecRows, Spec7, "click #btn_sel_spec", PickSpec(7),
                "reply cfg_warehouse_position_select [{`rec_id`:12,`position_no`:`B-1`}]",
                "reply cfg_warehouse_position_get {`position_id`:12,`position_no`:`B-1`,`warehouse_id`:1,`zone_id`:3,`zone_type`:1}",
                "click #btn_sel_pos", "dblclick #position_list > tr[rec_id=12]",
                Positions, "click #btn_save",
                "select #goods_position_list > tr[rec_id=4]",
                "reply cfg_goods_position_delete [{`rec_id`:4,`position_no`:`A-1`,`error`:`has stock`}]", Positions,
                "click #btn_delete_goods_position", "show #error_list", "close", "close");
            Clean(output);
            Assert.Contains("SERVER cfg_warehouse_position_get [12]", output);
            // Every insert field is sent as a string. The position reply's zone_type 1 is sent
            // under the name "type".
            Assert.Contains("SERVER cfg_goods_position_insert [{\"spec_id\":\"7\",\"owner_id\":\"2\",\"position_id\":\"12\",\"warehouse_id\":\"1\",\"zone_id\":\"3\",\"type\":\"1\",\"spec_no\":\"S7\",\"goods_no\":\"G7\",\"goods_name\":\"Cup\",\"position_no\":\"B-1\"}]", output);
            Assert.Contains("ALERT 仓储管理系统: 添加成功", output);
            Assert.Contains("CONFIRM 确定要删除该货品货位？ -> yes", output);
            // The delete takes the row id as a string.
            Assert.Contains("SERVER cfg_goods_position_delete [\"4\"]", output);
            Assert.Contains("TITLE 货品货位删除失败原因", output);
            Assert.Contains("<td field=\"error\">has stock</td>", HostFixture.Screen(output, "<table id=\"error_list\""));
            // One query when the window opens, one after the add, and one after the delete.
            Assert.Equal(3, output.Count(l => l.StartsWith("SERVER cfg_goods_position_query")));
        }

        [Fact]
        public void GoodsPositionWithStockIsNotEditedAndAPickPositionHoldsOneGoods()
        {
            // Delete and edit with nothing selected are refused. Row 4 has stock -2, and a nonzero
            // stock, even a negative one, blocks editing. Row 5 has no stock reply queued and
            // opens. The first save finds spec 8 already on position 11 and is refused. The second
            // finds the same spec 7, updates, and gets a duplicate error back.
            var output = Lines(Positions, "open GoodsPositionWindow", "click #btn_delete_goods_position", "click #btn_chg_goods_position",
                "select #goods_position_list > tr[rec_id=4]", "reply stock_spec_position_get_stock_num {`stock_num`:-2}", "click #btn_chg_goods_position",
                "select #goods_position_list > tr[rec_id=5]",
                "reply cfg_goods_position_get {`spec_id`:7,`spec_no`:`S2`,`position_id`:11,`position_no`:`A-2`,`type`:2}",
                "click #btn_chg_goods_position",
                "reply cfg_goods_position_select {`spec_id`:8}", "click #btn_save",
                "reply cfg_goods_position_select {`spec_id`:7}", "reply cfg_goods_position_update {`error`:101,`message`:`Duplicate entry for key 'IX_cfg_goods_position_position_id_and_spec_id'`}",
                "click #btn_save", "close", "close");
            Clean(output);
            var alerts = output.Where(l => l.StartsWith("ALERT")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();
            Assert.Equal(new[] { "请选择要删除的货品货位", "请选择需要修改的货品", "所选择的货品货位有库存，不能修改！", "拣货区不同货品不能存放在同一货位！", "此货品货位记录已存在！" }, alerts);
            // Each edit attempt checks the stock of its own row.
            Assert.Equal(new[] { "SERVER stock_spec_position_get_stock_num [4]", "SERVER stock_spec_position_get_stock_num [5]" }, HostFixture.Server(output).Where(l => l.Contains("get_stock_num")));
            // Both saves check who holds position 11, sending the id as a string.
            Assert.Equal(2, output.Count(l => l == "SERVER cfg_goods_position_select [\"11\"]"));
            // Only the save that found the same goods on the position reaches the update.
            Assert.Single(output, l => l.StartsWith("SERVER cfg_goods_position_update [5,{"));
            Assert.Contains("CLOSE GoodsPositionDetailWindow 2", output);
        }

        [Fact]
        public void GoodsPositionDetailNeedsTheGoodsAndThePosition()
        {
            // Saving empty is refused for the goods. Saving with goods 7 but no position is
            // refused for the position.
            var output = Lines("open GoodsPositionDetailWindow", "click #btn_save",
                SpecRows, Spec7, "click #btn_sel_spec", PickSpec(7), "click #btn_save", "close");
            Clean(output);
            var alerts = output.Where(l => l.StartsWith("ALERT")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();
            Assert.Equal(new[] { "商家编码不能为空", "货位编号不能为空" }, alerts);
            Assert.DoesNotContain(output, l => l.StartsWith("SERVER cfg_goods_position_insert"));
        }

        // ---- position types ----

        const string Types = "reply cfg_warehouse_position_type [{`rec_id`:1,`position_type`:`Pick`,`is_disabled`:0}]";

        [Fact]
        public void PositionTypesAddANewTypeAsAFlagOfItsClass()
        {
            // Clicking #sel_disable queries again with true, and the disabled type "Old" appears.
            // Two new rows are added after Pick and Old. Only the second new row, the fourth
            // child, is named "Store".
            var output = Lines(Types, "open GoodsPositionTypeWindow",
                "reply cfg_warehouse_position_type [{`rec_id`:1,`position_type`:`Pick`,`is_disabled`:0},{`rec_id`:2,`position_type`:`Old`,`is_disabled`:1}]",
                "click #sel_disable", "show #position_type",
                "click #btn_new", "click #btn_new", "set \"#position_type > tr:nth-child(4) [field=position_type]\" Store",
                "click #btn_save");
            Clean(output);
            // The query without disabled types comes first, then the one with them.
            Assert.Equal(new[] { "SERVER cfg_warehouse_position_type [false]", "SERVER cfg_warehouse_position_type [true]" }, HostFixture.Server(output).Take(2));
            Assert.Contains("<input field=\"position_type\" value=\"Old\">", HostFixture.Screen(output, "<table id=\"position_type\""));
            // The row left empty is not saved.
            Assert.Equal(new[] { "SERVER cfg_flags_insert [{\"position_type\":\"Store\",\"is_disabled\":false,\"bg_color\":\"\",\"font_color\":\"\",\"font_name\":\"\",\"is_underline\":0,\"is_italic\":0,\"is_bold\":0,\"flag_name\":\"Store\",\"flag_class\":0}]" },
                HostFixture.Server(output).Skip(2));
            Assert.Contains("CLOSE GoodsPositionTypeWindow 1", output);
        }

        [Fact]
        public void PositionTypesInUseAreNotDisabledAndUnchangedTypesCloseWithoutWriting()
        {
            // A save with nothing changed closes the window at once with 1. After reopening, Pick
            // is marked disabled. The first save finds it in use (disabled count 3) and is
            // refused. The second finds it unused and updates, but gets a duplicate error back.
            var output = Lines(Types, "open GoodsPositionTypeWindow", "click #btn_save",
                Types, "open GoodsPositionTypeWindow",
                "check \"#position_type > tr[rec_id=1] [field=is_disabled]\" on",
                "reply cfg_position_type_disabled {`disabled`:3}", "click #btn_save",
                "reply cfg_position_type_disabled {`disabled`:0}", "reply cfg_flags_update {`error`:101,`message`:`Duplicate entry`}", "click #btn_save",
                "close");
            Clean(output);
            // The close is the third recorded line, so no server write comes between opening and
            // closing.
            Assert.Equal("CLOSE GoodsPositionTypeWindow 1", output[2]);
            // The in-use alert names the type being disabled.
            Assert.Contains("ALERT 仓储管理系统: 类型：Pick 有货位使用，不能停用", output);
            // Only the second save reaches the update, which carries the row's rec_id 1 as
            // flag_id.
            Assert.Single(output, l => l.StartsWith("SERVER cfg_flags_update [{\"position_type\":\"Pick\",\"is_disabled\":true") && l.EndsWith("\"flag_id\":1}]"));
            Assert.Contains("ALERT 旺店通WMS: 货位类型不能重复", output);
            Assert.Contains("CLOSE GoodsPositionTypeWindow 2", output);
        }

        // ---- goods without a pick position ----

        const string Unbound = "reply goods_spec_not_bind_pick_positon_query [{`rec_id`:7,`spec_no`:`S7`,`owner_id`:2,`available_num`:`5.0000`},{`rec_id`:8,`spec_no`:`S8`,`owner_id`:2,`available_num`:`0.0000`},{`rec_id`:9,`spec_no`:`S9`,`owner_id`:3,`available_num`:`1.0000`}]";

        [Fact]
        public void GoodsWithoutPickPositionOpenAnAdjustmentForTheCheckedGoods()
        {
            // Searching with owner 2 and warehouse 1 sends both in the filter, where warehouse_id
            // is 12 letters long. Row 7 has owner 2 and 5.0000 available, so the adjustment menu
            // opens the adjustment window without any alert.
            var output = Lines("open goodsNotBindPickPositionWindow", "set [qp=owner_id] 2", "set [qp=warehouse_id] 1",
                Unbound, "click #btn_search", "select #goods_list > tr[rec_id=7]", "menu #mnu_add_adjust", "close", "close");
            Clean(output);
            // The owner and warehouse filters are joined with a semicolon in the order they were
            // set.
            Assert.Contains("SERVER goods_spec_not_bind_pick_positon_query [\"08-owner_id:0001-2;12-warehouse_id:0001-1\"]", output);
            Assert.DoesNotContain(output, l => l.StartsWith("ALERT"));
            // The adjustment screen belongs to another batch (not built yet).
            Assert.Contains(output, l => l.EndsWith(" StockPositionAdjustWindow"));
        }

        [Fact]
        public void AdjustmentNeedsOneWarehouseAsSearchedAndTheOwnersGoodsWithStock()
        {
            // Each menu attempt fails one check, in order: no warehouse, two warehouses "1,3", and
            // warehouse 1 before any search. After the search, row 8 has 0.0000 available and row
            // 9 belongs to owner 3, not 2.
            var output = Lines("open goodsNotBindPickPositionWindow", "set [qp=owner_id] 2", "menu #mnu_add_adjust",
                "set [qp=warehouse_id] 1,3", "menu #mnu_add_adjust",
                "set [qp=warehouse_id] 1", "menu #mnu_add_adjust",
                Unbound, "click #btn_search",
                "select #goods_list > tr[rec_id=8]", "menu #mnu_add_adjust",
                "select #goods_list > tr[rec_id=9]", "menu #mnu_add_adjust", "close");
            Clean(output);
            var alerts = output.Where(l => l.StartsWith("ALERT")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();
            // The stock alert names the spec code of the checked row, S8.
            Assert.Equal(new[] { "请选择仓库", "仅可选择一个仓库", "货品所在仓库与所选仓库不一致", "商家编码：S8，备货区无库存", "货品所在货主与所选货主不一致" }, alerts);
        }

        // ---- quality check ----

        [Fact]
        public void QualityCheckShowsEachGoodsOfTheScannedBarcodeOnce()
        {
            // The reply holds spec 7 twice and spec 8 once for barcode 690. The panel should list
            // each spec once, and the barcode box should end up empty and focused, ready for the
            // next scan.
            var output = Lines("open GoodsQualityCheckWindow", "set #zalnoza_ownerid 2", "set #barcode 690",
                "reply goods_barcode_get_by_barcode [{`spec_id`:7,`spec_no`:`S7`,`spec_name`:`Red`,`goods_name`:`Cup`,`img_url`:`a.jpg`},{`spec_id`:7,`spec_no`:`S7`,`spec_name`:`Red`,`goods_name`:`Cup`,`img_url`:`a.jpg`},{`spec_id`:8,`spec_no`:`S8`,`spec_name`:`Blue`,`goods_name`:`Pan`,`img_url`:``}]",
                "click #btn_confirm", "show #panel", "show #barcode", "close");
            Clean(output);
            // The lookup sends the owner, the barcode as a string, and a fixed third argument.
            Assert.Contains("SERVER goods_barcode_get_by_barcode [2,\"690\",63]", output);
            // The repeated spec 7 is drawn once. Spec 8's empty img_url gives an empty picture
            // source.
            Assert.Equal("<div id=\"panel\"><ul class=\"imglist\"><li><picture src=\"a.jpg\"></picture><span>S7</span><span>Red</span><span>Cup</span></li><li><picture src=\"\"></picture><span>S8</span><span>Blue</span><span>Pan</span></li></ul></div>",
                HostFixture.Screen(output, "<div id=\"panel\""));
            Assert.Equal("<input id=\"barcode\" state=\"focus\" value=\"\">", HostFixture.Screen(output, "<input id=\"barcode\""));
        }

        [Fact]
        public void QualityCheckNeedsOwnerAndBarcodeAndSaysWhenNoGoodsHasIt()
        {
            // Confirming without an owner, and then without a barcode, raises alerts. Barcode
            // "000" has no reply queued, so it gets the inline error text instead of an alert, and
            // the panel stays empty.
            var output = Lines("open GoodsQualityCheckWindow", "click #btn_confirm", "set #zalnoza_ownerid 2", "click #btn_confirm",
                "set #barcode 000", "click #btn_confirm", "show #txt_error", "show #panel", "close");
            Clean(output);
            Assert.Equal(new[] { "ALERT 仓储管理系统: 请选择货主", "ALERT 仓储管理系统: 请扫描条码" }, output.Where(l => l.StartsWith("ALERT")));
            Assert.Contains("<span id=\"txt_error\">不存在该条码的货品</span>", output);
            Assert.Contains("<div id=\"panel\"></div>", output);
        }

        // ---- pallets ----

        const string Pallets = "reply goods_salver_query [{`rec_id`:3,`salver_code`:`T3`},{`rec_id`:4,`salver_code`:`T4`}]";

        [Fact]
        public void PalletTabsFollowTheCheckedPalletAndDeleteRemovesIt()
        {
            // Selecting pallet 3 loads its box codes. Opening the detail tab loads its details.
            // Going back to the box-code tab does not query again. Selecting pallet 4 loads only
            // its box codes, and deleting it (confirmed by default) stages and deletes it.
            var output = Lines(Pallets, "open GoodsSalverWindow",
                "reply goods_boxcode_by_salver [{`rec_id`:1,`boxcode_no`:`B1`}]", "select #goods_salver_list > tr[rec_id=3]",
                "reply goods_salver_detail_list_query [{`rec_id`:1,`spec_no`:`S1`,`num`:4}]", "select \"#bottom_tabs .strip > [panel=goods_salver_detail]\"",
                "select \"#bottom_tabs .strip > [panel=boxcode_list]\"",
                "select #goods_salver_list > tr[rec_id=4]", "click #btn_delete",
                "show #goods_salver_detail_list", "show #goods_salver_list", "close");
            Clean(output);
            // A tab already loaded for the same pallet is not asked again.
            Assert.Equal(new[] { "SERVER goods_boxcode_by_salver [3]", "SERVER goods_salver_detail_list_query [3]", "SERVER goods_boxcode_by_salver [4]",
                "SERVER sys_import_tmp [\"[4]\"]", "SERVER goods_salver_delete []" }, HostFixture.Server(output).Skip(1));
            // The detail tab shows the quantity from the detail reply for pallet 3.
            Assert.Contains("<td field=\"num\">4</td>", HostFixture.Screen(output, "<table id=\"goods_salver_detail_list\""));
            Assert.Contains("ALERT 仓储管理系统: 删除托盘成功", output);
            // After a successful delete, pallet 4's row is removed from the list.
            Assert.DoesNotContain("rec_id=\"4\"", HostFixture.Screen(output, "<table id=\"goods_salver_list\""));
        }

        [Fact]
        public void PalletDeleteAsksFirstAndListsThePalletsThatStay()
        {
            // Delete with no selection is refused. For pallet 3, the first confirm is answered
            // "no" and stages nothing. The second goes ahead, but the server answers with a
            // failure row, which opens the error list.
            var output = Lines(Pallets, "open GoodsSalverWindow", "click #btn_delete",
                "reply goods_boxcode_by_salver []", "select #goods_salver_list > tr[rec_id=3]", "no", "click #btn_delete",
                "reply goods_salver_delete [{`rec_id`:3,`salver_code`:`T3`,`error`:`in stock`}]", "click #btn_delete",
                "show #error_list", "close", "show #goods_salver_list", "close");
            Clean(output);
            Assert.Contains("ALERT 仓储管理系统: 请选择要删除的托盘码！", output);
            Assert.Contains("CONFIRM 确认要删除选中的托盘码吗？ -> no", output);
            // Only the confirmed delete stages its ids.
            Assert.Single(output, l => l.StartsWith("SERVER sys_import_tmp"));
            Assert.Contains("TITLE 删除托盘码失败原因", output);
            Assert.Contains("<td field=\"error\">in stock</td>", HostFixture.Screen(output, "<table id=\"error_list\""));
            // A pallet the server refused to delete stays in the list, and no success is
            // announced.
            Assert.Contains("rec_id=\"3\"", HostFixture.Screen(output, "<table id=\"goods_salver_list\""));
            Assert.DoesNotContain("ALERT 仓储管理系统: 删除托盘成功", output);
        }

        // ---- weighing ----

        const string Scan = "reply goods_barcode_get_by_barcode [{`spec_id`:7}]";
        /// <summary>
        /// Weighing reply for goods 7; unlike Spec7, it carries no owner or unit ratio.
        /// </summary>
        const string Spec7Weigh = "reply goods_spec_get_by_spec_id {`spec_id`:7,`spec_no`:`S7`,`goods_name`:`Cup`}";

        [Fact]
        public void WeighingSavesTheTypedWeightWhenTheSameBarcodeIsScannedAgain()
        {
            // The first scan of 690 looks up goods 7 and shows S7. Scanning 690 again after typing
            // weight 1.25 with weight type 1 saves the weight instead of looking the barcode up
            // again. The goods field then clears, the weight resets to 0, and a blue success text
            // appears.
            var output = Lines("open GoodsWeightingWindow", "set #owner_id 2", "set #edt_barcode 690", Scan, Spec7Weigh, "click #btn_input_barcode",
                "show [field=spec_no]", "set #weight_type 1", "set #edt_weight 1.25", "set #edt_barcode 690", "click #btn_input_barcode",
                "show [field=spec_no]", "show #edt_weight", "show #txt_error", "close");
            Clean(output);
            // The barcode lookup here takes only the owner and the barcode.
            Assert.Contains("SERVER goods_barcode_get_by_barcode [2,\"690\"]", output);
            var shown = output.Where(l => l.StartsWith("<input field=\"spec_no\"")).ToArray();
            Assert.Equal(new[] { "<input field=\"spec_no\" value=\"S7\">", "<input field=\"spec_no\" value=\"\">" }, shown);
            Assert.Single(output, l => l.StartsWith("SERVER goods_barcode_get_by_barcode"));
            // The save sends the weight type, the typed weight as a string, and the spec id as a
            // string.
            Assert.Contains("SERVER goods_spec_weight_update [1,\"1.25\",\"7\"]", output);
            Assert.Contains("<input id=\"edt_weight\" value=\"0\">", output);
            Assert.Contains("<span id=\"txt_error\" style=\"color: blue\">保存成功</span>", output);
        }

        [Fact]
        public void WeighingRefusesAnEmptyWeightOrGoodsAndShowsTheServersError()
        {
            // On opening, the window shows the connection message. Unknown barcode 999 has no
            // reply queued and gets a red inline error. Saving weight 2 with no goods raises an
            // alert. After 690 is scanned, weight 0 gets the red weight error. Weight 2 with a
            // server error shows the server's message.
            var output = Lines("open GoodsWeightingWindow", "show #txt_error",
                "set #edt_barcode 999", "click #btn_input_barcode", "show #txt_error",
                "set #edt_weight 2", "click #btn_save",
                "set #edt_barcode 690", Scan, Spec7Weigh, "click #btn_input_barcode",
                "set #edt_weight 0", "click #btn_save", "show #txt_error",
                "set #edt_weight 2", "reply goods_spec_weight_update {`error`:1,`message`:`spec locked`}", "click #btn_save",
                "show [field=spec_no]", "close");
            Clean(output);
            // The scale's stand-in connects, and the window says so.
            Assert.Contains("<span id=\"txt_error\" style=\"color: blue\">电子称链接成功</span>", output);
            // The red error text starts with the scanned barcode itself.
            Assert.Contains("<span id=\"txt_error\" style=\"color: red\">999 不存在!</span>", output);
            Assert.Contains("ALERT 云仓管理: 请扫描货品条码", output);
            Assert.Contains("<span id=\"txt_error\" style=\"color: red\">重量异常!</span>", output);
            // Only the save with weight 2 and goods 7 loaded reaches the server. The empty and
            // zero weights stop before it.
            Assert.Single(output, l => l.StartsWith("SERVER goods_spec_weight_update"));
            Assert.Contains("ALERT 仓储管理系统: spec locked", output);
            // A failed save leaves the scanned goods in place.
            Assert.Contains("value=\"S7\"", HostFixture.Screen(output, "<input field=\"spec_no\""));
        }

        [Fact]
        public void ScaleSettingsNeedAPortAndABaudRateAndAreKeptLocally()
        {
            // The settings dialog refuses a save with no port, and then one with port 2 and an
            // empty baud rate. Choosing device type 0 fills in 9600, and that save closes with 1.
            // Reopening shows port 2 still chosen, and that dialog is closed with 2.
            var output = Lines("open GoodsWeightingWindow", "click #btn_set_electronic",
                "click #btn_save", "set #com_port 2", "set #bandrate", "click #btn_save",
                "set #device_type 0", "show #bandrate", "click #btn_save",
                "click #btn_set_electronic", "show #com_port", "close", "close");
            Clean(output);
            // Only the two refused saves alert; the save after the model was chosen goes through.
            Assert.Equal(new[] { "ALERT 旺店通WMS: 请选择串口", "ALERT 旺店通WMS: 请设置波特率" }, output.Where(l => l.StartsWith("ALERT")));
            // Choosing the model puts in its baud rate.
            Assert.Contains("<input type=\"number\" id=\"bandrate\" value=\"9600\">", output);
            Assert.Contains("CLOSE EScaleSettingWindow 1", output);
            // Saved, the window connects to the scale again.
            Assert.Equal(2, output.Count(l => l == "HOST RaldeRix.Service.ElectronicScale::Advise"));
            Assert.Contains("value=\"2\"", HostFixture.Screen(output, "<select id=\"com_port\""));
            // The reopened settings dialog, closed without saving, reports 2.
            Assert.Contains("CLOSE EScaleSettingWindow 2", output);
        }
    }
}
