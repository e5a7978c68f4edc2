/*
 * Runs a barcode-driven inspection of non-sales stock-out orders. An operator scans an optional
 * picker badge, then an order number, then goods barcodes, and the window confirms the order
 * through the database once every examined row's check_num equals its num. One scan box is routed
 * by the #control_list mode (1 picker, 2 order, 3 goods), and each handler moves that mode on to
 * the next step after a success. Handlers share the loaded order ID (0 means none), the chosen
 * picker, the per-order list of unknown specs already reported, and flags read from configuration
 * at load. Row colours, attributes and data values on #goods_list hold per-item progress, which
 * OnCheckStockNum, OnCalcGoodsCount and OnConfirmStockOut read back.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using Microsoft.CSharp.RuntimeBinder;

namespace RaldeRix.Control
{
    /// <summary>
    /// Binds the window to its HTML view. Every handler below finds elements of that view by
    /// selector, so renaming an id in the view breaks the matching Q call here.
    /// </summary>
    [Window(View = "stock_out/stockout_unsales/stockout_inspection.html", Title = "非销售出库验货", Style = (Style)0x52000000, Width = 1024, Height = 768)]
    public class StockOutInspectionWindow : BaseWindow<object>
    {
        /// <summary>
        /// Loaded order. 0 means no order is active, and the scan, pick-error and hang paths check
        /// for 0 before acting. OnGetStockoutNo sets it, and a confirmation or a hang resets it to
        /// 0.
        /// </summary>
        long stockoutId = 0;	//出库单ID
        /// <summary>
        /// When above 0, OnLoad fills the five command barcodes below, and OnBtnInputScanNo
        /// compares each scan against them before normal routing.
        /// </summary>
        int openRemotePicking = 0;  //打开远程拣货
        /// <summary>
        /// Set only when the universal-barcode switch is on. OnGetScanNo first requires a non-zero
        /// length, so leaving this empty disables the universal match.
        /// </summary>
        private string universalBarcode = string.Empty;  //通用条码
        private string pickerRemoteNo = string.Empty; //拣货员远程条码
        private string tradeRemoteNo = string.Empty; //出库单远程条码
        private string scanRemoteNo = string.Empty; //扫描条码远程条码
        private string hangRemoteNo = string.Empty; //挂单远程条码
        private string pickErrorRemoteNo = string.Empty; //拣货出错远程条码
        /// <summary>
        /// 0 or 1 from DB config. When 0, the picker step (mode 1) is hidden and disabled, and the
        /// flow starts at order scanning.
        /// </summary>
        private int examineRegPicker = 0; // 验货登记拣货员
        /// <summary>
        /// When above 0, pick errors are registered without a Confirm prompt, and the message also
        /// raises an Alert.
        /// </summary>
        private int autoPickErr = 0;  //校验量超过出库量时自动登记拣货出错
        private int autoEditable = 0;  // 扫描货品条码时自动修改校验量控件不可编辑
        private int openVoicePrompt = 0;  //是否打开语音提示
        private int openGoodsSequence = 0; //是否打开货品排序
        /// <summary>
        /// Spec IDs that are not on the current order and have already been registered as pick
        /// errors. This keeps MarkGoodsSpecPickError from registering the same spec twice. A new
        /// list is created for each new or confirmed order.
        /// </summary>
        private List<object> specIdArr;  //出库单不存在的商品列表
        /// <summary>
        /// Null when the WAV files fail to load. Every Play call checks for null first.
        /// </summary>
        CommonUtil.WaveOut audio = null;

        /// <summary>
        /// Last picker chosen by scan or dropdown. It is kept across orders, so OnGetStockoutNo can
        /// reuse it and OnPickError can send it to the database.
        /// </summary>
        int pickerId = 0;  // 拣货员ID
        string pickerEmployeeNo = string.Empty;  // 拣货员编号

        int curSpecId = 0;  //当前货品ID
        public StockOutInspectionWindow()
        {

        }

        /// <summary>
        /// Reads server-side settings, adjusts the view for the picker step, applies local display
        /// settings and opens the sounds. This runs before any scan handler, so the flags are set
        /// when scanning starts.
        /// </summary>
        protected override void OnLoad()
        {
            // The code is stored only when the switch is on. With the switch off, universalBarcode
            // stays empty and the universal path never fires.
            if (RaldeRix.Model.DB.Cfg.Get("stockout_open_universal_barcode", 0).ToBool()) {
                universalBarcode = RaldeRix.Model.DB.Cfg.Get("stockout_universal_barcode", string.Empty).Trim();
            }

            openRemotePicking = RaldeRix.Model.DB.Cfg.Get("stockout_open_remote_picking", 0);
            if (openRemotePicking > 0)
            {
                pickerRemoteNo = RaldeRix.Model.DB.Cfg.Get("stockout_picker_no", string.Empty);  //拣货员远程条码
                tradeRemoteNo = RaldeRix.Model.DB.Cfg.Get("stockout_trade_no", string.Empty); //出库单远程条码
                scanRemoteNo = RaldeRix.Model.DB.Cfg.Get("stockout_scan_no", string.Empty); //扫描条码远程条码
                hangRemoteNo = RaldeRix.Model.DB.Cfg.Get("stockout_hang", string.Empty); //挂单远程条码
                pickErrorRemoteNo = RaldeRix.Model.DB.Cfg.Get("stockout_pick_error", string.Empty); //拣货出错远程条码
            }

            examineRegPicker = RaldeRix.Model.DB.Cfg.Get("stockout_examine_register_picker", 0);  //验货登记拣货员 0不启用 1启用
            // Without picker registration, the picker dropdown is disabled, the mode is forced to
            // 2 (order scanning), and the mode-1 option is hidden so it cannot be chosen.
            if (examineRegPicker == 0)
            {  // 不启用验货登记拣货员
                Q("#picker_list").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#control_list").SetValue(2, true);
                Q("#control_list option[value='1']").SetStyleAttr("display", "none", true);
            }

            LoadLocalConfiguration();

            autoPickErr = RaldeRix.Model.DB.Cfg.Get("stockout_examine_auto_pick_err", 0);  //校验量超过出库量时自动登记拣货出错 1启用
            autoEditable = RaldeRix.Model.DB.Cfg.Get("stockout_examine_checknum_editable", 0);  //扫描货品条码时自动修改校验量控件不可编辑 1启用
            // Created here so MarkGoodsSpecPickError can call Contains even before the first order
            // is loaded.
            specIdArr = new List<object>();

            try
            {
                // Sound keys 's', 'f' and 'n' are used later as the success, failure and normal
                // cues. Any load or open error leaves audio null and shows the exception text, and
                // the window still works without sound.
                audio = new WaveOut();
                audio.Load('s', "/wav/success.wav"); //登记拣货员成功 成功确认
                audio.Load('f', "/wav/fail.wav"); //失败提示
                audio.Load('n', "/wav/normal.wav"); //正常提示
                audio.Open();
            }catch(Exception ex)
            {
                audio = null;
                Alert("打开WAV文件失败:" + ex.ToString());
            }
        }

        // 界面加载本地配置
        private void LoadLocalConfiguration()
        {
            // Reads display switches from LDB.Cfg, unlike the DB.Cfg settings read in OnLoad. A
            // switch left at 0 puts a marker attribute on body (nopic, nobarcode, nocheckbox,
            // nologisticsinfo, noremark), which the view uses to hide that part. openVoicePrompt
            // and openGoodsSequence go into fields because later handlers read them.
            int openGoodsPic = RaldeRix.Model.LDB.Cfg.Get("stockout_goodspic_show", 0);
            int openBarcodeShow = RaldeRix.Model.LDB.Cfg.Get("stockout_open_barcode_show", 0);
            int closeAccesskey = RaldeRix.Model.LDB.Cfg.Get("stockout_close_accesskey", 0);
            int openLogisticsInfo = RaldeRix.Model.LDB.Cfg.Get("stockout_open_logistics_info", 0);
            int openRemark = RaldeRix.Model.LDB.Cfg.Get("stockout_open_remark", 0);
            openVoicePrompt = RaldeRix.Model.LDB.Cfg.Get("stockout_open_voice_prompt", 0);
            int openCheckInspection = RaldeRix.Model.LDB.Cfg.Get("stockout_open_check_inspection", 0);
            openGoodsSequence = RaldeRix.Model.LDB.Cfg.Get("stockout_open_goods_sequence", 0);

            if (openGoodsPic == 0)
            {  //未打开货品图片开关
                Q("body").SetAttr("nopic", "true");  // 隐藏货品图片
            }

            if (openBarcodeShow == 0) {
                Q("body").SetAttr("nobarcode", "true");
            }

            if (openCheckInspection == 0)
            {  // 未打开验货选中开关
                Q("body").SetAttr("nocheckbox", "true");
            }

            // Removing the accesskey drops the save button's keyboard shortcut. OnClickTarget
            // restores it as !SPACE.
            if (closeAccesskey > 0)
            {  // 关闭验货确认键
                Q("#btn_save").RemoveAttr("accesskey");
            }

            if (openLogisticsInfo == 0)
            {  // 未打开物流信息展示
                Q("body").SetAttr("nologisticsinfo", true);  // 隐藏物流信息
            }

            if (openRemark == 0)
            {  // 未打开备注展示
                Q("body").SetAttr("noremark", true);  // 隐藏备注
            }
        }

        /// <summary>
        /// Closes the sound device before dropping the reference. specIdArr is also nulled here, so
        /// no handler that touches it may run after unload.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
            audio = null;
            specIdArr = null;
        }

        //点击验货确认
        [Click("#btn_save")]
        void OnClickSave() {
            //全部条码验货
            if (!OnCheckStockNum()) {
                // Any examined row whose check_num differs from num blocks saving, and focus
                // returns to the scan box.
                Alert("请确认出库数量正确!");
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            OnConfirmStockOut();
        }

        //验货选中事件
        [ButtonStateChanged("[field='is_checkbox']")]
        void OnBtnStateChange(Element e)
        {
            // Ticking a row sets check_num to the row's full num, and unticking sets it to 0.
            // Either way scan_type 2 is stored, which later makes OnConfirmStockOut set opcode bit
            // 1 and upload the item list.
            bool isChecked = e.GetValue().ToBool();
            Element tr = e.SelectParent("tr");
            if (isChecked)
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
            // A tick that completes the last mismatched row confirms the order at once, the same
            // as a final scan would.
            if (OnCheckStockNum()) {
                OnConfirmStockOut();
            }
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
        }

        // 点击单选
        [Click("[lp_key]")]
        void OnClickTarget(Element e) {
            // Each lp_key branch applies its display switch immediately by adding or removing the
            // body marker or the accesskey. Only openGoodsSequence and openVoicePrompt become
            // field values; OnRefreshBgColor and the sound calls read them later. Nothing in this
            // method writes LDB.Cfg.
            string lpKey = e.Attr("lp_key");
            // 物品图片
            if (lpKey == "stockout_goodspic_show") {
                bool isOpenPic = Q("#open_pic_show").GetValue().ToBool();
                if (isOpenPic)
                {
                    Q("body").RemoveAttr("nopic");
                }
                else {
                    Q("body").SetAttr("nopic", true);
                }
            }
            // 条码是否打开查看
            else if (lpKey == "stockout_open_barcode_show") {
                bool isOpenBarcodeShow = Q("#open_barcode_show").GetValue().ToBool();
                if (isOpenBarcodeShow)
                {
                    Q("body").RemoveAttr("nobarcode");
                }
                else
                {
                    Q("body").SetAttr("nobarcode", true);
                }
            }
            // 商品列表是否需要排序
            else if (lpKey == "stockout_open_goods_sequence") {
                openGoodsSequence = Q("#open_goods_sequence").GetValue().ToBool() ? 1 : 0;
            }
            // 是否打开声音是否打开
            else if (lpKey == "stockout_open_voice_prompt") {
                openVoicePrompt = Q("#open_voice_prompt").GetValue().ToBool() ? 1 : 0 ;
            }
            // 是否打开确认按键
            else if (lpKey == "stockout_close_accesskey") {
                bool isCloseAccesskey = Q("#close_accesskey").GetValue().ToBool();
                if (isCloseAccesskey)
                {
                    Q("#btn_save").RemoveAttr("accesskey");
                }
                else {
                    Q("#btn_save").SetAttr("accesskey", "!SPACE");
                }
            }
            // 打开验货选中按钮展示
            else if (lpKey == "stockout_open_check_inspection") {
                bool isOpenCheckInspection = Q("#open_check_checkbox").GetValue().ToBool();
                if (isOpenCheckInspection)
                {
                    Q("body").RemoveAttr("nocheckbox");
                }
                else {
                    Q("body").SetAttr("nocheckbox", true);
                }
            }
            // 物流信息展示
            else if (lpKey == "stockout_open_logistics_info") {
                bool isOpenLogisticsInfo = Q("#open_logistics_info").GetValue().ToBool();
                if (isOpenLogisticsInfo)
                {
                    Q("body").RemoveAttr("nologisticsinfo");
                }
                else {
                    Q("body").SetAttr("nologisticsinfo", true);
                }
            }
            // 备注信息展示
            else if (lpKey == "stockout_open_remark") {
                bool isOpenRemark = Q("#open_remark").GetValue().ToBool();
                if (isOpenRemark)
                {
                    Q("body").RemoveAttr("noremark");
                }
                else {
                    Q("body").SetAttr("noremark", true);
                }
            }
        }

        // 货品列表强制修改校验量
        [Command("#mnu_goods_modify")]
        void OnForceModifyCheckNum(Element e)
        {
            // Acts on the selected row. Rows that need no inspection are refused, since
            // OnCheckStockNum skips them anyway.
            Element goods = Q("#goods_list>tr:checked");
            if (goods.GetData("is_not_need_examine", 0) > 0) {
                Alert("货品无需验货不用强制修改校验量");
                return;
            }
            // Rows carrying is_checked were tagged by a completed OnConfirmStockOut and are left
            // alone. Otherwise the check_num editor's disabled state bit is changed and scan_type
            // 2 is stored, so the quantity is reported as a manual check when the order is
            // confirmed.
            if (!goods.AttrExists("is_checked"))
            {
                goods.Field("check_num").SetState(0, ElementState.STATE_DISABLED, true);
                goods.SetData("scan_type", 2);
            }
        }

        //点击扫描验货
        [Click("#btn_input_scan_no")]
        void OnBtnInputScanNo()
        {
            // Command barcodes are tested first, so a scan equal to one of them never reaches the
            // picker, order or goods lookup. Each match clears and refocuses the input before
            // acting.
            string inputScanNo = Q("#edt_scan_no").GetValue().ToString().Trim();
            Element controlList = Q("#control_list");
            Element elscanInput = Q("#edt_scan_no");  // 条码输入框
            // 是否打开远程拣货功能
            if (openRemotePicking > 0) {
                if (inputScanNo == pickerRemoteNo)
                {  // 拣货员条码不为空，并且等于远程条码则切换到拣货员选择并且条码清空
                    if (examineRegPicker > 0)
                    {   // 打开验货登记拣货员
                        controlList.SetValue(1, true);
                        elscanInput.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                        return;
                    }
                    else
                    {
                        elscanInput.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                        return;
                    }
                }

                if (inputScanNo == tradeRemoteNo)
                {  // 出库单远程条码不为空，并且等于远程条码则切换到出库单扫描并且条码清空
                    controlList.SetValue(2, true);
                    elscanInput.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }

                if (inputScanNo == scanRemoteNo)
                {  // 扫描条码远程条码不为空，并且等于远程条码则切换到商品扫描并且条码清空
                    controlList.SetValue(3, true);
                    elscanInput.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }

                // Clears the input first and then calls OnClickHang, which sets the next mode
                // itself when it hangs the order.
                if (inputScanNo == hangRemoteNo)
                {  // 挂单远程条码不为空，并且等于远程条码则执行挂单操作并且切换到出库单
                    elscanInput.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                    OnClickHang();
                    return;
                }

                // After the error is registered, the mode returns to the start of the flow: 1 when
                // pickers are registered, otherwise 2.
                if (inputScanNo == pickErrorRemoteNo)
                {  // 拣货出错远程条码不为空，并且等于远程条码则执行拣货出错并且切换到拣货员或者出库单扫描
                    elscanInput.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                    OnClickPickError();
                    if (examineRegPicker > 0)
                    {  //  验货登记拣货员 开启
                        controlList.SetValue(1, true);
                    }
                    else
                    {
                        controlList.SetValue(2, true);
                    }
                    return;
                }
            }

            // Mode numbers are 1 picker, 2 order and 3 goods. The next mode is computed as
            // control_list % 3 + 1 or + 2. For example, from mode 1 these give 2 and 3, from mode
            // 2 the + 1 form gives 3, and from mode 3 they give 1 and 2.
            int control_list = Q("#control_list").GetValue().ToInteger();
            switch (control_list) {
                case 1:  // 拣货员
                    // A picker scan is looked up only when registration is on. When it is off, the
                    // input is just cleared and the mode stays.
                    if (examineRegPicker > 0 && OnGetPicker(inputScanNo))
                    {

                        // With no order loaded, the next step is order scanning (1 % 3 + 1 = 2),
                        // and the old list and counter are cleared. With an order already loaded,
                        // the flow goes straight to goods scanning (1 % 3 + 2 = 3).
                        if (stockoutId == 0)
                        {
                            // 未出库验货的出库单验货结果为 100% 切换为出库单输入
                            controlList.SetValue(control_list % 3 + 1, true);
                            Q("#goods_list").ListViewClear();
                            stockoutId = 0;
                            Q("#txt_scan_goodscount").SetValue(0, true);
                        }
                        else
                        {
                            // 出库单输入框
                            controlList.SetValue(control_list % 3 + 2, true);
                        }
                    }
                    elscanInput.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                    break;
                case 2: //出库单
                    // A valid order moves to goods scanning (2 % 3 + 1 = 3). On failure,
                    // ShowErrorMsg has already reset the mode to 2.
                    if (OnGetStockoutNo(inputScanNo))
                    {
                        controlList.SetValue(control_list % 3 + 1, true);
                        Q("#txt_error").SetValue(string.Empty, true);
                    }
                    elscanInput.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                    break;
                case 3:  // 扫描商品条码
                    // OnGetScanNo returns true only when the scan completed and confirmed the
                    // order. Then, with picker registration on, the mode becomes 1 (3 % 3 + 1) if
                    // the LDB setting stockout_scan_picker is on, or 2 (3 % 3 + 2) if not. This
                    // matches the mode ShowErrorMsg chose during confirmation.
                    if (OnGetScanNo(inputScanNo))
                    {
                        if (examineRegPicker > 0)
                        {
                            if (RaldeRix.Model.LDB.Cfg.Get("stockout_scan_picker", 0) > 0)
                            { // 已完成验货登记拣货 切换回拣货员
                                controlList.SetValue(control_list % 3 + 1, true);
                            }
                            else
                            {
                                controlList.SetValue(control_list % 3 + 2, true);
                            }
                        }
                    }
                    elscanInput.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
                    break;
            }
        }

        // 获取商品条码
        private bool OnGetScanNo(string scanNo)
        {
            // Adds one barcode's quantity to its row's check_num. Returns true only if that
            // completed every examined row and the order was confirmed. Every other path returns
            // false and leaves the mode as ShowErrorMsg set it, or unchanged.
            if (scanNo == string.Empty)
            {
                ShowErrorMsg("扫描码不能为空", false, 3, true);
                return false;
            }

            if (stockoutId == 0)
            {
                ShowErrorMsg("请先扫描出库单", false, 3, true);
                return false;
            }

            // 打开通用条码
            if (universalBarcode.Length > 0 && scanNo == universalBarcode) {
                OnConfirmStockOut(true);
                return false;
            }

            int specId = 0;
            decimal num = 0;

            try
            {
                // The owner ID from the bound order header scopes the barcode lookup. The returned
                // row supplies spec_id and a num that is added on each scan.
                int ownerId = Q("#zalnoza_ownerid").GetValue().ToInteger();
                Row spec = UtilsFunction.GetGoodsByBarcode(this, scanNo, ownerId);

                if (spec == null)
                {
                    Alert("没找到该条码对应的货品");
                    Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
                    if (openVoicePrompt > 0 && audio != null)
                    {
                        audio.Play("f", true);
                    }

                    return false;
                }

                specId = spec["spec_id"].ToInteger();
                num = spec["num"].ToDecimal();
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return false;
            }

            Q("#txt_error").SetValue(string.Empty, true);
            
            // 验货查询
            Element goods = Q(string.Format("#goods_list>tr[data-spec_id={0}]", specId));
            // A barcode whose spec has no row on this order counts as a pick error, reported once
            // per spec via specIdArr.
            if (goods == null)
            {   // 商品列表不包含该货品 
                MarkGoodsSpecPickError(specId);
                return false;
            }

            if (specId != curSpecId)
            {
                curSpecId = specId;
            }

            decimal checkedNum = goods.Q("td>edit[field='check_num']").GetValue().ToDecimal();

            // Example: check_num 2 plus a barcode num of 1 gives 3. Rows that need no inspection
            // keep their value but are still recoloured below.
            if (goods.GetData("is_not_need_examine", 0) == 0) {  //货品需要验货则正常计算
                goods.Q("td > edit[field='check_num']").SetValue(checkedNum + num, true);
            }

            if (autoEditable > 0 && goods.GetData("is_not_need_examine", 0) == 0)
            {  //自动修改校验量控件不可编辑则设置不可编辑
                goods.Q("td > edit[field='check_num']").SetState(0, ElementState.STATE_DISABLED, true);
            }

            OnRefreshBgColor(goods);  // 设置颜色
            OnCalcGoodsCount();  //计算验货总数量

            // Stops short of confirmation while any examined row still differs; the row colours
            // show which ones.
            if (!OnCheckStockNum())
            {
                return false;
            }


            //出库单扫描完成 进行自动出库
            OnConfirmStockOut();
            return true;
        }

        // 验货总数量计算
        private void OnCalcGoodsCount()
        {
            // Sums check_num across the data rows, treating negatives as 0, so values 2, -1 and 3
            // give 5. Rows that need no inspection are included, unlike in OnCheckStockNum.
            decimal totalNum = 0;
            ForEach((Element element) =>
                {
                    decimal checkNum = element.Field("check_num").GetValue().ToDecimal();
                    totalNum += (checkNum > 0 ? checkNum : 0);
                }, "#goods_list>tr:not(.header)");

            Q("#txt_scan_goodscount").SetValue(totalNum.ToString(), true);
        }

        // 设置商品颜色效果
        private void OnRefreshBgColor(Element tr)
        {
            // Compares num with check_num and handles three cases. Equal marks the row green and
            // qualified. Fewer leaves it white. More marks it red and registers a pick error once
            // per row.
            decimal specNum = tr.Field("num").GetValue().ToDecimal();
            decimal checkNum = tr.Field("check_num").GetValue().ToDecimal();
            if (specNum == checkNum)
            {
                tr.SetStyleAttr("background", "green", true);
                // With ordering on, a completed row is moved to the position counted up to the
                // first row already marked qualified. When no row is qualified yet, it goes to the
                // end of #goods_list.
                if (openGoodsSequence > 0)
                {
                    int rows = 0;
                    int insertRow = 0;
                    foreach (Element element in Q("#goods_list").Rows())
                    {
                        rows++;
                        if (element.Attr("qualified") != null && element.Attr("qualified").ToInteger() == 1)
                        {
                            insertRow = rows;
                            break;
                        }
                    }
                    Q("#goods_list").Insert(tr, insertRow > 0 ? insertRow : Q("#goods_list").ChildrenCount, true);
                }
                tr.SetAttr("qualified", 1, true);
                if (openVoicePrompt > 0 && audio != null) {
                    audio.Play("n", true);
                }
            }
            else if (specNum > checkNum)
            {
                // Rows that need no inspection keep the yellow background set in OnGetStockoutNo
                // and only show a message.
                if (tr.GetData("is_not_need_examine", 0) > 0)
                {
                    ShowErrorMsg("该货品不需要验货", false, 3, false);
                }
                else
                {
                    tr.SetStyleAttr("background", "white", true);
                }
                if (openVoicePrompt > 0 && audio != null)
                {
                    audio.Play("n", true);
                }
            }
            else {
                tr.SetStyleAttr("background", "red", true);
                // With ordering on, an over-counted row is moved to index 1 of #goods_list.
                if (openGoodsSequence > 0) {
                    Q("#goods_list").Insert(tr, 1, true);
                }
                tr.SetAttr("qualified", 0, true);
                if (openVoicePrompt > 0 && audio != null)
                {
                    audio.Play("f", true);
                }
                // The bPick attribute limits the pick error to one registration per row; a further
                // over-scan of the same row only shows a message. bPick is set even if OnPickError
                // returns false.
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
            }
        }

        //校验量超过货品实际数量
        private void MarkGoodsSpecPickError(int specId)
        {
            // Example: scanning an unknown spec 17 twice registers one pick error. On the second
            // scan, 17 is found in specIdArr and only the message is shown.
            if (specIdArr.Contains(specId))
            {
                ShowErrorMsg("出库单不包含该货品,已经登记拣货出错!", false, 3, false);
                return;
            }

            ShowErrorMsg("出库单不包含该货品" + (autoPickErr > 0 ? ", 自动登记拣货出错 !" : "!"), false, 3, autoPickErr > 0 ? true : false);
            OnPickError("出库单不包含该货品,");
            specIdArr.Add(specId);
        }
       

       // 获取出库单列表
        private bool OnGetStockoutNo(string stockoutNo)
        {
            // Validates and loads one order, binds its header and detail rows, and chooses which
            // picker to show. Returns true once the order is loaded, even if it was confirmed
            // immediately.
            if (stockoutNo == string.Empty)
            {
                ShowErrorMsg("输入不能为空", false, 2, true);
                return false;
            }

            Row trade = DB.Row("stockout_order_get", stockoutNo);
            if (trade == null)
            {
                ShowErrorMsg("单据不存在", false, 2, true);
                return false;
            }

            // Tests bit 1 of consign_status, whose message treats it as already inspected. Then
            // status must equal 55 and src_order_type must not equal 5, each with its own message.
            if ((trade["consign_status"].ToInteger() & 1) > 0)
            {
                ShowErrorMsg("出库单号: " + stockoutNo + " 已出库验货!", false, 2, true);
                return false;
            }

            if (trade["status"].ToInteger() != 55)
            {
                ShowErrorMsg("出库单号: " + stockoutNo + " 状态错误,只有已审核的出库单才能出库验货!", false, 2, true);
                return false;
            }

            if (trade["src_order_type"].ToInteger() == 5)
            {
                ShowErrorMsg("出库单不能是盘点出库单", false, 2, true);
                return false;
            }

            // A new order also starts a fresh list of reported unknown specs.
            stockoutId = trade["stockout_id"].ToInteger();
            specIdArr = new List<object>();

            trade["logistics_name"] = Session.Transform("logistics_name", trade["logistics_id"]);
            Q("#stockout_base_info").Bind(trade);

            // The picker shown is chosen in this order: the order's own picker; otherwise none if
            // registration is off; otherwise the last picked pickerId; otherwise none.
            object stockoutPickerId = trade["picker_id"];
            if (stockoutPickerId.ToInteger() > 0)
            {
                Q("#picker_list").SetValue(trade["picker_id"], true);
                Row picker = DB.Row("hr_employee_picker_get_by_id", stockoutPickerId);
                Q("#edt_user_no_picker").SetValue((picker == null ? string.Empty : ("工号:" + picker["employee_no"])), true);
            }
            else if (examineRegPicker == 0)
            {
                Q("#picker_list").SetValue(0, true);
                Q("#edt_user_no_picker").SetValue(string.Empty, true);
            }
            else if (pickerId > 0)
            {
                Q("#picker_list").SetValue(pickerId, true);
                Q("#edt_user_no_picker").SetValue("工号:" + pickerEmployeeNo, true);
            }
            else
            {
                Q("#picker_list").SetValue(0, true);
                Q("#edt_user_no_picker").SetValue(string.Empty, true);
            }

            // 强制验货设置
            Element goodsList = Q("#goods_list");
            // Clearing before DbBind keeps rows of a previous order out of the list.
            goodsList.ListViewClear();
            goodsList.DbBind("stockout_order_detail_get", stockoutId);
            // 验货数量 = 商品数量
            decimal totalNum = 0;
            decimal totalCheckNum = 0;
            // Every check_num editor starts disabled. Rows whose stored check_num already equals
            // num turn green and qualified, and rows that need no inspection turn yellow,
            // overriding green. The sums fill the two counters; for example, rows 3/3 and 2/0 give
            // 5 and 3.
            foreach (Element goods in goodsList.Rows())
            {
                ImageService.SetElement(goods.Q("picture"), goods.GetData("img_url", string.Empty));
                totalNum += goods.Q("[field=num]").GetValue().ToDecimal();
                totalCheckNum += goods.Q("[field=check_num]").GetValue().ToDecimal();
                if (goods.Q("[field=num]").GetValue().ToDecimal() == goods.Q("[field=check_num]").GetValue().ToDecimal())
                {
                    goods.SetStyleAttr("background", "green", true);
                    goods.SetAttr("qualified", 1, true);
                }
                goods.Q("[field='check_num']").SetState(ElementState.STATE_DISABLED, 0, true);
                if (goods.GetData("is_not_need_examine", 0) > 0)
                {
                    goods.SetStyleAttr("background", "yellow", true);    
                }
            }
            Q("#txt_goodscount").SetValue(totalNum.ToString(), true);
            Q("#txt_scan_goodscount").SetValue(totalCheckNum.ToString(), true);

            // 检查单据数量，自动验货
            if (OnCheckStockNum())
            {
                OnConfirmStockOut();
            }
            return true;
        }

        // 出库单验货
        private void OnConfirmStockOut(bool isUniversal = false)
        {
            // Builds one [spec_id, empty, scan_type] entry per row. A scan_type of 0 becomes 1,
            // rows that need no inspection become 4, and 2 stays as set by ticking or forcing. Any
            // entry above 1 sets opcode bit 1 and sends the list through sys_import_tmp. Example:
            // scan types 0 and 2 give entries 1 and 2 and opcode 1.
            if (stockoutId == 0)
            {
                ShowErrorMsg("请选择出库单", false, 2, true);
                return;
            }

            List<object> itemsTmpArr = new List<object>();
            int opcode = 0;
            foreach (Element goods in Q("#goods_list").Rows())
            {
                int specId = goods.GetData("spec_id", 0);
                int scanType = goods.GetData("scan_type", 0);
                if (scanType == 0)
                {
                    scanType = 1;  // 未验货扫描
                }
                if (goods.GetData("is_not_need_examine", 0) > 0) {
                    scanType = 4;  // 商品无需检查
                }
                itemsTmpArr.Add(new object[] { specId, string.Empty, scanType });
                
                if (scanType > 1)
                {
                    opcode |= 1;
                }
            }

            if (opcode > 0)
            {  // 有验货扫描
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(itemsTmpArr));
            }

            // Bit 8 is added after the upload check, so a universal barcode alone does not upload
            // the list. With entries as in the example above, the opcode becomes 9.
            if (isUniversal)
            {
                opcode |= 8;  // 通用条码
            }

            // The picker sent is the dropdown's current value, which may be 0 when no picker is
            // chosen.
            object pickerId = Q("#picker_list").GetValue();
            Row ret = DB.Row("stockout_order_examine", stockoutId, pickerId, opcode);
            // A non-zero code leaves the order loaded and shows the returned message, so the
            // operator can keep scanning or try again.
            if (ret["code"].ToInteger() != 0)
            {
                ShowErrorMsg(ret["message"].ToString(), false, 2, true);
                return;
            }

            if (openVoicePrompt > 0 && audio != null)
            {
                audio.Play("s", true);
            }

            // After a success, the list is cleared only when the LDB setting
            // stockout_open_goods_list_clear is on. Otherwise it stays visible.
            int openGoodsListClear = Model.LDB.Cfg.Get("stockout_open_goods_list_clear", 0);

            if (openGoodsListClear > 0) {
               Q("#goods_list").ListViewClear();
            }


            ShowErrorMsg("验货完成", true, 2, true);
            // Remaining rows are disabled and tagged is_checked, which OnForceModifyCheckNum then
            // refuses to change. stockoutId returns to 0, so further goods scans ask for an order
            // first.
            S("#goods_list >tr:not(.header)").SetState(ElementState.STATE_DISABLED);
            S("#goods_list >tr:not(.header)").SetAttr("is_checked");
            stockoutId = 0;
            specIdArr = new List<object>();
            Q("#txt_scan_goodscount").SetValue(0, true);
        }

        // 获取挑选员信息
        private bool OnGetPicker(string pickerNo)
        {
            // Looks up the scanned employee number. On success it stores pickerId and
            // pickerEmployeeNo for later orders and shows the number. A missing row, or an
            // employee_id of 0 or less, fails and resets the mode to 1.
            if (pickerNo == string.Empty)
            {
                ShowErrorMsg("拣货员不能为空", false, 1, true);
                return false;
            }
            Row picker = DB.Row("hr_employee_picker_get", pickerNo);
            if (picker != null)
            {
                if (picker["employee_id"].ToInteger() <= 0)
                {
                    ShowErrorMsg("工号不存在", false, 1, true);
                    return false;
                }

                pickerId = picker["employee_id"].ToInteger();
                pickerEmployeeNo = picker["employee_no"].ToString();
                Q("#picker_list").SetValue(picker["employee_id"], true);
                Q("#edt_user_no_picker").SetValue("工号:" + picker["employee_no"], true);
            }
            else
            {
                ShowErrorMsg("该员工不为拣货员", false, 1, true);
                return false;
            }

            Q("#txt_error").SetValue(string.Empty, true);
            return true;
        }

        // 拣货出错登记按钮
        [Click("#btn_pick_error")]
        void OnClickPickError()
        {
            // Passes an empty prefix, so the Confirm text is just the question. The success
            // message alerts only when autoPickErr is on, because then no Confirm was shown.
            if (OnPickError(string.Empty))
            {
                ShowErrorMsg("人工登记拣货出错", false, 1, autoPickErr > 0 ? true : false);
            }
        }

        // 错误内容展示
        private void ShowErrorMsg(string msg, bool bSucceed, int type, bool bAlert = true) {

            // Writes the status text, then always clears and refocuses the scan box. A failure
            // turns the text red, plays the fail sound, optionally alerts, and sets the mode to
            // type, so type names the step to repeat (1 picker, 2 order, 3 goods). A success turns
            // it blue and changes the mode only for type 2.
            Element error = Q("#txt_error");
            error.SetValue(msg, true);

            if (bSucceed)
            {
                error.SetStyleAttr("color", "blue", true);
                if (type == 2) {
                   // 是否开启验货登记拣货员 1启用 0不启用 验货完成 切换到拣货员输入
                    int cfg_stockout_scan_picker = RaldeRix.Model.LDB.Cfg.Get("stockout_scan_picker", 0);
                    // After a confirmed order, the flow restarts at the picker step only when both
                    // the local stockout_scan_picker setting and picker registration are on.
                    // Otherwise it restarts at order scanning.
                    if (cfg_stockout_scan_picker > 0 && examineRegPicker > 0)
                    {
                        Q("#control_list").SetValue(1, true);
                    }
                    else
                    {
                        Q("#control_list").SetValue(type, true);
                    }
                }
            }
            else
            {
                error.SetStyleAttr("color", "red", true);
                if (openVoicePrompt > 0 && audio != null) {
                    audio.Play("f", true);
                }
                if (bAlert) {
                    Alert(msg);
                }
                Q("#control_list").SetValue(type, true);
            }

            Q("#edt_scan_no").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
        }

        // 出库单拣货出错登记
        private bool OnPickError(string msg)
        {
            // Registers a pick error for the loaded order and sends the pickerId field. With
            // autoPickErr at 0 the operator must confirm first. A declined Confirm or a database
            // error returns false.
            if (stockoutId == 0)
            {
                Alert("请选择出库单");
                return false;
            }

            if (autoPickErr == 0 && !Confirm(msg + "确定该出库单拣货出错吗？"))
                return false;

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

        //点击挂起
        [Click("#btn_hang")]
        void OnClickHang()
        {
            // Saves partial progress when some examined row still differs. Each row whose
            // check_num equals num is written with its scan_type through
            // stockout_order_detail_update. The window then returns to the start of the flow and
            // drops the order.
            if (stockoutId == 0) {
                Alert("请选择出库单");
                return;
            }

            //全部核对成功 则自动出库   否则保存临时数据
            if (!OnCheckStockNum())
            {
                // specNum and checkNum are reassigned for each row inside the callback. Rows that
                // need no inspection are also saved when their two values match.
                decimal specNum = 0, checkNum = 0;
                ForEach((Element element) =>
                    {
                        specNum = element.Field("num").GetValue().ToDecimal();
                        checkNum = element.Field("check_num").GetValue().ToDecimal();
                        if (specNum == checkNum) {
                            // 保存单货品验货成功临时数据
                            DB.Exec("stockout_order_detail_update", new Dictionary<string, object>(){ {"stockout_id", stockoutId}, {"spec_id", element.GetData("spec_id", 0)}, {"scan_type", element.GetData("scan_type", 0)} });
                        }
                    }, "#goods_list>tr:not(.header)");

                // With picker registration on, the dropdown and number text are cleared, but the
                // pickerId field keeps its value. OnGetStockoutNo can therefore show that picker
                // again for the next order.
                if (examineRegPicker > 0)
                { // 验货登记拣货员时
                    Q("#control_list").SetValue(1, true);
                    Q("#picker_list").SetValue(0, true);
                    Q("#edt_user_no_picker").SetValue(string.Empty, true);
                }
                else
                {
                    Q("#control_list").SetValue(2, true);
                }

                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
                stockoutId = 0;
             }
         }

        // 改变拣货用户
        [SelectChanged("#picker_list")]
        void OnSelectChangePicker(Element e) 
        {
            // Choosing a picker updates the number text, and also pickerId and pickerEmployeeNo
            // when the database row is found. Choosing 0 only clears the text and leaves pickerId
            // as it was.
            object value = e.GetValue();
            if (value.ToInteger() > 0)
            {
                Row picker = DB.Row("hr_employee_picker_get_by_id", value);
                Q("#edt_user_no_picker").SetValue(picker == null ? string.Empty : ("工号:" + picker["employee_no"]), true);
                if (picker != null)
                {
                    pickerId = picker["employee_id"].ToInteger();
                    pickerEmployeeNo = picker["employee_no"].ToString();
                }
            }
            else
            {
                Q("#edt_user_no_picker").SetValue(string.Empty , true);
            }
        }

        // 检查出库货品数量
        private bool OnCheckStockNum()
        {
            // Returns true when every row with data-is_not_need_examine=0 has check_num equal to
            // num. Rows that need no inspection are skipped, and with no such rows the result is
            // true. Example: rows 3/3 and 2/1 give false.
            bool bCheck = true;
            decimal specNum = 0, checkNum = 0;
            ForEach((Element element) =>
                {
                    specNum = element.Field("num").GetValue().ToDecimal();
                    checkNum = element.Field("check_num").GetValue().ToDecimal();
                    if (specNum != checkNum)
                    {
                        bCheck = false;
                    }
                }, "#goods_list>tr[data-is_not_need_examine=0]:not(.header)");
            return bCheck;
        }
    }
}
