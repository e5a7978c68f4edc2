/*
 * Holds the shared logic for cloud waybill printing and routes each logistics company to one of
 * five platform print paths. The static predicates read a global switch, the company's cached bill
 * type and a per-category flag. The routing helpers turn the first matching predicate into a print
 * method number, cache key prefix or template type code. Subclasses implement the three abstract
 * members and can use the protected helpers to load a template's URLs and custom field lists,
 * format goods rows and field values, fill sender dictionaries and build task ids. A template
 * cache and a one-shot printer id are static, so every instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control {
    /// <summary>
    /// Instance state starts as empty lists from initParam and is then overwritten by
    /// GetPrintTemplateInfo. Subclasses must supply the template/printer lookup, Print and
    /// GetPrintData.
    /// </summary>
    public abstract class CloudPrint {
        /// <summary>
        /// 发送者类型
        /// </summary>
        public enum SenderType {
            /// <summary>
            /// 仓库信息
            /// </summary>
            WAREHOUSE,
            /// <summary>
            /// 店铺信息
            /// </summary>
            SHOP,
            /// <summary>
            /// 物流公司信息
            /// </summary>
            LOGISTICS,
            /// <summary>
            /// 卖家信息
            /// </summary>
            OWNER,
        }

        /// <summary>
        /// 地址类型
        /// </summary>
        public enum SenderAddressType {

            /// <summary>
            /// 仓库地址信息
            /// </summary>
            WAREHOUSE,
            /// <summary>
            /// 店铺地址信息
            /// </summary>
            SHOP,
            /// <summary>
            /// 物流公司地址信息
            /// </summary>
            LOGISTICS,
            /// <summary>
            /// 卖家地址信息
            /// </summary>
            OWNER,
        }

        /// <summary>
        /// 存储云打印面单模板到CloudPrintTemplates
        /// </summary>
        private static Dictionary<string, object> CloudPrintTemplates = new Dictionary<string, object>();
        /// <summary>
        /// socket交互的接口地址
        /// </summary>
        protected string customURL = string.Empty;
        /// <summary>
        /// 云打印面单模板URL
        /// </summary>
        protected string templateURL = string.Empty;
        /// <summary>
        /// 云打印面单模板
        /// </summary>
        protected CloudPrintTemplate doc;
        /// <summary>
        /// 是否仅预览操作
        /// </summary>
        protected bool preview = true;

        /// <summary>
        /// 自定义字段
        /// </summary>
        protected List<object> customFields;
        /// <summary>
        /// 自定义订单字段
        /// </summary>
        protected List<string> customTradeFields;
        /// <summary>
        /// 自定义商品字段
        /// </summary>
        protected List<string> customGoodsFields;
        /// <summary>
        /// 订单数据
        /// </summary>
        protected List<PrintData> orders;
        /// <summary>
        /// 打印任务id
        /// </summary>
        protected string taskId;
        /// <summary>
        /// 打印机
        /// </summary>
        protected string printer;

        /// <summary>
        /// 商品数量字段
        /// </summary>
        private List<string> goodsNumFieldsMap;
        /// <summary>
        /// 打印任务seq
        /// </summary>
        private int printSeq;
        /// <summary>
        /// 初始化对象的属性
        /// </summary>
        public CloudPrint() {
            // Calling initParam here means the list fields are never null on a new instance.
            // GetGoodsCustomData calls customGoodsFields.ForEach, which would throw on null.
            initParam();
        }

        /// <summary>
        /// 初始化对象的属性
        /// </summary>
        protected void initParam() {
            // Field names whose values DataHandle treats as quantities and formats as decimals
            // with the configured number of places.
            goodsNumFieldsMap = new List<string> { "goods_count", "good_type_count", "num" };
            //自定义字段
            customFields = new List<object>();
            customTradeFields = new List<string>();
            customGoodsFields = new List<string>();
            //订单数据
            orders = new List<PrintData>();
        }

        /// <summary>
        /// 提取云打印面单模板的自定义信息
        /// </summary>
        /// <param name="doc">云打印面单模板信息</param>
        protected void GetPrintTemplateInfo(CloudPrintTemplate doc) {
            // A null template is rejected before any field is changed, so the instance keeps its
            // earlier state.
            if (doc == null) {
                throw new AlertException("无效的打印模板");
            }

            // The template and both URLs are always replaced. A custom field list is replaced only
            // when the template's list is non-empty, so an empty list keeps whatever an earlier
            // call or initParam left.
            this.doc = doc;
            templateURL = doc.UserStdTemplateUrl;
            customURL = doc.UserStdTemplateCustomUrl;

            //提取自定义项目占位符
            if (!ListUtils.IsNullOrEmpty(doc.CustomFields)) {
                // The cast requires CustomFields to actually hold a List<object>; any other
                // runtime type throws InvalidCastException.
                customFields = (List<object>)doc.CustomFields;
            }
            if (!ListUtils.IsNullOrEmpty(doc.CustomTradeFields)) {
                customTradeFields = doc.CustomTradeFields;
            }
            if (!ListUtils.IsNullOrEmpty(doc.CustomGoodsFields)) {
                customGoodsFields = doc.CustomGoodsFields;
            }
        }

        /// <summary>
        /// 设置打印机id
        /// </summary>
        /// <param name="id"></param>
        public static void SetPrinterId(int id)
        {
            // Stored in a static field, so the value is shared by every instance and read back
            // once by GetPrinterId.
            printerId = id;
        }
        /// <summary>
        /// 获取打印机id
        /// </summary>
        public static int GetPrinterId()
        {
            // Works as a one-shot read. After SetPrinterId(7), the first GetPrinterId returns 7
            // and resets the field to 0, and a second call returns 0. A zero or negative stored
            // value returns 0 and is left unchanged.
            if (printerId > 0)
            {
                int result = printerId;
                printerId = 0;
                return result;
            }
            return 0;
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~CloudPrint() {
            // Only instance fields are cleared; the static template cache and printerId are not
            // touched by finalization.
            doc = null;
            customURL = null;
            templateURL = null;
            customFields = null;
            customTradeFields = null;
            customGoodsFields = null;
            orders = null;
            taskId = null;
            printer = null;
            preview = true;
            printSeq = 0;
        }

        /// <summary>
        /// 获取打印任务id
        /// </summary>
        /// <param name="pTitle">打印标题</param>
        /// <returns>
        /// <para>任务id</para>
        /// </returns>
        protected string GetTaskId(string pTitle) {
            // The id is built as an optional title plus underscore, then the session timestamp,
            // then the sequence number. For example, title "A" gives "A_" + timestamp + seq, and
            // an empty title gives timestamp + seq.
            taskId = string.Empty;
            if (!string.IsNullOrEmpty(pTitle)) {
                taskId += pTitle;
                taskId += "_";
            }

            taskId += Session.Timestamp();
            // Up to 999 the counter is incremented, so it reaches 1000. At 1000 the test printSeq
            // > 999 yields 1000 - 999 = 1, so values cycle 1..1000 per instance. The number is
            // appended without padding, so its digit count varies.
            printSeq = printSeq > 999 ? printSeq - 999 : ++printSeq;
            taskId += printSeq;
            return taskId;
        }

        #region API方法

        /// <summary>
        /// 判断该物流是否使用了云打印
        /// </summary>
        /// <param name="logisticsId">物流公司ID</param>
        /// <returns>
        /// <para>true:是；false:否</para>
        /// </returns>
        public static bool IsCloudPrint(int logisticsId) {
            // Short-circuits on the first true check. The five predicates accept disjoint bill
            // types (2 or 9, 4, 8, 3 or 1, 10), so for one set of cached values at most one can be
            // true.
            return IsCaiNiaoPrint(logisticsId)
                || IsPddPrint(logisticsId)
                || IsYunjiPrint(logisticsId)
                || IsJDPrint(logisticsId)
                || IsTikTokPrint(logisticsId)
                ;
        }

        /// <summary>
        /// 判断该物流是否使用了菜鸟打印
        /// </summary>
        /// <param name="logisticsId">物流公司ID</param>
        /// <returns>
        /// <para>true:是；false:否</para>
        /// </returns>
        public static bool IsCaiNiaoPrint(int logisticsId) {
            //是否开启使用菜鸟打印
            var isUseCaiNiao = Cache.Config.Get("yz_logistics_use_cainiao_print", false);
            //是否已设置是使用远程打印
            int type = (Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId) as string).ToInteger();
            //是否已设置是使用远程打印
            int cat = (Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId) as string).ToInteger();
            // The category read from the company's logistics setting is the key into the
            // per-category flag table. All five predicates use this same three-part lookup.
            bool iscn = (Cache.GetItem("dict_logistics_get2.is_cainiao_print", cat) as string).ToBool();

            // Cainiao requires the global switch, bill type 2 or 9, and the category flag all to
            // hold.
            return (isUseCaiNiao && (type == 2 || type == 9) && iscn);
        }

        /// <summary>
        /// 判断该物流是否使用了拼多多打印
        /// </summary>
        /// <param name="logisticsId">物流公司ID</param>
        /// <returns>
        /// <para>true:是；false:否</para>
        /// </returns>
        public static bool IsPddPrint(int logisticsId) {
            //是否开启使用拼多多打印
            var isUsePdd = Cache.Config.Get("pdd_logistics_use_pdd_print", false);
            //是否已设置是使用远程打印
            int type = (Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId) as string).ToInteger();
            //是否已设置是使用远程打印
            int cat = (Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId) as string).ToInteger();
            // PDD requires the switch, bill type 4 and the category flag.
            bool ispdd = (Cache.GetItem("dict_logistics_get2.is_pdd_print", cat) as string).ToBool();

            return (isUsePdd && type == 4 && ispdd);
        }

        /// <summary>
        /// 判断该物流是否使用了云集打印
        /// </summary>
        /// <param name="logisticsId">物流公司ID</param>
        /// <returns>
        /// <para>true:是；false:否</para>
        /// </returns>
        public static bool IsYunjiPrint(int logisticsId) {
            //是否开启使用云集打印
            var isUseYunji = Cache.Config.Get("yunji_logistics_use_yunji_print", false);
            //是否已设置是使用远程打印
            int type = (Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId) as string).ToInteger();
            //是否已设置是使用远程打印
            int cat = (Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId) as string).ToInteger();
            // Yunji requires the switch, bill type 8 and the category flag.
            bool isyunji = (Cache.GetItem("dict_logistics_get2.is_yunji_print", cat) as string).ToBool();
            return (isUseYunji && type == 8 && isyunji);
        }

        /// <summary>
        /// 判断该物流是否使用了京东打印
        /// </summary>
        /// <param name="logisticsId">物流公司ID</param>
        /// <returns>
        /// <para>true:是；false:否</para>
        /// </returns>
        public static bool IsJDPrint(int logisticsId) {
            //是否开启使用京东打印
            var isUseJD = Cache.Config.Get("jd_logistics_use_jd_print", false);
            //是否已设置是使用远程打印
            int type = (Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId) as string).ToInteger();
            //是否已设置是使用远程打印
            int cat = (Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId) as string).ToInteger();
            bool isJD = (Cache.GetItem("dict_logistics_get2.is_jd_print", cat) as string).ToBool();
            // Bill type 1 counts as JD only for categories in this list; bill type 3 counts for
            // any category.
            int[] cats = new[] {1280, 1283, 1288, 1311};
            // JD requires the switch and the category flag, plus either bill type 3, or bill type
            // 1 with a listed category.
            return (isUseJD && (type == 3 || (Array.IndexOf(cats, cat) != -1 && type == 1)) && isJD);
        }

        /// <summary>
        /// 判断该物流是否使用了抖音打印
        /// </summary>
        /// <param name="logisticsId">物流公司ID</param>
        /// <returns>
        /// <para>true:是；false:否</para>
        /// </returns>
        public static bool IsTikTokPrint(int logisticsId) {
            //是否开启使用抖音打印
            var isUseTikTok = Cache.Config.Get("tiktok_logistics_use_tiktok_print", false);
            //是否已设置是使用远程打印
            int type = (Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId) as string).ToInteger();
            //是否已设置是使用远程打印
            int cat = (Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId) as string).ToInteger();
            // TikTok requires the switch, bill type 10 and the category flag.
            bool isTikTok = (Cache.GetItem("dict_logistics_get2.is_tiktok_print", cat) as string).ToBool();
            return (isUseTikTok && type == 10 && isTikTok);
        }

        /// <summary>
        /// 获取保存的云打印面单模板的打印机
        /// </summary>
        /// <param name="logisticsId">物流公司ID</param>
        /// <returns>
        /// <para>Dictionary&lt;Status,Str&gt;</para>
        /// </returns>
        public abstract Dictionary<string, object> GetLogisticsTemplateAndPrinter(int logisticsId);

        /// <summary>
        /// 打印
        /// </summary>
        /// <param name="orders">打印数据</param>
        /// <param name="doc">云打印面单模板对象</param>
        /// <param name="printer">打印机</param>
        /// <param name="title">标题</param>
        public abstract void Print(List<PrintData> orders, CloudPrintTemplate doc, string printer, string title = "");

        /// <summary>
        /// 获取打印组件上传数据_统一数据
        /// </summary>
        /// <param name="orders">订单数据</param>
        /// <param name="doc">面单设计模板</param>
        /// <param name="printer">使用的打印机</param>
        /// <param name="title">打印标题</param>
        /// <param name="preview">是否仅预览</param>
        /// <returns>
        /// <para>打印传递信息</para>
        /// </returns>
        public abstract string GetPrintData(List<PrintData> orders, CloudPrintTemplate doc, string printer, string title, bool preview = false);

        #endregion

        #region protected函数

        /// <summary>
        /// 获取云打印面单模板信息，并存储在CloudPrintTemplates中
        /// </summary>
        /// <param name="pId">模板id</param>
        /// <param name="pPrinter"></param>
        public static CloudPrintTemplate GetCloudPrintTemplate(int pId, string pPrinter) {
            // The cache key joins template id and printer, so id 5 with printer "P1" gives
            // "5__P1". One template id can therefore have a separate entry per printer.
            string key = pId + "__" + pPrinter;
            // A hit returns the stored object without rebuilding. No code here removes entries, so
            // a template stays cached for the process lifetime, and a null result from
            // MakeCloudPrintTemplate is cached and returned too.
            if (CloudPrintTemplates.ContainsKey(key)) {
                return (CloudPrintTemplate)CloudPrintTemplates[key];
            }

            CloudPrintTemplates[key] = CloudPrintTemplate.MakeCloudPrintTemplate(pId);
            return (CloudPrintTemplate)CloudPrintTemplates[key];
        }

        /// <summary>
        /// 通过socket url获取打印方式
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static int GetPrintMethodBySocketUrl(string url) {
            // Maps a local websocket address to a method number in the same 1 to 5 range that
            // GetPrintMethod returns.
            switch (url) {
                case "ws://127.0.0.1:13528": return 1;
                case "ws://127.0.0.1:5000": return 2;
                case "ws://127.0.0.1:56322": return 3;
                case "ws://127.0.0.1:9113": return 4;
                case "ws://127.0.0.1:13888": return 5;
            }

            // Any unlisted address, including null, falls back to 1.
            return 1;
        }

        /// <summary>
        /// 通过物流ID获取打印方式
        /// </summary>
        /// <param name="logisticsId"></param>
        /// <returns></returns>
        public static int GetPrintMethod(int logisticsId) {

            // Each check repeats its config and cache reads. Since at most one predicate can
            // match, the order only affects how many lookups run.
            if (IsCaiNiaoPrint(logisticsId)) {
                return 1;
            }

            if (IsPddPrint(logisticsId)) {
                return 2;
            }

            if (IsYunjiPrint(logisticsId)) {
                return 3;
            }

            if (IsJDPrint(logisticsId)) {
                return 4;
            }

            if (IsTikTokPrint(logisticsId)) {
                return 5;
            }

            // The default matches the Cainiao result, so a return of 1 alone does not tell a
            // Cainiao company from a non-cloud one.
            return 1;
        }

        /// <summary>
        /// 通过物流ID获取打印模板的缓存key
        /// </summary>
        /// <param name="logisticsId">物流ID</param>
        /// <returns></returns>
        public static string GetPrintTemplateCacheKey(int logisticsId) {
            // Uses the same predicate order as GetPrintMethod, giving each platform its own prefix
            // so saved templates for different platforms do not collide.
            if (IsCaiNiaoPrint(logisticsId)) {
                return "cainiao_print_temp_logistics_";
            }
            if (IsPddPrint(logisticsId)) {
                return "pdd_print_temp_logistics_";
            }
            if (IsYunjiPrint(logisticsId)) {
                return "yunji_print_temp_logistics_";
            }
            if (IsJDPrint(logisticsId)) {
                return "jd_print_temp_logistics_";
            }
            if (IsTikTokPrint(logisticsId)) {
                return "tiktok_print_temp_logistics_";
            }
            // Prefix used for companies that match none of the cloud print checks.
            return "print_temp_logistics_";
        }

        /// <summary>
        /// 通过物流ID获取打印机的缓存key
        /// </summary>
        /// <param name="logisticsId">物流ID</param>
        /// <returns></returns>
        public static string GetPrinterCacheKey(int logisticsId) {
            // Same routing as the template key, but for the saved printer.
            if (IsCaiNiaoPrint(logisticsId)) {
                return "cainiao_print_printer_logistics_";
            }
            if (IsPddPrint(logisticsId)) {
                return "pdd_print_printer_logistics_";
            }
            if (IsYunjiPrint(logisticsId)) {
                return "yunji_print_printer_logistics_";
            }
            if (IsJDPrint(logisticsId)) {
                return "jd_print_printer_logistics_";
            }
            if (IsTikTokPrint(logisticsId)) {
                return "tiktok_print_printer_logistics_";
            }
            return "print_printer_logistics_";
        }

        /// <summary>
        /// 通过物流ID获取打印模板的类型
        /// </summary>
        /// <param name="logisticsId">物流ID</param>
        /// <param name="showGenLogistics">是否只显示物流模板</param>
        /// <returns></returns>
        public static int GetPrintTemplateType(int logisticsId, bool showGenLogistics = false) {
            // Codes are distinct powers of two from 16 to 512. Only Cainiao and the non-cloud
            // fallback honour showGenLogistics, choosing 16 when it is true and 32 otherwise.
            if (IsCaiNiaoPrint(logisticsId)) {
                if (showGenLogistics) {
                    return 16;
                } else {
                    return 32;
                }
            }
            if (IsPddPrint(logisticsId)) {
                return 64;
            }
            if (IsYunjiPrint(logisticsId)) {
                return 128;
            }
            if (IsJDPrint(logisticsId)) {
                return 256;
            }
            if (IsTikTokPrint(logisticsId)) {
                return 512;
            }
            if (showGenLogistics) {
                return 16;
            }
            return 32;
        }

        /// <summary>
        /// 发送者类型
        /// 0-仓库信息；
        /// 1-店铺信息；
        /// 2-物流公司信息；
        /// 3-卖家信息；
        /// </summary>
        /// <param name="senderType"></param>
        /// <param name="sender"></param>
        /// <param name="orderDetail"></param>
        protected virtual void DealSenderInfo(SenderType senderType,
                                              ref Dictionary<string, object> sender,
                                              Dictionary<string, object> orderDetail) {
            // Fills mobile, name and phone in the caller's dictionary, overwriting existing
            // values. Shop, warehouse and owner read prefixed keys from the order and use an empty
            // string when a key is absent. An enum value outside these four leaves sender
            // unchanged.
            if (senderType == SenderType.SHOP) {
                sender["mobile"] = orderDetail.ContainsKey("shop_mobile") ? orderDetail["shop_mobile"] : string.Empty;
                sender["name"] = orderDetail.ContainsKey("shop_contact") ? orderDetail["shop_contact"] : string.Empty;
                sender["phone"] = orderDetail.ContainsKey("shop_telno") ? orderDetail["shop_telno"] : string.Empty;
            } else if (senderType == SenderType.LOGISTICS) {
                // The logistics branch reads contact data from the cache by company id. It needs a
                // logistics_id key in orderDetail, since the indexer throws KeyNotFoundException
                // otherwise.
                sender["mobile"] = Cache.GetItem("cfg_logistics_get2.mobile", orderDetail["logistics_id"].ToInteger());
                sender["name"] = Cache.GetItem("cfg_logistics_get2.contact", orderDetail["logistics_id"].ToInteger());
                sender["phone"] = Cache.GetItem("cfg_logistics_get2.telno", orderDetail["logistics_id"].ToInteger());
            } else if (senderType == SenderType.WAREHOUSE) {
                sender["mobile"] = orderDetail.ContainsKey("warehouse_mobile") ? orderDetail["warehouse_mobile"] : string.Empty;
                sender["name"] = orderDetail.ContainsKey("warehouse_contact") ? orderDetail["warehouse_contact"] : string.Empty;
                sender["phone"] = orderDetail.ContainsKey("warehouse_telno") ? orderDetail["warehouse_telno"] : string.Empty;
            } else if (senderType == SenderType.OWNER) {
                sender["mobile"] = orderDetail.ContainsKey("owner_mobile") ? orderDetail["owner_mobile"] : string.Empty;
                sender["name"] = orderDetail.ContainsKey("owner_contact") ? orderDetail["owner_contact"] : string.Empty;
                sender["phone"] = orderDetail.ContainsKey("owner_telno") ? orderDetail["owner_telno"] : string.Empty;
            }
        }

        /// <summary>
        /// 发送者的地址信息
        /// </summary>
        /// <param name="senderAddressType"></param>
        /// <param name="sender"></param>
        /// <param name="orderDetail"></param>
        protected virtual void DealSenderAddressInfo(SenderAddressType senderAddressType,
                                                     ref Dictionary<string, object> sender,
                                                     Dictionary<string, object> orderDetail) {
            // Replaces sender["address"] with a new dictionary holding province, city, district
            // and detail.
            if (senderAddressType == SenderAddressType.SHOP) {
                sender["address"] = new Dictionary<string, object> {
                            {
                                "province",
                                orderDetail.ContainsKey("shop_province")
                                    ? Session.Transform("province", (int) orderDetail["shop_province"])
                                    : string.Empty
                            },
                            {
                                "city",
                                orderDetail.ContainsKey("shop_city")
                                    ? Session.Transform("city", (int) orderDetail["shop_city"])
                                    : string.Empty
                            },
                            {
                                "district",
                                orderDetail.ContainsKey("shop_district")
                                    ? Session.Transform("district", (int) orderDetail["shop_district"])
                                    : string.Empty
                            },
                            {"detail", orderDetail.ContainsKey("shop_address") ? orderDetail["shop_address"] : string.Empty}
                        };
            } else if (senderAddressType == SenderAddressType.LOGISTICS) {
                // The logistics address comes from the cache keyed by the order's logistics_id,
                // which must be present in the order.
                sender["address"] = new Dictionary<string, object> {
                    { "province", Cache.GetItem("cfg_logistics_get2.province", orderDetail["logistics_id"].ToInteger()) },
                    { "city", Cache.GetItem("cfg_logistics_get2.city", orderDetail["logistics_id"].ToInteger()) },
                    { "district", Cache.GetItem("cfg_logistics_get2.district", orderDetail["logistics_id"].ToInteger()) },
                    { "detail", Cache.GetItem("cfg_logistics_get2.address", orderDetail["logistics_id"].ToInteger()) }
                };
            } else if (senderAddressType == SenderAddressType.WAREHOUSE) {
                // Warehouse and owner regions are copied as stored, without the code transform
                // used for shops.
                sender["address"] = new Dictionary<string, object> {
                        { "province",orderDetail.ContainsKey("warehouse_province") ? orderDetail["warehouse_province"] : string.Empty},
                        { "city",orderDetail.ContainsKey("warehouse_city") ? orderDetail["warehouse_city"] : string.Empty},
                        { "district",orderDetail.ContainsKey("warehouse_district") ? orderDetail["warehouse_district"] : string.Empty},
                        { "detail",orderDetail.ContainsKey("warehouse_address") ? orderDetail["warehouse_address"] : string.Empty}
                        };
            } else if (senderAddressType == SenderAddressType.OWNER) {
                sender["address"] = new Dictionary<string, object> {
                    { "province",orderDetail.ContainsKey("owner_province") ? orderDetail["owner_province"] : string.Empty},
                    { "city",orderDetail.ContainsKey("owner_city") ? orderDetail["owner_city"] : string.Empty},
                    { "district",orderDetail.ContainsKey("owner_district") ? orderDetail["owner_district"] : string.Empty},
                    { "detail",orderDetail.ContainsKey("owner_address") ? orderDetail["owner_address"] : string.Empty}
                };
            }
        }

        /// <summary>
        /// 获取商品信息
        /// </summary>
        /// <param name="goodsOrders">商品订单</param>
        /// <param name="goodsLines">返回string-商品的getter</param>
        /// <returns></returns>
        protected List<object> GetGoodsCustomData(IList<IDictionary<string, object>> goodsOrders, ref string goodsLines) {
            // Returns one field dictionary per printed goods row. It also appends a text line per
            // row to goodsLines when row printing is configured.
            List<object> items = new List<object>();

            //云栈，打印字数超过默认值1000的时候不打印串码，打印条码
            int printGoodsLines = Cache.Config.Get("cainiao_print_goods_lines", 0);
            //其他打印模式不做截取，只有选择按件数截取才去判断截取，（云栈默认模式）
            int printGoodsLinesType = Cache.Config.Get("cainiao_print_goods_lines_type", 0);
            // Limit mode 0 drops everything when the row count exceeds the limit: with limit 3 and
            // 5 rows, it returns an empty list and leaves goodsLines untouched. A limit of 0
            // disables both limit modes.
            if (printGoodsLines > 0 && goodsOrders.Count > printGoodsLines && printGoodsLinesType == 0) {
                return items;
            }

            int printGoodsRow = Cache.Config.Get("cainiao_print_goods_row", 0);
            int k = 0;
            foreach (var row in goodsOrders) {
                // Limit mode 1 truncates instead. With limit 3, rows at k = 0, 1 and 2 are
                // processed, and the loop stops at k = 3.
                if (k == printGoodsLines && printGoodsLines != 0 && printGoodsLinesType == 1) {
                    break;
                }

                // A non-zero row bitmask turns on the text lines. goodsLines is appended to and
                // never reset, so any text the caller passed in stays at the front.
                if (printGoodsRow > 0) {
                    string value = DataHandle("goods_line", row);
                    // Bit 1 of the bitmask prefixes the line with the row's seq value, or with
                    // nothing when the row has no seq.
                    if ((printGoodsRow & 1) != 0) {
                        string seq = row.ContainsKey("seq") ? row["seq"].ToString() : String.Empty;
                        goodsLines += seq;
                    }
                    goodsLines += value + "\n";
                }

                // Each configured custom goods field is formatted by DataHandle. A missing key
                // gives an empty string rather than being skipped.
                var fields = new Dictionary<string, object>();
                customGoodsFields.ForEach(field => {
                    fields[field] = DataHandle(field, row);
                });
                // fields is empty only when no custom goods fields are configured. In that case
                // items stays empty while goodsLines is still built.
                if (fields.Count > 0) {
                    items.Add(fields);
                }
                ++k;
            }
            return items;
        }

        /// <summary>
        /// 获取打印单据上数据的处理
        /// </summary>
        /// <param name="fieldName">数据类型</param>
        /// <param name="fieldSource">需要处理的数据</param>
        /// <returns></returns>
        protected string DataHandle(string fieldName, IDictionary<string, object> fieldSource) {
            // A missing key returns an empty string before any formatting. A present key with a
            // null value would throw on ToString.
            if (!fieldSource.ContainsKey(fieldName)) {
                return string.Empty;
            }

            //获取商品数量/小数点后位数
            int placeNum = Cache.Config.Get("cainiao_goods_num_decimal_place", 2);
            // 过滤范围除[0,4]之外的情况
            if (placeNum < 0 || placeNum > 4) {
                // Out-of-range settings fall back to 2 places, so a configured 6 becomes 2 and -1
                // becomes 2.
                placeNum = 2;
            }
            string fieldValue = fieldSource[fieldName].ToString();

            //商品数量数据处理
            if (goodsNumFieldsMap.Contains(fieldName)) {
                // Quantity fields are parsed with ToDecimal and re-rendered with placeNum places.
                return fieldValue.ToDecimal().ToString(placeNum, false);
            }

            //菜鸟规则是4个连续$被判断为行末结束
            if (fieldName == "goods_line") {
                // Splits the line at each run of four literal dollar signs, which separate the
                // columns.
                var goodLineArr = Regex.Split(fieldValue, "\\${4}");
                var index = Cache.Config.Get("cainiao_print_goods_row", 0);
                var i = index;
                int count = 0;
                // Counts the set bits among the lowest 11 bits of the row setting.
                for (int k = 1; k <= 11; ++k) {
                    if ((index & 1) != 0) {
                        ++count;
                    }
                    index >>= 1;
                }

                // When bit 1024 is set, the segment at index count - 1 is formatted as a decimal.
                // For example, a setting of 1027 (1024 + 2 + 1) gives count 3, so segment 2 is
                // formatted.
                if ((i & 1024) != 0) {
                    // A parse error, a missing segment or count 0 ends up in the empty catch,
                    // which leaves the segments unchanged.
                    try {
                        goodLineArr[count - 1] = goodLineArr[count - 1].ToDecimal().ToString(placeNum, false);
                    } catch (Exception) { }
                }

                // Rejoins the segments with a space after each one, so "a$$$$b" becomes "a b "
                // with a trailing space.
                var wa = new List<string>(goodLineArr);
                string fieldValueTmp = string.Empty;
                wa.ForEach(s => fieldValueTmp += s + " ");
                fieldValue = fieldValueTmp;
            }

            return fieldValue;
        }

        /// <summary>
        /// 对组件返回的信息进行处理
        /// </summary>
        /// <param name="data">返回的信息(JSON格式)</param>
        /// <returns></returns>
        public virtual string dealReceiveMsgFromComponent(string data) {
            // Decodes the component's JSON reply. A null result means print succeeded, a message
            // string means failure, and an empty string means nothing to report. A cmd value not
            // handled below also yields an empty string.
            var item = (IDictionary<string, object>)JSON.Decode(data);
            string result = string.Empty;
            if (item.ContainsKey("cmd")) {
                string cmd = (string)item["cmd"];
                if (cmd == "print") {
                    // A missing status defaults to the empty string, which is not "success", so
                    // the reply counts as a failure. Its msg, or the default message, is returned.
                    string status = (string)item.GetValue("status", string.Empty);
                    if (status != null && status != "success") {
                        result = (string)item.GetValue("msg", "打印组件交互错误");
                    } else {
                        result = null;
                    }
                } else if (cmd == "notifyPrintResult") {
                    //通知客户端打印结果，如果有err_code，msg则是失败
                    if (item.ContainsKey("errorCode")) {
                        // For print result notifications, an errorCode key alone marks failure,
                        // whatever its value; the msg key must then be present.
                        result = (string)item["msg"];
                    }
                } else if (cmd == "PRINT_TASK_CALLBACK") {
                    // For task callbacks, only a present, non-zero code returns msg; a missing
                    // code yields the empty string.
                    if (item.ContainsKey("code") && item["code"].ToInteger() != 0) {
                        result = (string)item["msg"];
                    }
                }
            } else {
                // A reply without cmd is read as a bare message. It must contain msg, or the
                // indexer throws.
                result = (string)item["msg"];
            }

            return result;
        }
        #endregion
        /// <summary>
        /// Shared by every instance; set by SetPrinterId and cleared to 0 each time GetPrinterId
        /// returns a positive id.
        /// </summary>
        protected static int printerId = 0;
    }
}
