/*
 * Runs a scan-driven picture inspection of outbound sales orders. One input box, #edt_scan_no, is
 * read according to the mode chosen in #control_list: 1 registers a picker, 2 loads an order, 3
 * accepts a goods scan, and 4 loads a pick list. OnBtnInputScanNo sends each scan to the matching
 * handler. OnLoad reads local and system settings, opens the sound player and focuses the box, and
 * OnUnload releases them. Loading an order stores its ids in shared fields through saveTradeInfo,
 * then binds its header and draws its product pictures; examining, printing and pick-error
 * registration all act on those stored ids. In pick-list mode the rows are kept in pickRowsDetail
 * and walked with countFlag as a 1-based cursor, which the scan handler and the previous/next
 * buttons share.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Control;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// The elements queried with Q throughout this class come from the view file named in this
    /// attribute.
    /// </summary>
    [Htmlayout.Window(View = "stock_out/stockout_sales/stock_sales_picture_inspection.html", Title = "图片验货", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN, Width = 700, Height = 350)]
    internal class StockoutSalesPictureInspectionWindow : BaseWindow<object>
    {

        /// <summary>
        /// The spec list and the print template cache are created before any handler can run, so
        /// they are not null while the window is open; OnUnload sets them back to null.
        /// </summary>
        protected override void OnLoad()
        {
            specIdArr = new List<object>();
            templates = new Dictionary<string, object>();
            LoadLocalConfiguration();
            LoadSysConfig();
            LoadVoice();
            LoadSurface();
        }

        private void LoadSurface()
        {
            // Focus is applied through a 10 ms timer instead of directly, so it takes effect after
            // OnLoad has returned.
            Window.SetTimeout(() =>
            {
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);// 设置焦点
            }, 10);
        }

        private void LoadSysConfig()
        {
            // When remote picking is enabled, five configured codes are loaded, and
            // OnBtnInputScanNo treats a scan equal to one of them as a command, not as data; when
            // it is disabled they stay empty strings and that branch is skipped.
            openRemotePicking = DB.Cfg.Get("stockout_open_remote_picking", 0);
            if (openRemotePicking > 0)
            {
                pickerRemoteNo = DB.Cfg.Get("stockout_picker_no", string.Empty);
                tradeRemoteNo = DB.Cfg.Get("stockout_trade_no", string.Empty);
                scanRemoteNo = DB.Cfg.Get("stockout_scan_no", string.Empty);
                pickErrorRemoteNo = DB.Cfg.Get("stockout_pick_error", string.Empty);
                pickNextOrder = DB.Cfg.Get("stockout_pick_next_order", string.Empty);
            }
            examineRegPicker = DB.Cfg.Get("stockout_examine_register_picker", 0);
            // Without picker registration, the picker drop-down is disabled and mode option 1 is
            // hidden. The window then starts in pick-list mode (4) when examinePickOrder is
            // positive, otherwise in order mode (2).
            if (examineRegPicker == 0)
            {
                Q("#picker_list").SetState(ElementState.STATE_DISABLED);
                Q("#control_list option[value='1']").SetStyleAttr("display", "none");
                Q("#control_list").SetValue(examinePickOrder > 0 ? 4 : 2);
            }
            // autoPickErr skips the confirmation dialog in OnPickError; examineAutoConsign makes
            // OnGetTradeNo reject orders of logistics type above 1 that have a blank logistics
            // number.
            autoPickErr = DB.Cfg.Get("stockout_examine_auto_pick_err", 0);
            autoEditable = DB.Cfg.Get("stockout_examine_checknum_editable", 0);
            examineAutoConsign = DB.Cfg.Get("stockout_examine_auto_consign", 0);
        }

        private void LoadVoice()
        {
            try
            {
                // Three sounds are registered under the keys 's', 'f' and 'n'. If loading or
                // opening fails, audio is set to null, and both Play call sites check for null, so
                // sounds are then skipped.
                audio = new WaveOut();
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Load('n', "/wav/normal.wav");
                audio.Open();
            }
            catch (Exception e)
            {
                audio = null;
                Alert("打开WAV文件失败:" + e, false);
            }
        }

        [Htmlayout.Click("[name='stockout_examine_auto_print']")]
        private void OnClickRadioSelect(Element e)
        {
            // The chosen radio value is written to local configuration at once;
            // LoadLocalConfiguration reads it back on the next load to check the matching radio.
            LDB.Cfg["stockout_examine_auto_print"] = e.Attr("value").ToInteger();
        }

        [Htmlayout.Click("#btn_redirect")]
        private void OnClickRedirect()
        {
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
        }

        private void LoadLocalConfiguration()
        {
            // Each display flag that is zero puts a matching "no..." attribute on body for the
            // view to react to, and OnClickTarget toggles the same attributes while the window
            // runs. The spec number and spec name flags are read as booleans and used by
            // showPictureData.
            int stockout_sales_open_customer_remark = LDB.Cfg.Get("stockout_sales_open_customer_remark", 0);
            int stockout_sales_open_remark = LDB.Cfg.Get("stockout_sales_open_remark", 0);
            int stockout_sales_open_append_remark = LDB.Cfg.Get("stockout_sales_open_append_remark", 0);
            int stockout_sales_open_buyer_nick = LDB.Cfg.Get("stockout_sales_open_buyer_nick", 0);
            int stock_sales_open_receiver_name = LDB.Cfg.Get("stockout_sales_open_receiver_name", 0);
            int stockout_sales_open_receiver_address = LDB.Cfg.Get("stockout_sales_open_receiver_address", 0);
            int stockout_sales_open_LOGISTICS_INFO = LDB.Cfg.Get("stockout_sales_open_logistics_info", 0);
            OpenSpecNo = LDB.Cfg.Get("stockout_sales_open_spec_no", false);
            OpenSpecName = LDB.Cfg.Get("stockout_sales_open_spec_name", false);
            int examine_auto_print = LDB.Cfg.Get("stockout_examine_auto_print", 0);
            // With a stored value of 1, for example, the selector becomes
            // [name='stockout_examine_auto_print'][value=1], and that radio is checked.
            Q(string.Format("[name='stockout_examine_auto_print'][value={0}]", examine_auto_print)).SetState(ElementState.STATE_CHECKED);
            openVoicePrompt = LDB.Cfg.Get("stockout_sales_open_voice_prompt", 0);
            if (stockout_sales_open_customer_remark == 0)
            {
                Q("body").SetAttr("nocustomerremark", "true");
            }
            if (stockout_sales_open_remark == 0)
            {
                Q("body").SetAttr("noremark", "true");
            }
            if (stockout_sales_open_append_remark == 0)
            {
                Q("body").SetAttr("noappendremark", "true");
            }
            if (stock_sales_open_receiver_name == 0)
            {
                Q("body").SetAttr("noreceivername", "true");
            }
            if (stockout_sales_open_buyer_nick == 0)
            {
                Q("body").SetAttr("nobuyernick", "true");
            }
            if (stockout_sales_open_receiver_address == 0)
            {
                Q("body").SetAttr("noreceiveraddress", "true");
            }
            if (stockout_sales_open_LOGISTICS_INFO == 0)
            {
                Q("body").SetAttr("nologisticsinfo", "true");
            }
        }

        /// <summary>
        /// The player is closed before its reference is dropped. Of the order ids, only logisticsId
        /// is reset here; tradeId and stockoutId keep their values.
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

        [Htmlayout.Click("[lp_key]")]
        private void OnClickTarget(Element e)
        {
            // Each element carrying lp_key names one display option. The checkbox value is read
            // after the click: checked removes the body's "no..." attribute and unchecked sets it.
            // This handler changes only the page state and openVoicePrompt, not the stored
            // configuration.
            string key = e.Attr("lp_key");
            switch (key)
            {
                case "stockout_sales_open_customer_remark":
                    bool customerRemark = Q("#open_customer_remark").GetValue().ToBool();
                    if (customerRemark)
                    {
                        Q("body").RemoveAttr("nocustomerremark");
                    }
                    else
                    {
                        Q("body").SetAttr("nocustomerremark", true);
                    }
                    break;
                case "stockout_sales_open_remark":
                    bool open_remark = Q("#open_remark").GetValue().ToBool();
                    if (open_remark)
                    {
                        Q("body").RemoveAttr("noremark");
                    }
                    else
                    {
                        Q("body").SetAttr("noremark", true);
                    }
                    break;
                case "stockout_sales_open_append_remark":
                    bool open_append_remark = Q("#open_append_remark").GetValue().ToBool();
                    if (open_append_remark)
                    {
                        Q("body").RemoveAttr("noappendremark");
                    }
                    else
                    {
                        Q("body").SetAttr("noappendremark", true);
                    }
                    break;
                case "stockout_sales_open_buyer_nick":
                    bool open_buyer_nick = Q("#open_buyer_nick").GetValue().ToBool();
                    if (open_buyer_nick)
                    {
                        Q("body").RemoveAttr("nobuyernick");
                    }
                    else
                    {
                        Q("body").SetAttr("nobuyernick", true);
                    }
                    break;
                case "stockout_sales_open_receiver_name":
                    bool open_receiver_name = Q("#open_receiver_name").GetValue().ToBool();
                    if (open_receiver_name)
                    {
                        Q("body").RemoveAttr("noreceivername");
                    }
                    else
                    {
                        Q("body").SetAttr("noreceivername", true);
                    }
                    break;
                case "stockout_sales_open_receiver_address":
                    bool open_receiver_address = Q("#open_receiver_address").GetValue().ToBool();
                    if (open_receiver_address)
                    {
                        Q("body").RemoveAttr("noreceiveraddress");
                    }
                    else
                    {
                        Q("body").SetAttr("noreceiveraddress", true);
                    }
                    break;
                case "stockout_sales_open_logistics_info":
                    bool open_logistics_info = Q("#open_logistics_info").GetValue().ToBool();
                    if (open_logistics_info)
                    {
                        Q("body").RemoveAttr("nologisticsinfo");
                    }
                    else
                    {
                        Q("body").SetAttr("nologisticsinfo", true);
                    }
                    break;
                case "stockout_sales_open_voice_prompt":
                    // openVoicePrompt gates both the success sound in OnConfirmStockOut and the
                    // failure sound in ShowErrorMsg.
                    openVoicePrompt = Q("#open_voice_prompt").GetValue().ToBool() ? 1 : 0;
                    break;
            }
        }

        /// <summary>
        /// These four fields are read later by examine, print, force print and pick-error
        /// registration. showPictureData loads its detail rows by stockoutId, so this call must
        /// come before it.
        /// </summary>
        private void saveTradeInfo(Row tradeInfo)
        {
            tradeId = tradeInfo["trade_id"].ToInteger();
            stockoutId = tradeInfo["stockout_id"].ToInteger();
            logisticsId = tradeInfo["logistics_id"].ToInteger();
            logisticsNo = tradeInfo["logistics_no"].ToString();
        }

        /// <summary>
        /// Each call starts a fresh spec list, then picks the picker to show. The order's own
        /// picker wins and is also copied into the pickerId field. Without one, the display is
        /// cleared when registration is off; otherwise the last picker chosen (pickerId) is kept,
        /// so consecutive orders reuse it.
        /// </summary>
        private void showPictureData(Row tradeInfo)
        {
            specIdArr = new List<object>();
            var pickID = tradeInfo["picker_id"];
            if (pickID.ToInteger() > 0)
            {
                Q("#picker_list").SetValue(tradeInfo["picker_id"]);
                pickerId = tradeInfo["picker_id"].ToInteger();
                Row tradeRow = DB.Row("hr_employee_picker_get_by_id", pickID);
                // The label shows the employee number when the lookup finds a row, and stays empty
                // when it does not.
                Q("#edt_user_no_picker").SetValue(tradeRow == null ? string.Empty : "工号:" + tradeRow["employee_no"]);
            }
            else
            {
                if (examineRegPicker == 0)
                {
                    Q("#picker_list").SetValue(0);
                    Q("#edt_user_no_picker").SetValue(string.Empty);
                }
                else if (pickerId > 0)
                {
                    Q("#picker_list").SetValue(pickerId);
                    Q("#edt_user_no_picker").SetValue("工号:" + pickerEmployeeNo);
                }
                else
                {
                    Q("#picker_list").SetValue(0);
                    Q("#edt_user_no_picker").SetValue(string.Empty);
                }
            }

            // The panel is emptied and rebuilt as one list. Each item holds the picture, then the
            // optional spec number and spec name spans, then the quantity. The quantity is parsed
            // as a double and shown as an integer, so "2.0000" is shown as 2.
            Element scrollList = Q("#panel");
            scrollList.Clear();
            RowSet findDetailRowSet = DB.Rows("stockout_order_detail_get", stockoutId);
            // 重新添加element数据
            Element ul = new Element("ul").SetAttr("class", "imglist");
            foreach (var row in findDetailRowSet)
            {
                Element picture = new Element("picture");
                ImageService.SetElement(picture, row["img_url"].ToString());
                Element divNum = new Element("div", ((object)double.Parse(row["num"].ToString())).ToInteger());
                Element spanSpecNo = null;
                Element li = new Element("li").Append(picture);
                if (OpenSpecNo)
                {
                    spanSpecNo = new Element("span", row["spec_no"].ToString());
                    li = li.Append(spanSpecNo);
                }
                if (OpenSpecName)
                {
                    spanSpecNo = new Element("span", row["spec_name"].ToString());
                    li = li.Append(spanSpecNo);
                }
                li = li.Append(divNum);
                ul = ul.Append(li);
            }
            scrollList.Append(ul);
        }

        /// <summary>
        /// Returns true only when the scanned order may be examined. A scan equal to the logistics
        /// number already bound in the header counts as confirmation: it runs the examine and
        /// returns false, so the caller neither reloads nor auto-prints. An empty scan can never
        /// match, because the field must be non-empty for that comparison to be made.
        /// </summary>
        private bool OnGetTradeNo(string tradeNo)
        {
            string logisticsNoField = Q("[field='logistics_no']").StringValue;
            if (!string.IsNullOrEmpty(logisticsNoField) && tradeNo.Equals(logisticsNoField))
            {
                OnConfirmStockOut();
                return false;
            }
            if (tradeNo == string.Empty)
            {
                ShowErrorMsg("输入不能为空", false, 2);
                return false;
            }
            Row tradeInfo = DB.Row("stockout_sales_trade_get", tradeNo);
            if (tradeInfo == null || tradeInfo["trade_num"].ToInteger() == 0)
            {
                ShowErrorMsg("单据不存在", false, 2);
                return false;
            }
            // The order is stored and displayed before the status checks below. So a cancelled,
            // frozen, already examined or shipped order still shows its header and pictures beside
            // the error, and tradeId stays set to it.
            saveTradeInfo(tradeInfo);
            tradeInfo["logistics_name"] = Session.Transform("logistics_name", tradeInfo["logistics_id"]);
            Q("#sales_trade_base_info").Bind(tradeInfo);
            showPictureData(tradeInfo);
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
                ShowErrorMsg(tradeNo + " 已经冻结!", false, 2);
                return false;
            }
            // Only the lowest bit of consign_status is tested; for example, a value of 3 has it
            // set and is rejected, while 2 passes.
            if ((tradeInfo["consign_status"].ToInteger() & 1) > 0)
            {
                ShowErrorMsg(tradeNo + " 已出库验货!", false, 2);
                return false;
            }
            if (tradeInfo["status"].ToInteger() > 55)
            {
                ShowErrorMsg(tradeNo + " 已发货!", false, 2);
                return false;
            }
            int logisticsType = tradeInfo["logistics_type"].ToInteger();
            if (logisticsType == 0)
            {
                ShowErrorMsg(tradeNo + " 物流类型未知", false, 2);
                return false;
            }
            // Trim makes a whitespace-only logistics number count as blank here.
            if ((examineAutoConsign > 0) && (tradeInfo["logistics_no"].ToString().Trim() == string.Empty) && (logisticsType > 1))
            {
                ShowErrorMsg(tradeNo + " 物流单号为空", false, 2);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks only that the scan is non-empty and that an order is loaded; the code is not
        /// compared with the order's goods. On success the caller moves to the next mode through
        /// examineJumpMethod.
        /// </summary>
        private bool OnGetScanNo(string scanNo)
        {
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
            return true;
        }

        [Htmlayout.SelectChanged("#picker_list")]
        private void OnSelectChangePicker(Element e)
        {
            // A positive selection looks up the employee. pickerId and pickerEmployeeNo change
            // only when a row is found. Choosing 0 clears the label but leaves pickerId as it was.
            var value = e.GetValue();
            if (value.ToInteger() > 0)
            {
                Row row = DB.Row("hr_employee_picker_get_by_id", value);
                Q("#edt_user_no_picker").SetValue(row == null ? string.Empty : "工号:" + row["employee_no"]);
                if (row != null)
                {
                    pickerId = row["employee_id"].ToInteger();
                    pickerEmployeeNo = row["employee_no"].ToString();
                }
            }
            else
            {
                Q("#edt_user_no_picker").SetValue(string.Empty);
            }
        }
        [Htmlayout.Click("#btn_save")]
        private void OnClickSave()
        {
            // Save passes is_universal, which sets bit 8 of the flag sent to the examine
            // procedure.
            OnConfirmStockOut(true);
        }
        /// <summary>
        /// Requires a loaded stockout. The confirmation dialog is skipped when autoPickErr is set.
        /// The registration uses the pickerId field, and a DbException is shown and turns into a
        /// false return.
        /// </summary>
        private bool OnPickError(string msg)
        {
            if (stockoutId == 0)
            {
                Alert("请选择订单");
                return false;
            }
            if (autoPickErr == 0 && !Confirm(msg + "确定该订单拣货出错吗？"))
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

            return true;
        }

        /// <summary>
        /// Set when the examine procedure reports an error; ShowErrorMsg lets the failure sound
        /// play in pick-list mode only while this flag is true.
        /// </summary>
        private bool examineErrorFlag;
        private string pickerRemoteNo = string.Empty;
        private string tradeRemoteNo = string.Empty;
        private string scanRemoteNo = string.Empty;
        private string pickErrorRemoteNo = string.Empty;
        private string pickNextOrder = string.Empty;
        private long tradeId;
        private long stockoutId;
        private int openRemotePicking;
        private int examineRegPicker;
        private WaveOut audio;
        private int examineAutoConsign;
        private int openVoicePrompt;
        private bool OpenSpecNo, OpenSpecName;
        private int autoPickErr;
        private int autoEditable;
        private int pickerId;
        private List<object> specIdArr;
        private int logisticsId;
        private string pickerEmployeeNo = string.Empty;
        private string logisticsNo = string.Empty;
        /// <summary>
        /// Cache of loaded print templates, keyed by template id and printer; see GetDocByTemplate.
        /// </summary>
        private Dictionary<string, object> templates;
        /// <summary>
        /// Null outside pick-list mode, and other methods test this to know which mode they are in.
        /// When set, it holds the rows of the current pick list; pickDetailCount is its row count
        /// and countFlag is the 1-based cursor, 0 when no list is loaded.
        /// </summary>
        private RowSet pickRowsDetail;
        private int pickDetailCount;
        private int countFlag;
        /// <summary>
        /// The last pick-list number scanned; OnClickPrint passes it to the cart release procedure.
        /// </summary>
        private string curPicklistNO = string.Empty;
        /// <summary>
        /// Set by scan paths and consumed by examineJumpMethod, which uses it to choose between
        /// returning to order entry and staying on goods scanning.
        /// </summary>
        private bool pickLastOrder;
        private bool switchFlag;
        private int examinePickOrder;

        /// <summary>
        /// The picker sent to the examine procedure is read from the drop-down; the local variable
        /// hides the pickerId field. A non-zero result code marks the examine as failed, shows the
        /// returned message and stops before any sound, printing or pick-list step.
        /// </summary>
        private void OnConfirmStockOut(bool is_universal = false)
        {
            if (tradeId == 0)
            {
                ShowErrorMsg("请选择订单", false, 2);
                return;
            }

            int flag = 0;
            if (is_universal) flag |= 8;

            var pickerId = Q("#picker_list").GetValue();
            Row revertRow = DB.Row("stockout_sales_examine", stockoutId, pickerId, flag);
            if (revertRow["code"].ToInteger() != 0)
            {
                examineErrorFlag = true;
                ShowErrorMsg(revertRow["message"].ToString(), false, 2);
                return;
            }
            if (openVoicePrompt > 0 && audio != null)
            {
                audio.Play("s", true);
            }

            int open_goods_list_clear = LDB.Cfg.Get("stockout_sales_open_goods_list_clear", 0);
            if (open_goods_list_clear > 0)
            {
                Q("#panel").Clear();
            }
            examineErrorFlag = false;
            // A success with type 2 makes ShowErrorMsg reset the mode to 2, or to 1 when picker
            // scanning is linked, and clear the scan box.
            ShowErrorMsg("验货完成", true, 2);
            switchFlag = true;
            if (Q("#open_auto_print").GetValue().ToBool() && Q("#after_examine").GetValue().ToBool())
            {
                OnClickPrint();
            }
            // In pick-list mode, a success on the last row only marks the list finished. Otherwise
            // the status text is saved before OnClickNextOrder, because loading the next order
            // clears #txt_error; it is then shown in blue, prefixed with "上一单" ("previous order").
            specIdArr = new List<object>();
            if (switchFlag && pickRowsDetail != null)
            {
                switchFlag = false;
                if (countFlag == pickDetailCount)
                {
                    pickLastOrder = true;
                    Q("#txt_error").SetValue("此分拣单最后一单完成");
                }
                else
                {
                    var msg = Q("#txt_error").GetValue().ToString();
                    OnClickNextOrder();
                    Q("#txt_success").SetStyleAttr("color", "blue");
                    Q("#txt_success").SetValue("上一单" + msg);
                }
            }
        }

        /// <summary>
        /// Templates are loaded once per id and printer for the window's lifetime; for example, id
        /// 12 on printer "P1" is cached under "12__P1".
        /// </summary>
        private PrintTemplate GetDocByTemplate(int id, string printer)
        {
            string key = id + "__" + printer;
            if (templates.ContainsKey(key))
            {
                return (PrintTemplate)templates[key];
            }
            else
            {
                templates[key] = PrintTemplate.Load(id, printer, false);
                return (PrintTemplate)templates[key];
            }
        }

        [Htmlayout.Click("#btn_setting")]
        private void OnClickSetting()
        {
            DoModal("LogisticsPrintSetting");
        }

        [Htmlayout.Click("#btn_force_print")]
        private void OnClickForcePrint()
        {
            // Writes zero print statuses with mask 2 for the current stockout through
            // stockout_order_print_set, then prints as usual and refocuses the scan box.
            Dictionary<string, object> args = new Dictionary<string, object>
            {
                {"ids", stockoutId},
                {"mask", 2},
                {"sendbill_status", 0},
                {"logistics_status", 0},
                {"picklist_status", 0}
            };
            DB.Exec("stockout_order_print_set", args);
            OnClickPrint();
            Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
        }

        [Htmlayout.Click("#btn_print")]
        private void OnClickPrint()
        {
            if (stockoutId == 0)
            {
                Alert("请扫描订单");
                return;
            }

            PrintOrderCfg printCfg = StockSalesPrintSettingWindow.Get(this, 2, logisticsId, true, true, false);
            if (printCfg == null)
            {
                return;
            }
            try
            {
                PrintTemplate template = GetDocByTemplate(printCfg.template, printCfg.printer);
                List<PrintData> result = StockSalesPrintWindow.GetBillPrintData(new List<long>() { stockoutId }, template, new RefValue<int>(0), 2);
                PrintTemplate.SimplePrint(template, "物流单" + logisticsNo, result[0].Order, result[0].Tables, printCfg.copies);
                //更新状态
                DB.Exec("stockout_order_printed", stockoutId, 2);
            }
            catch (DbException e)
            {
                // The error goes to the status line without the optional popup dialog.
                ShowErrorMsg(e.ToString(), false, 2, false);
            }
            // This runs after the try block whether or not printing raised a DbException, using
            // the last pick-list number, which is empty if none was scanned.
            DB.Exec("stockout_order_release_cart", curPicklistNO);
        }

        [Htmlayout.Click("#btn_pick_error")]
        private void OnClickPickError()
        {
            // The status message appears only when registration succeeded; its popup argument is
            // true only when autoPickErr is set.
            if (OnPickError(string.Empty))
                ShowErrorMsg("人工登记拣货出错", false, 1, autoPickErr > 0 ? true : false);
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS);
        }

        /// <summary>
        /// Looks the picker up by employee number. A missing row means the person is not a picker,
        /// and a non-positive employee_id means the number is unknown. On success the id and number
        /// are stored, the drop-down and label are synced, and the status text is cleared.
        /// </summary>
        private bool OnGetPicker(string pickerNo)
        {
            if (pickerNo == string.Empty)
            {
                ShowErrorMsg("拣货员不能为空", false, 1);
                return false;
            }
            Row pickerRow = DB.Row("hr_employee_picker_get", pickerNo);
            if (pickerRow != null)
            {
                if (pickerRow["employee_id"].ToInteger() <= 0)
                {
                    ShowErrorMsg("工号不存在", false, 1);
                    return false;
                }
                else
                {
                    pickerId = pickerRow["employee_id"].ToInteger();
                    pickerEmployeeNo = pickerRow["employee_no"].ToString();
                    Q("#picker_list").SetValue(pickerRow["employee_id"]);
                    Q("#edt_user_no_picker").SetValue("工号:" + pickerRow["employee_no"]);
                }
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
        /// The status line for every handler. Successes are blue; a success of type 2 also resets
        /// the mode, to 1 when picker scanning is linked and registration is on, otherwise to 2.
        /// Failures are red and play the failure sound when voice is on, but in pick-list mode only
        /// after a failed examine, so warnings while stepping through a list stay silent. A popup
        /// appears only if bAlert and the local setting both allow it.
        /// </summary>
        private void ShowErrorMsg(string msg, bool bSucceed, int type, bool bAlert = true)
        {
            Element errEl = Q("#txt_error");
            errEl.SetValue(msg);
            if (bSucceed)
            {
                errEl.SetStyleAttr("color", "blue");
                if (type == 2)
                {
                    int connect = LDB.Cfg.Get("stockout_sales_scan_picker", 0);
                    if (connect > 0 && examineRegPicker > 0)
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
                errEl.SetStyleAttr("color", "red");
                if (openVoicePrompt > 0 && audio != null)
                {
                    if ((pickRowsDetail == null) || examineErrorFlag)
                    {
                        audio.Play("f", true);
                    }
                }
                if (bAlert && LDB.Cfg.Get("stockout_sales_scan_error_frame", 0) > 0)
                {
                    Alert(msg);
                }
            }
            // Every call, success or failure, empties the scan box and returns focus to it, ready
            // for the next scan.
            Q("#edt_scan_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
        }

        /// <summary>
        /// Remote command codes are compared before the mode is read, so a matching scan is never
        /// treated as data in any mode. An empty scan also equals any remote code left empty in
        /// configuration and is consumed by the first such branch.
        /// </summary>
        [Htmlayout.Click("#btn_input_scan_no")]
        private void OnBtnInputScanNo()
        {
            string scanNo = Q("#edt_scan_no").GetValue().ToString().Trim();
            Element controlList = Q("#control_list");
            Element scanNoEdt = Q("#edt_scan_no");
            if (openRemotePicking > 0)
            {
                if (scanNo == pickerRemoteNo)
                {
                    if (examineRegPicker > 0)
                    {
                        controlList.SetValue(1);
                        scanNoEdt.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                        return;
                    }
                    else
                    {
                        scanNoEdt.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                        return;
                    }
                }
                else if (scanNo == tradeRemoteNo)
                {
                    controlList.SetValue(2);
                    scanNoEdt.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else if (scanNo == scanRemoteNo)
                {
                    controlList.SetValue(3);
                    scanNoEdt.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else if (scanNo == pickErrorRemoteNo)
                {
                    scanNoEdt.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    OnClickPickError();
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
                else if (scanNo == pickNextOrder)
                {
                    // This advances only while rows remain. At the end, including the case of no
                    // pick list, where both counters are 0, the list is marked finished and the
                    // mode moves on through examineJumpMethod.
                    if (pickRowsDetail != null && countFlag < pickDetailCount)
                    {
                        OnClickNextOrder();
                    }
                    else if (countFlag == pickDetailCount)
                    {
                        pickLastOrder = true;
                        examineJumpMethod(Q("#control_list"));
                    }
                    scanNoEdt.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }
            switch (Q("#control_list").GetValue().ToInteger())
            {
                // stockoutId is cleared before the lookup. After a successful registration the
                // mode moves to 4 or 2 and the panel and order ids are reset, so the next scan
                // must name an order.
                case 1:
                    {
                        stockoutId = 0;
                        if ((examineRegPicker > 0) && OnGetPicker(scanNo) && stockoutId == 0)
                        {
                            controlList.SetValue(examinePickOrder > 0 ? 4 : 2);
                            Q("#panel").Clear();
                            tradeId = 0;
                            stockoutId = 0;
                        }
                        scanNoEdt.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    } break;
                case 2:
                    {
                        // A plain order scan leaves pick-list mode. pickLastOrder is set so that,
                        // after the goods scan, examineJumpMethod returns to order entry instead
                        // of staying on goods scanning.
                        if (pickRowsDetail != null)
                        {
                            initAboutPickOrder();
                        }
                        pickLastOrder = true;
                        if (OnGetTradeNo(scanNo))
                        {
                            Q("#txt_error").SetValue(string.Empty);
                            // Auto-print on order scan needs both the auto-print checkbox and the
                            // after-scan checkbox.
                            if (Q("#open_auto_print").GetValue().ToBool() && Q("#after_scan_srcorderno").GetValue().ToBool())
                            {
                                OnClickPrint();
                            }
                        }
                        scanNoEdt.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    } break;
                case 3:
                    {
                        if (OnGetScanNo(scanNo))
                            examineJumpMethod(controlList);
                        scanNoEdt.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    } break;
                case 4:
                    {
                        // Pick-list state is reset before loading. With more than one row,
                        // previous stays disabled and next is re-enabled. The cursor starts at 1,
                        // and OnGetAndShowData loads that order and switches to goods mode 3.
                        initAboutPickOrder();
                        if (OnGetPickNo(scanNo))
                        {
                            if (pickDetailCount > 1)
                            {
                                Q("#btn_order_last").SetState(ElementState.STATE_DISABLED);
                                Q("#btn_order_next").SetState(0, ElementState.STATE_DISABLED);
                            }
                            countFlag = 1;
                            OnGetAndShowData();
                        }
                        scanNoEdt.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Leaves pick-list mode: clearing pickRowsDetail is what other methods test, and the
        /// counter text and both navigation buttons are reset. curPicklistNO is left as it was.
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
        /// Picks the mode after a goods scan or the end of a list. When registration is on and
        /// picker scanning is linked, it is always 1, and pickLastOrder is left unchanged.
        /// Otherwise pickLastOrder chooses order entry (4 when examinePickOrder is positive, else
        /// 2) over staying on goods scan 3, and the flag is reset. For example, with registration
        /// off, examinePickOrder 0 and pickLastOrder true, the result is 2.
        /// </summary>
        private void examineJumpMethod(Element controlList)
        {
            if (examineRegPicker > 0)
            {
                if (LDB.Cfg.Get("stockout_sales_scan_picker", 0) > 0)
                {
                    controlList.SetValue(1);
                }
                else if (examinePickOrder > 0)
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
            else if (examinePickOrder > 0)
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

        /// <summary>
        /// Moves the cursor back one row. Next is re-enabled whenever the cursor is below the
        /// count, and previous is disabled on row 1; for example, with 3 rows, moving from 3 to 2
        /// enables next and keeps previous. There is no lower-bound check here, because the button
        /// is disabled at row 1.
        /// </summary>
        [Htmlayout.Click("#btn_order_last")]
        private void OnClickLastOrder()
        {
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

        /// <summary>
        /// Moves the cursor forward; previous is re-enabled past row 1, and next is disabled on the
        /// last row. OnConfirmStockOut also calls this to advance automatically after a successful
        /// examine.
        /// </summary>
        [Htmlayout.Click("#btn_order_next")]
        private void OnClickNextOrder()
        {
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

        /// <summary>
        /// Row countFlag - 1 is read, so a cursor of 1 loads row 0. The counter shows "第n单，共m单"
        /// (order n of m), and mode 3 is set whether or not the order lookup succeeded.
        /// </summary>
        private void OnGetAndShowData()
        {
            Q("#txt_success").SetValue(string.Empty);
            string srcOrderNo = pickRowsDetail[countFlag - 1]["src_order_no"].ToString();
            OnGetSrcOrderNo(srcOrderNo);
            Q("#count_number").SetValue("第" + countFlag + "单，共" + pickDetailCount + "单");
            Q("#control_list").SetValue(3);
        }

        /// <summary>
        /// curPicklistNO is stored before validation, so a failed pick-list scan still replaces it.
        /// A null result and an empty result are both reported as a missing pick list.
        /// </summary>
        private bool OnGetPickNo(string pickNo)
        {
            if (pickNo == string.Empty)
            {
                ShowErrorMsg("输入不能为空", false, 2);
                return false;
            }
            curPicklistNO = pickNo;
            RowSet srcPickDetailRowSet = DB.Rows("stockout_print_batch_detail_get", pickNo);
            if (srcPickDetailRowSet == null)
            {
                ShowErrorMsg("分拣单不存在", false, 2);
                return false;
            }
            if (srcPickDetailRowSet.Count == 0)
            {
                ShowErrorMsg("分拣单不存在", false, 2);
                return false;
            }
            pickRowsDetail = srcPickDetailRowSet;
            pickDetailCount = srcPickDetailRowSet.Count;
            Q("#count_number").SetStyleAttr("color", "red");
            return true;
        }

        /// <summary>
        /// Unlike OnGetTradeNo, status problems here are only warnings without a popup, and loading
        /// continues: the pictures are still shown and true is returned, so the user can move on or
        /// still examine. When several warnings apply, the last one overwrites the status line. It
        /// returns false only for an empty or unknown number.
        /// </summary>
        private bool OnGetSrcOrderNo(string srcOrderNo)
        {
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
            if (tradeInfo["status"].ToInteger() == 5)
            {
                ShowErrorMsg(srcOrderNo + " 已经取消! 可手动选择下一单或继续验货", false, 2, false);
            }
            if (tradeInfo["freeze_reason"].ToInteger() > 0)
            {
                ShowErrorMsg(srcOrderNo + " 已经冻结! 可手动选择下一单或继续验货", false, 2, false);
            }
            if ((tradeInfo["consign_status"].ToInteger() & 1) > 0)
            {
                ShowErrorMsg(srcOrderNo + " 已出库验货! 可手动选择下一单或继续验货", false, 2, false);
            }
            if (tradeInfo["status"].ToInteger() > 55)
            {
                ShowErrorMsg(srcOrderNo + " 已发货! 可手动选择下一单或继续验货", false, 2, false);
            }
            int logisticsType = tradeInfo["logistics_type"].ToInteger();
            if (logisticsType == 0)
            {
                ShowErrorMsg(srcOrderNo + " 物流类型未知 可手动选择下一单或继续验货", false, 2, false);
            }
            showPictureData(tradeInfo);
            return true;
        }
    }
}

#pragma warning restore 1591
