/*
 * Manages package policies matched by order composition. It provides a searchable list, add and
 * edit dialogs, flag changes, enable, disable and delete of selected rows, an import button, and
 * detail and log tabs for the clicked row. The bulk actions use JudgeSelectedPolicy for the
 * empty-selection prompt and the confirmation, then pass the ids to a DB procedure and refresh the
 * list. Enable and disable get back rows describing failures, and these open an error list window
 * that is kept in errorWin and closed on unload.
 */
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;
using Htmlayout;
using CommonUtil;


namespace RaldeRix.Control
{
    [Window(Title = "按订单组成推荐", View = "setting/strategy/package/package_rule_by_order_composition.html",
        Style = Style.WS_POPUPWINDOW | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    class PolicyByOrderCompositionWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the error list window opened last by enable or disable. A newer window replaces
        /// the reference.
        /// </summary>
        private Window errorWin = null;

        /// <summary>
        /// These are the values passed to the enable_or_disable procedure: 1 disables and 0
        /// enables.
        /// </summary>
        public const int DISABLED = 1;
        public const int ENABLED = 0;

        protected override void OnLoad()
        {
            // Attaches the detail and log lists to their procedures. The data itself is bound per
            // row later, in OnBindTab.
            Q("#package_rule_detail_list").Xcall("attach", "package_rule_detail_get_by_policy_id");
            Q("#package_rule_log_list").Xcall("attach", "package_rule_log_get");
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            // Closing the error window is wrapped so that any exception there does not stop the
            // unload. The reference is cleared either way.
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(IDOK);
                }
            }
            catch (System.Exception)
            {

            }
            errorWin = null;
        }
        //////////////////////////////////搜索///////////////////////////////////////////
        // 搜索按钮被点击
        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            string p = this.ToQueryParam(".flat_bar", "[qp]");

