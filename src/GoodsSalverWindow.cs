/*
 * A child window that searches goods salvers into a paged list, shows details of the checked row
 * in bottom tabs, and deletes selected salvers in a batch. Clicking a row or expanding a tab
 * passes the checked row's record id through BindTab to OnBindTab, which binds one tab's list.
 * Deletion first stores the selected ids with sys_import_tmp, then runs goods_salver_delete;
 * returned rows open an error window that OnUnload closes.
 */
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "goods/goods_salver/goods_salver.html", Title = "货品托盘", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 700, Height = 350)]
    class GoodsSalverWindow : BaseWindow<object>
    {
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            // Each tab list is attached to the same query name that OnBindTab later binds it with.
            Q("#boxcode_list").Xcall("attach", "goods_boxcode_by_salver");
            Q("#boxcode_sn_list").Xcall("attach", "goods_boxcode_sn_by_salver");
            Q("#goods_salver_detail_list").Xcall("attach", "goods_salver_detail_list_query");
            Q("#goods_salver_log_list").Xcall("attach", "goods_salver_log_query");
            // Running the search here fills the list as soon as the window opens.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            // A DbException while closing the error window is swallowed, so the field is still
            // cleared below.
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException) { }
            errorWin = null;
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The query parameters come from elements marked [qp] inside .flat_bar.
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_salver_list").DbPageBind("goods_salver_query", qp);
        }

        [ClickTR("#goods_salver_list")]
        void OnClickTrGoodsSalverList()
        {
            Element tr = Q("#goods_salver_list > tr:checked");
            // With no checked row, the tabs keep their current content.
            if (tr == null)
            {
                return;
            }
            // The record id is narrowed to int and becomes the salverId argument of OnBindTab.
            BindTab("#bottom_tabs", OnBindTab, (int)tr.RecId());
        }

        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            // Reusing the row handler binds the newly expanded tab to the current row.
            OnClickTrGoodsSalverList();
        }
        [Click("#btn_delete")]
        void OnDeleteSalver()
        {

            var list = Q("#goods_salver_list").SelectedRowsId();
            if (list.Count == 0)
            {
                Alert("请选择要删除的托盘码！");
                return;
            }
            if (!Confirm("确认要删除选中的托盘码吗？"))
            {
                return;
            }
            //将唯一列存储，用于执行删除托盘码
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(list));

            // Each returned row is a salver that failed to delete; an empty set is treated as full
            // success.
            RowSet rs = DB.Rows("goods_salver_delete");
            if (rs.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "删除托盘码失败原因",
                    Key = "rec_id",
                    Head = new CommonUtil.TupleList()
                    {
                        {"salver_code", "托盘码"},
                        {"error",       "错误原因"},
                    },
                    Rows = rs
                });
            }
            else
            {
                //刷新数据，处理界面
                Destroy(S("#goods_salver_list > tr:checked"));
                Alert("删除托盘成功");
            }
        }
        /// <summary>
        /// The tab name picks the list and query to bind; an unmatched name binds nothing.
        /// </summary>
        void OnBindTab(string name,Element el,int salverId)
        {
            switch (name)
            {
                case "boxcode_list":
                    el.Q("#boxcode_list").DbBind("goods_boxcode_by_salver", salverId);
                    break;
                case "salver_sn":
                    el.Q("#boxcode_sn_list").DbBind("goods_boxcode_sn_by_salver", salverId);
                    break;
                case "goods_salver_detail":
                    el.Q("#goods_salver_detail_list").DbBind("goods_salver_detail_list_query", salverId);
                    break;
                case "goods_salver_log":
                    el.Q("#goods_salver_log_list").DbBind("goods_salver_log_query", salverId);
                    break;
            }
        }
    }
}
