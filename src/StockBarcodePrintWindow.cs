/*
 * Builds a label-printing screen: a list of goods rows is filled by barcode scan, a selection
 * dialog or an import, and rows that share a spec and a position are merged. Each row is then
 * printed through a COM automation object as that many identical label copies. The owner,
 * warehouse, position-printing and position-type selectors keep their last accepted value in
 * fields. Changing any of them clears the list after the user confirms, or restores the cached
 * value if the user declines. The header row of #goods_list is child 0 and supplies the substring
 * names used when printing, so every loop over rows starts at index 1. The running total in
 * #goods_count is kept by OnUpdateTotal and DisplayTotalCount.
 */
using System;
using System.Collections.Generic;

namespace RaldeRix.Control{
	using Model;
	using CommonUtil;
	using Htmlayout;

	[Window(Title = "条码打印", View = "stock/stock_barcode_print/stock_barcode_print.html", Width = 1024, Height = 768, Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN)]
	// 条码打印
	class StockBarcodePrintWindow : BaseWindow<object>{
		/// <summary>
		/// Maps prop1..prop6 to the configured spec property headers and prop_goods1..prop_goods6
		/// to the goods property headers; it is filled in OnLoad and handed to the list's attach2
		/// call.
		/// </summary>
		Dictionary<string, string> goodsCustHeaders;
		/// <summary>
		/// Gates audioPlay; audio must also be non-null for any sound to play.
		/// </summary>
		bool openVoicePrompt;
		CommonUtil.WaveOut audio;
		ErrorListWindow errorWin;
		/// <summary>
		/// warehouseId and ownerId hold the last accepted selections, so declined changes can
		/// restore them and queries can use them.
		/// </summary>
		int warehouseId;
		int ownerId;
		/// <summary>
		/// UID of the last row field that lost focus, read by OnApplyToAll.
		/// </summary>
		uint lastChangeUid;
		bool printPosition;
		/// <summary>
		/// Stays -1 whenever printPosition is off; otherwise it holds the value of #position_type.
		/// </summary>
		int positionType = -1;

		protected override void OnLoad(){
			Q("#is_clear").SetValue(LDB.Cfg.Get("stock_barcode_print_clear", 0), true);
			Q("#printer_list").SetValue(LDB.Cfg.Get("stock_barcode_print_printer", string.Empty), true);
			Q("#print_template").SetValue(LDB.Cfg.Get("stock_barcode_print_template"), true);
			ownerId = Q("#owner_id").GetValue().ToInteger();
			warehouseId = Q("#warehouse_id").GetValue().ToInteger();

			openVoicePrompt = LDB.Cfg.Get("goods_boxcode_open_voice_prompt", false);
			// The template list is rebuilt from the COM object after the saved template value was
			// set, and whenever any format exists it ends up selecting index 1.
			OnReLoadPrintTemplate();

			goodsCustHeaders = new Dictionary<string, string>();
			// 加载配置的自定义表头
			for (int i = 1; i <= 6; ++i){
				goodsCustHeaders["prop" + i] = Cache.GetCfg("goods_spec_prop" + i);
				goodsCustHeaders["prop_goods" + i] = Cache.GetCfg("goods_prop" + i);
				Q("#prop" + i).SetText(Cache.GetCfg("goods_spec_prop" + i), true); //单品自定义
				Q("#prop_goods" + i).SetText(Cache.GetCfg("goods_prop" + i), true); //货品自定义
			}
			Q("#goods_list").Xcall("attach2", "stock_barcode_spec_get", goodsCustHeaders);
			try
			{
				// 初始化声音资源
				audio = new WaveOut();
				// Sounds are keyed by one character; the s and f keys are the ones audioPlay
				// plays.
				audio.Load('s', "/wav/success.wav");
				audio.Load('f', "/wav/fail.wav");
				audio.Load('n', "/wav/normal.wav");
				audio.Open();
			}
			catch (Exception ex)
			{
				// A load or open failure leaves audio null, which makes audioPlay silent instead
				// of failing later.
				audio = null;
				Alert("打开WAV文件失败:" + ex, false, "旺店通WMS");
			}
		}
		protected override void OnUnload(){
			// A DbException while ending the error dialog is swallowed so the sound device is
			// still closed.
			try{
				if (errorWin != null)
					errorWin.EndDialog(1);
			}
			catch (DbException){
			}
			if (audio != null){
				audio.Close();
				audio = null;
			}
			errorWin = null;
		}

