/*
 * Dialog that ends the initialisation phase: its complete button runs sys_setting_finish_init,
 * then removes #li_implement from the window named MainWindow, alerts and closes with result 1.
 */
namespace RaldeRix.Control {
    using CommonUtil;
    using fastJSON;
    using Htmlayout;
    using Microsoft.CSharp.RuntimeBinder;
    using System.Runtime.CompilerServices;
    using System.Xml.Serialization;
    using System.Security.Cryptography;
    using Model;
    using Service;

    // 退出实施模式
    [Window(View = "implement/verify.html", Title = "完成初始化", Width = 400, Height = 150, Style = Style.WS_DLGFRAME)]
    class CloseDoorWindow: BaseWindow<object> {
        public CloseDoorWindow() {}

        protected override void OnLoad() {}

        [Click("#btn_complete")]
        void OnComplete() {
            DB.Exec("sys_setting_finish_init");
            // This runs after the database call, so if DB.Exec throws the menu entry stays in
            // place.
            Window.FromName("MainWindow").Q("#li_implement").Destroy(true);
            this.Alert("操作成功！", false, "旺店通WMS");
            this.EndDialog(1);
        }
    }
}
