/*
 * Queries non-sales stockout orders and acts on the selected ones. OnLoad may pre-fill the filter
 * bar from the args dictionary, attaches the bottom lists to their database calls, and then runs
 * the first search. Clicking a row fills the bottom tabs through BindTab and OnBindTab. The check,
 * uncheck, cancel, consign, submit, edit, flag and sync actions each send the selected ids to a
 * named database call. They show any returned error rows in an ErrorListWindow kept in errorWin,
 * then rebind the affected rows. Printing builds one PrintData per order header, with its goods
 * lines grouped by stockout_id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using System.Windows.Forms;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// Args is optional. Only the keys name, owner_id and warehouse_id are read, all of them in
    /// OnLoad.
    /// </summary>
    [Window(View="stock_out/stockout_unsales/stockout_query.html", Title="出库单管理", Style=Style.WS_OVERLAPPEDWINDOW, Width=700, Height=350)]
    class StockOutQueryWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Holds the error list window opened by the latest action, and each new failure overwrites
        /// it. OnUnload closes whichever one is held and ignores a DbException from doing so.
        /// </summary>
        private ErrorListWindow errorWin;

        public StockOutQueryWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            // Pre-filling happens only when a name key is present, so owner_id and warehouse_id
            // given without name are ignored.
            if (args != null && args.ContainsKey("name"))
            {
                if (args.ContainsKey("owner_id"))
                    Q("[qp='owner_id']").SetValue(args["owner_id"].ToString());
                if (args.ContainsKey("warehouse_id"))
                    Q("[qp='warehouse_id']").SetValue(args["warehouse_id"].ToString());
                // Each known name sets the source type and status filters to fixed values before
                // the first search. An unknown name leaves both filters as they were.
                switch (args["name"].ToString())
                {
                    case "purchase_return_stockout_check_count":
                        Q("[qp=src_order_type]").SetValue(3);
                        Q("[qp=status]").SetValue(50);
                        break;
                    case "other_stockout_check_count":
                        Q("[qp=src_order_type]").SetValue(8);
                        Q("[qp=status]").SetValue(50);
                        break;
                    case "transfer_stockout_check_count":
                        Q("[qp=src_order_type]").SetValue(6);
                        Q("[qp=status]").SetValue(50);
                        break;
                    case "pd_stockout_check_count":
                        Q("[qp=src_order_type]").SetValue(5);
                        Q("[qp=status]").SetValue(50);
                        break;
                }
            }
            // Each bottom list is attached to the same database call that OnBindTab later binds it
            // with.
            Q("#stockout_order_detail_list").Xcall("attach", "stockout_order_detail_get_by_stockoutid");
            Q("#stockout_order_detail_position_list").Xcall("attach", "stockout_order_detail_position_get");
            Q("#stockout_order_log_list").Xcall("attach", "stock_inout_log_get_by_stock");
            Q("#note_list").Xcall("attach", "common_order_note_get");
            // Searching last means the pre-filled filters are already set when the first page is
            // loaded.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(1);
            }
            catch (DbException)
            {
            }
            // Cleared so that a later unload does not try to end the same dialog again.
            errorWin = null;
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Gathers every [qp] field inside the .flat_bar filter bar into the single query
            // string used by the paged query.
            string doc = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_order_list").DbPageBind("stockout_order_unsales_query", doc);
            // A new search blanks the note count and re-attaches the note list, so the note panel
            // stops showing the order that was selected before.
            Q("#note_count").SetValue(string.Empty);
            Q("#note_list").Xcall("attach", "common_order_note_get");
        }

        [Click("#btn_check")]
        [Command("#mnu_stockout_check")]
        void OnClickCheck()
        {
            // Check, uncheck, cancel, consign and submit all follow this sequence: select,
            // confirm, import the ids, call, show errors, rebind.
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要审核的出库单");
                return;
            }
            if (!Confirm("确定审核吗?"))
            {
                return;
            }
            // The imported id string is the first argument to the check call, followed by two zero
            // arguments passed unchanged.
            string strIds = DB.ImportArray(ids);
            RowSet rows = DB.Rows("stockout_check_unsales", strIds, 0, 0);
            // Each returned row is one failed order with its stockout_no and error text. The
            // selected rows are rebound whether or not errors came back.
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams { Title = "非销售出库单审核错误列表", Key = "rec_id", Head = new TupleList { { "stockout_no", "出库单" }, { "error", "错误原因" } }, Rows = rows });
            }
            RefreshSelectedStockoutOrder();
        }

        private void RefreshSelectedStockoutOrder()
        {
            // Rebinds only the selected rows, keyed by stockout_id and using the list's own query
            // name, so they show their new state without reloading the page.
            RebindSelected("#stockout_order_list", "stockout_order_cur_select", "stockout_id", "stockout_order_unsales_query", true);
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // The flag editor is modal, so the flag dropdown and the change-flag menu are
            // refreshed only after it closes.
            DoModal<FlagWindow, int>(null, 10);
            Q("#stockout_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Switching tabs rebinds the newly opened tab for the row that is currently checked.
            OnClickStockOrderList();
        }

        /// <summary>
        /// BindTab passes in the name of a tab, and each case fills only that tab's list. The log
        /// tab takes the source order id before the stockout id plus a trailing 2. The note tab
        /// takes 8 and 0 ahead of the stockout id.
        /// </summary>
        void OnBindTab(string name, Element el, long stockoutId, long SrcOrderId)
        {
            switch (name)
            {
                case "stockout_order_detail": el.Q("#stockout_order_detail_list").DbBind("stockout_order_detail_get_by_stockoutid", stockoutId); break;
                case "stockout_order_detail_position": el.Q("#stockout_order_detail_position_list").DbBind("stockout_order_detail_position_get", stockoutId); break;
                case "stockout_order_log": el.Q("#stockout_order_log_list").DbBind("stock_inout_log_get_by_stock", SrcOrderId, stockoutId,2); break;
                case "note_list": Q("#note_list").DbBind("common_order_note_get", 8, 0, stockoutId); break;
            }
        }

        [ClickTR("#stockout_order_list")]
        void OnClickStockOrderList()
        {
            // With no checked row, nothing in the detail area is changed.
            Element tr = Q("#stockout_order_list>tr:checked");
            if (tr == null) return;
            int flag = tr.GetData("flag_id", 0);
            Q("#stockout_flag").SetValue(flag);
            long stockoutId = tr.RecId();
            int noteCount = tr.GetData("note_count", 0);
            // src_order_id is read as an int and reaches OnBindTab as the log tab's first
            // argument.
            int SrcOrderId = tr.GetData("src_order_id", 0);
            // A count of zero shows as blank rather than 0.
            Q("#note_count").SetValue((noteCount > 0) ? noteCount.ToString() : string.Empty);
            BindTab("#bottom_tabs", OnBindTab, stockoutId, SrcOrderId);
        }

        [Click("#btn_uncheck")]
        [Command("#mnu_stockout_rejectcheck")]
        void OnClickUnCheck()
        {
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要反审核的出库单");
                return;
            }
            if (!Confirm("确定反审核出库单吗?"))
            {
                return;
            }
            string strIds = DB.ImportArray(ids);
            // The uncheck call takes only the imported ids, with no trailing arguments.
            RowSet rows = DB.Rows("stockout_check_unsales_writeoff", strIds);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams { Title = "非销售出库单反审核错误列表", Key = "rec_id", Head = new TupleList { { "stockout_no", "出库单" }, { "error", "错误原因" } }, Rows = rows });
            }
            RefreshSelectedStockoutOrder();
        }

        [Click("#btn_order_can")]
        [Command("#mnu_stockout_cancel")]
        void OnClickCancel()
        {
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要取消的出库单");
                return;
            }
            if (!Confirm("确定取消出库单吗?"))
            {
                return;
            }
            string strIds = DB.ImportArray(ids);
            RowSet rows = DB.Rows("stockout_check_unsales_cancel", strIds);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams { Title = "非销售出库单取消错误列表", Key = "rec_id", Head = new TupleList { { "stockout_no", "出库单" }, { "error", "错误原因" } }, Rows = rows });
            }
            RefreshSelectedStockoutOrder();
        }

        [Click("#btn_add_note")]
        void OnAddNote()
        {
            Element tr = Q("#stockout_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择出库单");
                return;
            }
            long stockoutId = tr.RecId();
            // The note editor receives type 8 and the order id. After OK, the new total is read
            // back from the same dictionary under noteCount.
            Dictionary<string, object> doc = new Dictionary<string, object> { { "type", 8 }, { "orderId", stockoutId } };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, doc) == IDOK)
            {
                // The count is stored on the row's data as well as displayed, so selecting the row
                // again later shows the new count without requerying.
                Q(String.Format("#stockout_order_list > tr[rec_id={0}]", stockoutId)).SetData("note_count", doc["noteCount"]);
                Q("#note_count").SetValue(doc["noteCount"]);
                Q("#note_list").Xcall("refresh");
            }
        }        

        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        void OnModifyNote()
        {
            Element tr = Q("#note_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择便签");
                return;
            }
            // Editing an existing note passes its recId and current message text instead of a type
            // and order id.
            Dictionary<string, object> doc = new Dictionary<string, object> { { "recId", tr.RecId() }, { "message", tr.Field("message").GetText() } };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, doc) == IDOK)
            {
                Q("#note_list").Xcall("refresh");
            }
        }

        [Command("#mnu_stockout_consign")]
        void OnClickConsign()
        {
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要发货的出库单");
                return;
            }
            if (!Confirm("确定发货?"))
            {
                return;
            }
            string strIds = DB.ImportArray(ids);
            RowSet rows = DB.Rows("stockout_consign_unsales", strIds, 0, 0);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams { Title = "非销售出库单发货错误列表", Key = "rec_id", Head = new TupleList { { "stockout_no", "出库单" }, { "error", "错误原因" } }, Rows = rows });
            }
            RefreshSelectedStockoutOrder();
        }

        [DblClickTR("#stockout_order_list")]
        void OnDoubleClickList()
        {
            // Only a result of 1 from the stockout editor triggers a refetch of that one row.
            Element tr = Q("#stockout_order_list>tr:checked");
            long stockoutId = tr.RecId();
            if (DoModal<StockOutNewWindow, Dictionary<string, long>>(null, new Dictionary<string, long> { { "stockoutId", stockoutId } }) == 1)
            {
                RefreshStockoutOrder(stockoutId);
            }
        }

        void RefreshStockoutOrder(long stockoutId)
        {
            // Refetches one order and binds it into its existing row, found by rec_id, using the
            // list query's name so the columns match.
            Row info = DB.Row("stockout_order_unsales_get", stockoutId);
            Element tr = Q(String.Format("#stockout_order_list > tr[rec_id={0}]", stockoutId));
            tr.Bind(info, "stockout_id", "stockout_order_unsales_query");
        }

        [Command("#mnu_stockout_submit")]
        void OnStockoutSubmit()
        {
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要处理的出库单");
                return;
            }
            if (!Confirm("确定递交出库单吗?"))
            {
                return;
            }
            string strIds = DB.ImportArray(ids);
            RowSet rows = DB.Rows("stockout_order_submit", strIds);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams { Title = "出库单递交错误列表", Key = "rec_id", Head = new TupleList { { "stockout_no", "出库单" }, { "error", "错误原因" } }, Rows = rows });
            }
            RefreshSelectedStockoutOrder();
        }

        [Command("#mnu_stockout_edit")]
        void OnStockoutEdit()
        {
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要处理的出库单");
                return;
            }
            if (!Confirm("确定要返回编辑出库单吗?"))
            {
                return;
            }
            string strIds = DB.ImportArray(ids);
            RowSet rows = DB.Rows("stockout_order_edit", strIds);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams { Title = "出库单返回编辑错误列表", Key = "rec_id", Head = new TupleList { { "stockout_no", "出库单" }, { "error", "错误原因" } }, Rows = rows });
            }
            // Unlike the other actions, returning to edit reloads the whole list instead of
            // rebinding only the selected rows.
            Q("#stockout_order_list").Xcall("refresh");
        }

        [SelectChanged("#stockout_flag")]
        [Command("#mnu_chg_flag > li")]
        void OnChgFlag(Element e)
        {
            // When a dropdown change picks an option marked unuse, the value is reset to 0 and
            // nothing is saved. Menu items skip this test.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            int len = ids.Count;
            if (len == 0)
            {
                Alert("请选择要修改的出库单");
                return;
            }
            if (!Confirm("确定要修改标记吗?"))
            {
                return;
            }
            // A menu item carries the flag in its value attribute, defaulting to 0, while the
            // dropdown supplies its selected value.
            object value = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
            // The ids are first written through sys_import_tmp as JSON. The flag call then
            // receives only the value, so these two calls must run in this order.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("stockout_order_unsales_chg_flag", value);
            RefreshSelectedStockoutOrder();
        }

        //回传状态修改
        [Command("#mnu_chg_sync > li")]
        void OnChgSync(Element e)
        {
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            int len = ids.Count;
            if (len == 0)
            {
                Alert("请选择要修改的出库单");
                return;
            }
            if (!Confirm("确定要修改回传状态吗？"))
            {
                return;
            }
            object value = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            // Uses the same temporary import as the flag change, then a sync call with a fixed
            // order type of 2. Unlike the flag change, failures come back as rows.
            int orderType = 2;
            RowSet rows = DB.Rows("stockout_order_chg_sync", value, orderType);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams { Title = "出库单修改回传状态错误列表", Key = "rec_id", Head = new TupleList { { "stockout_no", "出库单" }, { "error", "错误原因" } }, Rows = rows });
            }
            RefreshSelectedStockoutOrder();
        }

        [Click("#btn_print")]
        void OnClickPrint()
        {
            List<long> data = Q("#stockout_order_list").SelectedRowsId();
            if (data.Count == 0)
            {
                Alert("请选择要打印的出库单");
                return;
            }
            // The source order type comes from the first checked row that Q finds and is applied
            // to every selected order.
            int orderType = Q("#stockout_order_list > tr:checked").GetData("src_order_type", 0);
            object sortType = Q("#print_otherout_sort_type").GetValue();

            // A null result means the settings dialog was dismissed, so nothing prints.
            Dictionary<string, object> doc = CommonPrintSettingWindow.Get(this, 1);
            if (doc == null) return;
            switch (doc["action"].ToString())
            {
                case "preview":
                    // The preview asks for data through the callback. Only if it returns IDOK does
                    // control fall through to print, which reloads the template with the chosen
                    // printer.
                    if (DoModal<PrintPreviewWindow, PrintPreviewParams>(null, new PrintPreviewParams
                        {
                            Template = doc["template"].ToInteger(),
                            Orders = data,
                            More = true,
                            Other = sortType,
                            GetPrintData = (printTemplate, orders, sort) => GetStockoutData(orders, printTemplate, sort, orderType, this),
                        }) != IDOK)
                        break;
                    goto case "print";
                case "print":
                    var template = PrintTemplate.Load(doc["template"].ToInteger(), doc["printer"].ToString(), false);
                    var printData = GetStockoutData(data, template, sortType, orderType, this);
                    // A null result means GetStockoutData has already shown a database error in
                    // this window.
                    if (printData == null) break;
                    // Each order is printed as a separate job with its own goods table.
                    foreach (var printDataSet in printData)
                    {
                        PrintTemplate.SimplePrint(template, "出库单", printDataSet.Order, printDataSet.Tables);
                    }
                    break;
            }  
        }

        // Other windows print a stockout with it too (the packing screen): a server error is
        // shown in owner, or thrown to the caller when none is given.
        internal static List<PrintData> GetStockoutData(List<long> ids, PrintTemplate doc, object sortType, int orderType, Window owner = null)
        {
            // The header query receives the imported ids and order type, while the detail query
            // below receives only the sort value.
            string strIds = DB.ImportArray(ids);
            int sort = sortType.ToInteger();
            RowSet rowsOrderInfo = DB.Rows("stockout_order_print_info", strIds, orderType);
            // With no template, goods lines are always loaded. Otherwise they are loaded only when
            // the template contains a goods_orders table.
            var needGoods = doc == null ? true : doc.ContainTable("goods_orders");
            Dictionary<long, IList<IDictionary<string, Object>>> orderGoodsRows = null;
            if (needGoods)
            {
                // Only the goods query is inside this try, so an error from the header query above
                // propagates even when an owner is given.
                try
                {
                    RowSet rowsOrderGoods = DB.Rows("stockout_order_detail_print_info", sort);
                    orderGoodsRows = RowsToGoodsMap(rowsOrderGoods);
                }
                catch (DbException ex) { if (owner == null) throw; owner.ShowException(ex); return null; }
            }
            List<PrintData> data = new List<PrintData>();
            foreach (Row orderInfo in rowsOrderInfo)
            {
                var order = orderInfo.ToDictionary();
                if (needGoods)
                {
                    // line_num is the count of goods lines, for example 3 for an order with three
                    // detail rows. An order with no lines, or any order when goods are not needed,
                    // gets 0 and a null goods_orders table. Each header row yields exactly one
                    // PrintData.
                    if (orderGoodsRows.ContainsKey(order["stockout_id"].ToLong()))
                    {
                        var goodsInfo = orderGoodsRows[(long)order["stockout_id"]];
                        order["line_num"] = goodsInfo.Count;
                        data.Add(new PrintData
                        {
                            Order = order,
                            Tables = new Dictionary<string, IList<IDictionary<string, Object>>> 
                            {
                                { "goods_orders", goodsInfo },
                            },
                        });
                    }
                    else
                    {
                        order["line_num"] =0;
                        data.Add(new PrintData
                        {
                            Order = order,
                            Tables = new Dictionary<string, IList<IDictionary<string, Object>>> 
                            {
                                { "goods_orders", null },
                            },
                        });
                    } 
                }
                else
                {
                    order["line_num"] = 0;
                    data.Add(new PrintData
                    {
                        Order = order,
                        Tables = new Dictionary<string, IList<IDictionary<string, Object>>> 
                            {
                                { "goods_orders", null },
                            },
                    });
                }
            }
            return data;
        }

        /// <summary>
        /// Groups detail rows by stockout_id, keeping the query's row order within each order, and
        /// copies a fixed set of columns into a new dictionary for each line.
        /// </summary>
        static Dictionary<long, IList<IDictionary<string, Object>>> RowsToGoodsMap(RowSet rows)
        {
            Dictionary<long, IList<IDictionary<string, Object>>> map = new Dictionary<long, IList<IDictionary<string, Object>>>();
            IList<IDictionary<string, Object>> arr;
            foreach (Row row in rows)
            {
                // The value is unboxed directly to long, so the column must come back as a 64-bit
                // integer or the cast throws.
                long orderId = (long)row["stockout_id"];
                if (!map.ContainsKey(orderId))
                {
                    arr = new List<IDictionary<string, Object>>();
                    map[orderId] = arr;
                }
                else arr = map[orderId];
                IDictionary<string, Object> item = new Dictionary<string, Object>        
                {
                    {"defect", row["defect"] },
                    {"spec_no", row["spec_no"] },
                    { "goods_no", row["goods_no"] },
                    { "goods_name", row["goods_name"] }, 
                    { "spec_code", row["spec_code"] },
                    { "spec_name", row["spec_name"] },
                    { "brand_id", row["brand_id"] },
                    { "barcode", row["barcode"] },
                    { "num", row["num"] },
                    { "base_unit", row["base_unit"] },
                    { "box_num", row["box_num"] },
                    { "unit_ratio", row["unit_ratio"] },
                    { "position_no", row["position_no"] },
                    { "batch_no", row["batch_no"] },
                    { "expire_date", row["expire_date"] },
                    { "weight", row["weight"] },
                    { "remark", row["remark"] },
                };
                // seq numbers lines from 1 within each order. For example, rows for orders 7, 7
                // and 9 get seq 1, 2 and 1.
                item["seq"] = arr.Count + 1;
                arr.Add(item);
            }
            return map;
        }
    }
}
