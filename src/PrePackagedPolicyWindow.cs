/*
 * Main list of pre-packaged policies, with search, add, edit, import, export, enable, disable and
 * detail maintenance. The list is queried page by page from the flat bar's [qp] inputs. Clicking a
 * row, or expanding a bottom tab, binds that tab for the checked row's id through OnBindTab. Bulk
 * actions stage the selected ids with sys_import_tmp first, then call a procedure that is given no
 * ids itself. Dialogs that return 1 lead to a refresh of the affected list.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(Title = "预打包策略",
        View = "setting/strategy/prepackaged/pre_packaged_policy.html",
        Style = Style.WS_OVERLAPPED,
        Width = 960, Height = 640)]
    class PrePackagedPolicyWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The two bottom lists are attached to the same procedures that OnBindTab binds them
            // with.
            Q("#pre_packaged_detail_list").Xcall("attach", "cfg_pre_packaged_policy_detail_get");
            Q("#pre_packaged_specific_mode_list").Xcall("attach", "cfg_pre_packaged_policy_specific_mode_get");
            // The first search runs on load, so the list is filled when the window opens.
            this.OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Only inputs marked [qp] inside .flat_bar become query parameters.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#pre_packaged_list").DbPageBind("cfg_pre_packaged_policy_query", param);
        }

        [Click("#btn_add_policy")]
        void OnClickAddPolicy()
        {
            if (DoModal("PrePackagedPolicyEditWindow") == 1)
            {
                Q("#pre_packaged_list").Xcall("refresh");
            }
        }

        [Click("[import_code='pre_package_policy'] button")]
        void OnImport(Element btn)
        {
            // A dictionary result carries an error message, which is shown. A result that converts
            // to 0 means failure. Anything else refreshes the list.
            var result = Q("[import_code='pre_package_policy']").Xcall("import", 0);
            if (result is Dictionary<string, object>)
            {
                this.Alert((string)((Dictionary<string, object>)result)["error"], false, "星河仓储");
            }
            else if (result.ToInteger() == 0)
            {
                this.Alert("导入失败", false, "星河仓储");
            }
            else
            {
                Q("#pre_packaged_list").Xcall("refresh");
            }
        }

        //修改预打包策略
        [Click("#btn_chg_policy"), DblClickTR("#pre_packaged_list")]
        void OnChgPolicy()
        {
            Element tr = Q("#pre_packaged_list > tr:checked");
            if (tr == null)
            {
                this.Alert("请选择要修改的策略", false, "星河仓储");
                return;
            }
            // The checked row's RecId becomes the edit window's int argument, so that window loads
            // this policy. A double-click on a row takes the same path.
            if (DoModal<PrePackagedPolicyEditWindow, int>(null, tr.RecId().ToInteger()) == 1)
            {
                Q("#pre_packaged_list").Xcall("refresh");
            }
        }

        //停用预打包策略
        [Click("#btn_disable_policy")]
        void OnDisabledPolicy()
        {
            var ids = Q("#pre_packaged_list").SelectedRowsId();
            // Returns early on an empty selection or a declined confirm. Otherwise the ids are
            // staged just before the disable procedure, which takes no arguments.
            if (!JudgeSelectedPolicy(ids, "停用"))
            {
                return;
            }

            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("cfg_pre_packaged_policy_disable");
            this.Alert("停用预打包策略成功", false, "星河仓储");
            Q("#pre_packaged_list").Xcall("refresh");
        }

        //启用预打包策略
        [Click("#btn_able_policy")]
        void OnAblePolicy()
        {
            var ids = Q("#pre_packaged_list").SelectedRowsId();

            // Same staging order as disable, with the enable procedure.
            if (!JudgeSelectedPolicy(ids, "启用"))
            {
                return;
            }

            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("cfg_pre_packaged_policy_enable");
            this.Alert("启用预打包策略成功", false, "星河仓储");
            Q("#pre_packaged_list").Xcall("refresh");
        }

        /// <summary>
        /// Returns false after an alert when nothing is selected, or when the user declines.
        /// Operator is the action verb put into both messages.
        /// </summary>
        private bool JudgeSelectedPolicy(List<long> ids, string Operator)
        {
            if (ids.Count == 0)
            {
                this.Alert("请选择要" + Operator + "的预打包策略", false, "星河仓储");
                return false;
            }
            if (!Confirm("是否确认" + Operator + "选中的预打包策略", "星河仓储"))
            {
                return false;
            }
            return true;
        }

        //展开明细
        [ClickTR("#pre_packaged_list")]
        void OnClickTrPrePackagedList()
        {
            // With no checked row nothing is bound, and the tabs keep their content.
            Element el = Q("#pre_packaged_list > tr:checked");
            if (el == null)
            {
                return;
            }
            var rec_id = el.RecId();
            this.BindTab("#bottom_tabs", this.OnBindTab, rec_id);
        }

        /// <summary>
        /// Expanding a tab rebinds it for the currently checked policy.
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            this.OnClickTrPrePackagedList();
        }

        /// <summary>
        /// name selects the tab, and unknown names do nothing. Each case binds its own list by
        /// policyId; for example, pre_packaged_log loads cfg_pre_packaged_policy_log_get for that
        /// id.
        /// </summary>
        void OnBindTab(string name, Element el, long policyId)
        {
            switch (name)
            {
                case "pre_packaged_detail_list":
                    el.Q("#pre_packaged_detail_list").DbBind("cfg_pre_packaged_policy_detail_get", policyId);

                    break;

                case "pre_packaged_specific_mode":
                    el.Q("#pre_packaged_specific_mode_list").DbBind("cfg_pre_packaged_policy_specific_mode_get", policyId);
                    break;

                case "pre_packaged_log":
                    el.Q("#pre_packaged_log_list").DbBind("cfg_pre_packaged_policy_log_get", policyId);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// 导出预打包策略
        /// </summary>
        [Click("#btn_export")]
        void OnClickExport()
        {
            // Neither result of the export dialog leads to any further action.
            if (DoModal("PrePrackagedPolicyExportWindow") == 1)
            {
                return;
            }
        }

        /// <summary>
        /// 添加预打包策略明细
        /// </summary>
        [Click("#btn_add_policy_detail")]
        void OnAddPolicyDetail()
        {
            Element tr = Q("#pre_packaged_list > tr:checked");
            if (tr == null)
            {
                this.Alert("请选择预打包策略", false, "星河仓储");
                return;
            }
            // One detail dictionary is reused. Each pass overwrites spec_id and num and serializes
            // them at once, so each triple holds that pass's values.
            var param = new Dictionary<string, object>();
            var specs = new List<object>();
            var detail = new Dictionary<string, object>();
            param["owner_id"] = tr.GetData("owner_id", 0);
            // The selector gets the policy's owner_id and fills parallel specids and nums lists,
            // where index i of one pairs with index i of the other.
            if (DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, param) == 1)
            {
                for (int i = 0; i < ((List<object>)param["specids"]).Count; i++)
                {
                    detail["spec_id"] = ((List<object>)param["specids"])[i];
                    detail["num"] = ((List<object>)param["nums"])[i];
                    // Each staged triple is [empty, query string of spec_id and num, spec_id]. For
                    // example, two chosen specs stage two triples before the insert runs with the
                    // policy's rec_id.
                    specs.Add(new object[] { string.Empty, Window.ToQueryParam(detail), detail["spec_id"] });
                }

                DB.Exec("sys_import_tmp", JSON.Stringify(specs));
                DB.Row("cfg_pre_packaged_policy_detail_insert", tr.GetData("rec_id", 0));
                this.Alert("添加成功", false, "星河仓储");
                Q("#pre_packaged_detail_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// 删除预打包策略明细
        /// </summary>
        [Click("#btn_del_policy_detail")]
        void OnDelPolicyDetail()
        {
            Element tr = Q("#pre_packaged_list > tr:checked");
            if (tr == null)
            {
                this.Alert("请选择预打包策略", false, "星河仓储");
                return;
            }
            // Detail ids come from the detail list's selection, while the policy id comes from the
            // checked policy row.
            var ids = Q("#pre_packaged_detail_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                this.Alert("请选择要删除的预打包策略明细", false, "星河仓储");
                return;
            }
            if (!Confirm("是否确认删除选中的预打包策略明细", "星河仓储"))
            {
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("cfg_pre_packaged_policy_detail_delete", Q("#pre_packaged_list > tr:checked").GetData("rec_id", 0));
            this.Alert("删除预打包策略明细成功", false, "星河仓储");
            Q("#pre_packaged_detail_list").Xcall("refresh");
        }
    }
}
