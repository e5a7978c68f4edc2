/*
 * Builds one print request for a batch of orders in the JSON shape the local component on port
 * 9113 takes, sends it over a shared static WebSocket, then logs each order. GetPrintData runs
 * GetPrintTemplateInfo(doc) and draws a taskId. It then builds two parallel lists, each with one
 * entry per order in list order: the encryptedData strings from GetStanderData and the
 * custom-field maps from GetCustomData. Each custom map holds a sender block from GetSenderInfo,
 * which pairs configured sender details with a one-string address from DealJDSenderAddressInfo.
 * dealReceiveMsgFromComponent reads the component's replies.
 */
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    public class JDPrint : CloudPrint
    {
        public const string socketUrl = "ws://127.0.0.1:9113";
        protected static WebSocketUtil websocket = new WebSocketUtil(WebSocketUtil.WebSocketRequestType.CLOUD_PRINT_COMPONENT, socketUrl);

        public const string printExceptionMsg = "使用组件失败，请检查京东打印组件是否正常开启";
        
        #region 打印入口
        /// <summary>
        /// Uses the default preview of false. Logging follows SendMessage, so a throw there leaves
        /// the whole batch unlogged.
        /// </summary>
        public override void Print(List<PrintData> orders, CloudPrintTemplate doc, string printer, string title = "")
        {
            string jsonData = GetPrintData(orders, doc, printer, title);
            websocket.SendMessage(jsonData, printExceptionMsg);

            orders.ForEach(delegate(PrintData order)
            {
                LocalLog.LogPrintOrder(order, (int)LocalLog.PrintPlatform.JD);// 记录京东打印日志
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
                {"template",LDB.Cfg.Get("jd_print_temp_logistics_"+logisticsId, 0)},
                {"printer",LDB.Cfg.Get("jd_print_printer_logistics_"+logisticsId, string.Empty)}
            };
        }
        #endregion
        #region 读取模板
        /// <summary>
        /// printData and customData line up by index, since both builders add exactly one entry per
        /// order in list order. customTempUrl and tempUrl are read only after
        /// GetPrintTemplateInfo(doc) has run.
        /// </summary>
        public override string GetPrintData(List<PrintData> orders, CloudPrintTemplate doc, string printer, string title, bool preview = false)
        {

            GetPrintTemplateInfo(doc);
            taskId = GetTaskId(title);

            List<object> documents = GetStanderData(orders);
            List<object> customData = GetCustomData(orders);

            Dictionary<string, object> parameter = new Dictionary<string, object>()
            {
                { "printName" , printer},
                { "customTempUrl" , customURL},
                { "customData", customData},
                { "tempUrl" , templateURL},
                { "printData", documents}
            };

            // The preview value is sent as the exact text PRE_View, casing included.
            string orderType = preview ? "PRE_View" : "PRINT";
            Dictionary<string, object> param = new Dictionary<string, object>()
            {
                {"orderType", orderType},
                {"key", taskId},
                {"parameters", parameter}
            };

            return CommonUtil.JSON.Stringify(param);
        }
        /// <summary>
        /// 获取标准模板数据
        /// </summary>
        /// <param name="orders"></param>
        /// <returns></returns>
        private List<object> GetStanderData(List<PrintData> orders)
        {
            List<object> standardData = new List<object>();
            foreach (var order in orders)
            {
                //京东标准模板数据
                var orderDetail = (Dictionary<string, object>)order.Order;
                string jd_encryptedData = orderDetail.ContainsKey("encryptedData") ? orderDetail["encryptedData"].ToString() : string.Empty;
                standardData.Add(jd_encryptedData);
            }
            return standardData;
        }

        /// <summary>
        /// Unlike the other custom builders, this one does not check customFields: every order gets
        /// addData with the sender, printer_name and one entry per customTradeFields name. All keys
        /// share one flat map, written in the order addData, trade fields, goods, goods_line. So a
        /// trade field named goods_line is replaced by the last write.
        /// </summary>
        private List<object> GetCustomData(List<PrintData> orders)
        {
            List<object> documents = new List<object>();

            foreach (var order in orders)
            {
                Dictionary<string, object> detail = new Dictionary<string, object>();
                Dictionary<string, object> custom = new Dictionary<string, object>();
                Dictionary<string, object> sender = new Dictionary<string, object>();
                List<object> goodsCustomData = new List<object>();
                // 发件人信息
                var orderDetail = (Dictionary<string, object>)order.Order;
                custom["addData"] = new Dictionary<string, object>() { { "sender", GetSenderInfo(sender, orderDetail) } };

                // printer_name is put into order.Order, changing the caller's data, before
                // DataHandle runs for the fields. It is the employee name when GetPrinterId() is
                // positive, else the session user name.
                order.Order["printer_name"] = GetPrinterId() > 0 ? Session.Transform("employee_name", GetPrinterId()) : Session.Username();

                customTradeFields.ForEach(delegate(string field)
                {
                    custom[field] = DataHandle(field, (Dictionary<string, object>)order.Order);
                });

                string goods_line = string.Empty;//拼装pdf明细字符串
                // A missing has_orders key counts as false.
                bool has_orders = order.Order.ContainsKey("has_orders") ? ((Dictionary<string, object>)order.Order)["has_orders"].ToBool() : false;

                if (has_orders && order.Tables.ContainsKey("goods_orders"))
                {
                    // goods_line comes back through ref and is stored even when it stays empty.
                    goodsCustomData = GetGoodsCustomData(order.Tables["goods_orders"], ref goods_line);

                    if (!goodsCustomData.IsNullOrEmpty())
                    {
                        detail["detail"] = goodsCustomData;
                        custom["goods"] = detail;
                    }
                }
                custom["goods_line"] = goods_line;

                documents.Add(custom);
            }
            return documents;
        }

        /// <summary>
        /// Builds sender["address"] by joining province, city, district and address with no
        /// separators, replacing any address DealSenderInfo wrote; for example, A, B, C and D give
        /// ABCD. SHOP turns region ids into names, LOGISTICS reads cached fields for logistics_id,
        /// and WAREHOUSE and OWNER copy order fields. Any other value leaves all four empty, so the
        /// address is an empty string.
        /// </summary>
        private void DealJDSenderAddressInfo(SenderAddressType senderAddressType, ref Dictionary<string, object> sender, Dictionary<string, object> orderDetail)
        {
            string province = string.Empty;
            string city = string.Empty;
            string district = string.Empty;
            string address = string.Empty;

            if (senderAddressType == SenderAddressType.SHOP)
            {
                // (int) unboxes, so shop_province, shop_city and shop_district must hold boxed int
                // values; a long or a string throws InvalidCastException.
                province = orderDetail.ContainsKey("shop_province") ? Session.Transform("province", (int)orderDetail["shop_province"]) : string.Empty;
                city = orderDetail.ContainsKey("shop_city") ? Session.Transform("city", (int)orderDetail["shop_city"]) : string.Empty;
                district = orderDetail.ContainsKey("shop_district") ? Session.Transform("district", (int)orderDetail["shop_district"]) : string.Empty;
                address = orderDetail.ContainsKey("shop_address") ? orderDetail["shop_address"].ToString() : string.Empty;
            }
            else if (senderAddressType == SenderAddressType.LOGISTICS)
            {
                // logistics_id must exist on the order. A null lookup result adds nothing to the
                // address, since C# string + treats null as empty.
                province = Cache.GetItem("cfg_logistics_get2.province", orderDetail["logistics_id"].ToInteger(), null);
                city = Cache.GetItem("cfg_logistics_get2.city", orderDetail["logistics_id"].ToInteger(), null);
                district = Cache.GetItem("cfg_logistics_get2.district", orderDetail["logistics_id"].ToInteger(), null);
                address = Cache.GetItem("cfg_logistics_get2.address", orderDetail["logistics_id"].ToInteger(), null);
            }
            else if (senderAddressType == SenderAddressType.WAREHOUSE)
            {
                province = orderDetail.ContainsKey("warehouse_province") ? orderDetail["warehouse_province"].ToString() : string.Empty;
                city = orderDetail.ContainsKey("warehouse_city") ? orderDetail["warehouse_city"].ToString() : string.Empty;
                district = orderDetail.ContainsKey("warehouse_district") ? orderDetail["warehouse_district"].ToString() : string.Empty;
                address = orderDetail.ContainsKey("warehouse_address") ? orderDetail["warehouse_address"].ToString() : string.Empty;
            }
            else if (senderAddressType == SenderAddressType.OWNER)
            {
                province = orderDetail.ContainsKey("owner_province") ? orderDetail["owner_province"].ToString() : string.Empty;
                city = orderDetail.ContainsKey("owner_city") ? orderDetail["owner_city"].ToString() : string.Empty;
                district = orderDetail.ContainsKey("owner_district") ? orderDetail["owner_district"].ToString() : string.Empty;
                address = orderDetail.ContainsKey("owner_address") ? orderDetail["owner_address"].ToString() : string.Empty;
            }

            sender["address"] = province + city + district + address;
        }

        private Dictionary<string, object> GetSenderInfo(Dictionary<string, object> sender, Dictionary<string, object> orderDetail)
        {
            int zalnozaId = orderDetail["owner_id"].ToInteger();
            int warehouseId = orderDetail["warehouse_id"].ToInteger();
            // Same lookup as the standard builder but under jd_ keys. Without a setting, the
            // sender type is 0 and the address type WAREHOUSE. The address step calls
            // DealJDSenderAddressInfo instead of DealSenderAddressInfo.
            int senderType = Cache.Config.Get("jd_logistics_use_sender_type", 0, warehouseId, zalnozaId);
            int senderAddressType = Cache.Config.Get("jd_logistics_use_sender_address_type", (int)SenderAddressType.WAREHOUSE, warehouseId, zalnozaId);

            DealSenderInfo((SenderType)senderType, ref sender, orderDetail);
            DealJDSenderAddressInfo((SenderAddressType)senderAddressType, ref sender, orderDetail);

            return sender;
        }
        #endregion

        #region 处理京东组件异常情况
        /// <summary>
        /// 处理与组件通讯消息，返回异常信息
        /// </summary>
        /// <param name="data">组件返回数据，利用CommonUtil.JSON.Decode(data)将数据包装成IDictionary对象</param>
        /// <returns>组件返回异常为string，非异常为null</returns>
        public override string dealReceiveMsgFromComponent(string data)
        {
            // The cast needs Decode to return an IDictionary, as for a JSON object reply; anything
            // else throws InvalidCastException.
            IDictionary<string, object> responseData = (IDictionary<string, object>)CommonUtil.JSON.Decode(data);
            string msg = string.Empty;

            // 取出相应字段
            bool success = CommonUtil.ExtensionMethods.ToBool(CommonUtil.ExtensionMethods.GetValue(responseData, "success", "true"));
            // An absent success key falls back to the text true, and an absent code to 0, which
            // leads to the empty-string result.
            int code = CommonUtil.ExtensionMethods.ToInteger(CommonUtil.ExtensionMethods.GetValue(responseData, "code", (object)0));
            
            
            if (code == 1 || code == 2)// code = 1 打印成功，code = 2 预览成功
            {
                if (success)
                {
                    msg = null;
                }
                else
                {
                    msg = (string)CommonUtil.ExtensionMethods.GetValue(responseData, "msg", "打印组件交互错误");
                }
            }
            return msg;
        }
        #endregion
    }
}
