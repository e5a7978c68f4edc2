/*
 * Corrects a transfer by building an incoming order from an existing outgoing one. It is opened
 * with args holding otherStockoutId, loads that order's header and clones a template row for each
 * detail row. On save, it checks the warehouse and owner and collects every live row with a
 * nonzero in_num. It stages those rows as JSON, then inserts the incoming order and closes with
 * result 1.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
	[Window(
		View = "orders/other/other_stockout_transfer_adjust.html",
		Title = "调拨调整",
		Style = Style.WS_OVERLAPPED,
		Width = 1024,
		Height = 640)]
	class TransferAdjustWindow : BaseWindow<Dictionary<string,Object>>
	{
		int recId = 0;

		public TransferAdjustWindow() : base()
		{
		}

		protected override void OnLoad()
		{
			// The owner field is disabled, so the owner always comes from the loaded order.
			Q("#owner_id").SetState(ElementState.STATE_DISABLED, (ElementState)0, true);
			// Without the id, nothing loads, and a save stops at a validation alert.
			if (args.ContainsKey("otherStockoutId"))
			{
				recId = args["otherStockoutId"].ToInteger();
				Q("#other_out_order_info").DbBind("other_out_order_cur_select", new object[] {
					recId
				});
				var detailResult = DB.Rows("stock_other_out_detail_get",new object[]{recId});
				foreach (Row row in detailResult)
				{
					var div = Q("#template > tr").Clone();
					Object recIdObj = row["rec_id"];

					div.AppendTo(Q("#other_out_detail_list"), true).Bind(row, string.Empty,
							"stock_other_out_detail_get", null).SetAttr("rec_id", recIdObj, true);
				}
			}
		}

		[Click("#btn_save")]
		void OnClickSave()
		{
			var otherInfoParams = Q("#other_out_order_info").Inputs("[field]:not([not_update]):not([not_insert])");
			// A warehouse id of 0 means none is chosen. The owner must be positive, so negative
			// ids are rejected too.
			if (otherInfoParams["warehouse_id"].ToInteger() == 0)
			{
				this.Alert("仓库不能为空", false, "仓易WMS");
				return;
			}
			if (otherInfoParams["owner_id"].ToInteger() <= 0)
			{
				this.Alert("货主不能为空", false, "仓易WMS");
				return;
			}
			// The remark is always overwritten, whatever the user typed.
			otherInfoParams["remark"] = "调拨纠错";
			var otherInParam = Window.ToQueryParam(otherInfoParams);
			Element detailList = Q("#other_out_detail_list");
			var detailParams = new List<Object>();

			try
			{
				detailList.ForEach(element =>
				{
					var recId = element.RecId();

					// Rows whose RecId is 0 are skipped.
					if (recId == 0)
					{
						return;
					}

					if (element.Q("td > edit[field='in_num'][invalid]") != null)
					{
						// Throwing leaves ForEach at the first bad row. The catch below shows the
						// message and returns before anything is staged.
						throw new Exception("入库货品相关数据录入不是有效数字");
					}
					var inParam = element.Inputs("[field]:not([not_used])");
					inParam["spec_id"] = element.GetData("spec_id", 0);

					//入库数为0时，不考虑入库
					if (inParam["in_num"].ToInteger() != 0)
					{
						// Each entry holds the row id, the row's parameters and a constant 0.
						detailParams.Add(new Object[] {
								recId,
								Window.ToQueryParam(inParam),
								0
							});
					}
				}, "tr:not(.header):not([deleted])");
			}
			catch (Exception ex)
			{
				this.Alert(ex.Message, false, "仓易WMS");
				return;
			}

			// This alert also fires when every remaining row has an in_num of 0.
			if (detailParams.Count == 0)
			{
				this.Alert("没有选择货品", false, "仓易WMS");
				return;
			}
			try
			{
				// The insert call receives only the header parameters and 1. The detail rows are
				// passed solely through this preceding call, so the two calls must stay in this
				// order.
				DB.Exec("sys_import_tmp", new Object[] { JSON.Stringify(detailParams) });

				DB.Exec("stock_other_in_order_insert", new Object[] { otherInParam, 1 }); //保存

				EndDialog(1);
			}
			catch (DbException ex)
			{
				// On a DbException, the dialog stays open. Other exception types are not caught
				// here.
				ShowException(ex);
			}
		}
	}
}
