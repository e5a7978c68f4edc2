/*
 * Shows the related owners passed in args["old"] as editable rows and, on save, collects them into
 * args["new"]. Rows are cloned from a hidden template, and their checkboxes are set from the 是/否
 * strings. On save, the checkbox states are turned back into those strings, and two rules are
 * checked across all rows before the dialog closes with result 1.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Htmlayout.Window(View = "setting/basic/goods_owner/relationship_owner_edit.html",
                    Title = "修改关联货主",
                    Width = 900, Height = 600)]
    internal class OwnerRelationshipEditWindow : BaseWindow<Dictionary<String, List<Dictionary<String, Object>>>>
    {
        /// <summary>
        /// List supplied by the caller. Each dictionary must hold is_update_goods, is_bind_goods
        /// and is_disabled, because LoadInterface calls ToString on them.
        /// </summary>
        private List<Dictionary<String, Object>> incomeParamsList;

        public OwnerRelationshipEditWindow()
        {
        }

        protected override void OnLoad()
        {
            incomeParamsList = args["old"];
            LoadInterface();
        }

        private void LoadInterface()
        {
            // A null or empty list leaves the table without rows.
            if (ListUtils.IsNullOrEmpty(incomeParamsList))
            {
                return;
            }

            foreach (var spe in incomeParamsList)
            {
                // Each row is a fresh clone of the template row; it is appended to the table,
                // bound, and marked with changed=1.
                var item = Q("#owner_list_temp > tr").Clone();
                item.AppendTo(Q("#owner_list"));
                item.Bind(spe).SetAttr("changed", 1);
                // A value of 否 removes the checked state from that box; any other value leaves the
                // template's state as it is.
                if ("否".Equals(spe["is_update_goods"].ToString()))
                {
                    item.Q("[field='is_update_goods']").SetState(0, Htmlayout.ElementState.STATE_CHECKED);
                }
                if ("否".Equals(spe["is_bind_goods"].ToString()))
                {
                    item.Q("[field='is_bind_goods']").SetState(0, Htmlayout.ElementState.STATE_CHECKED);
                }
                if ("否".Equals(spe["is_disabled"].ToString()))
                {
                    item.Q("[field='is_disabled']").SetState(0, Htmlayout.ElementState.STATE_CHECKED);
                }
            }
        }

        [Htmlayout.Click("#btn_save")]
        private void OnSave()
        {
            var ownerList = new List<Dictionary<String, Object>>();
            int isUpdateGoodsOpenCount = 0;
            bool isShowView = false;
            // Only data rows are read, because the selector passed last skips the header and any
            // row marked deleted.
            Q("#owner_list").ForEach(element =>
            {
                var d = new Dictionary<String, Object>();
                d["owner_no"] = element.Field("owner_no").GetValue();
                d["short_name"] = element.Field("short_name").GetValue();
                d["full_name"] = element.Field("full_name").GetValue();
                d["address"] = element.Field("address").GetValue();
                d["remark"] = element.Field("remark").GetValue();
                d["is_update_goods"] = element.Field("is_update_goods").BoolValue ? "是" : "否";
                d["is_bind_goods"] = element.Field("is_bind_goods").BoolValue ? "是" : "否";
                d["is_disabled"] = element.Field("is_disabled").BoolValue ? "是" : "否";
                ownerList.Add(d);
                if (d["is_update_goods"].ToString() == "是")
                {
                    isUpdateGoodsOpenCount++;
                }
                // Example: row A (update 是, bind 是) and row B (update 是, bind 否) give a count of 2
                // and set isShowView to true. The count check runs first, so only its message is
                // shown.
                if (d["is_update_goods"].ToString() == "是" && d["is_bind_goods"].ToString() == "否")
                {
                    isShowView = true;
                }
            }, "tr:not(.header):not([deleted])");
            if (isUpdateGoodsOpenCount > 1)
            {
                Alert("【更新虚拟货主货品】只允许有一个货主开启，请检查后重新点击保存。", false, "旺店通WMS");
                return;
            }
            else if (isShowView)
            {
                Alert("开启【更新虚拟货主货品】后，必须也开启【绑定货主对照表】。", false, "旺店通WMS");
                return;
            }
            // The result reaches the caller through the shared args dictionary, and it is set only
            // when both checks pass.
            args["new"] = ownerList;
            EndDialog(1);
        }
    }
}
