/*
 * Runs an entry window for stock-count orders, either new or opened for an existing order through
 * the "pdId" argument. OnLoad binds the header and, when the mode is above 0, the detail rows; it
 * then reads the mode, warehouse and owner into fields and shows or hides the position, batch and
 * expiry columns by mode. Goods rows come from a modal spec picker, an abnormal-goods query or an
 * import, and are merged by a composite data key. Saving turns the rows into insert, update and
 * delete tuples, stages them with sys_import_tmp, then inserts or updates the header. pdId being 0
 * or not decides whether removed rows are destroyed or only marked "deleted".
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 盘点开单界面
    /// </summary>
    [Window(
        View = "stock/stock_pd/stock_pd.html",
        Title = "盘点开单",
        Style = (Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX),
        Width = 720,
        Height = 480
    )]
    class StockPdWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Zero while the order is new; set from the "pdId" argument or from the pd_id returned by
        /// stock_pd_insert, after which saves update instead of insert.
        /// </summary>
        int pdId;
        /// <summary>
        /// Last accepted values of the mode, warehouse and owner selects, restored when a change is
        /// cancelled and passed to queries and the import.
        /// </summary>
        int warehouseId, mode, ownerId;
        public StockPdWindow() { }

        protected override void OnLoad()
        {
            //是否是修改订单
            if (args != null && args.ContainsKey("pdId"))
            {
                // The header must be bound before the mode and status are read below, because both
                // values come from the freshly bound #basic_info.
                pdId = args["pdId"].ToInteger();
                Q("#basic_info").DbBind("stock_pd_get", pdId);
                // Detail rows are loaded only when the stored mode is above 0; with mode 0 the
                // list starts empty.
                if (Q("#mode").GetValue().ToInteger() > 0)
                {
                    Q("#goods_list").DbBind("stock_pd_detail_get", pdId);
                }
                // An existing order keeps its mode, so the mode select is disabled.
                Q("#mode").SetState(ElementState.STATE_DISABLED, 0, true);
                int status = Q("[field=status]").GetValue().ToInteger();
                // Any status other than 20 makes the window read-only: inputs disabled, edit-only
                // parts hidden and view-only parts shown.
                if (status != 20)
                {
                    this.SetTitle("查看盘点单");
                    S("#basic_info, #goods_list > *, #edt_barcode").SetState(ElementState.STATE_DISABLED);
                    S(".edit_show").SetStyleAttr("display", "none");
                    S(".edit_not_show").SetStyleAttr("display", "block");
                }
                else
                {
                    this.SetTitle("编辑盘点单");
                }
                Q("#btn_add_owner").SetStyleAttr("display", "block", true);
                ShowWindow(3);
            }

            // Read after the optional bind, so for an existing order this is the stored warehouse
            // and for a new one the select's default.
            if (Q("#warehouse_id").GetValue() != null)
            {
                warehouseId = Q("#warehouse_id").GetValue().ToInteger();
            }

            //货主
            if (Q("#owner_id").GetValue() != null)
            {
                ownerId = Q("#owner_id").GetValue().ToInteger();
            }

            //盘点模式
            mode = Q("#mode").GetValue().ToInteger();
            // Values outside 0, 1 and 2 leave the column visibility as the page defines it.
            switch (mode)
            {
                case 0://0预设
                    S("td.position,td.batch_id,td.expire_date").SetAttr("hidden");
                    break;
                case 1://1不良品
                    S("td.batch_id,td.expire_date").SetAttr("hidden");
                    S("td.position").RemoveAttr("hidden");
                    break;
                case 2://2挑库
                    S("td.position,td.expire_date").SetAttr("hidden");
                    S("td.batch_id").RemoveAttr("hidden");
                    break;
            }
        }
        
        [SelectChanged("#mode")]
        void OnPdModeChange()
        {
            // ChildrenCount counts the header row, so above 1 means goods are listed; declining
            // the prompt puts the cached mode back and keeps the list.
            if (this.Q("#goods_list").ChildrenCount > 1 && !Confirm("更改盘点方案之后, 需要重新选择盘点的货品, 是否继续?", "旺店通WMS"))
            {
                this.Q("#mode").SetValue(mode, true);
                return;
            }
            //如果是新建开单
            if (pdId == 0)
            {
                // A new order has nothing stored, so rows are removed outright; for an existing
                // order they are only marked "deleted" so OrderSave sends delete tuples for them.
                this.Q("#goods_list").ListViewClear();
            }
            else
            {
                this.S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }
            // The cached mode changes only after the change is accepted, which keeps the rollback
            // value correct.
            this.mode = this.Q("#mode").GetValue().ToInteger();
        }

        /// <summary>
        /// 修改仓库时清空盘点货品
        /// </summary>
        [SelectChanged("#warehouse_id")]
        void OnWarehouseChange(Element e)
        {
            // Same confirm-and-rollback flow as the mode change, restoring the cached warehouseId
            // when declined.
            if (this.Q("#goods_list").ChildrenCount > 1 && !Confirm("更改仓库之后, 需要重新选择盘点的货品, 是否继续?", "旺店通WMS"))
            {
                this.Q("#warehouse_id").SetValue(warehouseId, true);
                return;
            }
            //如果是新建开单
            if (pdId == 0)
            {
                this.Q("#goods_list").ListViewClear();
            }
            else
            {
                this.S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }
            // Updated warehouseId is used by later spec queries and the abnormal-goods query.
            warehouseId = this.Q("#warehouse_id").GetValue().ToInteger();
        }

        [SelectChanged("#owner_id")]
        void OnOwnerChange(Element e)
        {
            // Same confirm-and-rollback flow, restoring the cached ownerId when declined.
            if (this.Q("#goods_list").ChildrenCount > 1 && !Confirm("更改货主之后，需要重新选择盘点的货品，是否继续？", "旺店通WMS"))
            {
                this.Q("#owner_id").SetValue(ownerId, true);
                return;
            }
            //如果是新建开单
            if (pdId == 0)
            {
                this.Q("#goods_list").ListViewClear();
            }
            else
            {
                this.S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }
            ownerId = this.Q("#owner_id").GetValue().ToInteger();
        }

        /// <summary>
        /// Reads the parallel "recIds" (List&lt;long&gt;) and "defects" (List&lt;int&gt;) lists
        /// from pars, pairs them by index, stages the pairs and merges the query result into the
        /// goods list.
        /// </summary>
        private void AddSpecToList(ref Dictionary<string,object> pars)
        {
            List<object> list = new List<object>();
            // The two lists must have the same length; "defects" is indexed with each position of
            // "recIds". Example: recIds [11, 12] and defects [0, 1] give [[11,0],[12,1]].
            for (int i = 0; i < (pars["recIds"] as List<long>).Count; i++)
            {
                int recId = (int)(pars["recIds"] as List<long>)[i];
                int recDefect = ((pars["defects"] as List<int>)[i]).ToInteger();
                list.Add(new object[] { recId, recDefect });
            }
            // The pairs are staged before the query, and the query is called with 4 and the
            // current warehouseId.
            DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(list) });
            RowSet rs = DB.Rows("stock_spec_select_mode_multi", new object[] { 4, warehouseId });
            Element list_table = Q("#goods_list");
            Element list_template_tr = Q("#goods_list_template >tr");

            Element element = null;

            int spec_id = 0, position_id = 0, batch_id = 0, defect = 0;
            string expire_date = string.Empty;
            foreach (var row in rs)
            {
                spec_id = row["spec_id"].ToInteger();
                position_id = row["position_id"].ToInteger();
                batch_id = row["batch_id"].ToInteger();
                expire_date = row["expire_date"].ToString();
                defect = row["defect"].ToInteger();

                // A row is identified by spec, position, batch, expiry date and defect together; a
                // result row matching an existing list row by all five is not appended again.
                Element exitElement = Q(string.Format("#goods_list>tr[data-spec_id={0}][data-position_id='{1}'][data-batch_id={2}][data-expire_date='{3}'][data-defect={4}]",
                spec_id, position_id, batch_id, expire_date, defect));
                if (exitElement != null)
                {
                    element = exitElement;
                }
                else
                {
                    Element goods_tr = list_template_tr.Clone();
                    // New rows get rec_id 0 so OrderSave sends them as inserts (op 1), and
                    // "changed" set to 1.
                    goods_tr.AppendTo(list_table, true).Bind(row, string.Empty, "stock_spec_select_mode_multi", null).SetAttr("rec_id", 0, true).SetAttr("changed", "1", true);
                }
                // element keeps the last matched row across iterations, so once any match is found
                // unselect_all is called on the list for that row and every later one.
                if (element != null)
                {
                    list_table.Xcall("unselect_all");
                }
            }
        }

        /// <summary>按货主添加</summary>
        [Click("#btn_add_owner")]
        void OnClickAddOwnerGoods()
        {
            // Creates a submitted order (is_submit 1, pd_type 1) straight from the header fields
            // without using the goods list; pdId is not updated here.
            if (!Confirm("确定要进行此货主全部货品盘点吗？", "旺店通WMS")) return;
            Element form = Q("#basic_info");
            Dictionary<string, object> query_param = form.Inputs("[field]:not([not_update]):not([not_insert])");
            query_param["is_submit"] = 1;
            query_param["pd_type"] = 1;
            var pars = Window.ToQueryParam(query_param);

            try
            {
                DB.Exec("stock_pd_insert", pars);
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }
            // Shown only when the insert raised no DbException; a failure shows the exception and
            // returns first.
            Alert("开单成功", false, "旺店通WMS");
        }

        /// <summary>添加异常货品货位</summary>
        [Click("#btn_add_abnormal")]
        void OnClickAddAbnormal()
        {
            // Queries by the cached ownerId and warehouseId; an empty result only shows a message.
            RowSet rs = DB.Rows("stock_pd_abnormal_goods", new object[] { ownerId, warehouseId });

            if (rs.Count == 0)
            {
                Alert("没有异常货品货位", false, "旺店通WMS");
                return;
            }

            Element list_table = Q("#goods_list");
            Element list_template_tr = Q("#goods_list_template >tr");

            Element element = null;

            int spec_id = 0, position_id = 0, batch_id = 0, defect = 0;
            string expire_date = string.Empty;
            // Uses the same five-part match and append logic as AddSpecToList, binding rows with
            // the same stock_spec_select_mode_multi name.
            foreach (var row in rs)
            {
                spec_id = row["spec_id"].ToInteger();
                position_id = row["position_id"].ToInteger();
                batch_id = row["batch_id"].ToInteger();
                expire_date = row["expire_date"].ToString();
                defect = row["defect"].ToInteger();

                Element exitElement = Q(string.Format("#goods_list>tr[data-spec_id={0}][data-position_id='{1}'][data-batch_id={2}][data-expire_date='{3}'][data-defect={4}]",
                spec_id, position_id, batch_id, expire_date, defect));
                if (exitElement != null)
                {
                    element = exitElement;
                }
                else
                {
                    Element goods_tr = list_template_tr.Clone();
                    goods_tr.AppendTo(list_table, true).Bind(row, string.Empty, "stock_spec_select_mode_multi", null).SetAttr("rec_id", 0, true).SetAttr("changed", "1", true);
                }
                if (element != null)
                {
                    list_table.Xcall("unselect_all");
                }
            }
        }

        /// <summary>添加商品</summary>
        [Click("#btn_add_spec"), MouseClick("#btn_add_spec_good")]
        void OnClickAddSpec()
        {
            // Builds the picker's arguments; the same dictionary is passed on to AddSpecToList,
            // which reads "recIds" and "defects" from it after the picker returns 1.
            var pars = new Dictionary<string, object>();
            pars["owner_id"] = ownerId;
            pars["warehouse_id"] = warehouseId;
            pars["mode"] = 4;

            pars["multiple"] = 1;
            pars["hidden_number"] = 1;
            int retval = DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, pars);
            // Any return value other than 1 leaves the list unchanged.
            if (retval != 1) return;
            AddSpecToList(ref pars);
        }

        /// <summary>添加不良品商品</summary>
        [MouseClick("#btn_add_spec_bad")]
        void OnClickAddSpecBad()
        {
            var pars = new Dictionary<string, object>();
            pars["owner_id"] = ownerId;
            pars["warehouse_id"] = warehouseId;
            pars["mode"] = 4;

            pars["multiple"] = 1;
            pars["hidden_number"] = 1;
            // The only difference from OnClickAddSpec is the extra "defect" flag passed to the
            // picker.
            pars["defect"] = 1;
            int retval = DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, pars);
            if (retval != 1) return;
            AddSpecToList(ref pars);
        }

        /// <summary>删除货品</summary>
        [DblClickTR("#goods_list"), Click("#btn_delete")]
        void OnClickDelete()
        {
            // Checked rows are destroyed for a new order but only marked "deleted" for an existing
            // one, so the save can send delete tuples.
            if (pdId == 0)
            {
                S("#goods_list > tr:checked").Destroy();
            }
            else
            {
                S("#goods_list > tr:checked").SetAttr("deleted");
            }
        }

        /// <summary>
        /// Returns true when staging and the header insert or update succeed, false after showing a
        /// DbException; is_submit is 0 for save and 1 for submit.
        /// </summary>
        bool OrderSave(int is_submit)
        {
            Element basic_info_div = Q("#basic_info");
            var input_pars = basic_info_div.Inputs("[field]:not([not_update]):not([not_insert])");
            input_pars["is_submit"] = is_submit;
            string pars = Window.ToQueryParam(input_pars);

            List<object> detailParams = new List<object>();
            // Live rows become tuples whose third value is 1 (insert, keyed by spec_id) when
            // rec_id is 0, else 2 (update, keyed by rec_id).
            Q("#goods_list").ForEach(element =>
            {
                Dictionary<string, object> param = element.Inputs("[field]:not([not_update]):not([not_insert])");
                param["spec_id"] = element.GetData("spec_id", 0);
                param["position_id"] = element.GetData("position_id", 0);
                param["defect"] = element.GetData("defect", 0);
                param["batch_id"] = element.GetData("batch_id", 0);
                // Rows without an expiry date get the zero-date string as their default.
                param["expire_date"] = element.GetData("expire_date", "0000-00-00 00:00:00");

                if (element.RecId() == 0)
                {
                    detailParams.Add(new object[] { element.GetData("spec_id", 0), Window.ToQueryParam(param), 1 });
                }
                else
                {
                    detailParams.Add(new object[] { element.RecId(), Window.ToQueryParam(param), 2 });
                }
            }, "tr:not([deleted]):not(.header)");

            // 删除
            Q("#goods_list").ForEach(element =>
            {
                Dictionary<string, object> param = element.Inputs("[field]:not([not_update]):not([not_insert])");
                detailParams.Add(new object[] { element.RecId(), Window.ToQueryParam(param), 3 });
            }, "tr[deleted]");

            try
            {
                // The detail tuples are staged before the header call, inside the same try, so a
                // staging error skips the header write.
                DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(detailParams) });
                if (pdId == 0)
                {
                    //创建新的盘点单
                    Row row = DB.Row("stock_pd_insert", pars);
                    // Storing the new id means a later save in this window updates this order
                    // instead of creating another.
                    pdId = (int)row["pd_id"];
                }
                else
                {
                    DB.Exec("stock_pd_update", pdId, pars);
                }

                return true;
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return false;
            }
        }

        [Click("#btn_clear")]
        void OnClickClear()
        {
            // Uses the same destroy-or-mark rule as the mode, warehouse and owner changes.
            if (Confirm("确定要清空盘点货品列表吗？", "旺店通WMS"))
            {
                if (pdId == 0)
                {
                    Q("#goods_list").ListViewClear();
                }
                else
                {
                    S("#goods_list >tr:not(.header)").SetAttr("deleted");
                }
            }
        }

        /// <summary>禁用控件</summary>
        void Disable()
        {
            // Disables #pd_info, #search and every btn element except #btn_reset, which OnReset
            // undoes.
            S("#pd_info,#search,btn:not(#btn_reset)").SetState(ElementState.STATE_DISABLED);
        }

        /// <summary>重置</summary>
        [Click("#btn_reset")]
        void OnReset()
        {
            // Re-enables the controls, clears the remark and runs the mode-change handler before
            // pdId is set to 0, so that handler still sees the old pdId.
            S("#pd_info,#search,btn:not(#btn_reset)").SetState(0, ElementState.STATE_DISABLED);
            Q("[field=remark]").SetValue(string.Empty, true);
            OnPdModeChange();
            this.pdId = 0;
        }

        /// <summary>导入</summary>
        [Click("[import_code='pd_goods1'] button")]
        void OnImportGoods(Element btn)
        {
            // A draft save runs first so the import has a pdId; if it fails, nothing is imported.
            if (!OrderSave(0)) return;

            Dictionary<string, object> query = new Dictionary<string, object>
            {
                {"pd_id", this.pdId},
                {"warehouse_id", this.warehouseId},
                {"pd_mode", this.mode},
                {"remark", Q("#basic_info").Q("[field='remark']").GetValue()},
            };

            object retval = Q("[import_code=pd_goods1]").Xcall("import", Window.ToQueryParam(query), 1, 0, 0, ownerId);
            // A dictionary result signals an error, and its "error" entry is shown.
            if (retval is Dictionary<string, object>)
            {
                Alert((string)(retval as Dictionary<string, object>)["error"], false, "旺店通WMS");
                return;
            }
            Alert("导入成功", false, "旺店通WMS");

            //刷新列表
            Q("#goods_list").DbBind("stock_pd_detail_get", pdId);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // One child means only the header row is present, so there are no goods to save.
            if (Q("#goods_list").ChildrenCount <= 1)
            {
                Alert("请选择货品", false, "旺店通WMS");
                return;
            }
            if (OrderSave(0))
            {
                Alert("保存成功", false, "旺店通WMS");
                // The remark is cleared only after a successful save.
                Q("[field=remark]").SetValue(string.Empty, true);
            }
            else return;

            //如果是双击, 关闭弹窗
            if (args != null)
            {
                // A window opened with arguments is closed with result 1 after saving.
                EndDialog(1);
            }

            // After a save the list is emptied and controls disabled until OnReset runs.
            Q("#goods_list").ListViewClear();
            Disable();
        }

        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            // Same empty-list guard as OnClickSave.
            if (Q("#goods_list").ChildrenCount <= 1)
            {
                Alert("请选择货品", false, "旺店通WMS");
                return;
            }
            // Submits with is_submit 1; unlike saving, the remark is left as it was.
            if (OrderSave(1))
            {
                Alert("开盘点单成功", false, "旺店通WMS");
            }
            else return;

            //如果是双击, 关闭弹窗
            if (args != null)
            {
                EndDialog(1);
            }

            // As after saving, the list is emptied and controls disabled.
            Q("#goods_list").ListViewClear();
            Disable();
        }
    }
}
