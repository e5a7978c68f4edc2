/*
 * Lists stock-count orders from the "stock_pd_query" source, filtered by the [qp] fields in the
 * toolbar, and runs actions on the checked or selected rows. Checking a row rebinds the expanded
 * bottom tab through BindTab and OnBindTab with that order's id. Batch actions write the chosen
 * ids with "sys_import_tmp" and then call RefreshSelectedOrders, which rebinds just those rows.
 * Failure rows returned by cancel, submit and re-edit open an ErrorListWindow kept in errorWin,
 * which OnUnload closes. Printing builds one PrintData per order in GetPdData, using
 * RowsToGoodsMap to group detail rows by pd_id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "stock/stock_pd/stock_pd_query.html", Title = "盘点单管理", Style = Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class StockPdQueryWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Holds the last error list opened by cancel, submit or re-edit so OnUnload can end it;
        /// each new failure list replaces the reference.
        /// </summary>
        private ErrorListWindow errorWin;

        public StockPdQueryWindow()
            : base()
        {

        }

        protected override void OnLoad()
        {
            // A "name" argument presets the status filter to BILL_NEW and copies any owner or
            // warehouse id into the filters, before the first search runs, so the initial list
            // already uses them.
            if (args != null && args.ContainsKey("name"))
            {
                Q("[qp=status]").SetValue(Consts.BILL_NEW, true);
                if (args.ContainsKey("owner_id"))
                    Q("[qp='owner_id']").SetValue(args["owner_id"].ToString(), true);
                if (args.ContainsKey("warehouse_id"))
                    Q("[qp='warehouse_id']").SetValue(args["warehouse_id"].ToString(), true);
            }
            // Each bottom list is given the same source name that OnBindTab later binds to it.
            Q("#order_detail_list").Xcall("attach", "stock_pd_detail_get");
            Q("#order_log_list").Xcall("attach", "stock_inout_log_get_by_order");
            Q("#note_list").Xcall("attach", "common_order_note_get");
            // The first load runs the same query as the search button.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            // Closing the error list is best effort: any exception from EndDialog is swallowed, so
            // unload still finishes and the field is cleared.
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(1);
            }
            catch (Exception)
            {
            }
            errorWin = null;
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Builds the query from every [qp] element inside .flat_bar and page-binds the order
            // list with it.
            string queryParam = ToQueryParam(".flat_bar", "[qp]");
            Q("#order_list").DbPageBind("stock_pd_query", queryParam);
            // The note badge is cleared here; OnClickOrderList refills it from the checked row.
            Q("#note_count").SetValue(string.Empty, true);
        }

        [ClickTR("#order_list")]
        private void OnClickOrderList()
        {
            var checkedTr = Q("#order_list>tr:checked");
            // Yields 0 when no row is checked, and the long RecId is narrowed to int.
            int orderId = checkedTr == null ? 0 : (int)checkedTr.RecId();
            // With no order, only the note badge is cleared and the bottom tabs are left as they
            // were.
            if (orderId == 0)
            {
                Q("#note_count").SetValue(string.Empty, true);
                return;
            }
            int flag = Q("#order_list>tr:checked").GetData("flag_id", 0);
            Q("#pd_flag").SetValue(flag, true);

            int noteCount = Q("#order_list>tr:checked").GetData("note_count", 0);
            // A count of 0 shows an empty badge; a count of 3 shows "3".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);


            // OnBindTab receives this orderId together with the name of the expanded tab.
            BindTab("#bottom_tabs", OnBindTab, orderId);
        }

        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // After the flag dialog closes, both the flag selector and the change-flag menu are
            // refreshed so they show the edited flag list.
            DoModal<FlagWindow, int>(null, 12);
            Q("#pd_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }


        /// <summary>
        /// Shared by the flag selector and the menu items, so e is either the select element or an
        /// li.
        /// </summary>
        [SelectChanged("#pd_flag")]
        [Command("#mnu_chg_flag li")]
        private void OnChgTradeFlag(Element e)
        {

            // Choosing a selector option marked "unuse" resets the selector to 0 and changes no
            // orders.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0, true);
                return;
            }
            // A menu item supplies its value attribute (0 if missing); the selector supplies its
            // current value.
            object flag = e.TagName == "li" ? (object)e.AttrInt("value", 0) : e.GetValue();
            List<long> order_ids = Q("#order_list").SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择盘点单");
                return;
            }
            if (!Confirm("确定要修改所选盘点单标记吗？"))
                return;


            // stock_pd_chg_flag receives only the flag, so the selected ids must be imported
            // immediately before it.
            DB.Exec("sys_import_tmp", JSON.Stringify(order_ids));
            DB.Exec("stock_pd_chg_flag", flag);

            RefreshSelectedOrders();
        }


        [DblClickTR("#order_list")]
        [Command("#mnu_edit")]
        [Click("#btn_edit")]
        private void OnDblClickOrderList()
        {
            // Opens the edit dialog for the checked row, passing its id, status and warehouse, and
            // refreshes the list only on IDOK.
            Element order = Q("#order_list>tr:checked");
            if (order == null)
            {
                Alert("请选择盘点单");
                return;
            }
            int orderId = (int)order.RecId();
            int status = order.GetData("status", 0);
            int warehouseId = order.GetData("warehouse_id", 0);
            Dictionary<string, object> param = new Dictionary<string, object>()
            {
                {"pdId", orderId}, 
                {"status", status}, 
                {"warehouseId", warehouseId}
            };
            if (DoModal<StockPdWindow, Dictionary<string, object>>(null, param) == IDOK)
            {
                Q("#order_list").Xcall("refresh");
            }
        }

        [Command("#mnu_push_pd")]
        private void OnCommandPushPd()
        {
            Element order = Q("#order_list>tr:checked");
            if (order == null)
            {
                Alert("请选择盘点单");
                return;
            }

            int orderId = (int)order.RecId();
            int status = order.GetData("status", 0);
            // Only orders with status 40 can be pushed back; any other status is rejected before
            // the external command runs.
            if (status != 40)
            {
                Alert("状态不是已盘点的盘点单不能回传");
                return;
            }
            try
            {
                // If the external command throws, the full exception text is shown and the row is
                // not refreshed.
                DB.Exec("sys_ext_cmd", "oms", "get_stock_pd", orderId);
            }
            catch (Exception ex)
            {
                Alert(ex.ToString());
                return;
            }
            // The single id is imported so RefreshSelectedOrders can rebind that row.
            DB.Exec("sys_import_tmp", JSON.Stringify(new int[] { orderId }));

            RefreshSelectedOrders();

        }

        [Command("#mnu_chg_sync > li")]
        private void OnChgSync(Element e)
        {
            Element order = Q("#order_list>tr:checked");
            if (order == null)
            {
                Alert("请选择盘点单");
                return;
            }
            // Only the checked row is changed, unlike the flag action, which uses every selected
            // row.
            int orderId = (int)order.RecId();
            if (!Confirm("确定要修改回传状态吗？"))
                return;

            object syncMode = e.TagName == "li" ? (object)e.AttrInt("value", 0) : e.GetValue();

            // Here the sync change runs before the import, so the import only feeds the refresh
            // that follows.
            DB.Exec("stock_pd_chg_sync", syncMode, orderId);
            DB.Exec("sys_import_tmp", JSON.Stringify(new int[] { orderId }));

            RefreshSelectedOrders();

        }

        /// <summary>
        /// Switching tabs reruns the row-click handler, which binds the newly expanded tab for the
        /// checked order.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            OnClickOrderList();
        }

        /// <summary>
        /// name is the tab being bound and el is its content; unmatched names bind nothing.
        /// </summary>
        private void OnBindTab(string name, Element el, int orderId)
        {
            switch (name)
            {
                case "order_detail":
                    el.Q("#order_detail_list").DbPageBind("stock_pd_detail_get", orderId);
                    break;
                case "order_log":
                    el.Q("#order_log_list").DbBind("stock_inout_log_get_by_order", 5, orderId);
                    break;
                case "note_list":
                    // The note list is looked up from the whole window rather than from el, and is
                    // queried with the order type, 0 and the order id.
                    Q("#note_list").DbBind("common_order_note_get", (int)OrderType.StockPdOrder, 0, orderId);
                    break;
            }
        }

        /// <summary>
        /// Menu states are updated only when a row is checked; otherwise they keep their previous
        /// states.
        /// </summary>
        [UpdatePopupUI("#order_list_menu")]
        private void OnInitPopupMenu(Element e)
        {
            Element elem = Q("#order_list>tr:checked");
            if (elem != null)
            {
                int status = Q("#order_list>tr:checked").GetData("status", 0).ToInteger();
                // Cancel, edit and submit are disabled for any status other than 20.
                e.S("#mnu_do_cancel,#mnu_edit,#mnu_submit").ChangeState(status != 20, ElementState.STATE_DISABLED);
                // Count entry and re-edit stay enabled only for BILL_NEW or BILL_PART, the same
                // rule OnCommandPdEntry enforces.
                e.S("#mnu_pd_entry,#mnu_reedit").ChangeState(status != Consts.BILL_NEW && status != Consts.BILL_PART, ElementState.STATE_DISABLED);
            }

        }

        [Command("#mnu_do_cancel")]
        [Click("#btn_do_cancel")]
        private void OnCancel()
        {
            // PrepareOrders imports the selected ids that stock_pd_cancel then operates on.
            if (!PrepareOrders("确定取消盘点单？"))
                return;

            // Each returned row is a failure with pd_sys_no and error. The rows are refreshed
            // before the failures are shown, so orders that succeeded already show their new
            // state.
            var result = DB.Rows("stock_pd_cancel");
            RefreshSelectedOrders();
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "取消盘点单失败列表",
                    Key = "rec_id",
                    Head = new TupleList() {
                        {"pd_sys_no", "盘点单编号"}, 
                        {"error", "错误原因"}
                    },
                    Rows = result
                });
                return;
            }
            Alert("取消成功");
        }

        [Command("#mnu_submit")]
        [Click("#btn_submit")]
        private void OnSubmit()
        {
            if (!PrepareOrders("确定提交盘点单？"))
                return;

            // Follows the same flow as OnCancel: import, run the command, refresh, then list
            // failures or confirm success.
            var result = DB.Rows("stock_pd_submit");
            RefreshSelectedOrders();
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "提交盘点单失败列表",
                    Key = "rec_id",
                    Head = new TupleList() {
                        {"pd_sys_no", "盘点单编号"}, 
                        {"error", "错误原因"}
                    },
                    Rows = result
                });
                return;
            }
            Alert("提交成功");
        }

        /// <summary>
        /// Returns false after an alert if nothing is selected, or if the user declines the
        /// confirmation; a null or empty msg skips the confirmation. On true, the selected ids have
        /// been imported for the command that follows.
        /// </summary>
        private bool PrepareOrders(string msg)
        {
            var orders = Q("#order_list").SelectedRowsId();
            int count = orders.Count;
            if (count == 0)
            {
                Alert("请选择盘点单");
                return false;
            }

            if (count >= 1 && !string.IsNullOrEmpty(msg) && !Confirm(msg))
                return false;

            DB.Exec("sys_import_tmp", JSON.Stringify(orders));

            return true;
        }

        private void RefreshSelectedOrders()
        {
            // Rebinds the selected rows by rec_id from "stock_pd_cur_select", which reads the ids
            // most recently passed to sys_import_tmp, and also passes the list's own query source.
            RebindSelected("#order_list", "stock_pd_cur_select", "rec_id", "stock_pd_query", true);
        }

        [Click("#btn_add_note")]
        private void OnAddNote()
        {
            Element elem = Q("#order_list > tr:checked");
            if (elem == null)
            {
                Alert("请选择盘点单");
                return;
            }
            // On OK the note dialog is expected to have written "noteCount" into param, because
            // the lines below read it back from the same dictionary.
            long orderId = elem.RecId();
            var param = new Dictionary<string, object>()
            {
                {"type", (int)OrderType.StockPdOrder}, 
                {"orderId", orderId}
            };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, param) == IDOK)
            {
                // Stores the new count on the matching row, so a later row click shows the updated
                // badge.
                Q(string.Format("#order_list > tr[rec_id={0}]", orderId)).SetData("note_count", param["noteCount"]);
                Q("#note_count").SetValue(param["noteCount"], true);
                Q("#note_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        private void OnModifyNote()
        {
            Element elem = Q("#note_list > tr:checked");
            if (elem == null)
            {
                Alert("请选择便签");
                return;
            }
            // The edit dialog receives the note's id and its current message text.
            var param = new Dictionary<string, object>()
            {
                {"recId", elem.RecId()}, 
                {"message", elem.Field("message").GetText()}
            };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, param) == IDOK)
            {
                Q("#note_list").Xcall("refresh");
            }
        }

        [Command("#mnu_pd_entry")]
        private void OnCommandPdEntry()
        {
            Element elem = Q("#order_list > tr:checked");
            if (elem == null)
            {
                Alert("请选择盘点单");
                return;
            }

            int status = elem.GetData("status", 0);

            // Count entry is allowed only for BILL_NEW or BILL_PART orders.
            if (status != RaldeRix.Model.Consts.BILL_NEW && status != RaldeRix.Model.Consts.BILL_PART)
            {
                Alert("盘点单状态不正确");
                return;
            }

            var param = new Dictionary<string, object>
            {
                {"pdId", elem.RecId().ToInteger()}
            };

            if (DoModal<StockPdEntryWindow, Dictionary<string, object>>(null, param) == IDOK)
            {
                Q("#order_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// Groups detail rows by pd_id and copies a fixed set of columns for each line. seq counts
        /// from 1 within each order in row order: rows with pd_id 7, 7, 9 give {7: [seq 1, seq 2],
        /// 9: [seq 1]}.
        /// </summary>
        private Dictionary<int, IList<IDictionary<string, object>>> RowsToGoodsMap(RowSet rows)
        {
            var result = new Dictionary<int, IList<IDictionary<string, object>>>();

            IList<IDictionary<string, object>> goods;
            foreach (Row row in rows)
            {
                int recId = row["pd_id"].ToInteger();
                if (!result.ContainsKey(recId))
                {
                    goods = new List<IDictionary<string, object>>();
                    result[recId] = goods;
                }
                else
                {
                    goods = result[recId];
                }
                var info = new Dictionary<string, object>()
                {
                    {"defect", row["defect"]}, 
                    {"spec_no", row["spec_no"]}, 
                    {"goods_no", row["goods_no"]}, 
                    {"goods_name", row["goods_name"]}, 
                    {"spec_code", row["spec_code"]}, 
                    {"spec_name", row["spec_name"]}, 
                    {"brand_id", row["brand_id"]}, 
                    {"barcode", row["barcode"]}, 
                    {"stock_num", row["stock_num"]}, 
                    {"position_no", row["position_no"]}, 
                    {"batch_no", row["batch_no"]}, 
                    {"new_num", row["new_num"]}, 
                    {"base_unit", row["base_unit"]}, 
                    {"box_num", row["box_num"]}, 
                    {"unit_ratio", row["unit_ratio"]}, 
                    {"yk_num", row["yk_num"]}, 
                    {"remark", row["remark"]}
                };
                info["seq"] = goods.Count + 1;
                goods.Add(info);
            }

            return result;
        }

        private List<PrintData> GetPdData(List<long> ids, PrintTemplate doc)
        {
            // The detail query below takes no arguments, so it relies on the ids imported here; it
            // must run after this import.
            string idText = RaldeRix.Model.DB.ImportArray(ids);
            RowSet orders = RaldeRix.Model.DB.Rows("stock_pd_order_print_info", idText);
            // A null template loads details; otherwise details are loaded only when the template
            // contains a goods_orders table.
            bool needDetail = doc != null ? doc.ContainTable("goods_orders") : true;
            Dictionary<int, IList<IDictionary<string, object>>> goodsMap = null;
            if (needDetail)
            {
                try
                {
                    RowSet goods = RaldeRix.Model.DB.Rows("stock_pd_order_detail_print_info");
                    goodsMap = RowsToGoodsMap(goods);
                }
                catch (DbException ex)
                {
                    ShowException(ex);
                    return null;
                }
            }
            List<PrintData> posts = new List<PrintData>();

            // Every order gets a goods_orders table, left empty when details are not needed or the
            // order has none. line_num is that table's row count, so an order with 3 detail lines
            // gets line_num 3.
            foreach (Row order in orders)
            {
                Dictionary<string, object> orderMap = order.ToDictionary();
                if (needDetail)
                {

                    if (goodsMap.ContainsKey(orderMap["rec_id"].ToInteger()))
                    {
                        var goodsList = goodsMap[orderMap["rec_id"].ToInteger()];
                        orderMap["line_num"] = goodsList.Count;
                        posts.Add(new PrintData()
                        {
                            Order = orderMap,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>>()
                            {
                                {"goods_orders", goodsList}
                            }
                        });
                    }
                    else
                    {
                        orderMap["line_num"] = 0;
                        var goodsEmpty = new List<IDictionary<string, object>>();
                        posts.Add(new PrintData()
                        {
                            Order = orderMap,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>>()
                            {
                                {"goods_orders", goodsEmpty}
                            }
                        });
                    }
                }
                else
                {
                    orderMap["line_num"] = 0;
                    var goodsEmpty = new List<IDictionary<string, object>>();
                    posts.Add(new PrintData()
                    {
                        Order = orderMap,
                        Tables = new Dictionary<string, IList<IDictionary<string, object>>>()
                        {
                            {"goods_orders", goodsEmpty}
                        }
                    });
                }
            }
            return posts;
        }

        [Click("#btn_print")]
        private void OnClickPrint()
        {

            List<long> order_ids = Q("#order_list").SelectedRowsId();
            if (order_ids.Count == 0)
            {
                Alert("请选择要打印的盘点单");
                return;
            }

            // A null result means the settings dialog was dismissed, so nothing is printed.
            var printConfig = CommonPrintSettingWindow.Get(this, 3);
            if (printConfig == null)
                return;

            switch (printConfig["action"].ToString())
            {
                case "preview":
                    {
                        var template = printConfig["template"].ToInteger();
                        var param = new PrintPreviewParams
                        {
                            Template = template,
                            Orders = order_ids,
                            More = true,
                            Other = null,
                            GetPrintData = (doc, orders, sort) => { return GetPdData(orders, doc); }
                        };
                        // Confirming the preview jumps to the print case, which reloads the
                        // template with the configured printer and fetches the data again.
                        var dialogResult = DoModal<PrintPreviewWindow, PrintPreviewParams>(null, param);
                        if (dialogResult == IDOK)
                            goto case "print";
                        break;

                    }
                case "print":
                    {
                        var template = printConfig["template"].ToInteger();
                        var doc = PrintTemplate.Load(template, printConfig["printer"].ToString(), false);
                        var printData = GetPdData(order_ids, doc);
                        // GetPdData has already shown the error, so printing stops quietly.
                        if (printData == null)
                            break;
                        foreach (var data in printData)
                        {
                            // Each order is printed as its own job with its own goods table.
                            PrintTemplate.SimplePrint(doc, "盘点单", data.Order, data.Tables, 1);
                        }
                        Alert("打印完成");
                    }
                    break;
                default:
                    break;
            }
        }




        [Command("#mnu_reedit")]
        private void OnCommandReEdit()
        {
            // Follows the same flow as OnCancel, with "stock_pd_reedit" as the command.
            if (!PrepareOrders("确定返回编辑盘点单？"))
                return;
            var result = DB.Rows("stock_pd_reedit");
            RefreshSelectedOrders();
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "提交盘点单失败列表",
                    Key = "rec_id",
                    Head = new TupleList() {
                        {"pd_sys_no", "盘点单编号"}, 
                        {"error", "错误原因"}
                    },
                    Rows = result
                });
                return;
            }
            Alert("返回编辑成功");
        }


    }
}