            Q("#package_rule_list").DbPageBind("cfg_package_match_by_composition_query", p);
        }
        [Htmlayout.Click("#btn_add")]
        void OnClickAdd()
        {
            if (this.DoModal("PackageRuleByCompositionEditWindow") == IDOK)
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
            if (el == null)
            {
                Alert("请选择要编辑的策略", false, "旺店通WMS");
                return;
            }
            var policyId = el.RecId().ToInteger();
            if (this.DoModal<PackageRuleByCompositionEditWindow, int>(null, policyId) == IDOK)
            {
                this.OnClickSearch();
            }
        }

        //label标记
        [Htmlayout.Click("#btn_flag")]
        void OnClickFlag()
        {
            this.DoModal<FlagWindow, int>(null, (int)FlagClass.PACKAGE_BY_COMPOSITION);
            Q("#policy_flag").Xcall("refresh");
        }

        [Htmlayout.SelectChanged("#policy_flag")]
        [Htmlayout.Command("#mnu_chg_flag li")]
        void OnChgPolicyFlag(Element e)
        {
            // When the select picks an option marked unuse, the select is reset to 0 and nothing
            // else happens. A menu item supplies the flag from its value attribute, defaulting to
            // 0. The select supplies its current integer value.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0, true);
                return;
            }
            var flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            List<long> ids = Q("#package_rule_list").SelectedRowsId(false);
            // An empty selection returns without a prompt, unlike the other bulk actions.
            if (ids.Count == 0)
                return;
            if (!Confirm("确定要修改选定行的标记？", "旺店通WMS"))
                return;
            // The ids are imported first, and change_flag takes only the flag id, so it applies to
            // that imported set.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));

            DB.Exec("package_policy_by_composition_change_flag", flagId);

            Q("#package_rule_list").Xcall("refresh");
        }
        //停用策略
        [Htmlayout.Click("#btn_disable_policy")]
        void OnDisabledPolicy()
        {
            List<long> ids = Q("#package_rule_list").SelectedRowsId(false);
            if (!JudgeSelectedPolicy(ids, "停用"))
            {
                return;
            }
            // ImportArray turns the ids into a string that is passed together with DISABLED. Each
            // returned row names a policy that could not be changed and gives the reason.
            string strRecIds = DB.ImportArray(ids);
            var errorList = DB.Rows("package_policy_by_composition_enable_or_disable", strRecIds, DISABLED);
            if (errorList.Count > 0)
            {
                // The error list shows policy_name and error columns, keyed by rec_id.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "策略停用错误列表",
                    Key = "rec_id",
                    Head = new TupleList() { { "policy_name", "策略名称" }, { "error", "错误原因" } },
                    Rows = errorList,
                });
            }
            else
            {
                Alert("停用策略成功", false, "旺店通WMS");
            }
            Q("#package_rule_list").Xcall("refresh");
        }

        //启用策略
        [Htmlayout.Click("#btn_able_policy")]
        void OnAblePolicy()
        {
            List<long> ids = Q("#package_rule_list").SelectedRowsId(false);
            if (!JudgeSelectedPolicy(ids, "启用"))
            {
                return;
            }
            string strRecIds = DB.ImportArray(ids);
            // Same flow as disabling, but passes ENABLED and uses its own titles and messages.
            var errorList = DB.Rows("package_policy_by_composition_enable_or_disable", strRecIds, ENABLED);
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "策略启用错误列表",
                    Key = "rec_id",
                    Head = new TupleList() { { "policy_name", "策略名称" }, { "error", "错误原因" } },
                    Rows = errorList,
                });
            }
            else
            {
                Alert("启用策略成功", false, "旺店通WMS");
            }
            Q("#package_rule_list").Xcall("refresh");
        }

        // 判断策略是否可以操作
        private bool JudgeSelectedPolicy(List<long> ids, string Operator)
        {
            // Operator is placed into both the prompt and the confirmation text. The method
            // returns true only when rows are selected and the user confirms.
            if (ids.Count == 0)
            {
                Alert("请选择要" + Operator + "的策略", false, "旺店通WMS");
                return false;
            }
            if (!Confirm("是否确认" + Operator + "选中的策略", "旺店通WMS"))
            {
                return false;
            }
            return true;
        }

        [Htmlayout.Click("#btn_del_policy")]
        void OnClickDelPolicy()
        {
            var ids = Q("#package_rule_list").SelectedRowsId();
            if (!JudgeSelectedPolicy(ids, "删除"))
            {
                return;
            }
            // Follows the same import-then-call order as the flag change. There is no try block
            // here, so a DB exception skips the success alert and the refresh.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("package_policy_by_composition_delete");
            Alert("删除策略成功", false, "旺店通WMS");
            Q("#package_rule_list").Xcall("refresh");
        }

        [Htmlayout.ClickTR("#package_rule_list")]
        private void OnClickTrPackagedList()
        {
            // Rebinds the bottom tabs to the checked row's id. With no checked row, nothing
            // changes.
            var el = Q("#package_rule_list > tr:checked");
            if (el == null) return;

            var recId = el.RecId();

            BindTab("#bottom_tabs", OnBindTab, recId);
        }

        [Htmlayout.Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            // Expanding a tab reruns the binding for the currently checked row.
            OnClickTrPackagedList();
        }

        private void OnBindTab(string name, Element el, long policyId)
        {
            // Tab names without a case are ignored.
            switch (name)
            {
                case "package_rule_detail":
                    el.Q("#package_rule_detail_list").DbBind("package_rule_detail_get_by_policy_id", policyId);
                    break;
                case "package_rule_log":
                    el.Q("#package_rule_log_list").DbBind("package_rule_log_get", policyId);
                    break;
            }
        }

        [Htmlayout.Click("[import_code='package_policy_by_composition'] button")]
        private void OnImport(Element btn)
        {
            // The import returns either a dictionary whose error text is shown as is, or a value
            // read as an integer where 0 means failure. Only other results refresh the list.
            var rs = Q("[import_code=package_policy_by_composition]").Xcall("import", 0);
            if (rs is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)rs)["error"]);
                return;
            }
            if (rs.ToInteger() == 0)
            {
                Alert("导入失败", false, "旺店通WMS");
                return;
            }
            Q("#package_rule_list").Xcall("refresh");
        }

        // 导出策略明细
        [Htmlayout.Click("#btn_export")]
        private void OnClickExport()
        {
            // The function returns the same way whether or not the dialog reports IDOK, and
            // nothing is refreshed.
            if (this.DoModal("ExportPackageDetailWindow") != IDOK)
            {
                return;
            }
        }

        // 包装单操作统计
        [Htmlayout.Click("#btn_package_use_analysis")]
        private void OnPackageUseAnalysis()
        {
            this.DoModal("PackageUseAnalysisWindow");
        }
    }
}
