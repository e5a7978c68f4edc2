/*
 * Drives scan-based inspection in which a picking list is checked one order at a time.
 * #control_list holds the step. In step 1 a scanned picking list number loads its order lines,
 * totals them and switches to step 2. In step 2 each scan is sent, with the current picking list
 * and owner, to stockout_order_single_inspection, which returns the inspected order. Fields such
 * as curPicklistNo, ownerId, goodsTypeCount and the last order's ids carry state between scans,
 * and the print, reprint and message methods read them.
 */
namespace RaldeRix.Control
{
    using CommonUtil;
    using Htmlayout;
    using System;
    using System.Collections.Generic;
    using RaldeRix.Model;
    using RaldeRix.Service;

    [Window(View = "stock_out/stockout_sales/stock_sales_single_inspection.html", Title = "一单一货验货", Width = 700, Height = 350, Style = Style.WS_MINIMIZE | Style.WS_MINIMIZEBOX | Style.WS_DLGFRAME)]
    internal class StockSalesSingleInspectionWindow : BaseWindow<object>
    {
        /// <summary>
        /// Sound player loaded on open with digit, success, fail and normal clips; it is null when
        /// loading failed, which silences audio.
        /// </summary>
        private WaveOut audio;
        //是否打印
        private bool enablePrint;
        //语音提示
        private bool enableAudio;
        //消息提醒
        private bool enableMsgbox;
        //打印模板
        private Dictionary<string, PrintTemplate> templates;
        //存放订单ID 用于物流补打
        private List<long> stockoutList;
        //分拣单未验货前的货品种类
        private int goodsTypeCount;
        /// <summary>
        /// Picking list number from the last successful step-1 scan; step-2 scans, print job names
        /// and cart release use it.
        /// </summary>
        private string curPicklistNo = string.Empty;
        //订单id
        private long stockoutId;
        /// <summary>
        /// Logistics id and number of the last inspected order; the print button requires both to
        /// be set.
        /// </summary>
        private int logisticsId;
        private string logisticsNo = string.Empty;
        /// <summary>
        /// Owner of the loaded picking list, sent with every step-2 scan.
        /// </summary>
        private int ownerId;

        protected override void OnLoad()
        {
            // The switches start from local configuration and are false when a setting is missing.
            this.enablePrint = LDB.Cfg.Get("stockout_sales_single_inspection_print", false);
            this.enableAudio = LDB.Cfg.Get("stockout_sales_single_inspection_audio", false);
            this.enableMsgbox = LDB.Cfg.Get("stockout_sales_single_inspection_msgbox", false);
            this.templates = new Dictionary<string, PrintTemplate>();
            this.stockoutList = new List<long>();
            try
            {
                this.audio = new WaveOut();
                // Loads one clip for each digit character from '0' to '9'.
                for (char ch = '0'; ch <= '9'; ch = (char)(ch + '\x0001'))
                {
                    this.audio.Load(ch, "/wav/digital/" + ch.ToString() + ".wav");
                }
                this.audio.Load('s', "/wav/success.wav");
                this.audio.Load('f', "/wav/fail.wav");
                this.audio.Load('n', "/wav/normal.wav");
                this.audio.Open();
            }
            catch (Exception exception)
            {
                // On any failure the player is dropped, so ShowMsg plays nothing even with the
                // audio switch on.
                this.audio = null;
                base.Alert("打开WAV文件失败:" + exception, false, "仓储管理系统");
            }
            Window.SetTimeout(delegate {
                this.Q("#edt_picklist_no").SetState(ElementState.STATE_FOCUS, 0, true);
            }, 10);
        }

        protected override void OnUnload()
        {
            if (this.audio != null)
            {
                this.audio.Close();
            }
            this.audio = null;
            this.templates = null;
        }

        private PrintTemplate GetDocByTemplate(int id, string printer)
        {
            // The key joins the template id and the printer name, so id 5 with printer P gives
            // 5__P; the first request loads the template and later ones reuse it.
            string key = id + "__" + printer;
            if (!this.templates.ContainsKey(key))
            {
                this.templates[key] = PrintTemplate.Load(id, printer, false);
            }
            return this.templates[key];
        }

        [ButtonStateChanged("widget[type=checkbox]")]
        private void OnSwitchChange(Element e)
        {
            // The checkbox's lp_key attribute matches a configuration key read in OnLoad, and
            // unknown keys are ignored; only the in-memory flag changes here.
            switch (e.Attr("lp_key"))
            {
                case "stockout_sales_single_inspection_print":
                    this.enablePrint = e.GetValue().ToBool();
                    return;

                case "stockout_sales_single_inspection_audio":
                    this.enableAudio = e.GetValue().ToBool();
                    return;

                case "stockout_sales_single_inspection_msgbox":
                    this.enableMsgbox = e.GetValue().ToBool();
                    return;
            }
        }

