/*
 * Lets an operator build a list of goods rows and print box-code labels for them through a COM
 * label-printing application. On load, saved settings (clear-after-print flag, printer, template,
 * warehouse, owner, voice prompt) are restored from LDB.Cfg, the template dropdown is refilled
 * from the COM application's formats, and three WAV prompts are loaded. Rows enter the list from
 * two modal pickers: their selections are serialized to JSON and passed to sys_import_tmp, then
 * read back through stock_boxcode_spec_get and merged by rec_id in showPrintInterface. OnPrint
 * maps the header row's cell texts to named label substrings and prints each data row its edited
 * number of copies. The warehouseId and ownerId fields remember the last accepted selection so
 * that a declined change can be reverted, and #goods_count holds a running total kept by
 * OnUpdateTotal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using RaldeRix.Model;

using CommonUtil;

namespace RaldeRix.Control
{
    [Window(Title = "箱码打印", View = "stock/stock_barcode_print/stock_boxcode_print.html", Width = 1024, Height = 768, Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN)]
    class StockBoxcodePrintWindow : BaseWindow<object>
    {
        /// <summary>
        /// Read from config on load and toggled by the checkbox; audioPlay returns without sound
        /// while it is false.
        /// </summary>
        private bool openVoicePrompt = false;//打印成功提示音
        /// <summary>
        /// Null when loading or opening the WAV files failed; audioPlay and OnUnload check for
        /// null, so the window keeps working without sound.
        /// </summary>
        private WaveOut audio;
        /// <summary>
        /// Closed with EndDialog(1) in OnUnload when set.
        /// </summary>
        private ErrorListWindow errorWin;

        public StockBoxcodePrintWindow()
        {

        }

        protected override void OnLoad()
        {
            Q("#is_clear").SetValue(LDB.Cfg.Get("stock_boxcode_print_clear", 0));
            Q("#printer_list").SetValue(LDB.Cfg.Get("stock_boxcode_print_printer", ""));//printname
            Q("#print_template").SetValue(LDB.Cfg.Get("stock_boxcode_print_template"));//submenu
            Q("#warehouse_id").SetValue(LDB.Cfg.Get("stock_boxcode_print_warehouse"));
            Q("#owner_id").SetValue(LDB.Cfg.Get("stock_boxcode_print_owner"));
            // The fields are restored from the same keys as the dropdowns, so the revert logic in
            // OnChangeWarehouse and OnChangeOwner starts from the saved selection.
            warehouseId = LDB.Cfg.Get("stock_boxcode_print_warehouse", 0);
            ownerId = LDB.Cfg.Get("stock_boxcode_print_owner", 0);
            this.openVoicePrompt = LDB.Cfg.Get("goods_boxcode_open_voice_prompt", false);
            // Runs after the saved template value was set; when at least one format exists,
            // OnReLoadPrintTemplate rebuilds the options and selects value 1.
            this.OnReLoadPrintTemplate();

            // Links the list view to stock_boxcode_spec_get, the same name read back after each
            // import.
            Q("#goods_list").Xcall("attach", "stock_boxcode_spec_get");
            try
            {
                audio = new WaveOut();
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Load('n', "/wav/normal.wav");
                audio.Open();
            }
            catch (Exception ex)
            {
                // Clearing audio lets the window run without sound instead of failing to load.
                audio = null;
                Alert("打开WAV文件失败:" + ex, false, "旺店通WMS");
            }
        }

        protected override void OnUnload()
        {
            try
            {
                // A DbException from closing the dialog is swallowed so the audio cleanup below
                // still runs.
                if (this.errorWin != null) this.errorWin.EndDialog(1);
            }
            catch (DbException) { }
            if (audio != null)
            {
                audio.Close();
                audio = null;
            }
            errorWin = null;
        }
        [Click("#btn_refresh")]
        void OnRefresh()
        {
            this.OnReLoadPrintTemplate();
        }
        [Click("#open_voice_prompt")]
        void OnClickChangeVoice()
        {
            // Persisted at once under the key OnLoad reads, so the choice survives a reload.
            openVoicePrompt = Q("#open_voice_prompt").GetValue().ToBool();
            LDB.Cfg["goods_boxcode_open_voice_prompt"] = openVoicePrompt;
        }

        /// <summary>
        /// Replaces the template popup's options with one per format in the COM application, each
        /// valued by its 1-based index, which OnPrint later passes to GetFormat. For example, three
        /// formats give options valued 1, 2 and 3, and the first is selected.
        /// </summary>
        void OnReLoadPrintTemplate()
        {
            //判断是否可以调用BarTender
            dynamic btApp = DynamicScriptObject.GetObject("BarTender.Application");
            // Returning here leaves the existing options untouched.
            if (btApp == null)
            {
                audioPlay(false);
                Alert("无法连接到BarTender!", false, "旺店通WMS");
                return;
            }
            //第三方打印机
            Element wiward = Q("#print_template");
            Element popupTemplate = wiward.Q("popup");
            popupTemplate.Clear();
            dynamic btformats = btApp.Formats;
            dynamic formatCount = btformats.Count;
            // Formats are indexed from 1 up to Count inclusive.
            for (int i = 1; i <= formatCount; i++)
            {
                dynamic format = btformats.GetFormat(i);
                Element ouputOption = new Element("option", format.Title);
                ouputOption.SetAttr("value", i);
                popupTemplate.Append(ouputOption);
            }
            if (popupTemplate.ChildrenCount != 0)
            {
                wiward.SetValue(1);
            }
        }
        [Click("#btn_add_spec")]
        void onAddSpec()
        {
            // The picker fills arr in place; after a confirmed close it carries the parallel lists
            // specIds, recIds and numArr, read at the same index i.
            var ownerId = Q("#owner_id").GetValue().ToInteger();
            var arr = new Dictionary<string, object> { { "owner_id", ownerId } };
            var ret = DoModal<GoodsBoxcodeSelectWindow, Dictionary<string, object>>(null, arr);
            // Any result other than 1 means the picker was not confirmed, so nothing is imported.
            if (ret != 1) return;

            //循环批量导入，以防越界
            var importArr = new List<object>();
            // The loop length comes from specIds while the values come from recIds and numArr, so
            // all three lists must have the same length. Each entry is an [id, quantity] pair.
            for (var i = 0; i < ((List<int>)arr["specIds"]).Count; i++)
            {
                var goods_spec_id = ((List<long>)arr["recIds"])[i];
                var booknumber = ((List<object>)arr["numArr"])[i].ToDecimal();
                importArr.Add(new object[] { goods_spec_id, booknumber });
            }

            // The pairs are sent as one JSON array; the rows read back are merged into the list by
            // showPrintInterface.
            DB.Exec("sys_import_tmp", JSON.Stringify(importArr));
            var rst = DB.Rows("stock_boxcode_spec_get");
            showPrintInterface(rst);
        }

        /// <summary>
        /// Called after printing; it clears the list only when the clear-after-print option is on,
        /// data rows exist beyond the header at index 0, and the user confirms.
        /// </summary>
        void ClearWaitPrintBarGoods()
        {
            bool isClear = Q("widget[field='is_clear']").GetValue().ToBool();
            if (isClear)
            {
                int count = Q("#goods_list").ChildrenCount;
                if (count > 1 && Confirm("是否清空待打印条码货品？", "旺店通WMS"))
                {
                    Q("#goods_list").ListViewClear();
                }
            }
        }

        [SelectChanged("#printer_list")]
        void OnPrinterChage(Element e)
        {
            // This key matches the one OnLoad reads (stock_boxcode_print_printer), so the choice
            // is restored on the next load.
            LDB.Cfg["stock_boxcode_print_printer"] = e.GetValue();
        }

        [SelectChanged("#print_template")]
        void OnTemplateChange(Element e)
        {
            // Persists the selected template index.
            LDB.Cfg["stock_boxcode_barcode_template"] = e.GetValue();
        }

        [Click("#btn_delete")]
        [DblClickTR("#goods_list")]
        void OnDelete()
        {
            // A null result means no row is checked. The total is reduced before the rows are
            // destroyed, because OnUpdateTotal("delete") sums the num fields of the checked rows,
            // which must still exist.
            Element goods_list = Q("#goods_list>tr:checked");
            if (goods_list == null)
            {
                audioPlay(false);
                Alert("请选择要删除的行", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确认删除单品?", "旺店通WMS")) return;


            OnUpdateTotal("delete");
            S("#goods_list >tr:checked").Destroy();

        }

        [EditValueChanged("[field='num']")]
        void OnEditPrintCount()
        {

            // Parse failures while summing are ignored, so editing a count never raises out of the
            // handler.
            try
            {
                DisplayTotalCount();
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Sums the edit value of every data row, skipping the header at index 0. Rows whose value
        /// fails to parse count as 0 and values below 1 are skipped, so rows holding 3, blank and
        /// -2 give 3.
        /// </summary>
        void DisplayTotalCount()
        {
            Element listEl = Q("#goods_list");

            int totalscope = 0;
            for (int idx = 1, len = listEl.ChildrenCount; idx < len; idx++)
            {
                Element tr = listEl.Child(idx);
                int count = 0;
                try
                {
                    count = tr.Q("edit").GetValue().ToInteger();
                }
                catch (Exception)
                {
                    count = 0;
                }

                if (count < 1) continue;
                totalscope += count;
            }
            Q("#goods_count").SetValue(totalscope);
        }

        void ShowErrorMsg(string msg, bool status)
        {
            // Both outcomes play a sound, but only a failure also shows the message.
            audioPlay(status);
            if (!status) Alert(msg, false, "旺店通WMS");
        }

        Row OnGetGoodsByBarcode(int ownerId, string barcode)
        {
            // Passes 1 as the type argument and returns the first matching row, or null when none
            // match.
            RowSet rows = DB.Rows("goods_barcode_get_by_barcode_and_type", ownerId, barcode, 1);
            if (rows.Count > 0)
            {
                return rows[0];
            }
            return null;
        }

        [Click("#btn_clear")]
        void OnClear()
        {
            // One child means only the header row remains.
            if (Q("#goods_list").ChildrenCount <= 1)
            {
                audioPlay(false);
                Alert("当前待打印货品列表为空，不需要清空", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确认清空货品？", "旺店通WMS")) return;
            Q("#goods_list").ListViewClear();
            Q("#goods_count").SetValue(0);
        }

        [Click("#btn_print")]
        void OnPrint()
        {
            // Checks run in this order: printer, template, data rows, COM connection, format
            // setup; any failure returns before the confirmation prompt and before anything
            // prints.
            object printerName = Q("#printer_list").GetValue();
            if (printerName == null)
            {
                Alert("请选择打印机!", false, "旺店通WMS");
                return;
            }

            //选择模板编号
            object templateno = Q("#print_template").GetValue();
            if (templateno == null)
            {
                audioPlay(false);
                Alert("请选择打印模板！", false, "旺店通WMS");
                return;
            }


            //打印的数据集
            Element listEl = Q("#goods_list");
            int count = listEl.ChildrenCount;
            if (count == 1)
            {
                audioPlay(false);
                Alert("没有要打印的数据，请添加!", false, "旺店通WMS");
                return;
            }

            //调用BarTender进行打印
            dynamic btApp = DynamicScriptObject.GetObject("BarTender.Application");
            //判断是否可以调用BarTender
            if (btApp == null)
            {
                audioPlay(false);
                Alert("无法连接到BarTender!", false, "旺店通WMS");
                return;
            }

            //选定模板
            dynamic btFormat = null;
            try
            {
                dynamic formats = btApp.Formats;
                // templateno is the 1-based option value set by OnReLoadPrintTemplate. The printer
                // and template are set before the confirmation, so a COM failure is reported
                // without asking the user first.
                btFormat = formats.GetFormat(templateno.ToInteger());
                dynamic ps = btFormat.PrintSetup;
                ps.Printer = printerName.ToString();
                btFormat.UseDatabase = 0;
            }
            catch (Exception)
            {
                audioPlay(false);
                Alert("BarTender调用失败！", false, "旺店通WMS");
                return;
            }

            if (!Confirm("确认打印条码？", "提示")) return;

            // The header row's cells from index 1 give the substring names, skipping the first
            // cell, so data cell i maps to fieldNameArr[i - 1]. For a header whose cells after the
            // first are code and name, data cell 2 fills the substring named name.
            Element firstRow = listEl.Child(0);
            List<string> fieldNameArr = new List<string>();
            for (int i = 1, len = firstRow.ChildrenCount; i < len; i++)
            {
                fieldNameArr.Add(firstRow.Child(i).GetText());
            }
            for (int rowIdx = 1; rowIdx < count; rowIdx++)
            {
                Element row = listEl.Child(rowIdx);
                int printCount = row.Q("edit").GetValue().ToInteger();
                // Rows with a count below 1 are not printed.
                if (printCount < 1) continue;

                for (int fieldIdx = 1, len = row.ChildrenCount; fieldIdx < len; fieldIdx++)
                {
                    string fieldValue = row.Child(fieldIdx).GetText();

                    // A failure setting one substring is ignored so the remaining cells still
                    // fill.
                    try
                    {
                        btFormat.SetNamedSubStringValue(fieldNameArr[fieldIdx - 1], fieldValue);
                    }
                    catch (Exception)
                    {

                    }
                }
                // A failure on one row shows an alert, but the loop goes on with the next row.
                try
                {
                    btFormat.IdenticalCopiesOfLabel = printCount;
                    btFormat.PrintOut(0, 0);
                }
                catch (Exception)
                {
                    audioPlay(false);
                    Alert("BarTender调用失败", false, "旺店通WMS");
                }
            }

            // The clear prompt runs only after every row has been sent; the total is then
            // recomputed from whatever rows remain.
            ClearWaitPrintBarGoods();
            OnUpdateTotal("all");
        }

        /// <summary>
        /// Keeps #goods_count in step with the list: reset sets 0, all re-sums the num field of
        /// every non-header row, and delete subtracts the checked rows' num from the shown total.
        /// For example, a total of 10 with checked rows of 2 and 3 leaves 5. Any other type changes
        /// nothing.
        /// </summary>
        void OnUpdateTotal(string type)
        {
            switch (type)
            {
                case "reset":
                    Q("#goods_count").SetValue(0);
                    break;
                case "all":
                    decimal total = 0;
                    ForEach((Element element) =>
                    {
                        total += element.Q("[field=num]").GetValue().ToDecimal();
                    }, "#goods_list >tr:not(.header)");
                    Q("#goods_count").SetValue(total);
                    break;
                case "delete":
                    var lastCount = Q("#goods_count").GetValue().ToDecimal();
                    decimal deleteCount = 0;
                    ForEach((Element element) =>
                    {
                        deleteCount += element.Q("[field=num]").GetValue().ToDecimal();
                    }, "#goods_list > tr:checked");

                    Q("#goods_count").SetValue((lastCount - deleteCount));
                    break;
                default:
                    break;
            }
        }
        [ButtonStateChanged("#is_clear")]
        void OnChangeIsClear(Element e)
        {
            // Persisted so OnLoad restores the clear-after-print option.
            LDB.Cfg["stock_boxcode_print_clear"] = e.GetValue().ToBool();
        }
        [SelectChanged("#warehouse_id")]
        void OnChangeWarehouse()
        {
            // If data rows exist, changing the warehouse asks to clear them; on refusal the
            // dropdown is set back to warehouseId and nothing else changes. The field is updated
            // only after acceptance, which keeps the revert value correct.
            if (Q("#goods_list >tr:not(.header)") != null)
            {
                if (Confirm("更改仓库之后，需要重新选择货品，是否继续?", "旺店通WMS"))
                {
                    Q("#goods_list").ListViewClear();
                }
                else
                {
                    Q("#warehouse_id").SetValue(warehouseId);
                    return;
                }
            }
            warehouseId = Q("#warehouse_id").GetValue().ToInteger();
            LDB.Cfg["stock_boxcode_print_warehouse"] = warehouseId;
            OnUpdateTotal("reset");
        }

        /// <summary>
        /// Last accepted warehouse and owner, used to undo a declined change.
        /// </summary>
        int warehouseId = 0;
        int ownerId = 0;
        /// <summary>
        /// 添加条码
        /// </summary>
        [Click("#btn_add_boxcode")]
        void OnClickAddBoxcode()
        {
            var arr = new Dictionary<string, object>();
            arr["owner_id"] = Q("#owner_id").GetValue().ToInteger();
            // After a confirmed close arr may hold a RowSet under rows; each row's rec_id is
            // imported with quantity 1 through the same path as onAddSpec.
            var ret = DoModal<GoodsBoxcodeAddWindow, Dictionary<string, object>>(null, arr);
            if (ret != 1) return;
            if (!arr.ContainsKey("rows")) return;
            //循环批量导入，以防越界
            var importArr = new List<object>();
            foreach (Row row in (RowSet)arr["rows"])
            {
                var rec_id = row["rec_id"].ToInteger();
                importArr.Add(new object[] { rec_id, 1 });
            }

            DB.Exec("sys_import_tmp", JSON.Stringify(importArr));
            var rst = DB.Rows("stock_boxcode_spec_get");
            showPrintInterface(rst);
        }

        /// <summary>
        /// Merges imported rows into the list by rec_id. A row already present gets its num
        /// increased by the incoming num; otherwise a clone of the template row is appended and
        /// bound to the data. For example, an existing row with num 2 and an incoming num of 1
        /// becomes 3.
        /// </summary>
        void showPrintInterface(RowSet rows)
        {

            //goods_list
            Element goods_list = Q("#goods_list");
            Element goods_list_template = Q("#goods_list_template > tr");

            Element updateEl = null;
            int spec_id = 0;
            int rec_id = 0;
            foreach (Row row in rows)
            {
                rec_id = row["rec_id"].ToInteger();
                // Finds rows by the rec_id data that is set when a row is appended below.
                Element snExist = Q($"#goods_list>tr[data-rec_id={rec_id}]");
                if (snExist != null)
                {
                    //更新数量
                    decimal count = snExist.Q("edit[field='num']").GetValue().ToDecimal() + row["num"].ToDecimal();
                    snExist.Q("edit[field='num']").SetValue(count);
                    updateEl = snExist;
                }
                else
                {
                    //直接添加
                    Element goods_list_tr = goods_list_template.Clone();
                    Element rowSn = goods_list_tr.AppendTo(goods_list).Bind(row);
                    rowSn.SetData("spec_id", spec_id);
                    rowSn.SetData("rec_id", rec_id);
                }
                // Once any row has been merged into an existing one, the list's selection is
                // cleared.
                if (updateEl != null) goods_list.Xcall("unselect_all");
            }

            // The total is re-summed from the whole list rather than adjusted by the imported
            // amounts.
            OnUpdateTotal("all");
        }

        [SelectChanged("#owner_id")]
        void OnChangeOwner()
        {
            if (Q("#goods_list >tr:not(.header)") != null)
            {
                if (Confirm("更改货主之后，需要重新选择货品，是否继续?", "旺店通WMS"))
                {
                    Q("#goods_list").ListViewClear();
                }
                else
                {
                    Q("#owner_id").SetValue(ownerId);
                    return;
                }
            }
            ownerId = Q("#owner_id").GetValue().ToInteger();
            LDB.Cfg["stock_boxcode_print_owner"] = ownerId;
            OnUpdateTotal("reset");
        }
        /// <summary>
        /// UID of the list field that last lost focus, or 0 until one has; OnApplyToAll copies its
        /// value to every row.
        /// </summary>
        uint lastChangeUid = 0;
        [Click("#btn_to_all")]
        void OnApplyToAll()
        {
            // Nothing happens if no field has lost focus yet or the element no longer exists. Its
            // value is written to every edit in the list, so 5 makes each row print 5 copies, and
            // then the total is re-summed.
            Element el = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (el == null) return;
            if (el.GetValue() == null)
            {
                audioPlay(false);
                Alert("请输入打印个数", false, "旺店通WMS");
                return;
            }

            var value = el.GetValue().ToDecimal();

            S("#goods_list edit").SetValue(value);

            OnUpdateTotal("all");
        }
        [LostFocus("#goods_list > tr [field]")]
        void OnLostFocus(Element el)
        {
            lastChangeUid = el.UID;
        }

        /// <summary>
        /// Plays 's' for success and 'f' for failure, matching the keys loaded in OnLoad.
        /// </summary>
        void audioPlay(bool status)
        {
            if (!openVoicePrompt || audio == null) return;
            if (status)
            {
                audio.Play("s");
            }
            else
            {
                audio.Play("f");
            }
        }
    }
}
