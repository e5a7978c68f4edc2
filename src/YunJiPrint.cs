/*
 * Turns a batch of orders into an addPrintTask request with one document per order, sends it to a
 * local print component over a shared static WebSocket, then logs each order. For each order,
 * GetOrdersData calls GetStanderData for the waybill, template, printer and credential fields, and
 * GetCustomData for the custom-field values, which go under customs. The session key comes from
 * cached logistics authorization JSON found by the order's logistics_id. GetStanderData reads the
 * class members doc and printer, and GetPrintData calls GetPrintTemplateInfo(doc) and sets taskId
 * before any document is built.
 */
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    public class YunJiPrint : CloudPrint
    {
        /// <summary>
        /// Both values are sent unchanged in every document, as appKey and secret.
        /// </summary>
        const string YUNJI_APP_KEY = "YOUR_YUNJI_APP_KEY";
        const string YUNJI_SECRET = "YOUR_YUNJI_SECRET";

        public const string socketUrl = "ws://127.0.0.1:56322";
        protected static WebSocketUtil websocket = new WebSocketUtil(WebSocketUtil.WebSocketRequestType.CLOUD_PRINT_COMPONENT, socketUrl);

        public const string printExceptionMsg = "使用组件失败，请检查云集打印组件是否正常开启";
        
        #region 打印入口
        public override void Print(List<PrintData> orders, CloudPrintTemplate doc, string printer, string title = "")
        {
            string jsonData = GetPrintData(orders, doc, printer, title);
            websocket.SendMessage(jsonData, printExceptionMsg);

            orders.ForEach(delegate(PrintData order)
            {
                LocalLog.LogPrintOrder(order, (int)LocalLog.PrintPlatform.YUNJI);// 记录云集打印日志
            });
        }
        #endregion
        #region
        /// <summary>
        /// 获取物流方云打印模板和打印机
        /// </summary>
        /// <param name="logisticsId"></param>
        public override Dictionary<string, object> GetLogisticsTemplateAndPrinter(int logisticsId)
        {
            return new Dictionary<string, object>()
            {
                {"template",LDB.Cfg.Get("yunji_print_temp_logistics_"+logisticsId, 0)},
                {"printer",LDB.Cfg.Get("yunji_print_printer_logistics_"+logisticsId, string.Empty)}
            };
        }
        #endregion
        #region 读取模板
        /// <summary>
        /// taskId is stored on the instance but is not in this payload; each document uses its
        /// waybill number as taskCode.
        /// </summary>
        public override string GetPrintData(List<PrintData> orders, CloudPrintTemplate doc, string printer, string title, bool preview = false)
        {

            GetPrintTemplateInfo(doc);
            taskId = GetTaskId(title);

            List<object> documents = GetOrdersData(orders);

            Dictionary<string, object> param = new Dictionary<string, object>()
            {
                {"method","addPrintTask"},
                {"params",documents}
            };
            return CommonUtil.JSON.Stringify(param);
        }

        /// <summary>
        /// 获取批量打印的数据
        /// </summary>
        /// <param name="orders"></param>
        /// <returns></returns>
        private List<object> GetOrdersData(List<PrintData> orders)
        {
            List<object> documents = new List<object>();
            Dictionary<string, object> standardData = new Dictionary<string, object>();
            Dictionary<string, object> customData = new Dictionary<string, object>();
            foreach (var order in orders)
            {
                //云集标准模板数据
                standardData = GetStanderData(order);
                //云集自定义模板数据
                customData = GetCustomData(order);
                standardData["customs"] = customData;

                documents.Add(standardData);
            }
            return documents;
        }

        //云集标准模板数据
        private Dictionary<string, object> GetStanderData(PrintData order)
        {
            Dictionary<string, object> standardData = new Dictionary<string, object>();

            var orderDetail = (Dictionary<string, object>)order.Order;
            string logistics_no = orderDetail.ContainsKey("logistics_no") ? orderDetail["logistics_no"].ToString() : string.Empty;
            // 获取物流切换账号key
            string str = Cache.GetItem("cfg_logistics_get2.authorize_info", orderDetail["logistics_id"].ToInteger(), null);
            var authorize_info = (Dictionary<string, object>)CommonUtil.JSON.Decode(str);
            string session_key = authorize_info["sessionkey"].ToString();

            //标准模板
            standardData["templateId"] = doc.TemplateId;
            //标准模板打印机
            standardData["printerName"] = printer;
            //标准模板快递单运单号
            standardData["waybillCode"] = logistics_no;
            //任务编号
            standardData["taskCode"] = logistics_no;
            //AppKey
            standardData["appKey"] = YUNJI_APP_KEY;
            //密钥
            standardData["secret"] = YUNJI_SECRET;
            //授权Session
            standardData["session"] = session_key;

            return standardData;
        }

        /// <summary>
        /// With empty customFields this returns an empty map, so the document's customs is {}.
        /// Otherwise it first writes printer_name into order.Order, then adds one entry per
        /// customTradeFields name. goods is added only when GetGoodsCustomData returns items, and
        /// goods_line is always added.
        /// </summary>
        private Dictionary<string, object> GetCustomData(PrintData order)
        {
            Dictionary<string, object> detail = new Dictionary<string, object>();
            Dictionary<string, object> data = new Dictionary<string, object>();
            List<object> goodsCustomData = new List<object>();

            var fields = customFields;
            if (fields.IsNullOrEmpty())
            {
                return data;
            }

            // Employee name when GetPrinterId() is positive, otherwise the session user name.
            order.Order["printer_name"] = GetPrinterId() > 0 ? Session.Transform("employee_name", GetPrinterId()) : Session.Username();

            customTradeFields.ForEach(delegate(string field)
            {
                data[field] = DataHandle(field, (Dictionary<string, object>)order.Order);
            });

            string goods_line = string.Empty;//拼装pdf明细字符串
            bool has_orders = order.Order.ContainsKey("has_orders") ? ((Dictionary<string, object>)order.Order)["has_orders"].ToBool() : false;

            if (has_orders && order.Tables.ContainsKey("goods_orders"))
            {
                goodsCustomData = GetGoodsCustomData(order.Tables["goods_orders"], ref goods_line);

                if (!goodsCustomData.IsNullOrEmpty())
                {
                    detail["detail"] = goodsCustomData;
                    data["goods"] = detail;
                }
            }
            // Set even when no goods were read, then as an empty string.
            data["goods_line"] = goods_line;

            return data;
        }
        #endregion
    }
}
