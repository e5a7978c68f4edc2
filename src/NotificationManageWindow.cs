/*
 * Manages notifications in a paged list. Loading and the refresh button both bind
 * #notification_list to the aux_notification_all query. New and modify open NotificationEditWindow
 * modally with a type flag, 0 for new and 1 for modify, and refresh the list only when the dialog
 * returns 1. Delete asks for confirmation and then passes every selected row id to
 * aux_notification_delete.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix;
using RaldeRix.Model;

namespace RaldeRix.Control {
	[Window(View = "help/notification_manage.html", Title = "通知管理", Style = Style.WS_DLGFRAME, Width = 960, Height = 640)]
	class NotificationManageWindow : BaseWindow<Object> {
		public NotificationManageWindow() {
		}

		/// <summary>
		/// on load
		/// </summary>
		protected override void OnLoad() {
			OnClickRefresh();
		}

		/// <summary>
		/// click refresh
		/// </summary>
		[Click("#btn_refresh")]
		void OnClickRefresh() {
			Q("#notification_list")
				.DbPageBind("aux_notification_all");
		}


		/// <summary>
		/// on new message
		/// </summary>
		[Click("#btn_new_message")]
		void OnClickNewMessage() {
			var para = new Dictionary<string, object>();
			para["type"] = 0;
			if (DoModal<NotificationEditWindow, Dictionary<string,object>>(null, para) == 1) {
				Q("#notification_list")
					.Xcall("refresh");
			}
		}

		[Click("#btn_modify"),DblClickTR("#notification_list"),Command("#mnu_note_modify")]
		void OnClickModify() {

			var para = new Dictionary<string, object>();
			para["type"] = 1;
			var tr = Q("#notification_list >tr:checked");
			// Modify works on the single checked row and needs its record id, so it stops with an
			// alert when no row is checked.
			if (tr == null) {
				Alert("请选择您要修改的消息", false, "云仓WMS");
				return;
			}
			var RecId = tr.RecId();
			para["rec_id"] = RecId;
			if (DoModal<NotificationEditWindow, Dictionary<string, object>>(null, para) == 1) {
				// After a successful edit, the checked row is rebound from aux_notification_get
				// with its record id, so it shows the saved values before the whole list is
				// refreshed.
				tr.Bind("aux_notification_get", new object[]{ RecId}).SetAttr("rec_id",RecId);
				Q("#notification_list")
					.Xcall("refresh");
			}
		}

		[Click("#btn_delete"), Command("#mnu_note_delete")]
		void OnClickDelete() {
			var Ids = Q("#notification_list").SelectedRowsId(false);
			if (Ids.Count == 0) {
				Alert("请选择要删除的消息!", false, "云仓WMS");
				return;
			}
			if (!Confirm("确定要删除所选择的消息吗？", "云仓WMS")) {
				return;
			}
			var IdsArray = DB.ImportArray(Ids);
			DB.Exec("aux_notification_delete", new object[] { IdsArray });
			Q("#notification_list")
				.Xcall("refresh");
		}
	}
}
