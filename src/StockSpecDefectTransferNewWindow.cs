/*
 * Drives the form for creating, editing and viewing a stock defect transfer, which moves goods
 * between available and defect stock within one warehouse for one owner. Goods rows in #goods_list
 * can come from the spec picker, a file import, a position-then-goods barcode scan, copying, or
 * position allocation. Each of these paths matches rows on spec, out position, batch and expiry,
 * and tags them with the "changed", "new", "deleted" and "bDeleted" attributes. The owner,
 * warehouse and transfer type are kept in fields and must be chosen before goods can be added, and
 * changing any of them drops or marks the current rows. Saving turns the row tags into a
 * delete/update/insert list sent through "sys_import_tmp" before the header insert or update call;
 * after a plain save the transfer is reloaded from its id.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    /// <summary>
    /// Window arguments are a string-to-long map. OnLoad reads its "transferId" entry, and a
    /// nonzero value opens that saved transfer instead of a blank form.
    /// </summary>
    [WindowAttribute(View = "stock/stock_spec_defect_transfer/stock_spec_defect_transfer_new.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768, Title = "正残转换开单")]
    internal class StockSpecDefectTransferNewWindow : BaseWindow<Dictionary<string, long>>
    {
        /// <summary>
        /// Dialog that OnUnload ends with result 1 when this field is set.
        /// </summary>
        ErrorListWindow errorWin = null;
        /// <summary>
        /// Id of the transfer being edited; 0 means a new, unsaved transfer. OrderSave picks insert
        /// or update from it, and the owner, warehouse and type handlers use it to choose between
        /// clearing the list and tagging rows deleted.
        /// </summary>
        private long stockDefecTransfertId;
        /// <summary>
        /// Current owner id. A value of 0 or less means none is chosen, which blocks import,
        /// adding, scanning and saving; OwnerChanged also restores the select to this value when
        /// the user cancels.
        /// </summary>
        private int ownerId;
        /// <summary>
        /// Current warehouse id, with the same 0-or-less rule as the owner. warehouseChanged
        /// restores the select to it when the user cancels.
        /// </summary>
        private int warehouseId;
        /// <summary>
        /// Status of the loaded transfer. OnClickDelete refuses deletes from SUBMIT onward, and
        /// LoadStockDefectTransfer switches to a read-only view for any status other than
        /// OPEN_ORDER.
        /// </summary>
        private int TransferStatus;
        /// <summary>
        /// UID of the last goods-list field that lost focus; OnClickApplyALL copies that field's
        /// value to every live row.
        /// </summary>
        private uint lastChangeUid;
        /// <summary>
        /// Config value; barcode sounds play only when it is above 0.
        /// </summary>
        private int stockinoutScanBarcodeVoice;
        /// <summary>
        /// Position barcode from the last position scan. While it is null, goods barcodes are
        /// refused; owner, warehouse and type changes, and a reset, set it back to null.
        /// </summary>
        private string scanNo;
        /// <summary>
        /// Record id of the scanned position, sent as position_id when looking up the scanned goods
        /// on that position.
        /// </summary>
        private int scanId;
        /// <summary>
        /// Config flag passed to UtilsFunction.NumRatioBox whenever a piece quantity is turned into
        /// a box count.
        /// </summary>
        private bool showSpecificNum;
        /// <summary>
        /// Sound player whose sounds are keyed 's' for success and 'f' for failure. It is set to
        /// null when the files fail to load, and every play checks for null first.
        /// </summary>
        WaveOut audio = new WaveOut();
        /// <summary>
        /// Selected transfer type. It stays -1 until chosen, and that value blocks import, adding
        /// and scanning.
        /// </summary>
        private int stockDefectType = -1;

        public StockSpecDefectTransferNewWindow()
        {

        }

        /// <summary>
        /// Runs when the window opens. It shows the origin-owner controls when virtual owners are
        /// managed, loads the transfer given in args, binds the origin owner list, then reads the
        /// config flags and loads the sounds.
        /// </summary>
        protected override void OnLoad()
        {
            bool virtual_owner_manage = DB.Cfg.Get("virtual_owner_manage", false);
            if (virtual_owner_manage)
            {
                Q("#origin_owner").SetStyleAttr("display", "block");
                Q("#owner_list").DbBindSelect("sys_goods_owner_not_origin");
            }

            // The saved transfer is loaded before the origin owner list is bound below, so the
            // owner select already holds the transfer's owner when its origin owners are fetched.
            if (args != null && args["transferId"] != 0)
            {
                LoadStockDefectTransfer(args["transferId"]);
                ShowWindow(3);
            }
            if (Q("#owner_list").GetValue() != null)
            {
                int owner_id = Q("#owner_list").GetValue().ToInteger();
                Q("#origin_owner_id").DbBindSelect("sys_origin_owner_by_virtual_owner", owner_id);
                // The rebinding just above replaces the origin owner options, so for a saved
                // transfer its origin owner is read again from the transfer row and reselected.
                if (virtual_owner_manage && stockDefecTransfertId != 0)
                {
                    Row row = DB.Row("stock_defect_transfer_get", args["transferId"]);
                    Q("#origin_owner_id").SetValue(row["origin_owner_id"]);
                }
            }
            Q("#goods_list").Xcall("attach", "stock_defect_transfer_detail_new_get_by_transfer_id");
            stockinoutScanBarcodeVoice = DB.Cfg.Get("stockinout_scan_barcode_voice", 0);
            showSpecificNum = Model.Cache.Config.Get("goods_box_show_specific_num", false);

            // If either sound fails to load, the window stays usable without audio: audio becomes
            // null and later plays are skipped.
            try
            {
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Open();
            }
            catch (Exception)
            {
                audio = null;
                Alert("打开WAV文件失败");
            }
        }

        /// <summary>
        /// Releases the sound device and ends any open error list dialog. A DbException raised
        /// while ending the dialog is swallowed, so closing the window does not fail on it.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
            audio = null;

            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (Model.DbException)
            {
            }
            errorWin = null;
        }

        /// <summary>
        /// Imports goods for the chosen owner, warehouse and type through the import control.
        /// Owner, warehouse and type are checked in that order, and the first missing one stops the
        /// import with an alert.
        /// </summary>
        [Click("[import_code='defect_transfer'] button")]
        void OnImportGoods(Element btn)
        {
            if (ownerId <= 0)
            {
                Alert("请选择货主");
                return;
            }
            if (warehouseId <= 0)
            {
                Alert("请选择仓库");
                return;
            }
            if (stockDefectType < 0)
            {
                Alert("请选择正残转换类型");
                return;
            }
            // The origin owner stays 0 when its select has no value, and 0 is then sent with the
            // import.
            int origin_owner_id = 0;
            if (Q("#origin_owner_id").GetValue() != null)
            {
                origin_owner_id = Q("#origin_owner_id").IntegerValue;
            }
            try
            {
                string pars = Window.ToQueryParam(new Dictionary<string, object>() 
                { 
                    { "warehouse_id", warehouseId }, 
                    { "mode", stockDefectType },
                    { "origin_owner_id", origin_owner_id } 
                });
                // The import call returns either a dictionary carrying an "error" message or an
                // id. An id of 0 means nothing was imported; any other id is used to fetch the
                // imported rows.
                object success = Q("[import_code='defect_transfer']").Xcall("import", pars, (int)1, (int)0, (int)0, ownerId);
                if (success is Dictionary<string, object>)
                {
                    Alert((string)((Dictionary<string, object>)success)["error"]);
                    Alert("导入失败");
                    return;
                }
                if (success.ToInteger() == 0)
                {
                    Alert("导入失败");
                    return;
                }
                RowSet rows = DB.Rows("stock_defect_transfer_import_select", success);
                addSpec(ref rows);
            }
            catch (Exception ex)
            {
                Alert(ex.ToString());
            }
        }

        /// <summary>
        /// Replaces the list contents with imported rows. Saved rows (RecId above 0 or a
        /// transfer_id) are kept but tagged "deleted", unchecked and zeroed, so a later save
        /// deletes them; unsaved rows are tagged bDeleted and destroyed. Each imported row is
        /// cloned from the #goods_list_temp template with rec_id 0 and the "changed"/"new" tags, so
        /// OrderSave inserts it, and is then checked against available stock.
        /// </summary>
        private void addSpec(ref RowSet rows)
        {
            Element last_tr = null;
            Element tb = Q("#goods_list");
            Element master_tr = Q("#goods_list_temp > tr");
            if (tb.ChildrenCount > 0)
            {
                tb.ForEach(element =>
                {
                    if (element.RecId() > 0 || element.GetData("transfer_id", (int)0) > 0)
                    {
                        element.SetAttr("deleted").SetState(0, ElementState.STATE_CHECKED).Field("num").SetValue(0);
                    }
                    else
                    {
                        element.SetAttr("bDeleted", 1);
                    }
                }, "tr:not(.header)");
                Q("#goods_list").TrDestroy("tr[bDeleted]");
                OnUpdateTotal();
            }

            foreach (Row row in rows)
            {
                Element tr_new = master_tr.Clone();
                tr_new.AppendTo(tb)
                    .Bind(row, string.Empty, "stock_defect_transfer_select")
                    .SetAttr("rec_id", 0)
                    .SetAttr("changed", "1")
                    .SetAttr("new", "1");
                // The in position comes from the import row, and OrderSave later reads it back
                // from this data value.
                tr_new.SetData("position_in_id", row["position_in_id"].ToInteger());

                last_tr = tr_new;
                CheckStockAvalable(last_tr);
            }
            // Fills origin_available_num once every imported row is in the list.
            OnOriginOwnerChange();
            if (last_tr != null)
            {
                tb.Xcall("unselect_all");
            }
            OnUpdateTotal();
        }

        /// <summary>
        /// Shows how much of each listed spec the selected origin owner holds in the warehouse.
        /// Every non-header row, deleted ones included, is sent as [spec_id, type, 0]. Each
        /// returned row's origin_available_num is written to every list row with that spec_id, so
        /// several rows of one spec show the same figure.
        /// </summary>
        [SelectChanged("#origin_owner_id")]
        void OnOriginOwnerChange()
        {
            if (Q("#origin_owner_id").GetValue() == null)
            {
                return;
            }
            int origin_owner_id = Q("#origin_owner_id").IntegerValue;
            List<object> detailParams = new List<object>();
            ForEach((element) =>
            {
                detailParams.Add(new object[] { element.GetData("spec_id", 0), stockDefectType, 0 });
            }, "#goods_list>tr:not(.header)");
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            RowSet rows = DB.Rows("origin_stock_spec_get", origin_owner_id, warehouseId);
            int spec_id = 0;
            Element lastTr = null;
            Element tb = Q("#goods_list");
            foreach (Row row in rows)
            {
                spec_id = row["spec_id"].ToInteger();
                ForEach(element =>
                {
                    element.Q("[field='origin_available_num']").SetValue(Service.Session.Transform("goods_count", row["origin_available_num"].ToString()));

                    lastTr = element;
                }, string.Format("#goods_list>tr[data-spec_id={0}]", spec_id));
            }
            if (lastTr != null)
            {
                tb.Xcall("unselect_all");
            }
        }

        /// <summary>
        /// Sums num over rows not tagged deleted. Rows whose num cell is marked invalid are
        /// skipped, and an empty num counts as 0. For rows of 2, 3.5 and one invalid entry, the
        /// total shown is 5.5.
        /// </summary>
        private void OnUpdateTotal()
        {
            decimal goodsCount = 0;
            ForEach(element =>
            {
                if (element.Q("td[field='num'][invalid]") == null)
                {
                    object oo = element.Field("num").GetValue();
                    if (oo == null)
                    {
                        oo = (decimal)0;
                    }
                    else
                    {
                        oo = oo.ToDecimal((decimal)0);
                    }
                    goodsCount += ((object)oo).ToDecimal((decimal)0);
                }
            }, "#goods_list > tr:not(.header):not([deleted])");

            Q("#goods_count").SetValue(goodsCount.ToString(4));
        }

        /// <summary>
        /// Lets the user pick a batch for the clicked row. The batch is stored both in the visible
        /// field and in data-batch_id, which row matching uses, and then the row's stock figures
        /// are refreshed for its spec, out position, expiry and new batch.
        /// </summary>
        [Click("#btn_sel_batch")]
        void OnBatchChange(Element e)
        {
            int spec_id = 0;
            Element tr = e.SelectParent("tr");
            if (tr == null)
            {
                return;
            }
            spec_id = tr.GetData("spec_id", 0).ToInteger();
            Dictionary<string, object> parameters = new Dictionary<string, object>() { { "ownerId", ownerId }, { "warehouseId", warehouseId }, { "specId", spec_id } };
            // The modal writes batch_id into parameters when it returns 1; any other result leaves
            // the row unchanged.
            int result = DoModal<BatchSelectWindow, Dictionary<string, object>>(null, parameters);
            if (result == 1)
            {
                tr.Q("[field=batch_id]").SetValue(parameters["batch_id"]);
                tr.SetData("batch_id", parameters["batch_id"]).SetAttr("changed", "1");
                Dictionary<string, object> updatePars = new Dictionary<string, object>();
                updatePars["spec_id"] = tr.GetData("spec_id", 0);
                updatePars["position_id"] = tr.GetData("position_out_id", 0);
                updatePars["expire_date"] = tr.Field("expire_date").GetValue().ToString();
                updatePars["batch_id"] = tr.Field("batch_id").GetValue().ToInteger();
                updatePars["defect"] = stockDefectType;
                List<object> detailParams = new List<object>();
                detailParams.Add(new object[] { 0, Window.ToQueryParam(updatePars), 0 });
                OnRefreshGoodsStock(detailParams);
            }
        }

        /// <summary>
        /// Opens the spec picker for the chosen warehouse, owner and type. The picker fills pars
        /// with "recIds" and "numArr", which AddSpecToList turns into rows; the mode value set here
        /// is the same one AddSpecToList passes to stock_spec_select_mode_multi.
        /// </summary>
        [Click("#btn_add_spec")]
        void OnClickAddSpec()
        {
            if (stockDefectType < 0)
            {
                Alert("请选择正残转换类型");
                return;
            }
            if (warehouseId <= 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            if (ownerId <= 0)
            {
                Alert("请选择货主");
                return;
            }
            Dictionary<string, object> pars = new Dictionary<string, object>();
            pars["warehouse_id"] = warehouseId;
            pars["owner_id"] = ownerId;
            pars["mode"] = (int)3;
            pars["multiple"] = 1;
            pars["zancun_position"] = 1;
            pars["defect"] = stockDefectType;
            if (DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, pars) != 1)
            {
                return;
            }
            AddSpecToList(ref pars);
        }

        /// <summary>
        /// Deletes the checked rows, from either the button or a double-click. It returns silently
        /// when the window was opened with arguments and the transfer is at or past SUBMIT. Saved
        /// rows are kept, unchecked and zeroed with the "deleted" tag so OrderSave sends a delete;
        /// unsaved rows are removed outright.
        /// </summary>
        [Click("#btn_delete")]
        [DblClickTR("#goods_list")]
        private void OnClickDelete()
        {
            if (args != null && TransferStatus.ToInteger() >= (int)WMS_STOCK_DEFECTT_TRANSFER_STATUS.SUBMIT)
            {
                return;
            }
            Element tb = Q("#goods_list");
            if (tb.Q("tr:checked") == null)
            {
                Alert("请选择单品");
                return;
            }
            if (!Confirm("确定要删除所选单品吗?"))
            {
                return;
            }

            tb.ForEach(element =>
            {
                if (element.RecId() > 0 || element.GetData("transfer_id", (int)0) > 0)
                {
                    element.SetAttr("deleted").SetState(0, ElementState.STATE_CHECKED).Field("num").SetValue(0);
                }
                else
                {
                    element.SetAttr("bDeleted", 1);
                }
            }, "tr:not(.header):checked");
            Q("#goods_list").TrDestroy("tr[bDeleted]");
            OnUpdateTotal();
        }

        /// <summary>
        /// Inserts a copy directly after each checked row. The copy gets rec_id 0 and the "changed"
        /// tag, so OrderSave inserts it as a new detail, and it takes the source's position ids,
        /// batch and remark.
        /// </summary>
        [Command("#mnu_copy")]
        void OnCommadCopy()
        {
            Element tr = Q("#goods_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择货品");
                return;
            }
            ForEach((Element element) =>
            {
                Element newtr = element.Clone();
                Q("#goods_list").Insert(newtr, (element.Index + 1));
                newtr.SetAttr("rec_id", 0).SetAttr("changed", 1);
                newtr.SetData("position_in_id", element.GetData("position_in_id", 0));
                newtr.SetData("position_out_id", element.GetData("position_out_id", 0));
                newtr.Field("batch_id").SetValue(element.Field("batch_id").GetValue());
                newtr.Field("remark").SetValue(element.Field("remark").GetValue());
                OnUpdateTotal();
            }, "#goods_list > tr:checked");
        }

        /// <summary>
        /// Changing the owner invalidates the listed goods. If live rows exist and the user
        /// declines, the select goes back to the stored ownerId. Otherwise a new transfer has its
        /// list cleared, while a saved one has every row tagged deleted so the next save removes
        /// them. The origin owner list is then rebound for the new owner and the scanned position
        /// is forgotten.
        /// </summary>
        [SelectChanged("#owner_list")]
        void OwnerChanged(Element e)
        {
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改货主之后, 需要重新选择出库的货品, 是否继续?"))
            {
                Q("#owner_list").SetValue(ownerId);
                return;
            }
            if (stockDefecTransfertId == 0)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }
            ownerId = Q("#owner_list").GetValue().ToInteger();
            Q("#origin_owner_id").DbBindSelect("sys_origin_owner_by_virtual_owner", ownerId);
            Q("#origin_owner_id").Xcall("refresh");
            S("#txt_barcode").SetValue(string.Empty);
            scanNo = null;
            OnUpdateTotal();
        }

        /// <summary>
        /// Applies the same drop-or-tag rule as an owner change. For the defect-to-available type,
        /// the temporary position menu is also rebound to the new warehouse's TEMP_POSITION list.
        /// </summary>
        [SelectChanged("#warehouse_list")]
        void warehouseChanged(Element e)
        {
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改仓库之后, 需要重新选择出库的货品, 是否继续?"))
            {
                Q("#warehouse_list").SetValue(warehouseId);
                return;
            }
            if (stockDefecTransfertId == 0)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }
            warehouseId = Q("#warehouse_list").GetValue().ToInteger();
            if (stockDefectType == (int)STOCK_DEFECT_TRANSFER_TYPE.DEFECT_TO_AVAILABLE)
            {
                Q("#mnu_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", warehouseId, (int)WAREHOUSE_POSITION_TYPE.TEMP_POSITION);
                Q("#mnu_temp_position").SetStyleAttr("size", "auto");
            }
            S("#txt_barcode").SetValue(string.Empty);
            scanNo = null;
            OnUpdateTotal();
        }

        /// <summary>
        /// Applies the same drop-or-tag rule to the transfer type. Only DEFECT_TO_AVAILABLE shows
        /// #alloc_to_position and binds the warehouse's temporary positions; every other type hides
        /// that area.
        /// </summary>
        [SelectChanged("#stockspec_transfer_type")]
        void SpecDefectTra(Element e)
        {
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改转换类型之后, 需要重新选择出库的货品, 是否继续?"))
            {
                Q("#stockspec_transfer_type").SetValue(stockDefectType);
                return;
            }
            if (stockDefecTransfertId == 0)
            {
                Q("#goods_list").ListViewClear();
            }
            else
            {
                S("#goods_list >tr:not(.header)").SetAttr("deleted");
            }
            stockDefectType = (int)Q("#stockspec_transfer_type").GetValue();

            if (stockDefectType == (int)STOCK_DEFECT_TRANSFER_TYPE.DEFECT_TO_AVAILABLE)
            {
                Q("#alloc_to_position").SetStyleAttr("display", "block");
                Q("#mnu_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", warehouseId, (int)WAREHOUSE_POSITION_TYPE.TEMP_POSITION);
                Q("#mnu_temp_position").SetStyleAttr("size", "auto");
            }
            else
            {
                Q("#alloc_to_position").SetStyleAttr("display", "none");
            }
            S("#txt_barcode").SetValue(string.Empty);
            scanNo = null;
            OnUpdateTotal();
        }

        /// <summary>
        /// Picks the in position for the clicked row. The type filter passed to the position picker
        /// depends on whether the transfer is AVAILABLE_TO_DEFECT. The picked position_no is shown,
        /// and position_id is stored as the row's position_in_id, which is the value saved.
        /// </summary>
        [Click("#btn_sel_in_pos")]
        void OnClickPositionInSelect(Element e)
        {
            stockDefectType = (int)Q("#stockspec_transfer_type").GetValue();
            string type = string.Empty;
            if (stockDefectType == (int)STOCK_DEFECT_TRANSFER_TYPE.AVAILABLE_TO_DEFECT)
            {
                type = "1,4";
            }
            else
            {
                type = "1,2,3";
            }
            Element tr = e.SelectParent("tr");
            if (tr == null)
            {
                return;
            }
            int spec_id = tr.GetData("spec_id", 0);
            Dictionary<string, object> parameters = new Dictionary<string, object>() 
            { 
                { "warehouseId", warehouseId }, 
                { "spec_id", spec_id },
                { "type", type }
            };
            int result = DoModal<PositionSelectWindow, Dictionary<string, object>>(null, parameters);
            if (result == 1)
            {
                tr.Q("[field=position_in_no]").SetValue(parameters["position_no"]);
                tr.SetData("position_in_id", parameters["position_id"]);
                tr.SetAttr("changed", "1");
            }
        }

        /// <summary>
        /// Picks an expiry date for the clicked row. The picker returns both expire_date and
        /// position_id, which replace the row's matching keys before its stock figures are
        /// refreshed for the new combination.
        /// </summary>
        [Click("#btn_sel_expire_date")]
        void OnExpireDateChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            string position_no = string.Empty;
            if (tr == null)
            {
                return;
            }
            // A row with no out position sends an empty position_no to the picker.
            if (tr.GetData("position_out_id", (int)0) > 0)
            {
                Row row = DB.Row("cfg_warehouse_position_get", tr.GetData("position_out_id", 0));
                position_no = row["position_no"].ToString();
            }

            Dictionary<string, object> parameters = new Dictionary<string, object>() 
            { 
                { "spec_id", tr.GetData("spec_id", 0) }, 
                { "owner_id", ownerId }, 
                { "spec_no", tr.Field("spec_no").StringValue }, 
                { "position_no", position_no },
                { "defect", stockDefectType },
                { "warehouse_id", warehouseId }
            };
            int result = DoModal<ExpireDateSelectWindow, Dictionary<string, object>>(null, parameters);
            if (result == 1)
            {
                tr.SetData("expire_date", parameters["expire_date"])
                    .SetData("position_out_id", parameters["position_id"])
                    .SetAttr("changed", "1");
                tr.Q("[field='expire_date']").SetValue(parameters["expire_date"].ToString());
                Dictionary<string, object> updatePars = new Dictionary<string, object>();
                updatePars["spec_id"] = tr.GetData("spec_id", 0);
                updatePars["position_id"] = parameters["position_id"];
                updatePars["expire_date"] = tr.Field("expire_date").StringValue;
                updatePars["defect"] = stockDefectType;
                updatePars["batch_id"] = tr.Field("batch_id").GetValue().ToInteger();
                List<object> detailParams = new List<object>();
                detailParams.Add(new object[] { 0, Window.ToQueryParam(updatePars), 0 });
                OnRefreshGoodsStock(detailParams);
            }
        }

        /// <summary>
        /// Returns the form to a blank new transfer: the owner and warehouse selects are set to
        /// "0", origin owner options are removed, the remark is cleared, the list is emptied, ids
        /// are zeroed and the scanned position is forgotten.
        /// </summary>
        [Click("#btn_reset")]
        void OnClickReset()
        {
            Q("#owner_list").SetState(0, ElementState.STATE_DISABLED);
            Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED);
            Q("#owner_list").SetValue("0");
            S("#origin_owner_id option").Clear();
            Q("#origin_owner_id").SetState(0, ElementState.STATE_DISABLED);
            Q("#origin_owner_id").SetValue("0");
            Q("#warehouse_list").SetValue("0");
            Q("#stockspec_transfer_type").SetState(0, ElementState.STATE_DISABLED);
            Q("#stock_defect_transfer_info").SetState(0, ElementState.STATE_DISABLED);
            Q("#stock_defect_transfer_info").Field("remark").SetValue(string.Empty);
            Q("#goods_list").ListViewClear();
            Q("#edt_barcode").SetState(0, ElementState.STATE_DISABLED);
            stockDefecTransfertId = 0;
            ownerId = 0;
            warehouseId = 0;
            S("#txt_barcode").SetValue(string.Empty);
            scanNo = null;
            Q("#goods_count").SetValue("0.00");
        }

        /// <summary>
        /// Records which field was edited last, for OnClickApplyALL.
        /// </summary>
        [LostFocus("#goods_list > tr [field]")]
        void OnLostFocus(Element el)
        {
            lastChangeUid = el.UID;
        }

        /// <summary>
        /// Colors a row red when its num exceeds available_num, and white otherwise. For example,
        /// num 10 with 8 available turns red, while 8 with 8 stays white. A null row is ignored,
        /// and a row with an invalid num or box_num keeps its current color.
        /// </summary>
        void CheckStockAvalable(Element tr)
        {
            if (tr == null)
            {
                return;
            }
            if (tr.Exists("td [field='num'][invalid]") || tr.Exists("td[field='box_num'][invalid]"))
            {
                return;
            }
            decimal num = tr.Field("num").DecimalValue;
            decimal availableNum = tr.Field("available_num").DecimalValue;
            if (num > availableNum)
            {
                tr.SetStyleAttr("background", "red");
            }
            else
            {
                tr.SetStyleAttr("background", "white");
            }
        }

        /// <summary>
        /// Copies the last edited field's value to every row not tagged deleted. The element is
        /// found again by its UID; if it is gone or has no field attribute, nothing happens, and
        /// fields outside the listed cases are ignored.
        /// </summary>
        [Click("#btn_apply_all")]
        void OnClickApplyALL()
        {
            Element e = Element.ElementByUID(Hwnd(), lastChangeUid);
            if (e == null)
            {
                return;
            }
            string field = e.Attr("field");
            if (field == null)
            {
                return;
            }
            switch (field)
            {
                case "remark":
                case "position_in_no":
                    {
                        Element curtr = e.SelectParent("tr");
                        S(string.Format("#goods_list>tr:not([deleted]):not(.header) [field={0}]", field)).SetValue(e.GetValue());
                        // position_in_no is only the label; the id that is saved is
                        // position_in_id, so it is copied from the source row as well.
                        if (field == "position_in_no")
                        {
                            S("#goods_list>tr:not([deleted]):not(.header)").SetData("position_in_id", curtr.GetData("position_in_id", 0));
                        }
                        S("#goods_list>tr:not([deleted]):not(.header)").SetAttr("changed", "1");
                    }
                    break;
                case "num":
                case "box_num":
                    {
                        // Every row gets the same number in the edited field. The other field is
                        // derived per row, so rows with different box sizes can end up with
                        // different piece or box counts.
                        decimal tmpNum = e.GetValue().ToDecimal();
                        ForEach((Element element) =>
                        {
                            element.Q("[field=" + field + "]").SetValue(tmpNum.ToString());
                            if (field.Equals("num"))
                            {
                                CheckStockAvalable(element);

                                string boxNum = UtilsFunction.NumRatioBox(element, tmpNum, showSpecificNum);
                                if (!string.IsNullOrEmpty(boxNum))
                                {
                                    element.Field("box_num").SetValue(boxNum);
                                }
                            }
                            else
                            {
                                string num = UtilsFunction.BoxRatioNum(element, tmpNum);
                                if (string.IsNullOrEmpty(num))
                                {
                                    // A row whose box count cannot be turned into a piece count is
                                    // skipped; this return leaves only that row's callback.
                                    return;
                                }
                                element.Field("num").SetValue(num);
                            }
                        }, "#goods_list>tr:not([deleted]):not(.header)");
                        // Every live row is tagged changed, including any row skipped above.
                        ForEach(element => element.SetAttr("changed", "1"), "#goods_list>tr:not([deleted]):not(.header)");
                        OnUpdateTotal();
                    }
                    break;
                case "batch_id":
                case "expire_date":
                case "position_no":
                    {
                        // The value goes into both the visible field and the data attribute that
                        // row matching reads, and stock is then refetched for every live row.
                        ForEach(element => element.SetValue(e.GetValue()), string.Format("#goods_list>tr:not([deleted]):not(.header) [field={0}]", field));
                        ForEach(element => element.SetData(field, e.GetValue()), "#goods_list>tr:not([deleted]):not(.header)");
                        List<object> detailParams = new List<object>();
                        ForEach((Element element) =>
                        {
                            Dictionary<string, object> updatePars = new Dictionary<string, object>();
                            updatePars["spec_id"] = element.GetData("spec_id", 0);
                            updatePars["position_id"] = element.GetData("position_out_id", 0);
                            updatePars["defect"] = stockDefectType;
                            updatePars["expire_date"] = "0000-00-00";
                            updatePars["batch_id"] = element.Field("batch_id").GetValue().ToInteger();
                            element.SetAttr("changed", 1);
                            detailParams.Add(new object[] { 0, Window.ToQueryParam(updatePars), 0 });
                        }, "#goods_list>tr:not([deleted]):not(.header)");
                        OnRefreshGoodsStock(detailParams);
                    }
                    break;
            }
        }

        /// <summary>
        /// Sends the detail triples through sys_import_tmp, then fetches stock for the warehouse.
        /// Stock, defect and available numbers are written into the list row that matches on all
        /// four keys: spec, out position, batch and expiry. A returned row with no matching list
        /// row is skipped, so a list row whose data values differ keeps its old figures.
        /// </summary>
        private void OnRefreshGoodsStock(List<object> detailParams)
        {
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            RowSet rowset = DB.Rows("stock_spec_detail_get_stock", warehouseId);
            foreach (Row row in rowset)
            {
                int spec_id = row["spec_id"].ToInteger();
                int position_id = row["position_id"].ToInteger();
                string expire_date = row["expire_date"].ToString();
                int batch_id = row["batch_id"].ToInteger();

                Element tr = Q(string.Format("#goods_list > tr[data-spec_id={0}][data-position_out_id={1}][data-batch_id={2}][data-expire_date='{3}']", spec_id, position_id, batch_id, expire_date));
                if (tr == null)
                {
                    continue;
                }
                tr.Field("stock_num").SetValue(row["stock_num"].ToString());
                tr.Field("defect_num").SetValue(row["defect_num"].ToString());
                tr.Field("available_num").SetValue(row["stock_available_num"].ToString());
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Both buttons pass isEndDialog true, but SaveOrder ends the dialog only when the
            // window was opened with arguments.
            SaveOrder(false, true);
        }

        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            SaveOrder(true, true);
        }

        /// <summary>
        /// Validates the rows and saves them. Each row not tagged deleted must have a valid,
        /// nonzero num no greater than available_num; the first failing row stops the check with
        /// its message, and the over-stock case also colors the text red and plays the fail sound.
        /// At least one live row is needed. After a submit the form is reset for a new transfer;
        /// after a plain save the transfer is reloaded from the id that OrderSave set.
        /// </summary>
        private void SaveOrder(bool isSubmit, bool isEndDialog = false)
        {
            if (!Validate())
            {
                return;
            }
            if (warehouseId == 0)
            {
                Alert("仓库不能为空");
                return;
            }
            if (ownerId <= 0)
            {
                Alert("货主不能为空");
                return;
            }
            Element tb = Q("#goods_list");
            // Counts the rows that pass; a throw inside the callback is what ends the loop at the
            // first failing row.
            uint count = 0;
            try
            {
                tb.ForEach((Element element) =>
                {
                    if (element.Q("td[field='num'][invalid]") != null)
                    {
                        throw new Exception("正残转换数量录入不是有效数字");
                    }
                    decimal num = element.Q("td[field='num']").GetValue().ToDecimal();
                    decimal availableStock = element.Q("td[field='available_num']").GetValue().ToDecimal();
                    if (num.Equals(0))
                    {
                        throw new Exception("转换出库数量不能为0");
                    }
                    if (num > availableStock)
                    {
                        element.SetStyleAttr("color", "red");
                        PlayAudio("f");
                        throw new Exception("转换数量不能大于可出库存量");
                    }
                    count++;
                }, "tr:not([deleted]):not(.header)");
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
                return;
            }

            // Reached when every row is tagged deleted, or when the list holds no goods rows.
            if (count == 0)
            {
                Alert("请选择单品");
                return;
            }

            if (OrderSave(isSubmit))
            {
                Alert((isSubmit ? "递交" : "保存") + "成功");
                if (isSubmit)
                {
                    OnClickReset();
                    stockDefecTransfertId = 0;
                }
                else
                {
                    LoadStockDefectTransfer(stockDefecTransfertId);
                    Q("#btn_reset").SetStyleAttr("display", "block");
                }
                if (args != null && isEndDialog)
                {
                    EndDialog(1);
                }
            }

            else
            {
                return;
            }
        }

        /// <summary>
        /// Builds the detail list in a fixed order. Deletes (code 2, rec id only) come first for
        /// rows tagged deleted, then updates (code 1) for changed saved rows, then inserts (code 0,
        /// led by spec_id instead of a rec id) for changed unsaved rows. The list goes through
        /// sys_import_tmp; the header is then inserted when stockDefecTransfertId is 0, keeping the
        /// returned transfer_id, or updated otherwise. On a DbException the error is shown and
        /// false is returned.
        /// </summary>
        private bool OrderSave(bool isSubmit)
        {
            Element stock_defect_transfer_info = Q("#stock_defect_transfer_info");
            // Header fields marked not_update or not_insert are left out of the header parameters.
            string queryParam = Window.ToQueryParam(stock_defect_transfer_info.Inputs("[field]:not([not_update]):not([not_insert])"));
            Element tb = Q("#goods_list");
            List<object> detailParams = new List<object>();

            //删除操作
            tb.ForEach(element =>
            {
                Dictionary<string, object> updatePars = new Dictionary<string, object>();
                detailParams.Add(new object[] { element.RecId(), Window.ToQueryParam(updatePars), 2 });
            }, "tr[deleted]");

            //修改操作
            tb.ForEach((Element element) =>
            {
                Dictionary<string, object> updatePars = element.Inputs("[field]:not([not_used])");
                // spec_id and both position ids are taken from the row's data values and added to
                // its field inputs.
                updatePars["spec_id"] = element.AttrInt("data-spec_id");
                updatePars["position_out_id"] = element.GetData("position_out_id", 0);
                updatePars["position_in_id"] = element.GetData("position_in_id", 0);
                if (element.RecId() != 0)
                {
                    detailParams.Add(new object[] { element.RecId(), Window.ToQueryParam(updatePars), 1 });
                }
            }, "tr[changed]:not([deleted]):not(.header)");

            //新增操作
            tb.ForEach((Element element) =>
            {
                Dictionary<string, object> updatePars = element.Inputs("[field]:not([not_used])");
                updatePars["spec_id"] = element.AttrInt("data-spec_id");
                updatePars["position_out_id"] = element.GetData("position_out_id", 0);
                updatePars["position_in_id"] = element.GetData("position_in_id", 0);
                if (element.RecId() == 0)
                {
                    detailParams.Add(new object[] { element.GetData("spec_id", (int)0), Window.ToQueryParam(updatePars), 0 });
                }
            }, "tr[changed]:not([deleted]):not(.header)");
            try
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                if (stockDefecTransfertId == 0)
                {
                    Row data = DB.Row("stock_defect_transfer_insert", queryParam, isSubmit);
                    stockDefecTransfertId = data["transfer_id"].ToInteger();
                }
                else
                {
                    //update
                    DB.Row("stock_defect_transfer_update", stockDefecTransfertId, queryParam, isSubmit);
                }
                OnUpdateTotal();
            }
            catch (DbException ex)
            {
                // A violation of the UK_stock_defect_transfer_detail key is reported as a spec
                // with repeated position info.
                ShowException(ex, new Dictionary<string, string>()
                        { 
                            { "UK_stock_defect_transfer_detail", "单品有重复的货位信息" } 
                        });
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads a saved transfer into the form: header fields, owner, warehouse, status, type,
        /// origin owner, goods total and detail rows. Owner, warehouse, type and origin owner are
        /// then locked. OPEN_ORDER stays editable; any other status gives a read-only view with the
        /// toolbar hidden and the num, box_num and remark cells disabled. Stock columns are hidden
        /// through no_show_stock unless the status is OPEN_ORDER or ALLOCATED.
        /// </summary>
        private void LoadStockDefectTransfer(long id)
        {
            stockDefecTransfertId = id;
            Element stock_defect_transfer_info = Q("#stock_defect_transfer_info");
            Row sdRow = DB.Row("stock_defect_transfer_get", stockDefecTransfertId);
            stock_defect_transfer_info.Bind(sdRow);
            ownerId = sdRow["owner_id"].ToInteger();
            warehouseId = sdRow["warehouse_id"].ToInteger();
            TransferStatus = sdRow["status"].ToInteger();
            stockDefectType = sdRow["transfer_type"].ToInteger();
            Q("#origin_owner_id").DbBindSelect("sys_origin_owner_by_virtual_owner", ownerId);
            Q("#origin_owner_id").SetValue(sdRow["origin_owner_id"].ToInteger());
            Q("#stockspec_transfer_type").SetValue(stockDefectType);
            object count = sdRow["goods_count"];
            Q("#goods_count").SetValue(count);
            Q("#btn_reset").SetStyleAttr("display", "none");
            if (TransferStatus != (int)WMS_STOCK_DEFECTT_TRANSFER_STATUS.OPEN_ORDER
                && TransferStatus != (int)WMS_STOCK_DEFECTT_TRANSFER_STATUS.ALLOCATED)
            {
                Q("body").SetAttr("no_show_stock", true);
            }
            warehouseId = Q("#warehouse_list").GetValue().ToInteger();
            S("#stockspec_transfer_type,#warehouse_list,#owner_list,#origin_owner_id").SetState(ElementState.STATE_DISABLED);
            Q("#goods_list").DbBind("stock_defect_transfer_detail_new_get_by_transfer_id", stockDefecTransfertId);
            if (TransferStatus != (int)WMS_STOCK_DEFECTT_TRANSFER_STATUS.OPEN_ORDER)
            {
                SetTitle("查看正残转换单");
                Q("#btn_sel_in_pos").SetState(ElementState.STATE_DISABLED);
                Q("body").SetState(ElementState.STATE_READONLY);
                Q("#stock_defect_transfer_info").SetState(ElementState.STATE_DISABLED);
                Q("body .flat_bar").SetStyleAttr("display", "none");
                Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);
                S("#goods_list td[field='remark'],#goods_list td[field='num'],#goods_list td[field='box_num']").SetState(ElementState.STATE_DISABLED);
                // A defect-to-available transfer shows its allocation area in both modes, but only
                // edit mode binds the temporary position menu.
                if (stockDefectType == (int)STOCK_DEFECT_TRANSFER_TYPE.DEFECT_TO_AVAILABLE)
                {
                    Q("#alloc_to_position").SetStyleAttr("display", "block");
                }
            }
            else
            {
                SetTitle("编辑正残转换单");
                if (stockDefectType == (int)STOCK_DEFECT_TRANSFER_TYPE.DEFECT_TO_AVAILABLE)
                {
                    Q("#alloc_to_position").SetStyleAttr("display", "block");
                    Q("#mnu_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", warehouseId, (int)WAREHOUSE_POSITION_TYPE.TEMP_POSITION);
                    Q("#mnu_temp_position").SetStyleAttr("size", "auto");
                }
            }
        }

        /// <summary>
        /// An invalid entry other than "0" resets both num and box_num to 0 and shows an alert.
        /// Otherwise the row is recolored, tagged changed and given a recomputed box count; an
        /// empty box result leaves box_num as it was. The total is refreshed at the end.
        /// </summary>
        [EditValueChanged("[field=num]")]
        void OnNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            if (tr.Q("td[field='num'][invalid]") != null && !tr.Field("num").StringValue.Equals("0"))
            {
                tr.Field("num").SetValue(0);
                tr.Field("box_num").SetValue(0);
                Alert("数量不合法，请重新输入！");
                return;
            }
            CheckStockAvalable(tr);
            tr.SetAttr("changed", "1");
            string box = UtilsFunction.NumRatioBox(tr, tr.Field("num").DecimalValue, showSpecificNum);
            if (!string.IsNullOrEmpty(box))
            {
                tr.Field("box_num").SetValue(box);
            }

            OnUpdateTotal();
        }

        /// <summary>
        /// Turns the entered box count into num. When the conversion returns an empty string,
        /// nothing else happens: the row is not tagged changed and the total stays as it was.
        /// </summary>
        [EditValueChanged("[field=box_num]")]
        void OnBoxNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");

            if (tr.Q("td[field='box_num'][invalid]") != null && !tr.Field("box_num").StringValue.Equals("0"))
            {
                tr.Field("num").SetValue(0);
                tr.Field("box_num").SetValue(0);
                Alert("箱数不合法，请重新输入！");
                return;
            }

            string num = UtilsFunction.BoxRatioNum(tr, e.DecimalValue);
            if (string.IsNullOrEmpty(num))
            {
                return;
            }
            tr.Field("num").SetValue(num);
            tr.SetAttr("changed", "1");
            CheckStockAvalable(tr);

            OnUpdateTotal();
        }

        /// <summary>
        /// Plays a named sound only when barcode voice is enabled and the sounds loaded; a play
        /// error is reported in an alert and not rethrown.
        /// </summary>
        void PlayAudio(string name)
        {
            if (stockinoutScanBarcodeVoice > 0 && audio != null)
            {
                try
                {
                    audio.Play(name, true);

                }
                catch (Exception)
                {
                    Alert("打开WAV文件失败，请检查声卡驱动");
                }
            }
        }

        /// <summary>
        /// 扫描条码
        /// </summary>
        [Click("#btn_barcode")]
        void OnClickBarcode()
        {
            // Handles a two-step scan. A barcode that is a position number in the warehouse sets
            // the current position; any other barcode is treated as goods and needs a position
            // scanned first. Warehouse, owner and type must all be set before anything is scanned.
            if (warehouseId <= 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            if (ownerId <= 0)
            {
                Alert("请选择货主");
                return;
            }
            if (stockDefectType < 0)
            {
                Alert("请选择正残转换类型");
                return;
            }
            // The edit box is cleared at once, so the next scan starts empty whatever this one's
            // outcome.
            string barcode = Q("#edt_barcode").StringValue.Trim();
            Q("#edt_barcode").SetValue(string.Empty);
            if (barcode == null)
            {
                return;
            }
            //是否扫描了货位条码
            Row row = DB.Row("cfg_warehouse_position_getby_position_no", warehouseId, barcode);
            // The position lookup comes first, so a code that is both a position number and a
            // goods barcode is taken as the position.
            if (row != null)
            {
                scanNo = barcode;
                scanId = row["rec_id"].ToInteger();
                Q("#txt_barcode").SetValue("当前货位：" + scanNo);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }
            if (scanNo == null)
            {
                PlayAudio("f");
                Alert("请先扫描货位");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }
            if (barcode.ToString().Length == 0)
            {
                PlayAudio("f");
                return;
            }

            List<object> lstSpecID = new List<object>();
            List<object> lstNum = new List<object>();
            RowSet rows = null;
            //扫描商品条码，获取商品信息
            try
            {
                // One barcode can map to several specs, each with its own quantity, for example
                // through a suite; these are collected into parallel spec and quantity lists.
                rows = UtilsFunction.GetGoodsByBarcode<Dictionary<string, long>>(this, barcode, ownerId, (int)(BARCODE_BY_BOX.GLODS_BARCODE_BY_SPEC | BARCODE_BY_BOX.GLODS_BARCODE_BY_SUITE));

                if (rows == null)
                {
                    Alert("没找到该条码对应的货品");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    PlayAudio("f");
                    return;
                }
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }
            if (rows != null)
            {
                foreach (Row row1 in rows)
                {
                    lstSpecID.Add(row1["spec_id"]);
                    lstNum.Add(row1["num"]);
                }
            }
            int origin_owner_id = 0;
            if (Q("#origin_owner_id").GetValue() != null)
            {
                origin_owner_id = Q("#origin_owner_id").IntegerValue;
            }
            // Each spec must have stock on the scanned position. The first spec without stock
            // stops the scan with an error, and rows already added for earlier specs stay in the
            // list.
            for (int i = 0; i < lstSpecID.Count; ++i)
            {
                //获取该货位上对应商品的信息
                Dictionary<string, object> parameters = new Dictionary<string, object>() 
                {
                    { "spec_id", lstSpecID[i] },
                    { "owner_id", ownerId },
                    { "warehouse_id", warehouseId },
                    { "mode", (int)SPEC_SELECT_MODE.BY_POSITION}, 
                    { "position_id", scanId },
                    { "batch_id", 0 },
                    { "expire_date", string.Empty },
                    { "origin_owner_id", origin_owner_id }
                };
                Row rowInfo = DB.Row("stock_spec_select_mode_single", Window.ToQueryParam(parameters));
                if (rowInfo == null)
                {
                    PlayAudio("f");
                    Alert("货位：" + scanNo + "上没有此货品");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    return;
                }

                //如果一次读进多个单品
                List<object> detailParams = new List<object>();
                // Each list holds a single rec id and a single quantity, so the loop below adds
                // one [rec id, quantity, type] triple per spec.
                Dictionary<string, object> detial = new Dictionary<string, object>()
                {
                    { "recIds", new List<long>(){rowInfo["rec_id"].ToLong()}},
                    { "nums", new List<object>(){lstNum[i]} }
                };

                for (int j = 0; j < ((List<long>)(detial["recIds"])).Count; ++j)
                {
                    int v = (int)((List<long>)detial["recIds"])[j];
                    decimal n = ((List<object>)detial["nums"])[j].ToDecimal(0);
                    detailParams.Add(new object[] { v, n, stockDefectType });
                }

                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                RowSet specs = DB.Rows("stock_spec_defect_transfer_select", warehouseId, origin_owner_id);
                Element tb = Q("#goods_list");
                Element master_tr = Q("#goods_list_temp >tr");
                int spec_id = 0;
                int position_out_id = 0;
                int batch_id = 0;
                string expire_date = string.Empty;
                decimal num = 0;
                Element lastTr = null;
                foreach (Row row1 in specs)
                {
                    spec_id = row1["spec_id"].ToInteger();
                    batch_id = row1["batch_id"].ToInteger();
                    expire_date = row1["expire_date"].ToString();
                    position_out_id = row1["position_out_id"].ToInteger();
                    num = row1["num"].ToDecimal();
                    // Rows are matched on spec, out position, batch and expiry. A matching row is
                    // undeleted and gets the scanned quantity added, so 3 in the row plus a scan
                    // of 2 writes 5 and its box count. With no match, a new row is cloned from the
                    // template with rec_id 0 and in position 0.
                    Element exist_tr = Q(string.Format("#goods_list > tr[data-spec_id={0}][data-position_out_id={1}][data-batch_id={2}][data-expire_date='{3}']", spec_id, position_out_id, batch_id, expire_date));
                    if (exist_tr == null)
                    {
                        row1["position_out_id"] = position_out_id;
                        row1["position_in_id"] = 0;
                        Element tr_new = master_tr.Clone();
                        tr_new.AppendTo(tb)
                            .Bind(row1, string.Empty, "stock_defect_transfer_select")
                            .SetAttr("rec_id", 0)
                            .SetAttr("changed", "1")
                            .SetAttr("new", "1")
                            .Field("num").SetValue(num);
                        string boxes = UtilsFunction.NumRatioBox(tr_new, num, showSpecificNum);
                        tr_new.Field("box_num").SetValue(boxes);
                        lastTr = tr_new;
                    }
                    else
                    {

                        exist_tr.RemoveAttr("deleted");
                        decimal inputNum = exist_tr.Field("num").GetValue().ToDecimal();
                        exist_tr.Field("num").SetValue((inputNum + num).ToString(4));
                        string boxes = UtilsFunction.NumRatioBox(exist_tr, inputNum + num, showSpecificNum);
                        exist_tr.Field("box_num").SetValue(boxes);
                        exist_tr.SetAttr("changed", 1);
                        lastTr = exist_tr;
                    }
                    CheckStockAvalable(lastTr);
                }
                if (lastTr != null)
                {
                    tb.Xcall("unselect_all");
                }
                OnUpdateTotal();
            }

            // The success sound plays once, after every spec of the barcode has been handled.
            if (stockinoutScanBarcodeVoice > 0 && audio != null)
            {
                audio.Play("s", true);
            }
            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
        }

        /// <summary>
        /// 选择单品
        /// </summary>
        private void AddSpecToList(ref Dictionary<string, object> pars)
        {
            // Turns the picker result into rows. recIds[i] and numArr[i] go out as [rec id,
            // quantity] pairs, and the returned stock rows are merged by the same four keys used
            // when scanning. A new row takes the returned num; an existing row, deleted or not,
            // gets the returned num added and is tagged changed.
            int origin_owner_id = 0;

            if (Q("#origin_owner_id").GetValue() != null)
            {
                origin_owner_id = Q("#origin_owner_id").IntegerValue;
            }
            List<object> detailParams = new List<object>();
            // The selector returns parallel lists: recIds[i] goes with numArr[i].
            for (int i = 0; i < ((List<long>)pars["recIds"]).Count; ++i)
            {
                int v = (int)((List<long>)pars["recIds"])[i];
                decimal n = ((List<object>)pars["numArr"])[i].ToDecimal(0);
                detailParams.Add(new object[] { v, n });
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            RowSet rows = DB.Rows("stock_spec_select_mode_multi", 3, origin_owner_id);

            Element tb = Q("#goods_list");

            Element master_tr = Q("#goods_list_temp >tr");
            int spec_id = 0;
            int position_out_id = 0;
            int batch_id = 0;
            string expire_date = string.Empty;
            decimal num = 0;
            Element lastTr = null;
            foreach (Row row in rows)
            {
                spec_id = row["spec_id"].ToInteger();
                batch_id = row["batch_id"].ToInteger();
                expire_date = row["expire_date"].ToString();
                // The returned row names the out position position_id; it is copied to
                // position_out_id before binding so that data-position_out_id matching uses it.
                position_out_id = row["position_id"].ToInteger();
                num = row["num"].ToDecimal();
                Element exist_tr = Q(string.Format("#goods_list > tr[data-spec_id={0}][data-position_out_id={1}][data-batch_id={2}][data-expire_date='{3}']", spec_id, position_out_id, batch_id, expire_date));
                if (exist_tr == null)
                {
                    row["position_out_id"] = position_out_id;
                    row["position_in_id"] = 0;
                    Element tr_new = master_tr.Clone();
                    tr_new.AppendTo(tb)
                        .Bind(row, string.Empty, "stock_defect_transfer_select")
                        .SetAttr("rec_id", 0)
                        .SetAttr("changed", "1")
                        .SetAttr("new", "1")
                        .Field("num").SetValue(num);
                    lastTr = tr_new;
                }
                else
                {

                    exist_tr.RemoveAttr("deleted");
                    decimal inputNum = exist_tr.Field("num").GetValue().ToDecimal();
                    exist_tr.Field("num").SetValue((inputNum + num).ToString(4));
                    string boxes = UtilsFunction.NumRatioBox(exist_tr, inputNum + num, showSpecificNum);
                    exist_tr.Field("box_num").SetValue(boxes);
                    exist_tr.SetAttr("changed", 1);
                    lastTr = exist_tr;
                }
                if (lastTr != null)
                {
                    tb.Xcall("unselect_all");
                }
                CheckStockAvalable(lastTr);
            }
            OnUpdateTotal();
        }

        /// <summary>
        /// Sets the chosen temporary position as the in position of every non-header row, deleted
        /// ones included. The label is taken from the item's first child and the id from its value
        /// attribute; an item with an empty label does nothing.
        /// </summary>
        [Command("#mnu_temp_position > li")]
        void OnCommandTempPosition(Element e)
        {
            string positionNo = e.Children[0].StringValue;
            if (!string.IsNullOrEmpty(positionNo))
            {
                Element tb = Q("#goods_list");
                tb.ForEach(element =>
                {
                    element.Field("position_in_no").SetValue(positionNo);
                    element.SetData("position_in_id", e.AttrInt("value"));
                    element.SetAttr("changed", "1");
                }, "tr:not(.header)");
            }
        }

        [Command("#mnu_pick_position > li,#alloc_position > li")]
        void OnCommandPickPosition(Element e)
        {
            // Items from both the pick position menu and the alloc position menu end up in
            // allocPosition.
            allocPosition(e);
        }

        /// <summary>
        /// Asks the server to allocate in positions for the listed goods. ONE_PICK and MULTI_PICK
        /// items do nothing. Every live row is sent as [rec id, inputs, 0]. Before the call, saved
        /// rows are tagged deleted with their num kept in alloc_num, while unsaved rows are tagged
        /// bDeleted.
        /// </summary>
        private void allocPosition(Element el)
        {
            int type = el.AttrInt("value");
            if (type == (int)WAREHOUSE_POSITION_TYPE.ONE_PICK)
            {
                return;
            }
            if (type == (int)WAREHOUSE_POSITION_TYPE.MULTI_PICK)
            {
                return;
            }

            Element tb = Q("#goods_list");
            // The header row is also a child of the list, so fewer than two children means there
            // are no goods rows.
            if (tb.ChildrenCount < 2)
            {
                Alert("货品列表为空,请选择货品再进行货位分配");
                return;
            }
            List<object> detailParams = new List<object>();
            bool errorFlag = false;
            tb.ForEach((Element element) =>
            {
                // This first pass rejects zero quantities before any row is tagged, so a refusal
                // leaves the list untouched.
                if (element.Field("num").GetValue().ToDecimal() == 0)
                {
                    errorFlag = true;
                }
            }, "tr:not([deleted]):not(.header)");
            if (errorFlag)
            {
                Alert("货品列表中有数量为0的货品，请填写数量再分配货位");
                return;
            }
            tb.ForEach((Element element) =>
            {
                Dictionary<string, object> updatePars = element.Inputs("[field]:not([not_used])");
                long rec_id = element.RecId();
                updatePars["spec_id"] = element.GetData("spec_id", 0);
                updatePars["position_out_id"] = element.GetData("position_out_id", 0);
                detailParams.Add(new object[] { rec_id, Window.ToQueryParam(updatePars), 0 });

                decimal num = element.Field("num").GetValue().ToDecimal();
                if (num != 0)
                {
                    if (rec_id > 0)
                    {
                        element.SetAttr("alloc_num", element.Field("num").StringValue);
                        element.SetAttr("deleted").SetState(0, ElementState.STATE_CHECKED).Field("num").SetValue(0);
                    }
                    else
                    {
                        element.SetAttr("bDeleted", 1);
                    }
                }
                else
                {
                    errorFlag = true;
                }
            }, "tr:not([deleted]):not(.header)");
            if (errorFlag)
            {
                Alert("货品列表中有数量为0的货品，请填写数量再分配货位");
                return;
            }

            string queryParam = Window.ToQueryParam(Q("#stock_defect_transfer_info").Inputs("[field]:not([not_update]):not([not_insert])"));
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            RowSet ret = null;
            // On success, unsaved rows are destroyed and alloc_num is removed, leaving saved rows
            // tagged deleted so the next save deletes them. On a DbException, each saved row gets
            // its num back from alloc_num and is undeleted, and the bDeleted tags are dropped,
            // which restores the list.
            try
            {
                ret = DB.Rows("stock_defect_transfer_alloc_position", queryParam, type);
                Q("#goods_list").TrDestroy("tr[bDeleted]");
                S("#goods_list tr[alloc_num]").RemoveAttr("alloc_num");
            }
            catch (Model.DbException ex)
            {
                ForEach(element =>
                {
                    element.RemoveAttr("deleted");
                    element.Field("num").SetValue(element.Attr("alloc_num"));
                    element.RemoveAttr("alloc_num");
                }, "#goods_list tr[alloc_num]");
                S("#goods_list tr[bDeleted]").RemoveAttr("bDeleted");
                ShowException(ex);
                return;
            }

            int spec_id = 0;
            int position_out_id = 0;
            int position_in_id = 0;
            int error_code = 0;
            int batch_id = 0;
            string expire_date = string.Empty;
            Element master_tr = Q("#goods_list_temp > tr");
            Element lastTr = null;
            List<Row> errorLst = new List<Row>();
            // Each returned row is one allocation. Rows whose error code is not NO_ERR are
            // collected for the error list but still placed in the goods list.
            foreach (Row row in ret)
            {
                spec_id = row["spec_id"].ToInteger();
                position_out_id = row["position_out_id"].ToInteger();
                position_in_id = row["position_in_id"].ToInteger();
                error_code = row["error_code"].ToInteger();
                if (error_code != (int)SpecDeffctError.NO_ERR)
                {
                    errorLst.Add(row);
                }

                // The match adds position_in_id to the keys, so the same goods split across two in
                // positions become separate rows. A new row is cloned from the template with
                // rec_id 0 and the changed tag, so the next save inserts it.
                Element exists_tr = Q(string.Format("#goods_list >tr[data-spec_id={0}][data-position_out_id='{1}'][data-position_in_id='{2}'][data-batch_id={3}][data-expire_date='{4}']", spec_id, position_out_id, position_in_id, batch_id, expire_date));
                if (exists_tr == null)
                {
                    Element tr_new = master_tr.Clone();
                    tr_new.AppendTo(tb)
                        .Bind(row, string.Empty, "stock_defect_transfer_select")
                        .SetAttr("rec_id", 0)
                        .SetAttr("changed", "1");
                    tr_new.SetData("position_in_id", position_in_id);
                }
                else
                {
                    exists_tr.RemoveAttr("deleted");
                    exists_tr.Field("num").SetValue(row["num"].ToString());
                    string boxNum = UtilsFunction.NumRatioBox(exists_tr, row["num"].ToDecimal(), showSpecificNum);
                    exists_tr.Field("box_num").SetValue(boxNum);
                    exists_tr.SetAttr("changed", 1);
                    exists_tr.SetData("position_in_id", position_in_id);
                    lastTr = exists_tr;
                }
            }
            if (lastTr != null)
            {
                tb.Xcall("unselect_all");
                lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView(false);
            }
            OnUpdateTotal();

            // Failed allocations are listed by spec_no together with their error_message.
            if (errorLst.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams { Title = "残转正分配货位错误列表", Key = "spec_id", Head = new TupleList() { { "spec_no", "商家编码" }, { "error_message", "错误原因" } }, Rows = errorLst });
            }
        }
    }
}
