/*
 * Edit dialog for one logistics record. On load it fills the #logistics_info form from
 * dict_logistics_get, using the long id passed in args. Save writes the form back through
 * dict_logistics_upadte, shows a success alert and closes the dialog with 1.
 */
using Htmlayout;

namespace RaldeRix.Control
{
    /// <summary>
    /// 物流设置--编辑窗口
    /// </summary>
    [Window(
        View = "setting/strategy/logistics/logistics_setting_edit.html",
        Title = "编辑物流设置",
        Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN | Htmlayout.Style.WS_MAXIMIZEBOX,
        Width = 800, Height = 350)]
    class LogisticsSettingEditWindow : BaseWindow<long>
    {
        public LogisticsSettingEditWindow()
        {
        }

        //加载事件-加载物流信息(id)
        protected override void OnLoad()
        {
            Q("#logistics_info").DbBind("dict_logistics_get", args);
        }

        /// <summary>
        /// 保存编辑的数据
        /// </summary>
        [Click("#btn_save")]
        void OnSave()
        {
            Q("#logistics_info").DbUpdate("dict_logistics_upadte", args);
            Alert("保存成功！", false, "旺店通WMS");
            // LogisticsSettingWindow treats a result of 1 as the signal to refresh its list.
            EndDialog(1);
        }
    }
}
