/*
 * Lets the user create or edit one stock-in arrival order. The order has a header form
 * (#stockin_arrival_info) and a goods table (#goods_list), whose rows are cloned from the template
 * row in #goods_list_temp. When the window is opened with args, it loads a stored arrival and
 * locks its source fields. Otherwise the user picks a source type, picks a source order through a
 * modal, and adds lines by spec selection, barcode or import. Every quantity edit recomputes the
 * row's total_price, box_num and colour, then the footer totals. Rows carry "changed" and
 * "deleted" attributes, which OrderSave turns into a detail list staged through sys_import_tmp
 * before the header insert or update call.
 */
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    /// <summary>
    /// The attribute ties the class to its HTML view, title, child-window style and starting size.
    /// The generic argument is the type of args: a dictionary that, when an opener supplies it,
    /// must hold "arrival_id".
    /// </summary>
    [Window(View = "stock_in/stockin_arrival_new.html",
        Title = "到货开单",
        Style = (Style.WS_CHILD |
                 Style.WS_VISIBLE |
                 Style.WS_MAXIMIZEBOX),
        Width = 1024,
        Height = 768)]
    class StockInArrivalNewWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// When not null, OnUnload ends this dialog with result 1.
        /// </summary>
        private Window errorWin = null;
        /// <summary>
        /// OrderSave fills this when a stored procedure returns a non-zero code. SaveOrder clears
        /// it before each save and alerts it only when it is not empty.
        /// </summary>
        private string errorMessage = string.Empty;
        /// <summary>
        /// A value of 0 means the order is not stored yet: OrderSave then inserts, and changing
        /// owner or warehouse clears the list instead of marking rows deleted.
        /// </summary>
        private long arrivalId = 0;
        /// <summary>
        /// UID of the goods cell that last lost focus; OnApplyAll copies that cell's value down the
        /// table.
        /// </summary>
        private uint lastChangeUid;
        /// <summary>
        /// Taken from the loaded arrival. It decides the read-only lock in LoadStockinArrival and
        /// blocks deletion at 50 or above when the window was opened with args.
        /// </summary>
        private int orderStatus = 0;
        /// <summary>
        /// Source order type. It is restored from local config and replaced by the loaded arrival
        /// or the type selector. A value of 9 skips the source-order and warehouse checks and
        /// switches which header controls are enabled.
        /// </summary>
        private int orderType = 0;
        /// <summary>
        /// Owner and warehouse stay 0 until loaded or chosen. Every gating check treats a value of
        /// 0 or below as not chosen.
        /// </summary>
        private int ownerId;
        private int warehouseId;
        /// <summary>
        /// When true, a fractional quantity is refused on num edit and on save.
        /// </summary>
        private bool isGoodsIntCount = false;
        /// <summary>
        /// Passed to NumRatioBox each time a quantity is turned into box text.
        /// </summary>
        private bool showSpecificNum = false;

        public StockInArrivalNewWindow() : base()
        {

        }

        /// <summary>
        /// Config and the type-driven UI are applied first. With args, the stored arrival then
        /// overwrites orderType, owner and warehouse, and disables the source controls.
        /// args["arrival_id"] must be present, because the dictionary indexer throws on a missing
        /// key.
        /// </summary>
        protected override void OnLoad()
        {
            LoadConfig();
            UpdateUIByOrderType();
            if (this.args != null)
            {
                LoadStockinArrival(args["arrival_id"].ToLong());
                ShowWindow(3);
            }
        }

        private void LoadConfig()
        {
            // Reads back the type that OnSelectTypeChange stores, defaulting to 0, then shows it
            // in #stock_in_type.
            orderType = RaldeRix.Model.LDB.Cfg.Get("stockin_arrival_order_src_type", 0);
            isGoodsIntCount = DB.Cfg.Get("gbl_goods_int_count", 0).ToBool();
            showSpecificNum = Cache.Config.Get<bool>("goods_box_show_specific_num", false, warehouseId, ownerId);
            Q("#stock_in_type").SetValue(orderType, true);
        }

        /// <summary>
        /// Ends a still-open error dialog with result 1, ignoring a DbException from that call, and
        /// drops the reference either way.
        /// </summary>
        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException) { }
            errorWin = null;
        }

        private void LoadStockinArrival(long id)
        {
            // Sets arrivalId first so a later save from this window updates this arrival instead
            // of inserting a new one.
            arrivalId = id;
            // 载入单据
            var arrivalElem = Q("#stockin_arrival_info");
            var arrival = DB.Row("stockin_arrival_get", arrivalId);
            arrivalElem.Bind(arrival);
            // These fields replace any values from config or earlier choices, so the gating checks
            // and save use the stored order's values.
            orderType = arrival["src_order_type"].ToInteger();
            orderStatus = arrival["status"].ToInteger();
            ownerId = arrival["owner_id"].ToInteger();
            warehouseId = arrival["warehouse_id"].ToInteger();


            var goodsCount = arrival["goods_count"];
            const string expectElement = "#origin_owner_list";

            // The origin-owner options are loaded for this owner before the saved origin owner is
            // selected, because the value must exist among the options.
            Q(expectElement).DbBindSelect("sys_origin_owner_by_virtual_owner_all", ownerId);
            Q(expectElement).SetValue(arrival["origin_owner_id"].ToInteger(), true);
            Q("#goods_count").SetValue(goodsCount);
            Q("#btn_reset").SetStyleAttr("display", "none");

            // After loading, the source type, order picker, warehouse, owner and origin owner
            // cannot be changed for an existing arrival.
            S("#stock_in_type,#btn_select_order,#warehouse_list,#owner_list,#origin_owner_list").SetState(ElementState.STATE_DISABLED);
            Q("#goods_list").DbBind("stockin_arrival_detail_new_get", arrivalId);
            
            // 根据到货单状态决定是否可编辑
            if (orderStatus >= 30 || orderStatus == 10)
            {
                // Status 10 or any status of 30 and above makes the header, barcode box and goods
                // rows read-only and hides the toolbar. For example, status 20 stays editable,
                // while 10 and 50 are locked.
                Q("#stockin_arrival_info").SetState(ElementState.STATE_DISABLED, 0);
                Q("body .flat_bar").SetStyleAttr("display", "none");
                Q("#edt_barcode").SetState(ElementState.STATE_DISABLED, 0);
                S("#goods_list widget,#goods_list input,#goods_list button").SetState(ElementState.STATE_DISABLED);
                S("#goods_list >tr[edit]>td").SetState(ElementState.STATE_READONLY);
            }
            // Recomputes goods_count from the bound rows, replacing the stored value written
            // above.
            OnUpdateTotal();
        }

        //统计合计信息
        private void OnUpdateTotal()
        {
            // Sums num and total_price over rows that are neither header nor marked deleted. A
            // cell flagged invalid is skipped, so one bad entry does not corrupt the totals.
            // Example: rows with num 3 and 2 and total_price 30 and 10 give goods_count 5 and
            // total_amount 40.
            decimal goodsCount = 0;
            decimal totalAmount = 0;
            ForEach((element) =>
            {
                if (element.Q("td[field='num'][invalid]") == null)
                {
                    goodsCount += element.Field("num").DecimalValue;
                }
                if (element.Q("td[field='total_price'][invalid]") == null)
                {
                    totalAmount += element.Field("total_price").DecimalValue;
                }
            }, "#goods_list > tr:not(.header):not([deleted])");

            Q("#goods_count").SetValue(goodsCount.ToString(4));
            Q("#total_amount").SetValue(totalAmount.ToString(4));
        }

        /// <summary>
        /// Type 0 stops the action. Types 2, 4 and 7 open their matching selection modal, and any
        /// result other than 1 aborts. The modal receives paraArg with a status filter of 40 and
        /// 50, and writes the chosen order's fields back into the same dictionary.
        /// </summary>
        [Click("#btn_select_order")]
        private void OnClickSelectOrder()
        {
            int selectType = Q("#stock_in_type").GetValue().ToInteger();
            if (selectType == 0)
            {
                Alert("请先选择入库类型");
                return;
            }
            Dictionary<string, object> paraArg = new Dictionary<string, object> { { "status", new List<int> { 40, 50 } } };
            switch (selectType)
            {
                case 2:
                    if (DoModal<PurchaseOrderSelectWindow, Dictionary<string, object>>(null, paraArg) != 1){return;}
                    break;
                case 4:
                    if (DoModal<SalesRefundOrderSelectWindow, Dictionary<string, object>>(null, paraArg) != 1) { return;}
                    break;
                case 7:
                    if (DoModal<OtherStockintSelectWindow, Dictionary<string, object>>(null, paraArg) != 1) { return; }
                    break;
            }
            // Everything below reads keys that the modal put into paraArg.
            var arrivalElem = Q("#stockin_arrival_info");
            var orderId = paraArg["orderId"];
            var orderNo = paraArg["orderNo"];
            var orderOmsNo = paraArg["orderOmsNo"];
            // The chosen order's owner and warehouse replace whatever was selected before.
            ownerId = paraArg["ownerId"].ToInteger();
            warehouseId = paraArg["warehouseId"].ToInteger();
            Q("#edt_order").SetValue(orderNo, true);
            Q("#tmp_src_order_id").SetValue(orderId, true);
            const string expectElement = "#origin_owner_list";
            // Reloads the origin-owner options for the new owner before selecting the order's
            // origin owner.
            Q(expectElement).DbBindSelect("sys_origin_owner_by_virtual_owner_all", ownerId);
            Q(expectElement).SetValue(paraArg["origin_owner_id"].ToInteger(), true);

            arrivalElem.Field("owner_id").SetValue(ownerId, true);
            // The warehouse is set from the order and then disabled, so it stays tied to the
            // source order.
            arrivalElem.Field("warehouse_id").SetValue(warehouseId, true).SetState(ElementState.STATE_DISABLED, 0, true);
            arrivalElem.Field("sender_name").SetValue(paraArg["sender_name"], true);
            arrivalElem.Field("sender_mobile").SetValue(paraArg["sender_mobile"], true);
            arrivalElem.Field("sender_telno").SetValue(paraArg["sender_telno"], true);
            arrivalElem.Field("sender_address").SetValue(paraArg["sender_address"], true);
            arrivalElem.Field("provider_name").SetValue(paraArg["provider_name"], true);
            arrivalElem.Field("logistics_name").SetValue(paraArg["logistics_name"], true);
            arrivalElem.Field("logistics_no").SetValue(paraArg["logisticsNo"], true);
            arrivalElem.Field("remark").SetValue(paraArg["remark"], true);
            arrivalElem.Field("src_oms_no").SetValue(orderOmsNo, true);
            // Rebinds the goods table from the source order's lines for the same type that chose
            // the modal.
            switch (selectType)
            {
                case 2:
                    Q("#goods_list").DbBind("stockin_arrival_by_purchase", orderId);
                    break;
                case 4:
                    Q("#goods_list").DbBind("stockin_arrival_by_sales_refund", orderId);
                    break;
                case 7:
                    Q("#goods_list").DbBind("stockin_arrival_by_other_in", orderId);
                    break;
                default:
                    break;
            }
            OnUpdateTotal();
            // OrderSave collects only rows carrying "changed", so every row bound from the source
            // order is marked to be sent.
            S("#goods_list>tr:not(.header)").SetAttr("changed", "1");
        }

        [Click("[import_code='import_goods2'] button")]
        private void OnImportGoods(Element btn)
        {
            // An owner is always required; a warehouse is required unless the type is 9.
            if (ownerId <= 0)
            {
                Alert("请选择货主");
                return;
            }
            if (orderType != 9 && warehouseId <= 0)
            {
                Alert("请选择仓库");
                return;
            }
            try
            {
                // The import widget returns either a dictionary holding an "error" message, which
                // is shown before the failure alert, or an import record id, where 0 means
                // failure.
                object value = Q("[import_code='import_goods2']").Xcall("import", warehouseId, 1, 0, 0, ownerId);
                if (value is Dictionary<string, object>)
                {
                    Alert((string)((Dictionary<string, object>)value)["error"]);
                    Alert("导入失败");
                    return;
                }
                long recId = value.ToInteger();
                if (recId == 0)
                {
                    Alert("导入失败");
                    return;
                }

                // Reads the imported lines by that id and hands them to addSpec, which replaces
                // the current list with them.
                var rows = DB.Rows("goods_select_by_import2", value);
                addSpec(ref rows);
            }

            catch (Exception ex)
            {
                // Any exception from the widget or the database is shown as full text.
                Alert(ex.ToString());
            }

            return;
        }

        /// <summary>
        /// Replaces the table's contents with the imported rows. Stored rows are unchecked, set to
        /// num 0 and marked deleted so OrderSave sends them as deletions; unsaved rows are
        /// destroyed outright.
        /// </summary>
        private void addSpec(ref RowSet rows)
        {
            int specId = 0;
            var changedTr = (Element)null;
            var tableList = Q("#goods_list");
            var tr = Q("#goods_list_temp > tr");
            if (tableList.ChildrenCount > 0)
            {
                tableList.ForEach((element) =>
                {
                    if (element.RecId() > 0)
                    {
                        element.SetAttr("deleted").SetState(0, ElementState.STATE_CHECKED)
                            .Field("num").SetValue(0);
                    }
                    else
                    {
                        element.SetAttr("bDeleted", 1);
                    }
                }, "tr:not(.header)");
                Q("#goods_list").TrDestroy("tr[bDeleted]");
                OnUpdateTotal();
            }

            // Each imported row names its spec in target_id and its quantity in num.
            foreach (var row in rows)
            {
                specId = row["target_id"].ToInteger();
                var goods = DB.Row("goods_spec_arrival_select", specId);
                if (goods == null)
                {
                    // Stops at the first spec the lookup cannot find. Rows appended before it stay
                    // in the table, and no final selection or total update runs.
                    Alert("货品在该仓库不存在");
                    return;
                }
                // A new row gets rec_id 0 and "changed" so OrderSave sends it with the changed
                // rows.
                var tbrowNewOne = tr.Clone();
                tbrowNewOne.AppendTo(tableList)
                    .Bind(goods, string.Empty, "goods_spec_arrival_select")
                .SetAttr("rec_id", 0).SetAttr("changed", "1")
                .Field("num").SetValue(row["num"].ToString());
                // Example: num 12 at price 2.5 gives total_price 30; a price of 0 writes "0.0000"
                // directly.
                decimal price = goods["price"].ToDecimal();
                if (price == 0)
                {
                    tbrowNewOne.Field("total_price").SetValue("0.0000");
                }
                else
                {
                    tbrowNewOne.Field("total_price").SetValue((row["num"].ToDecimal() * price).ToString(4));
                }
                // NumRatioBox turns the quantity into box-count text using the row's bound data
                // and the showSpecificNum flag.
                string tmpStr = UtilsFunction.NumRatioBox(tbrowNewOne, row["num"].ToDecimal(), showSpecificNum);
                tbrowNewOne.Field("box_num").SetValue(tmpStr);
                changedTr = tbrowNewOne;

                if (null != changedTr)
                {
                    ChangeTrColor(changedTr);
                }

            }

            // Clears the table selection, then checks and scrolls to the last row added.
            if (changedTr != null)
            {
                tableList.Xcall("unselect_all");
                changedTr.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
            OnUpdateTotal();
        }

        /// <summary>
        /// A source order is required unless the type is 9; a warehouse is required unless the type
        /// is 9; an owner is always required. The spec modal runs in mode 1 for this owner and
        /// warehouse. It returns two parallel lists, specids and nums, which must be the same
        /// length.
        /// </summary>
        [Click("#btn_add_spec")]
        private void OnClickAddSpec()
        {
            string orderCode = Q("#edt_order").GetValue().ToString();
            if (orderCode.Length == 0 && orderType != 9)
            {
                Alert("请选择业务单据");
                return;
            }
            if (orderType != 9 && warehouseId <= 0)
            {
                Alert("请选择仓库");
                return;
            }
            if (ownerId <= 0)
            {
                Alert("请选择货主");
                return;
            }
            var para = new Dictionary<string, object>();
            para["owner_id"] = ownerId;
            para["warehouse_id"] = warehouseId;

            para["mode"] = 1;
            if (DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null,
                    para) != 1)
            {
                return;
            }


            var goodsList = Q("#goods_list");
            var tr = Q("#goods_list_temp > tr");
            var changedTr = (Element)null;
            var specids = (List<object>)para["specids"];
            var nums = (List<object>)para["nums"];
            for (int i = 0; i < specids.Count; i++)
            {
                // The cast requires each list entry to be a boxed int; any other boxed type throws
                // InvalidCastException.
                int specId = (int)specids[i];

                // The selector does not exclude deleted rows, so a spec that was deleted earlier
                // is found again and revived below.
                var elemExists = Q($"#goods_list > tr[data-spec_id={specId}]");

                //不加入
                if (elemExists == null)
                {
                    // When no row exists for the spec, it is looked up and a fresh row is cloned
                    // from the template.
                    var goods = DB.Row("goods_spec_arrival_select",
                        specId);
                    if (goods == null)
                    {
                        Alert("货品在该仓库不存在");
                        return;
                    }
                    var tbrowNewOne = tr.Clone();
                    tbrowNewOne.AppendTo(goodsList).Bind(goods, string.Empty, "goods_spec_arrival_select")
                        .SetAttr("rec_id", 0).SetAttr("changed", "1");
                    // The price is read from the row's bound data after Bind, defaulting to
                    // "0.0000".
                    decimal price = tbrowNewOne.GetData("price", "0.0000").ToDecimal();
                    tbrowNewOne.Field("total_price").SetValue((nums[i].ToDecimal() * price).ToString(4));
                    if (price == 0)
                    {
                        tbrowNewOne.Field("total_price").SetValue("0.0000");
                    }
                    else
                    {
                        tbrowNewOne.Field("total_price").SetValue((nums[i].ToDecimal() * price).ToString(4));
                    }
                    string tmpStr = UtilsFunction.NumRatioBox(tbrowNewOne, nums[i].ToDecimal(), showSpecificNum);
                    tbrowNewOne.Field("box_num").SetValue(tmpStr);
                    tbrowNewOne.Field("num").SetValue(nums[i]);
                    changedTr = tbrowNewOne;

                }
                //加入
                else
                {
                    // Removing "deleted" revives a stored row, so it is sent as an update instead
                    // of a deletion.
                    elemExists.RemoveAttr("deleted");
                    decimal price = elemExists.GetData("price", "0.0000").ToDecimal();
                    // Adds the new quantity to the old one. Example: num 5 plus 3 gives 8, and at
                    // price 2 the total_price becomes 16.
                    decimal originalNum = elemExists.Field("num").GetValue().ToDecimal();
                    elemExists.Field("num").SetValue((originalNum + nums[i].ToDecimal()).ToString(4));
                    if (price == 0)
                    {
                        elemExists.Field("total_price").SetValue("0.0000");
                    }
                    else
                    {
                        elemExists.Field("total_price").SetValue(((originalNum + nums[i].ToDecimal()) * price).ToString(4));
                    }
                    string tmpStr = UtilsFunction.NumRatioBox(elemExists, originalNum + nums[i].ToDecimal(), showSpecificNum);
                    elemExists.Field("box_num").SetValue(tmpStr);
                    // Marks the row so OrderSave includes it in the detail list.
                    elemExists.SetAttr("changed", 1);
                    changedTr = elemExists;
                }

                if (null != changedTr)
                {
                    ChangeTrColor(changedTr);
                }
            }

            // The last touched row becomes the only checked row and is scrolled into view.
            if (changedTr != null)
            {
                goodsList.Xcall("unselect_all");
                changedTr.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
            OnUpdateTotal();
        }
        /// <summary>
        /// Runs on a row double-click and on the delete button. It returns at once only when the
        /// window was opened with args and the status is 50 or above.
        /// </summary>
        [DblClickTR("#goods_list")]
        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            var para = args;
            if (para != null && CommonUtil.ExtensionMethods.ToInteger(orderStatus) >= 50)
            {
                return;
            }
            var goodsList = Q("#goods_list");

            if (goodsList.Q("tr:checked") == null)
            {
                Alert("请选择单品");
                return;
            }

            if (!Confirm("确定要删除所选单品吗?"))
            {
                return;
            }
            // Checked stored rows stay in the table as unchecked, num 0 and "deleted" so OrderSave
            // sends their rec_id for removal. Unsaved rows are tagged and destroyed.
            goodsList.ForEach((element) =>
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted").SetState(0, ElementState.STATE_CHECKED).Field("num").SetValue(0);
                }
                else
                {
                    element.SetAttr("bDeleted", 1);
                }
            }, "tr:not(.header):checked");
            Q("#goods_list").TrDestroy("tr[bDeleted]");
            OnUpdateTotal();
        }
        /// <summary>
        /// 更改货主
        /// </summary>
        [SelectChanged("#owner_list")]
        private void OwnerChanged(Element e)
        {
            // Asks for confirmation only when live rows exist. Declining puts the previous owner
            // back into the list and keeps the rows.
            if (Q("#goods_list > tr:not([deleted]):not(.header)") != null && !Confirm("更改货主之后, 需要重新选择入库的货品, 是否继续?"))
            {
                Q("#owner_list").SetValue(ownerId);
                return;
            }
            // A new arrival just empties the table. A stored arrival marks every row deleted so
            // its saved details are removed on the next save.
            if (arrivalId == 0)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }
            // The owner field is updated only after the rows are dropped; the warehouse handler
            // below follows the same sequence.
            ownerId = Q("#owner_list").GetValue().ToInteger();
            OnUpdateTotal();
        }
        /// <summary>
        /// OnSelectWarehousesChanged
        /// </summary>
        [SelectChanged("#warehouse_list")]
        private void warehouseChanged(Element e)
        {
            // Declining puts the previous warehouse back into the list and keeps the rows.
            if (Q("#goods_list > tr:not([deleted]):not(.header)") != null && !Confirm("更改仓库之后, 需要重新选择入库的货品, 是否继续?"))
            {
                Q("#warehouse_list").SetValue(warehouseId);
                return;
            }
            if (arrivalId == 0)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }
            // Updated after the rows are cleared or marked, so later checks see the new warehouse.
            warehouseId = Q("#warehouse_list").GetValue().ToInteger();
            OnUpdateTotal();
        }
        /// <summary>
        /// OnApplyAll
        /// </summary>
        [Click("#btn_apply_all")]
        private void OnApplyAll()
        {
            // Finds the cell recorded by OnLostFocus. Nothing happens if that element no longer
            // exists or has no field attribute.
            Element el = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (el == null)
            {
                return;
            }
            string field = el.Attr("field");
            if (field == null)
            {
                return;
            }
            // Remark is copied as plain text to every live row, with no recomputation.
            if (field.Equals("remark"))
            {
                S("#goods_list>tr:not([deleted]):not(.header) [field=remark]").SetValue(el.GetValue());
                S("#goods_list>tr:not([deleted]):not(.header)").SetAttr("changed", "1");
                return;
            }
            // For num and box_num, each live row goes through editNum or editBoxNum so totals and
            // box or unit counts follow. Example: a last-edited num of 4 sets num 4 on every live
            // row.
            ForEach((element) =>
            {
                switch (field)
                {
                    case "num":
                        editNum(element, el.StringValue);
                        break;
                    case "box_num":
                        editBoxNum(element, el.StringValue);
                        break;
                    default:
                        return;
                }
            }, "#goods_list>tr:not([deleted]):not(.header)");
            // Every live row is marked "changed" after the loop, so all of them are saved.
            S("#goods_list>tr:not([deleted]):not(.header)").SetAttr("changed", "1");
            OnUpdateTotal();
        }
        /// <summary>
        /// EditNum
        /// </summary>
        private void editNum(Element element, string tmpString)
        {
            // Recolours the row against expect_num before working out total_price. Example: num
            // "6" at price 1.5 gives 9; a price of 0 writes "0.0000".
            element.Q("[field=num]").SetValue(tmpString);
            ChangeTrColor(element);
            decimal price = element.GetData("price", "0.0000").ToDecimal();
            if (price == 0)
            {
                element.Field("total_price").SetValue("0.0000");
            }
            else
            {
                element.Field("total_price").SetValue((tmpString.ToDecimal() * price).ToString(4));
            }
            // box_num is overwritten only when NumRatioBox returns text; an empty result leaves
            // the old box value.
            string tmpStr = UtilsFunction.NumRatioBox(element, tmpString.ToDecimal(), showSpecificNum);
            if (!string.IsNullOrEmpty(tmpStr))
            {
                element.Field("box_num").SetValue(tmpStr);
            }
        }
        /// <summary>
        /// EditBoxNum 改变箱数
        /// </summary>
        private void editBoxNum(Element element, string tmpString)
        {
            // Writes the box text, then converts it to a unit quantity through BoxRatioNum. An
            // empty result means no conversion, so num, total_price and colour stay unchanged.
            element.Q("[field=box_num]").SetValue(tmpString);
            decimal price = element.GetData("price", "").ToDecimal();
            string tmpStr = UtilsFunction.BoxRatioNum(element, tmpString.ToDecimal());
            if (string.IsNullOrEmpty(tmpStr))
            {
                return;
            }
            // The converted quantity is written into num here, while the box_num field keeps the
            // raw box text written above.
            element.Field("num").SetValue(tmpStr);
            // The total is priced from the converted unit quantity, not from the box count.
            element.Field("total_price").SetValue((tmpStr.ToDecimal() * price).ToString(4));
            ChangeTrColor(element);
        }

        [LostFocus("#goods_list > tr [field]")]
        private void OnLostFocus(Element el)
        {
            // Only cells carrying a field attribute inside goods rows are recorded here.
            lastChangeUid = el.UID;
        }
        [Click("#btn_copy_num")]
        private void OnCopyNum()
        {
            // Marks every non-header row as changed, while only rows that are not deleted get
            // their quantity copied.
            S("#goods_list>tr:not(.header)").SetAttr("changed", "1");
            ForEach(CopyExpectNum, "#goods_list>tr:not([deleted]):not(.header)");
            OnUpdateTotal();
        }
        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            // Uses the same preconditions as adding specs: a source order unless the type is 9, a
            // warehouse unless the type is 9, and always an owner.
            string orderCode = Q("#edt_order").StringValue;
            if (orderCode.Length == 0 && orderType != 9)
            {
                Alert("选择要入库的单据");
                return;
            }
            if (orderType != 9 && warehouseId <= 0)
            {
                Alert("请选择入库仓库");
                return;
            }
            if (ownerId <= 0)
            {
                Alert("请选择货主");
                return;
            }
            // The barcode box is cleared before the empty check, so it is ready for the next scan
            // even when nothing was entered.
            string barcode = Q("#edt_barcode").StringValue.Trim();
            Q("#edt_barcode").SetValue(string.Empty);
            if(barcode.ToString().Length == 0)
            {
                return;
            }     

            var specids = new List<object>();
            var nums = new List<object>();
            var para = new Dictionary<string, object>{ { "owner_id", ownerId }, { "barcode", barcode } };
            // A modal result other than 1 leaves both lists empty, so the loops below do nothing
            // and only the totals are recomputed.
            if (DoModal<BarcodeSelectWindow, Dictionary<string, object>>(null, para) == 1)
            {
                specids = (List<object>)para["specids"];
                nums = (List<object>)para["nums"];
            }


            var elemList = Q("#goods_list");
            var tr = Q("#goods_list_temp >tr");
            var changedTr = (Element)null;
            for (int i = 0; i < specids.Count; i++)
            {
                // Each spec id must be a boxed int for this cast.
                int specId = (int)specids[i];

                var elemExists = Q($"#goods_list > tr[data-spec_id={specId}]");

                //不加入
                if (elemExists == null)
                {
                    var goods = DB.Row("goods_spec_arrival_select",
                        specId);
                    if (goods == null)
                    {
                        // An unknown spec aborts after clearing the selection; rows added for
                        // earlier specs stay in the table.
                        Alert("货品在该仓库不存在");
                        elemList.Xcall("unselect_all");
                        return;
                    }
                    var tbrowNewOne = tr.Clone();
                    // A new scanned row gets its num directly and a total of num times price; its
                    // box_num is not filled here.
                    tbrowNewOne.AppendTo(elemList).Bind(goods, string.Empty, "goods_spec_arrival_select")
                        .SetAttr("rec_id", 0).SetAttr("changed", "1")
                    .Field("num").SetValue(nums[i]);
                    decimal price = goods["price"].ToDecimal();
                    tbrowNewOne.Field("total_price").SetValue((nums[i].ToDecimal() * price).ToString(4));
                    changedTr = tbrowNewOne;

                }
                //加入
                else
                {
                    // An existing row, even a deleted one, is revived and its quantity increased,
                    // as in OnClickAddSpec.
                    elemExists.RemoveAttr("deleted");
                    decimal price = elemExists.GetData("price", "0.0000").ToDecimal();
                    decimal originalNum = elemExists.Field("num").GetValue().ToDecimal();
                    elemExists.Field("num").SetValue((originalNum + nums[i].ToDecimal()).ToString(4));
                    if (price == 0)
                    {
                        elemExists.Field("total_price").SetValue("0.0000");
                    }
                    else
                    {
                        elemExists.Field("total_price").SetValue(((originalNum + nums[i].ToDecimal()) * price).ToString(4));
                    }
                    string tmpStr = UtilsFunction.NumRatioBox(elemExists, originalNum + nums[i].ToDecimal(), showSpecificNum);
                    elemExists.Field("box_num").SetValue(tmpStr);
                    elemExists.SetAttr("changed", 1);

                    changedTr = elemExists;
                }
            }   
            if (changedTr != null)
            {
                elemList.Xcall("unselect_all");
                changedTr.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
            // A second pass recolours and checks every row matched by the scan, so several rows
            // can end up checked at once.
            for (int i = 0; i < specids.Count; i++)
            {
                int specId = (int)specids[i];

                var elemExists = Q($"#goods_list > tr[data-spec_id = {specId}]");

                if (null != elemExists)
                {
                    ChangeTrColor(elemExists);
                    elemExists.SetState(ElementState.STATE_CHECKED);
                }
            }
            OnUpdateTotal();
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Saves a draft; a quantity of 0 is allowed.
            SaveOrder(false, true);
        }

        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            // Submits; every live row must have a non-zero quantity.
            SaveOrder(true, true);
        }

        [Click("#btn_reset")]
        private void OnClickReset()
        {
            // Empties the table and header edits, re-enables the controls that loading disabled,
            // and zeroes the ids so the next save inserts a new arrival.
            Q("#goods_list").ListViewClear();
            Q("#edt_order").SetValue(string.Empty);
            Q("#owner_list").SetValue("0").SetState(0, ElementState.STATE_DISABLED);
            Q("#warehouse_list").SetValue("0").SetState(0, ElementState.STATE_DISABLED);
            Q("#stockin_arrival_info").Field("src_order_type").SetState(0, ElementState.STATE_DISABLED);
            Q("#origin_owner_list").SetValue("0").SetState(0, ElementState.STATE_DISABLED);
            S("#stockin_arrival_info edit").SetValue(string.Empty);
            arrivalId = 0;
            ownerId = 0;
            warehouseId = 0;
            // Reapplies the type-based state, which may disable the owner list again.
            UpdateUIByOrderType();
            Q("#goods_count").SetValue("0.00");
            Q("#total_amount").SetValue("0.00");
        }


        private bool SaveOrder(bool isSubmit, bool isEndDialog = false)
        {
            /// 检查相关数据是否合法

            // ui检查页面是否有效
            if (!Validate())
            {
                // Validate covers the view's own field rules; the checks below add owner,
                // warehouse and detail rules.
                return false;
            }
            // A source order number with no warehouse in the list means the user cannot see that
            // order's warehouse, so the save stops.
            if(!string.IsNullOrEmpty(Q("[field='src_order_no']").StringValue) && Q("#warehouse_list").IntegerValue == 0)
            {
                Alert("用户没有该仓库权限");
                return false;
            }
            // 检查是否有仓库
            if (orderType != 9 && warehouseId <= 0)
            {
                Alert("仓库不能为空");
                return false;
            }

            // 检查是否有货主
            if (ownerId <= 0)
            {
                Alert("货主不能为空");
                return false;
            }

            // 检查明细数据
            Element goodsList = Q("#goods_list");
            try
            {
                // The first bad row throws inside the ForEach callback. The catch shows that row's
                // message and cancels the save, so later rows are not checked.
                goodsList.ForEach((element) =>
                {
                    if (element.Q("td[field='num'][invalid]") != null)
                    {
                        throw new Exception("入库货品相关数据录入不是有效数字");
                    }
                    decimal tempData = element.Field("num").GetValue().ToDecimal();
                    if (isSubmit && tempData.Equals(0))
                    {
                        throw new Exception("入库数量不能为0");
                    }
                    if (isGoodsIntCount)
                    {
                        // In integer mode, 2.5 minus its integer part is not 0, so it is refused,
                        // while 3 passes.
                        if (!(tempData - tempData.ToInteger()).Equals(0))
                        {
                            throw new Exception("整数配置下，不允许输入小数");
                        }
                    }
                }, "tr:not([deleted]):not(.header)");
            }
            catch (Exception eMessage)
            {
                Alert(eMessage.Message);
                return false;
            }

            // Cleared so that a message from an earlier failed save is not shown again.
            errorMessage = string.Empty;
            if (OrderSave(isSubmit))
            {
                Alert((isSubmit ? "递交" : "保存") + "成功");
                // After a submit, the form is reset for a new arrival. After a save, the arrival
                // is reloaded with the id OrderSave set, which also reapplies the status lock.
                if (isSubmit)
                {
                    OnClickReset();
                    arrivalId = 0;
                }

                else
                {
                    LoadStockinArrival(arrivalId);
                    Q("#btn_reset").SetStyleAttr("display", "block");
                }
                // Closes with result 1 only when the window was opened as a dialog with args.
                if (args != null && isEndDialog)
                {
                    EndDialog(1);
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Alert(errorMessage);
                }
                return false;
            }
            return true;
        }

        private bool OrderSave(bool isSubmit)
        {
            // Header inputs marked not_update or not_insert are left out of the query string sent
            // to the procedures.
            Element elemStockin = Q("#stockin_arrival_info");

            var inputs = elemStockin.Inputs("[field]:not([not_update]):not([not_insert])");
            string queryStr = Window.ToQueryParam(inputs);

            // 处理单品明细: 修改/删除/新增/插入
            Element goodsList = Q("#goods_list");
            var detailParams = new List<object>();
            // Deleted rows that have a rec_id go first, as entries of rec_id, an empty string and
            // 1. Deleted rows that were never stored are skipped.
            goodsList.ForEach((element) =>
            {
                long recId = element.RecId();
                if (recId == 0)
                {
                    return;
                }
                detailParams.Add(new object[] { element.RecId(), string.Empty, 1 });
            }, "tr[deleted]");
            // Changed live rows follow as entries of rec_id, a query string and 0. spec_id and the
            // current source type are added to each row's own inputs.
            goodsList.ForEach((element) =>
            {
                var inputsGoods = element.Inputs("[field]:not([not_used])");
                int specId = element.AttrInt("data-spec_id", 0);
                inputsGoods["spec_id"] = specId;
                inputsGoods["src_order_type"] = orderType;
                long recId = element.RecId();
                detailParams.Add(new object[] { recId, Window.ToQueryParam(inputsGoods), 0 });
            }, "tr[changed]:not([deleted])");

            try
            {
                // The whole detail list is staged as JSON before the header call, so the insert or
                // update procedure can work with it.
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                if (arrivalId == 0)
                {
                    var row = DB.Row("stockin_arrival_order_insert", queryStr, isSubmit);
                    // The new id is kept in arrivalId, so a later save from this window updates
                    // this arrival instead of inserting again.
                    arrivalId = row["arrival_id"].ToLong();
                    // A non-zero code is turned into errorMessage, which SaveOrder shows after the
                    // false return.
                    if (row["code"].ToInteger() != 0)
                    {
                        errorMessage = "创建到货单失败:" + row["message"];
                        return false;
                    }
                }
                else
                {
                    var row = DB.Row("stockin_arrival_order_update", arrivalId, queryStr, isSubmit);
                    if (row["code"].ToInteger() != 0)
                    {
                        errorMessage = "修改到货单失败:" + row["message"];
                        return false;
                    }
                }
            }
            catch (DbException e)
            {
                // A database error is shown with the detail table's arrival_id index name mapped
                // to a duplicate-goods message.
                ShowException(e, new Dictionary<string, string>
                    {
                        {"IX_stockin_arrival_detail_arrival_id", "到货单有重复的货品！"},
                    });
                return false;
            }
            return true;
        }

        private void UpdateUIByOrderType()
        {
            // Type 9 enables the owner list and disables the order picker; any other type does the
            // reverse.
            if (orderType == 9)
            {
                Q("#owner_list").SetState(0, ElementState.STATE_DISABLED);
                Q("#btn_select_order").SetState(ElementState.STATE_DISABLED, 0);

            }
            else
            {
                Q("#owner_list").SetState(ElementState.STATE_DISABLED, 0);
                Q("#btn_select_order").SetState(0, ElementState.STATE_DISABLED);
            }
        }
        [SelectChanged("#stock_in_type")]
        private void OnSelectTypeChange(Element e)
        {
            // The reset runs before the new type is read, so rows and ids from the previous type
            // are dropped.
            OnClickReset();
            orderType = e.GetValue().ToInteger();
            UpdateUIByOrderType();
            //存储入库类型设置
            RaldeRix.Model.LDB.Cfg["stockin_arrival_order_src_type"] = orderType;
        }

        //根据预期数量与入库数量设置行背景色
        private void ChangeTrColor(Element selectTr)
        {
            // Example with expect_num 10: num 8 turns the row white, 10 green, and 12 red. When
            // expect_num is 0 and num is above 0, no branch matches and the colour is left as it
            // was.
            decimal expectNum = selectTr.Field("expect_num").DecimalValue;
            decimal num = selectTr.Field("num").DecimalValue;
            if (expectNum > num)
            {
                selectTr.SetStyleAttr("background", "White");
            }
            else if (expectNum != 0 && expectNum == num)
            {
                selectTr.SetStyleAttr("background", "#66C875");
            }
            else if (expectNum != 0 && expectNum < num)
            {
                selectTr.SetStyleAttr("background", "#D9231F");
            }
        }
        
        [EditValueChanged("[field='num']")]
        private void OnEditNumChange(Element e)
        {
            // An invalid cell holding anything other than "0" resets num and box_num to 0 and
            // stops there.
            Element selectTr = e.SelectParent("tr");

            if (selectTr.Q("td[field='num'][invalid]") != null && !selectTr.Field("num").StringValue.Equals("0"))
            {
                selectTr.Field("num").SetValue(0);
                selectTr.Field("box_num").SetValue(0);
                Alert("数量不合法，请重新输入！");
                return;
            }

            ChangeTrColor(selectTr);
            object value = selectTr.Field("num").GetValue();
            // In integer mode, a fractional entry is refused with an alert and the rest of the
            // update is skipped, leaving the typed value in place.
            if (isGoodsIntCount)
            {
                if (!(value.ToDecimal() - value.ToInteger()).Equals(0))
                {
                    Alert("整数配置下，不允许输入小数");
                    return;
                }
            }

            decimal numData = 0;
            if (value != null)
            {
                numData = value.ToDecimal();
            }
            decimal priceData = selectTr.GetData("price", "0.0000").ToDecimal();
            // total_price is rewritten only for a non-zero price; box_num only when NumRatioBox
            // returns text.
            if (priceData != 0)
            {
                selectTr.Field("total_price").SetValue((numData * priceData).ToString(4));
            }
            string tmpStr = UtilsFunction.NumRatioBox(selectTr, numData, showSpecificNum);
            if (!string.IsNullOrEmpty(tmpStr))
            {
                selectTr.Field("box_num").SetValue(tmpStr);
            }
            OnUpdateTotal();
        }
        [EditValueChanged("[field='box_num']")]
        private void OnEditAuxNumChange(Element e)
        {
            // An invalid box cell holding anything other than "0" resets both counts to 0 and
            // stops there.
            Element selectTr = e.SelectParent("tr");

            if (selectTr.Q("td[field='box_num'][invalid]") != null && !selectTr.Field("box_num").StringValue.Equals("0"))
            {
                selectTr.Field("num").SetValue(0);
                selectTr.Field("box_num").SetValue(0);
                Alert("箱数不合法，请重新输入！");
                return;
            }
            object value = selectTr.Field("box_num").GetValue();
            decimal numData = 0;
            if (value != null)
            {
                numData = value.ToDecimal();
            }
            decimal priceData = selectTr.GetData("price", "0.0000").ToDecimal();
            // BoxRatioNum turns the box count into a unit quantity. An empty result leaves num,
            // total_price and colour unchanged.
            string tmpStr = UtilsFunction.BoxRatioNum(selectTr, numData);
            if (string.IsNullOrEmpty(tmpStr))
            {
                return;
            }
            // The total is priced from the converted unit quantity, which is then written into
            // num.
            selectTr.Field("total_price").SetValue((tmpStr.ToDecimal() * priceData).ToString(4));
            selectTr.Field("num").SetValue(tmpStr);
            ChangeTrColor(selectTr);
            OnUpdateTotal();
        }

        private void CopyExpectNum(Element element)
        {
            // A negative expected quantity is copied as 0. Example: expect_num 7 at price 2 gives
            // num 7 and total_price 14, while expect_num -3 gives num 0.
            decimal num = element.Field("expect_num").GetValue().ToDecimal();
            if (num < 0)
            {
                num = 0;
            }
            element.Field("num").SetValue(num.ToString());

            ChangeTrColor(element);
            decimal price = element.GetData("price", "0.0000").ToDecimal();
            element.Field("total_price").SetValue((num * price).ToString(4));
            string tmpStr = UtilsFunction.NumRatioBox(element, num, showSpecificNum);
            if (!string.IsNullOrEmpty(tmpStr))
            {
                element.Field("box_num").SetValue(tmpStr);
            }
        }
    }
}
