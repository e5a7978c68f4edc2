/*
 * Cleanup dialog for implementation mode. The value attribute of the checked options input is read
 * as an integer, defaulting to 0, and passed to implement_clean after the user confirms.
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

    // 实施-系统清理
    [Window(View = "implement/sys_clean.html", Title = "实施-系统清理", Width = 960, Height = 480, Style = Style.WS_DLGFRAME)]
    class SysCleanWindow: BaseWindow<object> {
        public SysCleanWindow() {}

        protected override void OnLoad() {}

        [Click("#btn_exec")]
        void OnExec() {
            // The using block disposes the DB.Protect scope on every exit, including both early
            // returns.
            using(DB.Protect(true, 180000)) {
                var input = this.Q("[name=options]:checked");
                // When no option is checked, nothing runs.
                if(input == null) {
                    this.Alert("请选择清除内容", false, "旺店通WMS");
                    return;
                }
                if(!this.Confirm("确认执行所选清理操作？", "旺店通WMS")) return;
                // 执行sp
                DB.Exec("implement_clean", input.AttrInt("value", 0));
                this.Alert("清理成功！", false, "旺店通WMS");
            }
        }
    }

}
