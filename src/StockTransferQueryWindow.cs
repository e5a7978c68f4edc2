/*
 * Lists stock transfer orders and runs batch actions on them. The filter bar's [qp] inputs feed a
 * paged list. Clicking a row fills the bottom tabs with that order's details, stock log and notes.
 * Submit, check, revert, stop-wait, cancel, return-to-edit and flag changes all follow one order:
 * PrepareOrders (or the same call inline) pushes the selected ids through sys_import_tmp, the
 * action command runs with no ids of its own, and RefreshSelectedOrders rebinds the changed rows.
 * Failed rows open an ErrorListWindow, which is kept in errorWin so unload can close it. Printing
 * turns the order and detail rows into PrintData objects with a goods_orders table for each order.
 */
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using RaldeRix.Service;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(
        Title = "调拨单管理",
        View = "stock/stock_transfer/stock_transfer_query.html",
        Style = Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_MAXIMIZE | Style.WS_MINIMIZE,
        Width = 960, Height = 640
    )]
    class StockTransferQueryWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Holds the most recent error list window opened by an action handler. Each new failure
        /// replaces the reference, and OnUnload ends and clears it.
        /// </summary>
        ErrorListWindow errorWin = null;

        /// <summary>
        /// Runs once when the window opens. When the caller passes a "name" key, the status, owner
        /// and source warehouse filters are preset before the first search, so the list opens
        /// already filtered. Without args, or without "name", the filters keep their markup
        /// defaults.
        /// </summary>
        protected override void OnLoad()
        {
            if (args != null && args.ContainsKey("name"))
            {
                // Both optional keys below are read only inside the "name" branch. An owner_id or
                // warehouse_id passed without "name" is ignored.
                Q("[qp=status]").SetValue(30, true);
                if (args.ContainsKey("owner_id"))
                {
                    Q("[qp='owner_id']").SetValue(args["owner_id"].ToString(), true);
                }
                if (args.ContainsKey("warehouse_id"))
                {
                    Q("[qp='from_warehouse_id']").SetValue(args["warehouse_id"].ToString(), true);
                }
            }

            // Each tab list is attached to the same query that OnBindTab binds it with, so later
            // Xcall("refresh") calls on these lists have a query to rerun.
            Q("#order_detail_list").Xcall("attach", "stock_transfer_detail_get");
            Q("#order_log_list").Xcall("attach", "stock_inout_log_get_by_order");
            Q("#note_list").Xcall("attach", "common_order_note_get");

            // Runs the first search with whatever filter values are set at this point, including
            // the presets above.
            OnClickSearch();
        }

        /// <summary>
        /// Ends any open error list dialog with result 1 and drops the reference. A DbException
        /// raised while closing is swallowed so unloading still finishes and the field is still
        /// cleared.
        /// </summary>
        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException) { }

            errorWin = null;
        }

        /// <summary>
        /// Hides the error window without ending it, so errorWin keeps pointing at it. Does nothing
        /// when no error window has been opened.
        /// </summary>
        void HideErrorList()
        {
            try
            {
                if (errorWin != null)
                {
                    errorWin.Hide();
                }
            }
            catch (DbException) { }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Gathers every [qp] element inside .flat_bar into one query parameter string, which
            // DbPageBind passes to stock_transfer_query for paged loading.
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#order_list").DbPageBind("stock_transfer_query", qp);
            // A new search clears the selection context, so the note count badge from the
            // previously selected row is reset.
            Q("#note_count").SetValue(string.Empty, true);
        }

        [ClickTR("#order_list")]
        void OnClickOrderList()
        {
            // Returns quietly with no checked row, because this handler also runs on every tab
            // expansion through OnBottomTabsSwitch.
            Element tr = Q("#order_list>tr:checked");
            if (tr == null)
            {
                return;
            }

            // Mirrors the selected row's flag into the flag selector, using 0 when the row has no
            // flag_id data.
            int flagId = tr.GetData("flag_id", 0);
            Q("#transfer_flag").SetValue(flagId, true);

            int orderId = (int)tr.RecId();
            // A rec id of 0 means the checked row has no saved order, so the note badge is cleared
            // and no tab is bound.
            if (orderId == 0)
            {
                Q("#note_count").SetValue(string.Empty, true);
                return;
            }
            else
            {
                int noteCount = Q("#order_list>tr:checked").GetData("note_count", 0);
                // Shows the count only when it is positive, so an order with 0 notes shows an
                // empty badge rather than "0".
                Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);
                int fromWarehouseId = Q("#order_list>tr:checked").GetData("from_warehouse_id", 0);
                int toWarehouseId = Q("#order_list>tr:checked").GetData("to_warehouse_id", 0);
                // BindTab hands the order id and both warehouse ids on to OnBindTab together with
                // the name of the tab being bound.
                BindTab("#bottom_tabs", OnBindTab, orderId, fromWarehouseId, toWarehouseId);
            }
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // After the flag editor closes, both the flag selector and the context menu's flag
            // list are refreshed so they show any flags that were added or renamed.
            DoModal<FlagWindow, int>(null, 13);
            Q("#transfer_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        /// <summary>
        /// Serves both the flag dropdown and the context menu's flag items, telling them apart by
        /// tag name.
        /// </summary>
        [SelectChanged("#transfer_flag")]
        [Command("#mnu_chg_flag li")]
        void OnChgTradeFlag(Element e)
        {
            // Choosing a dropdown option marked with "unuse" resets the dropdown to 0 and changes
            // no orders.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0, true);
                return;
            }

            // A menu item carries its flag id in its value attribute (0 when absent). The dropdown
            // supplies its selected value instead.
            object flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
            List<long> orders = Q("#order_list").SelectedRowsId(false);
            if (orders.Count == 0)
            {
                Alert("请选择调拨单");
                return;
            }
            if (!Confirm("确定要修改所选调拨单标记吗？"))
            {
                return;
            }

            // The selected ids go into the import step first, because stock_transfer_chg_flag
            // receives only the flag id and no order list.
            DB.Exec("sys_import_tmp", JSON.Stringify(orders));
            DB.Exec("stock_transfer_chg_flag", flagId);
            RefreshSelectedOrders();
        }

        /// <summary>
        /// Binds only the tab named in name, so switching tabs loads one list at a time for the
        /// order. An unknown tab name binds nothing.
        /// </summary>
        void OnBindTab(string name, Element el, int orderId, int fromWarehouseId, int toWarehouseId)
        {
            switch (name)
            {
                case "order_detail":
                    el.Q("#order_detail_list").DbBind("stock_transfer_detail_get", orderId);
                    break;
                case "order_log":
                    // The log query is narrowed by the StockTransfer form type so that only stock
                    // log entries belonging to transfer orders match this order id.
                    el.Q("#order_log_list").DbBind("stock_inout_log_get_by_order", (int)StockLogFormType.StockTransfer, orderId);
                    break;
                case "note_list":
                    // Notes are looked up by case type 调拨单 plus the order id; the middle argument
                    // is always passed as 0 here.
                    Q("#note_list").DbBind("common_order_note_get", (int)ServiceCaseType.调拨单, 0, orderId);
                    break;
            }
        }
        /// <summary>
        /// Enables each menu item only for the one order status it applies to, judged from the
        /// checked row. With no checked row, all items keep their previous state.
        /// </summary>
        [UpdatePopupUI("#order_list_menu")]
        void OnInitPopupMenu(Element e)
        {
            Element tr = Q("#order_list>tr:checked");
            if (tr != null)
            {
                int status = Q("#order_list>tr:checked").GetData("status", 0).ToInteger();
                // Example: a row whose status equals OrderState.未审核 enables cancel and submit. Any
                // other status disables both.
                e.S("#mnu_cancel,#mnu_submit").ChangeState(status != (int)OrderState.未审核, ElementState.STATE_DISABLED);
                e.S("#mnu_edit,#mnu_check").ChangeState(status != (int)OrderState.需审核, ElementState.STATE_DISABLED);
                e.Q("#mnu_revert").ChangeState(status != (int)OrderState.审核未通过, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_stopwait").ChangeState(status != (int)OrderState.等待接收, ElementState.STATE_DISABLED, true);
                e.S("#mnu_deliver_transfer_order").ChangeState(status != (int)OrderState.取消未通过, ElementState.STATE_DISABLED);
                e.S("#mnu_cancel_transfer_order").ChangeState(status != (int)OrderState.发货未通过, ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// Opens the checked order in StockTransferWindow with type 0 and the row's id, status and
        /// warehouse_id data. The list is refreshed only when that dialog returns IDOK.
        /// </summary>
        [DblClickTR("#order_list")]
        void OnDblClickOrderList()
        {
            Element tr = Q("#order_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择调拨单");
                return;
            }

            long transferId = tr.RecId();
            int status = tr.GetData("status", 0);
            int warehouseId = tr.GetData("warehouse_id", 0);
            Dictionary<string, object> arg = new Dictionary<string, object>()
            {
                {"type", 0},
                {"transferId", transferId},
                {"status", status},
                {"warehouseId", warehouseId}
            };
            if (DoModal<StockTransferWindow, Dictionary<string, object>>(null, arg) == IDOK)
            {
                Q("#order_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// Returns the selected orders to editing. The failed orders, if any, are shown in an error
        /// window that lists each order number, its summary and the error reason.
        /// </summary>
        [Click("#btn_return_edit")]
        [Command("#mnu_edit")]
        void OnReturnEdit()
        {
            if (!PrepareOrders("确定返回编辑调拨单？"))
            {
                return;
            }

            // The returned rows are the orders that could not be changed. An empty set means every
            // selected order succeeded.
            RowSet errorList = DB.Rows("stock_transfer_return_edit");
            // Rebinds the selected rows before showing the error list, so the grid already shows
            // the new status of the orders that did succeed.
            RefreshSelectedOrders();

            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "返回编辑调拨单失败列表",
                    Key = "rec_id",
                    Head = new TupleList()
                        {
                            { "transfer_sys_no", "调拨单编号"},
                            { "title", "摘要" },
                            { "error", "错误原因" }
                        },
                    Rows = errorList
                });
            }
            else
            {
                Alert("返回编辑成功");
            }
        }

        /// <summary>
        /// Reruns the row click logic so that the newly expanded tab is bound for the currently
        /// checked order.
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickOrderList();
        }

        /// <summary>
        /// Stops the selected orders that are waiting. It follows the same import, run, refresh and
        /// error list sequence as OnReturnEdit.
        /// </summary>
        [Command("#mnu_stopwait")]
        [Click("#btn_stopwait")]
        void OnStockWait()
        {
            if (!PrepareOrders("确定终止调拨单？"))
            {
                return;
            }

            // Like the other actions, stock_transfer_stopwait takes no arguments and acts on the
            // ids that PrepareOrders just imported.
            RowSet errorList = DB.Rows("stock_transfer_stopwait");
            RefreshSelectedOrders();

            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "终止调拨单失败列表",
                    Key = "rec_id",
                    Head = new TupleList()
                        {
                            { "transfer_sys_no", "调拨单编号"},
                            { "title", "摘要" },
                            { "error", "错误原因" }
                        },
                    Rows = errorList
                });
            }
            else
            {
                Alert("终止成功");
            }
        }

        /// <summary>
        /// Cancels the selected orders, with the same failure handling as the other batch actions.
        /// </summary>
        [Command("#mnu_do_cancel")]
        [Click("#btn_do_cancel")]
        void OnttCancel()
        {
            if (!PrepareOrders("确定取消调拨单？"))
            {
                return;
            }

            // The error window replaces any earlier one in errorWin. The earlier window is not
            // closed here.
            RowSet errorList = DB.Rows("stock_transfer_cancel");
            RefreshSelectedOrders();

            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "取消调拨单失败列表",
                    Key = "rec_id",
                    Head = new TupleList()
                        {
                            { "transfer_sys_no", "调拨单编号"},
                            { "title", "摘要" },
                            { "error", "错误原因" }
                        },
                    Rows = errorList
                });
            }
            else
            {
                Alert("取消成功");
            }
        }

        /// <summary>
        /// Submits the selected orders. Failed rows appear in the error list keyed by rec_id.
        /// </summary>
        [Command("#mnu_submit")]
        [Click("#btn_submit")]
        void OnSubmit()
        {
            if (!PrepareOrders("确定提交调拨单？"))
            {
                return;
            }

            RowSet errorList = DB.Rows("stock_transfer_submit");
            RefreshSelectedOrders();

            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "提交调拨单失败列表",
                    Key = "rec_id",
                    Head = new TupleList()
                        {
                            { "transfer_sys_no", "调拨单编号"},
                            { "title", "摘要" },
                            { "error", "错误原因" }
                        },
                    Rows = errorList
                });
            }
            else
            {
                Alert("提交成功");
            }
        }

        /// <summary>
        /// Checks (approves) the selected orders. Failed orders are listed, and a success message
        /// appears only when none failed.
        /// </summary>
        [Command("#mnu_check")]
        [Click("#btn_check")]
        void OnCheck()
        {
            if (!PrepareOrders("确定审核调拨单？"))
            {
                return;
            }

            RowSet errorList = DB.Rows("stock_transfer_check");
            RefreshSelectedOrders();

            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "审核调拨单失败列表",
                    Key = "rec_id",
                    Head = new TupleList()
                        {
                            { "transfer_sys_no", "调拨单编号"},
                            { "title", "摘要" },
                            { "error", "错误原因" }
                        },
                    Rows = errorList
                });
            }
            else
            {
                Alert("审核成功");
            }
        }

        /// <summary>
        /// Reverts the selected orders, with the same confirm, import and refresh sequence as the
        /// other actions.
        /// </summary>
        [Command("#mnu_revert")]
        [Click("#btn_revert")]
        void OnRevert()
        {
            if (!PrepareOrders("确定驳回调拨单？"))
            {
                return;
            }

            RowSet errorList = DB.Rows("stock_transfer_revert");
            RefreshSelectedOrders();

            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "驳回调拨单失败列表",
                    Key = "rec_id",
                    Head = new TupleList()
                        {
                            { "transfer_sys_no", "调拨单编号"},
                            { "title", "摘要" },
                            { "error", "错误原因" }
                        },
                    Rows = errorList
                });
            }
            else
            {
                Alert("驳回成功");
            }
        }

        /// <summary>
        /// Returns false and imports nothing when no row is selected or the user declines the
        /// confirmation. An empty or null msg skips the confirmation. Only on true have the ids
        /// been written through sys_import_tmp, which the caller's action command then relies on.
        /// </summary>
        bool PrepareOrders(string msg)
        {
            List<long> orders = Q("#order_list").SelectedRowsId(false);
            int count = orders.Count;
            if (count == 0)
            {
                Alert("请选择调拨单");
                return false;
            }

            if (count > 0 && !string.IsNullOrEmpty(msg) && !Confirm(msg))
            {
                return false;
            }

            DB.Exec("sys_import_tmp", JSON.Stringify(orders));
            return true;
        }

        /// <summary>
        /// Rebinds only the changed rows of #order_list: stock_transfer_cur_select supplies them,
        /// matched by rec_id, and stock_transfer_query is passed as the list's own query. force
        /// defaults to true for every caller here.
        /// </summary>
        void RefreshSelectedOrders(bool force = true)
        {
            RebindSelected("#order_list", "stock_transfer_cur_select", "rec_id", "stock_transfer_query", force);
        }

        /// <summary>
        /// Adds a note to the checked order. On OK it relies on NoteEditWindow having written
        /// noteCount into the same args dictionary. That count then updates the row's note_count
        /// data, the badge and the note list.
        /// </summary>
        [Click("#btn_add_note")]
        void OnAddNote()
        {
            Element tr = Q("#order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择调拨单");
                return;
            }

            long orderId = tr.RecId();
            Dictionary<string, object> args = new Dictionary<string, object>()
                                                {
                                                    { "type", (int)ServiceCaseType.调拨单 },
                                                    { "orderId", orderId }
                                                };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                // The row is found again by its rec_id so that its note_count data stays in step
                // with the badge when the row is clicked later.
                Q(string.Format("#order_list > tr[rec_id={0}]", orderId)).SetData("note_count", args["noteCount"]);
                Q("#note_count").SetValue(args["noteCount"], true);
                Q("#note_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// Edits the checked note, passing its id and current message text. On OK only the note
        /// list is refreshed, because the note count does not change.
        /// </summary>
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

            Dictionary<string, object> args = new Dictionary<string, object>()
                                                {
                                                    { "recId", tr.RecId() },
                                                    { "message", tr.Field("message").GetText() }
                                                };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                Q("#note_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// Builds the argument set for a service case from the checked transfer row. The logistics
        /// id is used both as logisticsId and as objectId, and the fee and logistics number fields
        /// start empty.
        /// </summary>
        [Command("#mnu_new_servicecase")]
        void OnCommandNewServiceCase()
        {
            Element tr = Q("#order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择调拨单");
                return;
            }

            Dictionary<string, object> arg = new Dictionary<string, object>();
            arg["orderType"] = (int)RefundType.Transfer;
            arg["orderId"] = tr.RecId();
            arg["orderNo"] = tr.GetData("transfer_no", string.Empty);
            arg["logisticsId"] = tr.GetData("logistics_id", 0);
            arg["postFee"] = string.Empty;
            arg["otherFee"] = string.Empty;
            arg["logisticsNo"] = string.Empty;
            arg["remark"] = tr.GetData("remark", string.Empty);

            arg["objectId"] = tr.GetData("logistics_id", 0);
            // Session.Transform maps the logistics id to its display name through the
            // logistics_name lookup.
            arg["objectName"] = Session.Transform("logistics_name", tr.GetData("logistics_id", 0));
            arg["objectType"] = (int)CustomerType.Logistics;
        }

        /// <summary>
        /// Prints or previews the selected orders with the sort type chosen in
        /// #print_transfer_sort_type. Leaving the settings dialog (a null result) ends without
        /// printing.
        /// </summary>
        [Click("#btn_print")]
        void OnClickPrint()
        {
            List<long> orders = Q("#order_list").SelectedRowsId(false);
            if (orders.Count == 0)
            {
                Alert("请选择要打印的调拨单");
                return;
            }

            object sort = Q("#print_transfer_sort_type").GetValue();
            Dictionary<string, object> result = CommonPrintSettingWindow.Get(this, 4); // 4: the transfer's print settings (stock_transfer)
            if (result == null)
            {
                return;
            }

            switch (result["action"].ToString())
            {
                case "preview":
                    {
                        if (DoModal<PrintPreviewWindow, PrintPreviewParams>(null, new PrintPreviewParams()
                        {
                            Template = result["template"].ToInteger(),
                            Orders = orders,
                            More = true,
                            Other = sort,
                            GetPrintData = (doc, orders1, sort1) => GetStockTransferData(orders1, doc, sort1)
                        }) == IDOK)
                        {
                            // Accepting the preview falls through into the print branch, so the
                            // same template id is loaded with the chosen printer and printed.
                            goto case "print";
                        }
                    }
                    break;
                case "print":
                    {
                        PrintTemplate doc = PrintTemplate.Load(result["template"].ToInteger(), result["printer"].ToString());
                        List<PrintData> lpd = GetStockTransferData(orders, doc, sort);
                        // A null result means the detail query failed and the error was already
                        // shown, so nothing is printed.
                        if (lpd == null)
                        {
                            break;
                        }
                        foreach (PrintData pd in lpd)
                        {
                            //调拨单没有程序逻辑和打印统计
                            PrintTemplate.SimplePrint(doc, "调拨单", pd.Order, pd.Tables);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds one PrintData for each order row. A goods_orders table is attached to each, and
        /// line_num is set to the number of goods lines. A null template is treated as one that
        /// needs goods.
        /// </summary>
        List<PrintData> GetStockTransferData(List<long> ids, PrintTemplate doc, object sortType)
        {
            // The ids are imported for the order info query. The detail query below receives only
            // the sort type, and its rows are matched back to orders through transfer_id.
            string impSql = DB.ImportArray(ids);
            RowSet facOrders = DB.Rows("stock_transfer_order_print_info", impSql);
            bool needGoods = doc != null ? doc.ContainTable("goods_orders") : true;

            //需要打印货品表
            Dictionary<int, IList<IDictionary<string, object>>> goodsInfo = null;
            if (needGoods)
            {
                try
                {
                    RowSet rows = DB.Rows("stock_transfer_order_detail_print_info", sortType);
                    goodsInfo = RowsToGoodsMap(rows);
                }
                catch (DbException ex)
                {
                    ShowException(ex);
                    // A failing detail query is shown to the user, and null is returned so the
                    // print branch stops without printing a partial batch.
                    return null;
                }
            }
            List<PrintData> lpd = new List<PrintData>();
            foreach (Row order in facOrders)
            {
                var dictTmp = order.ToDictionary();
                if (needGoods)
                {
                    // Example: an order with rec_id 7 that has three detail rows gets line_num 3
                    // and those rows. An order with no detail rows falls to the else branch with
                    // line_num 0 and an empty table.
                    if (goodsInfo.ContainsKey(dictTmp["rec_id"].ToInteger()))
                    {
                        var goods1 = goodsInfo[dictTmp["rec_id"].ToInteger()];
                        dictTmp["line_num"] = goods1.Count;
                        lpd.Add(new PrintData()
                        {
                            Order = dictTmp,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>>()
                            {
                                {"goods_orders",goods1}
                            }
                        });
                    }
                    else
                    {
                        dictTmp["line_num"] = 0;
                        var goods1 = new List<IDictionary<string, object>>();
                        lpd.Add(new PrintData()
                        {
                            Order = dictTmp,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>>()
                            {
                                {"goods_orders",goods1}
                            }
                        });
                    }
                }
                else
                {
                    // When the template has no goods table, every order still gets an empty
                    // goods_orders table and line_num 0, so templates always find the key.
                    dictTmp["line_num"] = 0;
                    var goods1 = new List<IDictionary<string, object>>();
                    lpd.Add(new PrintData()
                    {
                        Order = dictTmp,
                        Tables = new Dictionary<string, IList<IDictionary<string, object>>>()
                        {
                            {"goods_orders",goods1}
                        }
                    });
                }
            }
            return lpd;
        }

        /// <summary>
        /// Groups detail rows by transfer_id, keeping query order within each group. Only the
        /// listed columns are copied, and each row gets a 1-based seq within its own order.
        /// Example: rows for transfers 7, 7, 9 give seq 1 and 2 under 7 and seq 1 under 9.
        /// </summary>
        Dictionary<int, IList<IDictionary<string, object>>> RowsToGoodsMap(RowSet rows)
        {
            Dictionary<int, IList<IDictionary<string, object>>> dict = new Dictionary<int, IList<IDictionary<string, object>>>();
            IList<IDictionary<string, object>> list;
            foreach (Row row in rows)
            {
                int orderId = row["transfer_id"].ToInteger() ;
                if (!dict.ContainsKey(orderId))
                {
                    list = new List<IDictionary<string, object>>();
                    dict[orderId] = list;
                }
                else
                {
                    list = dict[orderId];
                }

                var dictRow = new Dictionary<string, object>()
                {
                    {"defect",row["defect"]},
                    {"spec_no",row["spec_no"]},
                    {"goods_no",row["goods_no"]},
                    {"goods_name",row["goods_name"]},
                    {"spec_code",row["spec_code"]},
                    {"spec_name",row["spec_name"]},
                    {"brand_id",row["brand_id"]},
                    {"barcode",row["barcode"]},
                    {"num",row["num"]},
                    {"base_unit",row["base_unit"]},
                    {"box_num",row["box_num"]},
                    {"unit_ratio",row["unit_ratio"]},
                    {"stock_num",row["stock_num"]},
                    {"stockin_num",row["stockin_num"]},
                    {"stockout_num",row["stockout_num"]},
                    {"from_position_no",row["from_position_no"]},
                    {"to_position_no",row["to_position_no"]},
                    {"batch_no",row["batch_no"]},
                    {"expire_date",row["expire_date"]},
                    {"remark",row["remark"]},
                };
                // seq is taken from the group's size before the row is added, so numbering
                // restarts at 1 for each transfer rather than running across the whole result.
                dictRow["seq"]= list.Count + 1;
                list.Add(dictRow);
            }

            return dict;
        }

        /// <summary>
        /// Opens the detail export dialog by name. Nothing further happens here whatever the dialog
        /// returns.
        /// </summary>
        [Click("#btn_export")]
        void OnClickExport()
        {
            if(this.DoModal("StockTransferDetailExportWindow")==IDOK)
            {
                return;
            }
        }
    }
}