        [Click("#btn_input_scan_no")]
        private void OnClickInputScanNo()
        {
            Element element = this.Q("#edt_picklist_no");
            string picklistNO = element.GetValue().ToString().Trim();
            // The input is cleared and refocused before the value is checked, so the next scan
            // starts in an empty field whatever the outcome.
            this.Q("#txt_tradeerror").SetValue(string.Empty, true);
            element.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
            if (string.IsNullOrEmpty(picklistNO))
            {
                this.ShowMsg("请输入扫描单号", 0, true);
            }
            else
            {
                int num;
                RowSet rows = null;
                // Step 1 treats the scan as a picking list number; any other step value treats it
                // as a goods scan within the loaded list.
                if ((num = this.Q("#control_list").GetValue().ToInteger()) == 1)
                {
                    try
                    {
                        // The query also gets the print switch and a fixed 2. On an error, rows
                        // stays null, so the message is shown and no state changes.
                        rows = DB.Rows("stockout_order_detail_by_picklist", new object[] { picklistNO, this.enablePrint, 2 });
                    }
                    catch (DbException exception)
                    {
                        this.ShowMsg(exception.ToString(), 0, true);
                    }
                    if (rows != null)
                    {
                        this.stockoutList = new List<long>();
                        List<int> list = new List<int>();
                        decimal d = 0;
                        int num2 = 0;
                        // Totals are built over all lines. For example, two lines of order 10 with
                        // specs 3 and 4, nums 1 and 2, one of them examined, give 1 order, 3
                        // goods, 2 kinds and 1 examined.
                        foreach (Row row in rows)
                        {
                            long item = row["stockout_id"].ToLong();
                            int num3 = row["spec_id"].ToInteger();
                            d += row["num"].ToDecimal();
                            num2 += row["is_examined"].ToInteger();
                            if (!this.stockoutList.Contains(item))
                            {
                                this.stockoutList.Add(item);
                            }
                            if (!list.Contains(num3))
                            {
                                list.Add(num3);
                            }
                        }
                        // The totals are written into the current row so that one bind shows them
                        // beside the picking list fields.
                        Row row2 = rows.CurrentRow;
                        row2["trade_count"] = this.stockoutList.Count;
                        row2["goods_count"] = d;
                        row2["goods_type_count"] = list.Count;
                        row2["ins_goods_count"] = num2;
                        // goodsTypeCount counts the distinct specs and is decreased in step 2 as
                        // each kind is fully inspected.
                        this.goodsTypeCount = list.Count;
                        this.ownerId = row2["owner_id"].ToInteger();
                        this.Q("#picklist_info").Bind(row2, null, null, null);
                        this.curPicklistNo = row2["picklist_no"].ToString();
                        // Switches to step 2 and clears the fields of the previous order.
                        this.Q("#control_list").SetValue(2, true);
                        this.S("#trade_info edit").SetValue(string.Empty);
                    }
                }
                else
                {
                    Row row3 = null;
                    try
                    {
                        // A database error ends the scan before any counter or state changes.
                        row3 = DB.Row("stockout_order_single_inspection", new object[] { this.curPicklistNo, picklistNO, this.ownerId, this.enablePrint });
                    }
                    catch (DbException exception2)
                    {
                        this.ShowMsg(exception2.ToString(), 0, true);
                        return;
                    }
                    this.ShowMsg("验货成功", 2, true);
                    this.Q("#trade_info").Bind(row3, null, null, null);
                    // The on-screen inspected count rises by one per successful scan, independent
                    // of the returned row.
                    decimal num4 = this.Q("#ins_goods_count").GetValue().ToDecimal();
                    this.Q("#ins_goods_count").SetValue((num4 + 1).ToString(), true);
                    this.stockoutId = row3["stockout_id"].ToLong();
                    this.logisticsId = row3["logistics_id"].ToInteger();
                    this.logisticsNo = row3["logistics_no"].ToString();
                    // An all_ins of 1 means this goods kind is complete; when the last kind
                    // completes, the step returns to 1 for the next picking list.
                    int num5 = row3["all_ins"].ToInteger();
                    string str3 = row3["spec_no"].ToString();
                    if (num5 == 1)
                    {
                        this.goodsTypeCount--;
                        if (this.goodsTypeCount == 0)
                        {
                            this.Q("#control_list").SetValue(1, true);
                            this.ShowMsg("出库单全部验货成功", 2, true);
                        }
                        else
                        {
                            this.ShowMsg("货品:" + str3 + "全部验货完成", 2, true);
                        }
                    }
                    if (this.enablePrint)
                    {
                        // Printing covers only the order just inspected.
                        this.PrintStockouts(new List<long> { this.stockoutId }, this.logisticsId);
                    }
                    // The cart is released for the picking list after every successful scan,
                    // whether or not printing ran.
                    DB.Exec("stockout_order_release_cart", new object[] { this.curPicklistNo });
                }
            }
        }

