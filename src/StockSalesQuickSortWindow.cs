/*
 * Sorts the orders of a pick list. With the mode selector at 1, a scanned pick list number loads
 * its order lines and fills the summary fields and the goods list. It also records the orders to
 * sort, the distinct specs, the orders without a logistics number and the orders grouped by
 * logistics id for printing. In any other mode, each scanned barcode adds to the check count of
 * the matching goods row until every row matches its expected number. The sort button then submits
 * the pick list, optionally prints each logistics group and releases the cart. Switches read from
 * local config on load and changed by checkboxes govern printing, inspection, audio, message
 * boxes, goods scanning and weighing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control {
	[Window(View = "stock_out/stockout_sales/stock_sales_quick_sort.html", Title = "快速分拣", Style = Style.WS_DLGFRAME, Width = 700, Height = 350)]
	class StockSalesQuickSortWindow: BaseWindow<Object> {
		//audio object
		WaveOut audio;

		//enable inspection
		bool enableInspection;

		//enable print
		bool enablePrint;

		//enable audio
		bool enableAudio;

		//enable msgbox
		bool enableMsgbox;

		//enable goods same
		bool enableGoodsSame;

		//enable scan goods
		bool enableScanGoods;

		//enable weight
		bool enableWeight;

		//complete
		bool complete;

		//template document list
		Dictionary<string, PrintTemplate> templates;

		//stockout list
		List<long> stockoutList;

		//print stockout map
		Dictionary<int,List<long>> printMap;

		//speci id list
		List<int> specList = null;

		//owner_id
		int ownerId = 0;

		//current picklist NO.
		string curPicklistNO = String.Empty;

		/// <summary>
		/// The pick list being sorted in the open quick sort window (empty when none is open), for
		/// the dialogs that pick its orders.
		/// </summary>
		public static string GetPicklistNo() {
			// The as cast gives null both when no window has that name and when the named window
			// is of another type, and either case returns the empty string.
			var win = Window.FromName("StockSalesQuickSortWindow") as StockSalesQuickSortWindow;
			return win == null ? String.Empty : win.curPicklistNO;
		}

		//empty logistics no
		List<int> emptyLogisticsNo;

		//auto editable
		int autoEditable;

		/// <summary>
		/// construction
		/// </summary>
		public StockSalesQuickSortWindow() {
		}

		/// <summary>
		/// on load
		/// </summary>
		protected override void OnLoad() {
			// Each switch is off when the local config has no value for its key.
			enablePrint = LDB.Cfg.Get("stockout_sales_quick_sort_print", false);
			enableInspection = LDB.Cfg.Get("stockout_sales_quick_sort_inspection", false);
			enableAudio = LDB.Cfg.Get("stockout_sales_quick_sort_audio", false);
			enableMsgbox = LDB.Cfg.Get("stockout_sales_quick_sort_msgbox", false);
			enableGoodsSame = LDB.Cfg.Get("stockout_sales_quick_sort_goods_same", false);
			enableScanGoods = LDB.Cfg.Get("stockout_sales_quick_sort_scan_goods", false);
			enableWeight = LDB.Cfg.Get("stockout_sales_quick_sort_weight", false);
			// This value comes from the shared DB config, not local config; above 0 it makes
			// ScanSpec disable manual editing of a row's check count once a scan has counted into
			// it.
			autoEditable = RaldeRix.Model.DB.Cfg.Get("stockout_examine_checknum_editable",0);

			// The control_list value is the scan mode: 1 takes pick list numbers, any other value
			// takes goods barcodes. Without goods scanning the selector is forced to 1 and
			// disabled, so only pick lists can be scanned.
			if (enableScanGoods) {
				Q("#control_list").SetState(0, ElementState.STATE_DISABLED, true);
			} else {
				Q("#control_list").SetValue(1, true).SetState(ElementState.STATE_DISABLED, 0, true);
			}

			// The weight box is shown only when weighing is on, and OnClickSort then refuses to
			// sort without a weight.
			if (enableWeight) {
				Q("#div_weight").SetStyleAttr("display", "block", true);
			} else {
				Q("#div_weight").SetStyleAttr("display", "none", true);
			}

			//init templates
			templates = new Dictionary<string, PrintTemplate>();

			//initial outbound orders
			stockoutList = new List<long>();

			//initial spec id list
			specList = new List<int>();

			//initial print stockout map
			printMap = new Dictionary<int, List<long>>();

			//empty logistics no
			emptyLogisticsNo = new List<int>();

			//audio
			try {
				// If the WAV setup throws, audio is set to null and ShowMsg skips playback. Any
				// exception is caught here.
				audio = new WaveOut();
				// Each digit clip is keyed by its own character, '0' to '9'; the s, f and n clips
				// are the ones ShowMsg plays for success, failure and normal messages.
				for (char c = '0'; c <= '9'; c++) {
					audio.Load(c, "/wav/digital/" + c.ToString() + ".wav");
				}
				audio.Load('s', "/wav/success.wav");
				audio.Load('f', "/wav/fail.wav");
				audio.Load('n', "/wav/normal.wav");
				audio.Open();
			} catch (Exception e) {
				audio = null;
				Alert("打开WAV文件失败:" + e, false, "云仓WMS");
			}

			Window.SetTimeout(() => {
				Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
			}, 10);
		}

		/// <summary>
		/// on unload
		/// </summary>
		protected override void OnUnload() {
			// Audio is closed only if it opened successfully, and is then dropped together with
			// the template cache and the order list.
			if (audio != null) audio.Close();
			audio = null;
			templates = null;
			stockoutList = null;
		}

		/// <summary>
		/// get doc by template
		/// </summary>
		/// <param name="id"></param>
		PrintTemplate GetDocByTemplate(int id, string printer) {
			// Templates are cached per id and printer pair. For example, template 5 on printer P
			// is stored under "5__P", and later calls with the same pair reuse it without loading
			// again.
			var docIndex = id + "__" + printer;
			if (templates.ContainsKey(docIndex)) {
				return templates[docIndex];
			}
			templates[docIndex] = PrintTemplate.Load(id, printer,false);
			return templates[docIndex];
		}


		/// <summary>
		/// on switch changed
		/// </summary>
		/// <param name="e"></param>
		[ButtonStateChanged("widget[type=checkbox]")]
		void OnSwitchChange(Element e) {
			// Each checkbox's lp_key names the setting it toggles, using the same keys OnLoad
			// reads; unknown keys are ignored. The scan-goods and weight cases also update the
			// selector and the weight box the same way OnLoad does.
			switch (e.Attr("lp_key")) {
				case "stockout_sales_quick_sort_print":
					enablePrint = e.GetValue().ToBool();
					break;
				case "stockout_sales_quick_sort_inspection":
					enableInspection = e.GetValue().ToBool();
					break;
				case "stockout_sales_quick_sort_audio":
					enableAudio = e.GetValue().ToBool();
					break;
				case "stockout_sales_quick_sort_msgbox":
					enableMsgbox = e.GetValue().ToBool();
					break;
				case "stockout_sales_quick_sort_scan_goods":
					if (e.GetValue().ToBool()) {
						Q("#control_list").SetState(0, ElementState.STATE_DISABLED, true);
						enableScanGoods = true;
					} else {
						Q("#control_list").SetValue(1, true).SetState(ElementState.STATE_DISABLED, 0, true);
						enableScanGoods = false;
					}
					break;
				case "stockout_sales_quick_sort_goods_same":
					enableGoodsSame = e.GetValue().ToBool();
					break;
				case "stockout_sales_quick_sort_weight":
					if (e.GetValue().ToBool()) {
						Q("#div_weight").SetStyleAttr("display", "block", true);
						enableWeight = true;
					} else {
						Q("#div_weight").SetStyleAttr("display", "none", true);
						enableWeight = false;
					}
					break;
				default:
					break;
			}
		}

		#region control_list == 1
		/// <summary>
		/// on click scan no
		/// </summary>
		[Click("#btn_input_scan_no")]
		void OnClickScanNo() {
			// The scan box is cleared and refocused before any check, so the next scan starts
			// empty even when this one fails.
			var edtScanNo = Q("#edt_scan_no");
			var scanNo = edtScanNo.GetValue().ToString().Trim();

			Q("#txt_tradeerror").SetValue(string.Empty, true);
			edtScanNo.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);
			if (string.IsNullOrEmpty(scanNo)) {
				ShowMsg("请输入分拣单号", 0, true);
				return;
			}

			var listType = Q("#control_list").GetValue().ToInteger();
			switch (listType) {
				case 1:
					//获取分拣单
					RowSet pickListSet = null;
					try {
						// The query takes the pick list number, the print flag and the goods-same
						// flag as 1 or 0. On a database error the message is shown and pickListSet
						// stays null, so the method returns before any state is reset and the
						// previous pick list stays loaded.
						pickListSet = RaldeRix.Model.DB.Rows("stockout_order_detail_by_picklist", new object[] { scanNo, enablePrint, enableGoodsSame ? 1 : 0 });
					} catch (DbException e) {

						ShowMsg(e.ToString(), 0, true);
					}

					if (pickListSet == null) {
						return;
					}

					decimal goodsCountAll = new decimal(0);
					stockoutList = new List<long>();
					complete = false;
					specList = new List<int>();
					printMap = new Dictionary<int, List<long>>();
					emptyLogisticsNo = new List<int>();
					List<long> cancelList = new List<long>();

					int InspecCount = 0;
					// Each row is one order line, and goods_count sums num over all lines,
					// cancelled ones included. Orders with status 5 count toward cancelList and
					// specList but are kept out of stockoutList, printMap and the inspection
					// count. Orders without a logistics number are recorded by pick list sequence
					// and left out of printMap. For example, order 11 and order 12 on logistics 3
					// plus order 13 on logistics 4 give printMap {3: [11, 12], 4: [13]}.
					foreach (Row r in pickListSet) {
						int logisticsId = r["logistics_id"].ToInteger();
						long stockoutId = r["stockout_id"].ToLong();
						int specId = r["spec_id"].ToInteger();
						string logisticsNo = r["logistics_no"].ToString();
						var picklist_seq = r["picklist_seq"].ToInteger();
						int tradeStatus = r["status"].ToInteger();
						int consignStatus = r["consign_status"].ToInteger();
						goodsCountAll += r["num"].ToDecimal();
						//2015-3-25 add 已取消订单排除
						if (tradeStatus == 5 && !cancelList.Contains(stockoutId)) {
							cancelList.Add(stockoutId);
						}
						if (!specList.Contains(specId)) {
							specList.Add(specId);
						}
						if (tradeStatus == 5) {
							if (!cancelList.Contains(stockoutId)) {
								cancelList.Add(stockoutId);
							}
							continue;
						}

						//2015-3-25
						if (!stockoutList.Contains(stockoutId)) {
							stockoutList.Add(stockoutId);
						}

						if (string.IsNullOrEmpty(logisticsNo)) {
							emptyLogisticsNo.Add(picklist_seq);
							continue;
						}
						//映射
						if (printMap.ContainsKey(logisticsId)) {
							if (!printMap[logisticsId].Contains(stockoutId)) {
								printMap[logisticsId].Add(stockoutId);
							}
						} else {
							printMap[logisticsId] = new List<long>(new long[] { stockoutId });
						}
						// A line counts when its consign_status shares any bit with 17, that is 1
						// or 16. The count grows once per such line.
						if ((consignStatus & 17) > 0) {
							InspecCount += 1;
						}
					}

					// The summary comes from the row set's current row, and that row's order id
					// also chooses whose details fill the goods list. The derived counts are
					// written into the row before binding; trade_count is active plus cancelled
					// orders, for example 4 + 1 = 5.
					var curRow = pickListSet.CurrentRow;
					var stockoutId2 = curRow["stockout_id"].ToLong();
					ownerId = curRow["owner_id"].ToInteger();
					curRow["trade_count"] = stockoutList.Count + cancelList.Count;
					curRow["goods_count"] = goodsCountAll;
					curRow["goods_type_count"] = specList.Count;
					curRow["cancel_trade_count"] = cancelList.Count;
					curPicklistNO = curRow["picklist_no"].ToString();
					Q("#trade_info").Bind(curRow);
					var goodsListEle = Q("#goods_list");
					goodsListEle.ListViewClear();
					goodsListEle.DbBind("stockout_order_detail_get", new object[] { stockoutId2 });


					//图片加载
					foreach (var tr in goodsListEle.Rows()) {
						// Each row's picture is set from its img_url data, or from an empty string
						// when the row has none.
						ImageService.SetElement(tr.Q("picture"), tr.GetData("img_url", string.Empty));
					}

					// With goods scanning on, the mode moves to 2, so the next scans are treated
					// as barcodes to check.
					if (enableScanGoods) Q("#control_list").SetValue(2, true);

					if (InspecCount > 0) {
						// The first message is shown when the counted lines equal the number of
						// non-cancelled orders, and the second otherwise.
						ShowMsg(InspecCount == stockoutList.Count ? "订单全部分拣" : "订单部分分拣", 0, true);
					}

					break;
				default:
					ScanBarcode(scanNo);
					break;
			}
		}

		/// <summary>
		/// Scan BarCode
		/// </summary>
		/// <param name="barcode"></param>
		void ScanBarcode(string barcode) {
			string specId = null;
			decimal num = new decimal(0);
			try {
				//根据商品条码获取规格
				var row = UtilsFunction.GetGoodsByBarcode(this, barcode, ownerId);

				if (row == null) {
					ShowMsg("没找到该条码对应的货品", 0, true);
					Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
					return;
				}

				// A row of type 1 is rejected with a message before its spec is used.
				if (row["type"].ToInteger() == 1) {
					ShowMsg("不能扫描箱码", 0, true);
					Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
					return;
				}

				// The row's num is the quantity one scan of this barcode stands for, and ScanSpec
				// adds it to the check count.
				specId = row["spec_id"].ToString();
				//扫描的商品数量
				num = row["num"].ToDecimal();
			} catch (DbException e) {

				ShowException(e);
			}

			ScanSpec(barcode, specId, num);
		}


		/// <summary>
		/// Scan Spec
		/// </summary>
		/// <param name="specId"></param>
		void ScanSpec(string barcode, string specId, decimal num) {
			//匹配当前订单
			var tr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", specId));
			// The goods row is matched by its data-spec_id, so a spec outside the current order
			// leaves every count unchanged.
			if (tr == null) {
				ShowMsg("订单不包含该货品", 0, true);
				return;
			}

			// The check count grows by the scanned quantity; for example, 2 already checked plus a
			// barcode worth 3 gives 5.
			var checkNum = tr.Q("td>edit[field='check_num']").GetValue().ToDecimal();
			tr.Q("td > edit[field='check_num']").SetValue(checkNum + num, true);

			//验货数量自动匹配，不允许手输改变
			if (autoEditable > 0) {
				tr.Q("td > edit[field='check_num']").SetState(0, ElementState.STATE_DISABLED, true);
			}

			// When every row matches, the mode returns to 1 and complete is set, which OnClickSort
			// needs when goods scanning is on. Otherwise the barcode is shown with no sound,
			// because type is false.
			if (OnCheckStockNum()) {
				ShowMsg("首单验货完成", 1, true);
				Q("#control_list").SetValue(1, true);
				complete = true;
			} else {
				ShowMsg("条码" + barcode, 1, false);
			}
		}

		//验货数量编辑事件
		[EditValueChanged("[field='check_num']")]
		void OnEditCheckNumChange(Element e) {
			// The oldval attribute keeps the last value handled, so an event with an unchanged
			// value is ignored; when oldval is absent the event always proceeds.
			var beforeVal = e.Attr("oldval");
			var val = e.GetValue().ToString();
			if (beforeVal != null && beforeVal == val) {
				return;
			}

			e.SetAttr("oldval", val, true);

			var td = e.SelectParent("tr", 0);

			// A manual edit can also finish the check, with the same effect as a completing scan.
			if (OnCheckStockNum()) {
				ShowMsg("首单验货完成", 1, true);
				Q("#control_list").SetValue(1, true);
				complete = true;
			}
			e.SetState(ElementState.STATE_FOCUS, 0, true);

		}

		//检查验货数量
		bool OnCheckStockNum() {
			// The result is true only when every non-header goods row has check_num equal to num,
			// so an empty list also gives true.
			bool bCheck = true;
			decimal specNum = new decimal(0);
			decimal checkNum = new decimal(0);

			ForEach((element) => {
				specNum = element.Field("num").GetValue().ToDecimal();
				checkNum = element.Field("check_num").GetValue().ToDecimal();
				if (specNum != checkNum) {
					bCheck = false;
				}
			}, "#goods_list>tr:not(.header)");

			return bCheck;
		}
		#endregion control_list == 1

		/// <summary>
		/// on sort
		/// </summary>
		[Click("#btn_sort")]
		void OnClickSort() {
			// Sorting needs a loaded pick list, a finished check when goods scanning is on, and a
			// weight when weighing is on.
			if (string.IsNullOrEmpty(curPicklistNO)) {
				ShowMsg("请扫描分拣单号", 0, true);
				return;
			}

			if (enableScanGoods && !complete) {
				ShowMsg("分拣前必须验货", 0, true);
				return;
			}

			//拣货结果
			string error = string.Empty;


			string scanWeight = Q("#weight").GetValue().ToString();

			if (enableWeight && string.IsNullOrEmpty(scanWeight)) {
				ShowMsg("请填入重量", 0, true);
				return;
			}

			//创建子过程
			try {
				// The order ids are first staged through sys_import_tmp, then
				// stockout_order_sorted receives the pick list number and switches as query
				// parameters. The error texts of all returned rows are concatenated, and a
				// database error here returns before printing and before the cart is released.
				DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(stockoutList) });
				var matrix = new Dictionary<string, object>() { { "picklist_no", curPicklistNO }, { "enable_print", enablePrint }, { "enable_inspect", enableInspection }, { "type", 1 }, { "enable_weight", enableWeight }, { "weight", scanWeight } };
				var resRowSet = DB.Rows("stockout_order_sorted", new object[] { Window.ToQueryParam(matrix) });
				if (resRowSet.Count > 0) {
					foreach (var row in resRowSet) {
						error += row["error"].ToString();
					}
				}
			} catch (DbException e) {
				ShowMsg(e.ToString(), 0, true);
				return;
			}

			//开启打印功能
			if (enablePrint) {
				// Printing runs once per logistics id in printMap, and each group's error text is
				// appended.
				foreach (KeyValuePair<int, List<long>> kp in printMap) {
					error += PrintStockouts(kp.Value, kp.Key);
				}
			}

			//释放锁
			DB.Exec("stockout_order_release_cart", new object[] { curPicklistNO });

			// Kind 2 plays the success clip, while any collected error text is shown in red as
			// kind 0.
			if (error == string.Empty) {
				ShowMsg("分拣全部完成", 2, true);
			} else {
				ShowMsg(error, 0, true);
			}
			//清空
			Q("#control_list").SetValue(1, true);
			Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0, true);
			complete = false;

			//2015-6-30 配置 分拣成功清空数据
			var listClear = LDB.Cfg.Get("stockout_sales_quick_sort_list_clear",0);
			// The list_clear setting decides whether the goods list, the summary fields and the
			// current pick list number are cleared after sorting; at 0 they stay loaded.
			if (listClear > 0) {
				Q("#goods_list").ListViewClear();
				curPicklistNO = string.Empty;
				S("#trade_info edit").Clear();
			}
		}

		/// <summary>
		/// on click force print
		/// </summary>
		[Click("#btn_force_print")]
		void OnClickForcePrint() {
			// The print state of the orders in stockoutList is set through
			// stockout_order_print_set with mask 2 and all three statuses at 0.
			DB.Exec("stockout_order_print_set", new object[] { new Dictionary<String,object>() {
				{"ids", DB.ImportArray(stockoutList)},
				{"mask", 2},
				{"sendbill_status",0},
				{"logistics_status", 0},
				{"picklist_status", 0}
			} });

			var edtScanNo = Q("#edt_scan_no");
			Q("#txt_tradeerror").SetValue(string.Empty, true);
			edtScanNo.SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, 0, true);

			if (string.IsNullOrEmpty(curPicklistNO) || stockoutList == null || stockoutList.Count == 0) {
				ShowMsg("请扫描分拣单", 0, true);
				return;
			}

			//拣货结果
			string error = string.Empty;

			// Printing here does not depend on the print switch, and pick list sequences without a
			// logistics number are reported as well. For example, sequences 3 and 7 are joined as
			// "3,7" into the message.
			foreach (KeyValuePair<int, List<long>> kp in printMap) {
				error += PrintStockouts(kp.Value, kp.Key);
			}

			if (emptyLogisticsNo.Count != 0) {
				error += "第" + string.Join(",", emptyLogisticsNo) + "单没有物流单号";
			}

			if (!string.IsNullOrEmpty(error)) {
				ShowMsg(error, 0, true);
			}

			//释放锁
			DB.Exec("stockout_order_release_cart", new object[] { curPicklistNO });
		}


		/// <summary>
		/// print stockouts
		/// </summary>
		/// <param name="stockouts"></param>
		/// <param name="logisticsId"></param>
		string PrintStockouts(List<long> stockouts, int logisticsId) {
			// A null setting skips this logistics group and adds no error text.
			PrintOrderCfg orderCfg = StockSalesPrintSettingWindow.Get(this, 2, logisticsId, true, true, true);
			if (orderCfg == null) {
				//Stockout_id:（物流模板未配置这个物流） 
				return string.Empty;
			}

			try {
				PrintTemplate Doc = GetDocByTemplate(orderCfg.template, orderCfg.printer);
				// Each order's data is printed the configured number of copies, all inside one job
				// named after the pick list. After the job ends, the orders are marked printed
				// with the value 258.
				RefValue<int> cartonCount = new RefValue<int>(0);
				List<PrintData> dataArrays = StockSalesPrintWindow.GetBillPrintData(stockouts, Doc, cartonCount, 2);
				Printer printer = Doc.Printer;
				printer.StartJob("分拣单物流单" + curPicklistNO);
				for (int n = 0; n < dataArrays.Count; n++) {
					PrintData data = dataArrays[n];
					for (int c = 0; c < orderCfg.copies; c++) {
						Doc.PrintPages(data.Order, data.Tables);
					}
				}
				printer.EndJob();
				string importArray =  DB.ImportArray(stockouts);
				DB.Exec("stockout_order_printed", new object[] { importArray, 258});
			} catch (DbException e) {
				return e.ToString();
			}
			return string.Empty;
		}

		/// <summary>
		/// setting
		/// </summary>
		[Click("#btn_setting")]
		void OnClickSetting() {
			DoModal("LogisticsPrintSetting");
		}

		/// <summary>
		/// show msg
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="i"></param>
		void ShowMsg(string msg,int i, bool type = true) {
			// i picks the kind: 0 is an error shown in red, and any other value is blue. i also
			// indexes the clips f, n and s, so 0 plays fail, 1 normal and 2 success. A false type
			// only suppresses the sound, and a message box opens only for errors when that switch
			// is on.
			Q("#txt_tradeerror").SetValue(msg, true).SetStyleAttr("color", ((i == 0) ? "red" : "blue"), true);
			if (enableAudio && audio != null && type) {
				audio.Play(new string[]{"f","n","s"}[i],true);
			}
			if (enableMsgbox && i == 0) {
				Alert(msg, false, "云仓WMS");
			}
		}
	}
}
