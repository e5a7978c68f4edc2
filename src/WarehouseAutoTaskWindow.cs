/*
 * Manages automated-storage tasks: a filtered, paged task list, bottom tabs with the detail and
 * log of the checked task, and batch cancel, retry and push-status changes. Each batch action
 * first checks the checked rows. It then sends the selected record ids as JSON through
 * sys_import_tmp and calls a procedure that returns error rows. ShowErrorInfo lists any errors in
 * a separate window and refreshes the task list.
 */
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using System;
using System.Collections.Generic;

namespace RaldeRix.Control
{
    /// <summary>
    /// 自动化仓储任务管理
    /// </summary>
    [Window(View = "stock/stock_warehouse_auto_mgr/warehouse_auto_task.html", Title = "自动化仓储任务管理",
                  Style = Style.WS_THICKFRAME | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_OVERLAPPEDWINDOW,
                  Width = 1024, Height = 768)]
    class WarehouseAutoTaskWindow : BaseWindow<Dictionary<string, object>>
    {
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            Q("#task_detail_list").Xcall("attach", "stock_auto_task_order_detail_get");
            Q("#task_log_list").Xcall("attach", "stock_auto_task_order_log_get");
            // The list is filled as soon as the window opens, using the current filter bar values.
            OnClickSearch();
        }

        /// <summary>
        /// Every exception from closing the error window is ignored, and the field is cleared
        /// either way.
        /// </summary>
        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog();
                }
            }
            catch (Exception)
            { }
            errorWin = null;
        }

        /// <summary>
        /// The task list is refreshed even when there are no errors, so successful changes show
        /// right away. Only the latest error window is kept in errorWin.
        /// </summary>
        void ShowErrorInfo(RowSet rows, string title, string listHead)
        {
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = title,
                    Key = "rec_id",
                    Head = new TupleList { { "task_no", listHead }, { "error", "错误原因" } },
                    Rows = rows
                }); //友好的反馈给客户端用户
            }
            Q("#task_list").Xcall("refresh");
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            String sp = ToQueryParam(".flat_bar");
            Q("#task_list").DbPageBind("position_auto_task_query", sp);
        }
        [ClickTR("#task_list")]
        void OnClicktaskList()
        {
            var el = Q("#task_list > tr:checked");
            if (el == null) return;
            long taskId = el.RecId();
            // BindTab gets the checked task's id and calls OnBindTab with the name of the tab to
            // fill.
            BindTab("#bottom_tabs", new Action<string, Element, long>(OnBindTab), taskId);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Switching tabs reuses the row-click handler, so the newly shown tab is bound for the
            // same checked task.
            OnClicktaskList();
        }

        /// <summary>
        /// The detail tab is paged and the log tab is not; any other tab name binds nothing.
        /// </summary>
        void OnBindTab(string name, Element el, long taskId)
        {
            switch (name)
            {
                case "task_detail":
                    el.Q("#task_detail_list").DbPageBind("stock_auto_task_order_detail_get", taskId);
                    break;
                case "task_log":
                    el.Q("#task_log_list").DbBind("stock_auto_task_order_log_get", taskId);
                    break;
            }
        }

        [Click("#btn_task_cancel"), Command("#mnu_cancel")]
        void OnClickCancel()
        {
            var chk = Q("#task_list > tr:checked");
            if (chk == null)
            {
                this.Alert("请选择任务单");
                return;
            }

            Boolean statusFlag = false;
            Q("#task_list").ForEach(element =>
            {
                int status = element.GetData("status", 0).ToInteger();
                int push_status = element.GetData("push_status", 0).ToInteger();

                // A row blocks cancelling when push_status is 1, when push_status is 3 and status
                // is not 10, or when push_status is 2 or 4 and status is not 40. For example,
                // push_status 3 with status 40 is blocked, while push_status 2 with status 40 may
                // be cancelled. Any other push_status never blocks.
                if (push_status == 1 || (push_status == 3 && status != 10)
                    || (push_status == 2 || push_status == 4) && status != 40)
                {
                    statusFlag = true;
                    // This return only leaves the lambda for the current row. The scan goes on
                    // over the remaining rows, and the flag stays true.
                    return;
                }

            }, "tr:not(.header):checked");

            if (statusFlag)
            {
                this.Alert("状态为执行失败且推送成功以及待执行且推送失败时才能取消");
                return;
            }

            // The ids are collected before the confirmation, and nothing reaches the database if
            // the user declines.
            var task_rec_ids = Q("#task_list").SelectedRowsId(false);
            if (!Confirm("确定要取消任务单吗？")) return;


            DB.Exec("sys_import_tmp", JSON.Stringify(task_rec_ids));
            var errorRows = DB.Rows("stock_auto_task_cancel");

            String title = "取消立库任务单失败列表";
            String listHead = "立库单号";
            ShowErrorInfo(errorRows, title, listHead);
        }

        [Click("#btn_retry"), Command("#mnu_retry")]
        void OnClickRetry()
        {
            var chk = Q("#task_list > tr:checked");
            if (chk == null)
            {
                this.Alert("请选择任务单");
                return;
            }

            Boolean statusFlag = false;
            Q("#task_list").ForEach(element =>
            {
                int status = element.GetData("status", 0).ToInteger();
                // Any checked row with a status other than 40 blocks the whole retry.
                if (status != 40)
                {
                    statusFlag = true;
                    return;
                }

            }, "tr:not(.header):checked");

            if (statusFlag)
            {
                this.Alert("只有执行失败的单子可以重新执行"); return;

            }

            var task_rec_ids = Q("#task_list").SelectedRowsId(false);
            if (!Confirm("确定要重新执行吗？")) return;


            DB.Exec("sys_import_tmp", JSON.Stringify(task_rec_ids));
            var errorRows = DB.Rows("stock_auto_task_retry");
            String title = "重新执行失败列表";
            String listHead = "立库单号";
            ShowErrorInfo(errorRows, title, listHead);
        }

        [Command("#mnu_chg_sync > li")]
        void OnCommandChgSync(Element e)
        {
            var task_rec_ids = Q("#task_list").SelectedRowsId(false);
            // This action checks the selected ids directly rather than a checked row, and it does
            // no status check.
            if (task_rec_ids.Count==0)
            {
                this.Alert("请选择立库任务单");
                return;
            }

            if (!Confirm("确定要修改推送状态吗？")) return;

            // The new status comes from the menu item's value attribute, defaulting to 0, or from
            // the element's value when it is not an li.
            object sync_status = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
            DB.Exec("sys_import_tmp", JSON.Stringify(task_rec_ids));

            var errorRows = DB.Rows("stock_auto_task_chg_sync", sync_status);
            String title = "修改立库单推送状态失败列表";
            String listHead = "立库单号";
            ShowErrorInfo(errorRows, title, listHead);

           
        }
    }
}
