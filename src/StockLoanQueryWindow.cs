/*
 * Lists loan orders with filters, per-row tabs (out detail, in detail, log, notes), flags and
 * notes, and runs batch status changes on the selected rows. Every batch action first goes through
 * PrepareOrders, which confirms and writes the selected ids to sys_import_tmp. It then runs one
 * procedure whose returned rows are the failures, rebinds the selected rows through
 * RefreshSelectedOrders, and shows any failures in an ErrorListWindow. That window is kept in
 * errorWin and closed on unload. ExportLoanDetailWindow is a separate dialog that runs a paged
 * detail query and exports that list.
 */
namespace RaldeRix.Control
{
    using RaldeRix.Model;
    using Htmlayout;
    using System.Collections.Generic;
    using CommonUtil;
    using ZedGraph;

    /// <summary>
    /// 借调单列表
    /// </summary>
    [Window(Title = "借调单管理", View = "stock/stock_transfer/stock_loan_query.html", Style = Style.WS_POPUPWINDOW |
        Style.WS_CAPTION, Width = 960, Height = 640)]
    class StockLoanQueryWindow : BaseWindow<Dictionary<string, object>>
    { 
        /// <summary>
        /// 错误列表窗口
        /// </summary>
        private ErrorListWindow errorWin;

        public StockLoanQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            // A "name" key puts the window in preset mode: status becomes 30, and owner and
            // warehouse filters come from args. inout_type 1 fills the in_* filters and anything
            // else the out_* ones, so these args must also carry inout_type, owner_id and
            // warehouse_id.
            if (args != null && args.ContainsKey("name"))
            {
                Q("[qp=status]").SetValue(30, true);
                if (args["inout_type"].ToInteger()==1)
                {
                    Q("[qp='in_owner_id']").SetValue(args["owner_id"].ToString(), true);
                    Q("[qp='in_warehouse_id']").SetValue(args["warehouse_id"].ToString(), true);
                }
                else
                {
                    Q("[qp='out_owner_id']").SetValue(args["owner_id"].ToString(), true);
                    Q("[qp='out_warehouse_id']").SetValue(args["warehouse_id"].ToString(), true);
                }
            }

            Q("#out_detail_list").Xcall("attach", "stock_loan_query_out_detail_get");
            Q("#in_detail_list").Xcall("attach", "stock_loan_query_in_detail_get");
            Q("#order_log_list").Xcall("attach", "stock_inout_log_get_by_order");
            Q("#note_list").Xcall("attach", "common_order_note_get");

