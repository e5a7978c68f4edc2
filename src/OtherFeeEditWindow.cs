/*
 * Edits one other-fee record in a dialog: with fee_id in args it loads and updates that record,
 * otherwise it inserts a new one. Warehouse and owner are locked when editing an existing fee, and
 * also when the dialog is opened from a stock-in through stockin_id, which prefills the linked
 * order. A linked order is kept as a hidden id plus a shown order number. Changing warehouse,
 * owner or order type clears that link once the user confirms. warehouseId and ownerId remember
 * the last accepted values so a declined change can be rolled back. A successful save ends the
 * dialog with 1.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "statistic/sta_other_fee/other_fee_edit.html",
        Title = "编辑其它费用",
        Width = 900, Height = 600
        )]
    class OtherFeeEditWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Zero when creating; OnClickSave updates only when it is above zero.
        /// </summary>
        private int feeId;
        private int warehouseId;
        private int ownerId;
        
        public OtherFeeEditWindow()
        {

        }

        protected override void OnLoad()
        {
           
            if (args.ContainsKey("fee_id"))
            {
                feeId = args["fee_id"].ToInteger();
                // An existing fee keeps its warehouse and owner, so both selectors are disabled
                // before binding.
                Q("#warehouse_id").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#owner_id").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#other_fee_info").DbBind("other_fee_info_get", args["fee_id"]);
            }
           
            // Order type is read after binding, so for an existing fee it reflects the stored
            // type. Type 0 disables order selection and clears the link; any other type enables
            // the select button.
            int orderType = Q("#order_type").IntegerValue;
            if (orderType == 0)
            {
                Q("#btn_select_order").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#tmp_order_id").SetValue(0, true);
                Q("#edt_order").SetValue(string.Empty, true);
            }
            else
            {
                Q("#btn_select_order").SetState(0, ElementState.STATE_DISABLED, true);
            }

            //如果是进来做退货，将基本下载先写进去
            if (args.ContainsKey("stockin_id"))
            {
                // Opening from a stock-in forces order type 1 and links that stock-in. It also
                // locks warehouse, owner, order type and the select button so the link cannot be
                // changed.
                Row basicInfo = DB.Row("stockin_order_get_by_stockin_id", args["stockin_id"]);
                Q("#warehouse_id").SetValue(basicInfo["warehouse_id"].ToInteger(), true).SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#owner_id").SetValue(basicInfo["owner_id"].ToInteger(), true).SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#btn_select_order").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#order_type").SetValue(1, true).SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#tmp_order_id").SetValue(basicInfo["stockin_id"].ToInteger(), true);
                Q("#edt_order").SetValue(basicInfo["stockin_no"].ToString(), true);
            }

            // Baseline for the change handlers: a selector change the user declines is reset to
            // these values.
            warehouseId = Q("#warehouse_id").IntegerValue;
            ownerId = Q("#owner_id").IntegerValue;
        }

        protected override void OnUnload()
        {
           
        }

        [Click("#btn_add_class")]
        private void OnClickNewClass()
        {
            if (DoModal<NewClassWindow, int>(null, 3) == 1)
            {
                Q("[field='class_id']").Xcall("refresh");
            }
        }

        [Click("#btn_select_order")]
        private void OnClickSelectOrder()
        {
            // These locals shadow the fields and take the live selector values, which are passed
            // to the order picker.
            int warehouseId = Q("#warehouse_id").IntegerValue;
            int ownerId = Q("#owner_id").IntegerValue;

            var outParams = new Dictionary<string, object> { {"warehouse_id", warehouseId},
                                                             {"owner_id",     ownerId}
                                                           };

            // Only result 1 copies orderNo and orderId from the picker back into the form.
            if (DoModal<StockintSelectWindow, Dictionary<string, object>>(null, outParams) != 1)
            {
                return;
            }

            Q("#edt_order").SetValue(outParams["orderNo"], true);
            Q("#tmp_order_id").SetValue(outParams["orderId"], true);
        }



        [Click("#btn_save")]
        private void OnClickSave()
        {

            if (!Validate())
            {
                return;
            }

            // A field marked invalid stops the save first; only after that does an empty num
            // default to 0.
            if (Q("edit[field='num'][invalid]") != null)
            {
                Alert("数量不合法!");
                return;
            }

            if (Q("edit[field='cost'][invalid]") != null)
            {
                Alert("金额不合法!");
                return;
            }

            if (string.IsNullOrEmpty(Q("[field='num']").StringValue))
            {
                Q("[field='num']").SetValue(0, true);
            }

            // Zero in a selector means nothing was chosen, so warehouse, owner and class are all
            // required.
            if (Q("#warehouse_id").IntegerValue == 0)
            {
                Alert("仓库不能为空!");
                return;
            }

            if (Q("#owner_id").IntegerValue == 0)
            {
                Alert("货主不能为空!");
                return;
            }

            if (Q("#class_id").IntegerValue == 0)
            {
                Alert("费用类别不能为空!");
                return;
            }
            try
            {

                if (feeId > 0)
                {
                    Q("#other_fee_info").DbUpdate("other_fee_update", feeId);
                    Alert("更新成功");
                }
                else
                {
                    Q("#other_fee_info").DbInsert("other_fee_insert");
                    Alert("新建成功");
                }

            }
            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }

            // The cached class list is dropped after a save so the next read reloads it.
            Cache.RemoveSQL("other_fee_class_list_all");
            EndDialog(1);
        }

        [SelectChanged("#warehouse_id")]
        private void OnSelectWarehouse()
        {
            // With a linked order, declining the confirm restores the previous warehouse; with no
            // linked order the change goes through without asking.
            if ((Q("#tmp_order_id").IntegerValue > 0) && !Confirm("更改仓库之后，需要重新选择关联单据，是否继续？"))
            {
                Q("#warehouse_id").SetValue(warehouseId, true);
                return;
            }



            // The accepted value becomes the new baseline, and the link is reset even when none
            // was set.
            warehouseId = Q("#warehouse_id").IntegerValue;

            //状态重置
            Q("#tmp_order_id").SetValue(0, true);
            Q("#edt_order").SetValue(string.Empty, true);
        }

        [SelectChanged("#owner_id")]
        private void OnSelectOwner()
        {
            // Same rule as the warehouse handler, applied to the owner with ownerId as its
            // baseline.
            if ((Q("#tmp_order_id").IntegerValue > 0) && !Confirm("更改货主之后，需要重新选择关联单据，是否继续？"))
            {
                Q("#owner_id").SetValue(ownerId, true);
                return;
            }


            ownerId = Q("#owner_id").IntegerValue;

            //状态重置
            Q("#tmp_order_id").SetValue(0, true);
            Q("#edt_order").SetValue(string.Empty, true);
        }

        [SelectChanged("#order_type")]
        private void OnSelectOrderType()
        {
            int tmpIdData = Q("#tmp_order_id").IntegerValue;

            // Declining the confirm sets the type back to 1 and keeps the current link.
            if (tmpIdData != 0
                &&
                !Confirm("更改关联业务，会清空关联单据，是否继续？"))
            {
                Q("#order_type").SetValue(1, true);
                return;
            }

            // Same enabling rule as in OnLoad: type 0 clears the link, and any other type enables
            // order selection.
            int orderType = Q("#order_type").IntegerValue;
            if (orderType == 0)
            {
                Q("#btn_select_order").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#tmp_order_id").SetValue(0, true);
                Q("#edt_order").SetValue(string.Empty, true);
            }
            else
            {
                Q("#btn_select_order").SetState(0, ElementState.STATE_DISABLED, true);
            }
        }


    }
}
