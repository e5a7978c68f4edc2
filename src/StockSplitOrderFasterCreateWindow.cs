/*
 * Runs the fast-packing screen for one stockout order. The operator loads an order, either sales
 * or one of the other order types, then scans goods or box codes into a detail list. Each detail
 * row holds the counts num, check_num, scan_num, have_pack_num and not_have_pack_num, and the
 * scanned amounts are packed into boxes through DB procedures and listed in #stock_pack_list.
 * Window fields such as stockoutId, logisticsId, ownerId and boxcodeIdList carry the loaded order
 * from one handler to the next, and OnClickBtnReset runs before each load. After packing,
 * UpdateHavePackNum moves check_num into have_pack_num and resetScanNumOnStockoutOrderDetail
 * zeroes scan_num; inspection (OnConfirmStockOut) can then follow and trigger printing. Settings
 * come from the local (LDB) and shared (DB) config, and a scale callback, WAV prompts and optional
 * video recording run around this flow.
 */
using System;
using System.Collections.Generic;

using Htmlayout;
using RaldeRix.Model;
using CommonUtil;
using RaldeRix.Service;
using RaldeRix.Service.ServiceNode;

namespace RaldeRix.Control
{
    /// <summary>
    /// The window hosts the HTML view named in the attribute. Its state covers one loaded stockout
    /// at a time, and every handler reads or writes the fields declared below rather than passing
    /// order data between calls.
    /// </summary>
    [Window(View = "stock_out/stockout_sales/stockout_split_order_faster_create.html", Title = "快捷装箱",
     Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP,
     Width = 1024, Height = 768)]
    public class StockSplitOrderFasterCreateWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Holds three clips keyed 'n', 's' and 'f', loaded by LoadVoice. It is set to null when
        /// loading or playing fails, and PlayAudio and ShowMsg check for null, so sound then stays
        /// off for the rest of the window's life.
        /// </summary>
        private CommonUtil.WaveOut audio = new WaveOut();
        /// <summary>
        /// Caches print templates under the key "id__printer", filled lazily by GetDocByTemplate.
        /// InitParam creates it and UnLoad drops it.
        /// </summary>
        private Dictionary<string, object> templates;
        /// <summary>
        /// A special barcode that, when scanned into the goods box, runs OnClickBtnPack instead of
        /// a goods lookup. LoadConfig reads it only when the stockout_open_remote_picking setting
        /// is above zero.
        /// </summary>
        private string pickEnsurePack = string.Empty;
        /// <summary>
        /// Assigned only here, so WeightChanged copies every changed scale reading into the
        /// package_weight field.
        /// </summary>
        private bool autoReadEscale = true;
        /// <summary>
        /// Read from the shared config. When true, GetSelectedOrders treats boxes as compatible if
        /// their carriers share the same logistics_type and bill_type pair, rather than requiring
        /// the same carrier id.
        /// </summary>
        private bool allowSameLogisticsType;
        /// <summary>
        /// Set by saveTradeInfo from the loaded row. The owner limits which carriers
        /// OnCommandChgLogistics accepts, and the owner and warehouse together select the
        /// weight-alarm settings in OnClickBtnPack.
        /// </summary>
        private int ownerId;
        private int warehouseId;
        /// <summary>
        /// Set to 1 for sales orders, or to the row's src_order_type for the other types. It is
        /// passed to the pack logistics print paths.
        /// </summary>
        private int stockoutType;
        /// <summary>
        /// The most recently opened error list window; OnUnload closes it.
        /// </summary>
        private Window errorWin;
        /// <summary>
        /// The order-level logistics number taken from the loaded row. JudgeStockoutLogisticsNo
        /// checks it, and it is appended to the logistics print job name.
        /// </summary>
        string logisticNo;
        int logisticsId;
        /// <summary>
        /// Zero means no order is loaded; most handlers refuse to act while it is zero (some test
        /// for &lt;= 0). saveTradeInfo sets it and OnClickBtnReset clears it.
        /// </summary>
        private long stockoutId;
        /// <summary>
        /// The selected order type, 1 to 5. Type 1 uses the sales procedures and prints; 2 to 5 use
        /// the generic stockout ones. LoadConfig turns a stored value of 0 or below into 1.
        /// </summary>
        private int srcOrderType;
        /// <summary>
        /// The spec scanned last. When a scan hits a different spec, the checked highlight moves to
        /// that row.
        /// </summary>
        int curSpecId = 0;
        bool openVoicePrompt;		/// 是否开启声音提示
        bool alertWindowMsg;		/// 是否弹窗提示
        private bool autoPrintPack;
        private bool autoPrintConsign;
        private bool autoPrintLogistics;
        private bool autoPrintStockout;
        private bool autoGetLogistics;
        /// <summary>
        /// Besides being saved, it toggles the nopickerror attribute on body, which the view uses
        /// for the pick-error controls.
        /// </summary>
        bool pickError;
        /// <summary>
        /// Combined with the #one_box_by_faster_scan or #much_box_by_faster_scan state, this makes
        /// a single scan count a whole unit_ratio box, or every whole box still open, instead of
        /// one piece.
        /// </summary>
        bool UseFasterScan;
        private bool autoExamine;			/// 全部装箱后自动验货
        private bool autoWeight;			/// 启用电子称
        private bool notShowLogisticsNo;
        private bool notShowLogisticsId;
        private bool notShowWeight;
        private bool showPicker;
        private bool showBuyerMessage;
        private bool showCustomRemark;
        private bool autoUseMasterLogisticsNo;
        private bool copyLogisticsNo;
        /// <summary>
        /// Set by calculatePackNum: true when every line's check_num equals its num at the
        /// moment a box is packed. Reset clears it. Inspection is refused while it is false.
        /// </summary>
        private bool lastPack;	                //是否为最后一箱
        /// <summary>
        /// The last scale value after division by 1000. Repeated callbacks with the same reading do
        /// not rewrite the weight field.
        /// </summary>
        decimal lastWeight;

        /// <summary>
        /// Reset at the start of every scan and set when a box code is accepted. The failure paths
        /// use it to remove the box-code id that was just appended to boxcodeIdList.
        /// </summary>
        bool isBoxcode = false;					///是否为箱码

        /// <summary>
        /// Computed once in LoadVideo from isRecordVideo (shared config) and bOpenVideo (local
        /// setting plus user right). Toggling #open_video later changes bOpenVideo and the saved
        /// setting, but not this flag, until the window loads again.
        /// </summary>
        private bool openFastPackageVideoRecord; //快捷装箱录像开关
        private bool bOpenVideo;
        private bool isRecordVideo;
        /// <summary>
        /// Shared setting that gates AllowEditStockoutOrderDetailNum; when false, scanned rows
        /// never have their is_disabled data changed.
        /// </summary>
        private bool isModifyGoodsNumAfterScanGoods;

        /// <summary>
        /// Handle of the interval started after inspection to end recording. BeginRecordVideo,
        /// EndRecordVideo and OnWindowClosing clear it.
        /// </summary>
        private int timeId;
        /// <summary>
        /// The period handed to Window.SetInterval for ending the recording, read from shared
        /// config with a default of 60000.
        /// </summary>
        private int AUTO_CLOSE_VIDEO_TIME;
        /// <summary>
        /// Only the value 0 is tested in OnClickBtnBarcode, where it blocks scanning a box-code id
        /// already in boxcodeIdList. Any other value lets the scan through.
        /// </summary>
        private int isBoxcodeAllowRepeat = 0; //箱码允许重复配置 0, 1允许重复使用  2 重复使用提示确认
        /// <summary>
        /// Ids of the box codes accepted since the last reset. OnConfirmStockOut joins them with
        /// commas into the inspection text.
        /// </summary>
        List<int> boxcodeIdList = new List<int>(); ///不允许重复使用一个箱码 

        IVideo video;
        /// <summary>
        /// Read from Cache.Config in LoadVideo. Value 0 shows the .spv elements and previews into
        /// #dv; value 1 shows the .hik elements and previews into the PlaybackVideoWindow widget.
        /// </summary>
        private int videoRecordPlan; //视频录像方案
        Element previewArea;

        /// <summary>
        /// The order of these calls matters: InitParam creates the template cache and box-code
        /// list, and LoadConfig must run before LoadVideo because LoadVideo reads isRecordVideo and
        /// bOpenVideo, which LoadConfig sets.
        /// </summary>
        protected override void OnLoad()
        {
            InitParam();

            LoadConfig();
            LoadVoice();
            LoadVideo();
            // Starts the window with the src_order_no element in the checked state.
            Q("[field='src_order_no']").SetState(0, ElementState.STATE_CHECKED, true);

            // 打开电子秤
            if (!ElectronicScale.Advise(Hwnd(true), WeightChanged))
            {
                ShowMsg("电子称连接失败", true);
            }
            else
            {
                ShowMsg("电子称连接成功", true);
            }
        }

        /// <summary>
        /// Ends the error list window with result 1 so it does not stay open after this window
        /// unloads.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        /// <summary>
        /// 加载视频录像插件配置参数
        /// </summary>
        private void LoadVideo()
        {
            // Recording needs both the shared switch and the local switch with its right. When it
            // is off, the video panel is hidden and video stays null, so BeginRecordVideo and
            // EndRecordVideo do nothing with it.
            openFastPackageVideoRecord = isRecordVideo && bOpenVideo;
            if (!openFastPackageVideoRecord)
            {
                Q("#video_show").SetStyleAttr("display", "none");
            }
            else
            {
                video = CommonUtil.VideoUtils.GetVideoInstance(this);
                // A plan value other than 0 or 1 leaves previewArea null and the .hik/.spv display
                // untouched.
                videoRecordPlan = Cache.Config.Get("video_record_plan", 0);
                if (videoRecordPlan == 0)
                {
                    S(".hik").SetStyleAttr("display", "none");
                    S(".spv").SetStyleAttr("display", "block");
                    previewArea = Q("#dv");
                }
                else if (videoRecordPlan == 1)
                {
                    S(".hik").SetStyleAttr("display", "block");
                    S(".spv").SetStyleAttr("display", "none");
                    previewArea = Q("widget[wnd_class=PlaybackVideoWindow]");
                }
            }
        }

        public void BeginRecordVideo()
        {
            // Called after each order loads. Clearing timeId first stops an auto-close interval
            // left from the previous order from ending this new recording. The recording is tagged
            // with orderType 5 and the current stockoutId, and previews at 150 by 100.
            if (openFastPackageVideoRecord)
            {
                if (video == null) return;
                Window.ClearTimer(timeId);
                video.RecordAndPreviewVideo(new VideoParam() { orderType = 5, orderId = stockoutId },
                        new PreviewVideoParam() { previewElement = previewArea, width = 150, height = 100 });
            }
        }

        /// <summary>
        /// Runs from the interval set in OnConfirmStockOut. Clearing the timer stops the interval
        /// from firing again after the recording is closed.
        /// </summary>
        public void EndRecordVideo()
        {
            if (video != null)
            {
                video.CloseRecordVideo();
            }
            Window.ClearTimer(timeId);
        }



        /// <summary>
        /// Gives the template cache and box-code list fresh instances before any handler uses them.
        /// </summary>
        void InitParam()
        {
            templates = new Dictionary<string, object>();
            boxcodeIdList = new List<int>();
        }

        /// <summary>
        /// 电子称称重回调函数
        /// </summary>
        /// <param name="weight">称重重量</param>
        void WeightChanged(int weight)
        {
            // The scale reports an integer that is divided by 1000 and written through
            // ToString(3). For example, a reading of 1250 becomes 1.25; a second callback with
            // 1250 changes nothing because lastWeight already equals 1.25.
            long now = Environment.TickCount;
            decimal val = weight.ToDecimal() / 1000;
            if (lastWeight != val && autoReadEscale)
            {
                lastWeight = val;
                Q("[field='package_weight']").SetValue(val.ToString(3));
            }
        }

