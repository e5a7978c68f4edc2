/*
 * Manages serial-number (SN) records in a paged, filterable list. The checked row drives the
 * detail tabs below the list, and commands change flags, freeze or unfreeze, edit and unbind the
 * selected SNs. Searches turn the filter bar into query parameters and page-bind the list. Row
 * clicks and tab expansion both go through OnClickStockGoodsSnList, which passes the row's ids to
 * OnBindTab for the tab being bound. Batch commands read the selected ids, ask for confirmation or
 * a reason where needed, hand the ids to a stored procedure, then re-bind or refresh the list so
 * it shows the new state.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using Htmlayout;
namespace RaldeRix.Control
{
    [Window(Title = "SN码管理", View = "stock/sn/sn_manage.html", Style = Style.WS_OVERLAPPEDWINDOW | Style.WS_VISIBLE, Width = 900, Height = 700)]
    public class SNManageWindow : BaseWindow<Object>
    {
        public SNManageWindow()
        {

        }

        protected override void OnLoad()
        {
            // Done before the first search so the log list is set up with its query before any row
            // binds it.
            Q("#stock_goods_sn_log_list").Xcall("attach", "stock_goods_sn_log_get_by_snid");
            // Loads the first page with whatever defaults the filter bar holds.
            OnClickSearch();
        }

        /// <summary>
        /// Runs on every row click and again from OnSwitchBottomTabs, so the bottom tabs always
        /// show data for the one checked SN.
        /// </summary>
        [ClickTR("#stock_goods_sn_list > tr")]
        private void OnClickStockGoodsSnList()
        {         
            Element tr = Q("#stock_goods_sn_list > tr:checked");
            // With no checked row the tabs keep whatever they showed before.
            if (tr == null)
                return;

            var id = tr.RecId();
            // Missing data attributes fall back to 0, and that 0 is passed on to the
            // position-stock query as is.
            var warehouseid = tr.GetData("warehouse_id", 0);
            var specid = tr.GetData("spec_id", 0);
            var ownerid = tr.GetData("owner_id", 0);
            var flagid = tr.GetData("flag_id", 0);
            // Shows the row's current flag in the flag selector so it matches the selected SN.
            Q("#stock_sn_flag").SetValue(flagid, true);
            // The values after the delegate reach OnBindTab in this order: recId, warehouseId,
            // specId, ownerId.
            BindTab("#bottom_tabs", new Action<string, Element, long, int, int, int>(OnBindTab), id, warehouseid, specid, ownerid);                    
        }

        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // The modal's result is ignored. Both the selector and the context menu are refreshed
            // afterwards so flags added or edited in the dialog appear in each.
            DoModal<FlagWindow, int>(null, 22);
            Q("#stock_sn_flag").Xcall("refresh");
            Q("#mnu_chg_flag").Xcall("refresh");
        }


        //更改旗标
        [SelectChanged("#stock_sn_flag")]
        [Command("#mnu_chg_flag li")]
        private void OnChgTaskFlag(Element e)
        {
            // One handler serves both the selector and the menu items. For the selector, picking
            // an option marked unuse resets it to 0 and changes nothing.
            if(e.TagName != "li"  && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0, true);
                return;
            }

            // Menu items carry the flag in their value attribute and the selector in its integer
            // value; for example, a li with value 3 gives flag 3.
            int flag = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            //获得选定的记录Id
            List<long> listId = Q("#stock_goods_sn_list").SelectedRowsId(false);
            // With nothing selected it returns silently, unlike the freeze and unbind commands,
            // which alert.
            if(listId.Count == 0)
            {
                return;
            }
            if (!Confirm("确定要修改选定行的标记？", "仓储管理系统"))
            {
                return;
            }
            // The ids go to stock_sn_change_flag in the form DB.ImportArray produces.
            string id_signs = DB.ImportArray(listId);
            DB.Exec("stock_sn_change_flag", flag, id_signs);
            // Reloads the changed rows through RefreshSelected rather than rerunning the whole
            // search.
            RefreshSelected();
        }

        /// <summary>
        /// Shared gate for batch SN commands. It alerts and returns false when no row is selected,
        /// and returns false when a non-empty msg is declined. Otherwise it writes the selected ids
        /// as JSON into sys_import_tmp and returns true; a null or empty msg skips the
        /// confirmation.
        /// </summary>
        private bool PrepareSN(string msg)
        { 
             List<long> listId = Q("#stock_goods_sn_list").SelectedRowsId(false);
            if(listId.Count == 0)
            {
                Alert("请选择SN" ,false , "仓储管理系统");
                return false;
            }
            if(!String.IsNullOrEmpty(msg) && !Confirm(msg, "仓储管理系统"))
            {
                return false;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(listId));
            return true;
        }
        // 冻结/解冻命令
        [Command("#mnu_freeze,#mnu_unfreeze")]
        private void OnCommandChgTradeFreeze(Element e)
        {
            // The clicked item's id picks freeze or unfreeze, so one handler serves both menu
            // entries.
            bool chg_freeze = e.Attr("id") == "mnu_freeze";
            List<long> listId = Q("#stock_goods_sn_list").SelectedRowsId(false);

            // Only unfreezing asks a yes/no question here; for freezing, the reason dialog below
            // is the step that can cancel.
            if (!PrepareSN(chg_freeze ? String.Empty : "确定解冻SN码吗？"))
                return;
         
            int chg_reason_id = 0;
            if(chg_freeze)
            {
                var modal = new Dictionary<string, object>
                {
                    {"title", "冻结原因"},
                    {"type" , 12}
                };
                // The reason dialog writes the chosen reason's id back into this same dictionary
                // under "id"; any result other than 1 cancels the command.
                if (DoModal<ReasonSelectWindow, Dictionary<string, object>>(null, modal) != 1)
                {
                    return;
                }
                // The unboxing cast needs the dialog to have stored an int under "id". A 0 means
                // no reason was picked.
                chg_reason_id = (int)modal["id"];
                if (chg_reason_id == 0)
                {
                    Alert("请选择或者添加冻结原因", false, "仓储管理系统");
                    return;
                }
            }
            
            string id_signs = DB.ImportArray(listId);
            // Each returned row describes an SN that could not be changed; the error window keys
            // those rows by rec_id.
            RowSet errRows = DB.Rows("stock_sn_freeze_unfreeze", chg_freeze ? chg_reason_id : 0, id_signs);  // chg_reason_id =0 表示解冻
            if (errRows.Count > 0)
            {
                ErrorListWindow.Show(this,
                    new ErrorListParams
                    {
                        Title = (chg_freeze ? "冻结" : "解冻") + "失败原因",
                        Key = "rec_id",
                        Head = new TupleList() { 
                            { "SN", "SN码" },
                            { "error", "错误原因" }
                        },
                        Rows = errRows
                    });
            }
            else
            {
                Alert((chg_freeze ? "冻结" : "解冻") + "成功", false, "仓储管理系统");
            }
            
            // Runs whether or not errors were listed, so rows that did change show their new
            // state.
            RefreshSelected();
        }

        private void RefreshSelected()
        {
            // Reloads the selected rows through stock_goods_sn_cur_select, keyed by rec_id, with
            // stock_goods_sn_query as the list's query.
            RebindSelected("#stock_goods_sn_list", "stock_goods_sn_cur_select", "rec_id", "stock_goods_sn_query");
        }

        //根据选定行决定是否能冻结解冻
        [UpdatePopupUI("#stock_sn_menu")]
        private void OnInitPopupMenu(Element e)
        {
            // With several rows checked, only the row Q returns is tested.
            var tr = Q("#stock_goods_sn_list>tr:checked");
            // With no checked row, the freeze items keep their previous state.
            if(tr != null)
            {
                int snType = tr.GetData("sn_type", 0).ToInteger();
                int status = tr.GetData("status", 0).ToInteger();
                const int SN_TYPE_NORMAL = 2;//手工序列号
                const int NORMAL = 20;       //正常状态
                const int INSTOCK = 15;      //入库
                // Both items are disabled for manual SNs and for any status other than in-stock or
                // normal. For example, status 15 with sn_type 1 leaves them enabled, while status
                // 40 disables them.
                e.S("#mnu_freeze,#mnu_unfreeze").ChangeState(
                    snType == SN_TYPE_NORMAL || (status != INSTOCK && status != NORMAL),
                    ElementState.STATE_DISABLED);          
            }            
        }
        
        /// <summary>
        /// Expanding a tab re-runs the row handler so the newly shown tab is bound to the current
        /// row.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            OnClickStockGoodsSnList();
        }
        
        private void OnBindTab(string name, Element el, long recId, int warehouseId ,int specId, int ownerId)
        {
            // Tabs are matched by name, and an unknown name binds nothing. The log and order tabs
            // take the SN's rec id; the position-stock tab takes spec, warehouse and owner, in
            // that order.
            switch (name)
            {
                case "stock_goods_sn_log":
                    el.Q("#stock_goods_sn_log_list").DbBind("stock_goods_sn_log_get_by_snid", recId);
                    break;
                case "stockin_order":
                    el.Q("#stockin_order_list").DbBind("stockin_order_get_by_snid", recId);
                    break;
                case "stockout_order":
                    el.Q("#stockout_order_list").DbBind("stockout_order_get_by_snid", recId);
                    break;
                case "goods_position_stock":
                    el.Q("#goods_position_stock_list").DbBind("stock_spec_get_position_stock",specId, warehouseId, ownerId);
                    break;
                default:
                    break;
            }
        }      

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Only elements inside .flat_bar that carry the qp attribute become query parameters.
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_goods_sn_list").DbPageBind("stock_goods_sn_query", qp);
        }

        [MouseClick("#btn_search_by_sn")] 
        private void OnSearchByMore(Element e)
        {
            // For any clicked id other than btn_search_by_sn, both strings stay empty.
            string columnName = String.Empty;
            string attrString = String.Empty;
            string clickId = e.Attr("id");
            if (clickId.Equals("btn_search_by_sn"))
            {
                columnName = "SN码";
                attrString = "more_sn";
            }
            Dictionary<string, object> param = new Dictionary<string, object>();
            param["column_name"] = columnName;
            // The import dialog gets the column label and, on result 1, returns the entered values
            // under params_list.
            if (DoModal<ExcelColumnImportWindow, Dictionary<string, object>>(null, param) == 1)
            {
                // The values are staged in sys_import_tmp before the paged query runs, and
                // more_sn=1 is added to the filter-bar parameters for that query.
                DB.Exec("sys_import_tmp", JSON.Stringify(param["params_list"]));
                Q("#stock_goods_sn_list").DbPageBind("stock_goods_sn_query",
                    ToQueryParam(".flat_bar", new Dictionary<string, object>
                            { {attrString, 1}}, "[qp]"));
            }
            
        }

        [Click("#btn_edit_sncode")]
        private void OnClickEditSnCode()
        {
            Element ele = Q("#stock_goods_sn_list > tr:checked");
            if (ele == null)
            {
                Alert("请选择要修改的序列号编码！", false, "仓储管理系统");
                return;                
            }
            long recId = ele.RecId();
            // Status must be 10, 15 or 20; the edit window repeats this check and disables saving
            // otherwise.
            int status = ele.GetData("status", 0);
            if (status != 10 && status != 15 && status != 20)
            {
                Alert("序列号状态不满足编辑条件", false, "仓储管理系统");
                return;                
            }
            Dictionary<string, object> param = new Dictionary<string, object>();
            param["recId"] = recId;
            param["status"] = status;
            // Result 1 means the edit window saved, and only then is the list refreshed.
            if (DoModal<StockSnEditWindow, Dictionary<string, object>>(null, param) == 1)
            {
                Q("#stock_goods_sn_list").Xcall("refresh");                
            }
        }

        [Click("#btn_unbind_sncode")]
        private void OnClickUnbindSnCode(Element e)
        {
            var list = Q("#stock_goods_sn_list").SelectedRowsId(false);
            if (list.Count == 0)
            {
                Alert("请选择序列号！", false, "仓储管理系统");
                return;
            }
            bool errorStatusFlag = false;
            bool errorSnTypeFlag = false;
            var sns = new List<object>();
            // Walks the checked rows. A row whose status is not 40 (out of stock) or whose sn_type
            // is not 1 (strong SN) sets an error flag and is skipped, and either flag later
            // cancels the whole batch.
            ForEach((Element element) =>
            {
                int status = element.GetData("status", 0).ToInteger();
                int id = element.RecId().ToInteger();
                int warehouseId = element.GetData("warehouse_id", 0).ToInteger();
                int snType = element.GetData("sn_type", 0).ToInteger();       
                //已出库状态的强序列号可解绑
                if(status != 40)
                {
                    errorStatusFlag = true; 
                    return;
                }
                if( snType != 1)
                {
                    errorSnTypeFlag = true;
                    return;
                }            
                // Each entry is a two-element [id, warehouseId] array, serialised into
                // sys_import_tmp for stock_goods_sn_unbind.
                sns.Add(new object[] { id, warehouseId});
            }, "#stock_goods_sn_list > tr:checked");
            // The status check is reported first, so when both problems occur only the status
            // alert appears.
            if(errorStatusFlag)
            {
                Alert("只有已出库状态的序列号可以解绑！", false, "仓储管理系统");
                return;
            }
            if(errorSnTypeFlag)
            {
                Alert("只有强序列号可以解绑！", false, "仓储管理系统");
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(sns));
            // Returned rows are the SNs that could not be unbound.
            RowSet errRows = DB.Rows("stock_goods_sn_unbind");
            if (errRows.Count > 0)
            {
                ErrorListWindow.Show(this,
                    new ErrorListParams
                    {
                        Title = "解绑失败原因",
                        Key = "rec_id",
                        Head = new TupleList() { 
                            { "SN", "SN码" },
                            { "error", "错误原因" }
                        },
                        Rows = errRows
                    });
            }
            else
            {
                Alert("解绑成功", false, "仓储管理系统");
            }
            // Refreshes after both success and listed errors.
            Q("#stock_goods_sn_list").Xcall("refresh");
        }
    }
}
