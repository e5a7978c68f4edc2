/*
 * Builds a replenishment order from lack-of-goods entries passed in through args. OnLoad reads
 * parallel lists, all indexed by the same position, and looks up one stock_lack_goods_detail row
 * per spec, pick position and stock position. Each match becomes a clone of a template row in
 * #lack_goods_list. The user edits stock_use_num or box_num, and the handlers convert each into
 * the other and flag the row "changed". Position allocation sends every live row to
 * stock_lack_goods_alloc_position and rebuilds the list from its result. Save validates all rows,
 * checks for layout adjustments, then OrderSave sends only the changed rows. warehouseId, ownerId
 * and groupId are set in OnLoad and shared by every later step.
 */
using System;
using System.Collections.Generic;

using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "stock_out/stockout_sales/lack_goods_create_order.html", Title = "生成补货单", Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class LackGoodsCreateOrderWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Empty until OnLoad copies args["owner_id"]; save refuses to proceed while it is still
        /// empty.
        /// </summary>
        private string ownerId = string.Empty;
        /// <summary>
        /// Used only as an argument to the position allocation query.
        /// </summary>
        private int groupId;
        /// <summary>
        /// Set from args in OnLoad, then overwritten by every row returned from allocation, so
        /// after an allocation it holds the last row's warehouse_id; save rejects 0.
        /// </summary>
        private int warehouseId;
        /// <summary>
        /// When true, save rejects any row whose stock_use_num has a fractional part.
        /// </summary>
        private bool isGoodsIntCount;
        /// <summary>
        /// Read from the adjust_operator_id query field at save time, not at load.
        /// </summary>
        private int operatorId;
        private bool showSpecificNum;
        /// <summary>
        /// Any failed lookup alerts and returns early, which leaves isGoodsIntCount and
        /// showSpecificNum at their default false, because they are read only at the end.
        /// </summary>
        protected override void OnLoad()
        {
            Element elLackGoodList = Q("#lack_goods_list");
            Element elLackGoodListTemp = Q("#lack_goods_list_temp > tr");
            Element elLast = null;
            // Every list below must have at least specIds.Count entries, since each is read at the
            // same index i; a missing key or a non-List<object> value throws.
            List<object> specIds = (List<object>)args["spec_ids"];
            List<object> positionAttributes = (List<object>)args["position_attributes"];
            List<object> pickPositionIds = (List<object>)args["pick_position_ids"];
            List<object> pickStockNums = (List<object>)args["pick_stock_nums"];
            List<object> tempStockNums = (List<object>)args["temp_stock_nums"];
            List<object> stockMaxNums = (List<object>)args["stock_max_nums"];
            List<object> warehouseIds = (List<object>)args["warehouse_ids"];
            List<object> ownerIds = (List<object>)args["owner_ids"];
            List<object> lackNums = (List<object>)args["lack_nums"];
            List<object> stockPositionIds = (List<object>)args["stock_position_ids"];
            // Unboxing with (int) needs a boxed Int32 exactly; a boxed long or string here throws
            // InvalidCastException.
            groupId = (int)args["group_id"];
            ownerId = args["owner_id"].ToString();
            warehouseId = (int)args["warehouse_id"];
            Q("#lack_goods_list").Xcall("attach", "stock_lack_goods_detail");
            for (int i = 0; i < specIds.Count; i++)
            {
                int specId = specIds[i].ToInteger();
                int pickPositionId = (int)pickPositionIds[i];
                int stockPositionId = (int)stockPositionIds[i];
                // Looks for a row already in the list with the same spec, pick position and stock
                // position, so a repeated input triple adds only one row. For example, two entries
                // with spec 5, pick 12 and stock 3 produce a single row.
                var elInListLackGoodsList = Q(String.Format("#lack_goods_list > tr[data-spec_id={0}][data-pick_position_id='{1}'][data-stock_position_id='{2}']", specId, pickPositionId, stockPositionId));
                if (elInListLackGoodsList == null)
                {
                    // A null result stops the whole load, which keeps the rows added so far and
                    // skips the rest of the input.
                    Row rowLackGoodsDetail = DB.Row("stock_lack_goods_detail", new Dictionary<string, object> { { "stock_position_id", stockPositionId }, { "spec_id", specId }, { "pick_position_id", pickPositionId }, { "warehouse_id", warehouseId } });
                    if (rowLackGoodsDetail == null)
                    {
                        Alert("货品在该仓库不存在", false, "仓储管理系统");
                        return;
                    }

                    // 创建缺货量数据行
                    Element elLack = elLackGoodListTemp.Clone();
                    // rec_id 0 marks the row as new, so delete destroys it outright, and "changed"
                    // makes OrderSave include it even if the user edits nothing.
                    elLack.AppendTo(elLackGoodList).Bind(rowLackGoodsDetail, string.Empty, "stock_lack_goods_detail").SetAttr("rec_id", 0).SetAttr("changed", "1");
                    // lack_num and the stock figures come from the caller's lists rather than from
                    // the bound database row, so they override whatever the binding filled in.
                    elLack.Field("lack_num").SetValue(lackNums[i].ToString());
                    elLack.Field("box_num").SetValue(string.Empty.ToString());
                    elLack.Field("position_attribute").SetValue(positionAttributes[i]);
                    elLack.Field("pick_stock_num").SetValue(pickStockNums[i].ToString());
                    elLack.Field("temp_stock_num").SetValue(tempStockNums[i].ToString());
                    elLack.Field("stock_max_num").SetValue(stockMaxNums[i].ToString());
                    if (elLast != null)
                    {
                        elLackGoodList.Xcall("unselect_all");
                        elLast.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false, false);
                    }
                }
            }
            isGoodsIntCount = DB.Cfg.Get("gbl_goods_int_count", 0).ToBool();
            showSpecificNum = Cache.Config.Get<bool>("goods_box_show_specific_num", false);
        }
        /// <summary>
        /// A double-click on a list row runs the same delete as the button.
        /// </summary>
        [DblClickTR("#lack_goods_list")]
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            Element elGoodList = Q("#lack_goods_list");
            Element elSelect = elGoodList.Q("tr:checked");
            if (elSelect == null)
            {
                Alert("请选择要删除的单品", false, "仓储管理系统");
                return;
            }
            if (!Confirm("确定要删除所选单品吗?", "仓储管理系统")) return;

            // Rows with a positive rec_id are kept but tagged "deleted", unchecked and zeroed, so
            // the save and allocation selectors skip them. New rows are tagged bDeleted and
            // destroyed below. Rows created in OnLoad carry rec_id 0 and so are always removed
            // outright.
            elGoodList.ForEach((elGoods) =>
            {
                if (elGoods.RecId() > 0)
                {
                    elGoods.SetAttr("deleted").SetState(0, ElementState.STATE_CHECKED).Field("stock_use_num").SetValue(0);
                }
                else
                {
                    elGoods.SetAttr("bDeleted", 1);
                }
            }, "tr:not(.header):checked");

            S("#lack_goods_list tr[bDeleted]").Destroy();
        }

        /// <summary>
        /// Copies lack_num into stock_use_num on every row where the two differ, recalculates
        /// box_num from the new amount and flags the row changed. For example, lack 24 with use 10
        /// becomes use 24, with its box figure derived from 24.
        /// </summary>
        [Click("#btn_copy_pick_num")]
        void OnClickCopyPickNum()
        {
            var goodsList = Q("#lack_goods_list");
            foreach (Element element in goodsList.Rows())
            {
                decimal sUseNum = element.Field("stock_use_num").DecimalValue;
                decimal sLackNum = element.Field("lack_num").GetValue().ToDecimal(0);
                if (sUseNum != sLackNum)
                {
                    element.Field("stock_use_num").SetValue(element.Field("lack_num").GetValue(), true);
                    string tempValue = UtilsFunction.NumRatioBox(element, element.Field("stock_use_num").DecimalValue, showSpecificNum);
                    element.Field("box_num").SetValue(tempValue, true);
                    element.SetAttr("changed", "1", true);
                }
            }
        }

        /// <summary>
        /// An invalid entry resets both amounts to 0 and alerts. The "0" test lets an already-reset
        /// value through without a second alert.
        /// </summary>
        [EditValueChanged("[field='stock_use_num']")]
        void OnNumChange(Element e)
        {
            Element elGoodsList = e.SelectParent("tr");
            if (elGoodsList.Q("td[field='stock_use_num'][invalid]") != null && !elGoodsList.Field("stock_use_num").StringValue.Equals("0"))
            {
                elGoodsList.Field("stock_use_num").SetValue(0);
                elGoodsList.Field("box_num").SetValue(0);
                Alert("数量不合法，请重新输入！", false, "仓储管理系统");
                return;
            }
            //换算箱数
            string num = UtilsFunction.NumRatioBox(elGoodsList, elGoodsList.Field("stock_use_num").DecimalValue, showSpecificNum);
            if (!String.IsNullOrEmpty(num))
            {
                elGoodsList.Field("box_num").SetValue(num);
                elGoodsList.SetAttr("changed", 1);
            }
        }

        /// <summary>
        /// Mirrors OnNumChange in the other direction: box count to base quantity through
        /// BoxRatioNum, with the same reset on invalid input.
        /// </summary>
        [EditValueChanged("[field='box_num']")]
        void OnBoxNumChange(Element e)
        {
            Element elGoodsList = e.SelectParent("tr");
            if (elGoodsList.Q("td[field='box_num'][invalid]") != null && !elGoodsList.Field("box_num").StringValue.Equals("0"))
            {
                elGoodsList.Field("stock_use_num").SetValue(0);
                elGoodsList.Field("box_num").SetValue(0);
                Alert("箱数不合法，请重新输入！", false, "仓储管理系统");
                return;
            }
            string stockUseNum = UtilsFunction.BoxRatioNum(elGoodsList, elGoodsList.Field("box_num").DecimalValue);
            if (String.IsNullOrEmpty(stockUseNum)) return;
            elGoodsList.Field("stock_use_num").SetValue(stockUseNum);
            elGoodsList.SetAttr("changed", 1);
        }

        /// <summary>
        /// Checks run in a fixed order: warehouse, owner, then each row, then the layout-adjustment
        /// query, then the row count. Only if all pass is OrderSave called; on success the dialog
        /// closes with 1.
        /// </summary>
        [Click("#btn_adjust_save")]
        void OnClickAdjustSave()
        {
            if (warehouseId == 0)
            {
                Alert("仓库不能为空", false, "仓储管理系统");
                return;
            }
            if (ownerId.Length <= 0)
            {
                Alert("货主不能为空", false, "仓储管理系统");
                return;
            }
            Element elGoods = Q("#lack_goods_list");
            int count = 0;

            //检查货品明细是否为空、结算(缺货量为负数)等，不合法的数据会变红
            try
            {
                //检查
                var detailParams = new List<object>();
                // Throwing inside the lambda aborts ForEach at the first bad row, and the catch
                // below turns the message into an alert.
                elGoods.ForEach((element =>
                {
                    if (element.Q("td[field='stock_use_num'][invalid]") != null)
                    {
                        throw new Exception("补货量录入不是有效数字");
                    }
                    decimal aDecimal;
                    aDecimal = element.Q("td[field='stock_use_num']").GetValue().ToDecimal(0);
                    // A row whose lack_num parses as 0, or fails to parse, stops the save.
                    if (element.Q("td[field='lack_num']").GetValue().ToDecimal(0).Equals(0))
                    {
                        throw new Exception("缺货量不能为0");
                    }
                    if (isGoodsIntCount)
                    {
                        // Any fractional part leaves a nonzero difference from the integer
                        // conversion. For example, 3.5 gives 0.5 or -0.5 depending on rounding,
                        // and both are rejected.
                        if (!((aDecimal - aDecimal.ToInteger()).Equals(0)))
                        {
                            throw new Exception("整数配置下，不允许输入小数");
                        }
                    }
                    int specId = element.GetData("spec_id", 0);
                    int pickPositionId = element.GetData("pick_position_id", 0);
                    // Rows without a positive spec id are still counted but are not sent to the
                    // adjustment check.
                    if (specId.ToInteger() > 0)
                    {
                        detailParams.Add(new object[] { specId, pickPositionId });
                    }
                    count++;
                }), "tr:not([deleted]):not(.header)");
                //补货单是否有仓库布局调整的验证
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                RowSet rows = DB.Rows("stock_adjust_by_spec_query", ownerId, warehouseId);
                // Any returned row means some spec is already in a pick-and-shelve type move
                // order, and the whole save is refused.
                if (rows != null && rows.Count != 0)
                {
                    throw new Exception("存在单品在拣货上架类型移位单中");
                }
            }
            catch (Exception e)
            {
                Alert(e.Message, false, "仓储管理系统");
                return;
            }

            // Runs after the database check, so with no live rows the import and query still
            // execute with an empty list first.
            if (count == 0)
            {
                Alert("请选择单品", false, "仓储管理系统");
                return;
            }
            if (OrderSave())
            {
                Alert("保存成功", false, "仓储管理系统");
                EndDialog(1);
            }
        }
        /// <summary>
        /// 保存
        /// </summary>
        /// <returns></returns>
        bool OrderSave()
        {
            operatorId = Q("[qp = 'adjust_operator_id']").IntegerValue;
            Element elGoods = Q("#lack_goods_list");
            List<object> detailParams = new List<object>();
            elGoods.ForEach(el =>
            {
                //货品明细
                long iRecId = el.RecId();
                // Inputs marked not_used are left out; spec_id is then taken from the data-spec_id
                // attribute, overriding any field of that name.
                Dictionary<String, Object> updateGoods = el.Inputs("[field]:not([not_used])");
                updateGoods["spec_id"] = el.AttrInt("data-spec_id", 0);
                updateGoods["pick_position_id"] = el.GetData("pick_position_id", 0).ToInteger();
                updateGoods["stock_position_id"] = el.GetData("stock_position_id", 0).ToInteger();
                detailParams.Add(new object[] { iRecId, Window.ToQueryParam(updateGoods) });
            }, "tr[changed]:not([deleted]):not(.header)");
            try
            {
                Row row = null;
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                row = DB.Row("stock_adjust_lack_order_insert", operatorId, ownerId, warehouseId);
                if (row != null && row["code"].ToInteger() != 0)
                {
                    Alert(row["error"].ToString(), false, "仓储管理系统");
                    return false;
                }
            }
            catch (DbException e)
            {
                ShowException(e);
                return false;
            }
            return true;
        }


        /// <summary>
        /// 货位分配
        /// </summary>
        [Click("#btn_alloc_position")]
        void OnClickAllocPosition(Element el)
        {
            Element elGoods = Q("#lack_goods_list");
            // The header row counts as a child, so fewer than two children means there are no
            // goods rows.
            if (elGoods.ChildrenCount < 2)
            {
                Alert("货品列表为空,请选择货品再进行货位分配", false, "仓储管理系统");
                return;
            }
            List<object> detailParams = new List<object>();
            bool errorFlag = false;
            // Unlike save, every live row is sent, not just changed ones, with its current field
            // values written over the collected inputs.
            elGoods.ForEach((element) =>
            {
                //所有含录入项
                var inputs = element.Inputs("[field]:not([not_used])");
                long iRecId = element.RecId();
                inputs["spec_id"] = element.AttrInt("data-spec_id", 0);
                inputs["pick_position_id"] = element.GetData("pick_position_id", 0).ToInteger();
                inputs["pick_stock_num"] = element.Field("pick_stock_num").DecimalValue;
                inputs["temp_stock_num"] = element.Field("temp_stock_num").DecimalValue;
                inputs["lack_num"] = element.Field("lack_num").DecimalValue;
                inputs["stock_use_num"] = element.Field("stock_use_num").DecimalValue;
                inputs["position_attribute"] = element.Field("position_attribute").StringValue;
                inputs["remark"] = element.Field("remark").StringValue;

                // Sets a flag instead of throwing, so all rows are still gathered; the alert after
                // the loop then stops before anything is sent.
                if (inputs["lack_num"].ToDecimal(0) == 0)
                {
                    errorFlag = true;
                }
                detailParams.Add(new object[] { iRecId, Window.ToQueryParam(inputs) });
            }, "tr:not([deleted]):not(.header)");
            if (errorFlag == true)
            {
                Alert("货品列表中有缺货量为0的货品，无法分配货位", false, "仓储管理系统");
                return;
            }

            // Outside the try, so a database error while importing is not handled by this method.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));


            RowSet rows = null;
            try
            {
                // Rows tagged bDeleted are destroyed only once allocation succeeds. On failure,
                // rows whose deleted attribute is 2 get it removed before the error is shown.
                rows = DB.Rows("stock_lack_goods_alloc_position", warehouseId, ownerId, groupId);
                S("#lack_goods_list tr[bDeleted]").Destroy();
            }
            catch (DbException e)
            {
                S("#lack_goods_list tr[deleted=2]").RemoveAttr("deleted");
                ShowException(e);
                return;
            }
            // The list is rebuilt entirely from the query result. Rows with a nonzero error_code
            // are still added and are also collected for the error window.
            Q("#lack_goods_list").ListViewClear();
            int positonId = 0;
            int pickPositonId = 0;
            int code = 0;

            Element elLackGoodListTemp = Q("#lack_goods_list_temp > tr");
            Element elLast = null;
            List<Row> errorsRow = new List<Row>();
            foreach (Row rowT in rows)
            {
                pickPositonId = rowT["pick_position_id"].ToInteger();
                warehouseId = rowT["warehouse_id"].ToInteger();
                positonId = rowT["stock_position_id"].ToInteger();
                decimal stockUseNum = rowT["stock_use_num"].ToDecimal(0);
                decimal stockMaxNum = rowT["stock_max_num"].ToDecimal(0);
                string positionAttr = rowT["position_attribute"].ToString();
                code = rowT["error_code"].ToInteger();
                string pickPosNo = rowT["pick_position_no"].ToString();
                decimal lackNum = rowT["lack_num"].ToDecimal(0);
                string unitRatio = rowT["unit_ratio"].ToString();
                string boxNum = rowT["box_num"].ToString();
                string baseUnit = rowT["base_unit"].ToString();
                string auxUnit = rowT["aux_unit"].ToString();
                string auxUnitRatio = rowT["aux_unit_ratio"].ToString();
                if (code != 0)
                {
                    errorsRow.Add(rowT);
                }
                //创建缺货量数据行
                Element elLack = elLackGoodListTemp.Clone();
                // Positions and unit figures are stored as row data, so later GetData reads and
                // quantity conversions see the allocated values.
                elLack.AppendTo(elGoods).Bind(rowT, string.Empty, "stock_lack_goods_detail").SetAttr("rec_id", 0).SetAttr("changed", "1")
                  .SetData("stock_position_id", positonId).SetData("pick_position_id", pickPositonId).SetData("base_unit", baseUnit)
                  .SetData("unit_ratio", unitRatio).SetData("aux_unit", auxUnit).SetData("aux_unit_ratio", auxUnitRatio);
                elLack.Field("stock_use_num").SetValue(stockUseNum.ToString());
                elLack.Field("stock_max_num").SetValue(stockMaxNum.ToString());
                elLack.Field("position_attribute").SetValue(positionAttr);
                elLack.Field("pick_position_no").SetValue(pickPosNo);
                elLack.Field("lack_num").SetValue(lackNum.ToString());
                elLack.Field("box_num").SetValue(boxNum);
                if (elLast != null)
                {
                    elGoods.Xcall("unselect_all");
                    elLast.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false, false);
                }
            }
            if (errorsRow.Count > 0)
            {
                // Lists the failed rows keyed by spec_id, showing each spec_no and error_message.
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "分配货位错误列表",
                    Key = "spec_id",
                    Head = new TupleList { { "spec_no", "商家编码" }, { "error_message", "错误原因" } },
                    Rows = errorsRow
                });
            }

        }

    }
}
