/*
 * Dialog for choosing a sales trade. args["phone_no"] presets the phone filter, and args["status"]
 * is passed to the query. On OK or double-click, the checked trade's fields and the customer's
 * nickname, looked up in the database, are written into args, and the dialog ends with 1.
 */
using System.Collections.Generic;
using RaldeRix.Model;
using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "sales/trade_query/trade_select.html", Title = "选择订单", Width = 960, Height = 640,
        Style = Style.WS_VISIBLE|Style.WS_CLIPCHILDREN|Style.WS_CAPTION|Style.WS_SYSMENU|Style.WS_THICKFRAME|Style.WS_MAXIMIZEBOX)]
    class TradeSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            if (args.ContainsKey("phone_no"))
            {
                Q("[qp=phone_no]").SetValue(args["phone_no"], true);
            }
            // A negative status only attaches the list to its query and skips the search at load.
            if (args.ContainsKey("status") && (int)args["status"] < 0)
            {
                Q("#trade_list").Xcall("attach", "sales_trade_query");
                return;
            }
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            object qp = ToQueryParam(".flat_bar", "[qp]");
            Dictionary<string, object> arg = args;
            // Without a status argument the query is given 0 in its place.
            if (args.ContainsKey("status"))
                Q("#trade_list").DbPageBind("sales_trade_query", arg["status"], qp);
            else
                Q("#trade_list").DbPageBind("sales_trade_query", 0, qp);
        }

        [Command("#trade_info")]
        void onCommandTradeInfo()
        {
            var el = Q("#trade_list > tr:checked:not([hidden])");
            if (el == null)
            {
                Alert("请选择订单", false, Title);
                return;
            }
        }
        [Click("#btn_ok"), DblClickTR("#trade_list")]
        void OnClickOK()
        {
            // Hidden rows are skipped; with nothing checked the user is alerted and the dialog
            // stays open.
            var el = Q("#trade_list > tr:checked:not([hidden])");
            if (el == null)
            {
                Alert("请选择订单", false, Title);
                return;
            }
            Dictionary<string, object> arg = args;
            arg["orderId"] = el.RecId();
            arg["orderNo"] = el.Field("trade_no").GetValue();
            arg["shopId"] = el.GetData("shop_id", 0);
            arg["shopName"] = el.Field("shop_id").GetValue();
            int customerId = el.GetData("customer_id", 0);
            // Fetches the customer by id; if the customer row or its nickname is missing, objectNo
            // becomes an empty string.
            var cust = DB.Row("crm_customer_get", customerId);
            arg["objectId"] = customerId;
            arg["objectNo"] = cust != null && cust.ContainsKey("nickname") ? cust["nickname"] : string.Empty;
            arg["warehouseId"] = el.GetData("warehouse_id", 0);
            arg["buyerNick"] = el.Field("buyer_nick").GetValue();
            arg["receiverName"] = el.Field("receiver_name").GetValue();
            arg["receiverTelno"] = el.Field("receiver_telno").GetValue();
            arg["receiverMobile"] = el.Field("receiver_mobile").GetValue();
            arg["receiverAddress"] = el.Field("receiver_address").GetValue();
            arg["receiverProvince"] = el.GetData("receiver_province", 0);
            arg["receiverCity"] = el.GetData("receiver_city", 0);
            arg["receiverDistrict"] = el.GetData("receiver_district", 0);
            arg["platformId"] = el.GetData("platform_id", 0);
            // tradeId repeats orderId; both are the row's rec_id.
            arg["tradeId"] = el.RecId();
            arg["payTime"] = el.Field("pay_time").GetValue();
            arg["trade_status"] = el.GetData("trade_status", 0);
            EndDialog(1);
        }
    }
}
