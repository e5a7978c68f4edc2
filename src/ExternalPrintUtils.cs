/*
 * Prints logistics labels and related documents for outbound orders, packing orders and
 * consignment cars, then records what was printed. Cross-border orders whose rows allow it take a
 * PDF path: each label is downloaded from a stored URL and printed locally, and a send bill
 * rendered from a cached PrintTemplate may follow it. The other module methods share one
 * cloud-print path: the logistics id picks a print method, a CloudPrint instance and a
 * template/printer pair, then order data is built, printed and logged. Print logs go through
 * InsertPrintLog, which tags each entry with the window name and button taken from
 * LogSourceParams.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix;
using RaldeRix.Service;
using System.Drawing.Printing;

namespace RaldeRix.Control
{
    public static class ExternalPrintUtils
    {
        //跨境打印模式--云打印
        private const string CROSS_BORDER_PRINT_PDF = "0";

        /// <summary>
        /// 判断是否使用PDF直接打印物流面单
        /// </summary>
        /// <param name="stockoutIds"></param>
        /// <returns></returns>
        public static bool IsUsePDFPrintLogistics(List<long> stockoutIds)
        {
            // The ids are handed to sys_import_tmp first; the query below takes only the flag 0
            // and no ids of its own.
            DB.Exec("sys_import_tmp", JSON.Stringify(stockoutIds));
            RowSet rs = DB.Rows("sales_trade_pdf_url_get", 0);

            // Every row must pass both checks. An empty row set never enters the loop, so the
            // method then returns true.
            foreach (Row row in rs)
            {
                // Example: rows with (source_type 1, type "0") and (1, "3") give false at the
                // second row. Rows with (2, "0") also give false.
                if (row["source_type"].ToInteger() != 1 || row["logistics_print_type"].ToString() != CROSS_BORDER_PRINT_PDF)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 判断是否使用PDF直接打印物流面单--单个出库单
        /// </summary>
        /// <param name="stockoutId"></param>
        /// <returns></returns>
        public static bool IsUsePDFPrintLogistics(long stockoutId)
        {
            // Wraps the id in a one-element list so the single and batch checks share one rule.
            return ExternalPrintUtils.IsUsePDFPrintLogistics(new List<long> { stockoutId });
        }

        /// <summary>
        /// 模块是否需要直接使用PDF打印物流面单，如果是PDF物流面单，直接打印，如果是URL物流面单，需要判断是否先打印物流单
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="window"></param>
        /// <param name="stockoutIds"></param>
        /// <returns></returns>
        public static bool ModulePDFPrint<T>(BaseWindow<T> window, List<long> stockoutIds, string printer, int copies)
        {
            // These guards return false with no alert, so a caller cannot tell an empty request
            // from a failed print.
            if (window == null)
            {
                return false;
            }

            if (CommonUtil.ListUtils.IsNullOrEmpty(stockoutIds))
            {
                return false;
            }

            // When this setting is on (the default is true), a send bill may follow each label,
            // and send-bill print logs are written after the loop.
            bool noPrintSendBill = Model.Cache.Config.Get("crossborder_auto_print_sendbill", true);

            DB.Exec("sys_import_tmp", JSON.Stringify(stockoutIds));
            // Same staging as in IsUsePDFPrintLogistics, but with flag 1. The rows supply the URL
            // and owner for each stockout id.
            RowSet rs = DB.Rows("sales_trade_pdf_url_get", 1);

            Dictionary<long, string> dictFileUrls = new Dictionary<long, string>();
            // The owner id later selects the send-bill print configuration for that order.
            Dictionary<long, int> dictPrinterOwners = new Dictionary<long, int>();
            foreach (Row row in rs)
            {
                dictFileUrls[row["stockout_id"].ToLong()] = row["logistics_print_url"].ToString();//保存id和物流单的映射
                dictPrinterOwners[row["stockout_id"].ToLong()] = row["owner_id"].ToInteger();//保存货主Id--有些电子面单打印需要货主Id
            }

            List<long> failStockoutIdList = new List<long>();
            List<long> successIds = new List<long>();
            List<long> logisticsSuccessIds = new List<long>();

            foreach (long stockVipOrderId in stockoutIds)
            {
                // Example: stockout id 1001 is saved as "<PDF folder>\logistics1001.pdf", so a
                // later run for the same id writes to the same path.
                string filePath = PDFPathWindow.GetPdfSaveFilePath() + "\\logistics" + stockVipOrderId + ".pdf";
                string url = dictFileUrls[stockVipOrderId].ToString();//跨境订单从dictFileUrls获取物流面单URL
                
                //打印物流面单
                if (string.IsNullOrEmpty(url))
                {//空
                    // A missing URL, a failed download or a missing file each record a failure and
                    // skip both the label and the send bill for this order.
                    failStockoutIdList.Add(stockVipOrderId);
                    continue;
                }

                bool dDownResult = RaldeRix.Service.DownloadService.DownloadWithUrl(url, filePath);
                if (!dDownResult)
                {//下载PDF失败
                    failStockoutIdList.Add(stockVipOrderId);
                    continue;
                }

                if (!Utils.ExistsFile(filePath))
                {
                    failStockoutIdList.Add(stockVipOrderId);
                    continue;
                }

                // With copies 0 this loop does not run. The id then lands in neither the failure
                // nor the success list, but the send-bill step below still runs.
                for (int i = 0; i < copies; i++)
                {
                    bool result = Utils.PDFPrint(filePath, printer);
                    if (!result)
                    {
                        // A failed copy records the id and goes on to the next copy, so one id can
                        // appear in the failure list more than once.
                        failStockoutIdList.Add(stockVipOrderId);
                        continue;
                    }
                    
                    // Several good copies still log the label only once.
                    if (logisticsSuccessIds.Contains(stockVipOrderId))
                    {
                        continue;
                    }

                    logisticsSuccessIds.Add(stockVipOrderId);
                }

                // 自动打印发货单
                Row row = DB.Row("stockout_order_shop_print_sendbill2", stockVipOrderId);
                // printCheck is true only when shop_count is 0. Together with the setting, this
                // decides whether a send bill prints.
                bool printCheck = true;
                if (row["shop_count"].ToInteger() == 0)
                {
                    printCheck = true;
                }
                else
                {
                    printCheck = false;
                }
                // Each order is checked on its own. For example, with orders A, B and C where B's
                // shop_count is non-zero, only B gets no send bill.
                if (!(noPrintSendBill && printCheck))
                {
                    continue;
                }

                int ownerId = dictPrinterOwners[stockVipOrderId].ToInteger();//获取打印机对应货主
                PrintOrderCfg printerOrderCfg = StockSalesPrintSettingWindow.Get(window, 1, ownerId, true, true, false);//获取打印机配置信息
                // With no print configuration, the send bill is skipped without counting as a
                // failure.
                if (printerOrderCfg == null)
                {
                    continue;
                }
                try
                {
                    // The template comes from the cache, keyed by the configured template id and
                    // printer name, so every order that shares a configuration reuses one
                    // instance.
                    PrintTemplate template = GetDocByTemplate(printerOrderCfg.template, printerOrderCfg.printer);
                    // Builds send-bill data for just this one order.
                    List<PrintData> printDatas = PrintDataUtils.GetSalesTradePrintData(new List<long> { stockVipOrderId }, template, new RefValue<int>(0), 1);
                    Printer vipPrinter = template.Printer;
                    vipPrinter.StartJob("跨境物流单绑定打印发货单");
                    for (int i = 0; i < printDatas.Count; i++)
                    {
                        PrintData printData = printDatas[i];
                        // Each page set is printed printerOrderCfg.copies times inside one print
                        // job per order.
                        for (int j = 0; j < printerOrderCfg.copies; j++)
                        {
                            template.PrintPages(printData.Order, printData.Tables);
                        }
                    }
                    vipPrinter.EndJob();
                    successIds.Add(stockVipOrderId);
                }
                catch (Exception e)
                {
                    // The id is staged on its own so the log entry below attaches to this order
                    // only. A send-bill error is logged but does not reach failStockoutIdList, so
                    // it does not change the return value.
                    DB.Exec("sys_import_tmp", JSON.Stringify(new List<long>() { stockVipOrderId }));
                    DB.Exec("sales_trade_log_insert", 75, "跨境订单自动打印发货单失败，原因：" + e.Message);
                }
            }
            //引入临时表记录标记为物流已打印
            string tmpTable = DB.ImportArray(logisticsSuccessIds);
            // The table name returned by ImportArray is passed as the ids argument. Mask 2 marks
            // the logistics label as printed.
            string whereSql = tmpTable;
            int logisticsPrintCode = 2;
            LogSourceParams logSourceParams = new LogSourceParams { window = window };
            InsertPrintLog(whereSql, logisticsPrintCode, logSourceParams);
            // Send-bill logs use mask 1 and cover only the orders whose send-bill job finished
            // without an exception.
            if (noPrintSendBill)
            {
                tmpTable = DB.ImportArray(successIds);
                whereSql = tmpTable;
                int sendBillPrintCode = 1;
                logSourceParams = new LogSourceParams { window = window };
                InsertPrintLog(whereSql, sendBillPrintCode, logSourceParams);
            }
            // The logs above are written before this check, so partial successes are recorded even
            // when the method returns false.
            if (!ListUtils.IsNullOrEmpty(failStockoutIdList))
            {
                window.Alert("存在部分打印失败的出库单，请核查物流单打印状态。");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cache that lives as long as the process. It is created on first use and holds
        /// PrintTemplate objects as object values.
        /// </summary>
        private static Dictionary<string, object> templates = null;

        public static PrintTemplate GetDocByTemplate(int id, string printer)
        {
            if (templates == null)
            {
                templates = new Dictionary<string, object>();
            }
            // Example: template 5 on printer "P1" gives the key "5__P1". The same id on another
            // printer loads its own template.
            string templateKey = id + "__" + printer;
            if (templates.ContainsKey(templateKey))
            {
                return (PrintTemplate)templates[templateKey];
            }
            // PrintTemplate.Load runs only on a cache miss. Whatever it returns, null included, is
            // stored and returned on later calls.
            templates[templateKey] = PrintTemplate.Load(id, printer);
            return (PrintTemplate)templates[templateKey];
        }
        
        #region 模块打印方法

        /// <summary>
        /// 打印装箱订单的物流单
        /// </summary>
        /// <returns></returns>
        public static bool ModulePrintPackOrder<T>(BaseWindow<T> window, List<long> packIds, int logisticsId, int stockOutType)
        {
            // Guards return false silently. The alerts further down cover only template problems
            // and print errors.
            if (ListUtils.IsNullOrEmpty(packIds))
            {
                return false;
            }

            if (logisticsId == 0)
            {
                return false;
            }

            if (window == null)
            {
                return false;
            }

            // The logistics id chooses the print method, which picks the CloudPrint implementation
            // and its template/printer lookup.
            int printMethod = CloudPrint.GetPrintMethod(logisticsId);//获取物流对应的打印方式
            CloudPrint mCloudPrint = PrintFactory.getInstance(printMethod);
            Dictionary<String, Object> dicTempAndPrinter = mCloudPrint.GetLogisticsTemplateAndPrinter(logisticsId); //获取模板和打印机信息

            // Alerts only when both the template and the printer are missing. If only one is
            // missing, the call goes on to GetCloudPrintTemplate, which can still fail with the
            // next alert.
            if (dicTempAndPrinter["template"].ToInteger() == 0 && dicTempAndPrinter["printer"].ToString() == string.Empty)
            {//无效的模板和打印机情况
                window.Alert("请设置物流单模板或者打印机！");
                return false;
            }

            CloudPrintTemplate cloudPrintTemplate = CloudPrint.GetCloudPrintTemplate(dicTempAndPrinter["template"].ToInteger(), dicTempAndPrinter["printer"].ToString());
            if (cloudPrintTemplate == null)
            {
                window.Alert("无效的打印模版");
                return false;
            }
            try
            {
                List<PrintData> ModuleLogisticData = PrintDataUtils.GetPackOrderLogisticsInfo(packIds, cloudPrintTemplate, stockOutType);
                // The pack ids are staged and their status changed only after Print returns. If
                // data building or printing throws, no status changes.
                mCloudPrint.Print(ModuleLogisticData, cloudPrintTemplate, dicTempAndPrinter["printer"].ToString(), "装箱物流单：");

                DB.Exec("sys_import_tmp", JSON.Stringify(packIds));
                // Status call with flag 1 on the staged pack ids. Any exception from this block
                // becomes an alert and a false result.
                DB.Exec("stockout_split_pack_order_chg_status", 1);
            }
            catch (Exception e)
            {
                window.Alert(e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 打印发货车的物流单
        /// </summary>
        /// <returns></returns>
        public static bool ModulePrintConsignCar<T>(BaseWindow<T> window, List<long> carIds, int logisticsId)
        {
            // Same cloud-print path as ModulePrintPackOrder, but it loads consignment-car data and
            // logs through consign_car_logistics_print_log, not a status change.
            if (ListUtils.IsNullOrEmpty(carIds))
            {
                return false;
            }

            if (logisticsId == 0)
            {
                return false;
            }

            if (window == null)
            {
                return false;
            }

            int printMethod = CloudPrint.GetPrintMethod(logisticsId);//获取物流对应的打印方式
            CloudPrint mCloudPrint = PrintFactory.getInstance(printMethod);
            Dictionary<String, Object> dicTempAndPrinter = mCloudPrint.GetLogisticsTemplateAndPrinter(logisticsId); //获取模板和打印机信息

            if (dicTempAndPrinter["template"].ToInteger() == 0 && dicTempAndPrinter["printer"].ToString() == string.Empty)
            {//无效的模板和打印机情况
                window.Alert("请设置物流单模板或者打印机！");
                return false;
            }

            CloudPrintTemplate cloudPrintTemplate = CloudPrint.GetCloudPrintTemplate(dicTempAndPrinter["template"].ToInteger(), dicTempAndPrinter["printer"].ToString());
            if (cloudPrintTemplate == null)
            {
                window.Alert("无效的打印模版");
                return false;
            }
            try
            {
                List<PrintData> ModuleLogisticData = PrintDataUtils.GetConsignCarLogisticsInfo(carIds, cloudPrintTemplate);
                mCloudPrint.Print(ModuleLogisticData, cloudPrintTemplate, dicTempAndPrinter["printer"].ToString(), "发货车物流单：");

                DB.Exec("sys_import_tmp", JSON.Stringify(carIds));
                DB.Exec("consign_car_logistics_print_log");
            }
            catch (Exception e)
            {
                window.Alert(e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 打印销售单物流单
        /// </summary>
        /// <returns></returns>
        public static bool ModulePrintSalesOrder<T>(BaseWindow<T> window, ModulePrintParams modulePrintParams)
        {
            List<long> ids = modulePrintParams.StockoutIds;
            int logisticsId = modulePrintParams.LogisticsId;
            LogSourceParams logSourceParams = modulePrintParams.LogSource;
            int printerId = modulePrintParams.PrinterId;

            if (ListUtils.IsNullOrEmpty(ids))
            {
                return false;
            }

            if (logisticsId == 0)
            {
                return false;
            }

            if (window == null)
            {
                return false;
            }

            // A LogSource passed in by the caller is changed in place: its window is overwritten
            // with this window.
            if (logSourceParams == null)
            {
                logSourceParams = new LogSourceParams { window = window };
            }
            else
            {
                logSourceParams.window = window;
            }

            int printMethod = CloudPrint.GetPrintMethod(logisticsId);//获取物流对应的打印方式
            CloudPrint mCloudPrint = PrintFactory.getInstance(printMethod);
            Dictionary<String, Object> dicTempAndPrinter = mCloudPrint.GetLogisticsTemplateAndPrinter(logisticsId); //获取模板和打印机信息

            if (dicTempAndPrinter["template"].ToInteger() == 0 && dicTempAndPrinter["printer"].ToString() == string.Empty)
            {//无效的模板和打印机情况
                window.Alert("请设置物流单模板或者打印机！");
                return false;
            }

            CloudPrintTemplate cloudPrintTemplate = CloudPrint.GetCloudPrintTemplate(dicTempAndPrinter["template"].ToInteger(), dicTempAndPrinter["printer"].ToString());
            if (cloudPrintTemplate == null)
            {
                window.Alert("无效的打印模版");
                return false;
            }
            try
            {
                // Type 2 here matches the mask 2 used in the print log below. SingleSeq and
                // SingleNum are forwarded unchanged.
                List<PrintData> ModuleLogisticData = PrintDataUtils.GetSalesTradePrintData(ids, cloudPrintTemplate, new RefValue<int>(0), 2,
                    modulePrintParams.SingleSeq, modulePrintParams.SingleNum);

                // Runs inside the try, so an empty data list makes GetModuleTaskNo throw, and that
                // turns into an alert and false.
                string taskNo = GetModuleTaskNo(ModuleLogisticData);
                mCloudPrint.Print(ModuleLogisticData, cloudPrintTemplate, dicTempAndPrinter["printer"].ToString(), "物流单" + taskNo);


                string tmpTable = DB.ImportArray(ids);
                string whereSql = tmpTable;
                int logisticsPrintCode = 2;
                // The PrinterId from the parameters is passed in the operatorId position of
                // InsertPrintLog.
                InsertPrintLog(whereSql, logisticsPrintCode, logSourceParams, printerId);
            }
            catch (Exception e)
            {
                window.Alert(e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 打印收货单物流单
        /// </summary>
        /// <param name="window"></param>
        /// <param name="modulePrintParams"></param>
        /// <returns></returns>
        public static bool ModulePrintUnSalesStockoutOrder<T>(BaseWindow<T> window, ModulePrintParams modulePrintParams)
        {
            List<long> ids = modulePrintParams.StockoutIds;
            int logisticsId = modulePrintParams.LogisticsId;
            LogSourceParams logSourceParams = modulePrintParams.LogSource;
            int printerId = modulePrintParams.PrinterId;

            if (ListUtils.IsNullOrEmpty(ids))
            {
                return false;
            }

            if (logisticsId == 0)
            {
                return false;
            }

            if (window == null)
            {
                return false;
            }

            if (logSourceParams == null)
            {
                logSourceParams = new LogSourceParams { window = window };
            }
            else
            {
                logSourceParams.window = window;
            }

            int printMethod = CloudPrint.GetPrintMethod(logisticsId);//获取物流对应的打印方式
            CloudPrint mCloudPrint = PrintFactory.getInstance(printMethod);
            Dictionary<String, Object> dicTempAndPrinter = mCloudPrint.GetLogisticsTemplateAndPrinter(logisticsId); //获取模板和打印机信息

            if (dicTempAndPrinter["template"].ToInteger() == 0 && dicTempAndPrinter["printer"].ToString() == string.Empty)
            {//无效的模板和打印机情况
                window.Alert("请设置物流单模板或者打印机！");
                return false;
            }

            CloudPrintTemplate cloudPrintTemplate = CloudPrint.GetCloudPrintTemplate(dicTempAndPrinter["template"].ToInteger(), dicTempAndPrinter["printer"].ToString());
            if (cloudPrintTemplate == null)
            {
                window.Alert("无效的打印模版");
                return false;
            }
            try
            {
                // Same flow as ModulePrintSalesOrder, but it uses non-sales stockout data and code
                // 16 for both the data type and the log mask.
                List<PrintData> ModuleLogisticData = PrintDataUtils.GetUnSalesStockoutOrderPrintData(ids, cloudPrintTemplate, new RefValue<int>(0), 16);

                string taskNo = GetModuleTaskNo(ModuleLogisticData);
                mCloudPrint.Print(ModuleLogisticData, cloudPrintTemplate, dicTempAndPrinter["printer"].ToString(), "物流单" + taskNo);

                string tmpTable = DB.ImportArray(ids);

                string whereSql = tmpTable;
                int logisticsPrintCode = 16;
                InsertPrintLog(whereSql, logisticsPrintCode, logSourceParams,printerId);
            }
            catch (Exception e)
            {
                window.Alert(e.Message);
                return false;
            }

            return true;
        }

        #endregion

        #region 打印公用方法

        /// <summary>
        /// Builds the suffix of the print-job name from the first order. It needs at least one
        /// entry.
        /// </summary>
        static string GetModuleTaskNo(List<PrintData> orders)
        {
            string no = string.Empty;
            // Example: one order uses logistics_no and falls back to src_order_no. Several orders
            // use print_batch_no and fall back to picklist_no.
            var field = orders.Count == 1 ? "logistics_no" : "print_batch_no";
            no = orders[0].Order[field].ToString();
            if (string.IsNullOrEmpty(no))
            {
                field = orders.Count == 1 ? "src_order_no" : "picklist_no";
                no = orders[0].Order[field].ToString();
            }
            return no;
        }

        /// <summary>
        /// 插入打印日志
        /// </summary>
        /// <param name="ids">打印的id(可以为单个id(如出库单Id),也可以为数组(如tmpIndex))</param>
        /// <param name="mask">打印类型(如出库单的发货单,物流单,配货单)</param>
        /// <param name="logSourceParams">来源参数(日志存储内容)</param>
        /// <param name="operatorId">标签打印机操作人</param>
        public static void InsertPrintLog(object ids, int mask, LogSourceParams logSourceParams = null, int operatorId = 0)
        {
            // Builds a text such as "【操作页面：X】【操作按钮：Y】". Either part is left out when its value is
            // empty.
            string logSource = string.Empty;
            if (logSourceParams != null)
            {
                if (logSourceParams.window != null)
                {
                    try
                    {
                        string windowName = Utils.GetWindowName(logSourceParams.window); //反射获取窗口名称
                        if (!string.IsNullOrEmpty(windowName))
                        {
                            logSource = logSource + "【操作页面：" + windowName + "】";
                        }
                    }
                    catch (Exception)
                    {
                        // If reading the window name fails, only the page part is dropped; the
                        // button part below is still appended.
                        logSource = string.Empty;
                    }
                }
                if (!string.IsNullOrEmpty(logSourceParams.btn))
                {
                    logSource = logSource + "【操作按钮：" + logSourceParams.btn + "】";
                }
            }
            // ids may be one id or a staged-table name. With no LogSourceParams, the log source is
            // an empty string.
            DB.Exec("stockout_order_printed", ids, mask, operatorId, logSource);
        }
        #endregion
    }
}
