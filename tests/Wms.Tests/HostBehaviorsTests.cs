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
            var output = Fresh("reply fee_user_operation_log_query [{`rec_id`:12,`type_name`:`充值`,`amount`:100}]",
                "open UserRechargeRecordWindow", "dblclick \"#record_list > tr[rec_id=12]\"", "close", "close");
            Clean(output);
            Assert.Contains("OPEN UserRechargeRecordDetailWindow", output);
        }

        [Fact]
        public void DatePickersHandBackThePositionOfTheChosenRow()
        {
            var expire = new Dictionary<string, object> { { "spec_id", 51 } };
            var output = RunWith("reply stock_goods_expire_date_select [{`rec_id`:31,`spec_no`:`S1`,`position_no`:`A-01`,`expire_date`:`2025-01-01`}]",
                "ExpireDateSelectWindow", expire, "dblclick \"#expire_date_list > tr[rec_id=31]\"");
            Clean(output);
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
            var output = Fresh("reply consign_car_manage_query [{`rec_id`:4,`car_no`:`C4`,`logistics_no`:``,`status`:0,`status_name`:`new`,`warehouse_id`:2}]",
                "open ConsignCarManageWindow", "dblclick \"#consign_car_manage_list > tr[rec_id=4]\"",
                "reply consign_car_manage_update {`code`:0}", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("TITLE 编辑发货车次", output);
            Assert.Contains("SERVER consign_car_manage_update [4,\"10-car_number:0000-;06-driver:0000-;06-remark:0000-;06-car_no:0002-C4;12-warehouse_id:0001-2\"]", output);
        }

        [Fact]
        public void ArrivalAmountFollowsTheCountAtThePrice()
        {
            var output = Fresh("open StockInArrivalNewWindow", "set #stock_in_type 2",
                "reply purchase_order_query [{`rec_id`:3,`purchase_sys_no`:`CG3`,`purchase_no`:`P3`,`owner_id`:1,`warehouse_id`:2,`provider_name`:`Acme`}]",
                "click #btn_select_order",
                "reply stockin_arrival_by_purchase [{`rec_id`:0,`spec_no`:`S1`,`goods_name`:`Tea`,`expect_num`:5,`num`:5,`spec_id`:51,`price`:2.5,`total_price`:12.5}]",
                "dblclick #purchase_order_list>tr[rec_id=3]", "set \"#goods_list > tr[data-spec_id=51] [field=num]\" 3",
                "show #goods_list", "close");
            Clean(output, "NO VIEW");
            Assert.Contains("<td field=\"total_price\">7.5000</td>", Screen(output, "<table id=\"goods_list\""));
        }

        [Fact]
        public void VirtualOwnerChangesItsRelatedOwners()
        {
            var output = Fresh("reply sys_virtual_owner_get {`owner_id`:3,`virtual_owner_no`:`VO1`,`name`:`Group`}",
                "reply sys_virtual_owner_relationship_get [{`rec_id`:1,`owner_no`:`VO1`,`short_name`:`Self`},{`rec_id`:2,`owner_no`:`O2`,`short_name`:`Two`}]",
                "open VirtualOwnerEditWindow {`virtual_owner_id`:9}", "click #btn_modify_owner",
                "set \"#owner_list > tr[data-owner_no=O2] [field=short_name]\" Deux", "click #btn_save", "show #owner_list", "close");
            Clean(output);
            Assert.Contains("CLOSE OwnerRelationshipEditWindow 1", output);
            Assert.Contains("data-short_name=\"Deux\" data-full_name=\"\" data-address=\"\" data-remark=\"\" data-is_update_goods=\"否\" data-is_bind_goods=\"否\" data-is_disabled=\"否\" changed=\"1\"><td field=\"owner_no\">O2</td><td field=\"short_name\">Deux</td>",
                Screen(output, "<table id=\"owner_list\""));
        }

        [Fact]
        public void PlatformOvertimeIsEditedFromItsRow()
        {
            var output = Fresh("reply platform_overtime_query [{`rec_id`:5,`platform_id`:1,`platform_name`:`淘宝`,`overtime`:48,`remark`:`a`}]",
                "open CheckPlatformOvertimeWindow", "dblclick \"#overtime_list > tr[rec_id=5]\"", "show #overtime",
                "set #remark b", "click #btn_save", "close");
            Clean(output);
            Assert.Contains("<input id=\"overtime\" type=\"number\" value=\"48\">", output);
            Assert.Contains("SERVER platform_overtime_update [5,1,\"48\",\"b\"]", output);
        }
    }
}
