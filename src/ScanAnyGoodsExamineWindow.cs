/*
 * Runs a popup scan station. The operator scans a goods code, the window resolves it to one goods
 * spec, finds the matching stockout orders and checks out up to a computed number of them in one
 * database call. OnClickInputScanNo validates the inputs, resolves the spec and works out how many
 * orders to process, then hands off to goodsInspection. goodsInspection runs the inspection
 * procedure, lists the returned orders and, depending on the toggles, prints logistics labels and
 * delivery notes and notifies a packing machine over a websocket. Local flags come from LoadConfig
 * and OnSwitchChange, while warehouse/owner settings are reread on every warehouse or owner
 * change. lastSpecId and pickId carry state from one scan to the next.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

/*
 * 开箱型号扫描
 * 根据箱型扫描信息自动找到相关订单（匹配物流公司并且是一单一货），
 * 按所扫描的数量直接扣电子面单，扣库存，并打印物流面单
 */
namespace RaldeRix.Control
{
    /// <summary>
    /// The base class takes a string-keyed dictionary as its type argument, the same type later
    /// passed to DoModal and to the external print helpers.
    /// </summary>
    [Window(View = "stock_out/stockout_sales/scan_any_goods_examine.html",
        Title = "扫任意货品验货", Width = 700, Height = 350, Style = Htmlayout.Style.WS_POPUPWINDOW)]
    class ScanAnyGoodsExamineWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Sound player created in LoadVoice. It stays null if loading failed, and PlayAudio then
        /// does nothing.
        /// </summary>
        private CommonUtil.WaveOut audio = null;
        /// <summary>
        /// When true, goodsInspection marks returned rows as printed and prints logistics labels,
        /// one batch per logistics company.
        /// </summary>
        private bool enablePrint = false;
        /// <summary>
        /// Lets one scan process several orders. When false, goodsInspection always asks for
        /// exactly one order and type-1 codes are rejected.
        /// </summary>
        private bool continuityPrint = false;
        private bool enableAudio = false;
        /// <summary>
        /// Holds the user's checkbox only. The code acts on useAutoPackMachine, which is true only
        /// when this flag and PackageMachineConfig.OpenLAN are both set.
        /// </summary>
        private bool openAutoPackMachine = false;
        private bool useAutoPackMachine = false;
        /// <summary>
        /// Two-scan mode, read per warehouse and owner. The first scan of an item only shows it,
        /// and a second scan of the same spec is needed before orders are processed.
        /// </summary>
        private bool againConfirm = false;
        /// <summary>
        /// When true, goodsInspection also prints delivery notes, unless any returned order belongs
        /// to a shop that blocks it.
        /// </summary>
        private bool autoPrintSendbill = false;

        /// <summary>
        /// Chooses how GiveAlert reports: a modal Alert when true, red text in #txt_tradeerror when
        /// false.
        /// </summary>
        private bool msgBox = true;

        /// <summary>
        /// Spec remembered from the first scan in two-scan mode; 0 means no first scan is pending.
        /// It is reset by the clear code, the reset button, a failed order lookup and every
        /// inspection call that returns rows.
        /// </summary>
        private int lastSpecId = 0;
        /// <summary>
        /// When true, the available order count is queried before inspecting, and it caps how many
        /// orders are processed.
        /// </summary>
        private bool tradeGoodsCount = true;
        /// <summary>
        /// In two-scan mode, a scan equal to this string clears the pending first scan instead of
        /// being looked up as goods.
        /// </summary>
        private string clearCode = string.Empty;
        /// <summary>
        /// Picture scale kept as a string and persisted locally. showPictureData multiplies its
        /// base pixel sizes by it.
        /// </summary>
        private string picSize = "2.0";

        /// <summary>
        /// Returned by each inspection and sent with the next, so later scans keep working on the
        /// same pick list. Reset to 0 whenever the warehouse or owner changes.
        /// </summary>
        private long pickId = 0;//拣货单id

        /// <summary>
        /// Print template cache keyed by template id and printer name; GetDocByTemplate fills it.
        /// </summary>
        private Dictionary<string, object> templates = new Dictionary<string, object>();
        /// <summary>
        /// Created once in InitParam with the packing machine URL; WebsocketRequest sends every
        /// message through it.
        /// </summary>
        private WebSocketUtil webSocket;
        /// <summary>
        /// Singleton set in LoadConfig. It supplies the LAN switch, the request URL and the field
        /// names used in packing machine messages.
        /// </summary>
        private SinglePackageMachineConfig PackageMachineConfig;


        public ScanAnyGoodsExamineWindow()
        {
        }

        /// <summary>
        /// Order matters: LoadConfig assigns PackageMachineConfig, which InitParam then reads.
        /// </summary>
        protected override void OnLoad()
        {
            LoadVoice();//加载声音文件
            LoadConfig();
            InitParam();
        }

        /** 初始化参数 */
        private void InitParam()
        {
            // Fills the position list with stock-out positions of the currently selected
            // warehouse.
            Q("#position_list").DbBindSelect("cfg_warehouse_position_get_by_warehouse_type", new object[] {
                Q("#warehouse_list").IntegerValue, // 货位列表，不需要仓库联动
                (int)RaldeRix.Model.CfgWarehousePosition.TypeEnum.StockOut
            });

            //读取上一次选择的货位
            int lastPositionId = CommonUtil.ExtensionMethods.ToInteger(LDB.Cfg.Get("single_inspection_last_position_id"));
            // Restores the position saved by selectChangePosition, so the operator does not have
            // to pick it again after reopening.
            Q("#position_list").SetValue(lastPositionId);
            // The option with value -2 is offered only when the warehouse/owner setting
            // any_scan_picked_trade is on. Otherwise it is hidden and a remembered -2 falls back
            // to 0, which OnClickInputScanNo rejects until a position is chosen.
            if (!DB.Cfg.Get("any_scan_picked_trade", Q("#warehouse_list").IntegerValue, Q("#owner_list").IntegerValue, false))
            {
                Q("#position_list option[value='-2']").SetStyleAttr("display", "none");
                if (lastPositionId == -2)
                {
                    Q("#position_list").SetValue(0);
                }
            }

            // 请求自动打包机的socket
            Q("#auto_pack_machine").SetStyleAttr("display", PackageMachineConfig.OpenLAN ? "block" : "none");
            // The socket is built whether or not the machine is used; only useAutoPackMachine
            // decides if anything is sent.
            webSocket = new WebSocketUtil(WebSocketUtil.WebSocketRequestType.AUTO_PACKAGE_MACHINE,
                PackageMachineConfig.PackageRequestUrl);
            if (PackageMachineConfig.OpenLAN && openAutoPackMachine)
            {
                this.useAutoPackMachine = true;
            }
        }

