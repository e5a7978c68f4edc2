/*
 * Lists print batch policies and lets the user add, modify, copy, enable, disable and delete them,
 * or create batches from them by hand. The int window argument sets the mode. When it is positive,
 * elements marked not_new are hidden and the personal batch toggle is shown. Otherwise the manual
 * batch menus and the toggle are hidden. The argument is also sent to the list query as new_batch.
 * Each batch action first stages the selected record ids through sys_import_tmp, then runs a
 * procedure that takes no ids. After any change succeeds, the list is refreshed.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    ///  打印批次策略
    /// </summary>
    [Window(Title = "打印批次策略", 
        View = "setting/strategy/printbatch/print_batch_policy.html",
        Style = Style.WS_POPUPWINDOW | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    class PrintBatchPolicyWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            if (args > 0)
            {
                S("[not_new]").SetStyleAttr("display", "none");
                // The stored setting is compared as text, so only a value whose string form is "1"
                // checks the toggle. A missing setting falls back to 0, which leaves it unchecked.
                Q("#personal_batch").SetValue(LDB.Cfg.Get("personal_batch_policy", 0).ToString() == "1" ? true : false);
            }
            else
            {
                S("#mnu_new_batch,#mnu_print_chg_policy,#personal_batch").SetStyleAttr("display", "none");
            }
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// 查找打印批次策略
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The filter fields under .flat_bar are merged with new_batch, so the list query
            // always knows which mode the window was opened in.
            string query_param = ToQueryParam(".flat_bar",
                 new Dictionary<string, object>()
                 {
                     { "new_batch", args }
                 }, "[qp]");
            Q("#print_batch_list").DbPageBind("cfg_print_batch_policy_query", query_param);
        }

        [ButtonStateChanged("#personal_batch")]
        private void OnShowPersonalBatch()
        {
            OnClickSearch();
            // The list is queried again before the new toggle value is saved to the local config.
            LDB.Cfg.Set("personal_batch_policy", Q("#personal_batch").GetValue());
        }

        /// <summary>
        /// 按钮：新增策略
        /// </summary>
        [Click("#btn_add_policy")]
        private void OnClickAddPolicy()
        {
            if (DoModal("PrintBatchPolicyEditWindow") == 1)
            {
                Q("#print_batch_list").Xcall("refresh");
            }
        }
        /// <summary>
        /// 按钮：修改策略
        /// </summary>
        [Click("#btn_chg_policy")]
        [DblClickTR("#print_batch_list")]
        [Command("#mnu_chg_policy,#mnu_print_chg_policy")]
        private void OnChgPolicy(Element e)
        {
            // Editing defaults to operateType 1. It switches to 0 only when the event comes from
            // the table itself, that is a row double-click, while the window runs in the
            // positive-argument mode. Buttons and menus keep 1.
            int operateType = 1;
            if (e.TagName == "table" && args > 0)
            {
                operateType = 0;
            }
            // Takes the checked row even if it is hidden. The copy action instead skips hidden
            // rows.
            Element select_tr = Q("#print_batch_list > tr:checked");
            if (select_tr == null)
            {
                Alert("请选择要修改的策略");
                return;
            }
            var dic = new Dictionary<string, object>()
            {
                { "operateType", operateType},
                { "RecId", select_tr.RecId().ToInteger() },
            };
            // The list is refreshed only when the edit dialog returns 1. Any other result leaves
            // the list as it was.
            if (DoModal<PrintBatchPolicyEditWindow, Dictionary<string, object>>(null, dic) != 1)
            {
                return;
            }
            Q("#print_batch_list").Xcall("refresh");

        }
        /// <summary>
        /// 按钮：批量停用策略
        /// </summary>
        [Click("#btn_disable_policy")]
        [Command("#mnu_disable_policy")]
        private void OnDisabledPolicy()
        {
            // 获取列表选中的行
            List<long> rec_ids = Q("#print_batch_list").SelectedRowsId(false);
            if (!JudgeSelectedPolicy(rec_ids, "停用"))
            {
                return;
            }
            // The disable procedure takes no ids, so this staging call must run first and in this
            // order. If it were skipped, the procedure would act on whatever ids were staged
            // earlier.
            DB.Exec("sys_import_tmp", rec_ids.Stringify());
            DB.Exec("cfg_print_batch_policy_disable");
            Alert("停用打印批次策略成功");
            Q("#print_batch_list").Xcall("refresh");
        }
        /// <summary>
        /// 按钮：批量启用策略
        /// </summary>
        [Click("#btn_able_policy")]
        private void OnAblePolicy()
        {
            // 获取列表选中的行
            List<long> rec_ids = Q("#print_batch_list").SelectedRowsId(false);
            if (!JudgeSelectedPolicy(rec_ids, "启用"))
            {
                return;
            }
            DB.Exec("sys_import_tmp", rec_ids.Stringify());
            DB.Exec("cfg_print_batch_policy_enable");

            Alert("启用打印批次策略成功");
            Q("#print_batch_list").Xcall("refresh");
        }

        /// <summary>
        /// Returns false, with an alert, when no rows are selected. It also returns false when the
        /// user declines the confirmation. The Operator text is placed into both messages, for
        /// example "停用" gives "请选择要停用的打印批次策略".
        /// </summary>
        bool JudgeSelectedPolicy(List<long> ids, string Operator)
        {
            if (ids.Count == 0)
            {
                Alert("请选择要" + Operator + "的打印批次策略");
                return false;
            }
            if (!Confirm("是否确认" + Operator + "选中的打印批次策略"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 按钮：删除策略
        /// </summary>
        [Click("#btn_del_policy")]
        [Command("#mnu_del_policy")]
        private void OnClickDelPolicy()
        {
            List<long> rec_ids = Q("#print_batch_list").SelectedRowsId(false);
            if (!JudgeSelectedPolicy(rec_ids, "删除"))
            {
                return;
            }
            // Same staging order as the enable and disable actions: the ids are staged before the
            // delete procedure, which reads them from there.
            DB.Exec("sys_import_tmp", rec_ids.Stringify());
            DB.Exec("cfg_print_batch_policy_delete");

            Alert("删除打印批次策略成功");
            Q("#print_batch_list").Xcall("refresh");
        }
        /// <summary>
        /// 按钮：复制策略保存
        /// </summary>
        [Click("#btn_copy_policy")]
        void OnClickCopy(Element e)
        {
            // Unlike modify, copy ignores checked rows that are hidden. It opens the edit dialog
            // with operateType 2.
            Element select_tr = Q("#print_batch_list > tr:checked:not([hidden])");
            if (select_tr == null)
            {
                Alert("请选择要复制的策略");
                return;
            }
            var dic = new Dictionary<string, object>()
            {
                { "operateType", 2 },
                { "RecId", select_tr.RecId().ToInteger() },
            };
            if (DoModal<PrintBatchPolicyEditWindow, Dictionary<string, object>>(null, dic) != 1)
            {
                return;
            }
            Q("#print_batch_list").Xcall("refresh");
        }

        /// <summary>
        /// 手动执行打印批次策略
        /// </summary>
        [Click("#btn_new_batch")]
        [Command("#mnu_new_batch")]
        private void OnClickNewBatch()
        {
            List<long> recIds = Q("#print_batch_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择打印批次策略");
                return;
            }
            if (!Confirm("确认要手动生成批次？"))
            {
                return;
            }
            // Staging and batch creation run inside one Protect scope. The scope is disposed on
            // every exit from the block, including the early return.
            using (DB.Protect(false, 180000))
            {
                DB.Exec("sys_import_tmp", recIds.Stringify());
                var rows = DB.Rows("cfg_print_batch_policy_manual_create");
                // Any returned row counts as a failure report. The rows are shown in the error
                // list, keyed by policy_id with number, name and message columns. An empty result
                // means every selected policy succeeded.
                if (rows.Count > 0)
                {
                    ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "手动执行打印批次策略",
                        Key = "policy_id",
                        Head = new TupleList()
                        {
                            { "policy_no", "策略编号" },
                            { "policy_name", "策略名称" },
                            { "message", "执行结果" },
                        },
                        Rows = rows
                    });
                    // Returning here skips both the success alert and the list refresh.
                    return;
                }
            }
            Alert("生成批次成功");
            Q("#print_batch_list").Xcall("refresh");
        }
    }
}
