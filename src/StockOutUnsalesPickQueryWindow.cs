/*
 * Lists non-sales pick lists and lets the user finish, cancel, remark, assign pickers to, print
 * and reprint them, and generate pick orders from them. Most actions take the checked rows of
 * #picking_unsales_print_list, run a stored procedure on them, and then refresh or rerun the
 * search. Printing and reprinting share one pattern: log BEGIN for all selected ids, print each
 * checked row's stock-outs with the same template setting, then log END. Batch pick-order
 * generation keeps its error window in errorWin so UnLoad can close it.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Htmlayout.Window(View = "stock_out/stockout_unsales/stockout_unsales_picking_query.html", Title = "非销售分拣单管理", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
    class StockOutUnsalesPickQueryWindow : BaseWindow<object>
    {
        /// <summary>
        /// BEGIN and END are passed to stock_pick_log_print as 0 and 1 to bracket a print run.
        /// </summary>
        enum LOG
        {
            BEGIN,
            END
        };

        /// <summary>
        /// 4 identifies unsales pick lists both to the print template lookup and to the pick-order
        /// procedures. 6 is used only as the log code for reprints.
        /// </summary>
        const int PRINT_UNSALES_PICKLIST = 4;
        private const int PRINT_UNSALES_PICKLIST_AGAIN = 6;
        /// <summary>
        /// Set only by OnMultiNewPickAutoArea and cleared by UnLoad.
        /// </summary>
        ErrorListWindow errorWin;
        protected override void OnLoad()
        {
            OnClickSearch();
        }
        void UnLoad()
        {
            // A DbException raised while closing the error window is swallowed, so the field is
            // still reset to null.
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(IDOK);
                }
            }
            catch (DbException)
            {

            }          
            errorWin = null;
        }
        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects the [qp] inputs inside .flat_bar as the paged query parameter.
            var q = ToQueryParam(".flat_bar", "[qp]");
            this.Q("#picking_unsales_print_list").DbPageBind("stockout_unsales_print_pick_query", q);
        }

        [Htmlayout.Click("#btn_finish")]
        void OnClickFinish()
        {
            Htmlayout.Element tr = this.Q("#picking_unsales_print_list > tr:checked");
            if (tr == null)
            {
                this.Alert("请选择分拣单!");
                return;
            }
            if (!Confirm("确定要拣货完成分拣单？"))
            {
                return;
            }
            // Finishes only the single checked row's record id, even when more rows are selected.
            DB.Exec("stockout_unsales_print_pick_finish", tr.RecId());
            this.Q("#picking_unsales_print_list").Xcall("refresh");    
        }

        [Htmlayout.ClickTR("#picking_unsales_print_list")]
        void OnClickPicklist()
        {
            Element tr = this.Q("#picking_unsales_print_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            long pickId = tr.RecId();

            // BindTab later calls OnBindTab with this pick id.
            this.BindTab("#bottom_tabs", OnBindTab, pickId);
        }

        /// <summary>
        /// Switching the bottom tabs rebinds the newly shown tab to the checked row.
        /// </summary>
        [Htmlayout.Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickPicklist();
        }

        void OnBindTab(string name, Htmlayout.Element el, long pickId)
        {
            switch (name)
            {
                case "picking_unsales_print_detail":
                    el.Q("#picking_unsales_print_detail_list").DbPageBind("stock_unsales_picking_list_detail", pickId);
                    break;
                case "picking_unsales_print_log":
                    // The log tab passes the pick id together with the constant 2 to the log
                    // query.
                    el.Q("#picking_unsales_print_log_detail").DbPageBind("stock_unsales_picking_print_log",
                        pickId, 2);
                    break;
            }
        }

        /// <summary>
        /// This handler and OnInitPopupMenu both run when #pick_list_menu opens. Together they fill
        /// the area submenu and set which items are enabled.
        /// </summary>
        [Htmlayout.UpdatePopupUI("#pick_list_menu")]
        void RefreshAllocateArea()
        {
            Htmlayout.Element pick = this.Q("#picking_unsales_print_list > tr:checked");
            if (pick == null)
                return;
            // GetData falls back to 0 when the row has no such data, so a missing owner leaves the
            // new-pick item enabled.
            int warehouseId = pick.GetData("warehouse_id", 0);
            int ownerId = pick.GetData("owner_id", 0);
            this.Q("#menu_choose_allocate_area").DbBindSelect("stockout_collect_area_get_area_by_warehouseId", warehouseId);
            // An owner id of -1 disables the pick-order submenu. Any other owner, including 0,
            // re-enables it.
            if (ownerId == -1)
            {
                Q("#mnu_new_pick").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            else
            {
                Q("#mnu_new_pick").SetState(0, ElementState.STATE_DISABLED, true);
            }
        }

        [Command("#mnu_distribution_picker li"), SelectChanged("#picker_list")]
        void distributionPicker(Element e)
        {
            Element pick = this.Q("#picking_unsales_print_list > tr:checked");
            if (pick == null)
                return;
            // A menu item supplies its integer value attribute, defaulting to 0. The #picker_list
            // selection supplies the control's value.
            object pickerId = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
            try
            {
                DB.Exec("stockout_unsales_print_pick_set_picker", pickerId, pick.RecId());
            }
            catch (DbException err)
            {

                this.Alert(err.Message);
            }
            // The list is refreshed even after a failed assignment, so the grid shows the stored
            // picker.
            this.Q("#picking_unsales_print_list").Xcall("refresh");
        }
        [Command("#mnu_add_remark")]
        void AddRemarkToPick()
        {
            Element pick = this.Q("#picking_unsales_print_list > tr:checked");
            if (pick == null)
            {
                return;
            }

            long pickId = pick.RecId();
            // A zero record id is skipped without any message.
            if (pickId.ToBool())
            {
                if (AddPrintRemarkByBatch(pickId))
                {
                    Q("#picking_unsales_print_list").Xcall("refresh");
                    this.Alert("添加打印备注成功");
                }

                else
                {
                    this.Alert("添加打印备注失败");
                }
            }
        }

        [Htmlayout.UpdatePopupUI("#pick_list_menu")]
        void OnInitPopupMenu(Htmlayout.Element e)
        {
            Element tr = this.Q("#picking_unsales_print_list > tr:checked");
            if (tr != null)
            {
                int status = this.Q("#picking_unsales_print_list > tr:checked").GetData("status", 0).ToInteger();
                // Cancel stays enabled only for status 10 or 20. For example, status 30 makes the
                // condition true, so the item is disabled.
                e.S("#mnu_cancel_picklist").ChangeState(!(status == 10 || status == 20), ElementState.STATE_DISABLED);
            }
        }

        [Command("#mnu_cancel_picklist")]
        void CancelPicklist()
        {
            List<long> rows = this.Q("#picking_unsales_print_list").SelectedRowsId();
            if (rows.Count == 0)
            {
                return;
            }
            if (!Confirm("确定取消分拣单？"))
            {
                return;
            }
            // The selected ids are turned into one import string. The procedure returns one row
            // per pick list it could not cancel, and the list is refreshed either way.
            string pickIds = DB.ImportArray(rows);
            RowSet errRows = DB.Rows("stockout_unsales_delete_picklist", pickIds);
            if (errRows.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "取消错误列表",
                    Key = "rec_id",
                    Head = new TupleList
					    {
						    {"picklist_no","分拣单号"},
						    {"error","错误原因"} 
					    },
                    Rows = errRows
                });
            }
            else
            {
                this.Alert("取消成功");
            }
            this.Q("#picking_unsales_print_list").Xcall("refresh");
        }

        [Click("#btn_print_unsales_picklist,#btn_print_unsales_picklist_more")]
        void OnClickPrintPicklist(Element btn)
        {

            List<long> checkedIds = this.Q("#picking_unsales_print_list").SelectedRowsId();
            if (checkedIds.Count == 0)
            {
                this.Alert("请选择要打印的分拣单");
                return;
            }
            // Two flags are collected over the checked rows. The printed check comes first in the
            // else-if, so a printed row never sets the allocation flag through that branch, and
            // the printed alert is tested first below.
            bool PicklistPrintFlag = false;
            bool allocatedFlag = false;
            //检查打印状态
            Q("#picking_unsales_print_list").ForEach(delegate(Element element)
            {
                if (element.GetData("picklist_print_status", 0) != 0 && !PicklistPrintFlag)
                {
                    PicklistPrintFlag = true;
                    return true;
                }
                else if (element.GetData("pick_allocated", 0) == 0 && !allocatedFlag)
                {
                    allocatedFlag = true;
                    return true;
                }
                return false;
            }, "tr:checked:not(.header)");

            if (PicklistPrintFlag)
            {
                this.Alert("选中的分拣单中包含已打印分拣单的的出库单");
                return;
            }
            if (allocatedFlag)
            {
                this.Alert("选中的分拣单中包含货位分配状态是未分配状态的单子");
                return;
            }
            String pickListIds = DB.ImportArray(checkedIds);
            // Every selected id is logged as a BEGIN before printing and as an END afterwards,
            // including rows skipped because no template setting came back.
            DB.Exec("stock_pick_log_print", pickListIds, PRINT_UNSALES_PICKLIST, (int)LOG.BEGIN);
            Q("#picking_unsales_print_list").ForEach(delegate(Element element)
            {
                // The template setting is fetched per row. The last argument is true unless the
                // "more" button was clicked.
                PrintOrderCfg tmpleate = StockSalesPrintSettingWindow.Get(this, PRINT_UNSALES_PICKLIST, 0, btn == null || !btn.Test("#btn_print_unsales_picklist_more"));
                if (tmpleate == null)
                {
                    return;
                }
                List<long> stockoutIds = new List<long>();
                // Each pick list is expanded into its stock-out ids, which feed the print data and
                // the print log.
                RowSet stockouts = DB.Rows("stock_unsales_picking_list_detail", element.GetData("pick_id", 0));
                foreach (Row stockout in stockouts)
                {
                    stockoutIds.Add(stockout["stockout_id"].ToLong());
                }

                // 打印内容
                PrintTemplate tpl = PrintTemplate.Load(tmpleate.template, tmpleate.printer);
                // The picker is set on this static field before GetPicklistData builds the data,
                // so each row's output is built with its own picker.
                StockSalesPrintWindow.PickListpickerId = element.GetData("picker_id", 0);
                PrintData data = StockSalesPrintWindow.GetPicklistData(stockoutIds, tpl);
                PrintTemplate.SimplePrint(tpl, "分拣单", data.Order, data.Tables, tmpleate.copies);
                string ids = DB.ImportArray(stockoutIds);
                // Logs the printed stock-outs under type 8 and records this window as the source.
                ExternalPrintUtils.InsertPrintLog(ids, 8, new LogSourceParams() { window = this });
            }, "tr:not(.header):checked");
            DB.Exec("stock_pick_log_print", pickListIds, PRINT_UNSALES_PICKLIST, (int)LOG.END);
            Q("#picking_unsales_print_list").Xcall("refresh");
        }

        private bool AddPrintRemarkByBatch(long pickId)
        {
            // The modal fills param["pick_remark"] before returning IDOK. Any other close result
            // returns false, and the caller then reports a failure.
            Dictionary<string, object> param = new Dictionary<string, object>();
            param["show_mode"] = 1;
            param["title"] = "打印备注";
            param["type"] = 7;//分拣备注显示
            int closeStatus = this.DoModal<ReasonSelectWindow, Dictionary<string, object>>(null, param);
            if (closeStatus != IDOK)
            {
                return false;
            }

            string remark = param["pick_remark"].ToString();
            // An empty remark skips the database call but still returns true, so the caller
            // reports success.
            if (!string.IsNullOrEmpty(remark))
            {
                try
                {
                    DB.Exec("stockout_unsales_print_pick_add_remark", remark, pickId);
                }
                catch (DbException ex)
                {
                    this.Alert(ex.Message);
                    return false;
                }
            }

            return true;
        }

        [Htmlayout.Click("#btn_print_pick_again")]
        void OnClickPrintPickAgain()
        {
            List<long> checkedIds = this.Q("#picking_unsales_print_list").SelectedRowsId();
            if (checkedIds.Count == 0)
            {
                this.Alert("请选择要重新打印的分拣单");
                return;
            }
            
            bool cancelFlag = false;
            Q("#picking_unsales_print_list").ForEach(delegate(Element element)
            {
                // Any checked row with status 5 blocks the whole reprint.
                if (element.GetData("status", 0) == 5)
                {
                    cancelFlag = true;
                }
            }, "tr:checked:not(.header)");
            if (cancelFlag)
            {
                this.Alert("选中的分拣单中包含已取消的分拣单");
                return;
            }
            string pickIds = DB.ImportArray(checkedIds);
            // The reprint is logged under code 6, but the template is still looked up under code 4
            // below, so it prints with the same layout as the first print.
            DB.Exec("stock_pick_log_print", pickIds, PRINT_UNSALES_PICKLIST_AGAIN, (int)LOG.BEGIN);
            Q("#picking_unsales_print_list").ForEach(delegate(Element element)
            {
                PrintOrderCfg tmpleate = StockSalesPrintSettingWindow.Get(this, PRINT_UNSALES_PICKLIST, 0);
                if (tmpleate == null)
                {
                    return;
                }
                List<long> stockoutIds = new List<long>();
                RowSet stockouts = DB.Rows("stock_unsales_picking_list_detail", element.GetData("pick_id", 0));
                foreach (Row stockout in stockouts)
                {
                    stockoutIds.Add(stockout["stockout_id"].ToLong());
                }

                // 打印内容
                PrintTemplate tpl = PrintTemplate.Load(tmpleate.template, tmpleate.printer);
                StockSalesPrintWindow.PickListpickerId = element.GetData("picker_id", 0);
                PrintData data = StockSalesPrintWindow.GetPicklistData(stockoutIds, tpl);
                PrintTemplate.SimplePrint(tpl, "分拣单", data.Order, data.Tables, tmpleate.copies);
                string ids = DB.ImportArray(stockoutIds);
                ExternalPrintUtils.InsertPrintLog(ids, 8, new LogSourceParams() { window = this });
            }, "tr:not(.header):checked");
            DB.Exec("stock_pick_log_print", pickIds, PRINT_UNSALES_PICKLIST_AGAIN, (int)LOG.END);
            Q("#picking_unsales_print_list").Xcall("refresh");
        }

        [Htmlayout.Click("#mnu_new_pick btn")]
        void OnNewPickAutoArea()
        {
            Element e = Q("#picking_unsales_print_list > tr:checked");
            if (e == null)
            {
                Alert("请选择分拣单！");
                return;
            }
            long pickedId = e.RecId();
            if (!Confirm("确定使用大单拣货吗？"))
                return;
            // Passing 0 as the area lets the procedure pick the area. OnNewPick passes the chosen
            // area instead.
            DB.Exec("stockout_order_new_pick", pickedId, PRINT_UNSALES_PICKLIST,0);
            Q("#picking_unsales_print_list").Xcall("refresh");
            Alert("生成成功");
        }
        [Htmlayout.Command("#mnu_new_pick li")]
        void OnNewPick(Element e)
        {
            Element ele = Q("#picking_unsales_print_list > tr:checked");
            if (ele == null)
            {
                Alert("请选择分拣单！");
                return;
            }
            // The area comes from the menu item's value attribute, which RefreshAllocateArea fills
            // through the area select binding.
            object areaId = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
            long pickedId = ele.RecId();
            if (!Confirm("确定使用大单拣货吗？"))
                return;
            DB.Exec("stockout_order_new_pick", pickedId, PRINT_UNSALES_PICKLIST, areaId);
            Q("#picking_unsales_print_list").Xcall("refresh");
            Alert("生成成功");   
        }
        [Htmlayout.Click("#btn_multi_new_pick")]
        void OnMultiNewPickAutoArea()
        {
            List<long> selectedIds = Q("#picking_unsales_print_list").SelectedRowsId();
            if (selectedIds.Count == 0)
            {
                Alert("请选择分拣单");
                return;
            }
            if (!Confirm("确定批量生成拣货单吗？"))
            {
                return;
            }
            // The ids are staged first because stockout_order_multi_new_pick receives only the
            // type code and reads its pick lists from the staged import.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(selectedIds));
            RowSet errRows = DB.Rows("stockout_order_multi_new_pick", PRINT_UNSALES_PICKLIST);
            // The search is rerun before any errors are shown, so pick lists that succeeded are
            // already updated behind the error window.
            OnClickSearch();
            if (errRows.Count > 0)
            {
                // The window is kept in errorWin so UnLoad can close it. The return keeps the
                // success alert from appearing when some rows failed.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "批量生成拣货单",
                    Key = "rec_id",
                    Head = new CommonUtil.TupleList
					    {
						    {"pick_no","分拣单号"},
						    {"error","错误原因"} 
					    },
                    Rows = errRows
                });
                return;
            }
            Alert("批量生成拣货单成功");
        }
    }   
}
