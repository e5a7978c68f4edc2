/*
 * Reprints the logistics label for an order number typed or scanned into the box. The print
 * handler looks the trade up and rejects empty input, unknown numbers, tracking numbers shared by
 * several orders, a missing logistics company, a missing tracking number where one is required,
 * and cancelled orders. After each rejection it clears and refocuses the box. A packed order is
 * printed as a pack label. Any other order goes through cloud printing, PDF printing or a local
 * template, and is then marked as printed again. Local templates are cached in a dictionary that
 * exists only between load and unload.
 */
namespace RaldeRix.Control
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using CommonUtil;
    using RaldeRix.Model;
    using RaldeRix.Service;
    using Htmlayout;

    //扫描重打物流信息
    [Window(View = "stock_out/stockout_sales/stockout_sales_scan_order_print_logistics.html", Title = "扫描重打物流单", Style = Style.WS_BORDER, Width = 600, Height = 350)]
    class ScanOrderNoPrintLogisticsWindow : BaseWindow<object>
    {
        /// <summary>
        /// Loaded local print templates keyed by template id and printer; created in OnLoad and set
        /// to null in OnUnload.
        /// </summary>
        private Dictionary<string, object> templates;

        protected override void OnLoad()
        {
            templates = new Dictionary<string, object>();
        }

        protected override void OnUnload()
        {
            templates = null;
        }

        //物流打印设置
        [Click("#btn_setting")]
        private void OnBtnSetting()
        {
            this.DoModal<LogisticsPrintSetting, object>(null, "hidden_sendbill");
        }

        //扫描条码
        [Click("#btn_print")]
        private void OnBtnPrint()
        {
            // Trimmed so that stray spaces from a scanner or a paste neither become part of the
            // number nor let a blank entry through.
            string order_no = Q("#order_no").GetValue().ToString().Trim();
            if (order_no == string.Empty)
            {
                Alert("订单编号不能为空", false);
                Q("#order_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            // trade_num counts the orders that match the number: 0 is reported as not found here,
            // and more than 1 is rejected further down.
            Row tradeRow = DB.Row("stockout_sales_trade_get", new object[] { order_no });
            if (tradeRow == null || tradeRow["trade_num"].ToInteger() == 0)
            {
                Alert("订单不存在", false);
                Q("#order_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            long stockoutId = tradeRow["stockout_id"].ToLong();
            int logisticsId = tradeRow["logistics_id"].ToInteger();
            int logisticsType = tradeRow["logistics_type"].ToInteger();
            string logisticsNo = tradeRow["logistics_no"].ToString();
            int packId = tradeRow["pack_id"].ToInteger();
            if (tradeRow["trade_num"].ToInteger() > 1)
            {
                Alert("一个物流单号包含两条或以上订单记录 请扫描订单编号", false);
                Q("#order_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            if (logisticsId == 0)
            {
                Alert("未设置物流公司", false);
                Q("#order_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            // bill_type comes from the company's cached setting; a blank tracking number blocks
            // printing only when bill_type is nonzero and logistics_type is not 1.
            int billType = Cache.GetItem("cfg_logistics_setting.bill_type",logisticsId).ToInteger();
            if (string.IsNullOrEmpty(tradeRow["logistics_no"].ToString()) && billType != 0 && logisticsType != 1)
            {
                Alert("物流单号为空", false);
                Q("#order_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            // Status 5 is the cancelled state named in the alert, and it blocks the reprint.
            if (tradeRow["status"].ToInteger() == 5)
            {
                Alert("订单已取消", false);
                Q("#order_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            // A positive pack_id prints the pack's label instead of the stockout's, and returns
            // before the stockout is marked as printed again.
            if (packId > 0)
            {
                List<long> packOrderIds = new List<long>(){packId};
                if (CloudPrint.IsCloudPrint(logisticsId))
                {
                    //获取对应的云打印模板
                    PrintOrderCfg printCfg = StockSalesPrintSettingWindow.Get(this, CloudPrint.GetPrintTemplateType(logisticsId), logisticsId, true, true);
                    // A null setting ends the handler at this point, leaving the order number in
                    // the box.
                    if (printCfg == null) return;
                    ExternalPrintUtils.ModulePrintPackOrder(this, packOrderIds, logisticsId, 1);             
                }
                else
                {
                    PrintOrderCfg printLogisticsCfg = StockSalesPrintSettingWindow.Get(this, p_o_type.LOGISTICS, logisticsId, true, true);
                    if(printLogisticsCfg == null) return;
                    PrintTemplate template = PrintTemplate.Load(printLogisticsCfg.template, printLogisticsCfg.printer);
                    //获取物流数据
                    List<PrintData> printDataList = PrintDataUtils.GetPackOrderLogisticsInfo(packOrderIds, template, 1);
                    foreach (var data in printDataList)
                    {
                        PrintTemplate.SimplePrint(template, "装箱物流单", data.Order, data.Tables, 1);
                    }
                    // The pack ids are written to the temporary import table just before the
                    // status change, which is passed only the value 1, so these two calls must
                    // stay together and in this order.
                    DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(packOrderIds) });
                    DB.Exec("stockout_split_pack_order_chg_status", new object[]{1});
                }
                Q("#order_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            // For an order without a pack, cloud printing takes precedence over PDF printing, and
            // a local template is the fallback.
            if (CloudPrint.IsCloudPrint(logisticsId))
            {
                //根据物流获取云模板类型
                int printLogisticsTemplateType = CloudPrint.GetPrintTemplateType(logisticsId);
                
                PrintOrderCfg printOrderCfg = StockSalesPrintSettingWindow.Get(this, printLogisticsTemplateType, logisticsId, true, true);
                if (printOrderCfg == null) return;
                // The logistics print mask is written for this stockout before printing, with the
                // send-bill, logistics and pick-list statuses all passed as 0.
                DB.Exec("stockout_order_print_set", new Dictionary<string, object> { { "ids", stockoutId }, { "mask", p_o_type.LOGISTICS }, { "sendbill_status", 0 }, { "logistics_status", 0 }, { "picklist_status", 0 } });
                try
                {
                    ExternalPrintUtils.ModulePrintSalesOrder(this, new ModulePrintParams() { StockoutIds = new List<long>() { stockoutId }, LogisticsId = logisticsId });
                }
                catch (DbException ex)
                {
                    // Only the error text is shown; execution falls through, so the stockout is
                    // still marked as printed again below.
                    Alert(ex.ToString(), false);
                }
            }
            else if (ExternalPrintUtils.IsUsePDFPrintLogistics(stockoutId))
            {
                // PDF printing has its own settings window keyed only by logistics id, and it uses
                // that setting's printer and copy count.
                PrintOrderCfg printOrderCfg = StockSalesPDFPrintSettingWindow.Get(this, logisticsId, true, true);
                if (printOrderCfg == null) return;
                ExternalPrintUtils.ModulePDFPrint(this, new List<long>(){ stockoutId }, printOrderCfg.printer, printOrderCfg.copies);
            }
            else
            {
                //普通打印，走的外接打印模块里面的函数，读取订单出库信息
                PrintOrderCfg printOrderCfg = StockSalesPrintSettingWindow.Get(this, p_o_type.LOGISTICS, logisticsId, true, true);
                if (printOrderCfg == null) return;
                DB.Exec("stockout_order_print_set", new Dictionary<string, object> { { "ids", stockoutId }, { "mask", p_o_type.LOGISTICS }, { "sendbill_status", 0 }, { "logistics_status", 0 }, { "picklist_status", 0 } });
                try
                {
                    // Going through the cache means repeated scans with the same template and
                    // printer load the template only once.
                    PrintTemplate template = GetDocByTemplate(printOrderCfg.template, printOrderCfg.printer);
                    // One stockout id is passed in, and only the first returned entry is printed,
                    // titled with the tracking number.
                    List<PrintData> printDataList = PrintDataUtils.GetSalesTradePrintData(new List<long>(){stockoutId}, template, new RefValue<int>(0), p_o_type.LOGISTICS);
                    PrintTemplate.SimplePrint(template, "物流单" + logisticsNo, printDataList[0].Order, printDataList[0].Tables, printOrderCfg.copies);
                }
                catch (DbException ex)
                {
                    Alert(ex.ToString(), false);
                }
            }
            // Reached after all three non-pack branches, including after a caught print error; the
            // single id is imported into a parameter string for the reprint procedure, which also
            // receives 5.
            string stockoutIds = DB.ImportArray(new List<long>(){stockoutId});
            DB.Exec("stockout_order_printed_again", new object[] { stockoutIds, 5});
            Q("#order_no").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, 0);
        }

        /// <summary>
        /// Returns the cached template for an id and printer pair and loads it on first request;
        /// for example, id 12 with printer "P1" is stored under "12__P1".
        /// </summary>
        private PrintTemplate GetDocByTemplate(int id, string printer)
        {
            var key = id + "__" + printer;
            if (templates.ContainsKey(key))
            {
                return (PrintTemplate)templates[key];
            }
            templates[key] = PrintTemplate.Load(id, printer, false);
            return (PrintTemplate)templates[key];
        }
    }
}
