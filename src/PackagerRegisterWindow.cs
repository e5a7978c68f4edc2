/*
 * Drives a packing registration screen where a packager, a watcher, or both are scanned by
 * employee number and then tied to scanned order numbers. The mode in registerType decides which
 * inputs are enabled, which ids OnClickConfirm requires and where focus moves after each step: 0
 * requires both people, 1 the packager only with the watcher field disabled, and 2 the watcher
 * only with the packager field disabled. The check handlers store accepted employee ids in
 * currentPackagerId and currentWatcherId. OnClickConfirm passes those ids to the
 * stockout_order_worker_register call, and OnSelectChangeType clears them. ShowPackagerError
 * colours the result text, clears the order field, moves focus according to the register-again
 * options and plays the success or failure sound.
 */
using System;
using CommonUtil;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(
        View = @"stock_out/stockout_sales/packager_register.html",
        Title = "打包登记",
        Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_THICKFRAME,
        Width = 1024,
        Height = 768
        )]
    class PackagerRegisterWindow : BaseWindow<dynamic>
    {
        /// <summary>
        /// Employee id of the accepted packager. A value of 0 means none is accepted:
        /// OnClickConfirm reports it as not scanned where the mode needs it, and the packager
        /// registration call is skipped.
        /// </summary>
        int currentPackagerId;
        /// <summary>
        /// Employee id of the accepted watcher. A value of 0 means none is accepted, and the
        /// watcher registration call in OnClickConfirm is skipped.
        /// </summary>
        int currentWatcherId;
        /// <summary>
        /// Sound player loaded with keys 'f' and 's'. It stays null if loading fails, which is why
        /// every Play call is guarded by a null check.
        /// </summary>
        WaveOut audio;
        /// <summary>
        /// When set, a finished registration sends focus back to #packager_no with its text
        /// selected, so the next scan replaces the employee number instead of going to the next
        /// order.
        /// </summary>
        bool packagerRegisterAgain;
        /// <summary>
        /// Passed as the overwrite argument of the packager's registration call and saved under
        /// packager_overwrite.
        /// </summary>
        bool packagerOverWrite;
        bool watcherRegisterAgain;
        bool watcherOverWrite;
        /// <summary>
        /// Number of confirmations fully registered, shown in #count_number. Only the reset-zero
        /// button sets it back to 0.
        /// </summary>
        int SrcOrderNoCount;
        /// <summary>
        /// Starts at 1, the same default OnLoad uses when no setting is stored.
        /// </summary>
        int registerType = 1;
        /// <summary>
        /// 打包登记构造函数
        /// </summary>
        public PackagerRegisterWindow()
        {
        }
        /// <summary>
        /// Restores the saved mode and options, disables the input the mode does not use and opens
        /// the sounds. Focus is set through a 10 ms timeout, so it is applied after this load call
        /// has returned.
        /// </summary>
        protected override void OnLoad()
        {
            Window.SetTimeout(() => { Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0, true); }, 10);
            registerType = LDB.Cfg.Get("stockout_order_register_type", 1);
            packagerRegisterAgain = LDB.Cfg.Get("packager_register_again", false);
            packagerOverWrite = LDB.Cfg.Get("packager_overwrite", false);
            watcherRegisterAgain = LDB.Cfg.Get("watcher_register_again", false);
            watcherOverWrite = LDB.Cfg.Get("watcher_overwrite", false);
            switch (registerType)
            {
                case 0:
                    Window.SetTimeout(() => { Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0, true); }, 10);
                    break;
                case 1:
                    Window.SetTimeout(() => { Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0, true); }, 10);
                    // SetState takes bits to set first and bits to clear second, so this disables
                    // the watcher field in packager-only mode.
                    Q("#watcher_no").SetState(ElementState.STATE_DISABLED, 0, true);
                    break;
                case 2:
                    Window.SetTimeout(() => { Q("#watcher_no").SetState(ElementState.STATE_FOCUS, 0, true); }, 10);
                    Q("#packager_no").SetState(ElementState.STATE_DISABLED, 0, true);
                    break;
            }
            // A missing or unreadable WAV file must not stop the window from opening. The error is
            // shown once and the screen then runs without sound.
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
            Q("#count_number").SetStyleAttr("color", "blue", true);
        }
        /// <summary>
        /// Releases the sound device. Nulling the field makes every later guarded Play call skip
        /// the closed player.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
                audio = null;
            }
        }
        /// <summary>
        /// Validates the scanned packager number and rejects an unknown employee or one equal to
        /// the accepted watcher. On success it stores the id and moves focus to the next input for
        /// the mode.
        /// </summary>
        [Click("#btn_packager_check")]
        void OnInputPackagerComplete()
        {
            var packagerNo = (string)Q("#packager_no").GetValue();
            if (string.IsNullOrEmpty(packagerNo))
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPackagerError("打包员工号为空，请重试！", false);
                Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            var packager = DB.Row("hr_employee_packager_get_by_no", packagerNo);
            if (packager == null)
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPackagerError("该员工不是打包员 或者 该打包员在系统中不存在！", false);
                Q("#packager_name").SetValue(string.Empty, true);
                // Selecting the rejected number lets the next scan overwrite it.
                Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0, true).Xcall("selectAll", true);
                return;
            }
            // Stops one person from being both packager and watcher. While no watcher is accepted,
            // currentWatcherId is 0, so this check only blocks an employee id of 0.
            if ((int)packager["employee_id"] == currentWatcherId)
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPackagerError("打包员不能与检视员相同", false);
                Q("#packager_name").SetValue(string.Empty, true);
                Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0, true).Xcall("selectAll", true);
                return;
            }
            // The id is stored only after all checks pass, so a rejected scan keeps the previously
            // accepted packager id.
            currentPackagerId = (int)packager["employee_id"];
            Q("#packager_name").SetValue(packager["shortname"], true);
            // Mode 0 still needs the watcher, so focus goes there. Mode 1 goes to the order field,
            // and mode 2 leaves focus where it is.
            if (registerType == 0)
                Q("#watcher_no").SetState(ElementState.STATE_FOCUS, 0, true);
            else if (registerType == 1)
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
        }
        /// <summary>
        /// Mirrors the packager check for the watcher. An accepted watcher always sends focus to
        /// the order field, because every mode that uses a watcher scans orders next.
        /// </summary>
        [Click("#btn_watcher_check")]
        void OnInputWatcherComplete()
        {
            var watcherNo = (string)Q("#watcher_no").GetValue();
            if (string.IsNullOrEmpty(watcherNo))
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPackagerError("检视员工号为空，请重试！", false);
                Q("#watcher_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            var watcher = DB.Row("hr_employee_watcher_get", watcherNo);
            if (watcher == null)
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPackagerError("该员工不是检视员 或者 该检视员在系统中不存在！", false);
                Q("#watcher_name").SetValue(string.Empty, true);
                Q("#watcher_no").SetState(ElementState.STATE_FOCUS, 0, true).Xcall("selectAll", true);
                return;
            }
            // Example: with packager 17 accepted, a watcher scan that resolves to 17 is rejected,
            // and currentWatcherId keeps its old value.
            if ((int)watcher["employee_id"] == currentPackagerId)
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPackagerError("检视员不能与打包员相同", false);
                Q("#watcher_name").SetValue(string.Empty, true);
                Q("#watcher_no").SetState(ElementState.STATE_FOCUS, 0, true).Xcall("selectAll", true);
                return;
            }
            currentWatcherId = (int)watcher["employee_id"];
            Q("#watcher_name").SetValue(watcher["shortname"], true);
            Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
        }
        /// <summary>
        /// Checks that the ids the mode requires are present. It then registers the scanned order
        /// text for the packager and then for the watcher, each only when its id is non-zero.
        /// </summary>
        [Click("#btn_confirm")]
        void OnClickConfirm()
        {
            if (registerType == 0 && currentPackagerId == 0)
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPackagerError("未扫描打包员", false);
                Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            if (registerType == 0 && currentWatcherId == 0)
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPackagerError("未扫描检视员", false);
                Q("#watcher_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            if (registerType == 1 && currentPackagerId == 0)
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPackagerError("未扫描打包员", false);
                Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            if (registerType == 2 && currentWatcherId == 0)
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPackagerError("未扫描检视员", false);
                Q("#watcher_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // Trimmed so that a scan of only spaces counts as empty. The text is passed whole as
            // the orders argument.
            var orders = Q("#order_no").GetValue().ToString().Trim();
            if (string.IsNullOrEmpty(orders))
            {
                if (audio != null)
                    audio.Play("f", true);
                ShowPackagerError("请扫描订单", false);
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            if (currentPackagerId != 0)
            {
                string errMsg = string.Empty;
                int errCount = 0;
                // The third argument is 0 here for the packager and 2 below for the watcher, and
                // the last argument is 0. An empty result means the registration went through, and
                // each returned row describes a failed order.
                var ret = DB.Rows("stockout_order_worker_register", currentPackagerId, orders, 0, packagerOverWrite, 0);
                // In mode 0 the inspector's registration below reports and counts the order.
                if (ret.Count == 0 && registerType != 0)
                {
                    ShowPackagerError("登记成功:" + orders, true);
                    // The += 1 yields the new count, so 4 becomes 5 and the label shows 已完成 5 单.
                    // The return skips the watcher block.
                    Q("#count_number").SetValue("已完成 " + (SrcOrderNoCount += 1) + " 单", true);
                    return;
                }
                else
                {
                    // Builds one message: the first row's count leads, followed by every row's
                    // message. Example: rows (count 3, message A) and (count 3, message B) give
                    // 成功登记订单个数：3 错误订单： A B.
                    foreach (Row row in ret)
                    {
                        if (errCount == 0)
                            errMsg += "成功登记订单个数：" + row["count"] + " 错误订单：";
                        errMsg += " " + row["message"];
                        errCount++;
                    }
                }
                // In mode 0 an empty result reaches this point and must stay silent, so the
                // watcher step can report instead.
                if (ret.Count != 0)
                    ShowPackagerError(errMsg, false);
            }
            // Runs whenever a watcher id is held, whatever the packager call returned. Its message
            // is written to the same #txt_error label.
            if (currentWatcherId != 0)
            {
                string errMsg = string.Empty;
                int errCount = 0;
                var ret = DB.Rows("stockout_order_worker_register", currentWatcherId, orders, 2, watcherOverWrite, 0);
                // On the watcher path, only an empty result increments the counter.
                if (ret.Count == 0)
                {
                    ShowPackagerError("登记成功:" + orders, true);
                    Q("#count_number").SetValue("已完成 " + (SrcOrderNoCount += 1) + " 单", true);
                    return;
                }
                else
                {
                    foreach (Row row in ret)
                    {
                        if (errCount == 0)
                            errMsg += "成功登记订单个数：" + row["count"] + " 错误订单：";
                        errMsg += " " + row["message"];
                        errCount++;
                    }
                }
                ShowPackagerError(errMsg, false);
            }
        }
        /// <summary>
        /// Clears only the completed-order counter; the ids, mode and options stay as they are.
        /// </summary>
        [Click("#btn_reset_zero")]
        void OnClickResetZero()
        {
            SrcOrderNoCount = 0;
            Q("#count_number").SetValue(string.Empty, true);
        }
        /// <summary>
        /// Empties the elements matched by "edit" and the message label, then refocuses the
        /// packager field. currentPackagerId and currentWatcherId are not changed here.
        /// </summary>
        [Click("#btn_reset")]
        void OnClickReset()
        {
            S("edit").SetValue(string.Empty);
            Q("#packager_no").SetState(ElementState.STATE_FOCUS, 0, true);
            Q("#packager_name").SetAttr("packager_id", 0, true);
            Q("#txt_error").SetValue(string.Empty, true);
        }
        /// <summary>
        /// Shows a result message. A true flag means success, with blue text and the success sound;
        /// false means failure, with red text and the failure sound. Both paths clear #order_no and
        /// choose the next focus from the mode and the register-again options.
        /// </summary>
        void ShowPackagerError(string errMsg, bool flag)
        {
            Element txt_error = Q("#txt_error");
            txt_error.SetValue(errMsg, true);
            if (flag)
            {
                txt_error.SetStyleAttr("color", "blue", true);
                Q("#order_no").SetValue(string.Empty, true);
                // In mode 0 the packager option takes precedence over the watcher option. With
                // neither set, focus goes to the order field, which is already empty after the
                // clear above.
                if (registerType == 0)
                {
                    if (packagerRegisterAgain)
                        SetFocus("#packager_no", true);
                    else if (watcherRegisterAgain)
                        SetFocus("#watcher_no", true);
                    else
                        SetFocus("#order_no", false);
                }
                else if (registerType == 1)
                {
                    if (packagerRegisterAgain)
                        SetFocus("#packager_no", true);
                    else
                        SetFocus("#order_no", false);
                }
                else
                {
                    if (watcherRegisterAgain)
                        SetFocus("#watcher_no", true);
                    else
                        SetFocus("#order_no", false);
                }
                if (audio != null)
                    audio.Play("s", true);
            }
            else
            {
                txt_error.SetStyleAttr("color", "red", true);
                Q("#order_no").SetValue(string.Empty, true);
                if (registerType == 0)
                {
                    if (packagerRegisterAgain)
                        SetFocus("#packager_no", true);
                    else if (watcherRegisterAgain)
                        SetFocus("#watcher_no", true);
                    else
                        SetFocus("#order_no", false);
                }
                else if (registerType == 1)
                {
                    if (packagerRegisterAgain)
                        SetFocus("#packager_no", true);
                    else
                        SetFocus("#order_no", false);
                }
                else
                {
                    if (watcherRegisterAgain)
                        SetFocus("#watcher_no", true);
                    else
                        SetFocus("#order_no", false);
                }
                if (audio != null)
                    audio.Play("f", true);
            }
        }
        /// <summary>
        /// Focuses the element and, when asked, selects its text only if it has any, so selectAll
        /// is never sent to an empty field.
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
        /// One handler serves both register-again toggles, told apart by element id. The value is
        /// saved under the key OnLoad reads, so the choice is restored the next time the window
        /// loads.
        /// </summary>
        [ButtonStateChanged("#register_again_packager,#register_again_watcher")]
        void OnButtonRegisterAgain(Element e)
        {
            var id = e.Attr("id");
            bool re = e.GetValue().ToBool();
            if (id == "register_again_watcher")
            {
                LDB.Cfg["watcher_register_again"] = re;
                watcherRegisterAgain = re;
            }
            else
            {
                LDB.Cfg["packager_register_again"] = re;
                packagerRegisterAgain = re;
            }
        }
        /// <summary>
        /// Same pattern for the overwrite toggles. The new value is used by the next confirm's
        /// registration call.
        /// </summary>
        [ButtonStateChanged("#overwrite_packager,#overwrite_watcher")]
        void OnButtonOverWrite(Element e)
        {
            var id = e.Attr("id");
            bool ow = e.GetValue().ToBool();
            if (id == "overwrite_packager")
            {
                LDB.Cfg["packager_overwrite"] = ow;
                packagerOverWrite = ow;
            }
            else
            {
                LDB.Cfg["watcher_overwrite"] = ow;
                watcherOverWrite = ow;
            }
        }
        /// <summary>
        /// Saving the new mode also clears both names and ids, so each required person must be
        /// scanned again. SetState(0, STATE_DISABLED) clears the disabled bit, which re-enables the
        /// field the new mode uses.
        /// </summary>
        [SelectChanged("#register_type_list")]
        void OnSelectChangeType(Element e)
        {
            int id = e.GetValue().ToInteger();
            LDB.Cfg["stockout_order_register_type"] = id;
            registerType = id;
            Q("#register_type_list").SetValue(id, true);
            Q("#watcher_name").SetValue(string.Empty, true);
            Q("#packager_name").SetValue(string.Empty, true);
            currentPackagerId = 0;
            currentWatcherId = 0;
            switch (id)
            {
                case 0:
                    Q("#watcher_no").SetValue(string.Empty, true);
                    Q("#watcher_no").SetState(0, ElementState.STATE_DISABLED, true);
                    // Mode 0 re-enables both fields and focuses the packager field.
                    Q("#packager_no").SetState(0, ElementState.STATE_DISABLED, true).SetState(ElementState.STATE_FOCUS, 0, true);
                    Q("#packager_no").SetValue(string.Empty, true);
                    break;
                case 1:
                    Q("#watcher_no").SetValue(string.Empty, true);
                    Q("#watcher_no").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#packager_no").SetState(0, ElementState.STATE_DISABLED, true).SetState(ElementState.STATE_FOCUS, 0, true);
                    break;
                case 2:
                    Q("#packager_no").SetValue(string.Empty, true);
                    Q("#packager_no").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#watcher_no").SetState(0, ElementState.STATE_DISABLED, true).SetState(ElementState.STATE_FOCUS, 0, true);
                    break;
            }
        }
    }
}
