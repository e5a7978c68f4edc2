/*
 * A dialog that creates or edits a package match rule. args is the rule id, and 0 means a new
 * rule. The configured strategy type chooses whether the weight range or the dimension block is
 * shown, and the same packageType later decides whether the weight range is checked on save.
 * Choosing an owner reloads that owner's package list and then the selected package's spec
 * details. Editing a dimension recomputes the volume. OnSave validates the form, updates or
 * inserts through database procedures, and closes with result 1.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 编辑、添加策略。
    /// </summary>
    [Window(View = "setting/strategy/package/package_rule_edit.html", Title = "编辑策略", Width = 460, Height = 300)]
    class PackageRuleEditWindow : BaseWindow<int>
    {
        /// <summary>
        /// 包装类型（0：重量；1：体积）。
        /// </summary>
        int packageType;
        /// <summary>
        /// 货主ID。
        /// </summary>
        int ownerId;

        protected override void OnLoad()
        {
            // A config value of 0 hides the dimension block (package_prop); any other value hides
            // the weight block.
            packageType = DB.Cfg.Get("open_package_strategy_type", 0);
            if (packageType == 0)
                Q("#package_prop").SetStyleAttr("display", "none");
            else
                Q("#package_weight").SetStyleAttr("display", "none");
            if (args != 0)
            {
                SetTitle("编辑策略");
                // In edit mode the form is bound from the rule and owner and package are disabled,
                // so ownerId is read from the bound data and cannot change afterwards.
                Q("#package_rule").Bind("cfg_package_match_get", args);
                S("#owner_id,#package_id").SetState(ElementState.STATE_DISABLED);
                ownerId = Q("#owner_id").GetValue().ToInteger();
            }
            else
            {
                SetTitle("新建策略");
                // In new mode the owner may be empty, which leaves ownerId at 0; OnSave rejects
                // that case.
                if (Q("#owner_id").GetValue() != null)
                {
                    ownerId = Q("#owner_id").GetValue().ToInteger();
                }
                Q("#package_id").DbBindSelect("goods_goods_package", ownerId);    // 货主下拉框绑定包装方式
            }
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// 选择货主。
        /// </summary>
        [SelectChanged("#owner_id")]
        void OnSelectChangeOwner()
        {
            ownerId = Q("#owner_id").GetValue().ToInteger();
            Q("#package_id").DbBindSelect("goods_goods_package", ownerId);    // 货主下拉框绑定包装方式
            // If the package selection has no truthy value after the list is reloaded, it is
            // cleared before the spec details are refreshed.
            if (!Q("#package_id").GetValue().ToBool())
            {
                Q("#package_id").SetValue(string.Empty, true);
            }
            OnSelectChangePackage();
        }

        /// <summary>
        /// 选择包装。
        /// </summary>
        [SelectChanged("#package_id")]
        void OnSelectChangePackage()
        {
            // spec_id comes from data attached to the selected package option, and defaults to 0
            // when there is none.
            var specId = Q("#package_id").GetData("spec_id", 0);
            Q("#package_prop").DbBind("goods_spec_get_by_spec_id", specId);
        }

        /// <summary>
        /// 修改包装尺寸，计算体积。
        /// </summary>
        [EditValueChanged("#height,#width,#length")]
        void OnValueChangeProp()
        {
            // If any dimension widget is flagged invalid, the method returns and the volume keeps
            // its previous value.
            if (Q("#package_rule").Q("widget[field='length'][invalid],widget[field='width'][invalid],widget[field='height'][invalid]") != null)
                return;
            var height = Q("#height").GetValue().ToDecimal();
            var width = Q("#width").GetValue().ToDecimal();
            var length = Q("#length").GetValue().ToDecimal();
            // The volume is the plain product of the three sizes. For example, height 2, width 3
            // and length 4 give "24".
            Q("#volume").SetValue((height * width * length).ToString(), true);
        }

        /// <summary>
        /// 保存策略。
        /// </summary>
        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate())
                return;
            // These invalid flags are checked after Validate so that each group of fields gets its
            // own message.
            if (Q("#package_rule").Q("widget[field='weight1'][invalid],widget[field='weight2'][invalid]") != null)
            {
                Alert("重量录入的不是有效数字", false, "云仓管理");
                return;
            }
            if (Q("#package_rule").Q("widget[field='length'][invalid],widget[field='width'][invalid],widget[field='height'][invalid]") != null)
            {
                Alert("录入的不是有效数字", false, "云仓管理");
                return;
            }
            if (ownerId == 0)
            {
                Alert("请选择货主！", false, "云仓管理");
                return;
            }
            var weight1 = Q("#package_rule").Q("widget[field='weight1']").GetValue().ToDecimal();
            var weight2 = Q("#package_rule").Q("widget[field='weight2']").GetValue().ToDecimal();
            // The weight range is checked only under the weight strategy. For example, weight1 5
            // and weight2 5 is rejected, because weight1 must be strictly smaller.
            if (packageType == 0 && weight1 >= weight2)
            {
                Alert("重量1应小于重量2", false, "云仓管理");
                return;
            }
            try
            {
                if (args != 0)
                {
                    Q("#package_rule").DbUpdate("cfg_package_match_update", args);
                }
                else
                {
                    // The package check applies only to inserts; in edit mode the package field is
                    // disabled and already bound.
                    if (Q("#package_id").GetValue() == null)
                    {
                        Alert("选择的包装不能为空", false, "云仓管理");
                        return;
                    }
                    Q("#package_rule").DbInsert("cfg_package_match_insert");
                }
            }
            catch (DbException ex)
            {
                // A violation of the unique package_id index is shown as a "package already
                // exists" message.
                ShowException(ex, new Dictionary<string, string>() { { "UX_cfg_package_match_package_id", "该包装已经存在！" } });
                return;
            }
            Alert("保存成功！", false, "云仓管理");
            // Result 1 tells the caller that a rule was saved, so it can refresh its list.
            EndDialog(1);
        }
    }
}
