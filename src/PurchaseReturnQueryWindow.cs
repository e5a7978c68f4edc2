/*
 * Child window for querying purchase returns and acting on the selected ones. A search page-binds
 * the main list from the flat bar filters. Clicking a row fills the flag selector and note count,
 * then binds the bottom tab that OnBindTab matches by name. Deliver, cancel and flag changes share
 * one pattern: the selected ids are first written through sys_import_tmp, a procedure then acts on
 * them, and RefreshSelectedReturn rebinds the affected rows. Row-level failures open an
 * ErrorListWindow held in errorWin, which OnUnload ends.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "orders/purchase/purchase_return_query.html", Title = "采购退货单", Style = Style.WS_CHILD, Width = 700, Height = 350)]
    class PurchaseReturnQueryWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Error list opened by the latest deliver or cancel that returned failures. OnUnload ends
        /// it and clears the field.
        /// </summary>
        private ErrorListWindow errorWin;

        public PurchaseReturnQueryWindow()
        {
        }

        /// <summary>
        /// 加载
        /// </summary>
        protected override void OnLoad()
        {
            // When a name argument is present, the status filter is preset to 40,50. The owner and
            // warehouse filters are filled only for keys present in args. All of this happens
            // before the first search runs.
            if (args != null && args.ContainsKey("name"))
            {
                Q("[qp='status']").SetValue("40,50", true);
                if (args.ContainsKey("owner_id"))
                {
                    Q("[qp='owner_id']").SetValue(args["owner_id"].ToString(), true);
                }
                if (args.ContainsKey("warehouse_id"))
                {
                    Q("[qp='warehouse_id']").SetValue(args["warehouse_id"].ToString(), true);
                }
            }

            OnClickSearch();
            Q("#purchase_return_detail_list").Xcall("attach", "purchase_return_detail_get");
            Q("#purchase_return_log_list").Xcall("attach", "stock_inout_log_get_by_order");
            Q("#note_list").Xcall("attach", "common_order_note_get");
            
        }

        protected override void OnUnload()
        {
            try
            {
                // Only an open error window is ended. A DbException from ending it is swallowed so
                // unloading continues, and the field is cleared either way.
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (RaldeRix.Model.DbException ) {}
            errorWin = null;
        }

        /// <summary>
        /// 选择货主
        /// </summary>
        [SelectChanged("#owner_list")]
        void OnSelectChangeOwner(Element e)
        {
            // An owner value of zero or less resets the warehouse selector to 0 and empties its
            // items instead of querying warehouses for that owner.
            int owner_id = e.GetValue().ToInteger();
            if (owner_id <= 0)
            {
                Q("#warehouse_list").SetValue(0, true).ListViewClear();
                return;
            }
            Q("#warehouse_list").DbBindSelect("cfg_owner_warehouse_get_byowner2",owner_id);
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            string query = ToQueryParam(".flat_bar", "[qp]");
            Q("#purchase_return_list").DbPageBind("purchase_return_query", query);
            // Blanks the note count badge, which OnClickOrderList fills again from the clicked
            // row.
            Q("#note_count").SetValue(string.Empty, true);
        }

        /// <summary>
        /// 递交
        /// </summary>
        [Click("#btn_deliver"), Command("#mnu_deliver")]
        void OnPurchaseReturnDelivery()
        {
            // An empty selection shows an alert and stops before any database call.
            var ids = Q("#purchase_return_list").SelectedRowsId(false);
            if(ids.Count == 0) { Alert("请选择采购退货单", false, "仓储管理系统"); return; }
            if(!Confirm("确认递交选择的采购退货单？", "仓储管理系统")) { return; }
            // The ids are staged through sys_import_tmp first, because purchase_return_deliver is
            // called with no arguments. Its returned rows are shown as errors.
            RaldeRix.Model.DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(ids));
            RaldeRix.Model.RowSet errors = RaldeRix.Model.DB.Rows("purchase_return_deliver");
            // The refresh runs before the error check, so the list is rebound whether or not some
            // returns failed.
            RefreshSelectedReturn();
            if (errors.Count > 0)
            {
                // Failures are listed keyed by rec_id, with return number and reason columns, and
                // the success alert is skipped.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "采购单递交",
                    Key = "rec_id",
                    Head = new TupleList
                    {
                        { "return_no", "采购退货单编号" },
                        { "error", "错误原因" }
                    },
                    Rows = errors
                });
                return;
            }
            Alert("递交成功", false, "仓储管理系统");
        }

        /// <summary>
        /// 取消
        /// </summary>
        [Command("#mnu_cancel"),Click("#btn_close")]
        void OnPurchaseReturnCancel()
        {
            var ids = Q("#purchase_return_list").SelectedRowsId(false);
            if (ids.Count == 0) { Alert("请选择采购退货单", false, "仓储管理系统"); return; }
            if(!Confirm("确认取消选择的采购退货单？", "仓储管理系统")) { return; }
            // Ids are staged before the reason dialog. The cancel procedure runs only if that
            // dialog returns 1 and leaves a non-null id.
            RaldeRix.Model.DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(ids));
            // This local dictionary hides the window's args field. The chosen reason is read back
            // from its id key after the dialog closes.
            var args = new Dictionary<string, object> { { "title", "取消原因" }, { "type", 4 } };
            if (DoModal<ReasonSelectWindow, Dictionary<string, object>>(null, args) != 1) { return; }
            object cancel_id = args["id"];
            // A null id means no reason was chosen, so purchase_return_cancel is not called.
            if (cancel_id == null)
            {
                Alert("请选择或者添加取消原因", false, "仓储管理系统"); return;
            }
            RaldeRix.Model.RowSet errors = RaldeRix.Model.DB.Rows("purchase_return_cancel", cancel_id);
            RefreshSelectedReturn();
            if (errors.Count > 0)
            {
                // Unlike the deliver errors, cancel errors are keyed by return_id.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "采购退货单取消",
                    Key = "return_id",
                    Head = new TupleList
                    {
                        { "return_no", "采购退货单号" },
                        { "error", "错误原因" }
                    },
                    Rows = errors
                });
            }
            else
            {
                Alert("取消成功", false, "仓储管理系统");
            }
        }

        void RefreshSelectedReturn()
        {
            // Rebinds only the selected rows of the main list, using their return_id, so status
            // and flag changes show without a full search.
            RebindSelected("#purchase_return_list", "purchase_return_cur_select", "return_id", "purchase_return_query");
        }

        /// <summary>
        /// 选择行
        /// </summary>
        [ClickTR("#purchase_return_list>tr:not(.header)")]
        void OnClickOrderList(Element tr)
        {
            // A null tr comes from OnSwitchBottomTabs; the checked row is used instead. If no row
            // is checked, nothing is bound.
            if (tr == null)
                tr = Q("#purchase_return_list>tr:checked");
            if (tr == null) return;

            // Missing flag_id and note_count data default to 0. A zero count shows an empty badge
            // rather than "0".
            int flag_id = tr.GetData("flag_id", 0);
            Q("#purchase_return_flag").SetValue(flag_id,true);
            long purchase_return_id = tr.RecId();

            int note_count = tr.GetData("note_count", 0);
            Q("#note_count").SetValue(note_count > 0 ? note_count.ToString() : string.Empty, true);
            // BindTab hands the return id to OnBindTab, which loads the active bottom tab.
            BindTab("#bottom_tabs", OnBindTab, purchase_return_id);
        }

        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            // Rebinding on expand loads the newly shown tab for the current row.
            OnClickOrderList(null);
        }

        /// <summary>
        /// 编辑标记
        /// </summary>
        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // The dialog's result is ignored. The flag selector and the flag menu are refreshed
            // either way, so they pick up any edited flags.
            DoModal<FlagWindow, int>(null, 6);
            Q("#purchase_return_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }
        
        /// <summary>
        /// 改变采购退货单标记
        /// </summary>
        [SelectChanged("#purchase_return_flag"), Command("#mnu_chg_flag li")]
        void OnChgTradeFlag(Element e)
        {
            // For the selector, an option marked unuse resets it to 0 and stops. Menu items carry
            // the flag in their value attribute, which defaults to 0.
            if(e.TagName != "li" && e.Q("option:checked").AttrExists("unuse")) { e.SetValue(0, true); return; }
            object trade_flag = e.TagName == "li" ? e.AttrInt("value",0) : e.GetValue();
            var ids = Q("#purchase_return_list").SelectedRowsId(false);
            if (ids.Count == 0) { Alert("请选择采购退货单", false, "仓储管理系统"); return; }
            if (!Confirm("确定要修改所选采购退货单标记吗？", "仓储管理系统")) { return; }
            // Same staging as deliver: the ids go to sys_import_tmp, and purchase_return_chg_flag
            // receives only the flag value.
            RaldeRix.Model.DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(ids));

            //快速设置标记
            RaldeRix.Model.DB.Exec("purchase_return_chg_flag", trade_flag);
            RefreshSelectedReturn();
        }
        
        void OnBindTab(string name, Element el, long purchaseReturnId)
        {
            // Tab names not listed bind nothing. The log and note procedures take extra leading
            // arguments (3, and 4 with 0) before the return id.
            switch (name)
            {
                case "purchase_return_detail":
                    el.Q("#purchase_return_detail_list").DbBind("purchase_return_detail_get", purchaseReturnId);
                    break;
                case "purchase_return_log":
                    el.Q("#purchase_return_log_list").DbBind("stock_inout_log_get_by_order", 3, purchaseReturnId);
                    break;
                case "note_list":
                    el.Q("#note_list").DbBind("common_order_note_get", 4, 0, purchaseReturnId);
                    break;
            }
        }

        [Click("#btn_add_note")]
        void OnAddNote()
        {
            // A note attaches to the checked row. That row's rec_id is also used afterwards to
            // find the row again and update it.
            Element show_order = Q("#purchase_return_list > tr:checked");
            if (show_order == null)
            {
                Alert("请选择采购退货单", false, "仓储管理系统"); return;
            }
            long trade_id = show_order.RecId();

            var args = new Dictionary<string, object> { { "type", 4 }, { "orderId", trade_id } };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, args) == 1)
            {
                // On result 1, the noteCount written back into args updates the row's note_count
                // data, the badge and the note list.
                Q(string.Format("#purchase_return_list > tr[rec_id={0}]", trade_id))
                    .SetData("note_count", args["noteCount"]);
                Q("#note_count").SetValue(args["noteCount"], true);
                Q("#note_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// 编辑批注
        /// </summary>
        [Click("#btn_chg_note"), DblClickTR("#note_list > tr")]
        void OnModifyNote()
        {
            // Only a checked, visible note row can be edited. Its rec id and current message text
            // seed the edit dialog.
            Element tr = Q("#note_list > tr:checked:not([hidden])");
            if (tr == null) { return; }
            var args = new Dictionary<string, object>{
                {"recId", tr.RecId()},
                {"message", tr.Field("message").GetText()}
            };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, args) == 1)
            {
                Q("#note_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// 弹出菜单
        /// </summary>
        [UpdatePopupUI("#purchase_return_menu")]
        void OnInitPopupMenu(Element e)
        {
            // Without a checked row, the menu items keep their previous states.
            var selected = Q("#purchase_return_list>tr:checked");
            if(selected == null) { return; }
            var status = selected.GetData("status", 0).ToInteger();
            // Deliver is disabled unless the status is 20. Cancel is disabled for status 10 or 50
            // and above. For example, status 40 disables deliver and leaves cancel enabled.
            e.Q("#mnu_deliver").ChangeState(status != 20, Htmlayout.ElementState.STATE_DISABLED, true);
            e.Q("#mnu_cancel").ChangeState(status >= 50 || status == 10, Htmlayout.ElementState.STATE_DISABLED, true);
        }
    }
}
