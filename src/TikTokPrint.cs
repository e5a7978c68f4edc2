using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;


namespace RaldeRix.Control
{
    public class TikTokPrint : CloudPrint
    {
        // 抖音打印组件 websocket 的 url
        public const string socketUrl = "ws://127.0.0.1:13888";

        /// <summary>
        /// APP_KEY and APP_SECRET feed both the request parameters and the signature, so both must
        /// change together.
        /// </summary>
        private const string APP_KEY = "YOUR_APP_KEY";
        private const string APP_SECRET = "YOUR_APP_SECRET";

        public const string printExceptionMsg = "使用组件失败，请检查抖音打印组件是否正常开启";
        /// <summary>
        /// Tokens are cached per authorize id for one print job only; GetPrintData clears the cache
        /// each time.
        /// </summary>
        private Dictionary<int, string> accessTokenOnceCache = new Dictionary<int, string>();

        /// <summary>
        /// Static, so every TikTokPrint instance shares one connection to the local component.
        /// </summary>
        protected static WebSocketUtil websocket = new WebSocketUtil(WebSocketUtil.WebSocketRequestType.CLOUD_PRINT_COMPONENT, socketUrl);

        public TikTokPrint() : base()
        {
        }

        public override Dictionary<string, object> GetLogisticsTemplateAndPrinter(int logisticsId)
        {
            var info = new Dictionary<string, object>() {
                {"template", Model.LDB.Cfg.Get("tiktok_print_temp_logistics_" + logisticsId, 0) },
                {"printer", Model.LDB.Cfg.Get("tiktok_print_printer_logistics_" + logisticsId, string.Empty) }
            };
            return info;
        }

        public override string GetPrintData(List<PrintData> orders, CloudPrintTemplate doc, string printer, string title, bool preview = false)
        {
            // Clears the token cache first so each job reads current session keys from the
            // database.
            accessTokenOnceCache = new Dictionary<int, string>();
            GetPrintTemplateInfo(doc);
            taskId = GetTaskId(title);
            var docData = GetOrdersData(orders);

            var task = new Dictionary<string, object>() {
                {"taskID", taskId},
                {"printer", printer},
                {"documents", docData},
            };

            var data = new Dictionary<string, object>() {
                {"cmd", "print"},
                {"requestID", taskId},
                {"version", "1.0"},
                {"task", task }
            };

            string jsonData = CommonUtil.JSON.Stringify(data);
            return jsonData;
        }

        public override void Print(List<PrintData> orders, CloudPrintTemplate doc, string printer, string title = "")
        {
            string jsonData = GetPrintData(orders, doc, printer, title);
            websocket.SendMessage(jsonData, printExceptionMsg);

            orders.ForEach((order) =>
            {
                // Logs each order with print method 5, the same key PrintFactory uses for this
                // component.
                LocalLog.LogPrintOrder(order, 5);
            });
        }

