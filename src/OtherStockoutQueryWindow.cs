/*
 * A child window that lists other-outbound business orders, lets the user filter them and acts on
 * the checked rows. On load it can preset filter fields from args, then runs the search and
 * attaches the three bottom grids to their data procedures. Clicking a row binds the active bottom
 * tab to that row's id. Flag changes, audit, deliver and cancel each pass the selected row ids to
 * the database, call a procedure, then rebind only the selected rows. Any rows a procedure returns
 * are shown in an error list window kept in errorWin, which OnUnload ends.
 */
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control {
    [Window(View = "orders/other/other_stockout_query.html", Title = "出库业务单管理",
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
        Width = 700, Height = 350)]
    class OtherStockoutQueryWindow : BaseWindow<Dictionary<string, object>> {
        /// <summary>
        /// Error list window from the last batch action that returned failures, kept so OnUnload
        /// can end it along with this window.
        /// </summary>
        Window errorWin;

        public OtherStockoutQueryWindow() : base() { }

        protected override void OnLoad() {
            // The status, owner and warehouse presets apply only when args carry a "name" key, and
            // owner and warehouse are copied only if present; otherwise the search uses whatever
            // the filter bar already holds.
            if (args != null && args.ContainsKey("name")) {
                Q("[qp='status']").SetValue("40,50");
                if (args.ContainsKey("owner_id")) {
                    Q("[qp='owner_id']").SetValue(args["owner_id"].ToString());
                }
                if (args.ContainsKey("warehouse_id")) {
                    Q("[qp='warehouse_id']").SetValue(args["warehouse_id"].ToString());
                }
            }
            // The order list is bound here, before the attach calls below.
            OnClickSearch();
            Q("#otherout_order_log_list").Xcall("attach", "stock_inout_log_get_by_order");
            Q("#otherout_order_detail_list").Xcall("attach", "stock_other_out_detail_get");
            Q("#note_list").Xcall("attach", "common_order_note_get");
        }

        protected override void OnUnload() {
            try {
                // A DbException raised while ending the error window is ignored, so errorWin is
                // still cleared afterwards.
                if (errorWin != null) {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException) { }
            errorWin = null;
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            // Collects the value of every [qp] element inside .flat_bar as the query parameters;
            // the note count shown for the previously checked row is cleared.
            var where = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#otherout_order_list").DbPageBind("stock_other_out_order_query", where);
            Q("#note_count").SetValue(string.Empty);
        }

        [ClickTR("#otherout_order_list>tr:not(.header)")]
        void OnClickOrderList() {
            var order = Q("#otherout_order_list>tr:checked");
            if (order == null) { return; }
            // Flag and note count come from the checked row's data and default to 0; a count of 0
            // shows as empty, while 3 shows "3".
            int flagID = order.GetData("flag_id", 0);
            Q("#other_out_flag").SetValue(flagID);
            int noteCount = order.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);

            var recId = order.RecId();
            // BindTab calls OnBindTab with the current tab's name and this row id.
            BindTab("#bottom_tabs", OnBindTab, recId);
        }

        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs() {
            // Rerunning the row click handler binds the newly expanded tab for the same checked
            // row.
            OnClickOrderList();
        }

        [Htmlayout.Click("#btn_flag")]
        void OnClickFlag() {
            // After the flag editor modal closes, the flag selector and the context menu are
            // refreshed so they list the edited flags.
            DoModal<FlagWindow, int>(null, 7);
            Q("#other_out_flag").Xcall("refresh");            //更新旗帜选择器
            Q("#mnu_chg_flag").Xcall("refresh", -2);   //更新右键菜单
        }
        [SelectChanged("#other_out_flag")]
        [Command("#mnu_chg_flag li")]
        void OnChgTradeFlag(Element e) {
            // From the dropdown, an option marked unuse is rejected by resetting the selector to
            // 0; menu items skip this check and use their value attribute instead.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse")) {
                e.SetValue(0);
                return;
            }
            var value = e.TagName == "li" ? e.AttrInt("value") : e.GetValue();
            var arr = Q("#otherout_order_list").SelectedRowsId(false);
            if (arr.Count == 0) {
                Alert("请选择业务出库单");
                return;
            }
            if (!Confirm("确定要修改所选业务出库单标记吗？")) {
                return;
            }
            // The ids are written to sys_import_tmp as JSON first, and stock_other_out_chg_flag
            // then runs with only the flag value, so these two calls must stay in this order.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(arr));
            DB.Exec("stock_other_out_chg_flag", value);
            RefreshSelectStockOtherOutOrder();
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch() {
            OnClickOrderList();
        }

        /// <summary>
        /// Each case binds that tab's grid to the order id; any other tab name binds nothing. The
        /// leading 8 and 6 are passed to the procedures unchanged.
        /// </summary>
        void OnBindTab(string name, Element el, long otherOutId) {
            switch (name) {
                case "other_out_order_detail":
                    el.Q("#otherout_order_detail_list").DbBind("stock_other_out_detail_get", otherOutId);  //订单商品详情
                    break;
                case "other_out_order_log":
                    el.Q("#otherout_order_log_list").DbBind("stock_inout_log_get_by_order", 8, otherOutId);  //业务出库单日志
                    break;
                case "note_list":
                    el.Q("#note_list").DbBind("common_order_note_get", 6, 0, otherOutId);  //订单备注
                    break;
            }
        }

        /// <summary>
        /// Rebinds only the selected rows of the order list, keyed by rec_id, instead of rerunning
        /// the whole query.
        /// </summary>
        void RefreshSelectStockOtherOutOrder() {
            RebindSelected("#otherout_order_list", "stock_other_out_order_cur_select", "rec_id", "stock_other_out_order_query");
        }

        [Click("#btn_check")]
        [Command("#mnu_stockin_check")]
        void OnClickCheck() {
            var arr = Q("#otherout_order_list").SelectedRowsId(false);
            if (arr.Count == 0) {
                Alert("请选择要处理的其它出库业务单");
                return;
            }
            if (!Confirm("确定审核选择的其它出库业务单吗?")) {
                return;
            }
            // Audit passes the ids as the string returned by DB.ImportArray instead of using
            // sys_import_tmp; each returned row describes a failed order.
            string arrImport = DB.ImportArray(arr);
            var rs = DB.Rows("stock_other_out_order_check", arrImport);
            RefreshSelectStockOtherOutOrder();

            // The list is refreshed before failures are shown, and the success alert appears only
            // when no rows come back.
            if (rs.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "审核错误列表", Key = "rec_id",
                    Head = new CommonUtil.TupleList { { "order_no", "入库单号" }, { "error", "错误原因" } },
                    Rows = rs
                });
                return;
            }
            Alert("审核成功");
        }

        [Click("#btn_deliver")]
        [Command("#mnu_deliver")]
        void OnOtherStockoutDelivery() {
            var arr = Q("#otherout_order_list").SelectedRowsId(false);
            if (arr.Count == 0) {
                Alert("请选择其他出库单");
                return;
            }
            if (!Confirm("确认递交选择的其他出库单？")) {
                return;
            }
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(arr));
            // The deliver procedure takes no arguments and reads the ids written to sys_import_tmp
            // just before.
            var rs = DB.Rows("other_stockout_order_deliver");
            RefreshSelectStockOtherOutOrder();

            if (rs.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "其他出库单递交", Key = "rec_id",
                    Head = new CommonUtil.TupleList { { "other_out_no", "其他出库单编号" }, { "error", "错误原因" } },
                    Rows = rs
                });
                return;
            }
            Alert("递交成功");
        }

        [Click("#btn_close")]
        [Command("#mnu_cancel")]
        void OnOtherStockoutCancel() {
            var arr = Q("#otherout_order_list").SelectedRowsId(false);
            if (arr.Count == 0) {
                Alert("请选择其他出库单据");
                return;
            }
            if (!Confirm("确认取消选择的其它出库单据？")) {
                return;
            }
            // The ids are imported before the reason dialog opens; if it returns anything but 1,
            // the method stops and no cancel procedure runs.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(arr));
            var inputArgs = new Dictionary<string, object> { { "title", "取消原因" }, { "type", 5 } };
            if (DoModal<ReasonSelectWindow, Dictionary<string, object>>(null, inputArgs) != 1) { return; }
            // The dialog is expected to write the chosen reason into inputArgs under "id"; a null
            // there aborts with a prompt.
            var reasonId = inputArgs["id"];
            if (reasonId == null) {
                Alert("请选择或者添加取消原因");
                return;
            }
            var rs = DB.Rows("other_stockout_order_cancel", reasonId);
            RefreshSelectStockOtherOutOrder();

            if (rs.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "其它出库单据取消", Key = "rec_id",
                    Head = new CommonUtil.TupleList { { "other_out_no", "单据编号" }, { "error", "错误原因" } },
                    Rows = rs
                });
                return;
            }
            Alert("取消成功");
        }

        [Click("#btn_add_note")]
        void OnAddNote() {
            // Only the checked row is used. When NoteEditWindow returns 1, its noteCount is
            // written to that row's data and to the label, so a later row click shows the new
            // count.
            var order = Q("#otherout_order_list > tr:checked");
            if (order == null) {
                Alert("请选择其它出库单据");
                return;
            }
            var orderId = order.RecId();
            var noteArgs = new Dictionary<string, object> { { "type", 6 }, { "orderId", orderId } };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, noteArgs) == 1) {
                Q(string.Format("#otherout_order_list > tr[rec_id={0}]", orderId)).SetData("note_count", noteArgs["noteCount"]);
                Q("#note_count").SetValue(noteArgs["noteCount"]);
                Q("#note_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        void OnModifyNote() {
            // Hidden or unchecked notes are ignored; the edit is keyed by the note's rec id and
            // starts from its current message text.
            var note = Q("#note_list > tr:checked:not([hidden])");
            if (note == null) { return; }

            var noteArgs = new Dictionary<string, object> { { "recId", note.RecId() }, { "message", note.Field("message").GetText() } };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, noteArgs) == 1) {
                Q("#note_list").Xcall("refresh");
            }
        }

        [UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e) {
            // With no checked row the menu states stay unchanged. Deliver is enabled only at
            // status 20, and cancel is disabled at 10 or at 50 and above; status 40, for example,
            // disables deliver but leaves cancel enabled.
            var order = Q("#otherout_order_list>tr:checked");
            if (order != null) {
                int status = order.GetData("status", 0).ToInteger();
                e.Q("#mnu_deliver").ChangeState(status != 20, ElementState.STATE_DISABLED);
                e.Q("#mnu_cancel").ChangeState((status >= 50 || status == 10), ElementState.STATE_DISABLED);
            }
        }
    }
}
