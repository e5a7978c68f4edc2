/*
 * Backs a window for creating or editing an "other stock-in" order, made of a header form and a
 * goods list whose rows are bound from database procedures. When args carry an order id, the
 * header and detail rows are loaded, and everything is locked unless the status is 20. Choosing an
 * owner drives the warehouse list. Adding goods opens a spec selector and merges its picks into
 * rows keyed by spec id, and editing num or box_num recomputes the other field through unit_ratio
 * and refreshes the total. Rows carry changed, new and deleted attributes that OrderSave turns
 * into a detail list, sent before the header is inserted or updated.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// The window is bound to the HTML view named here and opens as a resizable child window of
    /// 1024 by 768; its args dictionary, when present, carries the order id to edit.
    /// </summary>
    [Window(View = "orders/other/other_stockin_new.html", Title = "其他入库开单", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class OtherStockinNewWindow : BaseWindow<Dictionary<string, object>>
    {

        /// <summary>
        /// Owner currently in effect; OnSelectChangeOwner puts it back into the owner list when the
        /// user declines a switch.
        /// </summary>
        int nOwnerId;
        /// <summary>
        /// Zero means the order is not saved yet, so OrderSave inserts it and stores the returned
        /// order_id; any other value makes OrderSave update that order.
        /// </summary>
        int nStockOtherInId;
        /// <summary>
        /// UID of the list cell that last lost focus, looked up again by OnApplyAll.
        /// </summary>
        UInt32 nLastChangeUid;
        /// <summary>
        /// Status of the loaded order; OnClickDelete ignores deletes when editing and this is above
        /// 20.
        /// </summary>
        int nStatus;

        protected override void OnLoad()
        {
            // A non-empty args means edit mode and must contain the key "stockOtherInId".
            if (args != null && args.Count > 0)
            {
                //编辑状态
                nStockOtherInId = args["stockOtherInId"].ToInteger();

                //加载订单
                LoadOrderInfo(nStockOtherInId);
                // Only edit mode maximizes the window.
                ShowWindow(Window.SW_MAXIMIZE);

            }
            else
            {
                //手工新单状态
                UpdateUIByOrderType(2);
            }
        }


        protected override void OnUnload()
        {
        }

        //载入订单基本信息
        void LoadOrderInfo(int stockOtherInId)
        {

            // Status is read from this row twice, into the local type for locking and into nStatus
            // for the delete check.
            Row order = DB.Row("stock_other_in_order_get", stockOtherInId);
            int type = order["status"].ToInteger();
            // Fixed at 2, so after loading the UI always takes the case-2 branch of
            // UpdateUIByOrderType.
            int src_order_type = 2;
       
            Q("#stockin_order_info").Bind(order);

            nOwnerId = order["owner_id"].ToInteger();
            nStatus = order["status"].ToInteger();

            // The warehouse options are bound for the order's owner before the saved warehouse is
            // set, so the value is chosen from the rebound list.
            Q("#warehouse_list").DbBindSelect("cfg_owner_warehouse_get_byowner2", nOwnerId);
            Q("#warehouse_list").SetValue(order["warehouse_id"]);

            // Rows loaded here have rec ids above zero, which makes delete mark them instead of
            // destroying them.
            Q("#goods_list").DbBind("stock_other_in_detail_get", stockOtherInId);
            Q("#goods_count").SetValue(order["goods_count"]);


            //状态不为20的订单全部只读
            if (type!=20)
            {
                // Any status other than 20 disables the form, hides the flat bar and locks the
                // buttons, widgets and editable cells.
                Q("#stockin_order_info").SetState(ElementState.STATE_DISABLED);
                Q("body .flat_bar").SetStyleAttr("display","none");
                //buttons
                S(" body #btn_style ").SetState(ElementState.STATE_DISABLED);
                S("#goods_list widget").SetState(ElementState.STATE_DISABLED);
                S("#goods_list >tr[edit]>td").SetState(ElementState.STATE_READONLY);

            }
            UpdateUIByOrderType(src_order_type);
        }

        //根据订单的类型UI表现
        void UpdateUIByOrderType(int type)
        {
            // Any type other than 2 only removes the no_use attribute.
            Q("body").RemoveAttr("no_use");
            switch (type)
            {
                case 2:
                    Q("body").RemoveAttr("no_use");
                    // When args is set, the creator field stays visible but disabled; with null
                    // args it is hidden.
                    if (args != null)
                    {
                        Q("#div_creator_name").SetState(ElementState.STATE_DISABLED);//可以检索，但不可以修改
                    }
                    else
                    {
                        Q("#div_creator_name").SetStyleAttr("display", "none"); //创建人此时还不存在
                    }
                    break;
            }
        }
        //订单类型选择
        [SelectChanged("#stock_in_type")]
        void OnSelectTypeChange(Element e)
        {
            // Only a value of 2 does anything beyond removing no_use.
            int type = e.GetValue().ToInteger();
            UpdateUIByOrderType(type);

        }
        //货主变更，单品及仓库选择列表跟着变
        [SelectChanged("#owner_list")]
        void OnSelectChangeOwner(Element e)
        {
            int ownerId = (int)e.GetValue();
            Element goods_list = Q("#goods_list");
            // A child count above one counts as having goods; declining the confirmation restores
            // the previous owner and leaves the rows untouched.
            if (goods_list.ChildrenCount > 1 && !Confirm("切换货主将会清空当前已选择单品列表,是否继续？"))
            {
                Q("#owner_list").SetValue(nOwnerId);
                return;
            }

            // An owner of zero or less clears the warehouse list and returns before nOwnerId
            // changes or the goods are cleared.
            if (ownerId <= 0)
            {
                Q("#warehouse_list").SetValue(0).ListViewClear();
                return;
            }
            nOwnerId = ownerId;
            // Goods are cleared because the rows were priced and stocked for the old owner and
            // warehouse.
            goods_list.ListViewClear();
            Q("#warehouse_list").DbBindSelect("cfg_owner_warehouse_get_byowner2", ownerId);

        }

        [Click("#btn_add_goods")]
        void OnClickAddGoods()
        {
            OnClickAddSpec();
        }

        //批量添加规格按钮
        [MouseClick("#btn_add_spec")]
        void OnClickAddSpec()
        {


            // Both owner and warehouse must be positive, since the selector and the per-spec
            // lookup take them.
            int nSpecOwnerId = (int)Q("#owner_list").GetValue();
            if (nSpecOwnerId <= 0)
            {
                Alert("请选择货主");
                return;
            }
            int nSpecWarehouseId = (int)Q("#warehouse_list").GetValue();
            if (nSpecWarehouseId <= 0)
            {
                Alert("请选择入库仓库");
                return;
            }
            

            Dictionary<string, object> dParams = new Dictionary<string, object>();
            dParams["owner_id"] = nSpecOwnerId;
            dParams["warehouse_id"] = nSpecWarehouseId;
            // dParams is passed both ways: after a result of 1 it holds parallel lists "specids"
            // and "nums".
            if (DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, dParams) != 1)
            {
                return;
            }
            //添加或修改单品 返回UI表现给操作界面
           
            Element goods_list = Q("#goods_list");
            Element tr_temp = Q("#goods_list_temp > tr");
            Element elAdded = null;
            List<Object> specIds = (List<Object>)dParams["specids"];
            List<Object> nums = (List<Object>)dParams["nums"];
            for (int idx = 0; idx < specIds.Count; idx++)
            {
                int nSpecId = (int)specIds[idx];
                // Rows are found by data-spec_id, so picking a spec already listed adds to its
                // quantity instead of adding a second row.
                Element el = Q(string.Format("#goods_list > tr[data-spec_id={0}]", nSpecId));
                if (el == null)
                {
                    // A new spec gets its row data for this owner and warehouse, then a clone of
                    // the template row marked rec_id 0, changed and new.
                    Row spec = DB.Row("goods_spec_stock_other_in_order", new Dictionary<string, object>() 
                    {
                        {"owner_id",nSpecOwnerId},
                        {"warehouse_id",nSpecWarehouseId},
                        {"spec_id",nSpecId}
                    });
                    Element added = tr_temp.Clone();
                    added.AppendTo(goods_list)
                        .Bind(spec, "", "goods_spec_stock_other_in_order")
                        .SetAttr("rec_id", 0)
                        .SetAttr("changed", "1")
                        .SetAttr("new", "1")
                        .Field("num").SetValue(nums[idx]);  //数量字段需要另赋值，因为跟原有单号字段名冲突
                    elAdded = added;
                }
                else
                {
                    // Clearing deleted revives a row earlier marked for deletion; for example, an
                    // existing 3 plus a picked 2 gives 5, written with four decimals by the
                    // ToString(4, false) call.
                    el.RemoveAttr("deleted");
                    Element el_num = el.Field("num");

                    el_num.SetValue((el_num.GetValue().ToDecimal() + nums[idx].ToDecimal()).ToString(4, false));
                    el.SetAttr("changed",1);
                    elAdded = el;
                }
                // box_num is recomputed from the new quantity on every picked row.
                numChange(elAdded, SPEC_NUM);
               
            }
          
            // Only the last row handled is selected and scrolled into view.
            if (elAdded != null)
            {
                goods_list.Xcall("unselect_all");
                elAdded.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
           
            OnUpdateTotal();
        }
        [LostFocus("#goods_list > tr  [field]")]
        void OnLostFocus(Element el)
        {
            nLastChangeUid = el.UID;
        }

        [Click("#btn_apply_all")]
        void OnApplyAll()
        {
            // The lookup returns null once that cell is gone, for example after a reset or delete.
            Element el = Element.ElementByUID(Hwnd(), nLastChangeUid);
            if (el == null)
            {
                return;
            }
            //应用到列表
            String sField = el.Attr("field");
            if (sField == null)
            {
                return;
            }
            String selector = "#goods_list>tr:not([deleted]):not(.header)";
            // The remembered cell's value is copied into the same field of every row that is not
            // deleted and not the header, and all those rows are marked changed.
            S(String.Format("#goods_list>tr:not([deleted]):not(.header) [field={0}]", sField)).SetValue(el.GetValue());
            S(selector).SetAttr("changed", "1");

            // For num and box_num each row's counterpart field and the total are recomputed; other
            // fields are only copied.
            switch (sField)
            {
                case "num":
                    ForEach(element =>
                    {
                        OnEditNumChange(element);
                    }, selector);
                    break;
                case "box_num":
                    ForEach(element =>
                    {
                        OnEditAuxNumChange(element);
                    }, selector);
                    break;
            }
        }

        //单品数量与箱数互算
        const int SPEC_NUM = 1;
        const int SPEC_BOX_NUM = 2;
        /// <summary>
        /// With SPEC_NUM, box_num = num / unit_ratio, skipped when the ratio is 0; otherwise num =
        /// box_num * unit_ratio. With a ratio of 12, num 30 gives box_num 2.5, and box_num 2 gives
        /// num 24. An empty field counts as 0.
        /// </summary>
        void numChange(Element e, int type)
        {
            object o = (type == (int)SPEC_NUM) ? e.Field("num").GetValue() : e.Field("box_num").GetValue();
            Decimal specNum = new Decimal(0);
            if (o.ToString().Length > 0)
            {
                specNum = o.ToDecimal();
            }

            Decimal unitRatio = e.GetData("unit_ratio", "").ToDecimal();
            if (type == (int)SPEC_NUM)
            {
                if (unitRatio != 0)
                {
                    e.Field("box_num").SetValue((specNum.ToDecimal() / unitRatio.ToDecimal()).ToString(4, false));
                }
            }
            else
            {
                e.Field("num").SetValue((specNum.ToDecimal() * unitRatio.ToDecimal()).ToString(4, false));
            }
        }

        //编辑项数量变更事件
        [EditValueChanged("[field='num']")]
        void OnEditNumChange(Element e)
        {

            Element elTR = e.SelectParent("tr");
            // Conversion and the total are skipped while the row's num or price cell is marked
            // invalid.
            if (elTR.Q("td[field='num'][invalid],td[field='price'][invalid]") != null)
                return;
            numChange(elTR, SPEC_NUM);
            elTR.SetAttr("changed", 1);

            OnUpdateTotal();
        }



        [EditValueChanged("[field='box_num']")]
        void OnEditAuxNumChange(Element e)
        {
            Element elTR = e.SelectParent("tr");
            // Same guard for box_num and price.
            if (elTR.Q("td[field='box_num'][invalid],td[field='price'][invalid]") != null)
                return;
            numChange(elTR, SPEC_BOX_NUM);
            elTR.SetAttr("changed", 1);

            OnUpdateTotal();
        }


        [DblClickTR("#goods_list")]
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            Element goods_list = Q("#goods_list");
            // In edit mode a status above 20 makes the delete silently do nothing.
            if (args != null && nStatus > 20)
            {
                return;
            }
            if (goods_list.Q("tr:checked") == null)
            {
                Alert("请选择要删除的记录");
                return;
            }
            if (!Confirm("确定从列表中删除?"))
            {
                return;
            }
            // Saved rows (rec id above 0) are only flagged deleted and unchecked so OrderSave
            // sends their deletion; unsaved rows are flagged bDeleted and destroyed just below.
            goods_list.ForEach(el =>
            {
                if (el.RecId() > 0)
                {
                    el
                        .SetAttr("deleted", "")
                        .SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    //直接删除新增的
                    el.SetAttr("bDeleted", "");
                }
            }, "tr:not(.header):checked");


            S("#goods_list tr[bDeleted]").Destroy();

            OnUpdateTotal();

            // Row numbers are redrawn after rows are destroyed.
            goods_list.Xcall("refresh_seq");
        }

        //保存订单可单独调用
        bool OrderSave(int isSubmit)
        {
            Element frmOrder = Q("#stockin_order_info");
            // Header fields marked not_update or not_insert are left out, and the rest become one
            // query-string parameter.
            Dictionary<string, object> p = frmOrder.Inputs("[field]:not([not_update]):not([not_insert])");
            String orderInfO = Htmlayout.Window.ToQueryParam(p);

            //保存单品
            Element goods_list = Q("#goods_list");
            List<Object> detailParams = new List<Object>();

            // Each changed, non-deleted row becomes [recId, query params, 0], where recId is 0 for
            // rows not yet saved.
            goods_list.ForEach(element =>
            {
                Dictionary<string, object> p2 = element.Inputs("[field]:not([not_used])");

                int spec_id = element.AttrInt("data-spec_id", 0);
                p2["spec_id"] = spec_id;
                long recId = element.RecId();
                detailParams.Add(new object[] { recId, Htmlayout.Window.ToQueryParam(p2), 0 });
            }, "tr[changed]:not([deleted])");

            // Each deleted row with a rec id becomes [recId, "", 1]; rows without one are skipped.
            goods_list.ForEach(element =>
            {
                long recId = element.RecId();
                if (recId == 0)
                {
                    return;
                }
                detailParams.Add(new object[] { element.RecId(), "", 1 });
            }, "tr[deleted]");
            
            try
            {
                // The detail list is sent first and the header second; a DbException from either
                // shows the error and returns false, leaving nStockOtherInId unchanged if the
                // insert failed.
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
                if (nStockOtherInId == 0)
                {
                    // Storing the new id makes later saves, such as the one before an import,
                    // update this order.
                    Row row = DB.Row("stock_other_in_order_insert", orderInfO, isSubmit);
                    nStockOtherInId = row["order_id"].ToInteger();
                }
                else
                {
                    DB.Exec("stock_other_in_order_update", nStockOtherInId, orderInfO, isSubmit);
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
        /// isSubmit of 1 submits and 0 saves. EndDialog runs only with args set and isEndDialog
        /// true, and the form is reset after any successful save.
        /// </summary>
        void SaveOrder(int isSubmit, bool isEndDialog = false)
        {
            if (OrderSave(isSubmit))
            {
                Alert(isSubmit == 1 ? "提交成功" : "保存成功");
                if (this.args != null && isEndDialog)
                {
                    EndDialog(1);
                }
                OnClickReset();
            }else {
                Alert(isSubmit == 1 ? "提交失败" : "保存失败");
            }
        }

        [Click("[import_code='stock_other_in_goods'] button")]
        void OnImportGoods(Element btn)
        {
           
            // The import needs an order id, so the order is first saved as a draft.
            if (!OrderSave(0))
            {
                return;
            }
            var result = Q("[import_code=stock_other_in_goods]").Xcall("import", nStockOtherInId);
            // A dictionary result is treated as an error carrying an "error" message; anything
            // else reloads the rows from the database.
            if (result is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)result)["error"]);
            }
            else
            {
                Q("#goods_list").DbBind("stock_other_in_detail_get", nStockOtherInId);
            }
        }

        //更新总数
        void OnUpdateTotal()
        {
            decimal dGoodsCount = new decimal(0);

            // Sums num over rows that are neither header nor deleted.
            Q("#goods_list").ForEach(el =>
            {
                dGoodsCount += el.FindFirst("[field=num]").GetValue().ToDecimal();
                return false;
            }, "tr:not(.header):not([deleted])");
            // Written with the decimal's default formatting, unlike the "0.00" that reset writes.
            Q("#goods_count").SetValue(dGoodsCount.ToString());
        }
        [Click("#btn_save")]
        void OnClickSave()
        {
            SaveOrder(0, true);
        }

        [Click("#btn_reset")]
        void OnClickReset()
        {
            //清除编辑状态
            // A new-order window starts the next order afresh; an opened order keeps its id.
            if (args == null || args.Count == 0)
                nStockOtherInId = 0;
            // Text edits are emptied and widgets such as the selects are set to 0.
            S("#stockin_order_info edit").SetValue("");
            S("#stockin_order_info widget").SetValue(0);
            
            Q("#goods_list").ListViewClear();
            Q("#goods_count").SetValue("0.00");
        }

        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            // Submitting uses the same path as saving, with isSubmit 1.
            SaveOrder(1, true);
        }

    }

}
