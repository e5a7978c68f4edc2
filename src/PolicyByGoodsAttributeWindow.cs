/*
 * Lists package rules matched by goods attributes, filtered by the flat-bar inputs marked qp. The
 * search runs on load, after the add or edit dialog returns IDOK, and after either import button
 * is used.
 */
using RaldeRix.Service;
using Htmlayout;
using CommonUtil;


namespace RaldeRix.Control
{
    [Window(Title = "按货品属性推荐", View = "setting/strategy/package/package_rule_by_goods_attribute.html",
        Style = Style.WS_POPUPWINDOW | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    class PolicyByGoodsAttributeWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        protected override void OnUnload()
        {

        }
        //////////////////////////////////搜索///////////////////////////////////////////
        // 搜索按钮被点击
        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            // Only inputs in .flat_bar that carry the qp attribute become query parameters.
            string p = this.ToQueryParam(".flat_bar", "[qp]");

            Q("#package_rule_list").DbPageBind("cfg_package_match_query", p);
        }
        [Htmlayout.Click("#btn_add")]
        void OnClickAdd()
        {
            if (this.DoModal("PackageRuleEditWindow") == IDOK)
            {
                this.OnClickSearch();
            }
        }
        // 编辑按钮被点击 or 包裹规则表格被双击
        [Htmlayout.Click("#btn_edit")]
        [Htmlayout.DblClickTR("#package_rule_list")]
        void OnClickEdit()
        {

            var el = Q("#package_rule_list>tr:checked");

            // 绑定到具体编辑设置的规则看是 货品属性还是 同款货品数量
            if (el == null)
            {
                Alert("请选择要编辑的策略", false, "旺店通WMS");
                return;
            }
            // The add path opens the edit window by name with no argument. The edit path passes
            // the row's record id, narrowed to int.
            var polishId = el.RecId().ToInteger();
            if (this.DoModal<PackageRuleEditWindow, int>(null, polishId) == IDOK)
            {
                this.OnClickSearch();
            }
        }
        [Htmlayout.Click("[import_code='package_rule_insert'] button")]
        private void OnImport1(Htmlayout.Element btn)
        {
            // The list is searched again after the import call, whatever the call returns.
            Q("[import_code='package_rule_insert']").Xcall("import", 0);
            OnClickSearch();
        }
        [Htmlayout.Click("[import_code='package_rule_update'] button")]
        private void OnImport2(Htmlayout.Element btn)
        {
            Q("[import_code='package_rule_update']").Xcall("import", 0);
            OnClickSearch();
        }
    }
}
