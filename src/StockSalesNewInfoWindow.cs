/*
 * Creates pick orders for the stockout orders in args["selected_ids"], in two modes chosen by
 * args["type"]. Mode 1 takes its default pick type from the orders themselves; other modes default
 * to pick type 3 and split by a maximum order count. OnLoad reads two settings that show or hide
 * the print remark and cart type selectors. OnSave gathers remark, cart type and pick type,
 * imports the selected ids, then calls either the single or the batch creation procedure.
 * OnClickAdd opens the reason editor for the same reason class the remark list uses.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 创建分拣单对话框
    /// </summary>
    [WindowAttribute(View = "stock_out/stockout_sales/stock_sales_new_pick_info.html", Title = "创建分拣单", Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 400, Height = 220)]
    class StockSalesNewInfoWindow : BaseWindow<Dictionary<String, Object>>
    {
        /// <summary>
        /// Global setting; when false the remark is hidden and OnSave sends an empty remark.
        /// </summary>
        bool isAddPrintRemark;
        /// <summary>
        /// Per warehouse and owner setting; when false OnSave sends cart type 0.
        /// </summary>
        bool isMustCartType;
        public StockSalesNewInfoWindow() { }
        protected override void OnLoad()
        {
            Int32 ownerId = args["owner_id"].ToInteger();
            Int32 warehouseId = args["warehouse_id"].ToInteger();
            isAddPrintRemark = DB.Cfg.Get("create_batch_and_set_print_remark", false);
            isMustCartType = DB.Cfg.Get("create_batch_must_set_cart_type", warehouseId, ownerId, false);
            if (!isAddPrintRemark)
            {
                Q("#print_remark").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#sel_remark_item").Xcall("bind_select", "cfg_oper_reason_get_by_class", 7);
            }
            if (!isMustCartType)
            {
                Q("#cart_type").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#sel_cart_type_item").Xcall("bind_select", "cart_type_list");
            }

            // In mode 1 the order count input is hidden, and the selected ids are imported so
            // stockout_order_get_pick_type can return the pick type to pre-check.
            if (args["type"].ToInteger() == 1)
            {
                Q("#order_num").SetStyleAttr("display", "none");
                DB.Exec("sys_import_tmp", JSON.Stringify((List<Int64>)args["selected_ids"]));
                Row row = DB.Row("stockout_order_get_pick_type");
                Object valueTemp = row["pick_type"];
                Q(String.Format("#pick_type [value='{0}']", valueTemp)).Value = true;
            }
            else
            {
                Q("#pick_type [value='3']").Value = true;
            }
        }
        /// <summary>
        /// 单个打印分拣单
        /// </summary>
        [Click("#btn_save")]
        void OnSave()
        {
            String remark = String.Empty;
            Int32 iDefaultCartTypeId = 0;
            if (isAddPrintRemark)
            {
                remark = Q("#sel_remark_item").StringValue;
            }
            // A cart type is sent only when the setting is on and an option is checked; otherwise
            // 0 is sent.
            if (isMustCartType && Q("#sel_cart_type_item option:checked") != null)
            {
                iDefaultCartTypeId = Q("#sel_cart_type_item option:checked").AttrInt("value", 0);
            }
            Int32 pickType = Q("#pick_type>widget:checked").Attr("value").ToInteger();
            try
            {
                // The ids are imported again right before the creation call rather than relying on
                // the import done in OnLoad.
                DB.Exec("sys_import_tmp", JSON.Stringify((List<Int64>)args["selected_ids"]));
                if (args["type"].ToInteger() == 1)
                {
                    DB.Rows("stockout_order_new_print_pick", remark, pickType, iDefaultCartTypeId);
                }
                else
                {
                    Int32 pickOrderMaxNum = Q("#pick_num").IntegerValue;
                    // Only the batch path needs a positive maximum; a 0 stops the save after the
                    // ids are already imported.
                    if (pickOrderMaxNum == 0)
                    {
                        Alert("分拣单中包含的订单数必须大于0", false, "仓储管理系统");
                        return;
                    }
                    Row row = DB.Row("stockout_order_new_print_pick_batch", remark, pickType, iDefaultCartTypeId, pickOrderMaxNum);
                    Int32 pickCount = row["pick_count"].ToInteger();
                    Alert("批量创建结束，总共创建" + pickCount + "个分拣单", false, "仓储管理系统");
                }
            }
            catch (Exception e)
            {
                Alert(e.Message, false, "仓储管理系统");
                // On failure, mode 2 still closes the dialog with 1, while other modes stay open
                // for another try.
                if (args["type"].ToInteger() == 2)
                    EndDialog(1);
                return;
            }

            EndDialog(1);
        }
        /// <summary>
        /// 添加生成分拣单原因
        /// </summary>
        [Click("#btn_add")]
        void OnClickAdd()
        {
            // A local args shadows the window's args; reason type 7 matches the class 7 the remark
            // selector binds to.
            Dictionary<String, Object> args = new Dictionary<string, object>();
            args["reason_type"] = 7;
            DoModal<ReasonListWindow, Dictionary<String, Object>>(null, args);
            // Refreshed after the modal closes, so reasons added there appear in the selector.
            Q("#sel_remark_item").Xcall("refresh");
        }
    }
}
