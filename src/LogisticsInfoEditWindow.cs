/*
 * Lets the user create or edit one logistics record, choosing the mode from the argument
 * dictionary the caller passes. An "edit_type" of 0 starts a new record; any other value loads the
 * row named by "rec_id" into the #logistics_order_info form. The source-type selector decides
 * whether the owner and warehouse lists or the order-select button can be used. The select button
 * opens StockoutOrderSelectWindow modally and copies the chosen order's values back into the form.
 * Save and submit both run SaveOrder, which validates, inserts or updates through the bound form,
 * and then ends the dialog with 1.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 物流单编辑界面
    /// </summary>
    [Window(View = "statistic/accounting/logistics_info_edit.html", Title = "物流单编辑",
        Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_POPUPWINDOW
                | Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_VISIBLE,
        Width = 800, Height = 600)]
    class LogisticsInfoEditWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Filled only by OnClickSelectOrder and reset to 0 by a source-type change in new mode; it
        /// is the stockout id handed to the insert procedure, so it stays 0 when no order was
        /// chosen.
        /// </summary>
        private int stockoutId = 0;
        private String stockoutNo = String.Empty;
        private int logisticsId = 0;
        private String logisticsNo = String.Empty;
        /// <summary>
        /// 0 means create and any other value means modify; it decides insert versus update in
        /// SaveOrder and whether a type change clears the chosen order.
        /// </summary>
        private int editType = 0;
        /// <summary>
        /// Set only in modify mode and passed to the update procedure.
        /// </summary>
        private int recId = 0;

        protected override void OnLoad()
        {
            // Without arguments, editType and recId keep their 0 defaults, so nothing is set up
            // and any later save takes the insert path.
            if (args == null)
            {
                return;
            }
            editType = args["edit_type"].ToInteger();
            if (editType == 0)
            {
                SetTitle("新建物流单");
            }
            else
            {
                SetTitle("修改物流单");
                recId = args["rec_id"].ToInteger();
                // In modify mode the source type and the order-select button are passed
                // STATE_DISABLED in the first slot, so an existing record's link to its stockout
                // order cannot be changed here.
                Q("#src_order_type").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#btn_select_order").SetState(ElementState.STATE_DISABLED, 0, true);
                Row row = DB.Row("logistics_info_query", recId);
                int srcOrderType = row["src_order_type"].ToInteger();
                // The row is bound first and the selector is adjusted afterwards, so every stored
                // source type above 1 shows as 2 (a stored 5 displays as 2); a type of 1 is left
                // to whatever the binding set.
                Q("#logistics_order_info").Bind(row);
                if (srcOrderType > 1)
                {
                    Q("#src_order_type").SetValue(2, true);
                }
                else if (srcOrderType == 0)
                {
                    // Type 0 has no linked order, so owner and warehouse are passed STATE_DISABLED
                    // in the second slot, matching the type-0 branch of OnClickSelectOrderType.
                    Q("#owner_list").SetState(0, ElementState.STATE_DISABLED, true);
                    Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED, true);
                    
                }
            }
        }

        /// <summary>
        /// 选择出库单
        /// </summary>
        [Click("#btn_select_order")]
        private void OnClickSelectOrder()
        {
            int srcOrderType = (int)Q("#src_order_type").GetValue();
            if (srcOrderType == 0)
            {
                Alert("请先选择出库类型", false, "旺店通WMS");
                return;
            }
            // The "type" list controls which orders the selection dialog shows: type 1 sends {1},
            // and any other nonzero type sends {3,5,6,8,12,13,14}. The dialog uses the sales-order
            // query only when the list has a single entry.
            Dictionary<string, object> retDic = new Dictionary<string, object>
            {
                {"type", srcOrderType == 1 ? new List<int>{1} : new List<int>{3, 5, 6, 8, 12, 13, 14}}
            };
            // The selection window writes its results into this same dictionary, so the keys read
            // below are present only when it returns 1.
            if (DoModal<StockoutOrderSelectWindow, Dictionary<string, object>>(null, retDic) != 1)
            {
                return;
            }
            // These values are cached here, but SaveOrder reads the logistics id and number from
            // the form again, so the user's edits after selection take precedence.
            stockoutId = retDic["stockoutId"].ToInteger();
            stockoutNo = retDic["stockoutNo"].ToString();
            logisticsId = retDic["logisticsId"].ToInteger();
            logisticsNo = retDic["logisticsNo"].ToString();
            
            int warehouseId = retDic["warehouseId"].ToInteger();
            int ownerId = retDic["ownerId"].ToInteger();
            Q("#edt_order").SetValue(stockoutNo, true);
            Q("[field='logistics_id']").SetValue(logisticsId, true);
            Q("[field='logistics_no']").SetValue(logisticsNo, true);
            Q("[field='warehouse_id']").SetValue(warehouseId, true);
            Q("[field='owner_id']").SetValue(ownerId, true);
            // The selection window returns an empty buyer nick and address unless the chosen row's
            // src_order_type is 1.
            Q("[field='buyer_nick']").SetValue(retDic["buyerNick"].ToString(), true);
            Q("[field='receiver_address']").SetValue(retDic["receiverAddress"].ToString(), true);
        }

        /// <summary>
        /// 选择出库单据类型变更
        /// </summary>
        [SelectChanged("#src_order_type")]
        private void OnClickSelectOrderType()
        {
            Element el = Q("#src_order_type");
            int orderType = (int)el.GetValue();
            // In new mode, changing the type drops any previously chosen order, so an order picked
            // under another type is not saved. In modify mode the selector is disabled, so this
            // branch is skipped.
            if (editType == 0)
            {
                stockoutId = 0;
                stockoutNo = String.Empty;
                Q("#edt_order").SetValue(stockoutNo, true);
            }
            // For type 0, owner and warehouse are editable and order selection is disabled. For
            // any other type the lists are locked and the button is enabled, because owner and
            // warehouse are then filled from the chosen order.
            if (orderType == 0)
            {
                Q("#owner_list").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#btn_select_order").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            else
            {
                Q("#owner_list").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#warehouse_list").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#btn_select_order").SetState(0, ElementState.STATE_DISABLED, true);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: stockout number (only when a source type is set), logistics
        /// company, logistics number, then the numeric edits. Each failure shows an alert and
        /// returns false; true is returned only when the database call raises no DbException.
        /// </summary>
        private bool SaveOrder(bool isSubmit)
        {
            int srcOrderType = (int)Q("#src_order_type").GetValue();
            logisticsId = Q("[field='logistics_id']").IntegerValue;
            logisticsNo = Q("[field='logistics_no']").StringValue;
            stockoutNo = Q("#edt_order").StringValue;
            if ((srcOrderType != 0) && String.IsNullOrEmpty(stockoutNo))
            {
                Alert("出库单号不能为空", false, "旺店通WMS");
                return false;
            }
            if (logisticsId == 0)
            {
                Alert("物流公司不能为空", false, "旺店通WMS");
                return false;
            }
            if (logisticsNo == String.Empty)
            {
                Alert("物流单号不能为空", false, "旺店通WMS");
                return false;
            }
            // Empty numeric fields are set to 0 before the [invalid] checks below, so a blank
            // goods count, volume or post cost is saved as 0 and not rejected.
            if (Q("[field='goods_count']").StringValue == String.Empty)
            {
                Q("[field='goods_count']").SetValue(0, true);
            }
            if (Q("[field='volume']").StringValue == String.Empty)
            {
                Q("[field='volume']").SetValue(0, true);
            }
            if (Q("[field='post_cost']").StringValue == String.Empty)
            {
                Q("[field='post_cost']").SetValue(0, true);
            }
            // Q returns null when nothing matches, so this fires only when the goods-count edit
            // carries the invalid attribute.
            if (Q("edit[field='goods_count'][invalid]") != null)
            {
                Alert("货品数量不合法!", false, "旺店通WMS");
                return false;
            }
            if (Q("edit[field='volume'][invalid]") != null)
            {
                Alert("货品体积不合法!", false, "旺店通WMS");
                return false;
            }
            if (Q("edit[field='post_cost'][invalid]") != null)
            {
                Alert("运费金额不合法!", false, "旺店通WMS");
                return false;
            }
            try
            {
                if (editType == 0)
                {
                    // The two procedures take their arguments in different orders: insert gets the
                    // stockout id and then the flag, while update gets the flag and then recId.
                    Q("#logistics_order_info").DbInsert("logistics_info_insert", stockoutId, isSubmit);
                }
                else
                {
                    Q("#logistics_order_info").DbUpdate("logistics_info_update", isSubmit, recId);                    
                }
            }
            catch (DbException e)
            {
                
                // A violation of the unique key on the logistics number is shown as "物流已存在！"; any
                // other DbException is shown by ShowException without a mapping.
                ShowException(e, new Dictionary<string, string> { 
                    { "UK_consign_logistics_fee_logitics_no", "物流已存在！" }
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// 保存物流单
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Save and submit differ only in the isSubmit flag passed to SaveOrder.
            if (!SaveOrder(false))
            {
                return;
            }
            Alert("保存成功", false, "旺店通WMS");
            // Result 1 is what the list window checks before it refreshes its order list.
            EndDialog(1);
        }

        /// <summary>
        /// 递交物流单
        /// </summary>
        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            if (!SaveOrder(true))
            {
                return;
            }
            Alert("递交成功", false, "旺店通WMS");
            EndDialog(1);
        }
    }
}
