/*
 * A popup window for entering stock-count quantities against a count order, kept as rows of the
 * #stock_pd_detail_list list view. An order reaches the window in one of three ways: a pdId passed
 * in args, a pick from the selection dialog, or an import whose record carries the order id. Rows
 * are added by manual spec selection or by barcode scanning; in mode 1 a position barcode must be
 * scanned first, and that sets the shared scanNo/scanId state. Counted quantity and box count stay
 * in step through each row's unit_ratio, while OnChangeTrColor recolours the row by its difference
 * from stock_num. Saving packs every non-deleted row into sys_import_tmp, runs stock_pd_entry and
 * shows any returned errors, whose button re-saves with freeAllocated true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 盘点录入窗口
    /// </summary>
    [Window(View = "stock/stock_pd/stock_pd_entry.html", Title = "盘点录入", Style = Style.WS_POPUP | Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU, Width = 1024, Height = 768)]
    internal class StockPdEntryWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Id of the current count order. Zero means none is chosen, and adding goods, barcode
        /// entry and saving refuse to run while it is zero. It is set from args, the selection
        /// dialog or the extra field of an import record.
        /// </summary>
        private int pdId;
        /// <summary>
        /// UID of the row field that last lost focus; OnClickApplyAll resolves it back to an
        /// element to learn which field and value to copy to every row.
        /// </summary>
        private uint lastChangeUid;
        /// <summary>
        /// Error list window shown after a failed save; OnUnload closes it, and OrderSave replaces
        /// it on each new failure.
        /// </summary>
        private ErrorListWindow errorWin;
        //扫码音效提示
        private bool openVoicePrompt;
        //播放WAV文件
        private CommonUtil.WaveOut audio;
        //扫码串
        private string scanNo;
        //扫码ID
        private int scanId;

        public StockPdEntryWindow()
        {
        }

        /// <summary>
        /// Rebuilds the list header, loads an existing order when args carry pdId, then reads the
        /// voice setting and prepares the sound player.
        /// </summary>
        protected override void OnLoad()
        {
            var list = Q("#stock_pd_detail_list");
            //添加header
            list.RemoveAttr("fixedrows");
            list.ListViewClear();
            var header = Q("#stock_pd_detail_list_header1>tr").Clone();
            list.Append(header);
            list.SetAttr("fixedrows", "1");
            list.SetAttr("row_template", "#stock_pd_detail_list_temp1 >tr");

            //如果是已经生成的盘点单 就加载信息
            if (args != null && args.ContainsKey("pdId"))
            {
                // An order passed in is fixed: the picker button is hidden, and warehouse, count
                // mode and owner are disabled so they cannot drift from the loaded order.
                this.pdId = (int)args["pdId"];
                Q("#pd_info").DbBind("stock_pd_get", pdId);
                Q("#stock_pd_detail_list").DbBind("stock_pd_detail_get", args["pdId"]);
                Q("#btn_pd_select").SetStyleAttr("display", "none");
                S("#warehouse_id,#stock_pd_mode,#owner_id").SetState(ElementState.STATE_DISABLED);

                // Bound rows get no colour on their own, so each data row is coloured once after
                // the bind.
                Q("#stock_pd_detail_list").ForEach((e) =>
                {
                    OnChangeTrColor(e);
                }, "tr:not(.header)");
                ShowWindow(3);
            }

            // Voice prompts default to off when the setting has never been saved.
            openVoicePrompt = LDB.Cfg.Get("stockpd_entry_open_voice_prompt", false);

            // Three sounds are loaded under keys s, f and n. If any load or open fails, audio is
            // left null, and every Play call in this window is guarded by audio != null, so the
            // window still works without sound.
            try
            {
                audio = new CommonUtil.WaveOut();
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Load('n', "/wav/normal.wav");
                audio.Open();
            }
            catch (Exception err)
            {
                audio = null;
                Alert("打开WAV文件失败:" + err, false, "仓储助手");
            }
        }

        /// <summary>
        /// Also called from OrderSave before a new error list is shown, so any earlier error window
        /// is closed first.
        /// </summary>
        protected override void OnUnload()
        {
            try
            {
                // A DbException raised while closing the error window is ignored so that the audio
                // release below still runs.
                if (errorWin != null) errorWin.EndDialog(1);
            }
            catch (DbException)
            {
                //不做任何操作
            }
            if (audio != null)
            {
                audio.Close();
                audio = null;
            }
            errorWin = null;
        }

        #region  打开语音提示
        //打开语音提示
        [Click("#open_voice_prompt")]
        void OnClickChangeVoice()
        {
            // The toggle is written straight back to config, so the next opening of the window
            // starts with the same choice.
            openVoicePrompt = Q("#open_voice_prompt").GetValue().ToBool();
            LDB.Cfg["stockpd_entry_open_voice_prompt"] = openVoicePrompt;
        }
        #endregion

        #region 盘点单选择
        [Click("#btn_pd_select")]
        void OnClickPdSelect()
        {
            // The selection dialog is filtered to status 30, the pending-count status checked
            // below. On confirm the dialog returns 1 and writes the chosen id into
            // param["orderId"].
            var param = new Dictionary<string, object>() { { "status", 30 } };
            if (DoModal<StockPdSelectWindow, Dictionary<string, object>>(null, param) != 1)
            {
                return;
            }
            pdId = param["orderId"].ToInteger();
            Q("#pd_info").DbBind("stock_pd_get", pdId);
            // The status is read back from the freshly bound #pd_info, so the check uses the
            // stored order rather than trusting the dialog filter.
            var status =Q("[field=status]").GetValue().ToInteger();
            if(status != 30)//待盘点状态
            {
                Alert("该盘点单的状态不是待盘点", false, "仓储助手");
                // On rejection pdId goes back to 0 and the header fields and list are emptied,
                // leaving the window as if nothing were chosen.
                pdId = 0;
                S("#pd_info [field]").SetValue(string.Empty);
                Q("#stock_pd_detail_list").ListViewClear();
                return;
            }
            Q("#stock_pd_detail_list").DbBind("stock_pd_detail_get", pdId);
            S("#warehouse_id,#stock_pd_mode,#owner_id").SetState(ElementState.STATE_DISABLED);
        }
        #endregion

        #region 导入货品
        /// <summary>
        /// Imports goods into the count. Warehouse, count mode and owner must be set first, and the
        /// import's result record tells which order the rows went to.
        /// </summary>
        [Click("[import_code='pd_goods2'] button")]
        void OnImportGoods(Element e)
        {
            //获取盘点仓库 
            var warehouse_id = Q("#warehouse_id").GetValue().ToInteger();
            if (warehouse_id == 0)
            {
                if (openVoicePrompt && audio != null) audio.Play("f", true);
                Alert("请选择盘点仓库", false, "仓储助手");
                return;
            }

            //获取盘点方式
            var stock_pd_mode = Q("#stock_pd_mode").GetValue().ToInteger();
            // A negative count mode means none is selected.
            if (stock_pd_mode < 0)
            {
                if (openVoicePrompt && audio != null) audio.Play("f", true);
                Alert("请选择盘点方式", false, "仓储助手");
                return;
            }

            //获取货主
            var owner_id = Q("#owner_id").GetValue().ToInteger();
            if (owner_id == 0)
            {
                Alert("货主盘点不能导入", false, "仓储助手");
                return;
            }

            //生成额外提交的参数
            var extend = new Dictionary<string, object>();
            extend["pd_id"] = pdId;
            extend["warehouse_id"] = warehouse_id;
            extend["pd_mode"] = stock_pd_mode;
            extend["remark"] = Q("#pd_info").Q("[field='remark']").GetValue();
            // The import call returns a dictionary with an error entry on failure. Otherwise it
            // returns a temp import record id, where 0 means nothing to load. The record's extra
            // field holds the order id, which becomes pdId even if pdId was 0 before, and the
            // record is deleted once the list is rebound.
            var r = Q("[import_code=pd_goods2]").Xcall("import", ToQueryParam(extend), 1, 0, 0, owner_id);
            if (r is Dictionary<string, object>)
            {
                if (openVoicePrompt && audio != null) audio.Play("f", true);
                Alert((string)((Dictionary<string, object>)r)["error"], false, "仓储助手");
                return;
            }
            if (r.ToInteger() == 0) return;
            var row = DB.Row("tmp_import_record_get", r);
            this.pdId = row["extra"].ToInteger();
            Q("#stock_pd_detail_list").DbBind("stock_pd_detail_get", pdId);
            DB.Exec("tmp_import_record_delete", r);
            Q("#stock_pd_detail_list").ForEach((element) =>
            {
                OnChangeTrColor(element);
            }, "tr:not(.header)");
        }
        #endregion

        #region 输入
        /// <summary>
        /// Keeps box_num in step with the counted quantity: box_num = new_num / unit_ratio,
        /// formatted by ToString(4, false). For example, 24 pieces with unit_ratio 12 gives 2
        /// boxes. An empty quantity or a zero ratio clears box_num.
        /// </summary>
        [EditValueChanged("[field='new_num']")]
        private void OnEditNewNumChange(Element e)
        {
            var tr = e.SelectParent("tr");
            decimal unit_ratio = tr.GetData("unit_ratio", string.Empty).ToDecimal();

            string new_num = tr.Field("new_num").GetValue().ToString();

            if (string.IsNullOrEmpty(new_num) || unit_ratio == 0)
            {
                tr.Field("box_num").SetValue(string.Empty, true);
            }
            else
            {
                tr.Field("box_num").SetValue((new_num.ToDecimal() / unit_ratio).ToString(4, false), true);
            }
            OnChangeTrColor(tr);
        }

        /// <summary>
        /// The reverse of the handler above: new_num = box_num * unit_ratio, so 1.5 boxes at ratio
        /// 12 gives 18. A zero ratio returns at once, leaving both fields and the colour as they
        /// were.
        /// </summary>
        [EditValueChanged("[field='box_num']")]
        private void OnEditBoxNumChange(Element e)
        {
            var tr = e.SelectParent("tr");
            string new_num = tr.Field("box_num").GetValue().ToString();
            decimal unit_ratio = tr.GetData("unit_ratio", string.Empty).ToDecimal();
            if (unit_ratio == 0)
            {
                return;
            }

            if (string.IsNullOrEmpty(new_num))
            {
                tr.Field("new_num").SetValue(string.Empty, true);
            }
            else
            {
                tr.Field("new_num").SetValue((new_num.ToDecimal() * unit_ratio).ToString(4, false), true);
            }
            OnChangeTrColor(tr);
        }

        /// <summary>
        /// Colours a row by the over/short amount yk = new_num - stock_num and writes yk into
        /// yk_num. For example, new 8 against stock 10 gives yk -2 and a red row; a positive yk
        /// gives green; zero or an empty count gives white.
        /// </summary>
        private void OnChangeTrColor(Element select_tr)
        {
            string new_num = select_tr.Field("new_num").GetValue().ToString();
            if (string.IsNullOrEmpty(new_num))
            {
                select_tr.SetStyleAttr("background", "white");
                select_tr.Field("yk_num").SetValue(string.Empty);
            }
            else
            {
                decimal stock_num = select_tr.Field("stock_num").GetValue().ToDecimal();
                decimal yk = new_num.ToDecimal() - stock_num;
                if (yk < 0)
                {
                    select_tr.SetStyleAttr("background", "red");
                }
                else if (yk > 0)
                {
                    select_tr.SetStyleAttr("background", "green");
                }
                else
                {
                    select_tr.SetStyleAttr("background", "white");
                }
                select_tr.Field("yk_num").SetValue(yk.ToString(4, false), true);
            }
        }
        #endregion

        #region 添加货品
        /// <summary>
        /// The add-goods button reuses the add-spec flow.
        /// </summary>
        [Click("#btn_add_goods")]
        void OnClickAddGoods()
        {
            OnClickAddSpec();
        }

        /// <summary>
        /// Manual adding needs a chosen order and count mode 1. The chosen specs are loaded into
        /// the list, and any row already present is kept instead of duplicated.
        /// </summary>
        [MouseClick("#btn_add_spec")]
        void OnClickAddSpec()
        {
            if (pdId == 0)
            {
                if (openVoicePrompt && audio != null) audio.Play("f", true);
                Alert("没有选择盘点单,不允许添加货品", false, "仓储助手");
                return;
            }
            //获取盘点仓库 
            var warehouse_id = Q("#warehouse_id").GetValue();
            if (warehouse_id == null)
            {
                if (openVoicePrompt && audio != null) audio.Play("f", true);
                Alert("请选择盘点仓库", false, "仓储助手");
            }
            int stock_pd_mode = Q("#stock_pd_mode").GetValue().ToInteger();
            if (stock_pd_mode != 1)//只有明盘才允许手动添加货品
            {
                if (openVoicePrompt && audio != null) audio.Play("f", true);
                Alert("盘点类型不支持", false, "仓储助手");
                return;
            }
            int owner_id = Q("#owner_id").GetValue().ToInteger();
            // The spec picker is opened with mode 4 and multi-select. On confirm it fills param
            // with parallel recIds and defects lists.
            var param = new Dictionary<string, object>() { { "mode", 4 }, { "multiple", 1 }, { "warehouse_id", warehouse_id }, { "owner_id", owner_id } };
            if (DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, param) != 1) return;
            var tempArr = new List<object>();
            // recIds and defects are read by the same index. Each pair becomes [spec_id, defect]
            // in the temp import, which stock_spec_select_mode_multi then reads back as stock rows
            // for this warehouse.
            for (int i = 0; i < ((List<long>)param["recIds"]).Count; i++)
            {
                var spec_id = (int)((List<long>)param["recIds"])[i];
                var defect = ((List<int>)param["defects"])[i].ToInteger();
                tempArr.Add(new object[] { spec_id, defect });
            }
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(tempArr));
            var rows = DB.Rows("stock_spec_select_mode_multi", 4, warehouse_id);
            var table = Q("#stock_pd_detail_list");
            var template = Q("#stock_pd_detail_list_temp1 >tr");
            Element lastRow = null;
            //循环添加到单据列表里面去
            int spec_id_t = 0;
            int position_id_t = 0;
            int batch_id_t = 0;
            int defect_t = 0;
            string expire_date_t = string.Empty;
            foreach (var r in rows)
            {
                spec_id_t = r["spec_id"].ToInteger();
                position_id_t = r["position_id"].ToInteger();
                expire_date_t = r["expire_date"].ToString();
                batch_id_t = r["batch_id"].ToInteger();
                defect_t = r["defect"].ToInteger();
                // A row is identified by five data attributes: spec, position, batch, expire date
                // and defect. A match is only scrolled to. A new row starts with new_num 0 and a
                // remark marking it as added by hand.
                var old = Q("#stock_pd_detail_list > tr[data-spec_id=" + spec_id_t + "][data-position_id=" + position_id_t + "][data-batch_id=" + batch_id_t + "][data-expire_date='" + expire_date_t + "'][data-defect=" + defect_t + "]");
                if (old == null)
                {
                    r["new_num"] = 0;
                    var newRow = template.Clone();//复制
                    newRow.AppendTo(table).Bind(r, string.Empty, "stock_spec_select_mode_multi", null);
                    newRow.Field("remark").SetValue("该货品手动添加到盘点单", true);
                    lastRow = newRow;
                }
                else
                {
                    lastRow = old;
                }
            }
            //滚动到最后那一行
            if (lastRow != null)
            {
                // Everything else is unselected so that only the last added or matched row ends up
                // checked and in view.
                table.Xcall("unselect_all");
                lastRow.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
        }
        #endregion

        #region 条码输入
        /// <summary>
        /// Handles one scan from #edt_barcode. In mode 1 the scan is either a position, which
        /// changes the current position, or a goods barcode, which adds its quantity to the row at
        /// that position.
        /// </summary>
        [Click("#btn_barcode")]
        void OnClickBarcode()
        {
            //////////////////////////////先做校验////////////////////////////////////////////////
            if (pdId == 0)
            {
                if (openVoicePrompt && audio != null) audio.Play("f", true);
                Alert("没有选择盘点单,不允许添加货品", false, "仓储助手");
                return;
            }
            //货主
            int owner_id = Q("#owner_id").GetValue().ToInteger();
            //仓库
            int warehouse_id = Q("#warehouse_id").GetValue().ToInteger();
            string barcode = Q("#edt_barcode").GetValue().ToString().Trim();
            // The edit box is cleared at once so that the next scan starts empty whatever happens
            // below.
            Q("#edt_barcode").SetValue(string.Empty);
            if (barcode == null) return;

            //新盘点方式特殊处理
            int stock_pd_mode = Q("#stock_pd_mode").GetValue().ToInteger();
            // In mode 1 the barcode is first tried as a position number in this warehouse. A match
            // becomes the current position in scanNo/scanId and ends this scan. Otherwise it is
            // treated as goods, which needs a position scanned earlier.
            if (stock_pd_mode == 1)
            {
                var positionRow = DB.Row("cfg_warehouse_position_getby_position_no", warehouse_id, barcode);
                if (positionRow != null)
                {
                    scanNo = barcode;
                    scanId = positionRow["rec_id"].ToInteger();
                    Q("#txt_barcode").SetValue("当前货位：" + scanNo, true);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else
                {
                    if (scanNo == null)
                    {
                        if (openVoicePrompt && audio != null) audio.Play("f", true);
                        Alert("请先扫描货位", false, "仓储助手");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                        return;
                    }
                }
            }


            // An empty scan only plays the fail sound; no alert is shown.
            if (barcode.ToString().Length == 0)
            {
                if (openVoicePrompt && audio != null) audio.Play("f", true);
                return;
            }

            int spec_id = 0;//根据条码获取到的SPEC_ID
            decimal num = 0;//获取到的数量
            //UTILS.GetGoodsByBarcode中会弹出对话框
            try
            {
                // The lookup may show its own dialog. Its result gives spec_id and num, the
                // quantity that one scan of this barcode adds.
                var goodsBarcode = UtilsFunction.GetGoodsByBarcode(this, barcode, owner_id);
                if (goodsBarcode == null)
                {
                    Alert("没找到该条码对应的货品", false, "仓储助手");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    if (openVoicePrompt && audio != null) audio.Play("f", true);
                    return;
                }
                spec_id = goodsBarcode["spec_id"].ToInteger();
                num = goodsBarcode["num"].ToDecimal();
            }
            catch (DbException err)
            {
                ShowException(err);
                return;
            }
            //获取当前选择的货品的信息(位置等
            //获取可用库存中满足条件(位置+缺陷+有效期+单位换算)的那一条
            Row row = null;
            // First the stock row at the scanned position is looked up. If none exists, any row
            // for the spec is taken as a template, moved to the scanned position and given
            // stock_num 0, so the whole count shows as surplus.
            if (stock_pd_mode == 1)
            {
                row = DB.Row("stock_spec_select_mode_single", spec_id, owner_id, warehouse_id, 1, scanId, 0, string.Empty);
                if (row == null)
                {
                    //如果为空  就取一个默认的
                    row = DB.Row("stock_spec_select_mode_single", spec_id, owner_id, warehouse_id, 0, 0, 0, string.Empty);
                    if (row == null)
                    {
                        Alert("仓库里没有此货品", false, "仓储助手");
                        Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                        return;
                    }
                    row["position_id"] = scanId;
                    row["stock_num"] = 0;
                }
            }
            
            // In any mode other than 1 no row is looked up, so barcode entry ends here with an
            // error.
            if (row == null)
            {
                if (openVoicePrompt && audio != null) audio.Play("f", true);
                Alert("盘点类型不支持", false, "仓储助手");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }
            //用数组获取当前spec的信息
            var new_spec_id = row["spec_id"].ToInteger();
            // The position always comes from the scanned position, not from the stock row, so that
            // template rows from the fallback match the scanned position too.
            var new_position_id = scanId;
            var new_batch_id = row["batch_id"].ToInteger();
            var new_expire_date = row["expire_date"].ToString();
            var new_defect = row["defect"].ToInteger();
            var unit_ratio = row["unit_ratio"].ToDecimal();


            var table = Q("#stock_pd_detail_list");
            var template = Q("#stock_pd_detail_list_temp1 >tr");
            Element lastRow = null;
            //获取当前数组
            var old = Q(string.Format("#stock_pd_detail_list>tr[data-spec_id={0}][data-position_id='{1}'][data-batch_id={2}][data-expire_date='{3}'][data-defect={4}]", new_spec_id, new_position_id, new_batch_id, new_expire_date, new_defect));
            if (old != null)
            {
                //已经存在则数量增加
                decimal new_stock_num1 = old.Q("[field='new_num']").GetValue().ToDecimal() + num;
                old.Q("[field='new_num']").SetValue(new_stock_num1);

                //箱数换算
                if (unit_ratio == 0)
                {
                    old.Field("box_num").SetValue(string.Empty, true);
                }
                else
                {
                    old.Field("box_num").SetValue((new_stock_num1 / unit_ratio).ToString(4, false), true);
                }
                // Removing deleted brings a row the user deleted back into the set that is saved,
                // and changed marks it as edited.
                old.RemoveAttr("deleted");
                old.SetAttr("changed", "1");
                lastRow = old;
            }
            else
            {
                //否则就添加一个,并且标明未盘点
                var newRow = template.Clone();//复制
                // A new row gets rec_id 0 and changed set, and its first count is the scanned num.
                newRow.AppendTo(table).Bind(row, string.Empty, "stock_spec_select_mode_multi", null).SetAttr("rec_id", 0).SetAttr("changed", "1");
                newRow.Field("new_num").SetValue(num);
                newRow.Field("remark").SetValue("该货品手动添加到盘点单", true);
                lastRow = newRow;
            }

            //滚动到最后那一行
            if (lastRow != null)
            {
                table.Xcall("unselect_all");
                lastRow.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
            OnChangeTrColor(lastRow);
        }
        #endregion

        #region 将盘点数为空的行都设为0
        /// <summary>
        /// Only rows whose count is blank or whitespace get 0 in both the count and box fields and
        /// are recoloured; rows already counted keep their values.
        /// </summary>
        [Click("#btn_set_zero")]
        void OnClickSetZero()
        {
            var table = Q("#stock_pd_detail_list");
            //遍历当前列表的每一行
            foreach (var tr in table.Rows())
            {
                //如果盘点数为空，那么盘点数量等于0，箱数也等于0
                if (string.IsNullOrEmpty(tr.Field("new_num").GetValue().ToString().Trim()))
                {
                    tr.Field("new_num").SetValue(0, true);
                    tr.Field("box_num").SetValue(0, true);
                    OnChangeTrColor(tr);
                }
            }
        }
        #endregion

        #region 自动填充 应用于全部

        /// <summary>
        /// Records the last row field that lost focus, for apply-to-all.
        /// </summary>
        [LostFocus("#stock_pd_detail_list > tr [field]")]
        void OnLostFocus(Element el)
        {
            lastChangeUid = el.UID;
        }

        [Click("#btn_apply_all")]
        void OnClickApplyAll()
        {
            // Apply-to-all only works when that field is new_num or box_num. Its value is copied
            // to every non-deleted data row, and the partner field is then recalculated per row;
            // for example, box 3 at ratio 6 gives new_num 18. Rows with ratio 0 get only the
            // copied value and are not recoloured.
            var el = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (el == null) return;
            var field = el.Attr("field");
            if (string.IsNullOrEmpty(field) || !field.Equals("new_num") && !field.Equals("box_num")) return;
            var value = el.GetValue();
            ForEach((element) =>
            {
                //设置所填的值
                element.Field(field).SetValue(value, true);
                var unit_ratio = element.GetData("unit_ratio", string.Empty).ToDecimal();
                if (unit_ratio == 0)
                {//如果换算比为0，不同步修改
                    return;
                }
                if (field.Equals("new_num"))
                {
                    element.Field("box_num").SetValue((value.ToDecimal() / unit_ratio).ToString(4, false), true);
                }
                else
                {
                    element.Field("new_num").SetValue((value.ToDecimal() * unit_ratio).ToString(4, false), true);
                }
                OnChangeTrColor(element);
            }, "#stock_pd_detail_list>tr:not([deleted]):not(.header)");
        }
        #endregion

        #region 保存
        /// <summary>
        /// Sends the whole list to the database. It returns true when stock_pd_entry returns no
        /// error rows; otherwise it shows those rows in an error list and returns false.
        /// freeAllocated is passed to stock_pd_entry together with pdId.
        /// </summary>
        bool OrderSave(bool freeAllocated)
        {
            //如果没有选择表头信息
            if (pdId == 0)
            {
                if (openVoicePrompt && audio != null) audio.Play("f", true);
                Alert("请先选择盘点单", false, "仓储助手");
                return false;
            }

            var tempArr = new List<object>();


            var list = Q("#stock_pd_detail_list");

            list.ForEach((element) =>
            {
                //strField,控件上凡是需要提交的属性,必须设置属性field
                var row = element.Inputs("[field]:not([not_update]):not([not_insert])");
                // The row's data attributes overwrite any same-named input values, and an empty
                // expire date falls back to an all-zero date string.
                row["spec_id"] = element.GetData("spec_id", 0);
                row["position_id"] = element.GetData("position_id", 0);
                row["defect"] = element.GetData("defect", 0);
                row["batch_id"] = element.GetData("batch_id", 0);
                row["expire_date"] = element.GetData("expire_date", "0000-00-00 00:00:00");
                //盘点数
                var new_num = element.Field("new_num").GetValue().ToDecimal();
                // Each row is sent as [record id, query-encoded fields, counted number]; rows
                // added by hand carry rec_id 0.
                tempArr.Add(new object[] { element.RecId(), ToQueryParam(row), new_num });
            }, "tr:not([deleted]):not(.header)");

            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(tempArr));
            var errors = DB.Rows("stock_pd_entry", pdId, freeAllocated);

            // Closes any earlier error window before a new one may be opened below.
            OnUnload();
            if (errors.Count > 0)
            {
                if (openVoicePrompt && audio != null) audio.Play("f", true);
                var buttons = new CommonUtil.TupleList() { 
                    { "btn_free_allocated", "强制释放占用库存" } 
                };

                //弹窗嵌套报错界面
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "确认盘点失败",
                    Key = "rec_id",
                    Head = new CommonUtil.TupleList() { { "error", "错误原因" } },
                    Rows = errors,
                    Buttons = buttons,
                    Click = new Action<Window, string>(ErrorListHandle),
                });
                return false;
            }
            return true;
        }
        //报错信息窗口处理
        private void ErrorListHandle(Window self, string btn)
        {
            // The force-release button repeats the save through OnClickSave(null), which means
            // freeAllocated is true.
            switch (btn)
            {
                case "btn_free_allocated":
                    OnClickSave(null);
                    break;
            }
        }
        //保存
        [Click("#btn_save")]
        void OnClickSave(Element e)
        {
            // A button click passes an element, so freeAllocated is false; only the retry from the
            // error list passes null and sets it to true.
            if (!OrderSave(e == null)) return;
            if (openVoicePrompt && audio != null) audio.Play("s", true);
            Alert("盘点完成", false, "仓储助手");
            //从详情界面打开
            if (args != null && args.ContainsKey("pdId"))
            {
                EndDialog(1);
                return;
            }
            Q("#stock_pd_detail_list").ListViewClear();
            S("#pd_info edit").SetValue(string.Empty);
            // SetState with 0 and STATE_DISABLED clears the disabled state set when an order was
            // chosen, so warehouse, owner and mode can be picked again.
            S("#warehouse_id,#owner_id").SetState(0, ElementState.STATE_DISABLED);
            Q("#stock_pd_mode").SetState(0, ElementState.STATE_DISABLED);
            pdId = 0;
        }
        #endregion

        //当列表获得焦点时 根据值加载辅助单位列表
        [GotFocus("#stock_pd_detail_list [delay_fill]")]
        void OnLoadAuxUnit(Element e)
        {
            // The auxiliary unit list is filled only when the field gets focus, keyed by the
            // base_unit_id stored on its row.
            var rowBaseUnit = e.SelectParent("tr");
            var baseUnitId = rowBaseUnit.GetData("base_unit_id", 0);
            e.FillDelay(baseUnitId);
        }
    }
}
