/*
 * Runs an outbound inspection station. The operator scans everything into one box, and
 * OnBtnInputScanNo reads that scan according to the #control_list mode: 1 picker number, 2 order
 * number, 3 goods barcode, 4 pick list number. Loading an order calls saveTradeInfo and
 * displayData, which fill the header and the goods list. Each goods scan raises a row's check_num.
 * When every row that needs inspection has check_num equal to num, OnConfirmStockOut sends the
 * per-row scan types and calls stockout_sales_examine. The current order lives in tradeId,
 * stockoutId, logisticsId and logisticsNo; pickRowsDetail and countFlag hold a loaded pick list
 * and the 1-based position in it. Settings come from the shared DB.Cfg and the local LDB.Cfg at
 * load, and several display options can then be toggled live.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    /// <summary>
    /// Binds the class to its HTML view and sets the title, the resizable window styles and a 1024
    /// by 768 starting size.
    /// </summary>
    [Window(View = "stock_out/stockout_sales/stock_sales_inspection.html",
    Title = "出库验货", Style = Style.WS_OVERLAPPEDWINDOW | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME
    , Width = 1024, Height = 768)]

    class StockSalesInspectionWindow : BaseWindow<object>
    {
        /// <summary>
        /// Filled only when the shared switch is on. OnGetScanNo tests Length &gt; 0 before
        /// comparing, so an unset value never matches a scan.
        /// </summary>
        private string universalBarcode = string.Empty;
        /// <summary>
        /// Identifiers of the loaded order, written by saveTradeInfo. Zero means no order is
        /// loaded, and scanning, confirming, printing, hanging and pick errors then refuse to run.
        /// OnConfirmStockOut and OnClickHang reset both to zero.
        /// </summary>
        long tradeId = 0;
        long stockoutId = 0;

        /// <summary>
        /// Nonzero makes OnBtnInputScanNo compare each scan with the remote-control codes below
        /// before the mode dispatch.
        /// </summary>
        int openRemotePicking = 0;//是否打开远程器功能
        /// <summary>
        /// Nonzero keeps mode 1 (picker entry) in use. When zero, LoadSysConfig disables the picker
        /// list and hides that option.
        /// </summary>
        int examineRegPicker = 0;//验货台是否登记拣货员
        /// <summary>
        /// Stays null when the WAV files fail to open. Every Play call in this class checks for
        /// null first.
        /// </summary>
        WaveOut audio;

        /// <summary>
        /// Read only when remote picking is on. Each holds a scan code that triggers an action
        /// instead of a lookup.
        /// </summary>
        String pickerRemoteNo = string.Empty;//遥控器拣货员工号
        string tradeRemoteNo = string.Empty;//遥控器订单成扫描页
        string scanRemoteNo = string.Empty;//遥控器扫描页
        string hangRemoteNo = string.Empty;//遥控器挂起按钮
        string pickErrorRemoteNo = string.Empty;//遥控器拣货出错按钮

        /// <summary>
        /// Nonzero makes OnGetTradeNo reject an order with an empty logistics number when its
        /// logistics_type is above 1.
        /// </summary>
        int examineAutoConsign = 0;//出库验货出库后自动发货
        int openGoodsSequence = 0;//开启货品排序
        int openVoicePrompt = 0;//开启语音提示
        /// <summary>
        /// Nonzero registers pick errors without a confirmation prompt, and the error messages then
        /// say the error was registered automatically.
        /// </summary>
        int autoPickErr = 0;//自动登记拣货出错
        /// <summary>
        /// Nonzero makes each goods scan clear the disabled state of that row's check_num box, so
        /// the count can be typed.
        /// </summary>
        int autoEditable = 0;//校验数量自动置灰

        /// <summary>
        /// Employee id set by a picker scan or by the picker list. It is passed to
        /// stockout_sales_pick_error and shown by displayData when an order has no picker of its
        /// own.
        /// </summary>
        int pickerId = 0;
        /// <summary>
        /// Spec ids already reported as not belonging to the current order. A repeat scan of the
        /// same wrong item then only shows a message; displayData and OnConfirmStockOut replace the
        /// list for each order.
        /// </summary>
        List<object> specIdArr;
        /// <summary>
        /// Spec id of the last scanned goods row. Only a change of spec moves the checked highlight
        /// and, with sequencing on, moves the row to the top.
        /// </summary>
        int curSpecId = 0;
        /// <summary>
        /// Logistics id of the current order. OnClickPrint uses it to find the print setting.
        /// </summary>
        int logisticsId = 0;

        /// <summary>
        /// Loaded print templates keyed as "templateId__printer", so repeated prints load each
        /// template only once.
        /// </summary>
        Dictionary<string, object> templates;

        /// <summary>
        /// Detail rows of the loaded pick list, each read for its src_order_no. Null means no pick
        /// list is active, and ShowErrorMsg then plays the fail sound freely.
        /// </summary>
        RowSet pickRowsDetail;//分拣单详细
        /// <summary>
        /// Remote code that steps to the next order of the pick list.
        /// </summary>
        string pickNextOrder = string.Empty;//遥控器下 一单

        /// <summary>
        /// pickDetailCount is the number of orders in the pick list. countFlag is the 1-based
        /// position of the order on screen, so 0 means none and countFlag == pickDetailCount means
        /// the last order.
        /// </summary>
        int pickDetailCount = 0;
        int countFlag = 0;

        /// <summary>
        /// pickLastOrder tells examineJumpMethod to return to order-level entry (mode 2 or 4)
        /// instead of goods scanning (mode 3). switchFlag is set by a successful confirm and
        /// consumed by the pick-list step at the end of that confirm.
        /// </summary>
        bool pickLastOrder = false;
        bool switchFlag = false;

        /// <summary>
        /// Employee number shown beside the picker list when displayData reuses the station's
        /// picker.
        /// </summary>
        string pickerEmployeeNo = string.Empty;//验货台拣货员工号

        /// <summary>
        /// Nonzero sends the station to mode 4 (pick list) where it would otherwise go to mode 2.
        /// The value follows the local setting and the live checkbox.
        /// </summary>
        int examinePickOrder;//验货台分拣单
        /// <summary>
        /// Set when stockout_sales_examine returns a failure code, so ShowErrorMsg still plays the
        /// fail sound while a pick list is active. Cleared on success.
        /// </summary>
        bool examineErrorFlag = false;//验货台错误标记
        /// <summary>
        /// Logistics number of the current order, used in the print job name.
        /// </summary>
        string logisticsNo = string.Empty;//验货台物流单号
        /// <summary>
        /// Pick list number last entered in mode 4. OnClickPrint passes it to
        /// stockout_order_release_cart.
        /// </summary>
        string curPicklistNO = string.Empty; //分拣单号

        /// <summary>
        /// Creates the collections before any load step runs. It then builds the page, applies the
        /// local display settings and the shared settings, and opens the sounds; only LoadSysConfig
        /// may set the starting #control_list mode.
        /// </summary>
        protected override void OnLoad()
        {
            specIdArr = new List<object>();
            templates = new Dictionary<string, object>();
            LoadSurface();
            LoadLocalConfiguration();
            LoadSysConfig();
            LoadVoice();
        }

        private void LoadSurface()
        {
            // Both pick-list navigation buttons start disabled. They are enabled only when a pick
            // list with more than one order is loaded, or while stepping through one.
            Q("#btn_order_last").SetState(ElementState.STATE_DISABLED);
            Q("#btn_order_next").SetState(ElementState.STATE_DISABLED);
            // Attaches the goods list to the stockout_order_detail_get query, the same query
            // displayData rebinds with the current stockoutId.
            Q("#goods_list").Xcall("attach", new Object[] { "stockout_order_detail_get" });
            // Focus on the scan box is deferred by a 10 ms timer instead of being set directly
            // during load.
            Window.SetTimeout(() =>
            {
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
            }, 10);
        }

        private void LoadSysConfig()
        {
            // The universal barcode is trimmed so it compares equal to the trimmed scan text in
            // OnBtnInputScanNo.
            if (DB.Cfg.Get("stockout_open_universal_barcode", 0).ToBool())
            {
                universalBarcode = DB.Cfg.Get("stockout_universal_barcode", string.Empty).Trim();
            }

            //启用遥控器功能
            openRemotePicking = DB.Cfg.Get("stockout_open_remote_picking", 0);
            // The remote codes are read only when remote picking is on, so with it off every code
            // keeps its empty default and is never consulted.
            if (openRemotePicking > 0)
            {
                pickerRemoteNo = DB.Cfg.Get("stockout_picker_no", String.Empty);
                tradeRemoteNo = DB.Cfg.Get("stockout_trade_no", String.Empty);
                scanRemoteNo = DB.Cfg.Get("stockout_scan_no", String.Empty);
                hangRemoteNo = DB.Cfg.Get("stockout_hang", String.Empty);
                pickErrorRemoteNo = DB.Cfg.Get("stockout_pick_error", String.Empty);
                pickNextOrder = DB.Cfg.Get("stockout_pick_next_order", String.Empty);
            }
            //启用验货台设置拣货员
            examineRegPicker = DB.Cfg.Get("stockout_examine_register_picker", 0);
            // Without picker registration at the station, mode 1 is disabled and hidden. The
            // starting mode is 4 when the local pick-list option is on, otherwise 2.
            if (examineRegPicker == 0)
            {
                Q("#picker_list").SetState(ElementState.STATE_DISABLED);
                Q("#control_list option[value='1']").SetStyleAttr("display", "none");
                Q("#control_list").SetValue(LDB.Cfg.Get("stockout_sales_open_examine_pick", 0) > 0 ? 4 : 2);
            }
            //自动登记拣货出错
            autoPickErr = DB.Cfg.Get("stockout_examine_auto_pick_err", 0);
            //启用校验数量编辑功能
            autoEditable = DB.Cfg.Get("stockout_examine_checknum_editable", 0);
            //出库后自动发货
            examineAutoConsign = DB.Cfg.Get("stockout_examine_auto_consign", 0);
        }

        /// <summary>
        /// Loads the success, fail and normal sounds under the keys s, f and n; later Play calls
        /// use these keys as strings. Any exception leaves audio null and shows an alert, and the
        /// window then runs without sound.
        /// </summary>
        private void LoadVoice()
        {
            try
            {
                audio = new WaveOut();
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Load('n', "/wav/normal.wav");
                audio.Open();
            }
            catch (Exception e)
            {
                audio = null;
                this.Alert("打开WAV文件失败:" + e, false, "仓储管理系统");
            }
        }

        /// <summary>
        /// Writes the chosen auto-print radio value to local config at once. LoadLocalConfiguration
        /// checks the same radio on the next open.
        /// </summary>
        [Click("[name='stockout_examine_auto_print']")]
        private void OnClickRadioSelect(Element e)
        {
            LDB.Cfg["stockout_examine_auto_print"] = e.Attr("value").ToInteger();
        }

        /// <summary>
        /// Reads the local display options, each defaulting to 0, so a missing setting counts as
        /// off. Each option that is off marks the body with a matching no... attribute;
        /// OnClickTarget later adds or removes the same attributes as the options are toggled.
        /// </summary>
        private void LoadLocalConfiguration()
        {
            //读取本地配置信息
            int goodspic_show = LDB.Cfg.Get("stockout_sales_goodspic_show", 0);
            //是否打开客户备注
            int open_customer_remark = LDB.Cfg.Get("stockout_sales_open_customer_remark", 0);
            //是否打开客服备注
            int open_remark = LDB.Cfg.Get("stockout_sales_open_remark", 0);
            //是否打开追加备注
            int open_append_remark = LDB.Cfg.Get("stockout_sales_open_append_remark", 0);
            //是否打开条码显示
            int open_barcode_show = LDB.Cfg.Get("stockout_sales_open_barcode_show", 0);
            //是否打开买家昵称
            int open_buyer_nick = LDB.Cfg.Get("stockout_sales_open_buyer_nick", 0);
            //是否打开收货人姓名
            int open_receiver_name = LDB.Cfg.Get("stockout_sales_open_receiver_name", 0);
            //是否打开收货地址
            int open_receiver_address = LDB.Cfg.Get("stockout_sales_open_receiver_address", 0);
            //是否打开订单物流
            int open_logistics_info = LDB.Cfg.Get("stockout_sales_open_logistics_info", 0);
            //是否关闭快捷键
            int close_accesskey = LDB.Cfg.Get("stockout_sales_close_accesskey", 0);
            //是否开启验货台标靶
            int open_check_inspection = LDB.Cfg.Get("stockout_sales_open_check_inspection", 0);

            // Kept in a field rather than a local because mode selection in examineJumpMethod and
            // in picker entry reads it for the whole session.
            examinePickOrder = LDB.Cfg.Get("stockout_sales_open_examine_pick", 0);

            //开启语音
            openVoicePrompt = LDB.Cfg.Get("stockout_sales_open_voice_prompt", 0);
            //开启货品排序
            openGoodsSequence = LDB.Cfg.Get("stockout_sales_open_goods_sequence", 0);

            // Checks the radio whose value equals the stored setting. With nothing stored, the
            // radio with value 0 is the one selected.
            int autoOpen = LDB.Cfg.Get("stockout_examine_auto_print", 0);//自动打印物流单

            Q(String.Format("[name='stockout_examine_auto_print'][value={0}]", autoOpen)).SetState(ElementState.STATE_CHECKED);

            if (open_customer_remark == 0)
            {
                Q("body").SetAttr("nocustomerremark", "true");
            }

            if (open_remark == 0)
            {
                Q("body").SetAttr("noremark", "true");
            }

            if (open_append_remark == 0)
            {
                Q("body").SetAttr("noappendremark", "true");
            }

            if (goodspic_show == 0)
            {
                Q("body").SetAttr("nopic", "true");
            }

            if (open_barcode_show == 0)
            {
                Q("body").SetAttr("nobarcode", "true");
            }

            if (open_receiver_name == 0)
            {
                Q("body").SetAttr("noreceivername", "true");
            }

            if (open_buyer_nick == 0)
            {
                Q("body").SetAttr("nobuyernick", "true");
            }

            if (open_receiver_address == 0)
            {
                Q("body").SetAttr("noreceiveraddress", "true");
            }

            if (open_logistics_info == 0)
            {
                Q("body").SetAttr("nologisticsinfo", "true");
            }

            //是否开启验货台标靶
            if (open_check_inspection == 0)
            {
                Q("body").SetAttr("nocheckbox", "true");
            }
            // Unlike the display flags, a nonzero value here means "close", and it removes the
            // save button's access key.
            if (close_accesskey != 0)
            {
                Q("#btn_save").RemoveAttr("accesskey");
            }
        }

        /// <summary>
        /// Closes the sound device if it opened and drops the per-session collections and the
        /// logistics id.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
            audio = null;
            specIdArr = null;
            logisticsId = 0;
            templates = null;
        }

        [Click("#btn_redirect")]
        void OnClickRedirect()
        {
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
        }

        /// <summary>
        /// Handles a click on any element that carries an lp_key. The key names the option, and the
        /// value of the matching checkbox decides whether the body flag is removed or set. The
        /// sequencing, voice and pick-list options only update their fields. Nothing is written to
        /// config here, so these changes last only for the open window.
        /// </summary>
        [Click("[lp_key]")]
        void OnClickTarget(Element e)
        {
            var input_key = e.Attr("lp_key");
            switch (input_key)
            {
                //允许客户备注生效
                case "stockout_sales_open_customer_remark":
                    {
                        var open_customer_remark = Q("#open_customer_remark").GetValue().ToBool();
                        if (open_customer_remark)
                        {
                            Q("body").RemoveAttr("nocustomerremark");
                        }
                        else
                        {
                            Q("body").SetAttr("nocustomerremark", true);
                        }
                        break;
                    }
                //开启货品图片显示
                case "stockout_sales_goodspic_show":
                    {
                        var goodspic_show = Q("#open_pic_show").GetValue().ToBool();
                        if (goodspic_show)
                        {
                            Q("body").RemoveAttr("nopic");
                        }
                        else
                        {
                            Q("body").SetAttr("nopic", true);
                        }
                        break;
                    }
                //允许客服备注生效
                case "stockout_sales_open_remark":
                    {
                        var open_remark = Q("#open_remark").GetValue().ToBool();
                        if (open_remark)
                        {
                            Q("body").RemoveAttr("noremark");
                        }
                        else
                        {
                            Q("body").SetAttr("noremark", true);
                        }
                        break;
                    }
                //允许追加备注生效
                case "stockout_sales_open_append_remark":
                    {
                        var open_append_remark = Q("#open_append_remark").GetValue().ToBool();
                        if (open_append_remark)
                        {
                            Q("body").RemoveAttr("noappendremark");
                        }
                        else
                        {
                            Q("body").SetAttr("noappendremark", true);
                        }
                        break;
                    }
                //开启条码显示
                case "stockout_sales_open_barcode_show":
                    {
                        var open_barcode_show = Q("#open_barcode_show").GetValue().ToBool();
                        if (open_barcode_show)
                        {
                            Q("body").RemoveAttr("nobarcode");
                        }
                        else
                        {
                            Q("body").SetAttr("nobarcode", true);
                        }
                        break;
                    }
                //开启买家昵称
                case "stockout_sales_open_buyer_nick":
                    {
                        var open_buyer_nick = Q("#open_buyer_nick").GetValue().ToBool();
                        if (open_buyer_nick)
                        {
                            Q("body").RemoveAttr("nobuyernick");
                        }
                        else
                        {
                            Q("body").SetAttr("nobuyernick", true);
                        }
                        break;
                    }
                //开启收货人姓名
                case "stockout_sales_open_receiver_name":
                    {
                        var open_receiver_name = Q("#open_receiver_name").GetValue().ToBool();
                        if (open_receiver_name)
                        {
                            Q("body").RemoveAttr("noreceivername");
                        }
                        else
                        {
                            Q("body").SetAttr("noreceivername", true);
                        }
                        break;
                    }
                //开启收货地址
                case "stockout_sales_open_receiver_address":
                    {
                        var open_receiver_address = Q("#open_receiver_address").GetValue().ToBool();
                        if (open_receiver_address)
                        {
                            Q("body").RemoveAttr("noreceiveraddress");
                        }
                        else
                        {
                            Q("body").SetAttr("noreceiveraddress", true);
                        }
                        break;
                    }
                //开启订单物流
                case "stockout_sales_open_logistics_info":
                    {
                        var open_logistics_info = Q("#open_logistics_info").GetValue().ToBool();
                        if (open_logistics_info)
                        {
                            Q("body").RemoveAttr("nologisticsinfo");
                        }
                        else
                        {
                            Q("body").SetAttr("nologisticsinfo", true);
                        }
                        break;
                    }
                //开启货品排序
                case "stockout_sales_open_goods_sequence":
                    {
                        // Stored as 1 or 0 so the > 0 checks elsewhere read it the same way as the
                        // loaded setting.
                        openGoodsSequence = Q("#open_goods_sequence").GetValue().ToBool() ? 1 : 0;
                        break;
                    }
                //开启语音提示
                case "stockout_sales_open_voice_prompt":
                    {
                        openVoicePrompt = Q("#open_voice_prompt").GetValue().ToBool() ? 1 : 0;
                        break;
                    }
                //开启验货台分拣单
                case "stockout_sales_open_examine_pick":
                    {
                        // Affects only later mode choices; a pick list already loaded stays
                        // loaded.
                        examinePickOrder = Q("#open_examine_pick").GetValue().ToBool() ? 1 : 0;
                        break;
                    }
                //关闭快捷键
                case "stockout_sales_close_accesskey":
                    {
                        var close_accesskey = Q("#close_accesskey").GetValue().ToBool();
                        if (close_accesskey)
                        {
                            Q("#btn_save").RemoveAttr("accesskey");
                        }
                        else
                        {
                            // Turning the option off again restores the save shortcut as !SPACE.
                            Q("#btn_save").SetAttr("accesskey", "!SPACE");
                        }
                        break;
                    }
                //开启验货台标靶
                case "stockout_sales_open_check_inspection":
                    {
                        var open_check_inspection = Q("#open_check_checkbox").GetValue().ToBool();
                        if (open_check_inspection)
                        {
                            Q("body").RemoveAttr("nocheckbox");
                        }
                        else
                        {
                            Q("body").SetAttr("nocheckbox", true);
                        }
                        break;
                    }
                // Keys not listed here are ignored.
                default:
                    break;
            }
        }

        private void saveTradeInfo(Row tradeInfo)
        {
            // Copies the order identifiers out of the trade row. Scanning, confirming, printing,
            // pick errors and hanging all read these fields, not the row.
            tradeId = tradeInfo["trade_id"].ToInteger();
            stockoutId = tradeInfo["stockout_id"].ToInteger();
            logisticsId = tradeInfo["logistics_id"].ToInteger();
            logisticsNo = tradeInfo["logistics_no"].ToString();
        }

        //扫描或者输入订单创建出库单
        private bool OnGetTradeNo(string tradeNo)
        {
            // An empty scan is rejected before any database call.
            if (tradeNo == string.Empty)
            {
                ShowErrorMsg("输入不能为空", false, 2);
                return false;
            }
            var tradeInfo = DB.Row("stockout_sales_trade_get", tradeNo);
            // A missing row and a trade_num of 0 both count as not found. A trade_num above 1 is
            // rejected further down, after the data has been shown.
            if (tradeInfo == null || tradeInfo["trade_num"].ToInteger() == 0)
            {
                ShowErrorMsg("单据不存在", false, 2);
                return false;
            }

            // The order is saved and displayed before the status checks. A rejected order
            // therefore still shows its header and goods, but the method returns false and the
            // mode stays at 2.
            saveTradeInfo(tradeInfo);

            tradeInfo["logistics_name"] = Session.Transform("logistics_name", tradeInfo["logistics_id"]);
            Q("#sales_trade_base_info").Bind(tradeInfo);

            displayData(tradeInfo);

            // Status 5 is rejected with its own message here; any status above 55 is rejected by a
            // later check.
            if (tradeInfo["status"].ToInteger() == 5)
            {
                ShowErrorMsg("单据已取消", false, 2);
                return false;
            }

            if (tradeInfo["trade_num"].ToInteger() > 1)
            {
                ShowErrorMsg("一个物流单号包含两条或以上订单记录 请扫描订单编号", false, 2);
                return false;
            }

            if (tradeInfo["freeze_reason"].ToInteger() > 0)
            {
                ShowErrorMsg("销售出库 订单: " + tradeNo + " 已经冻结!", false, 2);
                return false;
            }

            // Bit 1 of consign_status marks an order that has already been inspected.
            if ((tradeInfo["consign_status"].ToInteger() & 1) > 0)
            {
                ShowErrorMsg("销售出库 订单: " + tradeNo + " 已出库验货!", false, 2);
                return false;
            }

            if (tradeInfo["status"].ToInteger() > 55)
            {
                ShowErrorMsg("销售出库 订单: " + tradeNo + " 状态错误!", false, 2);
                return false;
            }

            // A logistics_type of 0 is always rejected. Above 1, an empty logistics number is
            // rejected only when auto-consign is on.
            int logistics_type = tradeInfo["logistics_type"].ToInteger();
            if (logistics_type == 0)
            {
                ShowErrorMsg("销售出库 订单: " + tradeNo + " 物流类型未知", false, 2);
                return false;
            }

            if (examineAutoConsign > 0 && tradeInfo["logistics_no"].ToString().Trim() == String.Empty && logistics_type > 1)
            {
                ShowErrorMsg("销售出库 订单: " + tradeNo + " 物流单号为空", false, 2);
                return false;
            }

            // If the loaded goods already all match, the order is confirmed at once; an order with
            // no inspectable rows matches trivially. The method returns true in both cases, and
            // the caller then sets the mode to 3.
            if (OnCheckStockNum())
            {
                OnConfirmStockOut();
            }
            else
            {
                return true;
            }
            return true;
        }

        private bool OnGetScanNo(string scanNo)
        {

            // Goods scanning needs a loaded order. Both refusals use type 3, so ShowErrorMsg
            // leaves the mode unchanged.
            if (scanNo == string.Empty)
            {
                ShowErrorMsg("扫描码不能为空", false, 3);
                return false;
            }

            if (tradeId == 0)
            {
                ShowErrorMsg("请先扫描订单", false, 3);
                return false;
            }

            //通用条码
            if (universalBarcode.Length > 0 && scanNo == universalBarcode)
            {
                // The universal barcode confirms the whole order with bit 8 set in the examine
                // flag. It returns false, so the caller does not run examineJumpMethod again.
                OnConfirmStockOut(true);
                return false;
            }

            int specId = 0;
            decimal num = 0M;
            // The owner id on the page narrows the barcode lookup. The lookup supplies the spec id
            // and the quantity that one scan adds.
            int wdt_ownerid = Q("#wdt_ownerid").GetValue().ToInteger();
            try
            {
                Row goods = UtilsFunction.GetGoodsByBarcode(this, scanNo, wdt_ownerid);

                // An unknown barcode shows an alert, refocuses the box and plays the fail sound,
                // but registers no pick error.
                if (goods == null)
                {
                    Alert("没找到该条码对应的货品");
                    Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                    if (openVoicePrompt > 0 && audio != null)
                    {
                        audio.Play("f", true);
                    }
                    return false;
                }
                specId = goods["spec_id"].ToInteger();
                num = goods["num"].ToDecimal();
            }
            catch (DbException err)
            {
                this.ShowException(err);
                return false;
            }

            Q("#txt_error").SetValue(string.Empty);
            // A known barcode whose spec has no row in this order counts as a wrong pick; see
            // MarkGoodsSpecPickError.
            Element tr = Q(String.Format("#goods_list>tr[data-spec_id={0}]", specId));
            if (tr == null)
            {
                MarkGoodsSpecPickError(specId);
                return false;
            }

            //货品排序功能
            if (specId != curSpecId)
            {
                // On a new spec, the previously checked row is unchecked and this row is checked.
                // With sequencing on, the row is first moved to index 1.
                curSpecId = specId;
                if (openGoodsSequence > 0)
                {
                    Q("#goods_list").Insert(tr, 1);
                }
                S("#goods_list>tr:checked").SetState(0, ElementState.STATE_CHECKED);
                tr.SetState(ElementState.STATE_CHECKED);
            }

            // Example: check_num 2 with a lookup num of 1 becomes 3.
            decimal checkNum = tr.Q("td>edit[field='check_num']").GetValue().ToDecimal();

            // Rows flagged is_not_need_examine keep their count. The colour refresh below then
            // reports that they need no inspection.
            if (tr.GetData("is_not_need_examine", 0) == 0)
            {
                tr.Q("td > edit[field='check_num']").SetValue(checkNum + num);
            }

            //启用校验数量编辑框
            if (autoEditable > 0 && tr.GetData("is_not_need_examine", 0) == 0)
            {
                // With editing allowed, the scanned row's box becomes editable so the operator can
                // correct the count.
                tr.Q("td > edit[field='check_num']").SetState(0, ElementState.STATE_DISABLED);
            }

            OnRefreshBgColor(tr);
            OnCalcGoodsCount();

            // Returns false until every inspected row matches. On a full match it confirms and
            // returns true, so the caller chooses the next mode.
            if (!OnCheckStockNum())
            {
                return false;
            }

            OnConfirmStockOut();
            return true;
        }

        /// <summary>
        /// Registers a wrong pick only once per spec per order. The first scan shows the message
        /// and calls OnPickError, which prompts unless auto pick error is on; a repeat only shows a
        /// message without an alert.
        /// </summary>
        private void MarkGoodsSpecPickError(int specId)
        {
            //防止多次扫描重复错误
            if (specIdArr.Contains(specId))
            {
                ShowErrorMsg("订单不包含该货品,已经登记拣货出错!", false, 3, false);
            }
            else
            {
                ShowErrorMsg("订单不包含该货品" + (autoPickErr > 0 ? ", 自动登记拣货出错 !" : "!"), false, 3, autoPickErr > 0);
                OnPickError("订单不包含该货品,");
                specIdArr.Add(specId);
            }
        }

        /// <summary>
        /// Sums check_num over every non-header row, including rows that need no inspection, and
        /// ignores negative values. Example: 2, -1 and 3 give 5.
        /// </summary>
        private void OnCalcGoodsCount()
        {
            decimal totalNum = 0;
            ForEach((element) =>
            {
                decimal check = element.Field("check_num").GetValue().ToDecimal();
                totalNum += check > 0 ? check : 0;
            }, "#goods_list>tr:not(.header)");
            Q("#txt_scan_goodscount").SetValue(totalNum.ToString());
        }

        /// <summary>
        /// Compares num with check_num only on rows whose data-is_not_need_examine is 0. Any
        /// mismatch returns false; with no such rows it returns true, which lets an order with
        /// nothing to inspect be confirmed straight away.
        /// </summary>
        private bool OnCheckStockNum()
        {
            bool bCheck = true;
            decimal specNum = 0;
            decimal checkNum = 0;
            ForEach((element) =>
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

        /// <summary>
        /// Three outcomes from comparing num and check_num: equal turns the row green and marks it
        /// qualified; lower stays black; higher turns red, marks it unqualified, plays the fail
        /// sound and registers a pick error once per row.
        /// </summary>
        private void OnRefreshBgColor(Element tr)
        {
            decimal specNum = tr.Field("num").GetValue().ToDecimal();
            decimal checkNum = tr.Field("check_num").GetValue().ToDecimal();

            if (specNum == checkNum)
            {
                tr.SetStyleAttr("color", "green");
                if (openGoodsSequence > 0)
                {
                    //找到第一个已验货的商品位置，并插入到该位置
                    int countRow = 0, num = 0;
                    // Counts rows up to the first with qualified=1 and inserts the finished row at
                    // that count, grouping finished rows. Example: if the third row is the first
                    // qualified one, the row goes to index 3; if none is qualified, it goes to the
                    // end.
                    foreach (Element combo in Q("#goods_list").Rows())
                    {
                        countRow++;
                        if (combo.Attr("qualified") == null)
                        {
                            continue;
                        }
                        if (combo.Attr("qualified").ToInteger() == 1)
                        {
                            num = countRow;
                            break;
                        }
                    }
                    Q("#goods_list").Insert(tr, num > 0 ? num : Q("#goods_list").ChildrenCount);
                }
                tr.SetAttr("qualified", 1);
                if (openVoicePrompt > 0 && audio != null)
                {
                    audio.Play("n", true);
                }
            }
            else if (specNum > checkNum)
            {
                // An under-count on a row that needs no inspection only shows a message without an
                // alert; a normal row goes back to black.
                if (tr.GetData("is_not_need_examine", 0) > 0)
                {
                    ShowErrorMsg("该货品不需要验货", false, 3, false);
                }
                else
                {
                    tr.SetStyleAttr("color", "black");
                }

                if (openVoicePrompt > 0 && audio != null)
                {
                    audio.Play("n", true);
                }
            }
            else
            {
                tr.SetStyleAttr("color", "red");
                if (openGoodsSequence > 0)
                {
                    // An over-counted row is moved to index 1, the same spot a new scan uses, so
                    // it stays in view.
                    Q("#goods_list").Insert(tr, 1);
                }
                tr.SetAttr("qualified", 0);
                if (openVoicePrompt > 0 && audio != null)
                {
                    audio.Play("f", true);
                }
                // The bPick attribute limits the over-count pick error to one registration per
                // row. Later over-counts only repeat the message.
                if (tr.Attr("bPick") == null)
                {
                    ShowErrorMsg("校验量超过货品实际数量" + (autoPickErr > 0 ? ", 自动登记拣货出错 !" : "!"), false, 3, autoPickErr > 0);
                    OnPickError("校验量超过货品实际数量,");
                    tr.SetAttr("bPick", 1);
                }
                else
                {
                    ShowErrorMsg("校验量超过货品实际数量,已经登记过拣货出错 !", false, 3, false);
                }
            }
        }
        /// <summary>
        /// Runs when any check_num box changes. The oldval attribute filters out events that carry
        /// the same value as before.
        /// </summary>
        [EditValueChanged("[field='check_num']")]
        private void OnEditCheckNumChange(Element e)
        {
            var oldval = e.Attr("oldval");
            var newval = e.GetValue().ToString();

            if (oldval == newval)
            {
                return;
            }

            e.SetAttr("oldval", newval);
            Element tr = e.SelectParent("tr");

            // A typed count marks the row scan_type 2. OnConfirmStockOut reports that type and
            // sets flag bit 1 because of it.
            tr.SetData("scan_type", 2);
            OnRefreshBgColor(tr);
            OnCalcGoodsCount();
            if (OnCheckStockNum())
            {
                OnConfirmStockOut();
            }

            // Focus returns to the edited box rather than the scan box, so typing can continue.
            e.SetState(ElementState.STATE_FOCUS);
        }

        //强制修改校验数量
        [Command("#mnu_goods_modify")]
        private void OnForceModifyCheckNum(Element e)
        {
            // Acts on the checked row only. Rows that need no inspection get an alert instead, and
            // rows already confirmed (marked is_checked) are left alone.
            Element tr = Q("#goods_list>tr:checked");
            if (tr == null)
            {
                return;
            }
            if (tr.GetData("is_not_need_examine", 0) > 0)
            {
                this.Alert("货品无需验货不用强制修改校验量");
                return;
            }
            if (!tr.AttrExists("is_checked"))
            {
                // Opens the row's box for manual entry and marks it scan_type 2 before any value
                // is typed.
                tr.Field("check_num").SetState(0, ElementState.STATE_DISABLED);
                tr.SetData("scan_type", 2);
            }
        }

        [ButtonStateChanged("[field='is_checkbox']")]
        private void OnBtnStateChange(Element e)
        {
            //验货台显示的checkbox
            bool stateChecked = e.GetValue().ToBool();
            // Ticking copies num into check_num and unticking sets it to 0. Either way the row
            // becomes scan_type 2 and is recoloured and totalled.
            Element tr = e.SelectParent("tr");

            if (stateChecked)
            {
                tr.Field("check_num").SetValue(tr.Field("num").GetValue());
            }
            else
            {
                tr.Field("check_num").SetValue(0);
            }
            tr.SetData("scan_type", 2);
            OnRefreshBgColor(tr);
            OnCalcGoodsCount();

            // 验货台标靶自动出库
            if (OnCheckStockNum())
            {
                // A full match confirms the order, then examineJumpMethod chooses the next mode.
                OnConfirmStockOut();

                examineJumpMethod(Q("#control_list"));
            }
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
        }

        //选择拣货员
        [SelectChanged("#picker_list")]
        private void OnSelectChangePicker(Element e)
        {
            object id = e.GetValue();
            // This local pickerId hides the field of the same name, so the field is written only
            // through this.pickerId. That happens only when the employee row exists; choosing 0
            // clears the shown number and leaves the field as it was.
            int pickerId = id.ToInteger();
            if (pickerId > 0)
            {
                {
                    Row pickerInfo = DB.Row("hr_employee_picker_get_by_id", id);
                    Q("#edt_user_no_picker").SetValue(pickerInfo == null ? string.Empty : "工号:" + pickerInfo["employee_no"]);
                    if (pickerInfo != null)
                    {
                        this.pickerId = pickerInfo["employee_id"].ToInteger();
                        this.pickerEmployeeNo = pickerInfo["employee_no"].ToString();
                    }
                }
            }
            else
            {
                Q("#edt_user_no_picker").SetValue(string.Empty);
            }
        }

        //手工点击保存 
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // A manual confirm is refused with an alert until every inspected row matches.
            if (!OnCheckStockNum())
            {
                Alert("请确认出库数量正确!");
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
                return;
            }
            OnConfirmStockOut();
        }

        [Click("#btn_pick_error")]
        private void OnClickPickError()
        {
            // The message is shown only when the pick error was actually registered.
            if (OnPickError(string.Empty))
            {
                ShowErrorMsg("人工登记拣货出错", false, 1, autoPickErr > 0);
            }
        }

        private bool OnPickError(string msg)
        {
            // Needs a loaded stockout. Unless auto pick error is on, it asks for confirmation with
            // msg as the start of the question, then records the error with the current picker id.
            // It returns false on cancel or on a database error.
            if (stockoutId == 0)
            {
                Alert("请选择订单");
                return false;
            }
            if (autoPickErr == 0)
            {
                if (!Confirm(msg + "确定该订单拣货出错吗？", "仓储管理系统"))
                {
                    return false;
                }
            }
            try
            {
                DB.Exec("stockout_sales_pick_error", stockoutId, this.pickerId);
            }
            catch (DbException e)
            {
                this.ShowException(e, "拣货出错登记失败");
                return false;
            }
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
            return true;
        }

        [Click("#btn_hang")]
        private void OnClickHang()
        {
            // Hang needs a loaded order, and does nothing when every count already matches.
            if (tradeId == 0)
            {
                this.Alert("请选择订单");
                return;
            }
            var self = this;
            if (!OnCheckStockNum())
            {
                //保存每个sku的校验数量
                decimal specNum = 0;
                decimal checkNum = 0;

                // Saves scan_type only for rows whose count already matches; partly counted rows
                // are not stored.
                ForEach((element) =>
                {
                    specNum = element.Field("num").GetValue().ToDecimal();
                    checkNum = element.Field("check_num").GetValue().ToDecimal();

                    if (specNum == checkNum)
                    {
                        DB.Exec("stockout_order_detail_update", new Dictionary<string, object>
                        {
                            { "stockout_id", self.stockoutId },
                            { "spec_id", element.GetData("spec_id", 0) },
                            { "scan_type", element.GetData("scan_type", 0) }
                        });
                    }
                }, "#goods_list>tr:not(.header)");

                // Returns to picker entry, clearing the picker, when registration is on, otherwise
                // to order entry. The order and the page are then cleared.
                if (examineRegPicker > 0)
                {
                    Q("#control_list").SetValue(1);
                    Q("#picker_list").SetValue(0);
                    Q("#edt_user_no_picker").SetValue(string.Empty);
                }
                else
                {
                    Q("#control_list").SetValue(2);
                }
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);

                stockoutId = 0;
                tradeId = 0;
                Q("#goods_list").ListViewClear();
                Q("#sales_trade_base_info").S("edit[field]").SetValue(string.Empty);
            }
        }

        private void OnConfirmStockOut(bool is_universal = false)
        {
            // Confirming needs a loaded order; the refusal goes through ShowErrorMsg as type 2.
            if (tradeId == 0)
            {
                this.ShowErrorMsg("请选择订单", false, 2);
                return;
            }

            List<object> arrData = new List<object>();
            int dger_flag = 0;

            // Builds [spec_id, empty string, scan_type] for each row. An unset scan_type becomes
            // 1, a row that needs no inspection becomes 4, and an edited row keeps 2. Any type
            // above 1 sets bit 1 of the flag.
            foreach (Element combo in Q("#goods_list").Rows())
            {
                int spec_id = combo.GetData("spec_id", 0);
                int scan_type = combo.GetData("scan_type", 0);
                if (scan_type == 0)
                {
                    scan_type = 1;
                }
                if (combo.GetData("is_not_need_examine", 0) > 0)
                {
                    scan_type = 4;
                }
                arrData.Add(new object[] { spec_id, string.Empty, scan_type});

                if (scan_type > 1)
                {
                    dger_flag |= 1;
                }
            }
            // The row list goes to sys_import_tmp as JSON only when bit 1 is set, and it is sent
            // before the examine call. Example: types 1 and 2 give flag 1; adding the universal
            // barcode gives 9.
            if (dger_flag > 0)
            {
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(arrData));
            }
            if (is_universal)
            {
                dger_flag |= 8;
            }

            // The picker sent is the picker list's current value, not the pickerId field.
            object picker_id = Q("#picker_list").GetValue();

            Model.Row failureMsg = DB.Row("stockout_sales_examine", stockoutId, picker_id, dger_flag);
            // A nonzero code keeps the order loaded, shows the returned message and sets
            // examineErrorFlag.
            if (failureMsg["code"].ToInteger() != 0)
            {
                examineErrorFlag = true;
                ShowErrorMsg(failureMsg["message"].ToString(), false, 2);
                return;
            }

            //播放语音
            if (openVoicePrompt > 0 && audio != null)
            {
                audio.Play("s", true);
            }

            // The local setting can clear the goods list on success. Otherwise rows stay visible
            // but are disabled and marked is_checked, which blocks forced edits.
            int goodsListClear = LDB.Cfg.Get("stockout_sales_open_goods_list_clear", 0);
            if (goodsListClear > 0)
            {
                Q("#goods_list").ListViewClear();
            }
            examineErrorFlag = false;
            ShowErrorMsg("验货完成", true, 2);
            switchFlag = true;
            S("#goods_list >tr:not(.header)").SetState(ElementState.STATE_DISABLED);

            S("#goods_list >tr:not(.header)").SetAttr("is_checked");
            // Auto print after inspection runs while stockoutId still holds this order, so it must
            // stay ahead of the reset below.
            if (Q("#open_auto_print").GetValue().ToBool() && Q("#after_examine").GetValue().ToBool())
            {
                OnClickPrint();
            }

            // Clears the order and the wrong-spec list, and zeroes the scanned total ready for the
            // next scan.
            tradeId = 0;
            stockoutId = 0;
            specIdArr = new List<object>();
            Q("#txt_scan_goodscount").SetValue(0);
            //开启分拣单验货
            if (switchFlag && pickRowsDetail != null)
            {
                // With a pick list loaded, the last order only reports that the list is done and
                // flags pickLastOrder. Otherwise the station advances to the next order and moves
                // this order's message into #txt_success, marked as the previous order.
                switchFlag = false;
                //满足条件是最后一单则不操作
                if (countFlag == pickDetailCount)
                {
                    pickLastOrder = true;
                    Q("#txt_error").SetValue("此分拣单最后一单完成");
                    return;
                }
                //不满足条件点击跳转
                string strError = Q("#txt_error").GetValue().ToString();
                OnClickNextOrder();
                Q("#txt_success").SetStyleAttr("color", "blue");
                Q("#txt_success").SetValue("上一单" + strError);
            }
        }

        private Service.PrintTemplate GetDocByTemplate(int id, string printer)
        {
            // Templates are cached per template id and printer pair; the first use loads the
            // template and stores it.
            string key = id + "__" + printer;
            if (templates.ContainsKey(key))
            {
                return (Service.PrintTemplate)templates[key];
            }

            templates[key] = Service.PrintTemplate.Load(id, printer, false);
            return (Service.PrintTemplate)templates[key];
        }

        [Click("#btn_setting")]
        private void OnClickSetting()
        {
            DoModal("LogisticsPrintSetting");
        }

        [Click("#btn_force_print")]
        private void OnClickForcePrint()
        {
            // Resets the stored print status of the current stockout (mask 2, with the status
            // fields set to 0) before printing again.
            DB.Exec("stockout_order_print_set", new Dictionary<string, Object>
            {
                { "ids", stockoutId }, { "mask", 2 }, { "sendbill_status", 0 }, { "logistics_status", 0 }, { "picklist_status", 0 }
            });
            OnClickPrint();
            Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
        }

        //不补打物流打印物流单
        [Click("#btn_print")]
        private void OnClickPrint()
        {
            // Printing needs a loaded stockout. A print setting dialog returning null cancels
            // quietly.
            if (stockoutId == 0)
            {
                this.Alert("请扫描订单"); return;
            }

            PrintOrderCfg print = StockSalesPrintSettingWindow.Get(this, 2, logisticsId, true, true, false);
            if (null == print)
            {
                return;
            }

            // Builds print data for this single stockout and prints the first entry with the
            // configured copies, then marks the stockout printed with value 2. Database errors are
            // shown without an alert.
            try {
                Service.PrintTemplate doc = GetDocByTemplate(print.template, print.printer);

                List<Service.PrintData> data = StockSalesPrintWindow.GetBillPrintData(
                    new List<long> { stockoutId }, doc, new RefValue<int>(0), 2);

                Service.PrintTemplate.SimplePrint(doc, "物流单" + logisticsNo,
                    data[0].Order, data[0].Tables, print.copies);

                DB.Exec("stockout_order_printed", stockoutId, 2);
            }catch(Model.DbException ex) {
                ShowErrorMsg(ex.ToString(), false, 2, false);
            }
            // The cart release for curPicklistNO is outside the try block, so it runs whether
            // printing succeeded or not.
            DB.Exec("stockout_order_release_cart",curPicklistNO);
        }

        private bool OnGetPicker(string pickerNo)
        {
            // An empty picker number is refused; type 1 in ShowErrorMsg leaves the mode unchanged.
            if (pickerNo == string.Empty)
            {
                ShowErrorMsg("拣货员不能为空", false, 1);
                return false;
            }

            // No row means the employee is not a picker, and a non-positive employee_id means the
            // number does not exist. On success it stores the id and number and selects the picker
            // in the list.
            Row pickerInfo = DB.Row("hr_employee_picker_get", pickerNo);
            if (pickerInfo != null)
            {
                if (pickerInfo["employee_id"].ToInteger() <= 0)
                {
                    ShowErrorMsg("工号不存在", false, 1);
                    return false;
                }
                pickerId = pickerInfo["employee_id"].ToInteger();
                pickerEmployeeNo = pickerInfo["employee_no"].ToString();
                Q("#picker_list").SetValue(pickerInfo["employee_id"]);
                Q("#edt_user_no_picker").SetValue("工号:" + pickerInfo["employee_no"]);
            }
            else
            {
                ShowErrorMsg("该员工不为拣货员", false, 1);
                return false;
            }
            Q("#txt_error").SetValue(string.Empty);
            return true;
        }

        /// <summary>
        /// Shared status line. Success shows in blue and, only for type 2, sets mode 1 when both
        /// the local scan-picker option and picker registration are on, otherwise mode 2. Failure
        /// shows in red and plays the fail sound only without a pick list or after an examine
        /// error. It alerts when bAlert is set and the local error-frame setting is on. Both paths
        /// clear and refocus the scan box.
        /// </summary>
        private void ShowErrorMsg(string msg, bool bSucceed, int type, bool bAlert = true)
        {
            Element txt_error = Q("#txt_error");
            txt_error.SetValue(msg);
            if (bSucceed)
            {
                txt_error.SetStyleAttr("color", "blue");
                //验货完成后按配置返回拣货员页面或订单扫描页面
                if (type == 2)
                {
                    int logisticsScanPicker = LDB.Cfg.Get("stockout_sales_scan_picker", 0);
                    if (logisticsScanPicker > 0 && examineRegPicker > 0)
                    {
                        Q("#control_list").SetValue(1);
                    }
                    else
                    {
                        Q("#control_list").SetValue(type);
                    }
                }
            }
            else
            {
                txt_error.SetStyleAttr("color", "red");
                if (openVoicePrompt > 0 && audio != null)
                {
                    //拣货状态下错误语音播报
                    if (pickRowsDetail == null || examineErrorFlag)
                    {
                        audio.Play("f", true);
                    }
                }
                if (bAlert && LDB.Cfg.Get("stockout_sales_scan_error_frame", 0) > 0)
                {
                    Alert(msg);
                }
            }
            Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
        }

        [Click("#btn_input_scan_no")]
        void OnBtnInputScanNo()
        {
            // The scan is trimmed once and used for both the remote-code matching and the mode
            // handlers.
            string txtScanNo = Q("#edt_scan_no").GetValue().ToString().Trim();
            Element controlList = Q("#control_list");
            Element edtScanNo = Q("#edt_scan_no");
            //遥控器开关开启的时候匹配遥控器按钮
            if (openRemotePicking > 0)
            {
                // Remote codes are tested in a fixed order and the first match wins. A matched
                // code is consumed and never reaches the mode switch.
                if (txtScanNo == pickerRemoteNo)
                {
                    if (examineRegPicker > 0)
                    {
                        controlList.SetValue(1);
                        edtScanNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                        return;
                    }
                    edtScanNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else if (txtScanNo == tradeRemoteNo)
                {
                    controlList.SetValue(2);
                    edtScanNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else if (txtScanNo == scanRemoteNo)
                {
                    controlList.SetValue(3);
                    edtScanNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else if (txtScanNo == hangRemoteNo)
                {
                    edtScanNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    // The box is cleared before hanging, because OnClickHang may return without
                    // touching it.
                    OnClickHang();
                    return;
                }
                //拣货出错按钮
                else if (txtScanNo == pickErrorRemoteNo)
                {
                    edtScanNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    OnClickPickError();
                    // After a pick error, the station returns to picker entry or order entry.
                    if (examineRegPicker > 0)
                    {
                        controlList.SetValue(1);
                    }
                    else
                    {
                        controlList.SetValue(2);
                    }
                    return;
                }
                //下一单
                else if (txtScanNo == pickNextOrder)
                {
                    // Advances only while a pick list is loaded and not finished. With no pick
                    // list both counters are 0, so the second branch runs and flags the last order
                    // before choosing the mode.
                    if (pickRowsDetail != null && countFlag < pickDetailCount)
                    {
                        OnClickNextOrder();
                    }
                    else if (countFlag == pickDetailCount)
                    {
                        pickLastOrder = true;
                        examineJumpMethod(Q("#control_list"));//最后一单  跳转正常扫描
                    }
                    edtScanNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }

            int input_key = Q("#control_list").GetValue().ToInteger();
            switch (input_key)
            {
                case 1:
                    // Picker mode. stockoutId is zeroed first, so the later stockoutId check
                    // holds. A valid picker, with registration on, clears the goods and moves to
                    // mode 4 or 2 depending on the pick-list option.
                    stockoutId = 0;
                    if (examineRegPicker > 0 && OnGetPicker(txtScanNo) && stockoutId == 0)
                    {
                        controlList.SetValue(examinePickOrder > 0 ? 4 : 2);
                        Q("#goods_list").ListViewClear();
                        tradeId = 0;
                        stockoutId = 0;
                        Q("#txt_scan_goodscount").SetValue(0);
                    }
                    edtScanNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    break;
                case 2:
                    {
                        // Scanning an order directly drops any loaded pick list. pickLastOrder
                        // makes the jump after this order return to order entry.
                        if (pickRowsDetail != null)
                        {
                            initAboutPickOrder();
                        }
                        pickLastOrder = true;
                        if (OnGetTradeNo(txtScanNo))
                        {
                            // 2 % 3 + 1 = 3, so a valid order moves to goods scanning, overriding
                            // any mode set during the call. Auto print may then run if it is
                            // enabled for after the order scan.
                            controlList.SetValue(input_key % 3 + 1);
                            Q("#txt_error").SetValue(string.Empty);
                            if (Q("#open_auto_print").GetValue().ToBool() && Q("#after_scan_srcorderno").GetValue().ToBool())
                            {
                                OnClickPrint();
                            }
                        }
                        edtScanNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                        break;
                    }
                case 3:
                    // Only a scan that completed the order runs examineJumpMethod.
                    if (OnGetScanNo(txtScanNo))
                    {
                        examineJumpMethod(controlList);
                    }
                    edtScanNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    break;
                case 4:
                    // Pick-list mode: resets the previous list and loads the new one. With more
                    // than one order the next button is enabled; countFlag 1 then shows the first
                    // order in mode 3.
                    initAboutPickOrder();
                    if (OnGetPickNo(txtScanNo))
                    {
                        if (pickDetailCount > 1)
                        {
                            Q("#btn_order_last").SetState(ElementState.STATE_DISABLED);
                            Q("#btn_order_next").SetState(0, ElementState.STATE_DISABLED);
                        }
                        countFlag = 1;
                        OnGetAndShowData();
                    }
                    edtScanNo.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    break;
            }
        }

        /// <summary>
        /// Forgets the pick list and its position, clears the counter text and disables both
        /// navigation buttons.
        /// </summary>
        private void initAboutPickOrder()
        {
            pickRowsDetail = null;
            pickDetailCount = 0;
            countFlag = 0;
            pickLastOrder = false;

            Q("#count_number").SetValue(string.Empty);
            Q("#txt_success").SetValue(string.Empty);
            Q("#btn_order_last").SetState(ElementState.STATE_DISABLED);
            Q("#btn_order_next").SetState(ElementState.STATE_DISABLED);
        }

        /// <summary>
        /// Chooses the mode after an order is finished. If picker registration and the local
        /// scan-picker option are both on, it goes to picker entry. Otherwise a set pickLastOrder
        /// gives mode 4 (pick-list option on) or 2, and an unset one gives 3. pickLastOrder is
        /// cleared in every branch except picker entry.
        /// </summary>
        private void examineJumpMethod(Element controlList)
        {
            if (examineRegPicker > 0)
            {
                if (LDB.Cfg.Get("stockout_sales_scan_picker", 0) > 0)
                {
                    controlList.SetValue(1);
                }
                else
                {
                    if (examinePickOrder > 0)
                    {
                        controlList.SetValue(pickLastOrder ? 4 : 3);
                        pickLastOrder = false;
                    }
                    else
                    {
                        controlList.SetValue(pickLastOrder ? 2 : 3);
                        pickLastOrder = false;
                    }
                }
            }
            else
            {
                if (examinePickOrder > 0)
                {
                    controlList.SetValue(pickLastOrder ? 4 : 3);
                    pickLastOrder = false;
                }
                else
                {
                    controlList.SetValue(pickLastOrder ? 2 : 3);
                    pickLastOrder = false;
                }
            }
        }

        [Click("#btn_order_last")]
        private void OnClickLastOrder()
        {
            // Steps back one order without a lower bound; the last button is disabled at position
            // 1. Example with 3 orders at position 2: countFlag becomes 1, next is enabled and
            // last is disabled.
            countFlag--;
            if (countFlag < pickDetailCount)
            {
                Q("#btn_order_next").SetState(0, ElementState.STATE_DISABLED);
            }
            if (countFlag == 1)
            {
                Q("#btn_order_last").SetState(ElementState.STATE_DISABLED);
            }
            OnGetAndShowData();
        }

        [Click("#btn_order_next")]
        private void OnClickNextOrder()
        {
            // Also called by OnConfirmStockOut and the remote code. Example with 3 orders at
            // position 2: countFlag becomes 3, last is enabled and next is disabled.
            countFlag++;
            if (countFlag > 1)
            {
                Q("#btn_order_last").SetState(0, ElementState.STATE_DISABLED);
            }
            if (countFlag == pickDetailCount)
            {
                Q("#btn_order_next").SetState(ElementState.STATE_DISABLED);
            }
            OnGetAndShowData();
        }

        private void OnGetAndShowData()
        {
            Q("#txt_success").SetValue(string.Empty);
            // countFlag is 1-based, so the row at countFlag - 1 is loaded. The counter then shows
            // the position and the total, and the mode is set to 3.
            string srcOrderNo = pickRowsDetail[countFlag - 1]["src_order_no"].ToString();
            OnGetSrcOrderNo(srcOrderNo);
            Q("#count_number").SetValue(string.Concat("第", countFlag, "单，共", pickDetailCount, "单"));
            Q("#control_list").SetValue(3);//检验扫描
        }

        private bool OnGetPickNo(string pickNo)
        {
            if (pickNo == string.Empty)
            {
                ShowErrorMsg("输入不能为空", false, 2);
                return false;
            }

            // The pick list number is stored before validation. A null result and an empty result
            // are rejected alike.
            curPicklistNO = pickNo;

            RowSet pickDetails = DB.Rows("stockout_print_batch_detail_get", pickNo);
            if (pickDetails == null)
            {
                ShowErrorMsg("分拣单不存在", false, 2);
                return false;
            }
            if (pickDetails.Count == 0)
            {
                ShowErrorMsg("分拣单不存在", false, 2);
                return false;
            }

            // The counter is coloured red when a pick list loads.
            pickRowsDetail = pickDetails;
            pickDetailCount = pickDetails.Count;
            Q("#count_number").SetStyleAttr("color", "red");
            return true;
        }

        private bool OnGetSrcOrderNo(string srcOrderNo)
        {
            // Unlike OnGetTradeNo, status problems here only show warnings without alerts and
            // never stop the load. The goods are still displayed and, if all match, confirmed; it
            // returns false only for an empty number or a missing row.
            Q("#txt_error").SetValue(string.Empty);
            if (srcOrderNo == string.Empty)
            {
                ShowErrorMsg("输入不能为空", false, 2);
                return false;
            }
            Row tradeInfo = DB.Row("stockout_src_order_no_get", srcOrderNo);
            if (tradeInfo == null)
            {
                ShowErrorMsg("此出库单不存在", false, 2);
                return false;
            }

            saveTradeInfo(tradeInfo);

            tradeInfo["logistics_name"] = Session.Transform("logistics_name", tradeInfo["logistics_id"]);
            Q("#sales_trade_base_info").Bind(tradeInfo);

            // Status 5 and status above 55 only produce warnings here, leaving the operator to
            // skip or continue.
            if (tradeInfo["status"].ToInteger() == 5)
            {
                ShowErrorMsg("销售出库 订单: " + srcOrderNo + " 已经取消! 可手动选择下一单或继续验货", false, 2, false);
            }

            if (tradeInfo["freeze_reason"].ToInteger() > 0)
            {
                ShowErrorMsg("销售出库 订单: " + srcOrderNo + " 已经冻结! 可手动选择下一单或继续验货", false, 2, false);
            }

            if ((tradeInfo["consign_status"].ToInteger() & 1) > 0)
            {
                ShowErrorMsg("销售出库 订单: " + srcOrderNo + " 已出库验货! 可手动选择下一单或继续验货", false, 2, false);
            }

            if (tradeInfo["status"].ToInteger() > 55)
            {
                ShowErrorMsg("销售出库 订单: " + srcOrderNo + " 已发货! 可手动选择下一单或继续验货", false, 2, false);
            }

            int logistics_type = tradeInfo["logistics_type"].ToInteger();
            if (logistics_type == 0)
            {
                ShowErrorMsg("销售出库 订单: " + srcOrderNo + " 物流类型未知 可手动选择下一单或继续验货", false, 2, false);
            }

            displayData(tradeInfo);
            if (OnCheckStockNum())
            {
                OnConfirmStockOut();
            }
            else
            {
                return true;
            }
            return true;
        }

        private void displayData(Row tradeInfo)
        {
            // Starts a new wrong-spec list for the order being shown.
            specIdArr = new List<object>();
            // Picker shown, in order of precedence: the order's own picker_id, then nothing when
            // registration is off, then the station's current picker if one is set.
            object pickerId = tradeInfo["picker_id"];
            if (pickerId.ToInteger() > 0)
            {
                Q("#picker_list").SetValue(tradeInfo["picker_id"]);
                Row pickerInfo = DB.Row("hr_employee_picker_get_by_id", pickerId);
                Q("#edt_user_no_picker").SetValue(pickerInfo == null ? string.Empty : "工号:" + pickerInfo["employee_no"]);
            }
            else
            {
                if (examineRegPicker == 0)
                {
                    Q("#picker_list").SetValue(0);
                    Q("#edt_user_no_picker").SetValue(string.Empty);
                }
                else
                {
                    if (this.pickerId > 0)
                    {
                        Q("#picker_list").SetValue(this.pickerId);
                        Q("#edt_user_no_picker").SetValue("工号:" + this.pickerEmployeeNo);
                    }
                    else
                    {
                        Q("#picker_list").SetValue(0);
                        Q("#edt_user_no_picker").SetValue(string.Empty);
                    }
                }
            }

            Element goodsList = Q("#goods_list");
            goodsList.ListViewClear();
            // Rebinds goods by the stockoutId field, so saveTradeInfo must run before this method.
            goodsList.DbBind("stockout_order_detail_get", stockoutId);

            decimal goodsCount = 0;
            decimal examineCount = 0;
            // Rows already fully counted, from a hang or earlier scans, start green and qualified.
            // Every check_num box starts disabled, and rows that need no inspection turn yellow,
            // overriding green.
            foreach (Element combo in goodsList.Rows())
            {
                Service.ImageService.SetElement(combo.Q("picture"), combo.GetData("img_url", string.Empty));
                goodsCount += combo.Q("[field=num]").GetValue().ToDecimal();
                examineCount += combo.Q("[field=check_num]").GetValue().ToDecimal();
                if (combo.Q("[field=num]").GetValue().ToDecimal() == combo.Q("[field=check_num]").GetValue().ToDecimal())
                {
                    combo.SetStyleAttr("color", "green");
                    combo.SetAttr("qualified", 1);
                }
                combo.Q("[field='check_num']").SetState(ElementState.STATE_DISABLED);
                //验货台不需要验货的货品（超卖）展示和普通货品
                if (combo.GetData("is_not_need_examine", 0) > 0)
                {
                    combo.SetStyleAttr("color", "yellow");
                }
            }
            // Example: num 2 and 3 with check_num 2 and 0 show 5 goods and 2 scanned.
            Q("#txt_goodscount").SetValue(goodsCount.ToString());
            Q("#txt_scan_goodscount").SetValue(examineCount.ToString());

        }

    }
}
