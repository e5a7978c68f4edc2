/*
 * Drives a window for creating, editing or viewing a stock transfer order between two warehouses.
 * OnLoad either takes the owner, mode and warehouse defaults from stored configuration or binds an
 * existing order, then caches the select values in fields. Rows enter the goods list from the spec
 * selection dialog, barcode scans or an import. Each row is tracked with "changed" and "deleted"
 * attributes so that OrderSave sends only real edits. The cached fields also hold the previous
 * selection, which the change handlers write back when a change is refused. onUpdateTotal keeps
 * the quantity total in step after each edit.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using CommonUtil;
using static RaldeRix.Model.LDB;


namespace RaldeRix.Control
{
    /// <summary>
    /// args is null for a new order; when it is set, it must contain "transferId", and OnLoad binds
    /// that order.
    /// </summary>
    [Window(View = "stock/stock_transfer/stock_transfer.html", Title = "调拨开单", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME, Width = 1200, Height = 640)]
    class StockTransferWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Zero until the order is first inserted by OrderSave. While it is zero, clearing rows
        /// destroys them. Once it is set, clearing only marks rows "deleted" so that OrderSave can
        /// send delete operations for rows that already have a record id.
        /// </summary>
        private int transferId;

        /// <summary>
        /// Source warehouse as last accepted. OnFromWarehouseChange compares against it and writes
        /// it back to the select when a change is rejected or cancelled.
        /// </summary>
        private int fromWarehouseId;

        /// <summary>
        /// Destination warehouse as last accepted. It plays the same restore role as
        /// fromWarehouseId, and it also scopes the position dialog.
        /// </summary>
        private int toWarehouseId;

        /// <summary>
        /// Owner as last accepted. It is passed to every goods, batch and barcode lookup.
        /// </summary>
        private int ownerId;

        private int type;

        /// <summary>
        /// Transfer mode, per the inline comments: 0 by goods, 1 by position, 2 by batch. It
        /// selects which columns are hidden and which barcode flow OnClickBarcode follows.
        /// </summary>
        private int mode;

        /// <summary>
        /// Last position or batch number accepted by a scan. It stays null until the first
        /// successful scan, which blocks goods scans in modes 1 and 2.
        /// </summary>
        private string scanNo;

        /// <summary>
        /// The rec_id of the scanned position in mode 1, or the batch_id of the scanned batch in
        /// mode 2. It is passed positionally to stock_spec_select_mode_single.
        /// </summary>
        private int scanId;

        /// <summary>
        /// 数量改变的单元格.
        /// </summary>
        private uint lastChangeUid;

        /// <summary>
        /// WAV对象
        /// </summary>
        private CommonUtil.WaveOut audio = new CommonUtil.WaveOut();

        /// <summary>
        /// Mirrors the "stocktransfer_open_voice_prompt" setting. Every sound play checks both this
        /// flag and that audio is not null.
        /// </summary>
        private bool openVoicePrompt = false;

        /// <summary>
        /// Error list shown after a failed save. It is kept so that OnUnload can close it.
        /// </summary>
        private ErrorListWindow errorWin;

        public StockTransferWindow()
        {

        }

        /// <summary>
        /// Runs once per window. The mode and warehouse fields must be filled here before any
        /// handler uses them, because the handlers compare against these cached values.
        /// </summary>
        protected override void OnLoad()
        {
            // 绑定目标仓库
            Q("#to_warehouse_id").DbBindSelect("sys_warehouse_list");

            // New order: the selects are preset from configuration. Each value defaults to 0,
            // which counts as "not chosen" for the checks in OrderSave.
            if (this.args == null)
            {
                Q("#from_warehouse_id").SetValue(Cfg.Get("stock_transfer_from_warehouse", 0));
                Q("#to_warehouse_id").SetValue(Cfg.Get("stock_transfer_to_warehouse", 0));
                Q("#mode").SetValue(Cfg.Get("stock_transfer_mode", 0));
                Q("#owner_id").SetValue(Cfg.Get("stock_transfer_owner", 0));
            }
            else
            {
                // Existing order: the header and detail rows are bound from the database by id.
                this.transferId = this.args["transferId"].ToInteger();
                Q("#basic_info").DbBind("stock_transfer_get", this.transferId);
                Q("#goods_list").DbBind("stock_transfer_detail_get", this.transferId);

                // Owner, mode and both warehouses are locked on a saved order, so its rows cannot
                // be orphaned by a change of scope.
                S("#owner_id,#mode,#from_warehouse_id,#to_warehouse_id").SetState(ElementState.STATE_DISABLED);

                // 查看状态
                int status = Q("[field=status]").GetValue().ToInteger();

                // Any status other than 20 opens the order read-only. Status 20 stays editable
                // under the edit title.
                if (status != 20)
                {
                    this.SetTitle("查看调拨单");

                    // Disables the header, every goods row and the barcode box, which leaves
                    // nothing in the order editable.
                    S("#basic_info, #goods_list > *, #edt_barcode").SetState(ElementState.STATE_DISABLED);

                    // 批号 效期 备注 优化
                    S(".edit_not_show").SetStyleAttr("display", "block");
                    Q("#remark").SetStyleAttr("width", "414px");
                }
                else
                {
                    this.SetTitle("编辑调拨单");
                }

                // Only orders opened by id are maximized.
                this.ShowWindow(SW_SHOWMAXIMIZED);
            }

            // Read after both branches so the cache matches whatever the selects now hold, whether
            // that came from configuration or from the bound order.
            fromWarehouseId = Q("#from_warehouse_id").GetValue().ToInteger();
            toWarehouseId = Q("#to_warehouse_id").GetValue().ToInteger();
            mode = Q("#mode").GetValue().ToInteger();
            // The owner select may have no value, in which case ownerId stays 0.
            if(Q("#owner_id").GetValue() != null)
                ownerId = Q("#owner_id").GetValue().ToInteger();

            // Hides the columns the mode does not use. Mode 0 hides position, batch and expiry;
            // mode 1 keeps position; mode 2 keeps batch.
            switch (mode)
            {
                case 0:////按商品调拨
                    S("td.position,td.batch_id,td.expire_date").SetAttr("hidden");
                    break;
                case 1: //按货位调拨
                    S("td.batch_id,td.expire_date").SetAttr("hidden");
                    break;
                case 2://按批次调拨
                    S("td.position,td.expire_date").SetAttr("hidden");
                    break;
            }

            // The stored setting is false when it was never saved.
            openVoicePrompt = RaldeRix.Model.LDB.Cfg.Get("stocktransfer_open_voice_prompt", false);

            // Loads the success sound as 's' and the failure sound as 'f'. On any failure, audio
            // is set to null and the window keeps working without sound.
            try
            {
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Open();
            }
            catch (Exception ex)
            {
                audio = null;
                Alert("打开WAV文件失败:" + ex, false, "旺店通WMS");
            }

            // Computes the initial total from the rows bound above; for a new order the list is
            // empty and the total is 0.
            this.onUpdateTotal("all");
        }

        /// <summary>
        /// Also called from OrderSave before a new error list is shown, so at most one error window
        /// is open at a time. DbException from closing it is swallowed.
        /// </summary>
        protected override void OnUnload()
        {
            try
            {
                if (this.errorWin != null)
                {
                    this.errorWin.EndDialog(IDOK);
                }
            }
            catch (RaldeRix.Model.DbException) { /* 忽略错误 */}

            this.errorWin = null;
        }

        #region 页面事件
        /// <summary>
        /// 提示声音.
        /// </summary>
        [Htmlayout.Click("#open_voice_prompt")]
        private void OnClickChangeVoice()
        {
            // Stores the checkbox state at once, so the preference carries over to later windows.
            this.openVoicePrompt = Q("#open_voice_prompt").GetValue().ToBool();
            RaldeRix.Model.LDB.Cfg["stocktransfer_open_voice_prompt"] = openVoicePrompt;
        }


        /// <summary>
        /// 切换调拨方案
        /// </summary>
        [Htmlayout.SelectChanged("#mode")]
        private void OnChangeMode()
        {
            // Q returns null when no live row exists, so the confirmation is asked only when rows
            // would be lost.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null)
            {
                if (!Confirm("更改调拨方案之后, 需要重新选择调拨的货品, 是否继续?", "旺店通WMS"))
                {
                    // Cancelling puts the select back to the cached mode. That leaves the select,
                    // the fields and the rows consistent.
                    Q("#mode").SetValue(this.mode);
                    return;
                }
            }

            //////清除明细
            if (this.transferId == 0)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }

            // The mode is persisted, so the next new order starts with it.
            this.mode = Q("#mode").GetValue().ToInteger();

            //////////////调拨方案配置
            RaldeRix.Model.LDB.Cfg["stock_transfer_mode"] = mode;
            // Unlike OnLoad, the column the new mode needs is shown again, since the previous mode
            // may have hidden it.
            switch (mode)
            {
                case 0://按商品调拨
                    S("td.position,td.batch_id,td.expire_date").SetAttr("hidden");
                    break;
                case 1: //按货位调拨
                    S("td.batch_id,td.expire_date").SetAttr("hidden");
                    S("td.position").RemoveAttr("hidden");
                    break;
                case 2://按批次调拨
                    S("td.position,td.expire_date").SetAttr("hidden");
                    S("td.batch_id").RemoveAttr("hidden");
                    break;
            }

            // Reset zeroes the total and clears the scanned position or batch label.
            this.onUpdateTotal("reset");
            fromWarehouseId = Q("#from_warehouse_id").GetValue().ToInteger();
            toWarehouseId = Q("#to_warehouse_id").GetValue().ToInteger();
            
           

        }


        /// <summary>
        /// 切换货主
        /// </summary>
        [Htmlayout.SelectChanged("#owner_id")]
        private void onOwnerChange()
        {
            // Owner changes follow the same confirm, clear, persist and reset sequence as a mode
            // change.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null)
            {
                if (!Confirm("更改货主之后, 需要重新选择调拨的货品, 是否继续?", "旺店通WMS"))
                {
                    Q("#owner_id").SetValue(this.ownerId);
                    return;
                }
            }

            //////清除明细
            if (this.transferId == 0)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }

            //////////////货主配置
            this.ownerId = Q("#owner_id").GetValue().ToInteger();
            RaldeRix.Model.LDB.Cfg["stock_transfer_owner"] = ownerId;
            this.onUpdateTotal("reset");
        }


        /// <summary>
        /// 出仓库更改
        /// </summary>
        [Htmlayout.SelectChanged("#from_warehouse_id")]
        private void OnFromWarehouseChange()
        {
            // The new source is compared against the cached destination. A match plays the failure
            // sound, alerts, and restores the previous source without touching rows.
            if (Q("#from_warehouse_id").GetValue().ToInteger() == toWarehouseId)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                Alert("相同仓库间不能调拨", false, "旺店通WMS");
                Q("#from_warehouse_id").SetValue(fromWarehouseId);
                return;
            }


            // The confirmation comes only after the same-warehouse check, so a refused warehouse
            // never asks about the rows.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null)
            {
                if (!Confirm("更改调出仓库之后, 需要重新选择调拨的货品, 是否继续?", "旺店通WMS"))
                {

                    Q("#from_warehouse_id").SetValue(fromWarehouseId);

                    return;
                }
            }

            //////清除明细
            if (this.transferId == 0)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }

            // The cache and the configuration are updated only after the rows were cleared.
            fromWarehouseId = Q("#from_warehouse_id").GetValue().ToInteger();
            RaldeRix.Model.LDB.Cfg["stock_transfer_from_warehouse"] = fromWarehouseId;
            this.onUpdateTotal("reset");
        }

        /// <summary>
        /// 入仓库更改
        /// </summary>
        [Htmlayout.SelectChanged("#to_warehouse_id")]
        private void OnToWarehouseChange()
        {
            // Mirror of the source check: the new destination may not equal the cached source.
            if (Q("#to_warehouse_id").GetValue().ToInteger() == fromWarehouseId)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                Alert("相同仓库间不能调拨", false, "旺店通WMS");
                Q("#to_warehouse_id").SetValue(toWarehouseId);

                return;
            }

            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null)
            {
                if (!Confirm("更改调入仓库之后, 需要重新选择调拨的货品, 是否继续?", "旺店通WMS"))
                {
                    Q("#to_warehouse_id").SetValue(toWarehouseId);

                    return;
                }
            }

            //////清除明细
            if (this.transferId == 0)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }


            toWarehouseId = Q("#to_warehouse_id").GetValue().ToInteger();
            RaldeRix.Model.LDB.Cfg["stock_transfer_to_warehouse"] = toWarehouseId;
            // For a chosen destination, the contact, phone and address fields are filled from its
            // warehouse record. If the lookup returns nothing, they keep their old values.
            if (toWarehouseId > 0)
            {
                Row row = RaldeRix.Model.DB.Row("sys_warehouse_get", toWarehouseId);
                if (null != row)
                {
                    Q("#contact").SetValue(row["contact"]);
                    Q("#telno").SetValue(row["telno"]);
                    Q("#address").SetValue(row["address"]);
                }
            }
            this.onUpdateTotal("reset");
        }

        /// <summary>
        /// 选择货位对话框
        /// </summary>
        [Htmlayout.Click("#btn_sel_pos")]
        private void OnClickPositionSelect(Element e)
        {
            // Opens the position dialog for the destination warehouse. On OK, the dialog leaves
            // the choice in args["position_id"].
            Element tr = e.SelectParent("tr", 0);
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["warehouseId"] = this.toWarehouseId;

            int result = this.DoModal<PositionSelectWindow, Dictionary<string, object>>(null, args, null);

            if (result == IDOK)
            {
                // The choice is written both to the visible field and to the row data, and the row
                // is marked changed so OrderSave includes it.
                tr.Q("[field=to_position]").SetValue(args["position_id"]);
                tr.SetData("to_position", args["position_id"]);
                tr.SetAttr("changed", 1); //标记行修改过, 保存的只保存修改过的行
            }
        }

        /// <summary>
        /// 记录上一次发生数量变化改变的单元格.
        /// </summary>
        /// <param name="el"></param>
        [Htmlayout.LostFocus("#goods_list > tr [field]")]
        private void OnLostFocus(Element el)
        {
            // Every field that loses focus in a goods row is remembered by UID. OnClickApplyAll
            // then uses that last field as the source value for its column.
            this.lastChangeUid = el.UID;
        }

        /// <summary>
        /// 数量改变.
        /// </summary>
        /// <param name="e"></param> 
        [Htmlayout.EditValueChanged("[field=num]")]
        void OnNumChange(Element e)
        {
            // The unit ratio is read from row data; missing data becomes an empty string, which is
            // passed to ToDecimal.
            Element tr = e.SelectParent("tr", 0);

            //更改调拨数量的时候, 改变箱数
            decimal unitRatio = tr.GetData("unit_ratio", string.Empty).ToDecimal();

            // Stock is checked before the box count is recomputed. This only recolours the row;
            // saving is blocked later in OrderSave.
            CheckStockAvalable(tr);

            tr.SetAttr("changed", 1); //标记行修改过, 保存的只保存修改过的行

            // Example: num 24 with unit_ratio 12 gives box_num 2. With a ratio of 0 the box count
            // is left as it was.
            if (unitRatio != 0)
            {
                tr.Field("box_num").SetValue((tr.Field("num").GetValue().ToDecimal() / unitRatio).ToString(4, false)); //根据变换之后的调拨数量，重新计算对应的箱数
            }

            //合计重新计算
            this.onUpdateTotal("all");
        }

        /// <summary>
        /// 箱数改变.
        /// </summary>
        /// <param name="e"></param> 
        [Htmlayout.EditValueChanged("[field=box_num]")]
        void OnBoxNumChange(Element e)
        {
            // Reverse of OnNumChange: the box count drives the quantity.
            Element tr = e.SelectParent("tr", 0);

            //更改箱数的时候, 改变调拨数量
            decimal unitRatio = tr.GetData("unit_ratio", string.Empty).ToDecimal();

            // With a ratio of 0 nothing happens at all. The row is not marked changed, and neither
            // stock nor total is rechecked. Example: box_num 3 with unit_ratio 12 sets num to 36.
            if (unitRatio != 0)
            {
                tr.SetAttr("changed", 1);//标记行修改过, 保存的只保存修改过的行

                tr.Field("num").SetValue((tr.Field("box_num").GetValue().ToDecimal() * unitRatio).ToString(4, false));
                CheckStockAvalable(tr);
                //合计重新计算
                this.onUpdateTotal("all");
            }
        }

        /// <summary>
        /// 检查库存号数量.
        /// </summary>
        /// <param name="tr"></param>
        private void CheckStockAvalable(Element tr)
        {
            // Paints the row red when the transfer quantity exceeds stock_num, and white
            // otherwise. Example: num 10 against stock 8 turns the row red, and 8 against 8 stays
            // white.
            if (tr == null)
            {
                return;
            }

            decimal transferNum = tr.Field("num").GetValue().ToDecimal();
            decimal stockNum = tr.Field("stock_num").GetValue().ToDecimal();
            if (transferNum > stockNum)
            {
                tr.SetStyleAttr("background", "red");
            }
            else
            {
                tr.SetStyleAttr("background", "white");
            }
        }

        /// <summary>
        /// 添加调拨货品
        /// </summary>
        /// <param name="pars"></param>
        private void AddSpecToList(ref Dictionary<string, object> pars)
        {
            //准备数据
            List<object> numList = new List<object>();

            // pars comes back from WareSpecSelectWindow. The recIds list and the numArr list are
            // paired by index into [recId, quantity] entries.
            for (int i = 0; i < ((List<long>)pars["recIds"]).Count; i++)
            {
                long key = ((List<long>)pars["recIds"])[i];
                decimal value = ((List<object>)pars["numArr"])[i].ToDecimal();
                numList.Add(new object[] { key, value });
            }

            //添加为文件类型的参数
            RaldeRix.Model.DB.Exec("sys_import_tmp", JSON.Stringify(numList));
            // The pairs are handed over through sys_import_tmp before the multi-spec query runs,
            // since that query receives only the mode and the source warehouse as arguments.
            RowSet rowSet = RaldeRix.Model.DB.Rows("stock_spec_select_mode_multi", this.mode, this.fromWarehouseId);

            Element e = Q("#goods_list");

            Element template = Q("#goods_list_template >tr");

            Element existTr = null;

            int spec_id = 0;
            int position_id = 0;
            int batch_id = 0;
            string expire_date = string.Empty;
            int defect = 0;
            decimal unit_ratio = 0;
            // Each returned stock line either merges into an existing row or becomes a new row
            // cloned from the template.
            foreach (Row row in rowSet)
            {
                spec_id = row["spec_id"].ToInteger();
                position_id = row["position_id"].ToInteger();
                batch_id = row["batch_id"].ToInteger();
                expire_date = row["expire_date"].ToString();
                defect = row["defect"].ToInteger();
                unit_ratio = row["unit_ratio"].ToDecimal();

                //检测是否存在于表格中
                Element tr = Q(string.Format("#goods_list>tr[data-spec_id={0}][data-from_position='{1}'][data-batch_id={2}][data-expire_date='{3}'][data-defect={4}]", spec_id, position_id, batch_id, expire_date, defect));

                // A row matches on spec, source position, batch, expiry and defect together.
                // Example: an existing num of 5 plus a returned num of 3 gives 8. With unit_ratio
                // 4, box_num becomes 2.
                if (tr != null)
                {                    
                    decimal checkedNum = tr.Q("edit[field='num']").GetValue().ToDecimal() + row["num"].ToDecimal();//按照入库单位填写的数量
                    tr.Q("edit[field='num']").SetValue(checkedNum); //调拨数量是本次本次添加的数量, 加上以前存在的数量

                    // Without a ratio the box column is emptied rather than left stale.
                    if (unit_ratio == 0)
                    {
                        tr.Field("box_num").SetValue(string.Empty);
                    }
                    else
                    {
                        tr.Field("box_num").SetValue((checkedNum / unit_ratio).ToString(4, false));
                    }
                    // A row previously marked deleted comes back to life when the same stock line
                    // is added again.
                    tr.RemoveAttr("deleted");
                    tr.SetAttr("changed", 1); //标记行修改过, 保存的只保存修改过的行
                    existTr = tr;

                }
                else
                {
                    // A new row starts with no destination position and remembers its source
                    // position. rec_id 0 makes OrderSave send it as an insert.
                    row["to_position"] = 0;
                    row["from_position"] = position_id;
                    Element newTr = template.Clone();
                    newTr.AppendTo(e).Bind(row, string.Empty, "stock_spec_select_mode_multi");
                    newTr.SetAttr("rec_id", 0);
                    newTr.SetAttr("changed", 1); //标记行修改过, 保存的只保存修改过的行
                    newTr.SetData("from_position", position_id);//默认入库货位等于原货位
                }


                // existTr stays set after the first merge, so from then on the list selection is
                // cleared on each further iteration.
                if (existTr != null)
                {
                    e.Xcall("unselect_all");
                }
            }

            //合计重新计算
            this.onUpdateTotal("all");
        }
        /// <summary>
        /// 添加
        /// </summary>
        [Htmlayout.Click("#btn_add_spec")]
        [Htmlayout.MouseClick("#btn_add_spec_good")] //右键菜单选项
        private void OnClickAdd()
        {
            // A destination must be chosen first, because the position dialog and the
            // same-warehouse checks depend on it.
            if (this.toWarehouseId == 0)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                Alert("请选择目标仓库", false, "旺店通WMS");
                return;
            }

            if (type < 0)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                Alert("请选择调拨类型", false, "旺店通WMS");
                return;
            }

            // The selection dialog is scoped to the owner, the source warehouse and the current
            // mode, and it allows several specs at once.
            Dictionary<string, object> args = new Dictionary<string, object>();
            args["owner_id"] = this.ownerId;
            args["warehouse_id"] = this.fromWarehouseId;
            args["mode"] = this.mode;
            args["multiple"] = 1; //选择多个

            // Cancelling the dialog adds nothing. On OK, args carries recIds and numArr back for
            // AddSpecToList.
            int result = this.DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, args, null);

            if (result != IDOK)
            {
                return;
            }

            // The dictionary is passed by ref, but AddSpecToList only reads from it.
            AddSpecToList(ref args);
        }

        /// <summary>
        /// 添加次品
        /// </summary>
        [Htmlayout.MouseClick("#btn_add_spec_bad")] //右键菜单选项
        private void OnClickAddSpecBad()
        {
            // Same flow as OnClickAdd, but the dialog is also given defect = 1.
            if (this.toWarehouseId == 0)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                Alert("请选择目标仓库", false, "旺店通WMS");
                return;
            }

            if (type < 0)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                Alert("请选择调拨类型", false, "旺店通WMS");
                return;
            }

            Dictionary<string, object> args = new Dictionary<string, object>();
            args["owner_id"] = this.ownerId;
            args["warehouse_id"] = this.fromWarehouseId;
            args["mode"] = this.mode;
            args["multiple"] = 1; //选择多个
            args["defect"] = 1; //次品

            int result = this.DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, args, null);

            if (result != IDOK)
            {
                return;
            }

            AddSpecToList(ref args);
        }

        /// <summary>
        /// 条码输入
        /// </summary>
        [Htmlayout.Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            // The edit box is emptied right away, so the next scan starts from a blank field
            // whatever happens below.
            string barcode = Q("#edt_barcode").GetValue().ToString().Trim();
            Q("#edt_barcode").SetValue(String.Empty);

            if (barcode == null)
            {
                return;
            }

            // In position mode, the code is first tried as a position number in the source
            // warehouse. A match only sets the current position. Any other code is treated as
            // goods, which requires that a position has already been scanned.
            if (mode == 1)//按照货位调拨, 先扫描货位上传 如果通过该货位没找到记录做以下判断
            {
                Row postionRow = RaldeRix.Model.DB.Row("cfg_warehouse_position_getby_position_no", fromWarehouseId, barcode);
                if (postionRow != null)
                {
                    scanNo = barcode;
                    scanId = postionRow["rec_id"].ToInteger();
                    Q("#txt_barcode").SetValue("当前货位：" + scanNo);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else if (scanNo == null)
                {
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }

                    Alert("请先扫描货位", false, "旺店通WMS");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }

            // In batch mode, the code is first tried as a batch number for the owner, under the
            // same rule: batch first, then goods.
            if (mode == 2)//按照批次调拨批号条码
            {
                Row batchRow = RaldeRix.Model.DB.Row("stock_goods_batch_getby_batch_no", ownerId, barcode);
                if (batchRow != null)
                {
                    scanNo = barcode;
                    scanId = batchRow["batch_id"].ToInteger();
                    Q("#txt_barcode").SetValue("当前批次：" + scanNo);
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }
                else if (scanNo == null)
                {
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }

                    Alert("请先扫描批次", false, "旺店通WMS");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }
            // An empty scan plays the failure sound and stops without an alert.
            if (barcode.ToString().Length == 0)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                return;
            }

            /* 识别条码 */
            int specId = 0;
            decimal num = 0;
            try
            {
                // Resolves the barcode to a spec and a quantity. The quantity is what one scan
                // adds to the row.
                Row goods = UtilsFunction.GetGoodsByBarcode(this, barcode, this.ownerId);

                if (goods == null)//获取条码对应的货品 没有则返回
                {

                    Alert("没找到该条码对应的货品", false, "旺店通WMS");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }

                specId = goods["spec_id"].ToInteger();
                num = goods["num"].ToDecimal();

            }
            catch (RaldeRix.Model.DbException ex)
            {
                // Database errors are shown to the user, and the scan adds nothing.
                this.ShowException(ex);
                return;
            }


            //验证货品是否存在仓库
            Row stockSpecGetRow = null;

            // Each mode asks stock_spec_select_mode_single with a different scope. Mode 0 passes
            // no position or batch, mode 1 passes the scanned position id, and mode 2 passes the
            // scanned batch id.
            if (mode == 0) //按商品调拨
            {
                stockSpecGetRow = Model.DB.Row("stock_spec_select_mode_single", specId, this.ownerId, this.fromWarehouseId, mode, 0, 0, string.Empty);
                if (stockSpecGetRow == null)
                {
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }

                    Alert("货品在仓库中不存在", false, "旺店通WMS");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }
            if (mode == 1) //按货位调拨
            {
                stockSpecGetRow = Model.DB.Row("stock_spec_select_mode_single", specId, this.ownerId, this.fromWarehouseId, mode, scanId, 0, string.Empty);
                if (stockSpecGetRow == null)
                {
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }

                    Alert("货位：" + scanNo + "上没有此货品", false, "旺店通WMS");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }
            if (mode == 2)//按批次调拨
            {
                stockSpecGetRow = Model.DB.Row("stock_spec_select_mode_single", specId, this.ownerId, this.fromWarehouseId, mode, 0, scanId, string.Empty);
                if (stockSpecGetRow == null)
                {
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }

                    Alert("批次：" + scanNo + "中没有此货品", false, "旺店通WMS");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }

            // These five values form the key for matching an existing row, exactly as in
            // AddSpecToList.
            int spec_id = stockSpecGetRow["spec_id"].ToInteger();
            int position_id = stockSpecGetRow["position_id"].ToInteger();
            int batch_id = stockSpecGetRow["batch_id"].ToInteger();
            string expire_date = stockSpecGetRow["expire_date"].ToString();
            int defect = stockSpecGetRow["defect"].ToInteger();
            decimal unit_ratio = stockSpecGetRow["unit_ratio"].ToDecimal();

            //添加到调拨列表
            Element e = Q("#goods_list");

            Element template = Q("#goods_list_template >tr");

            Element existTr = null;

            Element tr = Q(string.Format("#goods_list>tr[data-spec_id={0}][data-from_position='{1}'][data-batch_id={2}][data-expire_date='{3}'][data-defect={4}]", spec_id, position_id, batch_id, expire_date,defect));

            // Merging works as in AddSpecToList, except that the added amount is the scan
            // quantity. Example: a row at 2 with a scan quantity of 1 becomes 3.
            if (tr != null)
            {
                decimal checkedNum = tr.Q("edit[field='num']").GetValue().ToDecimal() + num;//按照入库单位填写的数量
                tr.Q("edit[field='num']").SetValue(checkedNum); //调拨数量是本次本次添加的数量, 加上以前存在的数量

                if (unit_ratio == 0)
                {
                    tr.Field("box_num").SetValue(string.Empty);
                }
                else
                {
                    tr.Field("box_num").SetValue((checkedNum / unit_ratio).ToString(4, false));
                }

                tr.RemoveAttr("deleted");
                tr.SetAttr("changed", 1); //标记行修改过, 保存的只保存修改过的行
                existTr = tr;

            }
            else
            {
                // A new row is bound with the multi-select query's binding name, so scanned and
                // selected rows share the same row layout.
                stockSpecGetRow["to_position"] = 0;
                stockSpecGetRow["from_position"] = position_id;
                Element newTr = template.Clone();
                newTr.AppendTo(e).Bind(stockSpecGetRow, string.Empty, "stock_spec_select_mode_multi");
                newTr.SetAttr("rec_id", 0);
                newTr.SetAttr("changed", 1); //标记行修改过, 保存的只保存修改过的行
                newTr.SetData("from_position", position_id);//默认入库货位等于原货位
            }


            // After a merge, the list selection is cleared.
            if (existTr != null)
            {
                e.Xcall("unselect_all");
            }

            //合计重新计算
            this.onUpdateTotal("all");
        }



        /// <summary>
        /// 按库存数量拷贝
        /// </summary>
        [Htmlayout.Click("#btn_copy_stock")]
        void OnClickCopyStock()
        {
            // This copies stock into num for every row, deleted ones included, and marks each
            // row changed so the copied quantity is saved.
            foreach (Element element in Q("#goods_list").Rows())
            {
                element.Field("num").SetValue(element.Field("stock_num").GetValue());
                element.SetAttr("changed", 1); //标记行修改过, 保存的只保存修改过的行

                // Example: stock 50 copied into num, with unit_ratio 10, gives box_num 5.
                decimal unitRatio = element.GetData("unit_ratio", string.Empty).ToDecimal();

                if (unitRatio != 0)
                {
                    element.Field("box_num").SetValue((element.Field("num").GetValue().ToDecimal() / unitRatio).ToString(4, false)); //根据变换之后的调拨数量，重新计算对应的箱数
                }

                //检查库存可用
                this.CheckStockAvalable(element);

            }

            //合计重新计算
            this.onUpdateTotal("all");
        }

        /// <summary>
        /// 应用同列
        /// </summary>
        [Htmlayout.Click("#btn_apply_all")]
        void OnClickApplyAll()
        {
            // Resolves the field remembered by OnLostFocus. If that element no longer exists,
            // nothing is applied.
            Element el = Element.ElementByUID(this.Hwnd(true), lastChangeUid);

            if (el == null)
            {
                return;
            }

            // Only the remark, to_position, num and box_num columns can be applied to all rows.
            // Any other field is ignored.
            string field = el.Attr("field");

            if (field == null)
            {
                return;
            }

            //备注与货位名不是计算型字段, 直接填充就可以了
            if (field.Equals("remark") || field.Equals("to_position"))
            {
                // Plain text columns are copied as they are into every live row.
                S(String.Format("#goods_list>tr:not([deleted]):not(.header) [field={0}]", field)).SetValue(el.GetValue());
                S("#goods_list>tr:not([deleted]):not(.header)").SetAttr("changed", 1); //标记行修改过, 保存的只保存修改过的行
            }
            //计算字段, 需要重新计算
            else if (field.Equals("num") || field.Equals("box_num"))
            {
                // The source value is parsed once. Each live row then receives it and has its
                // companion column recomputed.
                decimal tmpNum = el.GetValue().ToDecimal();

                // The stock check runs before the unit ratio test, so a row without a ratio is
                // still checked when num is applied.
                this.ForEach(delegate(Element element)
                {
                    element.Q("[field=" + field + "]").SetValue(tmpNum);

                    decimal unitRatio = element.GetData("unit_ratio", string.Empty).ToDecimal();


                    if (field.Equals("num"))
                    {
                        //调拨数量相同的情况下, 需要执行检查库存
                        this.CheckStockAvalable(element);
                    }

                    if (unitRatio == 0)
                    {
                        return;
                    }

                    // Example: applying num 24 with unit_ratio 6 sets box_num 4. Applying box_num
                    // 2 with unit_ratio 6 sets num 12.
                    if (field.Equals("num"))
                    {
                        element.Field("box_num").SetValue((tmpNum / unitRatio).ToString(4, false));
                    }
                    else
                    {
                        element.Field("num").SetValue((tmpNum * unitRatio).ToString(4, false));
                    }

                }, "#goods_list>tr:not([deleted]):not(.header)");

                // All live rows are marked changed, so the applied values are saved.
                S("#goods_list>tr:not([deleted]):not(.header)").SetAttr("changed", 1); //标记行修改过, 保存的只保存修改过的行

                //合计重新计算
                this.onUpdateTotal("all");

            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        [Htmlayout.Click("#btn_delete")]
        [Htmlayout.DblClickTR("#goods_list")]
        private void OnClickDelete()
        {
            // The total is reduced first, because the "delete" case sums the checked rows, which
            // are gone once they are destroyed.
            this.onUpdateTotal("delete");
            //重新计算合计

            if (this.transferId == 0)
            {
                // Unsaved orders drop the checked rows. Saved orders keep them as "deleted" for
                // OrderSave.
                S("#goods_list > tr:checked").Destroy();
            }
            else
            {
                S("#goods_list > tr:checked").SetAttr("deleted");
            }

        }

        /// <summary>
        /// 完全清空
        /// </summary>
        [Htmlayout.Click("#btn_clear")]
        private void OnClickClear()
        {
            // After confirmation, this uses the same clearing rule as the change handlers, and the
            // total is reset.
            if (Confirm("确定要清空调拨货品列表吗？", "旺店通WMS"))
            {
                if (this.transferId == 0)
                {
                    Q("#goods_list").ListViewClear();
                }
                else
                {
                    S("#goods_list >tr:not(.header)").SetAttr("deleted");
                }
                this.onUpdateTotal("reset");
            }
        }

        /// <summary>
        /// 重新发起
        /// </summary>
        [Htmlayout.Click("#btn_reset")]
        private void OnReset()
        {
            // Targets the same three selectors Disable uses, via the two-argument SetState form,
            // then blanks the header edits, so a new order can start after a save or submit.
            S("body>div:not(#basic_info)").SetState(0, ElementState.STATE_DISABLED);
            S("#basic_info > div:not(.tool)").SetState(0, ElementState.STATE_DISABLED);
            S("div.tool >div:not(.tool),btn:not(#btn_reset)").SetState(0, ElementState.STATE_DISABLED);
            S("#basic_info edit").SetValue(string.Empty);

            Q("#goods_list").ListViewClear();
            // With the id back at 0, the next save inserts a new order.
            this.transferId = 0;
            this.onUpdateTotal("reset");
        }

        /// <summary>
        /// 导入货品
        /// </summary>
        [Htmlayout.Click("[import_code='transfer_goods'] button")]
        private void OnImportGoods(Element btn)
        {
            //先保存单据
            if (!this.OrderSave(0, false))
            {
                return;
            }


            // The import needs a saved order id, which is why the save above runs first. A save
            // that fails ends the import before it starts.
            object result = Q("[import_code=transfer_goods]").Xcall("import", this.transferId, 1, 0, 0, this.ownerId);

            // A dictionary result carries an "error" text. Any other result counts as success.
            if (result is Dictionary<string, object>)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                Alert((string)((Dictionary<string, object>)result)["error"], false, "旺店通WMS");
                return;
            }

            Alert("导入完成", false, "旺店通WMS");

            // The rows are reloaded from the database, and the warehouses are locked, since the
            // order now holds imported details.
            Q("#goods_list").DbBind("stock_transfer_detail_get", this.transferId);
            Q("#to_warehouse_id").SetState(ElementState.STATE_DISABLED);
            Q("#from_warehouse_id").SetState(ElementState.STATE_DISABLED);
            this.onUpdateTotal("all");
        }

        /// <summary>
        /// Saves without submitting (isSubmit 0). On success the list is cleared and the window is
        /// disabled until a reset.
        /// </summary>
        [Htmlayout.Click("#btn_save")]
        private void OnClickSave()
        {
            // With no live rows, the save is refused before any validation runs.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") == null)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                Alert("请选择调拨货品", false, "旺店通WMS");
                return;
            }

            if (!OrderSave(0))
            {
                return;
            }

            //保存成功, 刷新数据
            this.onUpdateTotal("reset");

            if (openVoicePrompt && audio != null)
            {
                audio.Play("s");
            }


            Alert("保存成功", false, "旺店通WMS");

            // When the window was opened for an existing order, it closes with IDOK after a
            // successful save.
            if (this.args != null)
            {
                this.EndDialog(IDOK);
            }

            Q("#goods_list").ListViewClear();

            this.Disable();
        }

        /// <summary>
        /// Same flow as OnClickSave, but OrderSave receives isSubmit 1.
        /// </summary>
        [Htmlayout.Click("#btn_submit")]
        private void OnClickSubmit(Element e)
        {
            if (Q("#goods_list >tr:not([deleted]):not(.header)") == null)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }
                Alert("请选择调拨货品", false, "旺店通WMS");
                return;
            }

            if (!OrderSave(1, e == null))
            {
                return;
            }

            //保存成功, 刷新数据
            this.onUpdateTotal("reset");

            if (openVoicePrompt && audio != null)
            {
                audio.Play("s");
            }

            Alert("调拨开单成功", false, "旺店通WMS");

            if (this.args != null)
            {
                this.EndDialog(IDOK);
            }

            Q("#goods_list").ListViewClear();

            this.Disable();
        }

        #endregion

        /// <summary>
        /// Validates the header and the rows, then sends the header as a query string and the row
        /// changes through sys_import_tmp. It then calls insert or update. It returns true only
        /// when the database reports a code of 0 or returns no row.
        /// </summary>
        private bool OrderSave(int isSubmit,bool freeAllocated=false)
        {

            if (type < 0)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                Alert("请选择调拨类型", false, "旺店通WMS");
                return false;
            }

            // The header checks run in order: owner, source, destination, then distinct
            // warehouses. The first one that fails alerts and returns false.
            if (ownerId == 0)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                Alert("请选择货主", false, "旺店通WMS");
                return false;
            }

            if (fromWarehouseId == 0)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                Alert("请选择调出仓库", false, "旺店通WMS");
                return false;
            }

            if (toWarehouseId == 0)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                Alert("请选择调入仓库", false, "旺店通WMS");
                return false;
            }

            if (this.fromWarehouseId == this.toWarehouseId)
            {
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                Alert("仓库间调拨时, 源仓库和目标仓库不能是同一个", false, "旺店通WMS");
                return false;
            }

            /* 检验是否输入 */
            if (!Validate())
            {
                return false;
            }

            //判断里面的实际数量是不是大0
            ForEach(delegate(Element element)
            {
                // Checks every live row, not only changed ones. The first bad row turns red, and
                // the AlertException leaves OrderSave before anything is written.
                decimal stockNum = element.Q("td[field='stock_num']").GetValue().ToDecimal();
                decimal num = element.Q("edit[field='num']").GetValue().ToDecimal();
                if (num <= 0)
                {
                    element.SetStyleAttr("color", "red");
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }

                    throw new AlertException("调拨数量必须大于零");
                }
                else if (num > stockNum)
                {
                    element.SetStyleAttr("color", "red");
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }

                    throw new AlertException("不能大于库存数量");
                }
                else if (type == 1 && element.GetData("is_sn_enable", 0) == 1)
                {
                    element.SetStyleAttr("color", "red");
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }

                    throw new AlertException("货品启用序列号管理,不支持快速调拨");
                }

            }, "#goods_list > tr:not([deleted]):not(.header)");

            // Header fields marked not_update or not_insert are left out of the order parameters.
            Element tbBasic = Q("#basic_info");

            Dictionary<string, object> queryParams = tbBasic.Inputs("[field]:not([not_update]):not([not_insert])");

            //提交方式
            queryParams["is_submit"] = isSubmit;

            string orderParam = Window.ToQueryParam(queryParams);

            /* 明细参数 */
            List<object> detailParams = new List<object>();

            //更改
            Q("#goods_list").ForEach(delegate(Element element)
            {
                
                //检测数量
                decimal transferNum = element.Q("edit[field='num']").GetValue().ToDecimal();//调拨数量
                // The second pass covers only live rows marked changed, so untouched rows loaded
                // from the database are not resent.
                decimal stockNum = element.Q("td[field='stock_num']").GetValue().ToDecimal();//库存数量

                if (transferNum <= 0)
                {
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }

                    throw new AlertException("调拨数量必须大于零");
                }
                else if (transferNum > stockNum)
                {
                    element.SetStyleAttr("color", "red");
                    if (openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }

                    throw new AlertException("不能大于可以调拨数量");
                }


                // queryParams is reused for each row. The header query string was already built,
                // so overwriting it here does not affect orderParam.
                queryParams = element.Inputs("[field]:not([not_update]):not([not_insert])");
                queryParams["spec_id"] = element.GetData("spec_id", 0);
                queryParams["defect"] = element.GetData("defect", 0);
                queryParams["batch_id"] = element.GetData("batch_id", 0);
                // Spec, defect, batch and expiry come from row data rather than inputs. When a row
                // has no expiry, a zero datetime string is used.
                queryParams["expire_date"] = element.GetData("expire_date", "0000-00-00 00:00:00");

                // Rows without a record id are sent with operation 1, keyed by spec_id. Rows that
                // have one are sent with operation 2, keyed by rec_id.
                if (element.RecId() == 0)
                {
                    detailParams.Add(new object[] { element.GetData("spec_id", 0), Window.ToQueryParam(queryParams), 1 });
                }
                else
                {
                    detailParams.Add(new object[] { element.RecId(), Window.ToQueryParam(queryParams), 2 });
                }
            }, "tr[changed]:not([deleted]):not(.header)");

            //删除
            Q("#goods_list").ForEach(delegate(Element element)
            {
                // Deleted rows go out with operation 3. Rows that were never saved have no rec_id
                // and are skipped.
                queryParams = element.Inputs("[field]:not([not_update]):not([not_insert])");
                if (element.RecId() != 0)
                {
                    detailParams.Add(new object[] { element.RecId(), Window.ToQueryParam(queryParams), 3 });
                }
            }, "tr[deleted]");

            /* 保存单据 */
            RaldeRix.Model.DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));

            // The detail list must be staged before insert or update, because those calls receive
            // only the order id and the header string.
            Row row = null;

            // The first save stores the new transfer_id, so later saves of this window go through
            // update.
            if (this.transferId == 0)
            {

                row = RaldeRix.Model.DB.Row("stock_transfer_insert", orderParam);
                this.transferId = row["transfer_id"].ToInteger();
            }
            else
            {
                row = RaldeRix.Model.DB.Row("stock_transfer_update", this.transferId, orderParam);
            }
            // Any error list still open from an earlier attempt is closed before the new result is
            // judged.
            OnUnload();
            // A nonzero code means the database refused the order. The returned row is shown as an
            // error list keyed by rec_id.
            if (row != null && row["code"].ToInteger() != 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams() { Title = "提交调拨单失败", Key = "rec_id", Head = new TupleList() { { "error", "错误原因" } }, Rows = new List<Row> { row } });
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                return false;
            }
            return true;
        }


        /// <summary>
        /// 点击保存与提交按钮后, 禁用窗口
        /// </summary>
        private void Disable()
        {
            // Blocks every area except the reset button, which is left enabled so OnReset can
            // start a fresh order.
            S("body>div:not(#basic_info)").SetState(ElementState.STATE_DISABLED);
            S("#basic_info > div:not(.tool)").SetState(ElementState.STATE_DISABLED);
            S("div.tool >div:not(.tool),btn:not(#btn_reset)").SetState(ElementState.STATE_DISABLED);
        }


        /// <summary>
        /// 合计显示
        /// 计算:1. reset重置; all全部计算; delete选中的计算
        /// </summary>
        private void onUpdateTotal(string type)
        {
            // "reset" zeroes the total and the scan label, "all" recounts the live rows, "delete"
            // subtracts the checked rows, and "scan" adds one.
            switch (type)
            {
                case "reset":
                    Q("#goods_count").SetValue(0);
                    Q("#txt_barcode").SetValue(string.Empty);
                    break;
                // Example: live rows with num 3, 5 and 2 give a total of 10. Deleted rows and the
                // header are excluded.
                case "all":
                    decimal total = 0;
                    ForEach(delegate(Element element)
                    {
                        total += element.Q("[field=num]").GetValue().ToDecimal();

                    }, "#goods_list >tr:not([deleted]):not(.header)");
                    Q("#goods_count").SetValue(total);

                    break;
                // Example: a total of 50 with checked rows of 10 and 5 gives 35. This case must
                // run before the checked rows are removed.
                case "delete":
                    decimal sum = Q("#goods_count").GetValue().ToDecimal();
                    decimal deleteCount = 0;
                    ForEach(delegate(Element element)
                    {
                        deleteCount += element.Q("[field=num]").GetValue().ToDecimal();

                    }, "#goods_list > tr:checked");
                    Q("#goods_count").SetValue(sum - deleteCount);
                    break;
                // Adds exactly one to the displayed total, whatever the quantity of the scanned
                // item.
                case "scan":
                    decimal current = Q("#goods_count").GetValue().ToDecimal() + 1;
                    Q("#goods_count").SetValue(current);
                    break;
            }
        }
    }
}
