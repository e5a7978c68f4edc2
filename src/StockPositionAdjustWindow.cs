/*
 * A popup window for creating, editing or viewing a stock position adjustment document, which
 * moves goods from one storage position to another. It keeps the goods list as table rows marked
 * with "changed", "deleted" and "bDeleted" attributes, and OrderSave turns those marks into
 * insert, update and delete records for the database. Rows can be added by the goods selector, by
 * barcode scanning, by import or by position allocation. All of these go through the same
 * temporary import table that sys_import_tmp writes before the main procedure runs. The cached
 * warehouse, owner and type fields let a cancelled selector change be put back.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "stock/stock_position_adjust/stock_position_adjust.html", Style = Style.WS_POPUP | Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX,
    Title = "移位开单", Width = 1200, Height = 640)]
    class StockPositionAdjustWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Zero until the document is first saved; OrderSave then fills it from the insert result.
        /// Zero makes clear and delete remove rows outright instead of marking them deleted.
        /// </summary>
        int adjustId;    //移位单ID
        int warehouseId; //仓库ID
        int ownerId;     //货主ID
        /// <summary>
        /// Cached copy of the #type selector. OnChangeType uses it to restore the selector when the
        /// user cancels. Type 3 lets the goods selector accept an unknown position.
        /// </summary>
        int type;        //移位类型
        /// <summary>
        /// Set by OnLostFocus to the UID of the goods-list field that last lost focus.
        /// OnClickApplyAll copies that field's value to every live row.
        /// </summary>
        uint lastChangeUid; //最后修改的field UID
        /// <summary>
        /// Stays null until a barcode matches a position in the current warehouse. While it is
        /// null, goods barcodes are rejected. Once set, scanned goods are looked up on that
        /// position (scanId).
        /// </summary>
        string scanNo;      //当前扫描的货位编码
        int scanId;         //当前扫描的货位ID
        bool openVoicePrompt;
        /// <summary>
        /// Set to null in OnLoad if a WAV file fails to load, which is why every Play call also
        /// checks audio for null.
        /// </summary>
        WaveOut audio = new WaveOut();
        /// <summary>
        /// Holds the error window opened by a failed OrderSave, so OnUnload can close it with the
        /// main window.
        /// </summary>
        ErrorListWindow errorWin;

        #region 加载
        public StockPositionAdjustWindow()
            : base()
        {
        }

        //页面数据加载
        protected override void OnLoad()
        {
            //编辑状态
            if (args != null)
            {
                // Edit or view path: binds the header and detail rows of the existing document,
                // then reads the bound status to decide whether editing is allowed.
                if ("adjustId".In(args))
                {
                    adjustId = args["adjustId"].ToInteger();
                    Q("#basic_info").DbBind("stock_position_adjust_get", adjustId);
                    Q("#goods_list").DbBind("stock_position_adjust_detail_get", adjustId);
                    // 不可编辑
                    int Status = Q("[field=status]").GetValue().ToInteger();
                    // Any status other than 20 makes the document read-only. It shows the
                    // .edit_not_show elements and disables the header, every row child and the
                    // barcode input.
                    if (Status != 20)
                    {
                        S(".edit_not_show").SetStyleAttr("display", "block");
                        S("#basic_info, #goods_list > *, #edt_barcode").SetState(ElementState.STATE_DISABLED);
                        SetTitle("查看移位单");
                    }
                    else
                    {
                        SetTitle("编辑移位单");
                    }
                    ShowWindow(3);
                }
                // Goods that no pick position holds (goodsNotBindPickPositionWindow): its owner and
                // warehouse, and its goods listed below.
                else if ("goods_not_bind".In(args))
                {
                    // The second argument passed as true is also used on the other SetValue calls
                    // that should notify the page. The owner and warehouse must be set here so the
                    // cached ids below pick them up before the goods are added.
                    Q("#owner_id").SetValue(args["owner_id"], true);
                    Q("#warehouse_id").SetValue(args["warehouse_id"], true);
                }
            }
            else
            {
                // New document without arguments: owner, warehouse and type start from the values
                // last stored in local configuration, with 0 as the fallback.
                Q("#owner_id").SetValue(LDB.Cfg.Get("stock_position_adjust_owner", 0), true);
                Q("#warehouse_id").SetValue(LDB.Cfg.Get("stock_position_adjust_warehouse", 0), true);
                Q("#type").SetValue(LDB.Cfg.Get("stock_position_adjust_type", 0), true);
            }

            // The ids are cached from the controls after whichever path above ran. A null value
            // becomes 0, and a zero warehouseId later blocks OrderSave.
            warehouseId = Q("#warehouse_id").GetValue() != null ? Q("#warehouse_id").GetValue().ToInteger() : 0;
            ownerId = Q("#owner_id").GetValue() != null ? Q("#owner_id").GetValue().ToInteger() : 0;
            type = Q("#type").GetValue() != null ? Q("#type").GetValue().ToInteger() : 0;
            if (args != null && "goods_not_bind".In(args))
            {
                // Builds the same shape AddSpecToList reads: parallel lists where index i pairs a
                // record id with a quantity. For example, spec_ids "5,9" gives recIds [5, 9] and
                // numArr [0, 0], so the goods arrive with quantity 0 and must be filled in before
                // saving.
                var pars = new Dictionary<string, object> { { "recIds", new List<long>() }, { "numArr", new List<object>() } };
                foreach (var specId in ((string)args["spec_ids"]).Split(','))
                {
                    ((List<long>)pars["recIds"]).Add(specId.ToLong());
                    ((List<object>)pars["numArr"]).Add(0);
                }
                AddSpecToList(ref pars);
            }

            //载入声音提示
            openVoicePrompt = LDB.Cfg.Get("stock_positionadjust_open_voice_prompt", false);
            // Loads the success sound under 's' and the failure sound under 'f'. Any failure drops
            // audio entirely and shows the exception text, so voice prompts stay silent for the
            // rest of the session.
            try
            {
                audio.Load('s', "/wav/success.wav");
                audio.Load('f', "/wav/fail.wav");
                audio.Open();
            }

            catch (Exception ex)
            {
                audio = null;
                Alert("打开WAV文件失败:"+ex, false, "旺店通WMS");
            }

            // The temporary position menu is bound for the warehouse cached above with argument 1.
            // OnChangeWarehouse rebinds it whenever the warehouse changes.
            Q("#mnu_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", warehouseId, 1);
            // The total is computed after the rows are bound or added, so an opened document shows
            // its current quantity sum.
            OnUpdateTotal("all");
        }

        //卸载
        protected override void OnUnload()
        {
            // Closing the error window is allowed to fail with a DbException, which is ignored.
            // The reference is cleared either way.
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(1);
            }
            catch (DbException)
            { }
            errorWin = null;
        }
        #endregion

        #region 界面响应
        //开启/关闭音频提示
        [Click("#open_voice_prompt")]
        void OnClickChangeVoice()
        {
            // The toggle takes effect at once for every Play check. It is also written to local
            // configuration under the key shown.
            openVoicePrompt = Q("#open_voice_prompt").GetValue().ToBool();
            LDB.Cfg["stocktransfer_open_voice_prompt"] = openVoicePrompt;
        }

        //导入明细
        [Click("[import_code='position_adjust_goods'] button")]
        void OnImport(Element btn)
        {
            // The document is saved as a draft first, so a new document gets its adjustId before
            // the import call receives it. If saving fails, nothing is imported.
            if (!OrderSave(0))
                return;

            // The import element returns either a dictionary carrying an "error" message or a
            // number, where 0 means failure. Any other number reloads the detail rows from the
            // database.
            var result = Q("[import_code=position_adjust_goods]").Xcall("import", adjustId);
            //导入错误
            if (result is Dictionary<string, object>)
            {
                if (openVoicePrompt && audio != null)
                    audio.Play("f", true);
                Alert((string)((Dictionary<string, object>)result)["error"], false, "旺店通WMS");
                return;
            }

            if (result.ToInteger() == 0)
            {
                if (openVoicePrompt && audio != null)
                    audio.Play("f", true);
                Alert("导入失败", false, "旺店通WMS");
                return;
            }
            Alert("导入完成", false, "旺店通WMS");
            Q("#goods_list").DbBind("stock_position_adjust_detail_get", adjustId);
            // After a successful import, the warehouse selector is locked. OnReset unlocks it
            // again.
            Q("#warehouse_id").SetState(ElementState.STATE_DISABLED, 0, true);
            OnUpdateTotal("all");
        }

        //临时货位菜单
        [Command("#mnu_temp_position > li")]
        void OnCommandTempPosition(Element e)
        {
            int position_id;

            // Menu items carry the position id in their value attribute, and a value of 0 or less
            // does nothing.
            position_id = e.AttrInt("value", 0);
            if (position_id > 0)
            {
                // Every non-header row, including rows marked deleted, gets the chosen target
                // position. Each is marked changed so OrderSave sends it.
                Element goodsList = Q("#goods_list");
                goodsList.ForEach(element => {
                    element.Field("to_position").SetValue(position_id, true);
                    element.SetAttr("changed", "1", true);
                }, "tr:not(.header)");
            }
        }

        //分配货位菜单
        [Command("#alloc_position > li")]
        void OnCommanAllocPosition(Element el)
        {
            // The menu value is the allocation mode passed to
            // stock_position_adjust_alloc_position.
            int val = el.AttrInt("value", 0);
            // 使用系统推荐货位
            if (val == 1)
                return;

            var goodsList = Q("#goods_list");
            // A count below 2 means only the header row is present.
            if (goodsList.ChildrenCount < 2)
            {
                Alert("货品列表为空,请选择货品再进行货位分配", false, "旺店通WMS");
                return;
            }

            // Each live row is sent to the temporary table with flag 0. Rows with a non-zero
            // quantity are provisionally marked for replacement by the allocation result. Saved
            // rows, or rows coming from a source order detail, get "deleted" and lose their
            // checked state. Unsaved rows get "bDeleted" and are destroyed only after allocation
            // succeeds.
            var detailParams = new List<object>();
            bool errorFlag = false;
            var markedList = new List<Element>();
            goodsList.ForEach(element =>
            {
                var dataParams = element.Inputs("[field]:not([not_used])");
                long recId = element.RecId();
                dataParams["spec_id"] = element.GetData("spec_id", 0);

                //recId = 0插入, recId!=0更新
                detailParams.Add(new object[] { recId, Htmlayout.Window.ToQueryParam(dataParams), 0});

                if (element.Field("num").GetValue().ToDecimal() != 0)
                {
                    markedList.Add(element);
                    if (recId > 0 || element.GetData("src_order_detail_id", 0) > 0)
                    {
                        element.SetAttr("deleted").SetState(0, ElementState.STATE_CHECKED, true);
                    }
                    else
                    {
                        element.SetAttr("bDeleted", 1, true);
                    }
                }
                else
                {
                    // A single zero-quantity row cancels the whole allocation. Every mark set in
                    // this loop is undone just below.
                    errorFlag = true;
                }
            }, "tr:not([deleted]):not(.header)");

            if (errorFlag)
            {
                foreach (var marked in markedList)
                    marked.RemoveAttr("deleted", true).RemoveAttr("bDeleted", true);
                Alert("货品列表中有数量为0的货品，请填写数量再分配货位", false, "旺店通WMS");
                return;
            }

            var masterParams = Q("#basic_info").Inputs("[field]:not([not_update]):not([not_insert])");
            var masterParamsStr = Htmlayout.Window.ToQueryParam(masterParams);
            // The detail rows must be in the temporary table before the allocation procedure runs,
            // because the procedure receives only the header parameters and the mode.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            RowSet table = null;
            try
            {
                // bDeleted rows are destroyed only when the procedure returns without a
                // DbException. On failure, both kinds of mark are removed so the list looks as it
                // did before.
                table = DB.Rows("stock_position_adjust_alloc_position", masterParamsStr, val);
                S("#goods_list tr[bDeleted]").Destroy();
            }
            catch (DbException ex)
            {
                // 恢复已标记为删除的行
                foreach (var marked in markedList)
                    marked.RemoveAttr("deleted", true).RemoveAttr("bDeleted", true);
                ShowException(ex);
                return;
            }

            int spec_id = 0, defect = 0, from_position = 0, to_position = 0, batch_id = 0, error_code = 0;
            string strExpireDate = string.Empty;
            Element goodsListTemplate = Q("#goods_list_template > tr");
            Element selectedElement = null;
            List<Row> failedList = new List<Row>();

            // Each returned row is matched to a live or deleted row by spec, source position,
            // target position, batch, expiry date and defect. A match is un-deleted and takes the
            // returned quantity. Otherwise a new unsaved row is cloned from the template. Saved
            // rows with no match stay marked deleted and are removed on the next save.
            foreach (var row in table)
            {
                spec_id = row["spec_id"].ToInteger();
                defect = row["defect"].ToInteger();
                from_position = row["from_position"].ToInteger();
                to_position = row["to_position"].ToInteger();
                batch_id = row["batch_id"].ToInteger();
                strExpireDate = row["expire_date"].ToString();
                error_code = row["error_code"].ToInteger();

                // Rows with a non-zero error_code are still placed in the list, and are also
                // collected for the error window shown at the end.
                if (error_code != 0)
                    failedList.Add(row);

                var exsistElement = Q($"#goods_list >tr[data-spec_id={spec_id}][data-from_position='{from_position}'][data-to_position='{to_position}'][data-batch_id={batch_id}][data-expire_date='{strExpireDate}'][data-defect={defect}]");
                if (exsistElement == null)
                {
                    var tr = goodsListTemplate.Clone();
                    tr.AppendTo(goodsList, true).Bind(row, string.Empty, "stock_spec_select_mode_multi")
                        .SetAttr("rec_id", 0, true)
                        .SetAttr("changed", "1", true)
                        .SetData("from_position", from_position)
                        .SetData("to_position", to_position);
                }
                else
                {
                    exsistElement.RemoveAttr("deleted", true);
                    decimal unit_ratio = exsistElement.GetData("unit_ratio", string.Empty).ToDecimal();
                    exsistElement.Field("num").SetValue(row["num"].ToString(), true);
                    // The box count is the quantity divided by the unit ratio, for example 24 / 12
                    // = 2. A ratio of 0 blanks the box field instead of dividing.
                    if (unit_ratio == 0)
                    {
                        exsistElement.Field("box_num").SetValue(string.Empty, true);
                    }
                    else
                    {
                        exsistElement.Field("box_num").SetValue(
                            (row["num"].ToDecimal() / unit_ratio).ToString(4, false), true);
                    }
                    exsistElement.SetAttr("changed", 1, true);
                    selectedElement = exsistElement;
                }
            }

            // Only a matched existing row becomes selectedElement, so when several match, the last
            // one is checked and scrolled into view.
            if (selectedElement != null)
            {
                goodsList.Xcall("unselect_all");
                selectedElement.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView(false, false);
            }

            OnUpdateTotal("all");

            if (failedList.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "移位单分配货位错误列表",
                    Key = "spec_id",
                    Head = new TupleList {
                        { "spec_no", "商家编码" },
                        { "error_message", "错误原因" }
                    },
                    Rows = failedList
                });
            }
        }

        //移位类型变更
        [SelectChanged("#type")]
        void OnChangeType()
        {
            // The question is asked only when live rows exist. Declining puts the selector back to
            // the cached type, so the list and the cached value stay consistent.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改移位类型之后，需要重新选择移位的货品，是否继续?", "旺店通WMS"))
            {
                Q("#type").SetValue(type, true);
                return;
            }

            // For an unsaved document, rows are simply cleared. For a saved one, every row is
            // marked deleted so OrderSave sends them with the delete flag.
            if (adjustId == 0)
                Q("#goods_list").ListViewClear();
            else
                S("#goods_list >tr:not(.header)").SetAttr("deleted");

            type = Q("#type").GetValue().ToInteger();
            OnUpdateTotal("reset");
        }

        //仓库变更
        [SelectChanged("#warehouse_id")]
        void OnChangeWarehouse()
        {
            // The same confirm-or-revert rule as the type change, using the cached warehouseId.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改仓库之后，需要重新选择移位的货品，是否继续?", "旺店通WMS"))
            {
                Q("#warehouse_id").SetValue(warehouseId, true);
                return;
            }

            if (adjustId == 0)
                Q("#goods_list").ListViewClear();
            else
                S("#goods_list >tr:not(.header)").SetAttr("deleted");

            warehouseId = Q("#warehouse_id").GetValue().ToInteger();
            // The temporary position menu depends on the warehouse, so it is rebound with the new
            // id.
            Q("#mnu_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", warehouseId, 1);
            OnUpdateTotal("reset");
        }

        //货主变更
        [SelectChanged("#owner_id")]
        void OnChangeOwner()
        {
            // The same confirm-or-revert rule, using the cached ownerId. The owner is also passed
            // to barcode and goods-selector lookups.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改货主之后，需要重新选择移位的货品，是否继续?", "旺店通WMS"))
            {
                Q("#owner_id").SetValue(ownerId, true);
                return;
            }

            if (adjustId == 0)
                Q("#goods_list").ListViewClear();
            else
                S("#goods_list >tr:not(.header)").SetAttr("deleted");

            ownerId = Q("#owner_id").GetValue().ToInteger();
            OnUpdateTotal("reset");
        }

        //应用到全部
        [Click("#btn_apply_all")]
        void OnClickApplyAll()
        {
            // The source field is found again through the UID saved on focus loss. Nothing happens
            // if that element no longer exists or has no field attribute.
            Element sourElement = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (sourElement == null)
                return;
            var sourField = sourElement.Attr("field");
            if (sourField == null)
                return;

            // Text-like fields are copied as they are to every live row.
            if (sourField.Equals("remark") || sourField.Equals("to_position"))
            {
                S($"#goods_list>tr:not([deleted]):not(.header) [field={sourField}]").SetValue(sourElement.GetValue());
            }
            // For quantities, the copied field is set and its partner is recomputed from each
            // row's unit_ratio. For example, a box count of 2 with ratio 12 sets num to 24, while
            // num 24 with ratio 12 sets box_num to 2. Rows with ratio 0 keep their partner field
            // unchanged. The stock check runs only when num itself was copied.
            if (sourField.Equals("num") || sourField.Equals("box_num"))
            {
                decimal tmpNum = sourElement.GetValue().ToDecimal();
                var wnd = this;
                // 选择数量
                ForEach(element =>
                {
                    element.Q("[field=" + sourField + "]").SetValue(tmpNum, true);
                    var ratio = element.GetData("unit_ratio", "0").ToDecimal();
                    if (sourField.Equals("num"))
                        wnd.CheckStockAvalable(element);
                    if (ratio == 0)
                        return;

                    if (sourField.Equals("num"))
                        element.Field("box_num").SetValue((tmpNum / ratio).ToString(4, false), true);
                    else
                        element.Field("num").SetValue((tmpNum * ratio).ToString(4, false), true);

                }, "#goods_list>tr:not([deleted]):not(.header)");
                S("#goods_list>tr:not([deleted]):not(.header)").SetAttr("changed", "1");
                OnUpdateTotal("all");
            }
        }

        //复制盘点货品
        [Click("#btn_copy_stock")]
        void OnClickCopyStock()
        {
            // Rows whose quantity already equals the available quantity are left as they are and
            // stay unmarked. Others take the available quantity, recompute boxes and recheck the
            // highlight.
            foreach (var element in Q("#goods_list").Rows())
            {
                decimal num1 = element.Field("num").GetValue().ToDecimal();
                decimal num2 = element.Field("available_num").GetValue().ToDecimal();
                if (num1 != num2)
                {
                    element.Field("num").SetValue(element.Field("available_num").GetValue(), true);
                    element.SetAttr("changed", "1", true);
                    var ratio = element.GetData("unit_ratio", string.Empty).ToDecimal();
                    if (ratio != 0)
                        element.Field("box_num").SetValue((element.Field("num").GetValue().ToDecimal() / ratio).ToString(4, false), true);
                    CheckStockAvalable(element);
                }
            }
            OnUpdateTotal("all");
        }

        //数量改变
        [EditValueChanged("[field=num]")]
        void OnNumChange(Element e)
        {
            // The event comes from the edit field, so the owning row is found first. The stock
            // check, the changed mark and the box count all apply to the row.
            var tr = e.SelectParent("tr", 0);
            CheckStockAvalable(tr);

            tr.SetAttr("changed", "1", true);
            // The box count follows the new quantity. For example, 30 / 12 = 2.5. A ratio of 0
            // leaves the box field as typed.
            var ratio = tr.GetData("unit_ratio", string.Empty).ToDecimal();
            if (ratio != 0)
               tr.Field("box_num").SetValue((tr.Field("num").GetValue().ToDecimal() / ratio).ToString(4, false), true);
            OnUpdateTotal("all");
        }

        //箱数改变
        [EditValueChanged("[field=box_num]")]
        void OnBoxNumChange(Element e)
        {
            var tr = e.SelectParent("tr", 0);
            tr.SetAttr("changed", "1", true);
            decimal unit_ratio = tr.GetData("unit_ratio", string.Empty).ToDecimal();
            // With a ratio of 0, the box count cannot be converted, so only the changed mark is
            // set. The quantity and total stay as they were.
            if (tr.GetData("unit_ratio", string.Empty).ToDecimal() == 0)
            {
                return;
            }

            // The quantity follows the box count. For example, 2.5 boxes × 12 = 30. It is then
            // checked against available stock, and the total is refreshed.
            tr.Field("num").SetValue((tr.Field("box_num").GetValue().ToDecimal() * unit_ratio).ToString(4, false), true);
            CheckStockAvalable(tr);
            OnUpdateTotal("all");
        }

        //备注改变
        [EditValueChanged("[field=remark]")]
        void OnRemarkChange(Element e)
        {
            var tr = e.SelectParent("tr", 0);
            tr.SetAttr("changed", "1", true);
        }

        //检查库存是否足够
        void CheckStockAvalable(Element tr)
        {
            if (tr == null)
                return;

            // 数量大于可用数量 变红
            decimal num = tr.Field("num").GetValue().ToDecimal();
            decimal numAvaliable = tr.Field("available_num").GetValue().ToDecimal();
            // A quantity strictly above the available quantity paints the row red. An equal or
            // lower quantity paints it white, which also clears an earlier red.
            if (num > numAvaliable)
            {
                tr.SetStyleAttr("background", "red", true);
            }
            else
            {
                tr.SetStyleAttr("background", "white", true);
            }
        }

        //清空明细
        [Click("#btn_clear")]
        void OnClickClear()
        {
            if (Confirm("确定要清空移位货品列表吗？", "旺店通WMS"))
            {
                // The same unsaved-versus-saved rule as the selector changes: destroy rows, or
                // mark them deleted for OrderSave.
                if (adjustId == 0)
                    Q("#goods_list").ListViewClear();
                else
                    S("#goods_list >tr:not(.header)").SetAttr("deleted");
                OnUpdateTotal("reset");
            }
        }

        //删除当前商品
        [Click("#btn_delete"), DblClickTR("#goods_list")]
        void OnClickDelete()
        {
            if (Q("#goods_list >tr:not([deleted]):not(.header)") == null || !Confirm("确认删除当前单品?", "旺店通WMS"))
                return;

            // The total is reduced before the rows go away, because the "delete" case sums the num
            // fields of the checked rows, which must still be present and checked.
            OnUpdateTotal("delete");
            if (adjustId == 0)
                S("#goods_list > tr:checked").Destroy();
            else
                S("#goods_list > tr:checked").SetAttr("deleted");
        }

        //记录最后修改的字段
        [LostFocus("#goods_list > tr [field]")]
        void OnLostFocus(Element el)
        {
            // Only the UID is kept. OnClickApplyAll reads the field's current value when it runs.
            lastChangeUid = el.UID;
        }

        //添加规格
        void AddSpecToList(ref Dictionary<string, object> pars)
        {
            // pars must hold "recIds" and "numArr" lists of equal length. Each pair is written to
            // the temporary table as [id, quantity]. The ids are narrowed to int here.
            var paramList = new List<object>();
            for (var i = 0; i < ((List<long>)pars["recIds"]).Count; i++)
            {
                int recId = (int)((List<long>)pars["recIds"])[i];
                decimal num = ((List<object>)pars["numArr"])[i].ToDecimal();
                paramList.Add(new object[] { recId, num });
            }

            //插入临时表
            DB.Exec("sys_import_tmp", JSON.Stringify(paramList));
            //获取规格信息
            var table = DB.Rows("stock_spec_select_mode_multi", 1);
            var goodsList = Q("#goods_list");
            var goodsListTemplate = Q("#goods_list_template >tr");
            Element selectElement = null;
            int spec_id = 0, position_id = 0, batch_id = 0, defect = 0;
            decimal unit_ratio = 0;
            string strExpireDate = string.Empty;
            foreach (var row in table)
            {
                spec_id = row["spec_id"].ToInteger();
                position_id = row["position_id"].ToInteger();
                batch_id = row["batch_id"].ToInteger();
                strExpireDate = row["expire_date"].ToString();
                defect = row["defect"].ToInteger();
                unit_ratio = row["unit_ratio"].ToDecimal();
                //添加已存在的行
                Element specExistElement = Q($"#goods_list>tr[data-spec_id={spec_id}][data-from_position='{position_id}'][data-batch_id={batch_id}][data-expire_date='{strExpireDate}'][data-defect={defect}]");
                if (specExistElement != null)
                {
                    decimal spec_count = specExistElement.Q("edit[field='num']").GetValue().ToDecimal() + row["num"].ToDecimal();
                    specExistElement.Q("edit[field='num']").SetValue(spec_count, true);
                    //增加箱数
                    if (unit_ratio != 0)
                        specExistElement.Field("box_num").SetValue((spec_count / unit_ratio).ToString(4, false), true);

                    specExistElement.RemoveAttr("deleted", true).SetAttr("changed", "1", true);
                    selectElement = specExistElement;
                }
                else
                {
                    // A new row starts at the returned position as its source and has no target
                    // (0). It is created with rec_id 0, which OrderSave treats as an insert.
                    row["from_position"] = position_id;
                    row["to_position"] = 0;
                    var tr = goodsListTemplate.Clone();
                    tr.AppendTo(goodsList, true).Bind(row, string.Empty, "stock_spec_select_mode_multi")
                        .SetAttr("rec_id", 0, true)
                        .SetAttr("changed", "1", true)
                        .SetData("from_position", position_id);
                }
                if (selectElement != null)
                    goodsList.Xcall("unselect_all");
            }

            OnUpdateTotal("all");
        }

        //左键添加正品
        [Click("#btn_add_spec"), MouseClick("#btn_add_spec_good")]
        void OnClickAddSpec(Element e)
        {
            // After the selector returns 1, the same dictionary is passed to AddSpecToList. By
            // then it must hold the recIds and numArr lists that the method reads.
            var args = new Dictionary<string, object>();
            args["warehouse_id"] = warehouseId;
            args["owner_id"] = ownerId;
            args["mode"] = 1;
            args["multiple"] = 1;
            args["unkown_position"] = (type == 3) ? 1 : 0; //残品移除 支持未知货位
            var ret = DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, args);
            if ( ret != 1)
                return;
            AddSpecToList(ref args);
        }
        //右键添加残品
        [MouseClick("#btn_add_spec_bad")]
        void OnClickAddSpecBad()
        {
            // The same as the left-click path, but with defect set to 1 so the selector offers
            // defective stock.
            var args = new Dictionary<string, object>();
            args["warehouse_id"] = warehouseId;
            args["owner_id"] = ownerId;
            args["mode"] = 1;
            args["multiple"] = 1;
            args["defect"] = 1; //次品
            args["unkown_position"] = (type == 3) ? 1 : 0; //残品移除 支持未知货位
            var ret = DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, args);
            if (ret != 1)
                return;
            AddSpecToList(ref args);
        }

        //扫描条码
        [Click("#btn_barcode")]
        void OnClickBarcode()
        {
            // The input is cleared at once, so each scan starts empty whatever happens next.
            string barcode = Q("#edt_barcode").GetValue().ToString().Trim();
            Q("#edt_barcode").SetValue(string.Empty, true);
            if (barcode == null)
                return;

            //扫描货位
            Row position = DB.Row("cfg_warehouse_position_getby_position_no", warehouseId, barcode);
            if (position != null)
            {
                scanNo = barcode;
                scanId = position["rec_id"].ToInteger();
                Q("#txt_barcode").SetValue("当前货位：" + scanNo, true);
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            //没有扫描货位
            if (scanNo == null)
            {
                if (openVoicePrompt && audio != null)
                    audio.Play("f", true);
                Alert("请先扫描货位", false, "旺店通WMS");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            //条码为空
            if (barcode.ToString().Length == 0)
            {
                if (openVoicePrompt && audio != null)
                    audio.Play("f", true);
                return;
            }

            int spec_id = 0;
            decimal num = 0;
            try
            {
                // The barcode resolves to a spec of the current owner and to a quantity per scan,
                // stored in num.
                var specrow = UtilsFunction.GetGoodsByBarcode<Dictionary<string, object>>(this, barcode, ownerId);
                if (specrow == null)
                {
                    Alert("没找到该条码对应的货品", false, "旺店通WMS");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    if (openVoicePrompt && audio != null)
                        audio.Play("f", true);
                    return;
                }

                spec_id = specrow["spec_id"].ToInteger();
                num = specrow["num"].ToDecimal();
            }

            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }

            //扫描正品 规格ID 仓库ID 状态 货位ID 批次号 有效期
            Row goods = DB.Row("stock_spec_select_mode_single",
                spec_id, ownerId, warehouseId, 1, scanId, 0, string.Empty);
            if (goods == null)
            {
                if (openVoicePrompt && audio != null)
                    audio.Play("f", true);
                Alert("货位：" + scanNo + "上没有此货品", false, "旺店通WMS");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // The stock row's rec_id and the barcode quantity go through AddSpecToList. Repeated
            // scans of the same goods on the same position therefore add up in one row.
            var addArg = new Dictionary<string, object>()
            {
                {"recIds", new List<long>(){goods["rec_id"].ToLong()}},
                {"numArr", new List<object>(){num}},
            };
            AddSpecToList(ref addArg);
        }

        //更新合计 
        void OnUpdateTotal(string type)
        {
            // The modes are: "reset" sets the total to 0; "all" sums num over live rows; "scan"
            // adds 1 to the shown total; "delete" subtracts the num of checked rows from the shown
            // total. Unknown modes leave the total untouched.
            switch (type)
            {
                case "reset":
                    Q("#goods_count").SetValue(0, true);
                    break;
                case "all":
                    decimal total = 0;
                    ForEach(element =>
                    {
                        total += element.Q("[field=num]").GetValue().ToDecimal();
                    }, "#goods_list >tr:not([deleted]):not(.header)");
                    Q("#goods_count").SetValue(total, true);
                    break;
                case "scan":
                    decimal count = Q("#goods_count").GetValue().ToDecimal() + 1;
                    Q("#goods_count").SetValue(count, true);
                    break;
                case "delete":
                    decimal cnt = Q("#goods_count").GetValue().ToDecimal();
                    decimal deleteCount =0;
                    ForEach(element =>
                    {
                        deleteCount += element.Q("[field=num]").GetValue().ToDecimal();
                    }, "#goods_list > tr:checked");
                    Q("#goods_count").SetValue(cnt - deleteCount, true);
                    break;
            }
        }

        //保存
        [Click("#btn_save")]
        void OnClickSave()
        {
            // Saving needs at least one live row. Rows marked deleted do not count.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") == null)
            {
                if (openVoicePrompt && audio != null)
                    audio.Play("f", true);
                Alert("请选择移位货品", false, "旺店通WMS");
                return;
            }
            // After a successful save, a window opened with arguments closes with result 1. A
            // free-standing window clears its list and locks itself until Reset.
            if (OrderSave(0))
            {
                OnUpdateTotal("reset");
                if (openVoicePrompt && audio != null)
                    audio.Play("s", true);
                Alert("保存成功", false, "旺店通WMS");
            }
            else
            {
                return;
            }
            if (args != null)
                EndDialog(1);
            Q("#goods_list").ListViewClear();
            Disable();
        }

        //提交
        [Click("#btn_submit")]
        void OnClickSubmit(Element e)
        {
            if (Q("#goods_list >tr:not([deleted]):not(.header)") == null)
            {
                if (openVoicePrompt && audio != null)
                    audio.Play("f", true);
                Alert("请选择移位货品", false, "旺店通WMS");
                return;
            }
            // The same flow as Save, but OrderSave is passed 1, which reaches the database as
            // is_submit.
            if (OrderSave(1))
            {
                if (openVoicePrompt && audio != null)
                    audio.Play("s", true);
                OnUpdateTotal("reset");
                Alert("保存成功", false, "旺店通WMS");
            }
            else
            {
                return;
            }
            if (args != null)
                EndDialog(1);
            Q("#goods_list").ListViewClear();
            Disable();
        }

        /// <summary>
        /// Sends the whole detail state in one temporary-table write, then inserts or updates the
        /// header. The flags are 1 for new changed rows (keyed by spec id), 2 for saved changed
        /// rows (keyed by rec id) and 3 for rows marked deleted. It returns false on a missing
        /// warehouse, a failed validation or a non-zero result code.
        /// </summary>
        bool OrderSave(int isSubmit)
        {
            if (warehouseId == 0)
            {
                if (openVoicePrompt && audio != null)
                    audio.Play("f", true);
                Alert("请选择仓库", false, "旺店通WMS");
                return false;
            }
            if (Validate() == false)
                return false;

            var detailParams = new List<object>();
            Q("#goods_list").ForEach(element =>
            {
                var num = element.Q("edit[field='num']").GetValue().ToDecimal();
                // The AlertException is thrown inside the row loop, so one non-positive quantity
                // stops the save before anything reaches the database. Only changed live rows are
                // checked.
                if (num <= 0)
                {
                    if (openVoicePrompt && audio != null)
                        audio.Play("f", true);
                    throw new AlertException("移位数量必须大于零");
                }
                var dataParams = element.Inputs("[field]:not([not_update]):not([not_insert])");
                dataParams["spec_id"] = element.GetData("spec_id", 0);
                dataParams["defect"] = element.GetData("defect", 0);
                dataParams["batch_id"] = element.GetData("batch_id", 0);
                // Rows without data attributes fall back to 0 ids and the zero expiry date text
                // shown, so every record has all keys.
                dataParams["expire_date"] = element.GetData("expire_date", "0000-00-00 00:00:00");

                //recId=0插入 recId!=0 更新
                if (element.RecId() == 0)
                    detailParams.Add(new object[] { element.GetData("spec_id", 0), Htmlayout.Window.ToQueryParam(dataParams), 1 });
                else
                    detailParams.Add(new object[] { element.RecId(), Htmlayout.Window.ToQueryParam(dataParams), 2 });

            }, "tr[changed]:not([deleted]):not(.header)");

            // Deleted rows are sent with flag 3 whether or not they were changed. Unsaved rows
            // marked deleted would carry rec id 0.
            Q("#goods_list").ForEach(element =>
            {
                var dataParams = element.Inputs("[field]:not([not_update]):not([not_insert])");
                detailParams.Add(new object[] { element.RecId(), Htmlayout.Window.ToQueryParam(dataParams), 3 });
            }, "tr[deleted]");

            var masterParams = Q("#basic_info").Inputs("[field]:not([not_update]):not([not_insert])");
            masterParams["is_submit"] = isSubmit;
            var masterParamsStr = Htmlayout.Window.ToQueryParam(masterParams);

            Row result = null;
            //插入临时表
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            // A new document takes its id from the insert result. Later saves in this window go
            // through the update path with that id.
            if (adjustId == 0)
            {
                result = DB.Row("stock_position_adjust_insert", masterParamsStr);
                adjustId = result["adjust_id"].ToInteger();
            }
            else
            {
                result = DB.Row("stock_position_adjust_update", adjustId, masterParamsStr);
            }

            // A non-zero code opens an error window with the returned row and keeps it in
            // errorWin. A null result from the update path counts as success.
            if (result != null && result["code"].ToInteger() != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "提交移位单失败",
                    Key = "adjust_id",
                    Head = new TupleList {
                        { "error", "错误原因" }
                    },
                    Rows = new List<Row> { result }
                });
                if (openVoicePrompt && audio != null)
                    audio.Play("f", true);
                return false;
            }
            return true;
        }

        //禁用
        void Disable()
        {
            // Disables everything outside the header, the header parts other than the toolbar, and
            // every toolbar entry and button except Reset. This is undone by OnReset.
            S("body>div:not(#basic_info)").SetState(ElementState.STATE_DISABLED);
            S("#basic_info > div:not(.tool)").SetState(ElementState.STATE_DISABLED);
            S("div.tool >div:not(.tool),btn:not(#btn_reset)").SetState(ElementState.STATE_DISABLED);
        }

        //重置
        [Click("#btn_reset")]
        void OnReset()
        {
            S("body>div:not(#basic_info)").SetState(0, ElementState.STATE_DISABLED);
            S("#basic_info > div:not(.tool)").SetState(0, ElementState.STATE_DISABLED);
            S("div.tool >div:not(.tool),btn:not(#btn_reset)").SetState(0, ElementState.STATE_DISABLED);
            // The warehouse selector is unlocked separately, because import locks it on its own.
            Q("#warehouse_id").SetState(0, ElementState.STATE_DISABLED, true);
            S("#basic_info edit").SetValue(string.Empty);
            Q("#goods_list").ListViewClear();
            // Resetting the id makes the next save insert a new document instead of updating the
            // one just saved.
            adjustId = 0;
            OnUpdateTotal("reset");
        }

        //货位选择
        [Click("#btn_sel_pos")]
        void OnClickPositionSelect(Element e)
        {
            var tr = e.SelectParent("tr", 0);
            int spec_id = tr.GetData("spec_id", 0);
            var arg = new Dictionary<string, object>()
            {
                { "warehouseId", warehouseId},
                { "spec_id", spec_id}
            };
            // On result 1, the selected position is read back from arg["position_id"]. The dialog
            // must have written it into the same dictionary.
            var ret = DoModal<PositionSelectWindow, Dictionary<string, object>>(null, arg);
            if (ret == 1)
            {
                tr.Q($"[field=to_position]").SetValue(arg["position_id"], true);
                tr.SetAttr("changed", "1", true);
            }
        }
        #endregion  
    }
}
