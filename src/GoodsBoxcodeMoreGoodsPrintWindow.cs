/*
 * Shows a window that takes a list of Int64 ids, loads one table row per record from a database
 * query, and prints box-code labels through BarTender. The user can adjust the print count of each
 * row, pick a printer and a BarTender template, and choose which goods fields go into a summary
 * text. OnLoad runs in a set order: sounds, then saved option flags, then the template list, then
 * the saved printer and template, and last the rows. On print, each row's cell texts fill the
 * label's named substrings by column title, and a second query per row builds the goods summary
 * and total quantity.
 */
namespace RaldeRix.Control
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Drawing.Printing;
    using Htmlayout;
    using Model;
    using CommonUtil;

    /// <summary>
    /// 多货品箱码打印
    /// </summary>
    [WindowAttribute(View = "goods/goods_boxcode/goods_boxcode_more_goods_print.html", Title = "多货品箱码打印", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class GoodsBoxcodeMoreGoodsPrintWindow : BaseWindow<List<Int64>>
    {
        /// <summary>
        /// 声音对象
        /// </summary>
        private WaveOut audio = null;

        /// <summary>
        /// 是否声音提示
        /// </summary>
        private bool openVoicePrompt = false;

        /// <summary>
        /// These flags choose which goods fields OnClickPrint appends to the 货品名称汇总 summary.
        /// LoadLocalConfig reads them from LDB.Cfg and OnSwitchChange changes them in memory.
        /// </summary>
        private bool printSpecNo;
        private bool printGoodsName;
        private bool printSpecName;
        private bool printSpecCode;
        private bool printGoodsNum;
        private bool printGoodsNo;

        public GoodsBoxcodeMoreGoodsPrintWindow()
        {
        }

        protected override void OnLoad()
        {
            // If loading the sounds fails, audio stays null and PlayAudio then does nothing, so
            // the window still opens.
            LoadVoice();

            // The template list is filled before the saved template is restored, so the saved
            // value replaces the first-format default that OnLoadPrintTemplate selects.
            LoadLocalConfig();

            // 载入BarTender的模板
            OnLoadPrintTemplate();

            // 页面打开后，默认打印机
            Q("#printer_list").SetValue(LDB.Cfg.Get("more_goods_boxcode_print_printer", string.Empty), true);
            // 页面打开后，默认模板
            Q("#print_template").SetValue(LDB.Cfg.Get("more_goods_boxcode_print_template", string.Empty), true);

            // When args is null the table keeps only its header row, and printing is refused until
            // rows exist.
            if (args != null)
            {
                GetGoodsInfo(args);                
            }
        }

        /// <summary>
        /// 设置选项
        /// </summary>
        private void LoadLocalConfig()
        {
            openVoicePrompt = LDB.Cfg.Get("more_goods_boxcode_print_open_voice", false);
            printSpecNo = LDB.Cfg.Get("more_goods_boxcode_spec_no", false);
            printGoodsName = LDB.Cfg.Get("more_goods_boxcode_goods_name", false);
            printSpecCode = LDB.Cfg.Get("more_goods_boxcode_spec_code", false);
            printSpecName = LDB.Cfg.Get("more_goods_boxcode_spec_name", false);
            printGoodsNum = LDB.Cfg.Get("more_goods_boxcode_goods_num", false);
            printGoodsNo = LDB.Cfg.Get("more_goods_boxcode_goods_no", false);
        }

        private void GetGoodsInfo(List<Int64> ids)
        {
            // The id list is passed through DB.ImportArray and used as the query parameter, so one
            // query returns every record.
            var cellMap = DB.ImportArray(ids);

            var rows = DB.Rows("goods_boxcode_more_goods_print_get_info", cellMap);

            var list = Q("#boxcode_list");
            var itemTemplate = Q("#boxcode_list_template > tr");
            foreach (var row in rows)
            {
                // Each row is a clone of the template tr, so its cell order matches the header.
                // OnClickPrint relies on that order to pair cells with header titles.
                var item = itemTemplate.Clone();
                list.Append(item, true);

                item.Bind(row, "rec_id", "goods_boxcode_more_goods_print_get_info")
                    .Field("print_count").SetValue(row["print_count"].ToInteger(), true);
            }

            // The total is computed once after all rows are added, not once per row.
            RefreshTotalPrintCount();
        }

        #region 按键设置操作

        /// <summary>
        /// 切换
        /// </summary>
        /// <param name="e"></param>
        [ButtonStateChanged("widget[type=checkbox]")]
        private void OnSwitchChange(Element e)
        {
            // The lp_key attribute carries the same config key that LoadLocalConfig reads;
            // checkboxes with any other key are ignored. This only changes the in-memory flag and
            // writes nothing to LDB.Cfg.
            switch (e.Attr("lp_key"))
            {
                case "more_goods_boxcode_print_open_voice":
                    openVoicePrompt = e.BoolValue;
                    break;
                case "more_goods_boxcode_spec_no":
                    printSpecNo = e.BoolValue;
                    break;
                case "more_goods_boxcode_goods_name":
                    printGoodsName = e.BoolValue;
                    break;
                case "more_goods_boxcode_spec_code":
                    printSpecCode = e.BoolValue;
                    break;
                case "more_goods_boxcode_spec_name":
                    printSpecName = e.BoolValue;
                    break;
                case "more_goods_boxcode_goods_num":
                    printGoodsNum = e.BoolValue;
                    break;
                case "more_goods_boxcode_goods_no":
                    printGoodsNo = e.BoolValue;
                    break;
            }
        }

        #endregion

        /// <summary>
        /// 装载声音
        /// </summary>
        private void LoadVoice()
        {
            try
            {
                // Three sounds are loaded under the keys 's', 'f' and 'n'. Any exception from
                // loading or opening the device leaves audio null and shows an alert.
                audio = new WaveOut();

                // 将WAV文件装载到内存中
                audio.Load('s', @"/wav/success.wav");
                audio.Load('f', @"/wav/fail.wav");
                audio.Load('n', @"/wav/normal.wav");

                // 初始化声音设备
                audio.Open();
            }
            catch (Exception)
            {
                audio = null;

                // 弹出提示
                Alert("打开WAV文件失败", false, "仓库管理系统");
            }
        }


        protected override void OnUnload()
        {
            if (audio != null)
            {
                // OnUnload closes the device and clears openVoicePrompt, so any later PlayAudio
                // call returns without touching audio.
                audio.Close();
            }

            openVoicePrompt = false;
        }

        // 播放
        private void PlayAudio(string name)
        {
            // Sound plays only when the prompt option is on and the device loaded. A playback
            // error becomes an alert instead of an exception.
            if (openVoicePrompt && audio != null)
            {
                try
                {
                    audio.Play(name, true);
                }
                catch (Exception)
                {
                    Alert("打开WAV文件失败，请检查声卡驱动", false, "仓库管理系统");
                }
            }
        }

        /// <summary>
        /// A false status plays the fail sound and shows the message. A true status only plays the
        /// success sound and never shows the message.
        /// </summary>
        private void ShowErrMsg(string message, bool status)
        {
            const bool s = true;

            if (status == false)
            {
                PlayAudio("f");
            }
            else if (status == s)
            {
                PlayAudio("s");
            }

            if (status == false)
            {
                Alert(message, false, "仓库管理系统");
            }
        }

        [EditValueChanged("[field='print_count']")]
        private void OnEditPrintCountChange()
        {
            RefreshTotalPrintCount();
        }

        /// <summary>
        /// 刷新总打印数
        /// </summary>
        private void RefreshTotalPrintCount()
        {
            int totalCount = 0;
            var list = Q("#boxcode_list");
            // Child 0 is the header row, so more than one child means at least one data row. For
            // example, rows with counts 3 and 5 give a total of 8.
            if (list.ChildrenCount > 1)
            {
                list.ForEach(element =>
                {
                    totalCount += element.Q("[field='print_count']").IntegerValue;

                }, " tr:not(.header)");
            }

            Q("#total_num").SetValue(totalCount, true);
        }

        [SelectChanged("#printer_list")]
        private void OnPrinterChange(Element e)
        {
            // The printer is saved on every change so that OnLoad can restore it the next time the
            // window opens.
            LDB.Cfg["more_goods_boxcode_print_printer"] = e.GetValue();
        }

        [SelectChanged("#print_template")]
        private void OnTemplateChange(Element e)
        {
            // The saved value is the 1-based format index, not the format title. If the open
            // formats change order, the restored index selects a different format.
            LDB.Cfg["more_goods_boxcode_print_template"] = e.GetValue();
        }

        /// <summary>
        /// 加载打印模板
        /// </summary>
        private void OnLoadPrintTemplate()
        {
            // GetObject attaches to a running BarTender instance. When none is found, the current
            // option list is left as it is.
            dynamic bartender = DynamicScriptObject.GetObject("BarTender.Application");
            if (bartender == null)
            {
                Alert("无法连接到BarTender!", false, "仓库管理系统");
                return;
            }

            Element selector = Q("#print_template");
            Element options = selector.Q("popup");

            // Old options are cleared first so that pressing refresh does not duplicate entries.
            options.Clear(true);

            dynamic formates = bartender.Formats;
            int count = formates.Count;
            // BarTender's Formats collection is indexed from 1. Each option's value is that index,
            // which OnClickPrint passes back to GetFormat.
            for (int i = 1; i <= count; i++)
            {
                var format = formates.GetFormat(i);

                Element option = new Element("option", format.Title);
                option.SetAttr("value", i, true);

                options.Append(option, true);
            }

            if (options.ChildrenCount > 0)
            {
                selector.SetValue(1, true);
            }
        }

        [Click("#btn_refresh")]
        private void OnClickRefreshPrintTemplate()
        {
            OnLoadPrintTemplate();
        }

        /// <summary>
        /// 应用到所有打印数
        /// </summary>
        [Click("#btn_apply_to_all")]
        private void OnApplyToAll()
        {
            // An empty value, or one that converts to 0, is rejected. For example, entering 3 sets
            // every row's print_count edit to 3, and the total is then recomputed.
            var printCount = Q("#ptint_num").GetValue();
            if (printCount == null || printCount.ToInteger() == 0)
            {
                ShowErrMsg("填写正确的打印数量", false);
                return;
            }

            S("#boxcode_list edit[field='print_count']").SetValue(printCount.ToDecimal());
            RefreshTotalPrintCount();
        }

        [Click("#btn_delete")]
        [DblClickTR("#boxcode_list")]
        private void OnDeleteGoods()
        {
            // Q returns null when no data row is checked. The same query then destroys all checked
            // rows. A double-click on a row also triggers this handler.
            var list = Q("#boxcode_list > tr:not(.header):checked");
            if (list == null)
            {
                ShowErrMsg("请选择需要删除的箱码！", false);
                return;
            }

            Q("#boxcode_list > tr:not(.header):checked").Destroy(true);

            RefreshTotalPrintCount();
        }


        [Click("#btn_print")]
        private void OnClickPrint(Element e)
        {
            // The checks run in order: printer, template, at least one data row, then BarTender
            // reachable. Each failure plays the fail sound, shows an alert and stops.
            object printer = Q("#printer_list").GetValue();
            if (printer == null)
            {
                ShowErrMsg("请选择打印机！", false);
                return;
            }

            object templateId = Q("#print_template").GetValue();
            if (templateId == null)
            {
                ShowErrMsg("请选择打印模板！", false);
                return;
            }

            var boxcodeList = Q("#boxcode_list");
            int count = boxcodeList.ChildrenCount;
            // A count of 1 means only the header row exists.
            if (count < 2)
            {
                ShowErrMsg("请添加一条需要打印的箱码！", false);
                return;
            }
            dynamic bartender = DynamicScriptObject.GetObject("BarTender.Application");
            if (bartender == null)
            {
                ShowErrMsg("请打开BarTender条码打印软件！", false);
                return;
            }

            dynamic
            format;
            try
            {
                // The format is fetched by the saved 1-based index, its printer is set, and
                // UseDatabase is set to 0 before values are set by name.
                format = bartender.Formats.GetFormat(templateId.ToInteger());
                format.PrintSetup.Printer = printer.ToString();
                format.UseDatabase = 0;
            }
            catch (Exception)
            {
                ShowErrMsg("BarTender调用失败！", false);
                return;
            }

            // 确认打印
            if (!Confirm("确认打印箱码？", "提示"))
                return;

            Element header = boxcodeList.Child(0);
            List<string> tableTitles = new List<string>();
            // The first header cell is skipped, as is the first cell of each data row below, so
            // cell j of a row pairs with title j-1.
            for (int i = 1; i < header.ChildrenCount; i++)
            {
                tableTitles.Add(header.Child(i).GetText());
            }

            for (int i = 1; i < count; i++)
            {
                Element boxcode = boxcodeList.Child(i);

                int printCount = boxcode.Q("[field='print_count']").IntegerValue;
                // Rows whose print count is below 1 get no values set and are not printed.
                if (printCount < 1)
                    continue;

                for (int j = 1; j < boxcode.ChildrenCount; j++)
                {
                    string tableValue = boxcode.Child(j).GetText();

                    try
                    {
                        // A title with no matching named substring throws an error, which is
                        // skipped so the other fields are still set. The format object is reused,
                        // so any substring not set for a row keeps the previous row's value.
                        format.SetNamedSubStringValue(tableTitles[j - 1], tableValue);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }

                // The row's owner_id data (default 0) and its boxcode text select the goods packed
                // in this box.
                var rec_id = boxcode.GetData("owner_id", 0);
                var boxcode_no = boxcode.Q("[field='boxcode']").StringValue;

                var goodsList = DB.Rows("goods_boxcode_get_more_goods", rec_id, boxcode_no);
                var goods_name = "";
                var totalNum = 0.0m;
                // Each goods line gets the selected fields, each followed by a space, and ends
                // with "\r". With only spec no and quantity on, a line reads "A1 2 \r". totalNum
                // always sums num, even when quantity is not printed.
                foreach (Row goods in goodsList)
                {
                    if (this.printSpecNo)
                    {
                        goods_name += goods["spec_no"].ToString() + " ";
                    }
                    if (this.printGoodsName)
                    {
                        goods_name += goods["goods_name"].ToString() + " ";
                    }
                    if (this.printGoodsNo)
                    {
                        goods_name += goods["goods_no"].ToString() + " ";
                    }
                    if (this.printSpecName)
                    {
                        goods_name += goods["spec_name"].ToString() + " ";
                    }
                    if (this.printSpecCode)
                    {
                        goods_name += goods["spec_code"].ToString() + " ";
                    }
                    if (this.printGoodsNum)
                    {
                        goods_name += goods["num"].ToString() + " ";
                    }
                    goods_name += "\r";
                    totalNum += goods["num"].ToDecimal();
                }

                try
                {
                    // A template without these named substrings silently skips the summary and the
                    // total.
                    format.SetNamedSubStringValue("货品名称汇总", goods_name);
                }
                catch (Exception)
                {
                }

                try
                {
                    format.SetNamedSubStringValue("货品总数量", totalNum.ToString());
                }
                catch (Exception)
                {
                }

                try
                {
                    // The print count becomes the number of identical copies. A failed print shows
                    // an alert and moves on to the next row, so each failing row raises its own
                    // alert.
                    format.PrintSetup.IdenticalCopiesOfLabel = printCount;
                    format.PrintOut(0, 0);
                }
                catch (Exception)
                {
                    ShowErrMsg("BarTender调用失败", false);
                    continue;
                }
            }

        }
    }
}
