/*
 * Browses historical sales stock-out orders. A search builds query arguments from the filter bar
 * and binds a paged list. If the user enters several logistics numbers separated by commas, they
 * are first sent to sys_import_tmp. Clicking a row, or switching the bottom tabs, passes that
 * row's trade and stock-out ids to OnBindTab, which loads only the named tab. The row's note count
 * is shown in #note_count, and adding a note updates both the row data and the note list. Unfiling
 * the selected rows calls sales_trade_unfile and then refreshes the list.
 */
using System;
using RaldeRix.Service;
using System.Collections.Generic;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(
         View = "stock_out/stockout_sales/his_stockout_sales_order.html",
         Title = "历史销售出库单",
         Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_SIZABLE_DLG,
         Width = 1024,
         Height = 768
         )]
    class HisStockoutSalesOrderWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// A dialog that is closed with IDOK on unload and in HideErrorList whenever it is
        /// non-null.
        /// </summary>
        private ErrorListWindow errorWin;
        public HisStockoutSalesOrderWindow()
            : base()
        {

        }
        protected override void OnLoad()
        {
            // The query names passed to attach match the ones OnBindTab uses to bind the same
            // lists.
            this.Q("#stockout_sales_detail_list").Xcall("attach", "his_stockout_sales_detail_get");
            this.Q("#stockout_sales_detail_position_list").Xcall("attach", "his_stockout_sales_detail_position_get");
            this.Q("#stockout_sales_log_list").Xcall("attach", "his_sales_trade_log_get");
            this.Q("#note_list").Xcall("attach", "common_order_note_get");
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            // A DbException while closing is swallowed here so that unloading carries on, whereas
            // HideErrorList shows the message instead.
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
        }

        private void HideErrorList()
        {
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(IDOK);
                }
            }
            catch(DbException ex)
            {
                Alert(ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the logistics_no field has ASCII commas and no full-width comma.
        /// In that case each non-empty piece is added to logisticsParams. For example, "A1,,B2"
        /// adds A1 and B2 and returns true, while "A1" or "A1，B2" adds nothing and returns false.
        /// Pieces are not trimmed, so "A1, B2" adds " B2".
        /// </summary>
        private bool JudgeMoreLogisticsNo(List<string> logisticsParams)
        {
            string moreLogisticsStr = this.Q("[qp='logistics_no']").StringValue;
            if (string.IsNullOrEmpty(moreLogisticsStr))
            {
                return false;
            }
            if (moreLogisticsStr.Contains("，"))
            {
                return false;
            }
            if (!moreLogisticsStr.Contains(","))
            {
                return false;
            }
            string[] arrStrTmp = moreLogisticsStr.Split(',');
            for (int i = 0; i < arrStrTmp.Length; i++)
            {
                if (!string.IsNullOrEmpty(arrStrTmp[i]))
                {
                    logisticsParams.Add(arrStrTmp[i]);
                }
            }
            return true;
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            {
                List<string> logisticsParams = new List<string>();
                // A full-width comma makes JudgeMoreLogisticsNo return false, so it is caught here
                // and the search stops with a prompt to use ASCII commas. A single number with no
                // comma falls through as an ordinary filter.
                bool hasMore = JudgeMoreLogisticsNo(logisticsParams);
                if (!hasMore && this.Q("[qp='logistics_no']").StringValue.Contains("，"))
                {
                    Alert("物流单号之间请用英文逗号隔开！");
                    return;
                }
                if (hasMore)
                {
                    // The list is sent as JSON before the query runs. The query then gets
                    // more_logistics_no set to 1 in this case and 0 otherwise.
                    DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(logisticsParams));
                }

                var args = this.ToQueryParam(".flat_bar", new Dictionary<string, object>
                {
                    {"more_logistics_no",hasMore?1:0},
                    {"is_history",1}
                });

                this.Q("#stockout_sales_list").DbPageBind("stockout_order_sales_query", args);
            }
        }

        [ClickTR("#stockout_sales_list>tr:not(.header)")]
        private void OnClickStockOrderList(Element tr)
        {

            // A null tr comes from the tab-switch handler. The list's checked row is used instead,
            // and nothing happens when no row is checked.
            if (tr == null)
            {
                tr = this.Q("#stockout_sales_list > tr:checked");
            }

            if (tr == null)
            {
                return;
            }

            // The flag and note count come from the row's data attributes and default to 0. A
            // count of 0 shows an empty string rather than "0".
            int flagId = tr.GetData("flag_id", 0);
            this.Q("#stockout_sales_flag").SetValue(flagId, true);

            long stockoutId = tr.RecId();
            long tradeId = tr.GetData("trade_id", 0L);
            int noteCount = tr.GetData("note_count", 0);

            this.Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);

            // The detail and position tabs load by stockoutId, while the trade, log and note tabs
            // load by tradeId.
            this.BindTab("#bottom_tabs", OnBindTab, tradeId, stockoutId);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            this.OnClickStockOrderList(null);
        }

        [Command("#mnu_unfile")]
        private void OnCommandUnfile()
        {
            List<long> selected = this.Q("#stockout_sales_list").SelectedRowsId(false);

            if (selected.Count == 0)
            {
                Alert("请选择要反归档的记录");
                return;
            }

            if (!Confirm("确定反归档所选中的记录？"))
            {
                return;
            }

            // If sales_trade_unfile throws, the full exception text is shown and both the success
            // message and the refresh are skipped.
            string ids = DB.ImportArray(selected);
            try
            {
                DB.Exec("sales_trade_unfile", ids);
            }
            catch(Exception ex)
            {
                Alert(ex.ToString());
                return;
            }
            Alert("反归档成功");
            this.Q("#stockout_sales_list").Xcall("refresh");
        }

        private void OnBindTab(string name, Element el, long tradeId, long stockoutId)
        {
            switch (name)
            {
                case "stockout_sales_detail":
                    el.Q("#stockout_sales_detail_list").DbBind("his_stockout_sales_detail_get", stockoutId);
                    break;

                case "stockout_order_detail_position":
                    el.Q("#stockout_sales_detail_position_list").DbBind("his_stockout_sales_detail_position_get", stockoutId);
                    break;
                case "sales_trade":
                    {
                        // If no trade row is found, the panel is left unbound. Otherwise owner_id
                        // is replaced by its display name, and warehouse_name is derived from
                        // warehouse_id, before the row is bound.
                        Row row = DB.Row("his_sales_trade_get", tradeId);
                        if (row == null)
                            return;

                        //货主
                        row["owner_id"] = RaldeRix.Service.Session.Transform("goods_owner_name", row["owner_id"]);
                        //仓库
                        row["warehouse_name"] = RaldeRix.Service.Session.Transform("warehouse_name", row["warehouse_id"]); 

                        el.Bind(row);
                    }
                    break;
                case "stockout_sales_log":
                    el.Q("#stockout_sales_log_list").DbBind("his_sales_trade_log_get", 0, tradeId);
                    break;

                case "note_list":
                    el.Q("#note_list").DbBind("common_order_note_get", 1, 0, tradeId);
                    break;
            }
        }

        [Click("#btn_add_note")]
        private void OnAddNote()
        {
            // A tab_key of 0 is treated as no order being selected.
            int orderId = this.Q("[name=note_list]").AttrInt("tab_key");

            if (orderId == 0)
            {
                Alert("请选择订单");
                return;
            }

            Dictionary<string, object> args = new Dictionary<string, object>
            {
                { "type",1},
                { "orderId", orderId}
            };

            // On IDOK, args["noteCount"] is read back, so NoteEditWindow has to write it there.
            // The list row is then found by its data-trade_id.
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                this.Q(string.Format("#stockout_sales_list > tr[data-trade_id={0}]", orderId)).SetData("note_count", args["noteCount"]);
                this.Q("#note_count").SetValue(args["noteCount"], true);
                this.Q("#note_list").Xcall("refresh");
            }
        }
    }
}
