/*
 * Drives scan-based package sorting: the operator scans a picklist number, then item barcodes, and
 * each item goes to the oldest order still waiting for that spec. ScanPicklist loads the
 * picklist's rows into shared maps and draws one numbered slot per order. ScanBarcode resolves a
 * barcode to a spec and quantity, and ScanSpec lowers the counts, updates the slot and can speak
 * its number. When the last order is cleared, or the operator forces completion, ConfirmSort
 * reports the sort and, if enabled, prints logistics bills grouped by logistics id. The #scan_type
 * value switches input between picklist (0) and barcode (1) mode.
 */
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stock_sales_sort.html", Title = "包裹分拣", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 700, Height = 350)]
    class StockSalesSortWindow : BaseWindow<object>
    {
        /// <summary>
        /// Null when the WAV files fail to load; every playback call checks for null first.
        /// </summary>
        WaveOut audio;

        bool enablePrint;
        bool enableAudio;
        bool enableMsgbox;
        Dictionary<string, PrintTemplate> templates;

        /// <summary>
        /// An empty number and owner 0 mean no picklist is active; OnClickSort refuses to run while
        /// the number is empty.
        /// </summary>
        string curPicklistNO = string.Empty;
        int curOwnerId = 0;

        /// <summary>
        /// Stockout ids in first-seen order. Slot drawing and ConfirmSort use this list, and it is
        /// not cleared after a completed sort, so reprinting still has the ids.
        /// </summary>
        List<long> stockoutList;
        /// <summary>
        /// Per stockout id: its "index" (the slot number) plus the quantity still to sort for each
        /// spec. An order is removed once only "index" remains.
        /// </summary>
        Dictionary<long, Dictionary<string, object>> stockoutMap;
        /// <summary>
        /// For each spec, the stockout ids still waiting for it, in load order. One entry is added
        /// per order and spec, even when an order has two rows of the same spec.
        /// </summary>
        Dictionary<string, List<long>> goodsMap;
        /// <summary>
        /// Per stockout id, a two-item list: [0] is the total quantity over all its rows, and [1]
        /// is the quantity scanned so far.
        /// </summary>
        Dictionary<long, List<decimal>> numMap;
        /// <summary>
        /// Maps a logistics id to the stockout ids printed with it. Rows with an empty logistics
        /// number are not queued here; their slot indexes go to emptyLogisticsNo instead.
        /// </summary>
        Dictionary<int, List<long>> printMap;
        List<int> emptyLogisticsNo;

        /// <summary>
        /// ScanSpec clears this after speaking a slot number, so the success message that follows
        /// in ScanBarcode plays no sound over it.
        /// </summary>
        bool audioFlag = true;

        public StockSalesSortWindow()
        {
        }

        /// <summary>加载窗体时调用</summary>
        protected override void OnLoad()
        {
            // These are only the starting switch values; OnSwitchChange replaces the fields when a
            // checkbox flips.
            enablePrint = LDB.Cfg.Get("stockout_sales_sort_print", false);
            enableAudio = LDB.Cfg.Get("stockout_sales_sort_audio", false);
            enableMsgbox = LDB.Cfg.Get("stockout_sales_sort_msgbox", false);
            templates = new Dictionary<string, PrintTemplate>();

            stockoutList = new List<long>();
            stockoutMap = new Dictionary<long, Dictionary<string, object>>();
            goodsMap = new Dictionary<string, List<long>>();
            numMap = new Dictionary<long, List<decimal>>();
            printMap = new Dictionary<int, List<long>>();
            emptyLogisticsNo = new List<int>();

            try
            {
                audio = new WaveOut();
                // Clips are keyed by single characters. The digits match the characters of a slot
                // number string passed to Play, and 's', 'f' and 'n' are the clips ShowMsg picks
                // by message kind.
                for (char i = '0'; i <= '9'; i++)
                {
                    audio.Load(i, "/wav/digital/" + i + ".wav");
                }
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Load('n', "/wav/normal.wav");
                audio.Open();
            }
            catch (System.Exception ex)
            {
                audio = null;
                Alert("打开WAV文件失败:" + ex, false, "仓储管理系统");
            }

            Window.SetTimeout(() =>
            {
                Q("#edt_picklist_no").SetState(ElementState.STATE_FOCUS, 0, true);
            }, 10);
        }

        /// <summary>卸载窗体时调用</summary>
        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
            audio = null;

            templates = null;

            stockoutList = null;
            stockoutMap = null;
            goodsMap = null;
        }

        /// <summary>
        /// Caches templates by id and printer, so repeated prints reuse one PrintTemplate; for
        /// example, template 5 on printer "P1" is stored under "5__P1".
        /// </summary>
        PrintTemplate GetDocByTemplate(int id, string printer)
        {
            string key = id + "__" + printer;
            if (!templates.ContainsKey(key))
            {
                templates[key] = PrintTemplate.Load(id, printer, false);
            }
            return templates[key];
        }

        [ButtonStateChanged("widget[type=checkbox]")]
        void OnSwitchChange(Element e)
        {
            // A checkbox's lp_key holds the same config key that OnLoad reads; checkboxes with any
            // other key are ignored.
            switch (e.Attr("lp_key"))
            {
                case "stockout_sales_sort_print":
                    enablePrint = e.GetValue().ToBool();
                    break;

                case "stockout_sales_sort_audio":
                    enableAudio = e.GetValue().ToBool();
                    break;

                case "stockout_sales_sort_msgbox":
                    enableMsgbox = e.GetValue().ToBool();
                    break;
            }
        }


        void ScanPicklist(string orderNo)
        {
            Element eDiv = Q("#panel");
            // The panel is cleared before the query runs, so a failed lookup leaves it empty while
            // the previous picklist's maps stay in place.
            eDiv.Clear(true);

            RowSet rs = null;
            try
            {
                rs = DB.Rows("stockout_order_detail_by_picklist", orderNo, enablePrint, 3);
            }
            catch (DbException ex)
            {
                ShowMsg(ex.ToString(), 0, true);
            }
            if (rs == null)
            {
                return;
            }

            // Picklist number and owner come from the current row; the owner later limits barcode
            // lookups.
            Row row = rs.CurrentRow;
            curPicklistNO = row["picklist_no"].ToString();
            curOwnerId = row["owner_id"].ToInteger();

            // The maps are rebuilt only after the query succeeds, which discards any earlier
            // picklist's state.
            stockoutList = new List<long>();
            stockoutMap = new Dictionary<long, Dictionary<string, object>>();
            goodsMap = new Dictionary<string, List<long>>();
            numMap = new Dictionary<long, List<decimal>>();
            printMap = new Dictionary<int, List<long>>();
            emptyLogisticsNo = new List<int>();

            foreach (Row r in rs)
            {
                long stockout_id = r["stockout_id"].ToLong();
                int logistics_id = r["logistics_id"].ToInteger();
                string spec_id = r["spec_id"].ToString();
                int index = r["picklist_seq"].ToInteger();
                string logistics_no = r["logistics_no"].ToString();

                // An order's first row fixes its slot index from picklist_seq; its later rows keep
                // that index.
                if (!stockoutMap.ContainsKey(stockout_id))
                {
                    stockoutMap[stockout_id] = new Dictionary<string, object>()
                    {
                        { "index", index }
                    };

                    stockoutList.Add(stockout_id);
                }

                // Each order's map holds "index" plus one entry per spec with the quantity still
                // to sort; a later row with the same spec adds to the earlier quantity.
                bool newSpec = !stockoutMap[stockout_id].ContainsKey(spec_id);
                stockoutMap[stockout_id][spec_id] = (newSpec ? 0m : stockoutMap[stockout_id][spec_id].ToDecimal()) + r["num"].ToDecimal();

                if (!goodsMap.ContainsKey(spec_id))
                {
                    goodsMap[spec_id] = new List<long>();
                }

                if (newSpec)
                {
                    goodsMap[spec_id].Add(stockout_id);
                }

                // For example, two rows of 2 and 3 for one order give [5, 0]: a total of 5 with
                // nothing scanned.
                if (numMap.ContainsKey(stockout_id))
                {
                    numMap[stockout_id][0] += r["num"].ToDecimal();
                }
                else
                {
                    numMap[stockout_id] = new List<decimal>()
                    {
                        r["num"].ToDecimal(),
                        0
                    };
                }

                // A row with an empty logistics number records its slot index for OnClickPrint to
                // report and is not queued for printing.
                if (string.IsNullOrEmpty(logistics_no))
                {
                    emptyLogisticsNo.Add(index);
                }
                else if (printMap.ContainsKey(logistics_id))
                {
                    // Duplicate checks keep each order once per logistics id, even when it has
                    // several rows.
                    if (!printMap[logistics_id].Contains(stockout_id))
                    {
                        printMap[logistics_id].Add(stockout_id);
                    }
                }
                else
                {
                    printMap[logistics_id] = new List<long>() { stockout_id };
                }
            }

            foreach (long stockout_id in stockoutList)
            {
                int index = stockoutMap[stockout_id]["index"].ToInteger();

                // Each slot is a div whose id is the slot index. It holds the index label, a
                // scanned/total counter (left=1) and the remaining quantity of the spec last
                // scanned into it (left=0).
                Element ele = new Element("div").SetAttr("id", index, true)
                    .Append(new Element("span", index), true)
                    .Append(new Element("div").SetAttr("left", 1), true)
                    .Append(new Element("div").SetAttr("left", 0), true);

                eDiv.Append(ele, true);

                if (numMap.ContainsKey(stockout_id))
                {
                    // Starts as 0 over the formatted total, for example "0/5".
                    ele.Q("div[left=1]").SetValue(0 + "/" + Session.Transform("goods_count", numMap[stockout_id][0]), true);
                }
            }

            // Barcode mode makes the next confirm send the input to ScanBarcode.
            Q("#scan_type").SetValue(1, true);
            ShowMsg("分拣单:" + curPicklistNO, 1, true);
        }

        void ScanBarcode(string barcode)
        {
            string specId = null;
            decimal num = 0;

            try
            {
                // The lookup is limited to the picklist's owner. A missing goods row or one of
                // type 1 rejects the scan and returns focus to the input.
                Row goods = UtilsFunction.GetGoodsByBarcode<object>(this, barcode, curOwnerId);
                if (goods == null)
                {
                    ShowMsg("没找到该条码对应的货品", 0, true);
                    Q("#edt_picklist_no").SetState(ElementState.STATE_FOCUS, 0);
                    return;
                }
                if (goods["type"].ToInteger() == 1)
                {
                    ShowMsg("不能扫描箱码", 0, true);
                    Q("#edt_picklist_no").SetState(ElementState.STATE_FOCUS, 0);
                    return;
                }

                specId = goods["spec_id"].ToString();
                num = goods["num"].ToDecimal();
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }

            // A lookup error returns above, so specId is set when ScanSpec is called.
            if (ScanSpec(specId, num))
            {
                // When audioFlag is false, ScanSpec has already spoken the slot number, so this
                // message stays silent.
                ShowMsg("条码" + barcode, 1, audioFlag);
            }
        }

        bool ScanSpec(string specId, decimal num)
        {
            audioFlag = true;
            // An unknown spec and an empty queue both remove the slot highlight and fail with an
            // error message.
            if (!goodsMap.ContainsKey(specId))
            {
                Element eDiv_ = Q("#panel > div:current");
                if (eDiv_ != null)
                {
                    eDiv_.SetState(0, ElementState.STATE_CURRENT);
                }
                ShowMsg("分拣单中无此货品", 0, true);
                return false;
            }

            if (goodsMap[specId].Count == 0)
            {
                Element eDiv_ = Q("#panel > div:current");
                if (eDiv_ != null)
                {
                    eDiv_.SetState(0, ElementState.STATE_CURRENT);
                }
                ShowMsg("扫描货品过多", 0, true);
                return false;
            }

            // The first queue entry is taken each time, so identical items fill orders in load
            // order.
            int stockout_id = goodsMap[specId][0].ToInteger();
            Dictionary<string, object> map = stockoutMap[stockout_id];
            // For example, if an order needs 3 of a spec and the barcode carries num 1, 2 remain;
            // left=0 shows 2 and the counter goes from 0/5 to 1/5.
            map[specId] = map[specId].ToDecimal() - num;
            int index = map["index"].ToInteger();
            Element eDiv = Q(string.Format("#panel >div[id={0}]", index));
            eDiv.Q("div[left=0]").SetValue(Session.Transform("goods_count", map[specId].ToString()), true);
            if (numMap.ContainsKey(stockout_id))
            {
                numMap[stockout_id][1] += num;
                eDiv.Q("div[left=1]").SetValue(Session.Transform("goods_count", numMap[stockout_id][1].ToString()) + "/" + 
                    Session.Transform("goods_count", numMap[stockout_id][0]), true);
            }
            // Zero or below counts as done, so a barcode whose num overshoots still clears the
            // slot.
            if (map[specId].ToDecimal() <= 0m)
            {
                map.Remove(specId);
                goodsMap[specId].RemoveAt(0);
                // A count of 1 means only "index" remains, so every spec of the order is done and
                // its slot gets status 2. Partial progress gets status 1.
                if (map.Count == 1)
                {
                    stockoutMap.Remove(stockout_id);
                    eDiv.SetAttr("status", 2, true);
                    // Removing the last order completes the picklist: ConfirmSort runs at once
                    // and, on success, the window returns to picklist mode. Returning false here
                    // also suppresses the barcode success message.
                    if (stockoutMap.Count == 0)
                    {
                        eDiv = Q("#panel > div:current");
                        if (eDiv != null)
                        {
                            eDiv.SetState(0, ElementState.STATE_CURRENT);
                        }
                        if (ConfirmSort())
                        {
                            curPicklistNO = string.Empty;
                            curOwnerId = 0;
                            Q("#panel").Clear(true);
                            Q("#scan_type").SetValue(0, true);
                        }
                        return false;
                    }
                }
                else
                {
                    eDiv.SetAttr("status", 1, true);
                }
            }
            else
            {
                eDiv.SetAttr("status", 1, true);
            }

            // Speaks the slot index of the order that took the item, as long as some order is
            // still open.
            if (stockoutMap.Count > 0 && enableAudio && audio != null)
            {
                audio.Play(map["index"].ToString(), true);
                audioFlag = false;
            }
            eDiv.SetState(ElementState.STATE_CURRENT, 0).ScrollToView();
            return true;
        }

        bool ConfirmSort()
        {
            string error = string.Empty;
            try
            {
                // The JSON list of order ids goes to sys_import_tmp before stockout_order_sorted
                // runs with the picklist parameters.
                DB.Exec("sys_import_tmp", JSON.Stringify(stockoutList));

                Dictionary<string, object> param = new Dictionary<string, object>()
                {
                            { "picklist_no", curPicklistNO },
                            { "enable_print", enablePrint },
                            { "enable_inspect", 0 },
                            { "type", 0 }
                };
                RowSet rs = DB.Rows("stockout_order_sorted", Window.ToQueryParam(param));
                // Each returned row with a non-zero logistics id is removed from printMap, so that
                // order is not printed, and the row's error text is appended.
                if (rs.Count > 0)
                {
                    foreach (Row row in rs)
                    {
                        if (row["logistics_id"].ToInteger() != 0)
                        {
                            printMap[row["logistics_id"].ToInteger()].Remove(row["stockout_id"].ToLong());
                        }
                        error += row["error"].ToString();
                    }
                }
            }
            catch (DbException ex)
            {
                ShowMsg(ex.ToString(), 0, true);
                return false;
            }

            // Printing still runs when the query returned errors; print errors are appended to the
            // same text.
            if (enablePrint)
            {
                error += OnPrint();
            }

            // Only a run with no error text returns true, and callers reset the panel only on
            // true.
            if (string.IsNullOrEmpty(error))
            {
                ShowMsg("分拣全部完成", 2, true);
                return true;
            }

            ShowMsg(error, 0, true);
            return false;
        }

        [Click("#btn_confirm")]
        void OnClickConfirm()
        {
            Element edt_picklist_no = Q("#edt_picklist_no");
            // The input and message area are cleared before dispatch, so a rejected scan leaves
            // the field empty and focused for the next one.
            string code = edt_picklist_no.GetValue().ToString().Trim();
            Q("#txt_tradeerror").SetValue(string.Empty, true);
            edt_picklist_no.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0);

            if (string.IsNullOrEmpty(code))
            {
                ShowMsg("请输入分拣单号或者条码", 0, true);
                return;
            }

            // Any value other than 0 or 1 makes the confirm do nothing.
            int type = Q("#scan_type").GetValue().ToInteger();
            if (type == 0)
            {
                ScanPicklist(code);
            }
            else if (type == 1)
            {
                ScanBarcode(code);
            }
        }

        [Click("#btn_print")]
        void OnClickPrint()
        {
            string error = OnPrint();

            // Slot indexes without a logistics number are joined with commas, for example slots 3
            // and 7 become "3,7", and added after any print errors.
            if (emptyLogisticsNo.Count > 0)
            {
                error += "第" + string.Join(",", emptyLogisticsNo) + "单没有物流单号";
            }

            if (!string.IsNullOrEmpty(error))
            {
                ShowMsg(error, 0, true);
            }
        }

        string OnPrint()
        {
            string error = string.Empty;
            Element edt_picklist_no = Q("#edt_picklist_no");
            Q("#txt_tradeerror").SetValue(string.Empty, true);
            edt_picklist_no.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0);

            // Returns error text instead of showing it, so that ConfirmSort and OnClickPrint can
            // combine messages.
            if (stockoutList == null || stockoutList.Count == 0)
            {
                return "请扫描分拣单";
            }

            foreach (KeyValuePair<int, List<long>> kvp in printMap)
            {
                error += PrintStockouts(kvp.Value, kvp.Key);
            }

            // Runs stockout_order_release_cart with the picklist number after every print pass,
            // including when a group failed.
            DB.Exec("stockout_order_release_cart", curPicklistNO);

            return error;
        }

        [Click("#btn_sort")]
        void OnClickSort()
        {
            if (string.IsNullOrEmpty(curPicklistNO))
            {
                ShowMsg("请扫描分拣单", 0, true);
                return;
            }

            // Forced completion asks for confirmation, then follows the same ConfirmSort path as
            // an automatic finish and resets the window only on success.
            if (!Confirm("还有未完成分拣的订单，确定分拣完成吗?", "仓储管理系统"))
            {
                return;
            }

            if (ConfirmSort())
            {
                Q("#panel").Clear(true);
                Q("#scan_type").SetValue(0, true);
                curPicklistNO = string.Empty;
                curOwnerId = 0;
            }
        }

        string PrintStockouts(List<long> stockouts, int logisticsId)
        {
            // The settings window supplies the template, printer and copy count for this logistics
            // id; a null result skips the group without an error.
            PrintOrderCfg result = RaldeRix.Control.StockSalesPrintSettingWindow.Get(this, 2, logisticsId, true, true, true);
            if (result == null)
            {
                return string.Empty;
            }

            try
            {
                PrintTemplate template = GetDocByTemplate(result.template, result.printer);
                // Each PrintData returned is printed result.copies times inside one print job
                // named after the picklist.
                RefValue<int> cartonNum = new RefValue<int>(0);
                List<PrintData> dataList = StockSalesPrintWindow.GetBillPrintData(
                    stockouts, template, cartonNum, 2);

                Printer printer = template.Printer;
                printer.StartJob("分拣单物流单" + curPicklistNO);

                for (int i = 0; i < dataList.Count; i++)
                {
                    PrintData data = dataList[i];
                    for (int j = 0; j < result.copies; j++)
                    {
                        template.PrintPages(data.Order, data.Tables);
                    }
                }

                printer.EndJob();

                string stockout_ids = DB.ImportArray(stockouts);
                // After the job ends, the orders are marked with the value 258. Only a DbException
                // is caught, and its text is returned as the group's error.
                DB.Exec("stockout_order_printed", stockout_ids, 258);
            }
            catch (DbException ex)
            {
                return ex.ToString();
            }

            return string.Empty;
        }

        [Click("#btn_reprint")]
        void OnClickReprint()
        {
            if (stockoutList == null || stockoutList.Count == 0)
            {
                ShowMsg("请扫描分拣单", 0, true);
                return;
            }

            Dictionary<string, object> args = new Dictionary<string, object>()
            {
                { "stockoutIds", stockoutList }
            };
            // The dialog fills selectedIds and logisticsIds as parallel lists and returns 1 on
            // confirmation; any other result cancels.
            int ret = DoModal<StockSalesSortPrintWindow, Dictionary<string, object>>(null, args);
            if (ret != 1)
            {
                return;
            }

            // This local map hides the field, so reprinting leaves the sort's printMap unchanged.
            // Selected ids are grouped by logistics id, and duplicates are dropped.
            Dictionary<int, List<long>> printMap = new Dictionary<int, List<long>>();
            for (int i = 0; i < ((List<long>)args["selectedIds"]).Count; i++)
            {
                long stockout_id = ((List<long>)args["selectedIds"])[i];
                int logistics_id = ((List<int>)args["logisticsIds"])[i];
                if (printMap.ContainsKey(logistics_id))
                {
                    if (!printMap[logistics_id].Contains(stockout_id))
                    {
                        printMap[logistics_id].Add(stockout_id);
                    }
                }
                else
                {
                    printMap[logistics_id] = new List<long>() { stockout_id };
                }
            }

            string error = string.Empty;
            foreach (KeyValuePair<int, List<long>> kvp in printMap)
            {
                error += PrintStockouts(kvp.Value, kvp.Key);
            }

            if (!string.IsNullOrEmpty(error))
            {
                ShowMsg(error, 0, true);
            }
        }

        [Click("#btn_setting")]
        void OnClickSetting()
        {
            DoModal("LogisticsPrintSetting");
        }

        /// <summary>
        /// i sets the kind: 0 is an error (red text, fail clip and an optional alert), 1 is normal
        /// and 2 is success (both blue). A false type mutes only the sound.
        /// </summary>
        void ShowMsg(string msg, int i, bool type = true)
        {
            Q("#txt_tradeerror").SetValue(msg, true).SetStyleAttr("color", i == 0 ? "red" : "blue");
            if (enableAudio && audio != null && type)
            {
                audio.Play(new string[] { "f", "n", "s" }[i], true);
            }
            if (enableMsgbox && i == 0)
            {
                Alert(msg, false, "仓储管理系统");
            }
        }
    }
}
