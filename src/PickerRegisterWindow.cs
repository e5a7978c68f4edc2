/*
 * Drives a picker registration screen: a picker is scanned by employee number, then scanned order
 * numbers are registered to that picker through stockout_order_worker_register. Four toggles, each
 * saved in LDB.Cfg and reloaded in OnLoad, control four things: whether the call runs as a consign
 * registration, whether failures go to an ErrorListWindow or to #txt_error, whether focus returns
 * to the picker field after each result, and whether existing registrations are overwritten. The
 * accepted picker id lives in currentPackagerId. The check handler sets it, reset clears it, and
 * OnClickConfirm requires it to be non-zero.
 */
using System;
using CommonUtil;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(
        View = @"stock_out/stockout_sales/picker_register.html",
        Title = "拣货员登记",
        Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_THICKFRAME,
        Width = 1024,
        Height = 768
        )]
    class PickerRegisterWindow : BaseWindow<dynamic>
    {
        /// <summary>
        /// Employee id of the accepted picker. A value of 0 means none is accepted, and
        /// OnClickConfirm then refuses to register.
        /// </summary>
        int currentPackagerId;
        /// <summary>
        /// The last error list dialog opened by OnClickConfirm; OnUnload closes it if set.
        /// </summary>
        ErrorListWindow errorWin;
        /// <summary>
        /// Passed as the last argument of the registration call. It also switches the success text
        /// and the error columns shown.
        /// </summary>
        bool registerConsign;
        bool showErrorList;
        bool registerAgain;
        bool overWrite;
        WaveOut audio;
        /// <summary>
        /// 拣货员登记构造函数
        /// </summary>
        public PickerRegisterWindow()
        {
        }
        protected override void OnLoad()
        {
            Window.SetTimeout(() => { Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0, true); }, 10);
            registerConsign = LDB.Cfg.Get("picker_register_consign", false);
            showErrorList = LDB.Cfg.Get("picker_show_error_list", false);
            registerAgain = LDB.Cfg.Get("picker_register_again", false);
            overWrite = LDB.Cfg.Get("picker_overwrite", false);
            // Each window load starts without a picker, so no order can be confirmed until one is
            // scanned.
            currentPackagerId = 0;
            // A sound failure only raises an alert. The audio field stays null, and every Play
            // call checks for that.
            try
            {
                audio = new WaveOut();
                audio.Load('f', "/wav/fail.wav");
                audio.Load('s', "/wav/success.wav");
                audio.Open();
            }
            catch (Exception e)
            {
                audio = null;
                Alert("打开WAV文件失败:" + e, false, "仓储系统");
            }
        }
        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
                audio = null;
            }
            // Ends any error list dialog still open, so it does not outlive this window.
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(1);
            }
            catch (DbException)
            {
            }
        }
        /// <summary>
        /// Rejects an empty scan, and a lookup that gives no row or no employee_id column. A
        /// rejected scan clears the number, the name and the stored id, so a previously accepted
        /// picker is dropped too.
        /// </summary>
        [Click("#btn_picker_check")]
        void OnInputComplete()
        {
            var pickerNo = Q("#picker_no").GetValue().ToString();
            if (string.IsNullOrEmpty(pickerNo))
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPickerError("拣货员工号为空，请重试！", false);
                Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            var picker = DB.Row("hr_employee_picker_get", pickerNo);
            if (picker == null || !picker.ContainsKey("employee_id"))
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPickerError("该员工不是拣货员 或者 该拣货员在系统中不存在！", false);
                Q("#picker_no").SetValue(string.Empty, true);
                Q("#picker_name").SetValue(string.Empty, true);
                currentPackagerId = 0;
                Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            currentPackagerId = (int)picker["employee_id"];
            Q("#picker_name").SetValue(picker["shortname"], true);
            Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
        }
        /// <summary>
        /// The picker is checked before the order number. The trimmed order text is sent whole,
        /// with 1 as the third argument, then overWrite and registerConsign.
        /// </summary>
        [Click("#btn_confirm")]
        void OnClickConfirm()
        {
            var order_no = Q("#order_no").GetValue().ToString().Trim();

            if (currentPackagerId == 0)
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPickerError("请扫描拣货员", false);
                Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            if (string.IsNullOrEmpty(order_no))
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPickerError("请扫描单据编号", false);
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            try
            {
                string errMsg = string.Empty;
                int errCount = 0;
                var ret = DB.Rows("stockout_order_worker_register", currentPackagerId, order_no, 1, overWrite, registerConsign);
                // An empty result means success. This window's ShowPickerError plays no sound, so
                // the sound is played here first.
                if (ret.Count == 0)
                {
                    if (audio != null)
                        audio.Play("s", true);
                    ShowPickerError(registerConsign ? ("登记发货成功") : ("登记成功:" + order_no), true);
                    return;
                }
                else
                {
                    if (audio != null)
                        audio.Play("f", true);
                    // Row columns differ by mode: non-consign rows carry count and message, while
                    // consign rows carry src_order_no, logistics_no and message.
                    if (!registerConsign)
                    {
                        if (showErrorList)
                        {
                            // With the list option on, the rows go to a dialog keyed by rec_id,
                            // and #txt_error and #order_no are left as they were.
                            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                            {
                                Title = "信息列表",
                                Key = "rec_id",
                                Head = new TupleList { { "message", "异常描述" } },
                                Rows = ret
                            });
                        }
                        else
                        {
                            // Example: rows (count 2, X) and (count 2, Y) give 成功登记订单个数：2 错误订单： X
                            // Y.
                            foreach (Row row in ret)
                            {
                                if (errCount == 0)
                                    errMsg += "成功登记订单个数：" + row["count"] + " 错误订单：";
                                errMsg += " " + row["message"];
                                errCount++;
                            }
                            ShowPickerError(errMsg, false);
                        }
                    }
                    else
                    {
                        if (showErrorList)
                        {
                            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                            {
                                Title = "信息列表",
                                Key = "rec_id",
                                Head = new TupleList { { "src_order_no", "订单号" }, { "logistics_no", "物流单号" }, { "message", "异常描述" } },
                                Rows = ret
                            });
                        }
                        else
                        {
                            foreach (Row row in ret)
                            {
                                // Writes one line per failed order, each ended by CR LF.
                                errMsg += "  错误订单：" + row["src_order_no"] + " 物流单号：" + row["logistics_no"] + " 异常：" + row["message"] + "\r\n";
                            }
                            ShowPickerError(errMsg, false);
                        }
                    }
                }
            }
            catch (DbException e)
            {
                // A DbException thrown inside the try is shown to the user instead of propagating.
                ShowException(e);
            }
        }
        /// <summary>
        /// Clears the edit elements and the message, refocuses the picker field and drops the
        /// stored picker id, so the next confirm needs a new scan.
        /// </summary>
        [Click("#btn_reset")]
        void OnClickReset()
        {
            S("edit").SetValue(string.Empty);
            Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0, true);
            Q("#picker_name").SetAttr("picker_id", 0, true);
            Q("#txt_error").SetValue(string.Empty, true);
            currentPackagerId = 0;
        }
        /// <summary>
        /// Colours the message blue for success or red for failure and clears the order field.
        /// Focus then goes to the picker field with its text selected when register-again is on,
        /// and to the order field otherwise.
        /// </summary>
        void ShowPickerError(string errMsg, bool flag)
        {
            Element txt_error = Q("#txt_error");
            txt_error.SetValue(errMsg, true);
            if (flag)
            {
                txt_error.SetStyleAttr("color", "blue", true);
                Q("#order_no").SetValue(string.Empty, true);
                if (registerAgain)
                    SetFocus("#picker_no", true);
                else
                    SetFocus("#order_no", false);
            }
            else
            {
                txt_error.SetStyleAttr("color", "red", true);
                Q("#order_no").SetValue(string.Empty, true);
                if (registerAgain)
                    SetFocus("#picker_no", true);
                else
                    SetFocus("#order_no", false);
            }
        }
        /// <summary>
        /// Focuses the element and selects its text only when there is some, so a re-scan replaces
        /// the previous number.
        /// </summary>
        void SetFocus(string element, bool selectAll)
        {
            Q(element).SetState(ElementState.STATE_FOCUS, 0, true);
            if (selectAll)
            {
                var value = Q(element).GetValue().ToString();
                if (!string.IsNullOrEmpty(value))
                    Q(element).Xcall("selectAll", true);
            }
        }
        /// <summary>
        /// Each toggle reads its element's new value and saves it under the key OnLoad reads, so
        /// the setting is restored when the window opens again.
        /// </summary>
        [ButtonStateChanged("#register_consign")]
        void OnButtonRegisterConsign()
        {
            registerConsign = Q("#register_consign").GetValue().ToBool();
            LDB.Cfg["picker_register_consign"] = registerConsign;
        }
        [ButtonStateChanged("#show_error_list")]
        void OnButtonShowErrorList()
        {
            showErrorList = Q("#show_error_list").GetValue().ToBool();
            LDB.Cfg["picker_show_error_list"] = showErrorList;
        }
        [ButtonStateChanged("#register_again")]
        void OnButtonRegisterAgain()
        {
            registerAgain = Q("#register_again").GetValue().ToBool();
            LDB.Cfg["picker_register_again"] = registerAgain;
        }
        [ButtonStateChanged("#overwrite")]
        void OnButtonOverWrite()
        {
            overWrite = Q("#overwrite").GetValue().ToBool();
            LDB.Cfg["picker_overwrite"] = overWrite;
        }
    }
}