		[Click("#btn_refresh")]
		void OnRefresh(){
			OnReLoadPrintTemplate();
		}

		[Click("#open_voice_prompt")]
		void OnClickChangeVoice()
		{
			// 打印提示声音
			openVoicePrompt = Q("#open_voice_prompt").GetValue().ToBool();
			LDB.Cfg["goods_barcode_open_voice_prompt"] = openVoicePrompt;
		}

		[Click("#print_position")]
		void OnClickPrintPositon() {
			// 打印货位
			if(Q("#goods_list >tr:not([deleted]):not(.header)") != null && !Confirm("勾选打印货位会清空货品列表，是否继续？", "旺店通WMS")) {
				Q("#print_position").SetValue(printPosition, true);
				return;
			}
			Q("#goods_list").ListViewClear();
			printPosition = Q("#print_position").GetValue().ToBool();
			Q("#div_position_type").SetStyleAttr("display", printPosition ? "block" : "none", true);
			// The position column is shown only in position mode.
			Q("#goods_list [hf='position_id']").SetStyleAttr("display", printPosition ? "block" : "none", true);
			positionType = printPosition ? Q("#position_type").GetValue().ToInteger() : -1;
			OnUpdateTotal("reset");
		}
		[SelectChanged("#position_type")]
		void OnChangePositionType() {
			if(Q("#goods_list >tr:not([deleted]):not(.header)") != null && !Confirm("选择货位类型会清空货品列表，是否继续？", "旺店通WMS")) {
				Q("#position_type").SetValue(positionType, true);
				return;
			}
			Q("#goods_list").ListViewClear();
			positionType = Q("#position_type").GetValue().ToInteger();
			OnUpdateTotal("reset");
		}
		void OnReLoadPrintTemplate(){
			// A null result means the COM object could not be obtained, and the template list is
			// then left untouched.
			dynamic application = DynamicScriptObject.GetObject("BarTender.Application");
			if (application == null){
				audioPlay(false);
				Alert("无法连接到BarTender!", false, "旺店通WMS");
				return;
			}
			var element = Q("#print_template");
			var option = element.Q("popup");
			option.Clear();

			var formats = application.Formats;
			var formatCount = formats.Count;
			// Formats are 1-based; the option value is the index that OnPrint later passes to
			// GetFormat.
			for (int i = 1; i <= formatCount; i++) {
				dynamic format = formats.GetFormat(i);
				dynamic title = format.Title;
				Element item = new Element("option", title);
				item.SetAttr("value", i);
				option.Append(item);
			}

			var count = option.ChildrenCount;
			if (count > 0) {
				element.SetValue(1);
			}
		}
		[Click("[import_code='import_goods1'] button")]
		void OnImportGoods(Element btn){
			// 导入:通过输入数据导入
			var args = new Dictionary<string, object>{
				["warehouse_id"] = warehouseId,
				["print_position"] = printPosition ? 1 : 0,
				["position_type"] = positionType
			};
			try {
				// The import returns a dictionary holding an error text on failure, or an integer
				// 0 on failure without text. Any other value is passed to goods_select_by_import1
				// to read the imported rows.
				object result = Q("[import_code=import_goods1]").Xcall("import", ToQueryParam(args), 1, 0, 0, ownerId);
				if(result is Dictionary<string, object>) {
					Alert((string)(((Dictionary<string, object>)result)["error"]), false, "旺店通WMS");
					Alert("导入失败", false, "旺店通WMS");
					return;
				}
				if (result.ToInteger() == 0) {
					Alert("导入失败", false, "旺店通WMS");
					return;
				}
				var rows = DB.Rows("goods_select_by_import1", result, positionType);
				addSpec(ref rows);
			}
			catch (Exception ex) {
				// Any exception reports and returns before the success message.
				Alert(ex.ToString(), false, "旺店通WMS");
				return;
			}
			Alert("导入成功", false, "旺店通WMS");
			OnUpdateTotal("all");
		}
		/// <summary>
		/// Merges rows into the list keyed by spec_id and position_id. A matching row has its num
		/// increased, so 3 already listed plus 2 incoming gives 5; otherwise a template row is
		/// cloned and bound to the spec. Once any merge has happened, each later iteration clears
		/// the list selection. Ends by re-summing the total over all rows.
		/// </summary>
		void addSpec(ref RowSet rows) {
			Element tbodyElement = Q("#goods_list");
			Element templateTr = Q("#goods_list_template > tr");
			Element lastAddTr = null;
			int specId = 0;
			int positionId = 0;
			foreach (Row spec in rows) {
				specId = spec["spec_id"].ToInteger();
				positionId = spec["position_id"].ToInteger();
				var trElement = Q(string.Format("#goods_list>tr[data-spec_id={0}][data-position_id={1}]", specId, positionId));
				if (trElement != null) {
					decimal num = trElement.Q("edit[field='num']").GetValue().ToDecimal() + spec["num"].ToDecimal();
					trElement.Q("edit[field='num']").SetValue(num, true);
					lastAddTr = trElement;
				}
				else {
					var cloneTr = templateTr.Clone();
					cloneTr.AppendTo(tbodyElement, true).Bind(spec, string.Empty, "stock_barcode_spec_get");
				}
				if (lastAddTr != null) {
					tbodyElement.Xcall("unselect_all");
				}
			}
			OnUpdateTotal("all");
		}

