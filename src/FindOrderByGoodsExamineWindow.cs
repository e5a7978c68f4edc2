/*
 * Drives a warehouse examine screen that works from a pick list: the operator scans a pick list
 * number, an optional picker number, then goods barcodes or batch box codes, and each scan either
 * opens the next unfinished sales stockout order that holds that goods or adds to the check
 * quantity of its row. The value of #control_list (1 pick list, 2 picker, 3 barcode) decides how
 * OnBtnInputScanNo reads the scan box, and examineJumpMethod moves it between steps. OnGetPickNo
 * and saveTradeInfo set the shared state: owner, pick list counters, order ids and per-order
 * collections. OnGetScanNo, OnCheckStockNum and OnConfirmStockOut read that state. When every row
 * that needs examining has check_num equal to num, OnConfirmStockOut writes the rows to a temp
 * import table and calls stockout_sales_examine, then may auto-print and advances to the next
 * order or back to the pick list step. Hang, pick-error and print handlers act on the same current
 * stockoutId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaldeRix.Service;
using RaldeRix.Model;
using Htmlayout;
using CommonUtil;

namespace RaldeRix.Control
{
    /// <summary>
    /// Binds this window to its HTML view and fixes title, size and style; every element id passed
    /// to Q and S below is looked up in that view.
    /// </summary>
    [Window(View = "stock_out/stockout_sales/find_order_by_goods.html", Title = "以货找单验货", Width = 1024, Height = 768, Style = Style.WS_OVERLAPPEDWINDOW)]
    class FindOrderByGoodsExamineWindow : BaseWindow<object>
    {
        /// <summary>
        /// Starts true and LoadLocalConfiguration reloads it with a default of true; no user right
        /// is required, unlike the send-bill flag, and the print_logistics toggle changes it at
        /// runtime.
        /// </summary>
        bool enablePrintLogistics = true; //是否打印物流单                         
        /// <summary>
        /// Read from system config: 0 disables the picker list and hides control option 2, a
        /// positive value starts the control list at the picker step; displayData and
        /// examineJumpMethod also branch on it.
        /// </summary>
        int examineRegPicker; //是否登记拣货员
        bool openVoicePrompt; //显示语音提示
        /// <summary>
        /// When greater than 0, OnPickError registers pick errors without asking for confirmation
        /// and messages add the auto-registered suffix.
        /// </summary>
        int autoPickErr; //是否自动登记拣货出错
        /// <summary>
        /// When greater than 0, each accepted scan re-enables the check_num editor of the scanned
        /// row so the count can be typed over.
        /// </summary>
        int autoEditable; //启用强制修改
        /// <summary>
        /// When greater than 0, OnGetScanNo returns before confirming and OnConfirmStockOut refuses
        /// to run until packageId is set.
        /// </summary>
        int isPackageBarcode; //是否启用包装单位条码
        bool enablePrintSendbill; //是否打印发货单
        /// <summary>
        /// When true, an over-scanned row is put back to its order quantity by OnRefreshBgColor
        /// instead of staying over the limit.
        /// </summary>
        bool examineNotMoreThanGoodsNum; //验货量超过货品数量时还原为商品数量
        /// <summary>
        /// 0 makes a batch box code that is already in boxcodeList be rejected for the rest of the
        /// current pick list.
        /// </summary>
        int isBoxcodeAllowRepeat; // 箱码允许重复
        /// <summary>
        /// 0 means no order is loaded; OnConfirmStockOut and OnClickHang check this, and hang or a
        /// new picker scan set it back to 0.
        /// </summary>
        long tradeId; //当前选中的订单ID
        /// <summary>
        /// 0 means no order is loaded; OnPickError and all print handlers refuse to run while it is
        /// 0, and it is the key passed to every stockout procedure.
        /// </summary>
        long stockoutId; //当前选中的出库ID
        int warehouseId; //出库单仓库
        int ownerId; // 出库单货主
        int pickerId; //拣货员
        int packagerId; //包装员
        /// <summary>
        /// Spec ids already registered as pick errors on the current order, so
        /// MarkGoodsSpecPickError registers each spec only once; displayData resets it for every
        /// new order.
        /// </summary>
        List<Object> errorspecIdArr; // 该单拣货异常货品
        /// <summary>
        /// Filled by displayData with the distinct spec ids of the loaded order; OnGetScanNo uses
        /// it to prefer the barcode match that belongs to the order when one barcode maps to
        /// several goods.
        /// </summary>
        List<Object> specIdArr; //该单需要验货的所有货品
        /// <summary>
        /// Spec of the row currently checked in the list; displayData presets that row's check_num
        /// to 1, and a scan of a different spec moves the checked state.
        /// </summary>
        int curSpecId; // 当前验货中的货品 Id
        int logisticsId; // 物流方式
        int pickId; //分拣单 ID
        /// <summary>
        /// Last barcode seen in a batch box scan; after a box scan succeeds it is appended to
        /// boxcodeList for the repeat check.
        /// </summary>
        string tmpBoxcode = string.Empty; // 箱码
        WaveOut audio;
        /// <summary>
        /// Loaded print templates keyed by "templateId__printer", filled lazily by GetDocByTemplate
        /// and dropped on unload.
        /// </summary>
        Dictionary<string, Object> templates;
        /// <summary>
        /// All rows of the scanned pick list, set by OnGetPickNo; OnConfirmStockOut only runs its
        /// pick-list advance logic when this is not null.
        /// </summary>
        RowSet pickRowsDetail;
        /// <summary>
        /// Orders in the current pick list that hold the last spec scanned on an empty list, as
        /// returned by find_order_no_by_spec_id.
        /// </summary>
        RowSet pickSrcOrderNos;
        string pickerEmployeeNo = string.Empty;
        /// <summary>
        /// Index into the find_order_no_by_spec_id result that picks the order to open; it is set
        /// to 0 when a pick list is accepted.
        /// </summary>
        int noCountFlag = 0; // 分拣单对应未完成单子计数标识
        /// <summary>
        /// Number of orders in the current pick list; compared with countFlag to detect the last
        /// order.
        /// </summary>
        int pickDetailCount = 0;  // 分拣单对应总单子数
        /// <summary>
        /// Number of pick list orders already examined or opened in this round; it starts at the
        /// examined count from OnGetPickNo and grows by one each time a spec scan opens an order.
        /// </summary>
        int countFlag;
        /// <summary>
        /// Set once the last order of the pick list is done; examineJumpMethod then sends the
        /// control list back to the pick list step (1) instead of the barcode step (3).
        /// </summary>
        bool pickLastOrder;
        /// <summary>
        /// Raised by a successful confirm and lowered in the same call, gating the pick-list
        /// advance block.
        /// </summary>
        bool switchFlag;
        /// <summary>
        /// Values match the option values of #control_list, so casts of these members are compared
        /// directly with its IntegerValue.
        /// </summary>
        enum OperatorType
        {
            PICKLIST_NO = 1,
            PICKER = 2,
            BARCODE = 3,
        }

        /// <summary>
        /// Set to 5 by OnGetSrcOrderNo when an order is cancelled, and back to 0 when a new pick
        /// list or order is loaded; the print handlers refuse to print while it is 5.
        /// </summary>
        int status;
        /// <summary>
        /// Count of orders confirmed since the window opened or since the clear button was pressed,
        /// shown in #txt_tradecount.
        /// </summary>
        int tradeCount = 0;
        /// <summary>
        /// Gets one entry per scanned unit; saveTradeInfo empties it for each new order.
        /// </summary>
        List<object> specListCache; // 已验货完成的货品集合
        string logisticsNo = string.Empty; // 物流单号
        /// <summary>
        /// Maps a spec id as a string to a list of dictionaries holding sn_id and scan_no;
        /// OnConfirmStockOut turns each entry into one serial line.
        /// </summary>
        Dictionary<string, Object> snDic; //序列号集合
        /// <summary>
        /// Entries have the form "specId:boxcode"; OnConfirmStockOut splits them back at the first
        /// colon to push the box codes with their spec.
        /// </summary>
        List<string> boxcodeDic; //箱码集合
        string curPicklistNO = string.Empty; //当前分拣单编号
        bool notNeedInspection;  //分拣单验货状态
        /// <summary>
        /// Package barcode sent with the examine call; required when isPackageBarcode is on and
        /// cleared after each successful confirm or hang of the last order.
        /// </summary>
        string packageId = string.Empty; // 包装条码
        /// <summary>
        /// Passed unchanged to stockout_sales_examine.
        /// </summary>
        string workbenchNo = string.Empty;

        /// <summary>
        /// Every box code used since the current pick list was scanned; initAboutPickOrder replaces
        /// it, so the repeat check spans one pick list.
        /// </summary>
        List<string> boxcodeList; // 全量箱码集合
        /// <summary>
        /// Stockouts hung in this pick list round; they are written to the temp import table before
        /// each order lookup by spec and replaced when a new pick list is accepted.
        /// </summary>
        List<long> hangStockoutIds; // 挂起出库单ID集合

        /// <summary>
        /// InitData must run first so that later steps and handlers find the collections created;
        /// the system config runs after the local config, so its control list choice is the one
        /// that stays.
        /// </summary>
        protected override void OnLoad()
        {
            InitData();
            LoadSurface();
            LoadLocalConfiguration();
            LoadSysConfig();
            LoadVoice();
        }

        /// <summary>
        /// Creates every collection the handlers append to, so no handler has to test them for null
        /// before the first order is loaded.
        /// </summary>
        void InitData()
        {
            tradeCount = 0;
            errorspecIdArr = new List<Object>();
            specIdArr = new List<Object>();
            templates = new Dictionary<string, Object>();
            specListCache = new List<Object>();
            snDic = new Dictionary<string, Object>();
            boxcodeDic = new List<string>();
            boxcodeList = new List<string>();
            hangStockoutIds = new List<long>();
        }

        void LoadSurface()
        {
            // Ties the goods list to the stockout_order_detail_get data source, the same name
            // displayData uses in DbBind.
            Q("#goods_list").Xcall("attach", "stockout_order_detail_get");
            // Focus is set after a 10 ms delay so it lands on the scan box once the view has
            // finished loading.
            Window.SetTimeout(() =>
            {
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
            }, 10);
        }

        void LoadSysConfig()
        {
            // Defaults to 0 when the key is absent, which disables the picker list and hides
            // control option 2 so the picker step can never be selected.
            examineRegPicker = DB.Cfg.Get("stockout_examine_register_picker", 0);
            if (examineRegPicker == 0)
            {
                Q("#picker_list").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#control_list option[value='2']").SetStyleAttr("display", "none", true);
            }
            else if (examineRegPicker > 0)
            {
                // Any positive value opens the window on the picker step, so a picker is scanned
                // before the first pick list.
                Q("#control_list").SetValue(2, true);
            }

            autoPickErr = DB.Cfg.Get("stockout_examine_auto_pick_err", 0); //自动登记拣货出错
            autoEditable = DB.Cfg.Get("stockout_examine_checknum_editable", 0); //启用强制修改
            examineNotMoreThanGoodsNum = DB.Cfg.Get("stockout_examine_not_more_than_goods_num", false);
            isBoxcodeAllowRepeat = DB.Cfg.Get("boxcode_allow_repeat", 0);
        }

        void LoadVoice()
        {
            try
            {
                // A value of 1 selects success2.wav; any other value, including the default 0,
                // selects success.wav.
                int soundMode = DB.Cfg.Get("stockout_inspection_success_voice", 0);
                // The keys loaded here ('s' success, 'f' fail, 'n' normal, 't' sent) are the names
                // PlayAudio is called with.
                audio = new WaveOut();
                audio.Load('s', "/wav/success" + (soundMode == 1 ? "2" : string.Empty) + ".wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Load('n', "/wav/normal.wav");
                audio.Load('t', "/wav/sent.wav");
                audio.Open();
            }
            catch (Exception)
            {
                // Leaving audio null makes PlayAudio skip playback for the rest of the session
                // instead of failing on every scan.
                audio = null;
                Alert("打开WAV文件失败，请检查声卡驱动", false, "仓储管理系统");
            }
        }

        /// <summary>
        /// Plays only when voice prompts are switched on and the device opened; a playback error
        /// shows an alert and is not rethrown, so scanning continues.
        /// </summary>
        void PlayAudio(string name)
        {
            if (openVoicePrompt && audio != null)
            {
                try
                {
                    audio.Play(name, true);
                }
                catch (Exception)
                {
                    Alert("打开WAV文件失败，请检查声卡驱动", false, "仓储管理系统");
                }
            }
        }

        [Click("[name='find_order_by_goods_examine_auto_print']")]
        void OnClickRadioSelect(Element e)
        {
            // Stores the chosen radio value locally; LoadLocalConfiguration checks the same radio
            // on the next load.
            LDB.Cfg["find_order_by_goods_examine_auto_print"] = e.Attr("value").ToInteger();
        }

        void LoadLocalConfiguration()
        {
            // Each display option needs both the local switch and the matching user right; if
            // either is missing the option counts as off.
            bool pic = LDB.Cfg.Get("find_order_by_goods_goodspic_show", false) && Cache.CheckRight("find_order_by_goods_exam_pic_show");
            bool customer = LDB.Cfg.Get("find_order_by_goods_open_customer_remark", false) && Cache.CheckRight("find_order_by_goods_exam_open_customer");
            bool remark = LDB.Cfg.Get("find_order_by_goods_open_remark", false) && Cache.CheckRight("find_order_by_goods_exam_open_remark");
            bool appendRemark = LDB.Cfg.Get("find_order_by_goods_open_append_remark", false) && Cache.CheckRight("find_order_by_goods_open_append_remark");
            bool barcode = LDB.Cfg.Get("find_order_by_goods_open_barcode_show", false) && Cache.CheckRight("find_order_by_goods_exam_show_barcode");
            bool closeAccesskey = LDB.Cfg.Get("find_order_by_goods_close_accesskey", false) && Cache.CheckRight("find_order_by_goods_exam_close_accesskey");
            bool checkbox = LDB.Cfg.Get("find_order_by_goods_open_check_inspection", false) && Cache.CheckRight("find_order_by_goods_exam_checkbox");
            openVoicePrompt = LDB.Cfg.Get("find_order_by_goods_open_voice_prompt", false) && Cache.CheckRight("find_order_by_goods_exam_voice_prompt"); //语音提示
            enablePrintSendbill = LDB.Cfg.Get("find_order_by_goods_print_sendbill", false) && Cache.CheckRight("find_order_by_goods_print_sendbill"); //是否强制打印发货单
            // Unlike the other options this one defaults to true and needs no right.
            enablePrintLogistics = LDB.Cfg.Get("find_order_by_goods_print_logistics", true); //是否打印物流单

            int val = LDB.Cfg.Get("find_order_by_goods_examine_auto_print", 0);
            // Checks the radio whose value equals the stored setting, which is 0 when nothing was
            // saved.
            Q(string.Format("[name='find_order_by_goods_examine_auto_print'][value={0}]", val)).SetState(ElementState.STATE_CHECKED, 0, true);
            // Options that are off are marked with a no* attribute on body; OnClickTarget adds or
            // removes the same attributes at runtime.
            if (!customer)
                Q("body").SetAttr("nocustomerremark", "true", true);
            if (!remark)
                Q("body").SetAttr("noremark", "true", true);
            if (!appendRemark)
                Q("body").SetAttr("noappendremark", "true", true);
            if (!pic)
                Q("body").SetAttr("nopic", "true", true);
            if (!barcode)
                Q("body").SetAttr("nobarcode", "true", true);
            if (!checkbox)
                Q("body").SetAttr("nocheckbox", "true", true);
            // Removing the accesskey stops the save button from firing on its shortcut;
            // OnClickTarget puts "!SPACE" back when the option is switched off.
            if (closeAccesskey)
                Q("#btn_save").RemoveAttr("accesskey", true);
        }

        /// <summary>
        /// Closes the audio device and drops per-session references; the counters are reset as
        /// well.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
                audio.Close();
            audio = null;
            errorspecIdArr = null;
            specIdArr = null;
            templates = null;
            tradeCount = 0;
            logisticsId = 0;
        }

        [Click("#btn_redirect")]
        void OnClickRedirect()
        {
            // Sends focus back to the scan box, where all scans are typed.
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
        }

        /// <summary>
        /// Each element with an lp_key attribute applies its switch at once, reading the current
        /// BoolValue of its own control; switches without a body attribute write the matching field
        /// directly.
        /// </summary>
        [Click("[lp_key]")]
        void OnClickTarget(Element e)
        {
            string item = e.Attr("lp_key");
            switch (item)
            {
                case "find_order_by_goods_open_customer_remark":
                    bool bvalue = Q("#open_customer_remark").BoolValue;
                    if (bvalue)
                        Q("body").RemoveAttr("nocustomerremark", true);
                    else
                        Q("body").SetAttr("nocustomerremark", true, true);
                    break;
                case "find_order_by_goods_goodspic_show":
                    bool showPic = Q("#open_pic_show").BoolValue;
                    if (showPic)
                        Q("body").RemoveAttr("nopic", true);
                    else
                        Q("body").SetAttr("nopic", true, true);
                    break;
                case "find_order_by_goods_open_remark":
                    bool remark = Q("#open_remark").BoolValue;
                    if (remark)
                        Q("body").RemoveAttr("noremark", true);
                    else
                        Q("body").SetAttr("noremark", true, true);
                    break;
                case "find_order_by_goods_open_append_remark":
                    bool appendRemark = Q("#open_append_remark").BoolValue;
                    if (appendRemark)
                        Q("body").RemoveAttr("noappendremark", true);
                    else
                        Q("body").SetAttr("noappendremark", true, true);
                    break;
                case "find_order_by_goods_open_barcode_show":
                    bool barcode = Q("#open_barcode_show").BoolValue;
                    if (barcode)
                        Q("body").RemoveAttr("nobarcode", true);
                    else
                        Q("body").SetAttr("nobarcode", true, true);
                    break;
                case "find_order_by_goods_open_voice_prompt":
                    openVoicePrompt = Q("#open_voice_prompt").BoolValue;
                    break;
                case "find_order_by_goods_close_accesskey":
                    bool closeAccesskey = Q("#close_accesskey").BoolValue;
                    if (closeAccesskey)
                        Q("#btn_save").RemoveAttr("accesskey", true);
                    else
                        Q("#btn_save").SetAttr("accesskey", "!SPACE", true);
                    break;
                case "find_order_by_goods_open_check_inspection":
                    bool value = Q("#open_check_checkbox").BoolValue;
                    if (value)
                        Q("body").RemoveAttr("nocheckbox", true);
                    else
                        Q("body").SetAttr("nocheckbox", true, true);
                    break;
                // Only changes the in-memory flag read by OnPrint, so it lasts until the window is
                // reloaded.
                case "find_order_by_goods_print_sendbill":
                    enablePrintSendbill = Q("#print_sendbill").BoolValue;
                    break;
                case "find_order_by_goods_print_logistics":
                    enablePrintLogistics = Q("#print_logistics").BoolValue;
                    break;
            }
        }

        /// <summary>
        /// Copies the ids of an order row into the fields and starts empty per-order collections;
        /// it must run before displayData, which binds the goods list by stockoutId and fills
        /// specIdArr.
        /// </summary>
        void saveTradeInfo(Row tradeInfo)
        {
            tradeId = tradeInfo["trade_id"].ToInteger();
            stockoutId = tradeInfo["stockout_id"].ToInteger();
            logisticsId = tradeInfo["logistics_id"].ToInteger();
            logisticsNo = tradeInfo["logistics_no"].ToString();
            warehouseId = tradeInfo["warehouse_id"].ToInteger();
            ownerId = tradeInfo["owner_id"].ToInteger();
            snDic = new Dictionary<string, Object>();
            specListCache = new List<Object>();
            specIdArr = new List<Object>();
            boxcodeDic = new List<string>();
        }

        bool OncheckTrade()
        {
            // Reloads the order by stockoutId instead of trusting the row read when it was opened,
            // so changes made elsewhere since then are caught.
            Row Info = DB.Row("stockout_order_by_stockout_id", stockoutId);
            if (Info == null)
            {
                ShowErrorMsg("单据不存在", false, 3, true);
                return false;
            }
            // The checks run in this order and stop at the first hit: missing, status 5 (the
            // cancelled message), frozen, already examined, status above 55, unknown logistics
            // type.
            if (Info["status"].ToInteger() == 5)
            {
                ShowErrorMsg("单据已取消", false, 3, true);
                return false;
            }
            if (Info["freeze_reason"].ToInteger() > 0)
            {
                // The reason title is optional; a missing reason row leaves the text after the
                // colon empty.
                Row reason = DB.Row("cfg_oper_reason_get_name", Info["freeze_reason"].ToInteger());
                ShowErrorMsg("订单: " + Info["src_order_no"].ToString() + " 已经冻结! 冻结原因：" + (reason != null ? reason["title"].ToString() : string.Empty), false, 3, true);
                return false;
            }
            // Bit 0 of consign_status marks an order as already examined; for example a value of 3
            // has that bit set and is rejected.
            if ((Info["consign_status"].ToInteger() & 1) > 0)
            {
                ShowErrorMsg("订单: " + Info["src_order_no"].ToString() + " 已出库验货!", false, 3, true);
                return false;
            }
            // For example status 55 passes and 56 is rejected with the "only audited orders"
            // message.
            if (Info["status"].ToInteger() > 55)
            {
                ShowErrorMsg("订单: " + Info["src_order_no"].ToString() + " 状态错误,只有已审核的出库单才能出库验货!", false, 2, true);
                return false;
            }
            int logisticsType = Info["logistics_type"].ToInteger();
            if (logisticsType == 0)
            {
                ShowErrorMsg("订单: " + Info["src_order_no"].ToString() + " 物流类型未知", false, 3, true);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Handles one scan in the barcode step: it resolves the code for the current owner, opens
        /// an order on the first scan or adds quantity to a row, and returns true only when all
        /// rows that need examining match, after confirming unless package barcodes are required.
        /// </summary>
        bool OnGetScanNo(string scanNo)
        {
            Q("#txt_success").SetValue(string.Empty, true);
            Q("#txt_error").SetValue(string.Empty, true);
            if (scanNo == string.Empty)
            {
                ShowErrorMsg("扫描码不能为空", false, 3, true);
                return false;
            }
            int specId = 0; //特殊货品ID（箱码整箱包含的货品、绑定序列号一致的货品）
            decimal num = 0; //特殊货品数量（箱码整箱包含货品数量和、组合装货品箱码内货品数量和）
            int sn_enable = 0; //序列号开关
            // Copies the owner set by OnGetPickNo; it limits the barcode lookup to that owner's
            // goods.
            int ownerId = this.ownerId;
            List<int> snIdList = new List<int>(); //订单货品SN集合
            RowSet rowset = null;
            try
            {
                rowset = UtilsFunction.GetGoodsByScan(this, scanNo, ownerId);
                if (rowset == null)
                {
                    ShowErrorMsg("该货主下，没找到该码对应的货品", false, 3, true);
                    return false;
                }
                Row CurrentInfo = rowset.CurrentRow;

                int type = CurrentInfo["type"].ToInteger();
                sn_enable = CurrentInfo["is_sn_enable"].ToInteger();
                // Suite, gift and pocket codes are rejected; only single goods barcodes and batch
                // box codes continue.
                if (type == (int)ScanCodeType.SUITE_NO || type == (int)ScanCodeType.GIFT_NO || type == (int)ScanCodeType.POCKET_NO)
                {
                    ShowErrorMsg("只支持条码、箱码", false, 3, true);
                    return false;
                }

                // Any goods with serials enabled, or any serial scan type, is sent to the normal
                // examine screen.
                if (sn_enable > 0 || type == (int)ScanCodeType.SN_NO || type == (int)ScanCodeType.SN_BOX_NO)
                {
                    ShowErrorMsg("启用序列号货品订单，请使用出库验货", false, 3, true);
                    return false;
                }

                if (type == (int)ScanCodeType.SPEC_NO)
                {
                    Element goods_list = Q("#goods_list");
                    // An empty list means no order is open yet, so this scan chooses which order
                    // of the pick list to open.
                    if (goods_list.AllRowsId().Count == 0)// checknum扫描，第一次，list里无数据，需从单据里重新查找该货品
                    {
                        if (curPicklistNO == string.Empty)
                        {
                            ShowErrorMsg("请先扫描分拣单号", false, 1, true);
                            return false;
                        }
                        // When one barcode maps to several goods, the operator picks one in a
                        // modal that writes spec_id back into param when it returns 1.
                        if (rowset.Count > 1)
                        {
                            List<Row> lrow = new List<Row>();
                            foreach (Row item in rowset)
                            {
                                lrow.Add(item);
                            }
                            Dictionary<string, object> param = new Dictionary<string, object>(){
                                    {"spec_info", lrow}
                                };
                            if (DoModal<GoodsBarcodeSelectWindow, Dictionary<string, object>>(null, param) == 1)
                            {
                                specId = param["spec_id"].ToInteger();
                            }
                            else
                            {
                                ShowErrorMsg("请选择货品条码", false, 3, true);
                                return false;
                            }
                        }
                        else
                        {
                            specId = CurrentInfo["spec_id"].ToInteger();
                        }

                        // The hung ids are written to the temp import table right before the
                        // lookup, in the same session, so the lookup query can take them into
                        // account.
                        DB.Exec("sys_import_tmp", JSON.Stringify(hangStockoutIds));
                        // Finds orders of the current pick list that contain the chosen spec; the
                        // result is also kept in pickSrcOrderNos.
                        RowSet srcOrderNos = DB.Rows("find_order_no_by_spec_id", curPicklistNO, specId);
                        pickSrcOrderNos = srcOrderNos;
                        if (srcOrderNos == null || srcOrderNos.Count == 0)
                        {
                            ShowErrorMsg("该货品对应的订单在分拣单内不存在或已验货完成", false, 3, true);
                            return false;
                        }
                        // Opens the order at index noCountFlag of the result, which is 0 after a
                        // pick list is accepted.
                        Row info = DB.Row("stockout_src_order_no_get", srcOrderNos[noCountFlag]["src_order_no"].ToString());
                        // Set before displayData so that the row of this spec is preset to a
                        // check_num of 1; num stays 0 in this branch, so the later addition adds
                        // nothing and the first unit is counted only by that preset.
                        curSpecId = specId;
                        saveTradeInfo(info);
                        // 检查订单数据是否合规：状态 货主 拦截等
                        if (!OncheckTrade())
                        {
                            // With 5 orders in the pick list and countFlag at 4, the order that
                            // fails was the last one, so the finished message is shown.
                            if (countFlag + 1 == pickDetailCount)
                            {
                                ShowErrorMsg("该分拣单已验货完成", false, 1, true);
                            } 
                            return false;
                        }
                        Q("#sales_trade_base_info").Bind(info);
                        displayData(info);
                        // Counter shows the order's position: with 2 orders already examined the
                        // first opened order reads "第3单，共N单".
                        countFlag++;
                        Q("#count_number").SetValue("第" + countFlag + "单，共" + pickDetailCount + "单", true);
                    }
                    else // 已有货品列表，则校验该货品是否在列表中。如果该货品在订单中有多个其他条码，则优先选择订单中出现的条码
                    {
                        // While an order is open each scan first re-checks the order, so a cancel
                        // or freeze made meanwhile clears the list.
                        if (!OncheckTrade()) //检查订单
                        {
                            goods_list.ListViewClear(); //清空界面
                            return false;
                        }
                        int sameGoodsCount = 0; // 相同货品
                        List<Row> temp = new List<Row>();
                        Dictionary<int, Row> dRows = new Dictionary<int, Row>();
                        // Rows whose spec belongs to the open order win, each setting num to 1; if
                        // none match, specId falls back to the current row's spec with num still
                        // 0, and the row lookup below then reports a pick error.
                        foreach (Row row in rowset)
                        {
                            if (specIdArr.Contains(row["spec_id"].ToInteger()))
                            {
                                specId = row["spec_id"].ToInteger();
                                num = 1;
                                sameGoodsCount++;
                                temp.Add(row);
                                dRows[specId] = row;
                            }

                            if (specId == 0)
                            {
                                specId = CurrentInfo["spec_id"].ToInteger();
                            }
                        }

                        // Several goods of the open order share this barcode, so the choice is
                        // limited to those rows; cancelling the modal ends the scan with no
                        // change.
                        if (sameGoodsCount > 1)
                        {
                            Dictionary<string, object> param = new Dictionary<string, object>(){
                                    {"spec_info", temp}
                            };
                            if (DoModal<GoodsBarcodeSelectWindow, Dictionary<string, object>>(null, param) == 1)
                            {
                                specId = param["spec_id"].ToInteger();
                                num = 1;
                            } 
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
                else if (type == (int)ScanCodeType.BATCH_BOX_NO)
                {
                    Element goods_list = Q("#goods_list");
                    // Box codes only add to an open order; they cannot open one.
                    if (goods_list.AllRowsId().Count == 0)
                    {
                        // 如果，还未开始验货
                        ShowErrorMsg("请扫描货品条码", false, 3, true);
                        return false;
                    }
                    List<string> scannedBoxcodes = new List<string>();
                    tmpBoxcode = string.Empty;
                    foreach (Row row in rowset)
                    {
                        // Any serial in the box must be in stock and, when it has a warehouse, in
                        // the stockout's warehouse; one bad row rejects the whole box.
                        if (row["sn_id"].ToInteger() > 0 && row["sn_status"].ToInteger() != (int)Model.Control.SnStatus.IN_STOCK)
                        {
                            ShowErrorMsg("扫描的箱码中包含非已入库的 SN 码，不能使用", false, 3, true);
                            return false;
                        }
                        if (row["sn_warehouse_id"].ToInteger() != 0 && row["sn_warehouse_id"].ToInteger() != warehouseId)
                        {
                            ShowErrorMsg("扫描的箱码中包含与出库单所在仓库不一致的 SN 码，不能使用", false, 3, true);
                            return false;
                        }
                        // Compared against box codes already used in this pick list, not only in
                        // this order.
                        if (isBoxcodeAllowRepeat == 0 && boxcodeList.Contains(row["barcode"].ToString())) {
                            ShowErrorMsg("未开启【箱码允许重复使用】配置，不能使用重复箱码", false, 3, true);
                            tmpBoxcode = string.Empty;
                            return false;
                        }
                        if (row["sn_id"].ToInteger() > 0)
                        {
                            snIdList.Add(row["sn_id"].ToInteger());
                        }

                        // The quantities of all box rows are summed: a box with rows of 6 and 4
                        // adds 10 to the check quantity in one scan.
                        num += row["num"].ToDecimal(0);

                        if (row["barcode"] != null) {
                            string boxcodekey = row["barcode"].ToString();
                            scannedBoxcodes.Add(boxcodekey);
                            tmpBoxcode = boxcodekey;
                        }
                    }
                    
                    specId = CurrentInfo["spec_id"].ToInteger();
                    // Q returns null when the spec has no row in the list, which means the box
                    // holds goods that are not in this order.
                    Element td = Q(string.Format("#goods_list > tr[data-spec_id={0}]", specId));
                    if (td == null) //判断箱码里的明细货品是否存在列表中
                    {
                        ShowErrorMsg("扫描的箱码对应的货品在列表中不存在", false, 3, true);
                        return false;
                    }
                    // Box codes are recorded only after the row check passes, so a rejected box
                    // leaves no trace in boxcodeDic.
                    foreach (string code in scannedBoxcodes)
                        boxcodeDic.Add(specId + ":" + code);
                    if (tmpBoxcode != string.Empty) {
                        boxcodeList.Add(tmpBoxcode);
                    }
                }
                else if (type == (int)ScanCodeType.GOODS_BOX_NO) {
                    ShowErrorMsg("暂不支持扫描多货品箱码", false, 3, true);
                    return false;
                }
                else
                {
                    ShowErrorMsg("扫描的码不支持", false, 3, true);
                    return false;
                }
            }
            catch (DbException ex)
            {
                ShowErrorMsg(ex.ToString(), false, 3, true);
                return false;
            }

            Q("#txt_error").SetValue(string.Empty, true);
            // A spec with no row in the list means the order does not contain it, which is handled
            // as a pick error.
            Element tr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", specId));
            if (tr == null)
            {
                MarkGoodsSpecPickError(specId);
                return false;
            }
            // 如果验货的货品和校验量列表中的不一致，则切换 Focus
            if (specId != curSpecId)
            {
                curSpecId = specId;
                S("#goods_list > tr:checked").SetState(0, ElementState.STATE_CHECKED);
                tr.SetState(ElementState.STATE_CHECKED, 0, true);
            }
            decimal checkNum = tr.Q("td > edit[field='check_num']").DecimalValue;
            // Rows marked as not needing examination never get quantity added and the scan ends
            // with an error.
            if (tr.GetData("is_not_need_examine", 0) == 0)
            {
                tr.Q("td > edit[field='check_num']").SetValue(checkNum + num, true);
            }
            else
            {
                ShowErrorMsg("该货品不需要验货", false, 3, true);
                return false;
            }
            // One cache entry per unit: num 10 adds ten entries, and a fraction such as 2.5 adds
            // three because the loop runs for i of 0, 1 and 2.
            for (int i = 0; i < num; i++)
            {
                specListCache.Add(specId);
            }

            //启用强制修改时，校验量可编辑
            if (autoEditable > 0)
            {
                if (tr.GetData("is_not_need_examine", 0) == 0 && tr.GetData("is_sn_enable", 0) == 0)
                    tr.Q("td > edit[field='check_num']").SetState(0, ElementState.STATE_DISABLED, true);
            }

            // Colour and total are updated before the full comparison, so the display is current
            // even when the order is not yet complete.
            OnRefreshBgColor(tr);
            OnCalcGoodsCount();
            // Any row still short or over keeps the order open and the control list on the barcode
            // step.
            if (!OnCheckStockNum()) //校验量和订单量不一致则继续验货
            {
                return false;
            }

            // When package barcodes are required the caller advances the flow and confirmation
            // waits for the package code.
            if (isPackageBarcode > 0)
            {
                return true;
            }
            OnConfirmStockOut();
            return true;
        }

        /// <summary>
        /// 拣货异常
        /// </summary>
        private void MarkGoodsSpecPickError(int specId, int type = 3)
        {
            Row goodsRow = DB.Row("goods_spec_get", specId);
            var goodsName = goodsRow["goods_name"];
            if (errorspecIdArr.Contains(specId))
            {
                ShowErrorMsg((type == 4 ? "订单该货品序列号已经扫描":"订单不包含该货品【" + goodsName + "】") + ",已经登记拣货出错!", false, 3, false);
            }
            else
            {
                ShowErrorMsg((type == 4 ? "订单该货品序列号已经扫描" : "订单不包含该货品【" + goodsName + "】") + (autoPickErr > 0 ? ", 自动登记拣货出错 !" : "!"), false, type, autoPickErr > 0 ? true : false);
                OnPickError(type == 4 ? "订单该货品序列号已经扫描," : "订单不包含该货品,");
                errorspecIdArr.Add(specId);
            }
        }

        /// <summary>
        /// 刷新待验总数量
        /// </summary>
        void OnCalcGoodsCount()
        {
            // Only positive check quantities are summed: rows of 2, -1 and 3 give 5.
            decimal totalNum = 0;
            ForEach((Element element) =>
            {
                decimal num = element.Field("check_num").DecimalValue;
                totalNum += num > 0 ? num : 0;
            }, "#goods_list>tr:not(.header)");
            Q("#txt_scan_goodscount").SetValue(totalNum.ToString(), true);
        }

        /// <summary>
        ///  检查订单数量和校验量
        /// </summary>
        bool OnCheckStockNum()
        {
            var bCheck = true;
            decimal specNum = 0;
            decimal checkNum = 0;
            ForEach((Element element) =>
            {
                specNum = element.Field("num").DecimalValue;
                checkNum = element.Field("check_num").DecimalValue;
                if (specNum != checkNum)
                {
                    bCheck = false;
                }
            }, "#goods_list>tr[data-is_not_need_examine=0]:not(.header)");
            return bCheck;
        }

        /// <summary>
        /// 校验和库存比较
        /// </summary>
        private void OnRefreshBgColor(Element tr)
        {
            decimal specNum = tr.Field("num").DecimalValue; //订单量
            decimal checkNum = tr.Field("check_num").DecimalValue; //校验量
            if (specNum == checkNum)
            {
                tr.SetAttr("status", "pass", true);
                tr.SetAttr("qualified", 1, true);
                PlayAudio("n");
            }
            else if (specNum > checkNum)
            {
                //msg库存和校验量不匹配
                if (tr.GetData("is_not_need_examine", 0) > 0)
                {
                    ShowErrorMsg("该货品不需要验货", false, 3, false);
                }
                else
                {
                    tr.SetAttr("status", "default", true);
                }
                PlayAudio("n");
            }
            else
            {
                tr.SetAttr("status", "fail", true);
                tr.SetAttr("qualified", 0, true);
                PlayAudio("f");
                // bPick stays on the row element, so the error is registered once per row until
                // the list is rebound.
                if (tr.Attr("bPick") == null)
                {
                    ShowErrorMsg("校验量超过货品实际数量" + (autoPickErr > 0 ? ", 自动登记拣货出错 !" : "!"), false, 3, autoPickErr > 0 ? true : false);
                    OnPickError("校验量超过货品实际数量,");
                    tr.SetAttr("bPick", 1, true);
                }
                else
                {
                    ShowErrorMsg("校验量超过货品实际数量,已经登记过拣货出错 !", false, 3, false);
                }

                // The last cache entry is removed only when there are at least two entries; with
                // one entry the cache is left unchanged.
                if (specListCache.Count - 1 > 0)
                {
                    specListCache.RemoveAt(specListCache.Count - 1);
                }

                // Strong serial rows (1) keep the over count; weak serial rows (2) drop their last
                // serial and its row in the serial list before the count goes back to the order
                // quantity.
                if (examineNotMoreThanGoodsNum)
                {
                    if (tr.GetData("is_sn_enable", 0) == 1)
                    {
                        //如果强序列号
                        return;
                    }
                    else if (tr.GetData("is_sn_enable", 0) == 2)
                    {
                        int id = tr.GetData("spec_id", 0);
                        List<object> sns = (List<object>)snDic[id.ToString()];
                        sns.RemoveAt(sns.Count - 1);
                        Q("#stockout_sn_list > tr:last-child").Destroy(true);
                    }

                    //还原为订单量
                    tr.Q("td > edit[field='check_num']").SetValue(specNum, true);
                    tr.SetAttr("status", "pass", true);
                }
            }
        }

        /// <summary>
        /// 编辑改变value
        /// </summary>
        /// <param name="e"></param>
        [EditValueChanged("[field='check_num']")]
        void OnEditCheckNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            if (tr.Q("td > edit[field='check_num'][invalid]") != null && !tr.Field("check_num").StringValue.Equals("0"))
            {
                tr.Field("check_num").SetValue(0, true);
                Alert("数量不合法，请重新输入！", false, "仓储管理系统");
                return;
            }
            var oldVal = e.AttrInt("oldval");
            var newVal = e.IntegerValue;
            if (oldVal == newVal)
            {
                return;
            }
            e.SetAttr("oldval", newVal, true);

            tr.SetData("scan_type", 2);
            OnRefreshBgColor(tr);
            OnCalcGoodsCount();
            // A manual edit that completes the order confirms it right away, or moves to the
            // package step (3) when package barcodes are required.
            if (OnCheckStockNum())   //校验量和订单量一致则继续验货
            {
                if (isPackageBarcode > 0)
                {
                    examineJumpMethod(Q("#control_list"), 3);
                }
                else
                {
                    OnConfirmStockOut();
                }
            }
            e.SetState(ElementState.STATE_FOCUS, 0, true);
        }

        /// <summary>
        /// 强制修改校验量
        /// </summary>
        [Command("#mnu_goods_modify")]
        void OnForceModifyCheckNum(Element e)
        {
            Element tr = Q("#goods_list>tr:checked");
            if (tr.GetData("is_sn_enable", 0) > 0)
            {
                Alert("强弱序列号货品不能强制修改校验量", false, "仓储管理系统");
                return;
            }

            if (tr.GetData("is_not_need_examine", 0) > 0)
            {
                Alert("货品无需验货不用强制修改校验量", false, "仓储管理系统");
                return;
            }

            if (!tr.AttrExists("is_checked"))
            {
                var element = tr.Field("check_num");
                element.SetState(0, ElementState.STATE_DISABLED, true);
                tr.SetData("scan_type", 2);
            }
        }

        /// <summary>
        /// 是否包含checkbox控件
        /// </summary>
        [ButtonStateChanged("[field='is_checkbox']")]
        void OnBtnStateChange(Element e)
        {
            if (e.GetData("is_sn_enable", 0) == 1)
            {
                Alert("强序列号货品不允许勾选验货", false, "仓储管理系统");
                return;
            }

            bool check = e.BoolValue;
            Element tr = e.SelectParent("tr");
            if (check)
            {
                tr.Field("check_num").SetValue(tr.Field("num").GetValue(), true);
            }
            else
            {
                tr.Field("check_num").SetValue(0, true);
            }
            tr.SetData("scan_type", 2);
            OnRefreshBgColor(tr);
            OnCalcGoodsCount();
            if (OnCheckStockNum())   //校验量和订单量一致则继续验货
            {
                if (isPackageBarcode > 0)
                {
                    examineJumpMethod(Q("#control_list"), 3);
                }
                else
                {
                    OnConfirmStockOut();
                    // Without package barcodes the confirm is followed by a step jump based on
                    // pickLastOrder.
                    examineJumpMethod(Q("#control_list"), 0);
                }
            }
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
        }

        [SelectChanged("#picker_list")]
        void OnSelectChangePicker(Element e)
        {
            // Only a found employee updates pickerId; when the lookup misses, the label is cleared
            // and the previous picker stays.
            var pickerId = e.GetValue();
            if(pickerId.ToInteger() > 0) {
                Row info = DB.Row("hr_employee_picker_get_by_id", pickerId);
                Q("#edt_user_no_picker").SetValue(info == null ? string.Empty : "工号:" + info["employee_no"], true);
                if (info != null)
                {
                    this.pickerId = info["employee_id"].ToInteger();
                    this.pickerEmployeeNo = info["employee_no"].ToString();
                }
            }
            else {
                Q("#edt_user_no_picker").SetValue(string.Empty, true);
            }
        }

        [SelectChanged("#packager_list")]
        void OnSelectChangePackager(Element e)
        {
            // Unlike the picker list, a lookup miss or an empty choice sets packagerId back to 0.
            var pickerId = e.GetValue();
            if(pickerId.ToInteger() > 0) {
                Row info = DB.Row("hr_employee_packager_get_by_id", pickerId);
                Q("#edt_user_no_packager").SetValue(info == null ? string.Empty : "工号:" + info["employee_no"], true);
                this.packagerId = info == null ? 0 : info["employee_id"].ToInteger();
            }
            else {
                Q("#edt_user_no_packager").SetValue(string.Empty, true);
                this.packagerId = 0;
            }
        }

        /// <summary>
        /// Prints logistics labels for packed orders: the settings dialog gives an action, and
        /// "fill_logistics" or "preview" show a preview whose OK result decides printing. The print
        /// itself uses ids, while the preview uses result.orders.
        /// </summary>
        private void SystemPrintPackLogistics(SelectOrders result, bool slient, Window owner, List<long> ids, int stockOutType)
        {
            PrintOrderCfg cfg = StockSalesPrintSettingWindow.Get(owner, (int)Module.PrintSubType.LOGISTICS, result.logistics, slient, true, false);
            if (cfg == null) return;
            bool print = cfg.action == "print";
            if (cfg.action == "fill_logistics" || cfg.action == "preview")
            {
                Func<PrintTemplate, List<long>, object, List<PrintData>> func = (doc, orders, sort) =>
                {
                    return PrintDataUtils.GetPackOrderLogisticsInfo(orders, doc, stockOutType);
                };

                // orderids 当前打印集合
                PrintPreviewParams previewParams = new PrintPreviewParams
                {
                    Template = cfg.template,
                    Orders = result.orders,
                    More = true,
                    Other = null,
                    GetPrintData = func,
                };

                // 如果不需要预览直接打印可以去除该判断
                print = this.DoModal<PrintPreviewWindow, PrintPreviewParams>(null, previewParams) == 1;
            }
            if (print)
            {
                PrintTemplate template = PrintTemplate.Load(cfg.template, cfg.printer, false);
                List<PrintData> dataArr = PrintDataUtils.GetPackOrderLogisticsInfo(ids, template, stockOutType);
                foreach (PrintData data in dataArr)
                {
                    PrintTemplate.SimplePrint(
                       template, "物流单",
                        data.Order,
                        data.Tables);
                }

                // After printing, the ids go to the temp import table so the status change applies
                // to exactly the printed orders.
                DB.Exec("sys_import_tmp", JSON.Stringify(ids));
                DB.Exec("stockout_split_pack_order_chg_status", (int)PrintSalesStatus.LOGISTICS);
            }
        }

        /// <summary>
        /// Prints packing lists for the given ids; preview is optional, and copies default to 1
        /// when the settings carry none.
        /// </summary>
        private void printPackOrder(List<long> ids)
        {
            Dictionary<string, Object> target = CommonPrintSettingWindow.Get(this, (int)Module.PrintSubType.PACK_ORDER, true);
            if (target == null) return;

            string action = target["action"].ToString();
            bool print = action == "print";
            if (action == "preview")
            {
                Func<PrintTemplate, List<long>, object, List<PrintData>> func = (doc, orders, sort) =>
                {
                    return PrintDataUtils.GetPackOrderPrintData(orders, doc);
                };

                PrintPreviewParams param = new PrintPreviewParams
                {
                    Template = target["template"].ToInteger(),
                    Orders = ids,
                    More = true,
                    Other = null,
                    GetPrintData = func,
                };
                print = this.DoModal<PrintPreviewWindow, PrintPreviewParams>(null, param) == 1;
            }
            if (print)
            {
                PrintTemplate doc = PrintTemplate.Load(target["template"].ToInteger(), target["printer"].ToString(), false);
                List<PrintData> dataArr = PrintDataUtils.GetPackOrderPrintData(ids, doc);
                foreach (PrintData data in dataArr)
                {
                    PrintTemplate.SimplePrint(doc, "装箱单",
                        data.Order,
                        data.Tables, target.ContainsKey("copies") ? target["copies"].ToInteger() : 1);
                }

                // Same as the logistics print: the printed ids are marked through the temp import
                // table.
                DB.Exec("sys_import_tmp", JSON.Stringify(ids));
                DB.Exec("stockout_split_pack_order_chg_status", (int)PrintSalesStatus.PACK);
            }
        }

        /// <summary>
        /// 保存验货信息
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            //有差异则提示
            if (!OnCheckStockNum())
            {
                Alert("请确认出库数量正确!", false, "仓储管理系统");
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            OnConfirmStockOut();
        }

        [Click("#btn_pick_error")]
        void OnClickPickError()
        {
            // The status message is shown only when the registration went through.
            if (OnPickError(string.Empty))
            {
                ShowErrorMsg("人工登记拣货出错", false, 2, autoPickErr > 0 ? true : false);
            }
        }

        /// <summary>
        /// 拣货员提示
        /// </summary>
        private bool OnPickError(string msg)
        {
            if (stockoutId == 0)
            {
                Alert("请选择订单", false, "仓储管理系统");
                return false;
            }

            if (autoPickErr == 0 && !Confirm(msg + "确定该订单拣货出错吗？", "仓储管理系统"))
            {
                return false;
            }

            try
            {
                DB.Exec("stockout_sales_pick_error", stockoutId, pickerId);
            }
            catch (DbException ex)
            {
                ShowException(ex, "拣货出错登记失败");
                return false;
            }

            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
            return true;
        }

        // 挂起
        [Click("#btn_hang")]
        [MouseClick("#btn_hang_resetting")]
        void OnClickHang(Element e)
        {
            int is_examined = 1;
            if (e.TagName == "option") {
                is_examined = 0;
            }
            if (tradeId == 0)
            {
                Alert("请选择订单", false, "仓储管理系统");
                return;
            }
            // When every row already matches, the click does nothing; the order is left for
            // confirmation.
            if (!OnCheckStockNum())
            {
                decimal specNum = 0;
                decimal checkNum = 0;
                ForEach((Element element) =>
                {
                    specNum = element.Field("num").DecimalValue;
                    checkNum = element.Field("check_num").DecimalValue;
                    if (specNum == checkNum)
                    {
                        DB.Exec("stockout_order_detail_update", new Dictionary<string, object> {
                            {"stockout_id", stockoutId},
                            { "spec_id", element.GetData("spec_id", 0) },
                            { "is_examined", is_examined},
                            { "scan_type", element.GetData("scan_type", 0) }
                        });
                    }
                }, "#goods_list>tr:not(.header)");
                hangStockoutIds.Add(stockoutId);

                if (countFlag > 0) {
                    // 判断挂起订单是否是明细里的当前验货订单，即最后一单
                    if (countFlag == pickDetailCount)
                    {
                        pickLastOrder = true;
                        Q("#txt_error").SetValue("此分拣单最后一单完成", true).SetStyleAttr("color", "blue", true);
                        stockoutId = 0;
                        tradeId = 0;
                        packageId = string.Empty;
                        specIdArr = null;
                        Q("#goods_list").ListViewClear();  // 清理商品列表
                        Q("#sales_trade_base_info").S("edit[field]").SetValue(string.Empty); // 清空基础信息
                        Q("#control_list").SetValue(1, true);
                    }
                    else
                    {
                        Q("#goods_list").ListViewClear();
                        Q("#sales_trade_base_info").S("edit[field]").SetValue(string.Empty); // 清空基础信息
                        Q("#control_list").SetValue(3, true);
                    }
                }
                else {
                    // No order was opened from a pick list, so the state is cleared and
                    // examineJumpMethod picks the next step.
                    stockoutId = 0;
                    tradeId = 0;
                    packageId = string.Empty;
                    specIdArr = null;
                    Q("#goods_list").ListViewClear();
                    Q("#sales_trade_base_info").S("edit[field]").SetValue(string.Empty); // 清空基础信息
                    examineJumpMethod(Q("#control_list"), 0);
                }
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
            }
        }

        /// <summary>
        /// 按钮确认
        /// <param name="is_universal">是否启用万能箱码核对</param>
        /// </summary>
        void OnConfirmStockOut(bool is_universal = false)
        {
            // 1. 校验订单 2. 整理 snIdList 3. 调用接口
            if (tradeId == 0)
            {
                ShowErrorMsg("请选择订单", false, 1, true);
                return;
            }
            if (isPackageBarcode > 0 && packageId == string.Empty)
            {
                ShowErrorMsg("请扫描包装条码", false, 1, true);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // 订货品数据集合
            List<Object> arr = new List<object>();

            // 校验扫描类型，整理 SN 数据
            int state = 0; // 界面状态，是否启用序列号功能
            foreach (Element element in Q("#goods_list").Rows())
            {
                int specId = element.GetData("spec_id", 0);
                int scanType = element.GetData("scan_type", 0);
                int snEnable = element.GetData("is_sn_enable", 0);
                bool snFlag = false;
                // Scan types: 0 becomes 1 (scanned), 2 is set by manual edits and the checkbox,
                // and 4 overrides both for rows that need no examination.
                if (scanType == 0)
                {
                    scanType = 1;
                }
                if (element.GetData("is_not_need_examine", 0) > 0)
                {
                    scanType = 4;
                }
                if (snDic.ContainsKey(specId.ToString()))
                {
                    List<Object> snIdList = (List<Object>)snDic[specId.ToString()];
                    foreach (Dictionary<string, object> scanMap in snIdList)
                    {
                        string snStr = string.Empty;
                        // Strong serials send "1:" with the serial id, or the raw scan when the id
                        // is 0; weak serials send "2:" with the raw scan.
                        if (snEnable == 1)
                        {
                            snStr += "1:" + (scanMap["sn_id"].ToInteger() == 0 ? scanMap["scan_no"].ToString() : scanMap["sn_id"].ToString());
                            snFlag = true;
                        } else if (snEnable == 2) {
                            snStr += "2:" + scanMap["scan_no"].ToString();
                            snFlag = true;
                        }
                        arr.Add(new object[] { specId, snStr, scanType });
                    }    
                }
                else
                {
                    arr.Add(new object[] { specId, string.Empty, scanType });
                }

                // 箱码有数据，则需要推送箱码
                if (boxcodeDic.Count > 0) {
                    foreach (string boxcode in boxcodeDic) {
                        // Splits at the first colon, so a box code that itself holds colons keeps
                        // them: "7:B1" sent for spec 7 becomes [7, "3:B1", scanType].
                        int sep = boxcode.IndexOf(':');
                        if (boxcode.Substring(0, sep) != specId.ToString()) continue;
                        string boxcodeKey = "3:" + boxcode.Substring(sep + 1);
                        arr.Add(new object[] { specId, boxcodeKey, scanType });
                    }
                }

                // Bit 1 of state is set if any row was not a plain scan, bit 2 if any serial was
                // sent; for example a manual row plus a serial row gives 3.
                if (scanType > 1)
                {
                    state |= 1;
                }
                if (snFlag)
                {
                    state |= 2;
                }
            }

            // The picker sent is the list's current value, not the pickerId field.
            var pickerId = Q("#picker_list").GetValue();
            DB.Exec("sys_import_tmp", JSON.Stringify(arr));
            if (is_universal)
            {
                state |= (int)Model.Control.Inspect.BAG;
            }
            Model.Row framework_row = DB.Row("stockout_sales_examine", stockoutId, pickerId, state, packageId, workbenchNo, packagerId);
            if (framework_row["code"].ToInteger() != 0)
            {
                ShowErrorMsg(framework_row["message"].ToString(), false, 1, true);
                return;
            }
            else
            {
                packageId = string.Empty;
                PlayAudio("s");
                ShowErrorMsg(Q("#txt_error").StringValue + "  验货完成", true, 1, true);
                // The flag is raised here and checked a few steps later, so the pick-list advance
                // runs at most once per confirm.
                switchFlag = true;
                // Rows are disabled and marked is_checked, which OnForceModifyCheckNum uses to
                // keep confirmed rows from being edited.
                S("#goods_list >tr:not(.header)").SetState(ElementState.STATE_DISABLED);
                S("#goods_list >tr:not(.header)").SetAttr("is_checked");

                //自动打印单据
                if (Q("#open_auto_print").BoolValue && Q("#after_examine").BoolValue)
                    OnClickPrint();

                Q("#txt_scan_goodscount").SetValue(0, true);
                tradeCount += 1; //待验订单总数
                Q("#txt_tradecount").SetValue(tradeCount.ToString(), true);

                // The advance runs only in pick-list mode, because pickRowsDetail is set only by
                // OnGetPickNo.
                if (switchFlag && pickRowsDetail != null)
                {
                    switchFlag = false;
                    // When the confirmed order was the last, the list is kept for review and the
                    // step returns to the pick list; otherwise the view is cleared and the next
                    // spec scan opens the next order.
                    if (countFlag == pickDetailCount)
                    {
                        pickLastOrder = true;
                        Q("#txt_error").SetValue("此分拣单最后一单完成", true);
                        Q("#control_list").SetValue(1, true);
                    }
                    else
                    {
                        Q("#txt_success").SetStyleAttr("color", "blue", true);
                        Q("#goods_list").ListViewClear();  // 清理商品列表
                        Q("#sales_trade_base_info").S("edit[field]").SetValue(string.Empty); // 清空基础信息
                        Q("#control_list").SetValue(3, true);
                    }
                }
            }
        }

        /// <summary>
        /// 清零待处理订单总数
        /// 点击清零按钮
        /// </summary>
        [Click("#btn_clear_zero")]
        void OnclickClearZero()
        {
            // Resets only the display counter; pick list progress is not touched.
            Q("#txt_tradecount").SetValue(0, true);
            tradeCount = 0;
        }

        /// <summary>
        /// Caches templates per template id and printer pair, so repeated prints during the session
        /// load each template once.
        /// </summary>
        private PrintTemplate GetDocByTemplate(int id, string printer)
        {
            string key = id + "__" + printer;
            if (templates.ContainsKey(key))
                return (PrintTemplate)templates[key];

            templates[key] = PrintTemplate.Load(id, printer, false);
            return (PrintTemplate)templates[key];
        }

        [Click("#btn_setting")]
        void OnClickSetting()
        {
            DoModal("LogisticsPrintSetting");
        }

        /// <summary>
        /// 强制打印发货单
        /// </summary>
        [Click("#btn_force_print")]
        void OnClickForcePrint()
        {
            if (stockoutId == 0)
            {
                Alert("请扫描订单", false, "仓储管理系统");
                return;
            }
            // status is 5 only after OnGetSrcOrderNo reported a cancelled order.
            if (status == 5)
            {
                ShowErrorMsg("单据已取消", false, 1, true);
                return;
            }

            DB.Exec("stockout_order_print_set", new Dictionary<string, object>() 
                {
                    /* ids, mask, sendbill, logistics, picklist */
                    {"ids", stockoutId},
                    {"mask", 2},
                    {"sendbill_status", 0},
                    {"logistics_status", 0},
                    {"picklist_status", 0}
                });
            OnPrint(2);
            Q("#edt_scan_no").SetValue(string.Empty, true)
                .SetState(ElementState.STATE_FOCUS, 0, true);
        }

        /// <summary>
        ///强制打印发货单 & 物流单
        /// </summary>
        [MouseClick("#btn_force_print_consign")]
        void OnMouseClickForcePrintConsign()
        {
            if (stockoutId == 0)
            {
                Alert("请扫描订单", false, "仓储管理系统");
                return;
            }
            if (status == 5)
            {
                ShowErrorMsg("单据已取消", false, 1, true);
                return;
            }

            DB.Exec("stockout_order_print_set", new Dictionary<string, object>() 
                {
                    /* ids, mask, sendbill, logistics, picklist */
                    {"ids", stockoutId},
                    {"mask", 1},
                    {"sendbill_status", 0},
                    {"logistics_status", 0},
                    {"picklist_status", 0}
                });
            OnPrint(1, true);
            Q("#edt_scan_no").SetValue(string.Empty, true)
                .SetState(ElementState.STATE_FOCUS, 0, true);
        }

        /// <summary>
        /// 强制打印物流单&物流单
        /// </summary>
        [MouseClick("#btn_force_print_logistics_and_consign")]
        void OnMouseClickForcePrintConsignAndLogistics()
        {
            if (stockoutId == 0)
            {
                Alert("请扫描订单", false, "仓储管理系统");
                return;
            }
            if (status == 5)
            {
                ShowErrorMsg("单据已取消", false, 1, true);
                return;
            }

            DB.Exec("stockout_order_print_set", new Dictionary<string, object>() 
                {
                    /* ids, mask, sendbill, logistics, picklist */
                    {"ids", stockoutId},
                    {"mask", 3},
                    {"sendbill_status", 0},
                    {"logistics_status", 0},
                    {"picklist_status", 0}
                });
            OnPrint(3, true);
            Q("#edt_scan_no").SetValue(string.Empty, true)
                .SetState(ElementState.STATE_FOCUS, 0, true);
        }

        /// <summary>
        /// 普通打印
        /// </summary>
        [Click("#btn_print")]
        void OnClickPrint()
        {
            if (stockoutId == 0)
            {
                Alert("请扫描订单", false, "仓储管理系统");
                return;
            }
            if (status == 5)
            {
                ShowErrorMsg("单据已取消", false, 1, true);
                return;
            }

            //打印发货单发货单、打印物流单
            OnPrint(3);
            Q("#edt_scan_no").SetValue(string.Empty, true)
                .SetState(ElementState.STATE_FOCUS, 0, true);
        }

        /// <summary>
        /// Dispatches by type: 3 prints both documents, otherwise the value is matched with the
        /// PrintType members, each gated by its switch unless isIgnore is set. The cart release for
        /// curPicklistNO runs after every call, even when nothing printed.
        /// </summary>
        void OnPrint(int type, bool isIgnore = false)
        {
            int shopId = Q("#zalnoza_ownerid").IntegerValue;
            if (type == 3)
            {
                if (enablePrintLogistics || isIgnore)
                    PrintStockouts(logisticsId, (int)Module.PrintType.LOGISTICS);
                if (enablePrintSendbill || isIgnore)
                    PrintDataUtils.ShopPrintSendbill(this, stockoutId, shopId, PrintStockouts);
            }
            else if (type == (int)Module.PrintType.LOGISTICS)
            {
                if (enablePrintLogistics || isIgnore)
                {
                    PrintStockouts(logisticsId, (int)Module.PrintType.LOGISTICS);
                }
            }
            else if (type == (int)Module.PrintType.CONSIGN)
            {
                if (enablePrintSendbill || isIgnore)
                    PrintDataUtils.ShopPrintSendbill(this, stockoutId, shopId, PrintStockouts);
            }
            DB.Exec("stockout_order_release_cart", curPicklistNO);
        }

        /// <summary>
        /// 订单打印接口-回调
        /// </summary>
        /// <param name="ownerIdOrlogisticsId">type为物流单时传入的是物流方式（stockout_order.logistics_id），type为发货单时传入的是货主（sys_shop.shop_id）</param>
        /// <param name="type">type=2为物流单；type=1为发货单</param>
        void PrintStockouts(int ownerIdOrlogisticsId, int type)
        {
            if (type == 2 && CloudPrint.IsCloudPrint(ownerIdOrlogisticsId))//代打印
            {
                ExternalPrintUtils.ModulePrintSalesOrder(this, new ModulePrintParams
                {
                    StockoutIds = new List<long>() { stockoutId },
                    LogisticsId = ownerIdOrlogisticsId,
                });
                return;
            }
            // 根据多业务需求判断是否使用PDF打印
            if (type == 2 && ExternalPrintUtils.IsUsePDFPrintLogistics(stockoutId))
            {
                PrintOrderCfg cfg = StockSalesPDFPrintSettingWindow.Get(this, ownerIdOrlogisticsId, true, true, false);
                if (cfg == null)
                    return;

                ExternalPrintUtils.ModulePDFPrint(this, new List<long>() { stockoutId }, cfg.printer, cfg.copies);
                return;
            }

            PrintOrderCfg target = StockSalesPrintSettingWindow.Get(this, type, ownerIdOrlogisticsId, true, true, false);
            if (target == null)
            {
                return;
            }
            try
            {
                //打印发货单，物流单
                PrintTemplate doc = GetDocByTemplate(target.template, target.printer);
                List<PrintData> printDataArr = PrintDataUtils.GetSalesTradePrintData(new List<long>() { stockoutId }, doc, new RefValue<int>(0), type);
                // The conditional binds before the concatenation, so the job is named "发货单" alone
                // or "物流单" followed by logisticsNo; only the first print data entry is printed.
                PrintTemplate.SimplePrint(doc, type == (int)Module.PrintSubType.CONSIGN ? "发货单" : "物流单" + logisticsNo, printDataArr[0].Order, printDataArr[0].Tables, target.copies);
                ExternalPrintUtils.InsertPrintLog(stockoutId, type, new LogSourceParams()
                {
                    window = this
                });
            }
            catch (DbException ex)
            {
                ShowErrorMsg(ex.ToString(), false, 1, false);
            }
        }

        /// <summary>
        /// Resolves a scanned employee number to a picker: no row means the person is not a picker,
        /// and an id of 0 or less means the number does not exist; on success the list and label
        /// show the picker.
        /// </summary>
        bool OnGetPicker(string pickerNo)
        {
            if (pickerNo == string.Empty)
            {
                ShowErrorMsg("拣货员不能为空", false, 3, true);
                return false;
            }
            else
            {
                Row info = DB.Row("hr_employee_picker_get", pickerNo);
                if (info != null)
                {
                    if (info["employee_id"].ToInteger() <= 0)
                    {
                        ShowErrorMsg("工号不存在", false, 3, true);
                        return false;
                    }
                    pickerId = info["employee_id"].ToInteger();
                    pickerEmployeeNo = info["employee_no"].ToString();
                    Q("#picker_list").SetValue(info["employee_id"], true);
                    Q("#edt_user_no_picker").SetValue("工号:" + info["employee_no"], true);
                }
                else
                {
                    ShowErrorMsg("该员工不为拣货员", false, 3, true);
                    return false;
                }
            }
            Q("#txt_error").SetValue(string.Empty, true);
            return true;
        }

        /// <summary>
        /// Shows a message, blue on success and red with the fail sound otherwise; type only
        /// matters on success, where the picker value (2) also switches the control list. The scan
        /// box is always cleared and refocused.
        /// </summary>
        void ShowErrorMsg(string msg, bool bSucceed, int type, bool bAlert = true)
        {
            Element txt_error = Q("#txt_error");
            txt_error.SetValue(msg, true);
            if (bSucceed)
            {
                txt_error.SetStyleAttr("color", "blue", true);
                if (type == (int)OperatorType.PICKER)
                {
                    Q("#control_list").SetValue(type, true);
                }
            }
            else
            {
                txt_error.SetStyleAttr("color", "red", true);
                PlayAudio("f");
            }
            Q("#edt_scan_no").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
        }

        [Click("#btn_input_scan_no")]
        void OnBtnInputScanNo()
        {
            // Whitespace-only input is trimmed to empty and ignored without a message.
            string scan_no = Q("#edt_scan_no").StringValue.Trim();
            Element controlList = Q("#control_list");
            Element scanNoElement = Q("#edt_scan_no");
            
            if (string.IsNullOrEmpty(scan_no))
            {
                return;
            }
            // The current step of the control list decides how the scanned text is read.
            switch (Q("#control_list").IntegerValue)
            {
                case (int)OperatorType.PICKER:
                    // stockoutId is cleared before the picker lookup, so a successful picker scan
                    // with registration on always clears the list and moves to the pick list step.
                    stockoutId = 0;
                    if (examineRegPicker > 0 && OnGetPicker(scan_no) && stockoutId == 0)//登记拣货单 未指定当前验货订单
                    {
                        examineJumpMethod(controlList, (int)OperatorType.PICKLIST_NO);
                        Q("#goods_list").ListViewClear();  // 清理商品列表
                        Q("#txt_scan_goodscount").SetValue(0, true);
                        tradeId = 0;
                        stockoutId = 0;
                    }
                    scanNoElement.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                    break;
                case (int)OperatorType.BARCODE:
                    Q("#txt_error").SetValue(string.Empty, true);
                    // examineJumpMethod runs only when the scan finished the order; incomplete
                    // scans stay on the barcode step.
                    if (OnGetScanNo(scan_no))
                    {
                        examineJumpMethod(controlList, 0);
                    }
                    scanNoElement.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                    break;
                case (int)OperatorType.PICKLIST_NO:
                    // Pick list progress is reset before the lookup, so even a rejected pick list
                    // clears the counters and curPicklistNO.
                    status = 0;
                    initAboutPickOrder();
                    if (OnGetPickNo(scan_no))// 1. 孤立模式扫描分拣单号 2.一体模式 该流程很重要
                    {
                        Q("#goods_list").ListViewClear();  // 清理商品列表
                        Q("#sales_trade_base_info").S("edit[field]").SetValue(string.Empty); // 清空基础信息
                        curSpecId = 0;
                        noCountFlag = 0;
                        // A new pick list starts with no hung orders, so ids hung in the previous
                        // list no longer reach the order lookup.
                        hangStockoutIds = new List<long>();
                        examineJumpMethod(Q("#control_list"), (int)OperatorType.BARCODE);
                    }
                    else
                    {
                        examineJumpMethod(Q("#control_list"), (int)OperatorType.PICKLIST_NO);
                    }
                    scanNoElement.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Linear search of serial scan entries by their scan_no string; each item must be a
        /// dictionary holding scan_no.
        /// </summary>
        private bool isRepeatSnCode(List<Object> arr, string scanNo)
        {
            foreach (Dictionary<string, object> item in arr)
            {
                if (scanNo.Equals(item["scan_no"].ToString()))
                {
                    return true;
                }
            }
            return false;
        }

        // 验货新的分拣单后初始化相关配置
        private void initAboutPickOrder()
        {
            pickRowsDetail = null;
            pickSrcOrderNos = null;
            pickDetailCount = 0;
            countFlag = 0;
            pickLastOrder = false;
            Q("#count_number").SetValue(string.Empty, true);
            Q("#txt_success").SetValue(string.Empty, true);

            boxcodeList = new List<string>();
            tmpBoxcode = string.Empty;
            curPicklistNO = string.Empty;
            if (pickId != 0) {
                pickId = 0; // 初始化分拣单 ID
            }
        }

        // 条件跳转 验货区
        private void examineJumpMethod(Element controlList, int jumpType = 0)
        {
            if (jumpType != 0)
            {
                controlList.SetValue(jumpType, true); // 焦点框扫描跳转
            }
            else {
                if (examineRegPicker > 0) // 登记拣货员
                {
                    if (pickLastOrder)
                    {
                        controlList.SetValue(1, true); // 现在的订单是最后一单
                    } else {
                        controlList.SetValue(3, true); // 现在的订单不是登记的分拣单中对应的最后一个订单
                    }
                }
                else // 不登记拣货员
                {
                    controlList.SetValue(pickLastOrder ? 1 : 3, true);
                    pickLastOrder = false;
                }
            }
        }

        // 获取分拣订单中对应订单数据
        private void OnGetAndShowData()
        {
            status = 0;
            Q("#txt_success").SetValue(string.Empty, true);
            string src_order_no = pickRowsDetail[countFlag]["src_order_no"].ToString();
            if (OnGetSrcOrderNo(src_order_no) && Q("#open_auto_print").BoolValue)
            {
                OnClickPrint();
            }
            Q("#count_number").SetValue("第" + countFlag + "单，共" + pickDetailCount + "单", true);
            // At the last order the step is 3 while inspection is needed, otherwise 1 when package
            // barcodes are off; all other cases fall through to step 3.
            if (countFlag == pickDetailCount)
            {
                if (notNeedInspection == false || isPackageBarcode == 0)
                {
                    examineJumpMethod(Q("#control_list"), notNeedInspection == false ? 3 : 1);
                    return;
                }
            }

            Q("#control_list").SetValue(3, true);
            return;
        }

        // 根据分拣单号获取订单数据集合
        bool OnGetPickNo(string pickNo)
        {
            Q("#txt_error").SetValue(string.Empty, true);
            if (pickNo == string.Empty)
            {
                ShowErrorMsg("输入不能为空", false, 1, true);
                return false;
            }
            curPicklistNO = pickNo;
            RowSet pickRows = DB.Rows("stockout_print_batch_detail_get", pickNo);
            if (pickRows == null || pickRows.Count == 0)
            {
                ShowErrorMsg("分拣单不存在", false, 1, true);
                return false;
            }
            if (pickRows.CurrentRow["owner_id"].ToInteger() == -1)
            {
                ShowErrorMsg("混合货主分拣单，请使用出库验货", false, 1, true);
                return false;
            }
            ownerId = pickRows.CurrentRow["owner_id"].ToInteger();
            int count = 0; // 已验货的订单数量
            int pickCount = 0; // 已发货的订单数量
            foreach (Row pickRow in pickRows)
            {
                // An order counts as examined when bit 0 of consign_status is set; with 10 orders
                // and 3 examined, countFlag ends at 3 and the first order opened shows as the 4th.
                if ((pickRow["consign_status"].ToInteger() & 1) > 0)
                {
                    count++;
                }
                if (pickRow["status"].ToInteger() == 95)
                {
                    pickCount++;
                }
                if ((pickRow["status"].ToInteger() & 4) > 0 || (pickRow["consign_status"].ToInteger() & 1) > 0)
                {
                    countFlag++;
                }
            }
            // countFlag ends as the number of examined orders found in the loop.
            countFlag = count;
            if (count == pickRows.Count)
            {
                ShowErrorMsg("分拣单内订单已全部验货", false, 1, true);
                return false;
            }
            if (pickCount == pickRows.Count)
            {
                ShowErrorMsg("分拣单内订单已全部发货", false, 1, true);
                return false;
            }
            pickRowsDetail = pickRows;
            pickDetailCount = pickRows.Count;
            pickId = pickRows.CurrentRow["pick_id"].ToInteger();
            return true;
        }

        /// <summary>
        /// Loads an order by source order number, binds its header, then applies the same checks as
        /// OncheckTrade with pick list wording; a cancelled order also sets status 5 to block
        /// printing.
        /// </summary>
        bool OnGetSrcOrderNo(string srcOrderNo)
        {
            Q("#txt_error").SetValue(string.Empty, true);
            Q("#txt_success").SetValue(string.Empty, true);
            if (srcOrderNo == string.Empty)
            {
                ShowErrorMsg("输入不能为空", false, 1, true);
                return false;
            }
            Row info = DB.Row("stockout_src_order_no_get", srcOrderNo);
            if (info == null)
            {
                ShowErrorMsg("此出库单不存在", false, 1, true);
                return false;
            }
            saveTradeInfo(info);
            // The logistics id is turned into a display name before binding so that the header
            // shows the name.
            info["logistics_name"] = Session.Transform("logistics_name", info["logistics_id"]);
            Q("#sales_trade_base_info").Bind(info);
            if (info["status"].ToInteger() == 5)
            {
                ShowErrorMsg("销售出库 订单: " + srcOrderNo + " 已经取消!", false, 1, false);
                status = 5;
                return false;
            }
            if (info["freeze_reason"].ToInteger() > 0)
            {
                Row reason = DB.Row("cfg_oper_reason_get_name", info["freeze_reason"].ToInteger());
                ShowErrorMsg("销售出库 订单: " + srcOrderNo + " 已经冻结! 冻结原因" + reason["title"].ToString() + " ", false, 1, false);
                return false;
            }
            if ((info["consign_status"].ToInteger() & 1) > 0)
            {
                // For an order already examined, every check quantity shown is set to 0 before the
                // message.
                Q("#goods_list").ForEach((Element tr) =>
                {
                    tr.Field("check_num").SetValue(0, true);
                }, "tr:not(.header)");
                ShowErrorMsg("销售出库 订单: " + srcOrderNo + " 已出库验货! 可手动选择下一单继续验货", false, 1, false);
                return false;
            }
            if (info["status"].ToInteger() > 55)
            {
                ShowErrorMsg("销售出库 订单: " + srcOrderNo + " 已发货! 可手动选择下一单继续验货", false, 1, false);
                return false;
            }
            int logisticsType = info["logistics_type"].ToInteger();
            if (logisticsType == 0)
            {
                ShowErrorMsg("销售出库 订单: " + srcOrderNo + " 物流类型未知 可手动选择下一单继续验货", false, 1, false);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shows a freshly loaded order: picks the picker to display, rebinds the goods list by
        /// stockoutId, marks rows that already match, locks every count editor, lists the order's
        /// specs in specIdArr and presets the current spec to 1.
        /// </summary>
        private void displayData(Row tradeInfo)
        {
            Q("#txt_success").SetValue(string.Empty, true);
            Q("#txt_error").SetValue(string.Empty, true);
            errorspecIdArr = new List<Object>();
            var pickerId = tradeInfo["picker_id"];
            // Picker order: the order's own picker first; with registration off, none; with
            // registration on, the picker scanned earlier, if any.
            if (pickerId.ToInteger() > 0)
            {
                Q("#picker_list").SetValue(tradeInfo["picker_id"], true);
                this.pickerId = pickerId.ToInteger();
                Row info = DB.Row("hr_employee_picker_get_by_id", pickerId);
                Q("#edt_user_no_picker").SetValue(info == null ? string.Empty : "工号:" + info["employee_no"], true);
            }
            else
            {
                if (examineRegPicker == 0)
                {
                    this.pickerId = tradeInfo["picker_id"].ToInteger();
                    Q("#picker_list").SetValue(0, true);
                    Q("#edt_user_no_picker").SetValue(string.Empty, true);
                }
                else if (this.pickerId > 0)
                {
                    Q("#picker_list").SetValue(this.pickerId, true);
                    Q("#edt_user_no_picker").SetValue("工号:" + this.pickerEmployeeNo, true);
                }
                else
                {
                    Q("#picker_list").SetValue(0, true);
                    Q("#edt_user_no_picker").SetValue(string.Empty, true);
                }
            }

            //货品列表
            Element goods_list = Q("#goods_list");
            goods_list.ListViewClear();
            goods_list.DbBind("stockout_order_detail_get", stockoutId);
            decimal goods_count = 0;
            decimal check_goods_count = 0;
            foreach (Element tr in goods_list.Children)
            {
                if (tr.Test(".header"))
                    continue;

                ImageService.SetElement(tr.Q("picture"), tr.GetData("img_url", string.Empty));
                // Totals cover all rows, including ones that need no examination, and are shown as
                // goods count and scanned count.
                goods_count += tr.Q("[field='num']").DecimalValue;
                check_goods_count += tr.Q("[field='check_num']").DecimalValue;
                if (tr.Q("[field='num']").DecimalValue == tr.Q("[field='check_num']").DecimalValue)
                {
                    tr.SetAttr("status", "pass", true);
                    tr.SetAttr("qualified", 1, true);
                }

                // 校验量默认不可修改
                tr.Q("[field='check_num']").SetState(ElementState.STATE_DISABLED, 0, true);

                // 设置订单中货品不需要验货的样式
                if (tr.GetData("is_not_need_examine", 0) > 0)
                {
                    tr.SetAttr("status", "not_need_examine", true).SetAttr("title", "不需要验货", true);
                }

                
                // 调换顺序，把已验数据见到最后
                if (tr.GetData("is_examined", 0) == 1) {
                    // Rows already examined are moved to the end of the list, so open rows come
                    // first.
                    goods_list.Insert(tr, goods_list.ChildrenCount);
                }

                // 记录订单中需要验货的货品
                int specId = tr.GetData("spec_id", 0);
                if (!specIdArr.Contains(specId))
                {
                    specIdArr.Add(specId);
                }
            }

            // 当前货品未验过时，校验量置为 1
            if (Q(string.Format("#goods_list>tr[data-spec_id={0}]", curSpecId)).GetData("is_examined", 0) == 0)
            {
                Q(string.Format("#goods_list>tr[data-spec_id={0}]", curSpecId)).Field("check_num").SetValue(1, true);
            }

            Q("#txt_goodscount").SetValue(goods_count.ToString(), true);
            Q("#txt_scan_goodscount").SetValue(check_goods_count.ToString(), true);
        }
    }
}
