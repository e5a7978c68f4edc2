/*
 * Lets an operator change the carrier and waybill number of an order that has already shipped,
 * then reprint its waybill. Scanning a stockout or waybill number loads the order into the form
 * and sets stockoutId. The carrier dropdown, optional waybill generation and the number field then
 * feed the save handler, which calls the forced logistics-change procedure and goes straight on to
 * printing. isSaveFlag links these steps: editing the carrier or the number clears it, only a
 * successful save sets it, and printing refuses to run while it is false. Print templates are
 * cached per template and printer for as long as the window lives.
 */
namespace RaldeRix.Control
{
    using System;
    using System.Collections.Generic;
    using CommonUtil;
    using RaldeRix.Model;
    using RaldeRix.Service;

    [Htmlayout.Window(View = "stock_out/stockout_sales/stockout_chg_logistics_after_consign.html", Title = "发货后物流修改", Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU, Width = 600, Height = 500)]
    internal class StockOutChgLogisticsAfterConsignWindow : BaseWindow<object>
    {
        /// <summary>
        /// Zero means no order has been scanned yet. Save, print and waybill generation each stop
        /// with an alert while it stays zero.
        /// </summary>
        private long stockoutId = 0L;
        /// <summary>
        /// Cache of loaded print templates, keyed as "templateId__printer". It is created in
        /// OnLoad, so GetDocByTemplate must not run before the window has loaded.
        /// </summary>
        private Dictionary<string, object> templates;
        private int logisticsId = 0;
        /// <summary>
        /// Set from the chosen carrier's bill_type when the selection changes. Any nonzero value
        /// disables the waybill number field.
        /// </summary>
        private int logisticsType = 0;
        private bool isSaveFlag = false;
        private string logisticsNo = string.Empty;
        /// <summary>
        /// The last accepted carrier. It is put back into the dropdown when the user declines to
        /// lose a typed waybill number.
        /// </summary>
        private int selectedLogisticsId = 0;
        /// <summary>
        /// True while the dropdown is being reset in code. The SelectChanged event raised by that
        /// reset then returns at once instead of prompting again.
        /// </summary>
        private bool isRevertingLogistics = false;

        protected override void OnLoad()
        {
            this.templates = new Dictionary<string, object>();
        }

        private void UnLoad()
        {
            this.templates = null;
        }

        [Htmlayout.Click("#btn_input_scan_no")]
        private void OnClickScanNo()
        {
            // The scanned text is read, then the input is cleared and refocused before any checks
            // run. The next scan therefore starts empty even when this one is rejected.
            var scanNo = this.Q("#edt_scan_no").StringValue.Trim();
            this.Q("#edt_scan_no")
                .SetValue(string.Empty, true)
                .SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
            if (string.IsNullOrEmpty(scanNo))
            {
                return;
            }
            Row row = null;
            try
            {
                // The procedure accepts either a stockout number or a waybill number. A null
                // result means neither matched.
                row = DB.Row("stockout_order_get_for_logistics", scanNo);
                if (row == null)
                {
                    this.Alert("输入的物流单号或仓储单号不存在!");
                    return;
                }
                // Only orders whose status equals 95 may be changed here.
                if (row["status"].ToInteger() != 95)
                {
                    this.Alert("订单不是已发货状态，不可进行操作");
                    return;
                }
                if (row["freeze_reason"].ToBool())
                {
                    this.Alert("该订单已冻结");
                    return;
                }
                // When the stockout_must_checkout setting is 1, an order that nobody has checked
                // out is rejected. With any other setting it passes.
                if (row["checkouter_id"].ToInteger() == 0 && RaldeRix.Model.DB.Cfg.Get("stockout_must_checkout", 0) == 1)
                {
                    this.Alert("该出库单必须签出才能操作");
                    return;
                }
                // A checked-out order can only be used by the user who checked it out, compared
                // against the row's @cur_uid.
                if (row["checkouter_id"].ToInteger() != 0 && row["@cur_uid"].ToInteger() != row["checkouter_id"].ToInteger())
                {
                    this.Alert("该出库单被他人签出");
                    return;
                }
                object ownerId = row["owner_id"];
                this.logisticsId = row["logistics_id"].ToInteger();
                this.logisticsNo = row["logistics_no"].ToString();
                this.stockoutId = row["stockout_id"].ToInteger();
                this.Q("#warehouse_list").SetValue(row["warehouse_id"], true);
                this.Q("#owner_list").SetValue(ownerId, true);
                this.Q("[field='stockout_no']").SetValue(row["stockout_no"], true);
                this.Q("[field='src_order_no']").SetValue(row["src_order_no"], true);
                this.Q("[field='src_oms_no']").SetValue(row["src_oms_no"], true);
                this.Q("[field='logistics_id']").SetValue(row["logistics_id"], true);
                this.Q("[field='logistics_no']").SetValue(row["logistics_no"], true);
                this.Q("[field='picklist_no']").SetValue(row["picklist_no"], true);
                // Clears any generated waybill number left over from the previous order.
                this.Q("[field='logistics_create_no']").SetValue(string.Empty, true);
                // Carrier options are filtered by the order's owner. The value the list holds
                // after binding becomes the baseline that a declined carrier change reverts to.
                this.Q("#logistics_select_list").DbBindSelect("cfg_logistics_byowner", ownerId);
                this.selectedLogisticsId = this.Q("#logistics_select_list").IntegerValue;
                // A freshly loaded order counts as unsaved, so printing stays blocked until a save
                // succeeds.
                this.isSaveFlag = false;
            }
            catch (Exception e)
            {
                this.ShowException(e);
            }
        }

