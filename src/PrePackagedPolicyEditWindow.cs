/*
 * Dialog that edits a pre-packaged policy header and its list of specific positions. The int
 * argument is the policy id, and 0 or less means a new policy. Position rows are added from the
 * position selector and marked changed when their priority changes. Deleted rows are either
 * flagged or removed outright. Saving stages the deleted and changed rows as one JSON array
 * through sys_import_tmp, then calls the update or insert procedure with the header's query
 * string, all inside one try block.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(
        Title = "编辑预打包策略",
        View = "setting/strategy/prepackaged/pre_packaged_policy_edit.html",
        Style = Style.WS_POPUPWINDOW | Style.WS_DLGFRAME,
        Width = 700, Height = 600)]
    class PrePackagedPolicyEditWindow : BaseWindow<int>
    {
        private Element positionList;

        protected override void OnLoad()
        {
            // Cached for the delete and save handlers, which walk its rows.
            this.positionList = Q("#position_list");
            // Only an existing policy loads its header and positions. A new one starts empty.
            if (args > 0)
            {
                Q("#pre_packaged_policy_detail").Bind("cfg_pre_packaged_policy_get", args);
                Q("#position_list").DbBind("cfg_pre_packaged_policy_specific_mode_get", args);
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_add_position")]
        void OnClickBtnAddPosition()
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            // The selector gets is_pop 2 and the current warehouse. On a result of 1, the chosen
            // position_id is read back from this same dictionary.
            param["is_pop"] = 2;
            param["warehouseId"] = Q("[field='warehouse_id']").IntegerValue;
            if (DoModal<PositionSelectWindow, Dictionary<string, object>>(null, param) == 1)
            {
                Row data;
                data = DB.Row("cfg_warehouse_position_get_by_position_id", param["position_id"]);
                // Codes are turned into display names before binding. For example, warehouse_id
                // becomes the warehouse name, while the row's rec_id is kept as position_id data.
                data["position_type"] = Session.Transform("flag_name.flag_name", data["position_type"].ToInteger());
                data["zone_type"] = Session.Transform("zone_type", data["zone_type"].ToInteger());
                data["is_pop"] = Session.Transform("pick_zone_type", data["is_pop"].ToInteger());
                data["warehouse_id"] = Session.Transform("warehouse_name", data["warehouse_id"].ToInteger());
                // A template row is cloned, appended and marked changed, so that save includes it.
                Element clone = Q("#position_list_temp > tr").Clone();
                clone.AppendTo(Q("#position_list"));
                clone.Bind(data).SetData("position_id", data["rec_id"]).SetAttr("changed", 1);
            }
        }

        [Click("#btn_del_position")]
        void OnClickDeletePosition()
        {
            Element el = Q("#position_list > tr:checked");
            if (el == null)
            {
                Alert("请选择要删除的货位！", false, "星河仓储");
                return;
            }
            if (!Confirm("确定要删除选中的指定货位吗？", "星河仓储"))
            {
                return;
            }
            // Checked rows with RecId above 0 are flagged deleted and unchecked, so that save
            // sends them for deletion. Unsaved rows get bDeleted and are destroyed right after.
            this.positionList.ForEach(element =>
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    element.SetAttr("bDeleted", 1);
                }
            }, "tr:not(.header):checked");
            this.Destroy(S("#position_list tr[bDeleted]"));
        }

        [SelectChanged("[field='priority']")]
        void OnSelectChangedPriority(Element e)
        {
            // A priority edit marks its row changed, so that save sends it again.
            var tr = e.SelectParent("tr");
            tr.SetAttr("changed", "1");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }
            // An empty weight or score becomes 0 before the invalid checks run.
            if (string.IsNullOrEmpty(Q("[field='weight']").StringValue))
            {
                Q("[field='weight']").SetValue(0);
            }
            if (string.IsNullOrEmpty(Q("[field='score']").StringValue))
            {
                Q("[field='score']").SetValue(0);
            }
            if (Q("edit[field='weight'][invalid]") != null)
            {
                Alert("重量数字不合法", false, "星河仓储");
                return;
            }
            if (Q("edit[field='score'][invalid]") != null)
            {
                Alert("积分数字不合法", false, "星河仓储");
                return;
            }
            Element e = Q("#pre_packaged_policy_detail");
            // Header fields marked not_update or not_insert are left out of the query string.
            string rp = Window.ToQueryParam(e.Inputs("[field]:not([not_update]):not([not_insert])"));
            List<object> detailParams = new List<object>();
            // Each deleted row becomes [rec_id, empty, 1]. A row whose rec_id is 0 is skipped.
            positionList.ForEach(element =>
            {
                long rec_id = element.RecId();
                if (rec_id == 0)
                {
                    return;
                }
                detailParams.Add(new object[] { rec_id, string.Empty, 1 });
            }, "tr[deleted]");
            // Changed rows that are not deleted become [rec_id, row query string, 0]. The string
            // carries the position_id data set when the row was added, and fields marked not_used
            // are left out.
            positionList.ForEach(element =>
            {
                var param = element.Inputs("[field]:not([not_used])");
                param["position_id"] = element.GetData("position_id", 0);
                long rec_id = element.RecId();
                detailParams.Add(new object[] { rec_id, Window.ToQueryParam(param), 0 });

            }, "tr[changed]:not([deleted])");
            try
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                // A nonzero code from either procedure shows its message and keeps the dialog
                // open.
                if (args > 0)
                {
                    var row = DB.Row("cfg_pre_packaged_policy_update", args, rp);
                    if (row["code"].ToInteger() != 0)
                    {
                        Alert("修改预打包策略失败:" + row["message"], false, "星河仓储");
                        return;
                    }
                }
                else
                {
                    var row = DB.Row("cfg_pre_packaged_policy_insert", rp);
                    if (row["code"].ToInteger() != 0)
                    {
                        Alert("创建预打包策略失败:" + row["message"], false, "星河仓储");
                        return;
                    }
                }
            }
            catch (DbException ex)
            {
                ShowException(ex, new Dictionary<string, string>() {
                    { "UK_cfg_pre_packaged_policy_policy_name_and_owner_and_warehouse", "同货主同仓库下预打包策略名称不能一样" },
                });
                return;
            }
            this.Alert("保存成功", false, "星河仓储");
            this.EndDialog(1);
        }
    }
}
