using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using static RaldeRix.Model.Cache;

namespace RaldeRix.Control
{
    public static class PrintDataUtils
    {
        //绝大多数物流单据打印信息都可通过本方法补充后返回打印数据_20150623
        public static Dictionary<string, object> CommonDealLogisticsPrintInfo(Row row)
        {
            // The row is copied into a dictionary. Later assignments overwrite keys in this order:
            // owner_, shop_ and warehouse_ fields, then phones and names, then print_info, then
            // print_data or sales_print_data. The last writer of a key wins.
            var parameters = row.ToDictionary();

            //商家信息
            var owner = GetOwnerDetail(Convert.ToInt32(row["owner_id"]));
            if (!owner.IsNullOrEmpty())
            {
                foreach (var item in owner)
                    parameters["owner_" + item.Key] = item.Value;
                // Reads the merged owner_mobile key, so it must run after the loop above. The
                // owner record must contain a mobile key.
                parameters["owner_mobile_indistinct"] = Utils.fuzzyMobile((string)parameters["owner_mobile"]);
            }

            //分销商或客户信息
            var supplier_info = GetShopDetail(row);
            if (supplier_info != null)
            {
                foreach (var item in supplier_info)
                    parameters["shop_" + item.Key] = item.Value;
                parameters["shop_mobile_indistinct"] = Utils.fuzzyMobile((string)parameters["shop_mobile"]);
            }

            //仓库信息
            var warehouse = GetWarehouseDetail((int)row["warehouse_id"]);
            if (!warehouse.IsNullOrEmpty())
            {
                foreach (var item in warehouse)
                    parameters["warehouse_" + item.Key] = item.Value;
                parameters["warehouse_mobile_indistinct"] = Utils.fuzzyMobile((string)parameters["warehouse_mobile"]);
            }

            // Reads the keys merged from the warehouse record. If that record was empty or
            // missing, these keys are absent and the lookup throws.
            string warehouse_mobile = (string)parameters["warehouse_mobile"];
            string warehouse_telno = (string)parameters["warehouse_telno"];
            // Both numbers are joined with a comma only when both are set. Otherwise they are
            // simply joined, which gives whichever one is set, or an empty string.
            if (!string.IsNullOrEmpty(warehouse_mobile) && !string.IsNullOrEmpty(warehouse_telno))
            {
                parameters["warehouse_all_telno"] = warehouse_mobile + "," + warehouse_telno;
            }
            else
            {
                parameters["warehouse_all_telno"] = warehouse_mobile + warehouse_telno;
            }

            string mobile = (string)parameters["receiver_mobile"];
            // receiver_telno is optional on the row, while receiver_mobile and receiver_name must
            // be present.
            string telno = (parameters.ContainsKey("receiver_telno") ? (string)parameters["receiver_telno"] : string.Empty);
            string receiver_name = (string)parameters["receiver_name"];

            if (!string.IsNullOrEmpty(mobile) && !string.IsNullOrEmpty(telno))
            {
                parameters["all_telno"] = mobile + "," + telno;
            }
            else
            {
                parameters["all_telno"] = mobile + telno;
            }
            // Null values become empty before masking, so the masking helpers always get a string.
            mobile = string.IsNullOrEmpty(mobile) ? string.Empty : mobile;
            receiver_name = string.IsNullOrEmpty(receiver_name) ? string.Empty : receiver_name;
            parameters["receiver_mobile_indistinct"] = Utils.fuzzyMobile(mobile);
            parameters["receiver_name_indistinct"] = Session.Transform("person_name", receiver_name);

            if (row.ContainsKey("picker_id"))
                parameters["picker_name"] = Session.Transform("employee_name", (int)row["picker_id"]);

            if (row.ContainsKey("package_id"))
                parameters["package_name"] = Session.Transform("package_name", (int)row["package_id"]);

            if (row.ContainsKey("pre_package_id"))
                parameters["pre_package_name"] = Session.Transform("pre_package_transfer", (int)row["pre_package_id"]);

            //打印扩展信息
            if (row.ContainsKey("print_info") && !string.IsNullOrEmpty((string)row["print_info"]))
            {
                Dictionary<string, object> info = (Dictionary<string, object>)CommonUtil.JSON.Decode((string)row["print_info"]);
                foreach (var item in info)
                {
                    parameters[item.Key] = item.Value;
                }
            }

            //打印加密信息
            if (row.ContainsKey("print_data") && !string.IsNullOrEmpty((string)row["print_data"]))
            {
                Dictionary<string, object> info = JsonDecodePrintData(row);

                foreach (var item in info)
                {
                    parameters[item.Key] = item.Value;
                }
            }
            else if (row.ContainsKey("sales_print_data") && !string.IsNullOrEmpty((string)row["sales_print_data"]))
            {
                Dictionary<string, object> sales_print_data = new Dictionary<string, object>();

                try
                {
                    sales_print_data = (Dictionary<string, object>)CommonUtil.JSON.Decode((string)row["sales_print_data"]);
                }
                catch (Exception)
                {
                    // A parse failure is rethrown with a fixed message, and the original exception
                    // is not kept.
                    throw new Exception("订单关联的打印扩展信息解析失败，请检查接口推送日志！");
                }

                foreach (var item in sales_print_data)
                {
                    parameters[item.Key] = item.Value;
                }
            }

            return parameters;
        }