        [Click("#btn_print")]
        private void OnClickPrint()
        {
            Element element = this.Q("#edt_picklist_no");
            this.Q("#txt_tradeerror").SetValue(string.Empty, true);
            element.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
            // The checks run in order: an inspected order, then its logistics company, then its
            // logistics number; the first one missing is reported.
            if (this.stockoutId == 0L)
            {
                this.ShowMsg("请扫描分拣单", 0, true);
            }
            else if (this.logisticsId == 0)
            {
                this.ShowMsg("出库单没有选择物流公司", 0, true);
            }
            else if (string.IsNullOrEmpty(this.logisticsNo))
            {
                this.ShowMsg("出库单没有物流单号", 0, true);
            }
            else
            {
                this.PrintStockouts(new List<long> { this.stockoutId }, this.logisticsId);
                DB.Exec("stockout_order_release_cart", new object[] { this.curPicklistNo });
            }
        }

        private void PrintStockouts(List<long> stockouts, int logisticsId)
        {
            // With a null configuration nothing is printed or marked as printed.
            PrintOrderCfg cfg = StockSalesPrintSettingWindow.Get(this, 2, logisticsId, true, true, true);
            if (cfg != null)
            {
                try
                {
                    PrintTemplate template = this.GetDocByTemplate(cfg.template, cfg.printer);
                    RefValue<int> errorId = new RefValue<int>(0);
                    List<PrintData> billPrintData = StockSalesPrintWindow.GetBillPrintData(stockouts, template, errorId, 2);
                    Htmlayout.Printer printer = template.Printer;
                    // One print job holds all orders, each printed cfg.copies times; for example,
                    // 2 orders with 3 copies make 6 PrintPages calls.
                    printer.StartJob("分拣单物流单" + this.curPicklistNo);
                    for (int i = 0; i < billPrintData.Count; i++)
                    {
                        PrintData printData = billPrintData[i];
                        for (int j = 0; j < cfg.copies; j++)
                        {
                            template.PrintPages(printData.Order, printData.Tables);
                        }
                    }
                    printer.EndJob();
                    // After the job ends, the orders are marked printed through the imported id
                    // list, with a fixed second argument.
                    string stockoutIds = DB.ImportArray(stockouts);
                    DB.Exec("stockout_order_printed", new object[] { stockoutIds, 0x102 });
                }
                catch (DbException exception)
                {
                    this.ShowMsg(exception.ToString(), 0, true);
                }
            }
        }

        [Click("#btn_reprint")]
        private void OnClickReprint()
        {
            // Reprinting needs a previous inspection; the sort print window is given stockoutList,
            // the orders of the loaded picking list.
            if (this.stockoutId == 0L)
            {
                this.ShowMsg("请扫描货品", 0, true);
            }
            else
            {
                Dictionary<string, object> returnValue = new Dictionary<string, object> { { 
                    "stockoutIds", this.stockoutList
                 } };
                if (this.DoModal<StockSalesSortPrintWindow, Dictionary<string, object>>(null, returnValue, null) == 1)
                {
                    // The window fills selectedIds and logisticsIds, and all chosen orders print
                    // with the first logistics id.
                    this.PrintStockouts((List<long>)returnValue["selectedIds"], ((List<int>)returnValue["logisticsIds"])[0]);
                }
            }
        }

        [Click("#btn_setting")]
        private void OnClickSetting()
        {
            ((Window)this).DoModal("LogisticsPrintSetting", null, null);
        }

        private void ShowMsg(string msg, int i, bool type = true)
        {
            // i selects the severity: 0 shows red, plays the fail clip and, with the message-box
            // switch on, also pops an alert. 1 and 2 show blue with the normal or success clip,
            // and a type of false mutes the sound for that message.
            this.Q("#txt_tradeerror").SetValue(msg, true).SetStyleAttr("color", (i == 0) ? "red" : "blue", true);
            if (this.enableAudio && ((this.audio != null) && type))
            {
                this.audio.Play(new string[] { "f", "n", "s" }[i], true);
            }
            if (this.enableMsgbox && (i == 0))
            {
                base.Alert(msg, false, "仓储管理系统");
            }
        }
    }
}