		[EditValueChanged("[field='num']")]
		void OnEditPrintCount() {
			// 监听待打印数的变化
			try {
				DisplayTotalCount();
			}catch(Exception){
			}
		}
		void DisplayTotalCount() {
			Element tbodyElement = Q("#goods_list");
			int totalCount = 0;
			// Starts at 1 to skip the header row; only the first edit in each row is read, and
			// unparseable counts or counts below 1 add nothing.
			for (int i = 1; i < tbodyElement.ChildrenCount; i++) {
				Element tr = tbodyElement.Child(i);
				int printCount = 0;
				try {
					printCount = tr.Q("edit").GetValue().ToInteger();
				}catch(Exception) {
					printCount = 0;
				}
				if (printCount < 1) {
					continue;
				}
				totalCount += printCount;
			}
			Q("#goods_count").SetValue(totalCount, true);
		}
		// 扫描单品条码
		[Click("#btn_barcode")]
		void OnClickBarcode() {
			string barcode = Q("#edt_barcode").GetValue().ToString().Trim();
			// The input is cleared before lookup so the next scan starts empty whatever the
			// outcome.
			Q("#edt_barcode").SetValue(string.Empty, true);
			if (!barcode.ToBool()) {
				return;
			}
			Row row = null;
			try {
				// The owner is re-read from the select at scan time.
				ownerId = Q("#owner_id").GetValue().ToInteger();
				row = UtilsFunction.GetGoodsByBarcode(this, barcode, ownerId);
				if (row == null) {
					ShowErrorMsg("没找到该条码对应的货品", false);
					Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
					return;
				}
			} catch (DbException ex) {
				ShowException(ex);
				return;
			}
			// A second query by spec_no with warehouse and position type, so a barcode can resolve
			// to a goods item yet yield no rows for the current position type.
			var result = DB.Rows("goods_spec_barcode_printinfo", row["spec_no"].ToString(), ownerId, warehouseId, positionType);
			if (result.Count == 0) {
				ShowErrorMsg("没找到该货位类型下的货品", false);
				Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
				return;
			}
			addSpec(ref result);
		}
		/// <summary>
		/// Plays a sound for either status; only a failure also shows the message.
		/// </summary>
		void ShowErrorMsg(string msg, bool status) {
			audioPlay(status);
			if (!status) {
				Alert(msg, false, "旺店通WMS");
			}
		}
		// 添加货品
		[Click("#btn_add_spec")]
		void onAddSpec() {
			var args = new Dictionary<string, object>();
			args["owner_id"] = ownerId;
			args["warehouse_id"] = warehouseId;
			// Mode 4 opens the selection dialog in position mode; position_type is sent only for a
			// positive type.
			args["mode"] = printPosition ? 4 : 0;
			args["multiple"] = 1;
			if (printPosition && positionType > 0) {
				args["position_type"] = positionType;
			}
			// The dialog writes its results back into args as specIds, numArr and, when present,
			// positionIds, all aligned by index.
			if (DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, args) != 1) {
				return;
			}
			List<object> items = new List<object>();
			for (int i = 0; i < ((List<int>)args["specIds"]).Count; ++i) {
				int specId = ((List<int>)args["specIds"])[i];
				decimal num = ((List<object>)args["numArr"])[i].ToDecimal();
				int positionId = 0;
				if (args.ContainsKey("positionIds")) {
					positionId = ((List<int>)args["positionIds"])[i];
				}
				// Each item is a [specId, num, positionId] triple, with 0 as positionId when the
				// dialog returned no positions.
				items.Add(new object[] { specId, num, positionId });
			}
			// The triples are written as JSON through sys_import_tmp and then read back as full
			// rows by stock_barcode_spec_get.
			DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(items));
			var rows = DB.Rows("stock_barcode_spec_get", positionType, warehouseId);
			addSpec(ref rows);
		}
		void ClearWaitPrintBarGoods() {
			// 清空待打印条码
			bool autoClear = Q("widget[field='is_clear']").GetValue().ToBool();
			if (autoClear) {
				int count = Q("#goods_list").ChildrenCount;
				// More than one child means at least one row exists beyond the header.
				if (count > 1) {
					if (!Confirm("是否清空待打印条码货品？", "旺店通WMS")) { return; }
					Q("#goods_list").ListViewClear();
				}
			}
		}
		[SelectChanged("#printer_list")]
		void OnPrinterChage(Element e) {
			LDB.Cfg["stock_barcode_print_printer"] = e.GetValue();
		}
		[SelectChanged("#print_template")]
		void OnTemplateChange(Element e) {
			LDB.Cfg["stock_barcode_barcode_template"] = e.GetValue();
		}
		// 删除
		[Click("#btn_delete")]
		[DblClickTR("#goods_list")]
		void OnDelete() {
			var element = Q("#goods_list>tr:checked");
			if (element == null) {
				audioPlay(false);
				Alert("请选择要删除的行", false, "旺店通WMS");
				return;
			}
			if (!Confirm("确认删除单品?", "旺店通WMS")) { return; }
			// The total is adjusted before the rows are destroyed because the delete case sums the
			// checked rows; a total of 10 with checked rows of 3 and 2 becomes 5.
			OnUpdateTotal("delete");
			S("#goods_list >tr:checked").Destroy();
		}
		[Click("#btn_clear")]
		void OnClear() {
			// 清空
			if (Q("#goods_list").ChildrenCount <= 1) {
				audioPlay(false);
				Alert("当前待打印货品列表为空，不需要清空", false, "旺店通WMS");
				return;
			}
			if (!Confirm("确认清空货品？", "旺店通WMS")) { return; }
			Q("#goods_list").ListViewClear();
			Q("#goods_count").SetValue(0, true);
		}
		// 打印
		[Click("#btn_print")]
		void OnPrint() {
			var printer = Q("#printer_list").GetValue();
			if (printer == null){
				Alert("请选择打印机!", false, "旺店通WMS");
				return;
			}
			var templateIndex = Q("#print_template").GetValue();
			if (templateIndex == null){
				audioPlay(false);
				Alert("请选择打印模板！", false, "旺店通WMS");
				return;
			}
			var tbodyElement = Q("#goods_list");
			var childCount = tbodyElement.ChildrenCount;
			// Only the header row is present, so there is nothing to print.
			if (childCount == 1){
				audioPlay(false);
				Alert("没有要打印的数据，请添加!", false, "旺店通WMS");
				return;
			}

			dynamic application = DynamicScriptObject.GetObject("BarTender.Application");
			if (application == null){
				audioPlay(false);
				Alert("无法连接到BarTender!", false, "旺店通WMS");
				return;
			}
			// format is assigned inside the try and the catch returns, so the loop below only runs
			// with a configured format.
			dynamic format;
			try{
				dynamic formats = application.Formats;
				format = formats.GetFormat(templateIndex.ToInteger());
				dynamic printSetup = format.PrintSetup;
				printSetup.Printer = printer.ToString();
				format.UseDatabase = 0;
			}
			catch (Exception){
				audioPlay(false);
				Alert("BarTender调用失败！", false, "旺店通WMS");
				return;
			}
			if (!Confirm("确认打印条码？", "提示")) { return; }
			// Header cell k supplies the substring name for data cell k of each row, skipping cell
			// 0 in both. For example, header cells 1..3 become names[0..2], so a row's cell 2 is
			// sent under names[1].
			Element trElement = tbodyElement.Child(0);
			List<string> names = new List<string>();
			for (int i = 1; i < trElement.ChildrenCount; ++i) {
				names.Add(trElement.Child(i).GetText());
			}
			for (int i = 1; i < childCount; i++) {
				Element tr = tbodyElement.Child(i);
				int printCount = tr.Q("edit").GetValue().ToInteger();
				if (printCount < 1) {
					continue;
				}
				for (int k = 1; k < tr.ChildrenCount; k++) {
					string value = tr.Child(k).GetText();
					try {
						// Names the template lacks are ignored.
						format.SetNamedSubStringValue(names[k - 1], value);
					}
					catch (Exception) {
					}
				}
				try {
					// Each row is one print job, with the row's count as identical copies; a
					// failing row alerts and the loop carries on with the next row.
					format.IdenticalCopiesOfLabel = printCount;
					format.PrintOut(0, 0);
				}catch(Exception) {
					audioPlay(false);
					Alert("BarTender调用失败", false, "旺店通WMS");
				}
			}
			// Clearing may be declined, in which case the total is re-summed from the rows that
			// remain.
			ClearWaitPrintBarGoods();
			OnUpdateTotal("all");
		}
		/// <summary>
		/// reset zeroes the total, all re-sums num over every non-header row, and delete subtracts
		/// the checked rows' nums from the shown total; any other type does nothing.
		/// </summary>
		void OnUpdateTotal(string type) {
			switch (type) {
			case "reset":
				Q("#goods_count").SetValue(0, true);
				break;
			case "all":
				decimal total = 0;
				ForEach(delegate (Element element) {
					total += element.Q("[field=num]").GetValue().ToDecimal();
				}, "#goods_list >tr:not(.header)");
				Q("#goods_count").SetValue(total, true);
				break;
			case "delete":
				decimal count = Q("#goods_count").GetValue().ToDecimal();
				decimal deleteCount = 0;
				ForEach(delegate (Element element) {
					deleteCount += element.Q("[field=num]").GetValue().ToDecimal();
				}, "#goods_list > tr:checked");
				Q("#goods_count").SetValue(count - deleteCount, true);
				break;
			}
		}
		[ButtonStateChanged("#is_clear")]
		void OnChangeIsClear(Element e) {
			// 打印条码后自动清空已选货品
			LDB.Cfg["stock_barcode_print_clear"] = e.GetValue().ToBool();
		}
		[SelectChanged("#warehouse_id")]
		void OnChangeWarehouse() {
			// Declining restores the cached warehouse; accepting clears the list because its rows
			// were fetched with the old warehouseId.
			if(Q("#goods_list >tr:not(.header)") != null && !Confirm("更改仓库之后，需要重新选择货品，是否继续?", "旺店通WMS")) {
				Q("#warehouse_id").SetValue(warehouseId, true);
				return;
			}
			Q("#goods_list").ListViewClear();
			warehouseId = Q("#warehouse_id").GetValue().ToInteger();
			OnUpdateTotal("reset");
		}
		[SelectChanged("#owner_id")]
		void OnChangeOwner() {
			// 更改货主:清空待打印货品列表
			if(Q("#goods_list >tr:not(.header)") != null && !Confirm("更改货主之后，需要重新选择货品，是否继续?", "旺店通WMS")) {
				// Same confirm-or-restore pattern as the warehouse select, using the cached
				// ownerId.
				Q("#owner_id").SetValue(ownerId, true);
				return;
			}
			Q("#goods_list").ListViewClear();
			ownerId = Q("#owner_id").GetValue().ToInteger();
			OnUpdateTotal("reset");
		}
		[Click("#btn_to_all")]
		void OnApplyToAll() {
			// Uses the last list field that lost focus; nothing happens until one has.
			var element = Element.ElementByUID(Hwnd(), lastChangeUid);
			if (element == null) {
				return;
			}
			if (element.GetValue() == null) {
				audioPlay(false);
				Alert("请输入打印个数", false, "旺店通WMS");
				return;
			}
			var value = element.GetValue().ToDecimal();
			// Every edit in the list gets that value, and then the total is re-summed.
			S("#goods_list edit").SetValue(value);
			OnUpdateTotal("all");
		}
		[LostFocus("#goods_list > tr [field]")]
		void OnLostFocus(Element el) {
			lastChangeUid = el.UID;
		}
		void audioPlay(bool status) {
			// Silent when voice prompts are off or the sounds failed to load.
			if (!openVoicePrompt || audio == null) {
				return;
			}
			if (status) {
				audio.Play("s", true);
			}
			else {
				audio.Play("f", true);
			}
		}
	}
}
