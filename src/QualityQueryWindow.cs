/*
 * Manages quality-check orders through a paged list filtered by the .flat_bar query fields, bottom
 * tabs showing details and logs for the checked row, and batch actions on the selected rows.
 * Check, submit, return-to-edit and cancel each pass the selected ids through DB.ImportArray to a
 * call that returns error rows. Any such rows open an error list window, which is kept in errorWin
 * so unloading can close it. Afterwards either the whole list or only the selected rows are
 * rebound. Single-row actions open modal windows for editing and stock-in.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Htmlayout.Window(View = "stock_in/quality_query.html", Title = "质检单管理", Style = Htmlayout.Style.WS_OVERLAPPEDWINDOW, Width = 700, Height = 350)]
    internal class QualityQueryWindow : BaseWindow<Dictionary<string, Object>>
    {
        /// <summary>
        /// Error list opened by the most recent batch action. Each new batch replaces the
        /// reference, and OnUnload closes and clears it.
        /// </summary>
        private ErrorListWindow errorWin;
        public QualityQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            // The detail and log lists are attached to their queries before the first search runs.
            Q("#quality_order_detail_list").Xcall("attach", "quality_order_detail_get");
            Q("#quality_order_log_list").Xcall("attach", "quality_order_log");

            OnClickSearch();
        }

        protected override void OnUnload()
        {
            // A DbException raised while closing the error window is swallowed, so unloading still
            // reaches the reset below.
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(1);
            }
            catch (DbException)
            {
                /*do nothing*/
            }
            errorWin = null;
        }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            String criteria = ToQueryParam(".flat_bar", "[qp]");
            Q("#quality_order_list").DbPageBind("quality_order_query", criteria);
        }

        [Htmlayout.Click("#btn_check"), Htmlayout.Command("#mnu_quality_check")]
        private void OnClickCheck()
        {
            // Ids of the selected rows; with none selected the action stops before asking for
            // confirmation.
            List<Int64> recIds = Q("#quality_order_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择需要审核的质检单", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确定审核质检单吗?", "旺店通WMS"))
                return;
            // The ids are passed as one array value. quality_order_check returns rows that are
            // shown as errors keyed by quality_id, and an empty result opens no window.
            String arrId = DB.ImportArray(recIds);
            RowSet rows = DB.Rows("quality_order_check", arrId);

            if (rows.Count > 0)
            {   
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "质检单审核错误列表",
                        Key = "quality_id",
                        Head = new TupleList()
                        {
                            {"quality_no", "质检单"},
                            {"error", "错误原因"}
                        },
                        Rows = rows
                    });
            }
            // The whole list is refreshed whether or not errors came back.
            Q("#quality_order_list").Xcall("refresh");
        }

        /// <summary>
        /// Rebinds only the selected rows through quality_order_cur_select, using quality_id as the
        /// key, instead of reloading the page.
        /// </summary>
        private void RefreshSelectedqualityOrder()
        {
            //重新绑定选择项
            RebindSelected("#quality_order_list", "quality_order_cur_select",
                "quality_id", "quality_order_query");
        }

        /*
         * 底部tab切换子窗口
         */

        [Htmlayout.Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            OnClickStockOrderList();
        }

        [Htmlayout.ClickTR("#quality_order_list")]
        private void OnClickStockOrderList()
        {
            // With no checked row the tabs keep their previous content.
            Htmlayout.Element tr = Q("#quality_order_list>tr:checked");
            if (tr == null)
                return;

            Int64 qualityId = tr.RecId();
            // Missing data values default to 0, and the row's flag is copied into the
            // #quality_flag selector.
            Int32 flagId = tr.GetData("flag_id", 0);
            Int32 srcOrderId = tr.GetData("src_order_id", 0);
            Int32 srcOrderType = tr.GetData("src_order_type", 0);
            Q("#quality_flag").SetValue(flagId);

            // srcOrderId is widened to the Int64 parameter of the callback.
            BindTab("#bottom_tabs", new Action<String, Htmlayout.Element, Int64, Int64, Int32>(OnBindTab), qualityId, srcOrderId, srcOrderType);
        }

        private void OnBindTab(string name, Htmlayout.Element el, Int64 qualityId, Int64 SrcOrderId, Int32 srcOrderType)
        {
            switch (name)
            {
                case "quality_order_detail":
                    // Details are paged through the list attached in OnLoad, while the log tab
                    // binds all log rows for the order without paging.
                    el.Q("#quality_order_detail_list").DbPageBind("quality_order_detail_get", qualityId);
                    break;
                case "quality_order_log":
                    Q("#quality_order_log_list").DbBind("quality_order_log", qualityId);
                    break;
            }
        }

        [Htmlayout.DblClickTR("#quality_order_list")]
        private void OnDoubleClickList()
        {
            Htmlayout.Element tr = Q("#quality_order_list>tr:checked");
            Int64 qualityId = tr.RecId();

            Dictionary<String, Object> p = new Dictionary<String, Object>();
            p["qualityId"] = qualityId;
            // The edit window receives the id under qualityId. On result 1, only that row is
            // refetched and rebound.
            if (DoModal<QualityNewWindow, Dictionary<String, Object>>(null, p) == 1)
            {
                RefreshqualityOrder(qualityId);
            }

        }

        private void RefreshqualityOrder(Int64 qualityId)
        {
            Row row = DB.Row("quality_order_get", qualityId);

            // The row is found by its rec_id attribute and rebound from the quality_order_get
            // result, with quality_id as the key.
            Htmlayout.Element item = Q(String.Format("#quality_order_list > tr[rec_id={0}]", qualityId));
            item.Bind(row, "quality_id", "quality_order_query");
        }

        [Htmlayout.Click("#btn_flag")]
        private void OnClickFlag()
        {
            // The flag window is opened with 25 as its argument. Afterwards the flag selector and
            // the change-flag menu are both refreshed, so flags added or edited there appear.
            DoModal<FlagWindow, Int32>(null, 25);

            Q("#quality_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [Htmlayout.Click("#btn_deliver"), Htmlayout.Command("#mnu_quality_submit")]
        private void OnqualitySubmit()
        {
            // Submit asks for no confirmation. Unlike check, edit and cancel, it rebinds only the
            // selected rows afterwards.
            List<Int64> recIds = Q("#quality_order_list").SelectedRowsId(false);

            if (recIds.Count == 0)
            {
                Alert("请选择要处理的质检单", false, "旺店通WMS");
                return;
            }
            //直接将结果集覆盖到临时表 
            String arrId = DB.ImportArray(recIds);
            //历遍历订单
            RowSet rows = DB.Rows("quality_order_submit", arrId);
            if (rows.Count > 0)
            {   //有错误生成错误提示对话框
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "递交错误列表",
                    Key = "quality_id",
                    Head = new TupleList()
                        {
                            {"quality_no", "质检单"},
                            {"error", "错误原因"}
                        },
                    Rows = rows
                });
            }
            RefreshSelectedqualityOrder();
        }

        [Htmlayout.Click("#btn_edit"), Htmlayout.Command("#mnu_quality_edit")]
        private void OnClickqualityEdit()
        {
            List<Int64> recIds = Q("#quality_order_list").SelectedRowsId(false);

            if (recIds.Count == 0)
            {
                Alert("请选择要处理的质检单", false, "旺店通WMS");
                return;
            }

            if (!Confirm("确定要返回编辑质检单吗?", "旺店通WMS"))
                return;
            //直接将结果集覆盖到临时表 
            String arrId = DB.ImportArray(recIds);

            //历遍历订单
            RowSet rows = DB.Rows("quality_order_edit", arrId);

            if (rows.Count > 0)
            {   //有错误生成错误提示对话框
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "质检单返回编辑错误列表",
                    Key = "quality_id",
                    Head = new TupleList()
                        {
                            {"quality_no", "质检单"},
                            {"error", "错误原因"}
                        },
                    Rows = rows
                });
            }
            Q("#quality_order_list").Xcall("refresh");
        }

        [Htmlayout.Command("#mnu_quality_stockin,#mnu_unquality_stockin")]
        private void OnClickqualityStockin(Htmlayout.Element e)
        {
            //检查订单状态
            Htmlayout.Element tr = Q("#quality_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择要入库的质检单", false, "旺店通WMS");
                return;
            }
            int status = tr.GetData("status", 0);
            // Only an order whose status is 40 may be stocked in. Any other value is refused,
            // including a missing one, which defaults to 0.
            if (status != 40)
            {
                Alert("质检单状态不是已审核", false, "旺店通WMS");
                return;
            }
            bool isDefect = false;
            // Both menu items share this handler, and the clicked item's text decides whether the
            // stock-in is for defective goods.
            if (e.GetText() == "不合格品入库")
            {
                isDefect = true;
            }

            Dictionary<String, Object> args = new Dictionary<String, Object>();
            args["quality_id"] = tr.RecId();
            args["defect"] = isDefect;

            // The stock-in window receives the order id and the defect flag, and its result is
            // ignored here.
            DoModal<StockInNewWindow, Dictionary<String, Object>>(null, args);
        }

        [Htmlayout.SelectChanged("#quality_flag"), Htmlayout.Command("#mnu_chg_flag li")]
        private void OnChgFlag(Htmlayout.Element e)
        {
            // When the handler is triggered by the selector rather than a menu item, choosing an
            // option marked unuse resets the selector to 0 and changes nothing.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            List<Int64> recIds = Q("#quality_order_list").SelectedRowsId(false);
            int count = recIds.Count;
            if (count == 0)
            {
                Alert("请选择要修改的质检单", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确定要修改标记吗?", "旺店通WMS"))
                return;

            // A menu item carries the flag in its value attribute, while the selector supplies its
            // current value.
            object flagId = e.TagName == "li" ? e.AttrInt("value") : e.GetValue();
            // quality_order_chg_flag receives only the flag, so sys_import_tmp must first store
            // the selected ids as a JSON array. The two calls must stay in this order.
            DB.Exec("sys_import_tmp", JSON.Stringify(recIds));
            DB.Exec("quality_order_chg_flag", flagId);
            RefreshSelectedqualityOrder();
        }

        [Htmlayout.Command("#mnu_quality_cancel")]
        private void OnClickqualityCancel()
        {
            List<Int64> recIds = Q("#quality_order_list").SelectedRowsId(false);

            if (recIds.Count == 0)
            {
                Alert("请选择要处理的质检单", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确定要取消质检单吗?", "旺店通WMS"))
                return;
            //直接将结果集覆盖到临时表 
            String arrId = DB.ImportArray(recIds);
            //历遍历订单
            RowSet rows = DB.Rows("quality_order_cancel", arrId);

            if (rows.Count > 0)
            {   //有错误生成错误提示对话框
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "质检单取消错误列表",
                    Key = "quality_id",
                    Head = new TupleList()
                        {
                            {"quality_no", "质检单"},
                            {"error", "错误原因"}
                        },
                    Rows = rows
                });
            }
            Q("#quality_order_list").Xcall("refresh");
        }

        [Htmlayout.Click("#btn_export_detail")]
        void OnClickExportDetail()
        {
            DoModal<QualityDetailExportWindow, Int32>(null, 0);
        }


    }
}
