/*
 * Manages trade-split policies keyed by order composition. It searches and lists policies, adds or
 * edits them through a modal window, then re-searches. Enable, disable and delete act on the
 * selected ids. For each, the ids are staged as JSON through sys_import_tmp before the matching
 * procedure runs, and the list is then refreshed. Checking a row binds its details and log into
 * the bottom tabs. Import and export are also provided.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Control;
using RaldeRix.Service;

namespace RaldeRix.Control
{
	/// <summary>
	/// 按订单组成拆分页
	/// </summary>
    [Window(Title = "按订单组成拆分", View = @"setting/strategy/trade_split/trade_split_consist.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class TradeSplitConsistPolicyWindow : BaseWindow<object>
    {
        /// <summary>
        /// These flags go straight to the enable/disable procedure: 1 disables and 0 enables.
        /// </summary>
        public const int DISABLED = 1;
        public const int ENABLED = 0;
        protected override void OnLoad()
        {
            // Registers on the two tab lists the same procedure names that OnBindTab binds later.
            Q("#trade_split_detail_list").Xcall("attach", "trade_split_detail_get_by_policy_id");
            Q("#trade_split_log_list").Xcall("attach", "trade_split_log_get");
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// 搜索按钮事件
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#trade_split_list").DbPageBind("trade_split_consist_query", new object[] { queryParams });
        }

        [Click("#btn_add")]
        private void OnClickAdd()
        {
            // The list is only re-searched when the edit window closes with OK.
            if (DoModal("TradeSplitConsistPolicyEditWindow") == IDOK)
                OnClickSearch();
        }

        [Click("#btn_edit")]
        [DblClickTR("#trade_split_list")]
        private void OnClickEdit()
        {
            Element selectedTr = Q("#trade_split_list>tr:checked");
            if (selectedTr == null)
            {
                Alert("请选择要编辑的策略");
                return;
            }
            // The record id is read as long and narrowed to int for the edit window's argument.
            int policyId = selectedTr.RecId().ToInteger();
            if (DoModal<TradeSplitConsistPolicyEditWindow, int>(null, policyId) != IDOK)
            {
                return;
            }
            OnClickSearch();
        }

        /// <summary>
        /// 停用策略
        /// </summary>
        [Click("#btn_disable_policy")]
        private void OnDisabledPolicy()
        {
            List<long> ids = Q("#trade_split_list").SelectedRowsId();
            if (!JudgeSelectedPolicy(ids,"停用"))
            {
                return;
            }
            // Stages the selected ids first, since the procedure call below receives only the
            // flag.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(ids));
            DB.Exec("trade_split_consist_enable_or_disable", DISABLED);
            Alert("停用策略成功");
            // Refresh re-runs the list's current binding, so the filter bar is not re-read.
            Q("#trade_split_list").Xcall("refresh");
        }

        /// <summary>
        /// 激活策略
        /// </summary>
        [Click("#btn_able_policy")]
        private void OnAblePolicy()
        {
            List<long> ids = Q("#trade_split_list").SelectedRowsId();
            if (!JudgeSelectedPolicy(ids, "启用"))
            {
                return;
            }
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(ids));
            DB.Exec("trade_split_consist_enable_or_disable", ENABLED);
            Alert("启用策略成功");
            Q("#trade_split_list").Xcall("refresh");
        }

        /// <summary>
        /// 判断策略选中
        /// </summary>
        /// <param name="ids">id列表</param>
        private bool JudgeSelectedPolicy(List<long> ids, string Operator)
        {
            // With no selection it alerts using the operation verb. Otherwise it asks for
            // confirmation, and only a yes returns true.
            if (ids.Count == 0)
            {
                Alert("请选择要" + Operator + "的策略");
                return false;
            }
            if (!Confirm("是否确认" + Operator + "选中的策略"))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// 删除策略
        /// </summary>
        [Click("#btn_del_policy")]
        private void OnClickDelPolicy()
        {
            List<long> ids = Q("#trade_split_list").SelectedRowsId();
            if (!JudgeSelectedPolicy(ids, "删除"))
            {
                return;
            }
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(ids));
            // Takes no arguments and acts on the ids staged just before it.
            DB.Exec("trade_split_consist_delete");
            Alert("删除策略成功");
            Q("#trade_split_list").Xcall("refresh");
        }

        /// <summary>
        /// 点击策略列表，显示附表
        /// </summary>
        [ClickTR("#trade_split_list")]
        private void OnClickTrPackagedList()
        {
            // Does nothing when no policy row is checked.
            Element tr = Q("#trade_split_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            long policyId = tr.RecId();
            // BindTab calls OnBindTab with the tab name, its element and this policy id.
            BindTab("#bottom_tabs", new Action<string, Element, long>(OnBindTab), policyId);
        }

        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            // Switching tabs rebinds the newly shown tab for the checked policy.
            OnClickTrPackagedList();
        }

        private void OnBindTab(string name, Element el, long policyId)
        {
            // Tab names other than these two bind nothing.
            switch (name)
            {
                case "trade_split_detail":
                    el.Q("#trade_split_detail_list").DbBind("trade_split_detail_get_by_policy_id", new object[] { policyId });
                    break;
                case "trade_split_log":
                    el.Q("#trade_split_log_list").DbBind("trade_split_log_get", new object[] { policyId });
                    break;
            }
        }

        [Click("[import_code='trade_split_policy_import'] button")]
        void OnImport(Element btn)
        {
            // A dictionary result carries an error message to show. Otherwise, a value whose
            // integer form is 0 is reported as failure.
            var result = Q("[import_code=trade_split_policy_import]").Xcall("import", 0);
            if (result is Dictionary<string, object>)
            {
                Alert((string)(((Dictionary<string, object>)result)["error"]));
                return;
            }
            if (result.ToInteger() == 0)
            {
                Alert("导入失败");
                return;
            }
            Q("#trade_split_list").Xcall("refresh");
        }

        /// <summary>
        /// 导出按钮事件
        /// </summary>
        [Click("#btn_export")]
        private void OnClickExport()
        {
            // The export window does its own work. Closing it leads to no further action here.
            if (DoModal("ExportTradeSplitConsistWindow") != IDOK)
                return;
        }
    }
}
