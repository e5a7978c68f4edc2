using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Wms.Tests
{
    /// <summary>
    /// Trade (batch 12): the trade list and trade management, the trade pickers and the order
    /// modify, block reason, split and freeze policies, and the examine performance screen.
    /// </summary>
    [Collection("host")]
    public class TradeTests
    {
        // Scripts are written one command a line, with ` for the JSON quotes.
        static string[] Run(params string[] lines)
        {
            return HostFixture.Run(string.Join("\n", lines).Replace('`', '"'));
        }

        static string[] RunWith(string className, object args, params string[] lines)
        {
            return HostFixture.Capture(() =>
            {
                Host.Shell.Open(className, args);
                Host.Shell.Run(new System.IO.StringReader(string.Join("\n", lines).Replace('`', '"')));
            });
        }

        static void Clean(string[] output)
        {
            Assert.DoesNotContain(output, l => l.StartsWith("EXCEPTION") || l.StartsWith("NOT FOUND") || l.StartsWith("NO VIEW"));
        }

        [Fact]
        public void TradeListSearchesByStatusShowsTheTradeAndFreezesItWithAReason()
        {
            var output = Run("reply sales_trade_query [{`rec_id`:101,`trade_no`:`T101`}]",
                "open TradeQueryWindow", "check \"[qp=trade_status] option[value=30]\" on",
                "reply sales_trade_query [{`rec_id`:101,`trade_no`:`T101`,`receiver_area`:`Beijing`,`receiver_address`:`Road 1`,`buyer_message`:`fast`,`cs_remark`:``,`print_remark`:``,`trade_status`:30,`freeze_reason`:0,`logistics_id`:3,`warehouse_id`:2}]",
                "click #btn_search",
                "reply sales_trade_order_query [{`rec_id`:1,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:2}]",
                "select #trade_list>tr[rec_id=101]", "show #mid_bar", "show #goods_list",
                "reply cfg_oper_reason_get_by_class [{`id`:7,`name`:`lack`}]",
                "reply sales_trade_cur_select [{`trade_id`:101,`trade_no`:`T101`,`trade_status`:5}]",
                "menu #mnu_freeze", "select \"#sel_item option[value=7]\"", "click #btn_save",
                "show #trade_list", "close");
            Clean(output);
            Assert.Contains("SERVER sales_trade_query [\"0\",\"\"]", output);
            Assert.Contains("SERVER sales_trade_query [\"30\",\"12-trade_status:0002-30\"]", output);
            // The area goes before the address on the trade's bar; its goods are on the first tab.
            Assert.Contains("<span field=\"receiver_address\">Beijing Road 1</span>", output.Single(l => l.Contains("field=\"receiver_address\">Beijing")));
            Assert.Contains("SERVER sales_trade_order_query [0,101]", output);
            Assert.Contains("<td field=\"goods_name\">Tea</td>", HostFixture.Screen(output, "<table id=\"goods_list\""));
            Assert.Contains("SERVER sys_import_tmp [\"[101]\"]", output);
            Assert.Contains("SERVER cfg_oper_reason_get_by_class [2]", output);
            Assert.Contains("SERVER sales_trade_freeze [7]", output);
            Assert.Contains("data-trade_status=\"5\"", HostFixture.Screen(output, "<table id=\"trade_list\""));
        }

        [Fact]
        public void TradeManagementChecksTradesDroppingThosePassedAndListingTheRest()
        {
            var output = Run("reply sales_trade_query [{`rec_id`:101,`trade_no`:`T101`,`receiver_area`:`Beijing`,`receiver_address`:`Road 1`,`buyer_message`:``,`cs_remark`:``,`print_remark`:``,`warehouse_id`:2},{`rec_id`:102,`trade_no`:`T102`,`receiver_area`:``,`receiver_address`:``,`buyer_message`:``,`cs_remark`:``,`print_remark`:``,`warehouse_id`:2}]",
                "open TradeMgrWindow", "click #btn_check",
                "reply sales_trade_order_query [{`rec_id`:1,`spec_no`:`S1`,`goods_name`:`Tea`,`num`:2}]",
                "select #trade_list>tr[rec_id=101]", "click #btn_check", "show #trade_list",
                "select #trade_list>tr[rec_id=102]",
                "reply sales_trade_check [{`rec_id`:102,`trade_no`:`T102`,`error`:`stock short`}]",
                "click #btn_check", "show #error_list", "close", "close");
            Clean(output);
            Assert.Contains("ALERT 仓储管理系统: 请选择订单", output);
            Assert.Contains("SERVER sales_trade_order_query [101]", output);
            Assert.Contains("SERVER sales_trade_check [\"101\",false]", output);
            // A trade that passed leaves the list.
            Assert.DoesNotContain("rec_id=\"101\"", HostFixture.Screen(output, "<table id=\"trade_list\""));
            Assert.Contains("SERVER sales_trade_check [\"102\",false]", output);
            Assert.Contains("TITLE 问题订单列表", output);
            Assert.Contains("stock short", HostFixture.Screen(output, "<table id=\"error_list\""));
        }
    }
}