        [Htmlayout.Click("#btn_save")]
        private void OnClickSave()
        {
            string newLogisticsNo = this.Q("[field='logistics_create_no']").StringValue;
            var newLogisticsId = this.Q("#logistics_select_list").IntegerValue;
            // This lookup runs before the stockoutId and carrier checks. Its logistics_type
            // decides whether an empty waybill number is allowed.
            var row = DB.Row("cfg_logistics_get", newLogisticsId);
            if (this.stockoutId == 0L)
            {
                this.Alert("请扫描仓储单号或物流单号");
                return;
            }
            if (newLogisticsId == 0)
            {
                this.Alert("未设置物流公司");
                return;
            }
            // An empty waybill number is accepted only when the carrier's logistics_type is 1.
            if (string.IsNullOrEmpty(newLogisticsNo) && row["logistics_type"].ToInteger() != 1)
            {
                this.Alert("物流单号不能为空");
                return;
            }
            try
            {
                DB.Exec("stockout_order_force_chg_logistics", this.stockoutId, newLogisticsId, newLogisticsNo);
            }
            catch (Exception e)
            {
                // A violation of the unique key on carrier plus waybill number gets its own
                // message. The save is abandoned and printing stays blocked.
                ShowException(e, new Dictionary<string, string>() { { "UK_stockout_logistics_order_logitics_no", "应付物流单已存在该物流公司和单号" } });
                return;
            }
            this.isSaveFlag = true;
            // Saving prints straight away. OnClickPrint passes its gate because the flag was set
            // on the line above.
            this.OnClickPrint();
        }

        [Htmlayout.SelectChanged("#logistics_select_list")]
        private void OnChangeLogisticsId()
        {
            if (this.isRevertingLogistics)
            {
                return;
            }
            // Changing carrier wipes a typed waybill number, so the user is asked first and the
            // change is only confirmed when that field is non-empty.
            if (!string.IsNullOrEmpty(this.Q("[field='logistics_create_no']").StringValue))
            {
                if (!this.Confirm("切换物流公司会清除物流单号,是否继续？"))
                {
                    this.isRevertingLogistics = true;
                    try
                    {
                        // Restores the previous carrier. The flag turns the SelectChanged event
                        // raised by this call into a no-op, and finally clears the flag even if
                        // SetValue throws.
                        this.Q("#logistics_select_list").SetValue(this.selectedLogisticsId, true);
                    }
                    finally
                    {
                        this.isRevertingLogistics = false;
                    }
                    return;
                }
            }
            this.Q("[field='logistics_create_no']").SetValue(string.Empty, true);
            var newLogisticsId = this.Q("#logistics_select_list").IntegerValue;
            this.selectedLogisticsId = newLogisticsId;
            // If no carrier row is found, logisticsType keeps its previous value, so the field
            // lock still follows the last carrier that was found.
            var logisticsOfNew = DB.Row("cfg_logistics_get", newLogisticsId);
            if (logisticsOfNew != null)
            {
                this.logisticsType = logisticsOfNew["bill_type"].ToInteger();
            }
            if (this.logisticsType != 0)
            {
                this.Q("[field='logistics_create_no']").SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
            }
            else
            {
                this.Q("[field='logistics_create_no']").SetState(0, Htmlayout.ElementState.STATE_DISABLED, true);
            }
            this.isSaveFlag = false;
        }

