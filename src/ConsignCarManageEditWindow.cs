/*
 * Creates a new shipping car trip or edits an existing one. On load it reads the per-id-card limit
 * and the remembered warehouse. When args carry car_id it switches to edit mode, binds the trip's
 * orders and car info, and locks fields by status and logistics number. Scanned order or logistics
 * numbers add rows to #stockout_order_list after duplicate, id-card limit, cancellation, warehouse
 * and other-trip checks. Rows are tracked by attributes: saved rows (RecId > 0) get `deleted`,
 * unsaved rows get `bDeleted` and are destroyed, and new rows get `changed`. Saving stages those
 * rows as one JSON batch through sys_import_tmp, then calls the insert or update.
 */
using Htmlayout;
using RaldeRix.Model;
using System;
using System.Collections.Generic;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(Title = "新建发货车次", View = "stock_out/stockout_sales/stock_consign_car_manage_edit.html", Width = 1024, Height = 768, Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_DLGFRAME | Htmlayout.Style.WS_TABSTOP)]
    public class ConsignCarManageEditWindow : BaseWindow<Dictionary<string, Object>>
    {
        /// <summary>
        /// Limit on how many listed rows may share one id card; 0 turns the check in OnInputOrderNo
        /// off.
        /// </summary>
        private int allowIdCarNum;
        /// <summary>
        /// Warehouse of the trip, shared by every handler; 0 means scans are not filtered by
        /// warehouse. It is restored into the selector when a change is declined and is sent with
        /// the car info on save.
        /// </summary>
        private int warehouseId;

        public ConsignCarManageEditWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            allowIdCarNum = DB.Cfg.Get("allow_id_card_in_car_num", 0); //获取是否允许身份证号一次性出货数量
            warehouseId = LDB.Cfg.Get("stock_consign_car_warehouse", 0); //获取默认仓库

            // Edit mode depends only on car_id being present, but the branch then also reads
            // warehouse_id, car_no, status and logistics_no from args, so all of those keys must
            // exist.
            if (args != null && args.ContainsKey("car_id"))
            {
                SetTitle("编辑发货车次");
                // In edit mode the trip's own warehouse replaces the remembered default read
                // above.
                warehouseId = args["warehouse_id"].ToInteger();
                // The trip number is shown but locked once the trip exists.
                Q("#consign_car_no")
                    .SetValue(args["car_no"].ToString(), true)
                    .SetState(ElementState.STATE_DISABLED, 0, true);
                // The clear button is hidden here because clearing empties the trip number, which
                // is locked in edit mode.
                Q("#btn_clean_up").SetStyleAttr("display", "none", true);
                int carId = args["car_id"].ToInteger();
                Q("#stockout_order_list").DbBind("consign_car_manage_detail_get", carId);
                Q("#consign_car_info").DbBind("consign_car_manage_info_get", carId);
                if (args["status"].ToInteger() == 1) //状态是装车或者已取消
                {
                    S("#scan_label,#btn_save,#btn_delete").SetStyleAttr("display", "none", true);
                    Q("#warehouse_id").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#consign_car_info").SetState(ElementState.STATE_DISABLED, 0, true);
                }
                // A non-empty logistics number locks warehouse and car info but re-enables the
                // remark field, even after the status branch above disabled #consign_car_info.
                if (args["logistics_no"].ToString() != string.Empty)//物流单号不为空
                {
                    Q("#warehouse_id").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("#consign_car_info").SetState(ElementState.STATE_DISABLED, 0, true);
                    Q("[field='remark']").SetState(0, ElementState.STATE_DISABLED, true);//备注可编辑
                }
            }
            // Runs in both modes, so the selector shows either the remembered default or the
            // edited trip's warehouse.
            Q("#warehouse_id").SetValue(warehouseId, true);
        }

        [SelectChanged("#warehouse_id")]
        private void warehouseChanged(Element e)
        {
            // Confirmation is asked only when at least one non-deleted data row exists; declining
            // writes the previous warehouseId back into the selector and keeps the rows.
            if (Q("#stockout_order_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改仓库之后, 会清空订单数据, 是否继续?"))
            {
                Q("#warehouse_id").SetValue(warehouseId, true);
                return;
            }
            warehouseId = Q("#warehouse_id").IntegerValue;
            // Stored as the default warehouse for the next trip opened.
            LDB.Cfg["stock_consign_car_warehouse"] = warehouseId;
            // All data rows are dropped so the list cannot mix warehouses: saved rows are flagged
            // deleted and unchecked so save removes them, while unsaved rows get bDeleted and are
            // destroyed below.
            Q("#stockout_order_list")
            .ForEach(delegate(Element element)
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty, true)
                        .SetState(0, ElementState.STATE_CHECKED, true);

                }
                else
                {
                    element.SetAttr("bDeleted", 1, true);//需要删除的行
                }
            }, "tr:not(.header)");
            S("#stockout_order_list tr[bDeleted]").Destroy();//删除本行.
        }

        [Click("#btn_input_order_no")]
        private void OnInputOrderNo()
        {
            string order_no = Q("#order_no").GetText().Trim();
            if (string.IsNullOrEmpty(order_no))
            {
                Alert("物流单号或者订单号不能为空!");
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // One scanned text may match several orders, e.g. a logistics number shared by two
            // orders returns two rows; each row is checked and added on its own.
            RowSet rows = DB.Rows("sales_trade_scan_logistics", order_no);
            int rowCounts = rows.Count;
            if (rowCounts == 0)
            {
                Alert("输入的物流单号或者订单号不存在!");
                Q("#order_no").SetValue(string.Empty, true);
                Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            else if (rowCounts > 1)
            {
                Alert("扫描结果有多条订单请注意确认!");
            }

            // The input is cleared and refocused before the loop so the next scan can start even
            // if some rows are rejected.
            Q("#order_no").SetValue(string.Empty, true);
            Q("#order_no").SetState(ElementState.STATE_FOCUS, 0, true);
            foreach (var row in rows)
            {
                long stockout_id = row["stockout_id"].ToInteger();
                string id_card = row["id_card"].ToString();
                int countFlag = 0;
                int idCardCount = 0;
                // Counts non-deleted rows with the same stockout_id and, when the limit is on,
                // rows with the same non-empty id card; rows appended earlier in this loop count
                // too. Example: limit 2 with two listed rows for this id card gives idCardCount 2,
                // so the order is rejected.
                Q("#stockout_order_list")
                    .ForEach(delegate(Element element)
                    {
                        if (stockout_id == element.GetData("stockout_id", 0))
                            countFlag++;
                        if (allowIdCarNum > 0 && !string.IsNullOrEmpty(id_card) && id_card == element.GetData("id_card", string.Empty))
                            idCardCount++;
                    }, "tr:not(.header):not([deleted])");
                if (allowIdCarNum > 0 && idCardCount >= allowIdCarNum) //大于且不等于0
                {
                    Alert("订单: " + row["trade_no"] + " 对应的证件号在此车次中的数量已超过"+allowIdCarNum+"，不能继续添加同样的证件号订单！");
                    continue;
                }
                if (countFlag > 0)
                {
                    Alert("订单: " + row["trade_no"] + " 已在列表中!");
                    continue;
                }
                if (row["stockout_status"].ToInteger() == 5)
                {
                    Alert("订单: " + row["trade_no"] + " 已取消!");
                    continue;
                }
                if (warehouseId != 0 && row["warehouse_id"].ToInteger() != warehouseId)
                {
                    Alert("订单: " + row["trade_no"] + " 仓库与所选仓库不一致!");
                    continue;
                }
                //检查订单是否已存在于其它的车次中===start
                string input = ToQueryParam(new Dictionary<string, Object>
                {
                    {"stockout_no",row["stockout_no"].ToString()}
                });
                // Looks the stockout number up in existing trips; a non-null row rejects the order
                // and shows that trip's car_no.
                Row existData = DB.Row("consign_car_manage_query", input);
                if (existData != null && existData.Count >= 0)
                {
                    Alert("该订单已在车次：" + existData["car_no"] + " 中!");
                    continue;
                }
                //检查订单是否已存在于其它的车次中===end

                Element rowElement = Q(".template > tr").Clone();
                rowElement.AppendTo(Q("#stockout_order_list"), true).Bind(row, string.Empty, "sales_trade_scan_logistics")
                    .SetData("stockout_id", row["stockout_id"])
                    .SetData("id_card", id_card)
                    .SetAttr("changed", 1, true);
            }
        }

        //保存
        [Click("#btn_save")]
        private void OnClickSave()
        {
            var car_no = Q("#consign_car_no").StringValue.Trim();
            if (string.IsNullOrEmpty(car_no))
            {
                Alert("请输入发货车次");
                return;
            }
            var order_list = Q("#stockout_order_list");
            // Each entry is [record id, query string with stockout_id, flag]; flag 1 marks a
            // removal and 0 an addition or update.
            var detailParams = new List<object>(); //单据明细操作
            order_list.ForEach(delegate(Element element)
            {
                var id = element.RecId();
                // Rows with no record id were never saved, so there is nothing to remove on the
                // server.
                if (id == 0) //单据和明细一起删除了
                {
                    return;
                }
                var param = new Dictionary<string, Object>
                {
                    {"stockout_id", element.GetData("stockout_id",0)}
                };

                detailParams.Add(new object[] { element.RecId(), ToQueryParam(param), 1 });
            }, "tr[deleted]");
            //更新(修改单据明细)
            order_list.ForEach(delegate(Element element)
            {
                var param = new Dictionary<string, Object>
                {
                    {"stockout_id", element.GetData("stockout_id",0)}
                };
                var id = element.RecId();
                detailParams.Add(new object[] { id, ToQueryParam(param), 0 });
            }, "tr[changed]:not([deleted])");
            // Only fields not marked not_update or not_insert are sent; car_no and warehouse_id
            // are then set from the trimmed input and the current warehouseId.
            var car_info = Q("#consign_car_info").Inputs("[field]:not([not_update]):not([not_insert])");
            car_info["car_no"] = car_no;
            car_info["warehouse_id"] = warehouseId;//仓库
            string input = ToQueryParam(car_info);
            try
            {
                // The detail batch must be staged before the insert or update call runs. A nonzero
                // code in the returned row shows its message and keeps the window open without
                // closing.
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));//用来给表格传参
                if (args != null && args.ContainsKey("car_id"))//更新
                {
                    Row ret = DB.Row("consign_car_manage_update", args["car_id"].ToInteger(), input);
                    if (ret["code"].ToInteger() != 0)
                    {
                        Alert("修改发货车次失败:" + ret["message"]);
                        return;
                    }
                }
                else
                {
                    Row ret = DB.Row("consign_car_manage_insert", input);
                    if (ret["code"].ToInteger() != 0)
                    {
                        Alert("创建发货车次失败:" + ret["message"]);
                        return;
                    }
                }
            }
            catch (DbException e)
            {
                // A DbException on the car_no unique key is reported as a duplicate trip number.
                ShowException(e, new Dictionary<string, string> { { "UK_consign_car_manage_car_no", "发货车次已存在" } });
                return;
            }
            Alert("保存成功");
            // Ending with 1 tells the caller that the trip was saved.
            EndDialog(1);           
        }

        //删除
        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            // This only confirms that some row is checked; the loop below handles every checked
            // row.
            Element row = Q("#stockout_order_list > tr:checked");
            if (row == null)
            {
                Alert("请选择要删除的出库单");
                return;
            }
            if (!Confirm("确定要删除选中的出库单吗？"))
            {
                return;
            }

            // Same marking as in warehouseChanged, limited to checked rows.
            Q("#stockout_order_list")
            .ForEach(delegate(Element element)
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty, true)
                        .SetState(0, ElementState.STATE_CHECKED, true);

                }
                else
                {
                    element.SetAttr("bDeleted", 1, true);//需要删除的行
                }
            }, "tr:not(.header):checked");

            S("#stockout_order_list tr[bDeleted]").Destroy();//删除本行.
        }

        [Click("#btn_clean_up")]
        private void OnClickClearUp()
        {
            if (!Confirm("确定要清空发货车次信息？清空时不会对已编辑的信息进行保存。"))
            {
                return;
            }

            // Only the order list and trip number are cleared; this handler makes no database
            // call.
            Q("#stockout_order_list").ListViewClear();
            Q("#consign_car_no").SetValue(string.Empty, true);
        }
    }
}
