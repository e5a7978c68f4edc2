/*
 * Implements two windows for sales stock-out workbenches. The query window lists workbenches from
 * the filter bar. The selected row feeds the bottom tabs, which hold pick lists still in progress,
 * finished pick lists and the workbench log. The same window can force-unbind one pick list,
 * import workbenches, and disable or enable the selected workbenches, staging their ids in
 * sys_import_tmp before the matching query runs. The edit dialog takes a workbench id, or 0 for a
 * new one. It inserts or updates the record and clears a cached workbench list on save.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Control;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stockout_sales_workbench_mgr.html", Title = "工作台管理", Style = Style.WS_OVERLAPPEDWINDOW, Width = 1024, Height = 768)]
    class StockoutWorkbenchQueryWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Error list window opened by OnClickDisable; OnUnload closes it.
        /// </summary>
        Window errorWin;
        public StockoutWorkbenchQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            // Attaches each tab list to the query that OnBindTab uses to fill it.
            Q("#picking_print_list").Xcall("attach", "stockout_pick_by_workbench_id");
            Q("#picking_print_finish_list").Xcall("attach", "stockout_pick_finished_by_workbench_id");
            Q("#workbench_log_list").Xcall("attach", "stockout_workbench_log");
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch() 
        {
            // The paged list is bound with the [qp] fields collected from .flat_bar.
            var qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#workbench_list").DbPageBind("stockout_sales_workbench_query", qp);
        }
        
        protected override void OnUnload()
        {
            // On unload, a still-open error window is ended with 1, and a DbException while doing
            // so is ignored.
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(1);
            }
            catch (DbException) { }
        }

        [Click("#btn_new")]
        void OnclickNewWorkbench()
        {
            // Argument 0 opens the editor for a new workbench; the list is reloaded only on result
            // 1.
            var bRet = DoModal<WorkbenchEditWindow, int>(null, 0);
            if (bRet == 1)
            {
                Q("#workbench_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg")]
        [DblClickTR("#workbench_list")]
        [Command("#mnu_chg")]
        void OnClickChange()
        {
            var tr = Q("#workbench_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择修改的工作台");
                return;
            }

            // Workbenches whose status is not 0 are refused; a row without status data counts as
            // 0.
            if (tr.GetData("status", 0) != 0)
            {
                Alert("非空闲状态不可修改");
                return;
            }
            var recId = tr.RecId();

            var bRet = DoModal<WorkbenchEditWindow, int>(null, recId.ToInteger());
            if (bRet == 1)
            {
                // After a save, only the edited row is rebound from stockout_sales_workbench_get
                // instead of the whole list being reloaded.
                tr.Bind("stockout_sales_workbench_get", recId);
            }
        }

        [ClickTR("#workbench_list")]
        void OnClickWorkbenchList()
        {
            var tr = Q("#workbench_list>tr:checked");
            if (tr == null)
                return;

            // The record id of the selected row is narrowed to int to match the OnBindTab
            // signature.
            int workbenchId = (int)Q("#workbench_list").SelectedRow().RecId();
            BindTab("#bottom_tabs", new Action<string, Element, int>(this.OnBindTab), workbenchId);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Expanding the tabs rebinds them for the checked workbench row.
            OnClickWorkbenchList();
        }

        void OnBindTab(string name, Element el, int workbenchId)
        {
            switch (name)
            {
                case "picking_print_detail":
                    // All three tabs use paged binds keyed by the workbench id.
                    el.Q("#picking_print_list").DbPageBind("stockout_pick_by_workbench_id", workbenchId);
                    break;
                case "picking_print_finish_detail":
                    el.Q("#picking_print_finish_list").DbPageBind("stockout_pick_finished_by_workbench_id", workbenchId);
                    break;
                case "workbench_log":
                    el.Q("#workbench_log_list").DbPageBind("stockout_workbench_log", workbenchId);
                    break;
            }
        }

        [Command("#mun_unbind_one")]
        void OnClickForceReleaseOne()
        {
            // Needs a checked row in the in-progress pick list and a confirmation.
            var tr = Q("#picking_print_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择要取消关联的分拣单");
                return;
            }
            if (!Confirm("确定强制取消关联分拣单吗"))
                return;

            var pickListId = Q("#picking_print_list").SelectedRow().RecId();
            try
            {
                // Any exception is shown as text and stops the method, so neither the success
                // alert nor the refresh happens.
                DB.Exec("stockout_workbench_unbind_pick_order_one", pickListId);
            }
            catch (Exception ex)
            {
                Alert(ex.ToString());
                return ;
            }

            Alert("强制取消关联成功");

            Q("#picking_print_list").Xcall("refresh");
        }

        [Click("[import_code='import_workbench'] button")]
        void OnImport(Element btn)
        {
            // The import result is either a dictionary with an "error" text or an integer count,
            // where 0 means failure.
            var rsImport = Q("[import_code=import_workbench]").Xcall("import", 0);
            if (rsImport is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)rsImport)["error"]);
                return;
            }
            else if (rsImport.ToInteger() == 0)
            {
                Alert("导入失败");
                return;
            }

            Q("#workbench_list").Xcall("refresh");
        }

        [Click("#btn_disable")]
        [Command("#mnu_disable")]
        void OnClickDisable()
        {
            var ids = Q("#workbench_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要停用的工作台");
                return;
            }

            // Selected ids go to sys_import_tmp as JSON before stockout_workbench_disable reads
            // the batch.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            var tbRet = DB.Rows("stockout_workbench_disable");
            Q("#workbench_list").Xcall("refresh");

            // Returned rows list the workbenches that could not be disabled. They appear in an
            // error window keyed by rec_id, and that window stays referenced in errorWin.
            if (tbRet.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "停用失败原因",
                    Key = "rec_id",
                    Head = new TupleList
                    {
                        {"workbench_no", "工作台编号"},
                        {"error", "错误原因"}
                    },
                    Rows = tbRet
                });
            }
            else
            {
                Alert("停用成功");
            }
        }

        [Click("#btn_enable")]
        void OnAblePolicy()
        {
            var ids = Q("#workbench_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要启用的工作台");
                return;
            }

            // Same staging as disable, but the enable call returns no failure rows, so success is
            // always reported.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("stockout_workbench_enable");

            Alert("启用工作台成功");
            Q("#workbench_list").Xcall("refresh");
        }
    }

    [Window(View = "stock_out/stockout_sales/stockout_workbench_edit.html", Title = "工作台编辑", Style = Style.WS_OVERLAPPEDWINDOW, Width = 600, Height = 500)]
    class WorkbenchEditWindow : BaseWindow<int>
    {
        public WorkbenchEditWindow() { }

        protected override void OnLoad()
        {
            // Editing an existing workbench loads its data and locks the number and warehouse
            // fields; the is_disabled field is hidden.
            if (args > 0)
            {
                Q("#workbench_info").DbBind("stockout_sales_workbench_get", args);
                Q("[field='workbench_no']").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("[field='warehouse_id']").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("[field='is_disabled']").SetStyleAttr("display", "none");
            }
            else
            {
                SetTitle("新建工作台");
            }

            // Runs after the bind, so for an existing record it reads the loaded type. When the
            // type is 1, #examine_type is shown.
            if (Q("[field='workbench_type']").IntegerValue == 1)
            {
                Q("#examine_type").SetStyleAttr("display", "block");
            }
        }
        void UnLoad()
        {

        }

        /// <summary>
        /// 分类界面弹出
        /// </summary>
        [Click("#btn_add_class")]
        void OnClickNewClass()
        {
            // The NewClassWindow gets argument 4. When it returns 1, the group_id selector is
            // refreshed to show the new class.
            if (DoModal<NewClassWindow, int>(null, 4) == 1)
            {
                Q("[field='group_id']").Xcall("refresh");
            }
        }

        /// <summary>
        /// 保存返回
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            int recId = args;

            // An empty workbench name is rejected before any database call.
            if (Q("[field='workbench_name']").StringValue == string.Empty)
            {
                Alert("工作台名称不能为空");
                return;
            }

            try
            {
                if (recId.ToBool())
                {
                    Q("#workbench_info").DbUpdate("stockout_workbench_update", recId);
                }
                else
                {
                    Q("#workbench_info").DbInsert("stockout_workbench_insert");
                }
            }
            catch (DbException ex)
            {
                // Maps unique-index violations to messages for a duplicate workbench number or
                // name; the dialog stays open.
                this.ShowException(ex, new Dictionary<string, string> {
                    {"UNI_stockout_sales_workbench_no", "工作台编号不能重复"},
                    {"UNI_stockout_sales_workbench_name", "工作台名称不能重复"}
                });
                return;
            }

            Alert("保存成功");
            // Drops the cached workbench_class_list_all result so that later reads load it again,
            // then closes with 1.
            RaldeRix.Model.Cache.RemoveSQL("workbench_class_list_all");
            EndDialog(1);
        }

    }
}
