/*
 * Edits one consumable stock-in order: a header form plus a table of item rows, where each row's
 * quantity and box quantity are linked by that row's unit ratio. When opened with arguments, it
 * loads an existing order by id and locks fields based on the order's status; otherwise it starts
 * a new order, restoring the last chosen type from local config. Rows come in through a selection
 * dialog and can be edited, bulk-filled or marked deleted. On save, deleted and changed rows are
 * staged in one database call before the header is inserted or updated. The order id, status, type
 * and the last-focused cell UID are shared across the handlers.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
	[Window(View = "consume/consume_stock_in.html", Style = (Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN |
		Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX), Title = "耗材品入库开单", Width = 900, Height = 600)]
	public class ConsumeStockInWindow : BaseWindow<Dictionary<string, long>>
	{
		/// <summary>
		/// Passed to ShowWindow so that an existing order opens maximized.
		/// </summary>
		private const int SW_SHOWMAXIMIZED = 3;
		/// <summary>
		/// The order type that also requires a source warehouse before saving.
		/// </summary>
		private const int STOCK_IN_TYPE_TRANSFER = 2;
		/// <summary>
		/// For a loaded order in this status, OnClickDelete does nothing.
		/// </summary>
		private const int ORDER_STATE_STOCK_IN = 50;
		/// <summary>
		/// The flag group passed to FlagWindow.
		/// </summary>
		private const int FLAG_GROUP_STOCK_IN = 16;

		/// <summary>
		/// 0 means no type is chosen, and SaveOrder refuses to save in that case.
		/// </summary>
		private int orderType;
		/// <summary>
		/// 0 means the order has not been stored yet, so OrderSave inserts; any other value makes
		/// it update that order.
		/// </summary>
		private long stockinId;
		private int orderStatus;
		/// <summary>
		/// UID of the row cell that last lost focus; OnClickApplyAll copies that cell's value.
		/// </summary>
		private uint lastChangeUid;
		/// <summary>
		/// Set by OrderSave when the database returns a non-zero code, and cleared before each
		/// save.
		/// </summary>
		private string errorMessage = string.Empty;
		private Element consumeList;

		public ConsumeStockInWindow()
		{

		}

		protected override void OnLoad()
		{
			// The stored type is applied to the selector first, so a loaded order's own type then
			// replaces it in LoadStockinOrder.
			consumeList = this.Q("#consume_list");
			orderType = LDB.Cfg.Get("consume_stock_in_type", 0);
			Q("[field='type']").SetValue(orderType);
			if (args != null)
			{
				// Arguments are present only when editing an existing order; the id comes from the
				// consumeinId key.
				LoadStockinOrder(args["consumeinId"].ToLong());
				this.ShowWindow(SW_SHOWMAXIMIZED);
			}

		}


		protected override void OnUnload()
		{

		}

		private void LoadStockinOrder(long stockInID)
		{
			stockinId = stockInID;
			var orderInfoEl = this.Q("#stockin_order_info");
			// The header row supplies the type and status that decide what stays editable below.
			var row = DB.Row("consume_stock_in_get_by_id", stockinId);
			orderInfoEl.Bind(row);

			orderType = row["type"].ToInteger();
			orderStatus = row["status"].ToInteger();

			this.Q("#btn_reset").SetStyleAttr("display", "none");
			// 标记为已入库的单子不允许修改类型
			S("#stock_in_type,#btn_select_order").SetState(ElementState.STATE_DISABLED);

			// Detail rows are bound by the same id, and their rec ids are what OrderSave later
			// uses to update or delete them.
			consumeList.DbBind("consume_stock_in_detail_get_by_consumeinid", stockinId);
            // 已审核的货品为只读
            if (orderStatus >= 10)
            {
				this.Q("#stockin_order_info").SetState(ElementState.STATE_DISABLED,0,true);
				this.Q("body .flat_bar").SetStyleAttr("display", "none");
                this.Q("#btn_add_consume").SetState(ElementState.STATE_DISABLED,0,true);
                this.Q("#btn_delete").SetState(ElementState.STATE_DISABLED,0,true);
                this.Q("#btn_apply_all").SetState(ElementState.STATE_DISABLED,0,true);
				
				// With status 10 or higher, every input in the table is disabled and editable
				// cells become read-only.
				this.S("#consume_list widget,#consume_list input,#consume_list button").SetState(ElementState.STATE_DISABLED);
				this.S("#consume_list > tr[edit] > td").SetState(ElementState.STATE_READONLY);

			}
			OnUpdateTotal();
		}


		[SelectChanged("#stock_in_type")]
		private void OnSelectTypeChange(Element e)
		{
			orderType = e.GetValue().ToInteger();
			LDB.Cfg["consume_stock_in_type"] = orderType;
		}

		[Click("#btn_add_consume")]
		private void OnClickAddConsume()
		{
			// The dialog fills newArgs with parallel lists consumeids and nums, where index i
			// pairs an item with its quantity; any result other than 1 cancels the add.
			Dictionary<string, object> newArgs = new Dictionary<string, object>();
			if (DoModal<ConsumeSpecSelectWindow, Dictionary<string, object>>(null, newArgs) != 1)
				return;

			Element last = null;
			var goodsIDs = (List<object>)newArgs["consumeids"];
			var nums = (List<object>)newArgs["nums"];

			var import = Q("#consume_list_temp > tr");
			for (int i = 0; i < goodsIDs.Count; i++)
			{
				var goodsID = (int)goodsIDs[i];
				var tr = Q(string.Format("#consume_list > tr[data-consume_id={0}]", goodsID));
				// An item not yet in the table is cloned from the hidden template row. rec_id 0
				// marks it as new, and changed makes OrderSave include it.
				if (tr == null)
				{
					var rows = DB.Row("consume_goods_select", new Dictionary<string, object>
				{
					{ "consume_id", goodsID }
				});
					last = import.Clone();
					last.AppendTo(consumeList)
						.Bind(rows, string.Empty, "consume_goods_select", null)
						.SetAttr("rec_id", 0)
						.SetAttr("changed", "1")
						.Field("num").SetValue(nums[i]);
				}
				else
				{
					// Re-adding an item revives a row that was previously marked deleted.
					tr.RemoveAttr("deleted");
					var unitRatio = tr.GetData("unit_ratio").ToDecimal();
					var num = tr.Field("num").GetValue().ToDecimal();
					// The quantity is added to the existing one and the box count is recomputed;
					// for example 5 plus 3 gives 8, and with a ratio of 4 the box count becomes 2.
					tr.Field("num").SetValue((num + nums[i].ToDecimal()).ToString(4, false));
					// A zero ratio would divide by zero, so the box count is cleared instead.
					if (unitRatio == 0)
					{
						tr.Field("box_num").SetValue(string.Empty);
					}
					else
					{
						tr.Field("box_num").SetValue(((num + nums[i].ToDecimal()) / unitRatio).ToString(4, false));
					}
					tr.SetAttr("changed", 1);
					last = tr;
				}
			}
			// The last added or updated row becomes the only selected row and is scrolled into
			// view.
			if (last != null)
			{
				consumeList.Xcall("unselect_all");
				last.SetState(ElementState.STATE_CHECKED).ScrollToView(false, false);
			}
			OnUpdateTotal();
		}

		// 更新合计数量
		private void OnUpdateTotal()
		{
			// Sums num over live rows with 4 decimals. Rows whose num cell is flagged invalid are
			// left out of the total.
			decimal consumeCount = 0;
			ForEach((element) =>
			{
				if (element.Q("td[field='num'][invalid]") == null)
				{
					object tmp = element.Field("num").GetValue();
					if (tmp == null)
					{
						tmp = 0m;
					}
					else
					{
						tmp = tmp.ToDecimal();
					}
					consumeCount += element.Field("num").DecimalValue;
				}
			}, "#consume_list > tr:not(.header):not([deleted])");
			Q("#consume_count").SetValue(consumeCount.ToString(4, false));
		}

		[LostFocus("#consume_list > tr [field]")]
		private void OnLostFocus(Element el)
		{
			lastChangeUid = el.UID;
		}

		[Click("#btn_apply_all")]
		private void OnClickApplyAll()
		{
			// The cell is looked up again by UID, so apply-all stops quietly if that cell no
			// longer exists.
			var row = Element.ElementByUID(Hwnd(), lastChangeUid);
			if (row == null)
				return;
			string field = row.Attr("field");
			if (field == null)
				return;
			switch (field)
			{
				case "remark":
					// A remark is copied as it is and marks rows changed. num and box_num
					// are copied to every live row, the other unit is recalculated, and each row
					// is marked changed.
					S("#consume_list>tr:not([deleted]):not(.header) [field=remark]").SetValue(row.GetValue());
					S("#consume_list>tr:not([deleted]):not(.header)").SetAttr("changed", "1");
					return;
				default:
					// The inner switch acts only on num and box_num. For any other field, nothing
					// is copied, but all live rows are still marked changed.
					string tmpString = row.StringValue;
					ForEach((element) =>
					{
						switch (field)
						{
							case "num":
								editNum(element, tmpString);
								break;
							case "box_num":
								editBoxNum(element, tmpString);
								break;
						}
					}, "#consume_list>tr:not([deleted]):not(.header)");

					S("#consume_list>tr:not([deleted]):not(.header)").SetAttr("changed", "1");
					break;
			}
			OnUpdateTotal();
		}

		[EditValueChanged("[field='num']")]
		private void OnEditNumChange(Element e)
		{
			// Box count = num / ratio, so 10 with a ratio of 4 gives 2.5. An empty value counts as
			// 0, and rows with an invalid cell or a zero ratio keep their box count.
			Element tr = e.SelectParent("tr");
			if (tr.Q("td[field='num'][invalid]") != null)
				return;
			object tmp = tr.Field("num").GetValue();
			decimal num = 0;
			if (tmp != null)
				num = tmp.ToDecimal();
			decimal unitRatio = tr.GetData("unit_ratio").ToDecimal();
			if (unitRatio != 0)
			{
				tr.Field("box_num").SetValue((num / unitRatio).ToString(4, false));
			}
			OnUpdateTotal();
		}

		[EditValueChanged("[field='box_num']")]
		private void OnEditAuxNumChange(Element e)
		{
			// The inverse of OnEditNumChange: num = box count × ratio, so 2.5 × 4 gives 10.
			Element tr = e.SelectParent("tr");
			if (tr.Q("td[field='box_num'][invalid]") != null)
				return;
			object tmp = tr.Field("box_num").GetValue();
			decimal num = 0;
			if (tmp != null)
				num = tmp.ToDecimal();
			decimal unitRatio = tr.GetData("unit_ratio").ToDecimal();
			if (unitRatio != 0)
			{
				tr.Field("num").SetValue((num * unitRatio).ToString(4, false));
			}
			OnUpdateTotal();
		}


		/// <summary>
		/// Used by apply-all: sets the box count from the copied text, then derives num when the
		/// ratio is non-zero.
		/// </summary>
		private void editBoxNum(Element e, string tmpStr)
		{
			e.Q("[field=box_num]").SetValue(tmpStr.ToDecimal());
			decimal unitRatio = e.GetData("unit_ratio").ToDecimal();
			if (unitRatio != 0)
			{
				e.Field("num").SetValue((tmpStr.ToDecimal() * unitRatio).ToString(4, false));
			}
		}

		/// <summary>
		/// Used by apply-all: sets num from the copied text, then derives the box count when the
		/// ratio is non-zero.
		/// </summary>
		private void editNum(Element e, string tmpStr)
		{
			e.Q("[field=num]").SetValue(tmpStr.ToDecimal());
			decimal unitRatio = e.GetData("unit_ratio").ToDecimal();
			if (unitRatio != 0)
			{
				e.Field("box_num").SetValue((tmpStr.ToDecimal() / unitRatio).ToString(4, false));
			}
		}

		[DblClickTR("#consume_list")]
		[Click("#btn_delete")]
		private void OnClickDelete()
		{
			// Rows that already have a rec id get the deleted attribute and are unchecked, so
			// OrderSave can send their ids for removal. Unsaved rows are destroyed right away,
			// since nothing is stored for them.
			if (args != null && orderStatus.ToInteger() == ORDER_STATE_STOCK_IN)
				return;
			if (consumeList.Q("tr:checked") == null)
			{
				Alert("请选择单品");
				return;
			}
			if (!Confirm("确定要删除所选单品吗?"))
				return;
			// 标记删除
			consumeList.ForEach((element) =>
			{
				if (element.RecId() > 0)
				{
					element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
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
		private void OnClickFlag()
		{
			this.DoModal<FlagWindow, int>(null, FLAG_GROUP_STOCK_IN);
			// The flag selector is refreshed so that changes made in the flag dialog appear.
			this.Q("#stockin_flag").Xcall("refresh");
		}


		[Click("#btn_save")]
		private void OnClickSave()
		{
			SaveOrder(false, true);
		}

		[Click("#btn_submit")]
		private void OnClickSubmit()
		{
			SaveOrder(true, true);
		}

		private void SaveOrder(bool isSubmit, bool isEndDialog = false)
		{
			// Checks run in order: form validation, type chosen, source warehouse for transfers,
			// then each live row. The first failure shows a message and stops the save.
			if (!Validate())
			{
				return;
			}
			if (orderType == 0)
			{
				Alert("请选择入库单类型");
				return;
			}
			if (orderType == STOCK_IN_TYPE_TRANSFER &&
				Q("[field='from_warehouse_id']").IntegerValue == 0)
			{
				Alert("调拨入库类型需要选择来源仓库");
				return;
			}
			int count = 0;
			try
			{
				consumeList.ForEach((element) =>
				{
					if (element.Q("td[field='num'][invalid]") != null)
					{
						// Throwing inside the ForEach callback ends the loop, and the catch below
						// shows the message.
						throw new Exception("入库耗材品相关数据录入不是有效数字");
					}
					if (isSubmit)
					{
						// Only a submit requires every row to have a non-zero quantity.
						if (element.Field("num").GetValue().ToDecimal().Equals(0))
						{
							throw new Exception("入库数量不能为0");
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
				Alert("请选择入库货品");
				return;
			}
			errorMessage = string.Empty;
			if (OrderSave(isSubmit))
			{
				Alert("保存成功!");
				// A submit clears the form for a new order. A plain save reloads the order so new
				// rows pick up their rec ids, and then shows the reset button.
				if (isSubmit)
				{
					OnClickReset();
					stockinId = 0;
				}
				else
				{
					LoadStockinOrder(stockinId);
					Q("#btn_reset").SetStyleAttr("display", "block");
				}
				// Both button handlers pass isEndDialog as true, so an order opened with arguments
				// closes with result 1 after saving.
				if (args != null && isEndDialog)
				{
					EndDialog(1);
				}
			}
			else if (!string.IsNullOrEmpty(errorMessage)) Alert(errorMessage);
		}


		/// <summary>
		/// Collects one entry per row as [rec id, query params, flag]. Deleted stored rows get
		/// empty params and flag 1, and changed live rows get their inputs and flag 0. These
		/// entries go to sys_import_tmp as JSON before the header insert or update runs.
		/// </summary>
		private bool OrderSave(bool isSubmit)
		{
			var orderInfoEl = this.Q("#stockin_order_info");
			// 保存订单信息
			var post = orderInfoEl.Inputs("[field]:not([not_update]):not([not_insert])");
			var param = Window.ToQueryParam(post);

			// 删除已保存的入库单详情
			var detailParams = new List<object>();

			consumeList.ForEach((element) =>
			{
				var recId = element.RecId();
				// Deleted rows without a rec id were never stored, so no entry is sent for them.
				if (recId == 0)
					return;

				detailParams.Add(new object[]
				{
					element.RecId(),
					string.Empty,
					1,
				});
			}, "tr[deleted]");


			// 保存入库单详情
			consumeList.ForEach((element) =>
			{
				var item = element.Inputs("[field]:not([not_used])");
				var goodsId = element.AttrInt("data-consume_id", 0);
				item["consume_id"] = goodsId;
				item["type"] = orderType;
				item["unit"] = element.GetData("unit", 0);

				var recId = element.RecId();
				detailParams.Add(new object[]
				{
					recId,
					Window.ToQueryParam(item),
					0,
				});
			}, "tr[changed]:not([deleted])");
			try
			{
				DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
				// Without an id, an insert returns the new id; otherwise the existing order is
				// updated. In both cases, a non-zero code turns the returned message into
				// errorMessage.
				if (stockinId == 0)
				{
					var row = DB.Row("consume_stock_in_insert", param, isSubmit);
					stockinId = row["consume_in_id"].ToLong();
					if (row["code"].ToInteger() != 0)
					{
						errorMessage = "创建入库单失败:" + row["message"];
						return false;
					}
				}
				else
				{
					var row = DB.Row("consume_stock_in_update", stockinId, param, isSubmit);
					if (row["code"].ToInteger() != 0)
					{
						errorMessage = "修改入库单失败:" + row["message"];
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

		/// <summary>
		/// Clears the window for a new order: the id returns to 0, rows and header fields are
		/// emptied, and the type selector is enabled again. orderType keeps its current value.
		/// </summary>
		[Click("#btn_reset")]
		private void OnClickReset()
		{
			stockinId = 0;
			consumeList.ListViewClear();
			this.Q("#stockin_flag").SetValue(0);
			this.Q("#consume_count").SetValue("0.00");
			this.Q("#stockin_order_info").Field("contact").SetValue(string.Empty);
			this.Q("#stockin_order_info").Field("telno").SetValue(string.Empty);
			this.Q("#stockin_order_info").Field("from_warehouse_id").SetValue("0");
			this.Q("#stockin_order_info").Field("address").SetValue(string.Empty);
			this.Q("#stockin_order_info").Field("remark").SetValue(string.Empty);
			this.Q("#stockin_order_info").Field("logistics_id").SetValue("0");
			this.Q("#stockin_order_info").Field("logistics_no").SetValue(string.Empty);
			this.Q("#stockin_order_info").Field("type").SetState(0,ElementState.STATE_DISABLED);
		}
	}
}