        /** 切换货主自动选择对应的物流公司 */
        [Htmlayout.SelectChanged("#owner_list")]
        void ownerChange()
        {
            // The pick list, counters, pending first scan and order list all belong to the
            // previous owner, so they are cleared before the new settings load.
            pickId = 0;
            Q("#scan_no").SetValue(string.Empty);
            Q("#order_count").SetValue(string.Empty);
            Q("[field = 'order_num']").SetValue(string.Empty);
            Q("[field = 'print_count']").SetValue("1");
            Q("[field = 'picklist_no']").SetValue(string.Empty);
            Q("#print_order_list").ListViewClear();
            lastSpecId = 0;
            S("#spec_info edit").SetValue(string.Empty);

            int warehouse_id = Q("#warehouse_list").IntegerValue;
            int owner_id = Q("#owner_list").IntegerValue;

            // Same -2 visibility rule as InitParam, re-evaluated for the new warehouse/owner pair.
            // Here the reset to 0 is deferred through a 10 ms timeout, and the option is shown
            // again when the setting is on.
            bool any_scan_picked_trade = DB.Cfg.Get("any_scan_picked_trade", warehouse_id, owner_id, false);
            if (!any_scan_picked_trade)
            {
                Q("#position_list option[value='-2']").SetStyleAttr("display", "none");

                if (Q("#position_list").IntegerValue == -2)
                {
                    Window.SetTimeout(delegate
                    {
                        Q("#position_list").SetValue(0);
                    }, 10);
                }
            }
            else
            {
                Q("#position_list option[value='-2']").SetStyleAttr("display", "block");
            }

            // Two-scan mode and the clear code are per warehouse and owner, so they are reloaded
            // here. The reset button is visible only in two-scan mode.
            againConfirm = DB.Cfg.Get("scan_any_goods_again_conform", warehouse_id, owner_id, false);
            clearCode = DB.Cfg.Get("scan_any_goods_clear_code", warehouse_id, owner_id, string.Empty);

            if (againConfirm)
            {
                Q("#goods_reset").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#goods_reset").SetStyleAttr("display", "none");
            }
        }

        /** 切仓处理 */
        [Htmlayout.SelectChanged("#warehouse_list")]
        void WarehouseChange()
        {
            // Same reset as an owner change. The position list is also rebound, because positions
            // belong to the warehouse.
            pickId = 0;
            Q("#scan_no").SetValue(string.Empty);
            Q("#order_count").SetValue(string.Empty);
            Q("[field = 'order_num']").SetValue(string.Empty);
            Q("[field = 'print_count']").SetValue("1");
            Q("[field = 'picklist_no']").SetValue(string.Empty);

            lastSpecId = 0;
            S("#spec_info edit").SetValue(string.Empty);

            int warehouse_id = Q("#warehouse_list").IntegerValue;
            int owner_id = Q("#owner_list").IntegerValue;

            // Rebinding replaces the options, so the -2 visibility rule below has to run after it.
            Q("#position_list").DbBindSelect("cfg_warehouse_position_get_by_warehouse_type", new object[] {
                warehouse_id, 
                (int)RaldeRix.Model.CfgWarehousePosition.TypeEnum.StockOut
            });

            Q("#print_order_list").ListViewClear();

            bool any_scan_picked_trade = DB.Cfg.Get("any_scan_picked_trade", warehouse_id, owner_id, false);
            if (!any_scan_picked_trade)
            {
                Q("#position_list option[value='-2']").SetStyleAttr("display", "none");

                if (Q("#position_list").IntegerValue == -2)
                {
                    Window.SetTimeout(delegate
                    {
                        Q("#position_list").SetValue(0);
                    }, 10);
                }
            }
            else
            {
                Q("#position_list option[value='-2']").SetStyleAttr("display", "block");
            }

            againConfirm = DB.Cfg.Get("scan_any_goods_again_conform", warehouse_id, owner_id, false);
            clearCode = DB.Cfg.Get("scan_any_goods_clear_code", warehouse_id, owner_id, string.Empty);

            if (againConfirm)
            {
                Q("#goods_reset").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#goods_reset").SetStyleAttr("display", "none");
            }
        }

        /** 货位变化后缓存所选货位 */
        [Htmlayout.SelectChanged("#position_list")]
        void selectChangePosition()
        {
            //缓存这次选择的货位
            int lastPositionId = CommonUtil.ExtensionMethods.ToInteger(Q("#position_list").GetValue());
            // Saved locally so InitParam can restore it the next time the window opens.
            LDB.Cfg.Set("single_inspection_last_position_id", lastPositionId);
        }

