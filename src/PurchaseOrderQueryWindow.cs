/*
 * Purchase order query panel. The filter bar feeds a paged order list, and the checked order fills
 * the bottom tabs for details, stock log and notes. The batch actions (flag change, deliver, stop
 * waiting, cancel) first store the selected ids with sys_import_tmp and then call the action
 * procedure, which receives no ids itself. Afterward the selected rows are refreshed. Rows
 * returned by deliver, stop waiting and cancel are shown in an ErrorListWindow. errorWin keeps
 * that window so OnUnload can close it.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "orders/purchase/purchase_order_query.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Title = "采购单", Width = 700, Height = 350)]
    class PurchaseOrderQueryWindow : BaseWindow<Dictionary<string, object>>
    {

        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            // When opened with a "name" argument, the status filter is preset to "40,50" and the
            // owner and warehouse filters are taken from args before the first search.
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
            Q("#purchase_order_detail_list").Xcall("attach", "purchase_order_detail_get");
            Q("#purchase_order_log_list").Xcall("attach", "stock_inout_log_get_by_order");
            Q("#note_list").Xcall("attach", "common_order_note_get");
        }

        protected override void OnUnload()
        {
            // A DbException while closing the error window is swallowed so unloading continues;
            // errorWin is cleared either way.
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(IDOK);
                }
            } catch (DbException){}
            errorWin = null;
        }

        [SelectChanged("#owner_list")]
        void OnSelectChangeOwner(Element e)
        {
            int ownerId = e.GetValue().ToInteger();
            // An owner id of 0 or less lists the user's own warehouses; a positive id lists only
            // that owner's warehouses.
            if (ownerId <= 0)
            {
                Q("#warehouse_list").DbBindSelect("sys_warehouse_mine");
            }
            else
            {
                Q("#warehouse_list").DbBindSelect("cfg_owner_warehouse_get_byowner2", ownerId);
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects the [qp] inputs under .flat_bar into one query parameter string.
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#purchase_order_list").DbPageBind("purchase_order_query", qp);
            // The note count display is reset with every search.
            Q("#note_count").SetValue(string.Empty, true);
        }

        [ClickTR("#purchase_order_list>tr:not(.header)")]

        void OnClickOrderList()
        {
            var el = Q("#purchase_order_list>tr:checked");
            // The handler does nothing until a row is checked.
            if (el == null) return;
            int flagId = el.GetData("flag_id", 0);
            Q("#purchase_flag").SetValue(flagId, true);
            long purchaseId = el.RecId();
            int noteCount = el.GetData("note_count", 0);
            // A note count of 0 is shown as empty.
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);
            // The tabs are rebound for this order through OnBindTab, which receives the purchase
            // id.
            BindTab("#bottom_tabs", OnBindTab, purchaseId);
        }
        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            // Switching tabs reruns the row handler, so the tab now shown is filled for the
            // checked order.
            OnClickOrderList();
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            this.DoModal<FlagWindow, int>(null, 5);
            // 刷新标记和右击菜单
            Q("#purchase_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [SelectChanged("#purchase_flag"), Command("#mnu_chg_flag li")]
        void OnChgTradeFlag(Element e)
        {
            // When the flag comes from the dropdown and the chosen option has the unuse attribute,
            // the dropdown is reset to 0 and nothing changes. Menu items skip this check.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            // Menu items carry the flag id in their value attribute, while the dropdown supplies
            // its current value.
            object flagId = (e.TagName == "li") ? (object)e.AttrInt("value", 0) : e.GetValue();
            List<long> ids = Q("#purchase_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择采购单", false, Title);
                return;
            }
            if (!Confirm("确定要修改所选采购单单标记吗？", Title))
                return;
            // The ids must be stored first, because purchase_order_chg_flag is called with only
            // the flag.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("purchase_order_chg_flag", flagId);
            RefreshSelectedPurchase();
        }

        void OnBindTab(String name, Element el, long purchaseId)
        {
            switch (name)
            {
                case "purchase_order_detail":
                    el.Q("#purchase_order_detail_list").DbBind("purchase_order_detail_get", purchaseId);
                    break;
                case "purchase_order_log":
                    el.Q("#purchase_order_log_list").DbBind("stock_inout_log_get_by_order", 2, purchaseId);
                    break;
                case "note_list":
                    // The note query is called with 3, the same value passed as "type" to
                    // NoteEditWindow in OnAddNote.
                    el.Q("#note_list").DbBind("common_order_note_get", 3, 0, purchaseId);
                    break;
            }
        }

        [Click("#btn_deliver"), Command("#mnu_deliver")]
        void OnPurchaseDelivery()
        {
            List<long> purchaseIds = Q("#purchase_order_list").SelectedRowsId(false);
            if (purchaseIds.Count == 0)
            {
                Alert("请选择采购单", false, Title);
                return;
            }
            if (!Confirm("确认递交选择的采购单？", Title))
                return;
            DB.Exec("sys_import_tmp", JSON.Stringify(purchaseIds));
            // Each returned row names an order by purchase_no with an error text, keyed by rec_id.
            // No rows means every order succeeded.
            RowSet rows = DB.Rows("purchase_order_deliver");
            RefreshSelectedPurchase();
            if (rows.Count > 0)
            {
                // errorWin keeps only the latest error window; a later failure replaces the
                // reference.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "采购单递交",
                    Key = "rec_id",
                    Head = new TupleList
                    {
                        {"purchase_no", "采购单编号"},
                        {"error", "错误原因"}
                    },
                    Rows = rows
                });
            }
            else
            {
                Alert("递交成功", false, Title);
            }
        }

        [Click("#btn_stop_wait"), Command("#mnu_stop_wait")]
        void OnPurchaseStopWait()
        {
            List<long> purchaseIds = Q("#purchase_order_list").SelectedRowsId(false);
            if (purchaseIds.Count == 0)
            {
                Alert("请选择采购单", false, Title);
                return;
            }
            if (!Confirm("确认停止等待选择的采购单吗?", Title))
                return;
            // Same pattern as delivery: store the ids, run the procedure, refresh, then report any
            // rows that came back.
            DB.Exec("sys_import_tmp", JSON.Stringify(purchaseIds));
            RowSet rows = DB.Rows("purchase_order_stop_wait");
            RefreshSelectedPurchase();
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "采购单停止等待",
                    Key = "rec_id",
                    Head = new TupleList
                    {
                        {"purchase_no", "采购单编号"},
                        {"error", "错误原因"}
                    },
                    Rows = rows
                });
            }
            else
            {
                Alert("停止等待成功", false, Title);
            }
        }

        [Click("#btn_close"), Command("#mnu_cancel")]
        void OnPurchaseCancel()
        {
            List<long> purchaseIds = Q("#purchase_order_list").SelectedRowsId(false);
            if (purchaseIds.Count == 0)
            {
                Alert("请选择采购单", false, Title);
                return;
            }
            if (!Confirm("确认取消选择的采购单？", Title))
                return;
            // The ids are stored before the reason dialog opens, so they are in place when
            // purchase_order_cancel runs afterward.
            DB.Exec("sys_import_tmp", JSON.Stringify(purchaseIds));
            Dictionary<string, object> arg = new Dictionary<string, object>
            {
                {"title", "取消原因"},
                {"type", 3}
            };
            // The reason dialog writes the chosen reason id into arg["id"]. Closing it without
            // IDOK, or leaving the id null, stops before anything is cancelled.
            if (this.DoModal<ReasonSelectWindow, Dictionary<string, object>>(null, arg)
                != IDOK) return;
            var reasonId = arg["id"];
            if (reasonId == null)
            {
                Alert("请选择或者添加取消原因", false, Title);
                return;
            }
            RowSet rows = DB.Rows("purchase_order_cancel", reasonId);
            RefreshSelectedPurchase();
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "采购单取消",
                    Key = "rec_id",
                    Head = new TupleList
                    {
                        {"purchase_no", "采购单编号"},
                        {"error", "错误原因"}
                    },
                    Rows = rows
                });
            }
            else
            {
                Alert("取消成功", false, Title);
            }
        }
        void RefreshSelectedPurchase()
        {
            // Rebinds only the checked rows of the order list, using purchase_order_cur_select
            // with purchase_id, instead of re-running the whole search.
            RebindSelected("#purchase_order_list", "purchase_order_cur_select", "purchase_id", "purchase_order_query", true);
        }

        [Click("[import_code=purchase_order] button")]
        void OnClickImport()
        {
            // A dictionary result means failure and carries the message under "error". Any other
            // result is treated as success and reloads the list.
            var res = Q("[import_code=purchase_order]").Xcall("import", 0);
            if (res is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)res)["error"], false, Title);
                return;
            }
            Alert("导入完成", false, Title);
            Q("#purchase_order_list").Xcall("refresh");
        }

        [Click("#btn_add_note")]
        void OnAddNote()
        {
            var el = Q("#purchase_order_list > tr:checked");
            if (el == null)
            {
                Alert("请选择采购单", false, Title);
                return;
            }
            long recId = el.RecId();
            Dictionary<string, object> arg = new Dictionary<string, object>()
            {
                {"type", 3},
                {"orderId", recId}
            };
            if (this.DoModal<NoteEditWindow, Dictionary<string, object>>(null, arg) == IDOK)
            {
                // The dialog returns noteCount. It is stored on the order row, where
                // OnClickOrderList reads it again, and is also shown in the count display.
                Q(String.Format("#purchase_order_list > tr[rec_id={0}]", recId)).SetData("note_count", arg["noteCount"]);
                Q("#note_count").SetValue(arg["noteCount"], true);
                Q("#note_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg_note"), DblClickTR("#note_list > tr")]
        void OnModifyNote()
        {
            // Hidden note rows cannot be edited.
            var el = Q("#note_list > tr:checked:not([hidden])");
            if (el == null) return;
            Dictionary<string, object> arg = new Dictionary<string, object>()
            {
                {"recId", el.RecId()},
                {"message", el.Field("message").GetText()}
            };
            if (this.DoModal<NoteEditWindow, Dictionary<string, object>>(null, arg) == IDOK)
            {
                Q("#note_list").Xcall("refresh");
            }
        }


        [UpdatePopupUI("#purchase_order_menu")]
        void OnInitPopupMenu(Element e)
        {
            var el = Q("#purchase_order_list>tr:checked");
            if (el != null)
            {
                // Menu items are enabled by the checked order's status: deliver only at 20, cancel
                // except at 10 or from 50 upward, and stop waiting only at 50. With no checked
                // row, the item states are left as they were.
                int status = el.GetData("status", 0).ToInteger();

                e.Q("#mnu_deliver").ChangeState(status != 20, ElementState.STATE_DISABLED);

                e.Q("#mnu_cancel").ChangeState(status >= 50 || status == 10, ElementState.STATE_DISABLED);

                // 停止等待
                e.Q("#mnu_stop_wait").ChangeState(status != 50, ElementState.STATE_DISABLED);
            }
        }
    }
}