        private List<object> GetOrdersData(List<PrintData> orders)
        {
            var docData = new List<object>();
            // These dictionaries are declared outside the loop, so when a template URL is empty an
            // order reuses the previous order's data, or stays empty for the first order.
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
        /// Builds the query string for logistics.getShopKey, which is placed in the params field of
        /// each order's standard data.
        /// </summary>
        private string GetParams(int logisticsId)
        {
            // The timestamp is taken once here, so the signature and the query string carry the
            // same value.
            string timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            var paramsDic = new Dictionary<string, object>();
            paramsDic["access_token"] = GetAccessToken(logisticsId);
            paramsDic["app_key"] = APP_KEY;
            paramsDic["method"] = "logistics.getShopKey";
            paramsDic["param_json"] = "{}";
            paramsDic["sign_method"] = "md5";
            paramsDic["v"] = 2;
            paramsDic["timestamp"] = timestamp;

            // The signature covers app_key, method, param_json, timestamp and v, but not
            // access_token or sign_method.
            string sign = GetSign(paramsDic);

            string jsonParam = "access_token=" + paramsDic["access_token"].ToString() + "&app_key=" + paramsDic["app_key"].ToString()
                + "&method=" + paramsDic["method"].ToString() + "&param_json=" + paramsDic["param_json"].ToString() + "&timestamp=" + paramsDic["timestamp"].ToString()
                + "&v=" + paramsDic["v"].ToString() + "&sign=" + sign + "&sign_method=" + paramsDic["sign_method"].ToString();

            return jsonParam;
        }

        /// <summary>
        /// Finds the authorize id from the logistics setting, then caches that authorization's
        /// session key for the rest of the job.
        /// </summary>
        private string GetAccessToken(int logisticsId)
        {
            string authorizeInfoStr = Model.Cache.GetItem("cfg_logistics_get2.authorize_info", logisticsId, null);
            // A missing or undecodable authorize_info fails here, before the try block, so the
            // shop-authorization alert is not shown for it.
            var authorizeInfo = (Dictionary<string, object>)JSON.Decode(authorizeInfoStr);
            int authorizeId = authorizeInfo["authorize_id"].ToInteger();

            try
            {
                if (!this.accessTokenOnceCache.ContainsKey(authorizeId))
                {

                    var auth = DB.Row("cfg_logistics_authorize_id", authorizeId);
                    string accessToken = auth["session_key"].ToString();
                    this.accessTokenOnceCache[authorizeId] = accessToken;
                }
                return this.accessTokenOnceCache[authorizeId];
            }
            catch
            {
                throw new AlertException("该物流缺少店铺授权信息");
            }
        }

        private string GetSign(Dictionary<string, object> paramsDic)
        {
            // Parameter names and values are joined in alphabetical order of name with no
            // separators, wrapped in the secret at both ends, then hashed with MD5.
            string sign1 = APP_SECRET + "app_key" + paramsDic["app_key"].ToString() + "method" + paramsDic["method"].ToString() + "param_json" + paramsDic["param_json"].ToString() + "timestamp" + paramsDic["timestamp"].ToString() + "v" + paramsDic["v"].ToString() + APP_SECRET;
            string sign2 = sign1.MD5String();
            return sign2;
        }
        /// <summary>
        /// Every order is sent as encrypted; when encryptedData or signature is missing, an empty
        /// string is sent in its place.
        /// </summary>
        private Dictionary<string, object> GetStanderData(PrintData order)
        {
            var standerData = new Dictionary<string, object>();

            var orderDetail = (Dictionary<string, object>)order.Order;
            var addData = new Dictionary<string, object>();
            var data = new Dictionary<string, object>();

            int logisticsId = orderDetail["logistics_id"].ToInteger();
            // Each order triggers its own signed parameter string, each with a fresh timestamp.
            standerData["params"] = GetParams(logisticsId);

            standerData["encryptedData"] = orderDetail.ContainsKey("encryptedData") ? orderDetail["encryptedData"].ToString() : string.Empty;
            standerData["signature"] = orderDetail.ContainsKey("signature") ? orderDetail["signature"].ToString() : string.Empty;
            // The sender goes under senderInfo here, whereas PddPrint uses sender.
            addData["senderInfo"] = GetSenderInfo(data, orderDetail); //发件人信息

            standerData["addData"] = addData;

            standerData["templateURL"] = templateURL;

            return standerData;
        }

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

            customTradeFields.ForEach((field) =>
            {
                data[field] = DataHandle(field, order.Order);
            });

            string goodsLine = string.Empty;
            // Goods lines are sent only when has_orders is true and a goods_orders table is
            // present; goods_line is always set, empty otherwise.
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
                    { "templateURL", customURL},
                    { "data",data }
            };
            return customdata;
        }

        /// <summary>
        /// 处理发货方信息
        /// </summary>
        private Dictionary<string, object> GetSenderInfo(Dictionary<string, object> sender, Dictionary<string, object> orderDetail)
        {
            int ownerId = orderDetail["owner_id"].ToInteger();
            int warehouseId = orderDetail["warehouse_id"].ToInteger();
            int senderType = Model.Cache.Config.Get("tiktok_logistics_use_sender_type", 0, warehouseId, ownerId);
            int senderAddressType = Model.Cache.Config.Get("tiktok_logistics_use_sender_address_type", 0, warehouseId, ownerId);

            DealSenderInfo((SenderType)senderType, ref sender, orderDetail);
            DealSenderAddressInfo((SenderAddressType)senderAddressType, ref sender, orderDetail);
            return sender;
        }

        /// <summary>
        /// Overrides the shared version to send contact details under a contact node; an unknown
        /// sender type leaves contact empty.
        /// </summary>
        protected override void DealSenderInfo(SenderType senderType, ref Dictionary<string, object> sender, Dictionary<string, object> orderDetail)
        {
            var contact = new Dictionary<string, object>();
            if (senderType == SenderType.SHOP)
            {
                contact["mobile"] = orderDetail.ContainsKey("shop_mobile") ? orderDetail["shop_mobile"] : string.Empty;
                contact["name"] = orderDetail.ContainsKey("shop_contact") ? orderDetail["shop_contact"] : string.Empty;
                contact["phone"] = orderDetail.ContainsKey("shop_telno") ? orderDetail["shop_telno"] : string.Empty;
            }
            else if (senderType == SenderType.LOGISTICS)
            {
                // Logistics contact details come from the cached logistics settings, not from the
                // order.
                contact["mobile"] = Model.Cache.GetItem("cfg_logistics_get2.mobile", orderDetail["logistics_id"].ToInteger(), null);
                contact["name"] = Model.Cache.GetItem("cfg_logistics_get2.contact", orderDetail["logistics_id"].ToInteger(), null);
                contact["phone"] = Model.Cache.GetItem("cfg_logistics_get2.telno", orderDetail["logistics_id"].ToInteger(), null);
            }
            else if (senderType == SenderType.WAREHOUSE)
            {
                contact["mobile"] = orderDetail.ContainsKey("warehouse_mobile") ? orderDetail["warehouse_mobile"] : string.Empty;
                contact["name"] = orderDetail.ContainsKey("warehouse_contact") ? orderDetail["warehouse_contact"] : string.Empty;
                contact["phone"] = orderDetail.ContainsKey("warehouse_telno") ? orderDetail["warehouse_telno"] : string.Empty;
            }
            else if (senderType == SenderType.OWNER)
            {
                contact["mobile"] = orderDetail.ContainsKey("owner_mobile") ? orderDetail["owner_mobile"] : string.Empty;
                contact["name"] = orderDetail.ContainsKey("owner_contact") ? orderDetail["owner_contact"] : string.Empty;
                contact["phone"] = orderDetail.ContainsKey("owner_telno") ? orderDetail["owner_telno"] : string.Empty;
            }
            sender["contact"] = contact;
        }