        /** 扫描条码验货 */
        [Htmlayout.Click("#btn_input_scan_no")]
        void OnClickInputScanNo()
        {
            // Checks run in this order: warehouse, owner, position, then option conflicts. Each
            // failure alerts and stops before any goods lookup.
            int ownerId = CommonUtil.ExtensionMethods.ToInteger(Q("#owner_list").GetValue());
            long positionId = CommonUtil.ExtensionMethods.ToLong(Q("#position_list").GetValue());
            int warehouseId = CommonUtil.ExtensionMethods.ToInteger(Q("#warehouse_list").GetValue());
            // 校验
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

            // Only 0 is rejected here; negative positions such as -2 pass through to the order
            // queries.
            if (positionId == 0)
            {
                GiveAlert("请先选择货位");
                return;
            }

            // These two options cannot be used together, and this is checked before the scan is
            // looked up.
            if (useAutoPackMachine && continuityPrint)
            {//自动打包机&连续打印 同时开启的情况
                GiveAlert("【自动打包机】与【连续打印】不能同时使用");
                return;
            }

            int print_count = Q("[field = 'print_count']").IntegerValue;
            // In continuous mode a zero or empty print count is rejected. Outside it, a zero is
            // later treated as 1.
            if (continuityPrint && print_count == 0)
            {
                Q("#order_count").SetValue(0);//订单数量
                Q("#deal_order_count").SetValue(0);//处理订单数量

                GiveAlert("勾选连续打印后，请先填写打印数量");
                return;
            }

            Element element = Q("#scan_no");
            string scanNo = element.GetValue().ToString().Trim();
            // The value is trimmed first, so a whitespace-only scan counts as empty.
            if (scanNo == string.Empty)
            {
                GiveAlert("条码不能为空");
                Q("#order_count").SetValue(0);//订单数量
                Q("#deal_order_count").SetValue(0);//处理订单数量
                return;
            }

            // The clear code is checked before the goods lookup, so it never reaches the database.
            // Empty scans have already returned, so only a configured non-empty clear code can
            // match.
            if (againConfirm && clearCode == scanNo)
            {//清除缓存的货品
                lastSpecId = 0;
                S("#spec_info edit").SetValue(string.Empty);
                Q("#scan_no").SetValue(string.Empty);
                Q("#scan_no").SetState(ElementState.STATE_FOCUS);
                Q("#txt_tradeerror").SetValue("清除成功");
                Q("#txt_tradeerror").SetStyleAttr("color", "#2772fa");

                return;
            }

            // Null means no goods under this owner match the scanned code.
            RowSet specRowset = UtilsFunction.GetGoodsByScan<Dictionary<string, object>>(this, scanNo, ownerId);
            if (specRowset == null)
            {
                GiveAlert("该货主下，没找到该码对应的货品");
                Q("#order_count").SetValue(0);//订单数量
                Q("#deal_order_count").SetValue(0);//处理订单数量
                return;
            }

            // 支持条码，1.单品条码，2.箱规条码，3.单货品箱码
            Row specRow = specRowset.CurrentRow;
            // The type of the first row decides the handling. Type 0 may match several specs, and
            // the operator then chooses one; types 1, 3 and 5 take the first row's spec; any other
            // type is rejected.
            int type = CommonUtil.ExtensionMethods.ToInteger(specRow["type"]);
            int specId = 0;
            if (type == 0) //当出现条码时
            {
                // A single matching row is used directly, without a dialog.
                if (specRowset.Count == 1)
                {
                    specId = CommonUtil.ExtensionMethods.ToInteger(specRow["spec_id"]);
                }
                else
                {
                    Dictionary<string, object> result = new Dictionary<string, object>()
                    {
                        { "spec_info", specRowset.ToList() }
                    };

                    // The dialog writes the chosen spec_id into result. Any return value other
                    // than 1 counts as a cancel, which zeroes the counters and drops the scan.
                    if (this.DoModal<GoodsBarcodeSelectWindow, Dictionary<string, object>>(null, result, null) == 1)
                    {
                        specId = CommonUtil.ExtensionMethods.ToInteger(result["spec_id"]);
                    }
                    else
                    {
                        Q("#order_count").SetValue(0);//订单数量
                        Q("#deal_order_count").SetValue(0);//处理订单数量
                        return;
                    }
                }
            }
            else if (type == 1 || type == 3 || type == 5)//当是箱规或箱码
            {
                // 都扫描到相同的goods_spec
                specId = CommonUtil.ExtensionMethods.ToInteger(specRow["spec_id"]);
            }
            else
            {
                GiveAlert("暂时不支持条码、单货品箱码、托盘码之外的码");
                Q("#order_count").SetValue(0);//订单数量
                Q("#deal_order_count").SetValue(0);//处理订单数量
                return;
            }

            if (againConfirm)
            {
                // The second scan must resolve to the same spec. On a mismatch lastSpecId is kept,
                // so scanning the right goods still completes the pair.
                if (lastSpecId != 0 && lastSpecId != specId)
                {
                    GiveAlert("扫描的条码和第一次扫描的货品不一致");
                    return;
                }
            }
            // #spec_id is where goodsInspection and the picture-size buttons read the current spec
            // from.
            Q("#spec_id").SetValue(specId);
            showPictureData(specId);

            // 再次扫描确认，第1次扫描时，只展示商品，不处理订单逻辑
            if (againConfirm && lastSpecId == 0)
            {
                //缓存扫描的条码
                lastSpecId = specId;

                Q("#scan_no").SetValue(string.Empty);
                Q("#scan_no").SetState(ElementState.STATE_FOCUS);
                S("#trade_info edit").SetValue(string.Empty);
                Q("#txt_tradeerror").SetValue(string.Empty);
                return;
            }

            // 一单一货处理
            int orderCount = 0;
            // Counts available orders, filtered by spec, warehouse, owner, selected logistics
            // company, shop and position.
            if (tradeGoodsCount)
            {
                string logisticsId = Q("#logistics_list").StringValue;
                string shopId = Q("#shop_list").StringValue;
                Dictionary<string, object> goodsParam = new Dictionary<string, object>()
                {
                    { "spec_id", specId },
                    { "warehouse_id", warehouseId },
                    { "owner_id", ownerId },
                    { "logistics_id", logisticsId },
                    { "shop_id", shopId },
                    { "position_id", positionId }
                };
                string goodsQuery = Window.ToQueryParam(goodsParam);
                Row orderRow = DB.Row("stockout_order_get_single_order_by_barcode", goodsQuery);
                // No row or a zero count aborts the scan and drops the pending first scan. The
                // message depends on whether positionId is positive.
                if (orderRow == null || CommonUtil.ExtensionMethods.ToInteger(orderRow["order_count"]) == 0)
                {
                    Q("#order_count").SetValue(0);//订单数量
                    Q("#deal_order_count").SetValue(0);//处理订单数量
                    lastSpecId = 0;//失败重新扫描

                    string msg = positionId > 0 ? "没有该货品对应的一单一货的订单" : "没有该货品对应的一单一货并且已拣货的订单";
                    GiveAlert(msg);

                    // 自动打包机打印，不区分物流公司
                    if (useAutoPackMachine)
                    {
                        Dictionary<string, object> res = new Dictionary<string, object>()
                        {
                            {
                                "Body", new Dictionary<string, object>()
                                {
                                    { PackageMachineConfig.AutoPackageLogisticsNo,  string.Empty},
                                    { PackageMachineConfig.AutoPackageLogisticsCompany,  string.Empty},
                                    { PackageMachineConfig.AutoPackageSrcOmsNo, string.Empty},
                                    { PackageMachineConfig.AutoPackageBarcode, string.Empty}
                                }
                            },
                            { "Code", "0" },
                            { "Msg", msg}
                        };
                        this.WebsocketRequest(res);
                    }
                    return;
                }

                orderCount = CommonUtil.ExtensionMethods.ToInteger(orderRow["order_count"]);
                Q("#order_count").SetValue(orderCount);//订单数量
            }

            // Type-1 codes carry their own quantity: the row's num, or the number of rows when
            // several came back. They are accepted only in continuous mode.
            if (type == 1)//单品箱码（自带数量）
            {
                int num = 0;
                if (specRowset.Count > 1)
                {
                    num = specRowset.Count;
                }
                else
                {
                    num = CommonUtil.ExtensionMethods.ToInteger(specRow["num"]);
                }

                if (continuityPrint)
                {
                    if (tradeGoodsCount)
                    {
                        // Processes the smaller of available orders and code quantity. For
                        // example, 3 orders and a quantity of 10 give 3; 12 orders give 10.
                        Q("#deal_order_count").SetValue(orderCount < num ? orderCount : num);//处理订单数量
                    }
                    else
                    {
                        Q("#deal_order_count").SetValue(num);//处理订单数量
                    }

                    // The print count field is overwritten with the code's quantity, so it shows
                    // what was actually requested.
                    Q("[field = 'print_count']").SetValue(num);//打印设置改成对应箱规大小
                }
                else
                {
                    Q("#order_count").SetValue(0);//订单数量
                    Q("#deal_order_count").SetValue(0);//处理订单数量

                    GiveAlert("扫描的是单货品箱码，请先勾选连续打印");
                    return;
                }
            }
            else // 自动打印条码/开箱条码，数量取打印数量
            {
                // A zero print count becomes 1. This can only happen outside continuous mode,
                // because continuous mode with 0 returned earlier.
                print_count = print_count == 0 ? 1 : print_count;

                if (tradeGoodsCount)
                {
                    // For example, orderCount 2 and print_count 5 give 2. With the count check
                    // off, the print count is used unchanged.
                    Q("#deal_order_count").SetValue(orderCount < print_count ? orderCount : print_count);//处理订单数量
                }
                else
                {
                    Q("#deal_order_count").SetValue(print_count);//处理订单数量
                }
            }

            // The 500 cap is applied after the count is derived. A quantity of 600 with 700 orders
            // gives 600 and is rejected.
            if (Q("#deal_order_count").IntegerValue > 500)
            {
                GiveAlert("打印数量过多，一次最多500条");
                Q("#order_count").SetValue(0);//订单数量
                Q("#deal_order_count").SetValue(0);//处理订单数量
                return;
            }

            // goodsInspection takes no arguments and rereads everything from the page, which is
            // why #spec_id and #deal_order_count are set first.
            goodsInspection();
        }

