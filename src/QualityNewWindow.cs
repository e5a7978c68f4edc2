/*
 * Runs a window for creating, editing and submitting an inspection order against a source order.
 * The operator picks a source order type, then a source order or an arrival notice; its detail
 * lines become rows holding expected quantities. Scans and manual picks add to each row's
 * qualified count, and a configured instruction barcode moves single units to disqualified. Shared
 * fields (qualityId, ownerId, warehouseId, orderType) link the handlers. Rows carry rec_id,
 * changed and deleted attributes that OrderSave turns into inserts, updates and deletions. OnLoad
 * must read config before UpdateUIByOrderType, so the type selector and orderType agree first.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using static Htmlayout.ElementState;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// Opened with args holding qualityId, the window edits that saved order. Opened without args,
    /// it starts a new one.
    /// </summary>
    [Window(View = "stock_in/quality_new.html", Title = "质检开单", Style = (Htmlayout.Style)0x50010000, Width = 1024, Height = 768)]
    class QualityNewWindow : BaseWindow<Dictionary<string, object>>
    {
        //通用变量
        private long qualityId = 0;                     //当前已选质检单的主键

        //单据选择变量
        private int ownerId = 0;
        /// <summary>
        /// Zero means none chosen, and the add, scan and save paths all refuse to continue while
        /// this or ownerId is zero or below. Both are copied from the picked source order, the
        /// arrival notice or the loaded order.
        /// </summary>
        private int warehouseId = 0;
        /// <summary>
        /// UID of the row field that last lost focus. OnApplyAll finds the element again by this
        /// UID and does nothing if the lookup returns null.
        /// </summary>
        private uint lastChangeUid = 0;  //刚失去焦点的element
        /// <summary>
        /// Status of the loaded order. LoadQualityOrder locks the whole form when this is 10 or any
        /// value of 30 and above. OnClickDelete ignores deletes at 50 and above when the window was
        /// opened with args.
        /// </summary>
        private int orderStatus = 0;     //当前质检单的状态
        /// <summary>
        /// Chosen in #stock_in_type and seeded from local config at load. A loaded order's
        /// src_order_type overwrites it. It selects the detail query in BindStockInInfo and the
        /// controls UpdateUIByOrderType enables, and it is stamped on every saved row.
        /// </summary>
        private int orderType = 0;       //质检单的类型 

        //仓储设置
        private bool isGoodsIntCount;   //配置项，是否规则整数数量，并对所有用户
        /// <summary>
        /// These three local flags decide which texts OnClickGoodsListTr shows beside the row
        /// picture: spec number, spec name and goods name.
        /// </summary>
        bool openSpecNo = false;
        bool openSpecName = false;
        bool openGoodsName = false;
        /// <summary>
        /// Set after an instruction scan moves a unit and cleared by the next successful goods
        /// scan. Further instruction scans in between are swallowed without moving more units.
        /// </summary>
        bool isContinuousScanEnsureDefectInstruction = false; //是否连续扫入检条码
        /// <summary>
        /// Shared-config barcode that IsScanEnsureDefectInstruction compares scans against, before
        /// any goods lookup.
        /// </summary>
        string ensureDefectInstruction = string.Empty;  //入检防错指令

        //效果
        private Window errorWin;                            //提示错误的框
        /// <summary>
        /// Voice switch from shared config. PlayAudio plays only when this is above zero.
        /// </summary>
        private int stockinoutScanBarcodeVoice;
        /// <summary>
        /// Failure text set by OrderSave and shown by SaveOrder. It is cleared before each save, so
        /// an old message is never shown again.
        /// </summary>
        private string errorMessage = string.Empty;
        /// <summary>
        /// Holds a success clip under key 's' and a failure clip under 'f'. It is nulled if loading
        /// fails, and PlayAudio and OnUnload check for null before use.
        /// </summary>
        private WaveOut audio = new WaveOut();


        /// <summary>
        /// All setup happens in OnLoad, after the view exists.
        /// </summary>
        public QualityNewWindow() 
        { 
        }

        /// <summary>
        /// Config runs first so orderType and the selector are set before controls are enabled. A
        /// loaded order then overwrites orderType, and LoadQualityOrder disables the type and
        /// selection controls itself.
        /// </summary>
        protected override void OnLoad()
        {
            //仓储设置
            LoadConfig();

            UpdateUIByOrderType();
            if (args != null)
            {
                // args must contain a qualityId key whenever args is present. Its value is
                // converted with ToLong.
                LoadQualityOrder(args["qualityId"].ToLong());
                ShowWindow(3);
            }
            
            LoadVoice();


            //商品列表
            Q("#goods_list").Xcall("attach", "quality_order_detail_get");
        }

        /// <summary>
        /// Both clips must load and the device must open. Any exception nulls the player and alerts
        /// once, and after that every sound request is skipped.
        /// </summary>
        private void LoadVoice()
        {
            try
            {
                audio.Load('s', @"/wav/success.wav");
                audio.Load('f', @"/wav/fail.wav");
                audio.Open();
            }
            catch (Exception ex)
            {
                audio = null;
                Alert("打开WAV文件失败，请检查声卡驱动");
            }
        }

        /// <summary>
        /// DB.Cfg holds shared settings and LDB.Cfg local ones. gbl_goods_int_count makes SaveOrder
        /// and the quantity edit handlers reject fractional qualified numbers.
        /// </summary>
        private void LoadConfig()
        {
            isGoodsIntCount = DB.Cfg.Get("gbl_goods_int_count", 0).ToBool();
            ensureDefectInstruction = RaldeRix.Model.DB.Cfg.Get("quality_ensure_defect_instruction", string.Empty).ToString();
            stockinoutScanBarcodeVoice = DB.Cfg.Get("stockinout_scan_barcode_voice", 0);
            //默认入库单类型            
            orderType = LDB.Cfg.Get("quality_order_src_type", 0);
            // Pushes the remembered type into the selector so UI and field agree before any
            // handler runs.
            Q("#stock_in_type").SetValue(orderType);

            //质检设置
            if (LDB.Cfg.Get("quality_order_panel", 0).ToBool())
            {
                // The panel opens only when the stored flag is set and the checkbox reads true.
                // The checkbox is then cleared, matching OnShowPanelChange, which stores the
                // inverse of the checkbox.
                if (Q("#chk_show_panel").BoolValue)
                {
                    Q("#chk_show_panel").SetValue(false);
                    Q("#panel").SetStyleAttr("display","block");
                }
            }

            openSpecNo = LDB.Cfg.Get("quality_open_spec_no", false);
            openSpecName = LDB.Cfg.Get("quality_open_spec_name", false);
            openGoodsName = LDB.Cfg.Get("quality_open_goods_name", false);
        }

        /// <summary>
        /// Closes any open error dialog and the audio device, and drops both references so nothing
        /// reuses them after unload.
        /// </summary>
        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException)
            {
            }
            errorWin = null;

            if (audio != null)
            {
                audio.Close();
            }
            audio = null;
        }
        
        //载入已存在的质检单信息
        void LoadQualityOrder(long id)
        {
            // Setting qualityId first makes later saves call the update path, and makes row
            // removal mark rows deleted instead of removing them.
            this.qualityId = id;

            //Bind质检信息
            Element elem = Q("#quality_order_info");
            // quality_order_get returns one header row. Its fields fill the info form and set the
            // type, status, owner and warehouse fields other handlers rely on.
            Row quality_order_row = DB.Row("quality_order_get", qualityId);
            elem.Bind(quality_order_row);
            orderType = quality_order_row["src_order_type"].ToInteger();
            orderStatus = quality_order_row["status"].ToInteger();
            ownerId = quality_order_row["owner_id"].ToInteger();
            warehouseId = quality_order_row["warehouse_id"].ToInteger();
            object src_order_id = quality_order_row["src_order_id"];
            
            // Header totals come from the stored counts here. OnUpdateTotal later recomputes them
            // from the live rows.
            decimal qualifiedCount = quality_order_row["qualified_count"].ToDecimal(0);
            decimal disqualifiedCount = quality_order_row["disqualified_count"].ToDecimal(0);
            Q("#qualified_count").SetValue(qualifiedCount.ToString(4, false));
            Q("#disqualified_count").SetValue(disqualifiedCount.ToString(4, false));
            // Reset stays hidden while a saved order is open. SaveOrder shows it again after a
            // plain save.
            Q("#btn_reset").SetStyleAttr("display", "none");
           

            //查询情况下状态保持
            S("#stock_in_type,#btn_select_order,#btn_arrival_order,#warehouse_list,#owner_list")
                .SetState(STATE_DISABLED);
            //Bind商品列表
            Q("#goods_list").DbBind("quality_order_detail_get", qualityId);

            //查询情况下状态保持
            if (orderStatus >= 30
                || orderStatus == 10)
            {
                // From here everything is read-only: the info form, toolbar, barcode box and row
                // widgets are disabled, and row cells are set readonly.
                Q("#quality_order_info").SetState(STATE_DISABLED);
                Q("body .flat_bar").SetStyleAttr("display", "none");
                Q("#edt_barcode").SetState(STATE_DISABLED);
                S("#goods_list widget,#goods_list input,#goods_list button")
                    .SetState(STATE_DISABLED);
                S("#goods_list >tr[edit]>td").SetState(STATE_READONLY);
            }

        }

        //更新质检总数
        void OnUpdateTotal()
        {
            // Sums qualified and disqualified numbers over rows that are not the header and not
            // flagged deleted. Rows whose num cell is marked invalid are skipped. Example: rows of
            // 3/1 and 2/0 give 5 and 1.
            decimal qualifiedCount = 0;
            decimal disqualifiedCount = 0;
            ForEach((element) =>
            {
                if (element.Q("td[field='num'][invalid]") == null)
                {
                    qualifiedCount += element.Field("qualified_num").GetValue().ToDecimal(0);
                    disqualifiedCount += element.Field("disqualified_num").GetValue().ToDecimal(0);
                }                
            }, "#goods_list > tr:not(.header):not([deleted])");

            Q("#qualified_count").SetValue(qualifiedCount.ToString(4, false));
            Q("#disqualified_count").SetValue(disqualifiedCount.ToString(4, false));
        }

        /// <summary>
        /// Opens the flag editor and then refreshes #quality_flag, whatever the dialog returned.
        /// </summary>
        [Click("#btn_flag")]
        void OnClickFlag()
        {
            DoModal<FlagWindow, int>(null, 25, null);
            Q("#quality_flag").Xcall("refresh");
        }



        //用于编辑的时候查找质检单
        [Click("#btn_select_order")]
        void OnClickSelectOrder()
        {
            // This local orderType shadows the field. BindStockInInfo later switches on the field,
            // not on this value.
            int orderType = Q("#stock_in_type").GetValue().ToInteger();
            
            if (orderType == 0)
            {
                Alert("请先选择入库单类型");
                return;
            }

            // The default filter passes stock-in statuses WCF and JHJSZ to the picker. The DBRK,
            // SCRK and JCGHRK cases replace the whole dictionary with their own status lists.
            Dictionary<string, object> Params = new Dictionary<string, object>()
            {
                {"status",new List<int>(){ (int)Constant.STOCKIN_ORDER.WCF,(int)Constant.STOCKIN_ORDER.JHJSZ}}
            };

            // Each picker fills Params by reference with orderId, orderNo, orderOmsNo, ownerId,
            // warehouseId and remark, which BindStockInInfo reads. A picker that does not return
            // IDOK ends the handler.
            switch (orderType)
            {
                //采购入库
                case (int)Constant.VENDOR_TYPE.CGRK:
                    {
                        Params["multi_selectable"] = false;
                        if (DoModal<PurchaseOrderSelectWindow, Dictionary<string, object>>(null, Params, null) != Window.IDOK)
                        {
                            return;
                        }
                    }
                    break;
                //退货入库
                case (int)Constant.VENDOR_TYPE.XSTHRK:
                    {
                        if (DoModal<SalesRefundOrderSelectWindow, Dictionary<string, object>>(null, Params, null) != Window.IDOK)
                        {
                            return;
                        }
                    }
                    break;
                //调拨入库
                case (int)Constant.VENDOR_TYPE.DBRK:
                    {
                        Params = new Dictionary<string, object>()
                        {
                            {"status",new List<int>(){ (int)Constant.STOCKTRANSFER_ORDER.WCF,(int)Constant.STOCKTRANSFER_ORDER.YJSDC,(int)Constant.STOCKTRANSFER_ORDER.YCFS}}
                        };
                        Params["type"] = (int)Constant.STOCK_TRANSFER_TYPE.IA_TRANSFER;
                        if (DoModal<StockTransferOrderSelectWindow, Dictionary<string, object>>(null, Params, null) != Window.IDOK)
                        {
                            return;
                        }
                    }
                    break;
                //其它入库
                case (int)Constant.VENDOR_TYPE.QTRK:
                    {
                        if (DoModal<OtherStockintSelectWindow, Dictionary<string, object>>(null, Params, null) != Window.IDOK)
                        {
                            return;
                        }
                    }
                    break;
                    
                 //生产入库
                case (int)Constant.VENDOR_TYPE.SCRK:
                    {
                        // SCRK needs a warehouse chosen before picking, because the picked order
                        // is checked against it.
                        int warehouseId = Q("#warehouse_list").GetValue().ToInteger();
                        if (warehouseId <= 0)
                        {
                            Alert("请先选择仓库");
                            return;
                        }
                        Params = new Dictionary<string, object>()
                        {
                            {"status",new List<int>(){ (int)Constant.GOODS_PROCESS.WPD,(int)Constant.GOODS_PROCESS.BFGDHZK,(int)Constant.GOODS_PROCESS.BFGRKYJS,(int)Constant.GOODS_PROCESS.BFGBHG}}
                        };
                        Params["operate_type"] = 2;

                        if (DoModal<GoodsProcessSelectWindow, Dictionary<string, object>>(null, Params, null) != Window.IDOK)
                        {
                            return;
                        }
                        // A production order with a positive source_id is rejected unless its
                        // inWarehouseId equals the chosen warehouse. Example: source_id 5,
                        // inWarehouseId 2 and a chosen warehouse of 3 alerts and binds nothing.
                        if(Params["source_id"].ToInteger()>0 && Params["inWarehouseId"].ToInteger()!=warehouseId){
                            Alert("该生产单为OMS推送，请选择和生产单入货仓库相同的仓库");
                            return;
                        }
                        // Writes the operator's warehouse into Params so BindStockInInfo binds
                        // that warehouse.
                        Params["warehouseId"] = warehouseId;
                        // The owner comes from the production order and is locked so it cannot be
                        // changed afterwards.
                        Q("#quality_order_info").Field("owner_id").SetValue(Params["ownerId"].ToInteger()).SetState(STATE_DISABLED);
                    }
                    break;
                //借货入库
                case (int)Constant.VENDOR_TYPE.JHRK:
                    {
                        // JHRK reuses the QTRK picker, narrowed by the JHRK other-stock-in type.
                        Params["type"] = (int)Constant.OTHER_STOCKIN_ORDER_TYPE.JHRK;
                        if (DoModal<OtherStockintSelectWindow, Dictionary<string, object>>(null, Params, null) != Window.IDOK)
                        {
                            return;
                        }
                    }
                    break;
                //借出归还入库
                case (int)Constant.VENDOR_TYPE.JCGHRK:
                    {
                        Params = new Dictionary<string, object>()
                        {
                            {"status",new List<int>(){ (int)Constant.STOCK_LOAN_ORDER.SHZ,(int)Constant.STOCK_LOAN_ORDER.DCF,(int)Constant.STOCK_LOAN_ORDER.YCF}}
                        };
                        // Loan orders are filtered to the LOAN_IN direction and to statuses SHZ,
                        // DCF and YCF.
                        Params["inout_type"] = (int)Constant.STOCK_LOAN_TYPE.LOAN_IN;
                        if (DoModal<StockLoanOrderSelectWindow, Dictionary<string, object>>(null, Params, null) != Window.IDOK)
                        {
                            return;
                        }
                    }
                    break;
            }

            // Reached only after a picker returned IDOK, with Params filled by that picker.
            BindStockInInfo(Params);
        }

        /// <summary>
        /// Copies the picked source order into the header, then loads its detail lines and passes
        /// them to addSpec. The arrival fields are blanked because a source order replaces any
        /// arrival link.
        /// </summary>
        void BindStockInInfo(Dictionary<string, object> Params)
        {
            Element elem = Q("#quality_order_info");
            object id = Params["orderId"];
            object order_no = Params["orderNo"];
            object order_oms_no = Params["orderOmsNo"];
            // Updating these fields makes later scans, adds and saves use the source order's owner
            // and warehouse.
            ownerId = Params["ownerId"].ToInteger();
            warehouseId = Params["warehouseId"].ToInteger();

            Q("#edt_order").SetValue(order_no);
            Q("#tmp_src_order_id").SetValue(id);

            elem.Field("arrival_no").SetValue(string.Empty);
            elem.Field("arrival_id").SetValue(string.Empty);
            elem.Field("owner_id").SetValue(ownerId);
            // The warehouse is locked once taken from a source order.
            elem.Field("warehouse_id").SetValue(warehouseId).SetState(STATE_DISABLED);
            elem.Field("remark").SetValue(Params["remark"]);
            elem.Field("src_oms_no").SetValue(order_oms_no);
            // Not every picker returns provider_name, so it is set only when present.
            if (Params.ContainsKey("provider_name"))
            {
                elem.Field("provider_name").SetValue(Params["provider_name"].ToString());
            }
            RowSet rst = null;
            switch (orderType)
            {
                //采购入库
                case (int)Constant.VENDOR_TYPE.CGRK:
                    rst = Model.DB.Rows("stockin_order_by_purchase", id);
                    break;
                //退货入库
                case (int)Constant.VENDOR_TYPE.XSTHRK:
                    // The sales refund and process queries also take owner and warehouse. The
                    // other queries take only the order id.
                    rst = Model.DB.Rows("stockin_order_by_sales_refund", id,ownerId,warehouseId);
                    break;
                //调拨入库
                case (int)Constant.VENDOR_TYPE.DBRK:
                    rst = Model.DB.Rows("stockin_order_by_transfer", id);
                    break;
                //其它入库
                case (int)Constant.VENDOR_TYPE.QTRK:
                    rst = Model.DB.Rows("stockin_order_by_other_in", id);
                    break;
                //生产入库
                case (int)Constant.VENDOR_TYPE.SCRK:
                    rst = Model.DB.Rows("stockin_order_by_process", id,ownerId,warehouseId);
                    break;
                //借货入库
                case (int)Constant.VENDOR_TYPE.JHRK:
                    // JHRK reads its details with the same query as QTRK.
                    rst = Model.DB.Rows("stockin_order_by_other_in", id);
                    break;
                //借出归还入库
                case (int)Constant.VENDOR_TYPE.JCGHRK:
                    rst = Model.DB.Rows("stockin_order_by_loan", id);
                    break;
                default:
                    break;
            }
             addSpec(ref rst);
        }
        //用于编辑的时候查到达单
        [Click("#btn_arrival_order")]
        void OnClickArrivalOrder()
        {
            // Picks an arrival notice of the selected type, limited to statuses DRKJS and YWC.
            int arrivalType = Q("#stock_in_type").GetValue().ToInteger();
            if (arrivalType == 0)
            {
                Alert("请先选择质检类型");
                return;
            }
            Dictionary<string, object> Params = new Dictionary<string, object>()
            {
                {"status",new List<int>(){ (int)Constant.STOCKIN_ARRIVAL.DRKJS,(int)Constant.STOCKIN_ARRIVAL.YWC}}
            };
            Params["src_order_type"] = arrivalType;
            if (DoModal<StockInArrivalSelectWindow, Dictionary<string, object>>(null, Params, null) != Window.IDOK)
            {
                return;
            }
            Element elem = Q("#quality_order_info");
            object id = Params["orderId"];
            object order_no = Params["orderNo"];
            object arrival_no = Params["arrivalNo"];

            ownerId = Params["ownerId"].ToInteger();
            warehouseId = Params["warehouseId"].ToInteger();

            Q("#edt_order").SetValue(order_no);
            // Stores the arrival id and zeroes the source order id so only the arrival link
            // remains. warehouseChanged reads #tmp_arrival_id.
            Q("#tmp_arrival_id").SetValue(id);
            Q("#tmp_src_order_id").SetValue(0);

            elem.Field("owner_id").SetValue(ownerId);
            elem.Field("warehouse_id").SetValue(warehouseId).SetState(STATE_DISABLED);
            elem.Field("remark").SetValue(Params["remark"]);
            elem.Field("arrival_no").SetValue(Params["arrivalNo"]);
            elem.Field("src_order_id").SetValue(Params["srcOrderId"]);
            elem.Field("provider_name").SetValue(Params["provider_name"]);
            // For MDJHRK with no warehouse on the notice, the warehouse selector is re-enabled so
            // the operator can choose one.
            if (arrivalType == (int)Constant.VENDOR_TYPE.MDJHRK && warehouseId == 0)
            {
                elem.Field("warehouse_id").SetState(0, STATE_DISABLED);
            }

            // 查询通知单明细
            RowSet rst = Model.DB.Rows("stockin_arrival_detail_get", id);
            //计算期望数量
            foreach (Row row in rst)
            {
                // Expected quantity is what is still unreceived. Example: num 10 with stockin_num
                // 4 gives expect_num 6, and a null num or stockin_num counts as 0.
                row["expect_num"] = row["num"].ToDecimal(0) - row["stockin_num"].ToDecimal(0);
            }
            addSpec(ref rst);
        }

        //添加单品
        private void addSpec(ref RowSet rows)
        {
            int espec_id = 0;
            Element newTr = null;
            Element goods_list = Q("#goods_list");
            Element temp_tr = Q("#goods_list_temp > tr");

            // Old rows are cleared before new lines arrive. In a saved order they are flagged
            // deleted, unchecked and their num zeroed so OrderSave sends the deletions. In a new
            // order they are removed outright.
            if (goods_list.ChildrenCount > 0)
            {
                if (qualityId > 0)
                {
                    S("#goods_list > tr:not(.header)").SetAttr("deleted");
                    S("#goods_list > tr:not(.header)").SetState(0, STATE_CHECKED);
                    S("#goods_list > tr:not(.header) [field='num']").SetValue(0);
                }
                else
                {
                    goods_list.ListViewClear();
                }
                OnUpdateTotal();
            }

            // Each line maps to one row keyed by data-spec_id, and repeated spec ids add their
            // expect_num together. Example: two lines for spec 7 expecting 3 and 2 leave one row
            // expecting 5.
            foreach (Row row in rows)
            {
                espec_id = row["spec_id"].ToInteger();

                //相应的货品不存在时进行绑定
                Element exist_tr = Q(string.Format("#goods_list > tr[data-spec_id={0}]", espec_id));
                // The lookup does not exclude rows flagged deleted above, so in a saved order an
                // earlier row for the same spec is reused and its expect_num is added to.
                if (exist_tr == null)
                {
                    Row good_row = DB.Row("goods_spec_quality_select", new Dictionary<string, object>()
                    {
                        {"spec_id",espec_id}
                    });
                    // An unknown spec stops the loop with an alert. Rows appended so far stay, and
                    // the total and selection steps at the end are skipped.
                    if (good_row == null)
                    {
                        Alert("货品在系统中不存在");
                        return;
                    }
                    newTr = temp_tr.Clone();
                    // New rows get rec_id 0 plus the changed attribute, which OrderSave sends as
                    // inserts.
                    newTr.AppendTo(goods_list).Bind(good_row, string.Empty, "goods_spec_quality_select")
                        .SetAttr("rec_id", 0).SetAttr("changed", "1");
                    //单行备注
                    newTr.Field("remark").SetValue(row["remark"].ToString());

                    // Adds the line's expect_num to the template's bound value, then formats it
                    // through Session.Transform with goods_count.
                    decimal expect_num = newTr.Field("expect_num").DecimalValue + row["expect_num"].ToDecimal(0);
                    newTr.Field("expect_num").SetValue(Session.Transform("goods_count", expect_num));
                }
                else
                {
                    decimal expect_num = exist_tr.Field("expect_num").DecimalValue + row["expect_num"].ToDecimal(0);
                    exist_tr.Field("expect_num").SetValue(Session.Transform("goods_count", expect_num));
                }
            }
            // Only the last row touched is checked and scrolled into view. OnClickGoodsListTr then
            // redraws the side panel for that row.
            if (newTr != null)
            {
                goods_list.Xcall("unselect_all");
                //选中原来的tr
                newTr.SetState(STATE_CHECKED).ScrollToView();
            }
            OnUpdateTotal();
            //保证选中之后的数量被累加
            OnClickGoodsListTr();
        }

        //添加单品：先判断是否选择了货主和仓库，然后弹窗后将宿主和仓库传递给规格选择窗口然后进行过滤查找
        [Click("#btn_add_spec")]
        void OnClickAddSpec()
        {
            // Read up front only for the source-order check below.
            string order = Q("#edt_order").GetValue().ToString();
            // JHRK orders refuse manual adds and expect their rows to come from scanning.
            if (orderType == (int)Constant.VENDOR_TYPE.JHRK)
            {
                Alert("JIT质检请扫描唯品会箱号获取质检单及货品信息，使用添加单品功能可能会导致质检单回传失败");
                return;
            }

            //验证状态
            if (order.Length == 0 && orderType != (int)Constant.VENDOR_TYPE.MDJHRK)
            {
                Alert("选择要质检的业务单据");
                return;
            }

            // Owner and warehouse must be known, because the spec picker is filtered by both.
            if (warehouseId <= 0)
            {
                Alert("请选择质检仓库");
                return;
            }

            if (ownerId <= 0)
            {
                Alert("请选择货主");
                return;
            }

            // The picker returns two parallel lists in Params: specids and nums. mode 1 is passed
            // through unchanged.
            Dictionary<string, object> Params = new Dictionary<string, object>();
            //货主，仓库过滤
            Params["owner_id"] = ownerId;
            Params["warehouse_id"] = warehouseId;
            Params["mode"] = 1;

            if (DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, Params, null) != Window.IDOK)
            {
                return;
            }

            Element newTr = null;
            Element goods_list = Q("#goods_list");
            Element temp_tr = Q("#goods_list_temp > tr");
            // Each specids element is cast straight to int and each nums element converted with
            // ToDecimal, so the two lists must line up index by index.
            List<object> specids = (List<object>)Params["specids"];
            List<object> nums = (List<object>)Params["nums"];
            for (int i = 0; i < specids.Count; i++)
            {
                int spec_id = (int)specids[i];
                Element exist_tr = Q(string.Format("#goods_list > tr[data-spec_id={0}]", spec_id));
                if (exist_tr == null)
                {
                    Row good_row = DB.Row("goods_spec_quality_select", spec_id);
                    if (good_row == null)
                    {
                        // Stops at the first spec without a row. Specs earlier in the same batch
                        // stay added.
                        Alert("货品在该仓库不存在");
                        return;
                    }
                    newTr = temp_tr.Clone();
                    newTr.AppendTo(goods_list).Bind(good_row, string.Empty, "goods_spec_quality_select")
                        .SetAttr("rec_id", 0).SetAttr("changed", "1").Field("qualified_num").SetValue(nums[i]);
                    trNumChange(newTr);
                }
                else
                {
                    // Re-adding a spec revives a row flagged deleted and adds to its qualified
                    // count. Example: 2 already there plus 3 picked gives 5.
                    exist_tr.RemoveAttr("deleted");

                    decimal val = exist_tr.Field("qualified_num").DecimalValue;
                    val += nums[i].ToDecimal(0);
                    exist_tr.Field("qualified_num").SetValue(val.ToString(4, false));
                    trNumChange(exist_tr);
                    // Marked changed so OrderSave includes the updated row.
                    exist_tr.SetAttr("changed", 1);
                    newTr = exist_tr;
                }
            }

            if (newTr != null)
            {
                goods_list.Xcall("unselect_all");
                //选中原来的tr
                newTr.SetState(STATE_CHECKED).ScrollToView();
            }
            OnUpdateTotal();
            //保证选中之后的数量被累加
            OnClickGoodsListTr();
        }

        /// <summary>
        /// Recomputes a row's total and qualified rate. Example: 8 qualified and 2 disqualified
        /// give a total of 10 and a rate of 8/10*100 = 80 with a percent sign. A total of zero
        /// leaves the rate blank instead of dividing by zero.
        /// </summary>
        void trNumChange(Element tr)
        {
            decimal qualified_num = tr.Field("qualified_num").DecimalValue;
            decimal disqualified_num = tr.Field("disqualified_num").DecimalValue;
            tr.Field("total_num").SetValue((disqualified_num + qualified_num).ToString(4, false));
            if (((disqualified_num + qualified_num))==0)
            {
                tr.Field("qualified_rate").SetValue(string.Empty);
            }
            else
            {
                tr.Field("qualified_rate").SetValue((qualified_num / (disqualified_num + qualified_num) * 100).ToString(4, false) + "%");
            }
        }
        //单击列表显示
        [ClickTR("#goods_list")]
        void OnClickGoodsListTr()
        {
            // Rebuilds the side panel for the checked row: its img_url picture first, then a span
            // for each enabled text. Nothing happens when no row is checked.
            Element elem = Q("#goods_list > tr:checked");
            if (elem == null) return;
            string img_url = elem.GetData("img_url", string.Empty);
            string spec_no = elem.Field("spec_no").StringValue;
            string spec_name = elem.Field("spec_name").StringValue;
            string goods_name = elem.Field("goods_name").StringValue;
            Element panel_content = Q("#panel_content");
            panel_content.Clear();
            Element elemPicture = new Element("picture");
            elemPicture.SetAttr("src", img_url);
            panel_content.Append(elemPicture);
            Element panel = null;
            if (openSpecNo)
            {
                panel = new Element("span", spec_no);
                panel.SetAttr("class", "spec_no_span");
                panel_content = panel_content.Append(panel);
            }
            if (openSpecName)
            {
                panel = new Element("span", spec_name);
                panel.SetAttr("class", "spec_name_span");
                panel_content = panel_content.Append(panel);
            }
            if (openGoodsName)
            {
                panel = new Element("span", goods_name);
                panel.SetAttr("class", "goods_name_span");
                panel_content = panel_content.Append(panel);
            }
             // With all three texts shown no heights change. Otherwise at most one branch here
             // applies a 2em height, tried in order: a spec number over 16 by Utils.GetStrLength;
             // then a long spec name, or spec number and name shown without goods name; then goods
             // name when either spec text is hidden.
             if (openSpecNo && openSpecName && openGoodsName){ return; }
             else if (openSpecNo&& Utils.GetStrLength(spec_no) > 16){
                 panel_content.Q(".spec_no_span").SetStyleAttr("min-height", "2em");
                 panel_content.Q(".spec_no_span").SetStyleAttr("max-height", "2em");
             }
             else if((openSpecName && Utils.GetStrLength(spec_name) > 16) || (openSpecNo && openSpecName && openGoodsName == false)){
                 panel_content.Q(".spec_name_span").SetStyleAttr("min-height", "2em");
                 panel_content.Q(".spec_name_span").SetStyleAttr("max-height", "2em");
             }
             else if (openGoodsName)
             {
                if ((openSpecNo == false || openSpecName == false))
                {
                     panel_content.Q(".goods_name_span").SetStyleAttr("min-height", "2em");
                     panel_content.Q(".goods_name_span").SetStyleAttr("max-height", "2em");
                 }
             }

            // When exactly one text is shown, it gets 3em. This overrides any 2em set just above
            // on the same span.
            if (openGoodsName == false && openSpecName == false && openSpecNo == true)
            {
                S(".spec_no_span").SetStyleAttr("min-height", "3em");
                S(".spec_no_span").SetStyleAttr("max-height", "3em");
            }
            if (openGoodsName == false && openSpecName == true && openSpecNo == false)
            {
                S(".spec_name_span").SetStyleAttr("min-height", "3em");
                S(".spec_name_span").SetStyleAttr("max-height", "3em");
            }
            if (openGoodsName == true && openSpecName == false && openSpecNo == false)
            {
                S(".goods_name_span").SetStyleAttr("min-height", "3em");
                S(".goods_name_span").SetStyleAttr("max-height", "3em");
            }

            // Forces the spans to apply the new heights now.
            S(".spec_no_span").Update();
            S(".spec_name_span").Update();
            S(".goods_name_span").Update();
        }

        //打开图片扫描的行为
        [ButtonStateChanged("#chk_show_panel")]
        void OnShowPanelChange(Element e)
        {
            // Stores the inverse of the checkbox, so an unchecked box is remembered as panel
            // shown. LoadConfig reads the value back at the next open.
            LDB.Cfg["quality_order_panel"] = !e.BoolValue;
        }

        //删除单品
        [DblClickTR("#goods_list")]
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            // Orders opened with args at status 50 or above ignore deletion without a message.
            if (args != null
                && orderStatus >= 50)
            {
                return;
            }
            Element goods_list = Q("#goods_list");
            if (goods_list.Q("tr:checked") == null)
            {
                Alert("请选择单品");
                return;
            }

            if (!Confirm("确定要删除所选单品吗?"))
            {
                return;
            }

            //已保存的设置为删除状态，未保存的直接移除
            goods_list.ForEach((element) =>
            {
                // Saved rows (RecId above zero) are flagged deleted, unchecked and zeroed so
                // OrderSave sends their deletion. Unsaved rows get bDeleted and are destroyed just
                // below.
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, STATE_CHECKED)
                        .Field("qualified_num").SetValue(0);
                }
                else
                {
                    element.SetAttr("bDeleted", 1);
                }
            }, string.Format("tr:not(.header):checked"));

            // Physically removes only the unsaved rows marked above.
            Q("#goods_list").TrDestroy("tr[bDeleted]");

            OnUpdateTotal();
        }

        /////////////////////////////////事件/////////////////////////////////////
        //切换货主
        [SelectChanged("#owner_list")]
        void OwnerChanged(Element e)
        {
            // Asks only when live rows exist. Declining restores the selector from ownerId, which
            // is overwritten only after the rows are dropped.
            if (Q("#goods_list > tr:not([deleted]):not(.header)") != null
                && !Confirm("更改货主之后, 需要重新选择质检的货品, 是否继续?"))
            {
                Q("#owner_list").SetValue(this.ownerId);
                return;
            }
            // A new order's rows are removed. A saved order's rows are flagged deleted so the next
            // save removes them.
            if (qualityId == 0)
                Q("#goods_list").ListViewClear();
            else
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
            ownerId = Q("#owner_list").GetValue().ToInteger();

            OnUpdateTotal();
        }

        //选择不同仓库进行切换
        [SelectChanged("#warehouse_list")]
        void warehouseChanged(Element e)
        {

            // For MDJHRK with an arrival notice already linked, the new warehouse is accepted
            // without confirmation and the rows are kept.
            int tmpArrivalId = Q("#tmp_arrival_id").GetValue().ToInteger();
            if (orderType == (int)Constant.VENDOR_TYPE.MDJHRK && tmpArrivalId != 0)
            {
                Q("#warehouse_list").SetValue(e.Value.ToInteger());
                warehouseId = Q("#warehouse_list").GetValue().ToInteger();
                return;
            }

            // The same confirm-and-drop rule as OwnerChanged; declining restores the previous
            // warehouseId.
            if (Q("#goods_list > tr:not([deleted]):not(.header)") != null
                && !Confirm("更改仓库之后, 需要重新选择质检的货品, 是否继续?"))
            {
                Q("#warehouse_list").SetValue(warehouseId);
                return;
            }
            if (qualityId == 0)
                Q("#goods_list").ListViewClear();
            else
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
            warehouseId = Q("#warehouse_list").GetValue().ToInteger();

            OnUpdateTotal();
        }

        //单行修改之后，关联修改
        [LostFocus("#goods_list > tr [field]")]
        void OnLostFocus(Element el)
        {
            // Remembers only the UID, so OnApplyAll can find the field later even after focus
            // moves to the button.
            lastChangeUid = el.UID;
        }

        //应用到全部
        [Click("#btn_apply_all")]
        void OnApplyAll()
        {
            // Copies the last blurred row field to every live row. Rows flagged deleted are
            // skipped.
            Element el = Element.ElementByUID(Hwnd(), this.lastChangeUid);
            if (el == null)
            {
                return;
            }
            string field = el.Attr("field");
            if (field == null)
            {
                return;
            }

            // A remark is copied as-is and the rows are marked changed, without touching totals.
            if (field.Equals("remark"))
            {
                S("#goods_list>tr:not([deleted]):not(.header) [field=remark]").SetValue(el.GetValue());
                S("#goods_list>tr:not([deleted]):not(.header)").SetAttr("changed","1");
                return;
            }

            // qualified_num and disqualified_num are copied and each row's total and rate
            // recomputed. Any other field changes no values, but rows are still marked changed
            // below.
            ForEach((element) =>
            {
                switch (field)
                {
                    case "qualified_num":
                        element.Field("qualified_num").SetValue(el.GetValue());
                        trNumChange(element);
                        break;
                    case "disqualified_num":
                        element.Field("disqualified_num").SetValue(el.GetValue());
                        trNumChange(element);
                        break;
                    default:
                        break;
                }
            }, "#goods_list>tr:not([deleted]):not(.header)");

            S("#goods_list>tr:not([deleted]):not(.header)").SetAttr("changed","1");
            OnUpdateTotal();
        }

        /// <summary>
        /// Plays a clip by key only when voice is on and the device loaded. A playback error alerts
        /// but does not interrupt the scan.
        /// </summary>
        void PlayAudio(string name)
        {
            if (stockinoutScanBarcodeVoice > 0 && audio != null)
            {
                try
                {
                    audio.Play(name, true);
                }
                catch (Exception ex)
                {
                    Alert("打开WAV文件失败，请检查声卡驱动");
                }
            }
        }

        //防错指令
        bool IsScanEnsureDefectInstruction(string barcode)
        {
            // Returns true whenever the barcode matches the instruction, so the caller never looks
            // it up as goods. Only the first match after a goods scan moves a unit, and only when
            // a row is checked with a qualified count above zero. Example: 5/0 becomes 4/1.
            if (!barcode.Equals(ensureDefectInstruction))
            {
                return false;
            }
            if (isContinuousScanEnsureDefectInstruction)
            {
                return true;
            }
            Element temp = Q("#goods_list > tr:checked");
            if (temp==null)
            {
                return true;
            }
            if (temp.Field("qualified_num").DecimalValue <= 0)
            {
                return true;
            }
            decimal temp1 = temp.Field("qualified_num").DecimalValue;
            temp.Field("qualified_num").SetValue((temp1 - 1).ToString(4, false));
            decimal temp2 = temp.Field("disqualified_num").DecimalValue;
            temp.Field("disqualified_num").SetValue((temp2 + 1).ToString(4, false));
            Q("#edt_barcode").SetState(STATE_FOCUS);
            PlayAudio("s");
            OnUpdateTotal();
            trNumChange(temp);
            // Further instruction scans are now swallowed until OnClickBarcode clears this after
            // the next goods scan.
            isContinuousScanEnsureDefectInstruction = true;
            return true;
        }

        //扫描条码进行检验
        [Click("#btn_barcode")]
        void OnClickBarcode()
        {
            // The same source-order, warehouse and owner checks as OnClickAddSpec run before the
            // box is touched.
            string order = Q("#edt_order").StringValue;
            string barcodes = Q("#edt_barcode").StringValue.Trim();

            //验证状态
            order = Q("#edt_order").StringValue;
            if (order.Length == 0 && orderType != (int)Constant.VENDOR_TYPE.MDJHRK)
            {
                Alert("选择要质检的单据");
                return;
            }

            if (warehouseId <= 0)
            {
                Alert("请选择质检仓库");
                return;
            }

            if (ownerId <= 0)
            {
                Alert("请选择货主");
                return;
            }

            // The box is cleared before the empty check, so each scan starts fresh. An empty scan
            // only plays the failure tone.
            Q("#edt_barcode").SetValue(string.Empty);

            if (barcodes.ToString().Length == 0)
            {
                PlayAudio("f");
                return;
            }
            // The instruction barcode is handled entirely by IsScanEnsureDefectInstruction, and
            // goods lookup is skipped.
            if (IsScanEnsureDefectInstruction(barcodes))
            {
                return;
            }

            List<object> specIds = new List<object>();
            List<object> numsLi = new List<object>();


            //获取条码相关数据
            RowSet rst = null;
            try
            {
                // Returns spec_id and num rows for the barcode under this owner. A null result
                // alerts, unselects the list and puts focus back in the box.
                RowSet rows = UtilsFunction.GetGoodsByBarcode<Dictionary<string, object>>(this, barcodes, ownerId, 3);
                if (rows == null)
                {
                    Alert("该货主下，没找到该码对应的货品");
                    Q("#goods_list").Xcall("unselect_all");
                    Q("#edt_barcode").SetState(STATE_FOCUS);
                    return;
                }
                foreach (Row rw in rows)
                {
                    specIds.Add(rw["spec_id"].ToInteger());
                    numsLi.Add(rw["num"].ToDecimal(0));
                }
            }
            catch (DbException e)
            {
                // Database errors end the scan before any row is touched.
                ShowException(e);
                return;
            }

            Element goods_list = Q("#goods_list");
            Element temp_tr = Q("#goods_list_temp > tr");
            Element newTr = null;
            if (rst != null)
            {
                foreach (Row rw in rst)
                {
                    specIds.Add(rw["spec_id"]);
                    numsLi.Add(rw["qualified_num"]);
                }
            }
            //把条码查到的数据漏出来
            for (int i = 0; i < specIds.Count; i++)
            {
                // Each matched spec adds its num to an existing row, reviving it if flagged
                // deleted. Otherwise a new row is bound through a lookup that includes the current
                // warehouse.
                int spec_id = (int)specIds[i];

                //相应的货品不存在时进行绑定
                Element exist_tr = Q(string.Format("#goods_list > tr[data-spec_id={0}]", spec_id));
                if (exist_tr == null)
                {
                    Row good_row = DB.Row("goods_spec_quality_select",new Dictionary<string,object>(){
                        {"spec_id",spec_id},
                        {"warehouse_id",warehouseId}
                    });
                    if (good_row == null)
                    {
                        // An unknown spec stops the scan. Rows changed earlier in the same loop
                        // stay changed, but no sound plays and totals are not refreshed.
                        Alert("货品在该仓库不存在");
                        goods_list.Xcall("unselect_all");
                        Q("#edt_barcode").SetState(STATE_FOCUS);
                        return;
                    }

                    newTr = temp_tr.Clone();
                    newTr.AppendTo(goods_list).Bind(good_row, string.Empty, "goods_spec_quality_select")
                        .SetAttr("rec_id", 0).SetAttr("changed", "1").Field("qualified_num").SetValue(numsLi[i]);
                    trNumChange(newTr);
                }
                else
                {
                    exist_tr.RemoveAttr("deleted");

                    decimal val = exist_tr.Field("qualified_num").GetValue().ToDecimal(0);
                    // Example: a row holding 4 and a scanned barcode with num 6 becomes 10.
                    exist_tr.Field("qualified_num").SetValue((val + numsLi[i].ToDecimal(0)).ToString(4, false));
                    trNumChange(exist_tr);
                    exist_tr.SetAttr("changed", 1);
                    newTr = exist_tr;
                }
            }

            if (newTr != null)
            {
                goods_list.Xcall("unselect_all");
                //选中原来的tr
                newTr.SetState(STATE_CHECKED).ScrollToView();
            }
            // Focus returns to the barcode box so the next scan can follow at once.
            Q("#edt_barcode").SetState(STATE_FOCUS);
            PlayAudio("s");
            OnUpdateTotal();
            OnClickGoodsListTr();

            // Re-arms the instruction, so the next instruction scan can move one unit again.
            isContinuousScanEnsureDefectInstruction = false;
        }
        

        //保存
        [Click("#btn_save")]
        void OnClickSave()
        {
            // A plain save keeps the order open and reloads it. isEndDialog also closes the window
            // when it was opened with args.
            SaveOrder(false, true);
        }
        //递交
        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            // A submit clears the form afterwards and, like a save, closes a window opened with
            // args.
            SaveOrder(true, true);
        }
        //重置按钮：清空所有的条件
        [Click("#btn_reset")]
        void OnClickReset()
        {
            // Returns the form to a new-order state. orderType is kept, so UpdateUIByOrderType
            // below reapplies the enable rules for the still-selected type.
            Q("#goods_list").ListViewClear();
            Q("#edt_order").SetValue(string.Empty);
            Q("#edt_arrival_order").SetValue(string.Empty);
            Q("#quality_flag").SetValue(0);
            Q("#owner_list").SetValue("0");
            Q("#warehouse_list").SetValue("0");
            Q("#btn_arrival_order").SetState(0, STATE_DISABLED);
            Q("#warehouse_list").SetState(0, STATE_DISABLED);
            Q("#quality_order_info").Field("remark").SetValue(string.Empty);
            Q("#quality_order_info").Field("src_order_type").SetState(0, STATE_DISABLED);
            Q("#quality_order_info").Field("src_order_id").SetValue(0);
            Q("#quality_order_info").Field("src_order_no").SetValue(string.Empty);
            Q("#quality_order_info").Field("src_oms_no").SetValue(string.Empty);
            Q("#quality_order_info").Field("arrival_id").SetValue(string.Empty);
            Q("#quality_order_info").Field("arrival_no").SetValue(string.Empty);
            Q("#quality_order_info").Field("quality_no").SetValue(string.Empty);
            Q("#quality_order_info").Field("provider_name").SetValue(string.Empty);
            Q("#quality_order_info").Field("quality_result").SetValue(0);
            // Zeroing qualityId makes the next save insert a new order.
            qualityId = 0;
            ownerId = 0;
            warehouseId = 0;
            
            UpdateUIByOrderType();
            Q("#qualified_count").SetValue("0.00");
            Q("#disqualified_count").SetValue("0.00");
            Q("#panel_content").Clear();
        }

       /// <summary>
       /// Checks the form, owner, warehouse and every live row, then calls OrderSave. It returns
       /// true only when every check and the save pass. isSnAlert suppresses the success message.
       /// </summary>
       private bool SaveOrder(bool isSubmit, bool isEndDialog = false,bool isSnAlert = false)
        {
           if (!Validate())
            {
               return false;
            }

            //对有效性的判断
            if (warehouseId <= 0)
            {
                Alert("仓库不能为空");
                return false;
            }
            if (ownerId <= 0)
            {
                Alert("货主不能为空");
                return false;
            }
            Element goods_list = Q("#goods_list");
            int count = 0;
            try
            {
                // Exceptions carry a message out of the ForEach callback. The first invalid
                // qualified_num aborts the save, and so does a fractional one under integer
                // config, since any fractional part makes the value differ from its ToInteger
                // result.
                goods_list.ForEach((element) =>
                {
                    if (element.Q("td[field='qualified_num'][invalid]") != null)
                    {
                        throw new Exception("质检货品相关数据录入不是有效数字");
                    }
                    decimal num = element.Field("qualified_num").GetValue().ToDecimal(0);
                    if (isGoodsIntCount)
                    {
                        if (!(num - num.ToInteger()).Equals(0))
                        {
                            throw new Exception("整数配置下，不允许输入小数");
                        }
                    }
                    // Counts live rows. A save with none is refused.
                    count++;

                }, "tr:not([deleted]):not(.header)");
            }
            catch (Exception e)
            {
                Alert(e.Message);
                return false;
            }
           if (count == 0)
            {
                Alert("请选择质检货品");
                return false;
            }
            errorMessage = string.Empty;
            if (OrderSave(isSubmit))
            {
                if (!isSnAlert)
                {

                    Alert((isSubmit ? "递交" : "保存") + "成功");
                }
                if (isSubmit)
                {
                    // After a submit the form is reset for a new order. After a plain save the
                    // order is reloaded from the database and Reset is shown again.
                    OnClickReset();   //递交后清空数据
                    qualityId = 0;
                }
                else
                {
                    LoadQualityOrder(qualityId);
                    Q("#btn_reset").SetStyleAttr("display", "block");
                }
                if (args != null && isEndDialog)
                {
                    EndDialog(1);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Alert(errorMessage);
                }
                return false;
            }
            return true;
            
        }

        /// <summary>
        /// Sends the header inputs as a query string. The details go as a JSON array of [recId,
        /// query string, flag] entries, staged through sys_import_tmp before the insert or update
        /// call. Flag 1 marks a saved row to delete with an empty payload; flag 0 marks a changed
        /// live row, where recId 0 means new.
        /// </summary>
        bool OrderSave(bool isSubmit)
        {
            Element elem = Q("#quality_order_info");
            // Header fields marked not_update or not_insert are left out of the parameters.
            Dictionary<string, object> order_data = elem.Inputs("[field]:not([not_update]):not([not_insert])");
            string order_param = Htmlayout.Window.ToQueryParam(order_data);

            Element goods_list = Q("#goods_list");

            //子表
            List<object> detailParams = new List<object>();

            //已删除的明细
            goods_list.ForEach((element) =>
            {
                // A deleted row that was never saved (RecId 0) needs no deletion entry.
                if (element.RecId() == 0)
                {
                    return;
                }
                detailParams.Add(new object[] { element.RecId(), string.Empty, 1 });
            },
                "tr[deleted]");

            //修改就行录入了
            fastJSON.JSONParameters jp = new fastJSON.JSONParameters();
            jp.UseEscapedUnicode = false;
            goods_list.ForEach((element) =>
            {
                Dictionary<string, object> data = element.Inputs("[field]:not([not_used])");
                // Each row's spec id comes from its data-spec_id attribute, and the current
                // orderType is added to every row.
                int spec_id = element.AttrInt("data-spec_id");
                data["spec_id"] = spec_id;
                data["src_order_type"] = orderType;

                long recId = element.RecId();
                detailParams.Add(new object[] {
                    recId,
                    Htmlayout.Window.ToQueryParam(data),
                    0
                });
            },
                "tr[changed]:not([deleted])");

            //保存数据
            try
            {
                // Details are staged before the insert or update call in the same try.
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
                if (qualityId == 0)
                {
                    Row row = DB.Row("quality_order_insert", order_param, isSubmit);

                    // On insert the new id is read from the result. A non-zero code stores the
                    // message for SaveOrder to show and returns false.
                    qualityId = row["quality_id"].ToLong();
                    if (row["code"].ToInteger() != 0)
                    {
                        errorMessage = "创建质检单失败:" + row["message"];
                        return false;
                    }
                }
                else
                {
                    Row row = DB.Row("quality_order_update", qualityId, order_param, isSubmit);
                    if (row["code"].ToInteger() != 0)
                    {
                        errorMessage = "修改质检单失败:" + row["message"];
                        return false;
                    }
                }
            }
            catch (DbException e)
            {
                ShowException(e);
                return false;
            }
            return true;
        }

        [Click("#btn_add_remark")]
        void OnClickNewDept()
        {
            // #remark is refreshed only when the dialog returns 1.
            if (DoModal<NewClassWindow, int>(null, 5, null) == 1)
            {
                Q("#remark").Xcall("refresh");
            }
        }

        //根据所选类型修改界面
        void UpdateUIByOrderType()
        {
            //到货通知单控制
            if (orderType == (int)Constant.VENDOR_TYPE.DBRK || orderType == (int)Constant.VENDOR_TYPE.SCRK || orderType == (int)Constant.VENDOR_TYPE.JHRK)
            {
                // Arrival notices cannot be picked for DBRK, SCRK or JHRK.
                Q("#btn_arrival_order").SetState(STATE_DISABLED);
            }
            else
            {
                Q("#btn_arrival_order").SetState(0, STATE_DISABLED);
            }

            //货主仓库控制
            if (orderType == (int)Constant.VENDOR_TYPE.MDJHRK)
            {
                // MDJHRK lets the owner be chosen and disables source-order picking. SCRK enables
                // the warehouse and locks the owner, which comes from the production order. Every
                // other type locks the owner and enables source-order picking.
                Q("#owner_list").SetState(0, STATE_DISABLED);
                Q("#btn_select_order").SetState(STATE_DISABLED);
            }
            else if (orderType == (int)Constant.VENDOR_TYPE.SCRK)
            {
                Q("#warehouse_list").SetState(0, STATE_DISABLED);
                Q("#owner_list").SetState(STATE_DISABLED, 0);
                Q("#btn_select_order").SetState(0, STATE_DISABLED);
            }
            else
            {
                Q("#owner_list").SetState(STATE_DISABLED);
                Q("#btn_select_order").SetState(0, STATE_DISABLED);
            }
        }
        [SelectChanged("#stock_in_type")]
        void OnSelectTypeChange(Element e)
        {            
            // The reset runs before orderType changes, so its own layout pass uses the old type.
            // The call below applies the new type, which is also saved locally for the next open.
            OnClickReset();
            orderType = e.GetValue().ToInteger();
            UpdateUIByOrderType();
            LDB.Cfg["quality_order_src_type"] = orderType;
        }

        //关于数量的两个事件
        [EditValueChanged("[field='qualified_num']")]
        void OnEditQualifiedNumChange(Element e)
        {
            // An invalid cell whose text is not already 0 is set back to 0, and totals are not
            // recomputed on that pass.
            Element temp = e.SelectParent("tr", 0);
            if (temp.Q("td[field='qualified_num'][invalid]") != null && !temp.Field("qualified_num").StringValue.Equals("0"))
            {
                temp.Field("qualified_num").SetValue(0);
                Alert("合格数量不合法，请重新输入！");
                return;
            }
            if (temp.Q("td[field='disqualified_num'][invalid]") != null && !temp.Field("disqualified_num").StringValue.Equals("0"))
            {
                temp.Field("disqualified_num").SetValue(0);
                Alert("不合格数量不合法，请重新输入！");
                return;
            }
            // Under integer config a fractional qualified_num alerts and leaves the row total and
            // header totals as they were.
            object val = temp.Field("qualified_num").GetValue();
            if (isGoodsIntCount)
            {
                if (!(val.ToDecimal(0) - val.ToInteger()).Equals(0))
                {
                    Alert("整数配置下，不允许输入小数");
                    return;
                }
            }
            trNumChange(temp);
            OnUpdateTotal();
        }

        [EditValueChanged("[field='disqualified_num']")]
        void OnEditDisqualifiedNumChange(Element e)
        {
            // Runs the same checks and recalculation as OnEditQualifiedNumChange, for edits to the
            // disqualified cell.
            Element temp = e.SelectParent("tr", 0);
            if (temp.Q("td[field='qualified_num'][invalid]") != null && !temp.Field("qualified_num").StringValue.Equals("0"))
            {
                temp.Field("qualified_num").SetValue(0);
                Alert("合格数量不合法，请重新输入！");
                return;
            }
            if (temp.Q("td[field='disqualified_num'][invalid]") != null && !temp.Field("disqualified_num").StringValue.Equals("0"))
            {
                temp.Field("disqualified_num").SetValue(0);
                Alert("不合格数量不合法，请重新输入！");
                return;
            }
            object val = temp.Field("qualified_num").GetValue();
            if (isGoodsIntCount)
            {
                if (!(val.ToDecimal(0) - val.ToInteger()).Equals(0))
                {
                    Alert("整数配置下，不允许输入小数");
                    return;
                }
            }
            trNumChange(temp);
            OnUpdateTotal();
        }

        [Click("#btn_search")]
        void OnClickResize() 
        {
            // Switches on the button's own text. The enlarged mode hides the info form and lets
            // the picture reach 70% height; the other mode restores the form and 60%. The button
            // text is flipped each time.
            Element panel_content = Q("#panel_content");
            Element picture = panel_content.Q("picture");
            if (Q("#btn_search").GetText() == "图片放大")
            {
                Q("#quality_order_info").SetAttr("style", "display:none");
                if (picture != null)
                {
                    picture.SetStyleAttr("max-height", "70%");
                }
                Q("#btn_search").SetText("图片缩小");
            }
            else
            {
                Q("#quality_order_info").SetAttr("style", "display:block");
                if (picture != null)
                {
                    picture.SetStyleAttr("max-height", "60%");
                }
                Q("#btn_search").SetText("图片放大");
            }
        }
    }
}