        /// <summary>
        /// An unknown address type adds no address node at all.
        /// </summary>
        protected override void DealSenderAddressInfo(SenderAddressType senderAddressType, ref Dictionary<string, object> sender, Dictionary<string, object> orderDetail)
        {
            if (senderAddressType == SenderAddressType.SHOP)
            {
                sender["address"] = new Dictionary<string, object>()
                {
                    ["provinceName"] = orderDetail.ContainsKey("shop_province") ? Session.Transform("province", (int)orderDetail["shop_province"]) : string.Empty,
                    ["cityName"] = orderDetail.ContainsKey("shop_city") ? Session.Transform("city", (int)orderDetail["shop_city"]) : string.Empty,
                    ["districtName"] = orderDetail.ContainsKey("shop_district") ? Session.Transform("district", (int)orderDetail["shop_district"]) : string.Empty,
                    ["detailAddress"] = orderDetail.ContainsKey("shop_address") ? orderDetail["shop_address"] : string.Empty
                };
            }
            else if (senderAddressType == SenderAddressType.LOGISTICS)
            {
                sender["address"] = new Dictionary<string, object>()
                {
                    { "provinceName", Model.Cache.GetItem("cfg_logistics_get2.province", orderDetail["logistics_id"].ToInteger(), null) },
                    { "cityName", Model.Cache.GetItem("cfg_logistics_get2.city", orderDetail["logistics_id"].ToInteger(), null) },
                    { "districtName", Model.Cache.GetItem("cfg_logistics_get2.district", orderDetail["logistics_id"].ToInteger(), null) },
                    { "detailAddress", Model.Cache.GetItem("cfg_logistics_get2.address", orderDetail["logistics_id"].ToInteger(), null) }
                };
            }
            else if (senderAddressType == SenderAddressType.WAREHOUSE)
            {
                // Warehouse and owner region values are passed through from the order as they are,
                // without name lookup.
                sender["address"] = new Dictionary<string, object>()
                {
                    { "provinceName", orderDetail.ContainsKey("warehouse_province") ? orderDetail["warehouse_province"] : string.Empty },
                    { "cityName", orderDetail.ContainsKey("warehouse_city") ? orderDetail["warehouse_city"] : string.Empty },
                    { "districtName", orderDetail.ContainsKey("warehouse_district") ? orderDetail["warehouse_district"] : string.Empty },
                    { "detailAddress", orderDetail.ContainsKey("warehouse_address") ? orderDetail["warehouse_address"] : string.Empty }
                };
            }
            else if (senderAddressType == SenderAddressType.OWNER)
            {
                sender["address"] = new Dictionary<string, object>()
                {
                    { "provinceName", orderDetail.ContainsKey("owner_province") ? orderDetail["owner_province"] : string.Empty },
                    { "cityName", orderDetail.ContainsKey("owner_city") ? orderDetail["owner_city"] : string.Empty },
                    { "districtName", orderDetail.ContainsKey("owner_district") ? orderDetail["owner_district"] : string.Empty },
                    { "detailAddress", orderDetail.ContainsKey("owner_address") ? orderDetail["owner_address"] : string.Empty }
                };
            }
        }

        //处理组件回执信息 返回前端弹框需要的信息
        public override string dealReceiveMsgFromComponent(string data)
        {
            // Returns null when there is nothing to show, or a message to show to the user.
            var result = (IDictionary<string, object>)CommonUtil.JSON.Decode(data);
            string msg = string.Empty;
            string cmd = (string)result.GetValue("cmd", string.Empty);
            switch (cmd)
            {
                case "print":
                    {
                        string printStatus = (string)result.GetValue("status", string.Empty);
                        // A print reply with no status is treated the same as success.
                        if (printStatus == null || printStatus == "success")
                        {
                            msg = null;
                        }
                        else
                        {
                            msg = (string)result.GetValue("msg", "打印组件交互错误");
                        }
                        break;
                    }
                case "notifyPrintResult":
                    {
                        // A missing taskStatus counts as printed, so only an explicit failed
                        // status produces a message.
                        string status = (string)result.GetValue("taskStatus", "printed");
                        switch (status)
                        {
                            case "failed":
                                {
                                    msg = "抖音打印组件提示打印失败，请在抖音打印组件中查看具体原因。";
                                    break;
                                }
                            default:
                                break;
                        }
                        break;
                    }
            }


            return msg;
        }

    }
}
