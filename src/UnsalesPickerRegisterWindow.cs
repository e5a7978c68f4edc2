/*
 * Registers which picker handled a non-sales stock-out order from two scans: a picker number, then
 * an order number. OnInputComplete looks up the picker and keeps their id in currentPickerId.
 * OnClickConfirm sends that id, the order number and the overwrite flag to the register procedure
 * and reports the error rows it returns. Three toggles (error list window, rescan picker,
 * overwrite) are read from LDB.Cfg on load and written back whenever they change. Success and
 * failure sounds play through a WaveOut opened on load and closed on unload.
 */
using System;
using System.Linq;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// 非销售拣货登记
    /// </summary>
    [Window(View = "stock_out/stockout_unsales/unsales_picker_register.html", Title = "非销售拣货登记",
                    Style = Style.WS_THICKFRAME | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_OVERLAPPEDWINDOW,
                    Width = 1024, Height = 768)]
    class UnsalesPickerRegisterWindow : BaseWindow<object>
    {
        /// <summary>
        /// Zero means no picker has been scanned yet; OnClickConfirm refuses to register while it
        /// is zero.
        /// </summary>
        private int currentPickerId;
        /// <summary>
        /// Only the most recently opened error list is kept, so OnUnload can close it.
        /// </summary>
        private ErrorListWindow errorWin;
        bool showErrorList;
        private bool registerAgain;
        private bool overWrite;
        /// <summary>
        /// Stays null if loading or opening the sound files failed; PlayAudio then does nothing.
        /// </summary>
        private WaveOut audio;


        protected override void OnLoad()
        {
            Htmlayout.Window.SetTimeout(() =>
            { //设置光标
                Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0, true);
            }, 10);
            // The settings are read before the audio setup, so a sound failure with its early
            // return still leaves them loaded.
            showErrorList = LDB.Cfg.Get("unsales_picker_show_error_list", false);
            this.registerAgain = LDB.Cfg.Get("unsales_picker_register_again", false);
            this.overWrite = LDB.Cfg.Get("unsales_picker_overwrite", false);
            currentPickerId = 0;

            try
            {
                // Both clips are loaded before Open is called; any exception leaves the window
                // usable but silent.
                this.audio = new WaveOut();
                this.audio.Load('f', "/wav/fail.wav");
                this.audio.Load('s', "/wav/success.wav");
                this.audio.Open();
            }
            catch (Exception)
            {
                audio = null;
                Alert("打开WAV文件失败"); return;
            }
        }

        protected override void OnUnload()
        {

            if (audio != null)
            {
                audio.Close();
                audio = null;
            }
            try //因为该窗口并非靠EndDialog来关闭，所以要做额外判断
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog();
                }
            }
            catch (DbException)
            { }
        }
        [Click("#btn_picker_check")]
        void OnInputComplete()
        {
            // Unlike the order number in OnClickConfirm, this value is not trimmed before the
            // lookup.
            String picker_no = Q("#picker_no").GetValue().ToString();

            if (string.IsNullOrEmpty(picker_no))//判空
            {
                PlayAudio("f");
                ShowPickerError("拣货员工号为空，请重试！");
                Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            var employee = DB.Row("hr_employee_picker_get", picker_no);
            // A missing row and a row without employee_id are both treated as "not a picker".
            // Either way, the fields and the id are cleared.
            if (employee == null || !employee.ContainsKey("employee_id"))
            {
                PlayAudio("f");
                ShowPickerError("该员工不是拣货员 或者 该拣货员在系统中不存在！");
                Q("#picker_no").SetValue(String.Empty);
                Q("#picker_name").SetValue(String.Empty);
                currentPickerId = 0;
                Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            // The picker stays set for later scans until reset or another lookup; a failed lookup
            // clears the fields and this id.
            currentPickerId = (int)employee["employee_id"];
            // After a valid picker, focus moves to the order field, ready for the next scan.
            Q("#picker_name").SetValue(employee["shortname"]);
            Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
        }

        /// <summary>
        /// Playback errors become an alert instead of an exception, so the caller's error or
        /// success handling still runs.
        /// </summary>
        void PlayAudio(String name)
        {
            if (audio != null)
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


        [Click("#btn_confirm")]
        void OnClickConfirm()
        {
            String order_no = Q("#order_no").GetValue().ToString().Trim();

            // The picker is checked before the order number, so with both missing, only the picker
            // prompt appears.
            if (this.currentPickerId == 0)
            {
                PlayAudio("f");
                ShowPickerError("请扫描拣货员");
                Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            if (string.IsNullOrEmpty(order_no))
            {
                PlayAudio("f");
                ShowPickerError("请扫描单据编号");
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            try
            {
                // An empty result means the order was registered; each returned row describes one
                // error.
                var errRows = DB.Rows("stockout_unsales_order_pick_worker_register", currentPickerId,
                    order_no, overWrite);

                if (errRows.Count == 0)
                { //登记成功
                    PlayAudio("s");
                    ShowPickerError("登记成功:" + order_no, true);
                    return;
                }

                //登记出错            
                PlayAudio("f");

                // With the list option on, the rows go to a separate window and the inline message
                // is cleared. Otherwise they are joined into one line.
                if (this.showErrorList)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "信息列表",
                        Key = "rec_id",
                        Head = new TupleList { { "stockout_no", "出库单号" }, { "picklist_seq", "分拣序号" }, { "message", "异常描述" } },
                        Rows = errRows
                    });

                    ShowPickerError(String.Empty); //清空登记结果提示
                }
                else
                {
                    String message = String.Empty;
                    int errCount = 0;
                    foreach (var row in errRows)
                    {
                        if (errCount == 0)
                        {
                            // The success count comes from the first row's count field minus the
                            // number of error rows. For example, count 5 with 2 error rows gives
                            // 3, while a count of 0 or less gives 0. Each row's message is then
                            // appended after a space.
                            int count = row["count"].ToInteger();
                            message += "成功登记订单个数：" + (count <= 0 ? 0 : (count - errRows.Count)) + " 错误订单：";
                        }
                        message += " " + row["message"];
                        errCount++;
                    }
                    ShowPickerError(message);
                }
            }
            catch (DbException err)
            {
                // Only DbException is caught here; any other exception propagates out of the
                // handler.
                ShowException(err);
            }
        }

        [Click("#btn_reset")]
        void OnClickReset()
        {
            S("edit").SetValue(String.Empty);
            Q("#picker_no").SetState(ElementState.STATE_FOCUS, 0, true); //将焦点转移到拣货员RFID
            // Resets the picker_id attribute along with currentPickerId below, so both show that
            // no picker is set.
            Q("#picker_name").SetAttr("picker_id", 0, true);
            Q("#txt_error").SetValue(String.Empty, true);
            currentPickerId = 0; //清空拣货员标识
        }

        /// <summary>
        /// A true flag means success, shown in blue; false means an error, shown in red. Both
        /// branches clear the order field. With registerAgain on, focus goes to the picker field
        /// with its text selected, so the next scan replaces it; otherwise it goes to the order
        /// field.
        /// </summary>
        void ShowPickerError(String errMsg, bool flag = false)
        {
            var el = Q("#txt_error");
            el.SetValue(errMsg, true);

            if (flag)
            {
                el.SetStyleAttr("color", "blue", true);
                Q("#order_no").SetValue(String.Empty,true);
                if (registerAgain)
                {
                    SetFocus("#picker_no", true);
                }
                else
                {
                    SetFocus("#order_no", false);
                }
            }
            else
            {
                el.SetStyleAttr("color", "red", true);
                Q("#order_no").SetValue(String.Empty, true);
                if(registerAgain)
                {
                    SetFocus("#picker_no", true);
                }
                else
                {
                    SetFocus("#order_no", false);
                }
            }
        }

        /// <summary>
        /// The text is selected only when the field is not empty and selectAll is requested.
        /// </summary>
        void SetFocus(String element, bool selectAll)
        {
            Q(element).SetState(ElementState.STATE_FOCUS, 0, true);
            if (selectAll)
            {
                String Value = Q(element).GetValue().ToString();
                if (!String.IsNullOrEmpty(Value))
                {
                    Q(element).Xcall("selectAll", true);
                }
            }
        }

        [ButtonStateChanged("#unsales_show_error_list")]
        void OnButtonShowErrorList()
        {
            // Each toggle takes effect at once and is saved under the same key that OnLoad reads,
            // so it carries over to the next time the window opens.
            this.showErrorList = Q("#unsales_show_error_list").GetValue().ToBool();
            LDB.Cfg["unsales_picker_show_error_list"] = this.showErrorList;
        }

        [ButtonStateChanged("#unsales_register_again")]
        void OnButtonRegisterAgain()
        {
            this.registerAgain = Q("#unsales_register_again").GetValue().ToBool();
            LDB.Cfg["unsales_picker_register_again"] = this.registerAgain;
        }
        [ButtonStateChanged("#unsales_overwrite")]
        void OnButtonOverWrite()
        {
            this.overWrite = Q("#unsales_overwrite").GetValue().ToBool();
            LDB.Cfg["unsales_picker_overwrite"] = this.overWrite;
        }
    }
}