            // The first search runs after the presets so the first page already reflects them.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            // errorWin holds the last error window opened by a batch action. A DbException while
            // closing it is swallowed so the reference is still cleared.
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(IDOK);
                }
            }
            catch (DbException)
            {
            }
            errorWin = null;
        }

        private void HideErrorList()
        {
            // Hides rather than closes, so errorWin keeps its reference.
            try { if (errorWin != null) errorWin.Hide();}
            catch (DbException){}
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Unlike the selection window, no default status is added, so only the [qp] filters
            // under .flat_bar apply.
            string whereSql = ToQueryParam(".flat_bar", "[qp]");
            Q("#order_list").DbPageBind("stock_loan_query", whereSql);
            // The note counter stays blank until a row is clicked.
            Q("#note_count").SetValue(string.Empty, true);
        }

        [ClickTR("#order_list")]
        void OnClickOrderList()
        {
            // This selector does not exclude the header row; a row whose RecId is 0 clears the
            // note counter and skips tab binding.
            Element elTr = Q("#order_list>tr:checked");
            if (elTr == null)
                return;

            // The flag dropdown mirrors the checked row's flag_id, which defaults to 0.
            int flag_id = elTr.GetData("flag_id", 0);
            Q("#loan_flag").SetValue(flag_id, true);

            int orderId = (int)elTr.RecId();
            if (orderId == 0)
            {
                Q("#note_count").SetValue(string.Empty, true);
                return;
            }

            int count = Q("#order_list>tr:checked").GetData("note_count",0);
            // The counter shows only positive counts, so 3 shows "3" and 0 shows blank.
            Q("#note_count").SetValue(count>0 ? count.ToString() : string.Empty, true);

            BindTab("#bottom_tabs", OnBindTab, orderId);
        }

        /// <summary>
        /// 旗标管理
        /// </summary>
        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // After the flag dialog closes, both the dropdown and the context menu are refreshed
            // so edited flags appear in each.
            DoModal<FlagWindow, int>(null, 21);
            Q("#loan_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [SelectChanged("#loan_flag")]
        [Command("#mnu_chg_flag li")]
        void OnChgTradeFlag(Element e)
        {
            // On the dropdown path, choosing an option marked unuse resets the dropdown to 0 and
            // changes no orders; menu items skip this check.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0, true);
                return;
            }

            // A menu item supplies its integer value attribute (default 0), and the dropdown
            // supplies its current value.
            object value = e.TagName == "li" ? (object)e.AttrInt("value", 0) : e.GetValue();

            List<long> orders = Q("#order_list").SelectedRowsId(false);
            var count = orders.Count;
            if (count == 0)
            {
                Alert("请选择借调单", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确定要修改所选借调单标记吗？", "旺店通WMS"))
            {
                return;
            }

            // stock_loan_chg_flag is passed only the flag value; the ids are staged in
            // sys_import_tmp just before it, the same order PrepareOrders uses.
            DB.Exec("sys_import_tmp", JSON.Stringify(orders));
            DB.Exec("stock_loan_chg_flag", value);

            RefreshSelectedOrders();
        }

        void OnBindTab(string name, Element el, int orderId)
        {
            switch (name)
            {
                case "out_detail":
                    el.Q("#out_detail_list").DbBind("stock_loan_query_out_detail_get", orderId);
                    break;
                case "in_detail":
                    el.Q("#in_detail_list").DbBind("stock_loan_query_in_detail_get", orderId);
                    break;
                case "order_log":
                    // Unlike the other tabs, the note tab is queried from the window root, with
                    // the note source, 0 and the order id.
                    el.Q("#order_log_list").DbBind("stock_inout_log_get_by_order", 10, orderId);
                    break;
                case "note_list":
                    Q("#note_list").DbBind("common_order_note_get",(int) NoteSource.SOURCE_STOCK_LOAN, 0, orderId);
                    break;
            }
        }

        /// <summary>
        /// 按操作权限显示快捷菜单
        /// </summary>
        [UpdatePopupUI("#order_list_menu")]
        void OnInitPopupMenu(Element e)
        {
            // Menu items enable by the checked row's status: cancel and submit at 20, edit and
            // check at 30, revert at 40, deliver at 42, cancel-loan at 46, and stop-wait at 60 or
            // 70. With no checked row, the states are left unchanged.
            Element tr = Q("#order_list>tr:checked");
            if (tr != null)
            {
                var status = Q("#order_list>tr:checked").GetData("status", 0).ToInteger();
                e.S("#mnu_cancel,#mnu_submit").ChangeState(status != 20, ElementState.STATE_DISABLED);
                e.S("#mnu_edit,#mnu_check").ChangeState(status != 30, ElementState.STATE_DISABLED);
                e.Q("#mnu_revert").ChangeState(status != 40, ElementState.STATE_DISABLED);
                e.Q("#mnu_stopwait").ChangeState(status != 70 && status != 60, ElementState.STATE_DISABLED);
                e.S("#mnu_deliver_loan_order").ChangeState(status != 42,ElementState.STATE_DISABLED);
                e.S("#mnu_cancel_loan_order").ChangeState(status != 46,ElementState.STATE_DISABLED);
            }
        }

        [DblClickTR("#order_list")]
        void OnDblClickOrderList()
        {
            var row = Q("#order_list>tr:checked");
            if (row == null)
            {
                Alert("请选择借调单", false, "旺店通WMS");
                return;
            }

            var loanId = row.RecId();

            var param = new Dictionary<string, object>() { { "loanId", loanId } };

            // The whole list is refreshed only when the editor closes with IDOK.
            if (DoModal<StockLoanWindow, Dictionary<string, object>>(null, param) == IDOK)
            {
                Q("#order_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// 返回编辑
        /// </summary>
        [Click("#btn_return_edit")]
        [Command("#mnu_edit")]
        void OnReturnEdit()
        {
            // This shape is shared by all six batch handlers: stage the ids, run the procedure,
            // then show either its failure rows (keyed by loan_id with number, summary and reason
            // columns) or a success alert.
            if (!PrepareOrders("确定返回编辑借调单？"))
                return;

            RowSet errors = DB.Rows("stock_loan_return_edit");
            // Rows are rebound before any error window opens, so orders that succeeded already
            // show their new state even when some fail.
            RefreshSelectedOrders();
            if (errors.Count > 0)
            {
                // Assigning here replaces any earlier error window reference; only the latest is
                // closed on unload.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "返回编辑借调单失败列表",
                    Key = "loan_id",
                    Head = new TupleList {{"loan_no", "借调单编号"},
                                          {"title", "摘要"},
                                          {"error", "错误原因"}},
                    Rows = errors
                });
                return;
            }
            Alert("返回编辑成功", false, "旺店通WMS");
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Expanding another tab rebinds it for the checked row.
            OnClickOrderList();
        }

        [Command("#mnu_stopwait")]
        [Click("#btn_stopwait")]
        void OnStockWait()
        {
            if (!PrepareOrders("确定终止借调单？"))
                return;

            // stock_loan_stopwait runs against the ids staged by PrepareOrders.
            RowSet errors = DB.Rows("stock_loan_stopwait");
            RefreshSelectedOrders();
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "终止借调单失败列表",
                    Key = "loan_id",
                    Head = new TupleList {{"loan_no", "借调单编号"},
                                          {"title", "摘要"},
                                          {"error", "错误原因"}},
                    Rows = errors
                });
                return;
            }
            Alert("终止成功", false, "旺店通WMS");
        }

        [Command("#mnu_do_cancel")]
        [Click("#btn_do_cancel")]
        void OnttCancel()
        {
            if (!PrepareOrders("确定取消借调单？"))
                return;

            // stock_loan_cancel follows the same staged-ids and failure-list pattern.
            RowSet errors = DB.Rows("stock_loan_cancel");
            RefreshSelectedOrders();
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "取消借调单失败列表",
                    Key = "loan_id",
                    Head = new TupleList {{"loan_no", "借调单编号"},
                                          {"title", "摘要"},
                                          {"error", "错误原因"}},
                    Rows = errors
                });
                return;
            }
            Alert("取消成功", false, "旺店通WMS");
        }

        [Command("#mnu_submit")]
        [Click("#btn_submit")]
        void OnSubmit()
        {
            if (!PrepareOrders("确定递交借调单？"))
                return;

            // stock_loan_submit uses the staged ids; per the popup menu rules, submit is enabled
            // at status 20.
            RowSet errors = DB.Rows("stock_loan_submit");
            RefreshSelectedOrders();
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "递交借调单失败列表",
                    Key = "loan_id",
                    Head = new TupleList {{"loan_no", "借调单编号"},
                                          {"title", "摘要"},
                                          {"error", "错误原因"}},
                    Rows = errors
                });
                return;
            }
            Alert("递交成功", false, "旺店通WMS");
        }

        [Command("#mnu_check")]
        [Click("#btn_check")]
        void OnCheck()
        {
            if (!PrepareOrders("确定审核借调单？"))
                return;

            // stock_loan_check uses the staged ids; the check menu item is enabled only at status
            // 30.
            RowSet errors = DB.Rows("stock_loan_check");
            RefreshSelectedOrders();
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "审核借调单失败列表",
                    Key = "loan_id",
                    Head = new TupleList {{"loan_no", "借调单编号"},
                                          {"title", "摘要"},
                                          {"error", "错误原因"}},
                    Rows = errors
                });
                return;
            }
            Alert("审核成功", false, "旺店通WMS");
        }

        [Command("#mnu_revert")]
        [Click("#btn_revert")]
        void OnRevert()
        {
            if (!PrepareOrders("确定驳回借调单？"))
                return;

            // stock_loan_revert uses the staged ids; the revert menu item is enabled only at
            // status 40.
            RowSet errors = DB.Rows("stock_loan_revert");
            RefreshSelectedOrders();
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "驳回借调单失败列表",
                    Key = "loan_id",
                    Head = new TupleList {{"loan_no", "借调单编号"},
                                          {"title", "摘要"},
                                          {"error", "错误原因"}},
                    Rows = errors
                });
                return;
            }
            Alert("驳回成功", false, "旺店通WMS");
        }

        bool PrepareOrders(string msg)
        {
            var orders = Q("#order_list").SelectedRowsId(false);
            var count = orders.Count;
            if (count == 0)
            {
                Alert("请选择借调单", false, "旺店通WMS");
                return false;
            }

            // An empty message skips the confirmation and stages the ids directly.
            if (count > 0 && !string.IsNullOrEmpty(msg) && !Confirm(msg, "旺店通WMS"))
            {
                return false;
            }

            // The procedures called after this get no ids as arguments, so this staging must run
            // before them.
            DB.Exec("sys_import_tmp", JSON.Stringify(orders));
            return true;
        }

        void RefreshSelectedOrders(bool force = true)
        {
            // Rebinds the selected rows through stock_loan_cur_select, keyed by loan_id against
            // the stock_loan_query columns; every caller uses the default force of true.
            RebindSelected("#order_list", "stock_loan_cur_select",
                "loan_id", "stock_loan_query", force);
        }

        #region 便签

        /// <summary>
        /// 新增订单便签
        /// </summary>
        [Click("#btn_add_note")]
        private void OnAddNote()
        {
            var el = Q("#order_list > tr:checked");
            if (el == null)
            {
                Alert("请选择借调单", false, "旺店通WMS");
                return;
            }

            var recId = el.RecId();
            var param = new Dictionary<string, object>() { { "type", (int)NoteSource.SOURCE_STOCK_LOAN }, { "orderId", recId } };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, param) == IDOK)
            {
                // After IDOK, param["noteCount"] is read back into the row's note_count data and
                // the counter, so the count updates without a new search.
                Q(string.Format("#order_list > tr[rec_id={0}]", recId)).SetData("note_count", param["noteCount"]);
                Q("#note_count").SetValue(param["noteCount"], true);
                Q("#note_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// 修改订单便签
        /// </summary>
        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        private void OnModifyNote()
        {
            var el = Q("#note_list > tr:checked");
            if (el == null)
            {
                Alert("请选择便签", false, "旺店通WMS");
                return;
            }

            // Editing passes the note's id and current text; only the note list is refreshed, not
            // the row's note count.
            var param = new Dictionary<string, object>() { { "recId", el.RecId() }, { "message", el.Field("message").GetText() } };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, param) == IDOK)
            {
                Q("#note_list").Xcall("refresh");
            }
        }

        #endregion

        /// <summary>
        /// 导出借调单明细
        /// </summary>
        [Command("#mnu_loan_detail")]
        [Click("#btn_loan_detail")]
        void OnClickExportDetail()
        {
            // Opens the export dialog by its registered name; nothing else happens whichever way
            // it closes.
            if (DoModal("ExportLoanDetailWindow")==IDOK)
            {
                return;
            }
        }

    }

    /// <summary>
    /// 导出借调单明细窗口
    /// </summary>
    [Window(View = "stock/stock_transfer/export_loan_detail.html", Title = "导出借调单明细",
        Style = Htmlayout.Style.WS_POPUPWINDOW | Htmlayout.Style.WS_CAPTION, Width = 900, Height = 600)]
    public class ExportLoanDetailWindow : BaseWindow<Dictionary<string,object>>
    {
        public ExportLoanDetailWindow() { }

        protected override void OnLoad()
        {
            // The virtual-owner setting defaults to false; when it is on, the origin-owner fields
            // are shown.
            var virtual_owner = DB.Cfg.Get("virtual_owner_manage", false);
            if (virtual_owner)
            {
                S("#out_origin_owner_id,#in_origin_owner_id").SetStyleAttr("display", "block");
            }
            
            OnClickSearch();
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The same [qp] filters under .flat_bar drive a paged detail query.
            string whereSql = ToQueryParam(".flat_bar", "[qp]");
            Q("#loan_detail_list").DbPageBind("stock_loan_detail_export_query", whereSql);
        }

        /// <summary>
        /// 导出
        /// </summary>
        [Click("#btn_export")]
        private void OnClickExport()
        {
            // Exports what #loan_detail_list holds under the current filters.
            ExportListView("#loan_detail_list", false);
        }

    }
}
