/*
 * Handles scan-to-ship: the user enters a waybill or order number, and the order is looked up,
 * shipped and optionally has its waybill printed. The last shipped order's stockout id, logistics
 * id and number are kept in fields, so Print and Reprint act on it later. Three switches, read
 * from config on load and changed live by checkboxes, decide whether shipping also prints, plays a
 * sound and pops a message box on errors. Every outcome goes through ShowMsg, and loaded print
 * templates are cached per template and printer for the life of the window.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    ///  [功能] 销售出库发货
    /// </summary>
    [Window(View = "stock_out/stockout_sales/stock_sales_confirm.html", Title = "发货确认", Width = 700, Height = 350, Style = Htmlayout.Style.WS_THICKFRAME)]
    class StockSalesConfirmWindow : BaseWindow<object>
    {
        private CommonUtil.WaveOut audio;
        private bool enablePrint;
        private bool enableAudio;
        private bool enableMsgbox;
        private long stockoutId;
        private int logisticsId;
        private string logisticsNO = string.Empty;
        /// <summary>
        /// Counts orders shipped in this session; shown in #count_number and cleared by the reset
        /// button.
        /// </summary>
        int SrcOrderNoCount;
        /// <summary>
        /// Caches loaded templates keyed as id + "__" + printer; created in OnLoad and dropped in
        /// OnUnload.
        /// </summary>
        Dictionary<string, object> templates;
        protected override void OnLoad()
        {
            enablePrint = LDB.Cfg.Get("stockout_sales_consign_print", false);
            enableAudio = LDB.Cfg.Get("stockout_sales_consign_audio", false);
            enableMsgbox = LDB.Cfg.Get("stockout_sales_consign_msgbox", false);
            templates = new Dictionary<string, object>();
            // 加载音频文件
            try
            {
                audio = new CommonUtil.WaveOut();
                // Clips are registered under 's' and 'f', the same keys ShowMsg plays for success
                // and failure.
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Open();
            }
            catch (Exception e)
            {
                // With audio set to null the window still works; ShowMsg then skips sound.
                audio = null;
                Alert("打开WAV文件失败:" + e, false, "旺店通WMS");
            }
            // Focus is set from a 10 ms timeout, so it runs after the load handler has returned.
            Window.SetTimeout(() => {
               Q("#edt_trade_no").SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
            }, 10);
            Q("#count_number").SetStyleAttr("color", "blue");
        }
        protected override void OnUnload()
        {
            audio = null;
            templates = null;
        }
        PrintTemplate GetDocByTemplate(int id, string printer)
        {
            // For example, template 7 on printer "P1" gives "7__P1", and the same template on
            // another printer gets its own entry.
            string key = id + "__" + printer;
            if (templates.ContainsKey(key))
            {
                return (PrintTemplate)templates[key];
            }
            templates[key] = PrintTemplate.Load(id, printer, false);
            return (PrintTemplate)templates[key];
        }
        [Click("#btn_reset_zero")]
        void OnClickResetZero()
        {
            SrcOrderNoCount = 0;
            Q("#count_number").SetValue(string.Empty, true);
        }
        void SrcOrderNoCalAdd()
        {
            // The pre-increment updates the count before display: from 0, the first success shows
            // "已完成 1 单".
            Q("#count_number").SetValue("已完成 " + (++SrcOrderNoCount) + " 单", true);
        }
        [ButtonStateChanged("widget[type=checkbox]")]
        void OnSwitchChange(Htmlayout.Element e)
        {
            // The checkbox's lp_key attribute selects which switch changes, and other keys are
            // ignored. Only the in-memory flag is set here.
            switch (e.Attr("lp_key"))
            {
                case "stockout_sales_consign_print":
                    enablePrint = e.GetValue().ToBool();
                    break;
                case "stockout_sales_consign_audio":
                    enableAudio = e.GetValue().ToBool();
                    break;
                case "stockout_sales_consign_msgbox":
                    enableMsgbox = e.GetValue().ToBool();
                    break;
            }
        }

        [Click("#btn_confirm")]
        void OnClickConfirm()
        {
            Htmlayout.Element e = Q("#edt_trade_no");
            string txt = e.GetValue().ToString().Trim();
            if (txt == string.Empty)
            {
                ShowMsg("请输入物流单号或订单号", true);
                return;
            }

            // The status text and input are cleared first, so the next scan starts from an empty
            // box.
            Q("#txt_tradeerror").SetValue(string.Empty, true);
            e.SetValue(string.Empty, true);

            Row rsOrder = DB.Row("stockout_sales_trade_get", txt);
            // trade_num counts matching orders: 0 means not found, and above 1 means the number is
            // shared by several orders, so the order number must be scanned instead.
            if (rsOrder == null || rsOrder["trade_num"].ToInteger() == 0)
            {
                ShowMsg("订单:" + txt + "不存在", true);
                return;
            }
            if (rsOrder["trade_num"].ToInteger() > 1)
            {
                ShowMsg("一个物流单号包含两条或以上订单记录 请扫描订单编号", true);
                return;
            }
            if (rsOrder["status"].ToInteger() == 5)
            {
                ShowMsg("订单:" + txt + " 已取消", true);
                return;
            }
            // These fields are set before shipping, so Print still targets this order after a
            // later failure; the early returns above keep the previous scan's values.
            stockoutId = rsOrder["stockout_id"].ToInteger();
            logisticsNO = rsOrder["logistics_no"].ToString();
            logisticsId = rsOrder["logistics_id"].ToInteger();
            rsOrder["logistics_name"] = Session.Transform("logistics_name", rsOrder["logistics_id"]);
            Q("#trade_info").Bind(rsOrder);
            try
            {
                // A returned row carries an error text, while null means the shipment went through
                // and the counter rises.
                Row error = DB.Row("stockout_sales_consign", stockoutId, 1, 1);
                if (error != null)
                {
                    ShowMsg(error["error"].ToString(), true);
                    return;
                }
                ShowMsg("发货成功！", false);
                SrcOrderNoCalAdd();
            }
            catch (DbException ex)
            {
                ShowMsg(ex.Message, true);
                return;
            }
            if (!enablePrint)
            {
                return;
            }
            OnClickPrint();
        }
        /// <summary>
        ///打印 (物流单-》获取所有物流单绑定的模板，根据物流ID 找模板打印)
        /// </summary>
        [Click("#btn_print")]
        void OnClickPrint()
        {
            if (stockoutId == 0)
            {
                Alert("请扫描订单", false, "旺店通WMS");
                return;
            }
            // A null configuration stops without printing anything.
            PrintOrderCfg cfg = StockSalesPrintSettingWindow.Get(this, 2, logisticsId, true, true, false);
            if (cfg == null)
            {
                return;
            }
            try
            {
                PrintTemplate template = GetDocByTemplate(cfg.template, cfg.printer);
                // Only one stockout id is passed, so the first entry holds its order and table
                // data.
                List<PrintData> billData = StockSalesPrintWindow.GetBillPrintData(new List<long> { stockoutId }, template, new CommonUtil.RefValue<int>(0), 2);
                PrintTemplate.SimplePrint(template, "物流单" + logisticsNO, billData[0].Order, billData[0].Tables,cfg.copies);
                // The order is marked printed only after SimplePrint returns without a
                // DbException.
                DB.Exec("stockout_order_printed", stockoutId, 258);
            }
            catch (DbException e)
            {
                ShowMsg(e.Message, true);
                return;
            }
        }
        /// <summary>
        /// [方法] 补打物流单
        /// </summary>
        [Click("#btn_reprint")]
        void OnClickReprint()
        {
            if (stockoutId == 0)
            {
                Alert("请扫描订单", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确定清除物流单打印状态，并重新打印吗？", "旺店通WMS"))
            {
                return;
            }
            try
            {
                Dictionary<string, object> param = new Dictionary<string, object>();
                // Resets the print status fields for this one order before printing it again
                // through OnClickPrint.
                param["ids"] = stockoutId;
                param["mask"] = 2;
                param["sendbill_status"] = 0;
                param["logistics_status"] = 0;
                param["picklist_status"] = 0;
                DB.Exec("stockout_order_print_set", param);
            }
            catch (DbException e)
            {
                ShowMsg(e.Message, true);
                return;
            }
            OnClickPrint();
        }
        /// <summary>
        /// [方法] 打印设置
        /// </summary>
        [Click("#btn_setting")]
        void OnClickSetting()
        {
            DoModal("LogisticsPrintSetting");
        }
        void ShowMsg(string msg, bool error)
        {
            // Red marks an error and blue marks success.
            Q("#txt_tradeerror").SetValue(msg, true).SetStyleAttr("color", error ? "red" : "blue");
            if (enableAudio && audio != null)
            {
                audio.Play(error ? "f" : "s", true);
            }
            // The message box appears only for errors, and only when its switch is on.
            if (enableMsgbox && error)
            {
                Alert(msg, false, "旺店通WMS");
            }
        }
    }
}
