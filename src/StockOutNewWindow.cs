/*
 * Runs the window for creating or editing an outbound stock order. The user picks a source
 * document (or, for type 10, an owner and warehouse directly), fills the goods list from that
 * source, barcode scans or a goods picker, edits quantities, then saves or submits. The cached
 * fields stockoutId, ownerId, warehouseId, orderType and orderStatus drive every check and
 * database call. Rows in #goods_list carry changed, deleted, new and bDeleted attributes.
 * OrderSave reads those attributes to build the detail payload, and OnUpdateTotal recomputes the
 * total after each change to the list.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_unsales/stockout_new.html", Title = "出库开单", Width = 1024, Height = 768, Style = Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_MAXIMIZEBOX | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_MINIMIZEBOX)]
    class StockOutNewWindow : BaseWindow<Dictionary<string, long>>
    {
        /// <summary>
        /// Zero means the order has not been stored yet, so OrderSave inserts it. LoadStockoutOrder
        /// and a successful insert set it, and OnClickReset clears it back to 0.
        /// </summary>
        long stockoutId = 0;    //出库开单单据编辑表单ID
        /// <summary>
        /// Set whenever a field inside a goods row loses focus. OnApplyAll uses it to find the
        /// value to copy, and it stays 0 until the first such event.
        /// </summary>
        uint lastChangeUid;     //最后修改的控件uid
        /// <summary>
        /// Only LoadStockoutOrder assigns this. It is compared with 48 and 50 there, and with 50 in
        /// OnClickDelete.
        /// </summary>
        int orderStatus;        //出库单状态
        /// <summary>
        /// Restored from local config on load, overwritten by a loaded order and by the type
        /// selector. A value of 10 removes the need for a source order in OnClickBarcode and
        /// OnClickAddSpec.
        /// </summary>
        int orderType;          //出库业务类型
        int ownerId;            //货主ID
        int warehouseId;        //仓库ID
        /// <summary>
        /// Read from DB config on every load; any positive value turns on the success and fail
        /// sounds for barcode scans.
        /// </summary>
        int stockinoutScanBarcodeVoice;
        /// <summary>
        /// Becomes null after a failed load or on unload; every Play call checks for null first.
        /// </summary>
        WaveOut audio = new WaveOut();
        /// <summary>
        /// Either 0 or 1. It is part of a row's identity selector (data-defect) and is passed as
        /// defect when fetching a new row. Only OnClickAddSpecBad sets it to 1, and only while its
        /// call runs.
        /// </summary>
        int m_defect;           //输入的货品是否残次品
        protected override void OnLoad()
        {
            // The type is set before UpdateUIByOrderType so the control states match it.
            // LoadStockoutOrder may then override orderType and disable the controls for an
            // existing order.
            orderType = LDB.Cfg.Get("stockout_order_src_type", 0);
            Q("#stock_out_type").SetValue(orderType);
            UpdateUIByOrderType();
            if (args != null && args["stockoutId"] != 0)
            {
                LoadStockoutOrder(args["stockoutId"]);
                ShowWindow(3);
            }
            // Read after any order load, so the sound setting is in place before the user can
            // scan.
            stockinoutScanBarcodeVoice = DB.Cfg.Get("stockinout_scan_barcode_voice", 0);
            try {
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Open();
            } catch (Exception ex) {
                // Dropping the player keeps the window usable without sounds. The alert shows the
                // exception text.
                audio = null;
                Alert("打开WAV文件失败:" + ex, false);
            }
        }

        protected override void OnUnload()
        {
            // The device is closed before the reference is cleared, so a second unload does
            // nothing.
            if (audio != null) audio.Close();
            audio = null;
        }

        /// <summary>
        /// Fills the form from a stored order. It binds the header row, caches ids, status and
        /// type, disables the source and ownership controls, binds detail rows for that warehouse,
        /// owner and order, and locks editing when status is not 48. It is also called after a
        /// non-submit save to reload rows from the database.
        /// </summary>
        private void LoadStockoutOrder(long id)
        {
            stockoutId = id;       //记录单据ID
            //显示单据基本信息
            Element infoEl = Q("#stockout_order_info");
            // Returns one row whose columns are read by name below. Its status and src_order_type
            // replace whatever the type selector held.
            var info = DB.Row("stockout_order_unsales_get", stockoutId);
            infoEl.Bind(info);

            ownerId = info["owner_id"].ToInteger();        //记录货主ID
            warehouseId = info["warehouse_id"].ToInteger();//记录仓库ID
            orderStatus = info["status"].ToInteger();      //记录出库单的状态
            orderType = info["src_order_type"].ToInteger();//记录出库业务类型

            //更新出库商品总数量
            Q("#goods_count").SetValue(info["goods_count"]);

            //编辑单据不可重置
            Q("#btn_reset").SetStyleAttr("display", "none");

            //非开单状态通过CSS隐藏库存列
            if (orderStatus != 48 && orderStatus != 50)
            {
                // Statuses 48 and 50 skip this branch. Status 50 still gets the same attribute in
                // the next block, so only 48 leaves the stock column visible.
                Q("body").SetAttr("no_show_stock", true);
            }

            //设置控件状态,出库单类型,选择单据,仓库,货主不可操作
            S("#stock_out_type,#btn_select_order,#warehouse_list,#owner_list").SetState(ElementState.STATE_DISABLED);
            //加载出库单明细
            Q("#goods_list").DbBind("stockout_order_detail_new_get_by_stockoutid", new Dictionary<string, object>
            {
                { "warehouse_id", warehouseId },
                { "stockout_id", stockoutId },
                { "owner_id", ownerId },
            });
            //不是开单状态证明单据已提交,显示已审核的界面
            if (orderStatus != 48)
            {
                // Every status except 48 lands here. For example, status 50 passes the earlier
                // check but is hidden and locked now.
                Q("body").SetAttr("no_show_stock", true);
                //单据维护基本信息设置为只读
                Q("body").SetState(ElementState.STATE_READONLY);
                //出库单基本信息控件设置为禁用
                Q("#stockout_order_info").SetState(ElementState.STATE_DISABLED);
                //加入货品按钮,条码录入隐藏
                Q("body .flat_bar").SetStyleAttr("display", "none");
                // With the edit box disabled and the toolbar hidden, neither scanning nor the add
                // buttons can add rows to a submitted order.
                Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);
                //出库明细备注,实际数量,编辑计量单位等操作设置为不可编辑
                S("#goods_list td[field='remark'],#goods_list td[field='num'],#goods_list widget").SetState(ElementState.STATE_DISABLED);
            }

            Q("#btn_select_order").SetState(ElementState.STATE_DISABLED);
        }

        /// <summary>
        /// The dictionary passed to the modal serves as both input filter and output. After a
        /// return of 1, the chosen window has written orderId, orderNo, ownerId, warehouseId,
        /// logisticsId, postFee, remark, modified and orderOmsNo into it, and the rest of the
        /// method reads them.
        /// </summary>
        [Click("#btn_select_order")]
        private void OnClickSelectOrder()
        {
            //先选择业务类型
            int type = Q("#stock_out_type").GetValue().ToInteger();
            // Zero means no type is chosen; nothing is opened or changed.
            if (type == 0)
            {
                Alert("请先选择出库类型");
                return;
            }
            //筛选状态条件
            Dictionary<string, object> filterStatus = new Dictionary<string, object>()
            {
                { "status", new List<int>(){40, 50} },
            };
            // Types 3 and 8 reuse this same dictionary object. Type 6 replaces it with one that
            // also carries type 1.
            Dictionary<string, object> popupParam = filterStatus;

            // Any return other than 1 aborts before any field or the goods list is touched.
            switch (type)
            {
                case 3:    //以采购退单做出库单
                    if (DoModal<PurchaseReturnStockWindow, Dictionary<string, object>>(null, popupParam) != 1) return;
                    break;
                case 6:    //以调拨出库为出库单
                    //筛选条件
                    popupParam = new Dictionary<string, object>()
                    {
                        { "status", new List<int>(){40, 50} },
                        { "type", 1 },
                    };
                    if (DoModal<StockTransferOrderSelectWindow, Dictionary<string, object>>(null, popupParam) != 1) return;
                    break;
                case 8:    //以其他出库单为出库单
                    if (DoModal<OtherStockoutSelectWindow, Dictionary<string, object>>(null, popupParam) != 1) return;
                    break;
                default:
                    break;
            }

            var order = Q("#stockout_order_info");
            // These keys exist only because the selection window filled them in; they are read
            // straight from the shared dictionary.
            var popupOrderId = popupParam["orderId"];
            var popupOrderNo = popupParam["orderNo"];
            ownerId = popupParam["ownerId"].ToInteger();
            warehouseId = popupParam["warehouseId"].ToInteger();
            Q("#edt_order").SetValue(popupOrderNo);                                 //源单编号对应的编辑框
            Q("#tmp_src_order_id").SetValue(popupOrderId);                          //对应的源单ID, html页面定义的不显示临时编辑框
            Q("#owner_list").SetValue(ownerId);                                     //货主赋值
            // The warehouse is locked because the detail rows bound below are tied to it.
            order.Field("warehouse_id").SetValue(warehouseId).SetState(ElementState.STATE_DISABLED);//仓库赋值
            order.Field("logistics_id").SetValue(popupParam["logisticsId"]);        //默认物流设置
            // An empty postFee becomes "0.0", so the post_cost widget never receives an empty
            // string.
            order.Field("post_cost").SetValue(((string)popupParam["postFee"]) == string.Empty ? "0.0" : (string)popupParam["postFee"]); //运费设置
            order.Field("remark").SetValue(popupParam["remark"]);                   //备注
            order.Field("modified").SetValue(popupParam["modified"]);               //修改时间
            order.Field("src_oms_no").SetValue(popupParam["orderOmsNo"]);           //原始单据编码
            //注意:以不同单据作出库单时传入不同的param
            switch (type)
            {
                // Each source type uses its own detail procedure and its own key name for the
                // source id. The owner and warehouse come from the popup result, not from the
                // selects.
                case 3:  //提供给采购退单出库单的相关参数
                    Q("#goods_list").DbBind("stockout_order_by_purchase_return", new System.Collections.Generic.Dictionary<string, object>{
                        { "warehouse_id", warehouseId},
                        { "return_id", popupOrderId },
                        { "owner_id", ownerId },
                            
                    });
                    break;
                case 6:  //提供给调拨单出库的相关参数
                    Q("#goods_list").DbBind("stockout_order_by_transfer", new System.Collections.Generic.Dictionary<string, object>{
                        { "warehouse_id", warehouseId},
                        { "transfer_id", popupOrderId},
                        { "owner_id", ownerId},
                    });
                    break;
                case 8: //借出单
                    Q("#goods_list").DbBind("stockout_order_by_otherout", new System.Collections.Generic.Dictionary<string, object>{
                        { "warehouse_id", warehouseId},
                        { "other_out_id", popupOrderId},
                        { "owner_id", ownerId},
                    });
                    break;
                default:
                    break;
            }
            // Every bound row is marked changed because OrderSave only sends rows carrying that
            // attribute. Without this, source lines the user never edits would be left out of the
            // saved details.
            ForEach(el => el.SetAttr("changed", "1"), "#goods_list>tr:not(.header)");
            OnUpdateTotal();
        }

        /// <summary>
        /// Checks the preconditions, then reads and clears the barcode box. The barcode is resolved
        /// to a spec id and quantity through UtilsFunction.GetGoodsByBarcode for the current owner.
        /// The result is either added to the existing row with the same spec and defect flag, or
        /// appended as a new row built from the template. The row is selected, a sound plays if
        /// enabled, and the total is refreshed.
        /// </summary>
        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            //非其他出库操作要判断是否已选择订单
            string orderNo = (string)Q("#edt_order").GetValue();
            // Only type 10 may proceed without a source order number.
            if (orderNo.Length == 0 && orderType != 10)
            {
                Alert("选择要出库的单据");
                return;
            }

            if (warehouseId <= 0)
            {
                Alert("请选择出库仓库");
                return;
            }

            if (ownerId <= 0)
            {
                Alert("请选择货主");
                return;
            }

            //条码录入入渲染
            var barcode = ((string)Q("#edt_barcode").GetValue()).Trim();
            // The box is cleared before the lookup, so the next scan starts empty even when this
            // one fails.
            Q("#edt_barcode").SetValue(string.Empty);

            // A blank or whitespace-only entry just plays the fail sound, with no alert.
            if (barcode.ToString().Length == 0)
            {
                if (stockinoutScanBarcodeVoice > 0 && audio != null)
                    audio.Play("f", true);
                return;
            }

            int specId = 0;
            decimal num = 0;

            try{
                // The returned spec_id picks the row, and num is the quantity added by this one
                // scan.
                var spec = UtilsFunction.GetGoodsByBarcode<Dictionary<string, long>>(this, barcode, ownerId);
                //如果不存在条码对应货品
                if (spec == null)
                {
                    Alert("没找到该条码对应的货品");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);

                    if (stockinoutScanBarcodeVoice > 0 && audio != null)
                        audio.Play("f", true);
                    return;
                }
                specId = spec["spec_id"].ToInteger();
                num = spec["num"].ToDecimal();
            }catch(DbException ex){
                ShowException(ex);
                return;
            }

            Element goodsList = Q("#goods_list");
            Element goodsTmp = Q("#goods_list_temp >tr");
            Element selectedEl = null;

            // The selector does not exclude deleted rows, so scanning an item whose row was marked
            // deleted brings that row back and adds to it. Good and defective units of one spec
            // stay in separate rows.
            var goodsExisted = Q($"#goods_list > tr[data-spec_id={specId}][data-defect={m_defect}]");

            if (goodsExisted == null)
            {
                // The row is fetched with the current defect flag, which is always 0 for scans.
                var rowGoods = DB.Row("goods_spec_stockout_select", new Dictionary<string, object>
                {
                    { "owner_id", ownerId },
                    { "warehouse_id", warehouseId },
                    { "spec_id", specId },
                    { "defect", m_defect },
                });
                if (rowGoods == null)
                {
                    Alert("货品在该仓库不存在！");
                    return;
                }

                // The template row is cloned and bound. It gets rec_id 0, changed and new, so
                // OrderSave includes it and OnClickDelete can remove it outright.
                var el = goodsTmp.Clone();
                el.AppendTo(goodsList)
                    .Bind(rowGoods, string.Empty, "goods_spec_stockout_select", null)
                    .SetAttr("rec_id", 0)
                    .SetAttr("changed", "1")
                    .SetAttr("new", "1")
                    .Field("num").SetValue(num);
                selectedEl = el;
            }
            else
            {
                // Quantities add up. For example, a row with num 5 and unit_ratio 12, scanned with
                // num 2, becomes num 7 and box_num 7/12, about 0.5833.
                goodsExisted.RemoveAttr("deleted");
                decimal unitRatio = goodsExisted.GetData("unit_ratio", string.Empty).ToDecimal();
                decimal tmpValue = goodsExisted.Field("num").GetValue().ToDecimal();
                goodsExisted.Field("num").SetValue((tmpValue + num).ToString(4, false));
                // A missing or zero unit_ratio means there is no box conversion, so box_num is
                // blanked instead of divided by zero.
                if (unitRatio == 0)
                    goodsExisted.Field("box_num").SetValue(string.Empty);
                else
                    goodsExisted.Field("box_num").SetValue(((tmpValue + num) / unitRatio).ToString(4, false));

                goodsExisted.SetAttr("changed", 1);
                selectedEl = goodsExisted;
            }

            if (selectedEl != null)
            {
                //单选中的图标改变颜色
                goodsList.Xcall("unselect_all");
                selectedEl.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
            if (stockinoutScanBarcodeVoice > 0 && audio != null)
                audio.Play("s", true);

            OnUpdateTotal();
        }

        /// <summary>
        /// Type 10 enables the owner and warehouse selects and disables source selection. Any other
        /// type does the reverse, since owner and warehouse then come from the source order.
        /// Passing 0 as the first argument removes the disabled state.
        /// </summary>
        private void UpdateUIByOrderType()
        {
            if (orderType == 10)
            {
                //货主,仓库启用
                S("#owner_list,#warehouse_list").SetState(0, ElementState.STATE_DISABLED);
                //禁用按钮
                Q("#btn_select_order").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                S("#owner_list,#warehouse_list").SetState(ElementState.STATE_DISABLED);
                Q("#btn_select_order").SetState(0, ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// After the flag editor closes, whatever its result, the flag control is refreshed so its
        /// list reflects any edits.
        /// </summary>
        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            DoModal<FlagWindow, int>(null, 10);
            Q("#stockout_flag").Xcall("refresh");
        }


        /*
         * 弹出货品列表框, 选择货品并指定数量
         */
        [Click("#btn_add_spec")]
        private void OnClickAddSpec()
        {
            // Same checks as a barcode scan. The picker gets owner and warehouse, and on
            // confirmation it returns parallel lists specids and nums. Each pair is merged like a
            // scan: a new row from the template, or an addition to the matching row with the same
            // spec and defect flag.
            string orderNo = (string)Q("#edt_order").GetValue();
            if (orderNo.Length == 0 && orderType != 10)
            {
                Alert("选择要出库的单据");
                return;
            }

            if (warehouseId <= 0)
            {
                Alert("请选择出库仓库");
                return;
            }

            if (ownerId <= 0)
            {
                Alert("请选择货主");
                return;
            }

            //弹出选择货品窗口, 需要传入当前选择的仓库
            Dictionary<string, object> armap = new Dictionary<string, object>();
            armap["owner_id"] = ownerId;
            armap["warehouse_id"] = warehouseId;

            //选择一批货品
            if (DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, armap) != 1)
                return;

            Element goodsList = Q("#goods_list");
            Element goodsTmp = Q("#goods_list_temp >tr");
            Element selectedEl = null;

            // The lists are cast directly, and later each spec id is unboxed as int, so the picker
            // has to store ints there.
            List<object> specids = (List<object>)armap["specids"];
            List<object> nums = (List<object>)armap["nums"];

            for (int i = 0; i < specids.Count; i++)
            {
                int specid = (int)specids[i];
                // The lookup uses m_defect, so the same spec added as good and as defective lands
                // in two separate rows.
                var goodsExisted = Q($"#goods_list > tr[data-spec_id={specid}][data-defect={m_defect}]");
                if (goodsExisted == null)
                {
                    var rowGoods = DB.Row("goods_spec_stockout_select", new Dictionary<string, object>
                    {
                        { "owner_id", ownerId },
                        { "warehouse_id", warehouseId },
                        { "spec_id", specid },
                        { "defect", m_defect },
                    });

                    if (rowGoods == null)
                    {
                        Alert("货品在该仓库不存在");
                        return;
                    }

                    var el = goodsTmp.Clone();
                    el.AppendTo(goodsList)
                        .Bind(rowGoods, string.Empty, "goods_spec_stockout_select", null)
                        .SetAttr("rec_id", 0)
                        .SetAttr("changed", "1")
                        .SetAttr("new", "1")
                        .Field("num").SetValue(nums[i]);
                    selectedEl = el;
                }
                else
                {
                    goodsExisted.RemoveAttr("deleted");

                    decimal unitRatio = goodsExisted.GetData("unit_ratio", string.Empty).ToDecimal();
                    decimal tmpValue = goodsExisted.Field("num").GetValue().ToDecimal();
                    // Example: an existing num of 10 plus a picked 4 gives 14, and box_num becomes
                    // 14/unit_ratio when the ratio is nonzero.
                    goodsExisted.Field("num").SetValue((tmpValue + nums[i].ToDecimal()).ToString(4, false));
                    if (unitRatio == 0)
                        goodsExisted.Field("box_num").SetValue(string.Empty);
                    else
                        goodsExisted.Field("box_num").SetValue(((tmpValue + nums[i].ToDecimal()) / unitRatio).ToString(4, false));

                    goodsExisted.SetAttr("changed", 1);
                    selectedEl = goodsExisted;
                }
            }

            // Only the last row handled in the loop ends up checked and scrolled into view.
            if (selectedEl != null)
            {
                //单选中的图标改变颜色
                goodsList.Xcall("unselect_all");
                selectedEl.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }

            OnUpdateTotal();
        }

        [MouseClick("#btn_add_spec_good")]
        private void OnClickAddSpecGood(){
            // Explicitly resets the flag so a good-goods add never inherits a defective setting.
            m_defect = 0;
            OnClickAddSpec();
        }

        [MouseClick("#btn_add_spec_bad")]
        private void OnClickAddSpecBad(){
            // The flag is raised only for the duration of the call and then set back to 0, so
            // later scans and adds default to good goods.
            m_defect = 1;
            OnClickAddSpec();
            m_defect = 0;
        }

        /// <summary>
        /// Sums num over rows that are neither headers nor deleted. Rows whose num cell is invalid
        /// are skipped, and an empty value counts as 0. For example, rows holding 3, 2.5 and an
        /// invalid entry give 5.5.
        /// </summary>
        private void OnUpdateTotal()
        {
            decimal goodsCount = 0;

            ForEach(element =>
            {
                //非invalid状态且(无校验也相当于invalid状态)
                if( element.Q("td[field='num'][invalid]")==null ){
                    var possible = element.Field("num").GetValue();
                    if( possible==null){
                        possible=0M;
                    }else{
                        possible=possible.ToDecimal();
                    }
                    goodsCount += possible.ToDecimal();
                }
            }, "#goods_list > tr:not(.header):not([deleted])");

            Q("#goods_count").SetValue(goodsCount.ToString(4, false), true);
        }

        /*
         * 删除货品, 显示打勾图标, 已经保存的点删除框打叉
         */
        [DblClickTR("#goods_list"), Click("#btn_delete")]
        private void OnClickDelete()
        {
            //如果是编辑且单据状态是 已审核 或 部分出库的情况
            if (args != null && orderStatus.ToInteger() >= 50)
                return;

            // This point is reached only for new orders, or loaded ones whose status is below 50,
            // and at least one row must be checked.
            Element goodsList = Q("#goods_list");
            if (goodsList.Q("tr:checked") == null)
            {
                Alert("请选择单品");
                return;
            }

            if (!Confirm("确定要删除所选单品吗?")) return;

            goodsList.ForEach(element =>
            {
                // Rows with a database id or a source detail id are kept but marked deleted and
                // unchecked. OrderSave then sends them with delete flag 1, and every list query
                // skips them. Other rows are only tagged for removal.
                if (element.RecId() > 0 || element.GetData("src_order_detail_id", 0) > 0)
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                else
                    element.SetAttr("bDeleted", 1);
            }, "tr:not(.header):checked");

            // Tagged rows are removed in a second pass, after the loop over checked rows has
            // finished.
            S("#goods_list tr[bDeleted]").Destroy();
            OnUpdateTotal();
        }

        /*
         * 复制数量:将计划出库数量复制到实际出库数量
         */
        [Click("#btn_copy_num")]
        private void OnCopyNum()
        {
            // Copies each row's expect_num into num. Negative values become 0, and box_num follows
            // when unit_ratio is nonzero: expect 24 with ratio 12 gives box 2. All rows are marked
            // changed so OrderSave sends the new quantities.
            ForEach(element => element.SetAttr("changed", "1"), "#goods_list>tr:not(.header)");
            ForEach(delegate(Element element)
            {
                decimal expectNum = element.Field("expect_num").GetValue().ToDecimal(); //计划出库数量
                if (expectNum < 0) expectNum = 0;
                element.Field("num").SetValue(expectNum);    //实际出库数量
                decimal unitRatio = element.GetData("unit_ratio", string.Empty).ToDecimal();//零售单位系数
                if (unitRatio != 0)
                    element.Field("box_num").SetValue((expectNum / unitRatio).ToString(4, false));
            }, "#goods_list>tr:not([deleted]):not(.header)");
            OnUpdateTotal();
        }

        /*
         * 全部批量填充数量
         */
        [Click("#btn_apply_all")]
        private void OnApplyAll()
        {
            // Uses the last field edited in the goods list as the source. The element is looked up
            // by its saved UID and may be gone, for example after a row was removed.
            var ptn = Element.ElementByUID(this.Hwnd(), lastChangeUid);
            if (ptn == null) return;
            string field = ptn.Attr("field");
            if (field == null) return;

            // Text-like fields are copied to every live row unchanged, with no quantity
            // recalculation.
            if (field.Equals("remark") ||
                field.Equals("batch_id") ||
                field.Equals("position_id"))
            {
                S($"#goods_list>tr:not([deleted]):not(.header) [field={field}]").SetValue(ptn.GetValue());
                return;
            }

            // For num or box_num, each live row takes the value and the other quantity is
            // recomputed. For example, box_num 3 with ratio 12 gives num 36. Fields not listed
            // here are ignored.
            if (field.Equals("num") || field.Equals("box_num"))
            {
                decimal tmpNum = ptn.GetValue().ToDecimal();
                ForEach(element =>
                {
                    element.Q("[field=" + field + "]").SetValue(tmpNum);


                    //改变了一个数量的情况下重新计算另外一个数量
                    decimal unitRatio = element.GetData("unit_ratio", string.Empty).ToDecimal();
                    // The return leaves only this row's lambda. A row without a ratio keeps just
                    // the copied field.
                    if (unitRatio == 0) return;

                    if (field.Equals("num"))
                        element.Field("box_num").SetValue((tmpNum / unitRatio).ToString(4, false));
                    else
                        element.Field("num").SetValue((tmpNum * unitRatio).ToString(4, false));
                }, "#goods_list>tr:not([deleted]):not(.header)");
                S("#goods_list>tr:not([deleted]):not(.header)").SetAttr("changed", "1");
                OnUpdateTotal();
            }
        }

        /*
         * 重置出库单
         */
        [Click("#btn_reset")]
        private void OnClickReset()
        {
            // Clears the goods list and header fields and sets owner and warehouse to 0. It
            // reapplies the control states for the current orderType and zeroes the cached ids, so
            // the next save inserts a new order. The remembered orderType itself is kept.
            Q("#goods_list").ListViewClear();   //清空出库明细列表
            Q("#stock_out_type").SetState(0, ElementState.STATE_DISABLED);     //解除出库类型禁用

            //清空出库单基本信息
            Q("#edt_order").SetValue(string.Empty);
            Q("#stockout_flag").SetValue(0);

            Q("#stockout_order_info").Field("logistics_id").SetValue(0);
            Q("#stockout_order_info").Field("logistics_no").SetValue(string.Empty);
            Q("#stockout_order_info").Field("post_cost").SetValue("0.0");
            Q("#stockout_order_info").Field("remark").SetValue(string.Empty);
            Q("#stockout_order_info").Field("src_order_id").SetValue(0);
            Q("#stockout_order_info").Field("src_order_no").SetValue(string.Empty);
            Q("#stockout_order_info").Field("src_oms_no").SetValue(string.Empty);

            Q("#owner_list").SetValue("0");
            Q("#warehouse_list").SetValue("0");

            UpdateUIByOrderType();

            //删除单据的主键与货主
            stockoutId = 0;
            ownerId = 0;
            warehouseId = 0;

            Q("#goods_count").SetValue("0.00");  //出库商品总计数量
        }

        /*
         * 提交出库单
         */
        [Click("#btn_submit")]
        private void OnClickSubmit(Element e)
        {
            // Submits and asks SaveOrder to close the window when it was opened for an existing
            // order.
            SaveOrder(true, true);
        }

        /// <summary>
        /// Runs in order: form validation, warehouse and owner checks, post fee check, per-row
        /// checks, a nonempty list, a duplicate-source confirm for new orders, then OrderSave. On
        /// success a submit resets the form and a save reloads the order. The window closes only
        /// when it was opened with args and isEndDialog is set.
        /// </summary>
        private void SaveOrder(bool isSubmit, bool isEndDialog = false)
        {
            //校验
            if (!Validate(null, true))
            {
                return;
            }

            //出库仓库为空
            if (warehouseId == 0)
            {
                Alert("仓库不能为空");
                return;
            }

            if (ownerId <= 0)
            {
                Alert("货主不能为空");
                return;
            }

            if (Q("#stockout_order_info").Q("widget[field='post_cost'][invalid]") != null)
            {
                Alert("出库单邮费录入不是有效数字");
                return;
            }

            Element goodsList = Q("#goods_list");
            int count = 0;
            try
            {
                // Throwing inside the lambda stops the loop at the first bad row, and its message
                // is shown. A zero quantity is rejected only on submit, so a draft save may hold
                // zeros.
                goodsList.ForEach(element =>
                {
                    if (element.Q("td[field='num'][invalid]") != null)
                        throw (new Exception("出库货品数量录入不是有效数字"));
                    if (isSubmit)
                    {
                        if (element.Q("td[field='num']").GetValue().ToDecimal().Equals(0))
                            throw (new Exception("出库数量不能为0"));
                    }
                    count++;
                }, "tr:not([deleted]):not(.header)");
            }
            catch (Exception e)
            {
                Alert(e.Message);
                return;
            }

            // Zero means every row is deleted or the list is empty.
            if (count == 0)
            {
                Alert("请选择单品");
                return;
            }

            // The source order number is read from the page. Only a new order (args null) that
            // matches existing outbound orders asks for confirmation.
            string src_order_no = Q("[field='src_order_no']").StringValue;
            var order_row_set = DB.Rows("stockout_order_by_src_order_no", src_order_no);
            if (args == null && order_row_set.Count != 0 && !Confirm("此业务单据已存在出库单，是否继续？"))
            {
                return;
            }


            //订单的增删改操作
            if (OrderSave(isSubmit))
            {
                Alert((isSubmit ? "提交" : "保存") + "成功");
                if (isSubmit)
                {
                    //如果不关闭窗口或返回上页则重置界面
                    OnClickReset();
                    stockoutId = 0;     //重置单据的主键
                }
                else
                {
                    // Reloading rebinds the detail rows from the database and applies the
                    // status-based locking. The reset button, which LoadStockoutOrder hides, is
                    // shown again afterwards.
                    LoadStockoutOrder(stockoutId);
                    Q("#btn_reset").SetStyleAttr("display","block");
                }

                // Both buttons pass true. A window opened without args stays open after success.
                if (args != null && isEndDialog)
                {
                    EndDialog(1); //关闭窗口
                }
            }
        }

        //出库单新增,删除,更新数据库操作
        private bool OrderSave(bool isSubmit)
        {
            //订单基本信息
            Element order = Q("#stockout_order_info");
            // Builds the header as a query string from fields not marked not_update or not_insert.
            // Changed live rows become entries of [recId, fields, 0], and deleted rows become
            // [recId, empty, 1]. The list goes out as JSON to sys_import_tmp before the header
            // insert or update. A DbException from either call is shown and returns false.
            string orderParam = Window.ToQueryParam(order.Inputs("[field]:not([not_update]):not([not_insert])"));

            //循环遍历出入库明细
            Element goodsList = Q("#goods_list");
            var detailParams = new System.Collections.Generic.List<object>();

            goodsList.ForEach(element =>
            {
                var detailParam = element.Inputs("[field]:not([not_used])");
                long recId = element.RecId();
                // spec_id comes from the row's data-spec_id attribute rather than an input,
                // defaulting to 0, so each detail entry carries it.
                detailParam["spec_id"] = element.AttrInt("data-spec_id", 0);
                detailParams.Add(new object[] { recId, Window.ToQueryParam(detailParam), 0 });
            }, "tr[changed]:not([deleted]):not(.header)");

            goodsList.ForEach(element =>
            {
                // Deleted rows send empty fields; only their record id and the flag 1 are
                // meaningful.
                var detailParam = new System.Collections.Generic.Dictionary<string, object>();
                detailParams.Add(new object[] { element.RecId(), Window.ToQueryParam(detailParam), 1 });
            }, "tr[deleted]");

            try
            {
                //更新出库明细
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
                //新增或更新出库单
                if (stockoutId == 0)
                {
                    // The returned id is stored so later saves in this window update this order
                    // instead of inserting again.
                    var insertRow = DB.Row("stockout_order_unsales_insert", orderParam, isSubmit);
                    stockoutId = insertRow["stockout_id"].ToInteger();    //记录单据的主键
                }
                else
                {
                    DB.Row("stockout_order_unsales_update", stockoutId, orderParam, isSubmit);
                }
                OnUpdateTotal();
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return false;
            }
            return true;
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            SaveOrder(false, true);
        }

        /*
         * 记录最后一个修改控件的id
         */
        [LostFocus("#goods_list > tr [field]")]
        private void OnLostFocus(Element el)
        {
            // Only the UID is kept, so OnApplyAll must look the element up again and handle its
            // disappearance.
            lastChangeUid = el.UID;
        }

        /*
         * 编辑实际出库数量,重新计算库房出库量
         */
        [EditValueChanged("[field='num']")]
        private void OnEditNumChange(Element e)
        {
            //实际数量需要填写零售系数换算得到批发数量
            Element tr = e.SelectParent("tr");
            // Recomputes box_num from num when the row has a nonzero unit_ratio: num 30 with ratio
            // 12 gives 2.5. An invalid num is ignored, and an empty one counts as 0.
            if (tr.Q("td[field='num'][invalid]")!=null)
                return;
            var valueNum = tr.Field("num").GetValue();
            decimal smallNum = 0;
            if (valueNum != null)
                smallNum = valueNum.ToDecimal();
            
            decimal unitRatio = tr.GetData("unit_ratio", string.Empty).ToDecimal();
            if( unitRatio != 0)
                tr.Field("box_num").SetValue((smallNum / unitRatio).ToString(4, false));
            OnUpdateTotal();
        }

        /*
        * 箱数编辑改变
        */
        [EditValueChanged("[field='box_num']")]
        private void OnEditAuxNumChange(Element e)
        {
            // The reverse of the num handler: box_num 2.5 with ratio 12 gives num 30. Without a
            // ratio, or with an invalid entry, num is left as it was.
            Element tr = e.SelectParent("tr");
            if (tr.Q("td[field='box_num'][invalid]")!=null)
                return;
            decimal unitRatio = tr.GetData("unit_ratio", string.Empty).ToDecimal();
            //没有系数直接返回
            if (unitRatio == 0)
                return;

            var valueNum = tr.Field("box_num").GetValue();
            decimal bigNum = 0;
            if (valueNum != null)
                bigNum = valueNum.ToDecimal();

            tr.Field("num").SetValue((bigNum * unitRatio).ToString(4, false));
            OnUpdateTotal();
        }

        /*
         * 弹出货位列表框, 选择一个可用的货位
         */
        [Click("#btn_sel_pos")]
        private void OnClickPositionSelect(Element e)
        {
            // Passes the warehouse and the row's spec_id to the position picker. On a return of 1
            // the chosen position_id is written into the row, which is marked changed so OrderSave
            // sends it.
            Element tr = e.SelectParent("tr");
            if (tr == null)
                return;
            int specId = tr.GetData("spec_id", 0);
            //传入货品规格ID, 以便筛选出可用的货位
            Dictionary<string, object> armap = new Dictionary<string, object> { { "warehouseId", warehouseId }, { "spec_id", specId} };
            int ret = DoModal<PositionSelectWindow, Dictionary<string, object>>(null, armap);
            if (ret == 1)
            {
                tr.Q("[field=position_id]").SetValue(armap["position_id"]);
                tr.SetAttr("changed", "1");
            }
        }

        /*
         * 改变了货主的操作
         */
        [SelectChanged("#owner_list")]
        private void OwnerChanged(Element e)
        {
            // Confirmation is asked only when live rows exist. On cancel the select is restored
            // from the cached ownerId. Otherwise an unsaved order has its list cleared, a saved
            // one has every row marked deleted for OrderSave, and the new owner is cached.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null
                && !Confirm("更改货主之后, 需要重新选择出库的货品, 是否继续?"))
            {
                Q("#owner_list").SetValue(ownerId);
                return;
            }

            if (stockoutId == 0)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }

            ownerId = Q("#owner_list").GetValue().ToInteger();
            OnUpdateTotal();
        }

        /*
         * 改变了仓库的操作
         */
        [SelectChanged("#warehouse_list")]
        private void warehouseChanged(Element e)
        {
            // Same flow as the owner change: confirm only if live rows exist, restore the select
            // on cancel, clear or mark rows deleted, then cache the new warehouse id.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null
                && !Confirm("更改仓库之后, 需要重新选择出库的货品, 是否继续?"))
            {
                Q("#warehouse_list").SetValue(warehouseId);
                return;
            }

            //开单编辑状态清空货品列表
            if (stockoutId == 0)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }
            //记录仓库ID
            warehouseId = Q("#warehouse_list").GetValue().ToInteger();
            OnUpdateTotal();
        }

        /*
         * 改变了出库单类型的操作
         */
        [SelectChanged("#stock_out_type")]
        private void OnSelectTypeChange(Element e)
        {
            // The reset runs first and applies the control states of the old type. The new type is
            // then stored, applied and persisted to local config, so the next OnLoad starts with
            // it.
            OnClickReset();
            orderType = e.GetValue().ToInteger();
            UpdateUIByOrderType();
            LDB.Cfg["stockout_order_src_type"] = orderType;
            OnUpdateTotal();
        }
    }
}
