/*
 * Lists consumable stock-out orders and runs batch status actions, flag changes, notes and
 * printing on the rows selected in that list. A search binds the paged list. Clicking a row fills
 * the flag selector and the note count, then binds the open bottom tab to that order's id. Each
 * batch action sends the selected ids as one JSON array to a database call. Any rows that call
 * returns are shown as an error list, and the selected rows are then rebound. Printing gathers
 * header rows and detail rows, groups the details by order id, and prints one document per order.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;
using STD = RaldeRix.Config.StandardTableColumn;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "consume/consume_stock_out_manange.html",Style = Style.WS_OVERLAPPED, Title = "耗材品出库单管理", Width = 900, Height = 600)]
    public class ConsumeStockOutManangeWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Holds the error window opened most recently by showErrorList; it is only assigned here.
        /// </summary>
        private ErrorListWindow errorWin;

        public ConsumeStockOutManangeWindow()
        {
        }

        protected override void OnLoad()
        {
            // The list is filled as soon as the window opens, so the user starts with the
            // unfiltered result.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Builds one query string from the [qp] inputs inside .flat_bar; the paged bind passes
            // it on as the only argument.
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_order_list")
                .DbPageBind("consume_stock_out_query", new object[] { qp });
            // After a new search no row is checked yet, so the note count from the earlier
            // selection is cleared.
            Q("#note_count").SetValue(string.Empty, true);
            Q("#note_list").Xcall("attach", "common_order_note_get");
        }

        [ClickTR("#stockout_order_list")]
        void OnClickTrOrderList()
        {
            // Also runs on every tab switch, so it must handle the case where no row is checked.
            var trChecked = Q("#stockout_order_list>tr:checked");
            if (trChecked == null) {
                Q("#note_count").SetValue(string.Empty, true);
                return;
            }
            int flagId = trChecked.GetData("flag_id", 0);
            Q("#stockout_flag").SetValue(flagId, true);
            int noteCount =  trChecked.GetData("note_count", 0);
            // A count of 0 shows as an empty label, not as "0".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);
            int consumeOutId = trChecked.GetData("consume_out_id", 0);
            // BindTab hands the id on to OnBindTab for the active tab, so only that tab's list is
            // queried.
            BindTab("#bottom_tabs", OnBindTab, consumeOutId);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Switching tabs re-reads the checked row so the newly opened tab is bound to the same
            // order.
            OnClickTrOrderList();
        }

        void OnBindTab(string name, Element el, long consumeOutId)
        {
            // Each case binds one tab's list for the given order; a tab name with no case binds
            // nothing.
            switch(name) {
                case "stockout_order_detail":
                    el.Q("#stockout_order_detail_list")
                        .DbBind("consume_stock_out_detail_get_by_consumeoutid", new object[] { consumeOutId});
                    break;
                case "stockout_order_log":
                    el.Q("#stockout_order_log_list")
                        .DbBind("consume_inout_log_get_by_stock", new object[] { consumeOutId, 2 });
                    break;
                case "note_list":
                    // The note list is looked up from the window, not from the tab element, and is
                    // keyed by order type plus order id.
                    Q("#note_list").DbBind("common_order_note_get", 
                            new object[] { (int)OrderType.ConsumeStockOut, 0, consumeOutId });
                    break;
            }
        }

        [DblClickTR("#stockout_order_list")]
        void OnDbClickOrderlist()
        {
            var tr = Q("#stockout_order_list>tr:checked");
            // The id of the double-clicked order goes into a dictionary that is passed to the edit
            // dialog.
            long consumeoutId = tr.RecId();
            var args = new Dictionary<string, long> {
                { "consumeoutId", consumeoutId }
            };
            if (DoModal<ConsumeStockOutWindow, Dictionary<string, long>>(null, args) == IDOK) {
                // Only the edited row is reloaded, and only when the dialog returns OK.
                RefreshConsumeOutOrder(consumeoutId);
            }
        }

        void RefreshConsumeOutOrder(long consumeoutId)
        {
            // Fetches the one order again and rebinds the table row whose rec_id matches, using
            // the query's column layout so the row looks the same as a search result.
            Row row = DB.Row("consume_stock_out_get_by_id", new object[] { consumeoutId });
            var view = Q(string.Format("#stockout_order_list > tr[rec_id={0}]", consumeoutId));
            view.Bind(row, STD.CONSUME_OUT_ID, "consume_stock_out_query");
        }

        void RefreshSelectedStockOutOrder()
        {
            // Reloads every selected row through the current-selection query, keyed by
            // CONSUME_OUT_ID, so status changes show without a full search.
            RebindSelected("#stockout_order_list", "consume_stock_out_cur_select", 
                    STD.CONSUME_OUT_ID, "consume_stock_out_query");
        }

        [Command("#mnu_stockout_submit"), Click("#btn_deliver")]
        void OnClickDeliver()
        {
            // Runs from both the menu command and the toolbar button; unlike the other batch
            // actions, it asks for no confirmation.
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择要处理的耗材出库单");
                return;
            }
            string idsJson = DB.ImportArray(ids);
            // The returned rows are the orders that failed; an empty set means every order went
            // through.
            RowSet rows = DB.Rows("consume_stock_out_submit", new object[] { idsJson });
            showErrorList(rows, "耗材出库单递交错误列表");
            // The selected rows are reloaded even when some orders failed, so the successful ones
            // show their new state.
            RefreshSelectedStockOutOrder();
        }

        [Command("#mnu_stockout_uncheck")]
        void OnClickUnCheck()
        {
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择需要驳回审核的耗材出库单");
                return;
            }
            if (!Confirm("确定驳回审核耗材出库单吗?"))
                return;
            string idsJson = DB.ImportArray(ids);
            // Same pattern as submit: selected ids as a JSON array in, failed rows out, then the
            // selection is reloaded.
            RowSet rows = DB.Rows("consume_stock_out_uncheck", new object[] { idsJson });
            showErrorList(rows, "耗材出库单驳回审核错误列表");
            RefreshSelectedStockOutOrder();
        }

        [Command("#mnu_stockout_check"), Click("#btn_check")]
        void OnClickCheck()
        {
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择需要审核的耗材出库单");
                return;
            }
            if (!Confirm("确定审核耗材出库单吗?"))
                return;
            string idsJson = DB.ImportArray(ids);
            // Same pattern as submit: selected ids as a JSON array in, failed rows out, then the
            // selection is reloaded.
            RowSet rows = DB.Rows("consume_stock_out_check", new object[] { idsJson });
            showErrorList(rows, "耗材出库单审核错误列表");
            RefreshSelectedStockOutOrder();
        }

        [Command("#mnu_stockout_edit"), Click("#btn_edit")]
        void OnClickEdit()
        {
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择要处理的耗材出库单");
                return;
            }
            if (!Confirm("确定要返回编辑耗材出库单吗?"))
                return;
            string idsJson = DB.ImportArray(ids);
            // Same pattern as submit: selected ids as a JSON array in, failed rows out, then the
            // selection is reloaded.
            RowSet rows = DB.Rows("consume_stock_out_edit", new object[] { idsJson });
            showErrorList(rows, "耗材出库单返回编辑错误列表");
            RefreshSelectedStockOutOrder();
        }

        void showErrorList(RowSet rows, string title)
        {
            // No window opens when every order succeeded. Otherwise rows are keyed by REC_ID and
            // show the order number and the "error" column.
            if (rows.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                            Title = title,
                            Key = STD.REC_ID,
                            Head = new TupleList { 
                                    { STD.CONSUME_OUT_NO, "耗材出库单号" }, 
                                    { "error", "错误原因" }
                                }, 
                            Rows = rows
                        });
            }
        }

        [Click("#btn_print")]
        void OnClickPrint()
        {
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择要打印的耗材出库单");
                return;
            }

            // The sort choice is read before the settings dialog opens and is passed to both the
            // preview and the print paths.
            object sort = Q("#print_stockout_sort_type").GetValue();
            var dictSetting = CommonPrintSettingWindow.Get(this, (int)DocumentType.ConsumeStockOut, true);
            // A null result means the settings dialog was cancelled, so nothing is printed.
            if (dictSetting == null)
                return;
            switch(dictSetting["action"].ToString()) {
                case "preview":
                    // Adapts GetConsumeStockOutData to the parameter order the preview window
                    // expects: template, ids, sort.
                    Func<PrintTemplate, List<long>, object, List<PrintData>> f = (doc, orders, ssort)=> {
                        return GetConsumeStockOutData(orders, doc, ssort);
                    };
                    var args = new PrintPreviewParams {
                        Template = (dictSetting["template"]).ToInteger(),
                        Orders = ids,
                        More = true,
                        Other = sort,
                        GetPrintData =  f
                    };
                    if (DoModal<PrintPreviewWindow, PrintPreviewParams>(null, args) == IDOK)
                        goto case "print";
                    break;
                case "print":

                    // Loads the chosen template for the chosen printer; this template also decides
                    // whether detail rows are fetched.
                    var doc = PrintTemplate.Load((dictSetting["template"]).ToInteger(), dictSetting["printer"].ToString(), false);

                    List<PrintData> yls = GetConsumeStockOutData(ids, doc, sort);
                    // Null means the detail query failed and its error was already shown, so
                    // nothing is printed.
                    if (yls == null)
                        break;
                    foreach (var datItem in yls) {
                        // Each order is printed as its own document, with its header fields and
                        // its detail table.
                        PrintTemplate.SimplePrint(doc, "耗材出库单", datItem.Order, datItem.Tables);
                    }
                    break;
            }
        }

        List<PrintData> GetConsumeStockOutData(List<long> ids, PrintTemplate doc = null, object sortType = null)
        {
            string idsJson = DB.ImportArray(ids);
            int nSortType = sortType.ToInteger();
            RowSet rows = DB.Rows("consume_stock_out_print_info", new object[] {idsJson});
            // With no template, details are always fetched. With a template, they are fetched only
            // when it contains the consume_goods_orders table.
            bool bRequiredGoods = doc != null ? doc.ContainTable("consume_goods_orders") : true;
            
            Dictionary<long, IList<IDictionary<string, object>>> dictGoods = null;
            if (bRequiredGoods) {
                try {
                    RowSet gr = DB.Rows("consume_stock_out_detail_print_info", new object[] {nSortType});
                    dictGoods = RowsToGoodsMap(gr);
                } catch(DbException e) {
                    ShowException(e);
                    // Returns null, not a partial list, so the caller can tell a failure apart
                    // from an empty result.
                    return null;
                }
            }
            var yls = new List<PrintData>();
            foreach (Row order in rows) {
                var h = order.ToDictionary();
                if (bRequiredGoods) {
                    // Orders with no detail rows still print, with line_num 0 and a null goods
                    // table.
                    if (dictGoods.ContainsKey(h["consume_out_id"].ToLong())) {
                        var goodsList = dictGoods[(long)h["consume_out_id"]];
                        // line_num is the number of detail lines for this order, e.g. 3 grouped
                        // rows give line_num 3.
                        h["line_num"] = goodsList.Count;
                        yls.Add(new PrintData {
                            Order = h,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>> { 
                                    { "consume_goods_orders", goodsList },
                                }
                        });
                    } else {
                        h["line_num"] = 0;
                        yls.Add(new PrintData{
                            Order = h,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>> { 
                                    { "consume_goods_orders", null },
                                }
                        });
                    }
                } else {
                    // When the template does not use details, every order gets line_num 0 and a
                    // null table.
                    h["line_num"] = 0;
                    yls.Add(new PrintData{
                        Order = h,
                        Tables = new Dictionary<string, IList<IDictionary<string, object>>> { 
                                    { "consume_goods_orders", null },
                                }
                        });
                }
            }
            return yls;

        }

        Dictionary<long, IList<IDictionary<string, object>>> RowsToGoodsMap(RowSet rows)
        {
            // Groups detail rows by consume_out_id, keeping the order of the query's rows within
            // each group.
            var maps = new Dictionary<long, IList<IDictionary<string, object>>>();
            IList<IDictionary<string, object>> items;
            foreach (var row in rows) {
                long orderId = (long)row[STD.CONSUME_OUT_ID];
                if (!maps.ContainsKey(orderId)) {
                    items = new List<IDictionary<string, object>>();
                    maps[orderId] = items;
                } else {
                    items = maps[orderId];
                }
                var dic = new Dictionary<string, object> {
                    { STD.CONSUME_NO, row[STD.CONSUME_NO] },
                    { STD.CONSUME_CODE, row[STD.CONSUME_CODE] },
                    { STD.CONSUME_NAME, row[STD.CONSUME_NAME] },
                    { STD.IMG_URL, row[STD.IMG_URL] },
                    { STD.NUM, row[STD.NUM] },
                    { STD.PRICE, row[STD.PRICE] },
                    { STD.REMARK, row[STD.REMARK] },
                };
                // SEQ is numbered from 1 within each order. For example, rows for orders 5, 5 and
                // 7 give order 5 SEQ 1 and 2, and order 7 SEQ 1.
                dic[STD.SEQ] = items.Count + 1;
                items.Add(dic);
            }
            return maps;
        }

        [SelectChanged("#stockout_flag"), Command("#mnu_chg_flag > li")]
        void OnChangeFlag(Element e)
        {
            // Handles both the flag select and the menu items. An option marked "unuse" on the
            // select resets it to 0 and changes nothing.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse")) {
                e.SetValue(0, true);
                return;
            }
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择要修改的耗材出库单");
                return;
            }
            if (!Confirm("确定要修改标记吗?"))
                return;
            // A menu item carries the flag id in its value attribute; the select carries it as its
            // current value.
            object flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
            DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(ids) });
            // This call receives only the flag id. The selected ids reach the database only
            // through the sys_import_tmp call just before it, so the order of the two calls
            // matters.
            DB.Exec("consume_stock_out_chg_flag", new object[] { flagId });
            RefreshSelectedStockOutOrder();
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // After the flag dialog closes, both the select and the menu are refreshed so edited
            // flags show up.
            DoModal<FlagWindow, int>(null, (int)FlagType.ConsumeStockout);
            Q("#stockout_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [Click("#btn_add_note")]
        void OnClickAddNote()
        {
            Element tr = Q("#stockout_order_list > tr:checked");
            if (tr == null) {
                Alert("请选择出库单");
                return;
            }
            long orderId = tr.RecId();
            var args = new Dictionary<string, object> {
                { "type", (int)OrderType.ConsumeStockOut },
                { "orderId", orderId }
            };
            // On OK the note dialog writes the new count into args["noteCount"]. That value
            // updates the row data, the count label and the note list.
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, args) == IDOK) {
                Q(string.Format("#stockout_order_list > tr[rec_id={0}]", orderId))
                        .SetData("note_count", args["noteCount"]);
                Q("#note_count").SetValue(args["noteCount"], true);
                Q("#note_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg_note"), DblClickTR("#note_list > tr")]
        void OnClickChgNote()
        {
            Element tr = Q("#note_list > tr:checked");
            if (tr == null) {
                Alert("请选择便签");
                return;
            }
            // Passing an existing note's id and text makes the same dialog edit that note instead
            // of adding a new one.
            var args = new Dictionary<string, object> {
                    { "recId", tr.RecId() },
                    { "message", tr.Field(STD.MESSAGE).GetText() }
                };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, args) == IDOK)
                Q("#note_list").Xcall("refresh");
        }

        [Command("#mnu_stockout_cancel")]
        void OnClickStockOutCancel()
        {
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择要处理的耗材出库单");
                return;
            }
            if (!Confirm("确定要取消耗材出库单吗?"))
                return;
             string idsJson = DB.ImportArray(ids);
             // Same pattern as submit: selected ids as a JSON array in, failed rows out, then the
             // selection is reloaded.
             RowSet rows = DB.Rows("consume_stock_out_cancel", new object[] { idsJson });
             showErrorList(rows, "耗材出库单取消错误列表");
             RefreshSelectedStockOutOrder();
        }

        [Click("#btn_stockout_complete"), Command("#mnu_stockout_complete")]
        void OnClickComplete()
        {
            List<long> ids = Q("#stockout_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择要处理的耗材出库单");
                return;
            }
            if (!Confirm("确认完成耗材出库单吗?"))
                return;
            string idsJson = DB.ImportArray(ids);
            // Same pattern as submit: selected ids as a JSON array in, failed rows out, then the
            // selection is reloaded.
            RowSet rows = DB.Rows("consume_stock_out_complete", new object[] { idsJson });
            showErrorList(rows, "耗材出库单确认完成错误列表");
            RefreshSelectedStockOutOrder();
        }
    }
}
