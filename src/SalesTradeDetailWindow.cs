/*
 * Shows the details of one sales trade, whose integer id is the window argument. On load it reads
 * the trade row and fills the header fields and remark boxes. The log list is attached, and the
 * bottom tabs are filled through OnBindTab, which also runs again each time the tabs are expanded.
 */
using System.Windows.Forms;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "orders/sales/sales_trade_info.html", Title = "订单详情", Width = 1100, Height = 620)]
    class SalesTradeDetailWindow : BaseWindow<int>
    {
        int tradeId;
        protected override void OnLoad()
        {
            tradeId = args;
            Row trade = DB.Row("sales_trade_get",tradeId);
            // If no trade row comes back, the header and remark boxes stay empty, but the log list
            // and tabs are still set up with the same id.
            if (trade != null)
            {
                Q("#trade_detail").Bind(trade, "trade_id", "sales_trade_query");
                Q("#buyer_message").SetValue(trade["buyer_message"]);
                Q("#cs_remark").SetValue(trade["cs_remark"]);
                Q("#print_remark").SetValue(trade["print_remark"]);
                Q("#remark").SetData("trade_id", tradeId);
            }
            Q("#log_list").Xcall("attach", "sales_trade_log_get");
            BindTab("#bottom_tabs", OnBindTab, tradeId);
         
        }
        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            BindTab("#bottom_tabs", OnBindTab, tradeId);
        }
        /// <summary>
        /// The two procedures take the trade id in different positions: first for the goods query,
        /// second for the log query. The other slot gets 0.
        /// </summary>
        void OnBindTab(string name, Element el, int tradeId)
        {
            switch (name)
            {
                case "goods_list":
                    el.Q("#goods_list").DbBind("sales_trade_order_query", tradeId, 0);
                    break;
                case "trade_log":
                    el.Q("#log_list").DbBind("sales_trade_log_get", 0, tradeId);
                    break;
            }
        }
    }
}
