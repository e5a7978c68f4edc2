/*
 * Manages production orders in one window. A searchable, paged list is bound to
 * "goods_process_query", and checking a row fills the bottom tabs (materials, products, log, stock
 * in/out, notes) for that row's id. Most batch actions follow the same sequence: read the checked
 * row ids, confirm with the user, write the ids to the temporary import ("sys_import_tmp" or
 * DB.ImportArray), run a named database command, show any returned error rows in an
 * ErrorListWindow, then refresh or rebind the list. OnLoad must fill specCustHeaders before any
 * tab binds, and printing builds one PrintData per order from an order rowset and a detail rowset
 * grouped by process id.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using RaldeRix.Model;
using CommonUtil;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// The window opens with the management page as its view, at 1024×768, with caption and
    /// overlapped-window styles.
    /// </summary>
    [Window(View = "goods/goods_process/process_mgr.html",
        Title = "生产单管理", Style = Style.WS_CAPTION | Style.WS_OVERLAPPEDWINDOW,
        Width = 1024, Height = 768)]
    public class ProcessMgrWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the most recent error list window opened by produce-for-lack, BatchProcess,
        /// OnClickProcessFinish or OnChgSync, so OnUnload can close it; each new error window
        /// replaces the previous reference.
        /// </summary>
        private ErrorListWindow errorWin;
        /// <summary>
        /// Maps keys "prop0" to "prop6" to the configured spec property names; the material and
        /// product lists receive it when attached and when bound, to use for their custom headers.
        /// </summary>
        private Dictionary<string, object> specCustHeaders;

        /// <summary>
        /// These numbers and meanings match the flag values 1 to 4 that OnClickQuickStepProduce
        /// sets for its status, owner, out-warehouse and in-warehouse checks.
        /// </summary>
        public const int PRODUCE_STATUS_ERROR = 1;
        public const int PRODUCE_OWNER_ERROR = 2;
        public const int PRODUCE_OUTWAREHOUSE_ERROR = 3;
        public const int PRODUCE_INWAREHOUSE_ERROR = 4;

        /// <summary>
        /// Attaches the detail lists to their queries before the first search so tab binding later
        /// only supplies a process id, then runs the search so the list is filled when the window
        /// opens.
        /// </summary>
        protected override void OnLoad()
        {
            specCustHeaders = new Dictionary<string, object>();
            // The bound is inclusive, so seven keys, prop0 through prop6, are read from
            // configuration.
            for (int i = 0; i <= 6; ++i)
            {
                specCustHeaders["prop" + i] = Cache.GetCfg("goods_spec_prop" + i);
            }

            Q("#material_list").Xcall("attach2", "goods_process_material_detail_byprocessid", specCustHeaders);
            Q("#product_list").Xcall("attach2", "goods_process_product_detail_byprocessid", specCustHeaders);

            Q("#process_stockinout_list").Xcall("attach", "stockinout_order_selected_by_type");

            OnClickSearch();
        }
        /// <summary>
        /// Closes any open error list window along with this one; a DbException from ending it is
        /// swallowed so unloading still completes.
        /// </summary>
        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null) errorWin.EndDialog(1);
            }
            catch (DbException) { }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Builds the query parameter from the inputs inside ".flat_bar" that carry a qp
            // attribute, then binds the list one page at a time; the note count is cleared and the
            // note list re-attached because no row is selected after a new search.
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#process_list").DbPageBind("goods_process_query", qp);
            Q("#note_count").SetValue(string.Empty);
            Q("#note_list").Xcall("attach", "common_order_note_get");
        }

        /// <summary>
        /// Runs on row click, on tab change, and after a double-click edit. With no checked row it
        /// only clears the note count and leaves the tabs as they are. A count of 0 shows as blank
        /// rather than "0".
        /// </summary>
        [ClickTR("#process_list")]
        private void OnClickTrProcess()
        {
            Element tr = Q("#process_list > tr:checked");
            if (tr == null)
            {
                Q("#note_count").SetValue(string.Empty);
                return;
            }

            long processId = tr.RecId();
            int noteCount = tr.GetData("note_count", 0);
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);

            // BindTab calls OnBindTab with the current tab's name and element, passing the checked
            // row's id through.
            BindTab("#bottom_tabs", OnBindTab, processId);
        }

        /// <summary>
        /// 生成领料单
        /// </summary>
        [Click("#btn_producing_for_lack")]
        [MouseClick("#btn_step_producing_for_lack")]
        private void OnClickProduceForLack(Element btn)
        {
            //打开对话框
            Dictionary<string, object> result = new Dictionary<string, object>();
            // The selection dialog fills result with the parallel lists "specIds", "numArr" and
            // "warehouseIds" and the "origin_owner_id"; cancelling either the dialog or the
            // confirmation stops here.
            if (DoModal<StockShortageSelectWindow, Dictionary<string, object>>(null, result) != IDOK) return;
            if (!Confirm("根据选中的缺货货品生成待审核的生产单，确认生成？")) return;


            // The same handler serves two buttons: 0 when the clicked element matches
            // #btn_producing_for_lack, 1 for the step button.
            int produceType = btn.Test("#btn_producing_for_lack") == true ? 0 : 1;
            List<object> paramList = new List<object>();
            // Entry i of each list describes one shortage line, so numArr and warehouseIds must be
            // at least as long as specIds. For example, specIds [5, 8] with numArr [3, 1] gives
            // two rows, [5, "lack_num=3…", type] and [8, "lack_num=1…", type].
            for (int i = 0; i < ((List<long>)result["specIds"]).Count; i++)
            {
                var specId = (int)((List<long>)result["specIds"])[i];
                var num = ((List<int>)result["numArr"])[i];
                var warehouseIds = ((List<long>)result["warehouseIds"])[i];

                Dictionary<string, object> tableDic1 = new Dictionary<string, object>();
                tableDic1["lack_num"] = num;
                tableDic1["warehouse_id"] = warehouseIds;
                paramList.Add(new object[] { specId, ToQueryParam(tableDic1), produceType });
            }


            // The rows go into the temporary import first, because the following command reads
            // them from there together with the owner id; every row it returns is a failed line.
            DB.Exec("sys_import_tmp", JSON.Stringify(paramList));
            RowSet errors = DB.Rows("goods_bom_process_for_lack_goods", result["origin_owner_id"].ToInteger());
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "生成失败列表",
                    Key = "rec_id",
                    Head = new TupleList{
                        {"owner_name","货主"},
                        {"spec_no", "商家编码"},
                        {"goods_name", "货品名称"},
                        {"error", "错误原因"}
                    },
                    Rows = errors,
                });
            }

            // The list is refreshed whether or not there were failures, so orders generated for
            // the lines that succeeded appear.
            Q("#process_list").Xcall("refresh");
        }

        /// <summary>
        /// Binds only the tab being shown. Material and product lists are found from the window and
        /// bound with the spec headers, while the other lists are looked up inside the tab element.
        /// Stock in/out is filtered to process-out orders, and notes to process orders with 0 as
        /// the second argument. Any other tab name binds nothing.
        /// </summary>
        private void OnBindTab(string name, Element el, long processId)
        {
            switch (name)
            {
                case "material":
                    Q("#material_list").DbBind2("goods_process_material_detail_byprocessid", specCustHeaders, processId);
                    break;

                case "product":
                    Q("#product_list").DbBind2("goods_process_product_detail_byprocessid", specCustHeaders, processId);
                    break;

                case "process_log":
                    el.Q("#process_log_list").DbBind("goods_process_log_by_processid", processId);
                    break;

                case "process_stockinout":
                    el.Q("#process_stockinout_list").DbBind("stockinout_order_selected_by_type", (int)OrderType.ProcessOut, processId);
                    break;

                case "note_list":
                    el.Q("#note_list").DbBind("common_order_note_get", (int)OrderType.Process, 0, processId);
                    break;
            }
        }

        /// <summary>
        /// Re-running the row-click handler binds the newly expanded tab for the currently checked
        /// row.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnChangeTabs()
        {
            OnClickTrProcess();
        }

        /// <summary>
        /// The note dialog receives the order type and id; on OK it writes "noteCount" back into
        /// args, which updates both the row's stored count (so later row clicks show it) and the
        /// visible counter.
        /// </summary>
        [Click("#btn_add_note")]
        private void OnAddNote()
        {
            Element el = Q("#process_list > tr:checked");
            if (el == null)
            {
                Alert("请选择生产单");
                return;
            }
            long processId = el.RecId();

            Dictionary<string, object> args = new Dictionary<string, object>();
            args["type"] = (int)OrderType.Process;
            args["orderId"] = processId;
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                Q(string.Format("#process_list > tr[rec_id={0}]", processId)).SetData("note_count", args["noteCount"]);
                Q("#note_count").SetValue(args["noteCount"]);
                Q("#note_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// Edits the checked note, reached by the button or by double-clicking a note row; with no
        /// checked note it returns silently, and on OK only the note list is refreshed.
        /// </summary>
        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        private void OnModeifyNote()
        {
            Element el = Q("#note_list > tr:checked");
            if (el == null) return;

            Dictionary<string, object> args = new Dictionary<string, object>();
            args["recId"] = el.RecId();
            args["message"] = el.Field("message").GetText();
            if (DoModal<NoteEditWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                Q("#note_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// Submit and check share BatchProcess and differ only in the command and the texts.
        /// </summary>
        [Command("#mnu_submit")]
        private void OnClickSumbit()
        {
            BatchProcess("goods_process_submit", "确定递交选中的生产单吗？", "生产单递交失败原因");
        }

        [Click("#btn_check")]
        [Command("#mnu_check")]
        private void OnClickOrderCheck()
        {
            BatchProcess("goods_process_check", "确定要审核选中的生产单吗？", "生产单审核失败原因");
        }

        /// <summary>
        /// With no selection it alerts and stops; an empty tip skips the confirmation.
        /// DB.ImportArray returns a string that is passed as the command's parameter. The selected
        /// rows are rebound before any errors are shown, so rows that succeeded display their new
        /// state even when others failed. Error rows must carry rec_id, process_no, title and
        /// error.
        /// </summary>
        private void BatchProcess(string sql, string tip, string error)
        {
            List<long> ids = Q("#process_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择生产单");
                return;
            }

            if (!string.IsNullOrEmpty(tip) && !Confirm(tip)) return;
            String s = DB.ImportArray(ids);
            RowSet errors = DB.Rows(sql, s);
            RebindSelected("#process_list", "goods_process_cur_select", "process_id", "goods_process_query");

            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = error,
                    Key = "rec_id",
                    Head = new TupleList{
                        {"process_no","生产单编号"},
                        {"title", "摘要"},
                        {"error", "错误原因"}
                    },
                    Rows = errors,
                });
            }
        }

        /// <summary>
        /// Every checked row must share the process type of the first checked row. The quit flag
        /// carries a mismatch out of the lambda, because returning inside the ForEach callback only
        /// leaves that callback.
        /// </summary>
        [Click("#btn_producing")]
        [Command("#mnu_producing")]
        private void OnClickProcessFinish()
        {
            List<long> ids = Q("#process_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择生产单");
                return;
            }

            bool quit = false;
            Element el = Q("#process_list > tr:checked");
            int firstType = el.GetData("process_type", 0);
            Q("#process_list").ForEach(element =>
            {
                int processType = element.GetData("process_type", 0);
                if (firstType != processType)
                {
                    Alert("生产类型不一致，请重新选择");
                    quit = true;
                    return;
                }
            }, "tr:checked");
            if (quit) return;


            // For quick processing, only the first checked row's status is checked, and only the
            // first id is opened in ProcessProducingWindow. An OK result returns without
            // refreshing the list, while a cancel falls through to the refresh at the end.
            if (firstType == (int)ProcessType.QuickProcess)
            {
                int status = el.GetData("status", 0);
                if (status != (int)ProcessOrderStatus.Stockout 
                    && status != (int)ProcessOrderStatus.Stockouted 
                    && status != (int)ProcessOrderStatus.Stepin 
                    && status != (int)ProcessOrderStatus.Stepined)
                {
                    Alert("生产单状态不正确");
                    return;
                }
                Dictionary<string, object> args = new Dictionary<string, object>() { { "processId", ids[0].ToInteger() } };
                if (DoModal<ProcessProducingWindow, Dictionary<string, object>>(null, args) == IDOK)
                {
                    return;
                }
            }
            else
            {
                // Other types import all selected ids and run goods_bom_process with no parameter;
                // it returns one row per failed order, and an empty result reports success.
                DB.Exec("sys_import_tmp", JSON.Stringify(ids));
                RowSet errors = DB.Rows("goods_bom_process");
                if (errors.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "错误列表",
                        Key = "rec_id",
                        Head = new TupleList{
                        { "process_no", "生产编号" },
                        { "title", "摘要" },
                        { "error", "错误原因"},
                    },
                        Rows = errors,
                    });
                }
                else
                {
                    Alert("生产成功");
                }
            }

            Q("#process_list").Xcall("refresh");
        }

        /// <summary>
        /// Stop imports the ids and runs the stop command without reading any error rows, then
        /// rebinds the selected rows to show their new status.
        /// </summary>
        [Click("#btn_process_stop")]
        private void OnProcessStop()
        {
            List<long> ids = Q("#process_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择执行中的生产单");
                return;
            }

            if (!Confirm("确定要终止生产单吗?")) return;

            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("goods_process_stop");
            RebindSelected("#process_list", "goods_process_cur_select", "process_id", "goods_process_query");
        }

        /// <summary>
        /// Opens the export dialog by its name; nothing else happens after it closes.
        /// </summary>
        [Click("#btn_export")]
        private void OnClickExport()
        {
            int dialogResult = this.DoModal("ExportProcessOutWindow");
            if (dialogResult == IDOK)
            {
                return;
            }
        }

        /// <summary>
        /// Re-reads a single order through the temporary import and rebinds only its list row,
        /// keyed by process_id, so the rest of the list and the current selection stay untouched.
        /// </summary>
        private void RefreshSelectedProcess(int processID)
        {
            DB.Exec("sys_import_tmp", JSON.Stringify(new int[] { processID }));
            Row update = DB.Row("goods_process_cur_select");
            Element el = Q(string.Format("#process_list > tr[rec_id={0}]", processID));
            el.Bind(update, "process_id", "goods_process_query", null);
        }

        /// <summary>
        /// The edit dialog gets the checked order's id and a bomID of 0. On OK, the row is
        /// refreshed first, then the tabs are rebound from the updated row.
        /// </summary>
        [DblClickTR("#process_list")]
        private void OnDoubleClickList()
        {
            Element tr = Q("#process_list > tr:checked");
            long processId = tr.RecId();
            Dictionary<string, object> arg = new Dictionary<string, object>();
            arg["processID"] = processId;
            arg["bomID"] = 0;
            if (DoModal<ProcessNewWindow, Dictionary<string, object>>(null, arg) == IDOK)
            {
                RefreshSelectedProcess(processId.ToInteger());
                OnClickTrProcess();
            }
        }

        /// <summary>
        /// Disables each menu item whose condition is true, based only on the status of the first
        /// checked row. Check and edit need Uncheck; uncheck needs Done or Check; submit needs
        /// Edit; cancel needs Edit or Uncheck; resume needs Cancel; producing needs Check,
        /// Stockout, Stockouted, Stepin or Stepined. With no checked row, the states are left
        /// unchanged.
        /// </summary>
        [UpdatePopupUI("#process_menu")]
        private void OnInitPopupMenu(Element e)
        {
            Element tr = Q("#process_list > tr:checked");
            if (tr != null)
            {
                int status = tr.GetData("status", 0).ToInteger();
                e.S("#mnu_check,#mnu_edit").ChangeState(status != (int)ProcessOrderStatus.Uncheck, ElementState.STATE_DISABLED);
                e.S("#mnu_uncheck").ChangeState(status != (int)ProcessOrderStatus.Done && status != (int)ProcessOrderStatus.Check, ElementState.STATE_DISABLED);
                e.S("#mnu_submit").ChangeState(status != (int)ProcessOrderStatus.Edit, ElementState.STATE_DISABLED);
                e.S("#mnu_cancel").ChangeState(status != (int)ProcessOrderStatus.Edit && status != (int)ProcessOrderStatus.Uncheck, ElementState.STATE_DISABLED);
                e.S("#mnu_resume").ChangeState(status != (int)ProcessOrderStatus.Cancel, ElementState.STATE_DISABLED);
                e.S("#mnu_producing").ChangeState(status != (int)ProcessOrderStatus.Check
                        && status != (int)ProcessOrderStatus.Stockout
                        && status != (int)ProcessOrderStatus.Stockouted
                        && status != (int)ProcessOrderStatus.Stepin
                        && status != (int)ProcessOrderStatus.Stepined,
                    ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// Cancel and resume differ only in their messages and the command passed to
        /// OperatorProcessList.
        /// </summary>
        [Command("#mnu_cancel")]
        private void OnProcessCancel()
        {
            OperatorProcessList("请选择要取消的生产单", "确定要取消生产单吗?", "goods_process_cancel");
        }

        [Command("#mnu_resume")]
        private void OnProcessResume()
        {
            OperatorProcessList("请选择要恢复的生产单", "确定要恢复生产单吗?", "goods_process_resume");
        }


        /// <summary>
        /// Each li in the sync submenu holds its target state in the "value" attribute; for any
        /// other element, its value is used instead.
        /// </summary>
        [Command("#mnu_chg_sync > li")]
        private void OnChgSync(Element e)
        {
            List<long> ids = Q("#process_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要修改的生产单");
                return;
            }
            if (!Confirm("确定要修改回传状态吗？")) return;

            object value = e.TagName == "li" ? e.AttrInt("value") : e.GetValue();
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            // The new sync state is the command's parameter, and the ids come from the import done
            // just before; each returned row is an order that could not be changed.
            RowSet result = DB.Rows("goods_process_chg_sync", value);
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "生产单修改回传状态错误列表",
                    Key = "rec_id",
                    Head = new TupleList{
                        {"process_no", "生产单"},
                        {"error", "错误原因"},
                    },
                    Rows = result,
                });
            }
            Q("#process_list").Xcall("refresh");
        }

        /// <summary>
        /// 反审核
        /// </summary>
        [Click("#btn_uncheck")]
        [Command("#mnu_uncheck")]
        private void OnProcessUncheck()
        {
            // Only checks that at least one row is checked; the ForEach below then validates every
            // checked non-header row.
            Element tr = Q("#process_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择生产单");
                return;

            }
            bool statusFlag = false;
            bool omsPushFlag = false;
            // A row that fails the status test returns before its source_id is read, and after the
            // loop the status message is shown in preference to the OMS message. For example, a
            // Done row with source_id 3 sets only omsPushFlag.
            Q("#process_list").ForEach((element) =>
            {
                int status = element.GetData("status", 0).ToInteger();
                if (status != (int)ProcessOrderStatus.Done
                    && status != (int)ProcessOrderStatus.Check)
                {
                    statusFlag = true;
                    return;
                }
                //来自oms推送的单子不能反审核
                int sourceId = element.GetData("source_id", 0);
                if (sourceId > 0)
                {
                    omsPushFlag = true;
                    return;
                }
            }, "tr:not(.header):checked");
            if (statusFlag)
            {
                Alert("只有已审核的单子才可以反审核");
                return;
            }
            if (omsPushFlag)
            {
                Alert("OMS推送单据不能反审核");
                return;
            }
            // Ids are read only after validation passes, and the user confirms before anything is
            // written.
            List<long> ids = Q("#process_list").SelectedRowsId();
            if (!Confirm("确定要反审核生产单吗?")) return;

            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            RowSet rows = DB.Rows("goods_process_uncheck");
            if (rows.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "反审核失败原因",
                    Key = "rec_id",
                    Head = new TupleList{
                        {"process_no", "生产单"},
                        {"error", "失败原因"},
                    },
                    Rows = rows,
                });
            }
            // Rebinding runs after any error window opens, so rows that were unchecked
            // successfully show their new status.
            RebindSelected("#process_list", "goods_process_cur_select", "process_id", "goods_process_query");
        }

        [Command("#mnu_edit")]
        private void OnProcessEdit()
        {
            // Only the first checked row's source_id is tested before all selected ids are sent
            // back to editing.
            if (Q("#process_list > tr:checked").GetData("source_id", 0) > 0)
            {
                Alert("OMS推送单据不能编辑，请直接审核");
                return;
            }

            OperatorProcessList("请选择待审核的生产单", "确定要返回编辑生产单吗?", "goods_process_edit");
        }

        /// <summary>
        /// Shared by cancel, resume and edit: alert on empty selection, confirm, import the ids,
        /// run the named command, then rebind the selected rows. This path reads no error rows.
        /// </summary>
        private void OperatorProcessList(string alertMessage, string confirmMessage, string execMessage)
        {
            List<long> ids = Q("#process_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert(alertMessage);
                return;
            }
            if (!Confirm(confirmMessage)) return;

            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec(execMessage);
            RebindSelected("#process_list", "goods_process_cur_select", "process_id", "goods_process_query");
        }

        /// <summary>
        /// 可选择单据进行生产单打印
        /// </summary>
        [Click("#btn_print")]
        private void OnClickPrint()
        {
            List<long> ids = Q("#process_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要打印的生产单");
                return;
            }

            // The sort choice is read before the settings dialog opens and is passed through to
            // the detail query.
            object sortType = Q("#print_process_sort_type").GetValue();
            // A null result means the settings dialog was dismissed. The returned dictionary
            // supplies "action", "template" and, for printing, "printer".
            Dictionary<string, object> rt = CommonPrintSettingWindow.Get(this, 9, true);
            if (rt == null) return;

            string action = rt["action"].ToString();
            // Preview opens its own dialog, which fetches data through GetGoodsProcessData. Only
            // an OK from the preview continues to real printing; any action other than "preview"
            // or "print" stops here.
            if (action == "preview")
            {
                if (DoModal<PrintPreviewWindow, PrintPreviewParams>(null, new PrintPreviewParams
                {
                    Template = rt["template"].ToInteger(),
                    Orders = ids,
                    More = true,
                    Other = sortType,
                    GetPrintData = (doc, orders, sort) => GetGoodsProcessData(orders, doc, sort)
                }) != IDOK)
                {
                    return;
                }
            }
            else if (action != "print")
            {
                return;
            }

            PrintTemplate tpl = PrintTemplate.Load(rt["template"].ToInteger(), rt["printer"].ToString(), false);
            // A null list means detail loading failed and was already reported, so nothing is
            // printed or marked as printed.
            List<PrintData> orderList = GetGoodsProcessData(ids, tpl, sortType);
            if (orderList == null) return;
            foreach (PrintData o in orderList)
            {
                PrintTemplate.SimplePrint(tpl, "生产单", o.Order, o.Tables, 1);
            }
            // Marks the orders as printed only after every order has been sent to the printer,
            // then refreshes the list to show it.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));
            DB.Exec("goods_process_print");
            Q("#process_list").Xcall("refresh");
        }
        /// <summary>
        /// 生产单打印单据
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="doc"></param>
        /// <param name="sortType"></param>
        /// <returns></returns>
        private List<PrintData> GetGoodsProcessData(List<long> ids, PrintTemplate doc, object sortType)
        {
            string s = DB.ImportArray(ids);
            RowSet rowSet = DB.Rows("goods_process_print_info", s);

            bool has_goods = doc != null ? doc.ContainTable("goods_orders") : true;
            Dictionary<int, IList<IDictionary<string, object>>> goodsDc = null;
            if (has_goods)
            {
                try
                {
                    RowSet goodsRowSet = DB.Rows("goods_process_detail_print_get", sortType);
                    goodsDc = RowsToGoodsMap(goodsRowSet);
                }
                catch (Exception e)
                {
                    ShowException(e);
                    return null;
                }
            }


            List<PrintData> ret = new List<PrintData>();
            IList<IDictionary<string, object>> goods;
            foreach (Row row in rowSet)
            {
                Dictionary<string, object> order = row.ToDictionary();
                if (has_goods)
                {
                    // Every order gets a "goods_orders" table, empty when it has no detail rows or
                    // the template does not use goods, so the printer always finds the table;
                    // line_num is the number of goods lines, or 0.
                    if(goodsDc.ContainsKey(row["process_id"].ToInteger()))
                    {
                        goods = goodsDc[row["process_id"].ToInteger()];
                        order["line_num"] = goods.Count;        //单据行数量                    
                        ret.Add(new PrintData { Order = order, Tables = new Dictionary<string, IList<IDictionary<string, object>>>() { { "goods_orders", goods } } });

                    }
                    else
                    {
                        order["line_num"] = 0;        //单据行数量
                        goods = new List<IDictionary<string, object>>();
                        ret.Add(new PrintData { Order = order, Tables = new Dictionary<string, IList<IDictionary<string, object>>>() { { "goods_orders", goods } } });
                    }

                }
                else
                {
                    order["line_num"] = 0;        //单据行数量
                    goods = new List<IDictionary<string, object>>();
                    ret.Add(new PrintData { Order = order, Tables = new Dictionary<string, IList<IDictionary<string, object>>>() { { "goods_orders", goods } } });
                }
            }

            return ret;
        }

        /// <summary>
        /// 将rowset转化为映射表
        /// </summary>
        /// <param name="rows"></param>
        /// <returns></returns>
        private static Dictionary<int, IList<IDictionary<string, object>>> RowsToGoodsMap(RowSet rows)
        {
            Dictionary<int, IList<IDictionary<string, object>>> ret =
                new Dictionary<int, IList<IDictionary<string, object>>>();
            int orderId;
            IList<IDictionary<string, object>> goods;

            foreach (Row row in rows)
            {
                orderId = row["process_id"].ToInteger();
                if (!ret.ContainsKey(orderId))
                {
                    goods = new List<IDictionary<string, object>>();
                    ret[orderId] = goods;
                }
                else
                {
                    goods = ret[orderId];
                }

                Dictionary<string, object> dict = new Dictionary<string, object>()
                {
                    { "img_url", row["img_url"] },
                    { "spec_no", row["spec_no"] },
                    { "goods_no", row["goods_no"] },
                    { "barcode", row["barcode"] },
                    { "goods_name", row["goods_name"] },
                    { "spec_name", row["spec_name"] },
                    { "spec_code", row["spec_code"] },
                    { "num", row["num"] },
                    { "in_num", row["in_num"] },
                    { "out_num", row["out_num"] },
                    { "short_name", row["short_name"] },
                    { "position_out_no", row["position_out_no"] },
                    { "position_in_no", row["position_in_no"] },
                    { "prop1", row["prop1"] },
                    { "prop2", row["prop2"] },
                    { "prop3", row["prop3"] },
                };

                dict["seq"] = goods.Count + 1;
                goods.Add(dict);
            }

            return ret;
        }

        /// <summary>
        /// 点击快速分步生产按钮
        /// </summary>
        [Click("#btn_quick_step_produce")]
        private void OnClickQuickStepProduce()
        {
            List<long> ids = Q("#process_list").SelectedRowsId();
            int flag = 0;
            if (ids.Count == 0)
            {
                flag = 1;
            }
            int ownerId = 0;
            int outWarehouseId = 0;
            int inWarehouseId = 0;
            // The checks run in order inside each row, and a later assignment overwrites flag, so
            // only the last problem found is reported. For example, row A (owner 1, out 10) then
            // row B (owner 2, out 11) sets flag 2 and then 3, which gives the out-warehouse
            // message.
            Q("#process_list").ForEach((element) =>
            {
                if (element.GetData("status", 0).ToInteger() != (int)ProcessOrderStatus.Done
                    || element.GetData("process_type", 0).ToInteger() != (int)ProcessType.QuickProcess)
                {
                    flag = 1;
                }
                int elementOwnerId = element.GetData("owner_id", 0);
                // The first row's owner becomes the reference; once it is non-zero, any row with a
                // different owner, including 0, sets flag 2.
                if (ownerId > 0)
                {
                    if (ownerId != elementOwnerId)
                    {
                        flag = 2;
                    }
                }
                else if (ownerId == 0)
                {
                    ownerId = elementOwnerId;
                }
                int elementOutWarehouseId = element.GetData("out_warehouse_id", 0);
                // A warehouse mismatch counts only when both ids are non-zero. A row with 0 is
                // skipped once a reference is set, and a 0 reference is replaced by the next row's
                // id.
                if (outWarehouseId > 0 && elementOutWarehouseId > 0)
                {
                    if (outWarehouseId != elementOutWarehouseId)
                    {
                        flag = 3;
                    }
                }
                else if (outWarehouseId == 0)
                {
                    outWarehouseId = elementOutWarehouseId;
                }
                int elementInWarehouseId = element.GetData("in_warehouse_id", 0);
                if (inWarehouseId > 0 && elementInWarehouseId > 0)
                {
                    if (inWarehouseId != elementInWarehouseId)
                    {
                        flag = 4;
                    }
                }
                else if (inWarehouseId == 0)
                {
                    inWarehouseId = elementInWarehouseId;
                }

            }, "tr:checked:not(.header)");

            switch (flag)
            {
                case 1: Alert("只有待领料且分步生产类型的生产单支持便捷分步生产"); return;
                case 2: Alert("只有相同货主的生产单支持便捷分步生产"); return;
                case 3: Alert("只有出库仓库相同的生产单支持便捷分步生产"); return;
                case 4: Alert("只有入库仓库相同的生产单支持便捷分步生产"); return;
            }
            Dictionary<string, object> dic = new Dictionary<string, object>()
            {
                {"ids", ids},//订单id
                {"owner_id", ownerId},//货主id
                {"out_warehouse_id", outWarehouseId},//出库仓库id
                {"in_warehouse_id", inWarehouseId},//入库仓库id
            };
            // The dialog receives the selected ids together with the shared owner and warehouse
            // ids; the list is refreshed only on OK.
            if (DoModal<ProcessQuickStepProduceWindow, Dictionary<string, object>>(null, dic) == IDOK)
            {
                Q("#process_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// 便捷分步生产打印条码
        /// </summary>
        [Click("#btn_print_barcode")]
        private void OnClikcPrintBarcode()
        {
            List<long> list = Q("#process_list").SelectedRowsId();
            if (list.Count == 0)
            {
                Alert("请选择要打印的生产单");
                return;
            }
            bool flag = false;
            Q("#process_list").ForEach((element) =>//查找选中的
            {
                if (element.GetData("status", 0).ToInteger() < (int)ProcessOrderStatus.Finished
                    || element.GetData("process_type", 0).ToInteger() != (int)ProcessType.QuickProcess)
                {
                    flag = true;
                }
            }, "tr:checked:not(.header)");
            if (flag)
            {
                Alert("只有已完成状态的快速生产可以打印条码");
                return;
            }
            this.DoModal<ProcessProductBarcodePrintWindow, List<long>>(null, list);
        }
    }
}
