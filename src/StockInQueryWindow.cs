/*
 * Lists stock-in orders in a paged grid filtered by the query bar, and runs batch actions on the
 * checked rows: check, submit, return to edit, cancel, change flag, change sync status and print.
 * Each batch action sends the selected ids to a stored query, shows any returned rows in an
 * ErrorListWindow, then refreshes either the whole list or only the selected rows. Clicking a row
 * binds the bottom tabs (details, log, notes) for that order, and switching tabs binds the newly
 * shown tab the same way. GetStockinData is static so other windows can build print data with it,
 * and RowsToGoodsMap groups the detail rows for it.
 */
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
	[Window(View = "stock_in/stockin_query.html", Title = "入库单管理", Style = Style.WS_CHILD, Width = 700, Height = 350)]
	class StockInQueryWindow : BaseWindow<Dictionary<string, object>>
	{
		/// <summary>
		/// Holds the most recent error list window; each batch action that gets error rows replaces
		/// it, and OnUnload closes whichever one is current.
		/// </summary>
		private ErrorListWindow errorWin;

		protected override void OnLoad()
		{
			// Filters from the caller are written into the query bar before OnClickSearch runs at
			// the end of this method, so the first query already uses them.
			if (args != null && args.ContainsKey("name"))
			{
				if (args.ContainsKey("owner_id")) {
					Q("[qp='owner_id']").SetValue(args["owner_id"].ToString(), true);
				}
				if (args.ContainsKey("warehouse_id")) {
					Q("[qp='warehouse_id']").SetValue(args["warehouse_id"].ToString(), true);
				}

				// Each known name presets the source order type and the status; an unknown name
				// leaves only the owner and warehouse filters set.
				switch (args["name"].ToString())
				{
					case "refund_stockin_check_count":
						Q("[qp=src_order_type]").SetValue(4, true);
						Q("[qp=status]").SetValue(30, true);
						break;
					case "purchase_stockin_check_count":
						Q("[qp=src_order_type]").SetValue(2, true);
						Q("[qp=status]").SetValue(30, true);
						break;
					case "other_stockin_check_count":
						Q("[qp=src_order_type]").SetValue(7, true);
						Q("[qp=status]").SetValue(30, true);
						break;
					case "transfer_stockin_check_count":
						Q("[qp=src_order_type]").SetValue(6, true);
						Q("[qp=status]").SetValue(30, true);
						break;
					case "pd_stockin_check_count":
						Q("[qp=src_order_type]").SetValue(5, true);
						Q("[qp=status]").SetValue(30, true);
						break;
				}
			}
			Q("#stockin_order_detail_list").Xcall("attach", "stockin_order_detail_get_by_stockinid");
			Q("#stockin_order_log_list").Xcall("attach", "stock_inout_log_get_by_stock");
			Q("#note_list").Xcall("attach", "common_order_note_get");			
			// The three grids are attached to their queries before the first search, so later
			// DbBind and refresh calls on them have a query to use.
			OnClickSearch();
		}

		protected override void OnUnload()
		{
			try
			{
				// EndDialog(1) on the error window can throw DbException here; it is ignored so
				// the field is still cleared.
				if (errorWin != null) errorWin.EndDialog(1);
			}
			catch (RaldeRix.Model.DbException) { }
			errorWin = null;
		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			string qParam = this.ToQueryParam(".flat_bar", "[qp]");
			// Clearing the note badge and reattaching the note list drops the previous row's
			// notes, since the new page may not contain that row.
			Q("#stockin_order_list").DbPageBind("stockin_order_query", qParam);
			Q("#note_count").SetValue(string.Empty, true);
			Q("#note_list").Xcall("attach", "common_order_note_get");
		}

		[Click("#btn_check"), Command("#mnu_stockin_check")]
		void OnClickCheck()
		{
			var ids = Q("#stockin_order_list").SelectedRowsId(false);
			if (ids.Count == 0)
			{
				Alert("请选择需要审核的入库单");
				return;
			}
			// The check query returns one row per order that failed; an empty result means all
			// selected orders passed.
			if (!Confirm("确定审核入库单吗?")) return;
			var order_ids = DB.ImportArray(ids);
			RowSet rs = DB.Rows("stockin_order_check", order_ids);
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "入库单审核错误列表",
					Key = "rec_id",
					Head = new TupleList() { { "stockin_no", "入库单" }, { "error", "错误原因" } },
					Rows = rs
				});
			}
			// The whole list is refreshed here, unlike submit, flag and sync changes, which
			// refresh only the selected rows.
			Q("#stockin_order_list").Xcall("refresh");
            
		}
		private void RefreshSelectedStockinOrder()
		{
			// Rebinds only the checked rows, using stockin_id as the key, so the grid keeps its
			// page and selection after a batch change.
			RebindSelected("#stockin_order_list", "stockin_order_cur_select", "stockin_id", "stockin_order_query");
		}

		[Expanded("#bottom_tabs")]
		void OnBottomTabsSwitch()
		{
			// Rebinds the tab that has just opened for the current row, because BindTab binds tabs
			// only when a row is clicked.
			OnClickStockOrderList();
		}

		[ClickTR("#stockin_order_list")]
		void OnClickStockOrderList()
		{
			var tr = Q("#stockin_order_list>tr:checked");
			// With no checked row, only the note badge is reset; the tabs keep whatever they
			// showed before.
			if (tr == null)
			{
				Q("#note_count").SetValue(string.Empty, true);
				return;
			}
			var stockinId = tr.RecId();
			int flagId = tr.GetData("flag_id", 0);
			Q("#stockin_flag").SetValue(flagId, true);
			int noteCount = tr.GetData("note_count", 0);
			int SrcOrderId = tr.GetData("src_order_id",0);

			// A count of zero shows an empty badge instead of "0".
			Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);
			BindTab("#bottom_tabs", OnBindTab, stockinId, SrcOrderId);
		}
		void OnBindTab(string name, Htmlayout.Element el, long stockinId, long SrcOrderId)
		{
			switch (name)
			{
				case "stockin_order_detail":
					// The detail grid is looked up inside the tab element el, while the log and
					// note grids are looked up from the whole window.
					el.Q("#stockin_order_detail_list").DbBind("stockin_order_detail_get_by_stockinid", stockinId);
					break;
				case "stockin_order_log":
					Q("#stockin_order_log_list").DbBind("stock_inout_log_get_by_stock", SrcOrderId,stockinId, 1);
					break;
				case "note_list":
					// The note type 7 is the same value OnAddNote passes to NoteEditWindow.
					Q("#note_list").DbBind("common_order_note_get", 7, 0, stockinId);
					break;
			}
		}

		[DblClickTR("#stockin_order_list")]
		void OnDoubleClickList()
		{
			var tr = Q("#stockin_order_list>tr:checked");
			long orderId = tr.RecId();
			var args = new Dictionary<string, object>() { { "stockinId", orderId } };
			// The edit dialog gets only the order id; a result of 1 means the order changed, so
			// only that one row is re-read.
			var isOk = DoModal<StockInNewWindow, Dictionary<string, object>>(null, args);
			if (isOk == 1)
			{
				RefreshStockinOrder(orderId);
			}
		}
		/// <summary>刷新入库单列表中单个入库单</summary>
		private void RefreshStockinOrder(long stockinId)
		{
			// Fetches the order again by id and binds it onto the grid row whose rec_id matches,
			// using the same column layout as stockin_order_query.
			var row = DB.Row("stockin_order_get_by_stockin_id", stockinId);
			var tr = Q(string.Format("#stockin_order_list > tr[rec_id={0}]", stockinId));
			tr.Bind(row, "stockin_id", "stockin_order_query");
		}

		[Click("#btn_flag")]
		void OnClickFlag()
		{
			// After the flag editor closes, both the flag selector and the flag menu are refreshed
			// to show any added or changed flags.
			DoModal<FlagWindow, int>(null, 11);
			Q("#stockin_flag").Xcall("refresh");
			Q("#mnu_chg_flag").Xcall("refresh", -2);
		}

		[Click("#btn_add_note")]
		void OnAddNote()
		{
			var gridList = Q("#stockin_order_list > tr:checked");
			if (gridList == null)
			{
				Alert("请选择入库单");
				return;
			}
			long stockinId = gridList.RecId();
			var args = new Dictionary<string, object>() { { "type", 7 }, { "orderId", stockinId } };
			// NoteEditWindow is expected to put the new count into args under "noteCount" when it
			// returns 1; the row data, the badge and the note list are updated from it.
			var isOk = DoModal<NoteEditWindow, Dictionary<string, object>>(null, args);
			if (isOk == 1)
			{
				Q(string.Format("#stockin_order_list > tr[rec_id={0}]", stockinId)).SetData("note_count", args["noteCount"]);
				Q("#note_count").SetValue(args["noteCount"], true);
				Q("#note_list").Xcall("refresh");
			}
		}

		[Click("#btn_chg_note"), DblClickTR("#note_list > tr")]
		void OnModifyNote()
		{
			var tr = Q("#note_list > tr:checked");
			if (tr == null)
			{
				Alert("请选择便签");
				return;
			}
			// Passing recId and the current message opens the same dialog in edit mode for an
			// existing note.
			var args = new Dictionary<string, object>() { { "recId", tr.RecId() }, { "message", tr.Field("message").GetText() } };
			var isOk = DoModal<NoteEditWindow, Dictionary<string, object>>(null, args);
			if (isOk == 1)
			{
				Q("#note_list").Xcall("refresh");
			}
		}

		[Click("#btn_deliver"), Command("#mnu_stockin_submit")]
		void OnStockinSubmit()
		{
			var ids = Q("#stockin_order_list").SelectedRowsId(false);
			if (ids.Count == 0)
			{
				Alert("请选择要处理的入库单");
				return;
			}
			// Submit asks for no confirmation, unlike check, edit and cancel.
			var stockin_ids = DB.ImportArray(ids);
			RowSet rs = DB.Rows("stockin_order_submit", stockin_ids);
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "递交错误列表",
					Key = "rec_id",
					Head = new TupleList() { { "stockin_no", "入库单" }, { "error", "错误原因" } },
					Rows = rs
				});
			}
			RefreshSelectedStockinOrder();
		}

		[Click("#btn_edit"), Command("#mnu_stockin_edit")]
		void OnClickStockinEdit()
		{
			var ids = Q("#stockin_order_list").SelectedRowsId(false);
			if (ids.Count == 0)
			{
				Alert("请选择要处理的入库单");
				return;
			}
			if (!Confirm("确定要返回编辑入库单吗?")) return;
			var stockin_ids = DB.ImportArray(ids);
			RowSet rs = DB.Rows("stockin_order_edit", stockin_ids);
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "入库单返回编辑错误列表",
					Key = "rec_id",
					Head = new TupleList() { { "stockin_no", "入库单" }, { "error", "错误原因" } },
					Rows = rs
				});
			}
			Q("#stockin_order_list").Xcall("refresh");
		}

		[SelectChanged("#stockin_flag"), Command("#mnu_chg_flag > li")]
		void OnChgFlag(Htmlayout.Element e)
		{
			// A selector option marked with the unuse attribute cannot be applied: the selector
			// goes back to 0 and no orders change. Menu items (li) skip this test.
			if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
			{
				e.SetValue(0, true);
				return;
			}
			List<long> ids = Q("#stockin_order_list").SelectedRowsId(false);
			int count = ids.Count;
			if (count == 0)
			{
				Alert("请选择要修改的入库单");
				return;
			}
			if (!Confirm("确定要修改标记吗?")) return;
			// A menu item gives its flag through its value attribute (0 if missing), the selector
			// through its current value.
			var flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
			// stockin_order_chg_flag receives only the flag, so it relies on the ids staged by
			// this sys_import_tmp call; the two calls must stay in this order.
			DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(ids));
			DB.Exec("stockin_order_chg_flag", flagId);
			RefreshSelectedStockinOrder();
		}

		[Command("#mnu_chg_sync > li")]
		void OnChgSync(Htmlayout.Element e)
		{
			List<long> ids = Q("#stockin_order_list").SelectedRowsId(false);
			int count = ids.Count;
			if (count == 0)
			{
				Alert("请选择要修改的入库单");
				return;
			}
			if (!Confirm("确定要修改回传状态吗？")) return;
			var SyncStatus = e.TagName == "li" ? e.AttrInt("value", 0) : e.GetValue();
			// As with the flag change, the ids are staged first and stockin_order_chg_sync
			// receives only the new status.
			DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(ids));			
			RowSet rs = DB.Rows("stockin_order_chg_sync", SyncStatus);
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "入库单修改回传状态错误列表",
					Key = "rec_id",
					Head = new TupleList() { { "stockin_no", "入库单" }, { "error", "错误原因" } },
					Rows = rs
				});
			}
			RefreshSelectedStockinOrder();
		}

		[Command("#mnu_stockin_cancel")]
		void OnClickStockinCancel()
		{
			var ids = Q("#stockin_order_list").SelectedRowsId(false);
			if (ids.Count == 0)
			{
				Alert("请选择要处理的入库单");
				return;
			}
			// Cancel is reached only from the menu; it has no toolbar button.
			if (!Confirm("确定要取消入库单吗?")) return;
			var order_ids = DB.ImportArray(ids);
			RowSet rs = DB.Rows("stockin_order_cancel", order_ids);
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "入库单取消错误列表",
					Key = "rec_id",
					Head = new TupleList() { { "stockin_no", "入库单" }, { "error", "错误原因" } },
					Rows = rs
				});
			}

			Q("#stockin_order_list").Xcall("refresh");
		}

		[Click("#btn_print")]
		void OnClickPrint()
		{
			var ids = Q("#stockin_order_list").SelectedRowsId(false);
			if (ids.Count == 0)
			{
				Alert("请选择要打印的入库单");
				return;
			}
			// The sort choice is read once and used both for preview and for printing.
			var sort = Q("#print_stockin_sort_type").GetValue();
			// A null result means the print settings dialog was dismissed, so nothing is printed.
			var args = CommonPrintSettingWindow.Get(this, 2, true);
			if (args == null) return;
			switch (args["action"].ToString())
			{
				case "preview":
					var param = new PrintPreviewParams()
					{						
                        Template = args["template"].ToInteger(),
						Orders = ids,
						More = true,						
						Other = sort,
                        GetPrintData = (doc, orders, sortType) => GetStockinData(orders, doc, sortType, this)
					};
					// Confirming the preview (result 1) jumps to the print case, so the same
					// orders print with the chosen template and printer.
					if (DoModal<PrintPreviewWindow, PrintPreviewParams>(null, param) == 1) goto case "print";
					break;
				case "print":
					var tmpl = RaldeRix.Service.PrintTemplate.Load(args["template"].ToInteger(), args["printer"].ToString());
					var datas = GetStockinData(ids, tmpl, sort, this);                    
					if (datas == null) break;
                    foreach (var data in datas)
                    {
						// Each order prints as its own job, with its header fields and its
						// goods_orders table.
						PrintTemplate.SimplePrint(tmpl, "入库单", data.Order, data.Tables);
					}
					break;
			}
		}


        //获取打印数据 (the purchase receipts print with it too; a server error is shown in owner)
        internal static List<PrintData> GetStockinData(List<long> ids, PrintTemplate doc, object sortType, Window owner)
        {
            // The ids are imported for the header query; the detail query below gets only the sort
            // type, not the ids.
            string qParam = DB.ImportArray(ids);
            RowSet main = DB.Rows("stockin_order_print_info", qParam);
            // With no template, the goods table is assumed present, so details are always loaded
            // in that case.
            bool hasGoodsTab = doc != null ? doc.ContainTable("goods_orders") : true;
            Dictionary<int, IList<IDictionary<string, object>>> subMap = null;
            if (hasGoodsTab)
            {
                try
                {
                    RowSet rows = DB.Rows("stockin_order_detail_print_info", sortType.ToInteger());
                    subMap = RowsToGoodsMap(rows);
                    
                }
                catch (DbException ex)
                {
                    owner.ShowException(ex);
                    // On a database error this returns null, and the callers print nothing.
                    return null;
                }
            }

            List<PrintData> datas = new List<PrintData>();
            foreach (var it in main)
            {
                var order = it.ToDictionary();
                IList<IDictionary<string, object>> goodsTab;
                if (hasGoodsTab)
                {
                    // Orders with no detail rows still get a print entry, with an empty goods
                    // table and line_num 0, so every header row yields one PrintData.
                    if (subMap.ContainsKey(it["stockin_id"].ToInteger()))
                    {
                        goodsTab = subMap[it["stockin_id"].ToInteger()];
                        // line_num is the number of goods lines; for example, an order with three
                        // detail rows gets line_num 3.
                        order["line_num"] = goodsTab.Count;
                        datas.Add(new PrintData()
                        {
                            Order = order,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>>{
									{ "goods_orders", goodsTab }
								}
                        });
                    }
                    else
                    {

                        order["line_num"] = 0;
                        goodsTab = new List<IDictionary<string, object>>();
                        datas.Add(new PrintData()
                        {
                            Order = order,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>>{
									{ "goods_orders", goodsTab }
								}
                        });
                    }
                    
                }
                else
                {
                    // When the template has no goods table, details are not queried, and each
                    // order still carries an empty goods_orders table so templates see the same
                    // shape.
                    order["line_num"] = 0;
                    goodsTab = new List<IDictionary<string, object>>();
                    datas.Add(new PrintData()
                    {
                        Order = order,
                        Tables = new Dictionary<string, IList<IDictionary<string, object>>>{
									{ "goods_orders", goodsTab }
								}
                    });
                }
            }

            return datas;

        }

        private static Dictionary<int, IList<IDictionary<string, object>>> RowsToGoodsMap(RowSet rows)
        {
            // Groups detail rows by stockin_id, keeping the query's row order within each order.
            var subMap = new Dictionary<int, IList<IDictionary<string, object>>>();
            
            foreach (var it in rows)
            {
                IList<IDictionary<string, object>> list;
                var stockinId = it["stockin_id"].ToInteger();
                if (!subMap.ContainsKey(stockinId))
                {
                    list = new List<IDictionary<string, object>>();
                    subMap[stockinId] = list;
                }
                else 
                {
                    list = subMap[stockinId];
                }
                var dict = new Dictionary<string, object>() {
                        {"defect",it["defect"]},
						{"spec_no", it["spec_no"]},
						{"goods_no", it["goods_no"]},
						{"goods_name", it["goods_name"]},
						{"spec_code", it["spec_code"]},
						{"spec_name", it["spec_name"]},
						{"brand_id",it["brand_id"]},
						{"barcode",it["barcode"]},
						{"num", it["num"]},
						{"base_unit", it["base_unit"]},
						{"box_num", it["box_num"]},
						{"unit_ratio", it["unit_ratio"]},
						{"position_no", it["position_no"]},						
						{"batch_no", it["batch_no"]},
						{"expire_date", it["expire_date"]},
						{"remark", it["remark"]}
					};
                // seq numbers lines from 1 within each order: rows with stockin_id 5, 5, 8 give
                // seq 1 and 2 under 5, and seq 1 under 8.
                dict["seq"] = list.Count + 1;
                list.Add(dict);
            }
            return subMap;

        }
        
    }
}
