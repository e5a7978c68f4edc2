/*
 * Edits a notification in a dialog whose argument dictionary carries a type and, when editing, a
 * rec_id. Type 0 prepares a new message with the current user as the sender. Any other type loads
 * the stored record into #content. Saving updates the record when the type is 1. Otherwise it
 * builds a query string from the insertable fields, stages the chosen receivers through
 * sys_import_tmp and then inserts, and the dialog ends with 1 on success.
 */
namespace RaldeRix.Control
{
    using CommonUtil;
    using Htmlayout;
    using System.Collections.Generic;
    using RaldeRix.Model;
    using RaldeRix.Service;

    [Window(View="help/notification_edit.html", Title="消息编辑", Width=480, Height=400, Style = Style.WS_THICKFRAME | Style.WS_MINIMIZE | Style.WS_MAXIMIZE | Style.WS_CHILD | Style.WS_CLIPCHILDREN)]
    internal class NotificationEditWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // The sender is shown in both modes but locked, so it can't be edited by hand.
            this.Q("[qp='sender_id']").SetState(ElementState.STATE_DISABLED, 0, true);
            if (this.args["type"].ToInteger() == 0)
            {
                this.SetTitle("新建消息");
                // Only one receiver area is visible: #receive_new for a new message and
                // #receive_modify for an edit.
                this.Q("#receive_modify").SetStyleAttr("display", "none", true);
                this.Q("#receive_new").SetValue(0, true);
                // A new message is sent by the current user, so the sender field is filled with
                // the user's id.
                this.Q("[field=sender]").SetValue(Session.UID(), true);
            }
            else
            {
                this.SetTitle("修改消息");
                this.Q("#receive_new").SetStyleAttr("display", "none", true);
                this.Q("#content").DbBind("aux_notification_get", new object[] { this.args["rec_id"] });
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            try
            {
                // Type 1 means edit; any other value, including 0, falls through to the insert
                // branch.
                if (this.args["type"].ToInteger() == 1)
                {
                    this.Q("#content").DbUpdate("aux_notification_update", new object[] { this.args["rec_id"] });
                }
                else
                {
                    // Fields marked not_update or not_insert are left out of the insert
                    // parameters.
                    string str = Window.ToQueryParam(this.Q("#content").Inputs("[field]:not([not_update]):not([not_insert])"));
                    object obj2 = this.Q("[qp='receiver_id']").GetValue();
                    // Without a receiver the save stops before any database call and the dialog
                    // stays open.
                    if (obj2 == null)
                    {
                        Alert("请选择接收者！", false, "仓储管理系统");
                        return;
                    }
                    // The receivers are staged first because the insert call that follows is
                    // passed only the field string.
                    DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(obj2) });
                    DB.Exec("aux_notification_insert", new object[] { str });
                }
            }
            catch (DbException exception)
            {
                ShowException(exception);
                return;
            }
            Alert("保存成功！", false, "仓储管理系统");
            this.EndDialog(1);
        }
    }
}
