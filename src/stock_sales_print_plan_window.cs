using System.Collections.Generic;
using System.Linq;

using CommonUtil;
using Htmlayout;

using RaldeRix.Control;
using RaldeRix.Model;
using RaldeRix.Service;

using static RaldeRix.Model.LDB;

namespace RaldeRix.Control
{
    /// <summary>
    /// [action(string)] -> cancel / preview / print / recustom
    /// </summary>
    [Window(View = "stock_out/stockout_sales/stock_sales_print_plan.html", Title = "打印方案",
    Style = Style.WS_SYSMENU
        | Style.WS_POPUPWINDOW,
    Width = 600, Height = 350)]
    internal class StockSalesPrintPlanWindow : BaseWindow<PrintPlanCfg>
    {
        // 方案id和名称
        private int planId;
        private string planName = string.Empty;
        private int pickBillSize;
        private int orderMask;
        private List<List<int>> queues;

        protected override void OnLoad()
        {
            // The template dropdowns are filled only when there is a positive logistics or owner
            // id.
            int logistics = args.logisticsId;
            int ownerId = args.ownerId;

            if (logistics > 0)
            {
                Q("#temp_logistics > widget").DbBindSelect("cfg_print_template_logistics", logistics);
            }

            if (ownerId > 0)
            {
                Q("#temp_sendbill > widget").DbBindSelect("cfg_print_template_sendbill", ownerId);
            }

            var widgetPlan = Q("#print_plan");
            widgetPlan.Xcall("load");

            LoadPlan(logistics);
        }

        /// <summary>
        /// Returns the plan to print with, or null when the dialog is cancelled. In silent mode
        /// with auto print on, a saved plan is reused without showing the dialog.
        /// </summary>
        public static PrintPlanCfg Get(Window win, int logistics, int ownerId, bool slient = true)
        {
            if (slient && Cfg.Get("print_plan_auto", 0).ToBool())
            {
                // 使用按物流的配置
                string json = Cfg.Get("print_plan_setting_" + logistics, string.Empty);
                if (!string.IsNullOrEmpty(json))
                {
                    var dict = (Dictionary<string, object>)JSON.Decode(json);
                    // A plan saved per logistics id is reused only if it includes the logistics
                    // bill (bit 2).
                    if (((int)dict["orderMask"] & 2) != 0)
                    {
                        var pp = PrintPlanCfg.FromDictionary(dict);
                        pp.action = "print";
                        return pp;
                    }
                }

                // 使用全局配置再判断物流单标志位
                json = Cfg.Get("print_plan_setting", string.Empty);
                if (!string.IsNullOrEmpty(json))
                {
                    Dictionary<string, object> dict = JSON.Parse(json);
                    // The global plan is reused only if it has no logistics bill, because those
                    // plans are stored per logistics id.
                    if (((int)dict["orderMask"] & 2) == 0)
                    {
                        var pp = PrintPlanCfg.FromDictionary(dict);
                        pp.action = "print";
                        return pp;
                    }
                }
            }

            PrintPlanCfg args = new PrintPlanCfg { logisticsId = logistics, ownerId = ownerId };
            if (DoModal<StockSalesPrintPlanWindow, PrintPlanCfg>(win, null, args) != 1)
            {
                return null;
            }
            
            return args;
        }

        private string IdToBillName(int id)
        {
            switch (id)
            {
                case 1:
                    return "发货单";
                case 2:
                    return "物流单";
                // Bit 4 is the pick list; its name shows the pick bill size, for example 20 gives
                // "分拣单(20)".
                case 4:
                    return string.Format("分拣单({0})", pickBillSize);
            }
            return string.Empty;
        }


        protected override void OnUnload()
        {
        }

