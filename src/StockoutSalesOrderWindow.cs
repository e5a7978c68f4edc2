/*
 * Drives the sales stockout order list. A filter bar feeds a paged query, selecting a row fills
 * the bottom tabs, and menu commands act on the checked rows. Most batch commands follow one
 * cycle: checked ids go through DB.ImportArray, a procedure returns one row per failed order,
 * failures open an ErrorListWindow kept in errorWin, and the affected list rows are re-read with
 * RebindSelected. Revert and confirm-ship failures offer a force button that reruns the same
 * procedure with a force argument and repeats the cycle. errorWin refers only to the most recently
 * opened error window, which is closed on unload or when a later run has no failures.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    [Htmlayout.Window(View = "stock_out/stockout_sales/stockout_sales_order.html", Title = "销售出库单", Style = Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_OVERLAPPEDWINDOW, Width = 1024, Height = 768)]
    class StockoutSalesOrderWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Holds only the latest error list. Opening a new one overwrites this reference without
        /// closing the earlier window.
        /// </summary>
        private ErrorListWindow errorWin;

        public StockoutSalesOrderWindow()
        {
        }

        protected override void OnLoad()
        {
            // Attaches each tab list to the same procedure that OnBindTab later uses to fill it.
            Q("#stockout_sales_detail_list").Xcall("attach", "stockout_sales_detail_get");
            Q("#stockout_sales_detail_position_list").Xcall("attach", "stockout_sales_detail_position_get");
            Q("#stockout_sales_log_list").Xcall("attach", "sales_trade_log_get");
            Q("#note_list").Xcall("attach", "common_order_note_get");

            // A "name" argument presets the filters. It sets status -2, adds is_stockout 0 or
            // is_examined 0 for the two known names, and sets owner and warehouse when those
            // arguments are present.
            if (args != null && args.ContainsKey("name"))
            {
                Q("[qp='status']").SetValue(-2);
                if ((string)args["name"] == "sales_out_count")
                {
                    Q("[qp='is_stockout']").SetValue(0);
                }
                if ((string)args["name"] == "sales_examine_count")
                {
                    Q("[qp='is_examined']").SetValue(0);
                }
                if (args.ContainsKey("owner_id"))
                {
                    Q("[qp='owner_id']").SetValue(args["owner_id"].ToString());
                }
                if (args.ContainsKey("warehouse_id"))
                {
                    Q("[qp='warehouse_id']").SetValue(args["warehouse_id"].ToString());
                }
            }
            // The list is queried when the window opens, after any presets have been applied.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            try
            {
                // Closes any open error window along with this one. A DbException is swallowed so
                // unloading carries on.
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException)
            {
            }
        }

        private void HideErrorList()
        {
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException ex)
            {
                Alert(ex.Message);
            }
        }

        /// <summary>
        /// 判断输入的是否是多个物流单号,并且解决掉了英文逗号的问题
        /// </summary>
        private bool JudgeMoreLogisticsNo(List<string> logisticsParams)
        {
            // Returns true only for input that has ASCII commas and no full-width comma, and fills
            // logisticsParams with the non-empty parts. For example, "A,,B," gives true with [A,
            // B]. "A，B" gives false, so the caller can warn. A single "A" gives false and is
            // searched as a plain value.
            string curLogisticsNo = Q("[qp='logistics_no']").StringValue;
            if (string.IsNullOrEmpty(curLogisticsNo))
            {
                return false;
            }
            if (curLogisticsNo.Contains("，"))
            {
                return false;
            }
            if (!curLogisticsNo.Contains(","))
            {
                return false;
            }
            string[] curLogisticsNos = curLogisticsNo.Split(',');//英文的逗号分割
            for (int index = 0; index < curLogisticsNos.Length; index++)
            {
                if (!string.IsNullOrEmpty(curLogisticsNos[index]))//不是空字符串
                {
                    logisticsParams.Add(curLogisticsNos[index]);
                }
            }
            return true;
        }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            List<string> logisticsParams = new List<string>();//保存多个物流单号
            bool judgeMoreLogisticsNo = JudgeMoreLogisticsNo(logisticsParams);
            if (!judgeMoreLogisticsNo)
            {
                string curLogisticsNo = Q("[qp='logistics_no']").StringValue;
                // The full-width comma check is repeated here because JudgeMoreLogisticsNo returns
                // false for that case without saying why.
                if (curLogisticsNo.Contains("，"))
                {
                    Alert("物流单号之间请用英文逗号隔开！");
                    return;
                }
            }
            if (judgeMoreLogisticsNo == true)
            {
                // The list of numbers is staged with sys_import_tmp before the query. The query
                // itself receives only the flag more_logistics_no=1.
                DB.Exec("sys_import_tmp", JSON.Stringify(logisticsParams));
            }
            // Builds the query string from the [qp] fields inside .flat_bar, plus the multi-number
            // flag.
            string qparam = ToQueryParam(".flat_bar", new Dictionary<string, object> { { "more_logistics_no", judgeMoreLogisticsNo == true ? 1 : 0 } }, "[qp]");
            Q("#stockout_sales_list").DbPageBind("stockout_order_sales_query", qparam);
        }

        [Htmlayout.ClickTR("#stockout_sales_list>tr:not(.header)")]
        private void OnClickStockOrderList(Element tr)
        {
            // A null tr comes from the tab-switch handler, which falls back to the checked list
            // row. Nothing happens if no row is checked.
            if (tr == null)
            {
                tr = Q("#stockout_sales_list > tr:checked");
            }
            if (tr == null)
            {
                return;
            }
            int flagId = tr.GetData("flag_id", 0);
            Q("#stockout_sales_flag").SetValue(flagId);
            long stockoutId = tr.RecId();
            long tradeId = tr.GetData("trade_id", 0L);
            int noteCount = tr.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);

            // Both ids are handed to BindTab, which passes them on to OnBindTab.
            BindTab("#bottom_tabs", OnBindTab, tradeId, stockoutId);
        }

        [Htmlayout.Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Reruns the row handler so the newly expanded tab is bound for the current row.
            OnClickStockOrderList(null);
        }

        private void OnBindTab(string name, Element el, long tradeId, long stockoutId)
        {
            // The detail and position tabs load by stockout id, while the trade, log and note tabs
            // load by trade id.
            switch (name)
            {
                case "stockout_sales_detail":
                    {
                        el.Q("#stockout_sales_detail_list").DbBind("stockout_sales_detail_get", stockoutId);
                        break;
                    }
                case "stockout_order_detail_position":
                    {
                        el.Q("#stockout_sales_detail_position_list").DbBind("stockout_sales_detail_position_get", stockoutId);
                        break;
                    }
                case "sales_trade":
                    {
                        Row row = DB.Row("sales_trade_get", tradeId);
                        if (row == null)
                        {
                            return;
                        }
                        // Replaces the owner id with its display name before binding. The
                        // warehouse name goes into a separate field, and warehouse_id is left
                        // unchanged.
                        row["owner_id"] = Session.Transform("goods_owner_name", row["owner_id"]);
                        row["warehouse_name"] = Session.Transform("warehouse_name", row["warehouse_id"]);
                        el.Bind(row);
                        break;
                    }
                case "stockout_sales_log":
                    {
                        el.Q("#stockout_sales_log_list").DbBind("sales_trade_log_get", 0, tradeId);
                        break;
                    }
                case "note_list":
                    {
                        el.Q("#note_list").DbBind("common_order_note_get", 1, 0, tradeId);
                        break;
                    }
            }
        }

        [Htmlayout.Click("#btn_flag")]
        private void OnClickFlag()
        {
            // After the flag editor closes, both flag selectors are refreshed so they show any
            // flags that were added or edited.
            DoModal<FlagWindow, int>(null, 9);
            Q("#stockout_sales_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        /// <summary>
        /// 修改订单的标记
        /// </summary>
        [Htmlayout.SelectChanged("#stockout_sales_flag")]
        [Htmlayout.Command("#mnu_chg_flag > li")]
        private void OnChgFlag(Element e)
        {
            // The same handler serves the dropdown and the menu items. For the dropdown, an option
            // marked unuse resets the selection to 0 and changes nothing.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            List<long> checkedRows = Q("#stockout_sales_list").SelectedRowsId();
            int count = checkedRows.Count;
            if (count == 0)
            {
                Alert("请选择要修改的订单");
                return;
            }
            if (!Confirm("确定要修改标记吗?"))
            {
                return;
            }
            string ids = DB.ImportArray(checkedRows);
            // Menu items supply the flag from their value attribute; the dropdown supplies its
            // current value.
            DB.Exec("stockout_order_chg_flag", ids, e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue());
            RefreshSelectedStockoutOrder();
        }

        private void BatchProcess(string sql, string tip, string title, int chgid)
        {
            // Shared by check-in and check-out. chgid is passed to the procedure after the ids: 1
            // for a forced checkout and 0 otherwise. The rows are refreshed before any failures
            // are listed.
            List<long> checkedRows = Q("#stockout_sales_list").SelectedRowsId();
            if (checkedRows.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            if (!Confirm(tip))
            {
                return;
            }
            string ids = DB.ImportArray(checkedRows);
            RowSet rows = DB.Rows(sql, ids, chgid);
            RefreshSelectedStockoutOrder();
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = title,
                    Key = "rec_id",
                    Head = new TupleList { { "stockout_no", "出库单编号" }, { "error", "错误原因" } },
                    Rows = rows
                });
            }
        }

        /// <summary>
        /// 出库单签入
        /// </summary>
        [Htmlayout.Command("#mnu_checkin")]
        private void OnChgStockoutCheckin()
        {
            BatchProcess("stockout_order_checkin", "确定签入出库单吗?", "出库单签入失败原因", 0);
        }

        #region 强制签出

        /// <summary>
        /// 出库单签出
        /// </summary>
        [Htmlayout.Command("#mnu_checkout,#mnu_force_checkout")]
        private void OnChgStockoutCheckout(Element e)
        {
            bool cancel = false;
            // One handler serves both menu entries, and the element id selects forced mode.
            bool isForce = e.Attr("id") == "mnu_force_checkout";
            var args = new Dictionary<string, object>
            {
                { "title", "强制签出密码" },
                { "password1", true }
            };
            if (isForce)
            {
                // Forced mode continues only when the password dialog returns 1. Cancelling sets
                // cancel, so nothing runs.
                if (DoModal<TextInputWindow, Dictionary<string, object>>(null, args) == 1)
                {
                    var pwd = (string)args["body"];
                    var stockout_force_checkout_pwd = DB.Cfg.Get("stockout_force_checkout_pwd", string.Empty);
                    // An empty entry is rejected even when the configured password is also empty,
                    // so forced checkout cannot succeed until a password is set.
                    if (pwd != stockout_force_checkout_pwd || pwd == string.Empty)
                    {
                        Alert("强制签出密码错误");
                        return;
                    }
                }
                else
                {
                    cancel = true;
                }
            }
            if (!cancel)
            {
                BatchProcess("stockout_order_checkout", "确定签出出库单吗?", "出库单签出失败原因", isForce ? 1 : 0);
            }
        }

        #endregion 强制签出

        #region 冻结&解冻

        /// <summary>
        /// 冻结。解冻
        /// </summary>
        [Htmlayout.Command("#mnu_freeze,#mnu_unfreeze")]
        private void OnChgStockoutFreeze(Element e)
        {
            bool freeze = e.Attr("id") == "mnu_freeze";
            // Freezing passes an empty message so PrepareFun skips its confirm, and the reason
            // dialog takes its place. Unfreezing asks for confirmation.
            var ids = PrepareFun(freeze ? string.Empty : "确定解冻出库单吗？");
            if (ids == null)
            {
                return;
            }
            int reasonId = 0;
            if (freeze)
            {
                var args = new Dictionary<string, object>
                {
                    { "title", "冻结原因" },
                    { "type", 100 }
                };
                if (DoModal<ReasonSelectWindow, Dictionary<string, object>>(null, args) != 1)
                {
                    return;
                }
                // A dialog result of 1 with an id of 0 means no reason was chosen.
                reasonId = args["id"].ToInteger();
                if (reasonId == 0)
                {
                    Alert("请选择或者添加冻结原因");
                    return;
                }
            }
            // Freeze and unfreeze use the same procedure, and reason 0 is sent for an unfreeze.
            DB.Exec("stockout_order_other_freeze", freeze ? reasonId : 0, ids);
            RefreshSelectedStockoutOrder();
            if (freeze)
            {
                Alert("冻结成功");
            }
            else
            {
                Alert("解冻成功");
            }
        }

        #endregion 冻结&解冻

        /// <summary>
        /// 冻结解冻 都走了这个
        /// </summary>
        private string PrepareFun(string msg)
        {
            // Returns null when nothing is selected or the confirm is declined, and callers treat
            // null as a cancel. An empty msg skips the confirm.
            var ids = string.Empty;
            List<long> checkedRows = Q("#stockout_sales_list").SelectedRowsId();
            int count = checkedRows.Count;
            if (count == 0)
            {
                Alert("请选择销售出库单");
                return null;
            }
            if (!string.IsNullOrEmpty(msg))
            {
                if (!Confirm(msg))
                {
                    return null;
                }
            }
            ids = DB.ImportArray(checkedRows);
            return ids;
        }

        #region 驳回

        /// <summary>
        /// 批量反审核
        /// </summary>
        [Htmlayout.Command("#mnu_revert_examine")]
        private void OnRevertExamine()
        {
            var orders = Q("#stockout_sales_list").SelectedRowsId();
            if (orders.Count == 0)
            {
                Alert("请选择销售出库订单");
                return;
            }
            MakeRevert(orders, 1);
        }

        [Htmlayout.Command("#mnu_revert_weight")]
        private void OnRevertWeight()
        {
            var orders = Q("#stockout_sales_list").SelectedRowsId();
            if (orders.Count == 0)
            {
                Alert("请选择销售出库订单");
                return;
            }
            MakeRevert(orders, 2);
        }

        private void MakeRevert(List<long> orders, int type)
        {
            // type comes from the menu handler: 1 from the examine-revert command and 2 from the
            // weight-revert command. The trailing 0 asks for a normal revert, while the force
            // button later sends 1.
            var args = new Dictionary<string, object>
            {
                { "type", type }
            };
            var ids = DB.ImportArray(orders);
            var rows = DB.Rows("stockout_order_revert", ids, args["type"], 0);
            ShowErrorList2(rows, args["type"].ToInteger());
        }

        private void ShowErrorList2(RowSet rows, int type)
        {
            // No failures: any open error list is closed and the selected rows are refreshed,
            // which ends the force-retry loop.
            if (rows.Count == 0)
            {
                HideErrorList();
                RebindSelected("#stockout_sales_list", "stockout_order_sales_cur_select", "stockout_id", "stockout_order_sales_query");
                return;
            }
            var btn_forcerevert = "强制驳回";
            var err_title = "出库单驳回失败列表";
            var buttons = new TupleList { { "btn_force_revert", btn_forcerevert } };
            errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
                Title = err_title,
                Key = "rec_id",
                Head = new TupleList { { "stockout_no", "出库单" }, { "error", "错误原因" } },
                Rows = rows,
                Buttons = buttons,
                Click = new Action<Window, string>((self, btn) =>
                {
                    // The lambda captures type, so the force button reruns the same kind of
                    // revert.
                    ErrorListHandle2(self, btn, type);
                })
            });
            // The refresh runs after the error window opens, so orders that did revert show their
            // new state.
            RefreshSelectedStockoutOrder();
        }

        private void ErrorListHandle2(Window self, string btn_id, int type)
        {
            switch (btn_id)
            {
                case "btn_force_revert":
                    {
                        // Only rows checked in the error list are forced.
                        var checkedRows = self.Q("#error_list").SelectedRowsId(true);
                        if (checkedRows.Count == 0)
                        {
                            self.Alert("选择订单");
                            return;
                        }
                        var ids = DB.ImportArray(checkedRows);
                        // The trailing 1 forces the revert. Its failures go back through
                        // ShowErrorList2, which either opens a new list in errorWin or closes it
                        // when none remain.
                        var rows = DB.Rows("stockout_order_revert", ids, type, 1);
                        RebindSelected("#stockout_sales_list", "stockout_order_sales_cur_select", "stockout_id", "stockout_order_sales_query");
                        ShowErrorList2(rows, type);
                        break;
                    }
            }
        }

        private void RefreshSelectedStockoutOrder()
        {
            RebindSelected("#stockout_sales_list", "stockout_order_sales_cur_select", "stockout_id", "stockout_order_sales_query");
        }

        #endregion 驳回

        /// <summary>
        /// 批量出库单强制取消
        /// </summary>
        [Htmlayout.Command("#mnu_force_cancel")]
        private void OnClickForceCancel()
        {
            var orders = Q("#stockout_sales_list").SelectedRowsId();
            if (orders.Count == 0)
            {
                Alert("请选择要强制取消的订单!");
                return;
            }
            if (!Confirm("确认强制取消么？"))
            {
                return;
            }
            var ids = DB.ImportArray(orders);
            // Failures are listed but no force option is offered. The refresh runs either way.
            var rows = DB.Rows("stockout_order_force_cancel", ids);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "出库单强制取消错误列表",
                    Key = "rec_id",
                    Head = new TupleList { { "stockout_no", "出库单" }, { "error", "错误原因" } },
                    Rows = rows
                });
            }
            RefreshSelectedStockoutOrder();
        }

        #region 确认发货

        /// <summary>
        /// 点击确认发货
        /// </summary>
        [Htmlayout.Click("#btn_confirm")]
        [Htmlayout.Command("#mnu_confirm")]
        private void OnClickConfirm()
        {
            List<long> ids = Q("#stockout_sales_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要确认发货订单");
                return;
            }
            if (!Confirm("确定完成发货吗？"))
            {
                return;
            }
            string idsStr = DB.ImportArray(ids);
            // The first number is 0 here and 1 on the forced path in ErrorListConfirmHandle. The
            // second number is 1 in both calls.
            RowSet rows = DB.Rows("stockout_sales_consign", idsStr, 0, 1);
            ShowConfirmErrorList(rows, ids);
        }

        private bool ShowConfirmErrorList(RowSet rows, List<long> ids)
        {
            // Returns false after closing the error list when every order shipped, and true when
            // an error list was opened.
            if (rows.Count == 0)
            {
                HideErrorList();
                RebindSelected("#stockout_sales_list", "stockout_order_sales_cur_select", "stockout_id", "stockout_order_sales_query");
                return false;
            }
            var buttons = new TupleList { { "btn_force_confirm", "强制发货" } };
            errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
                Title = "确认发货失败列表",
                Key = "rec_id",
                Head = new TupleList { { "stockout_no", "出库单" }, { "error", "错误原因" } },
                Rows = rows,
                Buttons = buttons,
                Click = ErrorListConfirmHandle
            });
            RefreshSelectedStockoutOrder();
            return true;
        }

        private void ErrorListConfirmHandle(Window self, string btn_id)
        {
            switch (btn_id)
            {
                case "btn_force_confirm":
                    {
                        var ids = self.Q("#error_list").SelectedRowsId(true);
                        if (ids.Count == 0)
                        {
                            self.Alert("选择订单");
                            return;
                        }
                        var args = new Dictionary<string, object>
                        {
                            { "title", "请输入强制发货的密码：" },
                            { "password1", true }
                        };
                        // Continues only when the dialog returns 1, and the entry must equal the
                        // stockout_force_consign_pwd setting.
                        if (self.DoModal("TextInputWindow", args) == 1)
                        {
                            var pwd = args["body"].ToString();
                            var stockout_force_consign_pwd = DB.Cfg.Get("stockout_force_consign_pwd", string.Empty);
                            if (pwd != stockout_force_consign_pwd)
                            {
                                self.Alert("强制发货密码错误");
                                return;
                            }
                            var id_str = DB.ImportArray(ids);
                            var rows = DB.Rows("stockout_sales_consign", id_str, 1, 1);
                            // RebindCurrent runs here, and ShowConfirmErrorList then also
                            // refreshes the selected rows.
                            RebindCurrent("#stockout_sales_list", "stockout_order_sales_cur_select", "stockout_id", "stockout_order_sales_query");
                            ShowConfirmErrorList(rows, ids);
                        }
                        break;
                    }
            }
        }

        #endregion 确认发货

        #region 备注

        [Htmlayout.Click("#btn_add_note")]
        private void OnAddNote()
        {
            // The note tab's tab_key attribute is treated as the trade id, and 0 means no row has
            // been bound yet.
            var orderId = Q("[name=note_list]").AttrInt("tab_key");
            if (orderId == 0)
            {
                Alert("请选择订单");
                return;
            }
            var args = new Dictionary<string, object>
            {
                { "type", 1 },
                { "orderId", orderId }
            };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, args) == 1)
            {
                // Updates the stored note count on the list row whose trade_id matches, and the
                // badge, without re-querying the list.
                Q($"#stockout_sales_list > tr[data-trade_id={orderId}]").SetData("note_count", args["noteCount"]);
                Q("#note_count").SetValue(args["noteCount"]);
                Q("#note_list").Xcall("refresh");
            }
        }

        #endregion 备注

        [Htmlayout.Click("#btn_chg_logistics")]
        private void OnClickLogisticsChg()
        {
            // Opens the after-shipment logistics change dialog by name.
            if (DoModal("StockOutChgLogisticsAfterConsignWindow") != 1)
            {
                return;
            }
        }

        #region 编辑物流订单备注
        [Htmlayout.Click("#btn_chg_note")]
        [Htmlayout.DblClickTR("#note_list > tr")]
        private void OnModifyNote()
        {
            // Hidden note rows are ignored, so a checked row that has been filtered out is not
            // edited.
            var tr = Q("#note_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                return;
            }
            // Passing recId and the current text opens the editor on an existing note, whereas
            // OnAddNote passes type and orderId to create one.
            var args = new Dictionary<string, object>
            {
                { "recId", tr.RecId() },
                { "message", tr.Field("message").GetText() }
            };
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, args) == 1)
            {
                Q("#note_list").Xcall("refresh");
            }
        }


        #endregion

        [Htmlayout.Command("#mnu_chg_sync > li")]
        private void OnChgSync(Element e)
        {
            List<Int64> checkedRows = Q("#stockout_sales_list").SelectedRowsId();
            int count = checkedRows.Count;
            if (count == 0)
            {
                Alert("请选择要修改的出库单");
                return;
            }

            if (!Confirm("确定要修改回传状态吗？"))
            {
                return;
            }

            // The sync value comes from the chosen menu item's value attribute, defaulting to 0.
            var sync = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
            // Unlike the other batch commands, the ids are staged as JSON with sys_import_tmp, and
            // the procedure call itself carries no ids.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(checkedRows));
            RowSet rows = DB.Rows("stockout_order_chg_sync", sync, 1);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "出库单修改回传状态错误列表",
                    Key = "rec_id",
                    Head = new TupleList { { "stockout_no", "出库单" }, { "error", "错误原因" } },
                    Rows = rows
                });
            }
            RefreshSelectedStockoutOrder();
        }
    }
}
