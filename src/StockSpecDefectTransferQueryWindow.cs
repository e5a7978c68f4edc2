/*
 * Manages the list of defect-transfer orders. Checking a row binds three bottom tabs: details,
 * in/out orders and log. Submit, edit, cancel and revert first stage the selected ids with
 * PrepareOrders and then call a procedure with no arguments. Check and confirm pass an ImportArray
 * token instead. Per-order failures open an ErrorListWindow, which is kept in errorWin so unload
 * can close it. Printing builds one PrintData per order, with a goods table whose lines are
 * grouped by transfer_id.
 */
using System;
using Htmlayout;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
	[Window(View = "stock/stock_spec_defect_transfer/stock_spec_defect_transfer_query.html", Title = "正残转换单管理",
		Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME,
		Width = 1024, Height = 768)]
	class StockSpecDefectTransferQueryWindow : BaseWindow<Dictionary<string, object>>
	{
		/// <summary>
		/// Holds the most recently opened error list so OnUnload can end it. Each new failure
		/// replaces the reference.
		/// </summary>
		private ErrorListWindow errorWin;

		protected override void OnLoad()
		{
			Q("#defect_transfer_detail_list").Xcall("attach", "stock_defect_transfer_detail_get_by_transfer_id");
			Q("#defect_transfer_inout_list").Xcall("attach", "stock_defect_transfer_inout_order_get");
			Q("#defect_transfer_log_list").Xcall("attach", "stock_defect_transfer_log_get_by_transfer_id");
			OnClickResearch();
		}

		protected override void OnUnload()
		{
			// Closing the error window may raise DbException, which is swallowed so unload always
			// goes on to clear the field.
			try
			{
				if (errorWin != null)
					errorWin.EndDialog(1);
			}
			catch (DbException) { }
			errorWin = null;
		}

		[Click("#btn_search")]
		private void OnClickResearch()
		{
			string qp = ToQueryParam(".flat_bar", "[qp]");
			Q("#stock_defect_transfer_list").DbPageBind("stock_defect_transfer_query", qp);
		}
		[Click("#btn_export")]

		void OnClickBtnExport()
		{
		  if (DoModal("ExportDefectTransferDetailWindow") == 1) return;
		}

		[Expanded("#bottom_tabs")]
		private void OnBottomTabsSwitch()
		{
			OnClickStockDefectTransferList();
		}
		private void OnBindTab(string name, Element el, long transferId, long stockInOutType)
		{
			switch (name)
			{
				case "defect_transfer_detail":
					// Each tab queries inside its own element el, and every branch uses
					// transferId. Only the in/out tab also takes the stockInOutType value.
					el.Q("#defect_transfer_detail_list").DbBind("stock_defect_transfer_detail_get_by_transfer_id", transferId);
					break;
				case "defect_transfer_inout":
					el.Q("#defect_transfer_inout_list").DbBind("stock_defect_transfer_inout_order_get", transferId, stockInOutType);
					break;
				case "defect_transfer_log":
					el.Q("#defect_transfer_log_list").DbBind("stock_defect_transfer_log_get_by_transfer_id", transferId);
					break;
			}
		}

		[ClickTR("#stock_defect_transfer_list")]
		private void OnClickStockDefectTransferList()
		{
			Element singleSelect = Q("#stock_defect_transfer_list>tr:checked");
			if (singleSelect == null)
				return;
			long transferId = singleSelect.RecId();
			// This fixed value is passed on to the in/out order procedure through BindTab.
			int stockInOutType = 12;
			BindTab("#bottom_tabs", OnBindTab, transferId, stockInOutType);
		}

		[DblClickTR("#stock_defect_transfer_list")]
		private void OnDoubleClickList()
		{
			Element singleSelect = Q("#stock_defect_transfer_list>tr:checked");
			long transferId = singleSelect.RecId();
			var param = new Dictionary<string, long> { { "transferId", transferId } };
			DoModal<StockSpecDefectTransferNewWindow, Dictionary<string, long>>(null, param);
			// After the edit dialog closes, whatever it returned, the order's row is re-read and
			// rebound in place.
			RefreshStockDefectTransferOrder(transferId);
		}
		private void RefreshStockDefectTransferOrder(long transferId)
		{
			Row row = DB.Row("stock_defect_transfer_get", transferId);
			// Finds the list row by its rec_id attribute, which holds the transfer id.
			Element order = Q(string.Format("#stock_defect_transfer_list > tr[rec_id={0}]", transferId));
			order.Bind(row, "transfer_id", "stock_defect_transfer_query");
		}

		[UpdatePopupUI("#stock_defect_transfer_list_menu")]
		private void OnInitPopupMenu(Element e)
		{
			Element singleSelect = Q("#stock_defect_transfer_list>tr:checked");
			if (singleSelect != null)
			{
				// Each menu pair is enabled only at one status value. Cancel and submit need 10,
				// edit and check need 20, and revert and confirm need 30. Any other status
				// disables all of them.
				int state = Q("#stock_defect_transfer_list >tr:checked").GetData("status").ToInteger();
				e.S("#mnu_cancel,#mnu_submit").ChangeState(state != 10, ElementState.STATE_DISABLED);
				e.S("#mnu_edit,#mnu_check").ChangeState(state != 20, ElementState.STATE_DISABLED);
				e.Q("#mnu_revert").ChangeState(state != 30, ElementState.STATE_DISABLED, true);
				e.Q("#mnu_confirm").ChangeState(state != 30, ElementState.STATE_DISABLED, true);
			}
		}
		[Command("#mnu_submit")]
		[Click("#btn_submit")]
		private void OnStockoutSubmit()
		{
			if (!PrepareOrders("确定递交正残转换单？"))
				return;
			// The submit procedure gets no arguments, so the ids reach the database only through
			// the sys_import_tmp call in PrepareOrders. Rows are refreshed before the error list
			// so the list shows the new state.
			RowSet rs = DB.Rows("stock_defect_transfer_submit");
			RefreshSelectedOrders();
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "递交正残转换单失败列表",
					Key = "transfer_id",
					Head = new TupleList{ {"transfer_no", "移位单编号"}, { "error", "错误原因"} },
					Rows = rs
				});
				return;
			}
			Alert("递交成功");
		}

		private bool PrepareOrders(string msg)
		{
			// Returns false when nothing is selected or the confirm is declined. In both cases
			// nothing is staged. An empty msg skips the confirm.
			List<long> ids = Q("#stock_defect_transfer_list").SelectedRowsId();
			int count = ids.Count;
			if (count == 0)
			{
				Alert("请选择正残转换单");
				return false;
			}
			if (count > 0 && !string.IsNullOrEmpty(msg) && !Confirm(msg))
				return false;
			DB.Exec("sys_import_tmp", JSON.Stringify(ids));
			return true;
		}

		[Click("#btn_check")]
		[Command("#mnu_check")]
		private void OnClickCheck()
		{
			List<long> ids = Q("#stock_defect_transfer_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择要审核的正残转换单");
				return;
			}
			if (!Confirm("确定审核吗?"))
				return;
			// Check and confirm pass the ids as an ImportArray token rather than through
			// sys_import_tmp.
			string token = DB.ImportArray(ids);
			RowSet rs = DB.Rows("stock_defect_transfer_check", token);
			RefreshSelectedOrders();
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "正残转换单审核错误列表",
					Key = "rec_id",
					Head = new TupleList{ {"transfer_no", "正残转换单"}, { "error", "错误原因"} },
					Rows = rs
				});
			}
		}

		[Click("#btn_confirm")]
		[Command("#mnu_confirm")]
		private void OnClickConsign()
		{
			List<long> ids = Q("#stock_defect_transfer_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择要确认的正残转换单");
				return;
			}
			if (!Confirm("确认转换?"))
				return;
			string token = DB.ImportArray(ids);
			RowSet rs = DB.Rows("stock_defect_transfer_out_in_insert", token);
			RefreshSelectedOrders();
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "正残转换单确认转换错误列表",
					Key = "rec_id",
					Head = new TupleList{ {"transfer_no", "正残转换单"}, { "error", "错误原因"} },
					Rows = rs
				});
			}
		}

		[Click("#btn_print")]
		private void OnClickPrint()
		{
			List<long> ids = Q("#stock_defect_transfer_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择要打印的正残转换单");
				return;
			}
			// The sort choice is read once and passed both to preview and to direct print.
			object sortType = Q("#print_defect_transfer_sort_type").GetValue();
			Dictionary<string, object> print = CommonPrintSettingWindow.Get(this, 12, true);
			if (print == null)
				return;
			string action = print["action"].ToString();
			if (action == "preview")
			{
				// Preview pulls data through this callback with the ids and sort it was given.
				// Printing goes on only when preview returns 1, and any action other than preview
				// or print ends here.
				Func<PrintTemplate, List<long>, object, List<PrintData>> prepare = (template, orderIds, sort) => GetDefectTransferData(orderIds, template, sort);
				if (DoModal<PrintPreviewWindow, PrintPreviewParams>(null, new PrintPreviewParams
				{
					Template = print["template"].ToInteger(),
					Orders = ids,
					More = true,
					Other = sortType,
					GetPrintData = prepare
				}) != 1)
					return;
			}
			else if (action != "print")
				return;
			PrintTemplate doc = PrintTemplate.Load(print["template"].ToInteger(), print["printer"].ToString());
			List<PrintData> orders = GetDefectTransferData(ids, doc, sortType);
			if (orders == null)
				return;
			// Prints each order as its own document with its own goods table.
			foreach (PrintData data in orders)
				PrintTemplate.SimplePrint(doc, "正残转换单", data.Order, data.Tables);
		}

		private List<PrintData> GetDefectTransferData(List<long> ids, PrintTemplate doc, object sortType)
		{
			string token = DB.ImportArray(ids);
			int sort = sortType.ToInteger();
			RowSet orders = DB.Rows("stock_defect_transfer_print_info", token);
			// Goods lines are fetched only when no template is given or the template contains a
			// goods_orders table. Otherwise every order gets line_num 0 and a null table.
			bool needGoods = doc == null || doc.ContainTable("goods_orders");

			Dictionary<long, IList<IDictionary<string, object>>> goods = null;
			if (needGoods)
			{
				try
				{
					// The detail query gets only the sort value. A database error is shown and
					// null is returned, and the print path stops on that null.
					RowSet rows = DB.Rows("stock_defect_transfer_detail_print_info", sort);
					goods = RowsToGoodsMap(rows);
				}
				catch (DbException e)
				{
					ShowException(e);
					return null;
				}
			}

			List<PrintData> result = new List<PrintData>();
			foreach (Row row in orders)
			{
				Dictionary<string, object> order = row.ToDictionary();
				if (needGoods)
				{
					// An order with no matching goods lines still prints, with line_num 0 and a
					// null goods table.
					if (goods.ContainsKey(order["transfer_id"].ToLong()))
					{
						IList<IDictionary<string, object>> goodsOrders = goods[order["transfer_id"].ToLong()];
						order["line_num"] = goodsOrders.Count;
						result.Add(new PrintData { Order = order, Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "goods_orders", goodsOrders } } });
					}
					else
					{
						order["line_num"] = 0;
						result.Add(new PrintData { Order = order, Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "goods_orders", null } } });
					}
				}
				else
				{
					order["line_num"] = 0;
					result.Add(new PrintData { Order = order, Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "goods_orders", null } } });
				}
			}
			return result;
		}

		private Dictionary<long, IList<IDictionary<string, object>>> RowsToGoodsMap(RowSet rows)
		{
			Dictionary<long, IList<IDictionary<string, object>>> goods = new Dictionary<long, IList<IDictionary<string, object>>>();
			IList<IDictionary<string, object>> list;
			foreach (Row row in rows)
			{
				// Groups detail rows by transfer_id, keeping the query's row order within each
				// group.
				long transferId = row["transfer_id"].ToLong();
				if (!goods.ContainsKey(transferId))
				{
					list = new List<IDictionary<string, object>>();
					goods[transferId] = list;
				}
				else
				{
					list = goods[transferId];
				}
				// Fills brand_name from the brand cache; a brand id not in the cache gives an
				// empty name.
				row["brand_name"] = Cache.GetItem("goods_brand_list2.brand_name", row["brand_id"].ToInteger(), string.Empty);
				IDictionary<string, object> goodsInfo = new Dictionary<string, object>
				{
					{ "spec_no",row["spec_no"]},
					{ "goods_no",row["goods_no"]},
					{ "spec_name",row["spec_name"]},
					{ "goods_name",row["goods_name"]},
					{ "spec_code",row["spec_code"] },
					{ "brand_id",row["brand_id"]},
					{ "brand_name",row["brand_name"]},
					{ "barcode",row["barcode"]},
					{ "position_out_id",row["position_out_id"]},
					{ "position_in_id",row["position_in_id"]},
					{ "num",row["num"]},
					{ "base_unit",row["base_unit"]},
					{ "box_num",row["box_num"]},
					{ "unit_ratio",row["unit_ratio"]},
					{ "expire_date",row["expire_date"]},
					{ "batch_id",row["batch_id"]},
					{ "remark",row["remark"]},
					{ "prop1",row["prop1"]},
					{ "prop2",row["prop2"]},
					{ "prop3",row["prop3"]},
				};
				// seq numbers lines from 1 within each transfer. For example, three rows of
				// transfer 5 and one of transfer 7 give seq 1, 2, 3 and 1.
				goodsInfo.Add(new KeyValuePair<string, object>("seq", list.Count + 1));
				list.Add(goodsInfo);
			}
			return goods;
		}

		[Command("#mnu_edit")]
		[Click("#btn_return_edit")]
		private void OnReturnEdit()
		{
			if (!PrepareOrders("确定返回编辑正残转换单？"))
				return;
			RowSet rs = DB.Rows("stock_defect_transfer_edit");
			RefreshSelectedOrders();
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "返回编辑正残转换单失败列表",
					Key = "transfer_id",
					Head = new TupleList{ {"transfer_no", "正残转换单编号"}, {"error", "错误原因"} },
					Rows = rs
				});
				return;
			}
			Alert("返回编辑成功");
		}

		[Command("#mnu_cancel")]
		[Click("#btn_do_cancel")]
		private void OnCncel()
		{
			if (!PrepareOrders("确定取消正残转换单？"))
				return;
			RowSet rs = DB.Rows("stock_defect_transfer_cancel");
			RefreshSelectedOrders();
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "取消正残转换单失败列表",
					Key = "transfer_id",
					Head = new TupleList{ {"transfer_no", "正残转换单编号"}, {"error", "错误原因"} },
					Rows = rs
				});
				return;
			}
			Alert("取消成功");
		}

		[Command("#mnu_revert")]
		[Click("#btn_revert")]
		private void OnRevert()
		{
			if (!PrepareOrders("确定驳回审核正残转换单？"))
				return;
			// Unlike the other actions, the selected rows are refreshed here only when no order
			// fails.
			RowSet rs = DB.Rows("stock_defect_transfer_uncheck");
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "驳回审核正残转换单失败列表",
					Key = "transfer_id",
					Head = new TupleList{ {"transfer_no", "正残转换单编号"}, { "error", "错误原因"} },
					Rows = rs
				});
				return;
			}
			RefreshSelectedOrders();
			Alert("返回待审核状态成功");
		}

		private void RefreshSelectedOrders()
		{
			// Rebinds the selected rows of the list by transfer_id from the cur-select and query
			// procedures, so status and menus reflect the action just run.
			RebindSelected("#stock_defect_transfer_list", "stock_defect_transfer_cur_select", "transfer_id", "stock_defect_transfer_query", true);
		}
	}
}