        private void LoadPlan(int logisticsId)
        {
            Element wPlan = Q("#print_plan");

            if (wPlan.GetValue() == null)
            {
                Alert("打印方案不存在");
                return;
            }

            planId = (int)wPlan.GetValue();
            planName = wPlan.Q("caption").GetText();

            Element option = wPlan.Q("option:checked");

            pickBillSize = option.GetData("pick_bill_size", 0);

            // Each queue is a list of bill bits printed together, for example [[1,2],[4]].
            List<object> arQueues = (List<object>)JSON.Decode(option.GetData("queues", string.Empty));
            queues = new List<List<int>>();
            foreach (List<object> item in arQueues)
            {
                List<int> list = new List<int>();
                foreach (int order in item)
                {
                    list.Add(order);
                }
                queues.Add(list);
            }

            Element wList = Q("#queue_list");

            int i = 1;

            // OR of every bill bit in the plan; only the first three entries of each queue are
            // read.
            orderMask = 0;
            foreach (List<int> item in queues)
            {
                orderMask = orderMask | item[0];

                int count = item.Count;
                if (count > 1)
                {
                    orderMask = orderMask | item[1];
                }
                if (count > 2)
                {
                    orderMask = orderMask | item[2];
                }
            }

            string suffix;
            // Plans that include a logistics bill keep printer and template settings per logistics
            // id, so different carriers can use different printers.
            if ((orderMask & 2) != 0)
            {
                suffix = "_" + logisticsId;
            }
            else
            {
                suffix = string.Empty;
            }

            foreach (List<int> item in queues)
            {
                string name = IdToBillName(item[0]);

                int count = item.Count;
                if (count > 1)
                {
                    name = name + "+" + IdToBillName(item[1]);
                }
                if (count > 2)
                {
                    name = name + "+" + IdToBillName(item[2]);
                }


                Element row = Q(".temp > tr").Clone();
                row.Q("td").SetText(name);
                wList.Append(row);

                // Queue numbers start at 1 and follow the row order in the list.
                string printer = (string)Cfg[string.Format("print_queue_{0}_{1}{2}", planId, i, suffix)];
                if (!string.IsNullOrEmpty(printer))
                {
                    row.Q("widget").SetValue(printer);
                }

                i++;
            }

            object value;

            value = Cfg[string.Format("print_queue_sendbill_{0}{1}", planId, suffix)];
            Q("#temp_sendbill > widget").SetValue(value);

            value = Cfg[string.Format("print_queue_logistics_{0}{1}", planId, suffix)];
            Q("#temp_logistics > widget").SetValue(value);

            value = Cfg[string.Format("print_queue_picklist_{0}{1}", planId, suffix)];
            Q("#temp_picklist > widget").SetValue(value);

            // Each template selector is shown only when its bill type is part of the plan.
            Q("#temp_sendbill").SetStyleAttr("display", (orderMask & 1) != 0 ? "block" : "none");
            Q("#temp_logistics").SetStyleAttr("display", (orderMask & 2) != 0 ? "block" : "none");
            Q("#temp_picklist").SetStyleAttr("display", (orderMask & 4) != 0 ? "block" : "none");
            Q("#btn_fill_logistics").SetStyleAttr("display", (orderMask & 2) != 0 ? "block" : "none");     // 仅在有物流单时显示物流单补录按钮
        }

        [SelectChanged("#queue_list widget")]
        private void OnPrinterChange(Element e)
        {
            // The row index is stored as the queue number, so it must line up with the numbering
            // used when loading and saving.
            int index = e.SelectParent("tr", 0).Index;

            string suffix;
            if ((orderMask & 2) != 0)
            {
                suffix = "_" + args.logisticsId;
            }
            else
            {
                suffix = string.Empty;
            }

            Cfg[string.Format("print_queue_{0}_{1}{2}", planId, index, suffix)] = e.GetValue();

            // 清楚自动打印配置
            Cfg["print_plan_setting" + suffix] = null;
            Cfg["print_plan_setting"] = null;
        }

        [SelectChanged("#temp_sendbill widget")]
        private void OnSendbillChange(Element e)
        {
            string suffix;
            if ((orderMask & 2) != 0)
            {
                suffix = "_" + args.logisticsId;
            }
            else
            {
                suffix = string.Empty;
            }

            Cfg[string.Format("print_queue_sendbill_{0}{1}", planId, suffix)] = e.GetValue();

            // 清楚自动打印配置
            Cfg["print_plan_setting" + suffix] = null;
            Cfg["print_plan_setting"] = null;
        }

        [SelectChanged("#temp_logistics widget")]
        private void OnLogisticsChange(Element e)
        {
            string suffix;
            if ((orderMask & 2) != 0)
            {
                suffix = "_" + args.logisticsId;
            }
            else
            {
                suffix = string.Empty;
            }

            Cfg[string.Format("print_queue_logistics_{0}{1}", planId, suffix)] = e.GetValue();

            // 清楚自动打印配置
            Cfg["print_plan_setting" + suffix] = null;
            Cfg["print_plan_setting"] = null;
        }

        [SelectChanged("#temp_picklist widget")]
        private void OnPicklistChange(Element e)
        {
            string suffix;
            if ((orderMask & 2) != 0)
            {
                suffix = "_" + args.logisticsId;
            }
            else
            {
                suffix = string.Empty;
            }

            Cfg[string.Format("print_queue_picklist_{0}{1}", planId, suffix)] = e.GetValue();

            // 清楚自动打印配置
            Cfg["print_plan_setting" + suffix] = null;
        }

        [SelectChanged("#print_plan")]
        private void OnPlanChange(Element e)
        {
            // Rows are cleared first because LoadPlan only appends rows.
            Q("#queue_list").ListViewClear();
            LoadPlan(args.logisticsId);
        }

