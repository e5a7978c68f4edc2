/*
 * Provides a window for creating, editing, saving and submitting a consumables stock-out order: a
 * header form in #stockout_order_info and item rows in #consume_list. When opened with arguments
 * it loads an existing order by id and, for a status of 10 or more, locks the form. Row edits are
 * tracked with the "changed" and "deleted" attributes, and keep the num and box_num fields in step
 * through each row's unit_ratio. Each edit recomputes the total through OnUpdateTotal. SaveOrder
 * checks the input, then OrderSave sends the row changes to "sys_import_tmp" before the header
 * insert or update call, choosing between them by stockoutId.
 */
namespace RaldeRix.Control
{
    using System;
    using System.Collections.Generic;
    using Htmlayout;
    using RaldeRix.Model;
    using CommonUtil;

    [Window(View = @"consume/consume_stock_out.html", Style = Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_MINIMIZEBOX | Htmlayout.Style.WS_MAXIMIZEBOX | Htmlayout.Style.WS_DLGFRAME | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_VISIBLE, Title = "耗材品出库开单", Width = 900, Height = 600)]
    public class ConsumeStockOutWindow : BaseWindow<Dictionary<string, long>>
    {
        /// <summary>
        /// Order type: 0 means none is chosen and SaveOrder refuses to save, 1 requires an owner
        /// and an employee, and 2 requires a target warehouse. It comes from the saved config, a
        /// loaded order or the type selector.
        /// </summary>
        private int orderType;
        /// <summary>
        /// Set by OrderSave only when a procedure returns a nonzero code. SaveOrder clears it
        /// before each attempt and shows it only if it is non-empty, because a DbException is
        /// alerted where it is caught.
        /// </summary>
        private String errorMessage = String.Empty;
        /// <summary>
        /// UID of the last row field that lost focus, used by OnClickApplyAll as the source value.
        /// It stays 0 until a field loses focus.
        /// </summary>
        private uint lastChangeUid = 0;
        private Element consumeList;
        /// <summary>
        /// Status of the loaded order: 10 or more locks editing, and 50 blocks deletion in dialog
        /// mode.
        /// </summary>
        private int orderStatus;
        /// <summary>
        /// 0 means the order is not yet stored, so OrderSave inserts it; any other value makes
        /// OrderSave update that order.
        /// </summary>
        private long stockoutId;
        protected override void OnLoad()
        {
            consumeList = Q("#consume_list");
            // With no stored preference the type is 0, so the user must pick one before saving.
            orderType = LDB.Cfg.Get("consume_stock_out_type", 0); //默认

            Q("[field='type']").SetValue(orderType);

            // Arguments are present only when the window edits an existing order, whose id is
            // under "consumeoutId".
            if (args != null)
            {
                LoadStockoutOrder(args["consumeoutId"].ToLong());
                ShowWindow(SW_MAXIMIZE);
            }
        }
       

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Draft save, which allows zero quantities; isEndDialog closes the window only in
            // dialog mode.
            SaveOrder(false, true);
        }

        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            // Submit, which also rejects rows whose quantity is 0.
            SaveOrder(true, true);
        }

        private void LoadStockoutOrder(long stockoutID)
        {
            // Stored first so later saves update this order instead of inserting a new one.
            stockoutId = stockoutID;
            Element orderInfo = Q("#stockout_order_info");
            Row row = DB.Row("consume_stock_out_get_by_id", stockoutId);
            orderInfo.Bind(row);
            // The type of the stored order replaces the remembered type from config.
            orderType = row["type"].ToInteger();
            orderStatus = row["status"].ToInteger();
            // The order type and source order cannot change once the order exists, so reset is
            // hidden and those controls are disabled.
            Q("#btn_reset").SetStyleAttr("display", "none");
            S("#stock_out_type,#btn_select_order").SetState(ElementState.STATE_DISABLED);
            consumeList.DbBind("consume_stock_out_detail_get_by_consumeoutid", new object[] { stockoutId });
            // At status 10 or above the header, toolbar and every row input become disabled or
            // read-only.
            if (orderStatus >= 10)
            {
                Q("#stockout_order_info").SetState(ElementState.STATE_DISABLED);
                Q("body .flat_bar").SetStyleAttr("display", "none");
                Q("#btn_add_consume").SetState(ElementState.STATE_DISABLED);
                Q("#btn_delete").SetState(ElementState.STATE_DISABLED);
                Q("#btn_apply_all").SetState(ElementState.STATE_DISABLED);
                S("#consume_list widget,#consume_list input,#consume_list button").SetState(ElementState.STATE_DISABLED);
                S("#consume_list > tr[edit] > td").SetState(ElementState.STATE_READONLY);
            }
            OnUpdateTotal();
        }

        /// <summary>
        /// The checks run in order (form validation, type, type-specific fields, rows, row count)
        /// and the first failure alerts and stops. On success, submit resets the form for a new
        /// order and a draft save reloads it.
        /// </summary>
        private void SaveOrder(bool isSubmit, bool isEndDialog = false)
        {

            if (!Validate())
            {
                return;
            }
            if (orderType == 0)
            {
                Alert("请选择出库类型");
                return;
            }
            //判断是否选择员工
            if (orderType == 1)
            {
                if ((Q("[field='owner_id']").IntegerValue == 0) || (Q("[field='employee_id']").IntegerValue == 0))
                {
                    Alert("员工领用类型需要选择货主和员工");
                    return;
                }
            }
            //调拨订单需要选择到仓库
            if (orderType == 2)
            {
                if (Q("[field='to_warehouse_id']").IntegerValue == 0)
                {
                    Alert("调拨出库类型需要选择目标仓库");
                    return;
                }
            }
            //强制判断： 行中必须是有效的出库数量信息
            int count = 0;
            try
            {
                // Throwing leaves ForEach at the first bad row, so only that row's message is
                // shown.
                consumeList.ForEach(delegate (Element element)
                {
                    if (element.Q("td[field='num'][invalid]") != null)
                    {
                        throw new Exception("出库耗材品相关数据录出不是有效数字");
                    }

                    if (isSubmit)
                    {
                        // Only submit requires a nonzero quantity; a draft may hold rows with 0.
                        if (element.Field("num").GetValue().ToDecimal().Equals(0))
                        {
                            throw new Exception("出库数量不能为0");
                        }
                    }
                    count++;
                }, "tr:not([deleted]):not(.header)");
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
                return;
            }

            if (count == 0)
            {
                Alert("请选择出库货品");
                return;
            }

            // Cleared so that a message from an earlier failed attempt is not shown again.
            errorMessage = String.Empty;
            //保存订单逻辑信息
            if (OrderSave(isSubmit))
            {
                Alert("保存成功!");
                // Submit clears the form to start a new order; a draft save reloads by stockoutId,
                // which after an insert holds the id the procedure returned.
                if (isSubmit)
                {
                    OnClickReset();
                    stockoutId = 0;
                }
                else
                {
                    LoadStockoutOrder(stockoutId);
                    // LoadStockoutOrder hides reset, so it is shown again after a draft save.
                    Q("#btn_reset").SetStyleAttr("display", "block");
                }
                // Closes the dialog with result 1 only when the window was opened for an existing
                // order.
                if (args != null && isEndDialog)
                {
                    EndDialog(1);
                }
            }
            else
            {
                // An empty message means the failure came from a DbException that OrderSave
                // already alerted.
                if (!String.IsNullOrEmpty(errorMessage))
                {
                    Alert(errorMessage);
                }
            }
        }

        /// <summary>
        /// Builds a list of [recId, params, flag] entries: deletions first as [recId, "", 1], then
        /// inserted or updated rows as [recId, query string, 0], where recId 0 marks a new row. For
        /// example, a deleted row 7 and a new row give [[7,"",1],[0,"...",0]].
        /// </summary>
        private bool OrderSave(bool isSubmit)
        {
            Element orderInfo = Q("#stockout_order_info");
            //订单无需更新的表头数据
            Dictionary<string, object> notUpdateHeadParams = orderInfo.Inputs("[field]:not([not_update]):not([not_insert])");
            string saveHeadParams = ToQueryParam(notUpdateHeadParams);
            //行数据
            List<Object> detailParams = new List<Object>();
            //先计算删除行
            consumeList.ForEach(delegate (Element element)
            {
                long recId = element.RecId();
                // Rows with no stored id have nothing to delete.
                if (recId == 0)
                {
                    return;
                }
                detailParams.Add(new object[] { element.RecId(), String.Empty, 1 });
            }, "tr[deleted]");
            //再计算插入行、更新的行
            consumeList.ForEach(delegate (Element element)
            {
                // Row inputs not marked not_used, plus the consumable id, order type and unit
                // taken from the row's attributes and data.
                Dictionary<string, object> tmpParams = element.Inputs("[field]:not([not_used])");
                int consumeID = element.AttrInt("data-consume_id");
                tmpParams["consume_id"] = consumeID;
                tmpParams["type"] = orderType;
                tmpParams["unit"] = element.GetData("unit", 0);
                long recId = element.RecId();
                detailParams.Add(new object[] { recId, ToQueryParam(tmpParams), 0 });
            }, "tr[changed]:not([deleted])");

            //开始执行逻辑
            try
            {
                // The detail list is sent before the header call that follows.
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
                if (stockoutId == 0)
                {
                    //添加出库单
                    Row newStockoutOrder = DB.Row("consume_stock_out_insert", saveHeadParams, isSubmit);
                    stockoutId = newStockoutOrder["consume_out_id"].ToLong();
                    if (newStockoutOrder["code"].ToInteger() != 0)
                    {
                        errorMessage = "创建出库单失败:" + newStockoutOrder["message"];
                        return false;
                    }
                }
                else
                {
                    Row updateRet = DB.Row("consume_stock_out_update", stockoutId, saveHeadParams, isSubmit);
                    if (updateRet["code"].ToInteger() != 0)
                    {
                        errorMessage = "修改出库单失败:" + updateRet["message"];
                        return false;
                    }
                }
            }
            catch (DbException ex)
            {
                Alert(ex.Message);
                return false;
            }
            return true;
        }

        [Click("#btn_add_consume")]
        void OnClickAddConsume()
        {
            // 打开弹出框选择耗材品
            Dictionary<string, object> row = new Dictionary<string, object>();
            // The picker fills row with parallel lists "consumeids" and "nums"; any result other
            // than 1 leaves the order unchanged.
            if (DoModal<ConsumeSpecSelectWindow, Dictionary<string, object>>(null, row) != 1)
            {
                return;
            }
            Element consume = Q("#consume_list_temp > tr");
            Element tmpElement = null;
            List<object> consumeIds = (List<object>)row["consumeids"];
            List<object> nums = (List<object>)row["nums"];
            for (int i = 0; i < consumeIds.Count; i++)
            {
                int tmp_cid = (int)consumeIds[i];
                // A row for the same consumable, even one marked deleted, is merged into instead
                // of duplicated.
                Element tmp = Q($"#consume_list > tr[data-consume_id={tmp_cid}]");
                if (tmp == null)
                {
                    // A new row is cloned from the #consume_list_temp template, bound to the item
                    // data, and marked with rec_id 0 and changed so OrderSave inserts it.
                    Row row2 = DB.Row("consume_goods_select", new Dictionary<string, object> { { "consume_id", tmp_cid } });
                    Element tmpElement2 = consume.Clone();
                    tmpElement2.AppendTo(consumeList, true).Bind(row2, string.Empty, "consume_goods_select").SetAttr("rec_id", 0).SetAttr("changed", "1").
                    Field("num").SetValue(nums[i]);
                    tmpElement = tmpElement2;
                }
                else
                {
                    tmp.RemoveAttr("deleted");
                    decimal unit_ratio = tmp.GetData("unit_ratio").ToDecimal();
                    decimal tmp_val = tmp.Field("num").GetValue().ToDecimal();
                    // Example: an existing num of 10 plus a picked 5 with unit_ratio 12 gives num
                    // 15 and box_num 15 / 12 = 1.25.
                    tmp.Field("num").SetValue((tmp_val + nums[i].ToDecimal()).ToString(4));
                    // A ratio of 0 clears box_num so it is never divided by zero.
                    if (unit_ratio == 0)
                    {
                        tmp.Field("box_num").SetValue(string.Empty);
                    }
                    else
                    {
                        tmp.Field("box_num").SetValue(((tmp_val + nums[i].ToDecimal()) / unit_ratio).ToString(4));
                    }
                    
                    tmp.SetAttr("changed", 1);
                    tmpElement = tmp;
                }
            }
            // Only the last row added or merged is left checked and scrolled into view.
            if (tmpElement != null)
            {
                // 现排他操作
                consumeList.Xcall("unselect_all");
                tmpElement.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
            OnUpdateTotal();
        }

        [Click("#btn_reset")]
        void OnClickReset()
        {
            stockoutId = 0;
            consumeList.ListViewClear();
            Q("#stockout_flag").SetValue(0);
            Q("#consume_count").SetValue("0.00");

            Q("#stockout_order_info").Field("contact").SetValue(string.Empty);
            Q("#stockout_order_info").Field("telno").SetValue(string.Empty);
            Q("#stockout_order_info").Field("owner_id").SetValue("0");
            Q("#stockout_order_info").Field("employee_id").SetValue("0");
            Q("#stockout_order_info").Field("to_warehouse_id").SetValue("0");
            Q("#stockout_order_info").Field("logistics_id").SetValue("0");
            Q("#stockout_order_info").Field("address").SetValue(string.Empty);
            Q("#stockout_order_info").Field("remark").SetValue(string.Empty);
            Q("#stockout_order_info").Field("logistics_no").SetValue(string.Empty);

            // Removes the disabled state from the type field.
            Q("#stockout_order_info").Field("type").SetState(0, ElementState.STATE_DISABLED);
        }

        [SelectChanged("#stock_out_type")]
        void OnSelectTypeChange(Element e)
        {
            // Also written to config, so the next window opens with the same type.
            orderType = e.GetValue().ToInteger();
            LDB.Cfg["consume_stock_out_type"] = orderType;
        }

        /// <summary>
        /// 记录最后的编辑焦点
        /// </summary>
        /// <param name="el"></param>
        [LostFocus("#consume_list > tr [field]")]
        void OnLostFocus(Element el)
        {
            this.lastChangeUid = el.UID;
        }

        #region 耗材品手工编辑
        [EditValueChanged("[field='num']")]
        void OnEditNumChange(Element e)
        {
            // Works on the whole row; an invalid num is ignored so box_num is never derived from
            // bad input.
            Element e2 = e.SelectParent("tr");
            if (e2.Q("td[field='num'][invalid]") != null)
            {
                return;
            }
            object val = e2.Field("num").GetValue();
            // An empty value counts as 0.
            decimal tmpVal = 0;
            if (val != null)
            {
                tmpVal = val.ToDecimal();
            }
            decimal unit_ratio = e2.GetData("unit_ratio").ToDecimal();
            if (unit_ratio != 0)
            {
                // Example: num 24 with unit_ratio 12 sets box_num to 2. A ratio of 0 leaves
                // box_num unchanged.
                e2.Field("box_num").SetValue((tmpVal / unit_ratio).ToString(4));
            }
            OnUpdateTotal();
        }

        [EditValueChanged("[field='box_num']")]
        void OnEditAuxNumChange(Element e)
        {
            Element e2 = e.SelectParent("tr");
            if (e2.Q("td[field='box_num'][invalid]") != null)
            {
                return;
            }
            object val = e2.Field("box_num").GetValue();
            decimal tmpVal = 0;
            if (val != null)
            {
                tmpVal = val.ToDecimal();
            }
            decimal unit_ratio = e2.GetData("unit_ratio").ToDecimal();
            if (unit_ratio != 0)
            {
                // Example: box_num 1.5 with unit_ratio 12 sets num to 18.
                e2.Field("num").SetValue((tmpVal * unit_ratio).ToString(4));
            }
            OnUpdateTotal();
        }

        /// <summary>
        /// Used by apply-all to set box_num from text and derive num. Unlike the edit handlers it
        /// does not check the invalid flag or update the total; the caller recomputes the total
        /// afterwards.
        /// </summary>
        void editBoxNum(Element e, string tmpStr)
        {
            e.Q("[field=box_num]").SetValue(tmpStr.ToDecimal());
            decimal unit_ratio = e.GetData("unit_ratio").ToDecimal();
            if (unit_ratio != 0)
            {
                e.Field("num").SetValue((tmpStr.ToDecimal() * unit_ratio).ToString(4));
            }
        }

        /// <summary>
        /// Mirror of editBoxNum: sets num from text and derives box_num, skipping box_num when the
        /// ratio is 0.
        /// </summary>
        void editNum(Element e, string tmpStr)
        {
            e.Q("[field=num]").SetValue(tmpStr.ToDecimal());
            decimal unit_ratio = e.GetData("unit_ratio").ToDecimal();
            if (unit_ratio != 0)
            {
                e.Field("box_num").SetValue((tmpStr.ToDecimal() / unit_ratio).ToString(4));
            }
        }

        #endregion


        /// <summary>
        /// Sums num over rows that are neither headers nor deleted, skipping rows whose num is
        /// flagged invalid.
        /// </summary>
        void OnUpdateTotal()
        {
            decimal consumeCount = 0;
            ForEach(delegate (Element element) {
                if (element.Q("td[field='num'][invalid]") == null)
                {
                    consumeCount += element.Field("num").DecimalValue;
                }
            }, "#consume_list > tr:not(.header):not([deleted])");
            Q("#consume_count").SetValue(consumeCount.ToString(4));
        }

        [Click("#btn_apply_all")]
        void OnClickApplyAll()
        {
            // Looks up the last focused field by UID; it returns null if no field lost focus yet
            // or the field is gone.
            Element tmp = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (tmp == null)
            {
                return;
            }
            string field = tmp.Attr("field");
            if (field == null)
            {
                 return;
            }
            //单独处理备注
            if (field.Equals("remark"))
            {
                S("#consume_list>tr:not([deleted]):not(.header) [field=remark]").SetValue(tmp.GetValue());
                S("#consume_list>tr:not([deleted]):not(.header)").SetAttr("changed", "1");
            }
            else
            {
                //实际更新的值
                string tmpString = tmp.StringValue;
                ForEach(delegate (Element element) {
                    switch (field)
                    {
                        case "num":
                            editNum(element, tmpString);
                            break;
                        case "box_num":
                            editBoxNum(element, tmpString);
                            break;
                        default:
                            break;
                    }
                }, "#consume_list>tr:not([deleted]):not(.header)");
                // Marks every live row changed so OrderSave sends all of them; fields other than
                // num and box_num change no values but still mark the rows.
                S("#consume_list>tr:not([deleted]):not(.header)").SetAttr("changed", "1");
                OnUpdateTotal();
            }
        }

        /// <summary>
        /// A double-click on a row also runs delete, acting on the checked rows.
        /// </summary>
        [DblClickTR("#consume_list")]
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            //已出库的订单行不能删除
            if (args != null && orderStatus.ToInteger() == 50)
            {
                return;
            }
            Element ret = consumeList.Q("tr:checked");
            if (ret == null)
            {
                Alert("请选择单品");
                return;
            }
            if (!Confirm("确定要删除所选单品吗?"))
            {
                return;
            }
            // Stored rows are marked deleted and unchecked so OrderSave sends their deletion. Rows
            // never stored are flagged bDeleted and destroyed on the next line.
            consumeList.ForEach(delegate (Element element) {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", String.Empty).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    element.SetAttr("bDeleted", 1);
                }
            }, "tr:not(.header):checked");
            S("#consume_list tr[bDeleted]").Destroy();
            OnUpdateTotal();
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // The flag window's changes are shown by refreshing the order's flag selector.
            DoModal<FlagWindow, int>(null, (int)FlagType.ConsumeStockout);
            Q("#stockout_flag").Xcall("refresh");
        }
    }
}