        /** 验货 */
        private void goodsInspection()
        {
            // Inputs are reread from page elements and validated again, because this method can
            // rely only on what the page holds.
            long specId = CommonUtil.ExtensionMethods.ToLong(Q("#spec_id").GetValue());
            int ownerId = CommonUtil.ExtensionMethods.ToInteger(Q("#owner_list").GetValue());
            int warehouseId = CommonUtil.ExtensionMethods.ToInteger(Q("#warehouse_list").GetValue());
            long positionId = CommonUtil.ExtensionMethods.ToLong(Q("[field='position_id']").GetValue());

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

            string logisticsId = Q("#logistics_list").StringValue;
            string shopId = Q("#shop_list").StringValue;

            // Outside continuous mode exactly one order is requested, whatever #deal_order_count
            // shows.
            int dealOrderCount = CommonUtil.ExtensionMethods.ToInteger(Q("#deal_order_count").GetValue());
            if (!continuityPrint)
            {
                dealOrderCount = 1;
            }

            // pick_id is the pick list returned by the previous successful call, or 0 after a
            // reset.
            Dictionary<string, object> param = new Dictionary<string, object>()
            {
                { "continuity_print_count", dealOrderCount },//连续打印数量
                { "owner_id", ownerId },
                { "spec_id", specId },
                { "warehouse_id", warehouseId },
                { "position_id", positionId },
                { "pick_id", pickId },
                { "logistics_id", logisticsId },
                { "shop_id", shopId }
            };
            string query = Window.ToQueryParam(param);
            RowSet tradeRowset = DB.Rows("stockout_order_any_goods_inspection", query);
            // A missing or empty result is reported as an unknown error. lastSpecId is kept in
            // that case.
            if (tradeRowset == null || tradeRowset.Count == 0)
            {
                GiveAlert("未知错误");
                return;
            }

            // Cleared before the result code is checked, so even a failed call that returns rows
            // needs a fresh first scan in two-scan mode.
            lastSpecId = 0;//每次成功验货后,都清空前一次扫描过的条码

            // 只有一行（非异常），错误信息通过 code、message 传回
            Row tradeRow = tradeRowset.CurrentRow;
            // The first row carries the overall code, message and success count. Each row is one
            // processed order.
            int successOrderCount = CommonUtil.ExtensionMethods.ToInteger(tradeRow["success_order_count"]);
            if (CommonUtil.ExtensionMethods.ToInteger(tradeRow["code"]) != 0)
            { // 失败
                // Reports the split against the requested count. For example, 5 requested and 3
                // succeeded show 3 successful and 2 failed.
                string msg =
                    tradeRow["message"].ToString() +
                    "\n验货成功：" + successOrderCount.ToString() + " 条" +
                    "\n验货失败：" + (dealOrderCount - successOrderCount).ToString() + " 条";
                GiveAlert(msg);

                // A partial success carries on to list and print the successful orders. Only zero
                // successes stop here, after notifying the packing machine.
                if (successOrderCount == 0)
                {
                    // 自动打包机打印，不区分物流公司
                    if (useAutoPackMachine)
                    {
                        Dictionary<string, object> res = new Dictionary<string, object>()
                        {
                            {
                                "Body", new Dictionary<string, object>()
                                {
                                    { PackageMachineConfig.AutoPackageLogisticsNo,  string.Empty},
                                    { PackageMachineConfig.AutoPackageLogisticsCompany,  string.Empty},
                                    { PackageMachineConfig.AutoPackageSrcOmsNo, string.Empty},
                                    { PackageMachineConfig.AutoPackageBarcode, string.Empty}
                                }
                            },
                            { "Code", "0" },
                            { "Msg", tradeRow["message"].ToString()}
                        };
                        this.WebsocketRequest(res);
                    }
                    return;
                }
            }
            else
            {
                // The success sound plays only for code 0; a partial success has already played
                // the fail sound through GiveAlert.
                PlayAudio("s");
            }

            // The order info panel shows the first returned row.
            Q("#trade_info").Bind(tradeRow);

            // 保存拣货单id
            pickId = CommonUtil.ExtensionMethods.ToInteger(tradeRow["pick_id"]);
            Q("[field = 'picklist_no']").SetValue(tradeRow["picklist_no"].ToString());
            // Running total across scans, increased by this call's success count only.
            Q("[field = 'order_num']").SetValue(Q("[field = 'order_num']").IntegerValue + successOrderCount);
            Q("#txt_tradeerror").SetValue(string.Empty);

            // 添加到界面并自动打印物流面单
            Element root = Q("#print_order_list");
            Element temp = Q("#print_order_list_temp > tr");
            // When the list holds more than 500 rows it is emptied completely before the new rows
            // are added.
            if (root.ChildrenCount > 500)
            {
                root.ListViewClear();
            }

            // Maps each logistics id to its distinct stockout ids, so each company's labels print
            // as one batch.
            Dictionary<int, List<long>> logisticsMap = new Dictionary<int, List<long>>();
            // Placeholder so last is never null. Since the result is not empty, it ends up as the
            // last appended row.
            Element last = new Element("tr");
            foreach (Row row in tradeRowset)
            {
                // The print status is set on the row before binding, so the list shows it as
                // printed. Printing itself happens after the loop.
                if (enablePrint)
                {
                    row["logistics_print_status"] = 2;//强制设置已打印
                }

                if (autoPrintSendbill)
                {
                    row["sendbill_print_status"] = 2;//强制设置已打印
                }

                // Clones the hidden template row. stockout_id becomes the record id, and the
                // logistics id and type are stored as data for OnClickprint.
                Element elem = temp.Clone().AppendTo(root);
                elem.Bind(row, "stockout_id")
                    .SetData("logistics_id", row["logistics_id"].ToString())
                    .SetData("logistics_type", row["logistics_type"].ToString());
                last = elem;

                int logisticsId_ = CommonUtil.ExtensionMethods.ToInteger(row["logistics_id"]);
                long stockId = CommonUtil.ExtensionMethods.ToLong(row["stockout_id"]);
                if (logisticsMap.ContainsKey(logisticsId_))
                {
                    if (!logisticsMap[logisticsId_].Contains(stockId))
                    {
                        logisticsMap[logisticsId_].Add(stockId);
                    }
                }
                else
                {
                    logisticsMap[logisticsId_] = new List<long>() { stockId };
                }
            }
            last.ScrollToView();

            // 打印物流面单、快递单
            if (enablePrint)
            {
                // 1.分物流公司打印
                string msg = string.Empty;
                // Each logistics group is printed separately. Error texts are joined and shown in
                // one alert.
                foreach (var item in logisticsMap)
                {
                    msg += PrintStockouts(item.Value, item.Key, (int)StockSalesPrintTypeEnum.LOGISTICS);
                }

                if (!String.IsNullOrEmpty(msg))
                {
                    GiveAlert(msg);
                }
            }

            // 打印发货单，不区分物流公司，使用当前仓库货主对应的发货单
            if (autoPrintSendbill)
            {
                bool result = true;
                string msg = string.Empty;
                // A single group with shop_count above 0 blocks delivery notes for every group in
                // this scan.
                foreach (var item in logisticsMap)
                {
                    string idsStr2 = DB.ImportArray(item.Value);
                    Row row2 = DB.Row("stockout_order_shop_print_sendbill", idsStr2);
                    if (CommonUtil.ExtensionMethods.ToInteger(row2["shop_count"]) > 0)
                    {
                        result = false;
                    }
                }
                if (!result)
                {
                    msg += "发货单自动打印失败，单据中有店铺禁止自动打印发货单";
                }
                else
                {
                    // 2.分物流公司打印
                    foreach (var item in logisticsMap)
                    {
                        // The second argument is ownerId, not the group key, so PrintStockouts
                        // looks up its settings by owner for every group.
                        msg += PrintStockouts(item.Value, ownerId, (int)StockSalesPrintTypeEnum.SENDBILL);
                    }
                }

                if (!String.IsNullOrEmpty(msg))
                {
                    GiveAlert(msg);
                }
            }

            // 自动打包机打印
            // 物流公司id——物流公司code
            if (useAutoPackMachine)
            {
                // On success the machine gets Code "1" with the first row's logistics number and
                // source order number. It also gets the company code, looked up in the cache by
                // logistics_type, and the current text of the scan box.
                Dictionary<string, object> res = new Dictionary<string, object>()
                {
                    {
                        "Body", new Dictionary<string, object>()
                        {
                            { PackageMachineConfig.AutoPackageLogisticsNo,  tradeRow["logistics_no"]},
                            {
                                PackageMachineConfig.AutoPackageLogisticsCompany,
                                Cache.GetItem("dict_logistics_get2.logistics_code", CommonUtil.ExtensionMethods.ToInteger(tradeRow["logistics_type"]), null)
                            },
                            { PackageMachineConfig.AutoPackageSrcOmsNo, tradeRow["src_oms_no"] },
                            { PackageMachineConfig.AutoPackageBarcode, Q("#scan_no").StringValue } // 上一行扫描的条形码
                        }
                    },
                    { "Code", "1" },
                    { "Msg", string.Empty}
                };
                this.WebsocketRequest(res);

                // Blocks the calling thread for one second after the message is sent.
                System.Threading.Thread.Sleep(1000);
            }

            // 设置焦点
            Q("#scan_no").SetValue(string.Empty);
            // Returns focus to the empty scan box, ready for the next scan.
            Q("#scan_no").SetState(ElementState.STATE_FOCUS);
        }

