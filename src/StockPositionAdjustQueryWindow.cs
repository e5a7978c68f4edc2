/*
 * Runs a query window for position-adjust orders. Filter fields in ".flat_bar" become one query
 * parameter that pages "#order_list", and checking a row loads the detail, log and note tabs below
 * it. The batch actions (return to edit, cancel, submit, check, revert, change flag) share one
 * path. Selected ids are staged in "sys_import_tmp", a procedure then runs on that staged set, and
 * RefreshSelectedOrders rebinds the rows. Rows the procedure returns as failures are shown in an
 * ErrorListWindow, held in errorWin and closed on unload. Printing groups detail lines per order
 * and produces one PrintData per order for preview or print.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;

using Htmlayout;
using CommonUtil;
using RaldeRix.Control;
using RaldeRix.Model;
using RaldeRix.Service;


namespace RaldeRix.Control
{
   [Window(View = "stock/stock_position_adjust/stock_position_adjust_query.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640, Title = "移位单管理")]
   class StockPositionAdjustQueryWindow : BaseWindow<Dictionary<string, object>>
   {
      /// <summary>
      /// Most recent error list opened by a batch action; each new failure list overwrites it, so
      /// OnUnload only ends the latest one.
      /// </summary>
      private ErrorListWindow errorWin;

      protected override void OnLoad()
      {
         // When args carry "name", the status filter is preset to 30 and the owner and warehouse
         // filters are copied from args, all before the first search, so the initial list is
         // already filtered.
         if (args != null && args.ContainsKey("name"))
         {
             Q("[qp=status]").SetValue(30, true);
             if (args.ContainsKey("owner_id"))
             {
                 Q("[qp='owner_id']").SetValue(args["owner_id"].ToString(), true);
             }
             if (args.ContainsKey("warehouse_id"))
             {
                 Q("[qp='warehouse_id']").SetValue(args["warehouse_id"].ToString(), true);
             }
         }
         // Each bottom-tab grid is attached to the same procedure name that OnBindTab later binds
         // it with.
         Q("#order_detail_list").Xcall("attach", new object[] { "stock_position_adjust_detail_get" });
         Q("#order_log_list").Xcall("attach", new object[] { "stock_inout_log_get_by_order" });
         Q("#note_list").Xcall("attach", new object[] { "common_order_note_get" });
         // Runs the search once so the list is filled as soon as the window opens.
         OnClickSearch();
      }

      protected override void OnUnload()
      {
         // A DbException from ending the dialog is ignored, so the field is still cleared and
         // unload goes on.
         try
         {
            if (errorWin != null)
            {
               errorWin.EndDialog();
            }
         }
         catch (DbException)
         {
         }
         errorWin = null;
      }

      [Click("#btn_search")]
      private void OnClickSearch()
      {
         // Collects the values of every element with a qp attribute inside ".flat_bar" into one
         // string, which is the paged query's only argument.
         string qp = this.ToQueryParam(".flat_bar", "[qp]");
         Q("#order_list").DbPageBind("stock_position_adjust_query", new object[] { qp });
         // The note counter describes the previously checked row, so it is blanked when the list
         // is rebound.
         Q("#note_count").SetValue(String.Empty, true);
      }

      /// <summary>
      /// Also run when a bottom tab expands, so the newly shown tab is bound for the checked row.
      /// </summary>
      [ClickTR("#order_list")]
      private void OnClickOrderList()
      {
         Element tr = Q("#order_list>tr:checked");
         if (tr == null)
            return;
         // The flag dropdown mirrors the checked row's flag_id, falling back to 0 when the row has
         // none.
         int flag = tr.GetData("flag_id", 0);
         Q("#adjust_flag").SetValue(flag, true);
         int orderId = (int)tr.RecId();
         // A rec id of 0 is not bound to any tab; only the note counter is blanked.
         if (orderId == 0)
         {
            Q("#note_count").SetValue(String.Empty, true);
            return;
         }
         else
         {
            int noteCount = Q("#order_list>tr:checked").GetData("note_count", 0);
            // The count is shown only when positive: 3 shows "3", and 0 shows an empty counter.
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : String.Empty, true);
            // BindTab calls OnBindTab with the active tab's name, its element and this order id.
            BindTab("#bottom_tabs", OnBindTab, orderId);
         }

      }

      [Expanded("#bottom_tabs")]
      private void OnSwitchBottomTabs()
      {
         OnClickOrderList();
      }

      [Click("#btn_flag")]
      private void OnClickFlag()
      {
         // The dialog result is not checked, so the dropdown and the flag menu are refreshed
         // whether or not flags were edited.
         this.DoModal<FlagWindow, int>(null, 14);
         Q("#adjust_flag").Xcall("refresh");
         Q("#mnu_chg_flag").Xcall("refresh", -2);
      }

      [SelectChanged("#adjust_flag")]
      [Command("#mnu_chg_flag li")]
      private void OnChgTradeFlag(Element e)
      {
         // For the dropdown, picking an option marked "unuse" resets the selection to 0 and
         // changes nothing; menu items skip this check.
         if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
         {
            e.SetValue(0, true);
            return;
         }
         // Menu items carry the flag in their value attribute (0 if missing); the dropdown
         // supplies its selected value.
         object sel_value = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
         List<long> order_ids = Q("#order_list").SelectedRowsId(false);
         if (order_ids.Count == 0)
         {
             Alert("请选择移位单", false, "旺店通WMS");
             return;
         }
         if (!Confirm("确定要修改所选移位单标记吗？", "旺店通WMS"))
             return;
         // The ids are staged first because the flag procedure receives only the flag value and
         // gets no ids in its call.
         DB.Exec("sys_import_tmp", JSON.Stringify(order_ids));
         DB.Exec("stock_position_adjust_chg_flag", sel_value);
         RefreshSelectedOrders();
      }

      private void OnBindTab(string name, Element el, int orderId)
      {
         // The log and note procedures take fixed leading arguments before the order id; 11 is the
         // same value OnAddNote sends as the note type.
         switch (name)
         {
            case "order_detail":
               el.Q("#order_detail_list").DbBind("stock_position_adjust_detail_get", orderId);
               break;
            case "order_log":
               el.Q("#order_log_list").DbBind("stock_inout_log_get_by_order", 9, orderId);
               break;
            case "note_list":
               Q("#note_list").DbBind("common_order_note_get", 11, 0, orderId);
               break;
         }

      }

      [UpdatePopupUI("#order_list_menu")]
      private void OnInitPopupMenu(Element e)
      {
         // Menu items are enabled by the checked row's status: 20 enables cancel and submit, 30
         // enables edit and check, and 40 enables revert. Status 30, for example, disables cancel,
         // submit and revert. With no checked row the states are left unchanged.
         Element checkedRow = Q("#order_list>tr:checked");
         if (checkedRow != null)
         {
             int status = Q("#order_list>tr:checked").GetData("status", 0).ToInteger();
            e.S("#mnu_cancel,#mnu_submit").ChangeState(status != 20, Htmlayout.ElementState.STATE_DISABLED);
            e.S("#mnu_edit,#mnu_check").ChangeState(status != 30, Htmlayout.ElementState.STATE_DISABLED);
            e.Q("#mnu_revert").ChangeState(status != 40, Htmlayout.ElementState.STATE_DISABLED, true);
         }
      }

      [DblClickTR("#order_list")]
      private void OnDblClickOrderList()
      {
         Element order_list = Q("#order_list>tr:checked");
         if (order_list == null)
         {
             Alert("请选择移位单", false, "旺店通WMS");
             return;
         }
         long adjustId = order_list.RecId();
         Dictionary<string, object> param = new Dictionary<string, object>
         {
            { "adjustId", adjustId }
         };

         // The list is refreshed only when the edit window closes with IDOK.
         if (this.DoModal<StockPositionAdjustWindow, Dictionary<string, object>>(null, param) == IDOK)
         {
            Q("#order_list").Xcall("refresh");
         }
      }


      /// <summary>
      /// Returns false with an alert when nothing is selected, and false when a non-empty msg is
      /// declined; a null or empty msg skips the confirmation. Ids are staged only after
      /// confirmation, so declining leaves "sys_import_tmp" untouched. Callers must run their
      /// procedure right after a true result.
      /// </summary>
      private bool PrepareOrders(string msg)
      {
         List<long> order_ids = Q("#order_list").SelectedRowsId(false);
         int orderCount = order_ids.Count;
         if (orderCount == 0)
         {
             Alert("请选择移位单", false, "旺店通WMS");
             return false;
         }
         if (orderCount > 0 && !String.IsNullOrEmpty(msg) && !Confirm(msg, "旺店通WMS"))
            return false;
         DB.Exec("sys_import_tmp", JSON.Stringify(order_ids));
         return true;
      }

      /// <summary>
      /// 返回编辑
      /// </summary>
      [Click("#btn_return_edit")]
      [Command("#mnu_edit")]
      void OnReturnEdit()
      {
         if (!PrepareOrders("确定返回编辑移位单？"))
            return;

         // The procedure returns one row per order it could not return to edit, with adjust_no,
         // title and error; an empty set means every staged order succeeded.
         RowSet error_rows = DB.Rows("stock_position_adjust_return_edit");
         // Refreshing comes before the error list, so rows that did change are updated even when
         // some failed.
         RefreshSelectedOrders();
         if (error_rows.Count > 0)
         {
            // Failures are keyed by rec_id and shown with three columns: order number, summary and
            // reason.
            errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
               Title = "返回编辑移位单失败列表",
               Key = "rec_id",
               Head = new TupleList { 
                   {"adjust_no", "移位单编号"},
                   {"title", "摘要"},
                   {"error", "错误原因"}
                },
               Rows = error_rows
            });
         }
         else
         {
             Alert("返回编辑成功", false, "旺店通WMS");
         }
      }

      /// <summary>
      /// 取消移位单。
      /// </summary>
      [Command("#mnu_cancel")]
      [Click("#btn_do_cancel")]
      void OnttCancel()
      {
         if (!PrepareOrders("确定取消移位单？"))
            return;

         // Follows the same flow as OnReturnEdit, but the cancel procedure reports the failed
         // orders.
         RowSet error_rows = DB.Rows("stock_position_adjust_cancel");
         RefreshSelectedOrders();
         if (error_rows.Count > 0)
         {
            errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
               Title = "取消移位单失败列表",
               Key = "rec_id",
               Head = new TupleList { 
                   {"adjust_no", "移位单编号"},
                   {"title", "摘要"},
                   {"error", "错误原因"}
                },
               Rows = error_rows
            });
         }
         else
         {
             Alert("取消成功", false, "旺店通WMS");
         }
      }

      /// <summary>
      /// Re-reads the selected rows through "stock_position_adjust_cur_select", matched by rec_id
      /// and rendered like "stock_position_adjust_query" rows. Every caller in this file uses the
      /// default force value.
      /// </summary>
      private void RefreshSelectedOrders(bool force = true)
      {
         RebindSelected("#order_list", "stock_position_adjust_cur_select", "rec_id", "stock_position_adjust_query", force);
      }


      [Command("#mnu_submit")]
      [Click("#btn_submit")]
      private void OnSubmit()
      {
         if (!PrepareOrders("确定提交移位单？"))
            return;

         // Follows the same flow as OnReturnEdit, but the submit procedure reports the orders it
         // rejected.
         RowSet error_rows = DB.Rows("stock_position_adjust_submit");
         RefreshSelectedOrders();
         if (error_rows.Count > 0)
         {
            errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
               Title = "提交移位单失败列表",
               Key = "rec_id",
               Head = new TupleList { 
                   {"adjust_no", "移位单编号"},
                   {"title", "摘要"},
                   {"error", "错误原因"}
                },
               Rows = error_rows
            });
         }
         else
         {
             Alert("提交成功", false, "旺店通WMS");
         }
      }

      [Command("#mnu_check")]
      [Click("#btn_check")]
      private void OnCheck()
      {
         if (!PrepareOrders("确定审核移位单？"))
            return;

         // Follows the same flow as OnReturnEdit, but the check procedure reports the orders it
         // rejected.
         RowSet error_rows = DB.Rows("stock_position_adjust_check");
         RefreshSelectedOrders();
         if (error_rows.Count > 0)
         {
            errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
               Title = "审核移位单失败列表",
               Key = "rec_id",
               Head = new TupleList { 
                   {"adjust_no", "移位单编号"},
                   {"title", "摘要"},
                   {"error", "错误原因"}
                },
               Rows = error_rows
            });
         }
         else
         {
             Alert("审核成功", false, "旺店通WMS");
         }
      }

      [Command("#mnu_revert")]
      [Click("#btn_revert")]
      private void OnRevert()
      {
         if (!PrepareOrders("确定驳回移位单？"))
            return;

         // Follows the same flow as OnReturnEdit, but the revert procedure reports the orders it
         // rejected.
         RowSet error_rows = DB.Rows("stock_position_adjust_revert");
         RefreshSelectedOrders();
         if (error_rows.Count > 0)
         {
            errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
               Title = "驳回移位单失败列表",
               Key = "rec_id",
               Head = new TupleList { 
                   {"adjust_no", "移位单编号"},
                   {"title", "摘要"},
                   {"error", "错误原因"}
                },
               Rows = error_rows
            });
         }
         else
         {
             Alert("驳回成功", false, "旺店通WMS");
         }
      }

      [Click("#btn_add_note")]
      private void OnAddNote()
      {
          Element order_list = Q("#order_list > tr:checked");
          if (order_list == null)
          {
              Alert("请选择移位单", false, "旺店通WMS");
              return;
          }
          long orderId = order_list.RecId();
          Dictionary<string, object> param = new Dictionary<string, object>
         {
            {"type", 11}, { "orderId", orderId }
         };

         // On IDOK, noteCount is read back from the same param dictionary, so the note dialog must
         // store it there. It is copied onto the row's data so the counter is right when the row
         // is checked again.
         if (this.DoModal<NoteEditWindow, Dictionary<string, object>>(null, param) == IDOK)
         {
            // The row is found by its rec_id attribute, not by the checked state.
            Q(String.Format("#order_list > tr[rec_id={0}]", orderId)).SetData("note_count", param["noteCount"]);
            Q("#note_count").SetValue(param["noteCount"], true);
            Q("#note_list").Xcall("refresh");
         }
      }

      [Click("#btn_chg_note")]
      [DblClickTR("#note_list > tr")]
      private void OnModifyNote()
      {
         Element selectedOrder = Q("#note_list > tr:checked");
         if (selectedOrder == null)
         {
             Alert("请选择便签", false, "旺店通WMS");
             return;
         }
         Dictionary<String, object> param = new Dictionary<string, object>
         {
            {"recId", selectedOrder.RecId()}, {"message", selectedOrder.Field("message").GetText()}
         };
         // Only the note list is refreshed; the row's note_count and the counter are not touched.
         if (this.DoModal<NoteEditWindow, Dictionary<string, object>>(null, param) == IDOK)
         {
            Q("#note_list").Xcall("refresh");
         }
      }

      [Command("#mnu_new_servicecase")]
      private void OnCommandNewServiceCase()
      {
         Element order_list = Q("#order_list > tr:checked");
         if (order_list == null)
         {
             Alert("请选择移位单", false, "旺店通WMS");
             return;
         }
         Dictionary<string, object> param = new Dictionary<string, object>();
         param["orderType"] = 7;
         param["orderId"] = order_list.RecId();
         param["orderNo"] = order_list.GetData("adjust_no", String.Empty);
         param["logisticsId"] = order_list.GetData("logistics_id", 0);
         param["postFee"] = String.Empty;
         param["otherFee"] = String.Empty;
         param["logisticsNo"] = String.Empty;
         param["remark"] = order_list.GetData("remark", String.Empty);
         param["objectId"] = order_list.GetData("logistics_id", 0);
         param["objectName"] = Session.Transform("logistics_name", order_list.GetData("logistics_id", 0));
         param["objectType"] = 6;
      }

      [Click("#btn_auto_up")]
      private void OnClickAutoUp()
      {
         Element order_list = Q("#order_list > tr:checked");
         if (order_list == null)
         {
             Alert("请选择移位单", false, "旺店通WMS");
             return;
         }
         try
         {
            // A row with a nonzero code aborts with its message, while a null result counts as
            // success. A DbException is shown and also stops the action.
            Row result = DB.Row("stock_position_adjust_auto_up", order_list.RecId());
            if (result != null && result["code"].ToInteger() != 0)
            {
               Alert(result["message"].ToString(), false, "旺店通WMS");
               return;
            }
         }
         catch (DbException e)
         {
            ShowException(e);
            return;
         }
         // The order is re-read and bound onto the checked row before the whole list is refreshed.
         Row data = DB.Row("stock_position_adjust_get", order_list.RecId());
         order_list.Bind(data, "rec_id", "stock_position_adjust_query");
         Alert("一键上架成功", false, "旺店通WMS");
         Q("#order_list").Xcall("refresh");
      }

      [Click("#btn_print")]
      private void OnClickPrint()
      {
          List<long> order_ids = Q("#order_list").SelectedRowsId(false);
          if (order_ids.Count == 0)
          {
              Alert("请选择要打印的移位单", false, "旺店通WMS");
              return;
          }
          // The sort type is read before the settings dialog and passed to both the preview and
          // the print data queries.
          Object print_sort_type = Q("#print_position_adjust_sort_type").GetValue();
          Dictionary<String, Object> ps_param = CommonPrintSettingWindow.Get(this, 5);
         // A null result from the settings dialog ends printing.
         if (ps_param == null)
            return;
         switch (ps_param["action"].ToString())
         {
            case "preview":
               {
                  PrintPreviewParams param = new PrintPreviewParams
                  {
                     Template = ps_param["template"].ToInteger(),
                     Orders = order_ids,
                     More = true, //允许查看下一个
                     Other = print_sort_type,
                     GetPrintData = (doc, orders, sort) => GetStockPositionAdjustData(orders, doc, sort),
                  };
                  // Closing the preview without IDOK stops; IDOK falls through to the print case
                  // and prints the same orders.
                  if (this.DoModal<PrintPreviewWindow, PrintPreviewParams>(null, param) != IDOK)
                     return;
               }
               goto case "print";
            case "print":
               {
                  PrintTemplate doc = PrintTemplate.Load(ps_param["template"].ToInteger(), ps_param["printer"].ToString());
                  List<PrintData> all_data = GetStockPositionAdjustData(order_ids, doc, print_sort_type);
                  if (all_data == null)
                     return;
                  // Each order is printed as its own document, with its goods_orders table.
                  foreach (var data in all_data)
                     PrintTemplate.SimplePrint(doc, "移位单", data.Order, data.Tables);
               }
               break;
         }
      }


      List<PrintData> GetStockPositionAdjustData(List<long> ids, PrintTemplate doc, Object sortType)
      {
         // ImportArray stages the ids and returns the string used by the header query; the detail
         // query below gets only the sort type and no ids.
         String queryIds = DB.ImportArray(ids);
         RowSet adjusts = DB.Rows("stock_position_adjust_order_print_info", queryIds);
         // Detail lines are loaded when there is no template or the template has a goods_orders
         // table.
         Boolean useGoods = doc == null || doc.ContainTable("goods_orders");
         Dictionary<int, IList<IDictionary<string, object>>> goodsMap = null;
         if (useGoods)
         {
            try
            {
               RowSet rows = DB.Rows("stock_position_adjust_order_detail_print_info", sortType);
               goodsMap = RowsToGoodsMap(rows);
            }
            catch (DbException e)
            {
               ShowException(e);
               // Returns null after showing the error; the print case checks for null and prints
               // nothing.
               return null;
            }
         }

         List<PrintData> datas = new List<PrintData>();
         // Every order gets a PrintData with a goods_orders table. When it has no detail lines, or
         // lines are not loaded, the table is empty and line_num is 0. An order with 3 detail rows
         // gets line_num 3.
         foreach (Row adjust in adjusts)
         {
            var adjustEx = adjust.ToDictionary();
            IList<IDictionary<string, object>> tableItems;
            if (useGoods)
            {
               if (goodsMap.ContainsKey(adjust["rec_id"].ToInteger()))
               {
                  tableItems = goodsMap[adjust["rec_id"].ToInteger()];
                  adjustEx["line_num"] = tableItems.Count;
                  datas.Add(new PrintData
                  {
                     Order = adjustEx,
                     Tables = new Dictionary<string, IList<IDictionary<string, object>>>
                     {
                        {"goods_orders", tableItems}
                     }
                  });
               }
               else
               {
                  adjustEx["line_num"] = 0;
                  tableItems = new List<IDictionary<string, object>>();
                  datas.Add(new PrintData
                  {
                     Order = adjustEx,
                     Tables = new Dictionary<string, IList<IDictionary<string, object>>>
                     {
                        {"goods_orders", tableItems}
                     }
                  });
               }
            }
            else
            {
               adjustEx["line_num"] = 0;
               tableItems = new List<IDictionary<string, object>>();
               datas.Add(new PrintData
               {
                  Order = adjustEx,
                  Tables = new Dictionary<string, IList<IDictionary<string, object>>>
                  {
                     {"goods_orders", tableItems}
                  }
               });
            }
         }

         return datas;
      }


         /// <summary>
         /// Groups detail rows by adjust_id in the order the rows arrive, copying only the listed
         /// fields into a fresh dictionary per row.
         /// </summary>
         private Dictionary<int, IList<IDictionary<string, object>>> RowsToGoodsMap(RowSet rows)
       {
           Dictionary<int, IList<IDictionary<string, object>>> goodsMap = new Dictionary<int, IList<IDictionary<string, object>>>();
            IList<IDictionary<string, object>> goodsList;
            foreach (Row row in rows)
            {
                int orderId = row["adjust_id"].ToInteger();
                if (!goodsMap.ContainsKey(orderId))
                {
                    goodsList = new List<IDictionary<string, object>>();
                    goodsMap[orderId] = goodsList;
                }
                else
                {
                    goodsList = goodsMap[orderId];
                }
                IDictionary<string, object> goods = new Dictionary<string, object> 
                { 
                    {"defect", row["defect"]},
                    {"spec_no", row["spec_no"]},
                    {"goods_no", row["goods_no"]},
                    {"goods_name", row["goods_name"]}, 
                    {"spec_code", row["spec_code"]},
                    {"spec_name", row["spec_name"]},
                     {"brand_id", row["brand_id"]},
                    {"barcode", row["barcode"]},
                    {"num", row["num"]},
                    {"base_unit", row["base_unit"]},
                    {"box_num", row["box_num"]},
                    {"unit_ratio", row["unit_ratio"]},
                    {"no_down_num", row["no_down_num"]},
                     {"moving_num", row["moving_num"]},
                     {"up_num", row["up_num"]},
                    {"from_position_no", row["from_position_no"]},
                    {"to_position_no", row["to_position_no"]},
                    {"batch_no", row["batch_no"]},
                    {"expire_date", row["expire_date"]},
                    {"remark", row["remark"]}
                };
                // seq is the 1-based position within its own order: rows for orders 5, 5 and 8 get
                // seq 1, 2 and 1.
                goods["seq"] = goodsList.Count + 1;
                goodsList.Add(goods);
            }
            return goodsMap;
        }

   }
}
