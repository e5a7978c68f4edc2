/*
 * Dialog shared by creating and editing an owner logistics ticket. OnLoad fills the form from the
 * optional args keys that OwnerLogisticsTicketsWindow sends for an edit. Save updates or inserts
 * depending on whether args is empty. Ticking the unlimited option disables the available count
 * field, and unticking it enables the field again.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/owner_logistics/owner_logistics_new.html", Title = "新建货主物流单", Width = 300, Height = 300)]
    class OwnerLogisticsTicketsNewWindow : BaseWindow<Dictionary<string, object>>
    {

        protected override void OnLoad()
        {
            // The ownerId key marks edit mode: the owner, the unlimited flag and the available
            // count are locked, so an edit cannot change them here.
            if (args.ContainsKey("ownerId"))
            {
                Q("#owner_id").SetState(ElementState.STATE_DISABLED);
                Q("#is_unlimited").SetState(ElementState.STATE_DISABLED);
                Q("#available_num").SetState(ElementState.STATE_DISABLED);
                SetTitle("修改货主物流单");
            }
            // An owner id of 0 is not written into the owner field.
            if (args.ContainsKey("ownerId")&&args["ownerId"].ToInteger() != 0)
            {
                Q("#owner_id").SetValue(args["ownerId"]);
            }
            // An empty ticket name leaves the field as the view has it.
            if (args.ContainsKey("ticketName")&&!String.Empty.Equals(args["ticketName"].ToString()))
            {
                Q("#ticket_name").SetValue(args["ticketName"]);
            }
            if (args.ContainsKey("availableNum"))
            {
                Q("#available_num").SetValue(args["availableNum"]);
            }
            if (args.ContainsKey("isDisabled"))
            {
                Q("#is_disabled").SetValue(args["isDisabled"]);
            }
            if (args.ContainsKey("isUnLimited"))
            {
                Q("#is_unlimited").SetValue(args["isUnLimited"]);
            }
            if (args.ContainsKey("isRecycle"))
            {
                Q("#is_recycle").SetValue(args["isRecycle"]);
            }

        }

        protected override void OnUnload()
        {

        }

        [Click("#is_unlimited")]
        void OnStateChanged()
        {

            // A value of 1 means unlimited, so the count field is disabled. The two-argument
            // SetState call in the else branch removes the disabled state.
            if (Q("#is_unlimited").IntegerValue == 1)
            {
                Q("#available_num").SetState(Htmlayout.ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#available_num").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }
            int availableNum = Q("#available_num").IntegerValue;
            try
            {   //保存数据，修改与新建不一样
                // The New button passes an empty dictionary and Modify always passes ticketId, so
                // a non-empty args means update.
                if (args.Count != 0)
                {//修改
                    Q("#owner_logistics_detail").DbUpdate("owner_logistics_ticket_update", new Dictionary<string, object>() { { "ticket_id", args["ticketId"] } });
                }
                else
                {//新建
                    Q("#owner_logistics_detail").DbInsert("owner_logistics_ticket_insert", new Dictionary<string, object>() { { "available_num", availableNum } });
                }
            }
            catch (DbException ex)
            {
                // A clash on UK_owner_logistics_tickets is reported as a name that already exists,
                // and focus moves to the name field. The method returns without EndDialog, so the
                // dialog stays open for another try.
                ShowException(ex, new Dictionary<string, string>() { { "UK_owner_logistics_tickets", "名字已经存在!" } });
                Q("#ticket_name").SetState(ElementState.STATE_FOCUS);
                return;
            }

            Alert("保存成功！");
            EndDialog(1);
        }
    }
}
