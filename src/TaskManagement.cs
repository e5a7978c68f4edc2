/*
 * Task management screens for office automation. TaskManagementWindow lists tasks from a paged
 * query labelled with three configured custom property headers and binds the bottom tabs for the
 * selected row. Its buttons and menus open modal dialogs for creating, modifying, cancelling,
 * flagging, reclassifying and exporting tasks. Batch operations first write the selected ids or
 * imported values into the sys_import_tmp table, then call the stored query that reads them, so
 * that write must come first. After a change the task and log lists are refreshed.
 * ExportTaskDetailWindow and ModifyTaskBatchWindow are the export and batch-edit dialogs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "office_automation/task_management.html", Title = "事务管理", Style = Style.WS_DLGFRAME, Width=960, Height=640)]
	class TaskManagementWindow:BaseWindow<Dictionary<string, object>>
	{
        /// <summary>
        /// Error dialog kept after a cancel that had failures, so that OnUnload can close it with
        /// the main window.
        /// </summary>
        protected ErrorListWindow errorWin = null;
        /// <summary>
        /// Keys prop1 to prop3 mapped to their configured display names. These names become column
        /// headers for the paged query and button labels.
        /// </summary>
        private Dictionary<string, string> taskCustomHeaders;
        /// <summary>
        /// Selects which query OnClickSearch runs; only value 1, the sales query, is handled.
        /// </summary>
        private int orderType = 1;

        public TaskManagementWindow() : base()
		{
		}

		protected override void OnLoad()
		{
            // For each of the three custom properties, the configured name labels the column
            // header and the filter select, and the select is bound to cfg type 100+i, i.e. 101,
            // 102, 103.
            taskCustomHeaders = new Dictionary<string, string>();
            for (int i = 1; i <= 3; i++)
            {
                Q("#prop" + i).SetText(Cache.GetCfg("oa_task_prop" + i, string.Empty), true);
                taskCustomHeaders["prop" + i] = Cache.GetCfg("oa_task_prop" + i, string.Empty);
                Q("#sel_task_prop" + i).SetText(Cache.GetCfg("oa_task_prop" + i, string.Empty), true);
                Q("#sel_prop" + i).DbBindSelect("cfg_custom_prop_abled_get_by_type", 100 + i);
            }
            // Reads the key filled by the loop above, so this must stay after the loop.
            Q("#btn_search_by_prop1s").SetText("根据" + taskCustomHeaders["prop1"] + "批量筛选", true);
            // Attaches the detail and log lists to their queries before the first search runs.
            Q("#detail_list").Xcall("attach", "oa_task_detail_get_by_taskid");
            Q("#log_list").Xcall("attach", "oa_task_get_log");
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
                errorWin = null;
            }
            taskCustomHeaders = null;
        }

        [ClickTR("#task_list")]
        void OnClickTaskListTr()
        {
            Element choose = Q("#task_list >tr:checked");
            if (choose == null)
            {
                return;
            }
            long task_id = choose.RecId();
            // Gathers the row's field inputs, skipping those marked not_update or not_insert, and
            // adds the row's image_urls so the image tab can render them.
            Dictionary<string, object> pars = choose.Inputs("[field]:not([not_update]):not([not_insert])");
            pars["image_urls"] = choose.GetData("image_urls", string.Empty);
            Q("#log_list").DbBind("oa_task_get_log", task_id);
            int flag_id = choose.GetData("flag_id", 0);
            Q("#task_flag").SetValue(flag_id, true);

            // Passes the task id and fields to OnBindTab, which binds only the tab that is open.
            BindTab("#bottom_tabs", OnBindTab, task_id, pars);
        }

        [DblClickTR("#task_list")]
        private void OnClickSalesTradeDetail()
        {
            Element choose = Q("#task_list >tr:checked");
            if (choose == null)
            {
                return;
            }
            // Only order_type 1, the sales order type, has a detail view. A zero order_id opens
            // nothing.
            int order_type = choose.GetData("order_type", 0);
            if (order_type != 1)
            {
                Alert("仅支持销售订单类型的事务查看详情");
                return;
            }
            int sales_trade_id = choose.GetData("order_id", 0);
            if (sales_trade_id != 0)
            {
                this.DoModal<SalesTradeDetailWindow, int>(null, sales_trade_id);
            }
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Re-runs the row handler so that the newly expanded tab is bound to the current
            // selection.
            OnClickTaskListTr();
        }

        private void OnBindTab(string name, Element el,long taskId,Dictionary<string, object> pars)
		{
			switch(name)
			{
				case "task_detail":
					Q("#detail_list").DbBind("oa_task_detail_get_by_taskid", taskId);
					break;
                case "task_image":
                    // Clears pictures and buttons left by the previously shown task before adding
                    // new ones.
                    S("#image_area >picture").Destroy();
                    S("#image_area >btn").Destroy();
                    if (pars["image_urls"].ToString() != string.Empty)
                    {
                        el = Q("#image_area");
                        // The URLs form a comma-separated list and empty entries are skipped; e.g.
                        // "a.jpg,,b.jpg" yields two pictures.
                        string[] image_urls = pars["image_urls"].ToString().Split(',');
                        foreach (var url in image_urls)
                        {
                            if (url != string.Empty)
                            {
                                Element image = new Element("picture");
                                ImageService.SetElement(image, url);
                                el.Append(image);
                            }
                        }
                    }
                    break;
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects the [qp] inputs in the filter bar as query parameters.
            var sqlParams = ToQueryParam(".flat_bar", "[qp]");
            switch (orderType)
            {
                case 1:
                    Q("#task_list").DbPageBind2("oa_task_sales_query", taskCustomHeaders, sqlParams);
                    break;
            }
        }

        [MouseClick("#btn_search_by_stockout_nos,#btn_search_by_logistics_nos,#btn_search_by_trade_nos,#btn_search_by_prop1s")]
        void OnSearchByMore(Element e)
        {
            string column_name = string.Empty;
            string type = string.Empty;
            // Each button id picks the column label shown in the import dialog and the query flag
            // that tells oa_task_sales_query to filter by the imported values.
            string id = e.Attr("id");
            if (id.Equals("btn_search_by_stockout_nos"))
            {
                column_name = "出库单号";
                type = "more_stockout_nos";
            }
            else if (id.Equals("btn_search_by_trade_nos"))
            {
                column_name = "订单编号";
                type = "more_trade_nos";
            }
            else if (id.Equals("btn_search_by_logistics_nos"))
            {
                column_name = "物流单号";
                type = "more_logistics_nos";
            }
            else if (id.Equals("btn_search_by_prop1s"))
            {
                column_name = taskCustomHeaders["prop1"];
                type = "more_prop1s";
            }
            var args = new Dictionary<string, object>();
            args["column_name"] = column_name;
            if (this.DoModal<ExcelColumnImportWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                // Stores the imported values in the temp table. The query then runs with the
                // chosen flag set to 1 so it reads them.
                DB.Exec("sys_import_tmp", JSON.Stringify(args["params_list"]));
                Q("#task_list").DbPageBind("oa_task_sales_query", ToQueryParam(".flat_bar", new Dictionary<string, object>() { { type, 1 } }, "[qp]"));
            }
        }

        [Click("#btn_new")]
        void OnNewTask()
        {
            // Opens the create dialog with this window's own args; both lists are refreshed only
            // when it returns IDOK.
            if (this.DoModal<NewTaskWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                Q("#task_list").Xcall("refresh");
                Q("#log_list").Xcall("refresh");
            }
        }

        [Click("#btn_modify")]
        [Command("#mnu_modify")]
        void OnModifyTask()
        {
            var task_ids = Q("#task_list").SelectedRowsId(false);
            if (task_ids.Count == 0)
            {
                Alert("请选择事务");
                return;
            }
            // A single selection opens the full editor; several selections go to the batch dialog,
            // which needs one shared status.
            if (task_ids.Count == 1)//修改
            {
                var arg = new Dictionary<string, object>();
                // Status 30 is treated as cancelled, as the alert says.
                if (Q("#task_list > tr:checked").GetData("status", 0) == 30)
                {
                    Alert("事务已取消，不能修改");
                    return;
                }
                arg["rec_id"] = task_ids[0];
                arg["is_modify"] = 1;
                if (this.DoModal<NewTaskWindow, Dictionary<string, object>>(null, arg) != IDOK)
                {
                    return;
                }
            }
            else
            {
                bool not_same = true;
                int status = -1;
                // Takes the status of the first checked row; the callback returns true to stop at
                // the first row whose status differs, which sets the flag to false.
                Q("#task_list").ForEach(delegate (Element element)
                {
                    if (status == -1)
                    {
                        status = element.GetData("status", 0);
                    }
                    else
                    {
                        if (status != element.GetData("status", 0))
                        {
                            not_same = false;
                            return true;
                        }
                    }
                    return false;
                }, "tr:checked");
                if (!not_same)
                {
                    Alert("所选事务状态不一致,请重新选择!");
                    return;
                }
                if(status == 30)
                {
                    Alert("事务已取消，不能修改");
                    return;
                }
                // Passes the shared status, which presets the batch dialog, and the ids, which the
                // dialog writes to the temp table on save.
                Dictionary<string, object> args = new Dictionary<string, object>() { { "status", status }, { "ids", task_ids } };
                if (this.DoModal<ModifyTaskBatchWindow, Dictionary<string, object>>(null, args) != IDOK)
                {
                    return;
                }
            }
            Q("#task_list").Xcall("refresh");
            Q("#log_list").Xcall("refresh");
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // Opens the flag editor for flag type 20, then refreshes both flag pickers so that
            // edits appear in them.
            this.DoModal<FlagWindow, int>(null, 20);
            Q("#task_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh");
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            if (DoModal("ExportTaskDetailWindow") != IDOK)
            {
                return;
            }
        }

        [Click("#btn_task_cancel")]
        [Command("#mnu_task_cancel")]
        void OnClickTaskHandle(Element e)
        {
            List<long> task_ids = Q("#task_list").SelectedRowsId(false);
            if (task_ids.Count <= 0)
            {
                Alert("请选择事务！");
                return;
            }
            if (!Confirm("确定要取消选定的事务吗？"))
                return;

            RowSet error_list = null;
            var arg = new Dictionary<string, object>();
            arg["title"] = "取消原因";
            arg["type"] = 8;
            // Reason dialog of type 8; it puts the chosen reason id into arg["id"], and 0 means
            // none was chosen.
            if (this.DoModal<ReasonSelectWindow, Dictionary<string, object>>(null, arg) != IDOK)
            {
                return;
            }
            int reason_id = (int)arg["id"];
            if (reason_id == 0)
            {
                Alert("请选择或者添加取消原因");
                return;
            }
            // The ids go into the temp table first, because oa_task_cancel reads them from there
            // and returns one row per task it could not cancel.
            DB.Exec("sys_import_tmp", JSON.Stringify(task_ids));
            error_list = DB.Rows("oa_task_cancel", reason_id);
            if (error_list.Count != 0)
            {
                // On any failure the lists are not refreshed and the error window is kept in
                // errorWin.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "失败列表",
                    Head = new TupleList() { { "task_no", "事务编号" }, { "error", "错误原因" } },
                    Rows = error_list
                });
            }
            else
            {
                Q("#task_list").Xcall("refresh");
                Q("#log_list").Xcall("refresh");
            }
        }

        [SelectChanged("#task_flag")]
        [Command("#mnu_chg_flag li")]
        void OnChgTaskFlag(Element e)
        {
            // When the select's chosen option has the unuse attribute, the select is reset to 0
            // and nothing is changed; menu items skip this check.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0, true);
                return;
            }

            // A menu item carries the flag in its value attribute, while the select provides its
            // integer value.
            int flag_id = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            List<long> task_ids = Q("#task_list").SelectedRowsId(false);
            if (task_ids.Count == 0)
            {
                return;
            }
            if (!Confirm("确定要修改选定行的标记？"))
                return;
            DB.Exec("sys_import_tmp", JSON.Stringify(task_ids));
            DB.Exec("oa_task_change_flag", flag_id);
            Q("#task_list").Xcall("refresh");
            Q("#log_list").Xcall("refresh");
        }

        [Command("#mnu_chg_class li")]
        void OnChgTaskClass(Element e)
        {
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0, true);
                return;
            }

            int task_new_class = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            List<long> task_ids = Q("#task_list").SelectedRowsId(false);
            if (task_ids.Count == 0)
            {
                return;
            }
            if (!Confirm("确定要修改选定行的分类？"))
                return;
            // Here the ids are passed as an imported array string in the call rather than through
            // the temp table.
            string task_ids_xml = DB.ImportArray(task_ids);
            DB.Exec("oa_task_chg_class", task_ids_xml, task_new_class);
            Q("#task_list").Xcall("refresh");
            Q("#log_list").Xcall("refresh");
        }
    }

    /// <summary>
    /// Export dialog that runs the export query with export_detail=1 and saves the bound list
    /// through ExportListView.
    /// </summary>
    [WindowAttribute(Title = "导出事务明细", View = "office_automation/task_detail_export.html", Style = Style.WS_DLGFRAME, Width = 1024, Height = 768)]
    public class ExportTaskDetailWindow : BaseWindow<object>
    {
        /// <summary>
        /// Same three configured property names as in TaskManagementWindow, used as headers for the
        /// export list.
        /// </summary>
        private Dictionary<string, string> taskCustomHeaders;

        public ExportTaskDetailWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            taskCustomHeaders = new Dictionary<string, string>();
            for (int i = 1; i <= 3; i++)
            {
                Q("#prop" + i).SetText(Cache.GetCfg("oa_task_prop" + i, string.Empty), true);
                taskCustomHeaders["prop" + i] = Cache.GetCfg("oa_task_prop" + i, string.Empty);
                Q("#sel_prop" + i).DbBindSelect("cfg_custom_prop_abled_get_by_type", 100 + i);
            }
            Q("#btn_search_by_prop1s").SetText("根据" + taskCustomHeaders["prop1"] + "批量筛选", true);
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The export_detail=1 flag is always added to the filter-bar parameters.
            var sqlParams = ToQueryParam(".flat_bar", new Dictionary<string, object>() { { "export_detail", 1 } }, "[qp]");
            Q("#oa_task_detail_list").DbPageBind2("oa_task_sales_export_query", taskCustomHeaders, sqlParams);
        }

        [Click("#btn_export")]
        private void OnExport()
        {
            ExportListView("#oa_task_detail_list");
        }

        [MouseClick("#btn_search_by_stockout_no,#btn_search_by_prop1s")]
        void OnSearchByMore(Element e)
        {
            string title = string.Empty;
            string column_name = string.Empty;
            string type = string.Empty;
            string id = e.Attr("id");
            
            if (id.Equals("btn_search_by_stockout_no"))
            {
                title = "导入出库单号";
                column_name = "出库单号";
                type = "more_stockout_no";
                
            }
            else if (id.Equals("btn_search_by_prop1s"))
            {
                title = "导入" + taskCustomHeaders["prop1"];
                column_name = taskCustomHeaders["prop1"];
                type = "more_prop1s";
            }
            var args = new Dictionary<string, object>();
            // Preset values for the import dialog: no source ids and separator index 0.
            args["src_tids"] = string.Empty;
            args["separator_index"] = 0;
            args["title"] = title;
            args["column_name"] = column_name;
            if (this.DoModal<ExcelColumnImportWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                List<string> src_tids_list = new List<string>();
                // Casts every imported value to string, so a non-string entry would throw
                // InvalidCastException.
                string[] buffer = ((List<object>)args["params_list"]).Cast<string>().ToArray();
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (!string.IsNullOrEmpty(buffer[i]))
                    {
                        string src_tid = buffer[i].Trim();
                        // Any trimmed value longer than 39 characters aborts the whole import,
                        // since such a value usually means the separator split the input wrongly.
                        if (src_tid.Length > 39)
                        {
                            Alert(column_name + "过长，请检查分隔符是否正确。");
                            return;
                        }
                        // Keeps the first occurrence of each exact value so that repeats are not
                        // written twice.
                        if (!src_tids_list.Contains(buffer[i]))
                        {
                            src_tids_list.Add(buffer[i]);
                        }
                    }
                }
                // The temp table must be filled before the query, which runs with the chosen flag
                // and export_detail both set to 1.
                DB.Exec("sys_import_tmp", JSON.Stringify(src_tids_list));
                Q("#oa_task_detail_list").DbPageBind("oa_task_sales_export_query", ToQueryParam(".flat_bar", new Dictionary<string, object>() { { type, 1 }, { "export_detail", 1 } }, "[qp]"));
            }
        }
    }

    /// <summary>
    /// Batch edit dialog. It is given a shared status and a list of task ids in args, and it saves
    /// a status and remark for all of those tasks at once.
    /// </summary>
    [WindowAttribute(View = "office_automation/modify_task_batch.html", Title = "批量修改事务", Style = Style.WS_DLGFRAME, Width = 600, Height = 400)]
    internal class ModifyTaskBatchWindow : BaseWindow<Dictionary<string, object>>
    {
        public ModifyTaskBatchWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            // Presets the status selector from args when a status was passed.
            if (args != null && args.ContainsKey("status"))
            {
                int status = args["status"].ToInteger();
                Q("[field='status']").SetValue(status, true);
            }
            // Reason select bound to reason class 11; the same class is used by OnClickAdd.
            Q("#sel_item").Xcall("bind_select", "cfg_oper_reason_get_by_class", 11);
        }

        [Click("#btn_save")]
        void OnSave()
        {
            object status = Q("[field='status']").GetValue();
            // Line breaks in the remark are turned into single spaces.
            string remarks = Q("#task_content").StringValue.Replace("\r\n", " ");
            // Writes the ids to the temp table before oa_task_modify_batch, which reads them from
            // there.
            DB.Exec("sys_import_tmp", JSON.Stringify(args["ids"]));
            try
            {
                DB.Exec("oa_task_modify_batch", status, remarks);
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open without returning IDOK, so the caller does not
                // refresh.
                ShowException(ex);
                return;
            }
            Alert("保存成功");
            EndDialog(IDOK);
        }

        [Click("#btn_add")]
        void OnClickAdd()
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["reason_type"] = 11;
            this.DoModal<ReasonListWindow, Dictionary<string, object>>(null, args);
            // Refreshes the select so that reasons added in the list dialog can be picked.
            Q("#sel_item").Xcall("refresh");
        }

        [SelectChanged("#sel_item")]
        void OnChangedItem(Element e)
        {
            object reason_id = e.GetValue();
            // Fills the content box with the chosen reason's title; when no row comes back the
            // text is left as it was.
            Row row = DB.Row("cfg_oper_reason_get_name", reason_id);
            if (row != null)
            {
                Q("#task_content").SetValue(row["title"].ToString(), true);
            }
        }
    }
}
