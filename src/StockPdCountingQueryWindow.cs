/*
 * Lists stock counting records matching the query parameters in the .flat_bar filter bar, and
 * fills the bottom tabs with the detail lines or the log of the checked row. Cancel and submit are
 * batch actions. PrepareOrders first sends the selected ids as JSON to sys_import_tmp, and the
 * following DB.Rows calls receive no ids, so that step must come first. Any rows those calls
 * return are shown in an error list window, which is kept in errorWin and closed when this window
 * unloads. Create and modify both open StockPdCountingNewWindow and refresh the list only when it
 * returns IDOK.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "stock/stock_pd/stock_pd_counting_query.html", Title = "清点单管理",
        Style = Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    class StockPdCountingQueryWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Holds the latest error list window so OnUnload can close it; each failed cancel or
        /// submit replaces it.
        /// </summary>
        ErrorListWindow errorWin;

        public StockPdCountingQueryWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            // The detail and log tables are attached before the first search, which runs at the
            // end of loading so the list is filled as soon as the window opens.
            Q("#order_detail_list")
                .Xcall("attach", "stock_pd_counting_detail_get");

            Q("#order_log_list")
                .Xcall("attach", "stock_inout_log_get_by_order");

            OnClickSearch();
        }

        protected override void OnUnload()
        {
            // Errors from closing the error window are swallowed so unloading always finishes, and
            // the field is cleared either way.
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(Window.IDOK);
                }
            }
            catch (Exception)
            {
            }

            errorWin = null;
        }


        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Builds a query string from the elements marked [qp] inside .flat_bar, which drives
            // the paged list bind.
            string s = ToQueryParam(".flat_bar", "[qp]");
            Htmlayout.Element realEl = Q("#order_list");
            realEl.DbPageBind("stock_pd_counting_query", s);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Switching tabs rebinds the newly shown tab for the currently checked row.
            OnClickOrderList();
        }

        [ClickTR("#order_list")]
        void OnClickOrderList()
        {
            // Only the checked row counts: with no checked row, or a record id of 0, no tab is
            // bound.
            Element e = Q("#order_list>tr:checked");
            if (e == null)
            {
                return;
            }

            int orderId = (int)e.RecId();
            if (orderId == 0)
            {
                return;
            }
            BindTab("#bottom_tabs", OnBindTab, orderId);
        }

        /// <summary>
        /// The detail tab gets a paged bind filtered by counting_id; the log tab gets a plain bind
        /// with the id itself; any other tab name binds nothing.
        /// </summary>
        void OnBindTab(string name, Element el, int orderId)
        {
            switch (name)
            {
                case "order_detail":
                    string s = Window.ToQueryParam(new Dictionary<string, object>()
                    {
                        {"counting_id", orderId}
                    });
                    el.Q("#order_detail_list").DbPageBind("stock_pd_counting_detail_get", s);
                    break;
                case "order_log":
                    el.Q("#order_log_list").DbBind("stock_pd_counting_log", orderId);
                    break;
            }
        }

        bool PrepareOrders(string msg)
        {
            List<long> list = Q("#order_list").SelectedRowsId(false);
            int len = list.Count;
            // With nothing selected, the user is alerted and the batch action stops before any
            // database call.
            if (len == 0)
            {
                Alert("请选择清点单", false);
                return false;
            }
            if (len >= 1)
            {
                // A null or empty message skips the confirmation; declining the confirmation stops
                // before the ids are sent.
                if (!string.IsNullOrEmpty(msg))
                {
                    bool b = Confirm(msg);
                    if (!b)
                    {
                        return false;
                    }
                }
            }
            // The selected ids go out as a JSON array, for example ids 12 and 15 become [12,15].
            DB.Exec("sys_import_tmp", JSON.Stringify(list));

            return true;
        }

        void RefreshSelectedOrders()
        {
            RebindSelected("#order_list", "stock_pd_counting_cur_select", "counting_id", "stock_pd_counting_query", true);
        }

        [UpdatePopupUI("#order_menu")]
        void OnInitPopupMenu(Element e)
        {
            Element tr = Q("#order_list>tr:checked");
            if (tr != null)
            {
                // Status defaults to 0 when the row carries none. Cancel, submit and modify are
                // enabled only when it equals 30, and review only when it equals 40. With no
                // checked row the menu states are left as they were.
                int status = Q("#order_list>tr:checked").GetData("status", 0);
                e.S("#mnu_do_cancel,#mnu_submit,#mnu_modify").ChangeState(status != 30, ElementState.STATE_DISABLED);
                e.S("#mnu_review").ChangeState(status != 40, ElementState.STATE_DISABLED);
            }
        }

        [Command("#mnu_review")]
        void OnReview()
        {
            Element tr = Q("#order_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择清点单", false);
                return;
            }
            else if (tr.GetData("type", 0) == 5)
            {
                Alert("自动化仓储盘点类型的清点单不支持复盘", false);
                return;
            }

            var b = Confirm("确定要复盘此清点单吗？");
            if (!b)
            {
                return;
            }

            // The returned row's counting_no is shown in the success alert.
            Row r = DB.Row("stock_pd_counting_review", tr.RecId());
            Alert("复盘成功，清点单号" + r["counting_no"], false);
        }

        [Command("#mnu_do_cancel")]
        [Click("#btn_do_cancel")]
        void OnCancel()
        {
            if (!PrepareOrders("确定取消清点单？"))
            {
                return;
            }

            // Each returned row is a failure carrying counting_no and error; an empty result means
            // every selected record succeeded.
            RowSet rs = DB.Rows("stock_pd_counting_cancel");
            // The selected rows are rebound before any result is shown, so the list already
            // reflects whatever did succeed.
            RefreshSelectedOrders();

            if (rs.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "取消清点单失败列表",
                    Key = "rec_id",
                    Head = new TupleList(){
                        {"counting_no","清点单编号"},
                        {"error","错误原因"},
                    },
                    Rows = rs
                });
            }
            else
            {
                Alert("取消成功", false);
            }
        }

        [Command("#mnu_submit")]
        [Click("#btn_submit")]
        void OnSubmit()
        {
            if (!PrepareOrders("确定递交清点单？"))
            {
                return;
            }

            // Mirrors OnCancel: the same id handoff, the same rebind, and the same failure list
            // keyed by rec_id.
            RowSet rs = DB.Rows("stock_pd_counting_submit");
            RefreshSelectedOrders();

            if (rs.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "递交清点单失败列表",
                    Key = "rec_id",
                    Head = new TupleList(){
                        {"counting_no","清点单编号"},
                        {"error","错误原因"},
                    },
                    Rows = rs
                });
            }
            else
            {
                Alert("递交成功", false);
            }
        }

        [Click("#btn_export")]
        void OnClickExportDetail()
        {
            DoModal("StockPdCountingDetailExportWindow");
        }

        [Click("#btn_new")]
        void OnClickNewCounting()
        {
            int result = DoModal("StockPdCountingNewWindow");
            if (result == Window.IDOK)
            {
                Q("#order_list").Xcall("refresh");
            }
        }

        [Click("#btn_modify")]
        [DblClickTR("#order_list")]
        [Command("#mnu_modify")]
        void OnModifyCounting()
        {
            Element tr = Q("#order_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择清点单", false);
                return;
            }
            int orderId = (int)tr.RecId();
            int status = tr.GetData("status", 0);
            // The checked row's id and status are passed under countingId and status, which puts
            // StockPdCountingNewWindow into editing that record rather than creating one.
            Dictionary<string, object> dict = new Dictionary<string, object>()
            {
                {"countingId",orderId},
                {"status",status}
            };
            int result = DoModal<StockPdCountingNewWindow, Dictionary<string, object>>(null, dict);
            if (result == Window.IDOK)
            {
                Q("#order_list").Xcall("refresh");
            }
        }

    }
}
