/*
 * Edits one package policy keyed by order composition, where args is the policy id (0 means a new
 * policy). Goods rows in #goods_list carry state in attributes: rec_id 0 marks an unsaved row,
 * changed marks a row to send, and deleted marks a saved row to remove. Every add, edit, delete or
 * owner/warehouse switch recomputes the goods type count and total quantity. Saving stages the
 * changed rows as JSON through sys_import_tmp, then calls the policy edit procedure with the
 * header fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;


namespace RaldeRix.Control
{
    /// <summary>
    /// 包装按订单组成策略编辑类
    /// </summary>
    [Window(View = @"setting/strategy/package/package_rule_by_order_composition_edit.html",Style = Style.WS_DLGFRAME, Title = "编辑策略", Width = 850, Height = 650)]
    class PackageRuleByCompositionEditWindow : BaseWindow<int>
    {
        /// <summary>
        /// These hold the last accepted owner and warehouse, so a cancelled change can put the
        /// select back.
        /// </summary>
        private int ownerId;//货主id
        private int warehouseId;//仓库Id

        /// <summary>
        /// 装载
        /// </summary>
        protected override void OnLoad()
        {
            //如果args大于0说明是修改
            if (args > 0)
            {
                // Read after initDetail, so when editing, the remembered values follow whatever
                // selection the policy binding leaves in the lists.
                initDetail(args);
            }
            ownerId = Q("#owner_list").IntegerValue;
            warehouseId = Q("#warehouse_list").IntegerValue;
        }
        //初始化附表  
        private void initDetail(long policyId)
        {
            //其实可以用args存储, 这里为了代码可读, 用了更加清晰的变量.
            Q("#disable").SetStyleAttr("display","block");//设置失效时间栏可见
            // Binds the policy header fields and its saved goods rows for the given policy id.
            Q("#policy_info").DbBind("package_policy_by_composition_get", new object[] { policyId });
            Q("#goods_list").DbBind("package_rule_detail_get_by_policy_id", new object[] { policyId });
        }

        //更新货品种类和工量
        private void OnUpdateTotal()
        {
            // Counts distinct spec ids and sums quantities over live rows. For example, rows (spec
            // 5, num 2), (spec 5, num 3) and (spec 7, empty) give 2 types and a total of 5.
            List<int> specIds = new List<int>();
            decimal goodsCount = 0;
            ForEach((element) =>
            {
                int id = element.GetData("spec_id", 0);
                if (!specIds.Contains(id))
                {
                    specIds.Add(id);
                }
                // A blank quantity is skipped, so it adds nothing instead of being read as a
                // decimal.
                if (!string.IsNullOrEmpty(element.Field("num").StringValue)) {
                    goodsCount += element.Field("num").DecimalValue;
                }
            }, "#goods_list > tr:not(.header):not([deleted])");
            Q("#goods_type_count").SetValue(specIds.Count);
            Q("#goods_count").SetValue(goodsCount.ToString());

        }
        [Click("#btn_sel_spec")]
        private void OnSelSpec()
		{
            // These locals shadow the fields and read the current select values.
            int ownerId = Q("#owner_list").IntegerValue;
			int warehouseId = Q("#warehouse_list").IntegerValue;
			var result = new Dictionary<string, object>
			{
				{ "owner_id", ownerId},
                {"package",1},//1是包装
                { "single",1},
				{ "warehouse_id", warehouseId}
			};
			// On OK, the selector writes spec_id and spec_no back into result. Cancelling leaves
			// the chosen package unchanged.
			if(DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, result) != IDOK)
			{
					return;
			}
			Q("[field=spec_id]").SetValue(result["spec_id"]);
			Q("[field='spec_no']").SetValue(result["spec_no"]);
		}

        [Click("#btn_add")]
        private void OnPackageAdd()
        {
            int ownerId = Q("#owner_list").IntegerValue;
            int warehouseId = Q("#warehouse_list").IntegerValue;
            // There is no package flag here. The selector is expected to return parallel lists
            // specids and nums, and index i pairs the two.
            var result = new Dictionary<string, object>
			{
				{"owner_id", ownerId},
				{"warehouse_id", warehouseId}
			};
			if(DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, result) != IDOK)
			{
					return;
			}
            Element tab = Q("#goods_list");
            Element trTemplate = Q("#goods_list_temp >tr");
            Element lastAddedTr = null;
            List<object> specids = (List<object>)result["specids"];
            List<object> nums = (List<object>)result["nums"];
            int specId = 0;
            for (int i = 0; i < specids.Count; i++)
            {
                specId = (int)specids[i];
                // This lookup also matches rows marked deleted. Re-adding such a goods item
                // revives the row with its rec_id, rather than adding a duplicate. Its quantity is
                // not overwritten.
                Element existTr = Q(string.Format("#goods_list > tr[data-spec_id={0}]", specId));
                if (existTr == null)
                {
                    Row r = DB.Row("goods_spec_get_by_spec_id", new object[] { specId });
                    // Stops at the first unknown spec. Rows added earlier in this loop stay in the
                    // table.
                    if (r == null)
                    {
                        Alert("货品不存在");
                        return;
                    }
                    Element newTr = trTemplate.Clone();
                    // A new row is cloned from the template, bound to the goods record, given
                    // rec_id 0 and changed 1, and its num is set from the paired quantity.
                    newTr.AppendTo(tab).Bind(r).SetAttr("rec_id", 0).SetAttr("changed", "1").Field("num").SetValue(nums[i].ToDecimal(0)); ;
                    lastAddedTr = newTr;
                }
                else
                {
                    existTr.RemoveAttr("deleted");
                    existTr.SetAttr("changed", 1);
                    lastAddedTr = existTr;
                }
            }
            OnUpdateTotal();
            // The last added or revived row becomes the only checked row and is scrolled into
            // view.
            if (lastAddedTr != null) {
                tab.Xcall("unselect_all");
                lastAddedTr.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
            }
        }

        [EditValueChanged("[field='num']")]
        private void OnEditValueChange(Element e)
        {
            var goodsTr = e.SelectParent("tr");
            //验证数量是否合法
            if (goodsTr.Q("td[field='num'][invalid]") != null && !goodsTr.Field("num").StringValue.Equals("0"))
            {
                goodsTr.Field("num").SetValue(string.Empty);
                Alert("数量不合法，请重新输入！");
                return;
            } 
            OnUpdateTotal();
        }
        [SelectChanged("#warehouse_list")]
        private void WarehouseChanged(Element e)
        {//注意这个判断顺序
            // Because of short-circuiting, the confirm only appears when live goods rows exist.
            // Declining restores the remembered warehouse.
            if ( Q("#goods_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改仓库之后, 会清空货品, 是否继续?"))
            {
                Q("#warehouse_list").SetValue(warehouseId);
                return;
            }
            // Saved rows are marked deleted and changed so that saving removes them. Unsaved rows
            // are simply destroyed.
            ForEach((element) =>
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty).SetAttr("changed", 1);
                }
            }, "#goods_list > tr:not(.header)");
            S("#goods_list > tr[rec_id=0]").Destroy();
            warehouseId = Q("#warehouse_list").IntegerValue;
            // The chosen package is cleared as well, so saving requires picking it again.
            Q("[Field='spec_no']").SetValue(string.Empty);
            Q("[Field='spec_id']").SetValue(0);
            OnUpdateTotal();
        }
        [SelectChanged("#owner_list")]
        private void OwnerChanged(Element e)
        {      
            // Same flow as the warehouse change, applied to the owner select and the remembered
            // ownerId.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改货主之后, 会清空货品, 是否继续?"))
            {
                Q("#owner_list").SetValue(ownerId);
                return;
            }                   
             ForEach((element) =>
             {
                 if (element.RecId() > 0)
                 {
                     element.SetAttr("deleted", string.Empty).SetAttr("changed", 1);
                 }
             }, "#goods_list > tr:not(.header)");
            S("#goods_list > tr[rec_id=0]").Destroy();
            ownerId = Q("#owner_list").IntegerValue;
            Q("[Field='spec_no']").SetValue(string.Empty);
            Q("[Field='spec_id']").SetValue(0);
            OnUpdateTotal();
        }

        [Click("#btn_delete")]
        [DblClickTR("#goods_list")]
        private void OnGoodsDelete()
        {
            Element goodsTab = Q("#goods_list");
            // Only checked rows are affected, and at least one must be checked.
            Element selectedTr = goodsTab.Q("tr:checked");
            if (selectedTr == null)
            {
                Alert("请选择要删除的货品");
                return;
            }

            if (!Confirm("确定删除货品？"))
                return;

            goodsTab.ForEach((element) =>
            {
                //非新增货品, 打上deleted标记
                if (element.RecId() > 0)
                {
                    // A saved row keeps existing but is hidden from totals by deleted. It is
                    // unchecked, and the empty changed attribute still matches the [changed]
                    // selector at save time.
                    element.SetAttr("deleted", string.Empty).SetAttr("changed", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    //新加的货品, 打上删除标记, 为了防止未保存导致的界面运算错误, 
                    element.SetAttr("bDeleted", 1);
                }
            }, "tr:not(.header):checked");
            // Unsaved rows are destroyed after the loop finishes, not inside it.
            S("#goods_list tr[bDeleted]").Destroy();
            OnUpdateTotal();
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            if (!Validate())
                return;
            // A spec_id of 0 means no package has been chosen.
            var packageId = Q("[Field='spec_id']").IntegerValue;
            if (packageId == 0)
            {
                Alert("包装不能为空，请选择包装");
                return;
            }
            var updates = Q("#policy_info").Inputs();
            // policy_id is args, which is 0 for a new policy.
            updates.Add("policy_id", args);
            updates.Add("package_id",packageId);        
            var detailParams = new List<object>();
            // Only rows with a changed attribute are sent. Each becomes [recId, query string],
            // with deleted=1 for removals and spec_id taken from the row data.
            Q("#goods_list").ForEach(element =>
            {
                var param = element.Inputs();
                long recId = element.RecId();
                if (element.AttrExists("deleted"))
                {
                    param["deleted"] = 1;
                }
                param["spec_id"] = element.GetData("spec_id", 0);
                detailParams.Add(new object[] { recId, Window.ToQueryParam(param) });
                return false;
            }, "tr[changed]:not(.header)");
            try
            {
                // The detail rows are staged first, then the header edit call runs in a separate
                // Exec.
                DB.Exec("sys_import_tmp", new object[] { CommonUtil.JSON.Stringify(detailParams) });
                DB.Exec("package_policy_by_composition_edit", new object[] { Window.ToQueryParam(updates) });
            }
            catch (DbException ex)
            {
                // Database failures on these two unique constraints show readable messages: same
                // owner with the same goods composition, or a duplicate policy name. Other errors
                // show as raised.
                ShowException(ex, new Dictionary<string, string>{
                    {"UNI_cfg_package_match_by_composition","已存在相同货主、相同货品组合的策略"},
                    {"UNI_cfg_package_match_by_composition_policy_name","已存在相同名称的策略"}
                });
                return;
            }
            Alert("保存成功！");
            // Ends with 1, the Win32 IDOK value, so a caller checking for IDOK sees success.
            this.EndDialog(1);

        }
    }
}
