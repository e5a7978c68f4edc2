/*
 * Drives a child window that runs several processing (production) orders in one step: it loads
 * their raw-material rows and finished-product rows, lets the user set warehouses, storage
 * positions, quantities, batches and dates, and then submits everything at once. OnLoad and
 * OnClickReset read owner_id, out_warehouse_id, in_warehouse_id and the List<long> ids from args
 * into fields; later handlers read those fields and the ids again. Every call to the database
 * follows one pattern: build a list of {id, query-string, 0} arrays, send it with
 * DB.Exec("sys_import_tmp", ...), then call a procedure with DB.Rows. The import must come first,
 * because each procedure depends on it. Rows carry marker attributes: "changed" marks edits,
 * rec_id 0 marks new rows, "deleted" hides saved rows, and "bDeleted" tags rows that are about to
 * be destroyed.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// 商品加工分布快速生产窗口类
    /// </summary>
    //---------------------------------------------------------------------
    //四层窗口：商品加工-分步生产(一层)-选择生成单(二层)-生产订单选择(三层)-分布快速生产(四层)
    //---------------------------------------------------------------------
    #region 商品加工分布快速生产窗口类
    [Window(View = "goods/goods_process/quick_step_produce.html", Title = "便捷分步生产", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_TABSTOP, Width = 900, Height = 600)]
    public class ProcessQuickStepProduceWindow : BaseWindow<Dictionary<string, object>>
    {
        #region 窗口成员变量
        /// <summary>
        /// Only OnClickProducing assigns this, when the produce procedure returns error rows, so
        /// that OnUnload can close that list. The error lists opened by position allocation are not
        /// kept here.
        /// </summary>
        private ErrorListWindow errorWin;                             //错误列表窗口
        /// <summary>
        /// Loaded from args. It is sent to the warehouse and batch lookups and to the produce
        /// procedure.
        /// </summary>
        private int ownerId;                                          //货主Id
        /// <summary>
        /// Filled from args, and again whenever the out-warehouse select changes. A value of 0 or
        /// less means no preset, and the select stays editable.
        /// </summary>
        private int outWarehouseId;                                   //出货仓库Id
        /// <summary>
        /// Filled from args, and again whenever the in-warehouse select changes. It is passed to
        /// process_step_quick_produce.
        /// </summary>
        private int inWarehouseId;                                    //入货仓库Id
        /// <summary>
        /// Holds the same 0 that the material detail binding receives as its last argument and that
        /// rows get as is_product when producing.
        /// </summary>
        public const int PRODUCE_MATERIAL = 0;                        //商品类型 0 原料
        /// <summary>
        /// Holds the same 1 that the product detail binding receives and that rows get as
        /// is_product when producing.
        /// </summary>
        public const int PRODUCE_PRODUCT = 1;                        //商品类型 1 成品
        #endregion
        #region 窗口重载的常用方法
        /// <summary>
        /// Does nothing when args is null. Otherwise args must hold owner_id, out_warehouse_id,
        /// in_warehouse_id and an ids entry of type List&lt;long&gt;; any other type makes the cast
        /// throw.
        /// </summary>
        protected override void OnLoad()
        {
            if (args != null)  //四层窗口
            {
                ownerId = args["owner_id"].ToInteger();
                outWarehouseId = args["out_warehouse_id"].ToInteger();
                inWarehouseId = args["in_warehouse_id"].ToInteger();
                // The same ids list is read from args again by the out-warehouse handler, reset
                // and produce, so args must stay in place for the whole life of the window.
                List<long> ids = (List<long>)args["ids"];
                GetProcessInfo(ids);
            }
        }
        /// <summary>
        /// Closes the error list from the last produce attempt, if there is one, and ignores any
        /// DbException raised while closing it.
        /// </summary>
        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(IDOK);
            }
            catch (DbException) { }
        }
        //加载指定生产单
        private void GetProcessInfo(List<long> ids)
        {
            // Converts the process ids into the single string argument that the detail procedure
            // takes.
            string ids_s = DB.ImportArray(ids);
            //赋初始值
            Q("#owner_id").SetValue(ownerId);
            // Both warehouse selects are filled by the same procedure for the same owner, so they
            // offer the same choices.
            Q("#sel_outware").DbBindSelect("cfg_owner_warehouse_get_byowner2", ownerId);
            Q("#sel_inware").DbBindSelect("cfg_owner_warehouse_get_byowner2", ownerId);
            // The owner is fixed by the caller, so its control is locked after the value is set.
            Q("#owner_id").SetState(ElementState.STATE_DISABLED);

            // A preset warehouse is written into the select and locked. Without one the select
            // stays open, and changing it triggers OnSelectChangeOutWarehouseId.
            if (outWarehouseId > 0)
            {
                Q("#sel_outware").SetValue(outWarehouseId);
                Q("#sel_outware").SetState(ElementState.STATE_DISABLED);
            }
            if (inWarehouseId > 0)
            {
                Q("#sel_inware").SetValue(inWarehouseId);
                Q("#sel_inware").SetState(ElementState.STATE_DISABLED);
            }
            // The position menus are filled from whatever the selects now show, which may be a
            // preset or the default item. Each call passes 1 as the last argument.
            Q("#mnu_stockout_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", Q("#sel_outware").IntegerValue, 1);
            Q("#mnu_stockin_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", Q("#sel_inware").IntegerValue, 1);

            // Both lists take outWarehouseId; only the last argument changes, 0 for the material
            // rows and 1 for the product rows. Rebinding discards any edits made on screen.
            Q("#material_list").DbBind("process_list_get_detail_info", ids_s, outWarehouseId, 0);
            Q("#product_list").DbBind("process_list_get_detail_info", ids_s, outWarehouseId, 1);
        }
        #endregion
        #region 表格控件事件方法
        //选择出库仓库
        [SelectChanged("#sel_outware")]
        private void OnSelectChangeOutWarehouseId()
        {
            // Only the material list and the stock-out position menu are rebuilt for the new
            // warehouse. Product rows and their inbound positions stay as they are.
            List<long> ids = (List<long>)args["ids"];
            string ids_s = DB.ImportArray(ids);
            outWarehouseId = Q("#sel_outware").IntegerValue;
            Q("#mnu_stockout_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", Q("#sel_outware").IntegerValue, 1);
            Q("#material_list").DbBind("process_list_get_detail_info", ids_s, outWarehouseId, 0);

        }
        //选择入库仓库
        [SelectChanged("#sel_inware")]
        private void OnSelectChangeInWarehouseId()
        {
            // Changing the inbound warehouse refreshes only the position menu; positions already
            // set on product rows are not cleared.
            inWarehouseId = Q("#sel_inware").IntegerValue;
            Q("#mnu_stockin_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", Q("#sel_inware").IntegerValue, 1);
        }
        //商品拷贝
        [Command("#material_mnu_copy")]
        private void OnMeaterialCopy()
        {
            // Q returns the first checked row, or null if none is checked. It is used here only to
            // test whether anything is selected; ForEach then visits every checked row.
            Element eTr = Q("#material_list > tr:checked");
            if (eTr == null)
            {
                Alert("请选择原料");
                return;
            }
            ForEach(element =>
            {
                //拷贝明细
                Element eCopy = element.Clone();
                // The copy is placed right after its source row. rec_id 0 marks it as a new row
                // and changed=1 flags it for saving. The position id and the shown position number
                // are then copied onto it explicitly.
                Q("#material_list").Insert(eCopy, element.Index + 1);
                eCopy.SetAttr("rec_id", 0).SetAttr("changed", 1);
                eCopy.SetData("position_out_id", element.GetData("position_out_id", 0));
                eCopy.Field("position_out_no").SetValue(element.Field("position_out_no").GetValue());
            }, "#material_list > tr:checked");
        }
        //商品拷贝
        [Command("#product_mnu_copy")]
        private void OnProductCopy()
        {
            // Works the same way as the material copy, but the product list is checked.
            Element eTr = Q("#product_list > tr:checked");
            if (eTr == null)
            {
                Alert("请选择成品");
                return;
            }
            ForEach(element =>
            {
                //拷贝明细
                Element eCopy = element.Clone();
                // Besides the inbound position, product copies take the source row's batch number,
                // production date and expiry date, so the copy starts with the same lot details.
                Q("#product_list").Insert(eCopy, element.Index + 1);
                eCopy.SetAttr("rec_id", 0).SetAttr("changed", 1);
                eCopy.SetData("position_in_id", element.GetData("position_in_id", 0));
                eCopy.Field("position_in_no").SetValue(element.Field("position_in_no").GetValue());
                eCopy.Field("batch_no").SetValue(element.Field("batch_no").GetValue());
                eCopy.Field("production_date").SetValue(element.Field("production_date").GetValue());
                eCopy.Field("expire_date").SetValue(element.Field("expire_date").GetValue());
            }, "#product_list > tr:checked");
        }

        [Click("#btn_reset")]
        private void OnClickReset()
        {
            // Repeats OnLoad but without the null check on args. Everything is reloaded from args,
            // so all edits on screen are lost. After a successful produce, OnClickProducing calls
            // this when args is null.
            ownerId = args["owner_id"].ToInteger();
            outWarehouseId = args["out_warehouse_id"].ToInteger();
            inWarehouseId = args["in_warehouse_id"].ToInteger();
            List<long> ids = (List<long>)args["ids"];
            GetProcessInfo(ids);
        }
        //指定原料货位
        [Command("#mnu_stockout_temp_position > li")]
        private void OnCommandStockoutTempPosition(Element e)
        {
            // The guard reads the element whose field attribute is out_warehouse_id. It does not
            // read #sel_outware directly, as OnCheckInputs does.
            if (Q("[field='out_warehouse_id']").IntegerValue <= 0)
            {
                Alert("请选择出货仓库");
                return;
            }

            // The menu item's first child holds the position number as text, and its value
            // attribute holds the position id. An item with empty text changes nothing.
            string positionNo = e.Children[0].StringValue;
            if (!string.IsNullOrEmpty(positionNo))
            {
                Element eTable = Q("#material_list");
                Dictionary<string, object> pars = new Dictionary<string, object>();
                List<object> detailParams = new List<object>();
                List<object> originParams = new List<object>();
                // Every material row that is not deleted gets the same position. The pars
                // dictionary is reused on each pass, but ToQueryParam turns it into a string
                // straight away, so each row's values are kept.
                eTable.ForEach(element =>
                {
                    element.Field("position_out_no").SetValue(positionNo);
                    element.SetAttr("changed", "1");
                    element.SetData("position_out_id", e.AttrInt("value"));
                    pars["spec_id"] = element.GetData("spec_id", 0);
                    pars["position_id"] = e.AttrInt("value");
                    pars["expire_date"] = "0000-00-00 00:00:00";
                    pars["defect"] = element.GetData("defect", 0);
                    // Each entry has the same shape as every other sys_import_tmp entry: 0, the
                    // encoded parameters, then 0. The expiry date is fixed to the zero date.
                    detailParams.Add(new object[] { 0, ToQueryParam(pars), 0 });
                    originParams.Add(new object[] { element.GetData("spec_id", 0), element.GetData("defect", 0), 0 }); //填充原始仓库可用库存
                }, "tr:not([deleted]):not(.header)");
                // The position has changed, so the available stock for each spec and position is
                // read again, and then the shortage colors are redone.
                OnRefreshGoodsStock(detailParams);
                MaterialListColorChange();
            }
        }
        [Command("#stockout_alloc_position > li")]
        private void OnCommanStockoutAllocPosition(Element el)
        {
            // This menu and the helper are split so that the allocation logic stays in one method.
            stockoutAllocPosition(el);
        }
        //指定原料分配货位
        private void stockoutAllocPosition(Element el)
        {
            if (Q("[field='out_warehouse_id']").IntegerValue <= 0)
            {
                Alert("请选择出货仓库");
                return;
            }
            // The allocation mode comes from the menu item's value. Any value other than 1 is
            // passed unchanged to stockout_order_alloc_position as its last argument.
            int choice = el.AttrInt("value");       //分配方式
            if (choice == 1)                        //使用下面的单一货位，过滤
                return;
            Element eTab = Q("#material_list");
            if (eTab.ChildrenCount < 2) //第一列是标题，小于2意味着里面为空
            {
                Alert("货品列表为空,请选择货品再进行货位分配");
                return;
            }
            List<Object> detailParams = new List<object>();
            List<Dictionary<string, object>> goodsParams = new List<Dictionary<string, object>>();
            // Set when any visible row has a quantity of 0. ForEach goes on to the end, so every
            // other row is still marked before the check.
            bool errorFlag = false;     //有0数量
            eTab.ForEach(element =>
            {
                // Takes the values of every field input that is not marked not_used. The data
                // attributes and fixed values below then override those entries.
                Dictionary<string, object> dicPars = element.Inputs("[field]:not([not_used])");
                dicPars["defect"] = element.GetData("defect", 0);
                dicPars["spec_id"] = element.GetData("spec_id", 0);
                dicPars["src_order_detail_id"] = element.GetData("process_id", 0);
                dicPars["remark"] = string.Empty;
                //以原料的数量为主进行匹配，同规格同商品类型的情况下要取原料的数量
                dicPars["num"] = element.Field("num").DecimalValue;
                // The expiry date is always the zero date here, so the merge below in effect
                // groups rows by spec_id and defect only.
                dicPars["expire_date"] = "0000-00-00 00:00:00";
                dicPars["origin_available_num"] = "0.0000";
                // Rows with a nonzero quantity are tagged bDeleted. They are removed only if
                // allocation succeeds, and the rows the procedure returns take their place.
                decimal decNum = element.Field("num").DecimalValue;
                if (decNum != 0)
                    element.SetAttr("bDeleted", 1);
                else
                {
                    errorFlag = true;
                }

                // Rows with the same spec, defect and expiry date are merged into one request. For
                // example, two rows for spec 5 with defect 0 and quantities 3 and 2 become one
                // entry of 5. The first row's dictionary is the one that collects the total.
                bool isAdd = false;
                foreach (Dictionary<string, object> goodsPar in goodsParams)
                {
                    if (goodsPar["spec_id"].ToInteger() == dicPars["spec_id"].ToInteger() &&
                        goodsPar["defect"].ToInteger() == dicPars["defect"].ToInteger() &&
                        goodsPar["expire_date"].ToString() == dicPars["expire_date"].ToString())
                    {
                        //存在相同的规格则累加
                        goodsPar["num"] = goodsPar["num"].ToDecimal(0) + dicPars["num"].ToDecimal(0);
                        isAdd = true;
                        break;
                    }
                }

                if (!isAdd)
                {
                    goodsParams.Add(dicPars);
                }

            }, "tr:not([deleted]):not(.header)");
            //数量为0时，给出提示
            if (errorFlag)
            {
                // Removing the tags here means a failed check leaves every row in place.
                S("#material_list tr[bDeleted]").RemoveAttr("bDeleted");
                Alert("货品列表中有数量为0的货品，请填写数量再分配货位");
                return;
            }
            // Only the merged entries are imported, so the procedure sees one line for each spec
            // and defect.
            foreach (Dictionary<string, object> goodPar in goodsParams)
            {
                detailParams.Add(new object[] { 0, ToQueryParam(goodPar), 0 });
            }
            //调用过程，生成临时表:outorder_pre表
            string par_filter = ToQueryParam(new Dictionary<string, object>()
            {
                ["owner_id"] = Q("#owner_id").GetValue(),
                ["warehouse_id"] = Q("#sel_outware").GetValue()
            });
            // This import must come before the allocation call below, because the procedure
            // depends on the imported lines.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));

            RowSet rows = null;

            try
            {
                // Tagged rows are destroyed only after the procedure returns. If it throws, their
                // tags are removed and the table is left as it was before the click.
                rows = DB.Rows("stockout_order_alloc_position", par_filter, choice);
                S("#material_list tr[bDeleted]").Destroy();
            }
            catch (DbException exc)
            {
                S("#material_list tr[bDeleted]").RemoveAttr("bDeleted");
                ShowException(exc);
                return;
            }
            int specId = 0;
            int defect = 0;
            int positionId = 0;
            int errorCode = 0;
            Element eTr = Q("#material_template > tr");
            Element eTrTemp = null;
            List<Row> stockErrorRows = new List<Row>();
            // Each returned row is one allocated line. Its position_id and position_no are copied
            // into the position_out_* keys so that Bind fills the row's position fields. Rows with
            // an error code are still added to the table, and they are also collected for the
            // error list.
            foreach (Row row in rows)
            {
                specId = row["spec_id"].ToInteger();
                defect = row["defect"].ToInteger();
                positionId = row["position_id"].ToInteger();
                row["position_out_id"] = positionId;
                row["position_out_no"] = row["position_no"];

                errorCode = row["error_code"].ToInteger();
                if (errorCode != 0)
                {
                    stockErrorRows.Add(row);
                }
                // Looks for a row that already has this spec, position and defect. The selector
                // does not exclude deleted rows, so a saved row that was deleted can match and
                // come back.
                Element eMaterialTab = Q(string.Format("#material_list > tr[data-spec_id={0}][data-position_out_id='{1}'][data-defect={2}]", specId, positionId, defect));
                if (eMaterialTab == null)
                {
                    // With no match, a copy of the hidden template row is appended and bound to
                    // the returned row as a new line (rec_id 0, changed).
                    Element eNewTr = eTr.Clone();
                    eNewTr.AppendTo(eTab)
                        .Bind(row, string.Empty, "goods_process_get_goods_info")
                        .SetAttr("rec_id", 0)
                        .SetAttr("changed", "1")
                        .SetData("position_out_id", positionId);

                    // Runs the bound quantity through the session's goods_count transform before
                    // writing it back.
                    string transStr = Session.Transform("goods_count", eNewTr.Field("num").DecimalValue);
                    eNewTr.Field("num").SetValue(transStr);
                    // The stock columns take the availability that the allocation returned; the
                    // refresh below then overwrites them.
                    eNewTr.Field("stock_num").SetValue(row["available_num"].ToString());
                    eNewTr.Field("defect_num").SetValue(row["defect_available_num"].ToString());
                    eNewTr.SetData("defect", defect);
                }
                else
                {
                    eMaterialTab.RemoveAttr("deleted");
                    // A matching row gets the allocated quantity added to its own. For example, 0
                    // on a revived deleted row plus 4 allocated gives 4. The row is then
                    // un-deleted and flagged as changed.
                    decimal decNum = row["num"].ToDecimal(0) + eMaterialTab.Field("num").DecimalValue;
                    string transStr = Session.Transform("goods_count", decNum);
                    eMaterialTab.Field("num").SetValue(transStr);
                    eMaterialTab.Field("stock_num").SetValue(row["available_num"].ToString());
                    eMaterialTab.Field("defect_num").SetValue(row["defect_available_num"].ToString());
                    eMaterialTab.SetData("defect", defect);
                    eMaterialTab.SetData("position_out_id", positionId);
                    eMaterialTab.SetAttr("changed", 1);
                    // Holds the last row that was merged rather than created, so that it can be
                    // scrolled into view later. New rows do not set this.
                    eTrTemp = eMaterialTab;
                }
            }

            //刷新可用库存,预占库存
            Dictionary<string, object> detailPar = new Dictionary<string, object>();
            // Unlike most loops here, this one only skips header rows, so deleted rows are also
            // included in the stock refresh request.
            List<object> detailPars = new List<object>();
            eTab.ForEach(element =>
            {
                detailPar["spec_id"] = element.GetData("spec_id", 0);
                detailPar["position_id"] = element.GetData("position_out_id", 0);
                detailPar["expire_date"] = "0000-00-00 00:00:00";
                detailPar["defect"] = element.GetData("defect", 0);
                detailPars.Add(new object[] { 0, ToQueryParam(detailPar), 0 });
            }, "tr:not(.header)");
            // Reads stock for every row, with their new positions, and then colors each row by
            // whether its quantity fits the stock.
            OnRefreshGoodsStock(detailPars);
            MaterialListColorChange();

            //滚动到操作货品
            if (eTrTemp != null)
            {
                // Only the last merged row ends up checked and scrolled into view.
                eTab.Xcall("unselect_all");
                eTrTemp.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }

            //显示错误列表
            if (stockErrorRows.Count > 0)
            {
                // Shows only the allocation lines that have an error code. This list is not kept
                // in errorWin.
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "生产单分配货位错误列表",
                    Key = "spec_id",
                    Head = new TupleList()
                    {
                        {"spec_no","商家编码"},
                        {"error_message","错误原因"}
                    },
                    Rows = stockErrorRows
                });
            }
        }
        //选择出入库原料货位
        [Click("#btn_sel_pos_out,#btn_sel_pos_in")]
        private void OnClickSelPos(Element e)
        {
            // The button sits inside a table row; a click from outside any row does nothing.
            Element foundTr = e.SelectParent("tr");
            if (foundTr == null)
                return;
            // Both buttons share this handler and are told apart by their id.
            string btnId = e.Attr("id");
            int specId = foundTr.GetData("spec_id", 0);
            if (btnId.Equals("btn_sel_pos_out"))
            {
                int warehouseId = Q("[field='out_warehouse_id']").IntegerValue;
                if (warehouseId <= 0)
                {
                    Alert("请选择出库仓库");
                    return;
                }
                Dictionary<string, object> dicPars = new Dictionary<string, object>()
                {
                    {"warehouseId",warehouseId},
                    {"spec_id",specId},
                    {"show_type",1}
                };

                // The picker gets the warehouse, the spec and show_type 1. Nothing changes unless
                // it returns IDOK.
                if (DoModal<PositionSelectWindow, Dictionary<string, object>>(null, dicPars) == IDOK)
                {
                    // The selector writes position_no and position_id back into dicPars when it
                    // returns IDOK.
                    foundTr.Q("[field='position_out_no']").SetValue(dicPars["position_no"]);
                    foundTr.SetAttr("changed", "1");
                    foundTr.SetData("position_out_id", dicPars["position_id"]);
                    // After a material position change, only this row's stock is fetched again,
                    // but the whole material list is recolored.
                    Dictionary<string, object> detailPar = new Dictionary<string, object>();
                    detailPar["spec_id"] = foundTr.GetData("spec_id", 0);
                    detailPar["position_id"] = foundTr.GetData("position_out_id", 0);
                    detailPar["expire_date"] = "0000-00-00 00:00:00";
                    detailPar["defect"] = foundTr.GetData("defect", 0);
                    List<object> detailPars = new List<object>();
                    detailPars.Add(new object[] { 0, ToQueryParam(detailPar), 0 });
                    OnRefreshGoodsStock(detailPars);
                    MaterialListColorChange();
                }
            }
            else if (btnId.Equals("btn_sel_pos_in"))
            {
                // The inbound case checks the element whose field is in_warehouse_id and reuses
                // the same picker.
                int warehouseId = Q("[field='in_warehouse_id']").IntegerValue;
                if (warehouseId <= 0)
                {
                    Alert("请选择入库仓库");
                    return;
                }

                Dictionary<string, object> dicPars = new Dictionary<string, object>()
                {
                    {"warehouseId",warehouseId},
                    {"spec_id",specId},
                    {"show_type",1}
                };

                if (DoModal<PositionSelectWindow, Dictionary<string, object>>(null, dicPars) == IDOK)
                {
                    // Product rows store only the chosen position. No stock is refreshed, because
                    // the stock columns and shortage colors belong to the material list.
                    foundTr.Q("[field='position_in_no']").SetValue(dicPars["position_no"]);
                    foundTr.SetAttr("changed", "1");
                    foundTr.SetData("position_in_id", dicPars["position_id"]);
                }
            }
        }
        //刷新库存
        private void OnRefreshGoodsStock(List<object> detailParams)
        {
            // The caller's lines are imported first. The stock procedure then reads them, filtered
            // by the outbound warehouse that is selected now.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            RowSet rows = DB.Rows("stock_spec_detail_get_stock", Q("#sel_outware").GetValue());

            foreach (Row row in rows)
            {
                int specId = row["spec_id"].ToInteger();
                int defect = row["defect"].ToInteger();
                int positionId = row["position_id"].ToInteger();
                // Each stock row is matched to a material row by spec, outbound position and
                // defect. The first stock row with no match ends the whole refresh, so the rows
                // after it are not written.
                Element eFind = Q(string.Format("#material_list > tr[data-spec_id={0}][data-position_out_id={1}][data-defect={2}]", specId, positionId, defect));
                if (eFind == null) //对不上，跳出
                    return;
                // Good-quality and defective availability go into stock_num and defect_num. The
                // shortage coloring compares these with the quantity.
                eFind.Field("stock_num").SetValue(row["quality_available_num"].ToString());
                eFind.Field("defect_num").SetValue(row["defect_available_num"].ToString());
            }
        }

        //指定成品货位
        [Command("#mnu_stockin_temp_position > li")]
        private void OnCommandStockinTempPosition(Element e)
        {
            // Guard on the inbound warehouse; without one, no position is set.
            if (Q("[field='in_warehouse_id']").IntegerValue <= 0)
            {
                Alert("请选择入货仓库");
                return;
            }

            // The menu item carries the same structure as the stock-out menu: the first child is
            // the position text, and the value attribute is the position id.
            string positionNo = e.Children[0].StringValue;
            if (!string.IsNullOrEmpty(positionNo))
            {
                Element eTable = Q("#product_list");
                // Applies to every product row except the header, so rows marked deleted also take
                // the position.
                eTable.ForEach(element =>
                {
                    element.Field("position_in_no").SetValue(positionNo);
                    element.SetData("position_in_id", e.AttrInt("value"));
                    element.SetAttr("changed", "1");
                }, " tr:not(.header)");
            }
        }
        //指定成品分配货位
        [Command("#mnu_stockin_pick_position > li")]
        private void OnCommandStockinPickPosition(Element e)
        {
            // This menu and the allocation menu below both lead to the same allocation logic.
            stockinAllocPosition(e);
        }
        [Command("#stockin_alloc_position > li")]
        private void OnCommanStockinAllocPosition(Element el)
        {
            stockinAllocPosition(el);
        }
        //指定成品分配货位
        private void stockinAllocPosition(Element el)
        {
            if (Q("[field='in_warehouse_id']").IntegerValue <= 0)
            {
                Alert("请选择入货仓库");
                return;
            }
            // The allocation mode comes from the menu item's value.
            int choice = el.AttrInt("value");       //分配方式
            if (choice == 1)                        //使用下面的单一货位，过滤
                return;
            // Mode 9 also returns without allocating.
            if (choice == 9)           //智能库位，过滤
            {
                return;
            }
            Element eTab = Q("#product_list");
            // The first child is the header row, so fewer than 2 children means there are no
            // product rows.
            if (eTab.ChildrenCount < 2) //第一列是标题，小于2意味着里面为空
            {
                Alert("货品列表为空,请选择货品再进行货位分配");
                return;
            }
            List<Object> detailParams = new List<object>();
            // Set when any visible product row has a quantity of 0. The loop still goes through
            // every row.
            bool errorFlag = false;
            eTab.ForEach(element =>
            {
                Dictionary<string, object> dicPars = element.Inputs("[field]:not([not_used])");
                // Unlike the material allocation, product lines are not merged. Each row is
                // imported separately with its own rec id as the first element.
                long recId = element.RecId();
                dicPars["spec_id"] = element.GetData("spec_id", 0);
                dicPars["src_order_detail_id"] = element.GetData("process_id", 0);
                dicPars["remark"] = string.Empty;
                dicPars["num"] = element.Field("num").DecimalValue;
                decimal decNum = element.Field("num").DecimalValue;
                if (decNum != 0)
                    element.SetAttr("bDeleted", 1);
                else
                {
                    errorFlag = true;
                }
                // Product rows must have validity_days, expire_date and production_date among
                // their inputs. When there are no validity days and no expiry date, the production
                // date is sent as the expiry.
                if (dicPars["validity_days"].ToString() == string.Empty && dicPars["expire_date"].ToString() == "0000-00-00")
                {
                    dicPars["expire_date"] = dicPars["production_date"];
                }
                detailParams.Add(new object[] { recId, ToQueryParam(dicPars), 0 });
            }, "tr:not([deleted]):not(.header)");
            //数量为0时，给出提示
            if (errorFlag)
            {
                // Clearing the tags leaves the product rows as they were.
                S("#product_list tr[bDeleted]").RemoveAttr("bDeleted");
                Alert("货品列表中有数量为0的货品，请填写数量再分配货位");
                return;
            }
            //调用过程，生成临时表:outorder_pre表
            string par_filter = ToQueryParam(new Dictionary<string, object>()
            {
                ["owner_id"] = Q("#owner_id").GetValue(),
                ["warehouse_id"] = Q("#sel_inware").GetValue()
            });
            // The lines must be imported before stockin_order_alloc_position is called.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));

            RowSet rows = null;
            try
            {
                // On success the tagged product rows are replaced by the returned lines. On a
                // DbException the tags are removed and the error is shown.
                rows = DB.Rows("stockin_order_alloc_position", par_filter, choice);
                S("#product_list tr[bDeleted]").Destroy();
            }
            catch (DbException exc)
            {
                S("#product_list tr[bDeleted]").RemoveAttr("bDeleted");
                ShowException(exc);
                return;
            }
            int specId = 0;
            int defect = 0;
            int positionId = 0;
            int batchId = 0;
            string expireDate = string.Empty;
            int errorCode = 0;
            Element eTr = Q("#product_template > tr");
            Element eTrTemp = null;
            List<Row> stockErrorRows = new List<Row>();
            foreach (Row row in rows)
            {
                specId = row["spec_id"].ToInteger();
                defect = row["defect"].ToInteger();
                positionId = row["position_id"].ToInteger();
                // The returned position id is copied into position_in_id for the binding below.
                row["position_in_id"] = row["position_id"];
                batchId = row["batch_id"].ToInteger();
                expireDate = row["expire_date"].ToString();
                errorCode = row["error_code"].ToInteger();
                if (errorCode != 0)
                {
                    stockErrorRows.Add(row);
                }
                // Product lines match on batch and expiry date as well as spec, position and
                // defect, so the same spec in two batches stays as two rows.
                Element eMaterialTab = Q(string.Format("#product_list > tr[data-spec_id={0}][data-position_in_id='{1}'][data-batch_id={2}][data-expire_date='{3}'][data-defect={4}]", specId, positionId, batchId, expireDate, defect));
                if (eMaterialTab == null)
                {
                    // With no match, a new row is built from the product template and marked as
                    // new and changed.
                    Element eNewTr = eTr.Clone();
                    eNewTr.AppendTo(eTab)
                        .Bind(row, string.Empty, "goods_process_get_goods_info")
                        .SetAttr("rec_id", 0)
                        .SetAttr("changed", "1")
                        .SetData("position_in_id", positionId);

                    string transStr = Session.Transform("goods_count", eNewTr.Field("num").DecimalValue);
                    eNewTr.Field("num").SetValue(transStr);
                    // The position number is written in explicitly from the returned row.
                    eNewTr.Field("position_in_no").SetValue(row["position_no"]);
                }
                else
                {
                    eMaterialTab.RemoveAttr("deleted");
                    // A matching row gets the returned quantity added to its own; it is
                    // un-deleted, and its inbound position is replaced.
                    decimal decNum = row["num"].ToDecimal(0) + eMaterialTab.Field("num").DecimalValue;

                    string transStr = Session.Transform("goods_count", decNum);
                    eMaterialTab.Field("num").SetValue(transStr);
                    eMaterialTab.SetData("position_in_id", positionId);
                    eMaterialTab.Field("position_in_no").SetValue(row["position_no"]);
                    eMaterialTab.SetAttr("changed", 1);
                    // Remembers the last merged row so that it can be selected and scrolled into
                    // view.
                    eTrTemp = eMaterialTab;
                }
            }

            //滚动到操作货品
            if (eTrTemp != null)
            {
                // The same scroll-to-row behavior as the material allocation. There is no stock
                // refresh or recoloring for products.
                eTab.Xcall("unselect_all");
                eTrTemp.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
            //显示错误列表
            if (stockErrorRows.Count > 0)
            {
                // Lists the returned product lines that have a nonzero error code.
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "生产单分配货位错误列表",
                    Key = "spec_id",
                    Head = new TupleList()
                    {
                        {"spec_no","商家编码"},
                        {"error_message","错误原因"}
                    },
                    Rows = stockErrorRows
                });
            }
        }

        //颜色变化
        private void MaterialListColorChange()
        {
            // Goes through the visible material rows. A row turns red when its quantity is more
            // than the stock for its grade: stock_num when defect is 0, defect_num when defect is
            // 1. Any other defect value is shown in black. For example, num 10 with stock_num 8
            // and defect 0 gives red.
            Q("#material_list").ForEach(element =>
            {
                decimal num = element.Q("[field='num']").DecimalValue;
                decimal stockNum = element.Q("[field='stock_num']").DecimalValue;
                decimal defectNum = element.Q("[field='defect_num']").DecimalValue;
                int defect = element.GetData("defect", 0);
                if (defect == 0 && stockNum < num || defect == 1 && defectNum < num)
                    element.SetStyleAttr("color", "red");
                else
                {
                    element.SetStyleAttr("color", "black");
                }
            }, "tr:not([deleted]):not(.header)");
        }

        //数量变化时分析该明细是否可以被加工
        [EditValueChanged("[field='num']")]
        private void OnSelectNumChange(Element e)
        {
            // Fires for any num edit, in either list. An invalid entry other than "0" is reset to
            // 0 before anything else is checked.
            Element eTr = e.SelectParent("tr");
            if (eTr.Q("td > edit[field='num'][invalid]") != null && !eTr.Field("num").StringValue.Equals("0"))
            {
                eTr.Field("num").SetValue(0);
                Alert("数量不合法，请重新输入！");
                return;
            }

            object value = e.GetValue();
            if (value == null)
                return;
            // From here on, value holds the edit's decimal value.
            value = e.DecimalValue;
            //整数配置
            if (DB.Cfg.Get("gbl_goods_int_count", 0).ToBool())
            {
                if (!(value.ToDecimal(0) - value.ToInteger()).Equals(0m))
                {
                    Alert("整数配置下，不允许输入小数");
                    e.SetValue(0);
                    return;
                }
            }
            Element table = e.SelectParent("table");
            string target = table.Attr("target");
            // A row is recolored only when its table's target attribute is material_list_temp;
            // edits in other tables do not change colors.
            if (target.Equals("material_list_temp"))
            {
                ChangeTrColor(eTr);
            }
        }
        //原料数量
        [Click("#btn_copy_metail_num")]
        private void OnCopyMetailNum()
        {
            // Every non-header row, deleted or not, is flagged changed. Only rows that are not
            // deleted get their quantity set from expect_num.
            S("#material_list>tr:not(.header)").SetAttr("changed", "1");
            ForEach(eTr =>
            {
                // Negative expected quantities are clamped, so an expect_num of -3 becomes 0. Each
                // row is then recolored against its stock.
                decimal num = eTr.Field("expect_num").GetValue().ToDecimal(0);
                if (num < 0)
                    num = 0;
                eTr.Field("num").SetValue(num);
                ChangeTrColor(eTr);
            }, "#material_list>tr:not([deleted]):not(.header)");
        }

        //成品数量
        [Click("#btn_copy_product_num")]
        private void OnCopyProductNum()
        {
            // Works the same way for products, but without recoloring.
            S("#product_list>tr:not(.header)").SetAttr("changed", "1");
            ForEach(eTr =>
            {
                decimal num = eTr.Field("expect_num").GetValue().ToDecimal(0);
                if (num < 0)
                    num = 0;
                eTr.Field("num").SetValue(num);
            }, "#product_list>tr:not([deleted]):not(.header)");
        }

        /// <summary>
        /// Colors one row by the same rule as MaterialListColorChange, comparing num with stock_num
        /// for defect 0 or defect_num for defect 1.
        /// </summary>
        private void ChangeTrColor(Element element)
        {
            decimal num = element.Q("[field='num']").DecimalValue;
            decimal stockNum = element.Q("[field='stock_num']").DecimalValue;
            decimal defectNum = element.Q("[field='defect_num']").DecimalValue;
            int defect = element.GetData("defect", 0);
            if (defect == 0 && stockNum < num.ToDecimal(0) || defect == 1 && defectNum < num.ToDecimal(0))
                element.SetStyleAttr("color", "red");
            else
            {
                element.SetStyleAttr("color", "black");
            }
        }

        //删除原料表内容
        [Command("#material_delete,#product_delete")]
        private void OnDoubleClick(Element e)
        {
            // Both delete commands share this handler, and the element id decides which list is
            // handled.
            if (!Confirm("确认删除选中的货品吗？"))
                return;

            string id = e.Attr("id");
            if (id.Equals("material_delete"))
            {
                Q("#material_list").ForEach(element =>
                {
                    // Saved rows (rec_id > 0) are kept but hidden from later work: they are marked
                    // deleted, unchecked and set to num 0. New rows are tagged and then destroyed
                    // after the loop, so the list does not change while ForEach walks it.
                    if (element.RecId() > 0)
                        element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED).Field("num").SetValue(0);
                    else
                        element.SetAttr("bDeleted", 1);
                }, "tr:not(.header):checked");
                S("#material_list tr[bDeleted]").Destroy();
            }
            else if (id.Equals("product_delete"))
            {
                // Deletes from the product list by the same rule.
                Q("#product_list").ForEach(element =>
                {
                    if (element.RecId() > 0)
                        element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED).Field("num").SetValue(0);
                    else
                        element.SetAttr("bDeleted", 1);
                }, "tr:not(.header):checked");
                S("#product_list tr[bDeleted]").Destroy();
            }
        }
        //成品中通过弹窗选择批次
        [Click("#btn_sel_batch")]
        private void OnBatchChange(Element e)
        {
            // The batch button must sit in a row; otherwise nothing happens.
            Element foundTr = e.SelectParent("tr");
            if (null == foundTr)
            {
                return;
            }

            // The batch picker is limited to this window's owner, and show_all is 1.
            Dictionary<string, object> dicPars = new Dictionary<string, object>()
            {
                {"ownerId",ownerId},
                {"show_all",1}
            };
            if (DoModal<BatchSelectWindow, Dictionary<string, object>>(null, dicPars) == IDOK)
            {
                // Only the visible batch_no field changes. No batch data attribute is set on the
                // row here.
                foundTr.Q("[field=batch_no]").SetValue(dicPars["batch_no"]);
                foundTr.SetAttr("changed", "1");
            }
        }
        //生产日期发生改变时重新计算有效期
        [SelectChanged("[field='production_date']")]
        private void productDateChanged(Element e)
        {
            // When the row has validity days and validate_flag is 1, the expiry date is worked out
            // from the production date, for example production plus 30 days. Otherwise, if an
            // expiry date is set, the number of validity days is worked out from the two dates.
            Element eTr = e.SelectParent("tr");
            string productDate = eTr.Q("[field='production_date']").StringValue;
            string expireDate = eTr.Q("[field='expire_date']").StringValue;
            int validate = eTr.Q("[field=validity_days]").GetValue().ToInteger();
            if (validate != 0 && eTr.GetData("validate_flag", 0) == 1)
            {
                caculateExpireDate(eTr, productDate, validate);
            }
            else
            {
                if (expireDate.Equals("0000-00-00"))
                {
                    return;
                }
                caculateValidityDays(eTr, productDate, expireDate);
            }
        }
        //失效日期发生改变时重新计算有效期
        [SelectChanged("[field='expire_date']")]
        private void expireDateChanged(Element e)
        {
            // The mirror of productDateChanged: with validity days and validate_flag 1, the
            // production date is worked out back from the expiry date; otherwise the days are
            // recomputed if a production date is set.
            Element eTr = e.SelectParent("tr");
            string productDate = eTr.Q("[field='production_date']").StringValue;
            string expireDate = eTr.Q("[field='expire_date']").StringValue;
            int validate = eTr.Q("[field=validity_days]").GetValue().ToInteger();
            if (validate != 0 && eTr.GetData("validate_flag", 0) == 1)
            {
                caculateProducDate(eTr, expireDate, validate);
            }
            else
            {
                if (productDate.Equals("0000-00-00"))
                {
                    return;
                }
                caculateValidityDays(eTr, productDate, expireDate);
            }
        }

        //计算有效期
        private void caculateValidityDays(Element selectTr, string productDate, string expireDate)
        {
            // Both strings go through Convert.ToDateTime, which throws on text it cannot parse.
            // interval.Days counts whole days only, so an expiry 12 hours after production gives
            // 0.
            DateTime start = Convert.ToDateTime(productDate);
            DateTime end = Convert.ToDateTime(expireDate);
            TimeSpan interval = end.Subtract(start);
            int days = interval.Days;
            //选择较小时间时
            if (days < 0)
            {
                // An expiry date before the production date shows 0 days rather than a negative
                // number.
                selectTr.Q("[field='validity_days']").SetValue(0);
            }
            else
            {
                selectTr.Q("[field='validity_days']").SetValue(days);
            }
        }

        //计算失效日期
        private void caculateExpireDate(Element selectTr, string productDate, int validate)
        {
            // The zero date means the production date is not set, so the expiry date is left as it
            // is.
            if (productDate == "0000-00-00") return;
            DateTime start = Convert.ToDateTime(productDate);
            string expireDate = "9999-12-31";
            try
            {
                // AddDays throws when the result falls outside the DateTime range. The catch then
                // leaves the expiry at 9999-12-31.
                expireDate = start.AddDays(validate).ToString("yyyy-MM-dd");
            }
            catch
            {

            }
            selectTr.Q("[field=expire_date]").SetValue(expireDate);
        }

        //计算生产日期
        private void caculateProducDate(Element selectTr, string expireDate, int validate)
        {
            // The zero date means the expiry date is not set, so the production date is left as it
            // is.
            if (expireDate == "0000-00-00") return;
            DateTime end = Convert.ToDateTime(expireDate);
            string productDate = "0001-01-01";
            try
            {
                // Going back past the earliest DateTime throws, and the catch then leaves the
                // production date at 0001-01-01.
                productDate = end.AddDays(-validate).ToString("yyyy-MM-dd");
            }
            catch
            {

            }
            selectTr.Q("[field=production_date]").SetValue(productDate);
        }

        //生产
        [Click("#btn_producing")]
        private void OnClickProducing()
        {
            // OnCheckInputs returns true when a check fails, so true means stop.
            if (OnCheckInputs())
                return;

            // The ids are read from args, so this also requires the window to have been opened
            // with args.
            List<long> ids = (List<long>)args["ids"];
            string ids_s = DB.ImportArray(ids);
            //原料数组赋值
            Element eMaterials = Q("#material_list");
            Element eTrProducts = Q("#product_list");
            List<object> detailParams = new List<object>();
            eMaterials.ForEach(element =>
            {
                // Submits the values of every field input not marked not_update or not_insert.
                // Material rows add spec_id, is_product 0 and their outbound position id.
                Dictionary<string, object> dicPars = element.Inputs("[field]:not([not_update]):not([not_insert])");
                dicPars["spec_id"] = element.GetData("spec_id", 0);
                dicPars["is_product"] = 0;
                dicPars["position_out_id"] = element.GetData("position_out_id", 0);
                detailParams.Add(new object[] { 0, ToQueryParam(dicPars), 0 }); //无condition信息   
            }, "tr:not([deleted]):not(.header)");
            //成品
            eTrProducts.ForEach(element =>
            {
                // Product rows add is_product 1 and their inbound position id. They get no spec_id
                // from data, so it is sent only if one of their inputs supplies it.
                Dictionary<string, object> dicPars = element.Inputs("[field]:not([not_update]):not([not_insert])");
                dicPars["is_product"] = 1;
                dicPars["position_in_id"] = element.GetData("position_in_id", 0);
                detailParams.Add(new object[] { 0, ToQueryParam(dicPars), 0 }); //无condition信息   
            }, "tr:not([deleted]):not(.header)");
            

            try
            {
                // The import and the produce call sit in one try block. Any rows the procedure
                // returns are treated as errors, keyed by rec_id.
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                RowSet errorRows = DB.Rows("process_step_quick_produce", ids_s, ownerId, outWarehouseId, inWarehouseId);
                if (errorRows.Count > 0)
                {
                    // The list is kept in errorWin so that OnUnload can close it.
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "生产单错误列表",
                        Key = "rec_id",
                        Head = new TupleList()
                        {
                            {"process_no","生产单"},
                            {"error","错误原因"}
                        },
                        Rows = errorRows
                    });
                }
                else
                {
                    // On success, a window opened with args closes with IDOK for its caller;
                    // otherwise the form is reloaded through OnClickReset.
                    Alert("生产完毕！");
                    if (args != null)  //四层窗口完成加工需返回
                        EndDialog(IDOK);
                    else
                        OnClickReset();
                }

            }
            catch (Exception exc)
            {
                // Any exception from the import or the procedure is shown, and the window stays
                // open.
                ShowException(exc);
                return;
            }
        }
        //数据验证
        private bool OnCheckInputs()
        {
            // Returns true, meaning stop, as soon as one check fails; each check shows its own
            // message first.
            if (!Validate()) //不满足模板显示条件的字段都是不验证的,所以对商品验证无效
                return true;

            // These checks read the selects directly, where the allocation guards read the
            // field-named elements.
            if (Q("#sel_outware").IntegerValue <= 0)
            {
                Alert("请选择出库仓库");
                return true;
            }
            if (Q("#sel_inware").IntegerValue <= 0)
            {
                Alert("请选择入库仓库");
                return true;
            }
            if (Q("#owner_id").IntegerValue <= 0)
            {
                Alert("请选择货主");
                return true;
            }

            //验证明细货品是否都选择了
            Element eTr = Q("#material_list > tr:not(.header):not([deleted])");
            if (eTr == null)
            {
                Alert("请添加原料");
                return true;
            }

            Element productTr = Q("#product_list> tr:not(.header):not([deleted])");
            if (productTr == null)
            {
                Alert("请添加成品");
                return true;
            }

            //验证成品的生产日期和有效期
            Element eTable = Q("#material_list");
            Element productTable = Q("#product_list");
            bool dateFlag = false;
            // Marks a product row whose production date is later than its expiry date. Rows where
            // either date is the zero date are skipped.
            productTable.ForEach(element =>
            {
                if (!element.Q("[field='production_date']").StringValue.Equals("0000-00-00") &&
                    !element.Q("[field='expire_date']").StringValue.Equals("0000-00-00") &&
                    DateTime.Compare(Convert.ToDateTime(element.Q("[field='production_date']").StringValue),
                    Convert.ToDateTime(element.Q("[field='expire_date']").StringValue)) > 0)
                {
                    dateFlag = true;
                }
            }, "tr:not([deleted]):not(.header)");

            //判断原料数量是否满足加工
            bool isProcessFlag = false;
            eTable.ForEach(element =>
            {
                // A row counts as short when its color style reads back as "#ff0000". The only
                // color writes in this window are "red" and "black", from the two recolor methods.
                if (element.StyleAttr("color") == "#ff0000")
                    isProcessFlag = true;
            }, "tr:not([deleted]):not(.header)");

            if (isProcessFlag)
            {
                Alert("原料数量不足");
                return true;
            }

            // The dates are checked before the stock, but a stock shortage is reported first when
            // both problems exist.
            if (dateFlag)
            {
                Alert("生产日期不能大于有效期");
                return true;
            }
            return false;
        }
        #endregion
    }
    #endregion
}
