/*
 * Builds and edits one stock-in order in a window. The header form is "#stockin_order_info" and
 * each goods line is a row of "#goods_list". A source order picked by type (purchase, sales
 * refund, transfer, other) fills the header and the rows. Goods can also come from a spec picker,
 * a barcode scan, row copies or position allocation. Edits mark rows with a "changed" attribute,
 * and a "deleted" attribute on rows the database already knows; SaveOrder checks the order and
 * OrderSave sends both sets as one JSON list through "sys_import_tmp" before the insert or update
 * call. The fields orderType, ownerId, warehouseId and defect are kept in step with the UI and
 * drive the lookups, row matching and checks.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control {
	[Window(View = "stock_in/stockin_new.html", Title = "入库开单", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
	class StockInNewWindow : BaseWindow<Dictionary<string, object>> {
		/// <summary>
		/// Zero means a new, unsaved order: OrderSave then inserts instead of updating, and an
		/// owner or warehouse change clears the list instead of marking rows deleted.
		/// </summary>
		long stockin_id = 0;
		/// <summary>
		/// UID of the goods-list field that last lost focus; OnApplyAll copies that field's value
		/// to every live row.
		/// </summary>
		uint lastChangeUid = 0;
		/// <summary>
		/// Status of a loaded order: 30 or more locks editing in LoadStockinOrder, and 50 or more
		/// blocks row deletion when the window has args.
		/// </summary>
		int orderStatus = 0;
		//错误信息
		private string errorMessage = string.Empty;
		int isPurCheckNum = 0; //是否采购认货
		int isTraCheckNum = 0; //是否调拨认货
		int orderType = 0;			//单据类型
		int ownerId = 0;			//货主id
		int warehouseId = 0;			//仓库id
		/// <summary>
		/// 0 or 1, added to the row selectors so good and defective stock of the same spec stay on
		/// separate rows.
		/// </summary>
		int defect = 0;           //残次品标记
		/// <summary>
		/// When above zero, barcode scans play the "s" or "f" sound, provided audio opened.
		/// </summary>
		int stockinoutScanBarcodeVoice = 0; //入库/出库条码扫描是否开启声音反馈
		private WaveOut audio = new WaveOut();
		protected override void OnLoad()
		{
			//读取配置参数
			isPurCheckNum = DB.Cfg.Get("stockin_purchase_check_num", 0);
			// Both check flags are compared with 1 in SaveOrder to cap num at expect_num for
			// transfer (type 6) and purchase (type 2) orders.
			isTraCheckNum = DB.Cfg.Get("stockin_transfer_check_num", 0);
			stockinoutScanBarcodeVoice = DB.Cfg.Get("stockinout_scan_barcode_voice", 0);
			
			// The last chosen order type comes from local config, since OnSelectTypeChange stores
			// it there.
			orderType = LDB.Cfg.Get("stockin_order_src_type", 0);
			this.Q("#stock_in_type").SetValue(orderType, true);

			// Needs orderType already set, because it enables the owner list or the select-order
			// button by type.
			UpdateUIByOrderType();

			// args is non-null only when an order is opened: an existing one by "stockinId", a new one
			// for the source order of a quality check ("quality_id", "defect") or of an arrival
			// ("arrival_id").
			if (args != null)
			{
				if (args.ContainsKey("quality_id"))
				{
					// The defect flag must be set before the rows are bound, since later spec and
					// barcode lookups in this window use it.
					defect = args["defect"].ToBool() ? 1 : 0;
					LoadSrcOrder(DB.Row("quality_order_get", args["quality_id"]));
				}
				else if (args.ContainsKey("arrival_id"))
				{
					LoadSrcOrder(DB.Row("stockin_arrival_get", args["arrival_id"]));
				}
				else
				{
					// Any args without a source key are read as an existing order to load by id.
					LoadStockinOrder(args["stockinId"].ToLong());
				}
				//最大化
				this.ShowWindow(3);
			}

			//WaveOut
			try {
				// On a load or open failure audio is set to null; every Play call checks for null,
				// so scanning still works without sound.
				audio.Load('s', "/wav/success.wav");
				audio.Load('f', "/wav/fail.wav");
				audio.Open();
			}
			catch (Exception ex) {
				audio = null;
				Alert("打开WAV文件失败:" + ex, false, "仓储管理系统");
			}

		}

		protected override void OnUnload () {
			// Runs when the window closes and releases the player opened in OnLoad.
			if(this.audio != null) this.audio.Close();
			this.audio = null;
		}

		/// <summary>
		/// Loads a saved order: binds the header, copies type, status, owner and warehouse into the
		/// fields, binds the detail rows and locks fields that can't change on a saved order.
		/// </summary>
		private void LoadStockinOrder(long id) {
			stockin_id = id;
			var orderEl = Q("#stockin_order_info");

			
			var dbRow = DB.Row("stockin_order_get_by_stockin_id", stockin_id);
			orderEl.Bind(dbRow);

			// These fields drive the check rules, the spec and barcode lookups and the position
			// menu, so they must match the loaded row.
			orderType = dbRow["src_order_type"].ToInteger();
			orderStatus = dbRow["status"].ToInteger();
			ownerId = dbRow["owner_id"].ToInteger();
			warehouseId = dbRow["warehouse_id"].ToInteger();

			//单据类型
			var srcOrderId = dbRow["src_order_id"];
			var goodsCount = dbRow["goods_count"];

			Q("#goods_count").SetValue(goodsCount, true);
			// A loaded order hides the reset button; SaveOrder shows it again after a plain save.
			Q("#btn_reset").SetStyleAttr("display", "none", true);

			var warehouse = dbRow["warehouse_id"];


			//从业务单据来的入库单控制不能修改一些数据
			S("#stock_in_type,#btn_select_order,#warehouse_list,#owner_list").SetState(ElementState.STATE_DISABLED);

			//货品列表
			Q("#goods_list").DbBind("stockin_order_detail_new_get_by_stockinid", stockin_id);

			//已经完成的入库单禁用编辑功能
			if (orderStatus >= 30) {
				// At status 30 or more the header, barcode box, row widgets and cells are all
				// locked, making the order read-only in this window.
				Q("#stockin_order_info").SetState(ElementState.STATE_DISABLED, 0);
				Q("body .flat_bar").SetStyleAttr("display", "none", true);

				Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);
				S("#goods_list widget,#goods_list input,#goods_list button").SetState(ElementState.STATE_DISABLED);
				S("#goods_list >tr[edit]>td").SetState(ElementState.STATE_READONLY);
				S("#goods_list >tr [field=position_id]").SetState(ElementState.STATE_READONLY);
			}

			// The temp-position menu lists positions of the order's warehouse, here taken from the
			// loaded row.
			Q("#mnu_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", warehouse, 1);

			// Recomputes the total from the bound rows instead of trusting goods_count.
			this.OnUpdateTotal();
		}

		/// <summary>
		/// A new order for the source order that a quality check or an arrival row names: the
		/// row fills the order info, the source order's goods are bound as a picked order's are.
		/// </summary>
		private void LoadSrcOrder(Row row) {
			// The header is bound from the source row directly; orderType, owner and warehouse are
			// copied before BindSrcGoods runs, which reads warehouseId for the position menu.
			Q("#stockin_order_info").Bind(row);
			orderType = row["src_order_type"].ToInteger();
			ownerId = row["owner_id"].ToInteger();
			warehouseId = row["warehouse_id"].ToInteger();
			BindSrcGoods(orderType, row["src_order_id"]);
		}

		/**
		 * 更新总计
		 */
		private void OnUpdateTotal() {
			// Sums num over rows that are not headers or deleted, skipping any row whose num cell
			// is marked invalid; rows of 2, 5 and one invalid give 7.
			decimal goodsCount = 0;
			ForEach((element) => {
				//处理NULL
				if(element.Q("td[field='num'][invalid]") == null) {
					var tmpField = element.Field("num").GetValue();
					if(tmpField == null) {
						tmpField = (decimal)0;
					} else {
						tmpField = tmpField.ToDecimal();
					}

					goodsCount += element.Field("num").GetValue().ToDecimal();
				}
			}, "#goods_list > tr:not(.header):not([deleted])");
			// Written with four decimals through the ToString(4) helper.
			Q("#goods_count").SetValue(goodsCount.ToString(4));
		}

		[Click("#btn_flag")]
		void OnClickFlag() {
			// Opens the flag editor, then refreshes the flag list so new flags show at once.
			DoModal<FlagWindow, int>(null, 11);
			Q("#stockin_flag").Xcall("refresh");
		}

		[Click("#btn_select_order")]
		void OnClickSelectOrder() {
			// Zero means no type is chosen; no source order can be picked without one.
			int inOrderType = Q("#stock_in_type").GetValue().ToInteger();
			if(inOrderType == 0) {
				Alert("请先选择入库类型");
				return;
			}

			// The same dictionary is passed to the select window and read back after it, so the
			// window returns the chosen order's values in it.
			var args = new Dictionary<string, object>() {
				{"status", new List<int>() {40, 50}}
			};

			// Types 2, 4 and 7 keep the status filter 40 or 50; transfers replace it with 50, 60
			// or 70 and a type value of 2; any cancel returns before the form is touched.
			switch(inOrderType) {
				//采购入库单
				case 2:
					if(DoModal<PurchaseOrderSelectWindow, Dictionary<string, object>>(null, args) != 1) return;
					break;

				//销售退货入库单
				case 4:
					if(DoModal<SalesRefundOrderSelectWindow, Dictionary<string, object>>(null, args) != 1) return;
					break;

				//调拨入库单
				case 6:
					//读取已通过仓库调拨单
					args = new Dictionary<string, object>() {
						{"status", new List<int>() {50, 60, 70}},
						{"type", 2}
					};

					if (DoModal<StockTransferOrderSelectWindow, Dictionary<string, object>>(null, args) != 1) return;
					break;

				//其他入库单
				case 7:
					if (DoModal<OtherStockintSelectWindow, Dictionary<string, object>>(null, args) != 1) return;
					break;
			}

			object orderNo, ordermsNo;

			var orderEl = Q("#stockin_order_info");

			// The keys read here come from the select window; ownerId and warehouseId are updated
			// before BindSrcGoods uses warehouseId.
			orderNo = args["orderNo"];
			ordermsNo = args["orderOmsNo"];
			ownerId = args["ownerId"].ToInteger();
			warehouseId = args["warehouseId"].ToInteger();

			Q("#edt_order").SetValue(orderNo, true);
			// The source order id is kept in a hidden field; SaveOrder reads it for the refund
			// duplicate check.
			Q("#tmp_src_order_id").SetValue(args["orderId"], true);

			orderEl.Field("owner_id").SetValue(ownerId, true);
			// The warehouse is fixed by the source order, so the list is disabled after being set.
			orderEl.Field("warehouse_id").SetValue(warehouseId, true).SetState(ElementState.STATE_DISABLED, 0, true);
			orderEl.Field("post_fee").SetValue(args["postFee"]);
			orderEl.Field("other_fee").SetValue(args["otherFee"]);
			orderEl.Field("logistics_id").SetValue(args["logisticsId"]);
			orderEl.Field("logistics_no").SetValue(args["logisticsNo"]);
			orderEl.Field("remark").SetValue(args["remark"]);
			orderEl.Field("modified").SetValue(args["modified"]);
			orderEl.Field("src_oms_no").SetValue(ordermsNo);

			BindSrcGoods(inOrderType, args["orderId"]);
		}

		/// <summary>
		/// Binds the goods of the source order of the given type and marks them for the save.
		/// </summary>
		private void BindSrcGoods(int inOrderType, object orderId) {
			// The same type codes as OnClickSelectOrder choose the query; any other type binds no
			// rows.
			switch(inOrderType) {
				case 2:
					Q("#goods_list").DbBind("stockin_order_by_purchase", orderId);
					break;

				case 4:
					Q("#goods_list").DbBind("stockin_order_by_sales_refund", orderId);
					break;

				case 6:
					Q("#goods_list").DbBind("stockin_order_by_transfer", orderId);
					break;

				case 7:
					Q("#goods_list").DbBind("stockin_order_by_other_in", orderId);
					break;
			}

			//货位
			Q("#mnu_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", warehouseId, 1);

			// The total is computed before the rows are marked changed; marking doesn't alter num.
			OnUpdateTotal();

			//标记已变更
			S("#goods_list>tr:not(.header)").SetAttr("changed", "1");
		}

		[Command("#mnu_temp_position > li")]
		void OnCommandTempPosition(Element e)
		{
			// Menu items carry the position id in "value"; zero or missing does nothing.
			int position_id = e.AttrInt("value", 0);
			if (position_id > 0) {
				var goodsList = Q("#goods_list");
				// Applies to every non-header row, deleted ones included, and marks each changed
				// so the new position is saved.
				goodsList.ForEach((element) => {
					element.Field("position_id").SetValue(position_id, true);
					element.SetAttr("changed", "1", true);
				}, "tr:not(.header)");
			}
		}

		//分配强制货位与临时货位
		[Command("#alloc_position > li")]
		void OnCommanAllocPosition(Element el)
		{
			// Value 1 does nothing here; other values are sent as the allocation type.
			int alloc_position_type = el.AttrInt("value", 0);
			if (alloc_position_type == 1) {
				return;
			}
			var goodsList = Q("#goods_list");
			// The header row counts as a child, so fewer than two children means no goods.
			if (goodsList.ChildrenCount < 2)
			{
				Alert("货品列表为空,请选择货品再进行货位分配");
				return;
			}

			//修改结果保存到sys_import_tmp
			var detailParams = new List<object>();
			var errorFlag = false;
			var markedRows = new List<Element>();
			// Each live row goes into the detail list with its fields. A row with num other than
			// zero is marked "deleted" if it has a rec_id or source detail id, otherwise
			// "bDeleted"; allocation results later replace these rows.
			goodsList.ForEach(element => {
				var dataDic = element.Inputs("[field]:not([not_used])");
				var recId = element.RecId();
				dataDic["spec_id"] = element.GetData("spec_id", 0);
				dataDic["src_order_detail_id"] = element.GetData("src_order_detail_id", 0);
				decimal num = element.Field("num").GetValue().ToDecimal();

				if(num != 0) {
					//有rec_id交易GUI删除,没有则交由程序
					if (recId > 0 || element.GetData("src_order_detail_id", 0) > 0) {
						element.SetAttr("deleted", string.Empty, true).SetState(0, ElementState.STATE_CHECKED, true);
						markedRows.Add(element);
					} else {
						element.SetAttr("bDeleted", 1, true);
					}
				} else {
					// A zero quantity stops allocation after the loop; rows marked so far are
					// unmarked again.
					errorFlag = true;
				}
				//保质期为空且有效期未填时,以生产日期作为有效期
				if (dataDic["validity_days"].ToString() == string.Empty && dataDic["expire_date"].ToString() == "0000-00-00")
				{
					// With no validity days and the "0000-00-00" placeholder as expire date, the
					// production date is sent as the expire date.
					dataDic["expire_date"] = dataDic["production_date"];
				}

				// Each entry is rec_id, the row's fields as a query string and 0, the same shape
				// OrderSave uses for changed rows.
				detailParams.Add(new object[] {
					recId,
					Window.ToQueryParam(dataDic),
					0
				});
			}, "tr:not([deleted]):not(.header)");

			if (errorFlag)
			{
				// Undo the marks so the list looks as before the click.
				foreach (var markedRow in markedRows) markedRow.RemoveAttr("deleted", true);
				S("#goods_list tr[bDeleted]").RemoveAttr("bDeleted");
				Alert("货品列表中有数量为0的货品，请填写数量再分配货位");
				return;
			}
			var formDic = Q("#stockin_order_info").Inputs("[field]:not([not_update]):not([not_insert])");
			var queryParam = Window.ToQueryParam(formDic);

			// The detail list goes through the temp import first; the allocation call runs on the
			// header fields and the type.
			DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(detailParams) });
			RowSet dbRowSet = null;
			try {
				dbRowSet = DB.Rows("stockin_order_alloc_position", queryParam, alloc_position_type);

				// Only after a successful call are the "bDeleted" rows removed; on a database
				// error both marks are undone.
				S("#goods_list tr[bDeleted]").Destroy();
			}
			catch (DbException ex) {
				foreach (var markedRow in markedRows) markedRow.RemoveAttr("deleted", true);
				S("#goods_list tr[bDeleted]").RemoveAttr("bDeleted");
				this.ShowException(ex);
				return;
			}

			int spec_id;
			int defect;
			int position_id;
			int batch_id;
			string expire_date;
			int error_code;
			Element goodsTemp = Q("#goods_list_temp > tr");
			Element currentTr = null;

			var errorList = new List<Row>();
			foreach (var row in dbRowSet)
			{
				spec_id = row["spec_id"].ToInteger();
				defect = row["defect"].ToInteger();
				position_id = row["position_id"].ToInteger();
				batch_id = row["batch_id"].ToInteger();
				expire_date = row["expire_date"].ToString();
				error_code = row["error_code"].ToInteger();

				//记录错误
				if(error_code != 0)
				{
					errorList.Add(row);
				}

				// A result row matches an existing row only when spec, position, batch, expire
				// date and defect all agree; otherwise a new row is cloned from the template.
				var tr = Q(
					string.Format("#goods_list >tr[data-spec_id={0}][data-position_id='{1}'][data-batch_id={2}][data-expire_date='{3}'][data-defect={4}]", 
					spec_id, position_id, batch_id, expire_date, defect));
				if (tr == null)
				{
					var n = goodsTemp.Clone();
					// New rows get rec_id 0 and are marked changed, so the save inserts them.
					n.AppendTo(goodsList, true).Bind(row, string.Empty, "goods_spec_stockin_select").SetAttr("rec_id", 0, true).SetAttr("changed", "1", true);
				}
				else
				{
					// A matched row is revived and its num replaced, not added to, by the
					// allocated quantity.
					tr.RemoveAttr("deleted", true);

					//更新数量/箱数
					decimal unitRatio = tr.GetData("unit_ratio", string.Empty).ToDecimal();
					tr.Field("num").SetValue(row["num"].ToString(), true);
					if (unitRatio == 0)
					{
						tr.Field("box_num").SetValue(string.Empty, true);
					}
					else
					{
						// box_num is num over unit_ratio, e.g. 24 at a ratio of 6 gives 4; a zero
						// ratio clears box_num.
						tr.Field("box_num").SetValue((row["num"].ToDecimal() / unitRatio).ToString(4), true);
					}

					tr.SetAttr("changed", 1, true);
					currentTr = tr;
				}
			}

			//添加的内容在一页上看不见..刷新一下
			if (currentTr != null)
			{
				goodsList.Xcall("unselect_all");
				currentTr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false);
			}

			OnUpdateTotal();
			// Result rows with a nonzero error_code are listed by spec number and message after
			// the list is updated.
			if(errorList.Count > 0) {
				var errorList_params = new ErrorListParams {
					Title = "入库单分配货位错误列表",
					Key = "spec_id",
					Head = new TupleList() {
						{ "spec_no", "商家编码" },
						{ "error_message", "错误原因" }
					},
					Rows = errorList
				};
				ErrorListWindow.Show(this, errorList_params);
			}
		}

		[Click("#btn_add_spec")]
		private void OnClickAddSpec()
		{
			var orderNum = Q("#edt_order").GetValue().ToString();
			
			// Type 9 needs no source order; every other type needs one picked first.
			if(orderNum.Length == 0 && orderType != 9) {
				Alert("选择要入库的业务单据");
				return;
			}

			if (warehouseId <= 0)
			{
				Alert("请选择入库仓库");
				return;
			}

			if (ownerId <= 0)
			{
				Alert("请选择货主");
				return;
			}

			var args = new Dictionary<string, object>();
			args["owner_id"] = ownerId;
			args["warehouse_id"] = warehouseId;

			// The picker gets owner and warehouse and returns parallel lists "specids" and "nums".
			if (DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, args) != 1) return;

			var goodsList = Q("#goods_list");
			Element goodsTemp = Q("#goods_list_temp > tr");
			Element currentTr = null;

			var specIds = (List<object>)args["specids"];
			var nums = (List<object>)args["nums"];

			for(var i=0; i< specIds.Count; i++)
			{
				var spec_id = (int)specIds[i];
				// Matches only rows of the same spec and defect with position 0, so rows already
				// given a position aren't merged into.
				var trEl = Q(string.Format("#goods_list > tr[data-spec_id={0}][data-defect={1}][data-position_id=0]", spec_id, defect));

				if (trEl == null)
				{
					var row = DB.Row("goods_spec_stockin_select", new Dictionary<string, object>() {
						{ "spec_id", spec_id },
						{ "defect", defect }
					});
					// Returns on the first spec missing in the warehouse; rows added for earlier
					// specs in the loop stay.
					if (row == null) {
						Alert("货品在该仓库不存在");
						return;
					}

					var t = goodsTemp.Clone();
					t.AppendTo(goodsList, true).Bind(row, string.Empty, "goods_spec_stockin_select").SetAttr("rec_id", 0, true).SetAttr("changed", "1", true).Field("num").SetValue(nums[i], true);
					currentTr = t;
				}
				else
				{
					trEl.RemoveAttr("deleted", true);

					decimal unitRatio = trEl.GetData("unit_ratio", string.Empty).ToDecimal();
					decimal TotalNum = trEl.Field("num").GetValue().ToDecimal();

					//更新数量/箱数
					trEl.Field("num").SetValue((TotalNum + nums[i].ToDecimal()).ToString(4), true);
					if (unitRatio == 0)
					{
						trEl.Field("box_num").SetValue(string.Empty, true);
					}
					else
					{
						trEl.Field("box_num").SetValue(((TotalNum + nums[i].ToDecimal()) / unitRatio).ToString(4), true);
					}

					trEl.SetAttr("changed", 1, true);
					currentTr = trEl;
				}
			}

			//添加的内容在一页上看不见..刷新一下
			if (currentTr != null)
			{
				goodsList.Xcall("unselect_all");
				currentTr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false);
			}
			OnUpdateTotal();
		}

		[MouseClick("#btn_add_spec_good")]
		void OnClickAddSpecGood() {
			// Sets the defect flag OnClickAddSpec reads for lookup and matching.
			defect = 0;
			this.OnClickAddSpec();
		}

		[MouseClick("#btn_add_spec_bad")]
		void OnClickAddSpecBad() {
			defect = 1;
			this.OnClickAddSpec();
			// Reset so later barcode scans and adds are for good stock again.
			defect = 0;
		}

		[DblClickTR("#goods_list")]
		[Click("#btn_delete")]
		void OnClickDelete() {
			// With args present, orders at status 50 or more keep their rows.
			if (args != null && orderStatus.ToInteger() >= 50) return;
			var goodsList = Q("#goods_list");

			if (goodsList.Q("tr:checked") == null)
			{
				Alert("请选择单品");
				return;
			}

			if (!Confirm("确定要删除所选单品吗?")) return;

			//如果有ID，则交易GUI设置该行删除,如果没有，则程序设置该行删除
			goodsList.ForEach( (element) => {
				if (element.RecId() > 0 || element.GetData("src_order_detail_id", 0) > 0)
				{
					element.SetAttr("deleted", string.Empty, true).SetState(0, ElementState.STATE_CHECKED, true);
				}
				else
				{
					element.SetAttr("bDeleted", 1, true);
				}
			}, "tr:not(.header):checked");
			S("#goods_list tr[bDeleted]").Destroy();
			OnUpdateTotal();
		}

		/**
		 * 更改货主 
		 */
		[SelectChanged("#owner_list")]
		void OwnerChanged(Element e) {
			//如果选择了仓库和货主要重新选择产品
			if (Q("#goods_list >tr:not([deleted]):not(.header)") != null)
			{
				// On decline the list is set back to the saved ownerId and nothing else changes.
				if (!Confirm("更改货主之后, 需要重新选择入库的货品, 是否继续?"))
				{
					Q("#owner_list").SetValue(ownerId, true);
					return;
				}
				
			}

			// A new order just clears the list; a saved one marks every row deleted so the save
			// removes its old lines.
			if (stockin_id == 0)
			{
				Q("#goods_list").ListViewClear();
			}
			else
			{
				this.S("#goods_list >tr:not(.header)").SetAttr("deleted");
			}

			// ownerId is taken from the list only after the rows are dealt with.
			ownerId = Q("#owner_list").GetValue().ToInteger();
			this.OnUpdateTotal();
		}

		/**
		 * 更改仓库 
		 */
		[SelectChanged("#warehouse_list")]
		void warehouseChanged(Element e) {
			//如果选择了仓库和货主要重新选择产品
			if (Q("#goods_list >tr:not([deleted]):not(.header)") != null)
			{
				if (!Confirm("更改仓库之后, 需要重新选择入库的货品, 是否继续?"))
				{
					// On decline the list is set back to warehouseId and nothing else changes.
					Q("#warehouse_list").SetValue(warehouseId, true);
					return;
				}
				
			}

			if (stockin_id == 0)
			{
				Q("#goods_list").ListViewClear();
			}
			else
			{
				this.S("#goods_list >tr:not(.header)").SetAttr("deleted");
			}

			// Updated before rebinding the position menu, which lists positions of this warehouse.
			warehouseId = Q("#warehouse_list").GetValue().ToInteger();		

			//修改了仓库，更新货位坐标
			Q("#mnu_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", warehouseId, 1);

			this.OnUpdateTotal();
		}

		/**
		 * 更改生产日期
		 */
		[SelectChanged("[field='production_date']")]
		void productDateChanged(Element e) {
			Element selectTr = e.SelectParent("tr");
			string productDate = selectTr.Q("[field=production_date]").GetValue().ToString();
			string expireDate = selectTr.Q("[field=expire_date]").GetValue().ToString();

			// "0000-00-00" stands for an unset date; with no expire date there are no validity
			// days to compute.
			if (expireDate.Equals("0000-00-00"))
			{
				//生产日期修改的话,保质期的自动计算也不需要
				return;
			}
			caculateValidityDays(selectTr, productDate, expireDate);
		}

		/**
		 * 更改过期日期
		 */
		[SelectChanged("[field='expire_date']")]
		void expireDateChanged(Element e) {
			Element selectTr = e.SelectParent("tr");
			string productDate = selectTr.Q("[field=production_date]").GetValue().ToString();
			string expireDate = selectTr.Q("[field=expire_date]").GetValue().ToString();

			// The same rule from the other side: no production date, no validity days.
			if (productDate.Equals("0000-00-00"))
			{
				//过期日期修改的话,不需要重新计算保质期
				return;
			}
			caculateValidityDays(selectTr, productDate, expireDate);
		}

		private void caculateValidityDays (Element selectTr, String productDate, String expireDate) {
			// The two dates' difference in whole days becomes validity_days; an expire date ten
			// days after production gives 10, one before it gives 0.
			DateTime pDate = Convert.ToDateTime(productDate);
			DateTime eDate = Convert.ToDateTime(expireDate);
			TimeSpan sp = eDate.Subtract(pDate);
			int days = sp.Days;
			if (days < 0) {
				selectTr.Q("[field=validity_days]").SetValue(0, true);
				return;
			}
			
			selectTr.Q("[field=validity_days]").SetValue(days, true);
		}

		/**
		 * 全部应用
		 **/
		[Click("#btn_apply_all")]
		void OnApplyAll () {
			// The element comes from the UID saved on focus loss; nothing happens if none was
			// saved or it is gone.
			var currentEl = Element.ElementByUID(this.Hwnd(), lastChangeUid);
			if (currentEl == null) {
				return;
			}

			var field = currentEl.Attr("field");
			if (field == null) {
				return;
			}

			// A remark is copied as is, with no derived fields.
			if (field.Equals("remark")) {
				S("#goods_list>tr:not([deleted]):not(.header) [field=remark]").SetValue(currentEl.GetValue());
				S("#goods_list>tr:not([deleted]):not(.header)").SetAttr("changed", "1");
				return;
			}

			string tmpString = null;
			tmpString = currentEl.GetValue().ToString();
			// Dates also recompute validity days, num and box_num recompute each other by
			// unit_ratio, batch and position are copied; other fields are skipped.
			ForEach((element) => {
				switch (field) {
					case "production_date": {
						editProduction(element, tmpString);
						break;
					}
					case "expire_date": {
						editExprieDate(element, tmpString);
						break;
					}
					case "num": {
						editNum(element, tmpString);
						break;
					}
					case "box_num": {
						editBoxNum(element, tmpString);
						break;
					}
					case "batch_id":
					case "position_id": {
						element.Q("[field=" + field + "]").SetValue(tmpString, true);
						break;
					}
					default: {
						break;
					}
				}
			}, "#goods_list>tr:not([deleted]):not(.header)");

			// Every live row is marked changed so the copied values are saved.
			S("#goods_list>tr:not([deleted]):not(.header)").SetAttr("changed", "1");
			OnUpdateTotal();
		}

		private void editNum (Element element, String tmpString) {
			// num is set from the text, then box_num is num over unit_ratio; with a zero ratio
			// box_num is left as it was.
			element.Q("[field=num]").SetValue(tmpString.ToDecimal(), true);
			decimal unitRatio = element.GetData("unit_ratio", string.Empty).ToDecimal();
			if (unitRatio == 0) {
				return;
			}
			element.Field("box_num").SetValue((tmpString.ToDecimal() / unitRatio).ToString(4), true);
		}

		private void editBoxNum (Element element, String tmpString) {
			element.Q("[field=box_num]").SetValue(tmpString.ToDecimal(), true);
			decimal unitRatio = element.GetData("unit_ratio", string.Empty).ToDecimal();
			if (unitRatio == 0) {
				return;
			}
			// Inverse of editNum: 3 boxes at unit_ratio 12 give num 36.
			element.Field("num").SetValue((tmpString.ToDecimal() * unitRatio).ToString(4), true);
		}

		private void editProduction (Element element, String tmpString) {
			element.Q("[field=production_date]").SetValue(tmpString, true);
			//更改了生产日期,如果保质期不为空,则重新计算,否则不计算
			string expireDate = element.Q("[field=expire_date]").GetValue().ToString();
			// Validity days are only recomputed when an expire date is set.
			if (expireDate.Equals("0000-00-00")) {
				return;
			}
			caculateValidityDays(element, tmpString, expireDate);
		}

		private void editExprieDate (Element element, String tmpString) {
			element.Q("[field=expire_date]").SetValue(tmpString, true);
			//更改了过期时间,保质期为null,生产日期有值才重新计算,否则不重新计算
			string  productDate = element.Q("[field=production_date]").GetValue().ToString();
			// Validity days are only recomputed when a production date is set.
			if (productDate.Equals("0000-00-00")) {
				return;
			}
			caculateValidityDays(element, productDate, tmpString);
		}

		/**
		 * 保存LostFocus的ID用于"应用",应用完成后, 刷新一下
		 */
		[LostFocus("#goods_list > tr [field]")]
		void OnLostFocus(Element el) {
			// Saved for the apply-all button, which acts on the last field the user left.
			lastChangeUid = el.UID;
		}

		[Click("#btn_copy_num")]
		void OnCopyNum() {
			//标记已变更
			this.S("#goods_list>tr:not(.header)").SetAttr("changed", "1");
			//复制期望数量到实发数, 不考虑其他字段
			ForEach((element) => {
				var expectNum = element.Field("expect_num").GetValue().ToDecimal();
				// A negative expected amount is copied as 0.
				if (expectNum < 0) expectNum = 0;
				element.Field("num").SetValue(expectNum, true);

				decimal unitRatio = element.GetData("unit_ratio", string.Empty).ToDecimal();
				if (unitRatio == 0)
				{
					// With a zero ratio box_num is left unchanged; num is already set.
					return;
				}

				//更新箱数
				element.Field("box_num").SetValue((expectNum / unitRatio).ToString(4), true);
			}, "#goods_list>tr:not([deleted]):not(.header)");

			OnUpdateTotal();
		}

		[Click("#btn_barcode")]
		void OnClickBarcode() {
			var orderNum = (string)Q("#edt_order").GetValue();
			
			// The same preconditions as OnClickAddSpec: a source order unless type 9, then a
			// warehouse and an owner.
			if (orderNum.Length == 0 && orderType!=9) {
				Alert("选择要入库的单据");
				return;
			}

			if (warehouseId <= 0)
			{
				Alert("请选择入库仓库");
				return;
			}
			if (ownerId <= 0)
			{
				Alert("请选择货主");
				return;
			}

			string barcode = ((string)Q("#edt_barcode").GetValue()).Trim();
			// The box is cleared before the lookup so the next scan starts empty whatever happens.
			Q("#edt_barcode").SetValue(string.Empty, true);
			if (barcode.ToString().Length == 0) {
				if (stockinoutScanBarcodeVoice > 0 && this.audio != null) {
					audio.Play("f", true);
				}
				return;
			}

			int spec_id = 0;
			decimal goodsNum = 0;
			try
			{
				// The barcode is resolved for the current owner to a spec and a quantity per scan.
				var row = UtilsFunction.GetGoodsByBarcode(this, barcode, ownerId);
				if (row == null)
				{
					Alert("没找到该条码对应的货品");
					Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
					if (stockinoutScanBarcodeVoice > 0 && this.audio != null) {
						audio.Play("f", true);
					}
					return;
				}

				spec_id = row["spec_id"].ToInteger();
				goodsNum = row["num"].ToDecimal();
			}
			catch (DbException ex)
			{
				this.ShowException(ex);
				return;
			}

			Element goodsList = Q("#goods_list");
			Element goodsTemp = Q("#goods_list_temp >tr");
			Element currentTr = null;


			// Matches by spec and defect at any position, unlike OnClickAddSpec, which only merges
			// into rows with position 0.
			var trEl = Q(string.Format("#goods_list > tr[data-spec_id={0}][data-defect={1}]", spec_id, defect));
			if (trEl == null)
			{
				var row = DB.Row("goods_spec_stockin_select", new Dictionary<string, object>() {
						{ "spec_id", spec_id },
						{ "defect", defect }
					});
				if (row == null)
				{
					Alert("货品在该仓库不存在！");
					return;
				}
				var t = goodsTemp.Clone();
				t.AppendTo(goodsList, true).Bind(row, string.Empty, "goods_spec_stockin_select").SetAttr("rec_id", 0, true).SetAttr("changed", "1", true).Field("num").SetValue(goodsNum, true);
				currentTr = t;
			}
			else
			{
				trEl.RemoveAttr("deleted", true);

				decimal unitRatio = trEl.GetData("unit_ratio", string.Empty).ToDecimal();
				decimal TotalNum = trEl.Field("num").GetValue().ToDecimal();

				//更新数量/箱数
				trEl.Field("num").SetValue((TotalNum + goodsNum).ToString(4), true);
				if (unitRatio == 0)
				{
					trEl.Field("box_num").SetValue(string.Empty,true);
				}
				else
				{
					trEl.Field("box_num").SetValue(((TotalNum + goodsNum) / unitRatio).ToString(4),true);
				}

				trEl.SetAttr("changed", 1, true);
				currentTr = trEl;
			}

			//框选那个下面，高亮当前记录
			if (currentTr != null)
			{
				goodsList.Xcall("unselect_all");
				currentTr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false);
			}

			// The success sound plays only after a row was added or updated.
			if (stockinoutScanBarcodeVoice > 0 && this.audio != null) {
				audio.Play("s", true);
			}

			this.OnUpdateTotal();
		}

		[Command("#mnu_copy")]
		void OnCommadCopy() {
			var goodsList = Q("#goods_list");
			// Only the first checked row is copied.
			var tr = goodsList.Q("> tr:checked");
			if (tr == null) {
				Alert("请选择货品");
				return;
			}

			//复制了那条记录，但是还要修改货位
			var newTr = tr.Clone();
			// The copy gets rec_id 0 and is marked changed so it saves as a new line.
			newTr.AppendTo(goodsList, true).SetAttr("rec_id", 0, true).SetAttr("changed", 1, true);
			// The position value is copied explicitly onto the clone so the new line can then be
			// moved to another position.
			newTr.Field("position_id").SetValue(tr.Field("position_id").GetValue(), true);

			OnUpdateTotal();
		}

		/**
		 * 保存订单
		 */
		[Click("#btn_save")]
		void OnClickSave() {
			// Saves without submitting; validation still needs at least one row.
			this.SaveOrder(false, true);
		}

		/**
		 * 保存并提交订单
		 */
		[Click("#btn_submit")]
		void OnClickSubmit() {
			// Submitting also refuses rows with num 0.
			this.SaveOrder(true, true);
		}

		/**
		 * 重置
		 */
		[Click("#btn_reset")]
		void OnClickReset() {
			var orderEl = Q("#stockin_order_info");
			var goodsList = Q("#goods_list");

			// Clears the rows, header fields and the three id fields, returning to a blank new
			// order.
			goodsList.ListViewClear();

			//重置到开始的状态
			Q("#edt_order").SetValue(string.Empty, true);
			Q("#stockin_flag").SetValue(0, true);
			Q("#owner_list").SetValue("0", true);
			Q("#warehouse_list").SetValue("0", true);
			Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED, true);
			orderEl.Field("post_fee").SetValue("0.0", true);
			orderEl.Field("other_fee").SetValue("0.0", true);
			orderEl.Field("remark").SetValue("", true);
			orderEl.Field("logistics_no").SetValue("", true);
			orderEl.Field("src_order_type").SetState(0, ElementState.STATE_DISABLED, true);
			orderEl.Field("src_order_id").SetValue(0, true);
			orderEl.Field("src_order_no").SetValue(string.Empty, true);
			orderEl.Field("src_oms_no").SetValue(string.Empty, true);

			stockin_id = 0;
			ownerId = 0;
			warehouseId = 0;

			// Enables or disables controls for the still current orderType.
			UpdateUIByOrderType();

			Q("#goods_count").SetValue("0.00", true);
		}

		//保存订单
		private void SaveOrder (bool isSubmit ,bool isEndDialog=false) {
			// Checks run in order: form validation, warehouse, owner, header fees, each row's num,
			// row count, quantity caps, refund duplicates; the first failure alerts and stops.
			if (!this.Validate()) return;

			if(warehouseId <= 0)
			{
				Alert("请选择入库仓库");
				return;
			}
			if(ownerId <= 0)
			{
				Alert("请选择货主");
				return;
			}
			
			 
			if (Q("#stockin_order_info").Q("edit[field='post_fee'][invalid],edit[field='other_fee'][invalid]") != null)
			{
				Alert("入库单相关数据录入不是有效数字");
				return;
			}

			//货品明细
			var goodsList = Q("#goods_list");
			var count = 0;
			try
			{
				// The lambda throws to stop the walk at the first bad row; the catch turns that
				// into an alert.
				goodsList.ForEach((element) =>
				{
					if (element.Q("td[field='num'][invalid]") != null)
					{
						throw new Exception("入库货品相关数据录入不是有效数字");
					}

					if (isSubmit)
					{
						if (element.Field("num").GetValue().ToDecimal().Equals(0m))
						{
							throw new Exception("入库数量不能为0");
						}
					}

					count++;
				}, "tr:not([deleted]):not(.header)");
			}
			catch(Exception ex)
			{
				Alert(ex.Message);
				return;
			}
			// Live rows are counted, so a list of only deleted rows can't be saved.
			if (count == 0)
			{
				Alert("请选择入库货品");
				return;
			}

			//判断调拨数量和认货数量6
			if (orderType == 6 && isTraCheckNum == 1)
			{
				var goodsTrEl = Q("#goods_list").Rows();
				foreach (var tr in goodsTrEl)
				{
					// Each live row's num must not exceed expect_num: expected 10 with num 12
					// stops the save and focuses that cell.
					if(tr.Attr("deleted") == null && tr.Field("expect_num").GetValue().ToDecimal() < tr.Field("num").GetValue().ToDecimal())
					{
						Alert("调入数量不能超出调出数量");
						tr.Field("num").SetState(ElementState.STATE_FOCUS,0,true);
						return;
					}
				}
			}else if (orderType == 2 && isPurCheckNum == 1)
			{
				var goodsTrEl = Q("#goods_list").Rows();
				foreach (var tr in goodsTrEl)
				{
					if (tr.Attr("deleted") == null && tr.Field("expect_num").GetValue().ToDecimal() < tr.Field("num").GetValue().ToDecimal())
					{
						Alert("采购入库数量不能超出预期数量");
						tr.Field("num").SetState(ElementState.STATE_FOCUS, 0, true);
						return;
					}
				}
			}

			//新增退货入库单时判断此退货单是否存在入库单
			if (stockin_id == 0 && orderType == 4) {
				long src_order_id = Q("#tmp_src_order_id").GetValue().ToLong();

				//判断src_order_id是否已经存在了
				var rowset = DB.Rows("stockin_order_selected_by_type", new Dictionary<string, object>() {
					{ "src_order_type", orderType },
					{ "src_order_id", src_order_id }
				});

				if (rowset.Count > 0) {
					foreach (var row in rowset) {
						if (row["status"].ToInteger() == 30 || row["status"].ToInteger() == 20) {
							if (!Confirm("退货单已生成待审核或编辑中的入库单 是否继续?")) {
								OnClickReset();
								return;
							}
							break;
						}
					}
				}
			}

			// Cleared so only a message from this save is shown.
			errorMessage = string.Empty;

			if (this.OrderSave(isSubmit))
			{		
				Alert("保存成功!");
				if (isSubmit)
				{
					// After a submit the form is reset for the next order.
					OnClickReset();
					stockin_id = 0;
				}
				else
				{
					// After a plain save the order is reloaded from the database by the id
					// OrderSave set.
					this.LoadStockinOrder(stockin_id);
					Q("#btn_reset").SetStyleAttr("display", "block", true);
				}

				//有参数,需要返回结果
				if (args != null && isEndDialog)
				{
					//设置返回参数
					this.EndDialog(1);
				}
				return;
			}
			else
			{
				//提示错误信息
				if (!string.IsNullOrEmpty(errorMessage))
				{
					Alert(errorMessage);
				}
			}
		}

		bool OrderSave(bool isSubmit)
		{
			var orderElement = Q("#stockin_order_info");
			// The header fields are sent as a query string to insert or update; fields marked
			// not_update or not_insert are left out.
			var dataDic = orderElement.Inputs("[field]:not([not_update]):not([not_insert])");
			var queryParam = Window.ToQueryParam(dataDic);

			var goodsList = Q("#goods_list");
			var detailParams = new List<object>();

			//删除处理
			goodsList.ForEach(element =>
			{
				var recId = element.RecId();
				if (recId == 0) return;
				detailParams.Add(new object[] { element.RecId(), string.Empty, 1 });
			}, "tr[deleted]");

			//增改处理
			goodsList.ForEach(element =>
			{
				var rowDic = element.Inputs("[field]:not([not_used])");

				var posId = element.Field("position_id").GetValue();
				var spec = element.AttrInt("data-spec_id", 0);
				rowDic["position_id"] = posId;
				rowDic["spec_id"] = spec;
				rowDic["src_order_type"] = orderType;
				rowDic["src_order_detail_id"] = element.GetData("src_order_detail_id", 0);

				var recId = element.RecId();
				detailParams.Add(new object[] {
					recId,
					Window.ToQueryParam(rowDic),
					0
				});
			}, "tr[changed]:not([deleted])");
			//保存入库单主表
			try
			{
				// The detail list is written first; the insert or update call then reads it along
				// with the header.
				DB.Exec("sys_import_tmp", new object[] { JSON.Stringify(detailParams) });

				if (stockin_id == 0)
				{
					var retRow = DB.Row("stockin_order_insert", queryParam, isSubmit);

					// The new id is taken from the returned row, then a nonzero code is reported
					// through errorMessage.
					stockin_id = retRow["stockin_id"].ToLong();
					if(retRow["code"].ToInteger() != 0)
					{
						this.errorMessage = "创建入库单失败:" + retRow["message"];
						return false;
					}
				}
				else
				{
					var retRow = DB.Row("stockin_order_update", stockin_id, queryParam, isSubmit);


					if(retRow["code"].ToInteger() != 0)
					{
						this.errorMessage = "修改入库单失败:" + retRow["message"];
						return false;
					}
				}
			}
			catch (DbException ex)
			{
				// A database error naming the detail index is shown as duplicate position, expiry
				// and batch.
				ShowException(ex, new Dictionary<string, string>(){
					{"IX_stockin_order_detail_stockin_id", "货品有重复的货位有效期批次！"}
				});
				return false;
			}

			return true;
		}

		/**
		 * 选择货位
		 */
		[Click("#btn_sel_pos")]
		void OnClickPositionSelect(Element e) {
			var goodsEl = e.SelectParent("tr");
			if (goodsEl == null) {
				return;
			}
			// The picker gets warehouse and spec and returns "position_id" in the same dictionary
			// on OK.
			var spec_id = goodsEl.GetData("spec_id",0);
			var param = new Dictionary<string, object>() {
				{"warehouseId" ,warehouseId},
				{"spec_id",spec_id }
			};

			if (DoModal<PositionSelectWindow, Dictionary<string, object>>(null, param) == 1) {
				goodsEl.Q("[field=position_id]").SetValue(param["position_id"], true);
				goodsEl.SetAttr("changed", "1", true);
			}
		}

		private void UpdateUIByOrderType()
		{
			// Type 9 has no source order: the owner list is enabled and the select-order button
			// disabled; other types the reverse.
			if (orderType == 9) {
				Q("#owner_list").SetState(0, ElementState.STATE_DISABLED, true);
				Q("#btn_select_order").SetState(ElementState.STATE_DISABLED, 0,true);
			}
			else {
				Q("#owner_list").SetState(ElementState.STATE_DISABLED, 0, true);
				Q("#btn_select_order").SetState(0, ElementState.STATE_DISABLED, true);
			}
		}

		/**
		 * 变更入库单类型
		 */
		[SelectChanged("#stock_in_type")]
		void OnSelectTypeChange(Element e)
		{
			// Reset runs first, so changing the type drops every row and header value.
			OnClickReset();

			orderType = e.GetValue().ToInteger();
			UpdateUIByOrderType();	
			
			//存储cfg_local
			LDB.Cfg["stockin_order_src_type"] = orderType;		
		}

		/**
		 * 处理数量/箱数
		 */
		[EditValueChanged("[field='num']")]
		void OnEditNumChange (Element e) {
			Element el = e.SelectParent("tr");
			// An invalid num cell is ignored so box_num isn't derived from it.
			if (el.Q("td[field='num'][invalid]") != null) return;

			var numObj = el.Field("num").GetValue();
			decimal num = 0;
			if(numObj != null) num = numObj.ToDecimal();

			decimal unitRatio = el.GetData("unit_ratio", string.Empty).ToDecimal();
			if (unitRatio != 0)
			{
				// box_num follows num by unit_ratio; with a zero ratio only the total is updated.
				el.Field("box_num").SetValue((num / unitRatio).ToString(4), true);
			}

			this.OnUpdateTotal();
		}

		[EditValueChanged("[field='box_num']")]
		void OnEditAuxNumChange (Element e) {
			Element el = e.SelectParent("tr");
			if (el.Q("td[field='box_num'][invalid]") != null) return;

			var numObj = el.Field("box_num").GetValue();
			decimal num = 0;
			if (numObj != null) num = numObj.ToDecimal();

			decimal unitRatio = el.GetData("unit_ratio", string.Empty).ToDecimal();
			// With a zero ratio num can't be derived, so neither num nor the total changes.
			if (unitRatio == 0)
			{
				return;
			}

			el.Field("num").SetValue((num * unitRatio).ToString(4), true);

			this.OnUpdateTotal();
		}
	}
}
