/*
 * Shows the upgrade log. On load it configures the embedded browser control, displays the
 * application version and navigates the control to the vendor's upgrade page for that version. The
 * more button opens the log for all versions through the shell.
 */
using System;
using Htmlayout;
using RaldeRix;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control {
	[Window(View = "help/upgrade_log.html", Title = "升级日志", Style = Style.WS_SIZABLE_DLG, Width = 800, Height = 450)]
	class UpgradeLogWindow : BaseWindow<Object> {
		/// <summary>
		/// construction
		/// </summary>
		public UpgradeLogWindow() {
		}

		/// <summary>
		/// on load
		/// </summary>
		protected override void OnLoad() {
			//set frame
			dynamic webCtrl = AxCtrl("#web_ctrl");
			webCtrl.RegisterAsDropTarget = false;
			webCtrl.Silent = true;

			string appVersion = Utils.GetAppVersion();
			Q("#version").SetValue(appVersion, true);
			string appLogUrl = "http://www.wms-vendor.example/wms/upgrade.php?version=" + appVersion;
			webCtrl.Navigate(appLogUrl);
		}

		[Click("#btn_more")]
		void OnClickBtnMore() {
			var url = "http://www.wms-vendor.example/wms/upgrade.php?version=all";
			Utils.ShellExec(url);
		}
	}
}
