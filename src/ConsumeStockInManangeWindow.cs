/*
 * Lists consumable stock-in orders in a child window where the user can search, flag, submit,
 * check, return to editing, cancel, annotate and print them, with bottom tabs for the checked
 * order's details, log and notes. Loading runs the same search as the button, page-binding the
 * list from the filter bar's inputs. Submit, check, return-to-edit and cancel import the selected
 * row ids into a database call, show any returned rows in an error list window, then rebind only
 * the selected rows. Printing builds one data set per order, with detail rows grouped by order id.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control {
    [Window(View = "consume/consume_stock_in_manange.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
        Title = "耗材品入库单管理", Width = 900, Height = 600)]
    public class ConsumeStockInManangeWindow : BaseWindow<object> {

        /// <summary>
        /// Holds the error list window last opened by showErrorList; it is replaced whenever a
        /// batch action returns error rows.
        /// </summary>
        private ErrorListWindow errorWin;

        public ConsumeStockInManangeWindow() : base() { }

        /// <summary>
        /// Runs the search on open so the list is filled without a click.
        /// </summary>
        protected override void OnLoad() {
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            // Collects the filter inputs under .flat_bar into the parameter string for the paged
            // query.
            string ep = ToQueryParam(".flat_bar");
            Q("#stockin_order_list").DbPageBind("consume_stock_in_query", ep);
            // Rebinding the list leaves no row checked, so the previous row's note count is
            // cleared.
            Q("#note_count").SetValue(String.Empty);
            Q("#note_list").Xcall("attach", "common_order_note_get");
        }
        [ClickTR("#stockin_order_list")]
        private void OnClickTrOrderList() {
            // Null when no row is checked; then only the note count is cleared and the tabs keep
            // their old content.
            Element tr = Q("#stockin_order_list>tr:checked");
            if (tr == null) {
                Q("#note_count").SetValue(String.Empty);
                return;
            }

            // Missing row data defaults to 0, which also resets the flag select.
            int flag = tr.GetData("flag_id", 0);
            Q("#stockin_flag").SetValue(flag);
            int noteCount = tr.GetData("note_count", 0);
            // A count of zero shows as empty text rather than "0".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : String.Empty);

            int stockinId = tr.GetData("consume_in_id", 0);
            // Hands the order id to OnBindTab, which binds the tab by its name.
            BindTab("#bottom_tabs", OnBindTab, stockinId);
        }

        [DblClickTR("#stockin_order_list")]
        private void OnDbClickOrderlist() {
            Element tr = Q("#stockin_order_list>tr:checked");
            long stockinId = tr.RecId();
            Dictionary<string, long> data = new Dictionary<string, long> { { "consumeinId", stockinId } };
            // Only an IDOK result reloads that one row from the database.
            if (DoModal<ConsumeStockInWindow, Dictionary<string, long>>(null, data) == IDOK) {
                RefreshConsumeInOrder(stockinId);
            }
        }

        private void RefreshConsumeInOrder(long consumeinId) {
            // Re-reads a single order by id and rebinds the row with the matching rec_id, using
            // the consume_stock_in_query layout so its cells match the rest of the list.
            Row row = DB.Row("consume_stock_in_get_by_id", consumeinId);
            Element tr = Q(String.Format("#stockin_order_list > tr[rec_id={0}]", consumeinId));
            tr.Bind(row, "consume_in_id", "consume_stock_in_query");
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch() {
            // Re-running the row-click handler binds the newly shown tab for the checked order.
            OnClickTrOrderList();
        }

        [Click("#btn_flag")]
        private void OnClickFlag() {
            // The flag select and the change-flag menu are refreshed after the flag editor closes,
            // whatever its result.
            DoModal<FlagWindow, int>(null, 16);
            Q("#stockin_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [SelectChanged("#stockin_flag")]
        [Command("#mnu_chg_flag > li")]
        private void OnChangeFlag(Element e) {
            // The check applies only to the select, not to a menu item: picking an option marked
            // unuse resets the select to 0 and changes no order.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse")) {
                e.SetValue(0);
                return;
            }

            List<long> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择要修改的耗材入库单");
                return;
            }

            if (!Confirm("确定要修改标记吗?")) {
                return;
            }

            // A menu item carries the flag in its value attribute, while the select gives its
            // current value.
            object flagId = e.TagName == "li" ? e.AttrInt("value") : e.GetValue();
            // consume_stock_in_chg_flag gets only the flag id, and the selected ids are written
            // just before through sys_import_tmp as JSON, so these two calls must stay in this
            // order.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("consume_stock_in_chg_flag", flagId);

            // 刷新选中记录
            RefreshSelectedStockInOrder();
        }

        /// <summary>
        /// Binds the tab given by name for one order; an unknown name binds nothing. The note tab
        /// uses 12, the same note type OnClickAddNote passes.
        /// </summary>
        private void OnBindTab(string name, Element el, long consumeInId) {
            switch (name) {
                case "stockin_order_detail":
                    el.Q("#stockin_order_detail_list").DbBind("consume_stock_in_detail_get_by_consumeinid", consumeInId);
                    break;

                case "stockin_order_log":
                    el.Q("#stockin_order_log_list").DbBind("consume_inout_log_get_by_stock", consumeInId, 1);
                    break;

                case "note_list":
                    Q("#note_list").DbBind("common_order_note_get", 12, 0, consumeInId);
                    break;
            }
        }

        /**
         * 递交
         */
        [Command("#mnu_stockin_submit")]
        [Click("#btn_deliver")]
        private void OnClickDeliver() {
            // Submitting, unlike check, return-to-edit and cancel, asks for no confirmation.
            List<long> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择要处理的耗材入库单");
                return;
            }

            // Turns the id list into the single parameter the submit procedure takes.
            string imported = DB.ImportArray(ids);
            RowSet rows = DB.Rows("consume_stock_in_submit", imported);
            // Each returned row is an order that failed, with its reason; an empty result opens no
            // window.
            showErrorList(rows, "耗材入库单递交错误列表");
            RefreshSelectedStockInOrder();
        }

        /**
         * 审核
         */
        [Command("#mnu_stockin_check")]
        [Click("#btn_check")]
        private void OnClickCheck() {
            List<long> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择需要审核的耗材入库单");
                return;
            }

            if (!Confirm("确定审核耗材入库单吗?")) {
                return;
            }

            string imported = DB.ImportArray(ids);
            RowSet rows = DB.Rows("consume_stock_in_check", imported);
            showErrorList(rows, "耗材入库单审核错误列表");
            RefreshSelectedStockInOrder();
        }

        /**
         * 返回编辑
         */
        [Command("#mnu_stockin_edit")]
        [Click("#btn_edit")]
        private void OnClickEdit() {
            List<long> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择要处理的耗材入库单");
                return;
            }

            if (!Confirm("确定要返回编辑耗材入库单吗?")) {
                return;
            }

            string imported = DB.ImportArray(ids);
            RowSet rows = DB.Rows("consume_stock_in_edit", imported);
            showErrorList(rows, "耗材入库单返回编辑错误列表");
            RefreshSelectedStockInOrder();
        }

        private void showErrorList(RowSet rows, string title) {
            // Nothing opens for an empty result; otherwise rows are keyed by rec_id and shown with
            // the order number and error columns.
            if (rows.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = title, Key = "rec_id",
                    Head = new CommonUtil.TupleList { { "consume_in_no", "耗材入库单号" }, { "error", "错误原因" } }, Rows = rows
                });
            }
        }

        // 刷新选中的耗材入库单, 只刷新 选中的入库单.
        private void RefreshSelectedStockInOrder() {
            // Re-queries only the selected rows through consume_stock_in_cur_select, matches them
            // by consume_in_id and lays them out like consume_stock_in_query.
            RebindSelected("#stockin_order_list", "consume_stock_in_cur_select", "consume_in_id", "consume_stock_in_query", true);
        }

        [Click("#btn_print")]
        private void OnClickPrint() {
            List<long> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择要打印的耗材入库单");
                return;
            }

            // The sort type is read before the settings dialog and reused for both preview and
            // print.
            object sortType = Q("#print_stockin_sort_type").GetValue();
            var r = CommonPrintSettingWindow.Get(this, 7, true);
            // A null result means the settings dialog was cancelled.
            if (r == null) {
                return;
            }

            switch (r["action"].ToString()) {
                case "preview":
                    if (DoModal<PrintPreviewWindow, PrintPreviewParams>(null, new PrintPreviewParams {
                        Template = r["template"].ToInteger(), Orders = ids, More = true, Other = sortType, GetPrintData = (template, orders, sort) => GetConsumeStockInData(orders, template, sort)
                    }) == IDOK) {
                        // Confirming the preview falls through to print with the same template and
                        // printer settings.
                        goto case "print";
                    }
                    break;

                case "print":
                    PrintTemplate doc = PrintTemplate.Load(r["template"].ToInteger(), r["printer"].ToString());
                    List<PrintData> datas = GetConsumeStockInData(ids, doc, sortType);
                    // Null means the detail query failed and was already reported, so nothing
                    // prints.
                    if (datas == null) {
                        break;
                    }

                    foreach (PrintData pd in datas) {
                        // Sends one print job per order.
                        PrintTemplate.SimplePrint(doc, "耗材入库单", pd.Order, pd.Tables);
                    }
                    break;
            }
        }

        private List<PrintData> GetConsumeStockInData(List<long> ids, PrintTemplate doc, object sortType) {
            string imported = DB.ImportArray(ids);
            int sort = sortType.ToInteger();

            RowSet rows = DB.Rows("consume_stock_in_print_info", imported);
            // With no template the details are always loaded; otherwise only when the template has
            // a consume_goods_orders table.
            bool needLoadDetails = doc != null ? doc.ContainTable("consume_goods_orders") : true;

            Dictionary<long, IList<IDictionary<string, object>>> map = null;
            if (needLoadDetails) {
                try {
                    // The detail query gets only the sort value, with the ids imported just before
                    // it.
                    RowSet detailRows = DB.Rows("consume_stock_in_detail_print_info", sort);
                    map = RowsToGoodsMap(detailRows);
                } catch (DbException ex) {
                    ShowException(ex);
                    // Returning null makes both print and preview skip printing.
                    return null;
                }
            }

            List<PrintData> datas = new List<PrintData>();
            foreach (Row r in rows) {
                Dictionary<string, object> order = r.ToDictionary();
                if (needLoadDetails) {
                    // An order with no detail rows gets line_num 0 and a null table, the same as
                    // when details are not loaded; an order with three detail rows gets line_num
                    // 3.
                    if (map.ContainsKey(order["consume_in_id"].ToLong())) {
                        IList<IDictionary<string, object>> detailsRows = map[(long)order["consume_in_id"]];
                        order["line_num"] = detailsRows.Count;

                        datas.Add(new PrintData {
                            Order = order,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "consume_goods_orders", detailsRows } }
                        });
                    } else {
                        order["line_num"] = 0;

                        datas.Add(new PrintData {
                            Order = order,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "consume_goods_orders", null } }
                        });
                    }
                } else {
                    order["line_num"] = 0;

                    datas.Add(new PrintData {
                        Order = order,
                        Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "consume_goods_orders", null } }
                    });
                }
            }

            return datas;
        }

        // RowSet 转为 Map.
        private Dictionary<long, IList<IDictionary<string, object>>> RowsToGoodsMap(RowSet rows) {
            // Groups detail rows by consume_in_id, keeping query order and copying only the
            // columns templates use.
            Dictionary<long, IList<IDictionary<string, object>>> map = new Dictionary<long, IList<IDictionary<string, object>>>();

            IList<IDictionary<string, object>> detailRows;
            foreach (Row r in rows) {
                long consumeInId = (long)r["consume_in_id"];

                if (!map.ContainsKey(consumeInId)) {
                    detailRows = new List<IDictionary<string, object>>();
                    map[consumeInId] = detailRows;
                } else {
                    detailRows = map[consumeInId];
                }

                Dictionary<string, object> dict = new Dictionary<string, object> {
                    { "consume_no", r["consume_no"] }, { "consume_code", r["consume_code"] }, { "consume_name", r["consume_name"] },
                    { "img_url", r["img_url"] }, { "num", r["num"] }, { "price", r["price"] },{"remark",r["remark"]}
                };
                // seq is the 1-based position within its own order: rows for orders 5, 5, 8 get
                // seq 1, 2 and 1.
                dict["seq"] = detailRows.Count + 1;

                detailRows.Add(dict);
            }

            return map;
        }

        [Click("#btn_add_note")]
        private void OnClickAddNote() {
            Element tr = Q("#stockin_order_list > tr:checked");
            if (tr == null) {
                Alert("请选择入库单");
                return;
            }
            long consumeInId = tr.RecId();

            // Type 12 ties the note to stock-in orders; on OK the dialog writes noteCount back
            // into this dictionary.
            Dictionary<string, object> data = new Dictionary<string, object> {
                { "type", 12 }, { "orderId", consumeInId }
            };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, data) == IDOK) {
                // The new count updates the row's data, the count display and the note list, so
                // all three stay in step without a requery.
                Q(String.Format("#stockin_order_list > tr[rec_id={0}]", consumeInId)).SetData("note_count", data["noteCount"]);
                Q("#note_count").SetValue(data["noteCount"]);
                Q("#note_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        private void OnClickChgNote() {
            Element tr = Q("#note_list > tr:checked");
            if (tr == null) {
                Alert("请选择便签");
                return;
            }
            // Edits an existing note by its record id and current text; only the list is
            // refreshed, and the count stays as it was.
            Dictionary<string, object> data = new Dictionary<string, object> {
                { "recId", tr.RecId() }, { "message", tr.Field("message").GetText() }
            };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, data) == IDOK) {
                Q("#note_list").Xcall("refresh");
            }
        }

        [Command("#mnu_stockin_cancel")]
        private void OnClickStockinCancel() {
            // Cancelling follows the same confirm, import, error list and rebind steps as
            // checking.
            List<long> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择要处理的耗材入库单");
                return;
            }

            if (!Confirm("确定要取消耗材入库单吗?")) {
                return;
            }

            string imported = DB.ImportArray(ids);
            RowSet rows = DB.Rows("consume_stock_in_cancel", imported);
            showErrorList(rows, "耗材入库单取消错误列表");
            RefreshSelectedStockInOrder();
        }
    }
}