        /** 点击增加图片大小 */
        [Htmlayout.Click("#btn_pic_plus")]
        void OnPlusPicSize()
        {
            // The current spec is read first so the picture can be redrawn at the new size.
            int specId = Q("#spec_id").IntegerValue;

            decimal value = Q("#pic_size").DecimalValue;
            value += 0.1M;
            // Values above 3 are refused. At 3.0 a click gives 3.1, so plus is disabled and
            // nothing is saved.
            if (value > 3)
            {
                Q("#btn_pic_plus").SetState(ElementState.STATE_DISABLED);
                return;
            }

            picSize = value.ToString();
            Q("#pic_size").SetValue(picSize);
            // Persisted locally; LoadConfig restores it when the window opens.
            LDB.Cfg["scan_any_goods_pic_size"] = picSize;

            // Growing the picture always re-enables minus.
            Q("#btn_pic_minus").SetState(0, ElementState.STATE_DISABLED);
            // Reaching exactly 3 disables plus in advance, for example 2.9 becoming 3.0.
            if (value >= 3)
            {
                Q("#btn_pic_plus").SetState(ElementState.STATE_DISABLED);
            }

            // Redraws only when a spec is shown; 0 means nothing has been scanned yet.
            if (specId != 0)
            {
                showPictureData(specId);
            }
        }

        /** 点击减小图片大小 */
        [Htmlayout.Click("#btn_pic_minus")]
        void OnMinusPicSize()
        {
            int specId = Q("#spec_id").IntegerValue;

            decimal value = Q("#pic_size").DecimalValue;
            value -= 0.1M;
            // Values below 1 are refused: 1.0 becoming 0.9 disables minus and saves nothing.
            if (value < 1)
            {
                Q("#btn_pic_minus").SetState(ElementState.STATE_DISABLED);
                return;
            }

            picSize = value.ToString();
            Q("#pic_size").SetValue(picSize.ToString());
            LDB.Cfg["scan_any_goods_pic_size"] = picSize;

            // Shrinking the picture always re-enables plus.
            Q("#btn_pic_plus").SetState(0, ElementState.STATE_DISABLED);
            // Reaching exactly 1 disables minus in advance, for example 1.1 becoming 1.0.
            if (value <= 1)
            {
                Q("#btn_pic_minus").SetState(ElementState.STATE_DISABLED);
            }

            if (specId != 0)
            {
                showPictureData(specId);
            }
        }

