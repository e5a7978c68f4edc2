/*
 * Edits the packaging-machine LAN port and interface path in the config store. OnLoad fills both
 * fields, and the save button writes them back and then closes the dialog with result 1.
 */
using RaldeRix.Model;
using RaldeRix.Service;

using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    /// <summary>
    /// 自动打包机 - 设置
    /// </summary>
    [Window(View = "setting/auto_package.html", Title = "自动打包机设置",
         Style = Style.WS_OVERLAPPEDWINDOW, Width = 300, Height = 150)]
    class AutoPackageSettingWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        { 
            // The defaults are the same ones SinglePackageMachineConfig falls back to, so an unset
            // key shows the value that config would use.
            Q("#web_post").SetValue(DB.Cfg.Get("auto_package_machine_LAN_port", 8080), true);
            Q("#web_interface_name").SetValue(DB.Cfg.Get("auto_package_machine_interface_name", "/SmartPack/Examine"), true);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // 网络端口号
            int post = Q("#web_post").IntegerValue;
            string interface_name = Q("#web_interface_name").StringValue;
            // 检查端口号
            if (post == 0)
            {
                Alert("请填写网络端口号", false, "旺店通WMS");
                return;
            }

            DB.Cfg["auto_package_machine_LAN_port"] = post;
            DB.Cfg["auto_package_machine_interface_name"] = interface_name;
 

            Alert("保存成功", false, "旺店通WMS");

            EndDialog(1);
        }
    }
}
