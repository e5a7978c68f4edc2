/*
 * Drives a scan-to-inspect window for orders that each hold a single goods item.
 * OnClickInputScanNo checks the warehouse, owner and position, then resolves the scanned code to a
 * spec. It asks the database how many matching orders exist and how many to handle, then hands off
 * to goodsInspection. goodsInspection runs the inspection, appends the resulting orders to the
 * list, prints them grouped by logistics id, and can notify a packing machine over a websocket.
 * Option flags come from local config and are updated by the checkboxes, and pickId links
 * successive inspections until the warehouse or owner changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using Htmlayout;

namespace RaldeRix.Control
{
    class tradeSelectParams
    {
        public  long tradeId;
        public int Type;
        public List<long> goodsId;
        public Dictionary<string, Object> orderInfo;
    }

    /// <summary>
    /// Binds the class to its HTML view and sets the window title, size and style.
    /// </summary>
    [Htmlayout.Window(View = @"stock_out/stockout_sales/scan_any_goods_examine.html", Title = "扫任意货品验货", Width = 700, Height = 350, Style = Style.WS_OVERLAPPEDWINDOW | Style.WS_DLGFRAME)]
    class ScanAnyGoodsExamine : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Holds the sounds loaded under the keys s, f and n; it is null when loading failed, which
        /// makes PlayAudio do nothing.
        /// </summary>
        WaveOut audio;
        bool enablePrint;
        bool continuityPrint;
        bool enableAudio;
        bool openAutoPackMachine;
        /// <summary>
        /// True only when the machine config's LAN option and the local switch are both on; it is
        /// computed in InitParam and OnSwitchChange.
        /// </summary>
        bool useAutoPackMachine;
        private CloudPrint cloudPrint;
        /// <summary>
        /// Print templates are cached under "id__printer", so each template and printer pair loads
        /// once per window.
        /// </summary>
        Dictionary<string, object> templates = new Dictionary<string, object>();
        /// <summary>
        /// Pick list id returned by the last inspection and sent with the next one; 0 means none,
        /// and changing owner or warehouse resets it.
        /// </summary>
        long pickId = 0;
        private WebSocketUtil webSocket;
        SinglePackageMachineConfig PackageMachineConfig;
        protected override void OnLoad()
        {
            // Sounds load first so that alerts raised later can play them. LoadConfig must run
            // before InitParam, because InitParam reads the PackageMachineConfig that LoadConfig
            // sets.
            LoadVoice();
            LoadConfig();
            InitParam();
        }

        private void InitParam()
        {
            // Positions are bound for the chosen warehouse with the argument 1, then the last used
            // position is restored from local config.
            Q("#position_list").DbBindSelect("cfg_warehouse_position_get_by_warehouse_type", Q("#warehouse_list").IntegerValue, 1);
            Q("#position_list").SetValue(LDB.Cfg.Get("single_inspection_last_position_id").ToInteger(), true);
            // The packing-machine switch is shown only when the machine config has LAN enabled.
            Q("#auto_pack_machine").SetStyleAttr("display",PackageMachineConfig.OpenLAN? "block":"none",true);
            this.cloudPrint = new CloudPrint();
            this.webSocket = new WebSocketUtil();
            if ( PackageMachineConfig.OpenLAN && openAutoPackMachine )
            {
                useAutoPackMachine = true;
            }
        }

        [Htmlayout.SelectChanged("#owner_list")]
        void ownerChange()
        {
            // Clearing pickId keeps the next inspection from continuing a pick list that belonged
            // to the previous owner.
            pickId = 0;
            Q("#scan_no").SetValue(string.Empty,true);
            Q("#order_count").SetValue(string.Empty, true);
            Q("[field = 'order_num']").SetValue(string.Empty, true);
            Q("[field = 'print_count']").SetValue(string.Empty, true);
            Q("[field = 'picklist_no']").SetValue(string.Empty, true);
            Q("#print_order_list").ListViewClear();

            int warehouseId = Q("#warehouse_list").IntegerValue;
            int ownerId = Q("#owner_list").IntegerValue;
            // Position -2 is offered only when any_scan_picked_trade is set for this warehouse and
            // owner. Otherwise it is hidden and, if selected, replaced by 0 through a 10 ms timer;
            // the scan handler then refuses 0 until a real position is chosen.
            bool useUnPickTrade = RaldeRix.Model.DB.Cfg.Get("any_scan_picked_trade", warehouseId, ownerId, false);
            if (!useUnPickTrade)
            {
                Q("#position_list option[value='-2']").SetStyleAttr("display", "none", true);
                if (Q("#position_list").IntegerValue == -2)
                    Window.SetTimeout((() => Q("#position_list").SetValue(0, true)), 10);
            }
            else
            {
                Q("#position_list option[value='-2']").SetStyleAttr("display", "block", true);
            }
        }

        [Htmlayout.SelectChanged("#warehouse_list")]
        void WarehouseChange()
        {
            pickId = 0;
            Q("#scan_no").SetValue(string.Empty, true);
            Q("#order_count").SetValue(string.Empty, true);
            Q("[field = 'order_num']").SetValue(string.Empty, true);
            Q("[field = 'print_count']").SetValue(string.Empty, true);
            Q("[field = 'picklist_no']").SetValue(string.Empty, true);
            int warehouseId = Q("#warehouse_list").IntegerValue;
            int ownerId = Q("#owner_list").IntegerValue;
            Q("#position_list").DbBindSelect("cfg_warehouse_position_get_by_warehouse_type", warehouseId, 1);
            Q("#print_order_list").ListViewClear();

            // Applies the same -2 rule as on owner change, after the position list is rebound for
            // the new warehouse.
            bool useUnPickTrade = RaldeRix.Model.DB.Cfg.Get("any_scan_picked_trade", warehouseId, ownerId, false);
            if (!useUnPickTrade)
            {
                Q("#position_list option[value='-2']").SetStyleAttr("display", "none", true);
                if (Q("#position_list").IntegerValue == -2)
                    Window.SetTimeout((() => Q("#position_list").SetValue(0, true)), 10);
            }
            else
            {
                Q("#position_list option[value='-2']").SetStyleAttr("display", "block", true);
            }
        }

        [Htmlayout.SelectChanged("#position_list")]
        void selectChangePosition() 
        {
            int Id = Q("#position_list").GetValue().ToInteger();
            // Saved so that InitParam can reselect this position the next time the window opens.
            LDB.Cfg.Set("single_inspection_last_position_id", Id);
        }

        [Htmlayout.Click("#btn_input_scan_no")]
        void OnClickInputScanNo()
        {
            int ownerId = Q("#owner_list").GetValue().ToInteger();
            long positionId = Q("#position_list").GetValue().ToLong();
            int warehouseId = Q("#warehouse_list").GetValue().ToInteger();

            // The checks run in a fixed order and stop at the first failure; each GiveAlert also
            // clears the scan box.
            if (warehouseId <= 0)
            {
                GiveAlert("仓库不能为空");
                return;   
            }

             if (ownerId <= 0)
            {
                GiveAlert("货主不能为空");
                return;  
            }

            // Only 0 is refused. A negative choice such as -2 passes, and it changes which alert
            // text is used when no order is found.
            if (positionId == 0) 
            {
                GiveAlert("请先选择货位");
                return; 
            }

            // The packing machine and continuous printing cannot be used together.
            if (useAutoPackMachine && continuityPrint)
            {
                GiveAlert("【自动打包机】与【连续打印】不能功能使用");
                return; 
            }

            int paraPrintCount = Q("[field = 'print_count']").IntegerValue;
            // Continuous printing needs a count; without one, the order counters are zeroed and
            // the scan is refused.
            if (continuityPrint && paraPrintCount == 0)
            {
                Q("#order_count").SetValue(0, true);
                Q("#deal_order_count").SetValue(0, true);

                GiveAlert("勾选连续打印后，请先填写打印数量");
                return;
            }

            var txtScanNoElement = Q("#scan_no");
            var scanNo = txtScanNoElement.GetValue().ToString().Trim();
            if (scanNo == string.Empty)
            {
                GiveAlert("条码不能为空");
                Q("#order_count").SetValue(0, true);
                Q("#deal_order_count").SetValue(0, true);
                return;
            }

            // A null result means the code matched no goods for this owner.
            RowSet rows = UtilsFunction.GetGoodsByScan(this, scanNo, ownerId);
            if (rows == null)
            {
                GiveAlert("该货主下，没找到该码对应的货品");
                Q("#order_count").SetValue(0, true);
                Q("#deal_order_count").SetValue(0, true);
                return;
            }

            var row = rows.CurrentRow;
            var type = row["type"].ToInteger();
            int specId = 0;
            if (type == 0)    //条码
            {
                //非多规格的下列码，则 直接取货品码查到的第一个；多规格的下列码则 弹窗选择条码
                if (rows.Count == 1)
                {
                    specId = row["spec_id"].ToInteger();
                }
                else
                {
                    // When several specs share one barcode, they are offered in
                    // GoodsBarcodeSelectWindow. That window puts the chosen spec_id back into
                    // paraDic when it returns 1, and any other result cancels the scan.
                    Dictionary<string, object> paraDic = new Dictionary<string, object>()
                    {
                        {"spec_info",rows.ToList()}
                    };
                    var result = DoModal<GoodsBarcodeSelectWindow, Dictionary<string, object>>(null, paraDic, null);
                    if (result == 1)
                    {
                        specId = paraDic["spec_id"].ToInteger();
                    }
                    else
                    {
                        Q("#order_count").SetValue(0, true);
                        Q("#deal_order_count").SetValue(0, true);
                        return;
                    }
                }
            }
            else if (type == 1 || type == (int)SysGoodsBarcodeType.PkgSingleGoodsBoxCode || type == (int)SysGoodsBarcodeType.DimSingleGoodsBoxCode)//其他商品码
            {
                // These code types take the spec of the first returned row.
                specId = row["spec_id"].ToInteger();
            }
            else
            {
                GiveAlert("暂时不支持条码、单货品箱码、托盘码之外的码");
                Q("#order_count").SetValue(0, true);
                Q("#deal_order_count").SetValue(0, true);
                return;
            }

            string logisticsList = Q("#logistics_list").StringValue;
            string shopList = Q("#shop_list").StringValue;

            // The filters go to the procedure as one query string, with the shop and logistics
            // lists passed as their controls' string values.
            string strValue = Window.ToQueryParam(new Dictionary<string, object>()
            {
                {"spec_id",specId},
                {"warehouse_id",warehouseId},
                {"owner_id",ownerId},
                {"logistics_id",logisticsList},
                {"shop_id",shopList},
                {"position_id",positionId}
            });

            Row resultRow = DB.Row("stockout_order_get_single_order_by_barcode", strValue);
            // A positive position gives the plain no-order message; a non-positive one gives the
            // message about picked orders.
            if (resultRow == null || resultRow["order_count"].ToInteger() == 0)
            {
                Q("#order_count").SetValue(0, true);
                Q("#deal_order_count").SetValue(0, true);

                GiveAlert(positionId > 0 ? "没有该货品对应的一单一货的订单" : "没有该货品对应的一单一货并且已拣货的订单");
                return;
            }
            var cntOrder = resultRow["order_count"].ToInteger();


            // For a type 1 code, the quantity comes from the code itself, and continuous printing
            // must be on.
            if (type == 1)
            {
                int num = 0;
                if (rows.Count > 1)
                {   //复合商品码时，取复合码的打印数量
                    num = rows.Count;
                }
                else {  //非复合商品码时，取db返回该货品扫描的数量
                    num = row["num"].ToInteger();
                }
                if (this.continuityPrint)
                {
                    // The handled count is the smaller of orders found and scanned quantity: 8
                    // orders with num 12 give 8, and 20 orders with num 12 give 12. print_count is
                    // then overwritten with num.
                    Q("#deal_order_count").SetValue(cntOrder < num ? cntOrder : num, true);
                    Q("[field = 'print_count']").SetValue(num, true);
                }
                else
                {
                    Q("#order_count").SetValue(0, true);
                    Q("#deal_order_count").SetValue(0, true);
                    GiveAlert("扫描的是单货品箱码，请先勾选连续打印");
                    return;
                }
            }
            else
            {
                // A count of 0 means one order. With 3 orders found and a count of 5, 3 are
                // handled; with a count of 0, 1 is handled.
                paraPrintCount = paraPrintCount == 0 ? 1 : paraPrintCount;
                Q("#deal_order_count").SetValue(cntOrder < paraPrintCount ? cntOrder : paraPrintCount, true);
            }

            Q("#order_count").SetValue(cntOrder, true);
            // More than 500 orders per scan are refused, and both counters are reset.
            if (Q("#deal_order_count").IntegerValue > 500)
            {
                GiveAlert("打印数量过多，一次最多500条");
                Q("#order_count").SetValue(0, true);
                Q("#deal_order_count").SetValue(0, true);
                return;
            }

            // goodsInspection reads the spec back from this field rather than taking it as an
            // argument.
            this.Q("#spec_id").SetValue(resultRow["spec_id"].ToLong(), true);
            goodsInspection();
            
        }

        void goodsInspection()
        {
            long specId = Q("#spec_id").GetValue().ToLong();
            int ownerId = Q("#owner_list").GetValue().ToInteger();
            
            int warehouseId = Q("#warehouse_list").GetValue().ToInteger();
            // Position comes from the element whose field is position_id. The checks repeat those
            // of the scan handler because this method reads the controls again.
            long positionId = Q("[field='position_id']").GetValue().ToLong();

            if (warehouseId <= 0)
            {
                GiveAlert("仓库不能为空");
                return;
            }

            if (ownerId <= 0)
            {
                GiveAlert("货主不能为空");
                return;
            }

            if (positionId == 0)
            {
                GiveAlert("请先选择货位");
                return;
            }
            string logisticsList = Q("#logistics_list").StringValue;
            string shopList = Q("#shop_list").StringValue;

            // Without continuous printing, exactly one order is inspected, whatever the handled
            // count shows.
            int cnt = Q("#deal_order_count").GetValue().ToInteger();
            if (!this.continuityPrint)
            {
                cnt = 1;
            }

            string strValue = Window.ToQueryParam(new Dictionary<string,object>{
                    {"continuity_print_count",cnt},
                    {"owner_id",ownerId},
                    {"spec_id",specId},
                    {"warehouse_id",warehouseId},
                    {"position_id",positionId},
                    {"pick_id",pickId},
                    {"logistics_id",logisticsList},
                    {"shop_id",shopList}
                });

            var rows = DB.Rows("stockout_order_any_goods_inspection", strValue);
            // The first row carries the result code, message, success count, pick list and
            // logistics data used below.
            if (rows == null || rows.Count == 0)
            {
                GiveAlert("未知错误");
                return;
            }

          
            var resultRow = rows.CurrentRow;
            var successCnt = resultRow["success_order_count"].ToInteger();

            if (resultRow["code"].ToInteger() != 0)
            {
                // Failures are counted against cnt: with 5 requested and 3 succeeded, the alert
                // reads 3 succeeded and 2 failed.
                var msg = resultRow["message"].ToString() + "\n验货成功：" + successCnt + " 条\n验货失败：" + (cnt - successCnt) + " 条";
                GiveAlert(msg);
                // With zero successes, the packing machine gets Code "0", empty body values and
                // the error message, and nothing is added to the list. A partial success falls
                // through and continues like a full one.
                if (successCnt == 0)
                {
                    if (useAutoPackMachine)
                    {
                        Dictionary<string, object> RequestDic = new Dictionary<string, object>();
                        RequestDic["Body"] = new Dictionary<string, object>
                            {
                                {PackageMachineConfig.AutoPackageLogisticsNo,string.Empty},
                                {PackageMachineConfig.AutoPackageLogisticsCompany,string.Empty},
                                {PackageMachineConfig.AutoPackageSrcOmsNo,string.Empty},
                                {PackageMachineConfig.AutoPackageBarcode,string.Empty}
                            };
                        RequestDic["Code"] = "0";
                        RequestDic["Msg"] = resultRow["message"].ToString();
                        WebsocketRequest(RequestDic);
                    }
                    return;
                }
            }
            else
            {
                PlayAudio("s");
            }

            // Kept so that the next scan continues this pick list.
            pickId = resultRow["pick_id"].ToInteger();
            Q("[field = 'picklist_no']").SetValue(resultRow["picklist_no"].ToString(), true);
            // Adds this scan's successes to the total kept since the last owner or warehouse
            // change, which clears it.
            Q("[field = 'order_num']").SetValue(Q("[field = 'order_num']").IntegerValue + successCnt, true);
            var tbody = Q("#print_order_list");

            var templateTr = Q("#print_order_list_temp > tr");
            //最多只显示500条
            if (tbody.ChildrenCount > 500)
            {
                tbody.ListViewClear();
            }

            //按照物流方式id进行分组
            var logisticsMap = new Dictionary<int, List<long>>();
            // Placeholder that each appended row replaces, so after the loop it points at the last
            // row, which is then scrolled into view.
            Element newElement = new Element("tr",null);
            foreach (var r in rows)
            {
                if (this.enablePrint)
                {
                    // Rows that are about to print are bound with the printing status, so the list
                    // shows them that way.
                    r["logistics_print_status"] = (int)SysStockoutLogisticsPrintStatus.Printing;//设置打印中
                }

                var row = templateTr.Clone().AppendTo(tbody)
                    .Bind(r, "stockout_id")
                    .SetData("logistics_id", r["logistics_id"].ToString())
                    .SetData("logistics_type", r["logistics_type"].ToString());
                newElement = row;
                var logistics_id = r["logistics_id"].ToInteger();
                var stockout_id = r["stockout_id"].ToLong();
                // Stockout ids are grouped per logistics id without duplicates, so each logistics
                // method prints as one batch.
                if (logisticsMap.ContainsKey(logistics_id))
                {
                    if (!logisticsMap[logistics_id].Contains(stockout_id))
                        logisticsMap[logistics_id].Add(stockout_id);
                }
                else
                {
                    logisticsMap[logistics_id] = new List<long> { stockout_id };
                }
            }
            newElement.ScrollToView(false,false);
            //按物流方式进行分组打印
            if (this.enablePrint)
            {
                var errMsg = string.Empty;
                foreach (var kv_pair in logisticsMap)
                {
                    // Each group prints separately; their error texts are joined and shown in one
                    // alert.
                    errMsg += this.PrintStockouts(kv_pair.Value, kv_pair.Key, (int)SysLodopCallbackPackageType.Logistics);
                }
                if (!string.IsNullOrEmpty(errMsg))
                {
                    GiveAlert(errMsg);
                }
            }

            if (useAutoPackMachine)
            {
                Dictionary<string, object> RequestDic = new Dictionary<string, object>();
                // The logistics code, logistics number and source order number come from the first
                // result row only, with the scan box text as the barcode.
                string logisticsCode = Cache.GetItem("dict_logistics_get2.logistics_code", resultRow["logistics_type"].ToInteger());

                RequestDic["Body"] = new Dictionary<string, object>
                        {
                            {PackageMachineConfig.AutoPackageLogisticsNo,resultRow["logistics_no"]},
                            {PackageMachineConfig.AutoPackageLogisticsCompany, logisticsCode},
                            {PackageMachineConfig.AutoPackageSrcOmsNo,resultRow["src_oms_no"]},
                            {PackageMachineConfig.AutoPackageBarcode,Q("#scan_no").StringValue}
                        };
                RequestDic["Code"] = "1";
                RequestDic["Msg"] = string.Empty;
                WebsocketRequest(RequestDic);
                // Blocks the calling thread for one second after sending.
                System.Threading.Thread.Sleep(1000);
            }
            // Clears and focuses the scan box for the next code.
            Q("#scan_no").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
        }

        private void WebsocketRequest(Dictionary<string, object> requestDic)
        {
            // The body keys come from the machine config, so the JSON field names follow that
            // configuration.
            this.webSocket.SendMessage(PackageMachineConfig.PackageRequestUrl, JSON.Stringify(requestDic));
        }

        [Htmlayout.ButtonStateChanged("widget[type=checkbox]")]
        void OnSwitchChange(Element e)
        {
            // Each checkbox names its option in the lp_key attribute; unknown keys are ignored.
            switch (e.Attr("lp_key"))
            {
                case "stockout_sales_any_goods_inspection_print":
                    enablePrint = e.BoolValue;
                    break;

                case "stockout_sales_any_goods_inspection_audio":
                    enableAudio = e.BoolValue;
                    break;

                case "stockout_sales_any_goods_inspection_continuity_print":
                    continuityPrint = e.BoolValue;
                    Q("#print_count").SetStyleAttr("display", continuityPrint ? "block" : "none", true);
                    // Toggling continuous printing resets the count to 1, whether it was turned on
                    // or off.
                    Q("[field='print_count']").SetValue(1, true);
                    break;
                case "open_auto_pack_machine":
                    openAutoPackMachine = e.BoolValue;
                    // Recomputed here with the same rule as in InitParam.
                    if (openAutoPackMachine && PackageMachineConfig.OpenLAN)
                    {
                        useAutoPackMachine = true;
                    }
                    else {
                        useAutoPackMachine = false;
                    }
                    break;
            }
        }

        [Htmlayout.Command("#mnu_reprint_logistics")]
        void OnPrintLogistics()
        {
            var listIds = Q("#print_order_list").SelectedRowsId();
            if (listIds.Count <= 0)
            {
                PlayAudio("f");
                Alert("请选择订单");
                return;
            }

            if (!Confirm("是否对当前出库单进行重打？")) return;
            var ids = DB.ImportArray(listIds);
            // Resets the print states of the selected stockouts in the database before they are
            // reprinted.
            DB.Exec("stockout_order_print_set", new Dictionary<string, object>
            {
                {"ids",ids},
                {"mask", 2},
                {"sendbill_status", 0},
                {"logistics_status", 0},
                {"picklist_status", 0}
            });
            // OnClickprint then prints the rows matched by its :checked selector.
            OnClickprint();
        }

        void OnClickprint()
        {
            var logisticsMap = new Dictionary<int, List<long>>();
            this.ForEach((element) =>
            {
                var stockoutId = element.RecId();
                var logistics_id = element.GetData("logistics_id", 0).ToInteger();
                var logistics_type = element.GetData("logistics_type", 0).ToInteger();
                var logistics_no = element.Field("logistics_no").GetValue().ToString().Trim();
                var stockout_no = element.Field("stockout_no").GetValue().ToString();
                // Rows without a logistics number are refused unless the logistics type is
                // ExpressCommon. The return ends only this row's callback, so the row is left out
                // of the print groups.
                if (logistics_type != (int)SysLogisticsType.ExpressCommon && logistics_no == string.Empty)
                {
                    PlayAudio("f");
                    Alert(stockout_no + " 没有物流单号");
                    return;
                }
                // The row is marked as printed before printing starts, so a later print error does
                // not remove the mark.
                element.Field("logistics_print_status").SetValue("已打印", true);

                if (logisticsMap.ContainsKey(logistics_id))
                {
                    if (!logisticsMap[logistics_id].Contains(stockoutId))
                        logisticsMap[logistics_id].Add(stockoutId);
                }
                else
                {
                    logisticsMap[logistics_id] = new List<long> { stockoutId };
                }
            }, "#print_order_list> tr:not(.header):checked");

            var errMsg = string.Empty;
            foreach (var kv_pair in logisticsMap)
            {
                errMsg += this.PrintStockouts(kv_pair.Value, kv_pair.Key, (int)SysLodopCallbackPackageType.Logistics);
            }
            if (!string.IsNullOrEmpty(errMsg))
            {
                GiveAlert(errMsg);
            }
        }

        [Htmlayout.Click("#print_setting")]
        void OnClickPrintSetting()
        {
            ((Window)this).DoModal("LogisticsPrintSetting");
        }


        /// <summary>
        /// Returns an error text, or an empty string when nothing failed or no print setting
        /// exists. Cloud printing is used only for logistics slips whose logistics id CloudPrint
        /// accepts; everything else prints through a local template.
        /// </summary>
        string PrintStockouts(List<long> stockoutIds, int logisticsId, int type)
        {
            if (type == (int)SysLodopCallbackPackageType.Logistics && this.cloudPrint.IsCloudPrint(logisticsId))
            {
                ExternalPrintUtils.ModulePrintSalesOrder(this, new ModulePrintParams()
                {
                    CloudPrint = this.cloudPrint,
                    StockoutIds = stockoutIds,
                    LogisticsId = logisticsId,
                });
            }
            else
            {
                PrintOrderCfg printCfg = StockSalesPrintSettingWindow.Get(this, type, logisticsId);
                // No setting means nothing is printed and no error is reported.
                if (printCfg == null) return string.Empty;

                try
                {
                    PrintTemplate doc = this.GetDocByTemplate(printCfg.template, printCfg.printer);
                    RefValue<int> total = new RefValue<int>(0);

                    List<PrintData> data = PrintDataUtils.GetSalesTradePrintData(stockoutIds, doc, total, type);
                    var p = doc.Printer;
                    p.StartJob(type == (int)SysLodopCallbackPackageType.SendBill ? "发货单" : "物流单");

                    // Every order prints once per copy within one job: 3 orders with 2 copies make
                    // 6 PrintPages calls.
                    for (int dataIdx = 0; dataIdx < data.Count; dataIdx++)
                    {
                        var rowData = data[dataIdx];
                        for (int copys = 0; copys < printCfg.copies; copys++)
                        {
                            doc.PrintPages(rowData.Order, rowData.Tables);
                        }
                    }
                    p.EndJob();
                    var order_ids = DB.ImportArray(stockoutIds);
                    // The print log is written only after the job has ended without an exception.
                    ExternalPrintUtils.InsertPrintLog(order_ids, type, new LogSourceParams
                    {
                        window = this
                    });
                }
                catch (DbException ex)
                {
                    // Only database errors are turned into a returned message; other exceptions
                    // reach the caller.
                    return ex.ToString();
                }
            }
            return string.Empty;
        }

        PrintTemplate GetDocByTemplate(int id, string printer)
        {
            // Template 12 on printer P1 is cached under the key "12__P1".
            var key = id + "__" + printer;
            if (templates.ContainsKey(key))
            {
                return (PrintTemplate)templates[key];
            }
            templates[key] = PrintTemplate.Load(id, printer);
            return (PrintTemplate)templates[key];
        }

        void LoadConfig()
        {
            this.enablePrint = LDB.Cfg.Get("stockout_sales_any_goods_inspection_print", false);
            this.enableAudio = LDB.Cfg.Get("stockout_sales_any_goods_inspection_audio", false);
            this.continuityPrint = LDB.Cfg.Get("stockout_sales_any_goods_inspection_continuity_print", false);
            openAutoPackMachine = LDB.Cfg.Get("open_auto_pack_machine", false);
            PackageMachineConfig = SinglePackageMachineConfig.GetInstance();
            Q("#print_count").SetStyleAttr("display", continuityPrint ? "block" : "none", true);
            // A null raw value means the option was never saved. Printing is then switched on and
            // stored as 1, so a first open prints by default.
            var init_print = LDB.Cfg.Get("stockout_sales_any_goods_inspection_print");
            if (init_print == null)
            {
                Q("#auot_print_logistics").SetValue((int)1, true);
                LDB.Cfg.Set("stockout_sales_any_goods_inspection_print", (int)1);
                this.enablePrint = true;
            }

            Q("[field='print_count']").SetValue((int)1, true);


            int warehouseId = Q("#warehouse_list").IntegerValue;
            int ownerId = Q("#owner_list").IntegerValue;
            // Unlike the change handlers, this only hides option -2 and never shows it.
            bool useUnPickTrade = RaldeRix.Model.DB.Cfg.Get("any_scan_picked_trade", warehouseId, ownerId, false);
            if (!useUnPickTrade)
            {
                Q("#position_list option[value='-2']").SetStyleAttr("display", "none", true);
                if (Q("#position_list").IntegerValue == -2)
                    Window.SetTimeout((() => Q("#position_list").SetValue(0, true)), 10);
            }
        }

        void LoadVoice()
        {
            try
            {
                // Sounds are stored under one-letter keys, which PlayAudio and GiveAlert pass as
                // names.
                audio = new WaveOut();
                audio.Load('s', @"/wav/success.wav");
                audio.Load('f', @"/wav/fail.wav");
                audio.Load('n', @"/wav/normal.wav");
                audio.Open();
            }
            catch (Exception)
            {
                // Setting audio to null makes later PlayAudio calls silent instead of failing.
                this.audio = null;
                Alert("打开WAV文件失败");
            }
        }

        void PlayAudio(string name)
        {
            // A sound plays only when the audio switch is on and the files loaded.
            if (enableAudio && audio != null && !string.IsNullOrEmpty(name))
            {
                try
                {
                    audio.Play(name, true);
                }
                catch (Exception)
                {
                    Alert("打开WAV文件失败，请检查声卡驱动");
                }
            }
        }

        void GiveAlert(string errMsg = "", string audioName = "f", bool setFocus = true)
        {
            // Plays the fail sound by default; passing setFocus as false keeps the scanned text in
            // the box.
            PlayAudio(audioName);
            Alert(errMsg);
            if (setFocus)
            {
                var txtScanNoElement = Q("#scan_no");
                txtScanNoElement.SetValue("", true).SetState(ElementState.STATE_FOCUS, 0, true);
            }
        }

        protected override void OnUnload()
        {
            // Closes the audio device and drops the cached templates and helpers when the window
            // unloads.
            if (this.audio != null)
            {
                this.audio.Close();
            }
            this.audio = null;
            this.cloudPrint = null;
            this.templates = null;
            this.webSocket = null;
        }

    }
}
