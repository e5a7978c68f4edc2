/*
 * Decides how PDF logistics printing is done and can show a settings window for it. Get either
 * builds a print config straight from stored settings, with no dialog, or opens this window and
 * builds the config from what it returns. The window lists each logistics company with its own
 * printer, stored in local config under pdf_print_printer_logistics_ plus the company id, together
 * with the auto-print flag and, when multiple copies are allowed, the copy count. With no args,
 * the window is only for saving settings.
 */
using System.Collections.Generic;
using RaldeRix.Service;
using RaldeRix.Model;
using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stock_sales_pdf_print_setting.html", Title = "PDF打印设置", Style = Style.WS_OVERLAPPED, Width = 600, Height = 500)]
    class StockSalesPDFPrintSettingWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// logisticsTemp is a template row; OnLoad clones it once per logistics company into
        /// logisticsList.
        /// </summary>
        Element logisticsList;
        Element logisticsTemp;
        /// <summary>
        /// 显示配置窗体 并读取配置
        /// </summary>
        /// <param name="win"></param>
        /// <param name="slient">是否直接打印(需要启动打印和自动打印)</param>
        /// <returns></returns>
        public static PrintOrderCfg Get(Window win, int logisticsOrOwnerId, bool slient = true, bool hiddenBtn = true, bool auto = false)
        {
            var cfgPrint = LDB.Cfg.Get("print_pdf_logistics_auto", false);
            var param = new Dictionary<string, object> { { "type", "pdf_logistics" }, { "hidden_btn", hiddenBtn } };
            // The dialog is skipped when auto is true, or when a silent call finds auto-print
            // enabled in config.
            if ((slient && cfgPrint) || auto)          //自动没时弹出设置窗口
            {
                //读取打印机设置
                int copies = 1;
                param["printer"] = LDB.Cfg.Get("pdf_print_printer_logistics_"+ logisticsOrOwnerId, string.Empty);
                if (Cache.GetCfg("stock_print_allow_multi_copies", false, false))
                {
                    copies = LDB.Cfg.Get("pdf_print_logistics_copies", 1);
                }
                // The stored copy count is limited to 1 to 10; e.g. 15 becomes 10 and 0 becomes 1.
                if (copies < 1)
                {
                    copies = 1;
                }
                if (copies > 10)
                {
                    copies = 10;
                }
                param["copies"] = copies;
                // The template is always 0 on both paths.
                param["template"] = 0;
                var cfg = PrintOrderCfg.FromDictionary(param);
                cfg.action = "print";
                return cfg;
            }
            else
            {
                param["logisticsOrOwnerId"] = logisticsOrOwnerId;
                var r = DoModal<StockSalesPDFPrintSettingWindow, Dictionary<string, object>>(win, null, param);
                // Any result other than 1 returns null, which tells the caller nothing is to be
                // printed.
                if (r != 1)
                {
                    return null;
                }
                param["template"] = 0;
                var cfg = PrintOrderCfg.FromDictionary(param);
                // OnContinue sets action, printer and copies in args before closing with 1; the
                // config here is built from the same keys in param.
                cfg.action = (string)param["action"];
                return cfg;
            }
        }
        protected override void OnLoad()
        {
            logisticsList = Q("#logistics_list");
            logisticsTemp = Q("#logistics_temp > tr");

            if (args == null)     //单独打开这个窗口
            {
                Q("#btn_print").SetStyleAttr("display", "none");
                Q("#btn_save").SetStyleAttr("display", "block");
            }
            // The preview button appears only when the caller passed hidden_btn as false.
            if (args != null && !args["hidden_btn"].ToBool())
            {
                Q("#btn_preview").SetStyleAttr("display","block");
            }

            var logistics = DB.Rows("cfg_logistics_list");
            foreach (var row in logistics)
            {
                var li = logisticsTemp.Clone().AppendTo(logisticsList, true);
                // rec_id holds the logistics id; OnContinue matches it against logisticsOrOwnerId
                // to pick the printer.
                li.SetAttr("rec_id", row["logistics_id"])
                    .Q(".logistics").SetValue(row["logistics_name"]);
                string printer = LDB.Cfg.Get("pdf_print_printer_logistics_"+row["logistics_id"],string.Empty);
                li.Q("widget.logistics_printers").SetValue(printer);
            }
            Q("#print_auto").SetValue(LDB.Cfg.Get("print_pdf_logistics_auto", 0));
            // The copies row is shown only when multiple copies are allowed.
            if (Cache.GetCfg("stock_print_allow_multi_copies").ToBool())
            {
                var copies = LDB.Cfg.Get("pdf_print_logistics_copies", "1");
                Q("#copies").SetValue(copies);
                Q("#copies_line").SetStyleAttr("display", "block");
                this.Update();
            }
        }

        [ButtonStateChanged("#print_auto")]
        void OnPrintAutoChange(Element e)
        {
            // Stored as 1 or 0, from the button's boolean value.
            LDB.Cfg["print_pdf_logistics_auto"] = (bool)e.GetValue() ? 1 : 0;
        }

        [SelectChanged("#printer_list")]
        void OnPrinterChange(Element e)
        {
            var tr = e.SelectParent("tr");
            var id = tr.RecId();
            string key = "pdf_print_printer_logistics_";
            // A null selection is stored as an empty string, so the key stays present.
            if (e.GetValue() != null)
            {
                LDB.Cfg[key+id] = e.GetValue();
            }
            else
            {
                LDB.Cfg[key+id] = string.Empty;
            }
        }

        /// <summary>
        /// 打印和预览
        /// </summary>
        [Click("#btn_print")]
        void OnContinue(Element e)
        {
            if (!Validate())
            {
                return;
            }
            // The action is the button id without its first four characters, so btn_print gives
            // "print".
            args["action"] = e.Attr("id").Substring(4);     
            string printerLogistics = "pdf_print_printer_logistics_"; //快递公司打印机的配置前缀            

            string thisPirnter = string.Empty;
            ForEach(element =>
            {
                var id = element.RecId();
                var recid = element.AttrInt("rec_id",0);
                var printer = element.Q("widget.logistics_printers").StringValue;
                // Only the row whose rec_id equals the caller's logisticsOrOwnerId decides the
                // printer; if no row matches, the printer stays empty.
                if (recid == args["logisticsOrOwnerId"].ToInteger())
                {
                    thisPirnter = printer;
                }
                // An empty choice does not overwrite the printer already stored for that company.
                if (printer != string.Empty)
                {
                    LDB.Cfg[printerLogistics+id] = printer;
                }
            }, "#logistics_list > tr:not(.header):not(.lv_filter)");          //快递打印设置

            args["printer"] = thisPirnter;

            //打印次数
            int copies = 1;
            // Without the multiple-copies setting, copies stay 1 and the stored count is left as
            // it is.
            if (Cache.GetCfg("stock_print_allow_multi_copies", false, false))
            {
                copies = Q("#copies").GetValue().ToInteger();
                LDB.Cfg["pdf_print_logistics_copies"] = copies;
            }
            args["copies"] = copies;
            EndDialog(1);
        }

        /// <summary>
        /// 保存
        /// </summary>
        [Click("#btn_save")]
        void OnSave()
        {
            // Saves only the copy count; printers and the auto flag were already saved by their
            // own change handlers.
            if (!Validate())
            {
                return;
            }
            //打印次数
            int copies = 1;
            if (Cache.GetCfg("stock_print_allow_multi_copies", false, false))
            {
                copies = Q("#copies").GetValue().ToInteger();
                LDB.Cfg["pdf_print_logistics_copies"] = copies;
            }
            EndDialog(1);
        }
    }
}
