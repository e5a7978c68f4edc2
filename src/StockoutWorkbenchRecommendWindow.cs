/*
 * Drives a scan station that recommends a workbench for a scanned document number and can print
 * that pick list's logistics labels. An optional picker check sets currentPickerId, which
 * OnClickConfirm requires while picker registration is on. The confirm step calls
 * stockout_workbench_recommend, shows the result and stores workbenchNo and pickNo. When auto
 * print is on and a workbench was found, OnClickPrint uses pickNo to validate the pick list, logs
 * the start, prints per row or grouped by logistics id, logs the end and releases the cart. Sound
 * cues come from a WaveOut opened in OnLoad and closed in OnUnload, and print templates are cached
 * per window.
 */
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;
using Htmlayout;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/workbench_recommend.html", Title = "推荐工作台", Style = Style.WS_THICKFRAME | Style.WS_CAPTION, Width = 1024, Height = 768)]
    class StockoutWorkbenchRecommendWindow : BaseWindow<object>
    {

        #region 变量
        //当前选择的拣货员id
        private int currentPickerId;
        //物流单打印方式
        bool logisticsPrint;
        //登记拣货员条码打开状态
        bool registerPicker;
        //声光报警器
        private WaveOut audio;
        //缓存打印物流单模板
        private Dictionary<string, object> templates;
        //物流单单品打印
        bool logisticsSinglePrint;

        //工作台号
        private string workbenchNo = string.Empty;
        //分拣单编号
        private string pickNo = string.Empty;
        #endregion

        #region 枚举区域
        /// <summary>
        /// Log type code sent to stock_pick_log_print for logistics label printing.
        /// </summary>
        private static int LOG_TYPE_LOGISTICS = 2;

        /// <summary>
        /// Phase value sent with each print log entry: BEGIN before the first label job, END after
        /// the last.
        /// </summary>
        private enum LOG : int
        {
            BEGIN = 0,
            END = 1,
        }
        #endregion

        #region 构造函数

        #endregion

        #region 读取窗口状态
        protected override void OnLoad()
        {
            // The template cache starts empty on each load, so each template and printer pair is
            // loaded at most once per window opening.
            templates = new Dictionary<string, object>();
            logisticsSinglePrint = DB.Cfg.Get("logistics_single_print", false);
            // The two toggles read here from LDB.Cfg are the same keys that OnButtonChange writes
            // back when their switches change.
            logisticsPrint = LDB.Cfg.Get("logistics_auto_print", false);
            registerPicker = LDB.Cfg.Get("picker_register", false);
            //按推荐工作台，根据仓库中拣货员的设置判断是否
            if (!registerPicker)
            {
                Q("#picker_no").SetState(ElementState.STATE_DISABLED);
                // Focus is set through a 10 ms timeout instead of directly during load; with
                // registration off, scanning starts at the order number field.
                Window.SetTimeout(delegate { Q("#order_no").SetState(ElementState.STATE_FOCUS); }, 10);
            }
            else
            {
                Window.SetTimeout(delegate { Q("#picker_no").SetState(ElementState.STATE_FOCUS); }, 10);            	
            }
            // 0 means no picker has been verified; OnClickConfirm rejects a scan with this value
            // while registration is on.
            currentPickerId = 0;
            try
            {
                // If loading either file or opening the device throws, audio stays null and
                // PlayAudio then does nothing, so scanning continues without sound.
                audio = new WaveOut();
                audio.Load('f', "/wav/fail.wav");
                audio.Load('s', "/wav/success.wav");
                audio.Open();
            }
            catch (Exception)
            {
                audio = null;
                Alert("打开WAV文件失败", false, "仓储管理系统");
            }
        }

        #endregion


        #region 窗口关闭时关闭声音
        protected override void OnUnload()
        {
            if (audio != null)
            {
                // The field is cleared after closing, so any later PlayAudio call does nothing.
                audio.Close();
                audio = null;
            }
        }
        #endregion

        #region 验证拣货员
        [Click("#btn_picker_check")]
        private void OnInputComplete()
        {
            string pi_no = Q("#picker_no").GetValue().ToString();
            //拣货员为空
            if (string.IsNullOrEmpty(pi_no))
            {
                PlayAudio("f");
                ShowPickerError("拣货员工号为空，请重试！", false);
                Q("#picker_no").SetState(ElementState.STATE_FOCUS);
                return;
            }
            //判断拣货员是否存在判断拣货员是否存在,验证员工存在时，生成员工id
            Row row = DB.Row("hr_employee_picker_get", pi_no);
            // A missing row, or one without employee_id, means the code is not a picker. The field
            // is cleared for the next scan, while currentPickerId keeps whatever value it had
            // before.
            if (row == null || !row.ContainsKey("employee_id"))
            {
                PlayAudio("f");
                ShowPickerError("该员工不是拣货员 或者 该拣货员在系统中不存在！", false);
                //清空文本框的值
                Q("#picker_no").SetValue(string.Empty);
                Q("#picker_no").SetState(ElementState.STATE_FOCUS);
                return;
            }
            // The direct cast needs employee_id to come back as a boxed int, or it throws
            // InvalidCastException; the id is then passed to every recommend call.
            currentPickerId = (int)row["employee_id"];
            Q("#picker_name").SetValue(row["shortname"]);
            //工号验证成功，光标跳转到订单编号
            Q("#order_no").SetState(ElementState.STATE_FOCUS);
            //错误提示
            Q("#txt_error").SetValue(string.Empty);
        }
        #endregion

        #region 语音报警
        private void PlayAudio(string name)
        {
            if (audio != null)
            {
                try
                {
                    // Names are the single characters loaded in OnLoad, f for failure and s for
                    // success; a playback error is reported and otherwise ignored.
                    audio.Play(name, true);
                }
                catch (Exception)
                {
                    Alert("打开WAV文件失败，请检查声卡驱动", false, "仓储管理系统");
                }
            }
        }
        #endregion

        #region 修改配置
        [ButtonStateChanged("#picker_register,#logistics_auto_print")]
        private void OnButtonChange(Element e)
        {
            string id = e.Attr("id");
            // Each switch writes its new state to LDB.Cfg and to the matching field, so the next
            // scan uses it at once.
            bool val = e.GetValue().ToBool();
            if (id == "picker_register")
            {
                LDB.Cfg["picker_register"] = val;
                registerPicker = val;
                if (registerPicker)
                {
                    Q("#picker_no").SetState(0, ElementState.STATE_DISABLED);
                    SetFocus("#picker_no", false);
                }
                else
                {
                    Q("#picker_no").SetState(ElementState.STATE_DISABLED);
                    SetFocus("#order_no", false);
                }

            }
            else if (id == "logistics_auto_print")
            {
                LDB.Cfg["logistics_auto_print"] = val;
                logisticsPrint = val;
                SetFocus("#order_no", false);
            }
        }
        #endregion

        #region 单据编号，单据类型发生变化时触发事件
        [Click("#btn_confirm")]
        private void OnClickConfirm()
        {
            string no = Q("#order_no").GetValue().ToString().Trim();
            int groupId = Q("#group_id").IntegerValue;
            // With registration on, a picker must be verified first; with it off, currentPickerId
            // stays 0 and is still passed to the recommend call.
            if (registerPicker && currentPickerId == 0)
            {
                PlayAudio("f");
                ShowPickerError("请扫描拣货员", false);
                Q("#picker_no").SetState(ElementState.STATE_FOCUS);
                return;
            }

            if (string.IsNullOrEmpty(no))
            {
                PlayAudio("f");
                ShowPickerError("请扫描单据编号", false);
                Q("#order_no").SetState(ElementState.STATE_FOCUS);
                return;
            }
            // Earlier results are cleared before the call, so a failed or error lookup leaves no
            // stale workbench for OnClickPrint to use.
            Q("#txt_workbench").SetValue(string.Empty);
            Q("#txt_error").SetValue(string.Empty);
            workbenchNo = string.Empty;
            pickNo = string.Empty;
            try
            {
                string err = string.Empty;
                bool first = true;
                // The procedure gets the picker id, the trimmed number, whether registration is on
                // and the group id. Its first row holds either an error code with a message or the
                // recommendation.
                RowSet res = DB.Rows("stockout_workbench_recommend", currentPickerId,
                no.Trim(), registerPicker, groupId.ToInteger());
                if (res.Count > 0)
                {
                    Row row = res.CurrentRow;
                    // A code column marks an error row: its message goes to the red error line and
                    // workbenchNo stays empty, so no print follows.
                    if (row.ContainsKey("code"))
                    {
                        ShowPickerError(row["message"].ToString(), false);
                    }
                    else
                    {
                        workbenchNo = row["workbench_no"].ToString();
                        string cancelPickSeq = row["canceled_pick_seq"].ToString();
                        // For workbench A1, pick list P1 and 12 orders, the blue text reads
                        // 推荐工作台：A1, 分拣单号：P1 and 分拣单订单数：12 on separate lines; the canceled sequence
                        // line is added only when that value is non-empty.
                        string msg = "推荐工作台：" + workbenchNo + "\n分拣单号：" + row["pick_no"].ToString() + "\n分拣单订单数：" + row["order_count"].ToInteger();
                        if (!string.IsNullOrEmpty(cancelPickSeq))
                        {
                            msg += "\n已取消订单分拣序号：" + cancelPickSeq;
                        }
                        ShowPickerError(msg, true);
                        pickNo = row["pick_no"].ToString();
                        //自动登记订单
                        if (registerPicker && row["abnormal_count"].ToInteger() > 0)
                        {
                            // Every returned row adds its message, and the first row also supplies
                            // the success count: count 5 with messages X and Y gives 成功登记订单个数：5,
                            // then 错误订单：, then X and Y each on its own line.
                            foreach (Row r in res)
                            {
                                if (first)
                                {
                                    err += "成功登记订单个数：" + r["count"] + "\n 错误订单：";
                                    first = false;
                                }
                                err += " " + r["message"] + "\n";
                            }
                            ShowPickerError(err, false);
                        }
                    }
                }
            }
            catch (DbException ex)
            {
                // A database error is shown and the handler returns before ReSet, so the scanned
                // number stays in the field.
                ShowException(ex);
                return;
            }

            // ReSet also runs after an error row, clearing the scan field so the next barcode can
            // be scanned straight away.
            ReSet();
            // Auto print runs only when the switch is on and the call produced a workbench.
            if (!logisticsPrint || string.IsNullOrEmpty(workbenchNo))
            {
                return;
            }
            OnClickPrint();
        }

        /**扫描/查询功能执行后重置**/
        private void ReSet()
        {
            Q("#order_no").SetValue(string.Empty);
            SetFocus("#order_no", false);
        }
        #endregion

        #region 打开设置窗口
        [Click("#btn_setting")]
        private void OnClickSetting()
        {
            DoModal("LogisticsPrintSetting");
        }
        #endregion

        #region 打印物流单
        [Click("#btn_print_logistics")]
        private void OnClickPrint()
        {
            // Also guards the manual print button; pickNo is only set together with workbenchNo
            // after a successful recommendation.
            if (string.IsNullOrEmpty(workbenchNo))
            {
                Alert("打印物流单前请先确认工作台", false, "仓储管理系统");
                return;
            }
            RowSet rs = DB.Rows("stockout_order_collection_get_by_pickno", pickNo);
            if (rs.Count == 0)
            {
                Alert("没有要打印的分拣单", false, "仓储管理系统");
                return;
            }
            int pick_id = rs.CurrentRow["pick_id"].ToInteger();
            int order_num = 0;
            bool pickLogisticsFlag = false;
            bool pickAllocatedFlag = false;
            bool pickLogisticsNoFlag = false;
            // Each flag becomes true at the first row that meets its condition. The checks below
            // then reject the whole pick list if any row did, testing order count, allocation,
            // logistics number and print status in that order.
            foreach (Row row in rs)
            {
                order_num = row["order_num"].ToInteger();
                if (row["logistics_print_status"].ToInteger() != 0 && !pickLogisticsFlag)
                {
                    pickLogisticsFlag = true;
                }
                if (row["pick_allocated"].ToInteger() == 0 && !pickAllocatedFlag)
                {
                    pickAllocatedFlag = true;
                }
                if (row["pick_logistics_no"].ToInteger() != 0 && !pickLogisticsNoFlag)
                {
                    pickLogisticsNoFlag = true;
                }
            }
            // order_num is overwritten on each row, so the 3000 limit is tested against the value
            // left by the last row.
            if (order_num > 3000)
            {
                Alert("选中的分拣单中包含的出库单数量不能超过3000", false, "仓储管理系统");
                return;
            }
            if (pickAllocatedFlag)
            {
                Alert("选中的分拣单中包含货位分配状态是未分配状态的单子", false, "仓储管理系统");
                return;
            }
            if (pickLogisticsNoFlag)
            {
                Alert("选中的分拣单中包含没有物流单号的单子", false, "仓储管理系统");
                return;
            }
            if (pickLogisticsFlag)
            {
                Alert("选中的分拣单中包含物流单状态不是未打印状态的单子", false, "仓储管理系统");
                return;
            }
            //记录日志开始
            DB.Exec("stock_pick_log_print", pick_id, LOG_TYPE_LOGISTICS, (int)LOG.BEGIN);
            //物流单
            if (logisticsSinglePrint)
            {
                //逐条打印
                foreach (Row row in rs)
                {
                    // Single-print mode sends one job per row, and type 2 selects logistics labels
                    // in StockoutPrint.
                    StockoutPrint(row["logistics_id"].ToInteger(), new List<long> { row["stockout_id"].ToLong() }, 2);
                }
            }
            else
            {
                //按物流公司分组打印
                Dictionary<int, List<long>> dic = new Dictionary<int, List<long>>();
                // Groups stockout ids by logistics id and skips repeats, so each logistics id gets
                // one job; rows (7,100), (7,101) and (9,100) give jobs 7:[100,101] and 9:[100].
                foreach (Row row in rs)
                {
                    int key = row["logistics_id"].ToInteger();
                    long value = row["stockout_id"].ToLong();
                    if (dic.ContainsKey(key))
                    {
                        if (!dic[key].Contains(value))
                        {
                            dic[key].Add(value);
                        }
                    }
                    else
                    {
                        dic[key] = new List<long> { value };
                    }
                }
                foreach (KeyValuePair<int, List<long>> pair in dic)
                {
                    StockoutPrint(pair.Key, pair.Value, 2);
                }
            }
            //记录日志结束
            DB.Exec("stock_pick_log_print", pick_id, LOG_TYPE_LOGISTICS, (int)LOG.END);
            //掐断关系：货位上的拣货单
            DB.Exec("stockout_order_release_cart", pickNo);
        }
        #endregion

        #region 发货/物流打印

        //物流或发货
        private PrintTemplate GetDocByTemplate(int id, string printer)
        {
            // The key joins template id and printer name, so 12 and P give 12__P, and the same
            // template on two printers is loaded and cached separately.
            string key = id + "__" + printer;
            if (templates.ContainsKey(key))
            {
                return (PrintTemplate)templates[key];
            }
            templates[key] = PrintTemplate.Load(id, printer);
            return (PrintTemplate)templates[key];
        }
        /**全部打印**/
        private void StockoutPrint(int ownerlogisticsId, List<long> stockoutIds, int type)
        {
            // Cloud-print logistics ids for label jobs go to the external module, which skips
            // local templates, copies and the local print log.
            if (type == 2 && CloudPrint.IsCloudPrint(ownerlogisticsId))
            {
                ExternalPrintUtils.ModulePrintSalesOrder(this, new ModulePrintParams() { StockoutIds = stockoutIds, LogisticsId = ownerlogisticsId });
                return;
            }
            // A null config ends this call without printing or logging.
            PrintOrderCfg printCfg = StockSalesPrintSettingWindow.Get(this, type, ownerlogisticsId, true, true, false);
            if (printCfg == null)
            {
                return;
            }
            try
            {
                PrintTemplate doc = GetDocByTemplate(printCfg.template, printCfg.printer);
                // printData holds one entry per document, and each entry is printed copies times
                // inside a single printer job.
                List<PrintData> printData = PrintDataUtils.GetSalesTradePrintData(stockoutIds, doc, new RefValue<int>(0), type, 0, 0);

                var printer = doc.Printer;
                // Type 1 names the job 发货单; any other type names it 物流单.
                printer.StartJob(type == 1 ? "发货单" : "物流单");
                for (int i = 0; i < printData.Count; i++)
                {
                    var data = printData[i];
                    for (int j = 0; j < printCfg.copies; ++j)
                    {
                        doc.PrintPages(data.Order, data.Tables);//按数量
                    }

                }
                printer.EndJob();
                // The print log is written only after the job ends without a database error; a
                // DbException skips logging and is shown.
                string stockout_id_list = DB.ImportArray(stockoutIds);
                //插入打印日志
                ExternalPrintUtils.InsertPrintLog(stockout_id_list, type, new LogSourceParams() { window = this }, 0);
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }
        }
        #endregion

        #region 显示错误信息
        /// <summary>
        /// When flag is true, the text goes to the workbench field in blue; when false, it goes to
        /// the error field in red. The recommendation result is the only caller that passes true.
        /// </summary>
        private void ShowPickerError(string errMsg, bool flag)
        {
            if (flag)
            {
                Element errPutAway = Q("#txt_workbench");
                errPutAway.SetValue(errMsg);
                errPutAway.SetStyleAttr("color", "blue");
            }
            else
            {
                Element errPutAway = Q("#txt_error");
                errPutAway.SetValue(errMsg);
                errPutAway.SetStyleAttr("color", "red");
            }
        }
        #endregion

        /// <summary>
        /// Every caller in this window passes false, so only focus is set; with true, a non-empty
        /// field would also have its text selected.
        /// </summary>
        private void SetFocus(string element, bool selectAll)
        {
            Q(element).SetState(ElementState.STATE_FOCUS);
            if (selectAll)
            {
                string barcode = Q(element).GetValue().ToString();
                if (!string.IsNullOrEmpty(barcode))
                {
                    Q(element).Xcall("selectAll", true);
                }
            }
        }
    }
}
