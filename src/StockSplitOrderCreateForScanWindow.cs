/*
 * Drives a window that packs one outbound order into boxes by scanning barcodes or double-clicking
 * order lines. Three tables share the work: order lines keep a total, a packed count and a
 * remaining count; the open box holds the goods scanned so far; and the list of saved boxes shows
 * what the database already holds. Each scan moves quantity from an order line's remaining count
 * into the open box, and OnChangeTr keeps both sides in step. Packing sends the box to the
 * database with a new box number and a waybill number. Saved boxes can then have their carrier
 * changed, get a waybill number, be edited, or print box and logistics slips.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// Receives its arguments as a string-keyed dictionary; OnLoad reads "stockout_id" from it, and
    /// OnWindowClosing writes "pack_count" back into it for the caller.
    /// </summary>
    [WindowAttribute(View = "stock_out/stockout_sales/stockout_split_order_create_for_scan.html", Title = "装箱开单扫描版", Style = Style.WS_CHILD | Style.WS_VISIBLE, Width = 1600, Height = 800)]
    public class StockSplitOrderCreateForScanWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Sound player for the success ('s') and failure ('f') cues; LoadVoice sets it to null
        /// when the files cannot be opened, and PlayAudio then stays silent.
        /// </summary>
        private WaveOut audio = new WaveOut();
        /// <summary>
        /// Barcode value that starts packing when it is scanned, as if the pack button were
        /// pressed; it stays empty unless remote picking is enabled.
        /// </summary>
        private string pickEnsurePack = string.Empty;
        /// <summary>
        /// When true, GetSelectedOrders compares boxes by carrier type and bill type rather than by
        /// carrier id, so boxes from different carriers of the same kind can print together.
        /// </summary>
        private bool allowSameLogisticsType;
        /// <summary>
        /// Order-level values loaded once in OnLoad: the owner id limits the barcode lookup and the
        /// carriers allowed, and the order's waybill number is reused only for the first box.
        /// </summary>
        private string srcOrderNo;
        private int ownerId;
        /// <summary>
        /// Error list opened after a carrier change; kept so OnUnload can close it together with
        /// this window.
        /// </summary>
        private Window errorWin;
        private string logisticNo;
        private int logisticsId;
        private long stockoutId;
        /// <summary>
        /// Local toggles read by LoadConfig and flipped by the checkbox handlers: sound cues,
        /// message boxes instead of the status line, and automatic printing after each pack.
        /// </summary>
        private Boolean openVoicePrompt;
        private Boolean alertWindowMsg;
        private  bool autoPrintLogistics;
        private bool autoPrintPack;
        public StockSplitOrderCreateForScanWindow() : base() { }

        /// <summary>
        /// Settings must load before the sounds and the tables, because PlayAudio and ShowErrMsg
        /// read them as soon as any error is reported.
        /// </summary>
        protected override void OnLoad() {
            LoadConfig();
            LoadVoice();
            // Without a "stockout_id" argument no table is bound and stockoutId stays 0.
            if(args.ContainsKey("stockout_id")) {
                this.stockoutId = args["stockout_id"].ToLong();
                // The order lines must be bound before GetPackInfo, which finds rows in this table
                // by data-spec_id to apply the quantities already packed.
                this.Q("#stockout_order_detail_list").DbBind("stockout_order_by_sales_for_pack", this.stockoutId);
                Row outOrder = DB.Row("stockout_order_by_stockout_id", this.stockoutId);
                // An empty row means the order was not found; the header fields then stay blank,
                // but the saved boxes are still loaded for the id.
                if(outOrder.Count > 0) {
                    ownerId = outOrder["owner_id"].ToInteger();
                    srcOrderNo = outOrder["src_order_no"].ToString();
                    this.logisticNo = outOrder["logistics_no"].ToString();
                    this.logisticsId = outOrder["logistics_id"].ToInteger();
                    this.Q("[field='src_order_no']").SetValue(srcOrderNo, true);
                    this.Q("[field='logistics_no']").SetValue(logisticNo, true);
                    this.Q("[field='logistics_id']").SetValue(logisticsId, true);
                } else {
                    Alert("出库单不存在", false, "旺店通WMS");
                }
                GetPackInfo(stockoutId);
            }
            // Clears the checked state of the barcode field.
            this.Q("[field='barcode']").SetState(0, ElementState.STATE_CHECKED, true);
        }

        /// <summary>
        /// LDB holds this workstation's own switches, while DB holds shared settings such as
        /// carrier grouping and remote picking.
        /// </summary>
        private void LoadConfig() {
            this.openVoicePrompt = LDB.Cfg.Get("stockout_split_order_for_scan_audio", false);
            this.alertWindowMsg = LDB.Cfg.Get("stockout_split_order_for_scan_msgbox", false);
            this.autoPrintLogistics = LDB.Cfg.Get("stockout_split_order_for_scan_print_logistics", false);
            this.autoPrintPack = LDB.Cfg.Get("stockout_split_order_for_scan_print_pack", false);
            this.allowSameLogisticsType = DB.Cfg.Get("stock_print_allow_same_logistics_type", false);
            // The pack trigger barcode is read only when remote picking is above 0; otherwise it
            // stays empty, which never matches because empty scans return earlier.
            if(DB.Cfg.Get("stockout_open_remote_picking", 0) > 0) {
                this.pickEnsurePack = DB.Cfg.Get("stockout_pick_ensure_pack", string.Empty);
            }
        }

        protected override void OnUnload() {
            try {
                // Closes any open error list; a DbException thrown here is ignored so the window
                // can still unload.
                if(this.errorWin != null) {
                    this.errorWin.EndDialog(1);
                }
            } catch(DbException) {
            }
        }

        [Click("#open_scan_winmsg")]
        private void OnClickAlertMessage() {
            // Each checkbox handler copies the box's value into its field and saves it in local
            // settings, so the choice applies next time too.
            this.alertWindowMsg = this.Q("#open_scan_winmsg").BoolValue;
            LDB.Cfg.Set("stockout_split_order_for_scan_msgbox", this.alertWindowMsg);
        }

        [Click("#open_voice_prompt")]
        private void OnClickChangeVoice() {
            this.openVoicePrompt = this.Q("#open_voice_prompt").BoolValue;
            LDB.Cfg["stockout_split_order_for_scan_audio"] = this.openVoicePrompt;
        }

        [Click("#auto_print_logistics")]
        private void OnClickAutoPrintLogistics() {
            this.autoPrintLogistics = this.Q("#auto_print_logistics").BoolValue;
            LDB.Cfg["stockout_split_order_for_scan_print_logistics"] = this.autoPrintLogistics;
        }

        [Click("#auto_print_pack")]
        private void OnClickAutoPrintPack() {
            this.autoPrintPack = this.Q("#auto_print_pack").BoolValue;
            LDB.Cfg["stockout_split_order_for_scan_print_pack"] = this.autoPrintPack;
        }

        /// <summary>
        /// Rebinds the saved boxes and then replays their quantities on the order lines, so the
        /// remaining counts match what is already boxed.
        /// </summary>
        private void GetPackInfo(long stockoutId) {
            this.Q("#stock_pack_list").DbBind("stockout_split_pack_order_by_stockout_id", stockoutId);
            RowSet infoList = DB.Rows("stockout_split_pack_order_detail_diff_get", stockoutId);
            foreach(Row info in infoList) {
                var specId = info["spec_id"];
                // The replayed amount is capped at the line total: with num 5 and pack_num 7,
                // packNum is 5, so OnChangeTr is not asked to take more than the line holds.
                decimal packNum = info["pack_num"].ToDecimal(0) > info["num"].ToDecimal(0) ? info["num"].ToDecimal(0) : info["pack_num"].ToDecimal(0);
                Element specSelectInfo = this.Q(string.Format("#stockout_order_detail_list > tr[data-spec_id = {0}]", specId));
                // Called with adding set to true, so a cap larger than the line's remaining count
                // is refused with the same message a scan would show.
                this.OnChangeTr(specSelectInfo, packNum, true);
            }
            List<long> packRecIds = this.Q("#stock_pack_list").AllRowsId();
            foreach(var recId in packRecIds) {
                Element selectInfo = this.Q($"#stock_pack_list > tr[rec_id={recId}]");
                // Each saved box looks up its own carrier; a nonzero bill type disables hand
                // editing of that box's waybill number, as judgeRowEditStatus does after a carrier
                // change.
                int logisticsId = selectInfo.GetData("logistics_id", 0);
                Row logisticsInfo = DB.Row("cfg_logistics_get", logisticsId);
                int billType = 0;
                if(logisticsInfo != null) {
                    billType = logisticsInfo["bill_type"].ToInteger();
                }
                if(billType != 0) {
                    selectInfo.Field("logistics_no").SetState(ElementState.STATE_DISABLED, 0, true);
                }
            }
        }

        protected override bool OnWindowClosing() {
            // A box that still holds scanned rows needs confirmation before closing; answering no
            // keeps the window open.
            List<long> packs = this.Q("#stock_pack_detail_list").AllRowsId();
            if(packs.Count > 0 && !this.Confirm("存在已扫描的货品没有装箱，是否退出", "旺店通WMS")) {
                return false;
            }
            // Hands the number of saved boxes back to the caller through args.
            this.args["pack_count"] = this.Q("#stock_pack_list").AllRowsId().Count;
            this.EndDialog(1);
            return true;
        }

        /// <summary>
        /// Releases the sound device and drops the reference, so PlayAudio skips any later cue.
        /// </summary>
        private void UnLoad() {
            if(this.audio != null) {
                this.audio.Close();
            }
            this.audio = null;
        }

        private void LoadVoice() {
            try {
                // Registers the two cues by the keys that PlayAudio receives as "s" and "f"; any
                // failure while loading or opening turns sound off for this window.
                this.audio.Load('s', "/wav/success.wav");
                this.audio.Load('f', "/wav/fail.wav");
                this.audio.Open();
            }
            catch(Exception) {
                this.audio = null;
                this.Alert("打开WAV文件失败", false, "旺店通WMS");
            }
        }

        [DblClickTR("#stockout_order_detail_list")]
        private void OnDblClickStockOrderDetail() {
            // Needs a checked order line; a double-click without one does nothing.
            Element selectTr = this.Q("#stockout_order_detail_list > tr:checked");
            if(selectTr == null) {
                return;
            }
            // is_over is set by OnChangeTr when a line's remaining count reaches 0, and blocks
            // further packing of that line.
            if(selectTr.AttrInt("is_over", 0) != 0) {
                this.ShowErrMsg("该货品已经完成装箱");
                return;
            }
            int specId = selectTr.GetData("spec_id", 0);
            Element detailList = this.Q("#stock_pack_detail_list");
            Element specSelectInfo = this.Q($"#stock_pack_detail_list > tr[data-spec_id={specId}]");
            // Adds exactly one unit; the box row is updated first, then the order line's counters,
            // and the status text is cleared only when the counters accept the unit.
            ModifyStockoutPackDetailList(specSelectInfo, selectTr, detailList, 1);
            if(!this.OnChangeTr(selectTr, 1, true)) {
                return;
            }
            this.Q("#txt_result").SetValue(string.Empty, true);
        }

        [EditValueChanged("#stock_pack_list [field='pack_custom_no']")]
        private void OnEditChangePackCustomNo(Element e) {
            // Any edit to a saved box's number, waybill number or remark tags its row with
            // is_changed, which OnClickSaveModifyPack uses to pick rows, and makes that row the
            // only checked one.
            Element tr = e.SelectParent("tr", 0);
            this.Q("#stock_pack_list").Xcall("unselect_all");
            tr.SetAttr("is_changed", 1, true).SetState(ElementState.STATE_CHECKED, 0, true);
            this.Q("#txt_result").SetValue(string.Empty, true);
        }
        /// <summary>
        /// Waybill edits use the same tagging as custom box number edits.
        /// </summary>
        [EditValueChanged("#stock_pack_list [field='logistics_no']")]
        private void OnEditChangeLogisticsNo( Element e) {
            OnEditChangePackCustomNo(e);
        }
        /// <summary>
        /// Remark edits use the same tagging as custom box number edits.
        /// </summary>
        [EditValueChanged("#stock_pack_list [field='remark']")]
        private void OnEditChangeremark(Element e) {
            OnEditChangePackCustomNo(e);
        }


        [Click("#btn_save_modify_pack")]
        private void OnClickSaveModifyPack() {
            // Each entry pairs a box rec_id with its three edited fields in query-string form; the
            // list is staged through sys_import_tmp before the update procedure reads it.
            List<object> packChangeList = new List<object>();
            this.Q("#stock_pack_list").ForEach((Element element) => {
                Dictionary<string, object> updateParam = new Dictionary<string, object>();
                updateParam["pack_custom_no"] = element.Field("pack_custom_no").GetValue();
                updateParam["logistics_no"] = element.Field("logistics_no").GetValue();
                updateParam["remark"] = element.Field("remark").GetValue();
                packChangeList.Add(new object[] { element.RecId(), Window.ToQueryParam(updateParam) });
            }, "tr[is_changed]:not(.header)");
            DB.Exec("sys_import_tmp", JSON.Stringify(packChangeList));
            DB.Exec("stockout_split_pack_order_update", 1);
            // Rebinding reloads the rows from the database and drops the is_changed tags.
            this.Q("#stock_pack_list").DbBind("stockout_split_pack_order_by_stockout_id", stockoutId);
        }

        [Click("#btn_barcode")]

        private void OnClickBtnBarcode() {
            // The barcode field is read and then cleared, so the next scan starts from an empty
            // input.
            string barcode = this.Q("[field='barcode']").StringValue.Trim();
            this.Q("#edt_barcode").SetValue(string.Empty, true);
            if(string.IsNullOrEmpty(barcode)) {
                return;
            }
            // Scanning the configured trigger code packs the open box instead of looking up goods.
            if(barcode == pickEnsurePack) {
                this.OnClickBtnPack();
                return;
            }
            RowSet goods = null;
            try {
                // The lookup is limited to this order's owner; a null result means no goods match
                // the code, and any exception is shown as is.
                goods = UtilsFunction.GetGoodsByScan(this, barcode, ownerId);
                if(goods == null) {
                    this.ShowErrMsg("没找到该条码对应的货品", true);
                    this.Q("#edt_barcode")
                                   .SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
            }
            catch(Exception e) {
                this.ShowException(e);
                return;
            }
            Row goodsRow = goods.CurrentRow;
            int specId = 0;
            decimal num = 0;
            int type = goodsRow["type"].ToInteger();
            // For result types 1, 3 and 5 the quantities of all returned rows are added up and the
            // spec comes from the current row, e.g. rows with num 2 and 3 put 5 units of that spec
            // into the box; other types use the current row only.
            if(type == 1 || type == 3 || type == 5) {
                foreach(Row make in goods) {
                    num += make["num"].ToDecimal(0);
                }
                specId = goodsRow["spec_id"].ToInteger();
            }else {
                specId = goodsRow["spec_id"].ToInteger();
                num = goodsRow["num"].ToDecimal(0);
            }
            Element detailList = this.Q("#stock_pack_detail_list");
            // The spec must be a line of this order; the order line is checked and its counters
            // changed before the box is touched, so a refused quantity never reaches the box.
            Element specSelectInfo = this.Q($"#stockout_order_detail_list > tr[data-spec_id = {specId}]");
            if(specSelectInfo != null) {
                if(specSelectInfo.AttrInt("is_over", 0) != 0) {
                    this.ShowErrMsg("该货品已经完成装箱", true);
                    this.Q("#edt_barcode")
                                   .SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
                // OnChangeTr reports its own error when the quantity is more than the line's
                // remaining count.
                if(!this.OnChangeTr(specSelectInfo, num, true)) {
                    return;
                }
                // Looks up the box row for this spec; null makes ModifyStockoutPackDetailList
                // create one.
                Element SpecSelectInfo = this.Q($"#stock_pack_detail_list > tr[data-spec_id={specId}]");
                this.ModifyStockoutPackDetailList(SpecSelectInfo, specSelectInfo, detailList, num);
                // Moves the check mark to the line just scanned so the user can see which line
                // changed.
                this.S("#stockout_order_detail_list > tr").SetState(0, ElementState.STATE_CHECKED);
                specSelectInfo.SetState(ElementState.STATE_CHECKED, 0, true);
                this.Q("#txt_result").SetValue(string.Empty, true);
                this.PlayAudio("s");
            }else {
                this.ShowErrMsg("当前出库单不存在该货品", true);
                this.Q("#edt_barcode")
                            .SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            this.Q("#edt_barcode")
                            .SetState(ElementState.STATE_FOCUS, 0, true);
        }

        private void PlayAudio(string name) {
            // Plays only when sound is on and the player loaded; a playback error is reported once
            // as a message and not thrown.
            if(this.openVoicePrompt && this.audio != null) {
                try {
                    this.audio.Play(name, true);
                }catch(Exception) {
                    this.Alert("打开WAV文件失败，请检查声卡驱动", false, "旺店通WMS");
                }
            }
        }

        /// <summary>
        /// Adds up the num field of every box row not marked deleted; deleted rows are also set to
        /// 0 when they are marked.
        /// </summary>
        private decimal OnCalGoodsNumInBox() {
            decimal totalNum = 0;
            this.Q("#stock_pack_detail_list").ForEach((Element element) => {
                decimal num = element.Field("num").DecimalValue;
                totalNum += num;
            }, "tr:not(.header):not([deleted])");
            return totalNum;
        }

        /// <summary>
        /// Moves inNum between an order line's packed count and remaining count (contrast_num):
        /// adding moves it into the box, subtracting moves it back. Example: num 10, pack_num 4,
        /// contrast_num 6; adding 2 gives 6 and 4 and returns true; adding 7 is refused before any
        /// field changes.
        /// </summary>
        private bool OnChangeTr(Element tr, decimal inNum, bool type) {
            decimal num = tr.Field("num").DecimalValue;
            decimal packNum = tr.Field("pack_num").DecimalValue;
            decimal contrastNum = tr.Field("contrast_num").DecimalValue;
            if(type == true) {
                // Only the adding path checks the amount up front, so a refused scan changes
                // nothing.
                if(contrastNum < inNum) {
                    this.ShowErrMsg("该货品扫描数量过多", true);
                    return false;
                }
                tr.Q("[field='pack_num']").SetValue((packNum + inNum).ToString(0), true);
                contrastNum -= inNum;
                tr.Q("[field='contrast_num']").SetValue(contrastNum.ToString(0), true);
            } else {
                // The subtracting path uses ToString() without an argument, while the adding path
                // passes 0.
                tr.Q("[field='pack_num']").SetValue((packNum - inNum).ToString(), true);
                contrastNum += inNum;
                tr.Q("[field='contrast_num']").SetValue(contrastNum.ToString(), true);
            }
            // The range check runs after the fields have been written, so when it returns false
            // the new values are already shown and is_over is not updated.
            if(contrastNum < 0 || contrastNum > num) {
                return false;
            }
            // A line with nothing remaining is marked is_over and greyed out; any other count
            // clears the mark and restores the white background.
            if(contrastNum.Equals(0)) {
                tr.SetAttr("is_over", 1, true).SetStyleAttr("background", "gray", true);
            }else {
                tr.RemoveAttr("is_over", true).SetStyleAttr("background", "white", true);
            }
            return true;
        }

        /// <summary>
        /// specSelectInfo is the existing box row for the spec, or null. When it is null, a row is
        /// cloned from the hidden template with rec_id 0, which the pack step treats as a new
        /// detail line. data-oldnum starts at the quantity placed in the new row.
        /// </summary>
        private void ModifyStockoutPackDetailList(Element specSelectInfo, Element selTr, Element detailTr, decimal inNum) {
            // rec_id 0 is what OnClickBtnPack and the delete handlers use to tell unsaved box rows
            // from saved ones.
            if(specSelectInfo == null) {
                Element newSpecTr = Q("#stock_pack_detail_list_temp > tr").Clone().AppendTo(detailTr, true);
                newSpecTr.Q("[field='spec_no']").SetValue(selTr.Field("spec_no").GetValue(), true);
                newSpecTr.Q("[field='goods_no']").SetValue(selTr.Field("goods_no").GetValue(), true);
                newSpecTr.Q("[field='goods_name']").SetValue(selTr.Field("goods_name").GetValue(), true);
                newSpecTr.Q("[field='spec_name']").SetValue(selTr.Field("spec_name").GetValue(), true);
                newSpecTr.Q("[field='spec_code']").SetValue(selTr.Field("spec_code").GetValue(), true);
                newSpecTr.Q("[field='barcode']").SetValue(selTr.Field("barcode").GetValue(), true);
                newSpecTr.Q("[field='num']").SetValue(inNum.ToInteger(), true);
                // The spec and goods ids go on the row as attributes because OnClickBtnPack reads
                // them from there, not from the fields.
                newSpecTr.SetAttr("data-spec_id", selTr.GetData("spec_id", 0), true)
                    .SetAttr("data-goods_id", selTr.GetData("goods_id", 0), true)
                    .SetAttr("rec_id", 0, true)
                    .SetAttr("data-oldnum", inNum.ToInteger(), true)
                    .SetAttr("changed", "1", true);
            } else {
                // Removing deleted revives a saved row that was removed earlier, so scanning the
                // spec again reuses it instead of adding a second row.
                specSelectInfo.RemoveAttr("deleted", true);
                Element numEle = specSelectInfo.Field("num");
                // The new total is also written to data-oldnum, so OnEditNumChange sees no
                // difference and does not apply the quantity to the order line again.
                decimal num = numEle.DecimalValue + inNum.ToInteger();
                numEle.SetValue(num.ToString(), true);
                specSelectInfo.SetAttr("data-oldnum", num.ToString(), true).SetAttr("changed", "1", true);
                specSelectInfo.ScrollToView(false, false);
            }
        }

        private void ShowErrMsg(string message, bool scan = false) {
            // Every error plays the failure cue first; the message goes to a modal alert or to the
            // status line, depending on the message box setting.
            this.PlayAudio("f");
            if(alertWindowMsg) {
                Alert(message, false, "旺店通WMS");
            }else {
                this.Q("#txt_result").SetValue(message, true);
            }
        }


        [Command("#mnu_delete_goods > li")]
        private void OnCommandDeleteGoods() {
            // Works on the checked box row; its quantity and spec are read before the row is
            // zeroed or removed.
            Element selectedList = this.Q("#stock_pack_detail_list > tr:checked");
            decimal num = selectedList.Field("num").DecimalValue;
            int specId = selectedList.GetData("spec_id", 0);
            // A saved row stays in the table, marked deleted with num 0, so packing can send a
            // delete for it; an unsaved row is simply destroyed.
            if(selectedList.RecId() != 0) {
                selectedList.SetAttr("deleted", string.Empty, true).SetState(0, ElementState.STATE_CHECKED, true).Field("num").SetValue(0, true);
            }else {
                selectedList.Destroy(true);
            }
            Element specSelectInfo = this.Q($"#stockout_order_detail_list > tr[data-spec_id = {specId}]");
            // Gives the removed quantity back to the matching order line.
            OnChangeTr(specSelectInfo, num, false);
        }

        [Command("#mnu_chg_logistics_id li")]
        private void OnCommandChgLogistics(Element e) {
            // Applies to the checked saved boxes; nothing happens when none are checked.
            List<long> packs = this.Q("#stock_pack_list").SelectedRowsId(false);
            if(packs.Count == 0) {
                Alert("请选择装箱单", false, "旺店通WMS");
                return;
            }
            // A menu item carries the carrier id in its value attribute; any other element
            // supplies it through its value.
            int logistics_id = e.TagName == "li" ? e.AttrInt("value", 0) : (int)e.GetValue();
            if(logistics_id == 0) {
                Alert("请选择正确的物流公司", false, "旺店通WMS");
                return;
            }
            // The carrier must be one of those configured for this order's owner.
            RowSet logisticsList = DB.Rows("cfg_logistics_byowner", ownerId);
            List<int> ids = new List<int>();
            for(int i = 0; i < logisticsList.Count; i++) {
                Row item = logisticsList[i];
                ids.Add(item["logistics_id"].ToInteger());
            }
            if(!ids.Contains(logistics_id)) {
                Alert("该货主不能使用此物流公司", false, "旺店通WMS");
                return;
            }
            Row stockoutOrder = DB.Row("stockout_order_by_stockout_id", stockoutId);
            // Status 95 blocks the change; the confirmation warns that the boxes' waybill numbers
            // will be cleared.
            if(stockoutOrder["status"].ToInteger() == 95) {
                Alert("出库单状态是已发货，不允许设置物流公司", false, "旺店通WMS");
                return;
            }
            if(!this.Confirm("选择物流公司会将当前物流单号置空,是否继续?", "旺店通WMS")) return;
            Row logisticsInfo = DB.Row("cfg_logistics_get", logistics_id);
            int billType = 0;
            if(logisticsInfo != null) {
                billType = logisticsInfo["bill_type"].ToInteger();
            }
            // The box ids are staged for the procedure, which returns one row per box it could not
            // change.
            String invalidPacks = DB.ImportArray(packs);
            RowSet result = DB.Rows("stockout_split_pack_order_chg_logistics", logistics_id, invalidPacks);
            // Rows are refreshed first, and then each box's waybill field is enabled or disabled
            // for the new carrier's bill type.
            this.RefreshSelectedPackOrder();
            foreach(long pack in packs) {
                judgeRowEditStatus(billType, pack);
            }
            if(result.Count > 0) {
                // Failures are listed keyed by pack_id; the window is stored in errorWin so
                // OnUnload can close it.
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "失败原因",
                    Key = "pack_id",
                    Head = new TupleList {
                            { "pack_no", "装箱单号" },
                            { "error", "错误原因" }
                        },
                    Rows = result
                });
            }
            this.Q("#txt_result").SetValue(string.Empty, true);
        }

        /// <summary>
        /// Nonzero bill type makes the waybill number read-only, since such carriers issue numbers
        /// through OnCommandCreateLogisticsNo; zero allows typing it.
        /// </summary>
        private void judgeRowEditStatus(int billType, long packId) {
            if(billType != 0) {
                this.Q($"#stock_pack_list > tr[rec_id={packId}]").Field("logistics_no").SetState(ElementState.STATE_DISABLED, 0, true);
            } else {
                this.Q($"#stock_pack_list > tr[rec_id={packId}]").Field("logistics_no").SetState(0, ElementState.STATE_DISABLED, true);
            }
        }

        /// <summary>
        /// Reloads only the current rows of the saved-box table instead of rebinding the whole
        /// list.
        /// </summary>
        private void RefreshSelectedPackOrder() {
            this.RebindCurrent("#stock_pack_list", "stockout_split_pack_order_select", "pack_id", "stockout_split_pack_order_query");
        }

        [Click("#btn_print_pack,#btn_print_pack_more")]
        [Command("#mnu_print_pack")]
        private void OnCommandPrintPack(Element btn) {
            // Prints box slips for the checked saved boxes; the "more" button turns off silent
            // mode so the print settings can be shown.
            List<long> ids = this.Q("#stock_pack_list").SelectedRowsId(false);
            if(ids.Count == 0) {
                this.Alert("请选择要打印的装箱单", false, "旺店通WMS");
                return;
            }
            Boolean slient = true;
            if(btn.Test("#btn_print_pack_more")) {
                slient = false;
            }
            this.printPackOrder(ids, slient);
        }

        private void printPackOrder(List<long> ids, bool slient = true) {
            // A null result means the print dialog was cancelled.
            var action = CommonPrintSettingWindow.Get(this, (int)Module.PrintSubType.PACK_ORDER, slient);
            if(action == null) {
                return;
            }
            switch(action["action"].ToString()) {
                case "preview":
                    // Preview regenerates the box data for whatever orders the preview passes in,
                    // and jumps to printing only when it closes with 1.
                    Func<PrintTemplate, List<long>, Object, List<PrintData>> getPrintData = (PrintTemplate doc, List<long> orders, Object sort) => {
                        return PrintDataUtils.GetPackOrderPrintData(orders, doc);
                    };
                    Boolean complete = this.DoModal<PrintPreviewWindow, PrintPreviewParams>(null, new PrintPreviewParams {
                        Template = action["template"].ToInteger(),
                        Orders = ids,
                        More = true,
                        Other = null,
                        GetPrintData = getPrintData
                    }) == 1;
                    if(!complete) {
                        return;
                    }
                    goto case "print";
                case "print":
                    // Prints one slip per data entry, with the copy count from the settings when
                    // present and 1 otherwise.
                    PrintTemplate template = PrintTemplate.Load(action["template"].ToInteger(), action["printer"].ToString(), false);
                    List<PrintData> printData = PrintDataUtils.GetPackOrderPrintData(ids, template);
                    foreach(PrintData data in printData) {
                        PrintTemplate.SimplePrint(template, "装箱单", data.Order, data.Tables, action.ContainsKey("copies") ? action["copies"].ToInteger() : 1);
                    }
                    // After printing, the printed box ids are staged and their status is set to 2.
                    DB.Exec("sys_import_tmp", JSON.Stringify(ids));
                    DB.Exec("stockout_split_pack_order_chg_status", 2);
                    break;
            }
        }

        [Click("#btn_print_pack_logistics,#btn_print_pack_logistics_more")]
        [Command("#mnu_print_pack_logistics")]
        private void OnCommangPrintLogistics(Element btn) {
            // Checks run in order: something is selected, waybill numbers are filled, nothing was
            // printed before, carriers match, then the shared check; any failure stops printing.
            List<long> ids = this.Q("#stock_pack_list").SelectedRowsId(false);
            if(ids.Count == 0) {
                this.Alert("请选择要打印的装箱单", false, "旺店通WMS");
                return;
            }
            if(!this.JudgeLogisticsNo()) {
                return;
            }
            if(!this.JudgePackLogisticsPrintStatus()) {
                return;
            }
            SelectOrders result = GetSelectedOrders("物流公司不一致，请重新选择", true);
            if(result == null) {
                return;
            }
            if(UtilsFunction.IsInvalidForPackLogisticsPrintInfo(ids, this, this.errorWin)) {
                return;
            }
            int stockOutType = 1;
            // A call with no button, as from OnClickBtnPack, prints silently; only the "more"
            // button shows settings.
            PrintLogistics(result, btn == null || !btn.Test("#btn_print_pack_logistics_more"), this, ids, stockOutType);
        }

        private void PrintLogistics(SelectOrders result, bool slient, Window owner, List<long> ids, int stockOutType) {
            // Cloud carriers go through the external print component, and all others through local
            // templates.
            if(CloudPrint.IsCloudPrint(result.logistics)) {
                this.cloudPrintPackLogistics(result, slient, this, ids, stockOutType);
            }else {
                SystemPrintPackLogistics(result, slient, this, ids, stockOutType);
            }
        }

        private void cloudPrintPackLogistics(SelectOrders result, bool slient, Window owner, List<long> ids, int stockOutType) {
            // The template type comes from the carrier, and the settings dialog may return null
            // when cancelled.
            int templateType = CloudPrint.GetPrintTemplateType(result.logistics, false);
            PrintOrderCfg action = StockSalesPrintSettingWindow.Get(owner, templateType, result.logistics, slient);
            if(action == null) {
                return;//装箱单打印（第三方组件）
            }
            switch(action.action) {
                case "preview":
                    // Preview through the external component accepts at most 5 orders.
                    if(result.orders.Count > 5) {
                        this.Alert("第三方组件预览暂不能超过5个单据！", false, "旺店通WMS");
                        return;
                    }
                    CloudPrintTemplate doc = CloudPrint.GetCloudPrintTemplate(action.template, action.printer);
                    List<PrintData> printData = PrintDataUtils.GetPackOrderLogisticsInfo(ids, doc, stockOutType);
                    Dictionary<string, object> param = new Dictionary<string, object> {
                                { "template", action.template },
                                { "printer", action.printer },
                                { "order", printData },
                                { "type", CloudPrint.GetPrintMethod(result.logistics) },
                                { "doc", doc }
                            };
                    bool complete = this.DoModal<CloudPrintPreviewWindow, Dictionary<string, object>>(null, param) == 1;
                    if(!complete) {
                        return;
                    }
                    goto case "print";
                case "print":
                    // The external helper prints the boxes; the rows are then refreshed to show
                    // their new print state.
                    ExternalPrintUtils.ModulePrintPackOrder<Dictionary<string, object>>(this, ids, result.logistics, stockOutType);
                    this.RefreshSelectedPackOrder();
                    break;
            }
        }

        private void SystemPrintPackLogistics(SelectOrders result, bool slient, Window owner, List<long> ids, int stockOutType) {
            PrintOrderCfg action = StockSalesPrintSettingWindow.Get(owner, (int)Module.PrintSubType.LOGISTICS, result.logistics, slient);
            if(action == null) {
                return;
            }
            switch(action.action) {
                // "fill_logistics" takes the same preview path as "preview"; both go on to print
                // only when the preview closes with 1.
                case "fill_logistics":
                case "preview":
                    Func<PrintTemplate, List<long>, Object, List<PrintData>> getPrintData = (PrintTemplate template, List<long> orders, object ext) => {
                        return PrintDataUtils.GetPackOrderLogisticsInfo(orders, template, stockOutType);
                    };
                    // The preview gets the orders from GetSelectedOrders, while printing uses the
                    // ids passed in.
                    bool complete = this.DoModal<PrintPreviewWindow, PrintPreviewParams>(null, new PrintPreviewParams {
                        Template = action.template,
                        Orders = result.orders,
                        More = true,
                        Other = null,
                        GetPrintData = getPrintData
                    }) == 1;
                    if(!complete) {
                        return;
                    }
                    goto case "print";
                case "print":
                    // Prints one copy per data entry, then stages the ids and sets their logistics
                    // print status to 1.
                    int times = 1;
                    PrintTemplate doc = PrintTemplate.Load(action.template, action.printer, false);
                    List<PrintData> printData = PrintDataUtils.GetPackOrderLogisticsInfo(ids, doc, stockOutType);
                    foreach(PrintData data in printData) {
                        PrintTemplate.SimplePrint(doc, "物流单", data.Order, data.Tables, times);
                    }
                    DB.Exec("sys_import_tmp", JSON.Stringify(ids));
                    DB.Exec("stockout_split_pack_order_chg_status", 1);
                    this.RefreshSelectedPackOrder();
                    break;
            }
        }

        /// <summary>
        /// Collects the checked visible saved boxes that can share one logistics print. The first
        /// box with a carrier sets the reference, and each later box is compared with it by carrier
        /// id, or by "logistics_type-bill_type" when same-type grouping is on. Example with
        /// forcing: boxes with carriers 3, 3 and 5 stop at the third with an alert and return null.
        /// </summary>
        private SelectOrders GetSelectedOrders(string tip, bool forceLogisticsSame = false) {
            List<long> orders = new List<long>();
            int logisticsId = 0;
            string logisticsType = string.Empty;
            bool quit = false;
            bool check = true;
            bool allow = this.allowSameLogisticsType;
            this.Q("#stock_pack_list").ForEach((Element element) => {
                int rowLogisticsId = element.GetData("logistics_id", 0);
                // When the first row has carrier 0, the reference stays 0 and empty, so any later
                // row with a carrier counts as a mismatch.
                if(logisticsId > 0 || orders.Count > 0) {
                    if(allow
                        ? logisticsType != Cache.GetItem("cfg_logistics_setting.logistics_type", rowLogisticsId, null) + "-" + Cache.GetItem("cfg_logistics_setting.bill_type", rowLogisticsId, null)
                        : logisticsId != rowLogisticsId) {
                        // When forced, the first mismatch shows the message and sets quit;
                        // returning true is used to end the walk.
                        if(forceLogisticsSame) {
                            quit = true;
                            this.Alert(tip, false, "旺店通WMS");
                            return true;
                        }
                        // Without forcing, the user is asked once; after a yes, later mismatches
                        // are accepted silently, and a no returns null.
                        if(check && !this.Confirm(tip, "旺店通WMS")) {
                            quit = true;
                            return true;
                        }
                        check = false;
                    }
                } else if(rowLogisticsId > 0) {
                    logisticsId = rowLogisticsId;
                    logisticsType = Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId, null) + "-" + Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId, null);
                }
                // Every accepted row's rec_id is collected, including rows with no carrier.
                orders.Add(element.RecId());
                return false;
            }, ":root > tr:checked:not([hidden])");
            if(quit) {
                return null;
            }
            if(orders.Count == 0) {
                this.Alert("请选择要打印的装箱单", false, "旺店通WMS");
                return null;
            }
            // When forced, at least one box must have a carrier, or the result is null.
            if(forceLogisticsSame && logisticsId == 0) {
                this.Alert("装箱单未设置物流公司", false, "旺店通WMS");
                return null;
            }
            return new SelectOrders {
                orders = orders,
                logistics = logisticsId
            };
        }



        /// <summary>
        /// Fails on the first checked box whose logistics print status is 2, naming its box number;
        /// status 1 does not block.
        /// </summary>
        private bool JudgePackLogisticsPrintStatus() {
            bool quit = false;
            this.Q("#stock_pack_list").ForEach((Element element) => {
                int printStatus = element.GetData("logistics_print_status", 0);
                if(printStatus == 2) {
                    this.Alert("装箱单" + element.Field("pack_no").StringValue + "已打印", false, "旺店通WMS");
                    quit = true;
                    return true;
                }
                return false;
            }, ":root > tr:checked:not([hidden])");
            if(quit) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fails on the first checked box with an empty waybill number, but only when its carrier
        /// has a type other than 1 and a nonzero bill type; OnClickBtnPack applies the same rule
        /// before auto printing.
        /// </summary>
        private bool JudgeLogisticsNo() {
            bool quit = false;
            this.Q("#stock_pack_list").ForEach((Element element) => {
                string logisticsNo = element.Field("logistics_no").StringValue;
                int logisticsId = element.GetData("logistics_id", 0);
                int logisticsType = Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId, null).ToInteger();
                int billType = Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId, null).ToInteger();
                if(string.IsNullOrEmpty(logisticsNo) && logisticsType != 1 && billType != 0) {
                    Object packNo = element.Field("pack_no").GetValue();
                    this.Alert("装箱单号" + packNo + "物流单号为空", false, "旺店通WMS");
                    quit = true;
                    return true;
                }
                return false;
            }, ":root > tr:checked:not([hidden])");
            if(quit) {
                return false;
            }
            return true;
        }


        [Command("#mnu_create_logistics_no")]
        private void OnCommandCreateLogisticsNo() {
            // Works on one checked saved box that has no waybill number yet and whose carrier has
            // a nonzero bill type.
            Element packTr = this.Q("#stock_pack_list > tr:checked");
            if(packTr == null) {
                Alert("请选择箱子", false, "旺店通WMS");
                return;
            }
            if(!string.IsNullOrEmpty(packTr.Field("logistics_no").StringValue)) {
                Alert("此装箱单已存在物流单号", false, "旺店通WMS");
                return;
            }
            int packLogisticsId = packTr.GetData("logistics_id", 0);
            Row logisticsInfo = DB.Row("cfg_logistics_get", packLogisticsId);
            int bill_type = 0;
            if(logisticsInfo != null) {
                bill_type = logisticsInfo["bill_type"].ToInteger();
            }
            if(bill_type == 0) {
                Alert("该物流公司不支持热敏", false, "旺店通WMS");
                return;
            }
            // Asks for a waybill number for this box; on success "msg" holds the number, otherwise
            // the error text.
            Row result = DB.Row("sys_ext_cmd", "logistics", "multi_get_waybill", packLogisticsId, stockoutId, packTr.Field("pack_no").GetValue());
            if(result["success"].ToBool()) {
                packTr.Field("logistics_no").SetValue(result["msg"], true);
                // The new number is only on screen; tagging is_changed lets OnClickSaveModifyPack
                // save it.
                packTr.SetAttr("is_changed", 1, true).SetState(ElementState.STATE_CHECKED, 0, true);
                this.Q("#txt_result").SetValue(string.Empty, true);
            }else {
                Alert(result["msg"].ToString(), false, "旺店通WMS");
            }

        }

        [EditValueChanged("#stock_pack_detail_list [field='num']")]
        private void OnEditNumChange(Element e) {
            // Keeps the order line in step when a quantity is typed in the box; a cell marked
            // invalid is skipped.
            Element specSelectInfo = e.SelectParent("tr", 0);
            if(specSelectInfo.Q("td[field='num'][invalid]").ToBool()) return;
            decimal num = specSelectInfo.Field("num").DecimalValue;
            int specId = specSelectInfo.GetData("spec_id", 0);
            Element selectTr = this.Q($"#stockout_order_detail_list > tr[data-spec_id = {specId}]");
            // data-oldnum is the quantity last applied to the order line; a missing attribute
            // counts as 0.
            decimal oldnum = (specSelectInfo.Attr("data-oldnum") != null ? specSelectInfo.Attr("data-oldnum").ToDecimal(0) : 0);
            if(oldnum != num) {
                // A lower number returns the difference to the line; a higher one takes it.
                // Example: old 3, new 5, remaining 1: taking 2 is refused, the cell goes back to 3
                // and a message explains why.
                if(oldnum > num) {
                    if(!this.OnChangeTr(selectTr, oldnum - num, false)) {
                        return;
                    }
                } else {
                    if(!this.OnChangeTr(selectTr, num - oldnum, true)) {
                        specSelectInfo.Field("num").SetValue(oldnum, true);
                        this.SetSelection(specSelectInfo, "edit[field='num']");
                        Alert("货品数量超过货品差异量，请重新输入", false, "旺店通WMS");
                        return;
                    }
                }
            }
            // The accepted number becomes the new baseline, and changed tags the row for the next
            // pack.
            specSelectInfo.SetAttr("data-oldnum", num, true).SetAttr("changed", 1, true);
            this.SetSelection(specSelectInfo, "edit[field='num']");
            this.Q("#txt_result").SetValue(string.Empty, true);
        }

        /// <summary>
        /// Puts the caret at the end of the edit's text so the next typed digits are added after
        /// it.
        /// </summary>
        private void SetSelection(Element tr, string str) {
            Element numEvent = tr.Q(str);
            int strLength = numEvent.StringValue.Length;
            numEvent.Xcall("setSelection", strLength, strLength);
        }

        [Click("#btn_pack")]
        private void OnClickBtnPack() {
            Dictionary<string, object> param = new Dictionary<string, object>();
            List<Object> paramsList = new List<object>();
            // At least one box row is needed; a row that is only marked deleted also counts.
            Element detailTr = Q("#stock_pack_detail_list > tr:not(.header)");
            if(detailTr == null) {
                Alert("没有待装箱的货品", false, "旺店通WMS");
                return;
            }
            // The box number comes from the system sequence before anything is saved.
            Row packNoRow = DB.Row("gain_fn_sys_no_value", "split_pack_no");
            param["pack_no"] = packNoRow["name"].ToString();
            param["logistics_id"] = this.logisticsId;
            param["remark"] = string.Empty;
            param["logistics_no"] = string.Empty;
            // Only the first box of an order reuses the order's own waybill number; later boxes,
            // or an order without one, ask the carrier for a new waybill and keep an empty number
            // when that fails.
            if (this.Q("#stock_pack_list").AllRowsId().Count == 0 && !string.IsNullOrEmpty(this.logisticNo))
            {
                param["logistics_no"] = logisticNo;
            }
            else
            {
                Row res = DB.Row("sys_ext_cmd", "logistics", "multi_get_waybill", this.logisticsId, this.stockoutId, packNoRow["name"].ToString());
                if(res["success"].ToBool()) {
                    param["logistics_no"] = res["msg"];
                    this.Q("#txt_result").SetValue(string.Empty, true);
                }
            }
            string new_pack_param = Window.ToQueryParam(param);
            Q("#stock_pack_detail_list").ForEach((Element e) =>
            {
                // Each changed, undeleted row sends its editable fields and spec/goods ids with
                // flag 0; rec_id 0 marks a new detail line.
                Dictionary<string, object> detailParam = e.Inputs("[field]:not([not_update]):not([not_insert])");
                long recId = e.RecId();
                detailParam["spec_id"] = e.AttrInt("data-spec_id", 0);
                detailParam["goods_id"] = e.AttrInt("data-goods_id", 0);
                paramsList.Add(new Object[] { recId, Window.ToQueryParam(detailParam), 0 });
            }, "tr[changed]:not([deleted])");
            // Saved rows marked deleted are sent with flag 1 and no fields; unsaved deleted rows
            // have no id and are left out.
            this.Q("#stock_pack_detail_list").ForEach((Element e) => {
                long packId = e.RecId();
                if(packId == 0) return;
                paramsList.Add(new Object[] { packId, string.Empty, 1 });
            }, "tr[deleted]");
            this.Q("#stock_pack_list").DbBind("stockout_split_pack_order_by_stockout_id", stockoutId);
            try {
                DB.Exec("sys_import_tmp", JSON.Stringify(paramsList));
                // The staged detail list and the new box header are confirmed together; the result
                // row carries the new pack_id used for printing.
                Row result = DB.Row("stockout_split_pack_confirm", stockoutId, new_pack_param);
                // The box-detail rows are cleared only after the database call succeeds, so a
                // failed call leaves them on screen.
                this.S("#stock_pack_detail_list > tr:not(.header)").Destroy();
                this.Q("#stock_pack_list").DbBind("stockout_split_pack_order_by_stockout_id", stockoutId);
                Q("#txt_result").SetValue(param["pack_no"] + "装箱成功", true);
                List<long> packIds = new List<long>();
                packIds.Add(result["pack_id"].ToLong());
                // Auto printing uses the order's carrier, and reports a missing waybill number
                // under the same rule as JudgeLogisticsNo instead of printing.
                if(autoPrintLogistics) {
                    string logisticsNo = param["logistics_no"].ToString();
                    int logisticsType = Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId, null).ToInteger();
                    int billType = Cache.GetItem("cfg_logistics_setting.bill_type", logisticsId, null).ToInteger();
                    if(string.IsNullOrEmpty(logisticsNo) && logisticsType != 1 && billType != 0) {
                        ShowErrMsg("箱子" + param["pack_no"].ToString() + "物流单号为空，物流单打印失败");
                    } else {
                        PrintLogistics(new SelectOrders { orders = packIds, logistics = logisticsId }, true, this, packIds, 1);
                    }
                }
                // The box slip for the new box prints silently when that setting is on.
                if(autoPrintPack) {
                    printPackOrder(packIds, true);
                }
            } catch(Exception e) {
                // A failed pack plays the failure cue and shows the exception text; the box rows
                // stay for another try.
                this.PlayAudio("f");
                ShowErrMsg(e.Message);
            }
        }


        [Click("#btn_again_pack")]
        private void OnClickAgainPack() {
            // Empties the whole open box: saved rows are marked deleted with num 0, unsaved ones
            // are destroyed, and each row's quantity is returned to its order line.
            Q("#stock_pack_detail_list").ForEach((Element element) => {
                decimal num = element.Field("num").DecimalValue;
                int specId = element.GetData("spec_id", 0);
                Element specSelectInfo = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id = {0}]", specId));
                if(element.RecId() != 0) {
                    element.SetAttr("deleted", string.Empty, true).SetState(0, ElementState.STATE_CHECKED, true).Field("num").SetValue(0, true);
                } else {
                    element.Destroy(true);
                }
                OnChangeTr(specSelectInfo, num, false);
            }, "tr:not(.header)");
        }

    }
}