        /**
		 * 监听点击数据
		 */
        [Click("[lp_key]")]
        void OnClickTarget(Element e)
        {
            // Each case reads its checkbox into a field. The display toggles only set or remove a
            // body attribute that the view's styles key on; the other cases write the new value to
            // the local config so LoadConfig restores it next time.
            switch (e.Attr("lp_key"))
            {
                // 监听物流单号
                case "stockout_split_order_faster_create_logistics_no":
                    // The "not show" options add the no* attribute when checked, the opposite
                    // sense to the "show" options below, which add it when unchecked.
                    notShowLogisticsNo = Q("#open_not_show_logistics_no").BoolValue;
                    if (!notShowLogisticsNo) Q("body").RemoveAttr("nologisticsno");
                    else Q("body").SetAttr("nologisticsno", true);
                    break;
                // 监听物流公司
                case "stockout_split_order_faster_create_logistics_id":
                    notShowLogisticsId = Q("#open_not_show_logistics_id").BoolValue;
                    if (!notShowLogisticsId) Q("body").RemoveAttr("nologisticsid");
                    else Q("body").SetAttr("nologisticsid", true);
                    break;
                // 监听重量
                case "stockout_split_order_faster_create_weight":
                    notShowWeight = Q("#open_not_show_weight").BoolValue;
                    if (!notShowWeight) Q("body").RemoveAttr("noweight");
                    else Q("body").SetAttr("noweight", true);
                    break;
                // 监听拣货员
                case "stockout_split_order_faster_create_picker":
                    // For show-type options, the attribute is removed when the box is checked and
                    // added when it is cleared, matching how LoadConfig sets them on load.
                    showPicker = Q("#open_show_picker").BoolValue;
                    if (showPicker) Q("body").RemoveAttr("nopicker");
                    else Q("body").SetAttr("nopicker", true);
                    break;
                // 监听买家留言
                case "stockout_split_order_faster_create_buyer_message":
                    showBuyerMessage = Q("#open_show_buyer_message").BoolValue;
                    if (showBuyerMessage) Q("body").RemoveAttr("nobuyermessage");
                    else Q("body").SetAttr("nobuyermessage", true);
                    break;
                //监听卖家自定义备注
                case "stockout_split_order_faster_create_custom_remark":
                    showCustomRemark = Q("#open_show_custom_remark").BoolValue;
                    if (showCustomRemark) Q("body").RemoveAttr("nocustomremark");
                    else Q("body").SetAttr("nocustomremark", true);
                    break;
                // 监听快速扫描
                case "stockout_split_order_faster_create_faster_scan":
                    // Read back by OnClickBtnBarcode together with the one-box or many-box radio
                    // state.
                    UseFasterScan = Q("#use_faster_scan").BoolValue;
                    LDB.Cfg.Set("stockout_split_order_faster_create_faster_scan", UseFasterScan);
                    break;
                // 监听开关 语音提示
                case "stockout_split_order_faster_create_audio":
                    openVoicePrompt = Q("#open_voice_prompt").BoolValue;
                    LDB.Cfg["stockout_split_order_faster_create_audio"] = openVoicePrompt;
                    break;
                // 监听开关 弹窗提示
                case "stockout_split_order_faster_create_msgbox":
                    alertWindowMsg = Q("#open_scan_winmsg").BoolValue;
                    LDB.Cfg.Set("stockout_split_order_faster_create_msgbox", alertWindowMsg);
                    break;
                // 启用电子秤称重
                case "stockout_split_order_faster_create_auto_weight":
                    autoWeight = Q("#auto_weight").BoolValue;
                    LDB.Cfg.Set("stockout_split_order_faster_create_auto_weight", autoWeight);
                    break;
                // When on, PackMuchBox and OnClickBtnPack give new boxes the order's logistics
                // number instead of requesting or leaving one. It also disables the per-box
                // waybill request in PackMuchBox.
                case "stockout_split_order_faster_create_use_master_logistics":
                    autoUseMasterLogisticsNo = Q("#auto_use_master_logistics_no").BoolValue;
                    LDB.Cfg.Set("stockout_split_order_faster_create_use_master_logistics", autoUseMasterLogisticsNo);
                    break;
                // Passed as 1 or 0 to stockout_split_pack_order_copy_by_num when boxes are copied.
                case "stockout_split_order_faster_create_copy_logistics":
                    copyLogisticsNo = Q("#auto_copy_logistics_no").BoolValue;
                    LDB.Cfg.Set("stockout_split_order_faster_create_copy_logistics", copyLogisticsNo);
                    break;
                // 全部装箱后自动验货
                case "stockout_split_order_faster_create_auto_examine":
                    // When on, a pack that leaves every row's check_num equal to num goes straight
                    // on to OnConfirmStockOut.
                    autoExamine = Q("#auto_examine").BoolValue;
                    LDB.Cfg.Set("stockout_split_order_faster_create_auto_examine", autoExamine);
                    break;
                // 保存装箱后自动打印装箱单开关
                case "stockout_split_order_faster_create_print_pack":
                    autoPrintPack = Q("#auto_print_pack").BoolValue;
                    LDB.Cfg["stockout_split_order_faster_create_print_pack"] = autoPrintPack;
                    break;
                // 全部装箱后自动打印发货单开关
                case "stockout_split_order_faster_create_print_consign":
                    autoPrintConsign = Q("#auto_print_consign").BoolValue;
                    LDB.Cfg["stockout_split_order_faster_create_print_consign"] = autoPrintConsign;
                    break;
                // 全部装箱后自动打印物流单开关
                case "stockout_split_order_faster_create_print_logistics":
                    autoPrintLogistics = Q("#auto_print_logistics").BoolValue;
                    LDB.Cfg["stockout_split_order_faster_create_print_logistics"] = autoPrintLogistics;
                    break;
                // 全部装箱后自动打印出库单开关
                case "stockout_split_order_faster_create_print_stockout":
                    autoPrintStockout = Q("#auto_print_stockout").BoolValue;
                    LDB.Cfg["stockout_split_order_faster_create_print_stockout"] = autoPrintStockout;
                    break;
                // 装箱后自动获取物流单号开关
                case "stockout_split_order_after_auto_get_logistics":
                    // Used by OnClickBtnPack and PackMuchBox to request a waybill number per new
                    // box when the master number is not being reused.
                    autoGetLogistics = Q("#auto_get_logistics_no").BoolValue;
                    LDB.Cfg["stockout_split_order_after_auto_get_logistics"] = autoGetLogistics;
                    break;
                //拣货出错登记开关
                case "stockout_split_order_faster_create_pick_error":
                    pickError = Q("#register_pick_error").BoolValue;
                    LDB.Cfg["stockout_split_order_faster_create_pick_error"] = pickError;
                    if (pickError)
                    {
                        Q("body").RemoveAttr("nopickerror");
                    }
                    else
                    {
                        Q("body").SetAttr("nopickerror", true);
                    }
                    break;
                // 录像开启是否弹出窗口
                case "stockout_split_order_faster_open_video":
                    // Only the field and the saved value change here; openFastPackageVideoRecord
                    // was already computed in LoadVideo.
                    bOpenVideo = Q("#open_video").BoolValue;
                    LDB.Cfg["stockout_split_order_faster_open_video"] = bOpenVideo;
                    break;
            }
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        private void LoadConfig()
        {
            // LDB.Cfg holds per-workstation settings with false or 0 defaults, while DB.Cfg and
            // Cache hold shared settings and rights. This method must run before LoadVideo and
            // UpdateUIByOrderType, which use what it reads.
            openVoicePrompt = LDB.Cfg.Get("stockout_split_order_faster_create_audio", false);
            alertWindowMsg = LDB.Cfg.Get("stockout_split_order_faster_create_msgbox", false);
            notShowLogisticsNo = LDB.Cfg.Get("stockout_split_order_faster_create_logistics_no", false);
            notShowLogisticsId = LDB.Cfg.Get("stockout_split_order_faster_create_logistics_id", false);
            notShowWeight = LDB.Cfg.Get("stockout_split_order_faster_create_weight", false);
            showPicker = LDB.Cfg.Get("stockout_split_order_faster_create_picker", false);
            showBuyerMessage = LDB.Cfg.Get("stockout_split_order_faster_create_buyer_message", false);
            showCustomRemark = LDB.Cfg.Get("stockout_split_order_faster_create_custom_remark", false);
            UseFasterScan = LDB.Cfg.Get("stockout_split_order_faster_create_faster_scan", false);
            autoPrintPack = LDB.Cfg.Get("stockout_split_order_faster_create_print_pack", false);
            autoPrintConsign = LDB.Cfg.Get("stockout_split_order_faster_create_print_consign", false);
            autoPrintLogistics = LDB.Cfg.Get("stockout_split_order_faster_create_print_logistics", false);
            autoPrintStockout = LDB.Cfg.Get("stockout_split_order_faster_create_print_stockout", false);
            autoWeight = LDB.Cfg.Get("stockout_split_order_faster_create_auto_weight", false);
            autoExamine = LDB.Cfg.Get("stockout_split_order_faster_create_auto_examine", false);
            autoUseMasterLogisticsNo = LDB.Cfg.Get("stockout_split_order_faster_create_use_master_logistics", false);
            copyLogisticsNo = LDB.Cfg.Get("stockout_split_order_faster_create_copy_logistics", false);
            srcOrderType = LDB.Cfg.Get("faster_split_stockout_order_type", 0);
            autoGetLogistics = LDB.Cfg.Get("stockout_split_order_after_auto_get_logistics", false);
            allowSameLogisticsType = DB.Cfg.Get("stock_print_allow_same_logistics_type", false);
            pickError = LDB.Cfg.Get("stockout_split_order_faster_create_pick_error", false);

            isRecordVideo = DB.Cfg.Get("sys_video_ext_open_in_faster_pack", false);
            // Local opt-in is not enough; the user also needs the matching right.
            bOpenVideo = LDB.Cfg.Get("stockout_split_order_faster_open_video", false) && Cache.CheckRight("stockout_split_order_faster_open_video");
            isModifyGoodsNumAfterScanGoods = DB.Cfg.Get("pack_allow_modify_goods_num_after_scan", false);
            isBoxcodeAllowRepeat = DB.Cfg.Get("boxcode_allow_repeat", 0);
            AUTO_CLOSE_VIDEO_TIME = DB.Cfg.Get("auto_close_video_time", 60000);

            // A stored type of 0 or below falls back to 1 (sales). The select is set before
            // UpdateUIByOrderType, because that method reads the select rather than the field.
            srcOrderType = srcOrderType > 0 ? srcOrderType : 1;
            Q("#stockout_order_type").SetValue(srcOrderType);
            UpdateUIByOrderType();
            // The special pack barcode is loaded only when remote picking is enabled; otherwise it
            // stays empty.
            if (DB.Cfg.Get("stockout_open_remote_picking", 0) > 0)
            {
                pickEnsurePack = DB.Cfg.Get("stockout_pick_ensure_pack", string.Empty);
            }

            int faster_scan_for_box = LDB.Cfg.Get("faster_scan_for_box", 0);
            // Restores the saved radio choice by checking the radio whose value matches the stored
            // integer.
            Q(string.Format("[name='faster_scan_for_box'][value={0}]", faster_scan_for_box)).SetState(ElementState.STATE_CHECKED, 0, true);

            // Applies the saved display toggles as body attributes, using the same inverted sense
            // for the "not show" and "show" options as OnClickTarget.
            if (notShowLogisticsNo) Q("body").SetAttr("nologisticsno", "true");
            if (notShowLogisticsId) Q("body").SetAttr("nologisticsid", "true");
            if (notShowWeight) Q("body").SetAttr("noweight", "true");
            if (!showPicker) Q("body").SetAttr("nopicker", "true");
            if (!showBuyerMessage) Q("body").SetAttr("nobuyermessage", "true");
            if (!showCustomRemark) Q("body").SetAttr("nocustomremark", "true");
            if (!pickError) Q("body").SetAttr("nopickerror", "true");
        }

        /// <summary>
        /// 配置: 快捷装箱扫描箱码是否默认展开
        /// </summary>
        [Click("[name='faster_scan_for_box']")]
        void OnClickRadioSelect(Element e)
        {
            // Saves the clicked radio's value as an integer so LoadConfig can re-check it later.
            LDB.Cfg["faster_scan_for_box"] = e.Attr("value").ToInteger();
        }

        /**
		 * 窗体关闭
		 */
        protected override bool OnWindowClosing()
        {
            // OnCheckStockNum is true when every row's check_num equals num, including when the
            // list is empty. Only an unfinished order asks before closing, and returning false
            // keeps the window open.
            if (!OnCheckStockNum() && !Confirm("存在未扫描装箱的货品，是否退出页面？"))
            {
                return false;
            }
            if (video != null)
            {
                // Stops recording and preview and cancels any pending auto-close interval before
                // the dialog ends with result 1.
                video.CloseRecordAndPreviewVideo();
            }
            Window.ClearTimer(timeId);
            EndDialog(1);
            return true;
        }

        /// <summary>
        /// 释放对象
        /// </summary>
        void UnLoad()
        {
            // Closes the player and drops the references; later PlayAudio calls then skip sound
            // because audio is null.
            if (audio != null)
            {
                audio.Close();
            }
            audio = null;
            templates = null;
        }

        /// <summary>
        /// 装载语音
        /// </summary>
        void LoadVoice()
        {
            try
            {
                // The keys match the names PlayAudio is given: 'n' for ordinary row feedback, 's'
                // for success and 'f' for failure messages.
                audio.Load('n', "/wav/normal.wav");
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Open();
            }
            catch (Exception ex)
            {
                // A load failure turns sound off for the window rather than stopping it from
                // opening.
                audio = null;
                Alert("打开WAV文件失败，请检查声卡驱动");
            }
        }

        /// <summary>
        /// 修改装箱单自定义编码
        /// </summary>
        /// <param name="element"></param>
        [EditValueChanged("#stock_pack_list [field='pack_custom_no']")]
        void OnEditChangePackCustomNo(Element element)
        {
            // Marks only the edited row with is_changed, which is the selector
            // OnClickSaveModifyPack collects from. Unselecting all first leaves just this row
            // checked.
            Element thisElement = element.SelectParent("tr");
            Q("#stock_pack_list").Xcall("unselect_all");
            thisElement.SetAttr("is_changed", 1).SetState(ElementState.STATE_CHECKED, 0, true);
            Q("#txt_result").SetValue(string.Empty);
        }

        /// <summary>
        /// 修改装箱单物流单号
        /// </summary>
        /// <param name="element"></param>
        [EditValueChanged("#stock_pack_list [field='logistics_no']")]
        void OnEditChangeLogisticsNo(Element element)
        {
            // Logistics-number and remark edits share the same marking, so all three editable pack
            // columns are saved together.
            OnEditChangePackCustomNo(element);
        }

        /// <summary>
        /// 修改装箱单备注
        /// </summary>
        /// <param name="element"></param>
        [EditValueChanged("#stock_pack_list [field='remark']")]
        void OnEditChangeremark(Element element)
        {
            OnEditChangePackCustomNo(element);
        }

        /// <summary>
        /// 选择出库单
        /// </summary>
        [Click("#btn_select_order")]
        void OnClickSelectOrder()
        {
            // A type value of 0 means nothing is chosen. Sales orders are picked in a sales
            // selection window filtered on status 55 and locked; types 2 to 5 use the generic
            // window with the type, lock and status "55".
            int orderType = Q("#stockout_order_type").IntegerValue;

            if (!orderType.ToBool())
            {
                Alert("请选择出库单据类型");
                return;
            }

            Dictionary<string, object> parameter = new Dictionary<string, object>();
            switch (orderType)
            {
                case 1:
                    // The window writes the picked number back into the shared parameter
                    // dictionary under orderNo; it is copied into the scan box and then loaded by
                    // OnBtnInputScanNo.
                    parameter = new Dictionary<string, object>() { { "status", new List<int>() { 55 } }, { "lock", 1 } };
                    //销售单默认只显示已审核的销售单
                    if (DoModal<StockOutSalesOrderSelectWindow, Dictionary<string, object>>(null, parameter) != 1)
                    {
                        return;
                    }
                    Q("#edt_scan_no").SetValue(parameter["orderNo"].ToString());
                    break;
                case 2:
                case 3:
                case 4:
                case 5:
                    parameter = new Dictionary<string, object>() { { "type", orderType }, { "lock", 1 }, { "status", "55" } };
                    if (DoModal<StockOutOrderSelectWindow, Dictionary<string, object>>(null, parameter) != 1)
                    {
                        return;
                    }
                    // Other types return the picked number under stockoutNo.
                    Q("#edt_scan_no").SetValue(parameter["stockoutNo"].ToString());
                    break;
            }
            OnBtnInputScanNo();
        }

        /// <summary>
        /// 输入出库单号按下回车键
        /// </summary>
        [Click("#btn_input_scan_no")]
        void OnBtnInputScanNo()
        {
            // The confirmation appears only when the current order is unfinished and already has
            // boxes; an unfinished order with no boxes is replaced silently.
            if (!OnCheckStockNum())
            {
                if (Q("#stock_pack_list").AllRowsId().Count > 0 && !Confirm("当前单据装箱未完成，确定载入新的单据吗？"))
                {
                    return;
                }
            }

            string orderNo = Q("#edt_scan_no").StringValue.Trim();
            if (string.IsNullOrEmpty(orderNo)) return;

            // On success, focus moves to the barcode box and both weights and the result line are
            // zeroed or cleared for the new order; on failure, focus returns to the order box.
            if (OnGetTradeNo(orderNo))
            {
                Q("#txt_record").SetValue(orderNo);
                Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0, true);
                Q("[field='estimate_weight']").SetValue((int)0);
                Q("[field='package_weight']").SetValue((int)0);
                Q("#txt_result").SetValue(string.Empty);
            }
            else
            {
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
            }
            // The order box is emptied in both cases so the next scan starts clean.
            Q("#edt_scan_no").SetValue(string.Empty);
        }