        /** 扫描条码后,根据specId展示图片与商品信息 */
        private void showPictureData(int specId)
        {
            // Rebuilds the picture panel from scratch for the given spec and binds the spec
            // fields.
            Element rootElement = Q("#panel");
            rootElement.SetState(0, ElementState.STATE_HOVER);
            rootElement.Clear();

            // The code reads img_url from the returned row without a null check.
            Row goodsRow = DB.Row("goods_spec_get", specId);
            Element ul = new Element("ul").SetAttr("class", "imglist");
            Element img = new Element("picture");
            Service.ImageService.SetElement(img, goodsRow["img_url"].ToString());
            Element li = new Element("li").SetAttr("class", "pic_style").Append(img);

            ul = ul.Append(li);
            rootElement.Append(ul);
            // Base sizes are scaled by picSize. At 2.0 the font is 22px, the width 100px and the
            // height 120px.
            S(".pic_style").SetStyleAttr("font-size", (11 * CommonUtil.ExtensionMethods.ToDecimal(picSize) + "px"));
            S(".pic_style").SetStyleAttr("width", 50 * CommonUtil.ExtensionMethods.ToDecimal(picSize) + "px");
            S(".pic_style").SetStyleAttr("height", 60 * CommonUtil.ExtensionMethods.ToDecimal(picSize) + "px");
            S(".pic_style").Update();
            // Fills the spec info fields that the clear code and reset button later empty.
            Q("#spec_info").Bind(goodsRow);
        }
        /** 显示或隐藏右侧商品面板 */
        [Htmlayout.ButtonStateChanged("#chk_show_panel")]
        void OnShowPanelChange(Element e)
        {
            // Stores the inverse of the checkbox value.
            LDB.Cfg["scan_any_goods_panel"] = !e.BoolValue;
        }
        /** 显示右边面板 */
        private void ShowPanel()
        {
            // Runs once from LoadConfig. A checked box is unchecked and #pic is shown.
            if (Q("#chk_show_panel").BoolValue)
            {
                Q("#chk_show_panel").SetValue(false);
                Q("#pic").SetStyleAttr("display", "block");
            }
        }

        /** websocket请求 */
        private void WebsocketRequest(Dictionary<string, object> requestDic)
        {
            // Serializes the dictionary to JSON and sends it; no reply is read here.
            string jsonString = CommonUtil.JSON.Stringify(requestDic);
            webSocket.SendMessage(jsonString);
        }

        /** 显示隐藏界面元素 */
        [Htmlayout.ButtonStateChanged("widget[type=checkbox]")]
        void OnSwitchChange(Element e)
        {
            // state内容已经相反了
            switch (e.Attr("lp_key"))
            {
                // Dispatches on the checkbox's lp_key. Most keys show or hide an info field, and
                // the last few update the behaviour flags read during scanning.
                case "scan_any_goods_open_spec_no":
                    if (e.BoolValue)
                    {
                        Q("#spec_no").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#spec_no").SetStyleAttr("display", "none");
                    }
                    break;
                case "scan_any_goods_open_spec_name":
                    if (e.BoolValue)
                    {
                        Q("#spec_name").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#spec_name").SetStyleAttr("display", "none");
                    }
                    break;
                case "scan_any_goods_open_goods_name":
                    if (e.BoolValue)
                    {
                        Q("#goods_name").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#goods_name").SetStyleAttr("display", "none");
                    }
                    break;
                case "scan_any_goods_open_receiver_name":
                    if (e.BoolValue)
                    {
                        Q("#receivername").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#receivername").SetStyleAttr("display", "none");
                    }
                    break;
                case "scan_any_goods_open_receiver_address":
                    if (e.BoolValue)
                    {
                        Q("#receiveraddress").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#receiveraddress").SetStyleAttr("display", "none");
                    }
                    break;
                case "scan_any_goods_open_buyer_nick":
                    if (e.BoolValue)
                    {
                        Q("#buyernick").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#buyernick").SetStyleAttr("display", "none");
                    }
                    break;
                case "scan_any_goods_open_logistics_no":
                    if (e.BoolValue)
                    {
                        Q("#logisticsinfo").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#logisticsinfo").SetStyleAttr("display", "none");
                    }
                    break;
                case "scan_any_goods_open_customer_remark":
                    if (e.BoolValue)
                    {
                        Q("#customerremark").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#customerremark").SetStyleAttr("display", "none");
                    }
                    break;
                case "scan_any_goods_open_remark":
                    if (e.BoolValue)
                    {
                        Q("#remark").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#remark").SetStyleAttr("display", "none");
                    }
                    break;
                case "scan_any_goods_open_append_remark":
                    if (e.BoolValue)
                    {
                        Q("#appendremark").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#appendremark").SetStyleAttr("display", "none");
                    }
                    break;
                case "scan_any_goods_trade_goods_count":
                    // Updates both the count-check flag and the visibility of the total count.
                    tradeGoodsCount = e.BoolValue;
                    if (e.BoolValue)
                    {
                        Q("#trade_total_count").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        Q("#trade_total_count").SetStyleAttr("display", "none");
                    }
                    break;
                case "stockout_sales_any_goods_inspection_print":
                    // These flags are read on the next scan; no stored data is changed here.
                    enablePrint = e.BoolValue;
                    break;
                case "stockout_sales_any_goods_inspection_print_sendbill":
                    autoPrintSendbill = e.BoolValue;
                    break;
                case "stockout_sales_any_goods_inspection_audio":
                    enableAudio = e.BoolValue;
                    break;
                case "scan_any_goods_msgbox":
                    msgBox = e.BoolValue;
                    break;
                case "stockout_sales_any_goods_inspection_continuity_print":
                    // Every toggle resets the print count to 1 and shows or hides its field.
                    continuityPrint = e.BoolValue;
                    Q("#print_count").SetStyleAttr("display", continuityPrint ? "block" : "none");
                    Q("[field='print_count']").SetValue(1);
                    break;
                case "open_auto_pack_machine":
                    openAutoPackMachine = e.BoolValue;
                    // Recomputes useAutoPackMachine. It is true only when the LAN setting is also
                    // on.
                    if (openAutoPackMachine && PackageMachineConfig.OpenLAN)
                    {
                        this.useAutoPackMachine = true;
                    }
                    else
                    {
                        this.useAutoPackMachine = false;
                    }
                    break;
            }
        }

        /** 右键菜单：补打 */
        [Htmlayout.Command("#mnu_reprint_logistics")]
        void OnPrintLogistics()
        {
            // Takes the selected row ids. An empty selection plays the fail sound when audio is
            // on.
            List<long> ids = Q("#print_order_list").SelectedRowsId(false);
            if (ids.Count <= 0)
            {
                PlayAudio("f");
                Alert("请选择订单");
                return;
            }

            if (!Confirm("是否对当前出库单进行重打？"))
            {
                return;
            }

            string idStr = Model.DB.ImportArray(ids);
            // Clears the print statuses of the selected orders in the database before they are
            // printed again.
            DB.Exec("stockout_order_print_set",
                new Dictionary<string, object>()
                {
                    { "ids", idStr},
                    { "mask", 2},//只是打印
                    { "sendbill_status", 0 },//清除发货单打印
                    { "logistics_status", 0 },//清除物流单打印
                    { "picklist_status", 0 },//清除拣货单打印
                });
            // OnClickprint prints the checked rows of the list, not the id list gathered above.
            OnClickprint();
        }

