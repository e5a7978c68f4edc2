/*
 * Binds a workbench number through workbench_bind_employee. The dialog prefills any number passed
 * in args, rejects a blank entry after trimming, and refocuses the input after any error. On
 * success it writes the number back into the same args dictionary, so the caller reads it from the
 * object it passed, and closes with 1.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 工作台编号对话框
    /// </summary>
    [WindowAttribute(View = "stock_out/stockout_sales/workbench_bind.html", Title = "关联工作台", Width = 320, Height = 220)]
    class WorkbenchBindWindow : BaseWindow<Dictionary<String, String>>
    {
        public WorkbenchBindWindow() : base() { }
        protected override void OnLoad()
        {
            if (args != null)
            {
                if (args.ContainsKey("workbench_no"))
                    Q("#workbench_no").SetValue(args["workbench_no"]);
            }
            Q("#workbench_no").SetState(ElementState.STATE_FOCUS);
        }
        void UnLoad()
        {
        }
        /// <summary>
        /// 保存工作台编号
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            // Trimming means a value of only spaces counts as empty.
            String strWorkBenchNo = Q("#workbench_no").StringValue.Trim();
            if (String.IsNullOrEmpty(strWorkBenchNo))
            {
                Alert("工作台编号不能为空", false, "仓储管理系统");
                Q("#workbench_no").SetValue(String.Empty).SetState(ElementState.STATE_FOCUS);
                return;
            }
            try
            {
                DB.Exec("workbench_bind_employee", strWorkBenchNo);
            }
            catch (DbException e)
            {
                ShowException(e);
                Q("#workbench_no").SetValue(String.Empty).SetState(ElementState.STATE_FOCUS);
                return;
            }

            // Written only after the database call succeeds, so a failed bind leaves the caller's
            // value untouched.
            args["workbench_no"] = strWorkBenchNo;
            EndDialog(1);
        }
    }
}
