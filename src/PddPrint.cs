/*
 * Turns a batch of stock-out orders into one JSON print command for a local print component
 * reached over a WebSocket, sends it, and logs each order in the local print log. Print calls
 * GetPrintData, which first passes the template to the inherited GetPrintTemplateInfo, takes a
 * task id, and then builds one document per order through GetOrdersData. Each document pairs a
 * standard part from GetStanderData with a custom part from GetCustomData, and both read inherited
 * template URL and custom field members. Sender contact and address are filled by the inherited
 * DealSender helpers, chosen by settings for the order's warehouse and owner.
 */
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using Htmlayout;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// 拼多多面单打印
    /// </summary>
    public class PddPrint : CloudPrint
    {
        // 拼多多打印组件 websocket 的 url
        public const string socketUrl = "ws://127.0.0.1:5000";

        public const string printExceptionMsg = "使用组件失败，请检查拼多多打印组件是否正常开启";

        /// <summary>
        /// The field is static, so one socket client is built when the type initialises and is
        /// shared by every instance of this class.
        /// </summary>
        protected static WebSocketUtil websocket = new WebSocketUtil(WebSocketUtil.WebSocketRequestType.CLOUD_PRINT_COMPONENT, socketUrl);

        public PddPrint() : base()
        {
        }

        public override void Print(List<PrintData> orders, CloudPrintTemplate doc, string printer, string title = "")
        {
            string jsonData = GetPrintData(orders, doc, printer, title);
            websocket.SendMessage(jsonData, printExceptionMsg);

            orders.ForEach((order) =>
            {
                // Each order is logged only after the send, with code 2, the same key PrintFactory
                // maps to this class.
                LocalLog.LogPrintOrder(order, 2);
            });
        }

        public override Dictionary<string, object> GetLogisticsTemplateAndPrinter(int logisticsId)
        {
            // Settings are keyed by logistics id: logistics 7 reads pdd_print_temp_logistics_7 and
            // pdd_print_printer_logistics_7, falling back to 0 and an empty printer name when
            // unset.
            var info = new Dictionary<string, object>() {
                {"template", Model.LDB.Cfg.Get("pdd_print_temp_logistics_" + logisticsId, 0) },
                {"printer", Model.LDB.Cfg.Get("pdd_print_printer_logistics_" + logisticsId, string.Empty) }
            };
            return info;
        }

        public override string GetPrintData(List<PrintData> orders, CloudPrintTemplate doc, string printer, string title, bool preview = false)
        {
            // Runs ahead of GetOrdersData, whose builders read the inherited templateURL,
            // customURL and custom field members.
            GetPrintTemplateInfo(doc);
            taskId = GetTaskId(title);
            var docData = GetOrdersData(orders);

            var task = new Dictionary<string, object>() {
                {"taskID", taskId},
                {"preview", preview},
                {"printer", printer},
                {"documents", docData},
            };
            // Preview requests also ask the component for an image rendering; normal prints leave
            // the previewType key out.
            if (preview)
            {
                task.Add("previewType", "image");
            }

            var data = new Dictionary<string, object>() {
                {"cmd", "print"},
                {"requestID", taskId},
                {"version", "1.0"},
                {"task", task },
                {"ISVName", "旺店通WMS" },
                {"ERPId", "YOUR_ERP_ID" }
            };

            string jsonData = CommonUtil.JSON.Stringify(data);
            return jsonData;
        }

        /// <summary>
        /// Returns one document per order, in input order, keyed by the order's stockout_id, and
        /// contents always holds two entries: standard part, then custom part. When a URL is empty
        /// its builder is skipped for every order, so that entry is the empty dictionary created
        /// before the loop.
        /// </summary>
        private List<object> GetOrdersData(List<PrintData> orders)
        {
            var docData = new List<object>();
            var templateData = new Dictionary<string, object>();
            var customData = new Dictionary<string, object>();
            foreach (var order in orders)
            {
                if (!string.IsNullOrEmpty(templateURL))
                {
                    templateData = GetStanderData(order);
                }
                if (!string.IsNullOrEmpty(customURL))
                {
                    customData = GetCustomData(order);
                }

                var dataRow = new Dictionary<string, object>(); //数据节点
                dataRow["documentID"] = order.Order["stockout_id"].ToString();
                dataRow["contents"] = new List<object> { templateData, customData };

                docData.Add(dataRow);
            }

            return docData;
        }

        /// <summary>
        /// Produces one of three shapes: with non-empty encryptedData, ver, encryptedData and
        /// signature plus addData.sender; otherwise, when print_data decodes to a non-empty
        /// dictionary, that dictionary becomes data with recipient and sender added; otherwise data
        /// is an empty dictionary. An encrypted order with no ver key gets ver set to an empty
        /// string.
        /// </summary>
        private Dictionary<string, object> GetStanderData(PrintData order)
        {
            var standerData = new Dictionary<string, object>();

            var orderDetail = (Dictionary<string, object>)order.Order;
            var addData = new Dictionary<string, object>();
            var data = new Dictionary<string, object>();
            if ((orderDetail.ContainsKey("encryptedData") && orderDetail["encryptedData"].ToString() != string.Empty))
            {
                standerData["ver"] = orderDetail.ContainsKey("ver") ? orderDetail["ver"].ToString() : string.Empty;
                standerData["encryptedData"] = orderDetail.ContainsKey("encryptedData") ? orderDetail["encryptedData"].ToString() : string.Empty;
                standerData["signature"] = orderDetail.ContainsKey("signature") ? orderDetail["signature"].ToString() : string.Empty;
                // data starts empty; GetSenderInfo fills it with contact and address and returns
                // it.
                addData["sender"] = GetSenderInfo(data, orderDetail); //发件人信息
                standerData["addData"] = addData;
            }
            else if (orderDetail.ContainsKey("print_data") && !string.IsNullOrEmpty(orderDetail["print_data"].ToString())
          && !((Dictionary<string, object>)JSON.Decode(orderDetail["print_data"].ToString())).IsNullOrEmpty()) //print_data 存的内容转成 dictionary 不为空时
            {
                addData = (Dictionary<string, object>)JSON.Decode(orderDetail["print_data"].ToString());

                Dictionary<string, object> recipient = new Dictionary<string, object>();
                // Receiver keys are read without checks, so an order taking this branch must carry
                // receiver_address, receiver_mobile, receiver_name and receiver_telno.
                recipient["address"] = new Dictionary<string, object>() { { "detail", orderDetail["receiver_address"] } };
                recipient["mobile"] = orderDetail["receiver_mobile"];
                recipient["name"] = orderDetail["receiver_name"];
                recipient["phone"] = orderDetail["receiver_telno"];

                addData["recipient"] = recipient;//收件人地址
                addData["sender"] = GetSenderInfo(data, orderDetail); //发件人信息

                standerData["data"] = addData;
            }
            else
            {
                standerData["data"] = new Dictionary<string, object>();
            }

            // Encrypted documents carry templateURL at the top level; in the print_data shape it
            // is written into addData, which is the data dictionary.
            if (orderDetail.ContainsKey("encryptedData") && orderDetail["encryptedData"].ToString() != string.Empty)
            {
                standerData["templateURL"] = templateURL;
            }
            else
            {
                addData["templateURL"] = templateURL;
            }

            // userid is added only when shop_shop_id is present and non-empty.
            if (orderDetail.ContainsKey("shop_shop_id") && orderDetail["shop_shop_id"].ToString() != string.Empty)
            {
                standerData["userid"] = orderDetail["shop_shop_id"].ToString();
            }

            return standerData;
        }

        /// <summary>
        /// 自定义区域数据
        /// </summary>
        private Dictionary<string, object> GetCustomData(PrintData order)
        {
            var data = new Dictionary<string, object>();
            var goodsListData = new List<object>();

            var customField = customFields;
            //返回只包含打印模板url的数据
            if (customField.IsNullOrEmpty())
            {
                return new Dictionary<string, object>() {
                        {"templateURL", customURL},
                        {"data",data }
                };
            }

            //自定义字段额外处理
            //TradeFields
            order.Order["printer_name"] = GetPrinterId() > 0 ? Session.Transform("employee_name", GetPrinterId()) : Session.Username();

            // Each trade field name becomes a key in data holding the value DataHandle derives
            // from the order, so the printer_name written into the order just above is available
            // like any other order value.
            customTradeFields.ForEach((field) =>
            {
                data[field] = DataHandle(field, order.Order);
            });

            string goodsLine = string.Empty;
            // Goods are added only when has_orders is true and a goods_orders table exists;
            // goods_line is filled through ref by GetGoodsCustomData and stays an empty string
            // otherwise.
            var hasGoods = order.Order.ContainsKey("has_orders") && ((Dictionary<string, object>)order.Order)["has_orders"].ToBool();
            if (hasGoods && order.Tables.ContainsKey("goods_orders"))
            {
                var icautomGoodsDetail = new Dictionary<string, object>();
                goodsListData = GetGoodsCustomData(order.Tables["goods_orders"], ref goodsLine);
                if (!goodsListData.IsNullOrEmpty())
                {
                    icautomGoodsDetail["detail"] = goodsListData;
                    data["goods"] = icautomGoodsDetail;
                }

            }
            data["goods_line"] = goodsLine;

            var customdata = new Dictionary<string, object>() {
                        {"templateURL", customURL},
                        {"data",data }
                };
            return customdata;
        }

        /// <summary>
        /// 处理发货方信息
        /// </summary>
        private Dictionary<string, object> GetSenderInfo(Dictionary<string, object> sender, Dictionary<string, object> orderDetail)
        {
            // owner_id and warehouse_id must be present; both settings are read for that warehouse
            // and owner, default to 0 when unset, and are cast straight to the sender enums.
            // Contact is written before address into the same dictionary, which is returned.
            int ownerId = orderDetail["owner_id"].ToInteger();
            int warehouseId = orderDetail["warehouse_id"].ToInteger();
            int senderType = Model.Cache.Config.Get("pdd_logistics_use_sender_type", 0, warehouseId, ownerId);
            int senderAddressType = Model.Cache.Config.Get("pdd_logistics_use_sender_address_type", 0, warehouseId, ownerId);

            DealSenderInfo((SenderType)senderType, ref sender, orderDetail);
            DealSenderAddressInfo((SenderAddressType)senderAddressType, ref sender, orderDetail);
            return sender;
        }
    }
}