        [Htmlayout.Click("#btn_print")]
        private void OnClickPrint()
        {
            if (!this.isSaveFlag)
            {
                this.Alert("请保存后再进行打印！");
                return;
            }
            if (this.stockoutId == 0L)
            {
                this.Alert("请扫描仓储单号或物流单号！");
                return;
            }
            // The print-status update runs before the print-setting dialog, so it happens even if
            // the user then cancels that dialog.
            DB.Exec("stockout_order_print_set",
                new Dictionary<string, object>
                {
                    { "ids", this.stockoutId },
                    { "mask", 2 },
                    { "sendbill_status", 0 },
                    { "logistics_status", 0 },
                    { "picklist_status", 0 }
                }
            );
            // Null means the print-setting dialog was cancelled, and nothing is printed.
            var printCfg = StockSalesPrintSettingWindow.Get(this, 2, this.Q("#logistics_select_list").IntegerValue, true, true);
            if (printCfg == null)
            {
                return;
            }
            try
            {
                var doc = this.GetDocByTemplate(printCfg.template, printCfg.printer);
                // Print data is fetched for this one order, so result[0] holds its header and
                // tables.
                var result = StockSalesPrintWindow.GetBillPrintData(new List<long> { this.stockoutId }, doc, new CommonUtil.RefValue<int>(0), 2);
                // The title uses logisticsNo as it was captured at scan time. Saving does not
                // update it.
                PrintTemplate.SimplePrint(doc, "物流单" + this.logisticsNo, result[0].Order, result[0].Tables, printCfg.copies);
                // The order is marked as printed only after SimplePrint returns. A DbException
                // from any step in this block is shown as an alert.
                DB.Exec("stockout_order_after_consign_printed", this.stockoutId);
            }
            catch (DbException ex)
            {
                Alert(ex.Message);
            }
        }

        private PrintTemplate GetDocByTemplate(int id, string printer)
        {
            // For example, template 7 on printer "P1" is cached under "7__P1".
            string name = id + "__" + printer;
            if (this.templates.ContainsKey(name))
            {
                return (PrintTemplate)this.templates[name];
            }
            // Each key is loaded once; later calls return the same cached object.
            this.templates[name] = PrintTemplate.Load(id, printer);
            return (PrintTemplate)this.templates[name];
        }

        [Htmlayout.EditValueChanged("[field='logistics_create_no']")]
        private void EditValueChangelogisticsCreateNo()
        {
            // Any edit to the waybill number invalidates the last save.
            this.isSaveFlag = false;
        }

        [Htmlayout.Click("#btn_create_logistics_no")]
        private void OnClickCreateLogisticsNo()
        {
            if (this.stockoutId == 0L)
            {
                this.Alert("请扫描仓储单号或物流单号！");
                return;
            }
            var newLogisticsId = this.Q("#logistics_select_list").IntegerValue;
            var newLogisticsNo = this.Q("[field='logistics_create_no']").StringValue;
            // Asks the external logistics command for a waybill for this order and the selected
            // carrier. On success, msg holds the new number; otherwise it holds the error text.
            var resultRow = DB.Row("sys_ext_cmd", "logistics", "multi_get_waybill", newLogisticsId, this.stockoutId);
            if (resultRow["success"].ToBool())
            {
                this.Q("[field='logistics_create_no']").SetValue(resultRow["msg"], true);
                this.isSaveFlag = false;
            }
            else
            {
                this.Alert(resultRow["msg"].ToString());
            }
        }
    }
}
