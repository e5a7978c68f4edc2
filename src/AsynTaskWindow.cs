/*
 * Lists asynchronous task rows page by page from a server query. The list is filtered by the task
 * type and target type that the opener may pass in args, and by an optional trade number. The
 * clear button removes the failed tasks of those two types after a confirmation and then reloads
 * the list.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
namespace RaldeRix.Control
{
    [Htmlayout.WindowAttribute(View = "common/asyn_task.html", Title = "任务处理列表", Width = 800, Height = 600, Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    class AsynTaskWindow : BaseWindow<Dictionary<string, object>>
    {
        private int taskType;
        private int targetType;
        public AsynTaskWindow()
            : base()
        { }
        protected override void OnLoad()
        {
            if (args.ContainsKey("taskType"))
            {
                // The cast unboxes, so the arg must be a boxed int. A missing key leaves the
                // filter at 0.
                taskType = (int)args["taskType"];
            }
            if (args.ContainsKey("targetType"))
            {
                targetType = (int)args["targetType"];
            }
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            object tradeNo = Q("#trade_no").GetValue(); //交易号可以为空
            Q("#task_list").DbPageBind("sys_asyn_task_query", taskType, targetType, tradeNo);
        }
       
        [Click("#btn_clear")]
        void OnClickClear()
        {

            if (!Confirm("确定清空所有失败的任务吗?")) return;

            DB.Exec("sys_asyn_task_clear_failed", taskType, targetType);
            OnSearch();
        }

        [Click("#btn_push")]
        void OnClickPush()
        {
           
        }
    }
}
