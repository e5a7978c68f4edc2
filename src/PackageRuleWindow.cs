/*
 * Lists package match rules in a paged grid filtered by the search bar, and opens
 * PackageRuleEditWindow to add or edit them. The strategy type is read once on load. After each
 * bind it decides which header columns to hide: the dimension columns for the weight strategy (0)
 * and the weight columns otherwise. Adding or editing refreshes the list only when the dialog
 * returns 1.
 */
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 包装策略。
    /// </summary>
    [Window(Title = "包装策略", View = "setting/strategy/package/package_rule.html", Style = Style.WS_OVERLAPPEDWINDOW, Width = 960, Height = 640)]
    class PackageRuleWindow : BaseWindow<object>
    {
        /// <summary>
        /// 包装类型（0：重量；1：体积）。
        /// </summary>
        int packageType;

        protected override void OnLoad()
        {
            packageType = DB.Cfg.Get("open_package_strategy_type", 0);
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// 搜索包装策略。
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Query parameters are collected from the elements marked qp inside the flat bar.
            var sparam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#package_rule_list").DbPageBind("cfg_package_match_query", sparam);

            if (packageType == 0)
            {
                // Columns are hidden again after every bind, so a refresh keeps the header
                // matching the strategy.
                Q("#package_rule_list>tr[class='header']").S("td[hf='length'],td[hf='height'],td[hf='width'],td[hf='volume']").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#package_rule_list>tr[class='header']").S("td[hf='weight1'],td[hf='weight2']").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// 添加包装策略。
        /// </summary>
        [Click("#btn_add")]
        void OnClickAdd()
        {
            // Opened by name with no rule id, so the dialog starts in new mode.
            if (DoModal("PackageRuleEditWindow") == 1)
            {
                OnClickSearch();
            }
        }

        /// <summary>
        /// 编辑包装策略。
        /// </summary>
        [Click("#btn_edit"), DblClickTR("#package_rule_list")]
        void OnClickEdit()
        {
            var tr = Q("#package_rule_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择要编辑的策略", false, "云仓管理");
                return;
            }
            // The checked row's record id becomes the dialog argument; a nonzero id opens the
            // dialog in edit mode.
            var ruleId = tr.RecId().ToInteger();
            if (DoModal<PackageRuleEditWindow, int>(null, ruleId) == 1)
                OnClickSearch();
        }
    }
}
