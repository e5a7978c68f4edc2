/*
 * Picklist statistics view. On load it presets the date range from the first day of the current
 * month up to today, then runs the search at once. The search builds query parameters from the
 * [qp] fields in .flat_bar and binds #picklist_list through stat_picklist_query, the same path the
 * search button uses.
 */
using Htmlayout;
using CommonUtil;//提供通用的辅助类
using RaldeRix.Model;//提供数据模型
using System.Collections.Generic;//提供泛型集合定义
using RaldeRix.Service;


namespace RaldeRix.Control
{
    /// <summary>
    /// 分拣单分析窗口
    /// </summary>
    [Window(View = "statistic/sta_advance/sta_picklist.html",
    Title = "分拣单分析", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN,
    Width = 1024, Height = 768)]
    public class PicklistAnalysisWindow : BaseWindow<object>
    {
        public PicklistAnalysisWindow()
        {

        }


        /// <summary>
        /// 窗口加载事件
        /// </summary>
        protected override void OnLoad()
        {
            //自然月的第一天
            var beginDate = Session.Now.ToString("yyyy-MM-01");
            // The format string hard-codes day 01, so the start is always the first of
            // Session.Now's month; the same text is stored both as the value and as the defval
            // attribute.
            Q("#pick_start_time").SetValue(beginDate, true).SetAttr("defval", beginDate, true);
            var endDate = Session.Now.ToString("yyyy-MM-dd");
            Q("#pick_end_time").SetValue(endDate, true).SetAttr("defval", endDate, true);
            // Calling the search handler directly means the list is filled on open without a
            // click.
            OnClickSearch();
        }

        /// <summary>
        /// 查询执行函数
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string conditon = ToQueryParam(".flat_bar", "[qp]");
            Q("#picklist_list").DbBind("stat_picklist_query", conditon);
        }

    }
}
