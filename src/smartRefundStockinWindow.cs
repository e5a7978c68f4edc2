/*
 * Runs a returns stock-in screen: the user finds a refund record by one of five lookup types, and
 * the window then switches to barcode scanning so scanned goods fill a list. That list can be
 * printed as BarTender labels or saved as a stock-in. OnLoad reads the owner, warehouse, position
 * and the enabled input types, and packs the hidden types into hideFlag. changeSearchType uses
 * hideFlag to skip hidden types. Scanned or picked items go through addSpecNum, which either
 * raises the quantity on a matching row or appends a new one. OnSave sends every row to a temp
 * table before calling the create procedure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "stock_in/smart_refund_stockin.html",
        Title = "智能退货入库",
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 700, Height = 350)]
    class SmartRefundStockinWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Owner and warehouse ids are captured at load and updated only by their change handlers,
        /// so an owner or warehouse change the user declines leaves the old value in place.
        /// </summary>
        private int ownerId;
        private int warehouseId;
        /// <summary>
        /// Position id is saved to local config on every change, so the next OnLoad can reselect
        /// it.
        /// </summary>
        private int positionId;
        /// <summary>
        /// Text of the selected position option, written into the position_name cell of every goods
        /// row.
        /// </summary>
        private string positionName = string.Empty;
        /// <summary>
        /// Handle of the CheckFocus interval; OnUnload clears it.
        /// </summary>
        private int timeId;
        /// <summary>
        /// When 1, a logistics lookup also shows the scanned number in an enlarged tip for 1.5
        /// seconds.
        /// </summary>
        private int logisticsEnlarge;
        /// <summary>
        /// Sound player; stays null if voice prompts are off or the WAV files failed to load, and
        /// every Play call checks for null first.
        /// </summary>
        private WaveOut audio;
        private int openVoicePrompt;
        private bool inputLogistics;
        private bool inputNick;
        private bool inputMobile;
        private bool inputSrc;
        private bool inputName;
        /// <summary>
        /// Bitmask of hidden search types: bit 0 is type 1 (logistics), 0x2 is mobile, 0x4 is buyer
        /// nick, 0x8 is name and 0x10 is source tid. It is computed only in OnLoad.
        /// </summary>
        private int hideFlag;
        /// <summary>
        /// When true, showErrorMsg also opens a modal alert for every message, including success
        /// messages.
        /// </summary>
        private bool errorFrame;
        public SmartRefundStockinWindow()
        {
        }

        protected override void OnLoad()
        {
            ownerId = Q("#owner_list").GetValue().ToInteger();
            warehouseId = Q("#warehouse_list").GetValue().ToInteger();
            Q("#position_list").DbBindSelect("cfg_warehouse_position_get_by_warehouse_type",
                warehouseId, 1);
            // A saved position wins over the list's default; 0 means none was saved, so the list's
            // current value is used instead.
            positionId = LDB.Cfg.Get("smart_refund_stockin_positionno", 0);
            if (positionId != 0)
            {
                Q("#position_list").SetValue(positionId);
            }
            else
            {
                object positionValue = Q("#position_list").GetValue();
                if (positionValue != null)
                {
                    positionId = Q("#position_list").GetValue().ToInteger();
                }
            }
            Element position = Q("#position_list  option:current");
            if (position != null)
            {
                positionName = position.GetText();
            }
            else
            {
                positionName = string.Empty;
            }
            logisticsEnlarge = LDB.Cfg.Get("smart_refund_stockin_enlarge", 0);
            openVoicePrompt = LDB.Cfg.Get("smart_refund_open_voice_prompt", 0);
            errorFrame = LDB.Cfg.Get<bool>("smart_refund_stockin_scan_error_frame", false);
            // Sounds are keyed 's', 'f' and 'n' (success, fail, normal). If loading fails, audio
            // is reset to null so later Play calls are skipped. The error message itself then
            // plays no sound, because audio is already null.
            if (openVoicePrompt == 1)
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
                    showErrorMsg("打开WAV文件失败:" + e, 0);
                }
            }
            // For each disabled input type, this hides its field and its search_type option and
            // sets the matching hideFlag bit. changeSearchType relies on these bits to skip that
            // type.
            inputLogistics = this.Q("#input_log").GetValue().ToBool();
            if (!inputLogistics)
            {
                this.S("#div_logistics_name,#div_logistics_no, #search_type  option[value='1']").SetStyleAttr("display", "none");
                this.hideFlag |= 0x1;
            }
            inputMobile = this.Q("#input_mobile").GetValue().ToBool();
            if (!inputMobile)
            {
                this.S("#div_mobile, #search_type  option[value='2']").SetStyleAttr("display", "none");
                this.hideFlag |= 0x2;
            }
            inputNick = this.Q("#input_nick").GetValue().ToBool();
            if (!inputNick)
            {
                this.S("#div_buyer_nick, #search_type  option[value='3']").SetStyleAttr("display", "none");
                this.hideFlag |= 0x4;
            }
            inputName = this.Q("#input_name").GetValue().ToBool();
            if (!inputName)
            {
                this.S("#div_name, #search_type  option[value='4']").SetStyleAttr("display", "none");
                this.hideFlag |= 0x8;
            }
            inputSrc = this.Q("#input_src").GetValue().ToBool();
            if (!inputSrc)
            {
                this.S("#div_src_tid, #search_type  option[value='5']").SetStyleAttr("display", "none");
                this.hideFlag |= 0x10;
            }
            // Selects the first enabled type in the order 1 to 5; if none of 1 to 4 is enabled it
            // falls back to 5.
            this.Q("#search_type").SetValue(inputLogistics ? 1 : (inputMobile ? 2 : (inputNick ? 3 : (inputName ? 4 : 5))));
            this.OnReLoadPrintTemplate();
            // Focus is set after a short delay rather than directly in OnLoad, so the search box
            // gets the caret once the view is ready.
            Window.SetTimeout(() => this.Q("#search_value").SetState(ElementState.STATE_FOCUS, 0), 10);
            // Every 2.5 seconds, CheckFocus pulls focus back to the search box so scanner input
            // lands there.
            this.timeId = Window.SetInterval(this.CheckFocus, 2500);
        }

        protected override void OnUnload()
        {
            Window.ClearTimer(this.timeId);
            if (audio != null)
            {
                audio.Close();
            }
            audio = null;
        }

        /// <summary>
        /// Refocuses the search box only when it has lost focus and the focused element is not a
        /// recognized control (CtrlType is CTL_UNKNOWN). This avoids stealing focus from other
        /// edits or selects the user is working in.
        /// </summary>
        private void CheckFocus()
        {
            var searchValueElement = this.Q("#search_value");
            if (searchValueElement.GetState(ElementState.STATE_FOCUS))
            {
                return;
            }

            var elementFocus = Element.FocusElement(this.Hwnd(true));

            if (elementFocus == null)
                return;

            var ctrltype = elementFocus.CtrlType();

            if (ctrltype != CtlType.CTL_UNKNOWN)
                return;

            searchValueElement.SetState(ElementState.STATE_FOCUS, 0);
        }

        [Click("#btn_refresh")]
        private void OnRefresh()
        {
            OnReLoadPrintTemplate();
        }

        /// <summary>
        /// Rebuilds the template dropdown from BarTender's open formats. Option values are the
        /// 1-based indexes given to GetFormat, which is why the print handlers pass the selected
        /// value straight back to GetFormat. The first template is selected when any exist.
        /// </summary>
        private void OnReLoadPrintTemplate()
        {
            dynamic btApp = DynamicScriptObject.GetObject("BarTender.Application");
            if (btApp == null)
            {
                showErrorMsg("无法连接到BarTender!", 0);
                return;
            }
            Element templateElename = Q("#print_template");
            Element popup = templateElename.Q("popup");
            popup.Clear();
            dynamic btFormats = btApp.Formats;
            dynamic count = btFormats.Count;
            for (int i = 1; i <= count; i++)
            {
                dynamic format = btFormats.GetFormat(i);
                dynamic title = format.Title;
                Element option = new Element("option", title);
                option.SetAttr("value", i);
                popup.Append(option);
            }
            if (popup.ChildrenCount != 0)
            {
                templateElename.SetValue(1);
            }
        }


        /// <summary>
        /// Prints labels for every data row. Printer, template, row count and the BarTender
        /// connection are checked before the confirmation prompt, so the user is asked only when
        /// printing can start.
        /// </summary>
        [Click("#btn_print_order_all")]
        private void OnPrint()
        {
            object printer = Q("#printer_list").GetValue();
            if (printer == null)
            {
                showErrorMsg("请选择打印机！", 0);
                return;
            }
            object template = Q("#print_template").GetValue();
            if (template == null)
            {
                showErrorMsg("请选择打印模板！", 0);
                return;
            }
            Element goodslist = Q("#goods_list");
            int rowscount = goodslist.ChildrenCount;
            // goods_list always holds its header row, so a count of 1 means there are no data
            // rows.
            if (rowscount == 1)
            {
                showErrorMsg("没有要打印的数据，请添加！", 0);
                return;
            }
            dynamic btApp = DynamicScriptObject.GetObject("BarTender.Application");
            if (btApp == null)
            {
                showErrorMsg("无法连接到BarTender！", 0);
                return;
            }
            dynamic btFormat;
            try
            {
                dynamic btFormats = btApp.Formats;
                btFormat = btFormats.GetFormat(template.ToInteger());
                dynamic btPrinter = btFormat.PrintSetup;
                btPrinter.Printer = printer.ToString();
                btFormat.UseDatabase = 0;
            }
            catch (Exception)
            {
                showErrorMsg("BarTender调用失败！", 0);
                return;
            }
            if (!Confirm("确认打印条码？", "提示"))
            {
                return;
            }
            // Header cells from index 1 onward give the BarTender named substring names. Data cell
            // i maps to names[i - 1], so column 0 is skipped on both sides and the header and row
            // column order must match.
            Element rowTitle = goodslist.Child(0);
            List<string> names = new List<string>();
            for (int i = 1; i < rowTitle.ChildrenCount; i++)
            {
                names.Add(rowTitle.Child(i).GetText());
            }
            for (int row = 1; row < rowscount; row++)
            {
                Element element = goodslist.Child(row);
                // The num field sets the copy count; rows with a count below 1 are skipped. For
                // example, num 3 prints three identical labels for that row.
                int printCount = element.Q("[field='num']").GetValue().ToInteger();
                if (printCount < 1)
                {
                    continue;
                }
                for (int i = 1; i < element.ChildrenCount; i++)
                {
                    string value = element.Child(i).GetText();
                    // A failed SetNamedSubStringValue (for example, a template without that field
                    // name) is ignored, so the label still prints with the other fields.
                    try
                    {
                        btFormat.SetNamedSubStringValue(names[i - 1], value);
                    }
                    catch (Exception)
                    {

                    }
                }
                try
                {
                    btFormat.IdenticalCopiesOfLabel = printCount;
                    btFormat.PrintOut(0, 0);
                }
                catch (Exception)
                {
                    showErrorMsg("BarTender调用失败", 0);
                }

            }

        }

        /// <summary>
        /// Sets the row's num to its actual_num, which also sets how many labels that row will
        /// print.
        /// </summary>
        [Click("#btn_copy")]
        private void OnClickCopy(Element e)
        {
            Element row = e.SelectParent("tr");
            if (row == null)
            {
                return;
            }
            object actualNum = row.Field("actual_num").GetValue();
            row.Field("num").SetValue(actualNum);
        }

        [Click("#btn_print_this")]
        private void OnClickPrintThis(Element e)
        {

            Element row = e.SelectParent("tr");
            if (row == null)
            {
                return;
            }
            object printer = Q("#printer_list").GetValue();
            if (printer == null)
            {
                showErrorMsg("请选择打印机！", 0);
                return;
            }
            object template = Q("#print_template").GetValue();
            if (template == null)
            {
                showErrorMsg("请选择打印模板！", 0);
                return;
            }
            dynamic btApp = DynamicScriptObject.GetObject("BarTender.Application");
            if (btApp == null)
            {
                showErrorMsg("无法连接到BarTender！", 0);
                return;
            }
            dynamic btFormat;
            try
            {
                dynamic btFormats = btApp.Formats;
                btFormat = btFormats.GetFormat(template.ToInteger());
                dynamic btPrinter = btFormat.PrintSetup;
                btPrinter.Printer = printer.ToString();
                btFormat.UseDatabase = 0;
            }
            catch (Exception)
            {
                showErrorMsg("BarTender调用失败！", 0);
                return;
            }
            if (!Confirm("确认打印条码？", "提示"))
            {
                return;
            }
            int printCount = row.Q("[field='num']").GetValue().ToInteger();
            if (printCount < 1)
            {
                return;
            }
            Element goodslist = Q("#goods_list");
            Element rowTitle = goodslist.Child(0);
            List<string> names = new List<string>();
            for (int i = 1; i < rowTitle.ChildrenCount; i++)
            {
                names.Add(rowTitle.Child(i).GetText());
            }            
            for (int i = 1; i < row.ChildrenCount; i++)
            {
                string value = row.Child(i).GetText();
                try
                {
                    btFormat.SetNamedSubStringValue(names[i - 1], value);
                }
                catch (Exception)
                {

                }
            }
            try
            {
                btFormat.IdenticalCopiesOfLabel = printCount;
                btFormat.PrintOut(0, 0);
            }
            catch (Exception)
            {
                showErrorMsg("BarTender调用失败", 0);
            }

        }


        /// <summary>
        /// Looks up refund details by the scanned value. selectType 1 to 5 is the lookup kind and
        /// is passed to smart_refund_detail_query together with the owner and warehouse.
        /// </summary>
        private void loadRefundInfo(string scanNo, int selectType)
        {
            RowSet goods = DB.Rows("smart_refund_detail_query", scanNo, selectType, ownerId, warehouseId);
            // On a hit, the list is replaced with the refund's lines and the window moves to type
            // 6 (barcode scanning). On a miss, it moves to the next enabled lookup type, so the
            // user can try another key.
            if (goods.Count > 0)
            {
                this.Q("#goods_list").ListViewClear();
                changeSearchType(6);
                Row rows = goods.CurrentRow;
                this.Q("#smart_check_message").Bind(rows);
                // Un-hides the columns that OnClear hides (refund_no, actual_num), which are only
                // meaningful for rows loaded from a refund.
                this.S("#goods_list td").SetStyleAttr("display", "block");
                loadRefundGoods(goods);
            }
            else
            {
                changeSearchType(selectType + 1);
            }
            // The scanned value is echoed into its matching field whether or not the lookup found
            // anything.
            switch (selectType)
            {
                case 1: this.Q("#logistics_no").SetValue(scanNo); break;
                case 2: this.Q("#tel_no").SetValue(scanNo); break;
                case 3: this.Q("#buyer_nick").SetValue(scanNo); break;
                case 4: this.Q("#name").SetValue(scanNo); break;
                case 5: this.Q("#src_tid").SetValue(scanNo); break;
            }

            if (selectType == 1 && logisticsEnlarge == 1)
            {
                this.Q("#logistics_no_tip>div").SetValue(scanNo);
                this.Q("#logistics_no_tip").SetAttr("show", string.Empty);
                Window.SetTimeout(() => this.Q("#logistics_no_tip").RemoveAttr("show"), 1500);
            }

        }
        /// <summary>
        /// Enter or the search button routes the input by type. An empty value just advances to the
        /// next enabled type, and type 6 stays at 6. Types 1 to 5 do a refund lookup, and 6 scans a
        /// goods barcode. The box is cleared afterwards in every case.
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            int selectType = this.Q("#search_type").GetValue().ToInteger();
            string value = this.Q("#search_value").GetValue().ToString().Trim();
            if (string.IsNullOrEmpty(value))
            {
                this.Q("#search_value").SetValue(string.Empty);
                var imageSmallPopup = Q("#picture_preview_popup");
                if (imageSmallPopup != null)
                {
                    imageSmallPopup.HidePopup();
                }
                if (selectType < 6)
                {
                    changeSearchType(selectType + 1);
                }
                return;
            }
            if (selectType < 6)
            {
                loadRefundInfo(value, selectType);
            }
            else
            {
                scanSpecNo(value);
            }
            this.Q("#search_value").SetValue(string.Empty);
        }

        /// <summary>
        /// Appends one cloned template row per result, bound to the query's fields, and stamps each
        /// with the current position name.
        /// </summary>
        private void loadRefundGoods(RowSet rows)
        {
            Element goodItem = this.Q("#goods_list_temp > tr");
            Element goodsList = this.Q("#goods_list");
            foreach (Row obj in rows)
            {
                Element goodsItem = goodItem.Clone().AppendTo(goodsList);
                goodsItem.Bind(obj, string.Empty, "smart_refund_detail_query").ScrollToView();
                goodsItem.Field("position_name").SetValue(positionName);
            }
        }

        /// <summary>
        /// Resolves a barcode to a spec id and a quantity for the current owner. The barcode's num
        /// value becomes the quantity added, so a barcode with num 2 adds 2 per scan. Database
        /// errors are shown and end the scan.
        /// </summary>
        private void scanSpecNo(string scanNo)
        {
            int specId = 0;
            decimal num = 0;
            try
            {
                Row rows = UtilsFunction.GetGoodsByBarcode(this, scanNo, ownerId);
                if (rows == null)
                {
                    showErrorMsg("没找到该条码对应的货品", 0);
                    return;
                }
                specId = rows["spec_id"].ToInteger();
                num = rows["num"].ToDecimal();
            }
            catch (DbException e)
            {
                ShowException(e);
                return;
            }
            Element specSelectInfo = addSpecNum(specId, num, false);

            // This plays the normal sound when openVoicePrompt is above 0, while showErrorMsg
            // plays sounds only when it equals 1.
            if (openVoicePrompt > 0 && audio != null)
            {
                audio.Play("n");
            }

            if (specSelectInfo != null)
            {
                Q("#goods_list").Xcall("unselect_all");
                specSelectInfo.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
        }

        /// <summary>
        /// Adds num of a spec to the list and returns the affected row, or null when the spec is
        /// unknown in this warehouse. A row matches only on the same spec id and the same defect
        /// flag.
        /// </summary>
        private Element addSpecNum(int specId, decimal num, bool defect)
        {
            Element goodsList = this.Q("#goods_list");
            Element goodItem = this.Q("#goods_list_temp > tr");
            bool succuess = false;
            Element specSelectInfo = null;
            // ForEach cannot break, so the succuess flag makes the remaining callbacks return at
            // once and only the first matching row is updated.
            ForEach(element =>
            {
                if (succuess)
                {
                    return;
                }
                int temp_specId = element.GetData("spec_id", 0);
                bool temp_defect = element.Field("defect").GetValue().ToBool();
                decimal temp_num = element.Field("num").GetValue().ToDecimal();
                decimal actual_num = element.Field("actual_num").GetValue().ToDecimal();
                int temp_refund_id = element.GetData("refund_id", 0);
                if (temp_specId != specId || temp_defect != defect)
                {
                    return;
                }
                // Rows that came from a refund (refund_id not 0) accept the scan only while the
                // new total stays within actual_num; manually added rows (refund_id 0) always
                // accept it. For example, with actual_num 3 and num 2, scanning 1 gives 3, but a
                // further scan gives 4, which exceeds 3, so that row is skipped.
                if ((temp_refund_id != 0 && actual_num >= temp_num + num) || temp_refund_id == 0)
                {
                    element.Field("num").SetValue((num + temp_num).ToString(0, false));
                    specSelectInfo = element;
                    succuess = true;
                }
            }, "#goods_list > tr:not(.header)");
            // No row could take the quantity, so a new row is fetched from the spec query with the
            // defect flag and appended with num and the position name.
            if (!succuess)
            {
                Row goodsSpec = DB.Row("goods_spec_smart_refund_select", specId, defect);
                if (goodsSpec == null)
                {
                    showErrorMsg("货品在该仓库不存在", 0);
                    return null;
                }
                Element goodsItem = goodItem.Clone();
                goodsItem.AppendTo(goodsList).Bind(goodsSpec, string.Empty, "goods_spec_smart_refund_select").Field("num").SetValue(num.ToString(0, false));
                goodsItem.Field("position_name").SetValue(positionName);
                specSelectInfo = goodsItem;
            }
            return specSelectInfo;

        }

        [Click("#btn_clear")]
        private void OnClickClear()
        {
            OnClear();
            changeSearchType(1);
        }

        /// <summary>
        /// Resets the form: it empties the search box and the header edits (except logistics_name),
        /// empties the list, re-hides the refund-only columns and returns to search type 1.
        /// </summary>
        private void OnClear()
        {
            this.Q("#search_value").SetValue(string.Empty);
            var popup = Q("#picture_preview_popup");
            if (popup != null)
            {
                popup.HidePopup();
            }
            this.S("#smart_check_message edit:not([field='logistics_name'])").SetValue(string.Empty);
            this.Q("#goods_list").ListViewClear();
            this.Q("#goods_list>tr[class='header']").S("td[hf='refund_no'],td[hf='actual_num']").SetStyleAttr("display", "none");
            changeSearchType(1);
        }

        /// <summary>
        /// Moves to selectType, or to the next type whose hideFlag bit is clear. Shifting hideFlag
        /// right by selectType - 1 puts the requested type's bit at bit 0, and each set bit
        /// advances one type. For example, with hideFlag 0x6 (mobile and nick hidden) and
        /// selectType 2: 0x6 &gt;&gt; 1 = 0x3, bit set so the type becomes 3; 0x1, bit set so it
        /// becomes 4; 0x0, bit clear so it stops. The result is 4. Anything at or past 6 ends at 6,
        /// the barcode mode.
        /// </summary>
        private void changeSearchType(int selectType)
        {
            int temp_hide = hideFlag;
            if (selectType < 6)
            {
                temp_hide = temp_hide >> (selectType - 1);
                int count = 6 - selectType;
                for (int i = 0; i < count; i++)
                {
                    if ((temp_hide & 0x1) == 1)
                    {
                        selectType++;
                    }
                    else
                    {
                        break;
                    }
                    temp_hide = temp_hide >> 1;
                }
                if (selectType >= 6)
                {
                    selectType = 6;
                }
            }
            this.Q("#search_type").SetValue(selectType);
            SearchTypeChange();
        }
        /// <summary>
        /// Types 3 and 4 (buyer nick and name) pass null for noime so text input can use an IME.
        /// Every other type sets noime, because it expects digits or barcodes. The search box is
        /// then cleared and focused.
        /// </summary>
        [SelectChanged("#search_type")]
        private void SearchTypeChange()
        {
            int select_type = this.Q("#search_type").GetValue().ToInteger();
            this.Q("#search_type").SetState(ElementState.STATE_FOCUS);
            if (select_type == 3 || select_type == 4)
            {
                this.Q("#search_value").SetAttr("noime", (string)null);
            }
            else
            {
                this.Q("#search_value").SetAttr("noime", string.Empty);
            }
            this.Q("#search_value").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
        }

        [SelectChanged("#owner_list")]
        private void OwnerChanged(Element e)
        {
            // The prompt appears only if at least one non-deleted data row exists. If the user
            // declines, the dropdown is put back to the stored ownerId; otherwise the new owner is
            // kept and the list is cleared.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改货主之后, 会清空数据, 是否继续?", "旺店通WMS"))
            {
                Q("#owner_list").SetValue(ownerId);
                return;
            }
            ownerId = Q("#owner_list").GetValue().ToInteger();
            OnClear();
        }

        [SelectChanged("#warehouse_list")]
        private void warehouseChanged(Element e)
        {
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改仓库之后, 会清空数据, 是否继续?", "旺店通WMS"))
            {
                Q("#warehouse_list").SetValue(warehouseId);
                return;
            }
            warehouseId = Q("#warehouse_list").GetValue().ToInteger();
            // Positions depend on the warehouse, so the list is rebound. An empty selection is
            // normalized before positionChanged updates positionId, positionName and the config.
            Q("#position_list").DbBindSelect("cfg_warehouse_position_get_by_warehouse_type",
                warehouseId, 1);
            if (!Q("#position_list").GetValue().ToBool())
            {
                Q("#position_list").SetValue(string.Empty);
            }
            positionChanged();
            OnClear();
        }

        /// <summary>
        /// Keeps positionId and positionName in sync with the dropdown (0 and empty when nothing is
        /// selected), saves the id for the next load, and rewrites the position cell on every
        /// existing row.
        /// </summary>
        [SelectChanged("#position_list")]
        private void positionChanged()
        {
            object value = Q("#position_list").GetValue();
            if (value == null)
            {
                positionId = 0;
            }
            else
            {
                positionId = value.ToInteger();
            }
            LDB.Cfg["smart_refund_stockin_positionno"] = positionId;
            Element position = Q("#position_list  option:current");
            if (position != null)
            {
                positionName = position.GetText();
            }
            else
            {
                positionName = string.Empty;
            }
            S("#goods_list > tr > [field='position_name']").SetValue(positionName);
        }

        /// <summary>
        /// Saves the stock-in in two steps whose order matters. All detail rows are first written
        /// to the temp import table. smart_refund_stockin_create is then called with the header
        /// query string, so it reads the rows written in the first step.
        /// </summary>
        [Click("#btn_save_refund_goods")]
        private void OnSave()
        {
            // The header takes only fields not marked not_update or not_insert, plus the current
            // warehouse, owner and position.
            Dictionary<string, object> param = this.Q("#smart_check_message").Inputs("[field]:not([not_update]):not([not_insert])");
            param.Add("warehouse_id", warehouseId);
            param.Add("owner_id", ownerId);
            param.Add("position_id", positionId);
            string paramData = Window.ToQueryParam(param);
            Element goodsList = this.Q("#goods_list");
            List<object> detailParams = new List<object>();
            goodsList.ForEach(element =>
            {
                Dictionary<string, object> detailParam = element.Inputs("[field]:not([not_used])");
                detailParam["spec_id"] = element.GetData("spec_id", 0);
                detailParam["refund_id"] = element.GetData("refund_id", 0);
                // Each row is sent as a three-element array whose middle element is the row's
                // query string, built from its inputs plus its spec_id and refund_id data.
                detailParams.Add(new object[] { 0, Window.ToQueryParam(detailParam), 0 });
            }, "tr:not(.header)");
            if (detailParams.Count == 0)
            {
                showErrorMsg("请扫入货品", 0);
                return;
            }
            try
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                try
                {
                    Row result = DB.Row("smart_refund_stockin_create", paramData);
                    // A non-zero code from the procedure means it was rejected; its message is
                    // shown and the list is kept so the user can correct it.
                    if (result["code"].ToInteger() != 0)
                    {
                        showErrorMsg(result["message"].ToString(), 0);
                        return;
                    }
                    showErrorMsg("退货成功", 1);
                }
                catch (Exception ex)
                {
                    showErrorMsg(ex.ToString(), 0);
                    return;
                }
                OnClear();
            }
            catch (DbException e)
            {
                ShowException(e);
            }
        }

        [Click("#btn_add_spec")]
        [MouseClick("#btn_add_spec_good")]
        private void OnClickAddSpecGood()
        {
            OnClickAddSpec(false);
        }

        [MouseClick("#btn_add_spec_bad")]
        private void OnClickAddSpecBad()
        {
            OnClickAddSpec(true);
        }

        /// <summary>
        /// Opens the spec picker modal; only a result of 1 continues. The modal fills param with
        /// the parallel lists specids and nums, and each pair goes through addSpecNum with the
        /// chosen defect flag. The row from the last pair is selected and scrolled into view.
        /// </summary>
        private void OnClickAddSpec(bool defect)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param["owner_id"] = ownerId;
            param["warehouse_id"] = warehouseId;
            if (DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, param) != 1)
            {
                return;
            }
            List<object> specIds = (List<object>)param["specids"];
            List<object> nums = (List<object>)param["nums"];
            Element scrollToItem = null;
            for (int i = 0; i < specIds.Count; i++)
            {
                scrollToItem = addSpecNum(specIds[i].ToInteger(), nums[i].ToDecimal(), defect);
            }
            if (scrollToItem != null)
            {
                Q("#goods_list").Xcall("unselect_all");
                scrollToItem.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
        }

        /// <summary>
        /// Shows a message in the attention area. success 1 plays the success sound and any other
        /// value plays the fail sound, and the optional alert follows.
        /// </summary>
        private void showErrorMsg(string message, int success)
        {
            this.Q("#attention_message").SetValue(message);
            if (openVoicePrompt == 1 && audio != null)
            {
                if (success == 1)
                {
                    audio.Play("s");
                }
                else
                {
                    audio.Play("f");
                }
            }
            if (errorFrame) {
                this.Alert(message, false, "旺店通WMS");
            }
        }

        /// <summary>
        /// Stops the user from unchecking all of input_log, input_nick, input_mobile and input_src
        /// by re-checking the clicked widget. input_name is not part of this check. The changed
        /// settings do not update hideFlag, which is computed only in OnLoad.
        /// </summary>
        [Click("#input_setting widget")]
        private void OnClickInputSetting(Element e)
        {
            if (!this.Q("#input_log").GetValue().ToBool()
                && !this.Q("#input_nick").GetValue().ToBool()
                && !this.Q("#input_mobile").GetValue().ToBool()
                && !this.Q("#input_src").GetValue().ToBool())
            {

                e.SetValue(1);
                showErrorMsg("信息至少填写一个", 0);
            }
        }
    }
}
