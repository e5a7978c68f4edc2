/*
 * Edits one package-fee policy for an owner and warehouse: its header fields and a table of goods
 * specs, each with a price. Row state is tracked by attributes. rec_id 0 marks a row not yet
 * saved, "changed" marks rows to send on save, and "deleted" marks saved rows to remove. Unsaved
 * rows that are removed are destroyed outright. Saving hands the changed rows to the
 * "sys_import_tmp" call and then runs the policy edit with the header fields, in that order.
 */
using RaldeRix.Model;
using Htmlayout;
using System;
using System.Collections.Generic;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "setting/strategy/owner_fee/owner_package_detail.html", Title = "编辑包装费用策略", Width = 850, Height = 650)]
    class PackageOwnerPolicyDetailWindow : BaseWindow<long>
    {
        /// <summary>
        /// Owner and warehouse last accepted, kept so that a declined change can put the select
        /// back.
        /// </summary>
        int ownerId;
        int warehouseId;
        protected override void OnLoad() 
        {
            // A policy id of 0 or less opens an empty form for a new policy.
            if (this.args > 0)
            {
                this.initDetail(this.args);
            }
            // These are read after binding, so an existing policy's own owner and warehouse become
            // the baseline for later change checks.
            this.ownerId = this.Q("#owner_id").IntegerValue;
            warehouseId = this.Q("#warehouse_id").IntegerValue;
        }

        private void initDetail(long policyId)
        {
            Q("#policy_info").DbBind("owner_package_policy_get", new object[] {policyId});
            Q("#goods_list").DbBind("package_policy_detail_get_by_policy_id", new object[] {policyId});
        }

        [Htmlayout.Click("#btn_add")]
        private void OnPackageAdd()
        {
            int ownerId = this.Q("#owner_id").IntegerValue;
            int warehouseId = this.Q("#warehouse_id").IntegerValue;
            // The selector receives owner, warehouse and two flags. On success it writes the
            // chosen spec ids back into this same dictionary under "specids", which is read below.
            var dictionary =
                new Dictionary<string, object>
                {
                    {"owner_id", ownerId},
                    {"warehouse_id", warehouseId},
                    {"package", 1},
                    {"number_hidden", 1}
                };

            if (DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, dictionary) != 1) return;

            var detailElement = Q("#goods_list");
            var tempBaseElement = Q("#goods_list_temp >tr");

            Element selectedElement = null;
            List<object> specIds = (List<object>)dictionary["specids"];
            int specId = 0;
            for (int j = 0; j < specIds.Count; j++)
            {
                specId = (int)specIds[j];
                var element = Q(string.Format("#goods_list > tr[data-spec_id={0}]", specId));
                // A spec already in the table is revived rather than duplicated. A new one is
                // cloned from the hidden template row, bound to the spec's data, given rec_id 0
                // and price 0, and marked changed.
                if (element == null)
                {
                    var curtemp = RaldeRix.Model.DB.Row("goods_spec_get_by_spec_id", new object[] {specId});
                    if (curtemp == null)
                    {
                        Alert("货品不存在");
                        // Returning here keeps the rows already added in this loop but skips
                        // focusing any of them.
                        return;
                    }
                    var newRow = tempBaseElement.Clone();
                    newRow.AppendTo(detailElement)
                          .Bind(curtemp, string.Empty, "goods_spec_get_by_spec_id")
                          .SetAttr("rec_id", 0)
                          .SetAttr("changed", "1")
                          .Field("price").SetValue(0);

                    selectedElement = newRow;
                }
                else
                {
                    element.RemoveAttr("deleted");
                    element.SetAttr("changed", 1);
                    selectedElement = element;
                }
            }
            //点击成功的行为选择
            if (selectedElement != null)
            {
                // Only the last processed spec ends up checked and scrolled into view; for specs
                // 11, 12 and 13 that is the row for 13.
                detailElement.Xcall("unselect_all");
                selectedElement.SetState(ElementState.STATE_CHECKED)
                    .ScrollToView();
            }
        }

        [Htmlayout.EditValueChanged("[field='price']")]
        private void OnEditValueChange(Element e)
        {
            var element = e.SelectParent("tr");

            // An invalid price cell is reset to 0 with an alert. The "0" check stops a cell that
            // already holds 0 from being reset and alerted again.
            if (element.Q("td[field='price'][invalid]") != null && !element.Field("price").StringValue.Equals("0"))
            {
                element.Field("price").SetValue(0);
                Alert("价格不合法，请重新输入！");
                return;
            }
        }

        [Htmlayout.SelectChanged("#owner_id")]
        private void OwnerChanged(Element e)
        {
            // The user is asked only when live rows exist. If they decline, the select is put back
            // to the remembered owner.
            if (this.Q("#goods_list >tr:not([deleted]):not(.header)") != null &&
                !this.Confirm("更改货主之后, 会清空货品, 是否继续?"))
            {
                Q("#owner_id").SetValue(this.ownerId);
                return;
            }
            // Saved rows are kept but marked deleted and changed, so save removes them on the
            // server. Unsaved rows (rec_id 0) are simply destroyed.
            this.ForEach(element =>
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", "").SetAttr("changed", 1);
                }
            }, "#goods_list > tr:not(.header)");
            S("#goods_list > tr[rec_id=0]").Destroy();

            this.ownerId = this.Q("#owner_id").IntegerValue;
        }

        [Htmlayout.SelectChanged("#warehouse_id")]
        private void warehouseChanged(Element e)
        {
            if (this.Q("#goods_list >tr:not([deleted]):not(.header)") != null &&
                !this.Confirm("更改仓库之后, 会清空数据, 是否继续?"))
            {
                Q("#warehouse_id").SetValue(this.warehouseId);
                return;
            }
            // Same clearing as an owner change, applied when the warehouse changes.
            this.ForEach(element =>
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", "").SetAttr("changed", 1);
                }
            }, "#goods_list > tr:not(.header)");
            S("#goods_list > tr[rec_id=0]").Destroy();

            this.warehouseId = this.Q("#warehouse_id").IntegerValue;
        }

        [Htmlayout.Click("#btn_delete")]
        [Htmlayout.DblClickTR("#goods_list")]
        private void OnPackageDelete()
        {
            var detailElement = Q("#goods_list");
            var element = detailElement.Q("tr:checked");

            if (element == null)
            {
                Alert("请选择要删除的包装");
                return;
            }
            if (!Confirm("确定删除包装？")) return;
            // Of the checked rows, saved ones are marked deleted and unchecked, and they keep a
            // changed attribute so save still sends them. Unsaved ones get a temporary bDeleted
            // mark and are destroyed together afterwards.
            detailElement.ForEach(child =>
            {
                if (child.RecId() > 0)
                {
                    child.SetAttr("deleted", "")
                        .SetAttr("changed", "")
                        .SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    child.SetAttr("bDeleted", 1);
                }
            }, "tr:not(.header):checked");

            S("#goods_list tr[bDeleted]").Destroy();
        }

        [Htmlayout.Click("#btn_save")]
        private void OnSave()
        {
            if (!this.Validate())
            {
                return;
            }
            var policyParams = Q("#policy_info").Inputs("[field]:not([not_update]):not([not_insert])");
            // args is the policy id, 0 or less for a new policy.
            policyParams.Add("policy_id", args);
            var detailParams = new List<object>();
            Q("#goods_list").ForEach(element =>
            {
                var dictionary = element.Inputs("[field]:not([not_update]):not([not_insert])");
                // Rows with an empty price are left out of the detail list entirely.
                if (dictionary["price"].ToString() == String.Empty)
                    return false;

                long recId = element.RecId();
                if (element.AttrExists("deleted"))
                {
                    dictionary["deleted"] = 1;
                }
                dictionary["spec_id"] = element.GetData("spec_id", 0);

                // Each detail entry pairs the row's rec_id (0 for new rows) with its fields as a
                // query string. Rows marked for removal also carry deleted=1.
                detailParams.Add(new object[] {recId, Htmlayout.Window.ToQueryParam(dictionary)});
                return false;
            }, "tr[changed]:not(.header)");
            try
            {
                // The details must be imported before the edit call, which receives only the
                // header parameters.
                DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(detailParams) });
                DB.Exec("owner_package_policy_edit", new object[] { ToQueryParam(policyParams) });
            }
            catch (DbException err)
            {
                // This unique-key violation means a policy for the same warehouse and owner
                // already exists.
                ShowException(err, new Dictionary<string, string> { { "UNI_cfg_owner_package_policy", "已存在相同仓库、货主的策略" } });
                return;
            }
            Alert("保存成功！");

            EndDialog(1);
        }
    }
}
