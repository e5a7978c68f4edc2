/*
 * Creates, edits or views a stock counting order made of a header form (#basic_info) and a paged
 * goods grid (#goods_list) whose rows carry spec_id, position_id and defect data. Rows come from a
 * spec picker or an import, and #total_count is adjusted by hand with each add or delete. When a
 * saved order is being edited, rows are marked with the "changed" and "deleted" attributes instead
 * of being removed. Saving turns rows into arrays tagged 1 (insert keyed by spec id), 2 (update
 * keyed by rec id) or 3 (delete), stages them with "sys_import_tmp", and then calls the insert or
 * update procedure for the header. countingId is 0 until the order exists; warehouseId and ownerId
 * hold the last accepted selections.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// A modal window whose args dictionary may carry "countingId" for an existing order and
    /// "status" to choose between view and edit mode.
    /// </summary>
    [Window(View = "stock/stock_pd/stock_pd_counting_new.html", Title = "清点开单", Style = Style.WS_SYSMENU | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1366, Height = 768)]
    class StockPdCountingNewWindow : BaseWindow<Dictionary<string,object>>
    {
        /// <summary>
        /// 0 means the order has not been saved yet. It is set from args on load, or from the
        /// insert result in OrderSave(1), and most handlers branch on it to choose between
        /// destroying rows and marking them deleted.
        /// </summary>
        private int countingId; // 清点单ID
        /// <summary>
        /// The last accepted warehouse. ChangeWarehouse restores it when the user declines a
        /// change, and it is sent with imports and abnormal-goods picks.
        /// </summary>
        private int warehouseId; // 仓库ID 
        /// <summary>
        /// The last accepted owner, used in the same way as warehouseId for owner changes, imports
        /// and abnormal-goods picks.
        /// </summary>
        private int ownerId; // 货主ID
        /// <summary>
        /// The failure list shown by OnClickEntry. It is kept so that OnUnload can close it
        /// together with this window.
        /// </summary>
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            // Registers the detail query with the grid before any bind, so that later DbPageBind
            // and paging calls use it.
            Q("#goods_list").Xcall("attach", "stock_pd_counting_detail_get");

            // 清点详情【编辑清点单，查看清点单】
            if (args != null)
            {
                // 编辑清点单或查看清点单
                if (args.ContainsKey("countingId"))
                {
                    // Existing order: the header is bound by id, the first page of detail rows is
                    // bound with counting_id as the query, and each data row is then coloured by
                    // its gain or loss.
                    countingId = args["countingId"].ToInteger();
                    Q("#basic_info").DbBind("stock_pd_counting_get", countingId);
                    string queryParam = Window.ToQueryParam(new Dictionary<string, object> { { "counting_id", countingId } });
                    Q("#goods_list").DbPageBind("stock_pd_counting_detail_get", queryParam);
                    // 设置清点单货品列表表格的样式
                    Q("#goods_list").ForEach(element =>
                    {
                        OnChangeTrColor(element);
                    }, "tr:not(.header)");
                }
                // 查看清点单
                if (args.ContainsKey("status"))
                {
                    // Every status other than 30 opens read-only: the header, the grid's children
                    // and the barcode box are disabled, and the .edit_not_show elements are made
                    // visible. Status 30 only changes the title.
                    if (args["status"].ToInteger() != 30)
                    {
                        SetTitle("查看清点单");
                        S("#basic_info, #goods_list > *, #edt_barcode").SetState(ElementState.STATE_DISABLED);
                        S(".edit_not_show").SetStyleAttr("display", "block");
                    }
                    else
                    {
                        SetTitle("编辑清点单");
                    }
                    ShowWindow(3);
                }
            }
            // 初始化仓库ID, 货主ID
            if (Q("#warehouse_id").GetValue() != null)
            {
                warehouseId = Q("#warehouse_id").GetValue().ToInteger();
            }
            if (Q("#owner_id").GetValue() != null)
            {
                ownerId = Q("#owner_id").GetValue().ToInteger();
            }
        }

        protected override void OnUnload()
        {
            // Any exception from closing the error list is ignored, and the field is cleared in
            // every case.
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (Exception)
            {
            }
            errorWin = null;
        }

        /// <summary>
        /// 添加单品
        /// </summary>
        [Click("#btn_add_spec")]
        void OnClickAddSpec()
        {
            // Picker options for normal goods. The same dictionary is handed to the modal, and
            // AddSpecToList later reads "recIds" and "defects" from it. Mode 4 matches
            // AddSpecToList's default.
            var parameters = new Dictionary<string, object>
            {
                {"owner_id", Q("#owner_id").IntegerValue },
                {"warehouse_id", Q("#warehouse_id").IntegerValue},
                {"multiple", 1},
                {"mode", 4},
                {"hidden_number", 1},
            };
            // Any result other than 1 is treated as a cancel and adds nothing.
            if (DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, parameters) != 1)
            {
                return;
            }
            AddSpecToList(ref parameters);
        }

        /// <summary>
        /// Expects pars["recIds"] to be a List&lt;long&gt; and pars["defects"] a List&lt;int&gt; of
        /// at least the same length; other types make the casts throw. Each pick becomes a [specId,
        /// defect] pair. The pairs are staged through "sys_import_tmp", and the selection procedure
        /// is then run with the mode to get full rows.
        /// </summary>
        private void AddSpecToList(ref Dictionary<string,object> pars, int mode=4)
        {
            var idList = new List<object>(); // 货品选择弹窗返回数据
            for (int i = 0; i < ((List<long>)pars["recIds"]).Count; ++i)
            {
                // The long id is narrowed to int for the pair.
                int selectedSpecId = (int)(((List<long>)pars["recIds"])[i]);
                int selectedDefect = ((List<int>)pars["defects"])[i].ToInteger();
                idList.Add(new object[]{ selectedSpecId, selectedDefect});
            }
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(idList));
            RowSet rows = DB.Rows("stock_spec_select_mode_multi", mode, 0);
            // 将货品插入到上面的table
            Element parentTab = Q("#goods_list");
            Element template = Q("#goods_list_template > tr");
            Element scrollIntoView = null; // 滚动到指定行 
            int specId = 0;
            int positionId = 0;
            int defect = 0;
            // A row that already exists with the same spec, position and defect only has its
            // deleted mark removed, and the count does not change. Any other row is cloned from
            // the template, and the count rises by one, e.g. "5" becomes 6.
            foreach (Row row in rows)
            {
                specId = row["spec_id"].ToInteger();
                positionId = row["position_id"].ToInteger();
                defect = row["defect"].ToInteger();
                // All three keys together identify a grid row, so the same spec at two positions
                // or with a different defect gets its own row.
                Element tr = Q(string.Format("#goods_list>tr[data-spec_id={0}][data-position_id='{1}'][data-defect={2}]", specId, positionId, defect));
                if (tr != null)
                {
                    scrollIntoView = tr;
                    tr.RemoveAttr("deleted", true);
                }
                else
                {
                    Element clone = template.Clone();
                    // rec_id 0 makes the save code send the row as type 1 (insert). "changed" lets
                    // savePage pick it up, and position_id is kept as data for the save arrays.
                    clone.AppendTo(parentTab, true).Bind(row, string.Empty, "stock_pd_counting_detail_get", null).SetAttr("rec_id", 0, true).SetAttr("changed", "1", true).SetData("position_id", positionId);
                    decimal totalCount = Q("#total_count").GetValue().ToDecimal(new decimal(0)) + new decimal(1);
                    Q("#total_count").SetValue(totalCount.ToString(), true);
                }
                // Once any existing row has been matched, scrollIntoView stays set, so the grid
                // selection is cleared on this and every later pass of the loop.
                if (scrollIntoView != null)
                {
                    parentTab.Xcall("unselect_all");
                } 
            }
        }

        /// <summary>
        /// 导入清点货品
        /// </summary>
        /// <param name="btn"></param>
        [Click("[import_code='pd_counting_goods'] button")]
        void OnImportGoods(Element btn)
        {
            var parameters = new Dictionary<string, object>
            {
                { "counting_id", this.countingId },
                { "warehouse_id", this.warehouseId },
            };
            // The import call returns a dictionary holding an "error" message, 0 when nothing was
            // imported, or a value that is passed on to the procedures below.
            var import_results = Q("[import_code=pd_counting_goods]").Xcall("import", Window.ToQueryParam(parameters), 1, 0, 0, ownerId);
            if (import_results is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)import_results)["error"]);
                return;
            }
            if (import_results.ToInteger() == 0)
            {
                return;
            }
            
            // 创建清点单之前导入清点货品
            if (countingId == 0)
            {
                // 将处理好的List传入存储过程
                RowSet rows = DB.Rows("stock_pd_counting_select_by_import", import_results);
                Element parentTab = Q("#goods_list");
                Element template = Q("#goods_list_template >tr");
                // 清点单开单时， 全局导入
                Element scrollIntoView = null; // 滚动到指定行 
                // For an unsaved order, an import replaces the whole grid instead of adding to it.
                if (parentTab.ChildrenCount > 0)
                {
                    Q("#goods_list").ListViewClear();
                }
                foreach (Row row in rows)
                {
                    int positionId = row["position_id"].ToInteger();
                    Element clone = template.Clone();
                    clone.AppendTo(parentTab, true).Bind(row, string.Empty, "stock_pd_counting_detail_get", null).SetAttr("rec_id", 0, true).SetAttr("changed", "1", true).SetData("position_id", positionId);
                    if (scrollIntoView != null)
                    {
                        parentTab.Xcall("unselect_all");
                    }
                }
                // The count is set to the number of imported rows, not added to the previous
                // count.
                Q("#total_count").SetValue(rows.Count.ToInteger(), true);
            }
            else
            {
                // For a saved order, the current page is rebound from the server with the
                // .flat_bar inputs and counting_id. The staged import record keyed by the import
                // result is then deleted.
                var queryParam = this.ToQueryParam(".flat_bar", new Dictionary<string, object> { { "counting_id", countingId } });
                Q("#goods_list").DbPageBind("stock_pd_counting_detail_get", queryParam);
                // 删除临时存储的数据
                DB.Exec("tmp_import_record_delete", import_results);
            }
        }

        /// <summary>
        /// 删除所选单品
        /// </summary>
        [DblClickTR("#goods_list")]
        [Click("#btn_delete")]
        void OnClickDeleteSpec()
        {
            // Runs on double-click and on the button. If no row is selected, only an alert is
            // shown.
            Element goodsList = Q("#goods_list");
            var selectedRows = goodsList.SelectedRowsId();
            if (selectedRows.Count == 0)
            {
                Alert("请选择单品");
                return;
            }

            if (!Confirm("确定要删除所选单品吗?"))
            {
                return;
            }
            // For an unsaved order the rows are destroyed outright. For a saved order they are
            // only marked deleted, so the next save sends them as type 3.
            if (countingId == 0)
            {
                S("#goods_list > tr:checked").Destroy();
            }
            else
            {
                S("#goods_list > tr:checked").SetAttr("deleted", true);
            }
            // Lowered by the number of selected ids, e.g. 10 - 3 = 7.
            Q("#total_count").SetValue(Q("#total_count").IntegerValue - selectedRows.Count, true);
        }

        /// <summary>
        /// 清除清点单当前页的数据
        /// </summary>
        [Click("#btn_clear")]
        void OnClickClear()
        {
            if (Confirm("确定要清空盘点货品列表吗？"))
            {
                // Same split as delete: an unsaved order clears the grid, and a saved order marks
                // every data row deleted so the next save removes them. The count and page fields
                // are then reset.
                if (countingId == 0)
                {
                    Q("#goods_list").ListViewClear();
                }
                else
                {
                    S("#goods_list >tr:not(.header)").SetAttr("deleted", true);
                }
                Q("#total_count").SetValue(0, true);
                S("#total_page,#current_page").SetValue(1);
            }
        }

        /// <summary>
        /// 新增异常商品
        /// </summary>
        [Click("#btn_add_abnormal")]
        void OnClickAddAbnormal()
        {
            // Same picker in mode 5 with stock_change set. It uses the stored owner and warehouse
            // fields, not the current select values, and passes mode 5 on to the selection
            // procedure.
            var parameters = new Dictionary<string, object>
            {
                {"owner_id", ownerId},
                {"warehouse_id", warehouseId},
                {"mode", 5},
                {"multiple", 1},
                {"hidden_number", 1},
                {"stock_change", 1}
            };
            if (DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, parameters) != 1)
            {
                return;
            }
            AddSpecToList(ref parameters, 5);
        }

        /// <summary>
        /// 根据变化实时修改盈亏以及盈亏颜色
        /// </summary>
        /// <param name="select_tr"></param>
        private void OnChangeTrColor(Element select_tr)
        {
            // An empty new count clears the gain or loss and leaves the row white.
            var new_num = select_tr.Field("new_num").GetValue().ToString();
            if (string.IsNullOrEmpty(new_num))
            {
                select_tr.SetStyleAttr("background", "white", true);
                select_tr.Field("yk_num").SetValue(string.Empty, true);
                return;
            }
            decimal inventory_num = select_tr.Field("stock_num").GetValue().ToDecimal(new decimal(0));
            // The gain or loss is the new count minus stock_num, with a missing stock value
            // treated as 0. For example, new 8 against stock 10 gives -2, which colours the row
            // red; a positive result colours it green and zero colours it white.
            decimal yk = new_num.ToDecimal(new decimal(0)) - inventory_num;
            if (yk < new decimal(0))
            {
                select_tr.SetStyleAttr("background", "#D9231F", true);
            }
            else if (yk > new decimal(0))
            {
                select_tr.SetStyleAttr("background", "#66C875", true);
            }
            else
            {
                select_tr.SetStyleAttr("background", "white", true);
            }
            select_tr.Field("yk_num").SetValue(yk.ToString(4), true);
        }

        [EditValueChanged("[field='new_num']")]
        void OnEditNewNumChange(Element e)
        {
            Element select_tr = e.SelectParent("tr");
            // An invalid cell resets both counts to 0. A cell holding exactly "0" passes, so the
            // reset value itself is accepted.
            if (select_tr.Q("td[field='new_num'][invalid]") != null && !select_tr.Field("new_num").StringValue.Equals("0"))
            {
                select_tr.Field("new_num").SetValue(0, true);
                select_tr.Field("box_num").SetValue(0, true);
                Alert("数量不合法，请重新输入！");
                return;
            }
            // A missing unit_ratio becomes 0, and a 0 ratio or empty count blanks box_num instead
            // of dividing.
            decimal unit_ratio = select_tr.GetData("unit_ratio", string.Empty).ToDecimal(new decimal(0.0));
            var new_num = select_tr.Field("new_num").GetValue().ToString();
            if (string.IsNullOrEmpty(new_num) || unit_ratio == new decimal(0.0))
            {
                select_tr.Field("box_num").SetValue(string.Empty, true);
            }
            else
            {
                // The box count is the piece count divided by the ratio, e.g. 24 / 12 gives 2.
                select_tr.Field("box_num").SetValue((new_num.ToDecimal(new decimal(0.0)) / unit_ratio).ToString(4), true);
            }
           

            OnChangeTrColor(select_tr);
        }

        [EditValueChanged("[field='box_num']")]
        void OnEditBoxNumChange(Element e)
        {
            Element select_tr = e.SelectParent("tr");
            // Uses the same invalid-cell rule as the piece-count handler.
            if (select_tr.Q("td[field='box_num'][invalid]") != null && !select_tr.Field("box_num").StringValue.Equals("0"))
            {
                select_tr.Field("new_num").SetValue(0, true);
                select_tr.Field("box_num").SetValue(0, true);
                Alert("箱数不合法，请重新输入！");
                return;
            }
            var box_num = select_tr.Field("box_num").GetValue().ToString();
            decimal unit_ratio = select_tr.GetData("unit_ratio", string.Empty).ToDecimal(new decimal(0));
            // With no ratio, a box edit cannot be converted, so nothing changes and the row is not
            // recoloured.
            if (unit_ratio == new decimal(0))
            {
                return;
            }
            if (string.IsNullOrEmpty(box_num))
            {
                select_tr.Field("new_num").SetValue(string.Empty, true);
            }
            else
            {
                // The piece count is the box count times the ratio, e.g. 3 × 12 gives 36.
                select_tr.Field("new_num").SetValue((box_num.ToDecimal(new decimal(0)) * unit_ratio).ToString(4), true);
            }
            
            OnChangeTrColor(select_tr);
        }

        /// <summary>
        /// Sends only this page's edits. tip is the button text placed in the confirm message.
        /// </summary>
        private void savePage(string tip)
        {
            List<object> tempArr = new List<object>();

            // Only changed rows that are not deleted are sent. A rec_id of 0 means an insert keyed
            // by spec_id; any other rec_id means an update. remark is added to the inputs
            // explicitly.
            Q("#goods_list").ForEach(delegate(Element element)
            {
                Dictionary<string, object> kv = element.Inputs("[field]:not([not_update]):not([not_insert])");
                kv["spec_id"] = element.GetData("spec_id", 0);
                kv["position_id"] = element.GetData("position_id", 0);
                kv["defect"] = element.GetData("defect", 0);
                kv["remark"] = element.Field("remark").GetValue().ToString();
                if (element.RecId() == 0)
                {
                    tempArr.Add(new object[] { element.GetData("spec_id", 0), Window.ToQueryParam(kv), 1 });
                }
                else
                {
                    tempArr.Add(new object[] { element.RecId(), Window.ToQueryParam(kv), 2 });
                }
            }, "tr[changed]:not([deleted]):not(.header)");

            // Deleted rows are appended after the other rows as type 3, keyed by rec id.
            Q("#goods_list").ForEach(delegate(Element element)
            {
                Dictionary<string, object> kv = element.Inputs("[field]:not([not_update]):not([not_insert])");
                kv["spec_id"] = element.GetData("spec_id", 0);
                kv["position_id"] = element.GetData("position_id", 0);
                kv["defect"] = element.GetData("defect", 0);
                tempArr.Add(new object[] { element.RecId(), Window.ToQueryParam(kv), 3 });
            }, "tr[deleted]");
            // Nothing is written when there are no rows or the user declines. The header is
            // updated after the rows are staged.
            if (tempArr.Count > 0 && Confirm("点击" + tip + "将会保存当前页面的更改，是否继续？"))
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(tempArr));
                Dictionary<string, object> kv = Q("#basic_info").Inputs("[field]:not([not_update]):not([not_insert])");
                string obr_query = Window.ToQueryParam(kv);
                DB.Exec("stock_pd_counting_update", countingId, obr_query);
            }
        }

        /// <summary>
        /// 编辑货品商品列表的页码
        /// </summary>
        [Click("#btn_next_page,#btn_prev_page,#btn_last_page,#btn_first_page")]
        void OnGotoPage(Element e)
        {
            // Paging only runs for a saved order, and it does nothing when total_count is 1.
            if (countingId == 0)
            {
                return;
            }
            // The edits on the page are offered for saving before the grid moves. If the user
            // declines, the page still changes and those edits are not sent.
            var totalCount = Q("#total_count").GetValue().ToInteger();
            if (totalCount == 1)
            {
                return;
            }

            // 切换列表页码前将修改的数据保存
            savePage(e.GetText());

            // The button text chooses the grid command, and any other text does nothing.
            switch (e.GetText())
            {
                case "下一页":
                    Q("#goods_list").Xcall("next_page");
                    break;
                case "上一页":
                    Q("#goods_list").Xcall("prev_page");
                    break;
                case "末页":
                    Q("#goods_list").Xcall("last_page");
                    break;
                case "首页":
                    Q("#goods_list").Xcall("first_page");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 保存清点单
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            // Type 0: on success, an alert is shown and the window closes.
            OrderSave(0);
        }

        /// <summary>
        /// 重置清点单
        /// 按钮隐藏
        /// </summary>
        [Click("#btn_reset")]
        void OnClickReset()
        {
            if (!Confirm("重置后，需要重新选择清点货品，是否重置？"))
            {
                return;
            }

            // 清空修改的数据, 隐藏所有button
            S("#counting_info,btn:not(#btn_reset)").SetState(0, ElementState.STATE_DISABLED);
            // Only the local form and grid are reset; nothing is sent to the server.
            Q("[field=remark]").SetValue(string.Empty, true);
            Q("#goods_list").ListViewClear();
            Q("#total_count").SetValue(0, true);
            S("#total_page,#current_page").SetValue(1);
        }

        /// <summary>
        /// 清点整个货主
        /// </summary>
        [Click("#btn_add_owner")]
        void OnClickAddOwnerGoods()
        {
            if (!Confirm("确定要进行此货主全部货品清点吗？"))
            {
                return;
            }
            // Creates the order directly with counting_type 1 and no detail rows. A database error
            // is shown and the window stays open.
            Dictionary<string, object> kv = Q("#basic_info").Inputs("[field]:not([not_update]):not([not_insert])");
            kv["counting_type"] = 1;
            string objToQuery = Window.ToQueryParam(kv);
            try
            {
                DB.Exec("stock_pd_counting_insert", objToQuery);
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }
            Alert("清点开单成功！");
            EndDialog(1);
        }

        #region 清点单操作

        /// <summary>
        /// 清点单点击录入
        /// </summary>
        [Click("#btn_entry")]
        void OnClickEntry()
        {
            // Requires a successful OrderSave(1). For a new order, that call also sets countingId,
            // so the submit below has an id.
            if (!Confirm("确定清点？"))
            {
                return;
            }
            // 保存清点单，返回counting_id
            if (!OrderSave(1))
            {
                return;
            }

            // The order id is staged as a one-element list through the same temp mechanism as the
            // detail rows.
            List<object> idList = new List<object>();
            idList.Add(countingId.ToLong());
            DB.Exec("sys_import_tmp", JSON.Stringify(idList));
            // Each row returned by the submit is a failure.
            RowSet failRow = DB.Rows("stock_pd_counting_submit");
            if (failRow.Count > 0)
            {
                // On failure, the error list is opened and stored for OnUnload. The page is
                // rebound and recoloured, and the window stays open without closing.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "确认清点单失败列表",
                    Key = "rec_id",
                    Head = new TupleList() { { "counting_no", "清点单编号" }, { "error", "错误原因" } },
                    Rows = failRow,
                });
                var queryParam = this.ToQueryParam(".flat_bar", new Dictionary<string, object> { { "counting_id", countingId } });
                Q("#goods_list").DbPageBind("stock_pd_counting_detail_get", queryParam);
                Q("#goods_list").ForEach(element =>
                {
                    OnChangeTrColor(element);
                }, "tr:not(.header)");
                return;
            }
            Alert("清点成功！");
            EndDialog(1);
        }
        #endregion

        /// <summary>
        /// 清点单开单。更改仓库，清空清点单货品列表。
        /// </summary>
        [SelectChanged("#warehouse_id")]
        void ChangeWarehouse()
        {
            // Only asks when the grid has more than one child. Declining restores the previous
            // warehouse into the select.
            if (Q("#goods_list").ChildrenCount > 1 && !Confirm("更改仓库之后, 需要重新选择清点的货品, 是否继续?"))
            {
                Q("#warehouse_id").SetValue(warehouseId, true);
                return;
            }

            // 编辑清点单，表格有数据
            if (countingId == 0)
            {
                // For an unsaved order the grid is simply cleared.
                Q("#goods_list").ListViewClear();
            }
            else
            {
                // For a saved order, the details are rebound and every data row is marked deleted,
                // so the next save removes them on the server. The count and page fields are
                // reset.
                Q("#goods_list").ListViewClear();
                var queryParam = this.ToQueryParam(".flat_bar", new Dictionary<string, object> { { "counting_id", countingId } });
                Q("#goods_list").DbBind("stock_pd_counting_detail_get", queryParam);
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
                Q("#total_count").SetValue(0, true);
                S("#total_page,#current_page").SetValue(1);
            }
            // Stored only after the change is accepted, so that a later refusal can revert to it.
            warehouseId = Q("#warehouse_id").IntegerValue;
        }

        /// <summary>
        /// 切换货主时先进行判断，如果有数据，询问用户，切换则更改货主，清空清点单货品列表，不切换则仍然保留
        /// </summary>
        [SelectChanged("#owner_id")]
        void ChangeOwner()
        {
            // Mirrors ChangeWarehouse for the owner select: declining restores ownerId.
            if (Q("#goods_list").ChildrenCount > 1 && !Confirm("更改货主之后，需要重新选择清点的货品，是否继续？"))
            {
                Q("#owner_id").SetValue(ownerId, true);
                return;
            }

            // The same split between unsaved and saved orders as for a warehouse change.
            if (countingId == 0)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                Q("#goods_list").ListViewClear();
                var queryParam = this.ToQueryParam(".flat_bar", new Dictionary<string, object> { { "counting_id", countingId } });
                Q("#goods_list").DbBind("stock_pd_counting_detail_get", queryParam);
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
                Q("#total_count").SetValue(0, true);
                S("#total_page,#current_page").SetValue(1);
            }
            // Stored only after the change is accepted.
            ownerId = Q("#owner_id").IntegerValue;
        }


        /// <summary>
        /// 保存清点单
        /// type: 0-保存 1-先保存再确认
        /// </summary>
        bool OrderSave(int type=0)
        {
            // Returns true on success. Type 0 closes the window after a save. Type 1 keeps it open
            // and, for a new order, stores the returned counting_id.
            List<Object> detailParams = new List<Object>();
            Dictionary<string, object> kv = Q("#basic_info").Inputs("[field]:not([not_update]):not([not_insert])");


            // Sends every non-deleted data row, not only the changed ones, as type 1 or 2.
            Q("#goods_list").ForEach(delegate(Element element)
            {
                Dictionary<string, object> tmpDict = element.Inputs("[field]:not([not_update]):not([not_insert])");
                tmpDict["spec_id"] = element.GetData("spec_id", 0);
                tmpDict["position_id"] = element.GetData("position_id", 0);
                tmpDict["defect"] = element.GetData("defect", 0);
                if (element.RecId() == 0)
                {
                    detailParams.Add(new object[] {element.GetData("spec_id", 0), Window.ToQueryParam(tmpDict), 1 });
                }
                else
                {
                    detailParams.Add(new object[] { element.RecId(), Window.ToQueryParam(tmpDict), 2 });
                }
            }, "tr:not([deleted]):not(.header)");

            // The check runs before deleted rows are added, so an order whose rows are all deleted
            // fails here, and nothing is written.
            if (detailParams.Count == 0)
            {
                Alert("清点列表不能为空！");
                return false;
            }

            // Deleted rows are added after the check as type 3.
            Q("#goods_list").ForEach(delegate(Element element)
            {
                Dictionary<string, object> tmpDict = element.Inputs("[field]:not([not_update]):not([not_insert])");
                tmpDict["spec_id"] = element.GetData("spec_id", 0);
                tmpDict["position_id"] = element.GetData("position_id", 0);
                tmpDict["defect"] = element.GetData("defect", 0);
                detailParams.Add(new object[] { element.RecId(), Window.ToQueryParam(tmpDict), 3 });
            }, "tr[deleted]");
            try
            {
                // The rows are staged first, and the update or insert procedure for the header is
                // then called.
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                if (countingId != 0)
                {
                    DB.Row("stock_pd_counting_update", this.countingId, Window.ToQueryParam(kv));
                    if (type == 0)
                    {
                        Alert("修改清点单成功！");
                        EndDialog(1);
                    }
                }
                else
                {
                    Row res = DB.Row("stock_pd_counting_insert", Window.ToQueryParam(kv));
                    // For type 1 the new id is kept for the submit. For type 0 an alert is shown
                    // and the window closes.
                    if (type == 1)
                    {
                        // 如果点击确认盘点先保存
                        countingId = res["counting_id"].ToInteger();
                    }
                    else
                    {
                        Alert("清点开单成功！");
                        EndDialog(1);
                    }
                }
            }
            catch (DbException e)
            {
                // A database error is shown and false is returned, so OnClickEntry does not
                // submit.
                ShowException(e);
                return false;
            }
            return true;
        }
    }
}
