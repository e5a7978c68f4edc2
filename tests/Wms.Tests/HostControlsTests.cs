/*
 * Runs scripted host sessions through Fresh and checks the text they produce for server calls,
 * alert messages and rendered control markup. Scripts queue reply lines ahead of the open, select,
 * click or double-click that asks for that data, and end by closing the window. Assertions match
 * exact strings, so escaping and field order in the expected calls matter.
 */
using System.Linq;
using Xunit;
using static Wms.Tests.HostFixture;

namespace Wms.Tests
{
    /// <summary>
    /// Jobs that rest on the host's controls: checkmark trees, bound forms' data, empty textareas and
    /// the count cells' number editors.
    /// </summary>
    [Collection("host")]
    public class HostControlsTests
    {
        [Fact]
        public void UntickingAFoldersOnlyRightClearsTheFolderForTheEmployeeAndTheGroup()
        {
            // The employee unticks stock_query, the sole right under stock, and ticks goods_edit;
            // the group then unticks the same right.
            var output = Fresh("reply hr_employee_query [{`rec_id`:5,`user_no`:`E5`,`fullname`:`Amy`}]", "open EmployeeRightWindow",
                "select #employee_list>tr[rec_id=5]",
                "reply cfg_employee_rights_get [{`right_code`:`stock`,`is_denied`:0,`is_group`:0},{`right_code`:`stock_query`,`is_denied`:0,`is_group`:0}]",
                "select \"#bottom_tab .strip > [panel=rights]\"", "click \"#rights_tree option[value=stock_query]\"",
                "check \"#rights_tree option[value=goods_edit]\" on", "click #btn_save", "close",
                "reply cfg_right_group_all [{`group_id`:1,`group_name`:`G1`}]", "open RightGroupWindow",
                "reply cfg_group_right_get [{`right_code`:`stock`,`is_denied`:0,`is_group`:1},{`right_code`:`stock_query`,`is_denied`:0,`is_group`:1}]",
                "select \"#group_root > option[value='1']\"", "click \"#rights_tree option[value=stock_query]\"", "click #btn_save", "close");
            Clean(output);
            // One of the goods rights ticked makes its folder incomplete, which counts as held.
            Assert.Contains("SERVER sys_import_tmp [\"[[\\\"goods\\\",1],[\\\"goods_edit\\\",1],[\\\"stock\\\",0],[\\\"stock_query\\\",0]]\"]", output);
            // With stock_query unticked, its folder stock is sent as 0 as well, for the employee
            // here and again for group G1.
            Assert.Contains("SERVER sys_import_tmp [\"[[\\\"stock\\\",0],[\\\"stock_query\\\",0]]\"]", output);
            // The saved group is identified by its group_id, 1.
            Assert.Contains("SERVER cfg_group_right_chg [1]", output);
        }

        [Fact]
        public void ACorrectionOfGoodsWithAValidityTakesTheExpiryFromTheProductionDate()
        {
            // The expected expiry is the production date set below plus the 30 validity_days.
            var output = Fresh("reply stock_crorrection_info_get {`spec_no`:`S1`,`expire_date`:`2027-01-01`,`available_num`:5,`validity_days`:30,`validate_flag`:1}",
                "open StockCorrectionWindow {`owner_id`:2,`spec_id`:7}", "set #new_production_date 2026-01-10", "show #new_expire_date", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("<input type=\"date\" id=\"new_expire_date\" value=\"2026-02-09\">", output);
        }

        [Fact]
        public void AnEmptyNoteIsRefused()
        {
            // recId 0 opens an empty note, and saving it with no text is the case under test.
            var output = Fresh("open NoteEditWindow {`recId`:0}", "click #btn_save", "close");
            Clean(output);
            Assert.Equal(new[] { "请输入便签内容" }, AlertMessages(output));
            // The refusal comes before any server call is made.
            Assert.Empty(HostFixture.Server(output));
        }

        [Fact]
        public void TextTypedInACountIsRefusedAndTheCountReset()
        {
            // Two number editors are tried: the counting grid's new_num, and the arrival grid's
            // num on the row added from purchase order 3.
            var output = Fresh("reply stock_pd_counting_get {`warehouse_id`:2,`owner_id`:4,`remark`:``}",
                "reply stock_pd_counting_detail_get [{`rec_id`:21,`spec_id`:5,`position_id`:3,`defect`:0,`spec_no`:`M5`,`goods_name`:`Wood`,`stock_num`:7,`new_num`:7}]",
                "open StockPdCountingNewWindow {`countingId`:3,`status`:30}",
                "set `#goods_list > tr[rec_id='21'] [field=new_num]` 6x", "show `#goods_list > tr[rec_id='21'] [field=new_num]`", "close",
                "open StockInArrivalNewWindow", "set #stock_in_type 2",
                "reply purchase_order_query [{`rec_id`:3,`purchase_sys_no`:`CG3`,`purchase_no`:`P3`,`owner_id`:1,`warehouse_id`:2}]", "click #btn_select_order",
                "reply stockin_arrival_by_purchase [{`rec_id`:0,`spec_no`:`S1`,`goods_name`:`Tea`,`expect_num`:5,`num`:5,`spec_id`:51,`price`:2}]",
                "dblclick #purchase_order_list>tr[rec_id=3]", "set \"#goods_list > tr:last-child [field=num]\" abc", "show \"#goods_list > tr:last-child [field=num]\"", "close");
            Clean(output, "NO VIEW");
            // One alert per bad entry, 6x and abc.
            Assert.Equal(new[] { "数量不合法，请重新输入！", "数量不合法，请重新输入！" }, AlertMessages(output));
            // The count goes back to 0, not to its earlier 7.
            Assert.Contains("<td field=\"new_num\" style=\"behavior:decimal\" value=\"0\"></td>", output);
            Assert.Contains("<td field=\"num\" style=\"behavior:decimal\" value=\"0\"></td>", output);
        }
    }
}
