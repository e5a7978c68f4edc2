/*
 * Lists logistics fee records with paged filtering and a log tab, and runs batch state changes on
 * the selected rows. Loading or clicking search binds #order_list from the [qp] fields in
 * .flat_bar. Clicking a row or switching bottom tabs rebinds the log tab for the checked row. New
 * and modify open LogisticsInfoEditWindow modally and refresh the list when it returns 1. Each
 * batch action first calls PrepareOrders, which collects the selected ids, asks for confirmation
 * and packs the ids into str. The action then runs its procedure, shows any returned rows in an
 * ErrorListWindow and refreshes the list.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 物流费用管理口主界面
    /// </summary>
    [Window(View = "statistic/accounting/logistics_pay_maintain.html", Title = "物流费用管理",
        Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_POPUPWINDOW | Htmlayout.Style.WS_MINIMIZEBOX
             | Htmlayout.Style.WS_MAXIMIZEBOX | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_THICKFRAME,
        Width = 1024, Height = 768)]
    public class LogisticsPayMaintainWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the most recently shown error list; each later batch failure overwrites it, and
        /// OnUnload closes the one still held.
        /// </summary>
        private ErrorListWindow errorWin = null;
        /// <summary>
        /// Written by PrepareOrders and read immediately by the batch action that called it; it
        /// holds the current selection only right after PrepareOrders returns true.
        /// </summary>
        private String str;

        protected override void OnLoad()
        {
            Q("#order_log_list").Xcall("attach", "stockout_logistics_log_get_by_order");
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            try
            {
                // Only a DbException raised while closing is swallowed; the reference is cleared
                // in both cases.
                if (errorWin != null)
                    errorWin.EndDialog(1);
            }
            catch (DbException)
            {
                //ignore;
            }

            errorWin = null;
        }

        /// <summary>
        /// Callback passed to BindTab: only the "order_log" tab loads data, from the given record
        /// id, and any other tab name binds nothing.
        /// </summary>
        private void OnBindTab(string name, Element el, int orderId)
        {
            switch (name)
            {
                case "order_log":
                    el.Q("#order_log_list").DbBind("stockout_logistics_log_get_by_order", orderId);
                    break;
            }
        }

        /// <summary>
        /// Switching tabs reuses the row-click logic, so the newly shown tab is bound for the row
        /// that is currently checked.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            OnClickOrderList();
        }

        /// <summary>
        /// 点击物流单列表
        /// </summary>
        [ClickTR("#order_list")]
        private void OnClickOrderList()
        {
            Element el = Q("#order_list>tr:checked");
            if (el == null)
            {
                return;
            }
            int recId = (int)el.RecId();
            // A record id of 0 is treated like no selection, and no tab is bound.
            if (recId == 0)
            {
                return;
            }
            BindTab("#bottom_tabs", OnBindTab, recId);
        }

        /// <summary>
        /// 物流单列表双击
        /// </summary>
        [DblClickTR("#order_list")]
        private void OnDblClickOrderList()
        {
            // Double-click editing requires the "statistics_logistics_modify" employee right; a
            // null row from the rights query counts as not granted.
            Row row = DB.Row("cfg_employee_rights_get_by_code", "statistics_logistics_modify");
            if (row == null)
            {
                Alert("您的权限不够！", false, "旺店通WMS");
                return;
            }
            OnModifyOrder();
        }

        /// <summary>
        /// 点击查询
        /// </summary>
        [Click("#btn_search")]
        public void OnClickSearch()
        {
            // Builds the query parameters from the [qp] elements inside .flat_bar; DbPageBind uses
            // them for paged loading.
            String qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#order_list").DbPageBind("stockout_logistics_fee_query", qp);
        }

        /// <summary>
        /// 新建物流单
        /// </summary>
        [Click("#btn_new_order")]
        public void OnClickNewOrder()
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            // An edit_type of 0 makes the edit window create a new record.
            dic["edit_type"] = 0;
            if (DoModal<LogisticsInfoEditWindow, Dictionary<string, object>>(null, dic) != 1)
            {
                return;
            }
            // The list reloads only when the edit window ended with 1, that is after a successful
            // save or submit.
            Q("#order_list").Xcall("refresh");
        }

        /// <summary>
        /// 修改物流单
        /// </summary>
        [Click("#btn_modify")]
        public void OnModifyOrder()
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic["edit_type"] = 1;
            Element el = Q("#order_list >tr:checked");
            if (el == null)
            {
                Alert("请选择您要修改的物流单", false, "旺店通WMS");
                return;
            }
            // Only rows whose "status" data is 20 may be edited; the default of 0 means a row with
            // no status value is rejected too.
            if (el.GetData("status", 0).ToInteger() != 20)
            {
                Alert("编辑中的物流单才能修改", false, "旺店通WMS");
                return;
            }
            // The id is stored as a long; the edit window reads it back with ToInteger.
            long recId = el.RecId();
            dic["rec_id"] = recId;
            if (DoModal<LogisticsInfoEditWindow, Dictionary<string, object>>(null, dic) != 1)
            {
                return;
            }
            Q("#order_list").Xcall("refresh");
        }

        /// <summary>
        /// Works on every selected row, not only the checked one. It returns false without updating
        /// str when nothing is selected or the user declines the confirmation.
        /// </summary>
        private Boolean PrepareOrders(String Msg)
        {
            List<Int64> recIDs = Q("#order_list").SelectedRowsId();
            if (recIDs.Count == 0)
            {
                Alert("请选择要处理的物流单", false, "旺店通WMS");
                return false;
            }
            if (!Confirm(Msg, "旺店通WMS"))
            {
                return false;
            }
            // The ids are packed into the single string argument that each batch procedure takes.
            str = DB.ImportArray(recIDs);
            return true;
        }

        /// <summary>
        /// 物流单递交
        /// </summary>
        [Click("#btn_submit"), Command("#mnu_submit")]
        private void OnSubmit()
        {
            if (!PrepareOrders("确定递交物流单吗？"))
            {
                return;
            }
            // Any rows returned are shown as failures, keyed by rec_id and listing the company,
            // the logistics number and the error column. An empty result opens no window.
            RowSet rs = DB.Rows("stockout_logistics_submit", str);
            if (rs.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "物流单递交错误列表",
                    Key = "rec_id",
                    Head = new TupleList
                {
                    {"logistics_name", "物流公司"},
                    {"logistics_no", "物流单号"},
                    {"error", "错误原因"}
                },
                    Rows = rs
                });
            }

            // The list refreshes whether or not errors came back, so the rows show their current
            // status.
            Q("#order_list").Xcall("refresh");
        }

        /// <summary>
        /// 物流单审核
        /// </summary>
        [Click("#btn_check"), Command("#mnu_check")]
        private void OnCheck()
        {
            if (!PrepareOrders("确定审核物流单吗？"))
            {
                return;
            }
            // Same flow as OnSubmit, using the check procedure.
            RowSet rs = DB.Rows("stockout_logistics_check", str);
            if (rs.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "物流单审核错误列表",
                    Key = "rec_id",
                    Head = new TupleList
                {
                    {"logistics_name", "物流公司"},
                    {"logistics_no", "物流单号"},
                    {"error", "错误原因"}
                },
                    Rows = rs
                });
            }

            Q("#order_list").Xcall("refresh");
        }

        /// <summary>
        /// 物流单取消
        /// </summary>
        [Click("#btn_cancel"), Command("#mnu_cancel")]
        private void OnCancel()
        {
            if (!PrepareOrders("确定取消物流单吗？"))
            {
                return;
            }
            // Same flow as OnSubmit, using the cancel procedure.
            RowSet rs = DB.Rows("stockout_logistics_cancel", str);
            if (rs.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "物流单取消错误列表",
                    Key = "rec_id",
                    Head = new TupleList
                {
                    {"logistics_name", "物流公司"},
                    {"logistics_no", "物流单号"},
                    {"error", "错误原因"}
                },
                    Rows = rs
                });
            }

            Q("#order_list").Xcall("refresh");
        }

        /// <summary>
        /// 物流单返回编辑
        /// </summary>
        [Click("#btn_return_edit"), Command("#mnu_return_edit")]
        private void OnReturnEdit()
        {
            if (!PrepareOrders("确定返回编辑物流单吗？"))
            {
                return;
            }
            // Same flow as OnSubmit, using the return-to-edit procedure.
            RowSet rs = DB.Rows("stockout_logistics_return_edit", str);
            if (rs.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "物流单返回编辑错误列表",
                    Key = "rec_id",
                    Head = new TupleList
                {
                    {"logistics_name", "物流公司"},
                    {"logistics_no", "物流单号"},
                    {"error", "错误原因"}
                },
                    Rows = rs
                });
            }

            Q("#order_list").Xcall("refresh");
        }

        /// <summary>
        /// 物流单驳回审核
        /// </summary>
        [Click("#btn_revert"), Command("#mnu_revert")]
        private void OnRevert()
        {
            if (!PrepareOrders("确定驳回审核物流单吗？"))
            {
                return;
            }
            // Same flow as OnSubmit, using the revert procedure.
            RowSet rs = DB.Rows("stockout_logistics_revert", str);
            if (rs.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "物流单驳回审核错误列表",
                    Key = "rec_id",
                    Head = new TupleList
                {
                    {"logistics_name", "物流公司"},
                    {"logistics_no", "物流单号"},
                    {"error", "错误原因"}
                },
                    Rows = rs
                });
            }

            Q("#order_list").Xcall("refresh");
        }
    }
}
