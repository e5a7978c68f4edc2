using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 销售单打印设置窗口
    /// </summary>
    [WindowAttribute(View = "stock_out/stockout_sales/stock_sales_print_setting.html", Title = "打印设置", Style = Style.WS_DLGFRAME | Style.WS_POPUP | Style.WS_OVERLAPPED | Style.WS_VISIBLE, Width = 600, Height = 300)]
    class StockSalesPrintSettingWindow : BaseWindow<Dictionary<string, object>>
    {
        private string type = String.Empty;
        private string tempKey = String.Empty;
        private string printerKey = String.Empty;
        private string copiesKey = String.Empty;

        public StockSalesPrintSettingWindow()
        {
        }

        /// <summary>
        /// Print types are bit values 1, 2 and 4, the same bits the status window uses in its mask.
        /// Any other value gives an empty name, so keys become e.g. "print_printer_".
        /// </summary>
        private static string TypeToName(int t)
        {
            switch (t)
            {
                case 1:
                    return "sendbill";
                case 2:
                    return "logistics";
                case 4:
                    return "picklist";
                default:
                    return String.Empty;
            }

        }

        /// <summary>
        /// 获取打印设置
        /// </summary>
        /// <param name="win">父窗口</param>
        /// <param name="type">打印类型</param>
        /// <param name="logisticsOrOwnerId">如果打印类型为物流单，需注明物流公司id, 如果打印类型为发货单，需注明货主id</param>
        /// <param name="slient">安静模式下，使用默认打印设置打印，将不需要显示设置对话框，但在用户未设置的情况下，仍需要显示设置对话框</param>
        /// <param name="hiddenBtn">是否隐藏打印机和模板列表的扩展打印按钮</param>
        /// <param name="auto">是否直接使用已保存的打印设置打印</param>
        public static PrintOrderCfg Get(Window win, int type, int logisticsOrOwnerId, bool slient = true, bool hiddenBtn = false, bool auto = false)
        {
            string typeName = TypeToName(type);
            // "type" and "hidden_btn" are always passed. OnLoad reads both without checking.
            Dictionary<string, object> _args_ = new Dictionary<string, object> { { "type", typeName }, { "hidden_btn", hiddenBtn} , };

            // The saved auto flag is honoured only in silent mode. Passing auto skips that check
            // and goes straight to the saved settings.
            if ((slient && LDB.Cfg.Get("print_" + typeName + "_auto", false)) || auto)
            {

                int copies = 1;

                // These key patterns must stay in step with the keys built in OnLoad. Otherwise
                // the dialog and the direct print path read different settings.
                if (typeName == "logistics") //如果是物流单使用物流公司配置
                {
                    _args_["printer"] = LDB.Cfg.Get("print_printer_logistics_" + logisticsOrOwnerId, String.Empty);
                    _args_["template"] = LDB.Cfg.Get("print_temp_logistics_" + logisticsOrOwnerId, 0);

                    if (Cache.GetCfg("stock_print_allow_multi_copies", false))
                    {
                        copies = LDB.Cfg.Get("print_copies_logistics_" + logisticsOrOwnerId, 1);
                    }
                }
                else if (typeName == "sendbill") //如果是发货单使用货主配置
                {
                    _args_["printer"] = LDB.Cfg.Get("print_printer_sendbill_" + logisticsOrOwnerId, String.Empty);
                    _args_["template"] = LDB.Cfg.Get("print_temp_sendbill_" + logisticsOrOwnerId, 0);

                    if (Cache.GetCfg("stock_print_allow_multi_copies", false))
                    {
                        copies = LDB.Cfg.Get("print_copies_sendbill_" + logisticsOrOwnerId, 1);
                    }
                }
                else
                {
                    _args_["printer"] = LDB.Cfg.Get("print_printer_" + typeName, String.Empty);
                    _args_["template"] = LDB.Cfg.Get("print_temp_" + typeName, 0);

                    if (Cache.GetCfg("stock_print_allow_multi_copies", false))
                    {
                        copies = LDB.Cfg.Get("print_copies_" + typeName, 1);
                    }
                }

                // Clamp the stored copy count to the range 1..10. For example, a stored 0 becomes
                // 1 and a stored 25 becomes 10.
                if (copies < 1)
                {
                    copies = 1;
                }

                if (copies > 10)
                {
                    copies = 10;
                }

                _args_["copies"] = copies;

                //配置完善的情况下，不弹出窗口，直接打印
                if (_args_["printer"].ToBool() && _args_["template"].ToBool())
                {
                    PrintOrderCfg cfg = PrintOrderCfg.FromDictionary(_args_);
                    cfg.action = "print";
                    return cfg;
                }
            }

            // OnLoad builds the logistics and sendbill setting keys from this id. It is only
            // needed on the dialog path.
            _args_["logisticsOrOwnerId"] = logisticsOrOwnerId;

            // Cancel or close returns null. Callers must treat null as "do not print".
            if (DoModal<StockSalesPrintSettingWindow, Dictionary<string, object>>(win, null, _args_) != Window.IDOK) return null;

            PrintOrderCfg _cfg = PrintOrderCfg.FromDictionary(_args_);
            _cfg.action = (String)_args_["action"];
            return _cfg;
        }

        protected override void OnLoad()
        {
            type = ((String)args["type"]);

            String cfgPrintTempKey = "cfg_print_template_" + type;

            Element tplEle = Q("#template_list");

            if (type == "logistics")
            {
                tempKey = "print_temp_logistics_" + args["logisticsOrOwnerId"];
                printerKey = "print_printer_logistics_" + args["logisticsOrOwnerId"];
                copiesKey = "print_copies_logistics_" + args["logisticsOrOwnerId"];
                tplEle.DbBindSelect(cfgPrintTempKey, args["logisticsOrOwnerId"]);
 
                if (!args["hidden_btn"].ToBool())
                {
                    S("#btn_fill_logistics,#btn_preview").SetStyleAttr("display", "block");
                }
            }
            else if (type == "sendbill")
            {
                tempKey = "print_temp_sendbill_" + args["logisticsOrOwnerId"];
                printerKey = "print_printer_sendbill_" + args["logisticsOrOwnerId"];
                copiesKey = "print_copies_sendbill_" + args["logisticsOrOwnerId"];
                tplEle.DbBindSelect(cfgPrintTempKey, args["logisticsOrOwnerId"]);

                if (!args["hidden_btn"].ToBool())
                {
                    S("#btn_fill_sendbill,#btn_preview").SetStyleAttr("display", "block");
                }
            }
            else
            {
                S("#btn_preview").SetStyleAttr("display", "block");
                tempKey = "print_temp_" + type;
                printerKey = "print_printer_" + type;
                copiesKey = "print_copies_" + type;
                tplEle.DbBindSelect(cfgPrintTempKey);
            }

            //打印模板设置
            String temp = (String)(LDB.Cfg[tempKey]);
            if (!String.IsNullOrEmpty(temp))
            {
                tplEle.SetValue(temp, true);
            }

            //打印机设置
            temp = (String)(LDB.Cfg[printerKey]);
            if (!String.IsNullOrEmpty(temp))
            {
                Q("#printer_list").SetValue(temp, true);
            }

            //打印设置
            Q("#print_auto").SetValue(LDB.Cfg.Get("print_" + type + "_auto", 0), true);

            //多份打印设置
            if (type != "mutlogistics" 
                && Cache.GetCfg("stock_print_allow_multi_copies", null, false).ToBool())
            {
                temp = (String)LDB.Cfg[copiesKey];
                if (!String.IsNullOrEmpty(temp))
                {
                    Q("#copies").SetValue(temp, true);
                }

                Q("#copies_line").SetStyleAttr("display", "block", true);

                // Re-layout after showing the copies line so the dialog makes room for it.
                Update(true);
            }
        }

        protected override void OnUnload()
        {

        }

        [SelectChanged("#printer_list")]
        private void OnPrinterChange(Element e)
        {
            // Saved as soon as the selection changes, even if the dialog is later cancelled.
            LDB.Cfg[printerKey] = e.GetValue();
        }

        [SelectChanged("#template_list")]
        private void OnTemplateChange(Element e)
        {
            LDB.Cfg[tempKey] = e.GetValue();
        }

        [ButtonStateChanged("#print_auto")]
        private void OnPrintAutoChange(Element e)
        {
            // Stored as 1/0. OnLoad and Get read it back with a default of off.
            LDB.Cfg["print_" + type + "_auto"] = (bool)e.GetValue() ? 1 : 0;
        }

        [Click("#btn_print,#btn_fill_logistics,#btn_preview")]
        private void OnContinue(Element e)
        {
            if (!Validate())
            {
                return;
            }

            ///根据按钮的id，标识是异步打印还是打印并预览
            args["action"] = e.Attr("id").Substring(4); //btn_print
            args["printer"] = Q("#printer_list").GetValue();
            args["template"] = Q("#template_list").GetValue();

            // Printer and template are checked after action is set. A failed check returns with
            // the dialog still open.
            if (!args["printer"].ToBool())
            {
                Alert("请选择打印机");
                return;
            }
            if (!args["template"].ToBool())
            {
                Alert("请选择打印模板");
                return;
            }

            int copies = 1;
            if(Cache.GetCfg("stock_print_allow_multi_copies", false, false))
            {
                // The copy count is stored as entered. Get clamps it to 1..10 when it reads it
                // back.
                copies = Q("#copies").GetValue().ToInteger();

                LDB.Cfg[copiesKey] = copies;
            }

            args["copies"] = copies;

            // Saved again on confirm in case the lists were never changed, so the saved values
            // match what is printed.
            LDB.Cfg[printerKey] = args["printer"];
            LDB.Cfg[tempKey] = args["template"];

            EndDialog(IDOK);
        }

    }

    /// <summary>
    /// 销售单打印状态设置窗口
    /// </summary>
    [WindowAttribute(View = "stock_out/stockout_sales/stock_sales_print_status.html", Title = "打印状态设置", Style = Style.WS_DLGFRAME | Style.WS_POPUP | Style.WS_OVERLAPPED | Style.WS_VISIBLE, Width = 600, Height = 300)]
    class StockSalesPrintStatusWindow : BaseWindow<List<Int64>>
    {
        public StockSalesPrintStatusWindow()
        {
        }

        protected override void OnLoad()
        {
        }

        [Click("#btn_ok")]
        private void OnClickOK()
        {
            // Each radio's value is the new printed state for that document.
            int sendbill = Q("[name=sendbill_status]:checked").AttrInt("value", 0);
            int logistics = Q("[name=logistics_status]:checked").AttrInt("value", 0);
            int picklist = Q("[name=picklist_status]:checked").AttrInt("value", 0);

            int mask = 0;

            // A value below zero leaves that document out of the mask. Bits match the print types:
            // 1 sendbill, 2 logistics, 4 picklist.
            if (sendbill >= 0)
            {
                mask = 1;
            }

            if (logistics >= 0)
            {
                mask |= 2;
            }

            if (picklist >= 0)
            {
                mask |= 4;
            }

            // Every selection was below zero, so there is nothing to update.
            if(mask == 0)
            {
                Alert("至少要修改一种单据打印状态");
                return;
            }

            // The selected order ids are imported first. The procedure receives only the resulting
            // handle, not the list.
            String ids = DB.ImportArray(args);

            DB.Exec("stockout_order_print_set", 
                       new Dictionary<String, Object>{
                           {"ids", ids},
                           {"mask", mask},
                           {"sendbill_status", sendbill},
                           {"logistics_status", logistics},
                           {"picklist_status", picklist}
                    });

            EndDialog(IDOK);
        }

    }
}
