/*
 * Lists sales stockout orders from a paged database query, runs batch operations on the checked
 * rows (freezing, flags, logistics, picker, storage positions, checkout, consign, revert), and
 * prints send bills, logistics bills and picklists. Every print path follows the same steps.
 * GetSelectedOrders collects the checked rows. A settings or plan dialog picks the template and
 * printer. stockout_order_new_print_batch creates a batch on the server. AddPending queues
 * PendingData on a per-printer PrintContext, and RunPrintTask calls PullTask or PullMixedTask to
 * fetch one chunk of print data and submit it as a single device job. The printer watcher reports
 * back through OnPrinterStatus and SetPrinterStatus, which mark orders printed and call
 * RunPrintTask again for the next chunk. The printer, job and template maps belong to each window;
 * the shop, owner and warehouse caches are static and shared.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Service;
using RaldeRix.Model;
using Htmlayout;
using System.Collections;
using ZedGraph;
using RaldeRix.Control;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stock_sales_print.html", Title = "单据打印", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
    partial class StockSalesPrintWindow : BaseWindow<Dictionary<string, Object>>
    {
        /// <summary>
        /// One PrintContext per printer name that has received work. PrinterContext creates entries
        /// lazily and OnClearAllTask removes them. ContextFromUI looks a print_list row up here
        /// through its printer text, so rows and entries must use the same name.
        /// </summary>
        Dictionary<string, PrintContext> printersMap;
        /// <summary>
        /// Maps the job id returned by Printer.StartJob to its printer context, because status
        /// callbacks carry only the job id. RunPrintTask adds an entry. SetPrinterStatus removes it
        /// when the job finishes, is deleted, or no longer matches ctx.job.
        /// </summary>
        Dictionary<int, PrintContext> jobToPrinter;
        /// <summary>
        /// Loaded templates keyed by "templateId__printerName" in GetTemplateById. Each template's
        /// Tag also caches the column mask computed from it, so clearing this map through
        /// mnu_clear_template forces both the template and its mask to be rebuilt.
        /// </summary>
        Dictionary<string, PrintTemplate> templates;
        Element tradeList;
        ErrorListWindow errorWin;
        /// <summary>
        /// Static, so it is shared by every window instance. Keyed by owner_id text followed
        /// directly by shop_name. It is refilled whenever a key is missing, and ResetShopCache
        /// drops it.
        /// </summary>
        static Dictionary<string, IDictionary<string, Object>> shopCache;
        /// <summary>
        /// Static and filled on the first GetWarehouseDetail call. This class does not clear it, so
        /// warehouse changes appear only in a new process.
        /// </summary>
        static Dictionary<int, IDictionary<string, Object>> warehouseCache;
        /// <summary>
        /// Current goods filter. Its optional "specInfo" list holds entries with specId, num and
        /// specType. It is serialized to the hidden [qp=goods_info_value] field so OnSearch can
        /// rebuild it from there.
        /// </summary>
        Dictionary<string, Object> haveGoods;
        /// <summary>
        /// Sent to the print query as goods_relation and handed to TradeGoodsSelectWindow, which
        /// may return a new value in its args.
        /// </summary>
        int goodsRelation = 1;
        /// <summary>
        /// When true, RunPrintTask treats a job as finished as soon as it has been submitted,
        /// instead of waiting for the printer's completion status.
        /// </summary>
        bool disablePrintSplit;
        /// <summary>
        /// Orders per submitted job (PendingPars.printNum). It is copied into each PendingPars at
        /// queue time, so changing it later does not affect tasks already queued.
        /// </summary>
        int printOrdersPerDoc = 5;
        /// <summary>
        /// Orders whose print data is fetched in one query (PendingPars.cacheNum). PullTask then
        /// slices the fetched data into jobs of printOrdersPerDoc.
        /// </summary>
        int printCacheOrders = 50;
        /// <summary>
        /// When true, GetSelectedOrders compares a "logistics_type-bill_type" string instead of the
        /// logistics id. This lets rows with different companies but matching settings print
        /// together.
        /// </summary>
        bool allowSameLogisticsType;
        /// <summary>
        /// Sets up the window before the first search. The owner and warehouse arguments are
        /// written into the [qp] fields first because OnSearch reads those fields to build its
        /// query. After the search, the batch list and detail lists are bound.
        /// </summary>
        protected override void OnLoad()
        {
            printersMap = new Dictionary<string, PrintContext>();
            jobToPrinter = new Dictionary<int, PrintContext>();
            templates = new Dictionary<string, PrintTemplate>();

            haveGoods = new Dictionary<string, object>();
            // args is null when the window is opened without parameters; both checks guard against
            // that.
            if (args != null && args.ContainsKey("owner_id"))
            {
                Q("[qp='owner_id']").SetValue(args["owner_id"].ToString(), true);
            }
            if (args != null && args.ContainsKey("warehouse_id"))
            {
                Q("[qp='warehouse_id']").SetValue(args["warehouse_id"].ToString(), true);
            }
            //根据本地缓存设置打印项勾选情况
            Q("#mnu_setting").ForEach(element =>
            {
                // Each menu item's key attribute names a local config entry. A stored value sets
                // that item's state; items with no stored value keep their markup default.
                string key = element.Attr("key");
                object val = LDB.Cfg[key];
                if (val != null)
                {
                    element.SetValue(val.ToInteger(), true);
                }
            }, "li[key]");
            //是否允许打印物流类型不一致订单，多个物流公司(需求1233754)
            allowSameLogisticsType = DB.Cfg.Get("stock_print_allow_same_logistics_type", false);
            //读取批量打印方式（是否启用单据合并）
            string disablePrintSplitLdb = (string)LDB.Cfg["cfg_print_disable_split"];
            // Three cases decide the batch sizes. With no local choice, server config applies with
            // a floor of 5 per job and 10 per fetch. A local true gives 10000/10000 and disables
            // splitting. A local false gives the fixed defaults 5/50. OnPrintSettingChange applies
            // the same two local branches.
            if (disablePrintSplitLdb == null)
            {
                disablePrintSplit = false;
                printOrdersPerDoc = DB.Cfg.Get("print_orders_per_doc", 5);
                // Worked values: print_orders_per_doc 3 is raised to 5 with splitting kept. A
                // value of 8 stays 8 and turns disablePrintSplit on. Exactly 5 keeps splitting on.
                if (printOrdersPerDoc < 5)
                {
                    printOrdersPerDoc = 5;
                }
                else if (printOrdersPerDoc > 5) { 
                    disablePrintSplit = true;
                }
                // A print_cache_orders of 4 becomes 10, while 200 stays 200. This value is not
                // compared with printOrdersPerDoc, so a fetch can be smaller than a job.
                printCacheOrders = DB.Cfg.Get("print_cache_orders", 50);
                if (printCacheOrders < 10)
                {
                    printCacheOrders = 10;
                }
            }
            else if (disablePrintSplitLdb.ToBool())
            {
                printOrdersPerDoc = 10000;
                printCacheOrders = 10000;
                disablePrintSplit = true;
            }
            else
            {
                printOrdersPerDoc = 5;
                printCacheOrders = 50;
                disablePrintSplit = false;
            }

            // Cached before OnSearch because OnSearch binds through this field.
            tradeList = Q("#trade_list");

            OnSearch();

            // The goods, note and log tabs are attached to their queries here; OnBindTab later
            // binds them with row-specific parameters.
            Q("#batch_list").DbPageBind("stockout_print_batch_recent");
            Q("#goods_list").Xcall("attach", "stockout_order_detail_sales_get_by_stockoutid");
            Q("#note_list").Xcall("attach", "common_order_note_get");
            Q("#log_list").Xcall("attach", "sales_trade_log_get");
        }
        /// <summary>
        /// Closes any error window and drops the per-window maps. Queued or running print state is
        /// not kept beyond this point.
        /// </summary>
        protected override void OnUnload()
        {
            CloseErrorList();
            printersMap = null;
            jobToPrinter = null;
            templates = null;
            haveGoods = null;
        }
        /// <summary>
        /// Runs on the search button and on status changes. A batch number, picklist number or
        /// print time range other than the all-zero datetime string forces status to 0 before the
        /// parameters are read. The goods filter becomes constraint rows written to sys_import_tmp,
        /// and goods_filter bit 1 marks that it is active. The paged query then combines every [qp]
        /// field under .flat_bar with goods_filter, goods_relation and the server's
        /// same_goods_count.
        /// </summary>
        [Click("#btn_search"), SelectChanged("[qp=status]")]
        private void OnSearch()
        {
            if (!string.IsNullOrEmpty(Q("[qp=batch_no]").StringValue) || !string.IsNullOrEmpty(Q("[qp=picklist_no]").StringValue) || Q("[qp=print_from]").StringValue != "0000-00-00 00:00:00" || Q("[qp=print_to]").StringValue != "0000-00-00 00:00:00")

            {
                // Must happen before ToQueryParam below so the collected status is 0.
                Q("[qp=status]").SetValue(0, true);
            }
            // Filled from haveGoods and written to sys_import_tmp as a JSON array just before the
            // query, including an empty array when no goods filter is set.
            List<object> constraints = new List<object>();

            int goods_filter = 0;
            //商品信息过滤
            if (Q("#txt_goodsinfo").GetText().ToBool())
            {
                string goods_info_value = Q("[qp=goods_info_value]").GetValue().ToString();
                if (goods_info_value.ToBool())
                {
                    // The hidden field is the source of truth when it has content. Otherwise the
                    // haveGoods left by the last selection dialog is used.
                    haveGoods = (Dictionary<string, object>)fastJSON.JSON.Parse(goods_info_value);
                }
                // A filter text with no specInfo still sets goods_filter to 1 but adds no
                // constraints.
                if (haveGoods.ContainsKey("specInfo"))
                {
                    var arr = (List<Object>)haveGoods["specInfo"];
                    for (int i = 0; i < arr.Count; i++)
                    {
                        var f = (Dictionary<string, object>)arr[i];                       
                        // Example: an entry {specId:12, num:2, specType:1} becomes object[]{12,
                        // ToQueryParam of {goods_count:2, goods_type:1}, 1}.
                        constraints.Add(new object[] { f["specId"], ToQueryParam(new Dictionary<string, object>() { { "goods_count", f["num"] }, { "goods_type", f["specType"] } }), 1 });
                    }
                }
                goods_filter |= 1;
            }
           
            //高级搜索条件
            DB.Exec("sys_import_tmp", JSON.Stringify(constraints));
           

            int same_goods_count = DB.Cfg.Get("same_goods_count", 1);

            // ToQueryParam with a selector gathers every [qp] element under .flat_bar and merges
            // in the three extra values.
            string qp = ToQueryParam(".flat_bar", new Dictionary<string, object>

            {

                { "goods_filter", goods_filter }, { "goods_relation", goodsRelation },

                { "same_goods_count", same_goods_count }

            }, "[qp]");


            // Other handlers pass this same query name when rebinding single rows, so row bindings
            // stay compatible with this list.
            tradeList.DbPageBind("stockout_order_sales_print_query", qp);
        }

        /// <summary>
        /// Clicking the clear icon of the goods box empties both the visible text and the hidden
        /// JSON. OnSearch then skips the goods filter because the text is empty.
        /// </summary>
        [Event(Code = 1, Cmd = 0x8003, Target = "#txt_goodsinfo")]
        private void OnMouseClearGoodsInfo(Element e, MouseArguments evt)
        {
            if (evt.IsOnIcon)
            {
                Q("#txt_goodsinfo").SetValue(string.Empty, true);
                Q("[qp=goods_info_value]").SetValue(string.Empty, true);
            }
        }

        [Click("#btn_select_goods")]
        private void OnClickSelectGoods()
        {
            // An empty text box means the filter was cleared, so the dialog starts from an empty
            // selection instead of the stale haveGoods.
            if (!Q("#txt_goodsinfo").GetText().ToBool())
            {
                haveGoods = new Dictionary<string, object>();
                Q("[qp=goods_info_value]").SetValue(string.Empty, true);
            }
            var args = new Dictionary<string, object>();
            args["haveGoods"] = haveGoods;
            args["goodsRelation"] = goodsRelation;
            // A return of 1 means the dialog accepted. It writes "specInfo" and possibly
            // "goodsRelation" back into args.
            if (DoModal<TradeGoodsSelectWindow, Dictionary<string, object>>(null, args) == 1)
            {
                var arr = (List<Object>)args["specInfo"];
                if (arr.Count > 0)
                {
                    // Example: three chosen specs show "货品种类:3", and the JSON copy lets OnSearch
                    // rebuild haveGoods.
                    haveGoods["specInfo"] = arr;
                    //显示商品种类
                    string done = "货品种类:" + arr.Count;
                    Q("#txt_goodsinfo").SetValue(done, true);

                    string backup = fastJSON.JSON.ToJSON(haveGoods);
                    Q("[qp=goods_info_value]").SetValue(backup, true);
                }
                else
                {
                    // Accepting with no goods clears both fields, so OnSearch drops the filter.
                    Q("#txt_goodsinfo").SetValue(string.Empty, true);
                    Q("[qp=goods_info_value]").SetValue(string.Empty, true);
                }
                if (args.ContainsKey("goodsRelation"))
                {
                    goodsRelation = args["goodsRelation"].ToInteger();
                }
            }
        }

        /// <summary>
        /// Persists each menu item's checked state locally under its key, and OnLoad restores it.
        /// Changing cfg_print_disable_split applies the new sizes at once, but only to tasks queued
        /// afterwards, because AddPending stores sizes per task.
        /// </summary>
        [ButtonStateChanged("#mnu_setting > li[key]")]
        private void OnPrintSettingChange(Element e)
        {
            string key = e.Attr("key");
            bool val = (bool)e.GetValue();
            LDB.Cfg[key] = val;

            //批量打印方式修改
            if (key == "cfg_print_disable_split")
            {
                if (val)
                {
                    printOrdersPerDoc = 10000;
                    printCacheOrders = 10000;
                    disablePrintSplit = true;
                }
                else
                {
                    printOrdersPerDoc = 5;
                    printCacheOrders = 50;
                    disablePrintSplit = false;
                }
            }
        }

        /// <summary>
        /// Blocks closing while any printer row has a running job or queued tasks. Rows whose
        /// printer name is not in printersMap are skipped.
        /// </summary>
        protected override bool OnWindowClosing()
        {
            //检查是否正在打印
            foreach (Element i in Q("#print_list").Rows())
            {
                PrintContext ctx = ContextFromUI(i);
                if (ctx == null)
                {
                    continue;
                }
                if (ctx.job != null || ctx.pending.Count > 0)
                {
                    Alert("请先结束打印任务", false);
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Ends the error window for good. HideErrorList below keeps it alive but hidden.
        /// </summary>
        void CloseErrorList()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
                errorWin = null;
            }
        }

        void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }

        /// <summary>
        /// Fills the middle detail bar from the row, then rebinds the bottom tabs. OnBindTab
        /// receives src_order_id as the trade id, the warehouse id and the row id as the stockout
        /// id. tr is null when called from OnSwitchBottomTabs; RefreshTradeInfo then falls back to
        /// the checked row.
        /// </summary>
        [ClickTR("#trade_list>tr:not(.header)")]
        void OnClickTradeList(Element tr)
        {
            tr = RefreshTradeInfo(tr);
            if (tr == null)
            {
                return;
            }
            int noteCount = tr.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);

            BindTab("#bottom_tabs", OnBindTab, tr.GetData("src_order_id", 0L), tr.GetData("warehouse_id", 0), tr.RecId());
        }

        /// <summary>
        /// One handler serves both menu items. Freezing needs a reason from ReasonSelectWindow
        /// (type 100), whose "id" is sent to the server. Unfreezing asks for confirmation and sends
        /// reason 0.
        /// </summary>
        [Command("#mnu_freeze,#mnu_unfreeze")]
        void OnFreezeStockoutOrder(Element e)
        {
            bool freeze = e.Attr("id") == "mnu_freeze";
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            int reasonId = 0;
            if (freeze)
            {
                var args = new Dictionary<string, object>() { { "title", "冻结原因" }, { "type", 100 } };
                if (DoModal<ReasonSelectWindow, Dictionary<string, object>>(null, args) != IDOK)
                {
                    return;
                }
                reasonId = (int)args["id"];
            }
            else
            {
                if (!Confirm("确定解冻订单吗？"))
                {
                    return;
                }
            }
            string ids = DB.ImportArray(selectedTrades);
            DB.Exec("stockout_order_other_freeze", freeze ? reasonId : 0, ids);
            // Rows are rebound before the message so the list already shows the new state.
            RefreshSelectedTrades();
            if (freeze)
            {
                Alert("冻结成功", false);
            }
            else
            {
                Alert("解冻成功", false);
            }
        }

        /// <summary>
        /// The server returns one row per order it could not unblock; those rows are shown after
        /// the list is refreshed.
        /// </summary>
        [Command("#mnu_unblock")]
        void OnUnblockStockoutOrder(Element e)
        {
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (!Confirm("确定取消拦截？"))
            {
                return;
            }
            string ids = DB.ImportArray(selectedTrades);
            RowSet errorList = DB.Rows("stockout_order_unblock", ids);
            RefreshSelectedTrades();
            if (errorList != null && errorList.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams() { Title = "问题出库单列表", Key = "rec_id", Head = new TupleList() { { "stockout_no", "出库单编号" }, { "error", "错误原因" } }, Rows = errorList });
            }
        }

        /// <summary>
        /// The forced variant first checks a password against the server config
        /// stockout_force_checkout_pwd. A wrong password returns, and cancelling the dialog sets
        /// cancel so nothing runs. BatchProcess then calls stockout_order_checkout with 1 for
        /// forced and 0 for normal.
        /// </summary>
        [Command("#mnu_checkout,#mnu_force_checkout")]
        void OnChgStockoutCheckOut(Element e)
        {
            bool cancel = false, force = e.Attr("id") == "mnu_force_checkout";
            var args = new Dictionary<string, object>() { { "title", "强制签出密码:" }, { "password1", true } };
            if (force)
            {
                if (DoModal<TextInputWindow, Dictionary<string, object>>(null, args) == IDOK)
                {
                    string password = (string)args["body"];
                    string real = DB.Cfg.Get("stockout_force_checkout_pwd", string.Empty);
                    if (password != real)
                    {
                        Alert("强制签出密码错误", false);
                        return;
                    }
                }
                else
                {
                    cancel = true;
                }
            }
            if (!cancel)
            {
                BatchProcess("stockout_order_checkout", "确定签出订单吗？", "订单签出失败原因", force ? 1 : 0);
            }
        }

        [Command("#mnu_checkin")]
        void OnChgStockoutCheckIn(Element e)
        {
            BatchProcess("stockout_order_checkin", "确定签入订单吗？", "订单签入失败原因", 0);
        }

        /// <summary>
        /// Replaces the cache, so the next print loads each template again and recomputes its Tag
        /// mask.
        /// </summary>
        [Command("#mnu_clear_template")]
        void OnClearTemplateCache()
        {
            templates = new Dictionary<string, PrintTemplate>();
        }

        /// <summary>
        /// Rebinds the list to orders sharing the selected row's goods_hash, then scrolls to and
        /// checks the row with the same stockout_no. It needs the same-goods search option checked
        /// and a non-empty goods_hash on the row.
        /// </summary>
        [Command("#mnu_query_cur_group_count")]
        void OnQuerySameGoods()
        {
            Element tr = tradeList.SelectedRow();
            if (tr == null)
            {
                Alert("请选择出库单！", false);
                return;
            }
            object same_goods_group_flag = Q("#same_goods_group_flag").GetValue();
            if (same_goods_group_flag == null)
            {
                //"相同货品"搜索条件没有勾选的情况下不支持点击
                Alert("此功能需要勾选\"相同货品\"的搜索条件", false);
                return;
            }
            string goodsHash = tr.GetData("goods_hash", string.Empty);
            if (!goodsHash.ToBool())
            {
                Alert("老订单或订单货品种类过多不支持相同货品订单查询", false);
                return;
            }
            object stockoutNo = tr.Field("stockout_no").GetValue();
            // The [qp] fields are collected again and goods_hash is added, so the other filters
            // still apply.
            string qp = ToQueryParam(".flat_bar", new Dictionary<string, object>()
            {
                { "goods_hash", goodsHash }
            }, "[qp]");
            tradeList.DbPageBind("stockout_order_sales_print_query", qp);
            //重新定位
            foreach (Element i in tradeList.Rows())
            {
                // object.Equals compares the boxed field values, and the loop stops at the first
                // match.
                if (object.Equals(i.Field("stockout_no").GetValue(), stockoutNo))
                {
                    i.ScrollToView();
                    i.SetState(ElementState.STATE_CHECKED);
                    break;
                }
            }
        }

        /// <summary>
        /// Rebinds the list to every order of the checked row's batch with status 0. Only these two
        /// parameters are passed, unlike OnSearch, which reads the [qp] fields. The previously
        /// checked row is then found by stockout_no and selected again.
        /// </summary>
        [Command("#mnu_query_cur_batch")]
        void OnQueryCurBatcho()
        {
            Element tr = tradeList.Q("tr:checked");
            if (tr == null)
            {
                Alert("请选择出库单", false);
                return;
            }
            string batchNo = tr.Field("batch_no").StringValue;
            if (string.IsNullOrEmpty(batchNo))
            {
                Alert("该出库单没设置批次", false);
                return;
            }
            string soNo = tr.Field("stockout_no").StringValue;

            string qp = ToQueryParam(new Dictionary<string, object>()
            {
                { "batch_no", batchNo }, { "status", 0 }
            });
            tradeList.DbPageBind("stockout_order_sales_print_query", qp);
            //重新定位
            foreach (Element i in tradeList.Rows())
            {
                if (i.Field("stockout_no").StringValue.Equals(soNo))
                {
                    i.ScrollToView();
                    i.SetState(ElementState.STATE_CHECKED);
                    break;
                }
            }
        }

        /// <summary>
        /// Merges a consign result into the list. rows holds the orders that failed and ids the
        /// orders that were submitted. Submitted rows that did not fail are destroyed, and the
        /// failures are shown with a force button. This relies on the failure rows coming back in
        /// the same order as ids. Returns false when everything succeeded, which also hides the
        /// error window.
        /// </summary>
        private bool ShowConsignErrorList(RowSet rows, List<long> ids)
        {
            if (rows.Count == 0)
            {
                // With no failures, every checked visible row is removed at once.
                S("#trade_list >tr:checked:not([hidden])").Destroy();
                HideErrorList();
                return false;
            }
            List<Row> list = rows.ToList();
            //移除已处理
            for (int i = 0, j = 0; i < ids.Count; i++)
            {
                long id = ids[i];
                if (j == list.Count && ids.Count > i)
                {
                    tradeList.Q(string.Format("tr[rec_id={0}]", id)).Destroy();
                    continue;
                }
                if (id != (long)list[j]["rec_id"])
                {
                    tradeList.Q(string.Format("tr[rec_id={0}]", id)).Destroy();
                    continue;
                }
                ++j;
            }

            if (list.Count > 0)
            {
                TupleList buttons = new TupleList()
                {
                    { "btn_force_check", "强制出库" }
                };
                // The click callback receives the error window itself, which
                // ConsignErrorListCallback reads the selection from.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "直接出库失败列表",
                    Key = "rec_id",
                    Head = new TupleList() { { "stockout_no", "出库单" }, { "error", "错误原因" } },
                    Rows = list,
                    Buttons = buttons,
                    Click = new Action<Window, string>(ConsignErrorListCallback),
                    Params = new object[] { this }
                });
            }
            return true;
        }

        /// <summary>
        /// Force-consigns the rows checked in the error window after checking a password against
        /// stockout_force_consign_pwd. The new failures go back through ShowConsignErrorList with
        /// the same selected ids, so rows that now pass are removed and a new list shows the rest.
        /// </summary>
        private void ConsignErrorListCallback(Window self, string btnId)
        {
            switch (btnId)
            {
                case "btn_force_check":
                    List<long> selectedLogs = self.Q("#error_list").SelectedRowsId(true);
                    if (selectedLogs.Count == 0)
                    {
                        Alert("选择订单", false);
                        return;
                    }
                    var args = new Dictionary<string, object>() { { "title", "请输入强制发货的密码：" }, { "password1", true } };
                    if (DoModal<TextInputWindow, Dictionary<string, object>>(self, null, args) == IDOK)
                    {
                        string password = (string)args["body"];
                        string real = DB.Cfg.Get("stockout_force_consign_pwd", string.Empty);
                        if (password != real)
                        {
                            self.Alert("强制发货密码错误", false);
                            return;
                        }
                        string ids = DB.ImportArray(selectedLogs);
                        RowSet errorList = DB.Rows("stockout_sales_consign", ids, 1, 1);

                        ShowConsignErrorList(errorList, selectedLogs);
                    }
                    break;
            }
        }

        /// <summary>
        /// Collects the ids of checked visible rows, joins them with commas, and passes them to the
        /// server command sys_ext_cmd with "logistics" and "deal_master". A failure list or a
        /// success message follows, and the search is re-run either way so the rows show new
        /// tracking data.
        /// </summary>
        [Command("#mnu_get_sf_postid")]
        void OnCommandGetSfPostid()
        {
            List<object> stockoutIds = new List<object>();
            Element eTradeList = Q("#trade_list");
            eTradeList.ForEach(element =>
            {
                stockoutIds.Add(element.RecId());
            }, ":root > tr:checked:not([hidden])");
            if (stockoutIds.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            string stockoutIdsStr = string.Join(",", stockoutIds);
            RowSet errorList = DB.Rows("sys_ext_cmd", "logistics", "deal_master", stockoutIdsStr);
            //错误信息列表
            if (errorList.Count > 0)
            {

                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "获取顺丰子母单号失败",
                    Head = new TupleList() { { "stockout_no", "出库单号" }, { "error_msg", "错误原因" } },
                    Rows = errorList
                });
            }
            else
            {
                Alert("操作成功", false);
            }
            OnSearch();
        }

        /// <summary>
        /// Revert counterpart of ShowConsignErrorList, with the same ordered two-pointer merge.
        /// With no failures, each submitted id's row is removed by id rather than by checked state.
        /// The force button's lambda captures reasonId, logisticsStatus and sendBillStatus so a
        /// forced retry repeats the same parameters.
        /// </summary>
        private bool ShowErrorList3(RowSet rows, List<long> ids, int reasonId, int logisticsStatus, int sendBillStatus)
        {
            if (rows.Count == 0)
            {
                foreach (long id in ids)
                {
                    Q(string.Format("#trade_list > tr[rec_id={0}]", id)).Destroy();
                }
                HideErrorList();
                return false;
            }
            List<Row> list = rows.ToList();
            //移除已处理
            for (int i = 0, j = 0; i < ids.Count; i++)
            {
                long id = ids[i];
                if (j == list.Count && ids.Count > i)
                {
                    tradeList.Q(string.Format("tr[rec_id={0}]", id)).Destroy();
                    continue;
                }
                if (ids[i] != (long)list[j]["rec_id"])
                {
                    tradeList.Q(string.Format("tr[rec_id={0}]", id)).Destroy();
                    continue;
                }
                ++j;
            }

            if (rows.Count > 0)
            {
                // This button entry carries a third element in addition to id and label.
                TupleList buttons = new TupleList()
                {
                    { "btn_force_revert", "强制驳回", "stock_sales_print_force_revert" }
                };
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "出库单驳回失败列表",
                    Key = "rec_id",
                    Head = new TupleList() { { "stockout_no", "出库单" }, { "error", "错误原因" } },
                    Rows = list,
                    Buttons = buttons,
                    Click = new Action<string>(btn => ErrorListHandle3(btn, reasonId, logisticsStatus, sendBillStatus))
                });
            }
            return true;
        }

        /// <summary>
        /// Forced revert of the orders checked in errorWin: the same call with a final 1. The
        /// result is merged again through ShowErrorList3 so the list and error window stay in step.
        /// The selection is read from the errorWin field, which ShowErrorList3 has just assigned.
        /// </summary>
        private void ErrorListHandle3(string btnId, int reasonId, int logisticsStatus, int sendBillStatus)
        {
            switch (btnId)
            {
                case "btn_force_revert":
                    List<long> selectedLogs = errorWin.Q("#error_list").SelectedRowsId(true);
                    if (selectedLogs.Count == 0)
                    {
                        Alert("选择订单", false);
                        return;
                    }
                    string ids = DB.ImportArray(selectedLogs);
                    RowSet errorList = DB.Rows("stockout_order_revert_check", ids, reasonId, logisticsStatus, sendBillStatus, 1);

                    ShowErrorList3(errorList, selectedLogs, reasonId, logisticsStatus, sendBillStatus);
                    break;
            }
        }

        /// <summary>
        /// Reloads one stockout from the server and rebinds its row in place, using stockout_id as
        /// the key and the list's query name for the column layout.
        /// </summary>
        void RefreshStockoutOrder(long stockoutId)
        {
            Row newRow = DB.Row("stockout_order_sales_get", stockoutId);

            Element row = Q(string.Format("#trade_list > tr[rec_id={0}]", stockoutId));
            row.Bind(newRow, "stockout_id", "stockout_order_sales_print_query");
        }

        /// <summary>
        /// Rebinds the checked rows of the trade list through stockout_order_sales_cur_select. Most
        /// batch commands call this after their server call so the rows show the new status.
        /// </summary>
        void RefreshSelectedTrades(bool force = true)
        {
            RebindSelected("#trade_list", "stockout_order_sales_cur_select", "stockout_id", "stockout_order_sales_print_query", force);
        }

        /// <summary>
        /// Opens the flag editor (argument 9), then refreshes both flag pickers so new or renamed
        /// flags appear.
        /// </summary>
        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            DoModal<FlagWindow, int>(null, 9);
            Q("#stockout_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh",-2);
        }

        /// <summary>
        /// Reached from the flag dropdown (a select) and from menu items (li). For the dropdown, an
        /// option marked "unuse" resets the selection to 0 and changes nothing. The flag id comes
        /// from the li's value attribute or from the select's value.
        /// </summary>
        [SelectChanged("#stockout_flag"), Command("#mnu_chg_flag > li")]
        private void OnChgStockoutFlag(Element e)
        {
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                Q("#stockout_flag").SetValue(0, true);
                return;
            }
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (!Confirm("确定修改出库单标记吗？"))
            {
                return;
            }
            object flagId = e.TagName=="li"?e.AttrInt("value"):e.GetValue();
            string ids = DB.ImportArray(selectedTrades);
            DB.Exec("stockout_order_chg_flag", ids, flagId);
            RefreshSelectedTrades();
        }
        /// <summary>
        /// Changes the logistics company of the checked orders. A value of 0 is rejected. The last
        /// argument 0 is the normal mode; the forced menu below sends 1 to the same procedure.
        /// </summary>
        [Command("#mnu_chg_logistics li")]
        private void OnChgStockoutLogistics(Element e)
        {
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (!Confirm("确定修改出库单物流吗？"))
            {
                return;
            }
            int logisticsId = e.TagName == "li" ? e.AttrInt("value") : (int)e.GetValue();
            if (logisticsId == 0)
            {
                Alert("请选择正确的物流公司", false);
                return;
            }
            string ids = DB.ImportArray(selectedTrades);
            RowSet errorList = DB.Rows("stockout_order_chg_logistics", logisticsId, ids, 0);
            // The failure list is shown before the rows are refreshed, and the rows are refreshed
            // whether or not there were failures.
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "修改物流失败列表",
                    Key = "rec_id",
                    Head = new TupleList() { { "stockout_no", "出库单" }, { "error", "错误原因" } },
                    Rows = errorList
                });
            }
            RefreshSelectedTrades();
        }
        /// <summary>
        /// Calls stockout_order_return_logistics for the checked orders; failures are listed by
        /// stockout_no.
        /// </summary>
        [Command("#mnu_return_logistics")]
        private void OnReturnLogistics()
        {
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (!Confirm("确定预回传该出库单？"))
            {
                return;
            }
            string ids = DB.ImportArray(selectedTrades);
            //交易单预回传
            RowSet errorList = DB.Rows("stockout_order_return_logistics", ids);
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "预回传物流失败列表",
                    Key = "rec_id",
                    Head = new TupleList() { { "stockout_no", "出库单" }, { "error", "错误原因" } },
                    Rows = errorList
                });
            }
            RefreshSelectedTrades();
        }

        //允许修改订单物流公司(面单类型不一致)
        [Command("#mnu_chg_logistics_force li")]
        private void OnChgStockoutLogisticsForce(Element e)
        {
            // Same flow as OnChgStockoutLogistics except the final argument is 1.
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (!Confirm("确定修改出库单物流吗？"))
            {
                return;
            }
            int logisticsId = e.TagName == "li" ? e.AttrInt("value") : (int)e.GetValue();
            if (logisticsId == 0)
            {
                Alert("请选择正确的物流公司", false);
                return;
            }
            string ids = DB.ImportArray(selectedTrades);
            RowSet errorList = DB.Rows("stockout_order_chg_logistics", logisticsId, ids, 1);
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "修改物流失败列表",
                    Key = "rec_id",
                    Head = new TupleList() { { "stockout_no", "出库单" }, { "error", "错误原因" } },
                    Rows = errorList
                });
            }
            RefreshSelectedTrades();
        }
        /// <summary>
        /// Assigns the picker chosen from the menu. A worker id of 0 is rejected before
        /// confirmation takes effect on the server.
        /// </summary>
        [Command("#mnu_add_picker li")]
        private void OnAddPicker(Element e)
        {
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (!Confirm("确定设置拣货员吗？"))
            {
                return;
            }
            int workerId = e.TagName == "li" ? e.AttrInt("value") : (int)e.GetValue();
            if (workerId == 0)
            {
                Alert("请选择正确的拣货员", false);
                return;
            }
            string ids = DB.ImportArray(selectedTrades);
            DB.Exec("stockout_order_add_picker", ids, workerId);
            RefreshSelectedTrades();
        }
        /// <summary>
        /// Shared confirm-and-run path for the simple batch commands. chgid -1 calls the procedure
        /// with the ids only; any other value is passed as a second argument (checkout sends 0 or
        /// 1). Rows are refreshed before failures are shown, and failures are keyed by rec_id.
        /// </summary>
        void BatchProcess(string sql, string tip, String error, long chgid)
        {
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (!Confirm(tip))
            {
                return;
            }
            string ids = DB.ImportArray(selectedTrades);
            RowSet errorList;
            if (chgid == -1)
            {
                errorList = DB.Rows(sql, ids);
            }
            else
            {
                errorList = DB.Rows(sql, ids, chgid);
            }
            RefreshSelectedTrades();
            //错误信息列表
            if (errorList.Count > 0)
            {

                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = error,
                    Key = "rec_id",
                    Head = new TupleList() { { "stockout_no", "出库单号" }, { "error", "错误原因" } },
                    Rows = errorList
                });
            }
        }
        /// <summary>
        /// Same reload-and-rebind as RefreshStockoutOrder, but for a row element the caller already
        /// holds.
        /// </summary>
        void ReloadTrade(Element tr, long stockoutId)
        {
            Row firstRow = DB.Row("stockout_order_sales_get", stockoutId);

            tr.Bind(firstRow, "stockout_id", "stockout_order_sales_print_query");
        }
        /// <summary>
        /// Copies the row's input fields, excluding not_update and not_insert fields, into the
        /// middle bar. The address is shown as "area address". The row's trade_id is stored on
        /// #remark for OnModifyPrintRemark, and with no row it is set to 0 so that handler refuses.
        /// Returns the row used, or null.
        /// </summary>
        Element RefreshTradeInfo(Element tr = null)
        {
            if (tr == null)
            {
                tr = Q("#trade_list > tr:checked:not([hidden])");
            }
            if (tr == null)
            {
                Q("#remark").SetData("trade_id", 0);
                return null;
            }
            long tradeId = tr.GetData("trade_id", 0L);
            Dictionary<string, object> info = tr.Inputs("[field]:not([not_update]):not([not_insert])");
            info["receiver_address"] = info["receiver_area"] + " " + info["receiver_address"];
            Q("#mid_bar").Bind(info);
            Q("#buyer_message").SetValue(info["buyer_message"], true);
            Q("#cs_remark").SetValue(info["cs_remark"], true);
            Q("#print_remark").SetValue(info["print_remark"], true);
            Q("#remark").SetData("trade_id", tradeId);
            int noteCount = tr.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);
            int flag = tr.GetData("flag_id", 0);
            Q("#stockout_flag").SetValue(flag, true);
            return tr;
        }
        /// <summary>
        /// Expanding the tabs rebinds them for the currently checked row.
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            OnClickTradeList(null);
        }
        /// <summary>
        /// Binds the expanded tab only. tradeId here is the row's src_order_id, which is why
        /// trade_detail looks the row up by data-src_order_id. The goods and position tabs are
        /// keyed by stockout id; the note and log tabs by trade id.
        /// </summary>
        void OnBindTab(string name, Element el, long tradeId, int warehouseId, long stockoutId)
        {
            switch (name)
            {
                case "goods_list":
                    el.Q("#goods_list").DbBind("stockout_order_detail_sales_get_by_stockoutid", stockoutId);
                    break;
                case "trade_detail":
                    Element selectedTr = tradeList.Q(string.Format(":root > tr[data-src_order_id={0}]", tradeId));
                    if (selectedTr == null) { return; }
                    Dictionary<string, object> info = selectedTr.Inputs("[field]:not([not_update]):not([not_insert])");
                    el.Bind(info);
                    break;
                case "stockout_order_detail_position":
                    el.Q("#stockout_order_detail_position_list").DbBind("stockout_order_detail_position_get", new object[] { stockoutId });
                    break;
                case "note_list":
                    el.Q("#note_list").DbBind("common_order_note_get", new object[] { 1, 0, tradeId });
                    break;
                case "trade_log":
                    el.Q("#log_list").DbBind("sales_trade_log_get", new object[] { 0, tradeId });
                    break;
            }
        }
        /// <summary>
        /// Forces the next GetShopDetail call to reload every shop.
        /// </summary>
        public static void ResetShopCache()
        {
            shopCache = null;
        }
        /// <summary>
        /// Reloads the whole shop list whenever the cache is empty or lacks the key, so a newly
        /// added shop is found after one reload. A key still missing after the reload returns null,
        /// and each later lookup of it reloads again. Example key: owner 3 with shop "A" gives
        /// "3A".
        /// </summary>
        public static IDictionary<string, Object> GetShopDetail(string shopStr)
        {
            if (shopCache == null || shopCache.Count == 0 || !shopCache.ContainsKey(shopStr))
            {
                RowSet rows = DB.Rows("sys_shop_all");
                shopCache = new Dictionary<string, IDictionary<string, Object>>();
                foreach (Row i in rows)
                {
                    Dictionary<string, Object> ent = i.ToDictionary();
                    string shop = i["owner_id"].ToString() + i["shop_name"].ToString();
                    shopCache[shop] = ent;
                }
            }
            if (!shopCache.ContainsKey(shopStr))
            {
                return null;
            }
            return shopCache[shopStr];
        }
        /// <summary>
        /// Static owner cache keyed by owner_id, filled on the first GetOwnerDetail call.
        /// </summary>
        static Dictionary<int, IDictionary<string, Object>> ownerCache = null;
        /// <summary>
        /// Loads every owner once and then answers from the dictionary with one entry per owner_id.
        /// </summary>
        public static IDictionary<string, Object> GetOwnerDetail(int id)
        {
            if (ownerCache == null)
            {
                RowSet rows = DB.Rows("sys_goods_owner_all");
                ownerCache = new Dictionary<int, IDictionary<string, Object>>();
                foreach (Row i in rows)
                {
                    Dictionary<string, Object> ent = i.ToDictionary();
                    ownerCache[(int)i["owner_id"]] = ent;
                }
            }
            return ownerCache[id];
        }
        /// <summary>
        /// Stores each Row object directly rather than a copy made with ToDictionary as the other
        /// caches do.
        /// </summary>
        public static IDictionary<string, Object> GetWarehouseDetail(int id)
        {
            if (warehouseCache == null)
            {
                RowSet rows = DB.Rows("sys_warehouse_all");
                warehouseCache = new Dictionary<int, IDictionary<string, Object>>();
                foreach (Row i in rows)
                {
                    warehouseCache[(int)i["warehouse_id"]] = i;
                }
            }
            return warehouseCache[id];
        }

        /// <summary>
        /// Print-plan entry point. The plan dialog is shown only for the "more" button; the plain
        /// button and the menu use the saved plan silently. Orders with mixed logistics need
        /// confirmation, and orders missing a required tracking number stop the print.
        /// </summary>
        [Click("#btn_print_plan,#btn_print_plan_more"), Command("#mnu_print_plan")]
        private void OnPrintPlan(Element btn)
        {
            SelectOrders result = GetSelectedOrders("物流公司不一致，是否继续打印？");
            if (result == null)
            {
                return;
            }
            else if (JudgeLogisticsNoIsEmpty())
            {
                return;
            }
            PrintPlan(result, btn == null || !btn.Test("#btn_print_plan_more"), this);
        }

        /// <summary>
        /// Asks StockSalesPrintPlanWindow for a plan, then either prints at once or defers printing
        /// to the fill-logistics window through result.printCb. createBatch creates the server
        /// batch from the plan's id, order mask, logistics and queues, and returns its batch_no, or
        /// null when ShowErrorList has shown failures. The retry callback re-enters with slient
        /// false, so the plan dialog is shown.
        /// </summary>
        private void PrintPlan(SelectOrders result, bool slient, Window owner)
        {
            PrintPlanCfg plan = StockSalesPrintPlanWindow.Get(this, result.logistics, result.ownerId, slient);
            if (plan == null)
            {
                return;
            }
            Func<string> createBatch = () =>
            {
                string ids = DB.ImportArray(result.orders);
                RowSet errorList = DB.Rows("stockout_order_new_print_batch", plan.planId, plan.orderMask, result.logistics, JSON.Stringify(plan.queues), ids, 0);
                if (ShowErrorList(owner, errorList, new Action<SelectOrders, bool, Window>(PrintPlan), new object[] { result, false }))
                {
                    return null;
                }
                // The new batch is read back as the server's current batch and inserted as the
                // second row of the batch list (index 1) only if it is not already there.
                Row currentBatch = DB.Row("stockout_print_batch_get_current");
                Element batchList = Q("#batch_list");
                int id = (int)currentBatch["rec_id"];
                Element newRow = batchList.Q(string.Format("tr[rec_id={0}]", id));
                if (newRow == null)
                {
                    newRow = (Element)batchList.Xcall("row_template");
                    batchList.Insert(newRow, 1);
                    newRow.Bind(currentBatch, "rec_id", "stockout_print_batch_recent");
                    batchList.Xcall("unselect_all");
                    newRow.SetState(ElementState.STATE_CHECKED);
                    // When the list is filtered by status -1, printed orders leave the list. Above
                    // 100 orders it is searched again; otherwise the checked rows are removed in
                    // place.
                    if ((int)Q("[qp=status]").GetValue() == -1)
                    {
                        if (result.orders.Count > 100)
                        {
                            OnSearch();
                        }
                        else
                        {
                            tradeList.S(":root > tr:checked:not([hidden])").Destroy();
                        }
                    }
                }
                return (string)currentBatch["batch_no"];
            };
            switch (plan.action)
            {
                case "print":
                    string batchNO = createBatch();
                    if (string.IsNullOrEmpty(batchNO))
                    {
                        return;
                    }
                    PrintPlanOrders(result, plan, batchNO);
                    break;
                case "fill_logistics":
                    // printBtn and printCb let the fill-logistics window run the deferred print,
                    // which creates the batch only at that moment.
                    result.printBtn = true;
                    result.printCb = () =>
                    {
                        string batch = createBatch();
                        if (string.IsNullOrEmpty(batch))
                        {
                            return;
                        }
                        PrintPlanOrders(result, plan, batch);
                    };
                    DoModal<StockSalesFillLogisticsWindow, SelectOrders>(owner, null, result);
                    break;
            }
        }

        /// <summary>
        /// Queues work per plan queue. Each queue is a list of order types sent to plan.printers at
        /// the same index. The OR of its types picks either a single-type task with its own
        /// template or one mixed task that PullMixedTask splits later. Orders are cut into chunks
        /// of pickBillSize, and each queue's printer is started once its chunks are queued. A
        /// failed AddPending stops everything; a false RunPrintTask skips the remaining queues.
        /// </summary>
        private void PrintPlanOrders(SelectOrders result, PrintPlanCfg plan, string batchNO)
        {
            int queueIndex = 0;
            foreach (List<int> queue in plan.queues)
            {
                string printer = plan.printers[queueIndex++];
                int type = 0;
                foreach (int i in queue)
                {
                    type |= i;
                }
                // Reset for each queue, so every queue receives all selected orders.
                List<long> orders = result.orders;
                int left = orders.Count;
                // Example: 23 orders with pickBillSize 10 give pending chunks of 10, 10 and 3. The
                // last chunk is the remaining list itself rather than a new copy.
                while (left > 0)
                {
                    List<long> pending;
                    if (left <= plan.pickBillSize)
                    {
                        pending = orders;
                        left = 0;
                    }
                    else
                    {
                        pending = orders.GetRange(0, plan.pickBillSize);
                        orders = orders.GetRange(plan.pickBillSize, orders.Count - plan.pickBillSize);
                        left = orders.Count;
                    }
                    // A queue holding a single type equals that type's constant and gets a
                    // single-type task. Any combination falls through to the mixed branch, which
                    // carries the queue and all three template ids.
                    if (type == OrderType.STOCK_SALES_SEND_BILL)
                    {
                        if (!AddPending(printer, OrderType.STOCK_SALES_SEND_BILL, pending, batchNO, new PendingPars()
                          {
                              template = plan.sendbill,
                              printNum = plan.pickBillSize,
                              cacheNum = plan.pickBillSize
                          }))
                        {
                            return;
                        }
                    }
                    else if (type == OrderType.STOCK_SALES_LOGISTICS)
                    {
                        if (!AddPending(printer, OrderType.STOCK_SALES_LOGISTICS, pending, batchNO, new PendingPars()
                          {
                              template = plan.logistics,
                              printNum = plan.pickBillSize,
                              cacheNum = plan.pickBillSize
                          }))
                        {
                            return;
                        }
                    }
                    else if (type == OrderType.STOCK_PICKLIST)
                    {
                        if (!AddPending(printer, OrderType.STOCK_PICKLIST, pending, batchNO, new PendingPars()
                          {
                              template = plan.picklist,
                              printNum = plan.pickBillSize,
                              cacheNum = plan.pickBillSize
                          }))
                        {
                            return;
                        }
                    }
                    else if (!AddPending(printer, type, pending, batchNO, new PendingPars()
                    {
                        sendbill = plan.sendbill,
                        logistics = plan.logistics,
                        picklist = plan.picklist,
                        printNum = plan.pickBillSize,
                        cacheNum = plan.pickBillSize,
                        queue = queue
                    }))
                    {
                        return;
                    }
                }
                if (!RunPrintTask(printer))
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Rebinds the list to the checked batch with invoice_type -1 and status 0, then selects
        /// every row so the print buttons act on the whole batch.
        /// </summary>
        [Command("#mnu_search_orders")]
        private void OnShowBatchOrders()
        {
            Element tr = Q("#batch_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择批次", false);
                return;
            }
            string batchNo = tr.Field("batch_no").StringValue;

            string qp = ToQueryParam(new Dictionary<string, object>()
            {
                { "batch_no", batchNo }, { "invoice_type", -1 }, { "status", 0 }
            });

            tradeList.DbPageBind("stockout_order_sales_print_query", qp);

            tradeList.Xcall("select_all");
        }

        [DblClickTR("#batch_list")]
        private void OnDclickPrintBatch()
        {
            OnShowBatchOrders();
        }

        /// <summary>
        /// Opens the non-modal queue view for a batch created by the print plan. The batch row's
        /// "queue" data is JSON of the same List&lt;List&lt;int&gt;&gt; shape as plan.queues.
        /// Batches without a plan_id or queue are refused.
        /// </summary>
        [Command("#mnu_view_queue")]
        private void OnViewPrintQueue()
        {
            Element tr = Q("#batch_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择批次", false);
                return;
            }
            int planId = tr.GetData("plan_id", 0);
            string strQueues = tr.GetData("queue", string.Empty);
            if (planId == 0 || string.IsNullOrEmpty(strQueues))
            {
                Alert("该批次未使用智能打印", false);
                return;
            }
            List<List<int>> queues = Newtonsoft.Json.JsonConvert.DeserializeObject<List<List<int>>>(strQueues);
            string batchNO = tr.GetData("batch_no", string.Empty);
            int logisticsId = tr.GetData("logistics_id", 0);

            Dictionary<string, object> qargs = new Dictionary<string, object>();
            qargs.Add("parent", this);
            qargs.Add("planId", planId);
            qargs.Add("batchNO", batchNO);
            qargs.Add("logisticsId", logisticsId);
            qargs.Add("queues", queues);
            MakeWindow<PrintQueueWindow, Dictionary<string, object>>(null, qargs, null, false, null);
        }
        /// <summary>
        /// After the status dialog accepts, the current selection is written to sys_import_tmp and
        /// the checked rows are rebound.
        /// </summary>
        [Command("#mnu_mark_print")]
        private void OnMarkPrintStatus()
        {
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (DoModal<StockSalesPrintStatusWindow, List<long>>(null, selectedTrades) == IDOK)
            {
                List<long> newSelectedTrades = tradeList.SelectedRowsId();
                DB.Exec("sys_import_tmp", JSON.Stringify(newSelectedTrades));
                RefreshSelectedTrades();
            }
        }
        /// <summary>
        /// Resolves a print_list row to its context through the printer name shown in the row; an
        /// unknown name gives null.
        /// </summary>
        private PrintContext ContextFromUI(Element tr)
        {
            string printer = tr.Field("printer").GetText();
            if (!printersMap.ContainsKey(printer))
            {
                return null;
            }
            return printersMap[printer];
        }
        /// <summary>
        /// Only pauses when the printer has a running job; otherwise nothing happens.
        /// </summary>
        [Command("#mnu_pnt_pause")]
        private void OnPauseJob(Element e, BehaviorArguments evt)
        {
            PrintContext ctx = ContextFromUI(evt.Source);
            if (ctx == null || ctx.job == null)
            {
                return;
            }
            ctx.dev.PauseJob(ctx.job.id);
        }
        /// <summary>
        /// Goes through RunPrintTask with messages on. A context whose status is 1 has its job
        /// resumed on the device; otherwise the next queued task starts, or a message explains why
        /// not.
        /// </summary>
        [Command("#mnu_pnt_resume")]
        private void OnResumeJob(Element e, BehaviorArguments evt)
        {
            string printer = evt.Source.Field("printer").GetText();
            RunPrintTask(printer, true);
        }
        /// <summary>
        /// Drops the printer context and its row, then clears its queue and deletes its running
        /// job. jobToPrinter is left untouched, so the device's deletion status still reaches this
        /// context.
        /// </summary>
        [Command("#mnu_pnt_clear")]
        private void OnClearAllTask(Element e, BehaviorArguments evt)
        {
            PrintContext ctx = ContextFromUI(evt.Source);
            if (ctx == null)
            {
                return;
            }
            if (!Confirm("确定取消打印任务吗?"))
            {
                return;
            }
            printersMap.Remove(ctx.name);
            evt.Source.Destroy();
            ClearAllTask(ctx);
        }

        /// <summary>
        /// Removes queued tasks and subtracts their order counts. A running job's orders stay
        /// counted until SetPrinterStatus handles its 0x100 status and subtracts them. The deleting
        /// flag keeps DeleteJob from being sent twice for the same job.
        /// </summary>
        private void ClearAllTask(PrintContext ctx)
        {
            foreach (PendingData pd in ctx.pending)
            {
                ctx.orderNum -= pd.orders.Count;
            }
            ctx.pending.Clear();
            if (ctx.job != null && !ctx.job.deleting)
            {
                ctx.job.deleting = true;
                ctx.dev.DeleteJob(ctx.job.id);
            }
            ctx.ui.Field("orders").SetText(string.Empty);
        }

        /// <summary>
        /// Allocation mode 2 is sent here, 3 and 4 by the two handlers below. All three list
        /// failures keyed by stockout_id with src_order_no shown.
        /// </summary>
        [Command("#mnu_allocate_position")]
        private void OnAllocateOrderPosition()
        {
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (!Confirm("确定要给选择的订单分配拣货区货位？"))
            {
                return;
            }
            string ids = DB.ImportArray(selectedTrades);
            //分配拣货位
            RowSet errorList = DB.Rows("stockout_order_allocate_position", ids, 2);
            //错误信息列表
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "问题订单列表",
                    Key = "stockout_id",
                    Head = new TupleList() { { "src_order_no", "仓储单号" }, { "error", "错误原因" } },
                    Rows = errorList
                });
            }
            RefreshSelectedTrades();
        }
        [Command("#mnu_allocate_position_store")]
        private void OnAllocateOrderPositionStore()
        {
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (!Confirm("确定要给选择的订单分配备货区货位？"))
            {
                return;
            }
            string ids = DB.ImportArray(selectedTrades);
            //分配备货位
            RowSet errorList = DB.Rows("stockout_order_allocate_position", ids, 3);
            //错误信息列表
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "问题订单列表",
                    Key = "stockout_id",
                    Head = new TupleList() { { "src_order_no", "仓储单号" }, { "error", "错误原因" } },
                    Rows = errorList
                });
            }
            RefreshSelectedTrades();
        }
        [Command("#mnu_allocate_position_pick_store")]
        private void OnAllocateOrderPositionPickStore()
        {
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (!Confirm("确定要给选择的订单优先分配拣货区货位？"))
            {
                return;
            }
            string ids = DB.ImportArray(selectedTrades);
            //分配拣货位
            RowSet errorList = DB.Rows("stockout_order_allocate_position", ids, 4);
            //错误信息列表
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "问题订单列表",
                    Key = "stockout_id",
                    Head = new TupleList() { { "src_order_no", "仓储单号" }, { "error", "错误原因" } },
                    Rows = errorList
                });
            }
            RefreshSelectedTrades();
        }
        [Command("#mnu_clear_position")]
        private void OnClearOrderPosition()
        {
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (!Confirm("确定要清除所选货位占用吗？"))
            {
                return;
            }
            string ids = DB.ImportArray(selectedTrades);
            //清除货位占用
            RowSet errorList = DB.Rows("stockout_order_clear_position", ids);
            //错误信息列表
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "问题订单列表",
                    Key = "stockout_id",
                    Head = new TupleList() { { "src_order_no", "仓储单号" }, { "error", "错误原因" } },
                    Rows = errorList
                });
            }
            RefreshSelectedTrades();
        }
        /// <summary>
        /// Deletes the checked batch on the server and removes its row; the orders in the list are
        /// not rebound.
        /// </summary>
        [Command("#mnu_batch_delete")]
        private void OnDeleteBatch()
        {
            Element tr = Q("#batch_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择批次", false);
                return;
            }
            if (!Confirm("确定删除批次？"))
            {
                return;
            }
            DB.Exec("stockout_print_batch_delete", tr.RecId());
            tr.Destroy();
        }
        /// <summary>
        /// The note tab's tab_key attribute supplies the order id, and 0 means no order is bound.
        /// After a note is added, the dialog's noteCount updates the matching trade row's data, the
        /// badge and the note list.
        /// </summary>
        [Click("#btn_add_note")]
        private void OnAddNote()
        {
            int orderId = Q("[name=note_list]").AttrInt("tab_key");
            if (orderId == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            Dictionary<string, Object> args = new Dictionary<string, Object>() { { "type", 1 }, { "orderId", orderId } };
            if (DoModal<NoteEditWindow, Dictionary<string, Object>>(null, args) == IDOK)
            {
                Q(string.Format("#trade_list > tr[data-src_order_id={0}]", orderId)).SetData("note_count", args["noteCount"]);
                Q("#note_count").SetValue(args["noteCount"], true);
                Q("#note_list").Xcall("refresh");
            }
        }
        /// <summary>
        /// Edits the checked note, prefilled with its text; double-clicking a note row does the
        /// same.
        /// </summary>
        [Click("#btn_chg_note"), DblClickTR("#note_list > tr")]
        private void OnModifyNote()
        {
            Element current = Q("#note_list > tr:checked:not([hidden])");
            if (current == null)
            {
                return;
            }
            Dictionary<string, Object> args = new Dictionary<string, Object>() { { "recId", current.RecId() }, { "message", current.Field("message").GetText() } };
            if (DoModal<NoteEditWindow, Dictionary<string, Object>>(null, args) == IDOK)
            {
                Q("#note_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// Responds only to clicks on the field's icon. The trade id comes from #remark, set by
        /// RefreshTradeInfo. The new remark is written to the detail field and to the print_remark
        /// cell of the row with the same data-trade_id.
        /// </summary>
        [Event(Code = 1, Cmd = 0x10004, Target = "#print_title")]
        private void OnModifyPrintRemark(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
            {
                return;
            }
            long tradeId = Q("#remark").GetData("trade_id", 0L);
            if (tradeId == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            Dictionary<string, Object> args = new Dictionary<string, Object>() { { "trade_id", tradeId }, { "message", Q("#print_remark").GetValue() } };
            if (DoModal<PrintRemarkWindow, Dictionary<string, Object>>(null, args) == IDOK)
            {
                Q("#print_remark").SetValue(args["message"], true);
                Q(string.Format("#trade_list > tr[data-trade_id={0}] > td[field=print_remark]", tradeId)).SetValue(args["message"], true);
            }
        }

        /// <summary>
        /// Button handler for windows opened by ShowErrorList. cb and ps come from
        /// ErrorListParams.Params, and self is the error window. Forced checkout rechecks the
        /// password and opens any new failures over self. Mark-print opens the status dialog over
        /// self. Re-print calls cb with ps plus self appended: for ps {result, true},
        /// PrintSendBill(result, true, self) runs with the error window as owner.
        /// </summary>
        void ErrorListHandle(Delegate cb, object[] ps, Window self, string btnId)
        {
            switch (btnId)
            {
                //强制签出
                case "btn_force_checkout":
                    var args = new Dictionary<string, object>() { { "title", "强制签出密码:" }, { "password1", true } };
                    if (DoModal<TextInputWindow, Dictionary<string, object>>(null, args) == IDOK)
                    {
                        string password = (string)args["body"];
                        string real = DB.Cfg.Get("stockout_force_checkout_pwd", string.Empty);
                        if (password != real)
                        {
                            Alert("强制签出密码错误", false);
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                    // The selection is taken from the error window, not from the trade list.
                    List<long> selectedLogs = self.Q("#error_list").SelectedRowsId(true);
                    string ids = DB.ImportArray(selectedLogs);
                    RowSet errorList = DB.Rows("stockout_order_checkout", ids, 1);
                    if (errorList.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(self, new ErrorListParams()
                        {
                            Title = "强制签出错误列表",
                            Key = "rec_id",
                            Head = new TupleList() { { "stockout_no", "出库单号" }, { "error", "错误原因" } },
                            Rows = errorList
                        });
                    }
                    break;
                case "btn_mark_print":
                    List<long> selected = self.Q("#error_list").SelectedRowsId(true);
                    if (selected.Count == 0)
                    {
                        self.Alert("请选择订单", false);
                        return;
                    }
                    if (DoModal<StockSalesPrintStatusWindow, List<long>>(self, null, selected) == IDOK)
                    {
                        // The selection written to sys_import_tmp is the trade list's, not the
                        // error window's.
                        List<long> newSelectedTrades = tradeList.SelectedRowsId();
                        DB.Exec("sys_import_tmp", JSON.Stringify(newSelectedTrades));
                        RefreshSelectedTrades(false);
                    }
                    break;
                case "btn_print":
                    if (cb != null)
                    {
                        if (ps != null)
                        {
                            object[] p = new object[ps.Length + 1];
                            Array.Copy(ps, p, ps.Length);
                            p[ps.Length] = self;
                            cb.DynamicInvoke(p);
                        }
                        else
                        {
                            cb.DynamicInvoke(self);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Double-clicking a failure jumps the main list to that trade number with status 0; rows
        /// without a trade_no are ignored.
        /// </summary>
        private void OnDblClickErrorList(Window self, Element tr)
        {
            string trade_no = tr.Field("trade_no").GetText();
            if (string.IsNullOrEmpty(trade_no))
            {
                return;
            }
            string qp = ToQueryParam(new Dictionary<string, object>()
            {
                { "trade_no", trade_no },{"status",0}
            });
            tradeList.DbPageBind("stockout_order_sales_print_query", qp);
        }

        /// <summary>
        /// Returns true when failures were shown, so callers stop before creating or printing
        /// anything. The re-print button is added only with a callback. The head uses trade_no so
        /// OnDblClickErrorList can read it.
        /// </summary>
        bool ShowErrorList(Window owner, RowSet errorList, Delegate cb, object[] pars)
        {
            if (errorList.Count == 0)
            {
                HideErrorList();
                return false;
            }
            TupleList buttons = new TupleList()
            {
                { "btn_force_checkout", "强制签出" },
                { "btn_mark_print", "设置打印状态" }
            };
            if (cb != null)
            {
                buttons.Add("btn_print", "重新打印");
            }
            errorWin = ErrorListWindow.Show(owner, new ErrorListParams()
            {
                Title = "问题订单列表",
                Key = "stockout_id",
                Head = new TupleList() { { "trade_no", "订单编号" }, { "error", "错误原因" } },
                Rows = errorList,
                Buttons = buttons,
                Click = new Action<Delegate, object[], Window, string>(ErrorListHandle),
                Params = new object[] { cb, pars },
                DblClick = OnDblClickErrorList
            });
            return true;
        }
        /// <summary>
        /// Send-bill entry point. The settings dialog is shown only for the "more" button; mixed
        /// logistics companies need confirmation.
        /// </summary>
        [Click("#btn_print_sendbill,#btn_print_sendbill_more"), Command("#mnu_print_sendbill")]
        private void OnPrintSendBill(Element btn)
        {
            SelectOrders result = GetSelectedOrders("物流公司不一致，是否继续打印发货单？");
            if (result == null)
            {
                return;
            }
            else if (JudgeLogisticsNoIsEmpty())
            {
                return;
            }
            PrintSendBill(result, btn == null || !btn.Test("#btn_print_sendbill_more"), this);
        }
        /// <summary>
        /// Send-bill settings are looked up by owner id. "preview" shows the pages and, if
        /// accepted, continues into "print". "print" creates a type-1 batch and queues one
        /// send-bill task sized by printOrdersPerDoc and printCacheOrders. reload stays true unless
        /// the status -1 filter already removed or re-searched the printed rows.
        /// </summary>
        public void PrintSendBill(SelectOrders result, bool slient, Window owner)
        {
            PrintOrderCfg cfg = StockSalesPrintSettingWindow.Get(owner, 1, result.ownerId, slient, false, false);
            if (cfg == null)
            {
                return;
            }
            switch (cfg.action)
            {
                case "preview":
                    // Shared across all preview page fetches so order_seq numbering continues from
                    // one fetch to the next.
                    CommonUtil.RefValue<int> seq = new CommonUtil.RefValue<int>(0);
                    Func<PrintTemplate, List<long>, object, List<PrintData>> printParams = (template, orders, other) => { return GetBillPrintData(orders, template, seq, 0); };
                    if (DoModal<PrintPreviewWindow, PrintPreviewParams>(owner, null, new PrintPreviewParams
                    {
                        Template = cfg.template,
                        Orders = result.orders,
                        More = true,
                        GetPrintData = printParams,
                    }) != IDOK)
                    {
                        return;
                    }
                    goto case "print";
                case "print":
                    bool reload = true;
                    string ids = DB.ImportArray(result.orders);
                    RowSet errorList = DB.Rows("stockout_order_new_print_batch", 0, 1, 0, string.Empty, ids, 0);
                    // The retry callback re-runs with slient true, so the saved settings are
                    // reused without a dialog.
                    if (ShowErrorList(owner, errorList, new Action<SelectOrders, bool, Window>(PrintSendBill), new object[] { result, true }))
                    {
                        return;
                    }
                    Row currentBatch = DB.Row("stockout_print_batch_get_current");
                    Element batchList = Q("#batch_list");
                    int id = (int)currentBatch["rec_id"];
                    Element newRow = batchList.Q(string.Format("tr[rec_id={0}]", id));
                    if (newRow == null)
                    {
                        newRow = (Element)batchList.Xcall("row_template");
                        batchList.Insert(newRow, 1);
                        newRow.Bind(currentBatch, "rec_id", "stockout_print_batch_recent");
                        batchList.Xcall("unselect_all");
                        newRow.SetState(ElementState.STATE_CHECKED);
                        if ((int)Q("[qp=status]").GetValue() == -1)

                        {
                            if (result.orders.Count > 100)
                            {
                                OnSearch();
                            }
                            else
                            {
                                tradeList.S(":root > tr:checked:not([hidden])").Destroy();
                            }
                            reload = false;
                        }
                    }
                    string batchNo = (string)currentBatch["batch_no"];
                    if (reload)
                    {
                        RefreshSelectedTrades(false);
                    }
                    if (!AddPending(cfg.printer, OrderType.STOCK_SALES_SEND_BILL, result.orders, batchNo, new PendingPars()
                    {
                        template = cfg.template,
                        copies = cfg.copies,
                        printNum = this.printOrdersPerDoc,
                        cacheNum = this.printCacheOrders
                    }))
                    {
                        return;
                    }
                    RunPrintTask(cfg.printer);
                    HideErrorList();
                    break;
            }
        }
        /// <summary>
        /// Builds one PrintData per stockout header. A template's goods-column mask is computed
        /// once and cached in its Tag; with no template the mask is 31 (bits 1 through 16 all set).
        /// Headers are merged with prefixed owner, shop and warehouse fields and with print_info
        /// JSON. seq carries order numbering between calls and is raised to the largest order_seq
        /// seen.
        /// </summary>
        public static List<PrintData> GetBillPrintData(List<long> ordersId, PrintTemplate template, CommonUtil.RefValue<int> seq, int type)
        {
            string ids = DB.ImportArray(ordersId);
            RowSet curBatch = DB.Rows("stockout_order_sales_batch_get", ids, seq.Value, type);
            Dictionary<string, object> tag = template != null ? (Dictionary<string, object>)template.Tag : new Dictionary<string, object>
            {
                { "has_orders",true}, {"mask",31}
            };
            if (tag == null)
            {
                bool hasOrders = template.ContainTable("goods_orders");
                if (hasOrders)
                {
                    int mask = 0;
                    //位置编号如果模板中存在
                    if (template.TableRowTest("goods_orders", "[field='position_no']"))
                    {
                        mask |= 4;
                    }
                    if (template.TableRowTest("goods_orders", "[field='batch_no']"))
                    {
                        mask |= 8;
                    }
                    if (template.TableRowTest("goods_orders", "[field='expire_date']"))
                    {
                        mask |= 16;
                    }
                    if (template.TableRowTest("goods_orders", "[field='price']"))
                    {
                        mask |= 1;
                    }
                    if (template.TableRowTest("goods_orders", "[field='sales_price']"))
                    {
                        mask |= 2;
                    }
                    tag = new Dictionary<string, object>
                    {
                        { "has_orders",true}, {"mask",mask}
                    };
                }
                else
                {
                    tag = new Dictionary<string, object>
                    {
                        {"has_orders",false},
                    };
                }
                template.Tag = tag;
            }
            bool hasOrders2 = (bool)tag["has_orders"];
            Dictionary<long, IList<IDictionary<string, Object>>> goodsGroups = null;
            if (hasOrders2)
            {
                // Fetched only when the template has a goods table, then grouped by stockout_id.
                RowSet allGoods = DB.Rows("stockout_order_detail_sales_batch_get", ids, tag["mask"]);
                goodsGroups = GroupStockoutGoods(allGoods);
            }
            int prev = 0, cur = 0;
            string prevNO = string.Empty;
            List<PrintData> data = new List<PrintData>();
            foreach (Row row in curBatch)
            {
                Dictionary<string, Object> newRow = row.ToDictionary();
                IDictionary<string, Object> tmpOwner = GetOwnerDetail((int)row["owner_id"]);
                if (tmpOwner != null)
                {
                    foreach (KeyValuePair<string, Object> i in tmpOwner)
                    {
                        newRow["owner_" + i.Key] = i.Value;
                    }
                }
                if (row["shop_name"] != null)
                {
                    string shop = row["owner_id"].ToString() + row["shop_name"].ToString();
                    IDictionary<string, Object> tmp = GetShopDetail(shop);
                    if (tmp != null)
                    {
                        foreach (KeyValuePair<string, Object> i in tmp)
                        {
                            newRow["shop_" + i.Key] = i.Value;
                        }
                    }
                }
                IDictionary<string, Object> warehouse = GetWarehouseDetail((int)row["warehouse_id"]);
                if (warehouse != null)
                {
                    foreach (KeyValuePair<string, Object> i in warehouse)
                    {
                        newRow["warehouse_" + i.Key] = i.Value;
                    }
                }
                string mobile = (string)row["receiver_mobile"];
                string tel = (string)row["receiver_telno"];
                // Example: mobile "138" and phone "010" give "138,010"; if only one is set, that
                // one is used alone.
                if (!string.IsNullOrEmpty(mobile) && !string.IsNullOrEmpty(tel))
                {
                    newRow["warehouse_all_telno"] = mobile + "," + tel;
                }
                else
                {
                    newRow["warehouse_all_telno"] = mobile + tel;
                }
                //附加 print_info (如果存在)
                if (newRow.ContainsKey("print_info") && !string.IsNullOrEmpty((string)newRow["print_info"]))
                {
                    // print_info keys are written last, so they override columns of the same name.
                    foreach (KeyValuePair<string, object> i in (Dictionary<string, object>)JSON.Parse((string)newRow["print_info"]))
                    {
                        newRow[i.Key] = i.Value;
                    }
                }
                // Picklist numbering assumes rows with the same picklist_no arrive next to each
                // other. When the number changes, the finished group gets its size and "k/n"
                // positions. Example: A, A, B gives the two A rows 2 with "1/2" and "2/2"; B is
                // numbered after the loop as 1 with "1/1". On the first row the range is empty.
                if (prevNO != (string)row["picklist_no"])
                {
                    int picknum = cur - prev;
                    for (int i = prev; i < cur; ++i)
                    {
                        data[i].Order["picklist_orders"] = picknum;
                        data[i].Order["picklist_seq_orders"] = (i - prev + 1) + "/" + picknum;
                    }
                    prev = cur;
                    prevNO = (string)row["picklist_no"];
                }
                ++cur;
                if (hasOrders2)
                {
                    // The template has a goods table, so the order's grouped detail rows become
                    // the goods_orders table and line_num is their count.
                    IList<IDictionary<string, Object>> goods = goodsGroups[(long)row["stockout_id"]];
                    newRow["line_num"] = goods.Count;
                    data.Add(new PrintData()
                    {
                        Order = newRow,
                        Tables = new Dictionary<string, IList<IDictionary<string, Object>>>() { { "goods_orders", goods } }
                    });

                }
                else
                {
                    newRow["line_num"] = string.Empty;
                    data.Add(new PrintData()
                    {
                        Order = newRow,
                        Tables = new Dictionary<string, IList<IDictionary<string, Object>>>()
                    });
                }
                //记录最新的seq
                if ((long)row["order_seq"] > seq.Value)
                {
                    seq.Value = (int)((long)row["order_seq"]);
                }
            }
            // Numbers the last picklist group, which the in-loop check never closes.
            int picknum2 = cur - prev;
            for (int i = prev; i < cur; ++i)
            {
                data[i].Order["picklist_orders"] = picknum2;
                data[i].Order["picklist_seq_orders"] = (i - prev + 1) + "/" + picknum2;
            }
            return data;
        }
        /// <summary>
        /// True as soon as any id in a1 also appears in a2.
        /// </summary>
        bool Intersect(List<long> a1, List<long> a2)
        {
            foreach (long i in a1)
            {
                if (a2.Contains(i))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Removes each id of a2 from a1 in place; List.Remove drops only the first occurrence.
        /// </summary>
        void Subtract(List<long> a1, List<long> a2)
        {
            foreach (long i in a2)
            {
                a1.Remove(i);
            }
        }

        /// <summary>
        /// Creates a batch without printing. The sort button sends setting 1 and the plain button
        /// 0. Failures are shown without a re-print button. The new batch is inserted into the
        /// batch list and checked, so OnShowBatchOrders lists its orders.
        /// </summary>
        [Click("#btn_new_print_batch,#btn_new_sort_print_batch")]
        private void OnClickCreatePrintBatch(Element e)
        {
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (!Confirm("确定新建打印批次吗？"))
            {
                return;
            }
            int setting = e.Attr("id") == "btn_new_sort_print_batch" ? 1 : 0;
            string ids = DB.ImportArray(selectedTrades);
            RowSet errorList = DB.Rows("stockout_order_new_print_batch", 0, 0, 0, string.Empty, ids, setting);
            if (ShowErrorList(this, errorList, null, null))
            {
                return;
            }
            Row currentBatch = DB.Row("stockout_print_batch_get_current");
            Element batchList = Q("#batch_list");
            int id = (int)currentBatch["rec_id"];
            Element newRow = batchList.Q(string.Format("tr[rec_id={0}]", id));
            if (newRow == null)
            {
                newRow = (Element)batchList.Xcall("row_template");
                batchList.Insert(newRow, 1);
                newRow.Bind(currentBatch, "rec_id", "stockout_print_batch_recent");
                batchList.Xcall("unselect_all");
                newRow.SetState(ElementState.STATE_CHECKED);
                if ((int)Q("[qp=status]").GetValue() == -1)

                {
                    if (selectedTrades.Count > 100)
                    {
                        OnSearch();
                    }
                    else
                    {
                        tradeList.S(":root > tr:checked:not([hidden])").Destroy();
                    }
                }
            }
            OnShowBatchOrders();
        }

        /// <summary>
        /// Takes the checked orders out of their print batch. It refuses while any printer is
        /// running a batch job that includes one of them. Otherwise those orders are removed from
        /// every queued task, and a task left empty is removed, before the server clears the batch.
        /// </summary>
        [Command("#mnu_clear_print_batch")]
        private void OnClearPrintBatch()
        {
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            if (!Confirm("确定清除所选订单打印批次？"))
            {
                return;
            }
            Element eIP = Q("#print_list");
            foreach (Element i in eIP.Rows())
            {
                PrintContext ctx = ContextFromUI(i);
                //如果打印机正在打印中此批次订单
                if (ctx.job != null && !string.IsNullOrEmpty(ctx.job.batchNO))
                {
                    PrintJob job = ctx.job;
                    if (Intersect(job.orders, selectedTrades))
                    {
                        Alert("单据正在打印", false);
                        return;
                    }
                }
                if (ctx.pending != null && ctx.pending.Count > 0)
                {
                    // After RemoveAt, both j and the count c step back so the element that moved
                    // into slot j is still visited.
                    for (int c = ctx.pending.Count, j = 0; j < c; ++j)
                    {
                        PendingData pending = ctx.pending[j];
                        Subtract(pending.orders, selectedTrades);
                        if (pending.orders.Count == 0)
                        {
                            ctx.pending.RemoveAt(j);
                            --j;
                            --c;
                        }
                    }
                }
            }

            string ids = DB.ImportArray(selectedTrades);
            DB.Exec("stockout_order_clear_print_batch", ids);
            Q("#trade_list").Xcall("refresh");
        }

        /// <summary>
        /// Creates a picklist batch for the checked orders. All rows must share the first row's
        /// warehouse. The config create_batch_and_set_print_remark chooses between a plain
        /// confirmation and a remark dialog (type 7), whose pick_remark is sent with the ids. The
        /// new batch is then inserted, checked and listed.
        /// </summary>
        [Click("#btn_new_print_pick")]
        private void OnClickNewPrintPick(Element e)
        {
            List<long> selectedTrades = tradeList.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择订单", false);
                return;
            }
            int warehouseId = 0;
            //判断勾选的仓库是否一致
            bool flag = true;
            tradeList.ForEach(element =>
            {
                if (warehouseId == 0)
                {
                    warehouseId = element.GetData("warehouse_id", 0);
                }
                else if (warehouseId != element.GetData("warehouse_id", 0))
                {
                    flag = false;
                    return true;
                }
                return false;
            }, "tr:checked");
            if (!flag)
            {
                Alert("所选订单仓库不一致,请重新选择!", false);
                return;
            }
            //读取cfg文件是否需要打印注释
            int val = DB.Cfg.Get("create_batch_and_set_print_remark", 0);
            string printRemark = string.Empty;
            if (!val.ToBool())
            {
                if (!Confirm("确定创建分拣单吗？"))
                {
                    return;
                }
            }
            else
            {
                Dictionary<string, Object> args = new Dictionary<string, object>();
                args["show_mode"] = 1;
                args["title"] = "打印备注";
                args["type"] = 7;
                if (DoModal<ReasonSelectWindow, Dictionary<string, Object>>(null, args) != IDOK) {
                   return; 
                }
                printRemark = args["pick_remark"].ToString();
            }
            string ids = DB.ImportArray(selectedTrades);
            RowSet errorList = DB.Rows("stockout_order_new_print_pick", ids, printRemark);
            if (ShowErrorList(this, errorList, null, new object[0]))
            {
                return;
            }
            Row currentBatch = DB.Row("stockout_print_batch_get_current");
            object currentBatchId = currentBatch["rec_id"];
            Element newRow = Q(string.Format("#batch_list > tr[rec_id = {0}]", currentBatchId));
            Element batchList = Q("#batch_list");
            if (newRow == null)
            {
                newRow = (Element)batchList.Xcall("row_template");
                batchList.Insert(newRow, 1);
                newRow.Bind(currentBatch, "rec_id", "stockout_print_batch_recent");
                batchList.Xcall("unselect_all");
                newRow.SetState(ElementState.STATE_CHECKED);
                if ((int)Q("[qp=status]").GetValue() == -1)
                {
                    tradeList.S(":root > tr:checked:not([hidden])").Destroy();
                }
            }
            OnShowBatchOrders();
        }
        /// <summary>
        /// Needs a single logistics company across the selection. The fill-logistics window calls
        /// printCb to rebind the checked rows after the numbers are saved.
        /// </summary>
        [Click("#btn_fill_logistics")]
        [Command("#mnu_fill_logistics")]
        private void OnFillLogistics()
        {
            SelectOrders result = GetSelectedOrders("物流公司不一致，请重新选择！", true);
            if (result == null)
            {
                return;
            }
            result.printCb = () =>
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(result.orders));
                RefreshSelectedTrades(false);
            };
            DoModal<StockSalesFillLogisticsWindow, SelectOrders>(null, result);
        }

        /// <summary>
        /// Logistics-bill entry point. Mixed companies are refused outright, and a required
        /// tracking number must be present on every row.
        /// </summary>
        [Click("#btn_print_logistics,#btn_print_logistics_more"), Command("#mnu_print_logistics")]
        private void OnPrintLogistics(Element btn)
        {
            SelectOrders result = GetSelectedOrders("物流公司不一致，请重新选择！", true);
            if (result == null)
            {
                return;
            }
            else if (JudgeLogisticsNoIsEmpty())
            {
                return;
            }
            PrintLogistics(result, btn == null || !btn.Test("#btn_print_logistics_more"), this);
        }

        /// <summary>
        /// Logistics settings are looked up by the selection's logistics id. "fill_logistics" needs
        /// the fill window to return IDOK. "preview" creates the batch right after the preview is
        /// accepted. "print" goes straight on, and any other action returns without printing.
        /// pbatch ?? createBatch() keeps the batch from being created twice, and reload, captured
        /// by createBatch, decides whether rows are rebound.
        /// </summary>
        public void PrintLogistics(SelectOrders result, bool slient, Window owner)
        {
            PrintOrderCfg cfg = StockSalesPrintSettingWindow.Get(owner, 2, result.logistics, slient, false, false);
            if (cfg == null)
            {
                return;
            }
            bool reload = true;
            //创建批次
            Func<string> createBatch = () =>
            {
                string ids = DB.ImportArray(result.orders);
                RowSet errorList = DB.Rows("stockout_order_new_print_batch", 0, 2, result.logistics, string.Empty, ids, 0);
                if (ShowErrorList(owner, errorList, new Action<SelectOrders, bool, Window>(PrintLogistics), new object[] { result, true }))
                {
                    return null;
                }
                Row currentBatch = DB.Row("stockout_print_batch_get_current");
                Element batchList = Q("#batch_list");
                int id = (int)currentBatch["rec_id"];
                Element newRow = batchList.Q(string.Format("tr[rec_id={0}]", id));
                if (newRow == null)
                {
                    newRow = (Element)batchList.Xcall("row_template");
                    batchList.Insert(newRow, 1);
                    newRow.Bind(currentBatch, "rec_id", "stockout_print_batch_recent");
                    batchList.Xcall("unselect_all");
                    newRow.SetState(ElementState.STATE_CHECKED);
                    if ((int)Q("[qp=status]").GetValue() == -1)

                    {
                        if (result.orders.Count > 100)
                        {
                            OnSearch();
                        }
                        else
                        {
                            tradeList.S(":root > tr:checked:not([hidden])").Destroy();
                        }
                        reload = false;
                    }
                }
                return (string)currentBatch["batch_no"];
            };
            string pbatch = null;
            switch (cfg.action)
            {
                case "fill_logistics":
                    result.printBtn = true;
                    if (DoModal<StockSalesFillLogisticsWindow, SelectOrders>(null, result) != IDOK)
                    {
                        return;
                    }
                    break;
                case "preview":

                    CommonUtil.RefValue<int> seq = new CommonUtil.RefValue<int>(0);
                    Func<PrintTemplate, List<long>, object, List<PrintData>> printParams = (template, orders, other) => { return GetBillPrintData(orders, template, seq, 0); };
                    if (DoModal<PrintPreviewWindow, PrintPreviewParams>(owner, null, new PrintPreviewParams
                    {
                        Template = cfg.template,
                        Orders = result.orders,
                        More = true,
                        GetPrintData = printParams,
                    }) != IDOK)
                    {
                        return;
                    }
                    pbatch = createBatch();
                    if (string.IsNullOrEmpty(pbatch))
                    {
                        return;
                    }
                    // Reads the current batch again after createBatch and inserts its row only if
                    // it is still missing.
                    Row previewBatch = DB.Row("stockout_print_batch_get_current");
                    Element previewBatchList = Q("#batch_list");
                    int previewId = (int)previewBatch["rec_id"];
                    Element previewRow = previewBatchList.Q(string.Format("tr[rec_id={0}]", previewId));
                    if (previewRow == null)
                    {
                        previewRow = (Element)previewBatchList.Xcall("row_template");
                        previewBatchList.Insert(previewRow, 1);
                        previewRow.Bind(previewBatch, "rec_id", "stockout_print_batch_recent");
                        previewBatchList.Xcall("unselect_all");
                        previewRow.SetState(ElementState.STATE_CHECKED);
                        if ((int)Q("[qp=status]").GetValue() == -1)
                        {
                            tradeList.S(":root > tr:checked:not([hidden])").Destroy();
                            reload = false;
                        }
                    }
                    break;
                case "print":
                    break;
                default:
                    return;
            }
            string batchNO = pbatch ?? createBatch();
            if (string.IsNullOrEmpty(batchNO))
            {
                return;
            }
            if (reload)
            {
                RefreshSelectedTrades(false);
            }
            if (!AddPending(cfg.printer, OrderType.STOCK_SALES_LOGISTICS, result.orders, batchNO, new PendingPars()
            {
                template = cfg.template,
                copies = cfg.copies,
                printNum = this.printOrdersPerDoc,
                cacheNum = this.printCacheOrders
            }))
            {
                return;
            }
            RunPrintTask(cfg.printer);
            HideErrorList();
        }

        /// <summary>
        /// Checks every checked visible row. A row with an empty logistics_no whose logistics
        /// setting has logistics_type not 1 and bill_type not 0 triggers a message naming its
        /// trade_sys_no, and the method returns true so the caller abandons printing.
        /// </summary>
        private bool JudgeLogisticsNoIsEmpty()
        {
            bool quit = false;
            tradeList.ForEach(element =>
            {
                string logisticsNO = element.Field("logistics_no").StringValue;
                int logistics_id = element.GetData("logistics_id", 0);
                int logisticsType = RaldeRix.Model.Cache.GetItem("cfg_logistics_setting.logistics_type", logistics_id).ToInteger();
                int billType = RaldeRix.Model.Cache.GetItem("cfg_logistics_setting.bill_type", logistics_id).ToInteger();
                if (string.IsNullOrEmpty(logisticsNO) && logisticsType != 1 && billType != 0)
                {
                    object trade_sys_no = element.Field("trade_sys_no").GetValue();
                    Alert("仓储单号" + trade_sys_no + "物流单号为空", false);
                    quit = true;
                    return true;
                }
                return false;
            }, ":root > tr:checked:not([hidden])");
            if (quit)
            {
                return true;
            }
            return false;
        }

        [Click("#btn_print_picklist,#btn_print_picklist_more"), Command("#mnu_print_picklist")]
        private void OnPrintPicklist(Element btn)
        {
            SelectOrders result = GetSelectedOrders("物流公司不一致，是否继续打印分拣单？");
            if (result == null)
            {
                return;
            }
            else if (JudgeLogisticsNoIsEmpty())
            {
                return;
            }
            PrintPicklist(result, btn == null || !btn.Test("#btn_print_picklist_more"), this);
        }

        /// <summary>
        /// Picklist settings are looked up with key 0. Preview builds a single picklist without
        /// resetting numbers. Print creates a type-4 batch and queues one task whose printNum and
        /// cacheNum equal the order count, so the whole selection becomes one picklist job.
        /// </summary>
        public void PrintPicklist(SelectOrders result, bool slient, Window owner)
        {
            PrintOrderCfg cfg = StockSalesPrintSettingWindow.Get(owner, 4, 0, slient, false, false);
            if (cfg == null)
            {
                return;
            }
            switch (cfg.action)
            {
                case "preview":
                    Func<PrintTemplate, List<long>, object, List<PrintData>> printParams = (templates, orders, ext) =>
                    {
                        PrintData pd = GetPicklistData(orders, templates, false);
                        return new List<PrintData>() { pd };
                    };
                    if (DoModal<PrintPreviewWindow, PrintPreviewParams>(owner, null, new PrintPreviewParams
                    {
                        Template = cfg.template,
                        Orders = result.orders,
                        GetPrintData = printParams
                    }) != IDOK)
                    {
                        return;
                    }
                    goto case "print";
                case "print":
                    bool reload = true;
                    string ids = DB.ImportArray(result.orders);
                    RowSet errorList = DB.Rows("stockout_order_new_print_batch", 0, 4, 0, string.Empty, ids, 0);
                    if (ShowErrorList(owner, errorList, new Action<SelectOrders, bool, Window>(PrintPicklist), new object[] { result, true }))
                    {
                        return;
                    }
                    Row currentBatch = DB.Row("stockout_print_batch_get_current");
                    Element batchList = Q("#batch_list");
                    int id = (int)currentBatch["rec_id"];
                    Element newRow = batchList.Q(string.Format("tr[rec_id={0}]", id));
                    if (newRow == null)
                    {
                        newRow = (Element)batchList.Xcall("row_template");
                        batchList.Insert(newRow, 1);
                        newRow.Bind(currentBatch, "rec_id", "stockout_print_batch_recent");
                        batchList.Xcall("unselect_all");
                        newRow.SetState(ElementState.STATE_CHECKED);
                        if ((int)Q("[qp=status]").GetValue() == -1)
                        {
                            if (result.orders.Count > 100)
                            {
                                OnSearch();
                            }
                            else
                            {
                                tradeList.S(":root > tr:checked:not([hidden])").Destroy();
                            }
                            reload = false;
                        }
                    }
                    string batchNo = (string)currentBatch["batch_no"];
                    if (reload)
                    {
                        RefreshSelectedTrades(false);
                    }
                    if (!AddPending(cfg.printer, OrderType.STOCK_PICKLIST, result.orders, batchNo, new PendingPars()
                    {
                        template = cfg.template,
                        copies = cfg.copies,
                        printNum = result.orders.Count,
                        cacheNum = result.orders.Count
                    }))
                    {
                        return;
                    }
                    RunPrintTask(cfg.printer);
                    HideErrorList();
                    break;
            }
        }
        /// <summary>
        /// The picklist column mask uses its own bits: position_no 1, batch_no 2, expire_date 4,
        /// logistics_no_list 8. It is cached in the template's Tag, and a null template uses 7.
        /// resetPicklistNO is passed to the server query unchanged.
        /// </summary>
        private static PrintData GetPicklistData(List<long> orders, PrintTemplate template, bool resetPicklistNO)
        {
            object tag = template != null ? template.Tag : 7;
            if (tag == null)
            {
                int type = 0;
                if (template.TemplateTest("[field='position_no']"))
                {
                    type |= 1;
                }
                if (template.TemplateTest("[field='batch_no']"))
                {
                    type |= 2;
                }
                if (template.TemplateTest("[field='expire_date']"))
                {
                    type |= 4;
                }
                if (template.TemplateTest("[field='logistics_no_list']"))
                {
                    type |= 8;
                }
                template.Tag = type;
                tag = type;
            }
            string ids = DB.ImportArray(orders);
            RowSet rows = DB.Rows("stockout_order_detail_sales_new_picklist", ids, tag.ToInteger(), resetPicklistNO, 0);
            return BuildPicklist(rows, orders.Count);
        }
        /// <summary>
        /// The picklist and batch numbers come from rows.CurrentRow before iterating, and
        /// goods_count sums every row's num. Example: 12 units over 5 orders gives average_count
        /// 2.4; orderCount 0 leaves it 0. picker_id is the current session's SID.
        /// </summary>
        private static PrintData BuildPicklist(RowSet rows, int orderCount)
        {
            List<IDictionary<string, Object>> detail = new List<IDictionary<string, Object>>();
            string no, batch;
            decimal goodsCount = new decimal(0);
            Row current = rows.CurrentRow;
            no = (string)current["picklist_no"];
            batch = (string)current["print_batch_no"];
            foreach (Row i in rows)
            {
                detail.Add(i);
                goodsCount += i["num"].ToDecimal();
            }
            decimal avg = new decimal(0);
            if (orderCount > 0)
            {
                avg = goodsCount / orderCount;
            }
            return new PrintData
            {
                Order = new Dictionary<string, Object>()
                {
                    { "picklist_no", no },
                    { "print_batch_no", batch },
                    { "order_count", orderCount },
                    { "average_count", avg},
                    { "goods_count", goodsCount},
                     { "picker_id", Session.SID() },
                },
                Tables = new Dictionary<string, IList<IDictionary<string, Object>>>()
                {
                    { "goods_orders", detail }
                }
            };
        }

        /// <summary>
        /// Walks the checked visible rows. ownerId is 0 while unset, the owner while all rows
        /// match, and -1 once the user accepts mixed owners. The first row with a nonzero logistics
        /// id becomes the reference. Later rows are compared by id, or by the "type-billtype"
        /// string when allowSameLogisticsType is set. A mismatch is refused when forceLogisticsSame
        /// is set; otherwise it is confirmed once. Returns null on refusal, empty selection, or a
        /// forced check with no company.
        /// </summary>
        SelectOrders GetSelectedOrders(string tip, bool forceLogisticsSame = false)
        {
            List<long> orders = new List<long>();
            int logisticsId = 0, ownerId = 0;
            string logisticsType = string.Empty;
            bool quit = false;
            bool check = true;
            //是否允许物流类型不一致订单，多个物流公司(需求1233754)
            bool allow = allowSameLogisticsType;
            tradeList.ForEach(element =>
            {
                int row_owner_id = element.GetData("owner_id", 0);
                if (ownerId > 0)
                {
                    if (ownerId != row_owner_id)
                    {
                        if (!Confirm("所选出库单属于不同货主,是否打印?"))
                        {
                            quit = true;
                            return true;
                        }
                        ownerId = -1;
                    }
                }
                else if (ownerId == 0)
                {
                    ownerId = row_owner_id;
                }
                int row_logistics = element.GetData("logistics_id", 0);
                if (logisticsId > 0)
                {
                    bool toContinue;
                    if (allow)
                    {
                        string rowLogisticsType = RaldeRix.Model.Cache.GetItem("cfg_logistics_setting.logistics_type", row_logistics)
                        + "-" + RaldeRix.Model.Cache.GetItem("cfg_logistics_setting.bill_type", row_logistics);
                        // Example: ids 4 and 5 whose settings both read "1-2" count as the same.
                        toContinue = logisticsType == rowLogisticsType;
                    }
                    else
                    {
                        toContinue = logisticsId == row_logistics;
                    }
                    if (!toContinue)
                    {
                        if (forceLogisticsSame)
                        {
                            quit = true;
                            Alert(tip, false);
                            return true;
                        }
                        else
                        {
                            // check makes the confirmation appear only for the first mismatch;
                            // later mismatches pass without asking.
                            if (check && !Confirm(tip))
                            {
                                quit = true;
                                return true;
                            }
                            check = false;
                        }
                    }
                }
                else if (row_logistics > 0)
                {
                    logisticsId = row_logistics;
                    logisticsType = RaldeRix.Model.Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId)
                    + "-" + RaldeRix.Model.Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId);
                }
                orders.Add(element.RecId());
                return false;
            }, ":root > tr:checked:not([hidden])");
            if (quit)
            {
                return null;
            }
            if (orders.Count == 0)
            {
                Alert("请选择订单", false);
                return null;
            }
            if (forceLogisticsSame && logisticsId == 0)
            {
                Alert("订单未设置物流公司", false);
                return null;
            }
            return new SelectOrders()
            {
                orders = orders,
                logistics = logisticsId,
                ownerId = ownerId
            };
        }

        /// <summary>
        /// Task label for the printer row; a type with no label here gives an empty label.
        /// </summary>
        private string OrderName(int type)
        {
            switch (type)
            {
                case OrderType.STOCK_SALES_SEND_BILL:
                    return "发货单";
                case OrderType.STOCK_SALES_LOGISTICS:
                    return "物流单";
                case OrderType.STOCK_PICKLIST:
                    return "分拣单";
            }
            return string.Empty;
        }
        /// <summary>
        /// Queues a task with no cached data, so PullTask fetches it when the printer reaches it.
        /// Example: 30 orders on a printer already holding 10 show 40. An empty order list returns
        /// false without a message; a printer that cannot be watched returns false with one.
        /// </summary>
        private bool AddPending(string printer, int type, List<long> orders, string batchNO, PendingPars pars)
        {
            int size = orders.Count;
            if (size == 0)
            {
                return false;
            }
            PrintContext ctx = PrinterContext(printer);
            if (ctx == null)
            {
                Alert("访问打印机出错", false);
                return false;
            }
            ctx.pending.Add(new PendingData()
            {
                type = type,
                orders = orders,
                leftData = null,
                batchNO = batchNO,
                copies = pars.copies,
                pars = pars,
                seq = new RefValue<int>(0),
                cacheData = null
            });
            ctx.orderNum += size;
            ctx.ui.Field("orders").SetText(ctx.orderNum.ToString(), true);
            return true;
        }
        /// <summary>
        /// Submits at most one job per printer. A paused context (status 1) with a job is resumed.
        /// A job still printing refuses. With no job, PullTask prepares pending[0], and its data is
        /// printed with copies limited to 1..10 (0 gives 1, 15 gives 10). The task then becomes
        /// ctx.job, is mapped in jobToPrinter and leaves the queue. Returns false only when nothing
        /// could be submitted.
        /// </summary>
        private bool RunPrintTask(String printer, bool tip = false)
        {
            PrintContext ctx = PrinterContext(printer);
            if (ctx == null)
            {
                if (tip)
                {
                    Alert("未知错误", false);
                }
                return false;
            }
            JobData job;
            if (ctx.job != null)
            {
                if (ctx.status == 1)
                {
                    ctx.dev.ResumeJob(ctx.job.id);
                    return true;
                }
                if (ctx.job.printing)
                {
                    if (tip)
                    {
                        Alert("打印机正在打印", false);
                    }
                    return false;
                }
                job = ctx.job;
            }
            else
            {
                if (ctx.pending.Count == 0)
                {
                    if (tip)
                    {
                        Alert("没有打印任务", false);
                    }
                    // An empty queue counts as success, so PrintPlanOrders moves on to its next
                    // queue.
                    return true;
                }
                try
                {
                    if (!PullTask(ctx))
                    {
                        return true;
                    }
                }
                catch (DbException e) 
                {
                    try
                    {
                        ClearAllTask(ctx);
                    }
                    catch (DbException) { }
                    throw e;
                }
                // Both PendingData and the running PrintJob are assigned to JobData here, so the
                // code below reads only the fields they share.
                job = ctx.pending[0];
            }
            string name = OrderName(job.type);
            ctx.ui.Field("task").SetText(name);
            PrintTemplate t = GetTemplateById(job.template, printer);
            // The device comes from the loaded template, so it follows the template bound to this
            // printer name.
            ctx.dev = t.Printer;
            Printer dev = ctx.dev;
            ctx.ui.Field("status").SetText(string.Empty);
            List<PrintData> cacheData = job.cacheData;

            int count = cacheData.Count, id = 0, copies = 1;
            if (job.copies > 0)
            {
                copies = job.copies;
                if (copies > 10)
                {
                    copies = 10;
                }
            }
            //创建任务,提交任务
            try
            {
                id = dev.StartJob(name);
                for (int i = 0; i < count; ++i)
                {
                    PrintData data = cacheData[i];
                    for (int j = 0; j < copies; ++j)
                    {
                        t.PrintPages(data.Order, data.Tables);
                    }
                }
                dev.EndJob();
            }
            catch (DbException e)
            {
                try
                {
                    DB.Exec("sys_log_write", "print_error1");
                }
                catch (DbException) { }
                try
                {
                    ClearAllTask(ctx);
                }
                catch (DbException) { }
                throw e;
            }
            catch
            {
                try
                {
                    ClearAllTask(ctx);
                }
                catch { }
                Alert("创建打印任务失败", false);
                return false;
            }
            //创建打印记录
            ctx.job = new PrintJob()
            {
                id = id,
                type = job.type,
                orders = job.orders,
                cacheData = cacheData,
                template = job.template,
                printing = true,
                batchNO = job.batchNO,
                deleting = false,
                copies = job.copies
            };
            jobToPrinter[id] = ctx;
            ctx.pending.RemoveAt(0);
            //如果禁用了打印任务拆分功能 开始任务即认为打印完成
            if (disablePrintSplit)
            {
                SetPrinterStatus(id, 0, 0x80, "完成");
            }
            return true;
        }
        /// <summary>
        /// Prepares pending[0] so it holds cached data for at most printNum orders; mixed tasks go
        /// to PullMixedTask first. Without a cache, the first cacheNum orders are fetched. If more
        /// orders remain, the fetched part becomes a new task in front and this task keeps the
        /// rest. The method then recurses so the cached task is cut to printNum.
        /// </summary>
        private bool PullTask(PrintContext ctx)
        {
            PendingData data = ctx.pending[0];
            switch (data.type)
            {
                case OrderType.STOCK_SALES_SEND_BILL:
                case OrderType.STOCK_SALES_LOGISTICS:
                case OrderType.STOCK_PICKLIST:
                    break;
                default:
                    return PullMixedTask(ctx);
            }
            if (data.cacheData != null)
            {
                // Example: 120 orders, cacheNum 50, printNum 5. The first call fetches 50 into a
                // new front task and leaves 70 behind. The recursion splits 5 off that front task,
                // so each RunPrintTask prints 5 until the 50 are used, and then the 70 fetch their
                // next 50.
                if (data.pars.printNum < data.cacheData.Count)
                {
                    List<PrintData> curData = data.cacheData.GetRange(0, data.pars.printNum);
                    List<long> curOrders = data.orders.GetRange(0, data.pars.printNum);
                    data.cacheData = data.cacheData.GetRange(data.pars.printNum, data.cacheData.Count - data.pars.printNum);
                    data.orders = data.orders.GetRange(data.pars.printNum, data.orders.Count - data.pars.printNum);
                    ctx.pending.Insert(0, new PendingData()
                    {
                        type = data.type,
                        orders = curOrders,
                        cacheData = curData,
                        template = data.template,
                        batchNO = data.batchNO,
                        copies = data.copies,
                        pars = data.pars,
                        seq = data.seq
                    });
                }
                //PendingData一次只处理一个小任务(PrintPlanCfg.pickBillSize)
                return true;
            }
            bool newCache = true;
            List<long> tmpOrders = data.orders;
            if (data.pars.cacheNum < tmpOrders.Count)
            {
                tmpOrders = tmpOrders.GetRange(0, data.pars.cacheNum);
                newCache = false;
            }
            PrintTemplate template = GetTemplateById(data.pars.template, ctx.name);
            List<PrintData> newData;
            if (data.type == OrderType.STOCK_PICKLIST)
            {
                // A picklist always yields one PrintData, which printNum, set to the full order
                // count in PrintPicklist, never splits.
                PrintData pd = GetPicklistData(tmpOrders, template, true);
                newData = new List<PrintData>() { pd };
            }
            else
            {
                newData = GetBillPrintData(tmpOrders, template, data.seq, data.type);
            }
            if (newCache)
            {
                data.cacheData = newData;
                data.template = data.pars.template;
            }
            else
            {
                data.orders = data.orders.GetRange(data.pars.cacheNum, data.orders.Count - data.pars.cacheNum);
                ctx.pending.Insert(0, new PendingData()
                {
                    type = data.type,
                    orders = tmpOrders,
                    cacheData = newData,
                    template = data.pars.template,
                    batchNO = data.batchNO,
                    copies = data.copies,
                    pars = data.pars,
                    seq = data.seq
                });
            }
            return PullTask(ctx);
        }

        /// <summary>
        /// Selects the plan template id for a single type inside a mixed queue; unknown types give
        /// 0.
        /// </summary>
        private int Template(PendingPars pars, int type)
        {
            switch (type)
            {
                case OrderType.STOCK_SALES_SEND_BILL:
                    return pars.sendbill;
                case OrderType.STOCK_SALES_LOGISTICS:
                    return pars.logistics;
                case OrderType.STOCK_PICKLIST:
                    return pars.picklist;
            }
            return 0;
        }

        /// <summary>
        /// Same cached goods-column mask as GetBillPrintData, but for a template loaded by id and
        /// printer. Returns detail rows grouped by stockout_id, or null when the template has no
        /// goods_orders table.
        /// </summary>
        private Dictionary<long, IList<IDictionary<string, Object>>> GenOrderGoodsData(string str, int template, string printer)
        {
            PrintTemplate pt = GetTemplateById(template, printer);
            Dictionary<string, object> tag = pt != null ? (Dictionary<string, object>)pt.Tag : new Dictionary<string, object>
            {
                { "has_orders",true}, {"mask",31}
            };
            if (tag == null)
            {
                bool hasOrders = pt.ContainTable("goods_orders");
                if (hasOrders)
                {
                    int mask = 0;
                    //位置编号如果模板中存在
                    if (pt.TableRowTest("goods_orders", "[field='position_no']"))
                    {
                        mask |= 4;
                    }
                    if (pt.TableRowTest("goods_orders", "[field='batch_no']"))
                    {
                        mask |= 8;
                    }
                    if (pt.TableRowTest("goods_orders", "[field='expire_date']"))
                    {
                        mask |= 16;
                    }
                    if (pt.TableRowTest("goods_orders", "[field='price']"))
                    {
                        mask |= 1;
                    }
                    if (pt.TableRowTest("goods_orders", "[field='sales_price']"))
                    {
                        mask |= 2;
                    }
                    tag = new Dictionary<string, object>
                    {
                        { "has_orders",true}, {"mask",mask}
                    };
                }
                else
                {
                    tag = new Dictionary<string, object>
                    {
                        {"has_orders",false},
                    };
                }
                pt.Tag = tag;
            }
            Dictionary<long, IList<IDictionary<string, Object>>> goodsGroups = null;
            if (((bool)tag["has_orders"]))
            {
                RowSet allGoods = DB.Rows("stockout_order_detail_sales_batch_get", str, tag["mask"]);
                goodsGroups = GroupStockoutGoods(allGoods);
            }
            return goodsGroups;
        }
        /// <summary>
        /// Picklist variant for mixed tasks, using the same mask bits as GetPicklistData. Picklist
        /// numbers are reset (1) and orderCount is 0, so PullMixedTask fills order_count itself
        /// afterwards.
        /// </summary>
        private PrintData GenPicklistData(string str, int template, string printer)
        {
            PrintTemplate pt = GetTemplateById(template, printer);
            int? tag = pt != null ? (int?)pt.Tag : 7;
            if (tag == null)
            {
                tag = 0;
                if (pt.TemplateTest("[field='position_no']"))
                {
                    tag |= 1;
                }
                if (pt.TemplateTest("[field='batch_no']"))
                {
                    tag |= 2;
                }
                if (pt.TemplateTest("[field='expire_date']"))
                {
                    tag |= 4;
                }
                if (pt.TemplateTest("[field='logistics_no_list']"))
                {
                    tag |= 8;
                }
                pt.Tag = tag;
            }
            RowSet rows = DB.Rows("stockout_order_detail_sales_new_picklist", str, tag, 1, 0);
            return BuildPicklist(rows, 0);
        }
        /// <summary>
        /// Expands a mixed task into one single-type task per queue entry for its first chunk of
        /// orders. Entries are inserted at index 0 while walking the queue backwards, so they end
        /// up in queue order. Example: [sendbill, picklist] becomes [sendbill, picklist, original].
        /// The header rows are fetched once and shared by every bill type. The original task is
        /// removed if the chunk took all its orders, and otherwise keeps the remainder.
        /// </summary>
        private bool PullMixedTask(PrintContext ctx)
        {
            PendingData data = ctx.pending[0];
            bool newCache = true;
            List<long> tmpOrders = data.orders;
            // printNum is compared but cacheNum is used to slice; the plan sets both to
            // pickBillSize.
            if (data.pars.printNum < tmpOrders.Count)
            {
                tmpOrders = tmpOrders.GetRange(0, data.pars.cacheNum);
                newCache = false;
            }
            string ids = DB.ImportArray(tmpOrders);

            List<Row> curBatchUse = null;
            List<int> queue = data.pars.queue;
            int len = 0;
            for (int i = queue.Count - 1; i >= 0; --i)
            {
                int tmpl = Template(data.pars, queue[i]);
                //分拣单
                if (queue[i] == OrderType.STOCK_PICKLIST)
                {
                    PrintData pd = GenPicklistData(ids, tmpl, ctx.name);
                    pd.Order["order_count"] = tmpOrders.Count;
                    ctx.pending.Insert(0, new PendingData()
                    {
                        type = OrderType.STOCK_PICKLIST,
                        orders = tmpOrders,
                        cacheData = new List<PrintData>() { pd },
                        template = tmpl,
                        batchNO = data.batchNO,
                        pars = data.pars,
                        seq = data.seq
                    });
                    ++len;
                }
                else
                {
                    if (curBatchUse == null)
                    {
                        RowSet curBatch = DB.Rows("stockout_order_sales_batch_get", ids, 0, data.type);
                        curBatchUse = curBatch.ToList();
                    }
                    var goodsGroups = GenOrderGoodsData(ids, tmpl, ctx.name);
                    List<PrintData> cacheData = new List<PrintData>();
                    foreach (Row row in curBatchUse)
                    {
                        Dictionary<string, Object> newRow = row.ToDictionary();
                        IDictionary<string, Object> tmpOwner = GetOwnerDetail((int)row["owner_id"]);
                        if (tmpOwner != null)
                        {
                            foreach (KeyValuePair<string, Object> pair in tmpOwner)
                            {
                                newRow["owner_" + pair.Key] = pair.Value;
                            }
                        }
                        IDictionary<string, Object> warehouse = GetWarehouseDetail((int)row["warehouse_id"]);
                        if (warehouse != null)
                        {
                            foreach (KeyValuePair<string, Object> pair in warehouse)
                            {
                                newRow["warehouse_" + pair.Key] = pair.Value;
                            }
                        }
                        // The combined phone is stored as all_telno here, without the warehouse_
                        // prefix that GetBillPrintData uses.
                        string mobile = (string)row["receiver_mobile"];
                        string tel = (string)row["receiver_telno"];
                        if (!string.IsNullOrEmpty(mobile) && !string.IsNullOrEmpty(tel))
                        {
                            newRow["all_telno"] = mobile + "," + tel;
                        }
                        else
                        {
                            newRow["all_telno"] = mobile + tel;
                        }
                        newRow["picklist_orders"] = curBatchUse.Count;
                        // Example: the third of 8 headers with order_seq 3 gets "3/8".
                        newRow["picklist_seq_orders"] = row["order_seq"].ToString() + "/" + curBatchUse.Count;
                        if (goodsGroups != null)
                        {
                            IList<IDictionary<string, Object>> goods = goodsGroups[(long)row["stockout_id"]];
                            newRow["line_num"] = goods.Count;
                            cacheData.Add(new PrintData()
                            {
                                Order = newRow,
                                Tables = new Dictionary<string, IList<IDictionary<string, Object>>>() { { "goods_orders", goods } }
                            });
                        }
                        else
                        {
                            newRow["line_num"] = 0;
                            cacheData.Add(new PrintData()
                            {
                                Order = newRow,
                                Tables = new Dictionary<string, IList<IDictionary<string, Object>>>()
                            });
                        }
                    }

                    ctx.pending.Insert(0, new PendingData()
                    {
                        type = queue[i],
                        orders = tmpOrders,
                        cacheData = cacheData,
                        template = tmpl,
                        batchNO = data.batchNO,
                        copies = data.copies,
                        pars = data.pars,
                        seq = data.seq
                    });
                    ++len;
                }
            }
            if (newCache)
            {
                // len counts the inserted tasks, so the original task now sits at index len.
                ctx.pending.RemoveAt(len);
            }
            else
            {
                data.orders = data.orders.GetRange(data.pars.cacheNum, data.orders.Count - data.pars.cacheNum);
            }
            // The front task is now single-type with cached data, so PullTask only has to cut it
            // to printNum.
            return PullTask(ctx);
        }
        /// <summary>
        /// Example key: template 12 on printer "P1" gives "12__P1", so the same template on two
        /// printers is loaded and cached separately.
        /// </summary>
        private PrintTemplate GetTemplateById(int id, string printer)
        {
            string key = id + "__" + printer;
            if (templates.ContainsKey(key))
            {
                return templates[key];
            }
            templates[key] = PrintTemplate.Load(id, printer);
            return templates[key];
        }
        /// <summary>
        /// Creates a context on first use. It starts a watcher thread whose callback forwards job
        /// status to OnPrinterStatus; a thread id of 0 means watching failed and no context is
        /// made. A row cloned from the printer template is added to print_list, and the context is
        /// stored under the printer name.
        /// </summary>
        private PrintContext PrinterContext(string name)
        {
            if (printersMap.ContainsKey(name))
            {
                return printersMap[name];
            }
            int threadId = 0;
            //创建一个监听线程
            threadId = WatchPrinter(name, (jobId, type, val) =>
            {
                OnPrinterStatus(threadId, jobId, type, val);
            });
            if (threadId == 0)
            {
                return null;
            }
            Element box = Q("#template > table.printer tr").Clone();
            box.Field("printer").SetText(name, true);
            Q("#print_list").Append(box);
            PrintContext ctx = new PrintContext()
            {
                ui = box,
                thread = threadId,
                status = 0,
                pending = new List<PendingData>(),
                name = name,
                orderNum = 0,
                printed = 0
            };
            printersMap[name] = ctx;
            return ctx;
        }
        /// <summary>
        /// Applies a status to the context that owns jobId and shows its text. A job that is no
        /// longer ctx.job only has its stale mapping removed. 0x80 finishes the job: the printed
        /// count rises, the orders are marked printed on the server with one retry on a database
        /// error, and the next task starts. 0x100 drops the deleted job's orders from the count and
        /// starts the next task. Listed error codes are logged and may clear the queue.
        /// </summary>
        private void SetPrinterStatus(int jobId, int threadId, uint status, string text)
        {
            if (!jobToPrinter.ContainsKey(jobId))
            {
                return;
            }
            PrintContext ctx = jobToPrinter[jobId];
            ctx.status = status;
            ctx.ui.Field("status").SetText(text);
            //任务可能不属于这个ctx因为多线程的关系
            if (ctx.job == null || ctx.job.id != jobId)
            {
                jobToPrinter.Remove(jobId);
                return;
            }
            PrintJob curJob = ctx.job;
            switch (status)
            {
                case 0x80:
                    ctx.job = null;
                    jobToPrinter.Remove(jobId);
                    curJob.printing = false;
                    ctx.printed += curJob.orders.Count;
                    ctx.ui.Field("printed").SetText(ctx.printed.ToString());
                    try
                    {
                        string ids = DB.ImportArray(curJob.orders);
                        DB.Exec("stockout_order_printed", ids, curJob.type);
                    }
                    catch (DbException)
                    {
                        string ids = DB.ImportArray(curJob.orders);
                        DB.Exec("stockout_order_printed", ids, curJob.type);
                    }
                    try
                    {
                        RunPrintTask(ctx.name, false);
                    }
                    catch (DbException e)
                    {
                        ShowException(e);
                        Alert("打印中止，请检查剩余单据",true);
                    }
                    break;
                case 0x100:
                    ctx.orderNum -= curJob.orders.Count;
                    ctx.job = null;
                    jobToPrinter.Remove(jobId);
                    curJob.printing = false;
                    ctx.ui.Field("orders").SetText(ctx.orderNum.ToString());
                    try
                    {
                        RunPrintTask(ctx.name, false);
                    }
                    catch (DbException e)
                    {
                        ShowException(e);
                        Alert("打印异常，请检查剩余单据",true);
                    }
                    break;
                default:
                    //出现打印错误则进行记录
                    if (status == 0x40 || status == 0x02 || status == 0x20 || status == 0x200 || status == 0x400)
                    {
                        DB.Exec("sys_log_write", "printer_status", status);
                        // Clearing here depends on the server config
                        // stockout_print_stop_when_error; otherwise the queue waits for the
                        // printer.
                        if (DB.Cfg.Get("stockout_print_stop_when_error", false))
                        {
                            ClearAllTask(ctx);
                            Alert("打印机异常，已清除打印任务，请重新打印未完成单据！", true);
                        }
                    }
                    break;
            }
        }
        /// <summary>
        /// Handles only notifications of type 10. A value of 0 clears the status text. 0x80 and
        /// then 0x100 take priority and return early. Any other set bits are applied one after
        /// another, so the last matching bit wins: val 0x11 ends with status 0x10 and "正在打印...".
        /// </summary>
        private void OnPrinterStatus(int threadId, int jobId, int type, int val)
        {
            if (type == 10)
            {
                if (val == 0)
                {
                    SetPrinterStatus(jobId, threadId, 0, string.Empty);
                    return;
                }
                if ((val & 0x80) != 0)
                {
                    SetPrinterStatus(jobId,threadId, 0x80, "完成");
                    return;
                }
                if ((val & 0x100) != 0)
                {
                    SetPrinterStatus(jobId, threadId, 0x100, "已删除");
                    return;
                }
                if ((val & 0x01) != 0)
                {
                    SetPrinterStatus(jobId, threadId, 0x01, "暂停");
                }
                if ((val & 0x10) != 0)
                {
                    SetPrinterStatus(jobId, threadId, 0x10, "正在打印...");
                }
                if ((val & 0x02) != 0)
                {
                    SetPrinterStatus(jobId, threadId, 0x02, "未知错误");
                }
                if ((val & 0x08) != 0)
                {
                    SetPrinterStatus(jobId, threadId, 0x08, "正在联机...");
                }
                if ((val & 0x20) != 0)
                {
                    SetPrinterStatus(jobId, threadId, 0x20, "脱机");
                }
                if ((val & 0x40) != 0)
                {
                    SetPrinterStatus(jobId, threadId, 0x40, "缺纸");
                }
                if ((val & 0x200)!=0)
                {
                    SetPrinterStatus(jobId, threadId, 0x200, "无法打印");
                }
                if ((val & 0x400) != 0)
                {
                    SetPrinterStatus(jobId, threadId, 0x400, "打印机异常,请处理");
                }
            }
        }
        /// <summary>
        /// Groups detail rows by stockout_id, keeping their order within each group. A stockout
        /// with no detail rows gets no entry.
        /// </summary>
        public static Dictionary<long, IList<IDictionary<string, Object>>> GroupStockoutGoods(RowSet rows)
        {
            Dictionary<long, IList<IDictionary<string, Object>>> group = new Dictionary<long, IList<IDictionary<string, Object>>>();
            IList<IDictionary<string, Object>> listImpl;
            foreach (Row row in rows)
            {
                long k = (long)row["stockout_id"];
                if (!group.ContainsKey(k))
                {
                    listImpl = new List<IDictionary<string, Object>>();
                    group[k] = listImpl;
                }
                else
                {
                    listImpl = group[k];
                }
                listImpl.Add(row);
            }
            return group;
        }

        /// <summary>
        /// Opens a goods summary for the checked orders after checking they all share one
        /// warehouse. The first nonzero warehouse id is the reference and any differing row fails
        /// the check.
        /// </summary>
        [Click("#btn_select_gather")]
        private void OnClickSelectGather()
        {
            Element trs = Q("#trade_list");
            List<long> selectedTr = trs.SelectedRowsId();
            if (selectedTr.Count == 0)
            {
                Alert("请选择要汇总的订单",false);
                return;
            }

            //验证出库单的仓库是否一致
            int warehouseId = 0;
            bool flag = true;
            Action<Element> each = element =>
            {
                if (warehouseId == 0)
                {
                    warehouseId = element.GetData("warehouse_id", 0);
                }
                else if (warehouseId != element.GetData("warehouse_id", 0))
                {
                    flag = false;
                }
            };
            ForEach(each, "#trade_list>tr:checked");
            if (!flag)
            {
                Alert("所选订单仓库不一致,请重新选择!!!",false);
                return;
            }

            Dictionary<string, Object> args = new Dictionary<string, Object>();
            args["ids"] = 0;
            args["title"] = "货品汇总";
            args["sqls"] = new Dictionary<int, string> { { 0, "stockout_order_print_goods_query" } };
            args["type"] = 3;
            args["stockout_ids"] = selectedTr;
            DoModal<CommonDetailWindow, Dictionary<string, Object>>(null, args);
        }

        /// <summary>
        /// Writes the checked ids to sys_import_tmp for the weighing window, then rebinds the rows
        /// whatever the dialog returns.
        /// </summary>
        [Command("#mnu_batch_weighing")]
        void OnWeightMuSelectGoodsWeight()
        {
            Element trs = Q("#trade_list");
            List<long> selectedTrades = trs.SelectedRowsId();
            if (selectedTrades.Count == 0)
            {
                Alert("请选择要称重的订单", false);
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(selectedTrades));
            if (DoModal<StockSalesBatchWeighingWindow, bool>(null, false) == IDOK)
            { }
            RefreshSelectedTrades();
        }

        /// <summary>
        /// Passes -1 so the procedure receives only the ids, then refreshes the goods, position and
        /// log tabs so they show the new names.
        /// </summary>
        [Command("#mnu_refresh_goods_name")]
        void OnCommandRefreshGoodsName(Element e)
        {
            BatchProcess("stockout_order_refresh_goods_name", "刷新可能导致系统货品信息和已打印单据上货品信息不一致，确定刷新？", "货品名称 刷新失败原因", -1);
            Q("#goods_list").Xcall("refresh");
            Q("#stockout_order_detail_position_list").Xcall("refresh");
            Q("#log_list").Xcall("refresh");
        }
    }
}
