/*
 * Edits one trade split consistency policy, made of the header fields in #policy_info and a goods
 * list with one row per spec carrying a quantity and an order sequence. A positive args loads an
 * existing policy and its rows, and any other value starts a new one. Rows carry rec_id, which is
 * 0 for rows not yet stored, plus changed and deleted attributes. Removing a stored row only marks
 * it deleted, while unsaved rows are destroyed. Save validates the form, sends the row list and
 * then the policy to the database, and maps unique-key errors to messages.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/strategy/trade_split/trade_split_consist_edit.html", Title = "编辑策略", Width = 850, Height = 650, Style = Style.WS_BORDER | Style.WS_CAPTION | Style.WS_THICKFRAME)]
    class TradeSplitConsistPolicyEditWindow : BaseWindow<int>
    {
        /// <summary>
        /// These two fields hold the last accepted owner and warehouse, so a cancelled change can
        /// put the dropdown back.
        /// </summary>
        private int ownerId;
        private int warehouseId;

        protected override void OnLoad()
        {
            // args is the policy id. Only an existing policy gets its header and rows bound and
            // #disable shown.
            if (args > 0)
            {
                this.initDetail(args);
            }

            // These are read after binding, so for an existing policy they hold its stored owner
            // and warehouse.
            ownerId = Q("#owner_list").IntegerValue;
            warehouseId = Q("#warehouse_list").IntegerValue;
        }

        private void initDetail(long policyId)
        {
            Q("#disable").SetStyleAttr("display", "block", true);
            Q("#policy_info").DbBind("trade_split_consist_get", new object[] { policyId });
            Q("#goods_list").DbBind("trade_split_consist_detail_get", new object[] { policyId });
        }

        [Click("#btn_add")]
        private void OnPackageAdd()
        {
            int owner_id = Q("#owner_list").IntegerValue;
            int warehouse_id = Q("#warehouse_list").IntegerValue;
            var param = new Dictionary<string, object>()
            {
                {"owner_id",owner_id},
                {"warehouse_id",warehouse_id}
            };
            // The selection window fills param with the parallel lists "specids" and "nums". Any
            // result other than 1 leaves the list untouched.
            if (DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, param) != 1)
            {
                return;
            }
            Element ul = Q("#goods_list");
            Element temp_tr = Q("#goods_list_temp >tr");
            Element tr0 = null;
            List<object> specIds = (List<object>)param["specids"];
            List<object> nums = (List<object>)param["nums"];
            int specId = 0;
            // A spec that already has a row, even one marked deleted, is revived and gets the new
            // quantity added. For example, num 3 plus a selected 2 gives 5. Otherwise a new row is
            // cloned from the template with rec_id 0 and trade_seq 1.
            for (int i = 0; i < specIds.Count; i++)
            {
                specId = (int)specIds[i];
                Element tr = Q(string.Format("#goods_list > tr[data-spec_id={0}]", specId));
                if (tr == null)
                {
                    Row row = DB.Row("goods_spec_get_by_spec_id", new object[] { specId });

                    if (row == null)
                    {
                        Alert("货品不存在");
                        return;
                    }
                    row["trade_seq"] = 1;
                    Element ele = temp_tr.Clone();
                    ele.AppendTo(ul, true).Bind(row, string.Empty, "goods_spec_get_by_spec_id").SetAttr("rec_id", 0, true).SetAttr("changed", "1", true)
                        .Field("num").SetValue(nums[i].ToDecimal(), true);
                    tr0 = ele;
                }
                else
                {
                    tr.RemoveAttr("deleted", true);
                    tr.SetAttr("changed", 1, true);
                    tr.Field("num").SetValue((tr.Field("num").DecimalValue + nums[i].ToDecimal()).ToString(), true);
                    tr0 = tr;
                }
            }
            OnUpdateTotal();
            // tr0 is the last row added or updated. It becomes the only checked row and is
            // scrolled into view.
            if (tr0 != null)
            {
                ul.Xcall("unselect_all");
                tr0.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
            }
        }

        [Click("#btn_copy")]
        [Command("#mnu_copy")]
        private void OnCommadCopy()
        {
            Element checkedTr = Q("#goods_list > tr:checked");
            if (checkedTr == null)
            {
                Alert("请选择货品");
                return;
            }
            // Each checked row is duplicated directly below itself. The copy keeps its spec and
            // num but gets rec_id 0 and changed, so save treats it as a new row.
            ForEach(element =>
            {
                Element ele = element.Clone();
                Q("#goods_list").Insert(ele, element.Index + 1, true);
                ele.SetAttr("rec_id", 0, true).SetAttr("changed", 1, true);
            }, "#goods_list > tr:checked");
            OnUpdateTotal();
        }

        /// <summary>
        /// Counts distinct spec_id values and sums num over rows that are neither headers nor
        /// deleted, skipping empty num fields. For example, spec 5 with num 2 and 3 plus spec 7
        /// with an empty num gives 2 kinds and a total of 5.
        /// </summary>
        private void OnUpdateTotal()
        {
            List<int> specIds = new List<int>();
            decimal goodsCount = 0;
            ForEach(element =>
            {
                var id = element.GetData("spec_id", 0);
                if (!specIds.Contains(id))
                {
                    specIds.Add(id);
                }
                if (!string.IsNullOrEmpty(element.Field("num").StringValue))
                {
                    goodsCount += element.Field("num").DecimalValue;
                }
            }, "#goods_list > tr:not(.header):not([deleted])");
            Q("#goods_type_count").SetValue(specIds.Count, true);
            Q("#goods_count").SetValue(goodsCount.ToString(), true);
        }

        [EditValueChanged("[field='num']")]
        private void OnEditValueChange(Element e)
        {
            Element parent = e.SelectParent("tr", 0);
            // An invalid num cell is cleared with a warning, except when its text is exactly "0",
            // which is kept and counted.
            if (parent.Q("td[field='num'][invalid]") != null)
            {
                if (!parent.Field("num").StringValue.Equals("0"))
                {
                    parent.Field("num").SetValue(string.Empty, true);
                    Alert("数量不合法，请重新输入！");
                    return;
                }
            }
            OnUpdateTotal();
        }

        /// <summary>
        /// 当选择仓库后，清空货品列表
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#warehouse_list")]
        private void WarehouseChanged(Element e)
        {
            // Confirmation is asked only when a live row exists. On cancel the dropdown is reset
            // to warehouseId and nothing is cleared.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null)
            {
                if (!Confirm("更改仓库之后, 会清空货品, 是否继续?"))
                {
                    Q("#warehouse_list").SetValue(warehouseId, true);
                    return;
                }
            }
            // Stored rows are marked deleted and changed so that save can remove them. Unsaved
            // rows (rec_id 0) are destroyed outright.
            ForEach(element =>
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty, true).SetAttr("changed", 1, true);
                }
            }, "#goods_list > tr:not(.header)");
            S("#goods_list > tr[rec_id=0]").Destroy();

            // The new value is recorded only after clearing, so a later cancel reverts to it.
            warehouseId = Q("#warehouse_list").IntegerValue;
            OnUpdateTotal();
        }

        /// <summary>
        /// 当选择货主后，清空货品列表
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#owner_list")]
        private void OwnerChanged(Element e)
        {
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null)
            {
                if (!Confirm("更改货主之后, 会清空货品, 是否继续?"))
                {
                    Q("#owner_list").SetValue(ownerId, true);
                    return;
                }
            }
            // Uses the same clearing rule as the warehouse change: stored rows are marked deleted
            // and unsaved rows are destroyed.
            ForEach(element =>
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty, true).SetAttr("changed", 1, true);
                }
            }, "#goods_list > tr:not(.header)");
            S("#goods_list > tr[rec_id=0]").Destroy();

            ownerId = Q("#owner_list").IntegerValue;
            OnUpdateTotal();
        }

        #region 列表删除操作

        [Click("#btn_delete")]
        [DblClickTR("#goods_list")]
        private void OnGoodsDelete()
        {
            Element goodsList = Q("#goods_list");
            Element checkedTr = goodsList.Q("tr:checked");
            if (checkedTr == null)
            {
                Alert("请选择要删除的货品");
                return;
            }
            if (!Confirm("确定删除货品？"))
            {
                return;
            }
            // Stored checked rows are marked deleted and unchecked. Unsaved ones are flagged
            // bDeleted and destroyed after the loop, so the list is not changed while it is being
            // iterated.
            goodsList.ForEach(element =>
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty, true)
                        .SetAttr("changed", string.Empty, true).SetState(0, ElementState.STATE_CHECKED, true);
                }
                else
                {
                    element.SetAttr("bDeleted", 1, true);
                }
            }, "tr:not(.header):checked");
            S("#goods_list tr[bDeleted]").Destroy();
            OnUpdateTotal();
        }
        #endregion

        [Click("#btn_save")]
        private void OnSave()
        {
            if (!Validate()) //基础表单核查
            {
                return;
            }
            Dictionary<string, object> policy = Q("#policy_info").Inputs();
            // policy_id is args, which is 0 or less for a new policy.
            policy.Add("policy_id", this.args);

            List<object> detailParams = new List<object>();
            HashSet<string> allTradeSeq = new HashSet<string>();
            // Every non-header row, including deleted rows and rows with an empty num, adds its
            // trade_seq to allTradeSeq. Only rows with a num go into detailParams.
            Q("#goods_list").ForEach(element =>
            {
                Dictionary<string, object> detail = element.Inputs();
                string key = detail["trade_seq"].ToString();
                allTradeSeq.Add(key);
                if (detail["num"].ToString() == "")
                {
                    return false;
                }
                long recId = element.RecId();
                if (element.AttrExists("deleted"))
                {
                    detail["deleted"] = 1;
                }
                detail["spec_id"] = element.GetData("spec_id", 0);
                // Each entry is a pair made of the rec_id and a query string of the row inputs,
                // extended with spec_id and, for removed rows, deleted=1.
                detailParams.Add(new object[] { recId, Window.ToQueryParam(detail) });
                return false;
            }, "tr:not(.header)");

            // Rejects the save when every row shares one sequence, for example all rows at 1. An
            // empty list gives a count of 0 and passes this check.
            if (allTradeSeq.Count == 1)
            {
                Alert("所有货品订单序号不能相同！");
                return;
            }

            try
            {
                // Detail rows are sent before the policy call, and an exception from either call
                // stops the save.
                DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(detailParams) });
                DB.Exec("trade_split_policy_edit", new object[] { Window.ToQueryParam(policy) });

            }
            catch (DbException ex)
            {
                // Maps unique-key names reported by the database to messages about a duplicate
                // sequence per spec, a duplicate owner, warehouse and goods combination, or a
                // duplicate name.
                ShowException(ex, new Dictionary<string, string>
                {
                    {"UNI_cfg_trade_split_policy_detail_spec", "相同货品的订单序号不能相同"},
                    {"UNI_cfg_trade_split_policy_aggregate", "已存在相同货主、相同仓库、相同货品组合的策略"},
                    {"UNI_cfg_trade_split_policy_name", "已存在相同名称的策略"}
                }
                );
                return;
            }
            Alert("保存成功！");
            // A result of 1 tells the caller that the save succeeded.
            EndDialog(1);
        }


    }
}