        [Click("#btn_print,#btn_fill_logistics,#btn_preview")]
        private void OnContinue(Element e)
        {
            if (planId <= 0)
            {
                Alert("请选择打印方案");
                return;
            }

            string suffix;
            if ((orderMask & 2) != 0)
            {
                suffix = "_" + args.logisticsId;
            }
            else
            {
                suffix = string.Empty;
            }

            List<string> printers = new List<string>();

            Dictionary<string, int> map = new Dictionary<string, int>();
            this.ForEach((element) =>
            {
                string printer = (string)element.Q("widget").GetValue();
                if ( string.IsNullOrEmpty(printer) )
                {
                    throw new AlertException("请选择打印机");
                }

                // Each queue needs its own printer; a printer used twice aborts with an alert.
                if ( map.ContainsKey(printer) )
                {
                    throw new AlertException("两个队列不能使用同一打印机");
                }

                map[printer] = 1;

                printers.Add(printer);
            }, "#queue_list > tr:not(.header)");

            // The action is the button id without its 4-character prefix, for example "btn_print"
            // gives "print".
            args.action = e.Attr("id").Substring(4);
            args.planId = planId;
            args.planName = planName;
            args.pickBillSize = pickBillSize;
            args.queues = queues;
            args.printers = printers;
            args.orderMask = orderMask;
            args.sendbill = Q("#temp_sendbill > widget").IntegerValue;
            args.logistics = Q("#temp_logistics > widget").IntegerValue;
            args.picklist = Q("#temp_picklist > widget").IntegerValue;

            if ( ((orderMask & 1) != 0 ) && ( args.sendbill == 0 ) )
            {
                Alert("请选择发货单模板");
                return;
            }

            if ( ((orderMask & 2) != 0 ) && (args.logistics == 0) )
            {
                Alert("请选择物流单模板");
                return;
            }

            if ( ((orderMask & 4) != 0 ) && ( args.picklist == 0) )
            {
                Alert("请选择分拣单模板");
                return;
            }

            Cfg[string.Format("print_queue_sendbill_{0}{1}", planId, suffix)] = args.sendbill;
            Cfg[string.Format("print_queue_logistics_{0}{1}", planId, suffix)] = args.logistics;
            Cfg[string.Format("print_queue_picklist_{0}{1}", planId, suffix)] = args.picklist;

            int i = 1;
            this.ForEach((element) =>
            {
                object printer = element.Q("widget").GetValue();
                Cfg[string.Format("print_queue_{0}_{1}{2}", planId, i, suffix)] = printer;

                i++;
            }, "#queue_list > tr:not(.header)");

            // The global entry is always cleared, so the saved plan lives only under the key that
            // matches this plan's logistics suffix.
            Cfg["print_plan_setting"] = null;
            Cfg["print_plan_setting" + suffix] = JSON.Stringify(args);

            EndDialog(1);
        }

        [Click(".btn_offset")]
        private void OnClickOffsetBtn(Element e)
        {
            int templateId = e.P(".with_label", 0).Q("widget").IntegerValue;
            if (templateId == 0)
            {
                Alert("请先选择模板");
                return;
            }

            this.DoModal<PrinterOffsetWindow, int>(null, templateId);
        }
    }

    /// <summary>
    /// Print plan result sent back to the caller and saved as JSON for silent reuse.
    /// </summary>
    internal class PrintPlanCfg
    {
        public string action;
        public int planId;
        public string planName;
        public int pickBillSize;
        public int logisticsId;
        public int ownerId;
        public List<List<int>> queues;
        public List<string> printers;
        public int orderMask;
        public int sendbill;
        public int logistics;
        public int picklist;

        public Dictionary<string, object> ToDictionary()
        {
            return new Dictionary<string, object>
            {
                { "planName", planName },
                { "pickBillSize", pickBillSize },
                { "queues", queues },
                { "printers", printers },
                { "orderMask", orderMask },
                { "sendbill", sendbill },
                { "logistics", logistics },
                { "picklist", picklist }
            };
        }
        /// <summary>
        /// Reads the keys written by ToDictionary; planId, action, logisticsId and ownerId are not
        /// included.
        /// </summary>
        public static PrintPlanCfg FromDictionary(Dictionary<string, object> dict)
        {
            PrintPlanCfg ret = new PrintPlanCfg
            {
                planName = (string)dict["planName"],
                pickBillSize = (int)dict["pickBillSize"],
            };

            ret.queues = new List<List<int>>();
            foreach (List<object> item in (List<object>)dict["queues"])
            {
                List<int> list = new List<int>();
                foreach (int order in item)
                {
                    list.Add(order);
                }
                ret.queues.Add(list);
            }

            ret.printers = new List<string>();
            foreach (string printer in (List<object>)dict["printers"])
            {
                ret.printers.Add(printer);
            }

            ret.orderMask = (int)dict["orderMask"];
            ret.sendbill = (int)dict["sendbill"];
            ret.logistics = (int)dict["logistics"];
            ret.picklist = (int)dict["picklist"];

            return ret;
        }
    }

    internal class PrintOrderCfg {
        public string action;
        public string printer;
        public int template;
        public int copies;

        public Dictionary<string, object> ToDictionary()
        {
            return new Dictionary<string, object>
            {
                { "printer", printer },
                { "template", template },
                { "copies", copies }
            };
        }

        public static PrintOrderCfg FromDictionary(Dictionary<string, object> dict)
        {
            PrintOrderCfg ret = new PrintOrderCfg
            {
                printer = (string)dict["printer"],
                template = (int)dict["template"],
                copies = (int)dict["copies"],
            };

            return ret;
        }
    }
}