        /// <summary>
        /// 乱序出库单新
        /// </summary>
        /// <param name="ordersIds"></param>
        /// <param name="cloudPrintTemplate"></param>
        /// <returns></returns>
        public static List<PrintData> GetConsignCarLogisticsInfo(List<long> ordersIds, CloudPrintTemplate cloudPrintTemplate)
        {
            var str = DB.ImportArray(ordersIds);
            var rows = DB.Rows("consign_car_print_info", str);

            var tagInfo = new Dictionary<string, object>();
            // Cloud templates are not cached; the mask is worked out again on every call. A null
            // template uses the default mask. Otherwise has_orders is always true here, so detail
            // rows are always queried, even for a template with no goods table.
            tagInfo = cloudPrintTemplate == null ? new Dictionary<string, object> { { "has_orders", true }, { "mask", 0x678000 } } : null;

            if (tagInfo == null)
            {
                bool contain_goods_orders = false;
                int mask = 0;

                if (!cloudPrintTemplate.CustomFields.IsNullOrEmpty())
                {
                    if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i]"))
                    {
                        contain_goods_orders = true;

                        // Each field adds its own bit, so for these constants += works the same as
                        // OR. For example, batch_no plus expire_date gives 0x8000 + 0x10000 =
                        // 0x18000.
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].position_no")) mask += 0x200000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].batch_no")) mask += 0x8000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].expire_date")) mask += 0x10000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].order_price")) mask += 0x20000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].sale_price")) mask += 0x40000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].discount")) mask += 0x400000;
                    }
                    // The configured extra bits are added to the template bits. This only happens
                    // when the template has custom fields.
                    mask += Config.Get("cainiao_print_goods_row", 0, false);
                }

                tagInfo = new Dictionary<string, object> { { "has_orders", true }, { "mask", mask } };
            }

            var contain_goods_orders_ = (bool)tagInfo["has_orders"];
            Dictionary<long, IList<IDictionary<string, object>>> goodsMap = null;

            if (contain_goods_orders_)
            {
                var details = DB.Rows("consign_car_stockout_detail_batch_get", str, tagInfo["mask"]);
                goodsMap = ConsignCarGroupStockoutGoods(details, str);
            }

            var datas = DealConsignCarOrderDetailInfo(rows, goodsMap, contain_goods_orders_);

            return datas;
        }

        /// <summary>
        /// 乱序出库单
        /// </summary>
        /// <param name="ordersIds"></param>
        /// <param name="template"></param>
        /// <returns></returns>
        public static List<PrintData> GetConsignCarLogisticsInfo(List<long> ordersIds, PrintTemplate template)
        {
            var str = DB.ImportArray(ordersIds);
            var rows = DB.Rows("consign_car_print_info", str);

            var tagInfo = new Dictionary<string, object>();
            // For a PrintTemplate, Tag caches the detail flags and mask, so the template is
            // inspected only on the first call. After that the stored Tag is reused, even if the
            // template's fields change, until Tag is cleared. A null template uses a fixed default
            // mask with details included.
            tagInfo = template != null ? (Dictionary<string, object>)template.Tag : new Dictionary<string, object> { { "has_orders", true }, { "mask", 0x478002 } };

            bool contain_goods_orders = false;
            int mask = 0;

            if (tagInfo == null)
            {
                contain_goods_orders = template.ContainTable("goods_orders");

                if (contain_goods_orders)
                {
                    // The old template style uses 0x0002 for position_no, while cloud templates
                    // use 0x200000. The query receives whichever mask this path builds.
                    if (template.TableRowTest("goods_orders", "[field='position_no']")) mask += 0x0002;
                    if (template.TableRowTest("goods_orders", "[field='batch_no']")) mask += 0x8000;
                    if (template.TableRowTest("goods_orders", "[field='expire_date']")) mask += 0x10000;
                    if (template.TableRowTest("goods_orders", "[field='order_price']")) mask += 0x20000;
                    if (template.TableRowTest("goods_orders", "[field='sale_price']")) mask += 0x40000;
                    if (template.TableRowTest("goods_orders", "[field='discount']")) mask += 0x400000;
                    tagInfo = new Dictionary<string, object> { { "has_orders", true }, { "mask", mask } };
                }
                else
                {
                    tagInfo = new Dictionary<string, object> { { "has_orders", false } };
                }

                // Stores the result so later calls with this template skip the field tests.
                template.Tag = tagInfo;
            }

            var contain_goods_orders_ = (bool)tagInfo["has_orders"];
            Dictionary<long, IList<IDictionary<string, object>>> goodsMap = null;
            if (contain_goods_orders_)
            {
                var details = DB.Rows("consign_car_stockout_detail_batch_get", str, tagInfo["mask"]);
                goodsMap = ConsignCarGroupStockoutGoods(details, str);
            }

            var datas = DealConsignCarOrderDetailInfo(rows, goodsMap, contain_goods_orders_);

            return datas;
        }

        /// <summary>
        /// 乱序处理商品详情
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="str"></param>
        /// <returns></returns>
        public static Dictionary<long, IList<IDictionary<string, object>>> ConsignCarGroupStockoutGoods(RowSet rows, string str = "")
        {
            var groupByConsginCarid = new Dictionary<long, IList<IDictionary<string, object>>>();
            IList<IDictionary<string, object>> goodsList;

            foreach (Row row in rows)
            {
                var id = (long)row["consign_car_id"];
                if (!groupByConsginCarid.ContainsKey(id))
                {
                    goodsList = new List<IDictionary<string, object>>();
                    groupByConsginCarid[id] = goodsList;
                }
                else
                {
                    goodsList = groupByConsginCarid[id];
                }
                goodsList.Add(row);
            }
            return groupByConsginCarid;
        }

        /// <summary>
        /// 乱序出库单打印数据
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="goodsMap"></param>
        /// <param name="hasOrders"></param>
        /// <returns></returns>
        public static List<PrintData> DealConsignCarOrderDetailInfo(RowSet rows, Dictionary<long, IList<IDictionary<string, object>>> goodsMap, bool hasOrders)
        {
            var datas = new List<PrintData>();
            foreach (Row row in rows)
            {
                row["has_orders"] = hasOrders;
                var parameters = CommonDealLogisticsPrintInfo(row);

                // Missing detail rows give line_num "" here, while the pack paths use 0.
                if (hasOrders && goodsMap.ContainsKey((long)row["consign_car_id"]))
                {
                    var goodsList = goodsMap[(long)row["consign_car_id"]];
                    parameters["line_num"] = goodsList.Count;
                    datas.Add(new PrintData { Order = parameters, Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "goods_orders", goodsList } } });
                }
                else
                {
                    // An empty string, not 0, when there are no details.
                    parameters["line_num"] = "";
                    datas.Add(new PrintData { Order = parameters, Tables = new Dictionary<string, IList<IDictionary<string, object>>>() });
                }
            }
            return datas;
        }


        public static Dictionary<string, object> JsonDecodePrintData(Row row)
        {
            try
            {
                return (Dictionary<string, object>)CommonUtil.JSON.Decode((string)row["print_data"]);
            }
            catch (Exception)
            {
                // The error message names the logistics number so the failing row can be found.
                throw new Exception("物流单号：" + row["logistics_no"] + " 的第三方组件加密数据有异常！");
            }
        }

        /// <summary>
        /// 多货主拆分订单打印物流单获取打印数据（脚本模式）
        /// </summary>
        /// <param name="packIds"></param>
        /// <param name="doc">打印模板，为null时默认包含商品明细</param>
        /// <returns></returns>
        public static List<PrintData> GetPackOrderPrintData(List<long> packIds, PrintTemplate doc)
        {
            var str = DB.ImportArray(packIds);

            var rows = DB.Rows("stockout_split_pack_order_print_info", str);
            var contain_goods_orders = doc != null ? doc.ContainTable("goods_orders") : true;

            Dictionary<long, IList<IDictionary<string, object>>> goodsMap = null;
            if (contain_goods_orders)
            {
                try
                {
                    var details = DB.Rows("stockout_split_pack_order_detail_print_get");
                    goodsMap = PackRowsToGoodsMap(details);
                }
                catch (DbException)
                {
                    // A database error while reading details makes the whole call return null
                    // instead of a list, so callers must check for null.
                    return null;
                }
            }

            var datas = new List<PrintData>();
            IList<IDictionary<string, object>> goodsList;

            foreach (Row row in rows)
            {
                var parameters = row.ToDictionary();
                // Runs one database query per row to get that pack's sequence number.
                var stockout = DB.Row("stockout_split_pack_order_get_by_pack_id", parameters["pack_id"]);

                int pack_seq = stockout["pack_seq_no"].ToInteger();
                parameters["pack_seq"] = pack_seq;
                // For example, pack_seq 2 with pack_num 3 gives "2/3".
                parameters["pack_seq_num"] = pack_seq + "/" + parameters["pack_num"];

                string mobile = (string)parameters["receiver_mobile"];
                string telno = (string)parameters["receiver_telno"];

                if (!string.IsNullOrEmpty(mobile) && !string.IsNullOrEmpty(telno))
                {
                    parameters["all_telno"] = mobile + "," + telno;
                }
                else
                {
                    parameters["all_telno"] = mobile + telno;
                }

                if (contain_goods_orders)
                {
                    // Packs with no detail rows still print, with an empty goods table and
                    // line_num 0.
                    if (goodsMap.ContainsKey(parameters["pack_id"].ToInteger()))
                    {
                        goodsList = goodsMap[parameters["pack_id"].ToInteger()];
                        parameters["line_num"] = goodsList.Count;
                        datas.Add(new PrintData { Order = parameters, Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "goods_orders", goodsList } } });
                    }
                    else
                    {
                        parameters["line_num"] = 0;
                        goodsList = new List<IDictionary<string, object>>();
                        datas.Add(new PrintData { Order = parameters, Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "goods_orders", goodsList } } });
                    }
                }
                else
                {
                    parameters["line_num"] = 0;
                    goodsList = new List<IDictionary<string, object>>();
                    datas.Add(new PrintData { Order = parameters, Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "goods_orders", goodsList } } });
                }
            }

            return datas;
        }

        /// <summary>
        /// 多货主拆分订单打印物流单获取打印数据（工具模式）
        /// </summary>
        /// <param name="packIds"></param>
        /// <param name="cloudPrintTemplate"></param>
        /// <param name="stockOutType">（0=销售出库单；1=换货出库单；2=进货退货单；3=调拨出库单；4=批发出库单）</param>
        /// <returns></returns>
        public static List<PrintData> GetPackOrderLogisticsInfo(List<long> packIds, CloudPrintTemplate cloudPrintTemplate, int stockOutType)
        {
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(packIds));
            var rows = DB.Rows("stockout_split_pack_order_logistics_print_info", stockOutType);

            var use_stockout_detail = Config.Get("pack_print_logistics_use_stockout_detail", false, false);
            bool contain_goods_orders = true;
            Dictionary<int, int> packStockoutIdMapping = new Dictionary<int, int>();
            Dictionary<long, IList<IDictionary<string, object>>> goodsMap = null;

            if (contain_goods_orders)
            {
                try
                {
                    if (use_stockout_detail)
                    {
                        var tagInfo = new Dictionary<string, object>();
                        // Cloud path with stockout detail: a null template gets the default mask
                        // 0x278000.
                        tagInfo = cloudPrintTemplate == null ? new Dictionary<string, object> { { "has_orders", true }, { "mask", 0x278000 } } : null;

                        if (tagInfo == null)
                        {
                            contain_goods_orders = false;
                            int mask = 0;

                            if (!cloudPrintTemplate.CustomFields.IsNullOrEmpty())
                            {
                                if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i]"))
                                {
                                    contain_goods_orders = true;

                                    if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].position_no")) mask += 0x200000;
                                    if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].batch_no")) mask += 0x8000;
                                    if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].expire_date")) mask += 0x10000;
                                    if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].price")) mask += 0x20000;
                                    if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].sales_price")) mask += 0x40000;
                                    if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].production_date")) mask += 0x1000000;
                                }

                                mask += Config.Get("cainiao_print_goods_row", 0, false);
                            }

                            tagInfo = new Dictionary<string, object> { { "has_orders", true }, { "mask", mask } };
                        }

                        // Collects the distinct stockout ids of the packs, so that detail rows can
                        // be grouped per stockout instead of per pack.
                        var detailRows = DB.Rows("stockout_order_by_pack_ids");
                        var stockoutIds = new List<long>();
                        foreach (Row detailRow in detailRows)
                        {
                            var stockoutId = detailRow["stockout_id"].ToInteger();
                            packStockoutIdMapping[detailRow["pack_id"].ToInteger()] = stockoutId;
                            if (!stockoutIds.Contains(stockoutId))
                            {
                                stockoutIds.Add(stockoutId);
                            }
                        }

                        // This value, not the template test above, decides whether details are
                        // queried. It is also what gets passed on to DealPackOrderDetailInfo.
                        contain_goods_orders = (bool)tagInfo["has_orders"];
                        if (contain_goods_orders)
                        {
                            var str = DB.ImportArray(stockoutIds);
                            var details = DB.Rows("stockout_order_detail_sales_batch_get", str, tagInfo["mask"]);
                            goodsMap = StockoutOrderGroupGoods(details, str);
                        }
                    }
                    else
                    {
                        var details = DB.Rows("stockout_split_pack_order_detail_print_get");
                        goodsMap = PackRowsToGoodsMap(details);
                    }
                }
                catch (DbException)
                {
                    // Returns null on a database error, as the script-mode path does.
                    return null;
                }
            }

            var datas = DealPackOrderDetailInfo(rows, goodsMap, contain_goods_orders);
            return datas;
        }

        /// <summary>
        /// 多货主拆分订单打印物流单获取打印数据（老模式）
        /// </summary>
        /// <param name="packIds">pack_id列表</param>
        /// <param name="template">PrintTemplate</param>
        /// <param name="stockOutType">（0=销售出库单；1=换货出库单；2=进货退货单；3=调拨出库单；4=批发出库单）</param>
        /// <returns></returns>
        public static List<PrintData> GetPackOrderLogisticsInfo(List<long> packIds, PrintTemplate template, int stockOutType)
        {
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(packIds));
            var rows = DB.Rows("stockout_split_pack_order_logistics_print_info", stockOutType);

            var use_stockout_detail = Config.Get("pack_print_logistics_use_stockout_detail", false, false);
            var contain_goods_orders = template != null ? template.ContainTable("goods_orders") : true;
            Dictionary<int, int> packStockoutIdMapping = new Dictionary<int, int>();
            Dictionary<long, IList<IDictionary<string, object>>> goodsMap = null;

            if (contain_goods_orders)
            {
                try
                {
                    if (use_stockout_detail)
                    {
                        var tagInfo = new Dictionary<string, object>();
                        // Same Tag caching as the stockout print paths. The default mask 0x78002
                        // applies only when no template is given.
                        tagInfo = template != null ? (Dictionary<string, object>)template.Tag : new Dictionary<string, object> { { "has_orders", true }, { "mask", 0x78002 } };

                        // Reset so that the cached or new tag below is the only source for the
                        // detail decision.
                        contain_goods_orders = false;

                        if (tagInfo == null)
                        {
                            contain_goods_orders = template.ContainTable("goods_orders");
                            if (contain_goods_orders)
                            {
                                int mask = 0;
                                if (template.TableRowTest("goods_orders", "[field='position_no']")) mask += 0x0002;
                                if (template.TableRowTest("goods_orders", "[field='batch_no']")) mask += 0x8000;
                                if (template.TableRowTest("goods_orders", "[field='expire_date']")) mask += 0x10000;
                                if (template.TableRowTest("goods_orders", "[field='price']")) mask += 0x20000;
                                if (template.TableRowTest("goods_orders", "[field='sales_price']")) mask += 0x40000;
                                if (template.TableRowTest("goods_orders", "[field='production_date']")) mask += 0x1000000;
                                tagInfo = new Dictionary<string, object> { { "has_orders", true }, { "mask", mask } };
                            }
                            else
                            {
                                tagInfo = new Dictionary<string, object> { { "has_orders", false } };
                            }

                            template.Tag = tagInfo;
                        }

                        var detailRows = DB.Rows("stockout_order_by_pack_ids");
                        var stockoutIds = new List<long>();
                        foreach (Row detailRow in detailRows)
                        {
                            var stockoutId = detailRow["stockout_id"].ToInteger();
                            packStockoutIdMapping[detailRow["pack_id"].ToInteger()] = stockoutId;
                            if (!stockoutIds.Contains(stockoutId))
                            {
                                stockoutIds.Add(stockoutId);
                            }
                        }

                        contain_goods_orders = (bool)tagInfo["has_orders"];
                        if (contain_goods_orders)
                        {
                            var str = DB.ImportArray(stockoutIds);
                            var details = DB.Rows("stockout_order_detail_sales_batch_get", str, tagInfo["mask"]);
                            goodsMap = StockoutOrderGroupGoods(details, str);
                        }
                    }
                    else
                    {
                        var details = DB.Rows("stockout_split_pack_order_detail_print_get");
                        goodsMap = PackRowsToGoodsMap(details);
                    }
                }
                catch (DbException)
                {
                    return null;
                }
            }

            var datas = DealPackOrderDetailInfo(rows, goodsMap, contain_goods_orders);
            return datas;
        }

        /// <summary>
        /// 处理多货主拆单打印的数据
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="goodsMap"></param>
        /// <param name="hasOrders"></param>
        /// <returns></returns>
        public static List<PrintData> DealPackOrderDetailInfo(RowSet rows, Dictionary<long, IList<IDictionary<string, object>>> goodsMap, bool hasOrders)
        {
            var datas = new List<PrintData>();
            IList<IDictionary<string, object>> goodsList;
            // The setting is read again here. It decides whether goodsMap is keyed by stockout_id
            // or by pack_id, so it has to match the setting the caller used when it built the map.
            var use_stockout_detail = Config.Get("pack_print_logistics_use_stockout_detail", false, false);

            foreach (Row row in rows)
            {
                row["has_orders"] = hasOrders;
                var parameters = CommonDealLogisticsPrintInfo(row);

                if (hasOrders)
                {
                    // goodsMap is only dereferenced when hasOrders is true. Callers pass null only
                    // together with hasOrders false.
                    if (use_stockout_detail && goodsMap.ContainsKey(parameters["stockout_id"].ToInteger()))
                    {
                        goodsList = goodsMap[parameters["stockout_id"].ToInteger()];
                        parameters["line_num"] = goodsList.Count;
                        datas.Add(new PrintData { Order = parameters, Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "goods_orders", goodsList } } });
                    }
                    else if (!use_stockout_detail && goodsMap.ContainsKey(parameters["pack_id"].ToInteger()))
                    {
                        goodsList = goodsMap[parameters["pack_id"].ToInteger()];
                        parameters["line_num"] = goodsList.Count;
                        datas.Add(new PrintData { Order = parameters, Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "goods_orders", goodsList } } });
                    }
                    else
                    {
                        parameters["line_num"] = 0;
                        goodsList = new List<IDictionary<string, object>>();
                        datas.Add(new PrintData { Order = parameters, Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "goods_orders", goodsList } } });
                    }
                }
                else
                {
                    parameters["line_num"] = 0;
                    goodsList = new List<IDictionary<string, object>>();
                    datas.Add(new PrintData { Order = parameters, Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "goods_orders", goodsList } } });
                }
            }
            return datas;
        }

        /// <summary>
        /// 获取出库单打印数据（非销售模式-脚本）
        /// </summary>
        /// <param name="ordersIds"></param>
        /// <param name="cloudPrintTemplate"></param>
        /// <param name="seq"></param>
        /// <param name="type">2=sales_tag;0=picklist;1=shop_picklist</param>
        /// <returns></returns>
        public static List<PrintData> GetUnSalesStockoutOrderPrintData(List<long> ordersIds, CloudPrintTemplate cloudPrintTemplate, RefValue<int> seq, int type)
        {
            var str = DB.ImportArray(ordersIds);
            var rows = DB.Rows("stockout_order_unsales_batch_get", str, seq.Value, type);

            var tagInfo = new Dictionary<string, object>();
            tagInfo = cloudPrintTemplate == null ? new Dictionary<string, object> { { "has_orders", true }, { "mask", 0x678000 } } : null;

            if (tagInfo == null)
            {
                bool contain_goods_orders = false;
                int mask = 0;

                if (!cloudPrintTemplate.CustomFields.IsNullOrEmpty())
                {
                    if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i]"))
                    {
                        contain_goods_orders = true;

                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].position_no")) mask += 0x200000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].batch_no")) mask += 0x8000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].expire_date")) mask += 0x10000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].order_price")) mask += 0x20000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].sale_price")) mask += 0x40000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].discount")) mask += 0x400000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].production_date")) mask += 0x1000000;
                    }
                    mask += Config.Get("cainiao_print_goods_row", 0, false);
                }

                tagInfo = new Dictionary<string, object> { { "has_orders", true }, { "mask", mask } };
            }

            var contain_goods_orders_ = (bool)tagInfo["has_orders"];
            Dictionary<long, IList<IDictionary<string, object>>> goodsMap = null;

            if (contain_goods_orders_)
            {
                var details = DB.Rows("stockout_order_detail_unsales_batch_get", str, tagInfo["mask"]);
                goodsMap = StockoutOrderGroupGoods(details, str);
            }

            var datas = DealOrderDetailInfo(rows, goodsMap, contain_goods_orders_, seq);

            return datas;
        }

        /// <summary>
        /// 获取出库单打印数据（非销售模式-老模式）
        /// </summary>
        /// <param name="ordersIds"></param>
        /// <param name="template"></param>
        /// <param name="seq"></param>
        /// <param name="type">2=sales_tag;0=picklist;1=shop_picklist</param>
        /// <returns></returns>
        public static List<PrintData> GetUnSalesStockoutOrderPrintData(List<long> ordersIds, PrintTemplate template, RefValue<int> seq, int type)
        {
            var str = DB.ImportArray(ordersIds);
            var rows = DB.Rows("stockout_order_unsales_batch_get", str, seq.Value, type);

            var tagInfo = new Dictionary<string, object>();
            tagInfo = template != null ? (Dictionary<string, object>)template.Tag : new Dictionary<string, object> { { "has_orders", true }, { "mask", 0x478002 } };

            bool contain_goods_orders = false;
            int mask = 0;

            if (tagInfo == null)
            {
                contain_goods_orders = template.ContainTable("goods_orders");

                if (contain_goods_orders)
                {
                    if (template.TableRowTest("goods_orders", "[field='position_no']")) mask += 0x0002;
                    if (template.TableRowTest("goods_orders", "[field='batch_no']")) mask += 0x8000;
                    if (template.TableRowTest("goods_orders", "[field='expire_date']")) mask += 0x10000;
                    if (template.TableRowTest("goods_orders", "[field='order_price']")) mask += 0x20000;
                    if (template.TableRowTest("goods_orders", "[field='sale_price']")) mask += 0x40000;
                    if (template.TableRowTest("goods_orders", "[field='discount']")) mask += 0x400000;
                    if (template.TableRowTest("goods_orders", "[field='sn_code']")) mask += 0x800000;
                    if (template.TableRowTest("goods_orders", "[field='production_date']")) mask += 0x1000000;
                    tagInfo = new Dictionary<string, object> { { "has_orders", true }, { "mask", mask } };
                }
                else
                {
                    tagInfo = new Dictionary<string, object> { { "has_orders", false } };
                }

                template.Tag = tagInfo;
            }

            var contain_goods_orders_ = (bool)tagInfo["has_orders"];
            Dictionary<long, IList<IDictionary<string, object>>> goodsMap = null;

            if (contain_goods_orders_)
            {
                var details = DB.Rows("stockout_order_detail_unsales_batch_get", str, tagInfo["mask"]);
                goodsMap = StockoutOrderGroupGoods(details, str);
            }

            var datas = DealOrderDetailInfo(rows, goodsMap, contain_goods_orders_, seq);

            return datas;
        }


        /// <summary>
        /// 获取出库单打印数据（销售模式-脚本）
        /// </summary>
        /// <param name="ordersIds"></param>
        /// <param name="cloudPrintTemplate"></param>
        /// <param name="seq"></param>
        /// <param name="type">2=sales_tag;0=picklist;1=shop_picklist</param>
        /// <param name="singleSeq">流程最后拣货单</param>
        /// <param name="singleNum">波次总单量</param>
        /// <returns></returns>
        public static List<PrintData> GetSalesTradePrintData(List<long> ordersIds, CloudPrintTemplate cloudPrintTemplate, RefValue<int> seq, int type, int singleSeq = 0, int singleNum = 0)
        {
            var str = DB.ImportArray(ordersIds);
            var rows = DB.Rows("stockout_order_sales_batch_get", str, seq.Value, type);

            var tagInfo = new Dictionary<string, object>();
            tagInfo = cloudPrintTemplate == null ? new Dictionary<string, object> { { "has_orders", true }, { "mask", 0x678000 } } : null;

            if (tagInfo == null)
            {
                bool contain_goods_orders = false;
                int mask = 0;

                if (!cloudPrintTemplate.CustomFields.IsNullOrEmpty())
                {
                    if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i]"))
                    {
                        contain_goods_orders = true;

                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].position_no")) mask += 0x200000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].batch_no")) mask += 0x8000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].expire_date")) mask += 0x10000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].order_price")) mask += 0x20000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].sale_price")) mask += 0x40000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].discount")) mask += 0x400000;
                        if (cloudPrintTemplate.FindFieldIsInTemplate("_data.goods.detail[i].production_date")) mask += 0x1000000;
                    }
                    mask += Config.Get("cainiao_print_goods_row", 0, false);
                }

                tagInfo = new Dictionary<string, object> { { "has_orders", true }, { "mask", mask } };
            }

            var contain_goods_orders_ = (bool)tagInfo["has_orders"];
            Dictionary<long, IList<IDictionary<string, object>>> goodsMap = null;

            if (contain_goods_orders_)
            {
                var details = DB.Rows("stockout_order_detail_sales_batch_get", str, tagInfo["mask"]);
                goodsMap = StockoutOrderGroupGoods(details, str);
            }

            var datas = DealOrderDetailInfo(rows, goodsMap, contain_goods_orders_, seq);

            //检查是否为最后一个波次。波次数量为1
            if (datas.Count == 1 && singleSeq != 0)
            {
                // When this call produced exactly one row and the caller passed a position, the
                // picklist counts from DealOrderDetailInfo are replaced with the caller's wave
                // totals. For example, singleSeq 4 and singleNum 10 give "4/10".
                datas[0].Order["picklist_orders"] = singleNum;
                datas[0].Order["picklist_seq_orders"] = singleSeq + "/" + singleNum;
            }

            return datas;
        }


        /// <summary>
        /// 获取出库单打印数据（销售模式-老方式）
        /// </summary>
        /// <param name="ordersIds"></param>
        /// <param name="template"></param>
        /// <param name="seq"></param>
        /// <param name="type">2=sales_tag;0=picklist;1=shop_picklist</param>
        /// <param name="singleSeq">流程最后拣货单</param>
        /// <param name="singleNum">波次总单量</param>
        /// <returns></returns>
        public static List<PrintData> GetSalesTradePrintData(List<long> ordersIds, PrintTemplate template, RefValue<int> seq, int type, int singleSeq = 0, int singleNum = 0)
        {
            var str = DB.ImportArray(ordersIds);
            var rows = DB.Rows("stockout_order_sales_batch_get", str, seq.Value, type);
            // Receiver data is replaced before the rows go through CommonDealLogisticsPrintInfo,
            // so all_telno and the masked fields are built from the decoded values.
            rows = SalesTradePrintDataDecode(rows, type);
            var tagInfo = new Dictionary<string, object>();
            tagInfo = template != null ? (Dictionary<string, object>)template.Tag : new Dictionary<string, object> { { "has_orders", true }, { "mask", 0x478002 } };

            bool contain_goods_orders = false;
            int mask = 0;

            if (tagInfo == null)
            {
                contain_goods_orders = template.ContainTable("goods_orders");

                if (contain_goods_orders)
                {
                    if (template.TableRowTest("goods_orders", "[field='position_no']")) mask += 0x0002;
                    if (template.TableRowTest("goods_orders", "[field='batch_no']")) mask += 0x8000;
                    if (template.TableRowTest("goods_orders", "[field='expire_date']")) mask += 0x10000;
                    if (template.TableRowTest("goods_orders", "[field='order_price']")) mask += 0x20000;
                    if (template.TableRowTest("goods_orders", "[field='sale_price']")) mask += 0x40000;
                    if (template.TableRowTest("goods_orders", "[field='discount']")) mask += 0x400000;
                    if (template.TableRowTest("goods_orders", "[field='sn_code']")) mask += 0x800000;
                    if (template.TableRowTest("goods_orders", "[field='production_date']")) mask += 0x1000000;
                    tagInfo = new Dictionary<string, object> { { "has_orders", true }, { "mask", mask } };
                }
                else
                {
                    tagInfo = new Dictionary<string, object> { { "has_orders", false } };
                }

                template.Tag = tagInfo;
            }

            var contain_goods_orders_ = (bool)tagInfo["has_orders"];
            Dictionary<long, IList<IDictionary<string, object>>> goodsMap = null;

            if (contain_goods_orders_)
            {
                var details = DB.Rows("stockout_order_detail_sales_batch_get", str, tagInfo["mask"]);
                goodsMap = StockoutOrderGroupGoods(details, str);
            }
            // total_boxnum must be put on the rows before DealOrderDetailInfo copies each row into
            // its print dictionary. Adding it after that would not reach the print data.
            if (template != null && template.ContainsTotalBoxNum())
            {
                rows = GetTotalBoxNumByStockoutIds(ordersIds, rows);
            }
            var datas = DealOrderDetailInfo(rows, goodsMap, contain_goods_orders_, seq);
            //检查是否为最后一个波次。波次数量为1
            if (datas.Count == 1 && singleSeq != 0)
            {
                datas[0].Order["picklist_orders"] = singleNum;
                datas[0].Order["picklist_seq_orders"] = singleSeq + "/" + singleNum;
            }

            return datas;
        }

        /// <summary>
        /// Adds total_boxnum to every row whose stockout_id has a match, and returns the same
        /// RowSet. Rows with no match get no key. The lookup is a nested scan, so the cost is rows
        /// × box rows.
        /// </summary>
        public static RowSet GetTotalBoxNumByStockoutIds(List<long> ordersIds, RowSet rows)
        {
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(ordersIds));
            var boxNumRows = DB.Rows("total_box_num_get");
            foreach (Row item in rows)
            {
                var stockout_id = item["stockout_id"].ToLong();
                foreach (Row box in boxNumRows)
                {
                    if (box["stockout_id"].ToLong() == stockout_id)
                    {
                        item["total_boxnum"] = box["total_boxnum"].ToString();
                        break;
                    }
                }
            }
            return rows;
        }

        public static RowSet SalesTradePrintDataDecode(RowSet rows, int type)
        {
            var logisticsIsDecode = Config.Get("is_logistics_print_need_decode", false, false);
            var sendbillIsDecode = Config.Get("is_sendbill_print_need_decode", false, false);
            var need_print_decode_logistics_type = Config.Get("need_print_decode_logistics_type", string.Empty, false);
            var need_print_decode_platform_id = Config.Get("need_print_decode_platform_id", string.Empty, false);
            // Entries are compared exactly, so spaces around commas in the setting stop a match.
            List<string> logistics = need_print_decode_logistics_type.Split(',').ToList<string>();
            List<string> platform = need_print_decode_platform_id.Split(',').ToList<string>();

            // Type 0 always decodes. Type 1 decodes only when sendbill decoding is turned on, and
            // type 2 only when logistics decoding is turned on. Any other type returns the rows
            // unchanged.
            if ((type == 1 && sendbillIsDecode) || (type == 2 && logisticsIsDecode) || type == 0)
            {
                foreach (Row row in rows)
                {
                    var logistics_type = row["logistics_type"].ToString();
                    var platform_id = row["platform_id"].ToString();
                    // A row is decoded only when both its logistics_type and its platform_id are
                    // listed in the comma-separated settings. Splitting an empty setting gives one
                    // empty entry, so with no setting a row only matches if its value's text is
                    // empty.
                    if (logistics.IndexOf(logistics_type) < 0 || platform.IndexOf(platform_id) < 0)
                    {
                        continue;
                    }
                    try
                    {
                        // The returned row is ignored; the result is read in the catch below.
                        DB.Row("sys_ext_cmd", "logistics", "get_plain_receiver_info", row["stockout_id"].ToInteger());
                    }
                    catch (Exception ex)
                    {
                        if (string.IsNullOrEmpty(ex.Message))
                        {
                            continue;
                        }
                        // The plain receiver data comes back as JSON in the exception message from
                        // sys_ext_cmd, not as a return value. An empty message skips the row. Only
                        // flag == "SUCCESS" overwrites the four receiver fields on the row. A
                        // message that is not JSON throws out of this method.
                        Dictionary<string, object> res = (Dictionary<string, object>)CommonUtil.JSON.Decode(ex.Message);
                        if (res["flag"].ToString() == "SUCCESS")
                        {
                            row["receiver_name"] = res["receiver_name"].ToString();
                            row["receiver_telno"] = res["receiver_telno"].ToString();
                            row["receiver_address"] = res["receiver_address"].ToString();
                            row["receiver_mobile"] = res["receiver_mobile"].ToString();
                        }
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// 处理出库单的打印信息
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="goodsMap"></param>
        /// <param name="hasOrders"></param>
        /// <returns></returns>
        public static List<PrintData> DealOrderDetailInfo(RowSet rows, Dictionary<long, IList<IDictionary<string, object>>> goodsMap, bool hasOrders, RefValue<int> seq)
        {
            int start = 0, end = 0;
            string picklist_no = string.Empty;

            var datas = new List<PrintData>();
            foreach (Row row in rows)
            {
                row["has_orders"] = hasOrders;
                var parameters = CommonDealLogisticsPrintInfo(row);
                // Rows must arrive grouped by picklist_no. When the number changes, the group just
                // finished (datas[start..end)) gets its size and each row's position. For example,
                // picklists A, A, B give A rows "1/2" and "2/2"; B is closed after the loop. The
                // first row also enters here, with start == end, so nothing is written.
                if (picklist_no != (string)row["picklist_no"])
                {
                    var count = end - start;
                    for (int i = start; i < end; i++)
                    {
                        datas[i].Order["picklist_orders"] = count;
                        datas[i].Order["picklist_seq_orders"] = (i - start + 1) + "/" + count;
                    }
                    start = end;
                    picklist_no = (string)row["picklist_no"];
                }

                // end counts rows already added to datas. It must go up before the Add below, so
                // that datas[i] for i < end exists when a later group change writes back into it.
                end++;
                if (hasOrders)
                {
                    IList<IDictionary<string, object>> goodsList = new List<IDictionary<string, object>>();
                    if (!goodsMap.IsNullOrEmpty())
                    {
                        try
                        {
                            // A stockout with no detail rows makes the lookup throw. The empty
                            // catch keeps the empty list, so line_num becomes 0 instead of the
                            // whole print failing.
                            goodsList = goodsMap[(long)row["stockout_id"]];
                        }
                        catch { }
                    }
                    parameters["line_num"] = goodsList.Count;
                    datas.Add(
                        new PrintData
                        {
                            Order = parameters,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "goods_orders", goodsList } }
                        }
                        );
                }
                else
                {
                    parameters["line_num"] = "";
                    datas.Add(new PrintData { Order = parameters, Tables = new Dictionary<string, IList<IDictionary<string, object>>>() });
                }

                // seq becomes the highest order_seq seen, so the next batch can pass it to the
                // query. order_seq is read as a long and narrowed to int.
                if ((long)row["order_seq"] > seq.Value)
                    seq.Value = (int)(long)row["order_seq"];
            }

            // Closes the last picklist group, which the in-loop check never reaches. For example,
            // rows B, B, B end here with start 0 and end 3, giving "1/3", "2/3" and "3/3". An
            // empty row set leaves the loop empty.
            var count1 = end - start;
            for (int i = start; i < end; i++)
            {
                datas[i].Order["picklist_orders"] = count1;
                datas[i].Order["picklist_seq_orders"] = (i - start + 1) + "/" + count1;
            }

            return datas;
        }


        /// <summary>
        /// 出库单分组商品
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="str">出库单字符串</param>
        /// <returns></returns>
        public static Dictionary<long, IList<IDictionary<string, object>>> StockoutOrderGroupGoods(RowSet rows, string str = "")
        {
            var goodsMap = new Dictionary<long, IList<IDictionary<string, object>>>();
            var dictGoodsPackSeq = new Dictionary<long, Dictionary<string, List<IDictionary<string, object>>>>();
            IList<IDictionary<string, object>> goodsList;
            // Without an import string, no pack sequence lookup is built and every pack_seq_group
            // stays empty.
            if (!string.IsNullOrEmpty(str))
            {
                var detailRows = DB.Rows("stockout_split_pack_order_detail_by_stockoutids", str);
                foreach (Row detailRow in detailRows)
                {
                    var id = (long)detailRow["stockout_id"];
                    var spec_no = (string)detailRow["spec_no"];
                    List<IDictionary<string, object>> packSeqList = new List<IDictionary<string, object>>();
                    Dictionary<string, List<IDictionary<string, object>>> specPackSeqMap;

                    // Builds a stockout → spec_no → list of split-pack rows lookup. Later rows
                    // with the same pair are appended to the same list.
                    if (!dictGoodsPackSeq.ContainsKey(id))
                    {
                        specPackSeqMap = new Dictionary<string, List<IDictionary<string, object>>>();
                        dictGoodsPackSeq[id] = specPackSeqMap;
                        if (!specPackSeqMap.ContainsKey(spec_no))
                        {
                            specPackSeqMap[spec_no] = packSeqList;
                        }
                    }
                    else
                    {
                        specPackSeqMap = dictGoodsPackSeq[id];
                        if (!specPackSeqMap.ContainsKey(spec_no))
                        {
                            specPackSeqMap[spec_no] = packSeqList;
                        }
                        else
                        {
                            packSeqList = specPackSeqMap[spec_no];
                        }
                    }

                    packSeqList.Add(detailRow);
                }
            }

            foreach (Row row in rows)
            {
                var id = (long)row["stockout_id"];
                var spec_no = (string)row["spec_no"];
                // Every row gets pack_seq_group, empty by default, so the template field always
                // exists.
                row["pack_seq_group"] = String.Empty;
                if (dictGoodsPackSeq.ContainsKey(id) && dictGoodsPackSeq[id].ContainsKey(spec_no))
                {
                    var packSeqCollection = new List<string>();
                    var count = dictGoodsPackSeq[id][spec_no].Count;
                    for (int i = 0; i < count; i++)
                    {
                        // Empty sequence numbers are dropped. The rest keep the query's row order,
                        // which decides how runs are formed.
                        var seqNo = dictGoodsPackSeq[id][spec_no][i]["pack_seq_no"].ToString();
                        if (!string.IsNullOrEmpty(seqNo))
                        {
                            packSeqCollection.Add(seqNo);
                        }
                    }
                    row["pack_seq_group"] = convertPackSeqCollection(packSeqCollection);
                }

                if (!goodsMap.ContainsKey(id))
                {
                    goodsList = new List<IDictionary<string, object>>();
                    goodsMap[id] = goodsList;
                }
                else
                {
                    goodsList = goodsMap[id];
                }
                goodsList.Add(row);
            }

            return goodsMap;
        }

        /// <summary>
        /// Folds pack sequence numbers into runs. For example, "1","2","3","5","7","8" gives
        /// "1-3,5,7-8". A run only continues when each value is exactly one more than the one
        /// before it, so the input order matters: "3","2","1" gives "3,2,1". Null or empty input
        /// gives an empty string.
        /// </summary>
        public static String convertPackSeqCollection(List<string> packSeqCollection)
        {
            string SeqNo = string.Empty;

            if (packSeqCollection.IsNullOrEmpty())
            {
                return string.Empty;
            }
            //收集的波次（根据连续进行分组）
            Dictionary<int, List<int>> collectionDictionary = new Dictionary<int, List<int>>();
            int listIndex = 0;
            //按照连续转分组
            for (int i = 0; i < packSeqCollection.Count; i++)
            {
                var seqNo = packSeqCollection[i].ToInteger();
                // A value that is not the previous one plus one starts a new group. Duplicates
                // also break a run: "2","2" gives "2,2".
                if (i > 0 && seqNo != (packSeqCollection[i - 1].ToInteger() + 1)) //若与前一个不连续，则listId+1，进行下一组的分组
                {
                    listIndex++;
                }
                //集合分组
                if (!collectionDictionary.ContainsKey(listIndex))
                {
                    collectionDictionary.Add(listIndex, new List<int>());
                }
                collectionDictionary[listIndex].Add(seqNo);
            }

            // Group keys are 0..listIndex with no gaps, so indexing by j up to Count covers every
            // group in order.
            for (int j = 0; j < collectionDictionary.Count; j++)
            {
                if (collectionDictionary[j].Count == 1)
                {
                    SeqNo += collectionDictionary[j][0] + ",";
                }
                if (collectionDictionary[j].Count > 1)
                {
                    int start = collectionDictionary[j][0];
                    int end = collectionDictionary[j][collectionDictionary[j].Count - 1];
                    SeqNo += start + "-" + end + ",";
                }
            }
            // Removes the trailing comma added after each group. SeqNo is only empty if there were
            // no groups, and the empty check above already returned for that case.
            if (SeqNo.Length > 0)
            {
                SeqNo = SeqNo.Substring(0, SeqNo.Length - 1);//去除最后一个','
            }
            return SeqNo;
        }

        /// <summary>
        /// These static caches are shared by all calls in the process and filled lazily on first
        /// use or after a miss.
        /// </summary>
        static Dictionary<int, IDictionary<string, object>> ownerCache = null;

        static Dictionary<string, IDictionary<string, object>> shopCache = null;

        public static IDictionary<string, object> GetShopDetail(Row inRow)
        {
            var cache_key = string.Empty;
            try
            {
                // The key is owner_id followed by the lower-cased shop name. For example, owner 12
                // and "ShopA" give "12shopa". A missing key or a null value throws while the key
                // is built, and the catch returns null, so the null check after it rarely matters.
                cache_key = inRow["owner_id"].ToString() + inRow["shop_name"].ToString().ToLower();
                if (inRow["shop_name"] == null)
                {
                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }

            // A miss reloads all shops and rebuilds the static cache. A shop that does not exist
            // therefore causes a full reload on every call and then returns null.
            if (shopCache.IsNullOrEmpty() || !shopCache.ContainsKey(cache_key))
            {
                var rows = DB.Rows("sys_shop_all");
                shopCache = new Dictionary<string, IDictionary<string, object>>();
                foreach (Row row in rows)
                {
                    var dict = row.ToDictionary();
                    try
                    {
                        // Rows whose owner_id or shop_name cannot form a key are skipped, not
                        // cached.
                        var key = row["owner_id"].ToString() + row["shop_name"].ToString().ToLower();
                        shopCache[key] = dict;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
            if (!shopCache.ContainsKey(cache_key))
            {
                return null;
            }
            return shopCache[cache_key];
        }

        public static IDictionary<string, object> GetOwnerDetail(int id)
        {
            // Owner 0 returns an empty dictionary, so the caller skips the owner_ fields.
            if (id == 0) return new Dictionary<string, object>();
            // A miss reloads every owner. After the reload the id must exist, or the indexer
            // throws KeyNotFoundException.
            if (ownerCache.IsNullOrEmpty() || !ownerCache.ContainsKey(id))
            {
                var rows = DB.Rows("sys_goods_owner_all");
                ownerCache = new Dictionary<int, IDictionary<string, object>>();
                foreach (Row row in rows)
                {
                    var dict = row.ToDictionary();
                    ownerCache[(int)row["owner_id"]] = dict;
                }
            }
            return ownerCache[id];
        }

        static Dictionary<int, IDictionary<string, object>> warehouseCache = null;

        public static IDictionary<string, object> GetWarehouseDetail(int id)
        {
            // Same reload-on-miss rule as owners. The stored Row itself is handed to callers, so
            // anything they change on it stays in the cache.
            if (warehouseCache.IsNullOrEmpty() || !warehouseCache.ContainsKey(id))
            {
                var rows = DB.Rows("sys_warehouse_all");
                warehouseCache = new Dictionary<int, IDictionary<string, object>>();
                foreach (Row row in rows)
                {
                    warehouseCache[(int)row["warehouse_id"]] = row;
                }
            }
            return warehouseCache[id];
        }

        /// <summary>
        /// Groups detail rows by pack_id and copies only the listed fields into each goods line. A
        /// row missing any of these columns throws.
        /// </summary>
        public static Dictionary<long, IList<IDictionary<string, object>>> PackRowsToGoodsMap(RowSet rows)
        {
            var goodsMap = new Dictionary<long, IList<IDictionary<string, object>>>();
            IList<IDictionary<string, object>> goodsList;

            foreach (Row row in rows)
            {
                var id = row["pack_id"].ToInteger();
                if (!goodsMap.ContainsKey(id))
                {
                    goodsList = new List<IDictionary<string, object>>();
                    goodsMap[id] = goodsList;
                }
                else
                {
                    goodsList = goodsMap[id];
                }

                var details = new Dictionary<string, object>
                {
                    {"img_url",row["img_url"]},
                    {"spec_no",row["spec_no"]},
                    {"goods_no",row["goods_no"]},
                    {"barcode",row["barcode"]},
                    {"goods_name",row["goods_name"]},
                    {"spec_name",row["spec_name"]},
                    {"spec_code",row["spec_code"]},
                    {"short_name",row["short_name"]},
                    {"base_unit",row["base_unit"]},
                    {"box_num",row["box_num"]},
                    {"unit_ratio",row["unit_ratio"]},
                    {"aux_unit",row["aux_unit"]},
                    {"num",row["num"]},
                    {"price",row["price"]},
                    {"remark",row["remark"]},
                    {"prop1",row["prop1"]},
                    {"prop2",row["prop2"]},
                    {"prop3",row["prop3"]},
                    {"goods_line",row["goods_line"]}
                };
                // seq numbers goods lines from 1 within each pack, in the order the rows arrive.
                details["seq"] = goodsList.Count + 1;
                goodsList.Add(details);
            }
            return goodsMap;
        }

        public delegate void PrintDelegate(int ownerId, int printType);

        public static void ShopPrintSendbill<T>(BaseWindow<T> window, object stockoutIds, int ownerId, PrintDelegate pd)
        {
            string str = string.Empty;
            try
            {
                // A string is taken as an import that has already been made. A long is imported
                // here. Any other type leaves str empty and passes that to the query.
                if (stockoutIds.GetType() == typeof(string))
                {
                    str = stockoutIds.ToString();
                }
                else if (stockoutIds.GetType() == typeof(Int64))
                {
                    str = DB.ImportArray(new List<Int64> { stockoutIds.ToLong() });
                }
                var row = DB.Row("stockout_order_shop_print_sendbill", str);
                // shop_count is the number of shops that forbid automatic slip printing. Only zero
                // lets the print go ahead, through the delegate with print type 1.
                if (row["shop_count"].ToInteger() == 0)
                {
                    pd(ownerId, 1);
                }
                else
                {
                    window.Alert("发货单打印失败，单据中有店铺禁止自动打印发货单", false, "仓储管理系统");
                }
            }
            catch (Exception ex)
            {
                // Any error, including one thrown by the delegate, is shown as an alert and not
                // thrown on.
                window.Alert(ex.Message, false, "仓储管理系统");
            }
        }
    }
}
