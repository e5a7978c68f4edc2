/*
 * Manages reserved pre-entry quantities for goods: a paged upper list shows matching goods,
 * checked rows are copied into a selection table, and the counts entered there are sent to a
 * database command that returns new pre-entry numbers. Selection rows carry the spec, owner and
 * warehouse ids as data attributes, and that triple is used both to skip duplicates and to match
 * command results back to their rows. Two context-menu commands write the checked upper rows into
 * an import temp table, then run a clear command with mode 1 or 2 and re-query. The UID of the
 * selection row that last lost focus is kept so its count can be copied to every row.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;


namespace RaldeRix.Control
{
    [Htmlayout.Window(View = "stock_in/pre_entry_goods_mgr.html", Title = "预留货品管理", Style = Style.WS_OVERLAPPED, Width = 700, Height = 350)]
    class PreEntryGoodsMgrWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// UID of the selection row that last lost focus; 0 means none yet, and OnApplyAllRows then
        /// does nothing.
        /// </summary>
        private uint lastChangeUid = 0;

        /// <summary>
        /// When true, entered counts must be whole numbers; OnClickUpdateNum enforces this per row.
        /// </summary>
        private bool isGoodsIntCount = false;
        
        public PreEntryGoodsMgrWindow()
        {
        }

        protected override void OnLoad()
        {
           // Reads the config before the first search so the integer rule is set before any update
           // can run.
           LoadConfig();
           OnClickSearch();
        }

        void LoadConfig()
        {
            isGoodsIntCount = DB.Cfg.Get("gbl_goods_int_count", false);
        }

        #region 搜索查询相关

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
           // Gathers the filter inputs marked [qp] inside .flat_bar into one query string for the
           // paged binding of #spec_list.
           string param =  ToQueryParam(".flat_bar", "[qp]");
           Q("#spec_list").DbPageBind("pre_entry_goods_query", param);
        }

        [Htmlayout.DblClickTR("#spec_list")]
        [Htmlayout.Command("#mnu_select")]
        private void SelectRow()
        {
            var table = Q("#select_spec_list");
            var selectSpecListTemp = Q("#select_spec_list_template > tr");
            // Runs once per checked row of #spec_list; any missing data value falls back to 0.
            ForEach(element => {
                var spec_id = element.GetData("spec_id", 0).ToLong();
                var owner_id = element.GetData("owner_id", 0).ToLong();
                var warehouse_id = element.GetData("warehouse_id", 0).ToLong();
                // Skips goods already selected, so checking spec 5, owner 2, warehouse 3 twice
                // still yields one selection row.
                if (null == Q(string.Format("#select_spec_list > tr[data-spec_id={0}][data-owner_id={1}][data-warehouse_id={2}]", spec_id, owner_id, warehouse_id)))
                {
                    // Clones the template row; the data attributes set next are what the duplicate
                    // check and the result matching later look up.
                    var newRow = selectSpecListTemp.Clone().AppendTo(table, true);
                    newRow.SetData("spec_id", spec_id)
                        .SetData("owner_id", owner_id)
                        .SetData("warehouse_id", warehouse_id);
                    // Each new row starts with a count of 0.
                    newRow.Field("num").SetValue(0, true);
                    newRow.Field("owner_name").SetValue(element.Field("owner_id").StringValue, true);
                    newRow.Field("warehouse_name").SetValue(element.Field("warehouse_id").StringValue, true);
                    newRow.Field("goods_name").SetValue(element.Field("goods_name").StringValue, true);
                    newRow.Field("spec_no").SetValue(element.Field("spec_no").StringValue, true);
                    newRow.Field("pre_in_num").SetValue(element.Field("pre_in_num").StringValue, true);
                }
            }, "#spec_list > tr:checked");
        }

        [Htmlayout.Click("#btn_update")]
        private void OnClickUpdateNum()
        {
            // Only the header remaining means there are no goods to send.
            if (Q("#select_spec_list > tr:not(.header)") == null)
            {
                Alert("请添加要更新预入量的货品");
                return;
            }
            var specIdList = new List<long>();
            var ownerIdList = new List<long>();
            var warehouseIdList = new List<long>();
            var specCheckNumList = new List<decimal>();
            try
            {
                // Throwing inside the lambda ends the whole loop, so one bad row cancels the
                // update and its message is alerted.
                ForEach(element =>
                {
                    if (element.Field("num").Attr("invalid") != null)
                    {
                        throw new Exception("存在不合法的清点量");
                    }
                    decimal num = element.Field("num").GetValue().ToDecimal(0);
                    if (isGoodsIntCount)
                    {
                        // A value such as 3.5 leaves a nonzero remainder after its integer part is
                        // taken and is rejected; 4.0 passes.
                        if (!(num - num.ToInteger()).Equals(0.0M))
                        {
                            throw new Exception("整数配置下，不允许输入小数");
                        }
                    }
                    // All four lists are filled in the same order, so index i in each refers to
                    // the same row; the command depends on this pairing.
                    specIdList.Add(element.GetData("spec_id", 0).ToLong());
                    ownerIdList.Add(element.GetData("owner_id", 0).ToLong());
                    warehouseIdList.Add(element.GetData("warehouse_id", 0).ToLong());
                    specCheckNumList.Add(num);
                }, "#select_spec_list > tr:not(.header)");
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
                return;
            }
            // For example, specs 11 and 12 with counts 2 and 5 become "11,12" and "2,5".
            string specIdListStr = String.Join(",", specIdList);
            string ownerIdListStr = String.Join(",", ownerIdList);
            string warehouseIdListStr = String.Join(",", warehouseIdList);
            string specCheckNumListStr = String.Join(",", specCheckNumList);
            RowSet rowSet = null;
            try
            {
                // Arguments go as spec ids, counts, owners, warehouses, which differs from the
                // order the lists are built in.
                rowSet = DB.Rows("sys_ext_cmd", "oms", "get_goods_pre_entry_num", specIdListStr, specCheckNumListStr, ownerIdListStr, warehouseIdListStr);
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
                return;
            }
            var errorList = new List<IDictionary<string, Object>>();
            // Each result row names its spec, owner and warehouse, and the matching selection row
            // is found with the same selector used when adding rows.
            foreach (Row row in rowSet)
            {
                var msg = row["msg"];
                var specId = row["spec_id"].ToLong();
                var ownerId = row["owner_id"].ToLong();
                var warehouseId = row["warehouse_id"].ToLong();
                var rowEl = Q(string.Format("#select_spec_list > tr[data-spec_id={0}][data-owner_id={1}][data-warehouse_id={2}]", specId, ownerId, warehouseId));
                if (row["success"].ToBool())
                {
                    // On success msg holds the new pre-entry number, which replaces the value
                    // shown in the row.
                    rowEl.Field("pre_in_num").SetValue(msg.ToDecimal(0),true);
                }
                else
                {
                    // On failure msg is the error text; the row's visible names are collected so
                    // the error list reads by goods rather than ids.
                    var specNo = rowEl.Field("spec_no").StringValue;
                    var ownerName = rowEl.Field("owner_name").StringValue;
                    var warehouseName = rowEl.Field("warehouse_name").StringValue;
                    errorList.Add(new Dictionary<string, Object> {    
                        {"owner_name",ownerName},
                        {"warehouse_name",warehouseName},
                        {"spec_no",specNo},
                        {"error",msg.ToString()},
                    });
                }
            }
            // The upper list is re-queried whether or not some rows failed.
            OnClickSearch();
            if (errorList.Count == 0)
            {
                Alert("预留量更新成功");
            }
            else
            {
                // Failed rows are shown in a separate window with owner, warehouse, spec code and
                // reason columns.
                var @params = new ErrorListParams();
                @params.Title = "获取预留量失败列表";
                @params.Head = new TupleList
                {
						{"owner_name", "货主"},
						{"warehouse_name", "仓库"},
						{"spec_no", "商家编码"},
						{"error", "错误原因"},
               };
                @params.Rows = errorList;
                ErrorListWindow.Show(this, @params);
            }
        }

        [Htmlayout.Click("#btn_reset_rows")]
        private void OnClickClearRows()
        {
           Q("#select_spec_list").ListViewClear();
        }

        [Htmlayout.LostFocus("#select_spec_list > tr:not(.header)")]
        private void OnLostFocus(Element el)
        {
            // Only the UID is stored; OnApplyAllRows resolves it back to the element when needed.
            lastChangeUid = el.UID;
        }

        [Htmlayout.Click("#btn_apply_all_rows")]
        private void OnApplyAllRows()
        {
            // Resolves the remembered UID against this window's handle; a row removed since then
            // yields null and the method stops.
            var element = Element.ElementByUID(this.Hwnd(true), lastChangeUid);
            if (element == null)
            {
                return;
            }
            // One child or fewer means no data rows besides the first child, so there is nothing
            // to apply to.
            if (Q("#select_spec_list").ChildrenCount <= 1 || lastChangeUid == 0)
            {
                return;
            }
            if (element.Field("num").Attr("invalid") != null)
            {
                Alert("清点量数值不合法");
                return;
            }
            // The source value was checked as valid, so every row's invalid mark is cleared as the
            // value is copied in.
            string num = element.Field("num").GetValue().ToString();
            ForEach(element1 =>
            {
                element1.Field("num").RemoveAttr("invalid", true).SetValue(num, true);
            }, "#select_spec_list > tr:not(.header)");
        }

        [Htmlayout.Command("#mnu_clear_operator")]
        private void OnClearOperator()
        {
            var table = Q("#spec_list");
            var importData = new List<Object>();
            var specParams = new List<Dictionary<string, Object>>();
            // The selected ids are used only to detect an empty selection.
            var specIds = Q("#spec_list").SelectedRowsId(false);
            if (specIds.Count == 0)
            {
                Alert("请选择要清除入库人的货品");
                return;
            }
            table.ForEach(el =>
            {
                // Collects the row's field inputs not marked not_used, then adds spec and
                // warehouse ids; owner id is not added here.
                Dictionary<string, Object> specFields = el.Inputs("[field]:not([not_used])");
                specFields["spec_id"] = el.GetData("spec_id", 0);
                specFields["warehouse_id"] = el.GetData("warehouse_id", 0);
                specParams.Add(specFields);
            }, "tr:checked:not(.header)");
            foreach (var param in specParams)
            {
                // Each checked row becomes a triple of 0, its query string, 0 for the temp import
                // table.
                importData.Add(new object[] { 0, Htmlayout.Window.ToQueryParam(param), 0 });
            }
            // The import table is filled first because the clear command that follows runs on it,
            // here with mode 1.
            DB.Exec("sys_import_tmp", importData);
            DB.Exec("pre_entry_goods_clear", 1);
            OnClickSearch();
        }

        [Htmlayout.Command("#mnu_clear_all")]
        private void OnClearAll()
        {
            var table = Q("#spec_list");
            var importData = new List<Object>();
            var specParams = new List<Dictionary<string, Object>>();
            var specIds = Q("#spec_list").SelectedRowsId(false);
            if (specIds.Count == 0)
            {
                Alert("请选择要清空预留量的货品");
                return;
            }
            // Builds the same per-row parameters as OnClearOperator; only the mode passed to the
            // clear command differs.
            table.ForEach(el =>
            {
                Dictionary<string, Object> specFields = el.Inputs("[field]:not([not_used])");
                specFields["spec_id"] = el.GetData("spec_id", 0);
                specFields["warehouse_id"] = el.GetData("warehouse_id", 0);
                specParams.Add(specFields);
            }, "tr:checked:not(.header)");
            foreach (var param in specParams)
            {
                importData.Add(new object[] { 0, Htmlayout.Window.ToQueryParam(param), 0 });
            }
            DB.Exec("sys_import_tmp", importData);
            // Mode 2 for clearing the reserved quantity, then the list is re-queried to show the
            // result.
            DB.Exec("pre_entry_goods_clear", 2);
            OnClickSearch();
        }

        #endregion
    }
}
