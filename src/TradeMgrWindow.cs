/*
 * Runs a sales-order window in which orders are searched, inspected and changed in bulk. A query
 * built from the filter bar fills a paged order list. Choosing a row copies its fields into the
 * middle panel and binds the bottom tabs to that order. Bulk actions either send the selected ids
 * straight to a query or first store them with PrepareTrades for a later query to use. Afterwards
 * they rebind the changed rows, refresh the detail panel and list any failures in a shared
 * error-list window, which is kept in errorWin so it can be hidden or closed later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    //订单处理
    [Window(View = "orders/sales/trade_mgr.html", Title = "销售订单", Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width=1024,Height=768)]
    class TradeMgrWindow : BaseWindow<Dictionary<string,object>>
    {
        /// <summary>
        /// Holds the most recently shown error-list window; each new Show overwrites it, and
        /// HideErrorList and CloseErrorList act only on this reference.
        /// </summary>
        private ErrorListWindow errorWin = null;
        /// <summary>
        /// Set by RefreshTradeInfo to the rec id of the row shown in the detail panel.
        /// </summary>
        private long tradeId;

        public TradeMgrWindow()
            : base()
        {
        }

        /// <summary>
        /// The args filters are written into the query inputs before the first OnClickSearch, so
        /// the opening search is already limited to the owner and warehouse passed in.
        /// </summary>
        protected override void OnLoad()
        {
            LoadLocalConfiguration();
            // Each list is attached to the query that later rebinds it, so a plain
            // Xcall("refresh") can reload it without repeating the query name.
            Q("#goods_list").Xcall("attach", "sales_trade_order_query");
            Q("#note_list").Xcall("attach", "common_order_note_get");
            Q("#log_list").Xcall("attach", "sales_trade_log_get");
            if (args != null && args.ContainsKey("owner_id"))
            {
                Q("[qp='owner_id']").SetValue(args["owner_id"].ToString(), true);
            }
            if (args != null && args.ContainsKey("warehouse_id"))
            {
                Q("[qp='warehouse_id']").SetValue(args["warehouse_id"].ToString(), true);
            }
            OnClickSearch();
        }

        /// <summary>
        /// Reads a stored setting that defaults to 0 when absent; in that case the body gets the
        /// nopic attribute, so a fresh setup starts with that mode on.
        /// </summary>
        private void LoadLocalConfiguration()
        {
            int nopic = LDB.Cfg.Get("tradecheck_goodspic_show", 0);
            if (nopic == 0)
                Q("body").SetAttr("nopic", "true");
        }

        /// <summary>
        /// Ends any open error-list window together with this window.
        /// </summary>
        protected override void OnUnload()
        {
            CloseErrorList();
        }

        /// <summary>
        /// Also called with null from OnSwitchBottomTabs; RefreshTradeInfo then falls back to the
        /// checked visible row, and a null result means nothing is selected.
        /// </summary>
        [ClickTR("#trade_list>tr:not(.header)")]
        private void OnClickTradeList(Element tr)
        {
            tr = RefreshTradeInfo(tr);
            if (tr == null)
            {
                return;
            }
            int flagId = tr.GetData("flag_id", 0);
            Q("#trade_flag").SetValue(flagId);
            int noteCount = tr.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);

            // Passes the order id and its warehouse id to OnBindTab, which loads only the tab that
            // the bottom tab control asks for.
            BindTab("#bottom_tabs", OnBindTab, tr.RecId(), tr.GetData("warehouse_id", 0));
        }

        [Click("#btn_out_of_stock")]
        private void OnClickOutOfStock()
        {
            // The goods list is reloaded only when the dialog returns 1.
            if (DoModal("GoodsGatherWindow", null) == 1)
            {
                Q("#goods_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// Copies one order row into the middle bar, the remark boxes and the flag and note-count
        /// controls, and returns the row it used. With no row given it takes the checked, visible
        /// row. With none found it blanks every panel, resets the remark trade_id to 0 and returns
        /// null.
        /// </summary>
        private Element RefreshTradeInfo(Element tr = null)
        {
            if (tr == null)
            {
                tr = Q("#trade_list > tr:checked:not([hidden])");
            }
            if (tr == null)
            {
                // Numeric widgets are reset to 0 and text edits to empty, so the panel shows no
                // values from the last order.
                S("#mid_bar>div>widget[field]").SetValue(0);
                S("#mid_bar>div>edit[field]").SetValue(string.Empty);
                Q("#goods_list").ListViewClear();
                this.S("#trade_detail > tr > td[field]").Clear();
                Q("#note_list").ListViewClear();
                Q("#log_list").ListViewClear();
                Q("#buyer_message").SetValue(string.Empty, true);
                Q("#cs_remark").SetValue(string.Empty, true);
                Q("#print_remark").SetValue(string.Empty, true);
                // trade_id 0 is the value OnModifyPrintRemark checks for before it opens the print
                // remark dialog.
                Q("#remark").SetData("trade_id", 0);
                return null;
            }
            this.tradeId = tr.RecId();
            // Only fields that carry neither not_update nor not_insert are read from the row.
            var data = tr.Inputs("[field]:not([not_update]):not([not_insert])");
            // Joins area and street for display; area "A" and address "B" become "A B". Only the
            // local dictionary changes, not the row.
            data["receiver_address"] = data["receiver_area"] + " " + data["receiver_address"];
            Q("#mid_bar").Bind(data);
            Q("#buyer_message").SetValue(data["buyer_message"], true);
            Q("#cs_remark").SetValue(data["cs_remark"], true);
            Q("#print_remark").SetValue(data["print_remark"], true);
            Q("#remark").SetData("trade_id", tradeId);
            int noteCount = tr.GetData("note_count", 0);
            // An empty string is shown instead of 0, so the badge stays blank for orders that have
            // no notes.
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);

            int flagId = tr.GetData("flag_id", 0);
            Q("#trade_flag").SetValue(flagId);
            return tr;
        }
        /// <summary>
        /// Reloads the panel and the active tab from the current selection each time the bottom
        /// tabs expand.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs(){
            OnClickTradeList(null);
        }
        [Click("[import_code='sales_check'] button")]
        private void OnImport(Element btn)
        {
            // The import returns either a dictionary that carries an error message or a number,
            // and 0 counts as failure.
            object data = Q("[import_code=sales_check]").Xcall("import", new object[]{ 0});
            if (data is Dictionary<string, object>)
            {
                this.Alert((string)((Dictionary<string, object>)data)["error"]);
            }
            else
            {
                if (data.ToInteger() == 0)
                {
                    this.Alert("导入失败");
                }
                else
                {
                    this.Alert("导入成功");
                    // Searches again only after a successful import, so new orders appear under
                    // the current filters.
                    OnClickSearch();
                }
            }
        }

        /// <summary>
        /// Called once for each tab that needs loading. Each tab except trade_detail queries the
        /// database for the order id; trade_detail copies the fields of the matching list row, and
        /// if that row has left the list the tab is not bound.
        /// </summary>
        private void OnBindTab(string name, Element el, long tradeId, int warehouseId)
        {
            switch (name)
            {
                case "goods_list":
                    el.Q("#goods_list").DbBind("sales_trade_order_query", tradeId);
                    break;
                case "trade_detail":
                    Element tr = Q(string.Format("#trade_list > tr[rec_id={0}]", tradeId));
                    if (tr == null)
                    {
                        return;
                    }
                    var data = tr.Inputs("[field]:not([not_update]):not([not_insert])");
                    el.Bind(data);
                    break;
                case "note_list":
                    el.Q("#note_list").DbBind("common_order_note_get", 1, 0, tradeId);
                    break;
                case "trade_log":
                    el.Q("#log_list").DbBind("sales_trade_log_get", 0, tradeId);
                    break;
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Collects every [qp] input under .flat_bar into a JSON query parameter. OnLoad fills
            // owner_id and warehouse_id through the same inputs.
            string json = ToQueryParam(".flat_bar", "[qp]");
            Q("#trade_list").DbPageBind("sales_trade_query", json);
        }

       
        [Click("#btn_check"), Command("#mnu_check")]
        private void OnCommandTradeCheck()
        {
            // Only the rows selected in the list are checked here; OnClickCheckAll uses every row.
            var orders = Q("#trade_list").SelectedRowsId();
            if (orders.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            MakeTradeCheck(this,orders, false);
        }
        [MouseClick("#btn_check_all")]
        private void OnClickCheckAll(){
           // Asks for confirmation before reading the rows, because this action covers the whole
           // list and not just the selection.
           if(!Confirm("确定审核所有订单吗？")) return;
            var orders = Q("#trade_list").AllRowsId();
            if (orders.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            MakeTradeCheck(this, orders, false);
        }

        /// <summary>
        /// Runs the check again for the rows selected in the error-list window given as self, and
        /// passes that window on as owner so any new error list opens over it.
        /// </summary>
        private void RecheckTrades(bool force,Window self)
        {
            var orders = self.Q("#error_list").SelectedRowsId(true);
            if (orders.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            MakeTradeCheck(self,orders, force);
        }

        /// <summary>
        /// Sends the ids to sales_trade_check as one imported array. Returns false when no error
        /// rows come back and true when any are listed.
        /// </summary>
        private bool MakeTradeCheck(Window owner, List<long> orders, bool bForceCheck)
        {
            var strOrders = DB.ImportArray(orders);
            RowSet rows = DB.Rows("sales_trade_check", strOrders, bForceCheck);
            if (!ShowErrorList(owner, rows, orders, RecheckTrades, new object[] { this, bForceCheck }))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Updates the order list from a check result. With no result rows, every checked order is
        /// taken off the list and false is returned. Otherwise only the orders without result rows
        /// are taken off, the rows that carry an error text are listed in the error window, and
        /// true is returned.
        /// </summary>
        private bool ShowErrorList(Window owner, RowSet rows, List<long> ids, Action<bool, Window> cb, object[] pars)
        {
            if (rows.Count == 0)
            {
                // At 1000 ids or more the list is reloaded once rather than destroying one row
                // element per id.
                if (ids.Count >= 1000)
                {
                    Q("#trade_list").Xcall("refresh");
                }
                else
                {
                    foreach (var order in ids)
                    {
                        Q(string.Format("#trade_list > tr[rec_id={0}]", order)).Destroy();
                    }
                }
                this.HideErrorList();
                this.RefreshTradeInfo();
                return false;
            }
            // When rows times ids reaches 1000 the matching pass below is skipped: for example, 20
            // result rows and 50 ids make 1000, so all 20 rows are shown and no list row is
            // removed.
            if (rows.Count*ids.Count >= 1000)
            {
                if (rows.Count > 0)
                    this.errorWin = ErrorListWindow.Show(owner, new ErrorListParams
                    {
                        Title = "问题订单列表",
                        Key = "rec_id",
                        DblClick = OnDblClickErrorList,
                        Head = new TupleList { { "trade_no", "订单编号" }, { "error", "错误原因" } },
                        Rows = rows
                    });
                this.RefreshTradeInfo();
                return true;
            }

            // Reduces the result rows to distinct rec ids by dropping repeats of the previous
            // value only, so rows for one order must be adjacent; rec ids 7, 7, 9 become 7, 9.
            List<Row> badOrders = rows.ToList();
            var values = new List<int>();
            values.Add((int)badOrders[0]["rec_id"]);
            int p = 0;

            for(int i = 1; i < badOrders.Count; i++){
                if(values[p] == (int)badOrders[i]["rec_id"])
                    continue;
                p++;
                values.Add((int)badOrders[i]["rec_id"]);
            }

            // Walks ids and values together, assuming both are in the same order. An id that
            // equals the next unmatched value advances p and keeps its row; any other id has its
            // row destroyed. For example, ids 5, 7, 9 against values 7 remove 5, keep 7 and remove
            // 9 once p reaches the end of values.
            p = 0;
            for (var i = 0; i < ids.Count; i++)
            {
                var order = ids[i];
                if (p == values.Count && i < ids.Count)
                {
                    Q(string.Format("#trade_list > tr[rec_id={0}]", order)).Destroy();
                    continue;
                }
                if (ids[i] != values[p])
                {
                    Q(string.Format("#trade_list > tr[rec_id={0}]", order)).Destroy();
                    continue;
                }
                p++;
            }

            // Result rows with an empty error text are not listed, so an order can stay in the
            // list while no error is shown for it.
            var newRow = new List<Row>();
            for (var i = 0; i < badOrders.Count; i++)
            {
                if (!string.IsNullOrEmpty((string)badOrders[i]["error"]))
                {
                    newRow.Add(badOrders[i]);
                }

            }

            if (newRow.Count > 0)
                this.errorWin = ErrorListWindow.Show(owner, new ErrorListParams
                {
                    Title = "问题订单列表",
                    Key = "rec_id",
                    DblClick = OnDblClickErrorList,
                    Head = new TupleList { { "trade_no", "订单编号" }, { "error", "错误原因" } },
                    Rows = newRow
                });
            this.RefreshTradeInfo();
            return true;
        }

        /// <summary>
        /// Searches the order list for the trade number of the double-clicked error row. This
        /// replaces the current filter results and leaves the filter bar inputs unchanged.
        /// </summary>
        private void OnDblClickErrorList(Window self, Element tr)
        {
            var no = tr.Field("trade_no").GetText();
            if (string.IsNullOrEmpty(no))
            {
                return;
            }
            string qp = ToQueryParam(new Dictionary<string, object> { {"trade_no", no}});
            Q("#trade_list").DbPageBind("sales_trade_query", qp);
         }

        /// <summary>
        /// Any exception from ending the dialog is ignored, and the field is cleared in every case
        /// so the window is never ended twice.
        /// </summary>
        private void CloseErrorList()
        {
            try
            {
                if (this.errorWin != null)
                {
                    this.errorWin.EndDialog();
                }
            }
            catch (System.Exception)
            {
                
            }
            this.errorWin = null;
        }

        /// <summary>
        /// Hides the window but keeps the reference, so CloseErrorList can still end it later.
        /// </summary>
        private void HideErrorList()
        {
            try
            {
                if (this.errorWin != null)
                {
                    this.errorWin.Hide();
                }
            }
            catch (System.Exception)
            {
                
            }
        }

        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // After the flag editor closes, the flag selector and the flag menu are both reloaded
            // so they show any added or removed flags.
            DoModal<FlagWindow, int>(null, 1);
            Q("#trade_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        /// <summary>
        /// Fires both from the flag selector and from menu items. A menu item carries its flag in
        /// its value attribute, and the selector gives its current value.
        /// </summary>
        [SelectChanged("#trade_flag"), Command("#mnu_chg_flag li")]
        private void OnChgTradeFlag(Element e)
        {
            // When the user cancels, the selector is set back to 0 so it does not show a flag that
            // was never applied.
            if (!PrepareTrades("确定修改订单标记吗？"))
            {
                Q("#trade_flag").SetValue(0);
                return;
            }
            dynamic flag = e.TagName == "li" ? e.AttrInt("value") : e.GetValue();
            // Gets only the flag, so it relies on PrepareTrades having just stored the selected
            // ids through sys_import_tmp.
            DB.Exec("sales_trade_chg_flag", flag);
            RefreshSelectedTrades();
        }

        [Command("#mnu_chg_logistics li"), SelectChanged("#trade_logistics")]
        private void OnChgLogistics(Element e, BehaviorArguments evt)
        {

            // Menu items give their logistics id from the value attribute, and the selector gives
            // its current value.
            int id = e.TagName == "li" ? e.AttrInt("value") : (int)e.GetValue();
            var ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            if (!Confirm("确定修改订单物流方式吗？"))
            {
                return;
            }
            var arr = DB.ImportArray(ids);
            // The last argument is 0 here and 1 in OnChgLogisticsForce, the only difference
            // between the two handlers.
            var rows = DB.Rows("sales_trade_chg_logistics", id, arr, 0);
            RefreshSelectedTrades();
            if (rows != null && rows.Count > 0)
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "订单物流方式修改失败原因",
                    Key = "rec_id",
                    Head = new TupleList { { "trade_no", "订单编号" }, { "error", "错误原因" } },
                    Rows = rows
                });
        }

        [Command("#mnu_chg_logistics_force li")]
        private void OnChgLogisticsForce(Element e, BehaviorArguments evt)
        {
            int id = e.TagName == "li" ? e.AttrInt("value") : (int)e.GetValue();
            var ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            if (!Confirm("确定修改订单物流方式吗？"))
            {
                return;
            }
            var arr = DB.ImportArray(ids);
            var rows = DB.Rows("sales_trade_chg_logistics", id, arr, 1);
            RefreshSelectedTrades();
            if (rows != null && rows.Count > 0)
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "订单物流方式修改失败原因",
                    Key = "rec_id",
                    Head = new TupleList { { "trade_no", "订单编号" }, { "error", "错误原因" } },
                    Rows = rows
                });
        }

        /// <summary>
        /// Handles both menu items, and the clicked item's id picks freeze or unfreeze.
        /// </summary>
        [Command("#mnu_freeze,#mnu_unfreeze")]
        private void OnCommandChgTradeFreeze(Element e)
        {
            bool bFreeze = e.Attr("id") == "mnu_freeze";
            // Freezing passes an empty message, so no confirmation is asked; the reason dialog
            // below serves instead.
            if (!PrepareTrades(bFreeze ? string.Empty : "确定解冻订单吗？"))
            {
                return;
            }
            int reasonId = 0;
            if (bFreeze)
            {
                var setting = new Dictionary<string, object>
                {
                    {"title", "冻结原因"},
                    {"type", 2},
                };
                if (DoModal<ReasonSelectWindow, Dictionary<string, object>>(null, setting) != 1)
                {
                    return;
                }
                // The dialog returns the chosen reason in the same settings dictionary, and an id
                // of 0 means no reason was picked.
                reasonId = (int)setting["id"];
                if (reasonId == 0)
                {
                    Alert("请选择或者添加冻结原因");
                    return;
                }
            }
            // Unfreezing sends 0 as the reason. Like the flag change, this query uses the ids
            // stored by PrepareTrades.
            var rows = DB.Rows("sales_trade_freeze", bFreeze ? reasonId : 0);
            RefreshSelectedTrades();
            if (rows.Count > 0)
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "冻结/解冻失败原因",
                    Key = "rec_id",
                    Head = new TupleList { { "trade_no", "订单编号" }, { "error", "错误原因" } },
                    Rows = rows
                });
        }


        [Command("#mnu_new_servicecase")]
        private void OnCommandNewServiceCase()
        {
            var tr = Q("#trade_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            var param = new Dictionary<string, object>();
            param["orderType"] = 1;
            param["orderId"] = tr.RecId();
            param["orderNo"] = tr.Field("trade_no").GetValue();
            param["shopId"] = tr.GetData("shop_id", 0);
            param["shopName"] = tr.Field("shop_id").GetValue();
            param["objectId"] = tr.GetData("customer_id", 0);
            param["objectName"] = tr.Field("buyer_nick").GetValue();
            param["objectType"] = 3;
            param["warehouseId"] = tr.GetData("warehouse_id", 0);
        }

        [Command("#mnu_cancel")]
        private void OnTradeCancel()
        {
            if (!PrepareTrades("确定取消订单吗？"))
            {
                return;
            }
            var setting = new Dictionary<string, object>
            {
                {"title", "取消原因"},
                {"type", 1},
            };
            if (DoModal<ReasonSelectWindow, Dictionary<string, object>>(null,setting) != 1)
            {
                return;
            }
            // Unlike the freeze handler, a missing reason is detected here as null and not as 0.
            object reasonId = setting["id"];
            if (reasonId == null)
            {
                Alert("请选择或者添加取消原因");
                return;
            }
            var rows = DB.Rows("sales_trade_cancel", reasonId);
            RefreshSelectedTrades();
            if (rows.Count > 0)
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "订单取消",
                    Key = "rec_id",
                    Head = new TupleList { { "trade_no", "订单编号" }, { "error", "错误原因" } },
                    Rows = rows
                });
        }

        [Click("#btn_add_note")]
        private void OnAddNote()
        {
            // The order id is read from the tab_key attribute of the note tab, so a note can be
            // added only after a tab has been bound to an order.
            int tradeId = Q("[name=note_list]").AttrInt("tab_key");
			if(tradeId == 0){
				Alert("请选择订单");
				return;
			}
            var param = new Dictionary<string, object>
            {
                { "type", 1 },
                { "orderId", tradeId }
            };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, param) == 1)
            {
                // The dialog writes noteCount back into param, and that count updates both the
                // row's data and the badge, so they agree without a new query.
                Q(string.Format("#trade_list > tr[rec_id={0}]", tradeId)).SetData("note_count", param["noteCount"]);
                Q("#note_count").SetValue(param["noteCount"]);
                Q("#note_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg_note"), DblClickTR("#note_list > tr")]
        private void OnModifyNote()
        {
            // Works both from the button and from a double-click, and always edits the checked
            // visible note.
            var tr = Q("#note_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                return;
            }
            var param = new Dictionary<string, object> { { "recId", tr.RecId() }, { "message", tr.Field("message").GetText() } };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, param) == 1)
            {
                Q("#note_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// Handles events on the print remark title and goes on only when the click lands on its
        /// icon.
        /// </summary>
        [Event(Code = 1, Cmd = 65540, Target = "#print_title")]
        private void OnModifyPrintRemark(Element e,MouseArguments evt){
            if(!evt.IsOnIcon){
                return;
            }
            // trade_id comes from #remark, where RefreshTradeInfo sets it, and 0 means no order is
            // shown.
            int tradeId = Q("#remark").GetData("trade_id", 0);
            if (tradeId == 0)
            {
                Alert("请选择订单");
                return;
            }
            var param = new Dictionary<string, object> { { "trade_id", tradeId }, { "message", Q("#print_remark").GetValue() } };
            if (DoModal<PrintRemarkWindow, Dictionary<string, object>>(null, param) == 1)
            {
                // The new text is written both to the panel and to the print_remark cell of the
                // matching list row, so the list shows it without reloading.
                Q("#print_remark").SetValue(param["message"]);
                var tr = Q(string.Format("#trade_list > tr[rec_id={0}] > td[field=print_remark]", tradeId));
                tr.SetValue(param["message"]);
            }
        }

        [Command("#mnu_refresh_logistics")]
        private void OnCommandRefreshLogistics(Element e)
        {
            // chgid -1 makes BatchProcess call the query with the id array alone, and showtip true
            // means the confirmation is always asked.
            BatchProcess("sales_trade_refresh_logistics", "确定刷新物流公司吗？", "订单物流公司 刷新失败原因", -1, "刷新成功", true);
        }

        /// <summary>
        /// Stores the selected ids with sys_import_tmp so that the next query can work on them. An
        /// empty msg skips the confirmation, and false means nothing was stored.
        /// </summary>
        private bool PrepareTrades(string msg)
        {
            var ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return false;
            }
            if (!string.IsNullOrEmpty(msg) && !Confirm(msg))
            {
                return false;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            return true;
        }

        /// <summary>
        /// Sends the selected ids to a query in one call. The tip is asked as a confirmation when
        /// showtip is true or more than one order is selected. chgid -1 leaves out the leading id
        /// argument. Failures open an error list, and otherwise rightTip is shown.
        /// </summary>
        private void BatchProcess(string sql, string tip, string error, int chgid,string rightTip, bool showtip = true)
        {
            var ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            if (!string.IsNullOrEmpty(tip))
            {
                if (showtip || ids.Count>1)
                {
                    if(!Confirm(tip))
                        return;
                }
                
            }
            var arr = DB.ImportArray(ids);
            RowSet rows;
            if (chgid==-1)
            {
                rows = DB.Rows(sql, arr);
            }
            else
            {
                rows = DB.Rows(sql, chgid, arr);
            }
            RefreshSelectedTrades();
            if (rows != null && rows.Count > 0)
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = error,
                    Key = "rec_id",
                    Head = new TupleList { { "trade_no", "订单编号" }, { "error", "错误原因" } },
                    Rows = rows
                });
            else Alert(rightTip);
        }

        /// <summary>
        /// Rebinds only the selected rows through sales_trade_cur_select and sales_trade_query,
        /// then reloads the panel from the current selection.
        /// </summary>
        private void RefreshSelectedTrades()
        {
            RebindSelected("#trade_list", "sales_trade_cur_select", "trade_id", "sales_trade_query", true);
            RefreshTradeInfo();
        }

        private void RefreshTrade(int tradeId)
        {
            var row = DB.Row("sales_trade_get", tradeId);
            Element tr = Q(string.Format("#trade_list > tr[rec_id={0}]", tradeId));
            tr.Bind(row, "trade_id", "sales_trade_query");
            RefreshTradeInfo(tr);
        }
        private void BactchRefreshDelTrade(RowSet rows,List<long> ids, string error){
            var rightOrders = 0;
            var badOrders = 0;
            var nochecked = 0;
            nochecked = ids.Count;
            if(rows.Count == 0){
                    this.S("#trade_list > tr:checked:not([hidden])").Destroy();
                    this.RefreshTradeInfo();
                    return;
            }
            List<Row> badOrders2 = rows.ToList();
            var values = new List<int>();
            values.Add((int)badOrders2[0]["rec_id"]);
            int p = 0;

            for(int i = 1; i < badOrders2.Count; i++){
                if(values[p] == (int)badOrders2[i]["rec_id"])
                    continue;
                p++;
                values.Add((int)badOrders2[i]["rec_id"]);
            }
            badOrders = values.Count;
            p = 0;
            for (var i = 0; i < ids.Count; i++)
            {
                var order = ids[i];
                if (p == values.Count && i < ids.Count)
                {
                    this.Q(string.Format("#trade_list > tr[rec_id={0}]", order)).Destroy();
                    continue;
                }
                if (ids[i] != values[p])
                {
                    this.Q(string.Format("#trade_list > tr[rec_id={0}]", order)).Destroy();
                    continue;
                }
                p++;
            }

            var newRow = new List<object>();
            for (var i = 0; i < badOrders2.Count; i++ )
            {
                if (!string.IsNullOrEmpty((string)badOrders2[i]["error"]))
                {
                    newRow.Add(badOrders2[i]);
                }
                else
                {
                    rightOrders++;
                }
            }

            if (newRow.Count >0)
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = error,
                    Key = "rec_id",
                    Head = new TupleList { { "trade_no", "订单编号" }, { "error", "错误原因" } },
                    Rows = newRow
                });

            this.RefreshTradeInfo();
        }
    }

}
