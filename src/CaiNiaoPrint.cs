/*
 * Sends print jobs for a batch of orders to a local print component over a WebSocket, then records
 * each order in the local print log. GetPrintData first runs GetPrintTemplateInfo(doc) and draws a
 * new taskId. GetOrdersData then turns each order into one document with two contents: a standard
 * part from GetStanderData and a custom part from GetCustomData. Sender details come from
 * per-warehouse configuration through GetSenderInfo. One static socket object serves every
 * instance, and the builders write printer_name into each order's own dictionary.
 */
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    public class CaiNiaoPrint : CloudPrint
    {
        /// <summary>
        /// The component listens on the loopback address, so it must run on the same machine. The
        /// static websocket below is created once for the type and reused by every Print call.
        /// </summary>
        public const string socketUrl = "ws://127.0.0.1:13528";
        protected static WebSocketUtil websocket = new WebSocketUtil(WebSocketUtil.WebSocketRequestType.CLOUD_PRINT_COMPONENT, socketUrl);

        public const string printExceptionMsg = "使用组件失败，请检查菜鸟打印组件是否正常开启";
        /// <summary>
        /// Preview is always off here. Orders are logged only after SendMessage returns, so if it
        /// throws, no order of the batch is logged.
        /// </summary>
        public override void Print(List<PrintData> orders, CloudPrintTemplate doc, string printer, string title = "")
        {
            string jsonData = GetPrintData(orders, doc, printer, title,false);
            websocket.SendMessage(jsonData, printExceptionMsg);

            orders.ForEach(delegate(PrintData order)
            {
                LocalLog.LogPrintOrder(order, (int)LocalLog.PrintPlatform.CAINIAO);// 记录菜鸟打印日志
            });
        }
        #region
        /// <summary>
        /// 获取物流方云打印模板和打印机
        /// </summary>
        /// <param name="logisticsId"></param>
        public override Dictionary<string, object> GetLogisticsTemplateAndPrinter(int logisticsId)
        {
            // Keys are built by appending the id, so logisticsId 7 reads
            // cainiao_print_temp_logistics_7 and cainiao_print_printer_logistics_7. The fallbacks
            // passed to Get are 0 and an empty string.
            return new Dictionary<string, object>() 
            {
                {"template",LDB.Cfg.Get("cainiao_print_temp_logistics_"+logisticsId, 0)},
                {"printer",LDB.Cfg.Get("cainiao_print_printer_logistics_"+logisticsId, string.Empty)}
            };
        }
        #endregion
        #region 读取模板
        /// <summary>
        /// GetPrintTemplateInfo(doc) must run before GetOrdersData, which reads templateURL and
        /// customURL. The same taskId is sent as both taskID and requestID.
        /// </summary>
        public override string GetPrintData(List<PrintData> orders, CloudPrintTemplate doc, string printer, string title, bool preview = false)
        {
            GetPrintTemplateInfo(doc);
            taskId = GetTaskId(title);

            List<object> documents = GetOrdersData(orders);

            Dictionary<string, object> task = new Dictionary<string, object>()
            {
                { "taskID" , taskId},
                { "preview",preview},
                { "printer", printer},
                { "documents",documents}
            };
            if (preview)
            {
                // Only previews get previewType, so a normal print task has no such key.
                task.Add("previewType", "image");
            }
            Dictionary<string, object> param = new Dictionary<string, object>()
            {
                { "cmd","print"},
                { "requestID" , taskId},
                { "version" , "1.0"},
                { "task" , task}
            };
            // Result shape: {cmd: print, requestID, version: 1.0, task: {taskID, preview, printer,
            // documents[, previewType]}}.
            return CommonUtil.JSON.Stringify(param);
        }

        /// <summary>
        /// Every document gets exactly two contents, standard first and custom second. When a URL
        /// is empty, that builder is skipped and the slot keeps what the variable last held. Before
        /// any assignment, that is the empty dictionary created here.
        /// </summary>
        private List<object> GetOrdersData(List<PrintData> orders)
        {
            List<object> documents = new List<object>();
            Dictionary<string, object> standardData = new Dictionary<string, object>();
            Dictionary<string, object> customData = new Dictionary<string, object>();
            foreach (var order in orders)
            {
                //菜鸟标准模板数据
                if (!string.IsNullOrEmpty(templateURL))
                {
                    standardData = GetStanderData(order);
                }
                //菜鸟自定义模板数据
                if (!string.IsNullOrEmpty(customURL))
                {
                    customData = GetCustomData(order);
                }

                Dictionary<string, object> document = new Dictionary<string, object>()
                {
                    {"documentID",order.Order["stockout_id"].ToString()},
                    {"contents",new List<object>(){standardData, customData} }
                };
                documents.Add(document);
            }
            return documents;
        }

        //菜鸟标准模板数据
        private Dictionary<string, object> GetStanderData(PrintData order)
        {
            Dictionary<string, object> standardData = new Dictionary<string, object>();
            var orderDetail = (Dictionary<string, object>)order.Order;
            var sender = new Dictionary<string, object>();
            var addData = new Dictionary<string, object>();
            if (orderDetail.ContainsKey("encryptedData") && orderDetail["encryptedData"].ToString() != string.Empty)
            {
                standardData["ver"] = orderDetail.ContainsKey("ver") ? orderDetail["ver"].ToString() : string.Empty;
                standardData["encryptedData"] = orderDetail.ContainsKey("encryptedData") ? orderDetail["encryptedData"].ToString() : string.Empty;
                standardData["signature"] = orderDetail.ContainsKey("signature") ? orderDetail["signature"].ToString() : string.Empty;
                addData["sender"] = GetSenderInfo(sender, orderDetail);
                standardData["addData"] = addData;
            }
            else if (orderDetail.ContainsKey("data") && !string.IsNullOrEmpty(orderDetail["data"].ToString()) && !((Dictionary<string, object>)orderDetail["data"]).IsNullOrEmpty())
            {
                // addData is the order's own data dictionary, not a new one, so recipient and
                // sender are written into order.Order itself and remain there after this call.
                addData = (Dictionary<string, object>)orderDetail["data"];
                var recipient = new Dictionary<string, object>();
                // receiver_address, receiver_mobile, receiver_name and receiver_telno must all
                // exist on the order, because the Dictionary indexer throws KeyNotFoundException
                // for a missing key.
                recipient["address"] = new Dictionary<string, object>() { { "detail" , orderDetail["receiver_address"] } };
                recipient["mobile"] = orderDetail["receiver_mobile"];
                recipient["name"] = orderDetail["receiver_name"];
                recipient["phone"] = orderDetail["receiver_telno"];
                addData["recipient"] = recipient;

                addData["sender"] = GetSenderInfo(sender, orderDetail);

                standardData["data"] = addData;
            }
            else
            {
                standardData["data"] = new Dictionary<string, object>();
            }
            standardData["templateURL"] = templateURL;
            return standardData;
        }

        /// <summary>
        /// With empty customFields it returns templateURL with empty data and leaves the order
        /// untouched. Otherwise it writes printer_name into order.Order before the loop, so the
        /// name is there when DataHandle runs. It then fills one entry per customTradeFields name
        /// and adds goods only when GetGoodsCustomData returns a non-empty list. goods_line is set
        /// in every case.
        /// </summary>
        private Dictionary<string, object> GetCustomData(PrintData order)
        {
            Dictionary<string, object> detail = new Dictionary<string, object>();
            Dictionary<string, object> data = new Dictionary<string, object>();
            List<object> goodsCustomData = new List<object>();
            var fields = customFields;

            if (fields.IsNullOrEmpty())
            {
                return new Dictionary<string, object>() 
                { 
                    { "templateURL", customURL }, 
                    { "data", data } 
                };
            }

            // The employee name for GetPrinterId() is used when that id is positive; with 0 or a
            // negative id the session user name is used.
            order.Order["printer_name"] = GetPrinterId() > 0 ? Session.Transform("employee_name", GetPrinterId()) : Session.Username();

            customTradeFields.ForEach(delegate(string field)
            {
                data[field] = DataHandle(field, (Dictionary<string, object>)order.Order);
            });

            string goods_line = string.Empty;//拼装pdf明细字符串
            // A missing has_orders key counts as false, so no goods are read.
            bool has_orders = order.Order.ContainsKey("has_orders") ? ((Dictionary<string, object>)order.Order)["has_orders"].ToBool() : false;

            if (has_orders && order.Tables.ContainsKey("goods_orders"))
            {
                // goods_line is passed by ref, and whatever GetGoodsCustomData leaves in it is
                // stored below. It stays empty when this branch is skipped.
                goodsCustomData = GetGoodsCustomData(order.Tables["goods_orders"], ref goods_line);

                if (!goodsCustomData.IsNullOrEmpty())
                {
                    detail["detail"] = goodsCustomData;
                    data["goods"] = detail;
                }
            }
            data["goods_line"] = goods_line;

            Dictionary<string, object> temData = new Dictionary<string, object>() 
            { 
                { "templateURL", customURL }, 
                { "data", data } 
            };

            return temData;
        }

        private Dictionary<string, object> GetSenderInfo(Dictionary<string, object> sender, Dictionary<string, object> orderDetail)
        {
            // owner_id and warehouse_id must exist on the order. Sender settings are looked up per
            // warehouse and zalnozaId.
            int zalnozaId = orderDetail["owner_id"].ToInteger();
            int warehouseId = orderDetail["warehouse_id"].ToInteger();
            // Without a stored setting, the sender type falls back to 0 and the address type to
            // WAREHOUSE. The ints are cast straight to the enums with no range check.
            int senderType = Cache.Config.Get("cainiao_logistics_use_sender_type", 0, warehouseId, zalnozaId);
            int senderAddressType = Cache.Config.Get("cainiao_logistics_use_sender_address_type", (int)SenderAddressType.WAREHOUSE, warehouseId, zalnozaId);

            // Both helpers fill the same sender dictionary in place, and that dictionary is what
            // is returned.
            DealSenderInfo((SenderType)senderType, ref sender, orderDetail);
            DealSenderAddressInfo((SenderAddressType)senderAddressType, ref sender, orderDetail);

            return sender;
        }
        #endregion
    }
}
