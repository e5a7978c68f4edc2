/*
 * Manages position groups as master and detail lists: the upper list shows groups, and clicking a
 * row loads that group's positions into the lower list. Add and change open GroupSettingWindow
 * with an args dictionary (empty for a new group, group_id to change one). Editing positions opens
 * GroupAddPositionWindow with the group's id, name and number. Each dialog refreshes only the list
 * it affects on IDOK.
 */
using System;
using Htmlayout;
using RaldeRix.Model;
using Util = CommonUtil;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/position/group_position_mgr.html", Title = "货位分组", Style = Style.WS_OVERLAPPED, Width = 800, Height = 450)]
    internal class GroupPositionMgrWindow : BaseWindow<object>
    {
        public GroupPositionMgrWindow()
        {
        }

        protected override void OnLoad()
        {
            // Each list is attached to the same procedure it is later page-bound with.
            Q("#group_position_list").Xcall("attach", "cfg_warehouse_group_query");
            Q("#position_list").Xcall("attach", "cfg_warehouse_group_detail_get_by_groupid");

            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#group_position_list").DbPageBind("cfg_warehouse_group_query", qp);
        }


        /// <summary>
        /// Runs on a single row click, despite its name, and reloads the lower list for that row.
        /// </summary>
        [ClickTR("#group_position_list")]
        private void OnDblClickList()
        {
            Element element = Q("#group_position_list").SelectedRow();
            if (element == null) return;
            // The group row's RecId is passed as the group id to the detail query.
            Q("#position_list").DbPageBind("cfg_warehouse_group_detail_get_by_groupid", element.RecId());
        }

        [Click("#btn_add_group")]
        private void OnClickAddGroup()
        {
            var args = new Dictionary<string, object>();
            if (this.DoModal<GroupSettingWindow, Dictionary<string, object>>(null, args, null) == IDOK)
            {
                Q("#group_position_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg_group")]
        [Command("#mnu_chg_group")]
        [DblClickTR("#group_position_list")]
        private void OnClickChangeGroup()
        {
            Element row = Q("#group_position_list").SelectedRow();
            if (row == null)
            {
                Alert("请选择分组");
                return;
            }
            // Passing group_id makes GroupSettingWindow load the group and update it instead of
            // inserting.
            var args = new Dictionary<string, object> { { "group_id", row.RecId() } };
            if (this.DoModal<GroupSettingWindow, Dictionary<string, object>>(null, args, null) == IDOK)
            {
                Q("#group_position_list").Xcall("refresh");
            }
        }

        [Click("#btn_del_group")]
        [Command("#mnu_del_group")]
        void OnClickDelGroup()
        {
            Element row = Q("#group_position_list").SelectedRow();
            if (row == null)
            {
                Alert("请选择分组");
                return;
            }

            if (!Confirm("确定删除分组吗？"))
            {
                return;
            }

            // The group list is refreshed only when the delete succeeds. Any failure is shown and
            // the list is left as it was.
            try
            {
                DB.Exec("cfg_warehouse_group_delete", row.RecId());
                Q("#group_position_list").Xcall("refresh");
            }
            catch (Exception ex)
            {
                ShowException(ex);
            }
        }

        /// <summary>
        /// This button and #btn_edt_group both end in OnClickEditGroup.
        /// </summary>
        [Click("#btn_edit_group")]
        [Command("#mnu_edit_group_position")]
        void OnClickEditGroupPosition()
        {
            OnClickEditGroup();
        }

        [Click("#btn_edt_group")]
        void OnClickEditGroup()
        {
            Element row = Q("#group_position_list").SelectedRow();
            if (row == null)
            {
                Alert("请选择分组");
                return;
            }

            long groupId = row.RecId();
            var groupName = row.Field("name").GetValue();
            var groupNo = row.Field("group_no").GetValue();
            // The name and number come from the selected row's cells, not from a fresh query.
            var args = new Dictionary<string, object> { { "group_id", groupId }, { "group_name", groupName }, { "group_no", groupNo } };
            if (this.DoModal<GroupAddPositionWindow, Dictionary<string, object>>(null, args, null) == IDOK)
            {
                // Only the position list is refreshed, and it still shows whichever group was last
                // clicked.
                Q("#position_list").Xcall("refresh");
            }
        }
    }
}
