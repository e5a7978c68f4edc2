/*
 * Manages owner package fee policies in one window: a paged, filterable policy list, a detail tab
 * for the checked row, and buttons to add, edit, enable, disable, delete, import and export.
 * Enable, disable and delete share one path. The selected row ids are collected,
 * JudgeSelectedPolicy checks that there is at least one and asks for confirmation, the ids are
 * sent as JSON through sys_import_tmp, and a second named statement then acts on them before the
 * list is refreshed. Add and edit open PackageOwnerPolicyDetailWindow modally and refresh the list
 * only when it returns 1.
 */
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "setting/strategy/owner_fee/owner_package.html", Title = "包装费用策略", Style = Style.WS_THICKFRAME | Style.WS_CAPTION, Width = 800, Height = 650)]
    class PackageOwnerPolicyWindow : BaseWindow<Dictionary<string, object>>
    {
        #region 枚举状态

        /// <summary>
        /// Values passed as the status argument of owner_package_policy_enable_or_disable; DISABLED
        /// (1) is also the modal result that makes add and edit refresh the list.
        /// </summary>
        public const int DISABLED = 1;
        public const int ENABLED = 0;

        #endregion

        #region 构造函数

        #endregion

        #region 窗口加载逻辑

        protected override void OnLoad()
        {
            OnClickSearch();
            // Attaches the detail list to the per-policy query by name; its rows are bound later
            // in OnBindTab, once a policy row is checked.
            Q("#package_policy_detail_list").Xcall("attach", "package_policy_detail_get_by_policy_id");
        }

        #endregion

        #region 搜索事件
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Builds the filter from every [qp] field inside the .flat_bar toolbar, and DbPageBind
            // loads the list page by page with it.
            string where = ToQueryParam(".flat_bar", "[qp]");
            Q("#package_policy_list").DbPageBind("package_policy_query", where);
        }
        #endregion

        #region 新增包装策略按钮
        [Click("#btn_add_policy")]
        private void OnClickAddPolicy()
        {
            // Id 0 is passed because no policy row exists yet; the detail window receives it as
            // its long parameter.
            long polId = 0;
            var result = DoModal<PackageOwnerPolicyDetailWindow, long>(null, polId);
            if (result == DISABLED)
            {
                Q("#package_policy_list").Xcall("refresh");
            }
        }
        #endregion

        #region 修改策略按钮
        [Click("#btn_chg_policy")]
        [DblClickTR("#package_policy_list")]
        private void OnChgPolicy()
        {
            // Works on the single checked row; double-clicking a row also reaches here through
            // DblClickTR.
            Element trPackaged = Q("#package_policy_list > tr:checked");
            if (trPackaged == null)
            {
                Alert("请选择要修改的策略", false, "仓储管理系统");
                return;
            }
            long policy_id = trPackaged.RecId();
            var result = DoModal<PackageOwnerPolicyDetailWindow, long>(null, policy_id);
            if (result == DISABLED)
            {
                Q("#package_policy_list").Xcall("refresh");
            }
        }
        #endregion

        #region 停用策略
        [Click("#btn_disable_policy")]
        private void OnDisabledPolicy()
        {
            List<long> ids = Q("#package_policy_list").SelectedRowsId(false);
            if (!JudgeSelectedPolicy(ids, "停用"))
            {
                return;
            }
            // The ids must be staged through sys_import_tmp first, because the status statement
            // receives only the status value and no ids.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("owner_package_policy_enable_or_disable", DISABLED);
            Alert("停用策略成功", false, "仓储管理系统");
            Q("#package_policy_list").Xcall("refresh");
        }
        #endregion

        #region 启用策略

        [Click("#btn_able_policy")]
        private void OnAblePolicy()
        {
            List<long> ids = Q("#package_policy_list").SelectedRowsId(false);
            if (!JudgeSelectedPolicy(ids, "启用"))
            {
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("owner_package_policy_enable_or_disable", ENABLED);
            Alert("启用策略成功", false, "仓储管理系统");
            Q("#package_policy_list").Xcall("refresh");
        }

        #endregion

        #region 启用停用和删除逻辑判断

        /// <summary>
        /// Shared guard for enable, disable and delete. Operator is spliced into both prompts, so
        /// 删除 gives 请选择要删除的策略 on an empty list. It returns false when nothing is selected or the
        /// user declines, so callers stop before touching the database.
        /// </summary>
        private bool JudgeSelectedPolicy(List<long> ids, string Operator)
        {
            if (ids.Count == 0)
            {
                Alert("请选择要" + Operator + "的策略", false, "仓储管理系统");
                return false;
            }
            if (!Confirm("是否确认" + Operator + "选中的策略", "仓储管理系统"))
            {
                return false;
            }
            return true;
        }
        #endregion

        #region 删除策略
        [Click("#btn_del_policy")]
        private void OnClickDelPolicy()
        {
            List<long> ids = Q("#package_policy_list").SelectedRowsId(false);
            if (!JudgeSelectedPolicy(ids, "删除"))
            {
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            // Like the status statements, the delete takes no arguments and acts on the ids staged
            // just above.
            DB.Exec("owner_package_policy_delete");
            Alert("删除策略成功", false, "仓储管理系统");
            Q("#package_policy_list").Xcall("refresh");
        }
        #endregion

        #region 选中策略的明细显示在下面表单

        [ClickTR("#package_policy_list")]
        private void OnClickTrPackagedList()
        {
            Element trPackaged = Q("#package_policy_list > tr:checked");
            if (trPackaged == null)
            {
                return;
            }
            long policy_id = trPackaged.RecId();
            // BindTab calls OnBindTab with this policy id for the bottom tabs, so the detail tab
            // follows the checked row.
            BindTab("#bottom_tabs", new Action<string, Element, long>(OnBindTab), policy_id);
        }

        //监听底部栏的切换事件，绑定参数信息
        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            // Rebinding when a tab expands keeps the newly shown tab in step with the checked row;
            // with no row checked, nothing is bound.
            OnClickTrPackagedList();
        }
        
        //包装策略详情信息
        private void OnBindTab(string name, Element el, long policyId)
        {
            // Only the package_policy_detail tab has data to bind; any other tab name falls
            // through with nothing done.
            switch (name)
            {
                case "package_policy_detail":
                    el.Q("#package_policy_detail_list").DbBind("package_policy_detail_get_by_policy_id", policyId);
                    break;
            }
        }
        #endregion

        #region 导入包装费用策略

        [Click("[import_code='owner_package_policy'] button")]
        private void OnImport(Element btn)
        {
            // The import call returns either a dictionary carrying an error message or a count; a
            // count of 0 is treated as failure, and any other count refreshes the list.
            object ret = Q("[import_code=owner_package_policy]").Xcall("import", 0);
            if (ret is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)ret)["error"], false, "仓储管理系统");
                return;
            }
            int num = ret.ToInteger();
            if (num == 0)
            {
                Alert("导入失败", false, "仓储管理系统");
                return;
            }
            Q("#package_policy_list").Xcall("refresh");
        }

        #endregion

        #region 导出数据
        [Click("#btn_export")]
        private void OnClickExportFee()
        {
            ExportBySQL("owner_package_policy_export", false, false, null, null, null);
        }
        #endregion
    }
}
