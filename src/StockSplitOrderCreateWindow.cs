/*
 * Splits one stockout order into packing boxes, with a pack list, the selected pack's goods and
 * the order's remaining goods per spec. Picking an order through a selection window resets the
 * page, then binds the order details and its stored packs; GetPackInfo then marks the quantities
 * already packed. Scanning a barcode or double-clicking an order row adds one unit to the checked
 * pack, and OnChangeTr moves that unit from the order row's remaining count to its packed count.
 * currentRecId names the pack whose goods the detail list shows (0 for an unsaved new pack, -1 for
 * none), and OnSave writes that pack before focus moves to another or a new pack is added. The
 * static GetShortageData builds print data for shortage documents and shares no state with the
 * window.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 【出库管理】装箱管理
    /// </summary>
    [Window(View = @"stock_out/stockout_sales/stockout_split_order_create.html", Title = "装箱开单", Style = (Style)0x50CD0000, Width = 1024, Height = 768)]
    public class StockSplitOrderCreateWindow : BaseWindow<Object>
    {
	    //选中的出库单据ID
		int stockoutId;
		
		//当前选中的箱子
		long currentRecId = -1;

		/// <summary>
		/// Holds two clips keyed 's' (success) and 'f' (fail); LoadVoice sets it to null when
		/// loading fails, so every Play call checks for null first.
		/// </summary>
		CommonUtil.WaveOut audio = new CommonUtil.WaveOut();
		/// <summary>
		/// The failure list opened after a logistics change; OnUnload ends it if it is still open.
		/// </summary>
		Htmlayout.Window errorWin = null;

        /// <summary>
        /// Both are filled from the selection window's result in OnClickSelectOrder; ownerId limits
        /// the barcode lookup and the logistics companies the pack may use.
        /// </summary>
        int ownerId, warehouseId;
        /// <summary>
        /// Restored from local config on load and written back whenever the order type select
        /// changes.
        /// </summary>
        int lastStockoutType;
        /// <summary>
        /// openVoicePrompt gates the success and fail sounds; closeScanWindowMsg lets ShowErrMsg
        /// skip the alert for scan errors and play only the sound.
        /// </summary>
        bool openVoicePrompt,closeScanWindowMsg;

		//未保存的空箱的标记，在输入产品后设置为false，有未保存的空箱时末允许再添加
		bool emptyPackNotSave;

        protected override void OnLoad()
        {
            // The detail panel is opened only when the stored flag is set; OnShowListChange keeps
            // that flag up to date.
            if (LDB.Cfg.Get("stockout_order_detail_show", 0).ToBool())
            {
                ShowStockOutDetailList();
            }
            // LoadLocalConfig must run before the type select is restored, otherwise
            // lastStockoutType is still 0.
            LoadLocalConfig();
            LoadVoice();
            Q("#stockout_order_type").SetValue(lastStockoutType, true);
            // -1 means no pack is in focus, so the first pack click or add-pack does not try to
            // save anything.
            currentRecId = -1;
        }
		
        /// <summary>
        /// Closes the logistics error window if it is still open and drops the reference so it is
        /// not ended twice.
        /// </summary>
        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(1);
            }
            catch (DbException)
            {

            }
            errorWin = null;
        }

        /// <summary>
        /// On any failure the player is discarded and the exception text is shown, and the window
        /// then runs without sound.
        /// </summary>
        private void LoadVoice()
        {

            try
            {
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Open();
            }
            catch (Exception e)
            {
                audio = null;
                Alert("打开WAV文件失败:" + e, false, "示例仓储WMS");
            }
        }
		
		/// <summary>
		/// Clears the loaded order, the three lists and the order info fields; both the type change
		/// and a new order selection call it before loading anything.
		/// </summary>
		[Click("#btn_reset")]
        private void OnClickBtnReset()
        {
			// With stockoutId at 0, adding a pack is refused and JudgeErrorStatus stops scans and
			// double-clicks.
			stockoutId = 0;
			currentRecId = -1;
			// A cleared page has no new pack, so the empty-pack block must be lifted too.
			emptyPackNotSave = false;
            Q("#stock_pack_list").ListViewClear();
            Q("#stock_pack_detail_list").ListViewClear();
            Q("#stockout_order_detail_list").ListViewClear();
            Q("#stockout_order_info").Field("stockout_id").SetValue(0);
            Q("#stockout_order_info").Field("src_oms_no").SetValue(string.Empty);
            Q("#stockout_order_info").Field("stockout_no").SetValue(string.Empty);
            Q("#stockout_order_info").Field("warehouse_id").SetValue(0);
            Q("#stockout_order_info").Field("owner_id").SetValue(0);
            Q("#stockout_order_info").Field("remark").SetValue(string.Empty);
            Q("#stockout_order_info").Field("stockout_logistics_id").SetValue(0);
            Q("#stockout_order_info").Field("stockout_logistics_no").SetValue(string.Empty);
            Q("#txt_result").SetValue(string.Empty);
        }

        /// <summary>
        /// Defaults when nothing is stored: both switches off and order type 0.
        /// </summary>
        private void LoadLocalConfig()
        {
            this.openVoicePrompt = LDB.Cfg.Get("stockpack_open_voice_prompt", false);
            this.closeScanWindowMsg = LDB.Cfg.Get("stockpack_close_scan_window_msg", false);
            this.lastStockoutType = LDB.Cfg.Get("split_stockout_order_type", 0);
        }

        /// <summary>
        /// Acts only when the toggle is checked: the toggle is unchecked and the detail area is
        /// made visible.
        /// </summary>
        private void ShowStockOutDetailList()
        {
            if (Q("#show_detail").BoolValue)
            {
                Q("#show_detail").SetValue(false, true);
                Q("#stockout_order_detail_div").SetStyleAttr("display", "block", true);
            }
        }

        void UnLoad()
        {
            stockoutId = 0;
            currentRecId = -1;
            if (audio != null) audio.Close();
            audio = null;
        }

        [ButtonStateChanged("#show_detail")]
        private void OnShowListChange(Element e)
        {
            // Stores the negation of the toggle's state under the key OnLoad reads.
            LDB.Cfg["stockout_order_detail_show"] = !e.BoolValue;
        }

        [Click("#open_scan_winmsg")]
        private void OnClickCloseMessage()
        {
            this.closeScanWindowMsg = Q("#open_scan_winmsg").BoolValue;
            LDB.Cfg.Set("stockpack_close_scan_window_msg", closeScanWindowMsg);
        }

        [Click("#open_voice_prompt")]
        private void OnClickChangeVoice()
        {
            this.openVoicePrompt = Q("#open_voice_prompt").BoolValue;
            LDB.Cfg["goods_boxcode_open_voice_prompt"] = openVoicePrompt;
        }

        [SelectChanged("#stockout_order_type")]
        private void OnChangeStockoutOrderType(Element e)
        {
            // The confirmation is asked only when an order number is shown; declining returns
            // before the type is stored or the page is cleared.
            if (!string.IsNullOrEmpty(Q("[field = 'stockout_no']").StringValue))
                if (!Confirm("切换出库单类型会清空页面数据，是否清空？", "示例仓储WMS"))
                    return;
            this.lastStockoutType = e.IntegerValue;
            LDB.Cfg["split_stockout_order_type"] = lastStockoutType;
            OnClickBtnReset();
        }
		
		[Click("#btn_ensure")]
        private void OnClickEnsure()
        {
			// AllRowsId returns each pack row's rec_id, with 0 for a new pack not yet on the
			// server.
			List<long> listRows = Q("#stock_pack_list").AllRowsId();
			if (listRows.Count == 0)
            {
                Alert("不存在可以保存的箱子", false, "示例仓储WMS");
                return;
            }
            var state = DB.Row("stockout_order_by_stockout_id", stockoutId);
            // A status of 95 stops packing with the shipped alert; OnSave, OnClickAddPack and
            // OnClickSetLogisticsId repeat the same check.
            if (state["status"].ToInteger() == 95)
            {
                Alert("出库单状态是已发货，不允许装箱", false, "示例仓储WMS");
                return;
            }
			
			//stock_pack_list
			foreach (long row in listRows)
            {
			    // OnSave works on whatever pack currentRecId names, so the loop points it at each
			    // row in turn; packs without is_changed return from OnSave untouched.
			    currentRecId = row;
				OnSave();
			}
			// The text is set after the loop whatever each OnSave did; failures surface only
			// through OnSave's own alerts.
			Q("#txt_result").SetValue("装箱完成", true);
        }
		
        /// <summary>
        /// Saves the pack named by currentRecId together with the rows now in
        /// #stock_pack_detail_list, which are meant to be that pack's goods. A saved pack with a
        /// zero count is refused; a new pack (id 0) with a zero count only raises emptyPackNotSave.
        /// Packs without is_changed are skipped. Detail changes go to the import table first, then
        /// the confirm call returns the pack's id, which replaces rec_id. On failure is_changed
        /// stays set, so the pack is sent again on the next save.
        /// </summary>
        private void OnSave()
        {
            var state = DB.Row("stockout_order_by_stockout_id", stockoutId);
            if (state["status"].ToInteger() == 95)
            {
                Alert("出库单状态是已发货，不允许装箱", false, "示例仓储WMS");
                return;
            }
			//修改当前箱子
			Dictionary<string, object> paramsPack = new Dictionary<string, object>();
			// With currentRecId at -1 no row matches and the method returns without saving.
			Element packTr = Q("#stock_pack_list > tr[rec_id="+currentRecId+"]");
			if(packTr == null)
				return;
			// Saved packs (non-zero id) must keep at least one unit.
			if(currentRecId != 0L && packTr.Field("goods_count").StrToIntValue == 0)
            {
                Alert("货品数量不能为0", false, "示例仓储WMS");
                return;
            }
			
			if(currentRecId == 0L)
            {
			    // An empty new pack is not an error here; the flag makes OnClickAddPack refuse
			    // another new pack until this one gets goods.
			    if(packTr.Field("goods_count").StrToIntValue == 0)
                {
                    this.emptyPackNotSave = true;
                    return;
                }
                else
                    this.emptyPackNotSave = false;
			}

            // is_changed is set by edits, goods added, logistics changes and new-pack creation,
            // and removed only after a successful save.
            int packChanged = packTr.AttrInt("is_changed", 0);
			if(packChanged == 0)
				return;
			
			paramsPack["pack_id"] = packTr.RecId();
			paramsPack["pack_no"] = packTr.Field("pack_no").GetValue();
			paramsPack["goods_count"] = packTr.Field("goods_count").GetValue();
			// The id comes from the row's data because the visible logistics_id field shows the
			// company name.
			paramsPack["logistics_id"] = packTr.GetData("logistics_id",0);
			paramsPack["logistics_no"] = packTr.Field("logistics_no").GetValue();
			paramsPack["remark"] = packTr.Field("remark").GetValue();
			
			// Turns the pack fields into one query-string value for the confirm call.
			string packParamStr = Htmlayout.Window.ToQueryParam(paramsPack);
			
			//修改明细
			List<object> paramsList = new List<object>();
			Element detailTable = Q("#stock_pack_detail_list");
			//修改和添加的行
			detailTable.ForEach(delegate(Element element)
			{
                // Fields marked not_update or not_insert are left out; spec and goods ids are
                // added from the row's data attributes.
                Dictionary<string, object> paramDict = element.Inputs("[field]:not([not_update]):not([not_insert])");
                long recId = element.RecId();
                paramDict["spec_id"] = element.AttrInt("data-spec_id",0);
                paramDict["goods_id"] = element.AttrInt("data-goods_id",0);
                paramsList.Add(new Object[]{recId, Htmlayout.Window.ToQueryParam(paramDict), 0});
			}, "tr[changed]:not([deleted])");
			//需要删除的行
			detailTable.ForEach(delegate(Element element)
			{
				long recId = element.RecId();
				// A deleted row with rec_id 0 was never stored, so nothing is sent for it.
				if(recId == 0L)
					return;
                // Rows to delete go in as [rec_id, empty string, 1], so a stored row 15 that was
                // removed becomes [15, "", 1].
                paramsList.Add(new Object[] { recId, string.Empty, 1 });
			}, "tr[deleted]");
			
			try
            {
                // The detail rows go to the import table before the confirm call, which receives
                // only the order id and the pack string.
                DB.Exec("sys_import_tmp", JSON.Stringify(paramsList));
                Row result = DB.Row("stockout_split_pack_confirm", stockoutId, packParamStr);
                // For a new pack this replaces 0 with the id the server assigned, so later rec_id
                // selectors find the row.
                currentRecId = result["pack_id"].ToLong();
                packTr.SetAttr("rec_id", currentRecId, true);

                // Reloading from the server replaces the local rows, which then carry stored
                // rec_ids and no changed or deleted marks.
                detailTable.ListViewClear();
                detailTable.DbBind("stockout_split_pack_order_detail_get", currentRecId);
                Q("#txt_result").SetValue(paramsPack["pack_no"] + "装箱成功", true);
            }
            catch (Exception e)
            {
                if (openVoicePrompt && (audio != null))
                    audio.Play("f", true);
                ShowErrMsg(e.Message);
                return;
            }
			// Reached only when the server calls succeeded.
			packTr.RemoveAttr("is_changed",true);
        }
		
		[Click("#btn_add_pack")]
		private void OnClickAddPack()
		{
			// An order must be loaded first; stockoutId is 0 until OnClickSelectOrder sets it.
			if(!stockoutId.ToBool())
			{
				Alert("请选择要装箱的出库单", false, "示例仓储WMS");
				return;
			}
            var state = DB.Row("stockout_order_by_stockout_id", stockoutId);
            if (state["status"].ToInteger() == 95)
            {
                Alert("出库单状态是已发货，不允许添加箱", false, "示例仓储WMS");
                return;
            }
			//如果新箱不为空
			if(currentRecId == 0L)
			{
				Element packTr = Q("#stock_pack_list > tr[rec_id=0]");
                if (packTr.Field("goods_count").StrToIntValue == 0)
                {
                    Alert("存在空箱，不可添加新的空箱", false, "示例仓储WMS");
                    return;
                }
                else
                    this.emptyPackNotSave = false;
			}

            if (emptyPackNotSave)
            {
                Alert("存在空箱，不可添加新的空箱", false, "示例仓储WMS");
                return;
            }

            // The focused pack is saved before the new row is added because the detail list is
            // cleared at the end; with -1 nothing is in focus and nothing is saved.
            if (currentRecId >= 0)
            {
                if (currentRecId > 0)
                    OnSave();
                var item = Q("#stock_pack_list > tr[rec_id=0]");
                if (item != null)
                    OnSave();
            }
			
			Q("#stock_pack_list").Xcall("unselect_all");
			
			// The new row is a clone of the hidden template row; rec_id 0 marks it unsaved and
			// is_changed makes OnSave send it.
			Element newTr = Q("#stock_pack_list_temp > tr").Clone();
			Q("#stock_pack_list").Append(newTr, true);
			newTr.SetAttr("rec_id",0,true).SetAttr("is_changed",1,true);
			
            // The next pack number comes from the server's number sequence for split packs.
            Row packNoRow = DB.Row("gain_fn_sys_no_value", "split_pack_no");
			newTr.Field("pack_no").SetValue(packNoRow["name"].ToString(), true);
			
			newTr.SetState((ElementState)(0x00000020 | 0x00000040), 0, true);
            // Only a sales order whose logistics number no other pack uses yet passes this on to
            // the new pack.
            bool useSrcStockoutLogistics = useSrcStockoutOrderLogisticsForBox();
            if (useSrcStockoutLogistics)
            {
                string logisticsNo = Q("#stockout_order_info").Field("stockout_logistics_no").StringValue;
                int logisticsId = Q("#stockout_order_info").Field("stockout_logistics_id").IntegerValue;
                Row logisticsRow = DB.Row("cfg_logistics_get", logisticsId);
                newTr.Field("logistics_id").SetValue(logisticsRow["logistics_name"], true);
                newTr.SetData("logistics_id", logisticsId);
                newTr.Field("logistics_no").SetValue(logisticsNo, true);
                // Pack id 0 targets the new row, whose number field is locked or unlocked by the
                // company's bill type.
                judgeRowEditStatus(logisticsRow["bill_type"].ToInteger(),0);
                // A count of 1 means the new row is the only pack, so the message names it as the
                // first box.
                if(Q("#stock_pack_list").AllRowsId().Count == 1)
                {
                    Q("#txt_result").SetValue("首箱默认使用源销售出库单物流信息！",true);
                }
                else
                    Q("#txt_result").SetValue("使用源销售出库单物流信息！", true);
            }
			
			// The new pack takes focus with an empty goods list, so the next scans fill it.
			currentRecId = 0;
			Q("#stock_pack_detail_list").ListViewClear();
		}

        /// <summary>
        /// A non-zero bill type locks the logistics number field of the pack row with the given
        /// rec_id, and 0 unlocks it; OnClickCreateLogistics refuses companies whose bill type is 0.
        /// </summary>
        private void judgeRowEditStatus(int billType,long packId)
        {
            if (billType != 0)
            {
                var tr = Q(string.Format("#stock_pack_list > tr[rec_id={0}]", packId));
                tr.Field("logistics_no").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            else
            {
                var tr = Q(string.Format("#stock_pack_list > tr[rec_id={0}]", packId));
                tr.Field("logistics_no").SetState(0, ElementState.STATE_DISABLED, true);
            }
        }

        /// <summary>
        /// True only for a sales order (type 1) that has a logistics number which no non-deleted
        /// pack row already shows. For example, if the order carries number X and pack 1 already
        /// shows X, the next new pack gets no logistics values, so at most one pack takes the
        /// order's number.
        /// </summary>
        private bool useSrcStockoutOrderLogisticsForBox()
        {
            int stockoutOrderType = Q("#stockout_order_type").IntegerValue;//1-销售出库单，2-采购退货出库单，3-调拨出库单，4-其他出库单
            if (stockoutOrderType != 1)//必须是销售出库单
                return false;
            string logisticsNo = Q("#stockout_order_info").Field("stockout_logistics_no").StringValue;
            if (string.IsNullOrEmpty(logisticsNo))//物流单号不为空
                return false;
            bool isExist = false;//物流单不存在
            Q("#stock_pack_list").ForEach(delegate(Element element)
            {
                if (element.Field("logistics_no").StringValue.Equals(logisticsNo))
                    isExist = true;
            }, "tr:not(.header):not([deleted])");
            if (isExist)
                return false;
            return true;
        }
		
		[ClickTR("#stock_pack_list > tr:not(.header)")]
		private void OnClickPackListTr(Element e)
		{
			//选择
			Q("#stock_pack_list").Xcall("unselect_all");
			// Only the clicked row stays checked, so the tr:checked query below returns it.
			e.SetState(ElementState.STATE_CHECKED, 0, true);
			
			Element packTr = Q("#stock_pack_list > tr:checked");
			if(packTr == null)
				return;
            // The pack that was in focus is saved while currentRecId and the detail list still
            // describe it; a new pack is saved only if its row still exists.
            if (currentRecId == 0L)
            {
                var item = Q(string.Format("#stock_pack_list > tr[rec_id={0}]", currentRecId));
                if (item != null)
                    OnSave();
            }
			else if(currentRecId > 0)
			{
				OnSave();
			}
			
			long recId = packTr.RecId();
			
			// The clicked pack becomes current before its goods are loaded from the server.
			currentRecId = recId;
			
			Element detailTable = Q("#stock_pack_detail_list");
			detailTable.ListViewClear();
			detailTable.DbBind("stockout_split_pack_order_detail_get", recId);
		}
		
		[EditValueChanged("#stock_pack_list [field='logistics_no']")]
		private void OnEditLogisticsChange(Element e)
		{
			// Logistics number edits are handled the same way as remark edits.
			OnEditRemarkChange(e);
		}
		
		[EditValueChanged("#stock_pack_list [field='remark']")]
		private void OnEditRemarkChange(Element e)
		{
			// The edited pack becomes the current and only checked row and is marked changed, so
			// the next OnSave targets it.
			Element tr = e.SelectParent("tr");
			currentRecId = tr.RecId();
			Q("#stock_pack_list").Xcall("unselect_all");
			tr.SetAttr("is_changed",1,true).SetState(ElementState.STATE_CHECKED, 0, true);
            Q("#txt_result").SetValue(string.Empty, true);
		}

        /// <summary>
        /// Plays the fail sound when enabled; with scan true and the scan-message switch on, the
        /// alert is skipped so scanning can go on.
        /// </summary>
        private void ShowErrMsg(string message, bool scan = false)
        {
            if (openVoicePrompt && audio != null)
                audio.Play("f", true);
            if (scan && this.closeScanWindowMsg)
                return;
            Alert(message, false, "示例仓储WMS");
        }

		[Click("#btn_delete_pack")]
		private void OnClickDeletePack()
		{
			Element selectedTr = Q("#stock_pack_list>tr:checked");
			
			if(selectedTr == null)
			{
                ShowErrMsg("请选择要删除的箱子");
                return;
			}
			// Exactly one checked pack is accepted; several checked rows are refused.
			List<long> rowsId = Q("#stock_pack_list").SelectedRowsId(false);
            if (rowsId.Count > 1)
            {
                Alert("不能同时删除多箱", false, "示例仓储WMS");
                return;
            }

			long recId = selectedTr.RecId();
			// Only a pack already stored is deleted on the server; a new pack just leaves the
			// page.
			if(recId != 0L)//数据库有数据则删除
				DB.Exec("stockout_split_pack_order_delete",recId);
            // Removing the unsaved new pack lifts the block on adding another.
            if (recId == 0L)
                emptyPackNotSave = false;
			//增加还剩货品数量
			Element detailTr = Q("#stock_pack_detail_list");
			// Each goods row's quantity goes back to the order row for its spec; for example a row
			// of spec 7 with num 3 lowers that order row's pack_num by 3 and raises its
			// contrast_num by 3.
			foreach(Element tr in detailTr.Rows())
			{
				int specId = tr.GetData("spec_id",0);
				decimal num = tr.Field("num").DecimalValue;
				Element item = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id = {0}]", specId));
				OnChangeTr(item, num, false);
			}
			
			Q("#stock_pack_detail_list").ListViewClear();//删除明细列表
			selectedTr.Destroy(true);//删除箱子列表的选中行
			// No pack is in focus afterwards, so the next pack click or add-pack saves nothing
			// first.
			currentRecId = -1;
			Q("#txt_result").SetValue(string.Empty, true);
		}

        /// <summary>
        /// 改变物流公司,设置之前会替换掉当前物流公司对应的物流单号，因该物流公司可用物流单必须为空
        /// </summary>
        [Command("#mnu_chg_logistics_id>li")]
        private void OnClickSetLogisticsId(Element e)
        {
            List<long> rowsId = Q("#stock_pack_list").SelectedRowsId(false);
            if (rowsId.Count == 0)
            {
                Alert("请选择装箱单", false, "示例仓储WMS");
                return;
            }
            // A menu item carries the id in its value attribute; any other element gives it
            // through its value.
            int logisticsId = e.TagName == "li" ? e.AttrInt("value", 0) : (int)e.GetValue();
            if(logisticsId == 0)
            {
                Alert("请选择正确的物流公司", false, "示例仓储WMS");
                return;
            }
            // Collects the logistics company ids the current owner may use, and the chosen id must
            // be among them.
            RowSet rows = DB.Rows("cfg_logistics_byowner",ownerId);
            List<int> logisticss = new List<int>();
            for (int i = 0; i < rows.Count; i++ )
            {
                Row rawRow = rows[i];
                logisticss.Add(rawRow["logistics_id"].ToInteger());
            }
            if (!logisticss.Contains(logisticsId))
            {
                Alert("该货主不能使用此物流公司", false, "示例仓储WMS");
                return;
            }
            Row state = DB.Row("stockout_order_by_stockout_id", stockoutId);
            if (state["status"].ToInteger() == 95)
            {
                Alert("出库单状态是已发货，不允许设置物流公司", false, "示例仓储WMS");
                return;
            }
            if (!Confirm("选择物流公司会将当前物流单号置空,是否继续?", "示例仓储WMS"))
                return;
            Row logisticsRow = DB.Row("cfg_logistics_get", logisticsId);
            int billType = 0;
            // Without a config row the bill type stays 0, which leaves the number field editable.
            if(logisticsRow != null)
                billType = logisticsRow["bill_type"].ToInteger();
            for (int i = 0; i < rowsId.Count;i++ )
            {
                // The unsaved new pack is not on the server, so its company and empty number are
                // set on the row itself.
                if(rowsId[i] == 0L)
                {
                    Element temptr = Q(string.Format("#stock_pack_list > tr[rec_id={0}]", 0));
                    temptr.Field("logistics_id").SetValue(logisticsRow["logistics_name"], true);
                    temptr.SetData("logistics_id", logisticsId);
                    temptr.Field("logistics_no").SetValue(string.Empty, true);
                    judgeRowEditStatus(billType, 0);
                }
            }
            // ImportArray turns all selected pack ids into one parameter string for the server
            // call.
            string paramStr = DB.ImportArray(rowsId);
            RowSet rawRows = DB.Rows("stockout_split_pack_order_chg_logistics", logisticsId, paramStr);
            // Reloads the selected pack rows so they show what the server stored.
            RefreshSelectedPackOrder();
            foreach (long packId in rowsId)
            {
                judgeRowEditStatus(billType, packId);
            }
            // Each returned row is a failure keyed by pack_id, listing pack_no and the error text.
            if (rawRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "失败原因",
                    Key = "pack_id",
                    Head = new TupleList()
                    {{ "pack_no", "箱号" }, { "error", "错误原因" }},
                    Rows = rawRows
                });
            }
            Q("#txt_result").SetValue(string.Empty, true);
        }

        private void RefreshSelectedPackOrder()
        {
            RebindCurrent("#stock_pack_list", "stockout_split_pack_order_select", "pack_id", "stockout_split_pack_order_query");
        }
		
		[Click("#btn_create_logistics")]
		[Command("#mnu_create_logistics_no")]
		private void OnClickCreateLogistics()
		{
			Element selectedTr = Q("#stock_pack_list > tr:checked");
			if(selectedTr == null)
			{
				Alert("请选择箱子", false, "示例仓储WMS");
				return;
			}
			// Packs that already have a logistics number are refused.
			if(!string.IsNullOrEmpty(selectedTr.Field("logistics_no").StringValue))
			{
				Alert("此装箱单已存在物流单号", false, "示例仓储WMS");
				return ;
			}
			
			int logisticsId = selectedTr.GetData("logistics_id", 0);
            Row logCfg = DB.Row("cfg_logistics_get", logisticsId);
            int billType = 0;
            if(logCfg != null)
                billType = logCfg["bill_type"].ToInteger();
            // A missing config row counts as bill type 0, which is refused as well.
            if(billType == 0)
            {
                Alert("该物流公司不支持热敏", false, "示例仓储WMS");
                return;
            }
			
			// The external logistics command gets the company, the order and the pack number;
			// success is reported in the success column and the waybill number comes back in msg.
			Row result = DB.Row("sys_ext_cmd", "logistics", "multi_get_waybill", logisticsId,
				stockoutId, selectedTr.Field("pack_no").GetValue());
			
			if(result["success"].ToBool())
			{
				// The number is only placed on the row and marked changed; it reaches the server
				// with the next OnSave.
				selectedTr.Field("logistics_no").SetValue(result["msg"], true);
				selectedTr.SetAttr("is_changed",1,true).SetState(ElementState.STATE_CHECKED, 0, true);
				Q("#txt_result").SetValue(string.Empty,true);
			}
			else
				Alert(result["msg"].ToString(), false, "示例仓储WMS");
		}

        /// <summary>
        /// Checks, in this order, that a pack is checked, an order is loaded and a warehouse is
        /// chosen; each failure shows its message and returns false.
        /// </summary>
        private bool JudgeErrorStatus(Element tr)
        {
            if (tr == null)
            {
                ShowErrMsg("请选择需要增加货品的箱子");
                return false;
            }
            if (stockoutId == 0)
            {
                ShowErrMsg("请选择装箱的出库单");
                return false;
            }
            // This local value is read from the warehouse select and hides the field of the same
            // name.
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                ShowErrMsg("仓库不存在");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return false;
            }
            return true;
        }

		[Click("#btn_barcode")]
		private void OnClickBarcode()
		{
			Element e = Q("#stock_pack_list > tr:checked");

            if (!JudgeErrorStatus(e))
                return;

			string barcode = Q("#edt_barcode").StringValue.Trim();
			// The box is cleared before the lookup so the next scan starts empty even when this
			// one fails.
			Q("#edt_barcode").SetValue(string.Empty, true);
			if(string.IsNullOrEmpty(barcode))
				return;
			
			Row row = null;
            try {
                //从货品包装编码找货品
                row = UtilsFunction.GetGoodsByBarcode(this, barcode, ownerId);
                if (row == null) {
                    ShowErrMsg("没找到该条码对应的货品", true);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
            }catch(Exception ex){
                ShowException (ex);
                return;
            }

			object specId = row["spec_id"];
			Element productListDetailInfos = Q("#stock_pack_detail_list");
			// The order detail row for the scanned spec; no row means the goods are not on this
			// order.
			Element productListDetail = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id = {0}]", specId));
			
			if(productListDetail != null)
			{
                // is_over is set by OnChangeTr once nothing of the spec is left to pack.
                if (productListDetail.AttrInt("is_over", 0) != 0)
                {
                    ShowErrMsg("该货品已经完成装箱", true);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }

				Element productListDetailInfoOfSel = Q(string.Format("#stock_pack_detail_list > tr[data-spec_id={0}]", specId));
                // Either adds a new goods row with quantity 1 or adds 1 to the pack's existing row
                // for this spec.
                ModifyStockoutPackDetailList(productListDetailInfoOfSel, productListDetail, productListDetailInfos);

				S("#stockout_order_detail_list>tr").SetState(0, ElementState.STATE_CHECKED);
				productListDetail.SetState(ElementState.STATE_CHECKED, 0, true);
				
				// Moves one unit on the order row from remaining to packed; a false result ends
				// the scan without the total update or the success sound.
				if(!OnChangeTr(productListDetail, 1, true))
					return;

                // The pack's goods_count is recomputed from its goods rows and the pack is marked
                // for saving.
                decimal totalNum = OnCalGoodsNumInBox();
				
				e.Field("goods_count").SetValue(totalNum.ToString(0,false),true);
				e.SetAttr("is_changed",1,true);
				Q("#txt_result").SetValue(string.Empty,true);

                if (openVoicePrompt && (audio != null))
                    audio.Play("s", true);
			}
			else
			{
				ShowErrMsg("当前出库单不存在该货品", true);
				return;
			}
		}
		
		[Click("#btn_detail_delete")]
		private void OnClickDetailDelete()
		{
			Element e = Q("#stock_pack_list > tr:checked");
			if(e == null)
			{
				ShowErrMsg("请先确定箱子");
				return;
			}
			
			Element specSelectInfo = Q("#stock_pack_detail_list>tr:checked");
			if(specSelectInfo == null)
				return;
			// Both values are turned into whole numbers before being compared.
			int panelCount = double.Parse(specSelectInfo.Field("num").StringValue).ToInteger();
			int panelCount2 = double.Parse(e.Field("goods_count").StringValue).ToInteger();
			// When the row holds the pack's whole count, for example 5 of 5, the row is kept and
			// the user is sent to delete the pack instead.
			if(panelCount == panelCount2)
			{
				Alert("删除的是箱子的最后一条货品信息，请直接删除该箱！", false, "示例仓储WMS");
				return ;
			}
			
			if(!Confirm("确定从装箱单明细列表中删除该货品吗？", "示例仓储WMS"))
				return;
			
			int specId = specSelectInfo.GetData("spec_id", 0);
			decimal inNum = specSelectInfo.Field("num").DecimalValue;
			
			// A stored row is kept, marked deleted with quantity 0, so OnSave sends its delete; a
			// new row is just removed.
			if(specSelectInfo.RecId() != 0L)
            {
				specSelectInfo.SetAttr("deleted","",true).SetState(0,ElementState.STATE_CHECKED,true)
					.Field("num").SetValue(0,true);
			}
			else
            {
				specSelectInfo.Destroy(true);
			}
			
			Element tr = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id = {0}]", specId));
			// The removed quantity goes back to the order row's remaining count.
			OnChangeTr(tr, inNum, false);
            decimal totalNum = OnCalGoodsNumInBox();
			e.Field("goods_count").SetValue(totalNum.ToString(0,false),true);
			e.SetAttr("is_changed",1,true);
			Q("#txt_result").SetValue(string.Empty,true);			
		}
		
		[Command("#mnu_spec_pack_info")]
		private void OnClickSpecPackInfo()//有包装
		{
		}
		
		[Command("#mnu_goods_pack_info")]
		private void OnClickGoodsPackInfo()//无包装
		{
		}
		
		[DblClickTR("#stockout_order_detail_list")]
		private void OnDoubleClickList()
		{
			Element e = Q("#stock_pack_list > tr:checked");

            if (!JudgeErrorStatus(e))
                return;

			// The checked order detail row decides which spec is added, one unit per double-click.
			Element tr = Q("#stockout_order_detail_list>tr:checked");
			if(tr == null)
				return;

            if (tr.AttrInt("is_over", 0) != 0)
            {
                ShowErrMsg("该货品已经完成装箱");
                return;
            }

			int specId = tr.GetData("spec_id", 0);

			Element productListDetails = Q("#stock_pack_detail_list");
			Element specSelectInfo = Q(string.Format("#stock_pack_detail_list > tr[data-spec_id={0}]", specId));
            ModifyStockoutPackDetailList(specSelectInfo, tr, productListDetails);

			if(!OnChangeTr(tr,1,true))
				return;
			
            decimal totalNum = OnCalGoodsNumInBox();

			e.Field("goods_count").SetValue(totalNum.ToString(0,false),true);
			e.SetAttr("is_changed",1,true);
			Q("#txt_result").SetValue(string.Empty,true);
		}
		
		[Click("#btn_clear")]
		private void OnClickClear()
		{
			Element e = Q("#stock_pack_list>tr:checked");
			if(e == null)
			{
				Alert("请先选择箱子", false, "示例仓储WMS");
				return;
			}
			if(!Confirm("确定清空该箱子的货品吗？", "示例仓储WMS"))
				return;

			// Every goods row is marked deleted or removed, and its quantity goes back to its
			// order row.
			Q("#stock_pack_detail_list").ForEach(delegate(Element element)
			{
				int specId = element.GetData("spec_id", 0);
				decimal num = element.Field("num").DecimalValue;
				Element tr = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id={0}]", specId));
				if (element.RecId() != 0L) 
                {
					element.SetAttr("deleted","",true).SetState(0,ElementState.STATE_CHECKED,true)
						.Field("num").SetValue(0,true);
				}
				else
                {
					element.Destroy(true);
				}
                OnChangeTr(tr, num, false);
            }, "tr:not(.header)");
            // After the clear the total is 0, and OnSave then refuses a stored pack with its
            // zero-count alert until goods are added.
            decimal totalNum = OnCalGoodsNumInBox();

			e.Field("goods_count").SetValue(totalNum,true);
			e.SetAttr("is_changed",1,true);
			Q("#txt_result").SetValue(string.Empty,true);
		}
		
		/// <summary>
		/// With no row for the spec, a template row is cloned and filled from the order row with
		/// quantity 1, rec_id 0 and data-oldnum 1. Otherwise the existing row is undeleted and
		/// raised by 1; for example 2 becomes 3 and data-oldnum becomes 3 as well. Keeping
		/// data-oldnum equal to num stops OnEditNumChange from counting the same unit twice; both
		/// paths set changed so OnSave sends the row.
		/// </summary>
		private void ModifyStockoutPackDetailList(Element specSelectInfo, Element selTr, Element detailTr)
		{
            if (specSelectInfo == null)
            {
                Element newTask = Q("#stock_pack_detail_list_temp > tr").Clone().AppendTo(detailTr, true);
                newTask.Q("[field=spec_no]").SetValue(selTr.Field("spec_no").GetValue(), true);
                newTask.Q("[field=goods_no]").SetValue(selTr.Field("goods_no").GetValue(), true);
                newTask.Q("[field=goods_name]").SetValue(selTr.Field("goods_name").GetValue(), true);
                newTask.Q("[field=spec_code]").SetValue(selTr.Field("spec_code").GetValue(), true);
                newTask.Q("[field=spec_name]").SetValue(selTr.Field("spec_name").GetValue(), true);
                newTask.Q("[field=barcode]").SetValue(selTr.Field("barcode").GetValue(), true);
                newTask.Q("[field=num]").SetValue(1, true);
                newTask.SetAttr("data-spec_id", selTr.GetData("spec_id", 0), true);
                newTask.SetAttr("data-goods_id", selTr.GetData("goods_id", 0), true)
                       .SetAttr("rec_id", 0, true)
                       .SetAttr("data-oldnum", 1, true)
                       .SetAttr("changed", "1", true);
            }
            else
            {
                specSelectInfo.RemoveAttr("deleted", true);
                Element numElem = specSelectInfo.Field("num");
                decimal num = numElem.DecimalValue + 1;
                numElem.SetValue(num.ToString(), true);
                specSelectInfo.SetAttr("data-oldnum", num.ToString(), true)
                              .SetAttr("changed", "1", true);
                specSelectInfo.ScrollToView(false, false);
            }
		}
		
		/// <summary>
		/// Keeps an order row's counts in step: num is the ordered quantity, pack_num the packed
		/// quantity and contrast_num the remainder. Adding needs contrast_num of at least inNum,
		/// else it returns false without writing; for example num 10, pack 8, remainder 2: adding 1
		/// gives 9 and 1, while adding 3 fails. Removing writes first, and the range check after it
		/// then only reports whether the remainder lies in 0..num. A remainder of 0 marks the row
		/// is_over in gray.
		/// </summary>
		private bool OnChangeTr(Element tr, decimal inNum, bool type)
		{//isadd = true添加 false删除 //inNum 修改的数量
			decimal countNum = tr.Field("num").DecimalValue;//货品数量
			decimal panelNum1 = tr.Field("pack_num").DecimalValue;//已装数量
			decimal panelNum2 = tr.Field("contrast_num").DecimalValue;//差异数量
			if(type)
			{
				if(panelNum2 < inNum)
					return false;
				tr.Q("[field=pack_num]").SetValue((panelNum1+inNum).ToString(0,false),true);
				panelNum2 -= inNum;
				tr.Q("[field=contrast_num]").SetValue(panelNum2.ToString(0,false),true);
			}
			else
			{
				tr.Q("[field=pack_num]").SetValue((panelNum1-inNum).ToString(),true);
				panelNum2+=inNum;
				tr.Q("[field=contrast_num]").SetValue(panelNum2.ToString(),true);
			}
			
			if(panelNum2 < 0 || panelNum2 > countNum)
				return false;
			
			if(panelNum2.Equals(0))
				tr.SetAttr("is_over",1,true).SetStyleAttr("background","gray",true);
			else
				tr.RemoveAttr("is_over",true).SetStyleAttr("background","white",true);
			return true;
		}
		
		[EditValueChanged("#stock_pack_detail_list [field='remark']")]
		private void OnEditDetailListRemark(Element e)
		{
			Element tr = e.SelectParent("tr");
			
			// The pack in focus is marked for saving along with the goods row that was edited.
			Element packTr = Q(string.Format("#stock_pack_list > tr[rec_id={0}]", currentRecId));
			packTr.SetAttr("is_changed", 1, true);
			
			tr.SetAttr("is_changed",1,true).SetState(ElementState.STATE_CHECKED, 0, true);
			Q("#txt_result").SetValue(string.Empty,true);
		}
		 
		[EditValueChanged("#stock_pack_detail_list [field='num']")]
		private void OnEditNumChange(Element e)
		{
			Element selPackTr = Q("#stock_pack_list>tr:checked");
			if(selPackTr == null)
				return;
			Element tr = e.SelectParent("tr");
			// A num cell flagged invalid is ignored until it holds a valid value.
			if(tr.Q("td[field='num'][invalid]").ToBool())//判断是否有样式invalid(不合格)
				return;
			
			decimal inNum = tr.Field("num").DecimalValue;
			int specId = tr.GetData("spec_id", 0);
			Element orderDetailTr = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id = {0}]", specId));
			// data-oldnum holds the last quantity already counted on the order row; a row without
			// it counts from 0.
			decimal oldinNum = (tr.Attr("data-oldnum") != null) ? tr.Attr("data-oldnum").ToDecimal() : decimal.Zero;
			if(oldinNum != inNum)
			{
				// Only the difference moves to the order row. For example, with oldnum 2 and a new
				// value of 5, 3 units are taken; if only 1 remains, the field goes back to 2 and
				// the user is alerted.
				if(oldinNum > inNum)
				{
					if(!OnChangeTr(orderDetailTr, oldinNum - inNum, false))
						return;
				}
				else
				{
					if(!OnChangeTr(orderDetailTr, inNum-oldinNum, true))
					{
						tr.Field("num").SetValue(oldinNum, true);
						SetSelection(tr, "edit[field='num']");
						Alert("货品数量超过货品差异量，请重新输入", false, "示例仓储WMS");
						return;
					}
				}
			}
			// The new quantity becomes the counted baseline, and changed makes OnSave send the
			// row.
			tr.SetAttr("data-oldnum", inNum, true).SetAttr("changed",1,true);
			SetSelection(tr, "edit[field='num']");
			
			decimal totalNum = OnCalGoodsNumInBox();
			selPackTr.Field("goods_count").SetValue(totalNum.ToString(0,false),true);
			selPackTr.SetAttr("is_changed",1,true);
			Q("#txt_result").SetValue(string.Empty,true);
		}
		
		private void SetSelection(Element tr, string str)
		{
			Element e = tr.Q(str);
			int length = e.StringValue.Length;
			// Puts the caret after the last character of the field.
			e.Xcall("setSelection", length, length);//光标移到最后位置
		}
		
		/// <summary>
		/// Sums num over the goods rows that are not the header and not deleted; deleted rows also
		/// hold 0.
		/// </summary>
		private decimal OnCalGoodsNumInBox()
		{
			decimal totalNum = 0;
			Q("#stock_pack_detail_list").ForEach(delegate(Element element)
			{
                decimal num = element.Field("num").DecimalValue;
				totalNum += num;
			}, "tr:not(.header):not([deleted])");
			return totalNum;
		}
		
		//装选择出库单事件处理
		[Click("#btn_select_order")]
		private void OnClickSelectOrder()
        {
			int stockoutOrderType = Q("#stockout_order_type").IntegerValue;//1-销售出库单，2-采购退货出库单，3-调拨出库单，4-其他出库单
			// Type 0 means no order type is chosen, so no selection window opens.
			if(!stockoutOrderType.ToBool())
            {
                Alert("请选择出库单据类型", false, "示例仓储WMS");
                return;
            }
			Dictionary<string, object> resultDict = new Dictionary<string, object>();
            switch (stockoutOrderType)
            {
                case 1:
                    // The sales selection window gets a status list of 55 and a lock flag; the
                    // other types get their type number and the lock flag.
                    resultDict = new Dictionary<string, object>() { 
                        { "status", new List<int>() { 55 } },
                        { "lock", 1 }
                    };
                    // The window must return 1; the keys read below are not put into resultDict
                    // here, so the selection window has to add them.
                    if (this.DoModal<StockOutSalesOrderSelectWindow, Dictionary<string,object>>(null, resultDict) != 1)
                        return;
                    break;
                case 2:
                case 3:
                case 4:
                    resultDict = new Dictionary<string, object>() {
                        { "type", stockoutOrderType },{"lock",1}
                    };
                    if (this.DoModal<StockOutOrderSelectWindow, Dictionary<string, object>>(null, resultDict) != 1)
                        return;
                    break;
            }
            // The page is cleared only after a choice is made, so a cancelled selection keeps the
            // current order.
            OnClickBtnReset();
			
			Element outOrderInfo = Q("#stockout_order_info");
			// This local value hides the field, which is set from it a few lines below.
			object stockoutId = resultDict["orderId"];
			object orderNo = resultDict["orderNo"];
			object stockoutNo = resultDict["stockoutNo"];
			ownerId = resultDict["ownerId"].ToInteger();
			warehouseId = resultDict["warehouseId"].ToInteger();
			
			this.stockoutId = stockoutId.ToInteger();
			Q("#owner_list").SetValue(ownerId, true);
			Q("#tmp_stockout_id").SetValue(stockoutId, true);
			outOrderInfo.Field("stockout_no").SetValue(stockoutNo, true);
			// The warehouse field is locked once it comes from the chosen order.
			outOrderInfo.Field("warehouse_id").SetValue(warehouseId, true).SetState(ElementState.STATE_DISABLED, 0, true);
			outOrderInfo.Field("remark").SetValue(resultDict["remark"], true);
            outOrderInfo.Field("src_oms_no").SetValue(resultDict["orderOmsNo"], true);
            outOrderInfo.Field("stockout_logistics_id").SetValue(resultDict["logisticsId"], true);
            outOrderInfo.Field("stockout_logistics_no").SetValue(resultDict["logisticsNo"], true);
			// Sales orders bind their details through a query keyed by warehouse, order and owner;
			// the other types bind by order id alone.
			switch (stockoutOrderType)
            {
                case 1:
			        Q("#stockout_order_detail_list").DbBind("stockout_order_by_sales_for_pack",
                        new Dictionary<string,object>(){
                            {"warehouse_id",warehouseId},
                            {"stockout_id",stockoutId},
                            {"owner_id",ownerId}
                        }
                    );
                    break;
                case 2:
                case 3:
                case 4:
                    Q("#stockout_order_detail_list").DbBind("stockout_order_detail_get2", stockoutId);
                    break;
                default:
                    break;
            }
			GetPackInfo(this.stockoutId);
		}
		
		/// <summary>
		/// Binds the order's stored packs, then adds the quantities already packed per spec to the
		/// order rows. pack_num is capped at the ordered num, so num 4 with pack_num 6 adds 4.
		/// Packs whose company has a non-zero bill type get their logistics number field locked.
		/// </summary>
		private void GetPackInfo(int stockoutId)
		{
			Q("#stock_pack_list").DbBind("stockout_split_pack_order_by_stockout_id", stockoutId);
			RowSet rowsDiff = DB.Rows("stockout_split_pack_order_detail_diff_get", stockoutId);
			foreach(Row row in rowsDiff)
			{
				object specId = row["spec_id"];
				decimal inNum = row["pack_num"].ToDecimal() > row["num"].ToDecimal() ?
					row["num"].ToDecimal() : row["pack_num"].ToDecimal();
				Element tr = Q(string.Format("#stockout_order_detail_list > tr[data-spec_id = {0}]", specId));
				// Going through OnChangeTr updates the remainder and the gray is_over marking
				// together with the packed count.
				OnChangeTr(tr, inNum, true);
			}
			List<long> rowsId = Q("#stock_pack_list").AllRowsId();
			foreach(long recId in rowsId)
			{
				Element elem = Q(string.Format("#stock_pack_list > tr[rec_id={0}]", recId));
                int logisticsId = elem.GetData("logistics_id", 0);
                Row logCfg = DB.Row("cfg_logistics_get", logisticsId);
                int billType = 0;
                if (logCfg != null)
                    billType = logCfg["bill_type"].ToInteger();
                if (billType != 0)
                {
                    elem.Field("logistics_no").SetState(ElementState.STATE_DISABLED, 0, true);
                }
			}
		}
        /// <summary>
        /// The shortage-replenishment documents (缺货补货单) of these orders: one per order, the
        /// goods still wanted in it. details (spec key, number still wanted) go to the server's
        /// import table first; pickId is the pick list they were sorted from and type the list
        /// they come from (2: the sort's unpicked goods). Each goods row counts into goods_count.
        /// </summary>
        public static List<RaldeRix.Service.PrintData> GetShortageData(List<long> orders, RaldeRix.Service.PrintTemplate template, List<object> details, int pickId, int type)
        {
            // The detail list goes into the import table once, before the per-order queries.
            DB.Exec("sys_import_tmp", JSON.Stringify(details));
            var result = new List<RaldeRix.Service.PrintData>();
            // Each order gives one print entry even when its query returns no rows; it then has an
            // empty goods_list and goods_count 0.
            foreach (long id in orders)
            {
                RowSet rows = DB.Rows("stockout_shortage_print_detail", id, pickId, type);
                var goods = new List<IDictionary<string, object>>();
                decimal goodsCount = 0;
                foreach (Row row in rows)
                {
                    goods.Add(row);
                    goodsCount += row["num"].ToDecimal();
                }
                // The order fields and the goods_list table are what the print layout receives;
                // print_time is the local time when the data is built.
                result.Add(new RaldeRix.Service.PrintData
                {
                    Order = new Dictionary<string, object>
                    {
                        { "order_id", id },
                        { "pick_id", pickId },
                        { "goods_count", goodsCount },
                        { "print_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                    },
                    Tables = new Dictionary<string, IList<IDictionary<string, object>>> { { "goods_list", goods } }
                });
            }
            return result;
        }
    }
}
