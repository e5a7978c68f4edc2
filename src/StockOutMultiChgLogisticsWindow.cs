/*
 * Shows a dialog, opened with a list of stock-out ids, for changing the carrier and tracking
 * numbers of shipped stock-out orders in bulk. OnLoad binds the order rows into #trade_list.
 * Choosing a carrier in the dropdown loads its bill type and logistics type into fields that the
 * fill and save handlers read, so a carrier must be chosen before either will run. With a nonzero
 * bill type, the fill button asks the server for a number for each order; with bill type zero, it
 * generates a sequence from a number typed into the table. Save repeats the row checks, submits id
 * and number pairs, and for the save-and-print button prints before closing.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using System.Linq;
using Htmlayout;
using System.Text.RegularExpressions;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// Window attributes give the HTML view, a title for bulk logistics change after shipping, and
    /// a 1000 by 700 size.
    /// </summary>
    [Window(
        Style = (Style)0x10010000
        , View = "stock_out/stockout_sales/stockout_multi_chg_logistics_after_consign.html",
        Title = "批量发货后物流修改"
        , Width = 1000,
        Height = 700)]
    class StockOutMultiChgLogisticsWindow : BaseWindow<List<long>>
    {
        /// <summary>
        /// Cache of loaded print templates keyed by template id and printer name, filled by
        /// GetDocByTemplate; it is created in OnLoad, so local printing relies on OnLoad having run
        /// first.
        /// </summary>
        Dictionary<string, object> templates;
        /// <summary>
        /// Carrier type and bill type of the selected carrier, copied from cfg_logistics_get in
        /// OnChangeLogisticsId; both stay 0 until a carrier is chosen.
        /// </summary>
        int logisticsType;
        int billType;
        /// <summary>
        /// Id of the chosen carrier; 0 means none, which makes fill and save stop with an alert and
        /// skips the confirm prompt on the first selection.
        /// </summary>
        int logisticsId;
        protected override void OnLoad()
        {
            templates = new Dictionary<string, object>();
            // DB.ImportArray turns the args id list into one value, passed as the parameter of the
            // named query that fills the order table.
            string ids = DB.ImportArray(args);
            Q("#trade_list").DbBind("stockout_order_chg_logistics_after_consing_query", ids);
        }

        /// <summary>
        /// Releases the template cache reference.
        /// </summary>
        private void UnLoad()
        {
            templates = null;
        }

        /// <summary>
        /// Fills tracking numbers. Every non-header row is checked first, and any failure aborts
        /// the whole fill with an error list; only when all rows pass does it either fetch numbers
        /// from the server or generate them locally.
        /// </summary>
        [Click("#btn_fill")]
        void onClickFill()
        {
            if (this.logisticsId == 0)
            {
                Alert("请选择正确的物流公司", false, "旺店通WMS");
                return;
            }

            bool isJXLogistics = UtilsFunction.isJXLogistics(billType, logisticsType);

            // Current session user id, compared with each row's checkouter_id so rows checked out
            // by someone else are rejected.
            int currentId = Session.UID();
            List<IDictionary<string,object>> errorList = new List<IDictionary<string,object>>();

            // ForEach visits the rows matched by the trailing selector, skipping the header; each
            // return below leaves only the current row's lambda, so a row gets at most one error,
            // from the first check it fails.
            Q("#trade_list").ForEach((element) =>
            {
                var recId = element.RecId();
                var stockoutNo = element.Field("stockout_no").StringValue;

                // Checks run in a fixed order: status must be 95, platform 22 needs bill type 5,
                // platform 25 needs bill type 9, the order must not be frozen, checkout rules must
                // hold, and the delivery type must match the carrier kind.
                if (element.GetData("status", 0) != 95)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","订单不是已发货状态，不可进行操作"}
                    });
                    return;
                }
                if (element.GetData("platform_id", 0) == 22 && billType != 5)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","唯品会JITX单据只能使用唯品会物流"}
                    });
                    return;
                }

                if (element.GetData("platform_id", 0) == 25 && billType != 9)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","天猫超市平台的单据只能使用菜鸟ASCP物流"}
                    });
                    return;
                }

                if (element.GetData("freeze_reason", 0) > 0)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","该订单已冻结"}
                    });
                    return;
                }
                // When the stockout_must_checkout setting is 1, an order nobody has checked out is
                // rejected; an order checked out by the current user passes both this and the next
                // check.
                if (element.GetData("checkouter_id", 0) == 0 && DB.Cfg.Get("stockout_must_checkout", 0) == 1)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","该出库单必须签出才能操作"}
                    });
                    return;
                }
                if (element.GetData("checkouter_id", 0) != 0 && currentId != element.GetData("checkouter_id", 0))
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","该出库单被他人签出"}
                    });
                    return;
                }
                // Delivery type 4 and the carrier kind from isJXLogistics must agree both ways:
                // type 4 rows need such a carrier, and such a carrier accepts only type 4 rows.
                bool isPreSaleDeliveryType = element.GetData("delivery_type", 0).ToInteger() == 4;
                if (isPreSaleDeliveryType && !isJXLogistics)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","预售订单-物流只能使用极效物流"}
                    });
                    return;
                }
                if (isJXLogistics && !isPreSaleDeliveryType)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","极效物流只能用于预售订单-物流"}
                    });
                    return;
                }
            }, " tr:not(.header)");

            // Any row error stops the fill before a single number is written.
            if (errorList.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "发货后修改物流失败列表",
                    Key = "stockout_id",
                    Head = new TupleList() { { "stockout_no", "出库单号" }, { "error", "错误原因" } },
                    Rows = errorList
                });
                return;
            }

            // A nonzero bill type means numbers come from the server: multi_get_waybill_batch gets
            // the carrier id and all dialog ids joined by commas, and each result row is matched
            // back to its table row through rec_id.
            if (this.billType != 0)
            {
                string ids = String.Join(",", args);
                var rows = DB.Rows("sys_ext_cmd", "logistics", "multi_get_waybill_batch", logisticsId, ids);
                foreach (var row in rows)
                {
                    long id = row["stockout_id"].ToLong();
                    // On success the msg column holds the new tracking number; on failure it holds
                    // the reason, collected together with that row's stock-out number.
                    if (row["success"].ToBool())
                    {
                        Q(String.Format("#trade_list > tr[rec_id={0}]",id)).Field("logistics_no").SetValue(row["msg"].ToString(),true);
                    }
                    else
                    {
                        string stockoutNo = Q(String.Format("#trade_list > tr[rec_id={0}]",id)).Field("stockout_no").StringValue;
                        errorList.Add(new Dictionary<string, object>()
                        {
                            {"stockout_id",id},
                            {"stockout_no",stockoutNo},
                            {"error",row["msg"].ToString()}
                        });
                    }
                }
                // Failures are shown after all results are applied, so rows that succeeded keep
                // their new numbers.
                if (errorList.Count > 0)
                {
                    ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "发货后修改物流失败列表",
                        Key = "stockout_id",
                        Head = new TupleList() { { "stockout_no", "出库单号" }, { "error", "错误原因" } },
                        Rows = errorList
                    });
                    return;
                }
            }
            else
            {

                // Local generation: the seed is the focused logistics cell, or the row above it
                // when the focused cell is empty; the seed is validated but not rewritten, and
                // generation fills the rows after it.
                var tr_list = Q("#trade_list");
                var td = tr_list.Q("td:current");
                if (td == null)
                {
                    Alert("请选择开始填写的位置", false, "旺店通WMS");
                    return;
                }

                var start_tr = td.P("tr");
                var logisticsNO = ((string)td.GetValue()).Trim();
                if (String.IsNullOrEmpty(logisticsNO))
                {
                    // Example: with the cursor in an empty cell on the third order row, the second
                    // row's number becomes the seed and the third row gets the first generated
                    // value.
                    start_tr = start_tr.Prev();
                    if (start_tr == null || start_tr.Test(".header"))
                    {
                        Alert("请填写第一个物流单号", false, "旺店通WMS");
                        return;
                    }

                    td = start_tr.Field("logistics_no");
                    logisticsNO = ((string)td.GetValue()).Trim();
                    if (String.IsNullOrEmpty(logisticsNO))
                    {
                        Alert("请填写第一个物流单号", false, "旺店通WMS");
                        return;
                    }
                }

                // A null pattern from LogisticsRegexp accepts any seed; only the seed is matched
                // here, while generated numbers are checked by GenLogisticsNO returning an empty
                // string.
                Regex regexp = UtilsFunction.LogisticsRegexp(this.logisticsId);
                if (regexp != null && !regexp.Match(logisticsNO).Success)
                {
                    Alert("物流单号格式不正确", false, "旺店通WMS");
                    return;
                }

                // start_idx is the child index of the row just after the seed row, the first one
                // to be written.
                int start_idx = start_tr.Index + 1;

                // A checked row is an inclusive end. Example: seed at index 2 and checked row at
                // index 5 give start 3 and stop 6, filling rows 3, 4 and 5; no checked row, or one
                // at or above the seed, fills to the last row.
                var stop_tr = tr_list.Q(":root > tr:checked");
                int stop_idx = 0;
                if (stop_tr != null)
                {
                    stop_idx = stop_tr.Index + 1;
                }
                if (stop_idx <= start_idx)
                {
                    stop_idx = tr_list.ChildrenCount;
                }

                int delta = 0;
                // An invalid step field is reset to 0 and the fill stops, so nothing is written
                // with a bad step.
                if (Q("#auto_inc_val[invalid]") != null)
                {
                    Alert("数量不合法，请重新输入！", false, "旺店通WMS");
                    Q("#auto_inc_val").SetValue(0, true);
                    return;
                }
                delta = Q("#auto_inc_val").GetValue().ToInteger();

                // The #rule value picks the generation scheme for GenLogisticsNO;
                // OnChangeLogisticsId sets it from the carrier's logistics type.
                int nType = Q("#rule").GetValue().ToInteger();
                for (; start_idx < stop_idx; start_idx++)
                {
                    start_tr = tr_list.Child(start_idx);
                    // Each number is derived from the previous generated one, not from the seed,
                    // so the step accumulates row by row; an empty result stops the loop and
                    // leaves rows already written in place.
                    logisticsNO = UtilsFunction.GenLogisticsNO(nType, logisticsNO, delta);
                    if (logisticsNO == string.Empty)
                    {
                        Alert("单号格式不正确", false, "旺店通WMS");
                        return;
                    }

                    td = start_tr.Field("logistics_no");
                    td.SetValue(logisticsNO, true);
                }

                //需要刷新一下显示
                tr_list.Update(true);
            }
        }

        /// <summary>
        /// Saves the new carrier and numbers. Both buttons share this handler and are told apart by
        /// their text; it re-runs the fill checks, adds a check that each row has a tracking
        /// number, and collects rec id and number pairs from rows that pass.
        /// </summary>
        [Click("#btn_save,#btn_save_print")]
        void OnClickSave(Element e)
        {
            int selectLogisticsId = Q("#logistics_select_list").IntegerValue;
            List<object> tradeList = new List<object>();
            if (logisticsId == 0)
            {
                Alert("未设置物流公司", false,"旺店通WMS");
                return;
            }
            bool isJXLogistics = UtilsFunction.isJXLogistics(billType, logisticsType);

            int currentId = Session.UID();
            List<IDictionary<string,object>> errorList = new List<IDictionary<string,object>>();

            Q("#trade_list").ForEach((element)=>
            {
                var recId = element.RecId();
                var stockoutNo = element.Field("stockout_no").StringValue;

                // Same checks in the same order as the fill handler, with the empty-number check
                // placed before the delivery-type checks.
                if (element.GetData("status", 0) != 95)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","订单不是已发货状态，不可进行操作"}
                    });
                    return;
                }
                if (element.GetData("platform_id", 0) == 22 && billType != 5)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","唯品会JITX单据只能使用唯品会物流"}
                    });
                    return;
                }

                if (element.GetData("platform_id", 0) == 25 && billType != 9)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","天猫超市平台的单据只能使用菜鸟ASCP物流"}
                    });
                    return;
                }

                if (element.GetData("freeze_reason", 0) > 0)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","该订单已冻结"}
                    });
                    return;
                }
                if (element.GetData("checkouter_id", 0) == 0 && DB.Cfg.Get("stockout_must_checkout", 0) == 1)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","该出库单必须签出才能操作"}
                    });
                    return;
                }
                if (element.GetData("checkouter_id", 0) != 0 && currentId != element.GetData("checkouter_id", 0))
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","该出库单被他人签出"}
                    });
                    return;
                }
                // Only save requires a tracking number, since fill is the step that supplies it.
                if (string.IsNullOrEmpty(element.Field("logistics_no").StringValue))
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","物流单号不能为空"}
                    });
                    return;
                }

                bool isPreSaleDeliveryType = element.GetData("delivery_type", 0).ToInteger() == 4;
                if (isPreSaleDeliveryType && !isJXLogistics)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","预售订单-物流只能使用极效物流"}
                    });
                    return;
                }
                if (isJXLogistics && !isPreSaleDeliveryType)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","极效物流只能用于预售订单-物流"}
                    });
                    return;
                }

                // A pair is added only after the row passes every check; any error makes the
                // method return before tradeList is submitted.
                tradeList.Add(new object[]{ element.RecId(), element.Field("logistics_no").StringValue});
            }, " tr:not(.header)");

            if (errorList.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "发货后修改物流失败列表",
                    Key = "stockout_id",
                    Head = new TupleList() { { "stockout_no", "出库单号" }, { "error", "错误原因" } },
                    Rows = errorList
                });
                return;
            }

            // Order matters: the pairs are staged through sys_import_tmp first, and
            // stockout_order_consign_chg_logistics is then run with only the carrier id, so the
            // pairs reach it solely through the earlier call.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(tradeList));
            DB.Exec("stockout_order_consign_chg_logistics",this.logisticsId);
            var text = e.Text;
            // Save-and-print is recognized by the button's visible text, so a changed label in the
            // view would skip printing.
            if (text == "保存并打印")
            {
                OnClickPrint();
            }

            // Result 1 is returned whether or not printing was chosen or succeeded; print errors
            // only raise an alert.
            EndDialog(1);
        }

        /// <summary>
        /// Applies a carrier choice: loads its bill and logistics types, then derives the number
        /// rule and which inputs stay editable.
        /// </summary>
        [SelectChanged("#logistics_select_list")]
        void OnChangeLogisticsId()
        {
            // Any change of carrier clears every tracking number. Declining the prompt keeps the
            // old carrier id, and the dropdown goes back to it.
            if (this.logisticsId != 0 && !this.Confirm("切换物流公司会清除物流单号,是否继续？", "旺店通WMS"))
            {
                Q("#logistics_select_list").SetValue(this.logisticsId);
                return;
            }
            S("#trade_list > tr > td[field='logistics_no']").SetValue((string)string.Empty);
            this.logisticsId = Q("#logistics_select_list").IntegerValue;
            // cfg_logistics_get supplies the two types that the fill, save and rule logic depend
            // on.
            Row info = DB.Row("cfg_logistics_get",this.logisticsId);
            this.billType = info["bill_type"].ToInteger();
            this.logisticsType = info["logistics_type"].ToInteger();
            int ruleTypeVal = 0;
            // Logistics types map to a rule value: 3, 45 and 55 share rule 2; 8, 19 and 38 use
            // their own value as the rule; all others use rule 1.
            switch (this.logisticsType)
            {
                case 3: 
                case 45: 
                case 55: 
                    ruleTypeVal = 2;
                    break;
                case 8:
                    ruleTypeVal = 8;
                    break;
                case 19:
                    ruleTypeVal = 19;
                    break;
                case 38:
                    ruleTypeVal = 38;
                    break;
                default:
                    ruleTypeVal = 1;
                    break;
            }
            // Server-issued numbers: the cells and rule selector are disabled, the rule becomes 0,
            // and the ebill attribute is set on the window.
            if (this.billType != 0)
            {
                S("#trade_list > tr > td[field='logistics_no']").SetState(ElementState.STATE_DISABLED);
                Q("#rule").SetState(ElementState.STATE_DISABLED);
                ruleTypeVal = 0;

                this.SetAttr("ebill",string.Empty);
            }
            else
            {
                S("#trade_list > tr > td[field='logistics_no']").SetState(0, ElementState.STATE_DISABLED);
                Q("#rule").SetState(0, ElementState.STATE_DISABLED);

                this.RemoveAttr("ebill");

                // ChildrenCount above 1 means at least one order row besides the header; focus
                // moves to the first row's number cell after a 10 ms timeout rather than at once.
                int rowCnt = Q("#trade_list").ChildrenCount;
                if (rowCnt > 1)
                {
                    var tr = Q("#trade_list").Child(1);
                    if (tr!= null)
                    {
                        var td = tr.Field("logistics_no");
                        Window.SetTimeout(()=>{
                            td.SetState(ElementState.STATE_FOCUS, 0, true);
                        }, 10);
                    }
                }
            }
            Q("#rule").SetValue(ruleTypeVal,true);
            // The step field is disabled for any rule other than 1, including 0 for server-issued
            // numbers.
            if (ruleTypeVal != 1)
            {
                Q("#auto_inc_val").SetState(ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// Prints carrier labels for all ids in args. Print flags are first set through
        /// stockout_order_print_set with mask 2 and three status fields at 0; the carrier then
        /// chooses cloud or local printing, and after printing the orders are marked by
        /// stockout_order_after_consign_printed.
        /// </summary>
        private void OnClickPrint()
        {
            DB.Exec("stockout_order_print_set",new Dictionary<string, object>()
            { 
                {"ids", DB.ImportArray(args)},
                {"mask", 2},
                {"sendbill_status", 0},
                {"logistics_status", 0},
                {"picklist_status", 0}
            });

            // The carrier is read from the dropdown again, and CloudPrint.IsCloudPrint picks the
            // branch from that id.
            int scanLogisticsIdVal = Q("#logistics_select_list").IntegerValue;
            if (CloudPrint.IsCloudPrint(scanLogisticsIdVal))
            {
                var cfg_resolve_printer = StockSalesPrintSettingWindow.Get(
                    this, CloudPrint.GetPrintTemplateType(scanLogisticsIdVal, false), scanLogisticsIdVal, true, true);
                // A null print setting ends printing without marking the orders.
                if (cfg_resolve_printer == null) return;
                try
                {
                    CloudPrintTemplate tplDoc =  CloudPrint.GetCloudPrintTemplate(cfg_resolve_printer.template, cfg_resolve_printer.printer);

                    List<PrintData> data = PrintDataUtils.GetSalesTradePrintData(args, tplDoc, new RefValue<int>(0), 2);

                    var printMethod = CloudPrint.GetPrintMethod(scanLogisticsIdVal);
                    // The carrier's print method selects the printer implementation from
                    // PrintFactory.
                    PrintFactory.getInstance(printMethod).Print(data, tplDoc, cfg_resolve_printer.printer, "物流单");

                    string tradeIdStr = DB.ImportArray(args);
                    DB.Exec("stockout_order_after_consign_printed",tradeIdStr);
                }
                catch (DbException exp)
                {

                    // Only DbException is caught; the orders are marked printed only when every
                    // earlier step in the try finished.
                    Alert(exp.ToString(), false, "旺店通WMS");
                }
            }
            else
            {
                // The local branch uses template type 2 and the cached template, printing every
                // order's pages inside one print job.
                var cfg_resolve_printer = StockSalesPrintSettingWindow.Get((Window)this, 2, scanLogisticsIdVal, true, true);
                if (cfg_resolve_printer == null) return;
                try
                {
                    PrintTemplate tplDoc = GetDocByTemplate(cfg_resolve_printer.template, cfg_resolve_printer.printer);
                    List<PrintData> data = PrintDataUtils.GetSalesTradePrintData(args, tplDoc, new RefValue<int>(0), 2);

                    var printer = tplDoc.Printer;
                    printer.StartJob("物流单");
                    for (int i = 0; i < data.Count; i++)
                    {
                        PrintData printData = data[i];
                        // Example: 3 orders and 2 copies print order 1 twice, then order 2 twice,
                        // then order 3 twice.
                        for (int j = 0; j < cfg_resolve_printer.copies; j++)
                        {
                            tplDoc.PrintPages(printData.Order, printData.Tables);
                        }
                    }
                    printer.EndJob();

                    string tradeIdStr = DB.ImportArray(args);
                    DB.Exec("stockout_order_after_consign_printed",tradeIdStr);
                }
                catch (DbException exp)
                {

                    Alert(exp.ToString(), false, "旺店通WMS");
                }
            }

        }

        /// <summary>
        /// Returns a template loaded once per template id and printer pair. Example: id 12 and
        /// printer "P1" give key "12__P1", and a second call with the same pair reuses the cached
        /// object instead of calling PrintTemplate.Load again.
        /// </summary>
        PrintTemplate GetDocByTemplate(int id, string printer)
        {
            string key = id + "__" + printer;
            if (templates.ContainsKey(id + "__" + printer))
            {
                return (PrintTemplate)templates[key];
            }
            templates[key] = PrintTemplate.Load(id, printer, false);
            return (PrintTemplate)templates[key];
        }
    }


}
