/*
 * Shows a searchable, paged list of incoming stock orders and runs batch actions on the selected
 * rows: changing the flag, checking, submitting, stopping the wait and cancelling. Clicking a row
 * stores its flag and note count and binds the expanded bottom tab (details, log or notes) to that
 * row's id. Each batch action takes the ids from the selected rows and calls a database procedure.
 * It then rebinds the selected rows, and shows any returned error rows in a list window. That
 * window is kept in errorWin so that unloading this window also closes it.
 */
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control {
    [WindowAttribute(View = "orders/other/other_stockin_query.html", Title = "入库业务单管理", Style = Style.WS_OVERLAPPEDWINDOW, Width = 700, Height = 350)]
    class OtherStockinQueryWindow : BaseWindow<Dictionary<string, object>> {
        /// <summary>
        /// Only the most recent error list window is held here, and OnUnload closes it.
        /// </summary>
        Window errorWin = null;

        public OtherStockinQueryWindow() {}

        protected override void OnLoad() {
            // A "name" key in the arguments presets the filters before the first search: status
            // "40,50", plus the owner and warehouse when those keys are given. Without that key
            // the search uses whatever the filter bar already holds.
            if(this.args != null && this.args.ContainsKey("name")) {
                Q("[qp='status']").SetValue("40,50", true);
                if(this.args.ContainsKey("owner_id")) {
                    Q("[qp='owner_id']").SetValue(this.args["owner_id"].ToString(), true);
                }
                if(this.args.ContainsKey("warehouse_id")) {
                    Q("[qp='warehouse_id']").SetValue(this.args["warehouse_id"].ToString(), true);
                }
            }
            OnClickSearch();
            // Each bottom list is given the name of the procedure it binds from; OnBindTab later
            // binds the same lists with those procedures.
            Q("#otherin_order_detail_list").Xcall("attach", "stock_other_in_detail_get");
            Q("#otherin_order_log_list").Xcall("attach", "stock_inout_log_get_by_order");  //set log datas
            Q("#note_list").Xcall("attach", "common_order_note_get");  //set note datas
        }

        protected override void OnUnload() {
            try {
                if(this.errorWin != null) {
                    // Closes the error list window so it does not stay open after this window goes
                    // away.
                    this.errorWin.EndDialog(1);
                }
            }
            catch(DbException) {
            }
            this.errorWin = null;
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            // Builds the query string from every [qp] element inside the filter bar, so a new
            // filter only needs a qp attribute in the view.
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#otherin_order_list").DbPageBind("stock_other_in_order_query", qp);
            // A new search leaves no row selected, so the note count shown for the previous
            // selection is cleared.
            Q("#note_count").SetValue(string.Empty, true);
        }

        [ClickTR("#otherin_order_list>tr:not(.header)")]
        void OnClickOrderList() {
            Element el = Q("#otherin_order_list>tr:checked");
            if(el == null) {
                return;
            }
            // Flag and note count are read from the row's data attributes, and 0 is used when they
            // are missing.
            int flagId = el.GetData("flag_id", 0);
            Q("#other_in_flag").SetValue(flagId, true);
            int noteCount = el.GetData("note_count", 0);
            // A row with 3 notes shows "3"; a row with 0 notes shows an empty string rather than
            // "0".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);
            long otherInId = el.RecId();
            // OnBindTab receives the row id, so only the tab that is currently expanded gets
            // bound.
            BindTab("#bottom_tabs", OnBindTab, otherInId);
        }

        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs() {
            // Rebinds the newly expanded tab against the row that is still selected.
            OnClickOrderList();
        }

        [Click("#btn_flag")]
        void OnClickFlag() {
            // After the flag editor closes, the flag selector and the flag menu are both refreshed
            // so that they list the edited flags.
            DoModal<FlagWindow, int>(null, 8);
            Q("#other_in_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [SelectChanged("#other_in_flag")]
        [Command("#mnu_chg_flag li")]
        void OnChgTradeFlag(Element e) {
            // Choosing a selector option marked "unuse" resets the selector to 0 and changes
            // nothing.
            if(e.TagName != "li" && e.Q("option:checked").AttrExists("unuse")) {
                e.SetValue(0, true);
                return;
            }
            var flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
            var idList = Q("#otherin_order_list").SelectedRowsId(false);
            if(idList.Count == 0) {
                Alert("请选择业务入库单", false, "速仓WMS");
                return;
            }
            if(!Confirm("确定要修改所选业务入库单标记吗？", "速仓WMS")) {
                return;
            }
            // The selected ids are sent in a separate call, and the flag change itself gets only
            // the flag id, so these two calls must stay in this order.
            DB.Exec("sys_import_tmp", JSON.Stringify(idList));
            DB.Exec("stock_other_in_chg_flag", flagId);
            RefreshSelectStockOtherInOrder();
        }

        /// <summary>
        /// The name of the expanded tab picks which list gets bound to the row id. The note list
        /// passes type 5, the same type OnAddNote gives the note editor.
        /// </summary>
        void OnBindTab(string name, Element el, long ohterOutId) {
            switch(name) {
                case "otherin_order_detail":
                    el.Q("#otherin_order_detail_list").DbBind("stock_other_in_detail_get", ohterOutId);
                    break;
                case "otherin_order_log":
                    el.Q("#otherin_order_log_list").DbBind("stock_inout_log_get_by_order", 7, ohterOutId);
                    break; 
                case "note_list":
                    el.Q("#note_list").DbBind("common_order_note_get", 5, 0, ohterOutId);
                    break;
            }
        }

        [DblClickTR("#otherin_order_list")]
        void OnDoubleClickList() {
            Element orderTr = Q("#otherin_order_list>tr:checked");
            if(orderTr == null) {
                return;
            }
            // Ids of zero or less are ignored, so the editor never opens on an invalid row.
            int stockOtherInId = orderTr.RecId().ToInteger();
            if(stockOtherInId <= 0) {
                return;
            }
            Dictionary<string, object> map = new Dictionary<string, object>();
            map["stockOtherInId"] = stockOtherInId;
            // The editor returns 1 when it has changed the order; only then is that single row
            // reloaded.
            if(DoModal<OtherStockinNewWindow, Dictionary<string, object>>(null, map) == 1) {
                RefreshStockOtherInOrder(stockOtherInId);
            }
        }

        void RefreshStockOtherInOrder(int stockOtherInId) {
            Row row = DB.Row("stock_other_in_order_get", stockOtherInId);
            // Finds the table row by its rec_id attribute. Bind then refreshes it from the query's
            // column layout, keyed by rec_id.
            var order = Q(string.Format("#otherin_order_list > tr[rec_id={0}]", stockOtherInId));
            order.Bind(row, "rec_id", "stock_other_in_order_query");
        }

        void RefreshSelectStockOtherInOrder() {
            // Reloads only the selected rows through the current-selection procedure, so their
            // status changes show up without a full search.
            RebindSelected("#otherin_order_list", "stock_other_in_order_cur_select", "rec_id", "stock_other_in_order_query", true);
        }

        [Click("#btn_check")]
        [Command("#mnu_check")]
        void OnClickCheck() {
            var idList = Q("#otherin_order_list").SelectedRowsId(false);
            if(idList.Count == 0) {
                Alert("请选择要处理的入库单", false, "速仓WMS");
                return;
            }
            if(!Confirm("确定审核入库单吗?", "速仓WMS")) {
                return;
            }
            // Checking passes the id array as an argument instead of sending it separately the way
            // the other batch actions do.
            string idArr = DB.ImportArray(idList);
            RowSet errorResult = DB.Rows("stock_other_in_order_check", idArr, 0);
            // The selection is rebound before the result is shown, so any orders that passed
            // already show their new state next to the error list.
            RefreshSelectStockOtherInOrder();
            if(errorResult.Count > 0) {
                // The error rows are keyed by rec_id and show the order number and the error
                // reason.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "审核错误列表",
                    Key = "rec_id",
                    Head = new TupleList {
                        { "order_no", "入库单号" },
                        { "error", "错误原因" },
                    },
                    Rows = errorResult,
                });
            }
            else {
                Alert("审核成功", false, "速仓WMS");
            }
        }

        [Click("#btn_add_note")]
        void OnAddNote() {
            var orderTr = Q("#otherin_order_list > tr:checked");
            if(orderTr == null) {
                Alert("请选择入库业务单据", false, "速仓WMS");
                return;
            }
            long orderId = orderTr.RecId();
            // Note type 5 together with the order id makes the editor create a note for this
            // order.
            var dic = new Dictionary<string, object> { { "type", 5 },{ "orderId", orderId } };
            if(DoModal<NoteEditWindow, Dictionary<string, object>>(null, dic) == 1) {
                // Relies on the editor having put noteCount into the same dictionary when it
                // returns 1. The row data and the count display are updated from that value
                // without a new query.
                Q(string.Format("#otherin_order_list > tr[rec_id={0}]", orderId)).SetData("note_count", dic["noteCount"]);
                Q("#note_count").SetValue(dic["noteCount"], true);
                Q("#note_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        void OnModifyNote() {
            var el = Q("#note_list > tr:checked");
            if(el == null) {
                Alert("请选择便签", false, "速仓WMS");
                return;
            }
            // Passing recId and the current message text makes the editor open on an existing note
            // instead of creating one.
            var dic = new Dictionary<string, object> { { "recId", el.RecId() },{ "message", el.Field("message").GetText() } };
            if(DoModal<NoteEditWindow, Dictionary<string, object>>(null, dic) == 1) {
                Q("#note_list").Xcall("refresh");
            }
        }

        [Click("#btn_deliver")]
        [Command("#mnu_deliver")]
        void OnOtherStockinDelivery() {
            var idList = Q("#otherin_order_list").SelectedRowsId(false);
            if(idList.Count == 0) {
                Alert("请选择其他入库单", false, "速仓WMS");
                return;
            }
            if(!Confirm("确认递交选择的其他入库单？", "速仓WMS")) {
                return;
            }
            // Stages the selected ids for the submit procedure, which is called with no ids of its
            // own.
            DB.Exec("sys_import_tmp", JSON.Stringify(idList));
            RowSet errorResult = DB.Rows("other_stockin_order_deliver");
            RefreshSelectStockOtherInOrder();
            if(errorResult.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "其他入库单递交",
                    Key = "rec_id",
                    Head = new TupleList {
                        { "other_in_no", "其他入库单编号" },
                        { "error", "错误原因" },
                    },
                    Rows = errorResult,
                });
            }
            else {
                Alert("递交成功", false, "速仓WMS");
            }
        }

        [Click("#btn_stop_wait")]
        [Command("#mnu_stop_wait")]
        void OnOtherStockinWait() {
            // Stop-waiting follows the same pattern as submitting: the ids are staged first, then
            // the procedure runs, then the selection is rebound and any errors are listed.
            var idList = Q("#otherin_order_list").SelectedRowsId(false);
            if(idList.Count == 0) {
                Alert("请选择其他入库单", false, "速仓WMS");
                return;
            }
            if(!Confirm("确认停止等待选择的其它入库单？", "速仓WMS")) {
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(idList));

            RowSet errorResult = DB.Rows("other_stockin_order_stop_wait");
            RefreshSelectStockOtherInOrder();
            if(errorResult.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "其它入库单据停止等待",
                    Key = "rec_id",
                    Head = new TupleList {
                        { "other_in_no", "其他入库单编号" },
                        { "error", "错误原因" },
                    },
                    Rows = errorResult,
                });
            }
            else {
                Alert("停止等待成功", false, "速仓WMS");
            }
        }

        [Click("#btn_close")]
        [Command("#mnu_cancel")]
        void OnOtherStockinCancel() {
            var idList = Q("#otherin_order_list").SelectedRowsId(false);
            if(idList.Count == 0) {
                Alert("请选择其他入库单据", false, "速仓WMS");
                return;
            }
            if(!Confirm("确认取消选择的其它入库单据？", "速仓WMS")) {
                return;
            }
            // The ids are staged before the reason dialog opens. Cancelling that dialog, or
            // confirming it without choosing a reason, returns before the cancel procedure is
            // called.
            DB.Exec("sys_import_tmp", JSON.Stringify(idList));

            var map = new Dictionary<string, object> { { "title", "取消原因" }, { "type", 6 } };
            int ret = DoModal<ReasonSelectWindow, Dictionary<string, object>>(null, map);
            if(ret != 1) {
                return;
            }
            // The reason dialog writes the chosen reason id into map["id"], and a null there means
            // nothing was chosen.
            object closeReasonId = map["id"];
            if(closeReasonId == null) {
                Alert("请选择或者添加取消原因", false, "速仓WMS");
                return;
            }
            RowSet errorResult = DB.Rows("other_stockin_order_cancel", closeReasonId);
            RefreshSelectStockOtherInOrder();
            if(errorResult.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "其它入库单据取消",
                    Key = "rec_id",
                    Head = new TupleList {
                        { "other_in_no", "单据编号" },
                        { "error", "错误原因" },
                    },
                    Rows = errorResult,
                });
            }
            else {
                Alert("取消成功", false, "速仓WMS");
            }
        }

        [UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e) {
            Element orderTr = Q("#otherin_order_list>tr:checked");
            if(orderTr != null) {
                // The status is read from the selected row, and the menu items are enabled or
                // disabled from it. For example, status 40 disables submit and stop-waiting and
                // leaves cancel enabled. With no row selected, the menu states are left as they
                // were.
                int status = orderTr.GetData("status", 0).ToInteger();
                e.Q("#mnu_deliver").ChangeState(status != 20, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_cancel").ChangeState(status >= 50 || status == 10, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_stop_wait").ChangeState(status != 50, ElementState.STATE_DISABLED, true);
            }
        }
    }
}
