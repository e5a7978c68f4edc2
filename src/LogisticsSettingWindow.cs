/*
 * Lists logistics records in #logistics_list from dict_logistics_list. Double-clicking a row opens
 * LogisticsSettingEditWindow modally and passes it that row's record id. When the dialog ends with
 * 1, which its save handler returns, the list is refreshed so the edited values show.
 */
using System.Collections.Generic;
using Htmlayout;

namespace RaldeRix.Control
{
    /// <summary>
    /// 物流设置窗口
    /// </summary>
    [Window(
        View = "setting/strategy/logistics/logistics_setting.html",
        Title = "物流设置",
        Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN,
        Width = 800, Height = 650)]
    class LogisticsSettingWindow : BaseWindow<Dictionary<string, object>>
    {
        public LogisticsSettingWindow()
        {
        }

        //加载事件-加载物流信息
        protected override void OnLoad()
        {
            Q("#logistics_list").DbBind("dict_logistics_list");
        }

        /// <summary>
        /// 双击编辑物流
        /// </summary>
        [DblClickTR("#logistics_list")]
        void OnClickTr()
        {
            var logisticsId = Q("#logistics_list>tr:checked").RecId();
            // A record id of 0 is skipped, so the edit dialog never opens without a row id to
            // load.
            if (logisticsId == 0)
                return;

            if (DoModal<LogisticsSettingEditWindow, long>(null, logisticsId) == 1)
            {
                // Only a result of 1 triggers the refresh; closing the dialog any other way leaves
                // the list as it was.
                Q("#logistics_list").Xcall("refresh");
            }
        }
    }
}