        /** 打印物流面单， 右键菜单:打印选中
         *  脚本：$(mainview #print_order_list).tabulate(#print_logistics);
         */
        private void OnClickprint()
        {// 按物流公司ID分组
            Dictionary<int, List<long>> logisticsMap = new Dictionary<int, List<long>>();
            // Walks the checked rows and groups distinct stockout ids by the logistics id stored
            // on each row.
            ForEach(delegate (Element element)
            {
                long stockId = element.RecId();
                int logisticsId = CommonUtil.ExtensionMethods.ToInteger(element.GetData("logistics_id", 0));
                int logistics_type = CommonUtil.ExtensionMethods.ToInteger(element.GetData("logistics_type", 0));//物流公司类型--快递单还是物流单
                string logistics_no = element.Field("logistics_no").GetValue().ToString().Trim();
                string stockout_no = element.Field("stockout_no").GetValue().ToString();

                // 普通物流不能没有物流单号
                if (logistics_type != 1 && logistics_no == string.Empty)
                {
                    PlayAudio("f");
                    Alert(stockout_no + " 没有物流单号");
                    return;
                }

                // The row is marked as printed in the list before printing starts.
                element.Field("logistics_print_status").SetValue(2);// 强制设置已打印

                if (logisticsMap.ContainsKey(logisticsId))
                {
                    if (!logisticsMap[logisticsId].Contains(stockId))
                    {
                        logisticsMap[logisticsId].Add(stockId);
                    }
                }
                else
                {
                    logisticsMap[logisticsId] = new List<long>() { stockId };
                }

            },
            "#print_order_list> tr:not(.header):checked");

            string msg = string.Empty;
            // One print batch per logistics company; errors are joined and shown together.
            foreach (var item in logisticsMap)
            {
                msg += PrintStockouts(item.Value, item.Key, (int)StockSalesPrintTypeEnum.LOGISTICS);
            }

            if (!String.IsNullOrEmpty(msg))
            {
                GiveAlert(msg);
            }
        }

        /** 菜单：打印设置 */
        [Htmlayout.Click("#print_setting")]
        void OnClickPrintSetting()
        {
            ((Htmlayout.Window)this).DoModal("LogisticsPrintSetting", null, null);
        }

        /** 打印出库单
         * @return string 打印失败的原因，空串为成功
         */
        private string PrintStockouts(List<long> stockoutIds, int logisticsId, int type)
        { // 云打印接口实现
            // Logistics labels for companies set up for cloud printing go to the external module,
            // and an empty string is returned whatever the outcome.
            if (type == (int)StockSalesPrintTypeEnum.LOGISTICS)
            {
                if (CloudPrint.IsCloudPrint(logisticsId))
                {
                    var printParam = new ModulePrintParams();
                    printParam.StockoutIds = stockoutIds;
                    printParam.LogisticsId = logisticsId;
                    ExternalPrintUtils.ModulePrintSalesOrder<Dictionary<string, object>>(this, printParam);
                    return string.Empty;
                }
            }

            // May ask the user for settings. Null means printing was abandoned, and it returns an
            // empty string, so no error is shown.
            PrintOrderCfg orderCfg = StockSalesPrintSettingWindow.Get(this, type, logisticsId, true, true, true);
            if (orderCfg == null)
            { // 放弃打印
                return string.Empty;
            }

            try
            {
                // Templates are cached per template and printer, so repeated scans do not reload
                // them.
                PrintTemplate template = GetDocByTemplate(orderCfg.template, orderCfg.printer);
                CommonUtil.RefValue<int> pageCount = new CommonUtil.RefValue<int>(0);
                // pageCount is filled by the helper but not used here.
                List<PrintData> tables = PrintDataUtils.GetSalesTradePrintData(stockoutIds, template, pageCount, type, 0, 0);

                Printer printer = template.Printer;
                printer.StartJob(type == (int)StockSalesPrintTypeEnum.SENDBILL ? "发货单" : "物流单");
                for (int orderIndex = 0; orderIndex < tables.Count; orderIndex++)
                {
                    PrintData data = tables[orderIndex];
                    // Each order prints copies times inside one job. For example, 3 orders with 2
                    // copies give 6 page runs.
                    for (int i = 0; i < orderCfg.copies; i++)
                    {
                        template.PrintPages(data.Order, data.Tables);
                    }
                }
                printer.EndJob();

                // 插入到打印记录
                string stockoutIdsStr = Model.DB.ImportArray(stockoutIds);
                var logSourceType = new LogSourceParams() { window = this };
                // The print log is written only after the job has ended without an exception.
                ExternalPrintUtils.InsertPrintLog(stockoutIdsStr, type, logSourceType);
            }
            catch (DbException e)
            {
                // Only DbException becomes a returned message; any other exception reaches the
                // caller.
                return e.ToString();
            }

            return string.Empty;
        }

        /** 获取打印模板 */
        private PrintTemplate GetDocByTemplate(int id, string printer)
        {
            // Key joins the id and printer name; template 12 on printer P1 gives "12__P1". Each
            // pair is loaded at most once while the window is open.
            string key = id + "__" + printer;
            if (templates.ContainsKey(key))
            {
                return (PrintTemplate)templates[key];
            }
            templates[key] = PrintTemplate.Load(id, printer);
            return (PrintTemplate)templates[key];
        }

