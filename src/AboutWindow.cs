/*
 * Shows the about dialog: on load it writes the application version into the #version element, and
 * a click on #website_url opens the vendor website through the shell.
 */
using System;
using Htmlayout;
using CommonUtil;

namespace RaldeRix.Control {
	[Window(View = "help/about.html", Title = "关于云仓WMS", Style = Style.WS_SIZABLE_DLG, Width = 540, Height = 320)]
	class AboutWindow : BaseWindow<Object> {
		public AboutWindow() {
		}

		/// <summary>
		/// on load
		/// </summary>
		protected override void OnLoad() {
			//set version
			string appVersion = Utils.GetAppVersion();

			Q("#version").SetValue(appVersion, true);
		}

		[Click("#website_url")]
		void OnClickWebsiteUrl() {
			Utils.ShellExec("http://www.wms-vendor.example");
		}
	}
}