        /// <summary>
        /// Fills the header from the loaded row, binds the detail rows for stockoutId, colours rows
        /// that are already fully checked, and derives the pack count. Keys other than
        /// src_order_no, logistics_no and logistics_id are optional and fall back to empty or 0.
        /// </summary>
        void displayData(Row tradeInfo)
        {
            if (tradeInfo == null) return;

            Q("#txt_record").SetValue(tradeInfo["src_order_no"].ToString());
            Q("[field='logistics_no']").SetValue(tradeInfo["logistics_no"].ToString());
            Q("[field='logistics_id']").SetValue(tradeInfo["logistics_id"].ToString());
            Q("[field='buyer_nick']").SetValue(tradeInfo.ContainsKey("buyer_nick") ? tradeInfo["buyer_nick"].ToString() : string.Empty);
            Q("[field='picker_id']").SetValue(tradeInfo.ContainsKey("picker_id") ? tradeInfo["picker_id"].ToInteger() : 0);
            Q("[field='buyer_message']").SetValue(tradeInfo.ContainsKey("buyer_message") ? tradeInfo["buyer_message"].ToString() : string.Empty);
            Q("[field='custom_remark']").SetValue(tradeInfo.ContainsKey("cs_remark") ? tradeInfo["cs_remark"].ToString() : string.Empty);
            Element stockoutOrderDetail = Q("#stockout_order_detail_list");
            // Clearing before DbBind keeps rows from a previous order out of the list.
            stockoutOrderDetail.ListViewClear();
            stockoutOrderDetail.DbBind("stockout_order_detail_get3", stockoutId);
            decimal txtGoodsCount = 0;
            decimal txtScanGoodsCount = 0;
            int txtPackCount = 0;
            foreach (Element ele in stockoutOrderDetail.Rows())
            {
                ImageService.SetElement(ele.Q("picture"), ele.GetData("img_url", string.Empty));
                txtGoodsCount += ele.Q("[field='num']").DecimalValue;
                txtScanGoodsCount += ele.Q("[field='check_num']").DecimalValue;
                // A row whose num equals check_num is drawn green and bold and gets qualified=1,
                // the same marking OnRefreshBgColor applies.
                if (ele.Q("[field='num']").DecimalValue == ele.Q("[field='check_num']").DecimalValue)
                {
                    ele.SetStyleAttr("color", "green").SetStyleAttr("font-weight", "bold");
                    ele.SetAttr("qualified", 1);
                }
                // This runs after the green check, so a row that needs no inspection shows purple
                // even when it is complete.
                if (ele.GetData("is_not_need_examine", 0) > 0)
                {
                    //#C513F0紫色
                    ele.SetStyleAttr("color", "#C513F0").SetAttr("title", "不需要验货");
                }

                // The totals are rewritten on every pass, so after the last row they hold the sums
                // over all rows.
                Q("#txt_goodscount").SetValue(txtGoodsCount.ToString());
                Q("#txt_scan_goodscount").SetValue(txtScanGoodsCount.ToString());
                // Rows with a zero unit_ratio are skipped, which avoids dividing by zero.
                // Otherwise whole units are counted with integer division: num 25 with unit_ratio
                // 10 adds 2.
                if (ele.Attr("data-unit_ratio").ToInteger() != 0)
                {
                    txtPackCount = ele.Attr("data-num").ToInteger() / ele.Attr("data-unit_ratio").ToInteger() + txtPackCount;
                }
            }

            // The stockout's wholesale box count is added on top of the per-row units; for example
            // 2 units plus box_num 3 shows 5.
            Row wholesaleBoxs = DB.Row("stockout_wholesale_box_count", stockoutId);
            int boxNum = wholesaleBoxs["box_num"].ToInteger();
            Q("#txt_packcount").SetValue(txtPackCount + boxNum);
        }


        /// <summary>
        /// 保存装箱数至出库单
        /// </summary>
        [Click("#btn_save_packnum")]
        void OnClickSavePackNum()
        {
            // Warns first if any box already has a printed logistics label, since changing the
            // count affects those labels, and then writes the displayed count with flag 1.
            // OnGetTradeNo writes the same procedure with flag 0.
            if (stockoutId == 0)
            {
                Alert("未扫描出库单");
                return;
            }
            Row checkRow = DB.Row("stockout_split_pack_order_have_print_logistics", stockoutId);
            bool haveLogistics = checkRow["count"].ToInteger() > 0;
            if (haveLogistics && !Confirm("存在已打印物流单的箱子，更改箱数后请重新打印"))
            {
                return;
            }
            DB.Exec("stockout_order_update_pack_num", Q("#txt_packcount").IntegerValue, stockoutId, 1);
        }

        bool OnGetTradeNo(string tradeNo)
        {
            // An empty number is refused before the reset, so the current order stays on screen.
            if (tradeNo == string.Empty)
            {
                ShowMsg("输入不能为空");
                return false;
            }
            // Resetting here clears stockoutId, the lists and the box-code history before the
            // lookup, so a failed lookup leaves an empty screen rather than the old order.
            OnClickBtnReset();
            Row tradeInfo = null;
            switch (srcOrderType)
            {
                case 1:
                    // Sales orders are looked up with the sales procedure and always get
                    // stockoutType 1; the other types take stockoutType from the row when it is
                    // present.
                    tradeInfo = DB.Row("stockout_sales_trade_get", tradeNo);
                    stockoutType = 1;
                    break;
                case 2:
                case 3:
                case 4:
                case 5:
                    tradeInfo = DB.Row("stockout_order_get", tradeNo);
                    if (tradeInfo != null && tradeInfo.ContainsKey("src_order_type"))
                    {
                        stockoutType = tradeInfo["src_order_type"].ToInteger();
                    }
                    break;
                default:
                    break;
            }
            string type = srcOrderType == 1 ? "销售出库" : "非销售出库";
            // The checks run in this order: the row is missing, status 5 (reported as cancelled),
            // status above 55, an unknown logistics type, and then, for sales only, trade_num and
            // freeze_reason.
            if (tradeInfo == null || tradeInfo.Count == 0)
            {
                ShowMsg("单据不存在");
                return false;
            }
            if (tradeInfo["status"].ToInteger() == 5)
            {
                ShowMsg("单据已取消");
                return false;
            }
            if (tradeInfo["status"].ToInteger() > 55)
            {
                ShowMsg(type + " 订单: " + tradeNo + " 状态错误，单据不是已审核状态!");
                return false;
            }

            int logistics_type = tradeInfo["logistics_type"].ToInteger();
            if (logistics_type == 0)
            {
                ShowMsg(type + " 订单: " + tradeNo + " 物流类型未知");
                return false;
            }

            //判断是否为冻结订单, 且是否是非驳回订单
            if (srcOrderType == 1)
            {
                int trade_num = tradeInfo["trade_num"].ToInteger();
                if (trade_num == 0)
                {
                    ShowMsg("单据不存在");
                    return false;
                }
                // A trade_num of 2 or more means the scanned number matched several trades, so the
                // operator is asked to scan the order number instead.
                if (trade_num > 1)
                {
                    ShowMsg("一个物流单号包含两条或以上订单记录 请扫描订单编号");
                    return false;
                }
                //判断订单是否冻结
                if (tradeInfo["freeze_reason"].ToInteger() > 0)
                {
                    Row freeze_reason_row = DB.Row("cfg_oper_reason_get_name", tradeInfo["freeze_reason"].ToInteger());
                    ShowMsg(type + " 订单: " + tradeNo + " 已经冻结! 冻结原因：" + freeze_reason_row["title"]);
                    return false;
                }
            }

            // Stores the number exactly as typed so displayData shows what the operator scanned.
            tradeInfo["src_order_no"] = tradeNo;
            // saveTradeInfo must come first, because displayData binds the detail rows and reads
            // the box count by stockoutId.
            saveTradeInfo(tradeInfo);
            displayData(tradeInfo);

            //装箱开启录像
            BeginRecordVideo();
            //清除装箱单
            Q("#stock_pack_list").ListViewClear();
            // This rebinds the boxes and recomputes the counts from packed totals. When the order
            // has no boxes yet, the count that displayData derived is then written with flag 0.
            ReloadStockoutDetail();

            //如果为已完成装箱单，计算装箱量
            if (Q("#stock_pack_list").AllRowsId().Count <= 0)
            {
                //计算装箱量
                DB.Exec("stockout_order_update_pack_num", Q("#txt_packcount").IntegerValue, stockoutId, 0);
            }
            // Returning true lets OnBtnInputScanNo move focus to the barcode box.
            return true;
        }

        /// <summary>
        /// 配置允许重新扫描后修改数量
        /// </summary>
        /// <param name="element"></param>
        /// <param name="isAllow"></param>
        void AllowEditStockoutOrderDetailNum(Element element, bool isAllow)
        {
            // Without the shared setting this does nothing, so rows keep whatever is_disabled data
            // they were bound with.
            if (!isModifyGoodsNumAfterScanGoods)
            {
                return;
            }

            if (isAllow)
            {
                element.SetData("is_disabled", 0);
            }
            else
            {
                element.SetData("is_disabled", 1);
            }
        }

        /// <summary>
        /// Rebuilds every row's counts from the server's packed totals while keeping any scan_num
        /// not yet packed. Example: num 10, packed 6, scan_num 2 gives check_num 8, have_pack_num 6
        /// and not_have_pack_num 4.
        /// </summary>
        void ReloadStockoutDetail()
        {
            // These are the per-spec totals already in boxes for this stockout, fetched before the
            // rows are reset.
            RowSet packedSpecInfo = DB.Rows("stockout_split_pack_order_pack_info", stockoutId);

            //重新加载装箱单信息
            ReloadPackDetail(stockoutId);

            // First pass: every row returns to nothing packed and is locked against editing.
            // scan_num is not touched here, so scanned but unpacked amounts survive.
            Q("#stockout_order_detail_list").ForEach(
                (Element element) =>
                {
                    //将货品已装箱信息置零
                    element.Q("[field='check_num']").SetValue(0);
                    element.Q("[field='have_pack_num']").SetValue(0);
                    element.Q("[field='not_have_pack_num']").SetValue(element.Q("[field='num']").IntegerValue);

                    //不允许再编辑扫描量
                    AllowEditStockoutOrderDetailNum(element, false);
                    //重置扫描量、校验量颜色
                    OnRefreshBgColor(element, false);
                }, "tr:not(.header)");

            // Second pass: only specs that have boxes get their packed totals; specs with no boxes
            // keep the zeros from the first pass.
            if (packedSpecInfo.Count > 0)
            {
                //重新计算货品开始的校验量、已装箱量
                foreach (Row row in packedSpecInfo)
                {
                    object specId = row["spec_id"];
                    object num = row["num"];
                    Element element = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id = {0}]", specId));
                    int scanNum = element.Q("[field='scan_num']").IntegerValue;
                    if (scanNum > 0)
                    {
                        // check_num counts both packed and pending scanned amounts; the third pass
                        // below sets the same sum again for rows with scan_num.
                        element.Q("[field='check_num']").SetValue(num.ToInteger() + scanNum);
                    }
                    else
                    {
                        element.Q("[field='check_num']").SetValue(num.ToInteger());
                    }
                    element.Q("[field='have_pack_num']").SetValue(num.ToInteger());
                    element.Q("[field='not_have_pack_num']").SetValue(element.Q("[field='num']").IntegerValue - element.Q("[field='have_pack_num']").IntegerValue);

                    //已装箱数量从未装箱货品中移除
                    if (element.Q("[field='not_have_pack_num']").DecimalValue == 0)
                    {
                        // Inserting at ChildrenCount moves fully packed rows to the bottom, so
                        // open rows stay near the top.
                        Q("#stockout_order_detail_list").Insert(element, Q("#stockout_order_detail_list").ChildrenCount, true);
                    }
                    OnRefreshBgColor(element, false);
                }
            }

            // Third pass: restores check_num for every row with a pending scan, including specs
            // with no boxes yet.
            Q("#stockout_order_detail_list").ForEach(
                (Element element) =>
                {
                    int scanNum = element.Q("[field='scan_num']").IntegerValue;
                    int haveNum = element.Q("[field='have_pack_num']").IntegerValue;
                    if (scanNum > 0)
                    {
                        element.Q("[field='check_num']").SetValue(scanNum + haveNum);
                        OnRefreshBgColor(element, false);
                    }
                }, "tr:not(.header)");

