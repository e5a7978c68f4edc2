/*
 * Fills logistics numbers for the selected car trips of one logistics provider. On load it lists
 * the trips, shows the provider name and maps the provider's logistics type to a generation rule;
 * a nonzero bill_type forces rule 0 and locks the inputs. The fill button either requests waybills
 * for rows with empty numbers or generates numbers row by row from a seed number. Saving checks
 * each number against the provider's pattern and stages all rows through sys_import_tmp. When
 * duplicates come back, it opens an error list whose button repeats the save with force set.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using System.Text.RegularExpressions;
using System.Linq;

namespace RaldeRix.Control {
	[Window(Title = "填写物流单号", Width = 900, Height = 600, Style = Style.WS_CHILD|Style.WS_DLGFRAME|Style.WS_POPUP, View = "stock_out/stockout_sales/stock_consign_car_logistics_no.html")]
	class StockConsignCarFillLogisticsWindow : BaseWindow<SelectCars> {
		public StockConsignCarFillLogisticsWindow() : base() {
		}
		protected override void OnLoad() {
			string cars = DB.ImportArray(args.cars);
			Q("#car_list").DbBind("consign_car_simple_query", cars);

			string logisticsName = Session.Transform("logistics_name", args.logistics);
			Q("#logisitcs_name").SetValue(logisticsName, true);

			// Types 3, 45 and 55 map to rule 2; 8, 19 and 38 keep their own value as the rule;
			// every other type becomes rule 1.
			int rule = Cache.GetItem("cfg_logistics_setting.logistics_type", args.logistics, null).ToInteger();
			switch (rule) {
				case 3:
				case 45:
				case 55:
					rule = 2;
					break;
				case 8:
				case 19:
				case 38:
					break;
				default:
					rule = 1;
					break;
			}
			int billType = Cache.GetItem("cfg_logistics_setting.bill_type", args.logistics, null).ToInteger();
			// A nonzero bill type sets the ebill attribute, forces rule 0 and locks the rule
			// selector.
			if (billType != 0) {
				SetAttr("ebill", string.Empty, true);
				rule = 0;
				Q("#rule").SetState(ElementState.STATE_DISABLED, 0, true);
			}
			Q("#rule").SetValue(rule, true);
			// The increment field is disabled for any rule other than 1; OnSelectChange toggles it
			// afterwards.
			if (rule != 1) {
				Q("#auto_inc_val").SetState(ElementState.STATE_DISABLED, 0, true);
			}
			//聚焦第一行的物流单号
			if (billType == 0) {
				// Child 0 is the header, so a data row exists only with two or more children; the
				// focus is set on a short timer once loading finishes.
				var rows = Q("#car_list").ChildrenCount;
				if (rows > 1) {
					var firstTr = Q("#car_list").Child(1);//第一行索引从1开始
					if (firstTr != null) {
						var logisticsElement = firstTr.Field("logistics_no");
						Window.SetTimeout(() => logisticsElement.SetState(ElementState.STATE_FOCUS, 0, true), 10);//第一行物流单号获得聚焦状态.
					}
				}
			}

		}

		[Click("#btn_save")]
		private void OnClickSave(Element e) {
			if (!SaveLogisticsNO(false)) {
				return;
			}
			EndDialog(1);
		}

		private bool SaveLogisticsNO(bool force) {
			int logistics = args.logistics;
			int billType = Cache.GetItem("cfg_logistics_setting.bill_type", logistics, null).ToInteger();
			// With a nonzero bill type nothing is written here, because numbers come from
			// AllocELogisticsNO.
			if (billType != 0) {
				return true;
			}

			Regex regExp = UtilsFunction.LogisticsRegexp(logistics);
			var ret = new List<object>();
			var car_list = Q("#car_list");
			bool confirm_message = true;
			// Empty numbers trigger one confirmation per save. Non-empty ones must match the
			// provider pattern when there is one; a mismatch stops before anything is staged.
			foreach (var row in car_list.Rows()) {
				var logistics_no = row.Field("logistics_no").GetValue().ToString().Trim();
				if (string.IsNullOrEmpty(logistics_no)) {
					if (confirm_message) {
						if (!Confirm("有物流单号未填，是否继续保存？")) {
							return false;
						}
						confirm_message = false;
					}
				}
				if (!string.IsNullOrEmpty(logistics_no) && regExp != null && !regExp.Match(logistics_no).Success) {
					Alert("物流单号“" + logistics_no + "”格式不正确");
					return false;
				}
				// Empty numbers are sent as well, so every row's current value is written.
				ret.Add(new object[] { row.RecId(), logistics_no });
			}
			DB.Exec("sys_import_tmp", JSON.Stringify(ret));
			// Returned rows are trips whose number already exists; force is true only on the retry
			// from the error dialog's button.
			RowSet data = DB.Rows("consign_car_fill_logistics",force);
			if (data.Count > 0) {
				int action = 1;
				ErrorListParams prams = new ErrorListParams();
				prams.Title = "物流单号已存在";
				prams.Key = "car_no";
				prams.Head = new TupleList() {
					{ "car_no", "发货车次" },
					{ "logistics_no", "物流单号" }
				};
				prams.Buttons = new TupleList() {
					{ "btn_force_fill", "允许重复物流单号"}
				};
				prams.Rows = data;
				prams.Click = SaveLogisticsNoCallback;
				// The save counts as done only if the error dialog ends with 1, which
				// SaveLogisticsNoCallback does after a forced save succeeds.
				return action == DoModal<ErrorListWindow, ErrorListParams>(null, prams);
			}
			return true;
		}
		private void SaveLogisticsNoCallback(Window self, string btn) {
			if (SaveLogisticsNO(true)) {
				self.EndDialog(1);
			}
		}
		[SelectChanged("#rule")]
		private void OnSelectChange(Element e) {
			if (e.GetValue().ToBool()) {
				Q("#auto_inc_val").SetState(0, ElementState.STATE_DISABLED, true);
			} else {
				Q("#auto_inc_val").SetState(ElementState.STATE_DISABLED, 0, true);
			}
		}

		[Click("#btn_fill")]
		private void OnFillLogisticsNO() {
			var list = Q("#car_list");

			int billType = Cache.GetItem("cfg_logistics_setting.bill_type", args.logistics, null).ToInteger();
			if (billType != 0) {
				AllocELogisticsNO();
				return;
			}

			Element field = list.Q("td:current");
			if (field == null) { //没有选择
				Alert("请选择开始填写的位置");
				return;
			}

			Element tr = field.P("tr");
			string logistics_no = ((string)field.GetValue()).Trim();
			// With the current cell empty, the previous row's number becomes the seed, so filling
			// then starts at the current row.
			if (string.IsNullOrEmpty(logistics_no)) { //第一个物流单号为空，则取当前行的上一行的单号
				tr = tr.Prev();
				if (tr == null || tr.Test(".header")) {
					Alert("请填写第一个物流单号");
					return;
				}
				field = tr.Field("logistics_no");
				logistics_no = ((string)field.GetValue()).Trim();
				if (string.IsNullOrEmpty(logistics_no)) { //第一个物流单号为空
					Alert("请填写第一个物流单号");
					return;
				}
			}

			Regex regExp = UtilsFunction.LogisticsRegexp(args.logistics);
			if (regExp != null && !regExp.Match(logistics_no).Success) {
				Alert("物流单号格式不正确");
				return;
			}
			// Filling covers the rows after the seed up to and including the checked stop row.
			// Example: seed at child 2 and checked child 5 fill children 3 to 5; with no checked
			// row, or one at or before the start, filling runs to the last row.
			int beg = tr.Index + 1;
			Element stopTr = list.Q(":root > tr:checked");
			int end = 0;
			if (stopTr != null) {
				end = stopTr.Index + 1;
			}
			if (end <= beg) { //没选择，或者选择位置在开始位置之前
				end = list.ChildrenCount;
			}

			int auto_inc_val = 0;
			// An invalid increment resets the field to 0 and aborts the fill.
			if (Q("#auto_inc_val[invalid]") != null) {
				Alert("数量不合法，请重新输入！");
				Q("#auto_inc_val").SetValue(0, true);
				return;
			}
			auto_inc_val = Q("#auto_inc_val").GetValue().ToInteger();

			int rule = Q("#rule").GetValue().ToInteger();
			for (; beg < end; ++beg) {
				tr = list.Child(beg);
				// Each number is generated from the previous one, so values chain; an empty result
				// stops the fill, leaving the rows already set.
				logistics_no = UtilsFunction.GenLogisticsNO(rule, logistics_no, auto_inc_val);
				if (logistics_no == string.Empty) {
					Alert("单号格式不正确");
					return;
				}
				field = tr.Field("logistics_no");
				field.SetValue(logistics_no, true);
			}
			list.Update(true);
		}
		//分配快递单号
		private void AllocELogisticsNO() {
			// Only rows with empty numbers are requested; a full list returns without any call.
			var cartIds = new List<long>();
			var car_list = Q("#car_list");
			car_list.ForEach(delegate(Element element)
			{
				if (element.Field("logistics_no").GetValue().ToString() == string.Empty) {
					cartIds.Add(element.RecId());
				}
			}, ":root > tr:not(.header)");

			if (cartIds.Count == 0) {//物流单号已经被填满了
				return;
			}
			string ids = string.Join(",", cartIds);

			//虚拟打印
			try {
				// A failed waybill request is only alerted; the allocation query below still runs
				// and writes any returned numbers into the matching rows.
				DB.Row("sys_ext_cmd", "logistics", "consign_car_get_waybill", args.logistics, cartIds.Count, ids);
			} catch (Exception e) {
				Alert(e.Message);
			}

			//以下逻辑是在打印后，更新物流单号
			string cars = DB.ImportArray(cartIds);
			RowSet rows = DB.Rows("consign_car_alloc_logistics_no", args.logistics, cars);
			int count = rows.Count;
			if (count > 0) {
				foreach (Row row in rows) {
					long id = row["car_id"].ToLong();
					var tr = car_list.Q(string.Format(":root > tr[rec_id={0}]", id));
					tr.Field("logistics_no").SetValue(row["logistics_no"], true);
				}
				car_list.Update(true);
			}
		}
	}
}
