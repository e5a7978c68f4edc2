/*
 * Runs a child window for receiving goods against several purchase orders from one supplier at
 * once. The user picks orders, then raises the received quantity on each row by scanning barcodes
 * or typing, groups the unboxed quantity into box codes that are saved and printed as labels, and
 * finally submits the receipt. purchaseMap is the shared state: SelectPurchaseOrder builds it per
 * order and spec with expected quantities, NumChange spreads each row's typed total across those
 * orders, the lower order list reads it for display, and OnClickSubmit turns its non-zero entries
 * into the submitted batch. Each row keeps in_num against packed_num; the difference is what the
 * next box takes, and printBoxCode copies in_num into packed_num once a box is saved. Reset clears
 * the lists and counters and runs when orders are reselected, a warehouse or owner change is
 * confirmed, or a submit succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaldeRix.Model;
using RaldeRix.Service;
using Htmlayout;
using CommonUtil;

namespace RaldeRix.Control
{
    /// <summary>
    /// The attribute binds the class to its HTML view and a fixed 700x350 size; WS_CHILD makes it a
    /// window embedded in a parent rather than a top-level one.
    /// </summary>
    [Window(Title = "批量采购入库",
        View = "stock_in/stockin_batch_purchase.html",
        Width = 700, Height = 350,
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN)]
    class StockinBatchPurchase : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Last accepted warehouse id, used to put the drop-down back when the user declines the
        /// reset prompt in WarehouseChange.
        /// </summary>
        private int oldWarehouseId;
        /// <summary>
        /// Last accepted owner id, used the same way by OwnerChange.
        /// </summary>
        private int oldOwnerId;
        /// <summary>
        /// Spec id of the last row accepted by a scan or an edit; 0 means none yet. The mix-pack
        /// checks compare it with the current spec and look its row up again.
        /// </summary>
        private long lastSpecId;
        /// <summary>
        /// Box code number written on the next label; it is set when a code is generated or a box
        /// is saved, and cleared by Reset.
        /// </summary>
        private string lastBoxCodeNo = string.Empty;
        /// <summary>
        /// Stays null when the sound files fail to load, and PlayAudio is then silent.
        /// </summary>
        private WaveOut audio;
        private bool openVoicePrompt;
        /// <summary>
        /// When true, typed quantities must be whole numbers and out_range_num is shown without
        /// decimals.
        /// </summary>
        private bool isGoodsIntCount;
        private bool isBoxcodeWeight;//装箱限制重量开关
        /// <summary>
        /// Read again from warehouse and owner configuration on every edit and scan, not in
        /// LoadConfig.
        /// </summary>
        private bool isCheckWeight;
        /// <summary>
        /// Kept as the raw configuration string and converted with ToDecimal at each comparison.
        /// </summary>
        private string boxcodeWeightNum = "0";//具体限制多少
        /// <summary>
        /// Grows only in the single-item scan branch while the weight limit is on. It is zeroed
        /// when a box is saved or on Reset.
        /// </summary>
        private decimal curBoxcodeWeight;//当前装箱重量
        private bool boxcodeWeightTip = true;//如果点了确定继续，之后不再提示
        /// <summary>
        /// Number of boxes saved since the last Reset, shown in #pack_num after each scan and box.
        /// </summary>
        private int boxNum;

        //采购单<item,订单map<item,goods_info>> {货品总数，已入库数量}
        private Dictionary<long, Dictionary<long, Dictionary<string, object>>> purchaseMap = new Dictionary<long, Dictionary<long, Dictionary<string, object>>>();
        //预留货品数据
        private Dictionary<long, decimal> preEntryScanNum = new Dictionary<long, decimal>();

        public StockinBatchPurchase()
        {
        }


        /// <summary>
        /// The order matters: configuration and sounds are ready before any handler can play audio,
        /// and the old ids are captured before the position list is bound to the current warehouse.
        /// </summary>
        protected override void OnLoad()
        {
            LoadConfig();
            LoadVoice();

            //更改仓库和货主时的旧值
            oldOwnerId = Q("#owner_list").GetValue().ToInteger();
            oldWarehouseId = Q("#warehouse_list").GetValue().ToInteger();

            //打印模板和打印机
            Q("#print_template").SetValue(LDB.Cfg.Get("stock_boxcode_print_template"), true);
            Q("#printer_list").SetValue(LDB.Cfg.Get("stock_boxcode_print_printer", string.Empty), true);

            Q("#position_list").DbBindSelect("cfg_warehouse_position_get_by_warehouse_type", oldWarehouseId, 1);
            // Restores the position last chosen, which selectChangePosition saves to local
            // configuration on every change.
            Q("#position_list").SetValue(LDB.Cfg.Get("batch_purchase_stockin_last_position_id").ToInteger(), true);

            // Runs last, so when the rebuilt template list has entries its first template replaces
            // the one restored above.
            OnReLoadPrintTemplate();
        }

        private void LoadConfig()
        {
            // The voice switch comes from LDB.Cfg and is written back by OnClickChangeVoice. The
            // other three come from DB.Cfg and are read only here, so a configuration change shows
            // up only after the window is loaded again.
            openVoicePrompt = LDB.Cfg.Get("stocktransfer_open_voice_prompt", false);
            isGoodsIntCount = DB.Cfg.Get("gbl_goods_int_count", false);
            isBoxcodeWeight = DB.Cfg.Get("open_goods_boxcode_weight", false);
            boxcodeWeightNum = DB.Cfg.Get("goods_boxcode_weight_num", "0");
        }

        //选择采购单
        [Click("#btn_select_order")]
        private void SelectPurchaseOrder()
        {
            int ownerId = Q("#owner_list").GetValue().ToInteger();
            int warehouseId = Q("#warehouse_list").GetValue().ToInteger();
            // The picker is opened filtered to statuses 40 and 50 and to the current owner and
            // warehouse; it writes its results back into this same param dictionary.
            Dictionary<string, object> param = new Dictionary<string, object>{
                    {"status",new List<int>(){40,50}}
            };
            param["owner_id"] = ownerId;
            param["warehouse_id"] = warehouseId;
            //设置弹出窗口可多选
            param["multi_selectable"] = true;
            if (DoModal<PurchaseOrderSelectWindow, Dictionary<string, object>>(null, param) != Window.IDOK)
            {
                return;
            }

            string providerName = string.Empty;
            string providerNo = string.Empty;
            List<long> ids = new List<long>();
            // With multi_rows_flag set, the picker returns orderList and every order must share
            // the first order's provider_name; otherwise nothing is loaded and the current state
            // is kept. Without the flag, the single selection's fields sit directly in param.
            if (param["multi_rows_flag"].ToBool())
            {
                List<Dictionary<string, object>> orderList = param["orderList"] as List<Dictionary<string, object>>;
                providerName = orderList[0]["provider_name"].ToString();
                providerNo = orderList[0]["provider_no"].ToString();
                foreach (Dictionary<string, object> supInfo in orderList)
                {
                    ids.Add(supInfo["orderId"].ToLong());
                    string supplierName = supInfo["provider_name"].ToString();
                    if (supplierName != providerName)
                    {
                        Alert("所选采购单属于不同供货商，请重选");
                        return;
                    }
                }
            }
            else
            {
                ids.Add(param["orderId"].ToLong());
                providerName = param["provider_name"].ToString();
                providerNo = param["provider_no"].ToString();
            }

            // The imported id array is passed only to the first detail query; the order list query
            // and the _ex query below receive no ids and run after this import.
            string purchaseIds = DB.ImportArray(ids);

            // Reset runs before the new binds, so earlier rows, purchaseMap, pre-entry counts and
            // the box count are dropped.
            Reset();
            Q("#provider_name").SetValue(providerName, true);
            Q("#provider_no").SetValue(providerNo, true);
            //by id+warehouse
            Q("#order_detail_list").DbBind("purchase_order_detail_get_by_purchase_ids", warehouseId, ownerId, purchaseIds);
            Q("#purchase_order_list").DbBind("purchase_order_get_by_purchase_ids");

            // Builds purchase_id -> spec_id -> {expect_num, in_num = 0}. Several rows for the same
            // purchase and spec add up their expect_num: rows of 3 and 2 for spec 7 in order 100
            // give expect_num 5.
            this.purchaseMap = new Dictionary<long, Dictionary<long, Dictionary<string, object>>>();
            Dictionary<long, Dictionary<string, object>> value = new Dictionary<long, Dictionary<string, object>>();
            RowSet rows = DB.Rows("purchase_order_detail_get_by_purchase_ids_ex", warehouseId, ownerId);
            foreach (Row row in rows)
            {
                long specId = row["spec_id"].ToLong();
                decimal expectNum = row["expect_num"].ToDecimal(0);
                long purchaseId = row["purchase_id"].ToLong();

                Dictionary<string, object> detailMap = new Dictionary<string, object>();
                detailMap["expect_num"] = expectNum;//发放的数量
                detailMap["in_num"] = 0;//已入库的数量
                if (this.purchaseMap.ContainsKey(purchaseId))
                {
                    Dictionary<long, Dictionary<string, object>> detailList = this.purchaseMap[purchaseId];

                    if (detailList.ContainsKey(specId))
                    {
                        decimal preExpectNum = detailList[specId]["expect_num"].ToDecimal(0);
                        detailList[specId]["expect_num"] = preExpectNum + expectNum;//发放的数量
                    }
                    else
                    {
                        detailList.Add(specId, detailMap);
                    }

                    this.purchaseMap[purchaseId] = detailList;
                    continue;
                }

                // The first row of a purchase stores its detail in value and registers value as
                // that purchase's map. A fresh dictionary is then made so the next purchase does
                // not share it; later rows of the same purchase take the branch above.
                value[specId] = detailMap;
                this.purchaseMap[purchaseId] = value;
                value = new Dictionary<long, Dictionary<string, object>>();
            }
        }

        //编辑入库数量
        [LostFocus("[field = in_num]")]
        private void editInNum(Element el)
        {
            // Runs when an in_num cell loses focus. On any failed check it puts back last_in_num
            // (set by NumChange, or "0" if never set), refocuses the cell and stops. On success it
            // redistributes the row through NumChange and refreshes the scanned count and the
            // pre-entry prompt.
            if (el == null)
            {
                return;
            }

            Element tr = el.SelectParent("tr", 0);
            long specId = tr.GetData("spec_id", 0L);
            decimal goodsGrossWeight = tr.Field("gross_weight").DecimalValue;//单个货品重量
            string oldValue = tr.GetData("last_in_num", string.Empty);

            int warehouseId = Q("#warehouse_list").IntegerValue;
            int ownerId = Q("#owner_list").IntegerValue;
            int confirmNum = 0;
            decimal intCount = 0;
            // Both switches depend on the current warehouse and owner, so they are read on every
            // edit.
            bool checkNum = DB.Cfg.Get("stockin_purchase_check_num", warehouseId, ownerId, false);//扫描数量不允许超过预期数量
            isCheckWeight = DB.Cfg.Get("stockin_check_weight", warehouseId, ownerId, false);//入库校验重量
            try
            {
                if (el.AttrExists("invalid"))
                {
                    throw new Exception("输入数据不合法");
                }

                intCount = tr.Field("in_num").DecimalValue;
                decimal ExpectNum = tr.Field("expect_num").GetValue().ToDecimal(0);
                decimal PackedNum = tr.Field("packed_num").DecimalValue;
                // A value below packed_num is not restored to the old input: the row is raised to
                // packed_num, and NumChange spreads that value before focus returns to the cell.
                if (PackedNum > intCount)
                {
                    Alert("输入的数量不能小于已装箱的数量");
                    tr.Field("in_num").SetValue(PackedNum.ToString(), true);
                    NumChange(tr);
                    tr.Q("[field='in_num']").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }

                if (isCheckWeight && goodsGrossWeight == 0)
                {
                    throw new Exception("开启了入库校验重量，请先维护货品重量！");
                }

                if (isGoodsIntCount)//开启整数配置的
                {
                    // Any fractional part leaves a non-zero difference and rejects the value, so 3
                    // passes and 2.5 is refused.
                    if ((intCount.ToDecimal(0) - intCount.ToInteger()) != 0)
                    {
                        throw new Exception("整数配置下，不允许输入小数！");
                    }
                }

                if (checkNum && intCount > ExpectNum)
                {
                    throw new Exception("输入数量不允许超过预期数量");
                }

                //不允许混装
                if (Q("#not_allow_mix_pack").GetValue().ToBool())
                {
                    // When the previous spec differs from this one, its row must still be found in
                    // the detail list.
                    Element lastTr = Q(string.Format("#order_detail_list > tr[data-spec_id = {0}]", lastSpecId));
                    if (lastSpecId != specId && lastSpecId != 0 && lastTr == null)
                    {
                        throw new Exception("未知错误！");
                    }

                    // Counts rows whose in_num differs from packed_num, and only while the edited
                    // row's in_num is non-zero. More than one such row means two specs are waiting
                    // to be boxed: for example, row A at 3 with 0 packed plus an edit of row B to
                    // 2 with 0 packed gives a count of 2 and is rejected.
                    Q("#order_detail_list").ForEach(delegate (Element element)
                    {
                        //未装箱的货品
                        if (element.Field("in_num").DecimalValue != element.Field("packed_num").DecimalValue
                        && tr.Field("in_num").DecimalValue != 0)
                        {
                            confirmNum++;
                        }
                    }, "tr:not([deleted]):not(.header)");

                    if (confirmNum > 1)
                    {
                        throw new Exception("勾选【装箱时禁止混装】配置后不允许混装，请先装箱！");
                    }
                }
            }
            catch (Exception ex)
            {
                PlayAudio("f");
                Alert(ex.Message);
                tr.Field("in_num").SetValue(oldValue == string.Empty ? "0" : oldValue, true);
                tr.Q("[field='in_num']").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            // Only a value that passed every check becomes the reference for the next mix-pack
            // check.
            lastSpecId = specId;
            NumChange(tr);

            //更新扫描数量
            decimal scanGoodsNum = 0;
            // Sums in_num minus packed_num over the detail rows, which is the quantity not yet
            // boxed. Rows at 5/2 and 3/3 give 3.
            ForEach(delegate (Element element)
            {
                decimal subNum = element.Field("in_num").DecimalValue - element.Field("packed_num").DecimalValue;
                scanGoodsNum += subNum;
            }, "#order_detail_list > tr:not(.header)");

            //判断是否为预留货品
            Row goodsInfo = DB.Row("get_is_pre_entry_goods", specId, warehouseId);
            long wishPreEntryId = 0;
            if (goodsInfo != null)
            {
                wishPreEntryId = goodsInfo["rec_id"].ToLong();
            }
            if (wishPreEntryId > 0)
            {
                DB.Exec("update_pre_entry_goods_operator", wishPreEntryId);
                preEntryScanNum[wishPreEntryId] = intCount;
                int totalNum = goodsInfo["total_num"].ToInteger();
                if (preEntryScanNum[wishPreEntryId] < totalNum)
                {
                    Q("#message").SetStyleAttr("color", "blue", true);
                    Q("#show_num").SetStyleAttr("color", "blue", true);
                    Q("#message").SetValue("预留货品：" + goodsInfo["spec_no"], true);
                    Q("#scan_goods_num").SetValue(preEntryScanNum[wishPreEntryId], true);
                    Q("#pack_num").SetValue(totalNum, true);
                    Q("#message").SetStyleAttr("display", "block", true);
                    Q("#show_num").SetStyleAttr("display", "block", true);
                    PlayAudio("p");
                    return;
                }
                else if (preEntryScanNum[wishPreEntryId] == totalNum)
                {
                    Q("#message").SetStyleAttr("color", "red", true);
                    Q("#show_num").SetStyleAttr("color", "red", true);
                    Q("#message").SetValue("预留货品结束：" + goodsInfo["spec_no"], true);
                    Q("#scan_goods_num").SetValue(preEntryScanNum[wishPreEntryId], true);
                    Q("#pack_num").SetValue(totalNum, true);
                    Q("#message").SetStyleAttr("display", "block", true);
                    Q("#show_num").SetStyleAttr("display", "block", true);
                    PlayAudio("d");
                    return;
                }

            }

            // Normal display: box count, focus back on the barcode box, message hidden, and the
            // red unboxed count rounded to four decimals.
            Q("#pack_num").SetValue(boxNum, true);
            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
            Q("#message").SetStyleAttr("display", "none", true);//消息隐藏
            Q("#show_num").SetStyleAttr("color", "red", true);
            Q("#show_num").SetStyleAttr("display", "block", true);
            Q("#scan_goods_num").SetValue(Math.Round(scanGoodsNum, 4).ToString(), true);

        }

        /// <summary>
        /// Keeps a row consistent after its in_num changes: the difference from expected, the
        /// restore value, the changed mark, the split across orders in purchaseMap, the row colour
        /// and the lower detail list. Every path that sets in_num calls it.
        /// </summary>
        private void NumChange(Element tr)
        {
            long specId = tr.GetData("spec_id", 0L);
            decimal inNum = tr.Field("in_num").GetValue().ToDecimal(0);
            decimal expectNum = tr.Field("expect_num").GetValue().ToDecimal(0);
            // For example, in_num 12 and expect_num 10 show "2.0000", or "2" with integer counts
            // on.
            decimal subNum = inNum - expectNum;
            tr.Field("out_range_num").SetValue(subNum.ToString("0.0000"), true);

            if (isGoodsIntCount)//开启整数配置
            {
                tr.Field("out_range_num").SetValue(subNum.ToString("0"), true);
            }

            // editInNum restores this value when the next typed input is rejected.
            tr.SetData("last_in_num", inNum.ToString());//保留上次的输入值

            //检查变颜色
            if (inNum > tr.Field("packed_num").DecimalValue)
            {
                // The changed mark flags rows with unboxed quantity; printBoxCode collects only
                // rows carrying it.
                tr.SetAttr("changed", "1", true);
            }
            else
            {
                tr.RemoveAttr("changed", true);
            }

            //移动顺序 从近向远移动
            int index = 0;//循环次数
            long lastPurchaseId = 0;//上次循环的采购单id
            Dictionary<long, decimal> map = new Dictionary<long, decimal>();

            // Walks the orders in the order the map's keys are copied, giving each order that
            // contains the spec up to its expect_num. For example, orders A (expect 5) and B
            // (expect 3) with in_num 10: A gets 5, leaving 5; B gets 3, leaving 2. lastPurchaseId
            // ends as the last order holding the spec.
            long[] keys = new long[this.purchaseMap.Count];
            this.purchaseMap.Keys.CopyTo(keys, 0);
            for (index = 0; index < this.purchaseMap.Count; index++)
            {
                long purchaseId = keys[index];
                Dictionary<long, Dictionary<string, object>> detailMp = this.purchaseMap[purchaseId];
                if (detailMp.ContainsKey(specId))
                {
                    Dictionary<string, object> info = detailMp[specId];
                    decimal expectNums = info["expect_num"].ToDecimal(0);

                    info["in_num"] = expectNums >= inNum ? inNum : expectNums;
                    detailMp[specId] = info;
                    this.purchaseMap[purchaseId] = detailMp;

                    inNum = inNum - info["in_num"].ToDecimal(0);
                    if (inNum < 0)
                    {
                        inNum = 0;
                    }

                    lastPurchaseId = purchaseId;
                }
            }

            // After the loop index always equals the count, so this runs whenever quantity is left
            // over. The rest goes onto the last order holding the spec: in the example above, B
            // ends at 3 + 2 = 5.
            if (this.purchaseMap.Count == index && inNum > 0)//剩余的数量放在最后一个采购单
            {
                Dictionary<long, Dictionary<string, object>> detailMp = this.purchaseMap[lastPurchaseId];
                Dictionary<string, object> info = detailMp[specId];
                info["in_num"] = info["in_num"].ToDecimal(0) + inNum;
                detailMp[specId] = info;
                this.purchaseMap[lastPurchaseId] = detailMp;

            }

            //检查变颜色
            ChangeTrColor(tr);

            //底部列表是否刷新
            tr = Q("#purchase_order_list > tr:checked");
            // The lower list is refreshed only when exactly one order row is checked, reading each
            // shown spec's share from purchaseMap.
            List<long> selected = Q("#purchase_order_list").SelectedRowsId(false);
            if (tr != null && selected.Count == 1)
            {
                long purchaseId = tr.RecId();
                ForEach(delegate (Element element)
                {
                    specId = element.GetData("spec_id", 0).ToLong();
                    Dictionary<long, Dictionary<string, object>> detailMp = this.purchaseMap[purchaseId];
                    Dictionary<string, object> info = detailMp[specId];
                    decimal willInNum = info["in_num"].ToDecimal(0);
                    element.Field("will_in_num").SetValue(willInNum.ToString(), true);

                }, "#purchase_order_detail_list > tr:not(.header)");
            }
        }

        [ClickTR("#purchase_order_list > tr:not(.header)")]
        private void OnClickOrderList()
        {
            // Binds the clicked order's details and fills will_in_num from purchaseMap. It relies
            // on every listed spec being present in that order's map.
            Element tr = Q("#purchase_order_list>tr:checked");
            if (tr == null)
            {
                return;
            }

            long purchaseId = tr.RecId();
            int warehouseId = tr.GetData("warehouse_id", 0);
            int ownerId = tr.GetData("owner_id", 0);
            Q("#purchase_order_detail_list").DbBind("purchase_order_detail_get_ex", purchaseId, warehouseId, ownerId);
            ForEach(delegate (Element element)
            {
                long specId = element.GetData("spec_id", 0).ToLong();
                Dictionary<long, Dictionary<string, object>> detailMp = this.purchaseMap[purchaseId];
                Dictionary<string, object> info = detailMp[specId];
                string willInNum = info["in_num"].ToString();
                element.Field("will_in_num").SetValue(willInNum, true);

            }, "#purchase_order_detail_list > tr:not(.header)");
        }

        [SelectChanged("#warehouse_list")]
        private void WarehouseChange()
        {
            // A list with at most one child counts as having no orders loaded. Otherwise,
            // accepting the prompt resets everything and rebinds the positions, and declining puts
            // the old warehouse back.
            int warehouseId = Q("#warehouse_list").GetValue().ToInteger();
            if (Q("#purchase_order_list").ChildrenCount > 1)
            {
                if (Confirm("更改仓库后, 将会重置, 是否继续?"))
                {
                    Reset();
                    oldWarehouseId = warehouseId;
                    Q("#position_list").DbBindSelect("cfg_warehouse_position_get_by_warehouse_type", warehouseId, 1);
                }
                else
                {
                    Q("#warehouse_list").SetValue(oldWarehouseId, true);
                }

                return;
            }

            oldWarehouseId = warehouseId;
            Q("#position_list").DbBindSelect("cfg_warehouse_position_get_by_warehouse_type", warehouseId, 1);

        }

        [SelectChanged("#owner_list")]
        private void OwnerChange()
        {
            // Works the same way as WarehouseChange, but no position list depends on the owner, so
            // nothing is rebound.
            int ownerId = Q("#owner_list").GetValue().ToInteger();
            //只有改变了才提示, 没有选择货品下拉列表不触发此操作
            if (Q("#purchase_order_list").ChildrenCount > 1)
            {
                if (Confirm("更改货主后, 将会重置, 是否继续?"))
                {
                    oldOwnerId = ownerId;
                    Reset();
                }
                else
                {
                    Q("#owner_list").SetValue(oldOwnerId, true);
                }

                return;
            }

            oldOwnerId = ownerId;
        }

        [SelectChanged("#position_list")]
        private void selectChangePosition()
        {
            int position = Q("#position_list").GetValue().ToInteger();
            // Saved locally so that OnLoad can select this position the next time the window
            // opens.
            LDB.Cfg.Set("batch_purchase_stockin_last_position_id", position);

        }

        [Click("#btn_set_expect_count")]
        private void OnClickSetExpectCount()
        {
            // With mix-pack on, the fill is refused when the detail list has more than two
            // children.
            if (Q("#not_allow_mix_pack").GetValue().ToBool() && Q("#order_detail_list").ChildrenCount > 2)
            {
                PlayAudio("f");
                Alert("勾选【装箱时禁止混装】配置后，有多条货品明细时不允许使用该功能！");
                return;
            }

            decimal scanGoodsNum = 0;
            // Sets each non-deleted row's in_num to its expect_num, with negatives clamped to 0,
            // and runs NumChange per row so purchaseMap fills every order. It then totals the
            // unboxed quantity. packed_num is not checked here.
            ForEach(delegate (Element element)
            {
                decimal expectNum = element.Field("expect_num").GetValue().ToDecimal(0);
                expectNum = expectNum > 0 ? expectNum : 0;
                element.Field("in_num").SetValue(expectNum.ToString(), true);
                NumChange(element);

                decimal subNum = element.Field("in_num").DecimalValue - element.Field("packed_num").DecimalValue;
                scanGoodsNum += subNum;
            }, "#order_detail_list>tr:not([deleted]):not(.header)");//tr为埋单的,不参与统计
            Q("#show_num").SetStyleAttr("display", "block", true);
            Q("#scan_goods_num").SetValue(Math.Round(scanGoodsNum, 4).ToString(), true);

        }

        [Click("#btn_barcode")]
        private void OnScanBarcode()
        {
            // The input is cleared before any check, so every early return leaves an empty barcode
            // box.
            string barcode = Q("#edt_barcode").StringValue.Trim();
            Q("#edt_barcode").SetValue(string.Empty, true);

            if (Q("#purchase_order_list").ChildrenCount <= 1)
            {
                PlayAudio("f");
                Alert("请先添加采购单");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            if (barcode.ToString().Length == 0)
            {
                PlayAudio("f");
                Alert("条码不能为空");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            int ownerId = Q("#owner_list").GetValue().ToInteger();
            int warehouseId = Q("#warehouse_list").GetValue().ToInteger();

            RowSet rowSet = null;
            try
            {
                // Lookup errors are shown and end the scan, and a null result means no goods
                // matched.
                rowSet = UtilsFunction.GetGoodsByScan<Dictionary<string, object>>(this, barcode, ownerId);
            }
            catch (Exception ex)
            {
                ShowException(ex);
                PlayAudio("f");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            if (rowSet == null)
            {
                PlayAudio("f");
                Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            Row row = rowSet.CurrentRow;
            int isMixed = 0;//是否为混合货品
            bool checkNum = DB.Cfg.Get("stockin_purchase_check_num", warehouseId, ownerId, false);//扫描数量不允许超过预期数量
            // The type of the first returned row picks the branch. Type 4 is handled in the else
            // branch below, and 0, 2 and 7 are told apart inside this one.
            if ((isMixed = row["type"].ToInteger()) != 4)//非整箱码
            {
                decimal num = 0;
                int specId = 0;
                decimal goodsGrossWeight = 0;//扫描货品的重量
                if (isMixed == 0)//混合条码
                {
                    // For type 0, only rows whose spec has a detail row are kept, each adding 1.
                    // Several matches open GoodsBarcodeSelectWindow and its choice wins. With no
                    // match specId stays 0, and the row lookup below reports that the goods are
                    // not in the orders.
                    int scanRowCount = 0;
                    List<Row> scanRows = new List<Row>();
                    Dictionary<int, decimal> dicWeight = new Dictionary<int, decimal>();//重量按specId归类
                    foreach (Row r in rowSet)
                    {
                        int tmp_specId = r["spec_id"].ToInteger();
                        //如果采购单里有该条码对应货品
                        if (Q($"#order_detail_list > tr[data-spec_id = {tmp_specId}]") != null)
                        {
                            scanRowCount++;
                            scanRows.Add(r);
                            specId = r["spec_id"].ToInteger();
                            num = 1;
                            goodsGrossWeight = r["gross_weight"].ToDecimal(0);
                            dicWeight[specId] = goodsGrossWeight;
                        }
                    }

                    if (scanRowCount > 1)
                    {
                        Dictionary<string, object> spec_info = new Dictionary<string, object>
                        {
                            { "spec_info", scanRows }
                        };
                        //跳转到条码选择货品窗口
                        if (DoModal<GoodsBarcodeSelectWindow, Dictionary<string, object>>(null, spec_info) == Window.IDOK)
                        {
                            specId = spec_info["spec_id"].ToInteger();
                            num = 1;
                            goodsGrossWeight = dicWeight[specId];//选中的货品的重量
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                else
                {
                    // Types 2 and 7 are refused outright.
                    if (isMixed == 2)
                    {
                        PlayAudio("f");
                        Alert("暂不支持强序列号货品");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                        return;
                    }
                    else if (isMixed == 7)
                    {
                        PlayAudio("f");
                        Alert("暂不支持弱序列号货品");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                        return;
                    }

                    specId = row["spec_id"].ToInteger();
                    // Any other type adds the number of returned rows when there are several, for
                    // example 3 rows adding 3, and otherwise the single row's num column.
                    if (rowSet.Count > 1)//一品多规
                    {
                        num = rowSet.Count;
                    }
                    else
                    {
                        num = row["num"].ToInteger();
                    }
                    goodsGrossWeight = row["gross_weight"].ToDecimal(0);
                }

                Element tr = Q($"#order_detail_list > tr[data-spec_id = {specId}]");//找到的货品所在的行
                if (tr == null)
                {
                    PlayAudio("f");
                    Alert("该货品不在这些采购单中");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }

                // The weight limit needs a gross weight, because a zero weight would never push
                // the box over the limit.
                if (isBoxcodeWeight && goodsGrossWeight == 0)
                {
                    Alert("开启装箱重量限制，请先维护货品重量！");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }

                isCheckWeight = DB.Cfg.Get("stockin_check_weight", warehouseId, ownerId, false);//入库校验重量
                if (isCheckWeight && goodsGrossWeight == 0)
                {
                    Alert("开启了入库重量校验，请先维护货品的重量！");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }

                //不允许混装
                bool notAllowPack = false;
                // With mix-pack on, any other non-deleted row with in_num different from
                // packed_num blocks the scan. The return inside the delegate only ends that row's
                // callback, so notAllowPack carries the result out.
                if (Q("#not_allow_mix_pack").GetValue().ToBool())
                {
                    Element lastTr = Q($"#order_detail_list > tr[data-spec_id = {lastSpecId}]");
                    if (lastSpecId != specId && lastSpecId != 0 && lastTr == null)
                    {
                        PlayAudio("f");
                        Alert("未知错误");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                        return;
                    }

                    Q("#order_detail_list").ForEach(delegate (Element element)
                    {
                        //未装箱的货品
                        if (element.Field("in_num").DecimalValue != element.Field("packed_num").DecimalValue && element != tr)
                        {
                            PlayAudio("f");
                            notAllowPack = true;
                            Alert("勾选【装箱时禁止混装】配置后不允许混装，请先装箱！");
                            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                            return;
                        }
                    }, "tr:not([deleted]):not(.header)");
                }

                if (notAllowPack)
                {
                    return;
                }

                lastSpecId = specId;
                decimal expectNums = tr.Field("expect_num").DecimalValue;
                decimal oldStockinNum = tr.Field("in_num").GetValue().ToDecimal(0);
                decimal newStockinNum = oldStockinNum + num;
                // The cap is checked against the total after this scan, not against the increment.
                if (checkNum && newStockinNum > expectNums)
                {
                    PlayAudio("f");
                    Alert("扫描数量不允许超过预期数量");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }

                if (isBoxcodeWeight && boxcodeWeightTip)
                {
                    // Compares the limit with the running weight plus this scan. With a limit of
                    // "10", 8 already counted and 1 unit of 2.5, 10.5 exceeds 10 and asks for
                    // confirmation. Accepting turns later prompts off until a box is saved or
                    // Reset, and the weight is added in either case.
                    if (boxcodeWeightNum.ToDecimal(0) < curBoxcodeWeight + num * goodsGrossWeight)
                    {
                        if (Confirm("箱码内货品超重，是否继续？"))
                        {
                            boxcodeWeightTip = false;
                        }
                        else
                        {
                            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                            return;
                        }
                    }

                    curBoxcodeWeight = curBoxcodeWeight + num * goodsGrossWeight;
                }

                PlayAudio("s");
                // The row takes the new total, becomes the only checked row, scrolls into view,
                // and then NumChange spreads it across the orders.
                tr.Field("in_num").SetValue(newStockinNum.ToString(), true);
                Q("#order_detail_list").Xcall("unselect_all");
                //把tr选中，放到最上方
                tr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();

                NumChange(tr);

                //如果为预留货品
                if (isMixed == 0)
                {
                    // Only type 0 scans count toward pre-entry, and each scan adds 1 whatever num
                    // was. The prompt logic matches editInNum and returns before the normal
                    // display.
                    Row goodsInfo = DB.Row("get_is_pre_entry_goods", specId, warehouseId);
                    long wishPreEntryId = 0;
                    if (goodsInfo != null)
                    {
                        wishPreEntryId = goodsInfo["rec_id"].ToLong();
                    }
                    if (wishPreEntryId > 0)
                    {
                        DB.Exec("update_pre_entry_goods_operator", wishPreEntryId);
                        if (preEntryScanNum.ContainsKey(wishPreEntryId))
                        {
                            preEntryScanNum[wishPreEntryId] += 1;
                        }
                        else
                        {
                            preEntryScanNum[wishPreEntryId] = 1;
                        }

                        int totalNum = goodsInfo["total_num"].ToInteger();
                        if (preEntryScanNum[wishPreEntryId] < totalNum)
                        {
                            Q("#message").SetStyleAttr("color", "blue", true);
                            Q("#show_num").SetStyleAttr("color", "blue", true);
                            Q("#message").SetValue("预留货品：" + goodsInfo["spec_no"], true);
                            Q("#scan_goods_num").SetValue(preEntryScanNum[wishPreEntryId], true);
                            Q("#pack_num").SetValue(totalNum, true);
                            Q("#message").SetStyleAttr("display", "block", true);
                            Q("#show_num").SetStyleAttr("display", "block", true);
                            PlayAudio("p");
                            return;
                        }
                        else if (preEntryScanNum[wishPreEntryId] == totalNum)
                        {
                            Q("#message").SetStyleAttr("color", "red", true);
                            Q("#show_num").SetStyleAttr("color", "red", true);
                            Q("#message").SetValue("预留货品结束：" + goodsInfo["spec_no"], true);
                            Q("#scan_goods_num").SetValue(preEntryScanNum[wishPreEntryId], true);
                            Q("#pack_num").SetValue(totalNum, true);
                            Q("#message").SetStyleAttr("display", "block", true);
                            Q("#show_num").SetStyleAttr("display", "block", true);
                            PlayAudio("d");
                            return;
                        }
                    }
                }

            }
            else
            {//整箱码扫描
                // Every row of the scanned box is validated first: it must be in the orders, not
                // have is_sn_enable set to 1, and stay under the cap. Each row's index and new
                // total go into specMoreList, keyed by spec id and by "num_" plus the spec id.
                // Rows change only after all of them pass, so a rejected box leaves the list
                // untouched.
                Dictionary<string, object> specMoreList = new Dictionary<string, object>();
                if (Q("#not_allow_mix_pack").GetValue().ToBool())
                {
                    PlayAudio("f");
                    Alert("勾选【装箱时禁止混装】配置后不允许扫描多货品箱码");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
                foreach (Row r in rowSet)//多货品箱码扫描检测
                {
                    decimal scanNum = r["num"].ToDecimal(0);
                    long scanSpecId = r["spec_id"].ToLong();
                    Element tr = Q($"#order_detail_list > tr[data-spec_id = {scanSpecId}]");
                    if (tr == null)
                    {
                        PlayAudio("f");
                        Alert("扫描的多货品箱码的货品中，" + r["spec_no"].ToString() + "不在这些采购单中");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                        return;
                    }

                    // The serial flag is read per spec with a separate query, not from the scan
                    // result.
                    Row rr = DB.Row("goods_spec_get_by_spec_id", scanSpecId);
                    if (rr["is_sn_enable"].ToInteger() == 1)
                    {
                        PlayAudio("f");
                        Alert("扫描的多货品箱码的货品中，" + rr["spec_no"].ToString() + "是强序列号货品，不允许多货品箱码扫描");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                        return;
                    }

                    decimal expectNums = tr.Field("expect_num").DecimalValue;
                    decimal oldStockinNum = tr.Field("in_num").GetValue().ToDecimal(0);
                    decimal newStockinNum = oldStockinNum + scanNum;
                    if (checkNum && newStockinNum > expectNums)
                    {
                        PlayAudio("f");
                        Alert("货品 " + r["spec_no"].ToString() + " 扫描数量超过预期数量");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                        return;
                    }

                    specMoreList[scanSpecId.ToString()] = tr.Index;
                    specMoreList["num_" + scanSpecId.ToString()] = newStockinNum;
                }

                PlayAudio("s");//放在此处保证了所有规则校验通过才会语音播报
                Element lastTr = null;
                Q("#order_detail_list").Xcall("unselect_all");
                foreach (Row r in rowSet)
                {
                    string str = r["spec_id"].ToString();
                    // Rows are found again by the index stored in the first pass, and every
                    // written row is checked and passed through NumChange.
                    Element tr = Q("#order_detail_list").Child(specMoreList[str].ToInteger());
                    tr.Field("in_num").SetValue(specMoreList["num_" + str].ToInteger(), true);
                    tr.SetState(ElementState.STATE_CHECKED, 0, true);
                    NumChange(tr);//检查变颜色
                    lastTr = tr;
                }

                //把最后一个扫描的tr滚动到视图
                if (lastTr != null)
                {
                    lastTr.ScrollToView();
                }
            }

            //更新扫描数量
            decimal scanCount = 0;
            ForEach(delegate (Element element)
            {
                decimal subNum = element.Field("in_num").DecimalValue - element.Field("packed_num").DecimalValue;
                scanCount += subNum;
            }, "#order_detail_list>tr:not([deleted]):not(.header)");
            Q("#scan_goods_num").SetValue(Math.Round(scanCount, 4).ToString(), true);
            Q("#pack_num").SetValue(boxNum, true);
            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
            Q("#show_num").SetStyleAttr("color", "red", true);
            Q("#show_num").SetStyleAttr("display", "block", true);
            Q("#message").SetStyleAttr("display", "none", true);//消息隐藏
        }

        //保存
        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            int ownerId = Q("#owner_list").GetValue().ToInteger();
            int warehouseId = Q("#warehouse_list").GetValue().ToInteger();
            int positionId = Q("#position_list").GetValue().ToInteger();


            // Checks run in order: orders loaded, position chosen, warehouse, then owner. The
            // first failure alerts and stops.
            if (Q("#purchase_order_list").ChildrenCount <= 1)
            {
                Alert("请先添加采购单");
                return;
            }

            if (positionId <= 0)
            {
                Alert("请先暂存区选择货位");
                return;
            }

            if (warehouseId <= 0)
            {
                Alert("仓库不能为空");
                return;
            }

            if (ownerId <= 0)
            {
                Alert("货主不能为空");
                return;
            }

            List<object> sqlParam = new List<object>();
            // Flattens purchaseMap into rows of [purchaseId, query string of {expect_num, in_num},
            // specId] and skips entries with in_num 0. If nothing is left, nothing is sent.
            foreach (var item in this.purchaseMap)
            {
                long purchaseId = item.Key;
                Dictionary<long, Dictionary<string, object>> detailMp = item.Value;
                foreach (var el in detailMp)
                {
                    long specId = el.Key;
                    Dictionary<string, object> info = el.Value;
                    if (info["in_num"].ToDecimal(0) == 0)
                    {
                        continue;
                    }

                    sqlParam.Add(new object[] { purchaseId, Window.ToQueryParam(info), specId });
                }
            }

            if (sqlParam.Count == 0)
            {
                Alert("请填写入库货品数量");
                return;
            }

            // The rows are imported as JSON before the insert call. A result code of 0 means
            // success and triggers Reset, any other code shows error_msg, and a null or empty row
            // gives a generic error.
            DB.Exec("sys_import_tmp", JSON.Stringify(sqlParam));
            Row info1 = DB.Row("stockin_order_batch_purchase_insert", warehouseId, ownerId, positionId);
            if (info1 == null || info1.Count == 0)
            {
                Alert("提交异常：未知错误");
            }
            else if (info1["code"].ToInteger() != 0)
            {
                Alert(info1["error_msg"].ToString());
            }
            else
            {
                Alert("提交成功");
                Reset();
            }

        }

        [Click("#open_voice_prompt")]
        private void OnClickChangeVoice()
        {
            openVoicePrompt = Q("#open_voice_prompt_status").GetValue().ToBool();
            LDB.Cfg["stocktransfer_open_voice_prompt"] = openVoicePrompt;
        }

        //入库时的订单状态右键
        [Command("#mnu_chg_stockin_status > li")]
        private void ChangeStockinStauts(Element e)
        {
            List<long> ids = Q("#purchase_order_list").SelectedRowsId(false);
            // Does nothing unless a menu item was chosen and at least one order is selected.
            if (e.TagName == "li" && ids.Count != 0)
            {

                int status = e.AttrLong("value").ToInteger();
                // Imports the selected ids for the status change, then imports the ids of every
                // listed order before rebinding, because the list query takes no id argument.
                DB.Exec("sys_import_tmp", JSON.Stringify(ids));
                DB.Exec("purchase_order_chg_status", status);
                DB.Exec("sys_import_tmp", JSON.Stringify(Q("#purchase_order_list").AllRowsId()));
                Q("#purchase_order_list").DbBind("purchase_order_get_by_purchase_ids");
            }
        }

        [Click("#btn_create")]
        private void OnClickCreateBoxCode()
        {
            // Draws the next number from the goods_boxcode series, shows it in the field and keeps
            // it for the label.
            Row rr = DB.Row("gain_fn_sys_no_value", "goods_boxcode");
            Q("[field='boxcode_no']").SetValue(rr["name"].ToString(), true);
            lastBoxCodeNo = rr["name"].ToString();
        }

        [Click("#boxcode_print")]
        private void printBoxCode()
        {
            // trIndex ends as the index of the last row collected. curSpecBoxNum ends as the last
            // visited changed row's in_num minus packed_num, and both feed the label printed at
            // the end.
            int trIndex = 0;
            List<object> specList = new List<object>();
            List<Dictionary<string, object>> specMoreList = new List<Dictionary<string, object>>();//多货品集合
            Dictionary<string, object> singleSpecInfo = new Dictionary<string, object>();//单个货品信息
            int ownerId = Q("#owner_list").GetValue().ToInteger();
            int positionId = Q("#position_list").GetValue().ToInteger();
            decimal curSpecBoxNum = 0;//记录每个货品装箱的数量

            try
            {
                // Visits only rows marked changed. An invalid in_num cell aborts the whole box,
                // and rows whose unboxed quantity is 0 are left out.
                ForEach(delegate (Element e)
                {
                    if (e.Q("td[field='in_num'][invalid]") != null)
                    {
                        throw new Exception("录入数量不是有效数字");
                    }

                    long specId = e.RecId();
                    curSpecBoxNum = e.Field("in_num").GetValue().ToDecimal(0) - e.Field("packed_num").GetValue().ToDecimal(0);
                    if (curSpecBoxNum != 0)
                    {
                        singleSpecInfo = new Dictionary<string, object>();
                        singleSpecInfo["spec_id"] = specId;
                        singleSpecInfo["num"] = curSpecBoxNum;
                        string info = Window.ToQueryParam(singleSpecInfo);
                        specList.Add(new object[] { specId, info, 0 });
                        specMoreList.Add(singleSpecInfo);
                        trIndex = e.Index;
                    }
                }, "#order_detail_list > tr[changed]");
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
                return;
            }
            if (specList.Count < 1)
            {
                Alert("没有可装箱的货品！请先扫描货品条码");
                return;
            }

            string boxCode = Q("[field='boxcode_no']").StringValue.Trim();
            // An empty box code field draws a fresh number, so a box can be saved without pressing
            // the create button first.
            if (boxCode == string.Empty)
            {
                boxCode = DB.Row("gain_fn_sys_no_value", "goods_boxcode")["name"].ToString();
            }
            lastBoxCodeNo = boxCode;
            // One spec gives a single-goods box. When the weight limit is on and above 0, the
            // product's gross_weight times the count is checked: with a limit of 10, 5 units at
            // 2.5 weigh 12.5 and need confirmation. The spec is imported, then
            // goods_boxcode_insert stores the count, code and position.
            if (specList.Count == 1)//单品装箱
            {
                List<object> specTmp = new List<object>();
                long specId = singleSpecInfo["spec_id"].ToLong();
                decimal curNum = singleSpecInfo["num"].ToDecimal(0);//装箱数量
                //检测装箱限制重量
                if (isBoxcodeWeight && boxcodeWeightNum.ToDecimal(0) > 0)
                {
                    Row specRow = DB.Row("goods_spec_get", specId);
                    if (specRow != null && specRow["gross_weight"].ToDecimal(0) == 0)
                    {
                        Alert("开启装箱重量限制，请先维护货品重量！");
                        return;
                    }
                    else if (boxcodeWeightTip && boxcodeWeightNum.ToDecimal(0) < specRow["gross_weight"].ToDecimal(0) * curNum && !Confirm("箱码内货品超重，是否继续？"))
                    {
                        return;
                    }
                }

                specTmp.Add(new object[] { specId, ownerId, 1 });
                DB.Exec("sys_import_tmp", JSON.Stringify(specTmp));
                DB.Exec("goods_boxcode_insert", curNum, boxCode, positionId);
                // The box is closed, so the prompt switch and running weight start fresh for the
                // next box.
                boxcodeWeightTip = true;
                curBoxcodeWeight = 0;
            }
            else
            {//多品装箱
                // Several specs are weighed together: each spec's gross_weight times its count is
                // summed, and only the total is confirmed against the limit, once.
                decimal curGoodsWeight = 0;//扫描货品的重量
                foreach (Dictionary<string, object> rowInfo in specMoreList)
                {
                    long tmp_specId = rowInfo["spec_id"].ToLong();
                    decimal scanNum = rowInfo["num"].ToDecimal(0);
                    Row specRow = DB.Row("goods_spec_get", tmp_specId);
                    if (isBoxcodeWeight && boxcodeWeightNum.ToDecimal(0) > 0)
                    {
                        if (specRow != null && specRow["gross_weight"].ToDecimal(0) == 0)
                        {
                            Alert("开启装箱重量限制，请先维护货品重量！");
                            return;
                        }

                        curGoodsWeight += specRow["gross_weight"].ToDecimal(0) * scanNum;
                    }
                }

                if (isBoxcodeWeight && boxcodeWeightNum.ToDecimal(0) > 0 && boxcodeWeightTip && boxcodeWeightNum.ToDecimal(0) < curGoodsWeight && !Confirm("多货品箱码内货品总量超重，是否继续？"))
                {
                    return;
                }

                // The collected rows are imported, and owner, code and position go as a query
                // string. A non-zero result code shows the message and stops before any row is
                // marked as packed.
                DB.Exec("sys_import_tmp", JSON.Stringify(specList));
                string boxParseInfo = Window.ToQueryParam(new Dictionary<string, object>{
                    {"owner_id",ownerId},
                    {"boxcode_no",boxCode},
                    {"position_id",positionId}
                });
                Row boxRow = DB.Row("goods_boxcode_more_goods_insert", boxParseInfo);
                if (boxRow["code"].ToInteger() != 0)
                {
                    Alert("新建多货品箱码失败:" + boxRow["message"]);
                    return;
                }

                boxcodeWeightTip = true;
                curBoxcodeWeight = 0;
            }

            //改变tr颜色
            ForEach(delegate (Element element)
            {
                element.Field("packed_num").SetValue(element.Field("in_num").GetValue().ToDecimal(0), true);
                element.RemoveAttr("changed", true);
            }, "#order_detail_list > tr[changed]");

            Q("[field='boxcode_no']").SetValue(string.Empty, true);
            // The box count goes up and the unboxed count returns to 0 before the label is
            // printed.
            boxNum = boxNum + 1;
            Q("#scan_goods_num").SetValue(0, true);
            Q("#pack_num").SetValue(boxNum, true);
            print(trIndex, curSpecBoxNum);
        }

        //打印模板刷新
        [Click("#btn_refresh")]
        private void OnRefresh()
        {
            OnReLoadPrintTemplate();
        }

        //打印模板更改
        [SelectChanged("#print_template")]
        private void OnTemplateChange(Element e)
        {
            // Saves the chosen template to local configuration.
            LDB.Cfg["stock_boxcode_barcode_template"] = e.GetValue();
        }

        //打印机更改
        [SelectChanged("#printer_list")]
        private void OnPrinterChage(Element e)
        {
            // Saves the chosen printer, which OnLoad restores.
            LDB.Cfg["stock_boxcode_print_printer"] = e.GetValue();
        }

        //打印
        private void print(int index, decimal boxNum)
        {
            //打印机
            object printer = Q("#printer_list").GetValue();
            // Printing needs a printer, a template, and more than one child in the detail list.
            // Each failure alerts and returns; the box itself is already saved at this point.
            if (printer == null)
            {
                Alert("请选择打印机!");
                return;
            }

            //打印模板
            object templateName = Q("#print_template").GetValue();
            if (templateName == null)
            {
                PlayAudio("f");
                Alert("请选择打印模板！");
                return;
            }

            //打印数据
            Element order_detail_list = Q("#order_detail_list");
            //tr数量
            int tr_count = order_detail_list.ChildrenCount;
            if (tr_count == 1)
            {
                PlayAudio("f");
                Alert("没有要打印的数据，请添加!");
                return;
            }

            // The label application is reached through its COM object. The template value is the
            // 1-based position that OnReLoadPrintTemplate gave each option.
            dynamic btApp = DynamicScriptObject.GetObject("BarTender.Application");
            if (btApp == null)
            {
                PlayAudio("f");
                Alert("无法连接到BarTender!");
                return;
            }

            dynamic btFormat;
            try
            {
                dynamic btFormats = btApp.Formats;
                btFormat = btFormats.GetFormat(templateName.ToInteger());
                dynamic printSetup = btFormat.PrintSetup;
                printSetup.Printer = printer.ToString();
                btFormat.UseDatabase = 0;
            }
            catch (Exception)
            {
                PlayAudio("f");
                Alert("BarTender调用失败！");
                return;
            }

            // Field names are the four fixed names followed by the header cell texts. Values are
            // the box code, user, time and box count, followed by the chosen row's cell texts in
            // the same order, so the header and the row need matching cell counts.
            Element table = order_detail_list.Child(0);
            List<string> arrColname = new List<string>
            {
                "箱码", "装箱员", "装箱时间", "本箱数量"
            };
            int otherColNum = arrColname.Count;
            string realName = Session.Username();
            for (int i = 0; i < table.ChildrenCount; i++)
            {
                arrColname.Add(table.Child(i).GetText());
            }

            Element selectedTr = order_detail_list.Child(index);
            string printVal = string.Empty;
            // With a header of 6 cells, i runs from 0 to 9. Positions 4 to 9 read the row's cells
            // 0 to 5. A name the template lacks is skipped by the empty catch.
            for (int i = 0, j = otherColNum + selectedTr.ChildrenCount; i < j; i++)
            {
                switch (i)
                {
                    case 0:
                        printVal = lastBoxCodeNo;
                        break;
                    case 1:
                        printVal = realName;
                        break;
                    case 2:
                        printVal = DateTime.Now.ToString();
                        break;
                    case 3:
                        printVal = boxNum.ToString();
                        break;
                    default:
                        printVal = selectedTr.Child(i - otherColNum).GetText();
                        break;
                }

                try
                {
                    btFormat.SetNamedSubStringValue(arrColname[i], printVal);
                }
                catch (Exception)
                {
                }
            }

            try
            {
                // Prints a single copy of the label.
                btFormat.IdenticalCopiesOfLabel = 1;
                btFormat.PrintOut(0, 0);
            }
            catch (Exception)
            {
                PlayAudio("f");
                Alert("BarTender调用失败");
            }
        }

        //重新填充打印模板
        private void OnReLoadPrintTemplate()
        {
            //创建BarTender实例
            dynamic btApp = DynamicScriptObject.GetObject("BarTender.Application");
            if (btApp == null)
            {
                PlayAudio("f");
                Alert("无法连接到BarTender!");
                return;
            }

            // Rebuilds the template options from the application's formats, numbered 1 to Count,
            // each option's value being its position. When any exist, the first is selected.
            Element printTemplate = Q("#print_template");
            Element view = printTemplate.Q("popup");
            view.Clear(true);

            //添加打印模板
            dynamic formats = btApp.Formats;
            dynamic formatsLen = formats.Count;
            for (int i = 1; i <= formatsLen; i++)
            {
                dynamic btFormat = formats.GetFormat(i);
                Element option = new Element("option", btFormat.Title);
                option.SetAttr("value", i, true);
                view.Append(option, true);
            }

            int dlLength = view.ChildrenCount;
            if (dlLength != 0)
            {
                printTemplate.SetValue(1, true);
            }
        }

        //重置
        private void Reset()
        {
            // Clears the per-session state: last spec, box code, weight tracking, all three lists,
            // purchaseMap, pre-entry counts and the box count. The warehouse, owner and position
            // choices stay.
            lastSpecId = 0;
            lastBoxCodeNo = string.Empty;
            boxcodeWeightTip = true;
            curBoxcodeWeight = 0;
            Q("#order_detail_list").ListViewClear();
            Q("#purchase_order_list").ListViewClear();
            Q("#purchase_order_detail_list").ListViewClear();
            Q("#message").SetValue(string.Empty, true);//清空消息框内容
            this.purchaseMap = new Dictionary<long, Dictionary<long, Dictionary<string, object>>>();
            Q("#show_num").SetStyleAttr("display", "none", true);//消息隐藏
            S("#scan_goods_num,#pack_num").SetValue(0, true);
            this.preEntryScanNum = new Dictionary<long, decimal>();
            boxNum = 0;
        }

        //检查变颜色
        private void ChangeTrColor(Element selectTr)
        {
            //发放的数量
            decimal expectNum = selectTr.Field("expect_num").DecimalValue;
            //录入的数量
            decimal inNum = selectTr.Field("in_num").DecimalValue;

            // Expected above entered gives white, equal and non-zero gives green, and entered
            // above a non-zero expected gives red. With expect_num 0, no branch matches and the
            // previous background stays.
            if (expectNum > inNum)
            {//白色
                selectTr.SetStyleAttr("background", "White", true);
            }
            else if (expectNum != 0 && expectNum == inNum)
            {//绿色
                selectTr.SetStyleAttr("background", "#66C875", true);
            }
            else if (expectNum != 0 && expectNum < inNum)
            {//红色
                selectTr.SetStyleAttr("background", "#D9231F", true);
            }
        }

        private void LoadVoice()
        {
            try
            {

                // Loads every prompt sound under a one-letter key. Any load failure leaves audio
                // null, so later prompts are silent.
                this.audio = new WaveOut();
                this.audio.Load('s', "/wav/success.wav");
                this.audio.Load('f', "/wav/fail.wav");
                this.audio.Load('n', "/wav/normal.wav");
                this.audio.Load('b', "/stock_in/one_order_one_goods_begin.wav");
                this.audio.Load('e', "/stock_in/one_order_one_goods_end.wav");
                this.audio.Load('p', "/stock_in/pre_entry_goods.wav");
                this.audio.Load('d', "/stock_in/pre_entry_goods_end.wav");
                this.audio.Open();
            }
            catch (Exception)
            {
                this.audio = null;
                Alert("打开WAV文件失败");
            }
        }

        private void PlayAudio(string name)
        {
            // Plays only when voice prompts are switched on and the sounds loaded. Playback errors
            // raise an alert instead of being thrown.
            if (this.openVoicePrompt && this.audio != null)
            {
                try
                {
                    this.audio.Play(name, true);
                }
                catch (Exception)
                {
                    Alert("打开WAV文件失败，请检查声卡驱动");
                }
            }
        }

        protected override void OnUnload()
        {
            // Releases the audio device when the window unloads.
            if (this.audio != null)
            {
                this.audio.Close();
            }
            this.audio = null;
        }

    }
}
