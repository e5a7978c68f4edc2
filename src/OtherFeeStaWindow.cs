/*
 * Lists other-fee records from the filter-bar query and lets the user add, modify, import, check,
 * uncheck or cancel them. Checking a row binds its log into the bottom tab. Add and modify open
 * OtherFeeEditWindow and refresh the list when it returns 1. Modify needs the other_fee_modify
 * right and a row with status 0. Check, uncheck and cancel share one routine that sends the
 * selected ids and the operation code to the database in a single call, then shows any rows that
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "statistic/sta_other_fee/other_fee_sta.html",
        Title = "其它费用",
        Style = (Style)0x52000000,
        Width = 1024, Height = 768
        )]
    public class OtherFeeStaWindow : BaseWindow<object>
    {
        /// <summary>
        /// These values are sent as the type argument to other_fee_check_uncheck_cancel and also
        /// pick the label used in prompts.
        /// </summary>
        enum OperateType : uint
        {
            CHECK = 0,
            UNCHECK = 1,
            CANCEL = 2,
        }
        public OtherFeeStaWindow()
        {

        }

        protected override void OnLoad()
        {
            // The log list is attached and the search runs at once, so the list is filled when the
            // window opens.
            Q("#other_fee_log_list").Xcall("attach", "other_fee_log_get_by_id");
            OnClickSearch();


        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string paramStr = ToQueryParam(".flat_bar", "[qp]");
            Q("#other_fee_list").DbPageBind("other_fee_query", paramStr);
        }

        private void OnBindTab(string name, Element el, int orderId)
        {

            switch (name)
            {
                case "order_log":
                    el.Q("#other_fee_log_list").DbBind("other_fee_log_get_by_id", orderId);
                    break;
                default:
                    break;
            }
        }

        [ClickTR("#other_fee_list")]
        private void OnClickOrderList()
        {
            Element el = Q("#other_fee_list>tr:checked");

            if (el == null)
            {
                return;
            }

            // The id is cast to int because OnBindTab takes an int; a zero id leaves the tabs
            // unbound.
            int orderId = (int)el.RecId();

            if (0 == orderId)
            {
                return;
            }


            BindTab("#bottom_tabs", OnBindTab, orderId);
        }

        [Click("#btn_add")]
        private void OnClickAdd()
        {
            Dictionary<string, object> outParam = new Dictionary<string, object>();
            if (DoModal<OtherFeeEditWindow, Dictionary<string, object>>(null, outParam) == 1)
            {
                Q("#other_fee_list").Xcall("refresh");
            }
        }

        [Click("#btn_modify")]
        private void OnClickChgShop()
        {
            // The button makes the same right check as the double-click path.
            Row perRow = DB.Row("cfg_employee_rights_get_by_code", "other_fee_modify");
            if (null == perRow)
            {
                Alert("您的权限不够！");
                return;
            }
            OnModify();
        }

        [DblClickTR("#other_fee_list")]
        private void OnDblClickOrderList()
        {
            // A null row means the employee lacks the right, so no edit window opens.
            Row perRow = DB.Row("cfg_employee_rights_get_by_code", "other_fee_modify");
            if (null == perRow)
            {
                Alert("您的权限不够！");
                return;
            }
            OnModify();
        }

        private void OnModify()
        {
            Element el = Q("#other_fee_list > tr:checked");
            if ((null == el))
            {
                Alert("请选择要修改的费用!");
                return;
            }

            // Only status 0 may be modified; a row with no status data counts as 0 through the
            // default.
            if (el.GetData("status", 0) != 0)
            {
                Alert("待审核的才可以修改!");
                return;
            }
            int feeId = (int)el.RecId();
            var outParams = new Dictionary<string, object> { { "fee_id", feeId } };

            if (DoModal<OtherFeeEditWindow, Dictionary<string, object>>(null, outParams) == 1)
            {
                Q("#other_fee_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// 导入功能
        /// </summary>
        /// <param name="btn"></param>
        [Click("[import_code='owner_other_fee'] button")]
        private void OnImport(Element btn)
        {
            // The import call returns either a dictionary carrying an error message or a value
            // that is 0 on failure; the list is refreshed only when neither case applies.
            object obj = Q("[import_code='owner_other_fee']").Xcall("import", 0);
            if (obj is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)obj)["error"]);
                return;
            }

            if (0 == obj.ToInteger())
            {
                Alert("导入失败");
                return;
            }
            Q("#other_fee_list").Xcall("refresh");

        }


        /// <summary>
        /// 审核
        /// </summary>
        [Click("#btn_check")]
        [Command("#mnu_check")]
        private void OnClickCheck()
        {
            OnCheckUncheckCancel((int)OperateType.CHECK);
        }

        /// <summary>
        /// 反审核
        /// </summary>
        [Click("#btn_uncheck")]
        [Command("#mnu_uncheck")]
        private void OnClickUnCheck()
        {
            OnCheckUncheckCancel((int)OperateType.UNCHECK);
        }

        /// <summary>
        /// 取消
        /// </summary>
        [Click("#btn_cancel_fee")]
        [Command("#mnu_cancel")]
        private void OnClickCancel()
        {
            OnCheckUncheckCancel((int)OperateType.CANCEL);
        }

        private void OnCheckUncheckCancel(int type)
        {
            List<long> feeIdArr = Q("#other_fee_list").SelectedRowsId();
            // The label names the operation in the prompts and in the error list title; any type
            // other than check or uncheck reads as cancel.
            string operLogon = type == (int)OperateType.CHECK ? "审核" : (type == (int)OperateType.UNCHECK ? "反审核" : "取消");

            if (0 == feeIdArr.Count)
            {
                Alert("请选择需要" + operLogon + "的费用");
                return;
            }

            if (!Confirm("确定" + operLogon + "费用吗?"))
            {
                return;
            }

            // All selected ids go to the database as one imported array, so the whole batch is
            // handled by a single call. Each returned row is a fee that failed, shown with its
            // name and reason and keyed by rec_id.
            string subidArr = DB.ImportArray(feeIdArr);
            RowSet errorRows = DB.Rows("other_fee_check_uncheck_cancel", subidArr, type);
            if (errorRows.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "其它费用" + operLogon + "错误列表",
                    Key = "rec_id",
                    Head = new TupleList
                        {
                            { "name", "费用名称" },
                            { "error", "错误原因" },
                        },
                    Rows = errorRows,
                });
            }

            // The list refreshes whether or not errors were shown, so the rows that succeeded show
            // their new state.
            Q("#other_fee_list").Xcall("refresh");
        }




    }

}
