/*
 * Adds or edits one position group. A nonzero group_id in args loads the group, locks its group_no
 * and makes save update it. Otherwise save inserts a new group.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using Util = CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/position/group_position_detail_mgr.html", Title = "分组设置", Style = Style.WS_OVERLAPPED, Width = 400, Height = 250)]
    internal class GroupSettingWindow : BaseWindow<Dictionary<string, object>>
    {
        public GroupSettingWindow()
        {
        }

        protected override void OnLoad()
        {
            // args must not be null. Callers pass an empty dictionary for a new group.
            if (args.ContainsKey("group_id") && args["group_id"].ToInteger() != 0)
            {
                Q("#group_detail").Bind("cfg_warehouse_group_get", args["group_id"].ToInteger());
                // The group number cannot be changed once the group exists.
                Q("[field='group_no']").SetState(ElementState.STATE_DISABLED);
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (!Validate(null, true))
            {
                return;
            }

            Dictionary<string, object> argument = args;

            try
            {
                if (argument.ContainsKey("group_id") && argument["group_id"].ToInteger() != 0)
                {
                    Q("#group_detail").DbUpdate("cfg_warehouse_group_update", argument["group_id"].ToInteger());
                }
                else
                {
                    Q("#group_detail").DbInsert("cfg_warehouse_group_insert");
                }
            }
            catch (Exception ex)
            {
                // Each unique key maps to its own message, and focus returns to group_no for
                // either one.
                ShowException(ex, new Dictionary<string, string> { { "UK_cfg_warehous_group_no", "已经存相同分组编码!" }, { "UK_cfg_warehous_group_name", "已经存相同组名" } });
                Q("[field='group_no']").SetState(ElementState.STATE_FOCUS);
                return;
            }
            Alert("保存成功！");
            EndDialog(IDOK);
        }
    }
}
