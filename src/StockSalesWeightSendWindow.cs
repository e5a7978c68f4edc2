/*
 * Drives a package-weighing popup for outbound sales orders. The operator scans a trade number;
 * OnClickInputTradeNo loads and checks the order, fills in the estimated weight, package and
 * packager, and stores the order ids in shared fields. OnClickSave then records the weight through
 * stockout_sales_weight, either from the save button, a second scan of the same number, a
 * package-barcode scan, or automatically from the WeightChanged scale callback once a configured
 * delay has passed. After each save the current ids move into prev* fields so OnRevertWeight can
 * re-weigh that order. OnLoad reads config and registers the scale callback, and OnUnload
 * unregisters it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using RaldeRix.Service;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Htmlayout.Window(View="stock_out/stockout_sales/stock_sales_weight_send.html", Title = "包裹称重", Style = Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_SYSMENU | Style.WS_CAPTION | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class StockSalesWeightSendWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Current order ids, which OnClickInputTradeNo sets after a scan; a zero stockoutId or
        /// tradeId means no order is loaded, and OnClickSave refuses to run in that case.
        /// </summary>
        long tradeId = 0;
        long stockoutId = 0;
        string tradeNo = String.Empty;
        int ownerId = 0;
        /// <summary>
        /// 0, 1 or any other value only changes which success message OnClickSave shows.
        /// </summary>
        int isSendGoods = 0;
        int isCheckLogisticsType = 0;
        int isExamineFirst = 0; //是否强制先验货
        /// <summary>
        /// When nonzero, the weight field is fed live from the scale and a save can be triggered by
        /// a timer instead of by a second scan.
        /// </summary>
        int onceWeight = 0; //一次称出多张订单
        int isAlarm = 0;
        int isAlert = 0;
        /// <summary>
        /// Tolerances used by the alarm check in OnClickSave, read only when isAlarm is set.
        /// </summary>
        decimal weightOver = 0;
        decimal weightLow = 0;
        int isRegisterPackager = 0; //是否强制录入打包员
        int packagerId = 0;
        string packagerName = String.Empty;
        /// <summary>
        /// calc_weight of the scanned order; the package-swap formula treats it as already
        /// including the advised package's gross weight.
        /// </summary>
        decimal totalWeight = 0; //商品总重量
        WaveOut audio;
        /// <summary>
        /// Last scale reading divided by 1000; WeightChanged compares against it to skip repeated
        /// identical readings.
        /// </summary>
        decimal lastWeight = 0; //上次称重重量
        /// <summary>
        /// Package most recently chosen, cached so that reselecting the same package does not query
        /// goods_spec_get again.
        /// </summary>
        int lastPackageId = 0;
        decimal lastPackageWeight = 0;
        int advisePackageId = 0; //建议包装材料
        decimal advisePackageWeight = 0;
        /// <summary>
        /// Snapshot of the last saved order, kept so it can be reverted; a scan of a new order
        /// clears it, so revert only works before the next scan.
        /// </summary>
        string prevScanNO = string.Empty;
        long prevStockoutId = 0;
        long prevTradeId = 0;
        int PreOwnerId = 0;
        int prevLogisticsId = 0;
        string prevLogisticsNo = string.Empty;
        int isPackageBarcode = 0;
        /// <summary>
        /// DateTime ticks at which the delay before an automatic save started; 0 disables the timer
        /// check in WeightChanged.
        /// </summary>
        long startWeightTime = 0; //开始称重时间
        /// <summary>
        /// Delay before an automatic save, in ticks (100 ns each); 0 means no timed save.
        /// </summary>
        int onceWeightTime = 0; //判定时间
        /// <summary>
        /// Set by a scan and cleared just before a timed save, so one scan yields at most one
        /// automatic save.
        /// </summary>
        bool bPrompt = false;
        /// <summary>
        /// Print templates cached by GetDocByTemplate under a "templateId__printer" key.
        /// </summary>
        Dictionary<string, object> templates = null;
        int logisticsId = 0;
        string logisticsNo = string.Empty;
        int weightRepeat = 0; //重复称重标识
        int logisticsType = 0;
        bool autoReadEscale = true;
        /// <summary>
        /// Running count of saved orders shown in #count_number; a save that follows a revert does
        /// not increase it.
        /// </summary>
        int SrcOrderNoCount = 0;
        //monitor revert weight event
        bool monitorRevertWeight = false;
        /// <summary>
        /// Resets the weight state, reads every option from config, connects the scale, sets the
        /// initial focus and loads the voice clips. The scale callback is registered here and
        /// released in OnUnload.
        /// </summary>
        protected override void OnLoad()
        {
            totalWeight = 0;
            weightOver = 0;
            weightLow = 0;
            onceWeightTime = 0;
            startWeightTime = 0;
            lastPackageWeight = 0;
            advisePackageWeight = 0;

            //读取数据库配置
            isSendGoods = DB.Cfg.Get("stockout_weight_auto_consign", 0);
            
            // Only when the logistics-type check is on is the stored type restored into the
            // selector; otherwise the selector is hidden and logisticsType stays 0.
            isCheckLogisticsType = DB.Cfg.Get("stockout_weight_check_logistics_type", false) == true ? 1 : 0;
            if (isCheckLogisticsType == 1)
            {
                logisticsType = LDB.Cfg.Get("stockout_weight_logistics_type", 0);
                this.Q("#logistics_type").SetValue(logisticsType);
            }
            else
                this.Q("#div_logistics_type").SetStyleAttr("display", "none");

            weightRepeat = DB.Cfg.Get("stockout_weight_repeat", 0);
            // Examination comes first only when examination is enabled and set to happen before
            // weighing; the second setting defaults to 1.
            if (DB.Cfg.Get("stockout_examine_goods", 0) > 0 && DB.Cfg.Get("stockout_examine_before_weight", 1) > 0)   //全部订单均需验货并验货在称重之前
                isExamineFirst = 1;

            // Registers WeightChanged for scale readings on this window's handle; a failed
            // registration only shows red text, without the fail sound or a popup.
            if (!ElectronicScale.Advise(this.Hwnd(true), WeightChanged))
                this.Q("#txt_tradeerror").SetValue("电子称链接失败").SetStyleAttr("color", "red");
            else
                ShowErrorMsg("电子称链接成功", true);

            isAlarm = DB.Cfg.Get("stockout_alarm_weight_exceed_range", 0);
            if (isAlarm > 0)
            {
                weightOver = DB.Cfg.Get("stockout_weight_over", "0").ToDecimal();
                weightLow = DB.Cfg.Get("stockout_weight_low", "0").ToDecimal();
            }

            isAlert = DB.Cfg.Get("stockout_weight_alert", 0);
            onceWeight = DB.Cfg.Get("stockout_scan_once_weight", 0);
            if (onceWeight > 0)
            {
                // Converts the configured seconds into ticks by multiplying by 10^7, e.g. 1.5
                // seconds gives 15,000,000 ticks.
                onceWeightTime = (int)(DB.Cfg.Get("stockout_scan_once_weight_time", "0").ToDecimal() * 10000000);
            }

            isRegisterPackager = DB.Cfg.Get("stockout_weight_register_packager", 0);
            if (isRegisterPackager > 0)
            {
                // Focus is set through a 10 ms timeout rather than directly. With a packager
                // required, focus goes to the packager field first; otherwise it goes to the
                // trade-number field and the packager inputs are disabled.
                Htmlayout.Window.SetTimeout(() =>
                {
                    this.Q("#edt_packagerno").SetState(ElementState.STATE_FOCUS);
                }, 10);
                this.Q("#scan_packager_after_weight").SetStyleAttr("display", "block");
            }
            else
            {
                Htmlayout.Window.SetTimeout(() =>
                {
                    this.Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                }, 10);
                this.Q("#edt_packagerno").SetState(ElementState.STATE_DISABLED);
                this.Q("#packager_list").SetState(ElementState.STATE_DISABLED);
            }

            isPackageBarcode = DB.Cfg.Get("stockout_weight_package_barcode", 0);
            if (isPackageBarcode > 0)
            {
                this.Q("#edt_barcode").SetState(0, ElementState.STATE_DISABLED);
            }

            bPrompt = false;
            templates = new Dictionary<string, Object>();
            //加载音频
            try
            {
                // A voice type of 1 picks the alternate success clip; any other value picks the
                // default.
                int voiceType = DB.Cfg.Get("stockout_weight_success_voice", 0);
                audio = new WaveOut();
                // Loads one clip per digit character '0' to '9', plus '.', 's' (success) and 'f'
                // (fail), so a weight string such as "1.25" can be played.
                for (int i = 0; i <= 9; i++)
                {
                    char[] chrArr = i.ToString().ToCharArray();
                    audio.Load(chrArr[0], @"/wav/digital/" + chrArr[0] + ".wav");
                }
                audio.Load('.', @"/wav/digital/DIAN.wav");
                audio.Load('s', "/wav/success" + (voiceType == 1 ? "2" : String.Empty) + ".wav");
                audio.Load('f', @"/wav/fail.wav");
                audio.Open();
            }
            catch (Exception e)
            {
                // If loading fails, audio is set to null and the window keeps working without
                // sound; every later use checks for null.
                audio = null;
                Alert("打开WAV文件失败:" + e.ToString());
            }

            this.Q("#count_number").SetStyleAttr("color", "blue");
        }


        /// <summary>
        /// Unregisters the scale callback so readings stop reaching this window, closes the audio
        /// device and clears the per-session state.
        /// </summary>
        protected override void OnUnload()
        {
            startWeightTime = 0;
            ElectronicScale.Unadvise(this.Hwnd(true));

            if (audio != null)
                audio.Close();
            audio = null;
            onceWeight = 0;
            onceWeightTime = 0;
            bPrompt = false;
            templates = null;
            logisticsId = 0;
            logisticsNo = string.Empty;
            weightRepeat = 0;
        }
        
        [Click("#btn_reset_zero")]
        void OnClickResetZero()
        {
            this.SrcOrderNoCount = 0;
            this.Q("#count_number").SetValue(string.Empty);
        }

        /// <summary>
        /// Pre-increments the counter, so the first completed save shows a count of 1.
        /// </summary>
        private void SrcOrderNoCalAdd()
        {
            this.Q("#count_number").SetValue("已完成 " + (++this.SrcOrderNoCount) + " 单");
        }

        /// <summary>
        /// Scale callback. The raw value is divided by 1000, so 1250 becomes 1.25. A changed
        /// reading updates the live display when auto-read is on. In once-weight mode with a
        /// pending scan, the reading also goes straight into the weight field.
        /// </summary>
        void WeightChanged(int weight)
        {
            Int64 nowTicks = DateTime.Now.Ticks;
            decimal tmpWeight = weight.ToDecimal() / 1000;
            if (this.lastWeight != tmpWeight && autoReadEscale)
            {
                this.lastWeight = tmpWeight;
                this.Q("[field='change_weight']").SetValue(tmpWeight.ToString(3));

                if (onceWeight > 0 && onceWeightTime > 0 && bPrompt)
                {
                    this.Q("[field='weight']").SetValue(tmpWeight.ToString(3));
                }
            }

            // Timed save: it fires only when an order is loaded, once-weight mode and a delay are
            // on, a scan is pending and at least onceWeightTime ticks have passed since
            // startWeightTime. bPrompt is cleared first so that the next reading does not save
            // again.
            if (stockoutId > 0 && onceWeight > 0 && onceWeightTime > 0 && ((nowTicks - startWeightTime) >= onceWeightTime) && bPrompt && startWeightTime > 0) //判断包装材料是否操作
            {
                bPrompt = false;
                OnClickSave();
                this.Q("#edt_trade_no").SetValue(string.Empty);
            }
        }
        
        /// <summary>
        /// 保存,包裹称重 
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (tradeId == 0 || stockoutId == 0)
            {
                ShowErrorMsg("请先扫描出库订单", false);
                this.Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                return;
            }

            decimal tmpWeight = 0;
            // Without once-weight mode, the weight is taken now from the last scale reading or the
            // manual field, and negatives are clamped to 0. In once-weight mode WeightChanged has
            // already filled the weight field.
            if (onceWeight == 0)
            {
                if (autoReadEscale)
                    tmpWeight = this.lastWeight;
                else
                {
                    tmpWeight = this.Q("[field='change_weight']").GetValue().ToDecimal();
                }

                if (tmpWeight < 0)
                    tmpWeight = 0;
                this.Q("[field='weight']").SetValue(tmpWeight.ToString());
            }

            if (isAlarm > 0)
            {
                tmpWeight = 0;
                tmpWeight = this.Q("[field='weight']").GetValue().ToDecimal();
                decimal estiWeight = this.Q("#edt_esti_weight").GetValue().ToDecimal();
                decimal calcWeight = tmpWeight - estiWeight;
                // Prompts when weight minus estimate lies outside [-weightLow, weightOver]. For
                // example, with an estimate of 2.000, over 0.2 and low 0.1: 2.25 gives +0.25 and
                // prompts; 1.95 gives -0.05 and passes; 1.85 gives -0.15 and prompts.
                if (calcWeight > weightOver || calcWeight < 0 - weightLow)
                {
                    if (audio != null)
                        audio.Play("f", true);
                    if (!Confirm("实际称重与预估重量超出提示范围,是否继续？"))
                    {
                        this.Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                        return;
                    }
                }
            }

            //判断运费是否已更新
            OnCalcPostCost();

            //录入打包员
            int packager_id = this.Q("#packager_list").GetValue().ToInteger();
            // Read only after OnCalcPostCost, so the freight sent to the database reflects the
            // current weight when auto calculation is on.
            decimal post_cost = this.Q("[field='post_cost']").GetValue().ToDecimal();
            tmpWeight = 0;
            tmpWeight = this.Q("[field='weight']").GetValue().ToDecimal();
            int packageId = this.Q("[field='package_id']").GetValue().ToInteger();

            Row row0;
            try
            {
                // Writes the weight, package, packager and freight for the stockout, then shows
                // the freight that the database returns.
                row0 = DB.Row("stockout_sales_weight", stockoutId, packageId, packager_id, post_cost, tmpWeight);
                this.Q("[field='post_cost']").SetValue(row0["post_cost"].ToString());
            }
            catch (DbException exp)
            {
                // Clearing the start time on failure stops WeightChanged from retrying the save
                // automatically; the order stays loaded so it can be saved again by hand.
                this.startWeightTime = 0;
                ShowException(exp);
                return;
            }

            // A save that follows a revert only clears the flag, so the re-weighed order is not
            // counted twice.
            if (monitorRevertWeight)
            {
                this.monitorRevertWeight = false;
            }
            else
            {
                this.SrcOrderNoCalAdd();
            }
            
            if (isSendGoods == 0)
                ShowErrorMsg("称重成功", true);
            else if (isSendGoods == 1)
                ShowErrorMsg("出库成功", true);
            else
                ShowErrorMsg("发货成功", true);

            // Focus returns to the packager field only when a packager is required and the local
            // option to scan the packager after weighing is set; otherwise it returns to the
            // trade-number field.
            if (isRegisterPackager > 0)
            {
                int value = LDB.Cfg.Get("scan_packager_after_weight", 0);
                if (value > 0)
                    this.Q("#edt_packagerno").SetState(ElementState.STATE_FOCUS);
                else
                    this.Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
            }
            else
                this.Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);

            //语音称重结果
            if (this.Q("#chk_weighting_voice").GetValue().ToBool())
            {
                // Strips trailing zeros from the fractional part before speaking: "1.250" becomes
                // "1.25", and "2.000" becomes "2" because an empty fraction also drops the dot.
                string wight_str = this.Q("[field='weight']").GetValue().ToString();
                var havDot = wight_str.Contains(".");
                if (havDot)
                {
                    int dotIndex = wight_str.IndexOf(".");
                    string subStr = wight_str.Substring(dotIndex + 1, wight_str.Length - dotIndex - 1);
                    string destStr = GetSubStr(subStr);

                    if (destStr == String.Empty)
                        wight_str = wight_str.Substring(0, dotIndex);
                    else
                        wight_str = wight_str.Substring(0, dotIndex + 1) + destStr;
                }

                if (audio != null)
                    audio.Play(wight_str);
            }

            //检查是否需要自动打印物流面单
            if (this.Q("#auto_weight_print").GetValue().ToBool())
            {
                OnClickPrint();
            }

            //保留状态用于驳回称重
            prevScanNO = this.tradeNo;
            // Snapshot for OnRevertWeight, taken before the current ids are cleared; the cleared
            // ids make the next save require a new scan.
            this.prevStockoutId = this.stockoutId;
            this.prevTradeId = this.tradeId;
            this.PreOwnerId = this.ownerId;
            this.prevLogisticsId = this.logisticsId;
            this.prevLogisticsNo = this.logisticsNo;
            tradeId = 0;
            ownerId = 0;
            stockoutId = 0;
            totalWeight = 0;
            tradeNo = String.Empty;
            this.advisePackageId = 0;
            this.advisePackageWeight = 0;
            this.startWeightTime = 0;
            this.logisticsId = 0;
            this.logisticsNo = string.Empty;
        }
        
        /// <summary>
        /// Shows a status message in blue for success or red for failure. On success, flag 0 plays
        /// the success sound unless the weight will be spoken; flag 1 stays silent. A failure
        /// always plays the fail sound, pops an alert only when isAlert is 0, and moves focus to
        /// the trade-number field.
        /// </summary>
        void ShowErrorMsg(string errorMsg, bool bSucceed, int flag = 0)
        {
            Element element = this.Q("#txt_tradeerror");
            element.SetValue(errorMsg);
            if (bSucceed)
            {
                if (flag == 0 && !this.Q("#chk_weighting_voice").GetValue().ToBool() && audio != null)
                    audio.Play("s", true);
                element.SetStyleAttr("color", "blue");
            }
            else
            {
                if (audio != null)
                    audio.Play("f", true);
                element.SetStyleAttr("color", "red");
                if (isAlert == 0)
                    Alert(errorMsg);
                this.Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
            }
        }
        
        /// <summary>
        /// Recalculates freight only when auto calculation is ticked and an order is loaded; a
        /// weight of zero or less is sent as 0. A database error is shown and leaves the freight
        /// field unchanged.
        /// </summary>
        void OnCalcPostCost()
        {
            bool autoCalc = this.Q("#auto_calc_fee").GetValue().ToBool();
            if (!autoCalc || tradeId <= 0 || stockoutId <= 0)
                return;
            decimal weight = this.Q("[field='weight']").GetValue().ToDecimal();
            decimal tmpWeight = 0;
            decimal post_cost = 0;
            if (weight > 0)
                tmpWeight = weight;
            Dictionary<string, Object> criteria = new Dictionary<string, Object> { 
                { "stockout_id", stockoutId }, 
                { "weight", tmpWeight } 
            };
            try
            {
                Row row = DB.Row("stockout_order_postfee_calc", criteria);
                post_cost = row["post_cost"].ToDecimal();
                this.Q("[field='post_cost']").SetValue(post_cost.ToString(4));
            }
            catch (DbException exp)
            {
                ShowException(exp);
                return;
            }
        }

        /// <summary>
        /// Recursively removes trailing '0' characters: "250" becomes "25", "000" becomes "", and
        /// an empty string returns empty.
        /// </summary>
        string GetSubStr(string str)
        {
            var len = str.Length;
            char[] chrArr = str.ToCharArray();
            string destStr = str;
            if (len == 0)
                return string.Empty;
            if (chrArr[len - 1] == '0')
            {
                destStr = GetSubStr(destStr.Substring(0, len - 1));
            }

            return destStr;
        }

        [Click("#btn_weight_print")]
        void OnClickPrint()
        {
            if (stockoutId == 0)
            {
                Alert("请扫描订单");
                return;
            }

            var setting = StockSalesPrintSettingWindow.Get(this, 2, logisticsId, true, true);
            if (setting == null)
                return;

            try
            {
                PrintTemplate template = this.GetDocByTemplate(setting.template, setting.printer);
                var listPrintData = StockSalesPrintWindow.GetBillPrintData(new List<long>() { stockoutId }, template, new RefValue<int>(0), 2);
                // Only the first entry of the print data is printed, because a single stockout id
                // is requested.
                PrintTemplate.SimplePrint(template, "物流单" + logisticsNo, listPrintData[0].Order, listPrintData[0].Tables, setting.copies);
                DB.Exec("stockout_order_printed", stockoutId, 2);
            }
            catch (DbException exp)
            {
                // Only database exceptions are caught here; they are shown as a failure message.
                ShowErrorMsg(exp.ToString(), false);
            }
        }

        [ButtonStateChanged("#auto_read_escale")]
        void OnAutoReadEscale(Element e)
        {
            this.autoReadEscale = e.GetValue().ToBool();
            this.Field("change_weight").ChangeState(this.autoReadEscale, ElementState.STATE_READONLY);

            if (this.autoReadEscale)
            {
                if (onceWeight > 0)
                {
                    onceWeightTime = (int)(DB.Cfg.Get("stockout_scan_once_weight_time", "0").ToDecimal() * 10000000);
                }
            }
            else
            {
                onceWeightTime = 0;
            }
        }
        
        [EditValueChanged("[field='change_weight']")]
        void OnEditChangeWeight(Element e)
        {
            decimal tmpWeight = e.GetValue().ToDecimal();
            if (this.autoReadEscale)
                this.Q("[field='weight']").SetValue(tmpWeight.ToString());
        }
        

        [Click("#btn_input_tradeno")]
        void OnClickInputTradeNo()
        {
            string trade_no = this.Q("#edt_trade_no").GetValue().ToString().Trim();
            if (trade_no == String.Empty)
            {
                ShowErrorMsg("订单编号不能为空", false);
                return;
            }
            this.bPrompt = true;
            if (onceWeight == 0 && this.tradeNo != String.Empty && this.tradeNo == trade_no)
            {
                OnClickSave();
                this.Q("#edt_trade_no").SetValue(String.Empty);
                return;
            }

            this.Q("#edt_trade_no").SetValue(String.Empty); //订单号清空

            Row row = DB.Row("stockout_sales_trade_get", trade_no);

            // trade_num counts the records matching the scan: 0 means not found, and more than 1
            // means the scan matched several orders and the trade number must be scanned instead.
            if (row == null || row["trade_num"].ToInteger() == 0)
            {
                ShowErrorMsg("订单:" + trade_no + "不存在", false);
                return;
            }

            if (isCheckLogisticsType == 1 && row["logistics_type"].ToInteger() != logisticsType)
            {
                ShowErrorMsg("订单的物流公司和限定的物流公司类型不一致", false, 2);
                return;
            }
            if (row["trade_num"].ToInteger() > 1)
            {
                ShowErrorMsg("一个物流单号包含两条或以上订单记录 请扫描订单编号", false, 2);
                return;
            }

            //判断是否是取消状态 则取消继续称重操作
            if (row["freeze_reason"].ToInteger() > 0)
            {
                ShowErrorMsg("订单" + trade_no + " 已经冻结", false);
                return;
            }
            if (row["status"].ToInteger() == 5)
            {
                ShowErrorMsg("订单" + trade_no + " 已取消", false);
                return;
            }

            int consign_status = row["consign_status"].ToInteger();
            // consign_status is tested bitwise: bit 2 means already weighed, which blocks unless
            // repeat weighing is allowed, and bit 1 means examined, which is required when
            // examination comes first.
            if ((consign_status & 2) > 0 && weightRepeat == 0)
            {
                ShowErrorMsg("订单:" + trade_no + " 已经称重", false);
                return;
            }

            if (isExamineFirst > 0 && (consign_status & 1) == 0)
            {
                ShowErrorMsg("订单:" + trade_no + " 需要先验货", false);
                return;
            }

            stockoutId = row["stockout_id"].ToLong();
            tradeId = row["trade_id"].ToLong();
            tradeNo = trade_no;
            ownerId = row["owner_id"].ToInteger();
            row["logistics_name"] = RaldeRix.Service.Session.Transform("logistics_name", row["logistics_id"]);
            logisticsId = row["logistics_id"].ToInteger();
            logisticsNo = row["logistics_no"].ToString();

            // Loading a new order discards the revert snapshot and any pending timer.
            prevScanNO = string.Empty;
            this.prevStockoutId = 0;
            this.prevTradeId = 0;
            this.PreOwnerId = 0;
            this.prevLogisticsId = 0;
            this.prevLogisticsNo = string.Empty;
            startWeightTime = 0;

            int pid = row["packager_id"].ToInteger();
            this.Q("#package_id").DbBindSelect("goods_package_get_by_owner", row["owner_id"].ToInteger());
            // The packager stored on the order takes priority and locks the selector. Otherwise,
            // if no packager is required the selection is cleared; if one is required, the last
            // scanned packager is reused.
            if (pid > 0)
            {
                Row packageRow = DB.Row("hr_employee_packager_get_by_id", pid);
                if (packageRow != null)
                {
                    this.Q("#packager_list").SetValue(pid).SetState(ElementState.STATE_DISABLED);
                    this.Q("#span_user_no_packager").SetValue("工号:" + packageRow["employee_no"]);
                    this.Q("#edt_packagerno").SetState(ElementState.STATE_DISABLED);
                }
            }
            else if (isRegisterPackager == 0)
            {
                this.Q("#packager_list").SetValue(0);
                this.Q("#span_user_no_packager").SetValue(string.Empty);
            }
            else //必须等于扫描录入得到的工号
            {
                if (packagerId > 0)
                {
                    this.Q("#packager_list").SetValue(packagerId);
                    this.Q("#span_user_no_packager").SetValue("工号:" + packagerName);
                }
            }

            //商品重量
            totalWeight = row["calc_weight"].ToDecimal();
            // The advised package's weight is subtracted when another package is chosen, e.g. a
            // total of 2.3 with an advised 0.3 box and a chosen 0.5 box gives an estimate of 2.5.
            advisePackageId = row["package_id"].ToInteger();
            if (advisePackageId > 0)
            {
                Row packageRow = DB.Row("goods_spec_get", advisePackageId);
                advisePackageWeight = packageRow["gross_weight"].ToDecimal();
            }
            else
                advisePackageWeight = 0;

            this.Q("#edt_esti_weight").SetValue(totalWeight.ToString(4));

            //加载订单相关的
            this.Q("#trade_info").Bind(row, null, null, null);
            this.Q("#package_id").SetValue(advisePackageId);

            //读取数据
            decimal tmpWeight = 0;
            if (autoReadEscale == true)
                tmpWeight = this.lastWeight;
            else
            {
                tmpWeight = this.Q("[field='change_weight']").GetValue().ToDecimal();
            }
            // Resetting lastWeight makes the next scale report register as a change and refresh
            // the display, even if the reading is unchanged.
            lastWeight = 0;
            if (tmpWeight < 0)
                tmpWeight = 0;
            this.Q("[field='weight']").SetValue(tmpWeight.ToString());
            ShowErrorMsg(String.Empty, true, 1);
            // Barcode mode waits for a package scan, which then saves. Once-weight mode without a
            // delay saves at once. Any other case starts the timer, which WeightChanged uses in
            // once-weight mode.
            if (isPackageBarcode > 0)
                this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
            else if (onceWeight > 0 && onceWeightTime == 0)
                OnClickSave();
            else		
                startWeightTime = DateTime.Now.Ticks;
        }

        /// <summary>
        /// Loads a print template once per template id and printer pair and reuses it, e.g. id 5 on
        /// printer "P1" is cached under "5__P1".
        /// </summary>
        PrintTemplate GetDocByTemplate(int id, string printer)
        {
            string key = id + "__" + printer;
            if (templates.ContainsKey(key))
                return (PrintTemplate)templates[key];

            templates[key] = PrintTemplate.Load(id, printer, false);
            return (PrintTemplate)templates[key];
        }

        [Click("#btn_weight_setting")]
        void OnClickSetting()
        {
            ((Htmlayout.Window)this).DoModal("LogisticsPrintSetting", null, null);
        }

        [Click("#btn_reset")]
        void OnReset()
        {
            S("#trade_info edit[field]").SetValue(String.Empty);
            if (isRegisterPackager > 0)
            {
                this.Q("#edt_packagerno").SetState(ElementState.STATE_FOCUS);
            }
            else
            {
                this.Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
                this.Q("#edt_packagerno").SetState(ElementState.STATE_DISABLED);
                this.Q("#packager_list").SetState(ElementState.STATE_DISABLED);
            }

            this.Q("[field='package_id']").SetValue(0);
            this.Q("#edt_barcode").SetValue(String.Empty);
            tradeId = 0;
            stockoutId = 0;
            tradeNo = String.Empty;
            ownerId = 0;
        }
        
        [Click("#btn_revert_weight")]
        void OnRevertWeight()
        {
            if (prevStockoutId == 0)
            {
                Alert("第一个订单还没有称重完，无法重称");
                return;
            }

            if (!Confirm("确定驳回重称吗？"))
                return;

            Row row = DB.Row("stockout_order_revert", this.prevStockoutId, 2, 1);
            if (row != null)
            {
                Alert(row["error"].ToString());
                return;
	        }

            this.monitorRevertWeight = true;
            // Barcode mode restores the previous ids so a package scan saves directly. Once-weight
            // mode waits for a fresh scan. Otherwise the previous number is rescanned through
            // OnClickInputTradeNo, which also clears the snapshot.
            if (isPackageBarcode > 0)
            {
                this.Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                this.tradeId = prevTradeId;
                this.ownerId = PreOwnerId;
                this.stockoutId = prevStockoutId;
                this.logisticsId = prevLogisticsId;
                this.logisticsNo = prevLogisticsNo;
            }
            else if (onceWeight > 0)
            {
                this.Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
            }
            else
            {
                this.Q("#edt_trade_no").SetValue(prevScanNO).SetState(ElementState.STATE_FOCUS);
                OnClickInputTradeNo();
            }
            this.Q("#txt_tradeerror").SetValue(string.Empty);
        }
        
        [Click("#btn_escale_setting")]
        void OnClickEscaleSetting()
        {
            // Reconnects the scale callback only when the settings dialog returns 1.
            int flag = DoModal<EScaleSettingWindow, bool>(null, false, null);
            if (flag == 1)
            {
                if (!ElectronicScale.Advise(this.Hwnd(true), WeightChanged))
                    this.Q("#txt_tradeerror").SetValue("电子称链接失败").SetStyleAttr("color", "red");
                else
                    ShowErrorMsg("电子称链接成功", true);
            }
        }
        
        [Click("#btn_input_packager")]
        void OnInputPackager()
        {
            string packagerNo = this.Q("#edt_packagerno").GetValue().ToString();
            string tagPackagerNo = packagerNo.Trim();
            if (tagPackagerNo == String.Empty)
            {
                Alert("打包员不能为空");
                return;
            }

            this.Q("#edt_packagerno").SetValue(String.Empty);
            Row row = DB.Row("hr_employee_packager_get_by_no", tagPackagerNo);
            if (row != null)
            {
                if (row["employee_id"].ToInteger() <= 0)
                {
                    ShowErrorMsg("工号:" + tagPackagerNo + " 不是打包员", false);
                    this.Q("#edt_packagerno").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    this.Q("#packager_list").SetValue(0);
                    this.Q("#span_user_no_packager").SetValue(string.Empty);
                    return;
                }

                this.packagerId = row["employee_id"].ToInteger();
                this.packagerName = row["employee_no"].ToString();
                this.Q("#packager_list").SetValue(row["employee_id"]);
                this.Q("#span_user_no_packager").SetValue("工号" + row["employee_no"].ToString());
                this.Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
            }
            else
            {
                ShowErrorMsg("工号:" + tagPackagerNo + " 不为打包员或者不存在", false);
                this.Q("#edt_packagerno").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                this.Q("#packager_list").SetValue(0);
                this.Q("#span_user_no_packager").SetValue(string.Empty);
                return;
            }
        }
        
        [SelectChanged("#logistics_type")]
        void OnSelectChangeLogisticsType(Element e)
        {
            logisticsType = e.GetValue().ToInteger();
            // Saved to LDB config so that OnLoad restores the same filter next time.
            LDB.Cfg["stockout_weight_logistics_type"] = logisticsType;
        }

        [SelectChanged("#packager_list")]
        void OnSelectChangePackager(Element e)
        {
            int pindex = e.GetValue().ToInteger();
            if (pindex > 0)
            {
                Row row = DB.Row("hr_employee_packager_get_by_id", pindex);
                this.Q("#span_user_no_packager").SetValue("工号" + row["employee_no"].ToString());
                this.packagerId = pindex;
                packagerName = row["employee_no"].ToString();
            }
            else
                this.Q("#span_user_no_packager").SetValue(String.Empty);
        }

        [SelectChanged("[field='package_id']")]
        void OnSelectChangePackage(Element e)
        {
            if (stockoutId == 0)
                return;

            int scanPackageId = e.GetValue().ToInteger();
            if (scanPackageId == 0)
            {
                lastPackageWeight = 0;
                lastPackageId = scanPackageId;
            }
            else if (scanPackageId != lastPackageId)
            {
                Row row = DB.Row("goods_spec_get", scanPackageId);
                lastPackageId = scanPackageId;
                lastPackageWeight = row["gross_weight"].ToDecimal();
            }
            this.Q("#edt_esti_weight").SetValue(totalWeight - advisePackageWeight + this.lastPackageWeight);
        }
        
        [Click("#btn_input_barcode")]
        void OnClickInputBarcode()
        {
            if (isPackageBarcode > 0)
            {
                object packageBarcode = this.Q("#edt_barcode").GetValue();
                if (packageBarcode == null)
                {
                    Alert("请扫描包装条码");
                    this.Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else
                {
                    Row row = DB.Row("goods_goods_package_get", packageBarcode, ownerId);
                    if (row != null)
                    {
                        int packageId = row["spec_id"].ToInteger();
                        if (packageId != 0)
                        {
                            this.Q("[field='package_id']").SetValue(packageId);
                        }
                        else
                        {
                            return;
                        }

                        this.Q("#edt_barcode").SetValue(string.Empty); //扫描完成后清空条码

                        if (packageId != lastPackageId)
                        {
                            lastPackageId = packageId;
                            lastPackageWeight = row["gross_weight"].ToDecimal();
                        }

                        decimal estiWeight = totalWeight - advisePackageWeight + this.lastPackageWeight;
                        this.Q("#edt_esti_weight").SetValue(estiWeight.ToString());
                    }
                    else
                    {
                        ShowErrorMsg("无效包装", false);
                        this.Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                        return;
                    }
                }
                OnClickSave();
            }
        }
    }
}
