/*
 * Welcome dialog that binds #msg_list to the aux_notification_mine query and opens the contact
 * number or the website from click handlers.
 */
using System;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix;
using CommonUtil;

namespace RaldeRix.Control {
	[Window(View = "help/welcome.html", Title = "欢迎", Style = Style.WS_SIZABLE_DLG, Width = 960, Height = 640)]
	class WelcomeWindow : BaseWindow<Object> {
		public WelcomeWindow() {
		}

		/// <summary>
		/// on load
		/// </summary>
		protected override void OnLoad() {
			Q("#msg_list").DbBind("aux_notification_mine");
		}

		[Click("#qq_no")]
		void OnClickQQNumber() {
			 var qq = Q( "[qp='qq_no']").GetValue().ToString();
			Utils.LaunchQQ(qq);
		}

		[Click("#website_url")]
		void OnClickWebsiteUrl() {
			Utils.ShellExec("http://www.wms-vendor.example");
		}

		[Command("#mnu_handle")]
		void OnClickHandle() {
			var tr = Q("#msg_list > tr:checked");
			// Nothing happens when no row is checked; otherwise, after confirmation, the row's
			// record id is marked handled and the list is refreshed.
			if (!tr.ToBool()) {
				return;
			}

			if (!Confirm("确定已处理完毕？", "云仓WMS")) {
				return;
			}

			DB.Exec("aux_notification_handle", new object[] { tr.RecId() });
			Q("#msg_list").Xcall("refresh");
		}
	}
}