            // The scanned-goods total is recomputed from the rebuilt check_num values.
            OnCalcGoodsCount();
        }

        /// <summary>
        /// 验货
        /// </summary>
        private void OnConfirmStockOut()
        {
            // Inspects the whole order. One row per detail line goes to the temp import table,
            // then the sales or generic examine procedure runs. A nonzero code stops here before
            // any timer or print.
            if (stockoutId == 0)
            {
                ShowMsg("请选择订单");
                return;
            }
            //用于传给服务器判断提交的扫描量是否>0
            List<object> dbParams = new List<object>();
            // Box-code ids are joined with commas and appended directly to the inspection text;
            // for example, ids 12 and 15 give "...12,15".
            string boxcodeStr = string.Join(",", boxcodeIdList.ToArray());
            foreach (Element element in Q("#stockout_order_detail_list").Rows())
            {
                int specId = element.GetData("spec_id", 0);
                int scanType = element.GetData("scan_type", 0);
                // A scan_type of 0 is sent as 1, and rows flagged as not needing inspection are
                // sent as 4 whatever their stored type.
                if (scanType == 0)
                {
                    scanType = 1;
                }
                if (element.GetData("is_not_need_examine", 0) > 0)
                {
                    scanType = 4;
                }
                dbParams.Add(new object[] { specId, "3:快捷装箱验货" + boxcodeStr, scanType });
            }

            DB.Exec("sys_import_tmp", JSON.Stringify(dbParams));

            // Passed as 0 to both examine procedures.
            int isNotCheckPackNum = 0;

            Row tmp = null;
            if (srcOrderType == 1)
            {
                tmp = DB.Row("stockout_sales_examine", stockoutId, isNotCheckPackNum, 0, string.Empty, string.Empty, 0);
            }
            else
            {
                tmp = DB.Row("stockout_order_examine", stockoutId, isNotCheckPackNum, 0);
            }

            if (tmp["code"].ToInteger() != 0)
            {
                ShowMsg(tmp["message"].ToString());
                return;
            }

            ShowMsg(Q("#txt_result").StringValue + "  验货完成", true);

            // Recording continues after inspection until the interval fires EndRecordVideo; any
            // older interval is cleared first so only one is pending.
            if (openFastPackageVideoRecord)
            {
                Window.ClearTimer(timeId);
                timeId = Window.SetInterval(() =>
                {
                    //到达指定时间,完成装箱录像
                    EndRecordVideo();
                }, AUTO_CLOSE_VIDEO_TIME);
            }
            // Sales orders can auto-print the consignment note and logistics label; the other
            // types can only auto-print the stockout sheet.
            if (autoPrintConsign && srcOrderType == 1)
            {
                OnClickPrintStockoutConsign();
            }
            if (autoPrintLogistics && srcOrderType == 1)
            {
                OnClickPrintStockoutLogistics();
            }
            if (autoPrintStockout && srcOrderType != 1)
            {
                OnClickPrintStockout();
            }
            // Disables the detail rows and tags them is_checked after a successful inspection.
            S("#stockout_order_detail_list >tr:not(.header)").SetState(ElementState.STATE_DISABLED);
            S("#stockout_order_detail_list >tr:not(.header)").SetAttr("is_checked");
        }

        void PlayAudio(string name)
        {
            // Sound needs both the voice option and a loaded player. A play failure disables sound
            // for the rest of the session after one alert.
            if (openVoicePrompt && audio != null)
            {
                try
                {
                    audio.Play(name, true);
                }
                catch (Exception)
                {
                    audio = null;
					Alert("打开WAV文件失败，请检查声卡驱动");
                }
            }
        }

        /// <summary>
        /// 保存单据信息
        /// </summary>
        /// <param name="tradeInfo"></param>
        void saveTradeInfo(Row tradeInfo)
        {
            // Copies the identifiers the other handlers depend on. logisticNo keeps the row's
            // string form, so JudgeStockoutLogisticsNo checks exactly what the order carried.
            stockoutId = tradeInfo["stockout_id"].ToLong();
            logisticsId = tradeInfo["logistics_id"].ToInteger();
            logisticNo = tradeInfo["logistics_no"].ToString();
            ownerId = tradeInfo["owner_id"].ToInteger();
            warehouseId = tradeInfo["warehouse_id"].ToInteger();
        }

        /// <summary>
        /// 计算货品总校验量
        /// </summary>
        void OnCalcGoodsCount()
        {
            // Negative check_num values count as 0; for example rows with 3, -1 and 2 give 5.
            decimal totalNum = 0;

            ForEach(
                (Element element) =>
                {
                    decimal num = element.Field("check_num").DecimalValue;
                    totalNum += num > 0 ? num : 0;
                }, "#stockout_order_detail_list>tr:not(.header)");
            Q("#txt_scan_goodscount").SetValue(totalNum.ToString());
        }


        /// <summary>
        /// 计算预估重量
        /// </summary>
        void OnCalEstimateWeight()
        {
            // Uses scan_num, so the estimate covers only the amount waiting for the next box. For
            // example, 2 of weight 0.5 plus 3 of weight 1.2 gives 4.6000.
            decimal grossWeight = 0;
            decimal totalGrossWeight = 0;

            ForEach(
                (Element element) =>
                {
                    grossWeight = element.GetData("gross_weight", "0.00").ToDecimal();
                    decimal num = element.Field("scan_num").DecimalValue;
                    totalGrossWeight += num * grossWeight;
                }, "#stockout_order_detail_list > tr:not(.header)");
            Q("[field='estimate_weight']").SetValue(totalGrossWeight.ToString(4));
        }

        /// <summary>
        /// 判断出库订单是否已经扫货完成
        /// </summary>
        /// <returns>true 扫描完  false 未扫描完</returns>
        bool OnCheckStockNum()
        {
            // True only if every non-header row has num equal to check_num. With no rows it stays
            // true, so callers treat an empty screen as finished.
            bool bCheck = true;
            decimal specNum = 0;
            decimal checkNum = 0;
            ForEach(
                (Element element) =>
                {
                    specNum = element.Field("num").DecimalValue;
                    checkNum = element.Field("check_num").DecimalValue;
                    if (specNum != checkNum)
                    {
                        bCheck = false;
                    }
                }, "#stockout_order_detail_list>tr:not(.header)");
            return bCheck;
        }

        /// <summary>
        /// 切换出库单类型保存配置，并更新UI
        /// </summary>
        [SelectChanged("#stockout_order_type")]
        void OnChangeStockoutOrderType(Element e)
        {
            // Declining the prompt puts the select back to the old type. Accepting saves the new
            // type, updates the print buttons and clears the screen.
            if (Q("#stockout_order_detail_list").AllRowsId().Count > 0 && !Confirm("切换出库单类型会清空页面数据，是否清空？"))
            {
                Q("#stockout_order_type").SetValue(srcOrderType);
                return;
            }
            srcOrderType = e.IntegerValue;
            LDB.Cfg["faster_split_stockout_order_type"] = srcOrderType;
            UpdateUIByOrderType();
            OnClickBtnReset();
        }

        /// <summary>
        /// 根据出库单类型更新样式
        /// </summary>
        void UpdateUIByOrderType()
        {
            //字段
            int orderType = Q("#stockout_order_type").IntegerValue;
            //销售出库样式
            if (orderType == 1)
            {
                S("#print_sales_logistics,#print_sales_consign,#buyer_nick").SetStyleAttr("display", "block");
                S("#print_stockout").SetStyleAttr("display", "none");
            }
            else
            {
                S("#print_sales_logistics,#print_sales_consign,#buyer_nick").SetStyleAttr("display", "none");
                S("#print_stockout").SetStyleAttr("display", "block");
            }
        }

        /// <summary>
        /// 按货品扫描
        /// </summary>
        [Click("#btn_barcode")]
        void OnClickBtnBarcode()
        {
            // Every scan starts as a non-box-code scan; only the box-code branch sets isBoxcode.
            isBoxcode = false;
            string barCode = Q("[field='barcode']").StringValue.Trim();
            // The input is cleared before the lookup so the scanner's next code starts in an empty
            // box whatever happens below.
            Q("#edt_barcode").SetValue(string.Empty);
            Q("#txt_result").SetValue(string.Empty);
            if (string.IsNullOrEmpty(barCode)) return;
            // The special pack barcode packs the current scans instead of being looked up as
            // goods.
            if (barCode == this.pickEnsurePack)
            {
                OnClickBtnPack();
                return;
            }
            int specId = 0;
            decimal num = 0;
            decimal specGrossWeight = 0;

            RowSet goodsSet = null;
            try
            {
                // The lookup is scoped to the order's owner. A null result means no goods match
                // the code.
                goodsSet = UtilsFunction.GetGoodsByScan(this, barCode, ownerId);
                if (goodsSet == null)
                {
                    ShowMsg("没找到该条码对应的货品");
                    Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
                Row goods = goodsSet.CurrentRow;
                int goodsType = goods["type"].ToInteger();
                // A plain barcode can map to several specs, so the candidates are narrowed to
                // those present in this order. If exactly one is present it is used; if none is,
                // specId stays 0 and fails below as not in the order; if more than one is, the
                // operator chooses.
                if (goodsType == 0)
                {
                    if (goodsSet.Count > 1)
                    {
                        int count = 0;
                        List<Row> specInfos = new List<Row>();
                        Dictionary<int, decimal> specGrossWeightMap = new Dictionary<int, decimal>();
                        foreach (Row row in goodsSet)
                        {
                            int row_spec_id = row["spec_id"].ToInteger();
                            if (Q(string.Format("#stockout_order_detail_list > tr[data-spec_id = {0}]", row_spec_id)) != null)
                            {
                                count++;
                                specInfos.Add(row);
                                specId = row["spec_id"].ToInteger();
                                num = 1;
                                specGrossWeight = row["gross_weight"].ToDecimal();
                                specGrossWeightMap[specId] = specGrossWeight;
                            }
                        }
                        // Example: the code maps to specs 7, 9 and 11 and the order holds 9 and
                        // 11, so the chooser opens with those two. Cancelling ends the scan.
                        if (count > 1)
                        {
                            Dictionary<string, object> param = new Dictionary<string, object>()
                            {
                                { "spec_info", specInfos }
                            };
                            if (DoModal<GoodsBarcodeSelectWindow, Dictionary<string, object>>(null, param) == 1)
                            {
                                specId = param["spec_id"].ToInteger();
                                num = 1;
                                specGrossWeight = specGrossWeightMap[specId];
                            }
                            else
                            {
                                return;
                            }
                        }
                    }
                    else
                    {
                        specId = goods["spec_id"].ToInteger();
                        num = 1;
                        specGrossWeight = goods["gross_weight"].ToDecimal();
                    }
                }
                else if (goodsType == 2 || goodsType == 3 || goodsType == 5)
                {
                    // Types 2, 3 and 5 count as a single piece of their spec, just like a plain
                    // barcode.
                    specId = goods["spec_id"].ToInteger();
                    num = 1;
                    specGrossWeight = goods["gross_weight"].ToDecimal();
                }
                else if (goodsType == 1)
                {
                    // A box code counts its stored quantity. With repeat setting 0, an id already
                    // in boxcodeIdList is refused; otherwise the id is appended, and the failure
                    // paths below remove it again.
                    if (isBoxcodeAllowRepeat == 0 && goods["boxcode_id"] != null && boxcodeIdList.Contains(goods["boxcode_id"].ToInteger()))
                    {
                        ShowMsg("未开启【箱码允许重复使用】配置，不能重复扫描箱码");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                        return;
                    }

                    specId = goods["spec_id"].ToInteger();
                    num = goods["num"].ToDecimal();
                    specGrossWeight = goods["gross_weight"].ToDecimal();
                    boxcodeIdList.Add(goods["boxcode_id"].ToInteger());
                    isBoxcode = true;
                }
                else
                {
                    // Any other goods type is rejected; the message lists the code kinds that are
                    // supported.
                    ShowMsg("只支持条码、箱码、强SN、托盘码扫描");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
            }
            catch (Exception ex)
            {
                ShowException(ex);
                Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            Element specElement = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id = {0}]", specId));
            if (specElement == null)
            {
                // The just-added box-code id is removed so a rejected scan does not block the same
                // box later.
                if (isBoxcode)
                {
                    boxcodeIdList.Remove(boxcodeIdList[boxcodeIdList.Count - 1]);
                }
                ShowMsg("订单中不包含此货品");
                Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            //配置使扫描后货品可修改
            AllowEditStockoutOrderDetailNum(specElement, true);
            // These are read before num can be changed by the fast-scan modes below, and before
            // the row is updated.
            decimal packUnitRatio = specElement.Attr("data-unit_ratio").ToDecimal();
            decimal specNum = specElement.Q("[field='num']").DecimalValue;
            decimal checkNum = specElement.Q("[field='check_num']").DecimalValue;
            decimal scanNum = specElement.Q("[field='scan_num']").DecimalValue;
            int packMuchBoxNum = 0;
            
            // 快捷扫描
            if (UseFasterScan && Q("#one_box_by_faster_scan").BoolValue)
            {
                // One-box mode replaces num, even a box code's quantity. Remaining is num minus
                // check_num: with num 25, check 10 and ratio 10 it takes 10; with check 20 it
                // takes the last 5; with nothing remaining num is left as scanned.
                if (packUnitRatio > 0 && (specNum - checkNum) >= packUnitRatio)
                {
                    num = packUnitRatio;
                }
                else if ((specNum - checkNum) > 0)
                {
                    num = specNum - checkNum;
                }
            }
            else if (UseFasterScan && Q("#much_box_by_faster_scan").BoolValue)
            {
                // Many-box mode takes every whole box still open: remaining 25 with ratio 10 gives
                // packMuchBoxNum 2 and num 20. Remaining 8 takes 8 as an ordinary scan with no
                // multi-box pack.
                if (packUnitRatio > 0 && specNum - checkNum >= packUnitRatio)
                {
                    packMuchBoxNum = (int)((specNum - checkNum) / ((int)packUnitRatio));
                    num = packMuchBoxNum * ((int)packUnitRatio);
                }
                else if ((specNum - checkNum) > 0)
                {
                    num = specNum - checkNum;
                }
            }

            //货品发生变化
            if (specId != curSpecId)
            {
                // The checked highlight moves only when the spec changes, so repeated scans of one
                // spec keep the same selection.
                curSpecId = specId;
                S("#stockout_order_detail_list>tr:checked").SetState(0, ElementState.STATE_CHECKED);
                specElement.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();
            }

            // Any scan that would push check_num past num is refused and plays the failure sound;
            // the box-code id is removed again.
            if (checkNum + num > specElement.Q("[field='num']").DecimalValue)
            {
                if (isBoxcode)
                {
                    boxcodeIdList.Remove(boxcodeIdList[boxcodeIdList.Count - 1]);
                }
                PlayAudio("f");
                ShowMsg("校验量超过货品实际数量，请检查!");
                Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            // Multi-box packing is refused while any row has a pending scan_num, because
            // PackMuchBox ends by zeroing every row's scan_num and those scans would then be lost.
            if (packMuchBoxNum > 0)
            {
                bool quit = false;
                Q("#stockout_order_detail_list").ForEach(
                    (Element element) =>
                    {
                        int elementScanNum = element.Field("scan_num").IntegerValue;
                        if (elementScanNum > 0)
                        {
                            quit = true;
                            if (isBoxcode)
                            {
                                boxcodeIdList.Remove(boxcodeIdList[boxcodeIdList.Count - 1]);
                            }
                            ShowMsg("页面中存在扫描量不为0的货品，不允许快捷扫描装箱新的货品。");
                            Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0, true);
                            return true;
                        }
                        return false;
                    }, "tr:not(.header)");
                if (quit)
                {
                    return;
                }
            }

            // The row moves to position 1, just under the header, and becomes the checked row.
            Q("#stockout_order_detail_list").Insert(specElement, 1, true);
            Q("#stockout_order_detail_list").Child(1).SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();
            // Both counts are stored as int, so fractional quantities are truncated when written.
            specElement.Q("[field='check_num']").SetValue((int)(checkNum + num));
            specElement.Q("[field='scan_num']").SetValue((int)(scanNum + num));
            // The estimate grows by this scan's weight; OnClickBtnPack sets it back to 0 after a
            // box is packed.
            decimal estimateWeight = specGrossWeight * num + Q("[field='estimate_weight']").DecimalValue;
            Q("[field='estimate_weight']").SetValue(estimateWeight.ToString(4));
            // Whole boxes from many-box mode are packed at once on the server instead of waiting
            // for the pack button.
            if (packMuchBoxNum > 0)
            {
                PackMuchBox(specId, (int)packUnitRatio, packMuchBoxNum);
            }


            // Colours the row and plays its sound.
            OnRefreshBgColor(specElement);
            OnCalcGoodsCount();

            if (!OnCheckStockNum())
            {
                Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0, true);
            }
            else
            {
                Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0, true);
            }
        }

        /// <summary>
        /// 一次性装多箱
        /// </summary>
        void PackMuchBox(int specId, int unitRatio, int boxNum)
        {
            // Packs boxNum boxes of unitRatio pieces of one spec in a single procedure call. It
            // then optionally fetches waybills, updates the packed counts, reloads the boxes,
            // prints the new ones and may inspect.
            if (autoWeight && Q("edit[field='package_weight'][invalid]") != null)
            {
                ShowMsg("重量录入不合法");
                return;
            }

            // logistics_no gets the order's number only when the master number is reused;
            // parent_logistics_no always carries the order's number.
            Dictionary<string, object> dbParams = new Dictionary<string, object>()
            {
                { "spec_id", specId },
                { "unit_radio", unitRatio },
                { "box_num", boxNum },
                { "logistics_id", logisticsId },
                { "stockout_id", stockoutId },
                { "logistics_no", autoUseMasterLogisticsNo ? Q("[field='logistics_no']").StringValue : string.Empty },
                { "parent_logistics_no", Q("[field='logistics_no']").StringValue },
                { "is_use_master_logistics_no", autoUseMasterLogisticsNo ? 1 : 0 },
            };
            dbParams["weight"] = autoWeight ? Q("[field='package_weight']").DecimalValue : 0;

            // Boxes are found as new afterwards when their RecId is greater than this, the id of
            // the last row before the call.
            long lastPackId = Q("#stock_pack_list > tr:last-child").RecId();

            string queryParam = Window.ToQueryParam(dbParams);
            DB.Exec("stockout_split_pack_order_pack_much_box", queryParam);

            // Waybills are requested only for boxes with pack_seq_no other than 1 and no logistics
            // number. A carrier with bill_type 0, or any failed request, stops the loop after an
            // alert, and pairs already fetched are still saved.
            if (!autoUseMasterLogisticsNo && autoGetLogistics)
            {
                List<object> packListParams = new List<object>();
                Row billTypeRow = DB.Row("cfg_logistics_get", logisticsId);
                int gotBillType = 0;
                if (billTypeRow != null)
                {
                    gotBillType = billTypeRow["bill_type"].ToInteger();
                }
                RowSet for_get_bill = null;
                for_get_bill = DB.Rows("stockout_split_pack_order_by_stockout_id", stockoutId);
                foreach (Row packInfo in for_get_bill)
                {
                    if (packInfo["pack_seq_no"].ToInteger() != 1 && string.IsNullOrEmpty(packInfo["logistics_no"].ToString()))
                    {
                        if (gotBillType == 0)
                        {
                            Alert("自动获取物流单号失败，该物流公司不支持热敏");
                            break;
                        }
                        Row sysExtCmd = DB.Row("sys_ext_cmd", "logistics", "multi_get_waybill", logisticsId, stockoutId, packInfo["pack_no"].ToString());
                        if (sysExtCmd["success"].ToBool())
                        {
                            packListParams.Add(new object[] { packInfo["pack_id"], sysExtCmd["msg"] });
                        }
                        else
                        {
                            Alert("自动获取物流单号失败，" + sysExtCmd["msg"]);
                            break;
                        }
                    }
                }
                // The fetched numbers go in as [pack_id, number] pairs. A DbException here returns
                // before the counts, reload, printing and scan reset below.
                if (packListParams.Count > 0)
                {
                    try
                    {
                        DB.Exec("sys_import_tmp", JSON.Stringify(packListParams));
                        DB.Exec("stockout_split_pack_order_update_logistics_no", stockoutId);
                    }
                    catch (DbException)
                    {
                        return;
                    }
                }
            }

            //重置未装箱数量，若装箱数量大于等于校验量，从未装箱货品中移除
            UpdateHavePackNum();
            // UpdateHavePackNum, just above, copies check_num into have_pack_num so the rows
            // reflect the new boxes before the list reloads.
            ShowMsg("一次性 " + boxNum + " 箱装箱完成", true);
            ReloadPackDetail(stockoutId);
            Q("#stock_pack_list > tr:last-child").SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();

            // Collects the boxes this call created, using the RecId captured before packing.
            List<long> printPackIds = new List<long>();
            Q("#stock_pack_list").ForEach(
                (Element element) =>
                    {
                        if (element.RecId() > lastPackId)
                        {
                            printPackIds.Add(element.RecId());
                        }
                    }, "tr:not(.header)");

            if (autoPrintPack)
            {
                printPackOrder(printPackIds);
            }
            
            // Inspection runs only when the whole order is now checked. The scan reset comes after
            // it and clears scan_num in either case.
            if (autoExamine && OnCheckStockNum())
            {
                OnConfirmStockOut();
            }
            resetScanNumOnStockoutOrderDetail();
        }

        [Command("#mnu_copy_pack > li")]
        void OnClickCopyPack(Element e)
        {
            // Copies the first checked box a number of times taken from the menu item's value,
            // which must be above 0, and uses the copy-logistics option as a flag.
            Element ele = Q("#stock_pack_list > tr:checked");
            if (ele == null)
            {
                Alert("请选择要复制的装箱单");
                return;
            }
            if (!Confirm("确定对选中的箱子进行复制吗？"))
            {
                return;
            }
            int copyNum = e.IntegerValue;
            if (copyNum <= 0)
            {
                Alert("复制数量应大于 0");
                return;
            }
            int flag = copyLogisticsNo ? 1 : 0;
            Row tmp = DB.Row("stockout_split_pack_order_copy_by_num", ele.RecId(), copyNum, flag);
            if (tmp["code"].ToInteger() != 0)
            {
                string errorMessage = "复制箱子失败:" + tmp["message"];
                ShowMsg(errorMessage);
                return;
            }
            ShowMsg("复制箱子成功", true);
            // The detail is rebuilt, not just the box list, because copied boxes add to the
            // per-spec packed totals.
            ReloadStockoutDetail();
            Q("#stock_pack_list > tr:last-child").SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();

            if (autoExamine && OnCheckStockNum())
            {
                OnConfirmStockOut();
            }
        }

        /// <summary>
        /// Three states: complete is green and qualified=1, under is black, over is red. Sound
        /// plays only when audioFlag is true, but the over-count message is shown every time.
        /// </summary>
        void OnRefreshBgColor(Element tr, bool audioFlag = true)
        {
            decimal numDecimal = tr.Field("num").DecimalValue;
            decimal checkNumDecimal = tr.Field("check_num").DecimalValue;

            if (numDecimal == checkNumDecimal)
            {
                tr.SetStyleAttr("color", "green").SetStyleAttr("font-weight", "bold"); ;
                tr.SetAttr("qualified", 1);
                if (audioFlag) PlayAudio("n");
            }
            else if (numDecimal > checkNumDecimal)
            {
                tr.SetStyleAttr("color", "black");
                tr.SetAttr("qualified", 0);
                if (audioFlag) PlayAudio("n");
            }
            else
            {
                tr.SetStyleAttr("color", "red");
                tr.SetAttr("qualified", 0);
                if (audioFlag) PlayAudio("f");
                ShowMsg("校验量超过货品实际数量!");
            }
        }

        /// <summary>
        /// Success text is blue in #txt_result. A failure becomes an alert when popup messages are
        /// on, and red text otherwise. When voice is on, the 's' or 'f' clip also plays.
        /// </summary>
        void ShowMsg(string message, bool success = false)
        {
            if (openVoicePrompt && audio != null)
            {
                if (!success)
                {
                    PlayAudio("f");
                }
                else if (success)
                {
                    PlayAudio("s");
                }
            }

            if (success)
            {
                Q("#txt_result").SetValue(message).SetStyleAttr("color", "blue");
            }
            else if (alertWindowMsg)
            {
                Alert(message);
            }
            else
            {
                Q("#txt_result").SetValue(message).SetStyleAttr("color", "red");
            }
        }

        /// <summary>
        /// Rebinds the box list for the given stockout. It then disables logistics_no on each box
        /// whose carrier's cached bill_type is nonzero, so those numbers cannot be typed by hand.
        /// The parameter and the local logisticsId shadow the fields of the same names.
        /// </summary>
        void ReloadPackDetail(long stockoutId)
        {
            //重新加载订单下的装箱单
            Q("#stock_pack_list").DbBind("stockout_split_pack_order_by_stockout_id", stockoutId);
            List<long> allValues = Q("#stock_pack_list").AllRowsId();
            Element item;
            foreach (long id in allValues)
            {
                item = Q(string.Format("#stock_pack_list > tr[rec_id={0}]", id));
                int logisticsId = item.GetData("logistics_id", 0);
                int billType = Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId).ToInteger();
                if (billType != 0)
                {
                    item.Field("logistics_no").SetState(ElementState.STATE_DISABLED);
                }
            }
        }

        /// <summary>
        /// 切换装箱单的物流公司
        /// </summary>
        /// <param name="e"></param>
        [Command("#mnu_chg_logistics_id li")]
        void OnCommandChgLogistics(Element e)
        {
            // Changes the carrier of the selected boxes. The target must be one of the owner's
            // carriers, and the stockout's status must not be 95 (reported as shipped).
            List<long> ids = Q("#stock_pack_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择装箱单");
                return;
            }
            // A menu li supplies the id in its value attribute; any other element supplies it
            // through its value.
            int logisticsToChgId = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue().ToInteger();
            if (logisticsToChgId == 0)
            {
                Alert("请选择正确的物流公司");
                return;
            }

            RowSet logisticsRows = DB.Rows("cfg_logistics_byowner", ownerId);
            List<int> logInfos = new List<int>();
            for (int i = 0; i < logisticsRows.Count; i++)
            {
                Row row = logisticsRows[i];
                logInfos.Add(row["logistics_id"].ToInteger());
            }
            if (!logInfos.Contains(logisticsToChgId))
            {
                Alert("该货主不能使用此物流公司");
                return;
            }

            Row tradeInfo = DB.Row("stockout_order_by_stockout_id", stockoutId);
            if (tradeInfo["status"].ToInteger() == 95)
            {
                Alert("出库单状态是已发货，不允许设置物流公司");
                return;
            }
            if (!Confirm("选择物流公司会将当前物流单号置空,是否继续?"))
            {
                return;
            }
            Row logistics = DB.Row("cfg_logistics_get", logisticsToChgId);
            // The new carrier's bill_type decides whether each changed box's logistics_no stays
            // editable; it is 0 when the carrier row is missing.
            int os = 0;
            if (logistics != null)
            {
                os = logistics["bill_type"].ToInteger();
            }
            string id_params_import = DB.ImportArray(ids);
            RowSet errors = DB.Rows("stockout_split_pack_order_chg_logistics", logisticsToChgId, id_params_import);

            // Refreshes the selected rows first so judgeRowEditStatus then acts on the rebound
            // elements.
            RefreshSelectedPackOrder();

            //修改装箱单信息是否可修改的状态
            foreach (long id in ids)
            {
                judgeRowEditStatus(os, id);
            }

            // Boxes the procedure could not change come back as rows, listed by pack_no and error
            // in the error window.
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "失败原因",
                    Key = "pack_id",
                    Head = new TupleList() { 
                        { "pack_no","装箱单号" }, 
                        { "error","错误原因" } 
                    },
                    Rows = errors
                });
            }
            Q("#txt_result").SetValue(string.Empty);
        }

        [Click("#btn_save_modify_pack")]
        void OnClickSaveModifyPack()
        {
            // Only rows marked is_changed by the edit handlers are sent, each as [rec id, query
            // string of the three editable fields]. The rebind afterwards rebuilds the rows, which
            // clears the marks.
            List<object> packChangeList = new List<object>();
            Q("#stock_pack_list").ForEach(
                (Element element) =>
                {
                    Dictionary<string, object> packInfo = new Dictionary<string, object>();
                    packInfo["pack_custom_no"] = element.Field("pack_custom_no").GetValue();
                    packInfo["logistics_no"] = element.Field("logistics_no").GetValue();
                    packInfo["remark"] = element.Field("remark").GetValue();
                    packChangeList.Add(new object[] { element.RecId(), Window.ToQueryParam(packInfo) });
                }, "tr[is_changed]:not(.header)");

            DB.Exec("sys_import_tmp", JSON.Stringify(packChangeList));
            DB.Exec("stockout_split_pack_order_update", srcOrderType);
            ReloadPackDetail(stockoutId);
        }

        void judgeRowEditStatus(int billType, long packId)
        {
            // A nonzero bill type disables manual entry of logistics_no; zero enables it again.
            if (billType != 0)
            {
                Q(string.Format("#stock_pack_list > tr[rec_id={0}]", packId)).Field("logistics_no").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                Q(string.Format("#stock_pack_list > tr[rec_id={0}]", packId)).Field("logistics_no").SetState(0, ElementState.STATE_DISABLED);
            }
        }

        private void RefreshSelectedPackOrder()
        {
            // Rebinds the checked boxes through the select query, keyed by pack_id, so their print
            // statuses show current values.
            RebindCurrent("#stock_pack_list", "stockout_split_pack_order_select", "pack_id",
                "stockout_split_pack_order_query");
        }

        [MouseClick("#btn_print_stockout_logistics_by_template")]
        void OnSelectTemplatePrintLogistics()
        {
            // The template variants pass silent=false, so the print settings dialog opens instead
            // of reusing saved settings.
            if (stockoutId <= 0)
            {
                Alert("请扫描出库单后打印");
                return;
            }
            if (!JudgeStockoutLogisticsNo())
            {
                return;
            }

            PrintSalesStockouts(logisticsId, 2, false);
        }

        [MouseClick("#btn_print_stockout_consign_by_template")]
        void OnSelectTemplatePrintConsign()
        {
            if (stockoutId <= 0)
            {
                Alert("请扫描出库单后打印");
                return;
            }

            PrintSalesStockouts(ownerId, 1, false);
        }

        /// <summary>
        /// 选择打印装箱单
        /// </summary>
        [MouseClick("#btn_select_template_print_pack")]
        void OnSelectTemplatePrintPack()
        {
            List<long> ids = Q("#stock_pack_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要打印的装箱单");
                return;
            }
            // Prints the selected boxes with settings shown, without the already-printed check
            // that OnCommandPrintPack applies.
            printPackOrder(ids, false);
        }

        [Click("#btn_print_all_pack")]
        void OnPrintAllPack()
        {
            // Prints every box on the list, again without checking print status.
            List<long> ids = Q("#stock_pack_list").AllRowsId();
            if (ids.Count == 0)
            {
                Alert("装箱列表中不存在箱子！");
                return;
            }
            printPackOrder(ids);
        }


        /// <summary>
        /// 打印装箱单
        /// </summary>
        [MouseClick("#btn_print_pack")]
        [Command("#mnu_print_pack")]
        void OnCommandPrintPack()
        {
            List<long> ids = Q("#stock_pack_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要打印的装箱单");
                return;
            }

            // Refuses to print if any checked box already has pack_print_status 2.
            if (!JudgePackPrintStatus())
            {
                return;
            }

            printPackOrder(ids);
        }

        private bool JudgePackPrintStatus()
        {
            bool quit = false;
            Q("#stock_pack_list").ForEach(
                (Element element) =>
                {
                    // Stops at the first checked visible box whose status is 2 and names it in the
                    // alert.
                    int packPrintStatus = element.GetData("pack_print_status", 0);
                    if (packPrintStatus == 2)
                    {
                        Alert("装箱单" + element.Field("pack_no").StringValue + "已打印");
                        quit = true;
                        return true;
                    }
                    return false;
                }, ":root > tr:checked:not([hidden])");
            if (quit)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        ///打印装箱单
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="silent"></param>
        void printPackOrder(List<long> ids, bool silent = true)
        {
            // Uses print-settings kind 6. A null result means the dialog was cancelled. Preview
            // falls through to printing only when the preview window returns 1.
            Dictionary<string, object> result = CommonPrintSettingWindow.Get(this, 6, silent);
            if (result == null) return;
            switch (result["action"].ToString())
            {
                case "preview":
                    Func<PrintTemplate, List<long>, object, List<PrintData>> getPrintData = (PrintTemplate doc, List<long> orders, object sort) =>
                    {
                        return PrintDataUtils.GetPackOrderPrintData(orders, doc);
                    };
                    if (this.DoModal<PrintPreviewWindow, PrintPreviewParams>(null, new PrintPreviewParams()
                    {
                        Template = result["template"].ToInteger(),
                        Orders = ids,
                        More = true,
                        Other = null,
                        GetPrintData = getPrintData
                    }) != 1)
                    {
                        break;
                    }
                    goto case "print";
                case "print":
                    PrintTemplate doc = PrintTemplate.Load(result["template"].ToInteger(), result["printer"].ToString(), false);
                    List<PrintData> orderdata = PrintDataUtils.GetPackOrderPrintData(ids, doc);
                    foreach (PrintData data in orderdata)
                    {
                        // The box total on each label is the larger of the box's pack_num and the
                        // on-screen count; for example pack_seq 2, pack_num 3 and a shown count of
                        // 5 give "2/5".
                        int pack_num = data.Order.ContainsKey("pack_num") ? data.Order["pack_num"].ToInteger() : 0;
                        int show_pack_num = string.IsNullOrEmpty(this.Q("#txt_packcount").StringValue) ? 0 : this.Q("#txt_packcount").IntegerValue;
                        int final_pack_num = show_pack_num > pack_num ? show_pack_num : pack_num;
                        data.Order["pack_seq_num"] = data.Order["pack_seq"] + "/" + final_pack_num;
                        PrintTemplate.SimplePrint(doc, "装箱单", data.Order, data.Tables, result.ContainsKey("copies") ? result["copies"].ToInteger() : 1);
                    }
                    // Afterwards every printed box is set to print status 2 through the temp
                    // import table, and the selected rows are rebound.
                    DB.Exec("sys_import_tmp", JSON.Stringify(ids));
                    DB.Exec("stockout_split_pack_order_chg_status", 2);
                    RefreshSelectedPackOrder();
                    break;
            }
        }

        /// <summary>
        /// 保存装箱后自动打印出库单时判断物流单是否填写
        /// </summary>
        bool JudgeStockoutLogisticsNo()
        {
            // An empty order logistics number is blocked only when the carrier's logistics_type is
            // not 1 and its bill_type is nonzero, both read from the cache.
            int logisticsType = Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId).ToInteger();
            int receiptType = Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId).ToInteger();
            if (string.IsNullOrEmpty(logisticNo) && logisticsType != 1 && receiptType != 0)
            {
                Alert("物流单号不能为空");
                return false;
            }
            return true;
        }

        /// <summary>
        /// 保存装箱后打印出库单
        /// </summary>
        [Click("#btn_print_stockout,#btn_print_stockout_more")]
        void OnClickPrintStockout(Element btn = null)
        {
            if (stockoutId <= 0)
            {
                Alert("请扫描出库单后打印");
                return;
            }
            // Print silently unless the "more" button was clicked. Calls from OnConfirmStockOut
            // pass no button and so print silently.
            PrintUnSalesStockout(btn == null || !btn.Test("#btn_print_stockout_more"));
        }

        /// <summary>
        /// 拣货出错登记
        /// </summary>
        [Click("#btn_pick_error")]
        void OnClickPickError()
        {
            if (stockoutId == 0)
            {
                Alert("请选择订单");
                return;
            }
            if (!Confirm("确定该订单拣货出错吗？")) return;
            try
            {
                // The picker recorded on the stockout is charged with the error; a DbException is
                // shown and suppresses the success alert.
                Row rowTrade = DB.Row("stockout_order_by_stockout_id", stockoutId);

                DB.Exec("stockout_sales_pick_error", stockoutId, rowTrade["picker_id"].ToInteger());
            }
            catch (DbException ex)
            {
                ShowException(ex, "拣货出错登记失败");
                return;
            }
            Alert("人工登记拣货出错成功！");
        }

        /// <summary>
        /// 保存装箱后打印物流单
        /// </summary>
        [Click("#btn_print_stockout_logistics")]
        void OnClickPrintStockoutLogistics()
        {
            if (stockoutId <= 0)
            {
                Alert("请扫描出库单后打印");
                return;
            }
            if (!JudgeStockoutLogisticsNo())
            {
                return;
            }
            PrintSalesStockouts(logisticsId, 2);
        }

        /// <summary>
        /// 保存装箱后打印发货单
        /// </summary>
        [Click("#btn_print_stockout_consign")]
        void OnClickPrintStockoutConsign()
        {
            if (stockoutId <= 0)
            {
                Alert("请扫描出库单后打印");
                return;
            }
            PrintSalesStockouts(ownerId, 1);
        }

        /// <summary>
        /// 强制打印发货单
        /// </summary>
        [MouseClick("#btn_print_stockout_force_consign")]
        void OnClickForcePrintConsign()
        {
            if (stockoutId <= 0)
            {
                Alert("请扫描出库单后打印");
                return;
            }
            // Resets the stockout's print statuses with mask 1 before printing the consignment
            // note, so it prints even if it was already printed. The logistics variant below uses
            // mask 2.
            DB.Exec("stockout_order_print_set", new Dictionary<string, object>(){
                { "ids" , this.stockoutId },
                { "mask", 1 },
                { "sendbill_status", 0 },
                { "logistics_status", 0 },
                { "picklist_status", 0 }
            });
            PrintSalesStockouts(ownerId, 1);
        }

        /// <summary>
        /// 强制打印物流单
        /// </summary>
        [MouseClick("#btn_print_stockout_force_logistics")]
        void OnClickForcePrintLogistics()
        {
            if (stockoutId <= 0)
            {
                Alert("请扫描出库单后打印");
                return;
            }
            if (!JudgeStockoutLogisticsNo())
            {
                return;
            }
            DB.Exec("stockout_order_print_set", new Dictionary<string, object>(){
                { "ids" , this.stockoutId },
                { "mask", 2 },
                { "sendbill_status", 0 },
                { "logistics_status", 0 },
                { "picklist_status", 0 }
            });
            PrintSalesStockouts(logisticsId, 2);
        }

        /// <summary>
        /// 打印销售出库单
        /// </summary>
        /// <param name="ownerIdOrlogisticsId"></param>
        /// <param name="type"></param>
        private void PrintSalesStockouts(int ownerIdOrlogisticsId, int type, bool silent = true)
        {
            // The first argument is the owner id for consignment notes (type 1) or the carrier id
            // for logistics labels (type 2). Sales logistics labels with a cloud-print carrier go
            // through the external module and skip the template path.
            if (type == 2 && srcOrderType == 1 
                && CloudPrint.IsCloudPrint(ownerIdOrlogisticsId))
            {
                ExternalPrintUtils.ModulePrintSalesOrder<Dictionary<string, object>>(this,
                    new ModulePrintParams() { StockoutIds = new List<long>() { stockoutId }, LogisticsId = ownerIdOrlogisticsId });
                return;
            }
            PrintOrderCfg cfg = StockSalesPrintSettingWindow.Get(this, type, ownerIdOrlogisticsId, silent);
            if (cfg == null) return;
            try
            {
                // Templates come from the window cache, so repeated prints reuse the loaded
                // document.
                PrintTemplate template = GetDocByTemplate(cfg.template, cfg.printer);

                List<PrintData> orders = PrintDataUtils.GetSalesTradePrintData(
                    new List<long>() { stockoutId }, template, new RefValue<int>(0), type);

                // Only the first print record is printed. The conditional binds first, so
                // logisticNo is appended to the logistics job name only, not to the consignment
                // note name.
                PrintTemplate.SimplePrint(template, type == 1 ? "发货单" : "物流单" + logisticNo, orders[0].Order, orders[0].Tables, cfg.copies);

                ExternalPrintUtils.InsertPrintLog(stockoutId, type, 
                    new LogSourceParams() { window = this  });
            }
            catch (DbException ex)
            {
                ShowMsg(ex.ToString());
            }
        }

        /// <summary>
        /// 打印非销售出库单
        /// </summary>
        private void PrintUnSalesStockout(bool silent = true)
        {
            // Uses print-settings kind 1 and passes Other=1 to the data builder, with the order
            // type translated by mapSrcOrderType. After printing, the stockout is marked through
            // the unsales print procedure.
            Dictionary<string, object> result = CommonPrintSettingWindow.Get(this, 1, silent);
            if (result == null) return;
            int other = 1;
            switch (result["action"].ToString())
            {
                case "preview":
                    Func<PrintTemplate, List<long>, object, List<PrintData>> getPrintData = (PrintTemplate doc, List<long> orders, object sort) =>
                    {
                        return StockOutQueryWindow.GetStockoutData(orders, doc, sort, mapSrcOrderType(srcOrderType));
                    };
                    if (this.DoModal<PrintPreviewWindow, PrintPreviewParams>(null, new PrintPreviewParams()
                    {
                        Template = result["template"].ToInteger(),
                        Orders = new List<long>() { stockoutId },
                        More = true,
                        Other = other,
                        GetPrintData = getPrintData
                    }) != 1)
                    {
                        break;
                    }
                    goto case "print";
                case "print":
                    PrintTemplate doc = PrintTemplate.Load(result["template"].ToInteger(), result["printer"].ToString(), false);
                    List<PrintData> orderdata = StockOutQueryWindow.GetStockoutData(new List<long>() { stockoutId }, doc, other, mapSrcOrderType(srcOrderType));
                    foreach (PrintData data in orderdata)
                    {
                        PrintTemplate.SimplePrint(doc, "出库单", data.Order, data.Tables, 1);
                    }
                    DB.Exec("sys_import_tmp", JSON.Stringify(new List<long>() { stockoutId }));
                    DB.Exec("stockout_unsales_order_print");
                    break;
            }
        }

        private int mapSrcOrderType(int orderType)
        {
            // Translates the screen's order type for GetStockoutData: 2→6, 3→3, 4→8, 5→14, and
            // anything else→1.
            switch (orderType)
            {
                case 2:
                    return 6;
                case 3:
                    return 3;
                case 4:
                    return 8;
                case 5:
                    return 14;
                default:
                    return 1;
            }
        }

        /**
         * 从缓存中获取模板
         */
        PrintTemplate GetDocByTemplate(int id, string printer)
        {
            // The key joins the template id and printer, for example 12 and P1 give "12__P1", so
            // the same template on another printer loads separately.
            string key = id + "__" + printer;
            if (templates.ContainsKey(key))
            {
                return (PrintTemplate)templates[key];
            }
            templates[key] = PrintTemplate.Load(id, printer, false);
            return (PrintTemplate)templates[key];
        }

        /// <summary>
        /// 删除装箱单
        /// </summary>
        [Click("#btn_delete_pack")]
        [Command("#mnu_delete_pack")]
        void OnCommandDeletePack()
        {
            // The box with pack_seq_no 1 (the main box) cannot be deleted; one checked main box
            // blocks the whole deletion.
            if (stockoutId == 0)
            {
                ShowMsg("请选择订单");
                return;
            }
            List<long> ids = Q("#stock_pack_list").SelectedRowsId();

            if (ids == null || ids.Count == 0)
            {
                Alert("请选择要删除的箱");
                return;
            }

            bool isForbbidenDelete = false;

            Q("#stock_pack_list").ForEach(
                (Element element) =>
                {
                    int packSeqNo = element.Field("pack_seq_no").IntegerValue;
                    if (packSeqNo == 1 && !isForbbidenDelete)
                    {
                        isForbbidenDelete = true;
                        return true;
                    }
                    return false;
                }, ":root > tr:checked:not([hidden])");

            if (isForbbidenDelete)
            {
                Alert("主箱不允许删除!");
                return;
            }

            if (!Confirm("确认删除所选中的" + ids.Count + "个箱子吗？")) return;

            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("stockout_split_pack_order_multi_delete", stockoutId);

            // The detail is rebuilt because deleting boxes lowers the per-spec packed totals and
            // reopens those quantities.
            ReloadStockoutDetail();
        }

        /// <summary>
        /// 打包明细
        /// </summary>
        [Command("#mnu_pack_detail")]
        void OnCommondPackDetail()
        {
            Element packDetail = Q("#stock_pack_list > tr:checked");
            if (packDetail == null)
            {
                Alert("请选择要查看明细的箱子");
                return;
            }
            // Opens the read-only detail window for the first checked box.
            DoModal<StockSplitOrderDetailWindow, long>(null, packDetail.RecId());
        }

        /// <summary>
        /// 编辑装箱单明细
        /// </summary>
        [Command("#mnu_edit_pack_detail")]
        void OnCommondEditPackDetail()
        {
            // Editing is refused when the stockout's status is 95. After a successful edit (result
            // 1), packed totals are rebuilt from the server.
            Row orderInfo = DB.Row("stockout_order_by_stockout_id", stockoutId);
            if (orderInfo["status"].ToInteger() == 95)
            {
                Alert("出库单状态是已发货，不允许修改装箱明细");
                return;
            }
            Element packRow = Q("#stock_pack_list > tr:checked");
            if (packRow == null)
            {
                Alert("请选择要修改明细的箱子");
                return;
            }

            Dictionary<string, object> param = new Dictionary<string, object> {
                { "stockoutId", stockoutId }, 
                { "ownerId", ownerId }, 
                { "packId", packRow.RecId() }, 
                { "packNo", packRow.Field("pack_no").StringValue }, 
                { "logisticsId", packRow.Attr("data-logistics_id") }, 
                { "logisticsNo", packRow.Field("logistics_no").StringValue }, 
                { "packCustomNo", packRow.Field("pack_custom_no").StringValue }, 
                { "remark", packRow.Field("remark").StringValue } 
            };
            if (DoModal<EditStockSplitOrderDetailWindow, Dictionary<string, object>>(null, param) == 1)
            {
                ReloadStockoutDetail();
                ShowMsg("修改成功", true);
            }
        }

        [Click("#btn_print_pack_logistics,#btn_print_pack_logistics_more")]
        [Command("#mnu_print_pack_logistics")]
        void OnCommandPrintLogistics(Element btn)
        {
            // Before choosing cloud or system printing, the checks run in order: empty logistics
            // numbers, labels already printed, carriers that match, and then the shared validity
            // check.
            List<long> ids = Q("#stock_pack_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要打印的装箱单");
                return;
            }
            if (!JudgeLogisticsNo())
            {
                return;
            }
            if (!JudgePackLogisticsPrintStatus())
            {
                return;
            }

            SelectOrders result = GetSelectedOrders("物流公司不一致，请重新选择", true);
            if (result == null) return;

            if (UtilsFunction.IsInvalidForPackLogisticsPrintInfo(ids, this, errorWin))
            {
                return;
            }

            if (CloudPrint.IsCloudPrint(result.logistics))
            {
                this.CloudPrintPackLogistics(result, btn, this, ids, stockoutType);
            }
            else
            {
                this.SystemPrintPackLogistics(result, btn, this, ids, stockoutType);
            }
        }

        void CloudPrintPackLogistics(SelectOrders result, Element btn, Window owner, List<long> ids, int stockOutType)
        {
            // The print kind comes from the carrier's cloud-print type. Preview is limited to 5
            // boxes; printing goes through the external module, which receives the box ids,
            // carrier and stockoutType.
            int printType = CloudPrint.GetPrintTemplateType(result.logistics, false);
            PrintOrderCfg cfg = StockSalesPrintSettingWindow.Get(owner, printType,
              result.logistics, btn.Test("#btn_print_pack_logistics_more") ? false : true);
            if (cfg == null) return;
            switch (cfg.action)
            {
                case "preview":
                    if (result.orders.Count > 5)
                    {
                        Alert("第三方打印预览暂不能超过5个单据！");
                        return;
                    }
                    CloudPrintTemplate doc = CloudPrint.GetCloudPrintTemplate(cfg.template, cfg.printer);
                    List<PrintData> orderdata = PrintDataUtils.GetPackOrderLogisticsInfo(ids, doc, stockOutType);
                    Dictionary<string, object> param = new Dictionary<string, object>(){
                        {"template",cfg.template},
                        {"printer",cfg.printer},
                        {"order",orderdata},
                        {"type",CloudPrint.GetPrintMethod(result.logistics)},
                        {"doc",doc}
                    };
                    if (this.DoModal<CloudPrintPreviewWindow, Dictionary<string, object>>(null, param) != 1)
                    {
                        break;
                    }
                    goto case "print";
                case "print":
                    ExternalPrintUtils.ModulePrintPackOrder<Dictionary<string, object>>(this, ids, result.logistics, stockOutType);
                    RefreshSelectedPackOrder();
                    break;
            }
        }

        void SystemPrintPackLogistics(SelectOrders result, Element btn, Window owner, List<long> ids, int stockOutType)
        {
            // fill_logistics is handled as preview. After a real print, the boxes get logistics
            // print status 1 through the temp import table.
            PrintOrderCfg cfg = StockSalesPrintSettingWindow.Get(owner, 2, 
                result.logistics, btn.Test("#btn_print_pack_logistics_more") ? false : true);
            if (cfg == null) return;
            switch (cfg.action)
            {
                case "fill_logistics":
                    goto case "preview";
                case "preview":
                    Func<PrintTemplate, List<long>, object, List<PrintData>> getPrintData = (PrintTemplate template, List<long> orders, object ext) =>
                    {
                        return PrintDataUtils.GetPackOrderLogisticsInfo(orders, template, stockOutType);
                    };
                    if (this.DoModal<PrintPreviewWindow, PrintPreviewParams>(null, new PrintPreviewParams()
                    {
                        Template = cfg.template,
                        Orders = result.orders,
                        More = true,
                        Other = null,
                        GetPrintData = getPrintData
                    }) != 1)
                    {
                        break;
                    }
                    goto case "print";
                case "print":
                    PrintTemplate doc = PrintTemplate.Load(cfg.template, cfg.printer, false);
                    List<PrintData> orderdata = PrintDataUtils.GetPackOrderLogisticsInfo(ids, doc, stockOutType);
                    foreach (PrintData data in orderdata)
                    {
                        PrintTemplate.SimplePrint(doc, "物流单", data.Order, data.Tables, cfg.copies);
                    }
                    DB.Exec("sys_import_tmp", JSON.Stringify(ids));
                    DB.Exec("stockout_split_pack_order_chg_status", 1);
                    RefreshSelectedPackOrder();
                    break;
            }
        }

        /// <summary>
        /// Collects the checked visible boxes and compares each one with the first box that has a
        /// carrier. Rows are compared by carrier id, or by "logistics_type-bill_type" text such as
        /// "2-1" when allowSameLogisticsType is on.
        /// </summary>
        SelectOrders GetSelectedOrders(string tip, bool forceLogisticsSame = false)
        {
            List<long> orders = new List<long>();
            int logisticsId = 0;
            string logisticsType = string.Empty;
            bool quit = false;
            bool check = true;
            bool allow = this.allowSameLogisticsType;
            Q("#stock_pack_list").ForEach(
                (Element element) =>
                {
                    int rowLogisticsId = element.GetData("logistics_id", 0);
                    // Once a baseline carrier exists or a row has been added, later rows are
                    // compared. A leading row with no carrier makes the baseline 0, so later rows
                    // must also have no carrier to match.
                    if (logisticsId > 0 || orders.Count > 0)
                    {
                        bool f;
                        if (allow)
                        {
                            string mbs = Cache.GetItem("cfg_logistics_setting.logistics_type", rowLogisticsId) + "-" + 
                                Cache.GetItem("cfg_logistics_setting.bill_type", rowLogisticsId);
                            f = logisticsType == mbs;
                        }
                        else
                        {
                            f = logisticsId == rowLogisticsId;
                        }
                        if (!f)
                        {
                            // In forced mode a mismatch alerts and returns null. Otherwise the
                            // operator is asked once, and after accepting, later mismatches pass
                            // silently.
                            if (forceLogisticsSame)
                            {
                                quit = true;
                                Alert(tip);
                                return true;
                            }
                            if (check && !Confirm(tip))
                            {
                                quit = true;
                                return true;
                            }
                            check = false;
                        }
                    }
                    else if (rowLogisticsId > 0)
                    {
                        logisticsId = rowLogisticsId;
                        logisticsType = Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId) + "-" +
                            Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId);
                    }
                    orders.Add(element.RecId());
                    return false;
                }, ":root > tr:checked:not([hidden])");
            if (quit)
            {
                return null;
            }
            if (orders.Count == 0)
            {
                Alert("请选择要打印的装箱单");
                return null;
            }
            // Forced mode also refuses a selection where no box has a carrier.
            if (forceLogisticsSame && logisticsId == 0)
            {
                Alert("装箱单未设置物流公司");
                return null;
            }
            return new SelectOrders { orders = orders, logistics = logisticsId };
        }

        bool JudgePackLogisticsPrintStatus()
        {
            bool quit = false;
            Q("#stock_pack_list").ForEach(
                (Element element) =>
                {
                    // Any checked box whose logistics_print_status is 2 blocks the print and is
                    // named in the alert.
                    int logisticsPrintStatus = element.GetData("logistics_print_status", 0);
                    if (logisticsPrintStatus == 2)
                    {
                        Alert("箱子" + element.Field("pack_no").StringValue + "的物流单已打印");
                        quit = true;
                        return true;
                    }
                    return false;
                }, ":root > tr:checked:not([hidden])");
            if (quit)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 打印装箱单物流单时判断物流单是否填写
        /// </summary>
        bool JudgeLogisticsNo()
        {
            bool quit = false;
            Q("#stock_pack_list").ForEach(
                (Element element) =>
                {
                    //判断物流单号是否为空
                    String logisticNoSession = element.Field("logistics_no").StringValue;
                    int logisticsId = element.GetData("logistics_id", 0);
                    int logisticsType = Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId).ToInteger();
                    int receiptType = Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId).ToInteger();
                    // The same rule as JudgeStockoutLogisticsNo, applied to each checked box's own
                    // carrier and number.
                    if (string.IsNullOrEmpty(logisticNoSession) && logisticsType != 1 && receiptType != 0)
                    {
                        object pack_no = element.Field("pack_no").GetValue();
                        Alert("装箱单号" + pack_no + "物流单号为空");
                        quit = true;
                        return true;
                    }
                    return false;
                }, ":root > tr:checked:not([hidden])");
            if (quit)
            {
                return false;
            }
            return true;
        }

        [Command("#mnu_create_logistics_no")]
        void OnCommandCreateLogisticsNo()
        {
            List<long> ids = Q("#stock_pack_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择箱子");
                return;
            }
            SelectOrders result = GetSelectedOrders("物流公司不一致，请重新选择", true);
            if (result == null) return;

            // The carrier comes from the first checked box. GetSelectedOrders above has already
            // required all checked boxes to share it, or its type when the setting allows it; each
            // box's waybill is requested from its own carrier below.
            Element selectedPack = Q("#stock_pack_list > tr:checked");
            int logisticsId = selectedPack.GetData("logistics_id", 0);

            Row billTypeRow = DB.Row("cfg_logistics_get", logisticsId);
            int gotBillType = 0;
            if (billTypeRow != null)
            {
                gotBillType = billTypeRow["bill_type"].ToInteger();
            }
            if (gotBillType == 0)
            {
                Alert("该物流公司不支持热敏");
                return;
            }
            List<object> detailParams = new List<object>();
            Q("#stock_pack_list").ForEach(
                (Element element) =>
                {
                    // Each checked box produces one result row [pack_id, message, flag]: flag 1
                    // carries a new number, flag 0 carries a failure or a note that the box
                    // already had a number.
                    bool needLogisticsNo = true;
                    int packId = element.GetData("pack_id", 0);
                    if (!string.IsNullOrEmpty(element.Field("logistics_no").StringValue))
                    {
                        needLogisticsNo = false;
                    }
                    else
                    {
                        Row sysExtCmd = DB.Row("sys_ext_cmd", "logistics", "multi_get_waybill", element.GetData("logistics_id", 0), stockoutId, element.Field("pack_no").GetValue());
                        if (sysExtCmd["success"].ToBool())
                        {
                            // The fetched number is also shown in the row at once, before the
                            // procedure call below.
                            element.Field("logistics_no").SetValue(sysExtCmd["msg"]);
                            detailParams.Add(new object[] { packId, sysExtCmd["msg"], 1 });
                        }
                        else
                        {
                            detailParams.Add(new object[] { packId, sysExtCmd["msg"], 0 });
                        }
                    }
                    if (!needLogisticsNo)
                    {
                        detailParams.Add(new object[] { packId, "该箱物流单号不为空", 0 });
                    }
                }, ":root > tr:checked:not([hidden])");
            if (detailParams.Count > 0)
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                // The procedure returns the boxes that failed, which are then shown in an error
                // list.
                RowSet for_logistics_rows = DB.Rows("stockout_split_pack_order_for_logistics");
                if (for_logistics_rows.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "生成物流单号失败原因",
                        Key = "pack_id",
                        Head = new TupleList() {
                            { "pack_no","装箱单号" }, 
                            { "error","错误原因" }
                        },
                        Rows = for_logistics_rows
                    });
                }
            }
        }

        [Command("#mnu_create_master_logistics")]
        void OnCommandCreateMasterLogisticsNo()
        {
            // Requests a master/child waybill for every box of the stockout without a logistics
            // number, in one call with comma-joined pack ids. Every box's carrier must match the
            // stockout's master carrier.
            List<long> ids = Q("#stock_pack_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择箱子");
                return;
            }
            // An unfinished order needs confirmation, since boxes added later will not be in this
            // request.
            if (!OnCheckStockNum() && !Confirm("当前订单未全部完成装箱，确定获取子母单？"))
            {
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(new List<long>() { stockoutId }));
            RowSet orders = DB.Rows("stockout_split_pack_orders_get");
            if (orders == null || orders.Count == 0)
            {
                Alert("出库单下没有箱子");
                return;
            }

            int masterLogisticsId = 0;
            List<long> requestPackIds = new List<long>();
            foreach (Row row in orders)
            {
                masterLogisticsId = row["master_logistics_id"].ToInteger();
                if (masterLogisticsId != row["logistics_id"].ToInteger())
                {
                    Alert("出库单和所有箱子的物流公司不一致，不能获取子母单");
                    return;
                }
                if (string.IsNullOrEmpty(row["logistics_no"].ToString()))
                {
                    requestPackIds.Add(row["pack_id"].ToLong());
                }
            }
            // When every box already has a number, nothing is requested.
            if (requestPackIds.Count == 0)
            {
                return;
            }
            string requestPackIdsStr = string.Join(",", requestPackIds);
            try
            {
                Row sysExtCmd = DB.Row("sys_ext_cmd", "logistics", "master_get_waybill", masterLogisticsId,
                        stockoutId, requestPackIdsStr);
            }
            catch (Exception ex)
            {
                // A failed request is shown as an alert, and the boxes reload either way.
                Alert(ex.Message);
            }
            ReloadPackDetail(stockoutId);
        }

        /// <summary>
        /// 重置按钮的响应函数
        /// </summary>
        [Click("#btn_reset")]
        void OnClickBtnReset()
        {
            //重置出库单ID
            stockoutId = 0;

            //清空交易记录
            Q("#txt_result").SetValue(string.Empty);

            //清空出库单号及备注
            Q("#txt_record").SetValue(string.Empty);
            // Clears the input boxes and carrier choice so the next order starts with no leftover
            // text.
            Q("#edt_scan_no").SetValue(string.Empty);
            Q("#edt_barcode").SetValue(string.Empty);
            Q("#logistics_list").SetValue(0);

            //重置校验量及货品总数
            Q("#txt_packcount").SetValue(0);
            Q("#txt_goodscount").SetValue(0);
            Q("#txt_scan_goodscount").SetValue(0);

            //清空装箱信息
            Q("[field='logistics_no']").SetValue(string.Empty);
            Q("[field='package_weight']").SetValue(string.Empty);
            Q("[field='estimate_weight']").SetValue(string.Empty);
            Q("[field='buyer_nick']").SetValue(string.Empty);
            Q("[field='picker_id']").SetValue(0);
            Q("[field='buyer_message']").SetValue(string.Empty);
            Q("[field='custom_remark']").SetValue(string.Empty);

            //清除订单明细货品表
            Q("#stockout_order_detail_list").ListViewClear();

            //清除装箱单列表
            Q("#stock_pack_list").ListViewClear();

            // Clearing the box-code list restarts the repeat check for the next order, and
            // lastPack false means the next order must pack a final box before it can be
            // inspected.
            boxcodeIdList.Clear();
            lastPack = false;
        }

        /// <summary>
        /// 监听校验量修改
        /// </summary>
        [EditValueChanged("[field='check_num']")]
        void OnEditCheckNumChange(Element e)
        {
            // Validates the input, then derives scan_num as check_num minus have_pack_num, floored
            // at 0. For example check 8 with 6 packed gives scan 2, and check 4 with 6 packed
            // gives 0.
            Element thisElement = e.SelectParent("tr");
            checkInputNum(thisElement, "check_num");

            decimal haveNum = thisElement.Field("check_num").DecimalValue;
            decimal havePackNum = thisElement.Field("have_pack_num").DecimalValue;
            if (haveNum < havePackNum)
            {
                thisElement.Field("scan_num").SetValue(0);
            }
            else
            {
                thisElement.Field("scan_num").SetValue((haveNum - havePackNum).ToString());
            }

            //修改数量后将该货品置顶
            Q("#stockout_order_detail_list").Insert(thisElement, 1, true);
            Q("#stockout_order_detail_list").Child(1).SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();

            OnRefreshBgColor(thisElement, false);
            OnCalEstimateWeight();
            OnCalcGoodsCount();
        }

        /// <summary>
        /// 监听扫描量修改
        /// </summary>
        [EditValueChanged("[field='scan_num']")]
        void OnEditScanNumChange(Element e)
        {
            // A scan cannot exceed the unpacked amount. Example: not_have_pack_num 4 and scan 5
            // restores check_num to the packed amount, zeroes the scan and alerts; scan 3 with 6
            // packed sets check_num to 9.
            Element thisElement = e.SelectParent("tr");
            checkInputNum(thisElement, "scan_num");
            decimal scanNum = thisElement.Field("scan_num").DecimalValue;
            decimal havePackNum = thisElement.Field("have_pack_num").DecimalValue;
            decimal notHavePackNum = thisElement.Field("not_have_pack_num").DecimalValue;

            //扫描量过量需要进行提示
            if (scanNum > notHavePackNum && scanNum != 0)
            {
                thisElement.Field("check_num").SetValue(havePackNum.ToString());
                thisElement.Field("scan_num").SetValue(0);
                Alert("扫描量不能大于未装箱的数量");
                return;
            }
            decimal checkNum = scanNum + havePackNum;
            thisElement.Field("check_num").SetValue(checkNum.ToString());

            //修改数量后将该货品置顶
            Q("#stockout_order_detail_list").Insert(thisElement, 1, true);
            Q("#stockout_order_detail_list").Child(1).SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();

            OnRefreshBgColor(thisElement, false);
            OnCalEstimateWeight();
            OnCalcGoodsCount();
        }

        /// <summary>
        /// 检查扫描量是否能有效输入
        /// </summary>
        void checkInputNum(Element element, string fieldName)
        {
            string changePackCustomNoFlag = element.Field(fieldName).StringValue;
            // The invalid attribute comes from the edit's own validation. Invalid text is cleared
            // and reported, while an empty field is left alone.
            if (element.Q("tr>[field='" + fieldName + "'][invalid]") != null && changePackCustomNoFlag != string.Empty)
            {
                string fieldType = string.Empty;
                if (fieldName == "scan_num")
                {
                    fieldType = "扫描量";
                }
                else if (fieldName == "check_num")
                {
                    fieldType = "校验量";
                }

                element.Field(fieldName).SetValue(string.Empty);
                Alert(fieldType + changePackCustomNoFlag + "数据无效，请重新输入");
            }
        }

        /// <summary>
        /// 计算被打包的订单
        /// </summary>
        /// <returns></returns>
        bool calculatePackNum(Dictionary<object, object> specDictCache)
        {
            // Fills specDictCache with spec_id mapped to check_num minus have_pack_num for each
            // row with a positive difference, and sets lastPack. Any row with num other than
            // check_num makes lastPack false.
            bool lastPackFlag = true;
            bool correctFlag = true;
            Q("#stockout_order_detail_list").ForEach(
                (Element element) =>
                {
                    int spec_id = element.GetData("spec_id", 0);
                    decimal nowChanged = element.Q("[field='check_num']").DecimalValue - element.Q("[field='have_pack_num']").DecimalValue;
                    //订单对应条码的总数和校验量对不上
                    if (element.Q("[field='num']").DecimalValue != element.Q("[field='check_num']").DecimalValue)
                    {
                        lastPackFlag = false;
                    }
                    //校验量小于已装箱数量
                    if (nowChanged < 0)
                    {
                        // A negative difference fails the call. Rows after it are no longer added,
                        // although rows before it are already in the dictionary.
                        correctFlag = false;
                    }
                    if (correctFlag && nowChanged > 0) //如果没有扫描则不添加 
                        specDictCache.Add(spec_id, nowChanged);
                }, "tr:not(.header)");

            if (lastPackFlag)
            {
                lastPack = true;
            }
            else
            {
                lastPack = false;
            }

            if (correctFlag)
            {
                return true;
            }
            specDictCache = null;
            return false;
        }

        /// <summary>
        /// 验货
        /// </summary>
        [Click("#btn_inspection")]
        void OnClickInspection()
        {
            // Inspection needs every row fully checked and the last pack confirmed (lastPack, set
            // by calculatePackNum when packing).
            if (!OnCheckStockNum())
            {
                ShowMsg("存在未扫描的货品，不能验货");
                return;
            }
            if (!lastPack)
            {
                ShowMsg("最后一箱没有确认装箱，不能验货");
                return;
            }
            OnConfirmStockOut();
        }

        /// <summary>
        /// 装箱按钮的响应函数
        /// </summary>
        [Click("#btn_pack")]
        void OnClickBtnPack()
        {
            //动态装箱，获取装箱单号
            Dictionary<string, object> dbParams = new Dictionary<string, object> ();
            // Packs all pending scan amounts into one new box. The steps are: collect per-spec
            // amounts, validate the weight and its alarms, pick a pack number and logistics
            // number, send the goods rows, confirm on the server, then update counts, print and
            // optionally inspect.
            Dictionary<object, object> specDictCache = new Dictionary<object, object>();

            if (!calculatePackNum(specDictCache))
            {
                ShowMsg("货品的校验量不能小于已装数量");
                return;
            }

            // Nothing pending means no box is created.
            if (specDictCache == null || specDictCache.Count == 0)
            {
                ShowMsg("没有扫描要装箱的货品");
                return;
            }

            if (autoWeight && Q("edit[field='package_weight'][invalid]") != null)
            {
                ShowMsg("重量录入不合法");
                return;
            }

            // Both alarm settings are read for this warehouse and owner. The range check runs only
            // when scale weighing is on.
            bool weightDiffLimitEnabled = Cache.Config.Get("stockout_alarm_weight_exceed_range", false, this.warehouseId,
                ownerId);
            bool alarmForbiddenEnabled = Cache.Config.Get("stockout_alarm_not_allow_weight", false, this.warehouseId,
                ownerId);
            if (weightDiffLimitEnabled && autoWeight &&
                UtilsFunction.IsBeyondWeightRange(Q("[field='package_weight']").DecimalValue,
                    Q("[field='estimate_weight']").DecimalValue, this.warehouseId, ownerId))
            {
                // A weight outside the allowed range is first logged on the trade, then either
                // blocks packing or asks for confirmation, depending on the second setting.
                DB.Exec("sys_import_tmp", JSON.Stringify(new List<long>() { stockoutId }));
                DB.Exec("sales_trade_log_insert", 40, "实际称重与预估重量超出提示范围, " +
                    "预估重量：" + Q("[field='estimate_weight']").DecimalValue + "，实际重量：" +
                    Q("[field='package_weight']").DecimalValue);
                if (alarmForbiddenEnabled)
                {
                    ShowMsg("实际称重与预估重量超出提示范围");
                    return;
                }
                if (!Confirm("实际称重与预估重量差异过大，是否确定装箱？"))
                {
                    return;
                }
            }

            // The pack number comes from the system number sequence and is also used when
            // requesting a waybill for this box.
            Row packRow = DB.Row("gain_fn_sys_no_value", "split_pack_no");
            dbParams["pack_no"] = packRow["name"].ToString();
            dbParams["logistics_id"] = logisticsId;
            dbParams["remark"] = string.Empty;
            // The first box takes the order's logistics number. Later boxes take the master
            // number, a newly requested waybill, or nothing, tried in that order.
            if (Q("#stock_pack_list").AllRowsId().Count == 0)
            {
                dbParams["logistics_no"] = Q("[field='logistics_no']").StringValue;
            }
            else if (autoUseMasterLogisticsNo)
            {
                dbParams["logistics_no"] = Q("[field='logistics_no']").StringValue;
            }
            else if (autoGetLogistics)
            {
                Row billTypeRow = DB.Row("cfg_logistics_get", logisticsId);
                int gotBillType = 0;
                if (billTypeRow != null)
                {
                    gotBillType = billTypeRow["bill_type"].ToInteger();
                }
                if (gotBillType == 0)
                {
                    Alert("自动获取物流单号失败，该物流公司不支持热敏");
                    dbParams["logistics_no"] = string.Empty;
                }
                else
                {
                    Row sysExtCmd = DB.Row("sys_ext_cmd", "logistics", "multi_get_waybill", logisticsId, stockoutId, packRow["name"].ToString());
                    if (sysExtCmd["success"].ToBool())
                    {
                        dbParams["logistics_no"] = sysExtCmd["msg"];
                    }
                    else
                    {
                        Alert("自动获取物流单号失败，" + sysExtCmd["msg"]);
                        dbParams["logistics_no"] = string.Empty;
                    }
                }
            }
            else
            {
                dbParams["logistics_no"] = string.Empty;
            }

            string packInfo = Window.ToQueryParam(dbParams);
            List<object> specCache = new List<object>();

            // Spec ids are collected without duplicates and sent to goods_spec_get2 so each spec's
            // goods fields can be read.
            foreach (object spec in specDictCache.Keys)
            {
                if (!specCache.Contains(spec))
                {
                    specCache.Add(spec);
                }
            }

            DB.Exec("sys_import_tmp", JSON.Stringify(specCache));

            RowSet goods = DB.Rows("goods_spec_get2");
            List<object> dictCache = new List<object>();

            foreach (Row row in goods)
            {
                Dictionary<string, object> temp = new Dictionary<string, object>();

                temp["spec_id"] = row["spec_id"];
                temp["goods_id"] = row["goods_id"];
                temp["spec_no"] = row["spec_no"];
                temp["goods_no"] = row["goods_no"];
                temp["goods_name"] = row["goods_name"];
                temp["spec_name"] = row["spec_name"];
                temp["spec_code"] = row["spec_code"];
                temp["remark"] = row["remark"];

                // Each goods row is sent as [0, query string, 0], with the amount looked up from
                // the per-spec map built by calculatePackNum.
                temp["num"] = specDictCache[row["spec_id"]];

                dictCache.Add(new object[] { 0, Window.ToQueryParam(temp), 0 });
            }
            Row tmp = null;
            try
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(dictCache));

                // The confirm procedure creates the box and returns its pack_id. Any exception
                // stops here with the counts left unchanged.
                tmp = DB.Row("stockout_split_pack_confirm", stockoutId, packInfo);
            }
            catch (Exception ex)
            {
                ShowMsg(ex.Message);
                return;
            }
            long packId = tmp["pack_id"].ToLong();

            // After the last box, focus goes back to the order box for the next order; otherwise
            // it stays on the barcode box.
            if (lastPack)
            {
                ShowMsg("最后一箱装入成功", true);
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
            }
            else
            {
                ShowMsg("装箱成功", true);
                Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0, true);
            }

            // Pending scans are cleared, and check_num becomes the packed amount, so the next box
            // starts from zero scan amounts.
            resetScanNumOnStockoutOrderDetail();
            UpdateHavePackNum();
            Q("[field='estimate_weight']").SetValue(0);
            // The scale weight is saved on the new box only when weighing is on and the weight is
            // positive.
            if (autoWeight && Q("[field='package_weight']").DecimalValue > 0)
            {
                DB.Exec("stockout_split_pack_order_weight", Q("[field='package_weight']").DecimalValue, packId);
            }
            if (autoPrintPack)
            {
                printPackOrder(new List<long>() { packId });
            }
            ReloadPackDetail(stockoutId);
            Q(string.Format("#stock_pack_list > tr[data-pack_id={0}]", packId)).SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();
            
            // Auto-inspection needs the final box, the option turned on, and every row fully
            // checked.
            if (lastPack && autoExamine && OnCheckStockNum())
            {
                OnConfirmStockOut();
            }
        }

        private void resetScanNumOnStockoutOrderDetail()
        {
            // Zeroes every row's pending scan and locks the rows again when editing after scanning
            // is enabled.
            Q("#stockout_order_detail_list").ForEach(
                (Element element) =>
                {
                    element.Field("scan_num").SetValue(0);

                    //不允许再编辑扫描量
                    AllowEditStockoutOrderDetailNum(element, false);
                }, ":root > tr:not(.header)");
        }

        /// <summary>
        /// 更新已装箱数量，若装箱数量大于等于校验量，从未装箱货品中移除
        /// </summary>
        void UpdateHavePackNum()
        {
            // Sets have_pack_num to check_num and recomputes not_have_pack_num for each non-header
            // row. For example num 10 and check 10 give 10 packed and 0 left, and that row moves
            // to the bottom.
            Element stockoutOrderDetail = Q("#stockout_order_detail_list");
            foreach (Element element in stockoutOrderDetail.Children)
            {
                if (element.Test(".header"))
                {
                    continue;
                }
                element.Q("[field='have_pack_num']").SetValue(element.Q("[field='check_num']").IntegerValue);
                element.Q("[field='not_have_pack_num']").SetValue(element.Q("[field='num']").IntegerValue - element.Q("[field='have_pack_num']").IntegerValue);
                //已装箱数量从未装箱货品中移除
                if (element.Q("[field='not_have_pack_num']").DecimalValue == 0)
                {
                    stockoutOrderDetail.Insert(element, Q("#stockout_order_detail_list").ChildrenCount, true);
                }
            }
        }
    }
}