        /** 加载配置 */
        private void LoadConfig()
        {
            // Local flags fall back to their defaults when the key has never been stored.
            enablePrint = LDB.Cfg.Get("stockout_sales_any_goods_inspection_print", false);
            enableAudio = LDB.Cfg.Get("stockout_sales_any_goods_inspection_audio", false);
            continuityPrint = LDB.Cfg.Get("stockout_sales_any_goods_inspection_continuity_print", false);
            autoPrintSendbill = LDB.Cfg.Get("stockout_sales_any_goods_inspection_print_sendbill", false);
            openAutoPackMachine = LDB.Cfg.Get("open_auto_pack_machine", false);//默认关闭自动打包机

            msgBox = LDB.Cfg.Get("scan_any_goods_msgbox", true);

            // Each info field is only hidden here when its flag is off; nothing in this method
            // sets display to block.
            bool result = LDB.Cfg.Get("scan_any_goods_open_spec_no", false);
            if (!result)
            {
                Q("#spec_no").SetStyleAttr("display", "none");
            }

            result = LDB.Cfg.Get("scan_any_goods_open_spec_name", false);
            if (!result)
            {
                Q("#spec_name").SetStyleAttr("display", "none");
            }

            result = LDB.Cfg.Get("scan_any_goods_open_goods_name", false);
            if (!result)
            {
                Q("#goods_name").SetStyleAttr("display", "none");
            }

            result = LDB.Cfg.Get("scan_any_goods_open_receiver_name", false);
            if (!result)
            {
                Q("#receivername").SetStyleAttr("display", "none");
            }

            result = LDB.Cfg.Get("scan_any_goods_open_receiver_address", false);
            if (!result)
            {
                Q("#receiveraddress").SetStyleAttr("display", "none");
            }

            result = LDB.Cfg.Get("scan_any_goods_open_buyer_nick", false);
            if (!result)
            {
                Q("#buyernick").SetStyleAttr("display", "none");
            }

            result = LDB.Cfg.Get("scan_any_goods_open_logistics_no", false);
            if (!result)
            {
                Q("#logisticsinfo").SetStyleAttr("display", "none");
            }

            result = LDB.Cfg.Get("scan_any_goods_open_customer_remark", false);
            if (!result)
            {
                Q("#customerremark").SetStyleAttr("display", "none");
            }

            result = LDB.Cfg.Get("scan_any_goods_open_remark", false);
            if (!result)
            {
                Q("#remark").SetStyleAttr("display", "none");
            }

            result = LDB.Cfg.Get("scan_any_goods_open_append_remark", false);
            if (!result)
            {
                Q("#appendremark").SetStyleAttr("display", "none");
            }

            // Overrides the field's initial true with the stored value, default false.
            tradeGoodsCount = LDB.Cfg.Get("scan_any_goods_trade_goods_count", false);
            if (!tradeGoodsCount)
            { //统计一单一货
                Q("#trade_total_count").SetStyleAttr("display", "none");
            }

            picSize = LDB.Cfg.Get("scan_any_goods_pic_size", "2.0");
            Q("#pic_size").SetValue(picSize);
            // The stored panel value is converted with ToBool, and ShowPanel runs only when it is
            // true.
            result = CommonUtil.ExtensionMethods.ToBool(LDB.Cfg.Get("scan_any_goods_panel", 1));
            if (result)
            {
                ShowPanel();
            }

            // 自动打包机
            PackageMachineConfig = SinglePackageMachineConfig.GetInstance();

            // 是否勾选连续打印
            Q("#print_count").SetStyleAttr("display", continuityPrint ? "block" : "none");

            // 验货打印物流单，是否需要默认值
            string enablePrintObj = LDB.Cfg.Get("stockout_sales_any_goods_inspection_print");
            // Get without a default returns null only when the key was never stored. On that first
            // run logistics printing is switched on, ticked and saved as 1.
            if (enablePrintObj == null)
            {
                Q("#auot_print_logistics").SetValue(1);
                LDB.Cfg.Set("stockout_sales_any_goods_inspection_print", 1);
                enablePrint = true;
            }

            // The print count always starts at 1 when the window opens.
            Q("[field='print_count']").SetValue(1);

            // 取配置，是否允许验任意（切换pick_id）已拣货的订单
            int warehouseId = Q("#warehouse_list").IntegerValue;
            int ownerId = Q("#owner_list").IntegerValue;

            // Same -2 rule as the change handlers, except that it never re-shows the option when
            // the setting is on.
            bool any_scan_picked_trade = DB.Cfg.Get("any_scan_picked_trade", warehouseId, ownerId, false);
            if (!any_scan_picked_trade)
            {
                Q("#position_list option[value='-2']").SetStyleAttr("display", "none");

                if (Q("#position_list").IntegerValue == -2)
                {
                    Window.SetTimeout(delegate
                    {
                        Q("#position_list").SetValue(0);
                    }, 10);
                }
            }

            // Two-scan settings are loaded for the initial warehouse and owner, together with the
            // reset button's visibility.
            againConfirm = DB.Cfg.Get("scan_any_goods_again_conform", warehouseId, ownerId, false);
            clearCode = DB.Cfg.Get("scan_any_goods_clear_code", warehouseId, ownerId, string.Empty);

            if (againConfirm)
            {
                Q("#goods_reset").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#goods_reset").SetStyleAttr("display", "none");
            }
        }

        [Htmlayout.Click("#goods_reset")]
        void OnGoodsReset()
        {
            // Same effect as scanning the clear code: drops the pending first scan, empties the
            // spec info and refocuses the scan box.
            lastSpecId = 0;
            S("#spec_info edit").SetValue(string.Empty);

            Q("#scan_no").SetValue(string.Empty);
            Q("#scan_no").SetState(ElementState.STATE_FOCUS);
            Q("#txt_tradeerror").SetValue("清除成功");
            Q("#txt_tradeerror").SetStyleAttr("color", "#2772fa");
        }

        /** 加载声音口 */
        private void LoadVoice()
        {
            try
            {
                // Sounds are registered under one-letter keys. Any failure leaves audio null and
                // shows one alert.
                audio = new CommonUtil.WaveOut();
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Load('n', "/wav/normal.wav");
                audio.Open();
            }
            catch (Exception)
            {
                audio = null;
                Alert("打开WAV文件失败");
            }
        }

        /** 播放音频 */
        private void PlayAudio(string name)
        {
            // Silent when audio is switched off, failed to load or the name is empty. A playback
            // error is reported with an alert.
            if (enableAudio && audio != null && !String.IsNullOrEmpty(name))
            {
                try
                {
                    audio.Play(name);
                }
                catch (Exception)
                {
                    Alert("打开WAV文件失败，请检查声卡驱动");
                }
            }
        }

        /** 红色文字提示 */
        private void GiveAlert(string errMsg = "", string audioName = "f", bool setFocus = true)
        {
            // Plays the fail sound by default, then reports as modal or red text according to
            // msgBox.
            PlayAudio(audioName);
            if (msgBox)
            {
                Alert(errMsg);
            }
            else
            {
                this.Q("#txt_tradeerror").SetValue(errMsg).SetStyleAttr("color", "red");
            }

            // By default the scan box is emptied and refocused, so every failed scan leaves a
            // clean input.
            if (setFocus)
            {
                Q("#scan_no").SetValue(string.Empty);
                Q("#scan_no").SetState(ElementState.STATE_FOCUS);
            }
        }

        protected override void OnUnload()
        {
            // Closes the sound device only if LoadVoice managed to open it.
            if (audio != null)
            {
                audio.Close();
            }
            audio = null;
            // Drops the template cache and the socket reference along with the player.
            templates = null;
            webSocket = null;
        }
    }
}
