/*
 * Runs the window for creating, editing or viewing a stock loan order. The order has two detail
 * lists: #out_list holds the lent-out rows and #in_list holds the borrowed-in rows, with owner,
 * warehouse and optional origin-owner selects above them. The private fields mirror the last
 * accepted select values, so change handlers can compare a new choice against them and restore the
 * old value when they reject it. Each detail row carries its identity in data attributes (spec_id,
 * position_id, batch_id, expire_date, defect) and its state in attributes (rec_id, changed,
 * deleted, bdeleted). Most database work follows one pattern: write row tuples to sys_import_tmp
 * with DB.Exec, then call a query that reads them. OnUpdateTotal keeps the two goods-count totals
 * in step after each list change.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RaldeRix.Model;
using static RaldeRix.Model.Cache;
using RaldeRix.Service;
using CommonUtil;

namespace RaldeRix.Control
{
    /// <summary>
    /// 库存借调开单
    /// </summary>
    [Window(View = "stock/stock_transfer/stock_loan.html", Title = "借调开单", Width = 1200, Height = 640, Style = Style.WS_POPUP | Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX)]
    class StockLoanWindow : BaseWindow<Dictionary<string, object>>
    {
        #region Member Variables
        /// <summary>
        /// 借调单ID
        /// </summary>
        private int loanId;

        /// <summary>
        /// 借出货主 
        /// </summary>
        private int outOwnerId;

        /// <summary>
        /// 借入货主 
        /// </summary>
        private int inOwnerId;

        /// <summary>
        /// 借出仓库
        /// </summary>
        private int outWarehouseId;

        /// <summary>
        /// 借入仓库 
        /// </summary>
        private int inWarehouseId;

        /// <summary>
        /// 借出原货主
        /// </summary>
        private int outOriginOwnerId;

        /// <summary>
        /// 借入原货主
        /// </summary>
        private int inOriginOwnerId;

        /// <summary>
        /// 借调类型
        /// 0:虚拟借调 1:实物借调
        /// </summary>
        private int type;

        /// <summary>
        /// 最后一次编辑的元素UID
        /// </summary>
        private UInt32 lastChangeUid;

        /// <summary>
        /// 是否需要提示语音
        /// </summary>
        private bool openVoicePrompt;

        /// <summary>
        /// 错误提示框
        /// </summary>
        private ErrorListWindow errorWin = null;

        /// <summary>
        /// 货品明细箱数显示具体数量
        /// </summary>
        private bool showSpecificNum = false;
        #endregion

        #region wav
        /// <summary>
        /// Loaded in OnLoad under the keys 's' and 'f', which PlayAudio("s") and PlayAudio("f") use
        /// for success and failure; set to null there if loading fails, and PlayAudio then stays
        /// silent.
        /// </summary>
        WaveOut audio = new WaveOut();
        #endregion

        #region Member Function

        /// <summary>
        /// Sets up the window in three steps: first apply the virtual-owner option, then either
        /// bind an existing order (when args is given) or restore the cached selections for a new
        /// one, and finally read the select values into the fields and bind everything that depends
        /// on them. The fields are read only after both branches have run, so they hold whichever
        /// values those branches put into the selects.
        /// </summary>
        protected override void OnLoad()
        {
            //判断是否启用了虚拟货主
            bool enableVirtualOwner = DB.Cfg.Get("virtual_owner_manage", false);
            // With virtual owners enabled, the origin-owner selects are shown, and both owner
            // selects are rebound to a list that leaves out origin owners, replacing whatever the
            // page bound by default.
            if (enableVirtualOwner)
            {
                //1)显示自动货主
                S("#out_origin_owner,#in_origin_owner").SetStyleAttr("display", "block");
                //2)货主列表不包括自动货主
                Q("#out_owner_id").DbBindSelect("sys_goods_owner_not_origin");
                // Both owner selects use the same list, so the same owner can be picked on both
                // sides; the change handlers and OrderSave decide whether that is allowed.
                Q("#in_owner_id").DbBindSelect("sys_goods_owner_not_origin");
            }

            //若当前是从其他界面调用借调开单功能，则区别于正常的借调开单表现
            if (this.args != null)
            {
                //取得借调ID
                loanId = this.args["loanId"].ToInteger();

                // 绑定借调单的基本信息
                Q("#loan_info").DbBind("stock_loan_get", loanId);

                // 绑定出库单的单品明细信息
                Q("#out_list").DbBind("stock_loan_query_out_detail_edit", loanId);

                // 绑定入库单的单品明细信息
                Q("#in_list").DbBind("stock_loan_query_in_detail_edit", loanId);

                //将整个页面不能编辑部分禁用掉
                S("#out_owner_id,#in_owner_id,#out_warehouse_id,#in_warehouse_id,#out_origin_owner,#in_origin_owner").SetState(ElementState.STATE_DISABLED);
                // The status comes from the #loan_info fields that were just bound. Only status 20
                // keeps the order editable; every other value turns the window into a read-only
                // view.
                int status = Q("[field=status]").GetValue().ToInteger();
                //若不是待处理状态则显示成查看页面
                if (status != 20)
                {
                    //标题变更为查看
                    SetTitle("查看借调单");

                    //将借调开单界面部分禁用掉
                    S("#loan_info, #goods_list > *").SetState(ElementState.STATE_DISABLED);
                    // Elements marked edit_not_show become visible only in this read-only branch.
                    S(".edit_not_show").SetStyleAttr("display", "block");
                    // Widens the remark field in the read-only layout.
                    Q("#remark").SetStyleAttr("width", "414px", true);
                }
                else
                {
                    //标题变更为编辑
                    SetTitle("编辑借调单");
                }

                //显示窗口
                ShowWindow(SW_SHOWMAXIMIZED);
            }
            else
            {
                //获取借调开单界面各个元素设置缓存
                Q("#out_warehouse_id").SetValue(LDB.Cfg.Get("stock_loan_out_warehouse", 0));
                // These cache keys are written back by the warehouse and owner change handlers, so
                // a new order starts with the selections from the previous order; the default 0
                // means nothing selected.
                Q("#in_warehouse_id").SetValue(LDB.Cfg.Get("stock_loan_in_warehouse", 0));
                // Restores the lend-out owner saved by onOutOwnerChange.
                Q("#out_owner_id").SetValue(LDB.Cfg.Get("stock_loan_out_owner", 0));
                // Restores the borrow-in owner saved by onInOwnerChange.
                Q("#in_owner_id").SetValue(LDB.Cfg.Get("stock_loan_in_owner", 0));
            }

            // From here on the four fields hold the accepted values. Change handlers compare
            // against them and write them back to the select when a change is refused or
            // cancelled.
            outOwnerId = Q("#out_owner_id").GetValue().ToInteger();
            inOwnerId = Q("#in_owner_id").GetValue().ToInteger();
            outWarehouseId = Q("#out_warehouse_id").GetValue().ToInteger();
            inWarehouseId = Q("#in_warehouse_id").GetValue().ToInteger();

            // The copy button applies the same rule as OnShowCopyOut: it is shown only when the
            // two owners match and the two warehouses match, for example owner 3/warehouse 2 on
            // both sides.
            if (inOwnerId == outOwnerId && outWarehouseId == inWarehouseId)
            {
                // The same owner and the same warehouse on both sides, so the copy button is
                // shown.
                Q("#btn_copy_out").SetStyleAttr("display", "block");
            }
            else
            {
                // Any difference in owner or warehouse hides the copy button.
                Q("#btn_copy_out").SetStyleAttr("display", "none");
            }

            //绑定仓位菜单
            Q("#mnu_stockout_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", outWarehouseId, (int)ZONE_TYPE.WAREHOUSE_TYPE_NORMAL);
            // Each temporary-position menu lists the positions of its own side's warehouse; the
            // warehouse change handlers rebind these menus when a warehouse changes.
            Q("#mnu_stockin_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", inWarehouseId, (int)ZONE_TYPE.WAREHOUSE_TYPE_NORMAL);

            // The voice prompt setting is local and is saved by OnClickChangeVoice under the same
            // key.
            openVoicePrompt = LDB.Cfg.Get("stockloan_open_voice_prompt", false);

            // When true, NumRatioBox is asked to show the specific count in the box column; this
            // value is passed to each NumRatioBox call in this class.
            showSpecificNum = Cache.Config.Get("goods_box_show_specific_num", false);

            //处理页面交换问题
            Q("#out_origin_owner_id").DbBindSelect("sys_origin_owner_by_virtual_owner", outOwnerId);
            // Each origin-owner select lists the origin owners of the owner chosen on its side;
            // the owner change handlers rebind these selects with their new owner.
            Q("#in_origin_owner_id").DbBindSelect("sys_origin_owner_by_virtual_owner", inOwnerId);
            // For an existing order, the selects are set to the origin owners stored on the order,
            // which replaces the default choice made by the bind above. The outOriginOwnerId and
            // inOriginOwnerId fields are then read from the selects.
            if (enableVirtualOwner && loanId != 0)
            {
                // Reads the order header again to get the origin owners saved with it.
                Row order = DB.Row("stock_loan_get", loanId);
                // Sets the stored lend-out origin owner into the select.
                Q("#out_origin_owner_id").SetValue(order["out_origin_owner_id"]);
                // Sets the stored borrow-in origin owner into the select.
                Q("#in_origin_owner_id").SetValue(order["in_origin_owner_id"]);
            }
            // Captured after any override above, so the origin-owner checks in the change handlers
            // compare against the values shown on screen.
            outOriginOwnerId = Q("#out_origin_owner_id").IntegerValue;
            // Captures the borrow-in origin owner shown in the select.
            inOriginOwnerId = Q("#in_origin_owner_id").IntegerValue;

            // Gives each list control the same query name that edit mode uses to bind its rows.
            Q("#out_list").Xcall("attach", "stock_loan_query_out_detail_edit");
            // The borrow-in list gets its own detail query name.
            Q("#in_list").Xcall("attach", "stock_loan_query_in_detail_edit");

            //初始化警示音频控件
            try
            {
                // Loads the success sound under the key 's'.
                audio.Load('s', "/wav/success.wav");
                // Loads the failure sound under the key 'f'; PlayAudio("f") is called on every
                // validation failure in this window.
                audio.Load('f', "/wav/fail.wav");
                // If loading or opening throws, the catch below disables sound for the rest of the
                // window's life.
                audio.Open();
            }
            catch (Exception)
            {
                // A null audio makes PlayAudio skip playback without any further alert.
                audio = null;
                // The load failure is reported once, here, rather than each time a sound is due.
                Alert("打开WAV文件失败");
            }

            // Computes both totals from the rows bound above; for a new order both lists are empty
            // and both totals become 0.
            OnUpdateTotal("all");
        }

        /// <summary>
        /// Closes the error list dialog if one is held and clears the reference. OrderSave also
        /// calls this right after stock_loan_edit.
        /// </summary>
        protected override void OnUnload()
        {
            // A DbException raised while closing the dialog is swallowed, so unloading always goes
            // on.
            try
            {
                // Only a held dialog is closed.
                if (errorWin != null)
                {
                    // Closes the error list dialog.
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException) { }
            // Cleared even if closing failed, so a second call does nothing.
            errorWin = null;
        }

        /// <summary>
        /// 语音播报
        /// </summary>
        [Htmlayout.Click("#open_voice_prompt")]
        private void OnClickChangeVoice()
        {
            // Reads the checkbox state into the flag that PlayAudio checks.
            openVoicePrompt = Q("#open_voice_prompt").GetValue().ToBool();
            // Saved to the local cache under the key that OnLoad reads, so the choice carries over
            // to the next window.
            LDB.Cfg["stockloan_open_voice_prompt"] = openVoicePrompt;
        }

        /// <summary>
        /// Plays the sound loaded under the given key ('s' or 'f'). Nothing happens when the voice
        /// prompt is off or the audio failed to load; a playback error shows an alert and is not
        /// rethrown, so callers go on with their own alert and return.
        /// </summary>
        private void PlayAudio(string name)
        {
            // Voice prompts are off.
            if (!openVoicePrompt)
            {
                // Nothing is played.
                return;
            }

            // audio is null when loading failed in OnLoad.
            if (audio != null)
            {
                // Play errors are caught here so that the caller's validation flow goes on.
                try
                {
                    // 播放指定的声音
                    audio.Play(name);
                }
                catch (Exception)
                {
                    // Playback failure is reported but not rethrown.
                    Alert("打开WAV文件失败，请检查声卡驱动");
                }
            }
        }

        /// <summary>
        /// 借入原货主改变
        /// </summary>
        [Htmlayout.SelectChanged("#in_origin_owner_id")]
        private void onInOriginOwnerChange()
        {
            //判断借入原货主和借出原货主是否一致
            if (inOwnerId == outOwnerId && Q("#in_origin_owner_id").GetValue().ToInteger() == outOriginOwnerId)
            {
                // The change is refused only when both sides use the same owner and the new
                // borrow-in origin owner equals the lend-out one. Example: both owners are 5 and
                // the lend-out origin owner is 7; picking 7 here plays the failure sound, alerts
                // and puts the previous inOriginOwnerId back into the select.
                PlayAudio("f");
                // Warns that the two origin owners are the same.
                Alert("相同原货主间不能借调");
                // Restores the last accepted value.
                Q("#in_origin_owner_id").SetValue(inOriginOwnerId);
                // The field keeps its old value.
                return;
            }
            // The field is updated only after the check passes, so it always holds an accepted
            // value.
            inOriginOwnerId = Q("#in_origin_owner_id").GetValue().ToInteger();
        }

        /// <summary>
        /// 借出原货主改变
        /// </summary>
        [Htmlayout.SelectChanged("#out_origin_owner_id")]
        private void onOutOriginOwnerChange()
        {
            // A null value means no option is selected, for example after the select was rebound
            // to an empty list; nothing is changed.
            if (Q("#out_origin_owner_id").GetValue() == null)
            {
                // Nothing to check or refresh.
                return;
            }
            //判断借出原货主和借入原货主是否一致
            if (inOwnerId == outOwnerId && Q("#out_origin_owner_id").GetValue().ToInteger() == inOriginOwnerId)
            {
                // Same rule as onInOriginOwnerChange, mirrored: with equal owners, the lend-out
                // origin owner may not equal inOriginOwnerId.
                PlayAudio("f");
                // Warns that the two origin owners are the same.
                Alert("相同原货主间不能借调");
                // Restores the last accepted lend-out origin owner.
                Q("#out_origin_owner_id").SetValue(outOriginOwnerId);
                // The rows are not refreshed when the change is refused.
                return;
            }

            // After an accepted change, the origin available quantities of the lend-out rows are
            // reloaded for the new origin owner.
            outOriginOwnerId = Q("#out_origin_owner_id").GetValue().ToInteger();
            //重新更新可用量,将现有的货品信息检索查询一遍，如果有没有的则无
            //先将已有的记录列表拿出来
            var detailParams = new List<Object>();
            // Collects one tuple (spec_id, defect, 0) per non-header lend-out row, deleted rows
            // included.
            ForEach((element) =>
            {
                // The third element of each tuple is always 0 here.
                detailParams.Add(new object[] {
                    element.GetData("spec_id",0),
                    element.GetData("defect",0),
                    0
                });
            }, "#out_list>tr:not(.header)");
            // Writes the tuples to the temporary import table that origin_stock_spec_get reads.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));

            // Returns the origin-owner stock for the collected specs in the lend-out warehouse,
            // one row per spec and defect.
            RowSet rows = DB.Rows("origin_stock_spec_get", outOriginOwnerId, outWarehouseId);

            // Loop variables for the key of each stock row.
            int specId = 0;
            // Defect part of the key.
            int defect = 0;
            // Set only when at least one list row matched, and used below to decide whether to
            // clear the selection.
            Element lastTr = null;
            // Each stock row is applied to the list rows with its key.
            foreach (var row in rows)
            {
                // Spec part of the key.
                specId = row["spec_id"].ToInteger();
                // Defect part of the key.
                defect = row["defect"].ToInteger();

                // Several list rows can share one spec and defect (different positions or
                // batches); all of them get the same origin available quantity.
                ForEach((element) =>
                {
                    // The quantity is formatted through Session.Transform with the goods_count
                    // format before display.
                    element.Q("[field='origin_available_num']").SetValue(Session.Transform("goods_count",row["origin_available_num"].ToString()));
                    // Remembers that at least one list row was updated.
                    lastTr = element;
                }, $"#out_list>tr[data-spec_id={specId}][data-defect={defect}]");
            }
            // The selection is cleared only if some row was updated.
            if (lastTr != null)
            {
                // Clears the list selection.
                Q("#out_list").Xcall("unselect_all");
            }
        }

        /// <summary>
        /// 显示复制出库
        /// </summary>
        private void OnShowCopyOut()
        {
            // Shows the copy button only when both owners and both warehouses are equal; called
            // after every owner or warehouse change so the button follows the current selection.
            if (inOwnerId == outOwnerId && inWarehouseId == outWarehouseId)
            {
                // The same owner and warehouse on both sides, so the button is shown.
                Q("#btn_copy_out").SetStyleAttr("display", "block");
            }
            else
            {
                // Any difference hides the button.
                Q("#btn_copy_out").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// 借入货主改变时
        /// </summary>
        [Htmlayout.SelectChanged("#in_owner_id")]
        private void onInOwnerChange()
        {
            //如果借出和借入货主一致，则提示错误
            if (Q("#in_owner_id").GetValue().ToInteger() == outOwnerId && Q("#out_origin_owner_id option") == null)
            {
                // The same-owner rule applies only when the lend-out origin-owner select has no
                // options; when origin owners exist, equal owners are allowed and the origin-owner
                // checks handle the conflict instead.
                PlayAudio("f");
                // Warns that the owners are the same.
                Alert("相同货主间不能借调");
                // Restores the previous borrow-in owner.
                Q("#in_owner_id").SetValue(inOwnerId);
                // Nothing else changes.
                return;
            }

            //判断是否要清空借入列表
            if (Q("#in_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改货主之后, 需要重新选择借入的货品, 是否继续?"))
            {
                // The user declined to drop the existing borrow-in rows, so the previous owner is
                // restored.
                Q("#in_owner_id").SetValue(inOwnerId);
                // The list is kept as it was.
                return;
            }

            //如果没有借调ID说明是新开单则直接清空借入列表
            if (loanId == 0)
            {
                // For a new order the rows are simply removed, since none of them exists in the
                // database yet.
                Q("#in_list").ListViewClear();
            }
            //有借调单ID说明是编辑借调单则直接将借入列表内所有的货品标记为删除
            else
            {
                // For an existing order the rows are only marked deleted, so OrderSave can send a
                // DELETE for each one that has a rec_id.
                S("#in_list >tr:not(.header)").SetAttr("deleted");
            }

            // The field is updated only after the change is accepted.
            inOwnerId = Q("#in_owner_id").GetValue().ToInteger();
            // The origin-owner list depends on the owner, so it is rebound for the new one.
            Q("#in_origin_owner_id").DbBindSelect("sys_origin_owner_by_virtual_owner", inOwnerId);
            // Refreshes the select after rebinding.
            Q("#in_origin_owner_id").Xcall("refresh");
            // Takes the new default origin owner from the rebound select.
            inOriginOwnerId = Q("#in_origin_owner_id").IntegerValue;
            // Cached so the next new order starts with this owner.
            LDB.Cfg["stock_loan_in_owner"] = inOwnerId;

            // The copy button depends on the owner pair.
            OnShowCopyOut();
            // The borrow-in list now has no live rows, so only its total is reset to 0.
            OnUpdateTotal("reset", (int)INOUT_TYPE.IN);
        }

        /// <summary>
        /// 借出货主改变时
        /// </summary>
        [Htmlayout.SelectChanged("#out_owner_id")]
        private void onOutOwnerChange()
        {
            //如果借出和借入货主一致，则提示错误
            if (Q("#out_owner_id").GetValue().ToInteger() == inOwnerId && Q("#in_origin_owner_id option") == null)
            {
                // Mirror of onInOwnerChange: equal owners are refused only when the borrow-in
                // origin-owner select has no options.
                PlayAudio("f");
                // Warns that the owners are the same.
                Alert("相同货主间不能借调");
                // Restores the previous lend-out owner.
                Q("#out_owner_id").SetValue(outOwnerId);
                // Nothing else changes.
                return;
            }

            //判断是否要清空借出列表
            if (Q("#out_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改货主之后, 需要重新选择借出的货品, 是否继续?"))
            {
                // Declined, so the previous owner is restored and the list is kept.
                Q("#out_owner_id").SetValue(outOwnerId);
                // The list is kept as it was.
                return;
            }

            //如果没有借调ID说明是新开单则直接清空借出列表
            if (loanId == 0)
            {
                // New order: the rows are removed outright.
                Q("#out_list").ListViewClear();
            }
            //有借调单ID说明是编辑借调单则直接将借出列表内所有的货品标记为删除
            else
            {
                // Existing order: the rows are marked deleted for OrderSave to send as DELETE.
                S("#out_list >tr:not(.header)").SetAttr("deleted");
            }

            // Accepted, so the field now holds the new owner.
            outOwnerId = Q("#out_owner_id").GetValue().ToInteger();

            //加载借出原货主
            Q("#out_origin_owner_id").DbBindSelect("sys_origin_owner_by_virtual_owner", outOwnerId);
            // Refreshes the select after rebinding.
            Q("#out_origin_owner_id").Xcall("refresh");
            // Takes the new default lend-out origin owner.
            outOriginOwnerId = Q("#out_origin_owner_id").IntegerValue;
            // Cached for the next new order.
            LDB.Cfg["stock_loan_out_owner"] = outOwnerId;

            // Re-evaluates whether the copy button is shown.
            OnShowCopyOut();
            // Only the lend-out total is reset.
            OnUpdateTotal("reset", (int)INOUT_TYPE.OUT);
        }

        /// <summary>
        /// 当借出仓库改变时
        /// </summary>
        [Htmlayout.SelectChanged("#out_warehouse_id")]
        private void OnFromWarehouseChange()
        {
            //判断是否要清空借出列表
            if (Q("#out_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改借出仓库之后, 需要重新选择借出的货品, 是否继续?"))
            {
                // The user kept the current rows, so the select is set back to the stored
                // warehouse.
                Q("#out_warehouse_id").SetValue(outWarehouseId);
                // The list is kept as it was.
                return;
            }
            //如果没有借调ID说明是新开单则直接清空借出列表
            if (loanId == 0)
            {
                // New order: the rows are removed.
                Q("#out_list").ListViewClear();
            }
            //有借调单ID说明是编辑借调单则直接将借出列表内所有的货品标记为删除
            else
            {
                // Existing order: the rows are marked deleted.
                S("#out_list >tr:not(.header)").SetAttr("deleted");
            }

            // The field is updated only once the change is accepted.
            outWarehouseId = Q("#out_warehouse_id").GetValue().ToInteger();

            // The temporary lend-out position menu must list the positions of the new warehouse.
            Q("#mnu_stockout_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", outWarehouseId, (int)ZONE_TYPE.WAREHOUSE_TYPE_NORMAL);

            //将仓库ID保存到缓存中，供下次开单使用
            LDB.Cfg["stock_loan_out_warehouse"] = outWarehouseId;

            // The copy button depends on the warehouse pair.
            OnShowCopyOut();
            // Resets the lend-out total after the list was emptied.
            OnUpdateTotal("reset", (int)INOUT_TYPE.OUT);
        }

        /// <summary>
        /// 当借入仓库改变时
        /// </summary>
        [Htmlayout.SelectChanged("#in_warehouse_id")]
        private void OnToWarehouseChange()
        {
            //判断是否要清空借入列表
            if (Q("#in_list >tr:not([deleted]):not(.header)") != null && !Confirm("更改借入仓库之后, 需要重新选择借入的货品, 是否继续?"))
            {
                // Declined, so the previous borrow-in warehouse is restored.
                Q("#in_warehouse_id").SetValue(inWarehouseId);
                // The list is kept as it was.
                return;
            }
            //如果没有借调ID说明是新开单则直接清空借入列表
            if (loanId == 0)
            {
                // New order: the rows are removed.
                Q("#in_list").ListViewClear();
            }
            //有借调单ID说明是编辑借调单则直接将借入列表内所有的货品标记为删除
            else
            {
                // Existing order: the rows are marked deleted.
                S("#in_list >tr:not(.header)").SetAttr("deleted");
            }

            // The field is updated only after the change is accepted.
            inWarehouseId = Q("#in_warehouse_id").GetValue().ToInteger();

            // Rebinds the borrow-in position menu for the new warehouse.
            Q("#mnu_stockin_temp_position").DbBindList("cfg_warehouse_position_get_by_warehouse_type", inWarehouseId, (int)ZONE_TYPE.WAREHOUSE_TYPE_NORMAL);

            //将仓库ID保存到缓存中，供下次开单使用
            LDB.Cfg["stock_loan_in_warehouse"] = inWarehouseId;

            // Re-evaluates the copy button.
            OnShowCopyOut();
            // Resets the borrow-in total.
            OnUpdateTotal("reset", (int)INOUT_TYPE.IN);
        }

        /// <summary>
        /// 选择库位
        /// </summary>
        [Htmlayout.Click("#btn_sel_pos")]
        private void OnClickPositionSelect(Element e)
        {
            // The button's table tells which list it belongs to, and so which warehouse's
            // positions to offer.
            Element table = e.SelectParent("table");
            // Stays 0 only until one of the branches below sets it.
            int warehouse = 0;

            //判断是借出还是借入，以便弹出正确的库存
            if (table == Q("#out_list"))
            {
                // Lend-out row: positions of the lend-out warehouse.
                warehouse = outWarehouseId;
            }
            else
            {
                // Any other table is treated as the borrow-in list.
                warehouse = inWarehouseId;
            }

            // The row holds the spec_id that the picker filters on.
            Element tr = e.SelectParent("tr");
            // spec_id defaults to 0 when the row has none.
            int specId = tr.GetData("spec_id", 0);

            // The same dictionary is passed to the picker and read back after it returns, so the
            // picker's results (position_no, position_id, expire_date, batch_id) arrive in it.
            Dictionary<String, Object> ret = new Dictionary<string, object>()
                {{"warehouseId",warehouse},
                 {"spec_id",specId}
                 };

            // Lend-out rows ask the picker for stock quantities and detail, because the choice
            // fixes which stock entry is lent.
            if (table == Q("#out_list"))
            {
                // Asks the picker to show stock quantities.
                ret["show_stock_num"] = true; //显示库存数量
                // Asks the picker to show detail.
                ret["show_detail"] = true;//显示明细
            }
            // Both sides are limited to normal warehouse zones.
            ret["show_type"] = (int)ZONE_TYPE.WAREHOUSE_TYPE_NORMAL;

            // Nothing changes unless the picker returns IDOK.
            if (DoModal<PositionSelectWindow, Dictionary<String, Object>>(null, ret) == IDOK)
            {
                //借出的话弹出的数据为详细库存
                if (table == Q("#out_list"))
                {
                    // For a lend-out row the picked entry sets position, expiry and batch
                    // together; the batch id is shown through Session.Transform with the
                    // batch_name format.
                    tr.Q("[field=position_no]").SetValue(ret["position_no"]);
                    // Shows the picked expiry date.
                    tr.Q("[field=expire_date]").SetValue(ret["expire_date"]);
                    // Shows the batch name for the picked batch id.
                    tr.Q("[field=batch_id]").SetValue(Session.Transform("batch_name", ret["batch_id"].ToInteger()));
                    // Marks the row changed.
                    tr.SetAttr("changed", "1");
                    // These data attributes form the row key that OnRefreshGoodsStock matches on,
                    // so they must be set before the refresh below.
                    tr.SetData("position_id", ret["position_id"]);
                    // Stores the expiry date in the row key.
                    tr.SetData("expire_date", ret["expire_date"]);
                    // Stores the batch id in the row key.
                    tr.SetData("batch_id", ret["batch_id"]);

                    // Builds the key of the changed row for the stock refresh.
                    var detailParams = new Dictionary<String, object>();
                    // Spec part of the key.
                    detailParams["spec_id"] = tr.GetData("spec_id", 0);
                    // Position part of the key.
                    detailParams["position_id"] = tr.GetData("position_id", 0);
                    // Expiry part of the key.
                    detailParams["expire_date"] = tr.Field("expire_date").GetValue().ToString();
                    // Batch part of the key.
                    detailParams["batch_id"] = tr.GetData("batch_id", 0);
                    // Defect part of the key.
                    detailParams["defect"] = tr.GetData("defect", 0);

                    // 入库与出库详情SQL语宏参数集
                    var params_ = new List<Object>();
                    // Import tuples for the stock refresh use the form (0, query string of the row
                    // key, 0).
                    params_.Add(new object[] { 0, Window.ToQueryParam(detailParams), 0 });
                    // Reloads available_num for the row's new position, expiry and batch.
                    OnRefreshGoodsStock(params_);
                }
                //借入的话
                else
                {
                    // 入库时，则只设置货位
                    tr.Q("[field=position_no]").SetValue(ret["position_no"]);
                    // A borrow-in row only takes the position; its stock is not reloaded.
                    tr.SetData("position_id", ret["position_id"]);
                }
            }
        }

        /// <summary>
        /// 货品选择库存的变化
        /// </summary>
        [Htmlayout.Click("#btn_sel_expire_date")]
        private void OnExpireDateChange(Element e)
        {
            // The click comes from a button inside a row; without a row there is nothing to edit.
            Element tr = e.SelectParent("tr");
            // No row was found.
            if (tr == null)
            {
                // Nothing to do.
                return;
            }
            // The current position is passed to the picker along with the row's spec, defect and
            // the lend-out owner and warehouse.
            String positionName = tr.Field("position_no").GetValue().ToString();

            // 选择货位库存
            Dictionary<string, Object> ret = new Dictionary<string, object>()
            {
                {"spec_id", tr.GetData("spec_id", 0)},
                {"owner_id", outOwnerId},
                {"spec_no", tr.Field("spec_no").StringValue},
                {"position_no", positionName},
                {"defect", tr.GetData("defect", 0)},
                {"warehouse_id",outWarehouseId}
            };
            // The picker writes expire_date, position_id and position_no back into ret when it
            // returns IDOK.
            if (DoModal<ExpireDateSelectWindow, Dictionary<string, Object>>(null, ret) == IDOK)
            {
                // 重置该行该字段内容
                tr.SetData("expire_date", ret["expire_date"]).SetData("position_id", ret["position_id"]).SetAttr("changed", "1");
                // Shows the picked expiry date.
                tr.Q("[field='expire_date']").SetValue(ret["expire_date"].ToString());
                // Shows the picked position.
                tr.Q("[field='position_no']").SetValue(ret["position_no"]);

                // Builds the row key for the stock refresh.
                var detailParams = new Dictionary<String, object>();
                // Spec part of the key.
                detailParams["spec_id"] = tr.GetData("spec_id", 0);
                // Position part of the key.
                detailParams["position_id"] = tr.GetData("position_id", 0);
                // Expiry part of the key.
                detailParams["expire_date"] = tr.Field("expire_date").StringValue;
                // Batch part of the key.
                detailParams["batch_id"] = tr.GetData("batch_id", 0);
                // Defect part of the key.
                detailParams["defect"] = tr.GetData("defect", 0);

                // 入库与出库详情SQL语宏参数集
                var params_ = new List<Object>();
                // One import tuple in the refresh format (0, key, 0).
                params_.Add(new object[] { 0, Window.ToQueryParam(detailParams), 0 });
                // Reloads the available quantity for the new stock entry.
                OnRefreshGoodsStock(params_);
            }
        }

        /// <summary>
        /// 重新更改指定的商品库存
        /// </summary>
        private void OnRefreshGoodsStock(List<Object> detailParams)
        {
            // Expects tuples of the form (0, query string of spec_id, position_id, expire_date,
            // batch_id, defect, 0) and writes them to the temporary import table for the stock
            // query.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            // 获取刷新后的单品库存
            RowSet rows = DB.Rows("stock_spec_detail_get_stock", outWarehouseId);
            // Each returned stock row is applied to its list row.
            foreach (Row row in rows)
            {
                // Spec part of the row key.
                int spec_id = row["spec_id"].ToInteger();
                // Position part of the row key.
                int position_id = row["position_id"].ToInteger();
                // Batch part of the row key.
                int batch_id = row["batch_id"].ToInteger();
                // Expiry part of the row key; it is quoted in the selector below because it is a
                // string.
                string expire_date = row["expire_date"].ToString();
                // Defect part of the row key.
                int defect = row["defect"].ToInteger();

                // Matches the live (not deleted) lend-out row with all five key attributes equal
                // to the stock row.
                Element tr = Q(String.Format("#out_list > tr[data-spec_id={0}][data-position_id={1}][data-batch_id={2}][data-expire_date='{3}'][data-defect={4}]:not([deleted])", spec_id, position_id, batch_id, expire_date, defect));
                if (tr == null)
                {
                    return;
                }
                // Writes the fresh available quantity into the row.
                tr.Field("available_num").SetValue(row["available_num"].ToString());
            }
        }

        /// <summary>
        /// Records the UID of the last edited cell in either list; OnClickApplyAll looks the
        /// element up again by this UID to get the field name and value to spread.
        /// </summary>
        [Htmlayout.LostFocus("#in_list > tr [field],#out_list > tr [field]")]
        private void OnLostFocus(Element el)
        {
            // Remembers the edited cell.
            lastChangeUid = el.UID;
        }

        /// <summary>
        /// 数量改变
        /// </summary>
        /// <param name="e"></param>
        [Htmlayout.EditValueChanged("[field=num]")]
        private void OnNumChange(Element e)
        {
            // The edited cell's row holds both the num and the box_num cells.
            Element tr = e.SelectParent("tr");

            // A cell flagged invalid resets both quantities to 0, unless its text is exactly "0",
            // which is accepted even when flagged.
            if (tr.Q("td[field='num'][invalid]") != null && !tr.Field("num").StringValue.Equals("0"))
            {
                // Resets the quantity.
                tr.Field("num").SetValue(0);
                // Resets the box count.
                tr.Field("box_num").SetValue(0);
                // Warns that the quantity is not valid.
                Alert("数量不合法，请重新输入！");
                // No stock check and no total update.
                return;
            }

            // Colours the row red when the new quantity is above available_num.
            CheckStockAvalable(tr);

            // Marks the row changed.
            tr.SetAttr("changed", "1");

            // 根据件数换算规则，自动更改箱数
            String boxNum = UtilsFunction.NumRatioBox(tr, tr.Field("num").DecimalValue, showSpecificNum);
            // Skipped when no box count came back.
            if (!String.IsNullOrEmpty(boxNum))
            {
                // Shows the box count.
                tr.Field("box_num").SetValue(boxNum);
            }
            // Recomputes both totals from all live rows.
            OnUpdateTotal("all");
        }

        /// <summary>
        /// 箱数改变
        /// </summary>
        /// <param name="e"></param>
        [Htmlayout.EditValueChanged("[field=box_num]")]
        private void OnBoxNumChange(Element e)
        {
            // The edited cell's row holds both the num and the box_num cells.
            Element tr = e.SelectParent("tr");
            // Same rule as OnNumChange: a flagged box count other than "0" resets both cells to 0.
            if (tr.Q("td[field='box_num'][invalid]") != null && !tr.Field("box_num").StringValue.Equals("0"))
            {
                // Resets the quantity.
                tr.Field("num").SetValue(0);
                // Resets the box count.
                tr.Field("box_num").SetValue(0);
                // Warns that the box count is not valid.
                Alert("箱数不合法，请重新输入！");
                // No conversion and no total update.
                return;
            }
            // 根据除数规则，自动更改件数
            String num = UtilsFunction.BoxRatioNum(tr, tr.Field("box_num").DecimalValue);
            // An empty result leaves the unit count untouched.
            if (String.IsNullOrEmpty(num))
            {
                // The row is not marked changed and the totals are not updated.
                return;
            }
            // Shows the unit count.
            tr.Field("num").SetValue(num);
            // Marks the row changed.
            tr.SetAttr("changed", "1");
            // Checks the new unit count against available stock.
            CheckStockAvalable(tr);
            // Recomputes both totals.
            OnUpdateTotal("all");
        }

        /// <summary>
        /// 检查单品可用库存
        /// </summary>
        /// <param name="tr"></param>
        private void CheckStockAvalable(Element tr)
        {
            // Callers may pass null, for example when no row was added.
            if (tr == null)
            {
                // Nothing to check.
                return;
            }
            // Skipped when either quantity cell is flagged invalid or when the row has no
            // available_num cell, so only rows that carry stock figures are coloured.
            if (tr.Exists("td [field='num'][invalid]") || tr.Exists("td[field='box_num'][invalid]") || !tr.Exists("td[field='available_num']"))
            {
                // The row colour is left as it was.
                return;
            }
            // Compares the row's unit count with its available quantity.
            Decimal currentNum = tr.Field("num").DecimalValue;
            // Available quantity shown in the row.
            Decimal stockNum = tr.Field("available_num").DecimalValue;
            // Example: num 12 with available_num 10 turns the row red; num 10 turns it white
            // again.
            if (currentNum > stockNum)
            {
                // Above available stock.
                tr.SetStyleAttr("background", "red");
            }
            else
            {
                // Within available stock.
                tr.SetStyleAttr("background", "white");
            }
        }

        /// <summary>
        /// 将终端选择的单品添加到界面明细不中
        /// </summary>
        /// <param name="pars"></param>
        private void OutAddSpecToList(ref Dictionary<String, Object> pars)
        {
            // 选择模式类型: the picker's mode, its default 0 when none was given to it
            int mode = pars.ContainsKey("mode") ? pars["mode"].ToInteger() : 0;

            // Tuples of the form (rec_id, num), one per picked stock entry.
            var detailPars = new List<object>();
            RowSet rows = null;
            // recIds and numArr are parallel lists from the picker, and index i of one belongs to
            // index i of the other. Each entry written is [rec_id, num].
            for (int i = 0; i < (pars["recIds"] as List<long>).Count; i++)
            {
                // recIds arrives as a List<long> from the picker, while numArr holds plain objects
                // that are converted to decimal.
                long rec_id = (pars["recIds"] as List<long>)[i];
                // Quantity for the same index.
                Decimal num = (pars["numArr"] as List<object>)[i].ToDecimal();
                detailPars.Add(new object[] { rec_id, num });
            }
            // Writes the picks to the temporary import table that the next query reads.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailPars));

            // Expands the picks into stock rows for the given mode and the current lend-out origin
            // owner.
            rows = DB.Rows("stock_spec_select_mode_multi", mode, outOriginOwnerId);

            // Target list for the lend-out rows.
            Element listView = Q("#out_list");
            // Template row cloned for each new entry.
            Element outTemplate = Q("#out_template >tr");
            // Ends as the last row added or merged; the selection is cleared only when it is set.
            Element currentTr = null;

            // Loop variables for the row key.
            int specId;
            int defect;
            int batchId;
            int positionId;
            string expireDate;

            // Collects each row key for one stock refresh after the loop.
            var params_ = new List<object>(); // 获取刷新后的单品库存

            // Each returned stock row is added or merged.
            foreach (Row r in rows)
            {
                // Spec part of the key.
                specId = r["spec_id"].ToInteger();
                // Batch part of the key.
                batchId = r["batch_id"].ToInteger();
                // Expiry part of the key.
                expireDate = r["expire_date"].ToString();
                // Defect part of the key.
                defect = r["defect"].ToInteger();
                // Position part of the key.
                positionId = r["position_id"].ToInteger();
                // Key used for the refresh tuple.
                var ret = new Dictionary<string, Object>();
                ret["spec_id"] = specId;
                ret["position_id"] = positionId;
                ret["expire_date"] = expireDate;
                ret["batch_id"] = batchId;
                ret["defect"] = defect;
                // Refresh tuple in the (0, key, 0) format.
                params_.Add(new object[]{0, Window.ToQueryParam(ret), 0});

                // The selector has no :not([deleted]), so a matching row that was marked deleted
                // is found too and is revived further down.
                Element result = Q(String.Format("#out_list>tr[data-spec_id={0}][data-position_id={1}][data-batch_id={2}][data-expire_date='{3}'][data-defect={4}]", specId, positionId, batchId, expireDate, defect));
                // No row has this key yet.
                if (result == null)
                {
                    // New rows get rec_id 0, which OrderSave sends as INSERT.
                    Element tr = outTemplate.Clone();
                    tr.AppendTo(listView)
                        .Bind(r, string.Empty, "stock_spec_select_mode_multi")
                        .SetAttr("rec_id", 0)
                        .SetAttr("changed", "1");
                    // The box count is derived from the picked quantity.
                    String boxNum = UtilsFunction.NumRatioBox(tr, r["num"].ToDecimal(), showSpecificNum);
                    // Shows the box count.
                    tr.Field("box_num").SetValue(boxNum);
                    // Remembers the last row touched.
                    currentTr = tr;
                }
                else
                {
                    // An existing row adds the picked quantity: 3 already listed plus 2 picked
                    // gives 5.
                    decimal num = result.Q("[field='num']").GetValue().ToDecimal() + r["num"].ToDecimal();
                    // Writes the merged quantity.
                    result.Q("[field='num']").SetValue(num);

                    // Recomputes the box count for the merged quantity.
                    String boxNum = UtilsFunction.NumRatioBox(result, num, showSpecificNum);
                    // Shows the box count.
                    result.Field("box_num").SetValue(boxNum);
                    // Clearing deleted makes the row live again and changed marks it for UPDATE on
                    // save.
                    result.RemoveAttr("deleted").SetAttr("changed", "1");
                    // Remembers the last row touched.
                    currentTr = result;
                }
                // Colours each added or merged row against its stock.
                CheckStockAvalable(currentTr);
            }
            // Fills available_num for every added or merged row in one query.
            OnRefreshGoodsStock(params_);
            if (currentTr != null)
            {
                // Clears the selection once rows were added.
                listView.Xcall("unselect_all");
            }
            // Recomputes both totals.
            OnUpdateTotal("all");
        }

        /// <summary>
        /// Adds the goods picked for the borrow-in side. specids and nums are parallel lists, so
        /// index i of one belongs to index i of the other.
        /// </summary>
        private void InAddSpecToList(ref Dictionary<String, Object> pars)
        {
            // Filled by the query below.
            RowSet rows = null;

            // Tuples of the form (spec_id, num).
            var detailPars = new List<Object>();

            // One tuple per picked spec.
            for (int i = 0; i < (pars["specids"] as List<Object>).Count; i++)
            {
                // Spec id for this index.
                int specId = ((pars["specids"] as List<Object>))[i].ToInteger();
                // Quantity for the same index.
                Decimal num = ((pars["nums"] as List<Object>))[i].ToDecimal();
                // Stores the pair for the import table.
                detailPars.Add(new object[] { specId, num });
            }

            // Writes the picks to the temporary import table that goods_spec_get2 reads.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailPars));

            // Returns one row per picked spec with its goods details and quantity.
            rows = DB.Rows("goods_spec_get2");

            // Target list for the borrow-in rows.
            Element listView = Q("#in_list");
            // Template row cloned for each new spec.
            Element inTemplate = Q("#in_template >tr");
            // Last row added or merged.
            Element currentTr = null;

            // Spec of the current row.
            int spec_id = 0;
            // Each returned spec is added or merged.
            foreach (Row r in rows)
            {
                // Borrow-in rows start with no position, batch or expiry, and a fixed defect text,
                // before binding.
                r["position_id"] = 0;
                r["batch_no"] = string.Empty;
                r["expire_date"] = string.Empty;
                r["defect"] = "正品";

                // Spec id used to find an existing row.
                spec_id = r["spec_id"].ToInteger();
                // Matches on spec_id alone, deleted rows included, so a spec already listed is
                // merged into its first row whatever its position or batch.
                Element result = listView.Q(String.Format("tr[data-spec_id={0}]", spec_id));
                // This spec is not listed yet.
                if (result == null)
                {
                    // New row from the template.
                    Element tr = inTemplate.Clone();
                    tr.AppendTo(listView)
                        .Bind(r, string.Empty, "goods_spec_get2")
                        .SetAttr("rec_id", 0)
                        .SetAttr("changed", "1");
                    // Data defaults match the display values set above: defect 0, no position, no
                    // batch.
                    tr.SetData("defect", 0).SetData("position_id", 0).SetData("batch_no", string.Empty);
                    // Remembers the last row touched.
                    currentTr = tr;
                }
                else
                {
                    // Merged quantity: existing 4 plus picked 6 gives 10.
                    decimal num = result.Q("[field='num']").GetValue().ToDecimal() + r["num"].ToDecimal();
                    // Writes the merged quantity.
                    result.Q("[field='num']").SetValue(num);
                    // Recomputes the box count.
                    String boxNum = UtilsFunction.NumRatioBox(result, num, showSpecificNum);
                    // Shows the box count.
                    result.Field("box_num").SetValue(boxNum);
                    // Revives the row if it was marked deleted and marks it changed.
                    result.RemoveAttr("deleted").SetAttr("changed", "1");
                    // Remembers the last row touched.
                    currentTr = result;
                }
                // Set on every pass, so the selection is cleared once per spec.
                if (currentTr != null)
                {
                    // Clears the selection.
                    listView.Xcall("unselect_all");
                }
                // Only rows with an available_num cell are coloured.
                CheckStockAvalable(currentTr);
            }
            // Recomputes both totals.
            OnUpdateTotal("all");
        }

        /// <summary>
        /// 复制出库的商品
        /// </summary>
        [Htmlayout.Click("#btn_copy_out")]
        private void OnClickCopyOut()
        {
            // Copies the live lend-out rows into the borrow-in list; the button is shown only when
            // both owners and warehouses match.
            Element goodsList = Q("#in_list");
            // The header row counts as a child, so more than one child means the borrow-in list
            // has rows to lose.
            if (goodsList.ChildrenCount > 1)
            {
                // The user can cancel before anything is removed.
                if (!Confirm("复制借出列表将清除当前借入列表，确认复制吗？"))
                {
                    // Nothing is copied.
                    return;
                }
            }

            //清空当前借入列表
            if (loanId == 0)
            {
                // New order: the borrow-in rows are removed.
                goodsList.ListViewClear();
            }
            else
            {
                // Existing order: every borrow-in row is marked deleted.
                goodsList.S("tr:not(.header)").SetAttr("deleted");
                // Quantities are zeroed too, so these rows add nothing to any count.
                goodsList.S("[field='num']").SetValue(0);
            }

            // Template row for the copies.
            Element goodsTr = Q("#in_template >tr");
            // Every live non-header row is copied; rows marked deleted are skipped. Each copy
            // becomes a new row with rec_id 0.
            Q("#out_list").ForEach(element =>
            {
                // Copies the row's key data and the ratio data needed by NumRatioBox and
                // BoxRatioNum.
                Element tr = goodsTr.Clone();
                tr.AppendTo(goodsList)
                    .SetAttr("rec_id", 0)
                    .SetAttr("changed", "1")
                    .SetData("spec_id", element.GetData("spec_id", 0))
                    .SetData("position_id", element.GetData("position_id", 0))
                    .SetData("defect", element.GetData("defect", 0))
                    .SetData("batch_id", element.GetData("batch_id", 0))
                    .SetData("unit_ratio", element.GetData("unit_ratio", string.Empty))
                    .SetData("aux_unit_ratio", element.GetData("aux_unit_ratio", string.Empty));

                // Copies the visible fields one by one from the lend-out row.
                tr.Field("spec_no").SetValue(element.Field("spec_no").StringValue);
                tr.Field("goods_no").SetValue(element.Field("goods_no").StringValue);
                tr.Field("goods_name").SetValue(element.Field("goods_name").StringValue);
                tr.Field("brand_id").SetValue(element.Field("brand_id").StringValue);
                tr.Field("spec_code").SetValue(element.Field("spec_code").StringValue);
                tr.Field("spec_name").SetValue(element.Field("spec_name").StringValue);
                tr.Field("barcode").SetValue(element.Field("barcode").StringValue);
                tr.Field("position_no").SetValue(element.Field("position_no").StringValue);
                // The lend-out batch_id cell shows the batch name, so its text goes into the
                // borrow-in batch_no field.
                tr.Field("batch_no").SetValue(element.Field("batch_id").GetText());
                tr.Field("expire_date").SetValue(element.Field("expire_date").StringValue);
                tr.Field("defect").SetValue(element.Field("defect").StringValue);
                // Carries over the lent quantity as the borrowed quantity.
                tr.Field("num").SetValue(element.Field("num").StringValue);
                tr.Field("base_unit").SetValue(element.Field("base_unit").StringValue);

                tr.Field("unit_ratio").SetValue(element.Field("unit_ratio").StringValue);
                // The box count is copied as text, not recomputed.
                tr.Field("box_num").SetValue(element.Field("box_num").GetText());
                // Copies the remark.
                tr.Field("remark").SetValue(element.Field("remark").StringValue);
            }, "tr:not([deleted]):not(.header)");
            // Recomputes both totals after the copy.
            OnUpdateTotal("all");
        }

        /// <summary>
        /// 添加货品明细
        /// </summary>
        /// <param name="e"></param>
        [Htmlayout.Click("#btn_out_add,#btn_in_add")]
        private void OnClickAdd(Element e)
        {
            // Set below to the side whose button was clicked.
            int inoutType = 0;
            if (e == Q("#btn_out_add"))
            {
                // The lend-out picker needs both a warehouse and an owner.
                if (outWarehouseId == 0)
                {
                    // Failure sound before the alert.
                    PlayAudio("f");
                    // Asks for the lend-out warehouse.
                    Alert("请选择借出仓库");
                    // The picker is not opened.
                    return;
                }
                // No lend-out owner chosen.
                if (outOwnerId == 0)
                {
                    // Failure sound before the alert.
                    PlayAudio("f");
                    // Asks for the lend-out owner.
                    Alert("请选择借出货主");
                    // The picker is not opened.
                    return;
                }
                // The lend-out side is chosen.
                inoutType = (int)INOUT_TYPE.OUT;
            }
            else
            {
                // The borrow-in picker needs the same two choices on its side.
                if (inWarehouseId == 0)
                {
                    // Failure sound before the alert.
                    PlayAudio("f");
                    // Asks for the borrow-in warehouse.
                    Alert("请选择借入仓库");
                    // The picker is not opened.
                    return;
                }
                // No borrow-in owner chosen.
                if (inOwnerId == 0)
                {
                    // Failure sound before the alert.
                    PlayAudio("f");
                    // Asks for the borrow-in owner.
                    Alert("请选择借入货主");
                    // The picker is not opened.
                    return;
                }
                // The borrow-in side is chosen.
                inoutType = (int)INOUT_TYPE.IN;
            }

            // 添加单品
            Dictionary<String, Object> ret = new Dictionary<String, Object>();
            // Owner and warehouse of the chosen side go to the picker.
            ret["owner_id"] = inoutType == (int)INOUT_TYPE.OUT ? outOwnerId : inOwnerId;
            // Warehouse of the chosen side.
            ret["warehouse_id"] = inoutType == (int)INOUT_TYPE.OUT ? outWarehouseId : inWarehouseId;
            // Allows several items to be picked.
            ret["multiple"] = 1;
            // Asks for defect 0 items.
            ret["defect"] = 0;
            // The two sides use different pickers and different result formats.
            if (inoutType == (int)INOUT_TYPE.OUT)
            {
                // The stock picker fills recIds, numArr and optionally mode into ret, which
                // OutAddSpecToList reads.
                ret["show_mode"] = true;
                // A cancelled picker adds nothing.
                if (DoModal<WareSpecSelectWindow, Dictionary<String, Object>>(null, ret) != IDOK) { return; }
                // Adds the picked stock entries to the lend-out list.
                OutAddSpecToList(ref ret);
            }
            else
            {
                // The goods picker is given the side type as mode and fills specids and nums,
                // which InAddSpecToList reads.
                ret["mode"] = inoutType;
                // A cancelled picker adds nothing.
                if (DoModal<GoodsSpecSelectWindow, Dictionary<String, Object>>(null, ret) != IDOK) { return; }
                // Adds the picked goods to the borrow-in list.
                InAddSpecToList(ref ret);
            }
        }

        /// <summary>
        /// 应用到所有按钮
        /// </summary>
        /// <param name="e"></param>
        [Htmlayout.Click("#btn_out_apply_all,#btn_in_apply_all")]
        private void OnClickApplyAll(Element e)
        {
            // Looks up the last edited cell by the UID that OnLostFocus stored; null when nothing
            // was edited yet or the element no longer exists.
            Element tmp = Element.ElementByUID(this.Hwnd(true), lastChangeUid);
            // No edited cell to copy from.
            if (tmp == null)
            {
                // Nothing is applied.
                return;
            }
            // The button chooses the target list, whichever list the edited cell came from.
            Element listView = null;
            if (e == Q("#btn_out_apply_all"))
            {
                // Lend-out button.
                listView = Q("#out_list");
            }
            else
            {
                // Borrow-in button.
                listView = Q("#in_list");
            }

            // The edited cell's field name chooses how the value is spread.
            string field = tmp.Attr("field");
            // The element has no field attribute.
            if (field == null)
            {
                // Nothing is applied.
                return;
            }
            // 如果是备注的应用到所有
            if (field.Equals("remark"))
            {
                // Remarks are copied as text to every live row of the target list.
                listView.S($"tr:not([deleted]):not(.header) [field={field}]")
                    .SetValue(tmp.GetValue());
                // Nothing else is changed for remarks.
                return;
            }

            // 如果是入库基本信息的应用到所有
            if (listView == Q("#in_list"))
            {
                // On the borrow-in list, batch, expiry and position are set both as visible text
                // and as row data with the same name; on the lend-out list these fields are not
                // spread.
                if (field.Equals("batch_no") || field.Equals("expire_date") || field.Equals("position_no"))
                {
                    // Cells of this field in all live rows.
                    var qlist = listView.S($"tr:not([deleted]):not(.header) [field={field}]");
                    // 设置批次、有效期、货位可见的内容
                    qlist.SetValue(tmp.GetValue());
                    // 设置批次、有效期、货位数据
                    listView.S("tr:not([deleted]):not(.header)").SetData(field, tmp.GetValue());
                    // 设置库位ID
                    if (field.Equals("position_no"))
                    {
                        // Position also needs the source row's position_id, which the visible text
                        // does not carry.
                        Element trLoan = tmp.SelectParent("tr");
                        // Copies the source row's position_id to all live rows.
                        listView.S("tr:not([deleted]):not(.header)").SetData("position_id", trLoan.GetData("position_id", 0));
                    }
                    // Done for these three fields.
                    return;
                }
            }
            // 如果是数量、箱数
            if (field.Equals("num") || field.Equals("box_num"))
            {
                // Example: a source value of 24 in num sets 24 in every live row, then each row
                // recomputes its own box_num from its own ratio.
                Decimal tmpNum = tmp.GetValue().ToDecimal();
                // Each live row takes the value.
                listView.ForEach(element =>
                {
                    // Writes the source value into the same field.
                    element.Q("[field=" + field + "]").SetValue(tmpNum.ToString());
                    if (field.Equals("num"))
                    {
                        // Only a unit count change needs the stock check.
                        CheckStockAvalable(element);
                    }

                    // 刷新箱数
                    if (field.Equals("num"))
                    {
                        // Unit count set, so the box count is derived.
                        string boxNum = UtilsFunction.NumRatioBox(element, tmpNum, showSpecificNum);
                        // Skipped when no box count came back.
                        if (!String.IsNullOrEmpty(boxNum))
                        {
                            // Shows the box count.
                            element.Field("box_num").SetValue(boxNum);
                        }
                    }
                    else // 刷新数量
                    {
                        // Box count set, so the unit count is derived.
                        string num = UtilsFunction.BoxRatioNum(element, tmpNum);
                        // Skipped when no unit count came back.
                        if (!String.IsNullOrEmpty(num))
                        {
                            // Shows the unit count.
                            element.Field("num").SetValue(num);
                        }
                    }
                }, "tr:not([deleted]):not(.header)");
                listView.S("#tr:not([deleted]):not(.header)").SetAttr("changed", "1");
                // Recomputes both totals.
                OnUpdateTotal("all");
            }
        }

        /// <summary>
        /// 移除
        /// </summary>
        /// <param name="e"></param>
        [Htmlayout.Click("#btn_in_delete,#btn_out_delete")]
        [DblClickTR("#out_list,#in_list")]
        private void OnClickDelete(Element e)
        {
            // The delete buttons pick their list; for a double-click on a list row, the event
            // element itself is used as the list.
            Element goodsList = null;
            if (e == Q("#btn_out_delete"))
            {
                // Lend-out delete button.
                goodsList = Q("#out_list");
            }
            else if (e == Q("#btn_in_delete"))
            {
                // Borrow-in delete button.
                goodsList = Q("#in_list");
            }
            else
            {
                // Double-click case.
                goodsList = e;
            }

            // At least one checked row is required.
            if (goodsList.Q("tr:checked") == null)
            {
                // Asks the user to select rows.
                Alert("请选择单品");
                // Nothing is deleted.
                return;
            }

            // The user can still cancel here.
            if (!Confirm("确定要删除所选单品吗?"))
            {
                // Nothing is deleted.
                return;
            }

            // Subtracts the checked rows' quantities from the displayed count before they are
            // zeroed or destroyed.
            OnUpdateTotal("delete", e == Q("#btn_out_delete") ? (int)INOUT_TYPE.OUT : (int)INOUT_TYPE.IN);

            // Visits each checked non-header row.
            goodsList.ForEach((element) =>
            {
                //有借调单编辑页的说明是已有借调单，则标记为删除
                if (loanId > 0)
                {
                    // For a saved order the row stays in the list as deleted, unchecked and with
                    // num 0, so OrderSave can send its DELETE.
                    element.SetAttr("deleted").SetState(0, ElementState.STATE_CHECKED)
                    .Field("num").SetValue(0);
                }
                //没借调单编辑页的说明是新开借调单的，则将其删除
                else
                {
                    // For a new order the row is only tagged here and destroyed right after the
                    // loop.
                    element.SetAttr("bdeleted");
                }
            }, "tr:not(.header):checked");

            // Removes the tagged rows in one call, after the loop has finished visiting them.
            goodsList.TrDestroy("tr[bdeleted]");
            // Recomputes both totals from the remaining live rows.
            OnUpdateTotal("all");
        }

        /// <summary>
        /// 清空列表
        /// </summary>
        /// <param name="e"></param>
        [Htmlayout.Click("#btn_out_clear,#btn_in_clear")]
        private void OnClickClear(Element e)
        {
            // Set below to the list of the clicked button.
            Element listView = null;
            // Confirmation text for that list.
            string msg = string.Empty;
            // Passed to OnUpdateTotal("reset") to pick which count is zeroed.
            int inout_type = 0;

            // Lend-out clear button.
            if (e == Q("#btn_out_clear"))
            {
                // Lend-out list.
                listView = Q("#out_list");
                // Confirmation for the lend-out list.
                msg = "确定要清空借出货品列表吗？";
            }
            else
            {
                // Any other button clears the borrow-in list.
                listView = Q("#in_list");
                // Confirmation for the borrow-in list.
                msg = "确定要清空借入货品列表吗？";
                // Borrow-in side.
                inout_type = (int)INOUT_TYPE.IN;
            }

            // The user can cancel before anything is removed.
            if (!Confirm(msg))
            {
                // Nothing is cleared.
                return;
            }

            //没借调单编辑页的说明是新开借调单的，则将其删除
            if (loanId == 0)
            {
                // New order: the rows are removed.
                listView.ListViewClear();
            }
            //有借调单编辑页的说明是已有借调单，则标记为删除
            else
            {
                // Existing order: every row is marked deleted.
                listView.S("tr:not(.header)").SetAttr("deleted");
                // Quantities are zeroed as well.
                listView.S("[field='num']").SetValue(0);
            }
            // Zeroes the count of the cleared side.
            OnUpdateTotal("reset", inout_type);
        }

        /// <summary>
        /// 保存借调单明细列表
        /// </summary>
        private bool OrderSave(int isSubmit)
        {
            // Checks run in order and the first failure stops the save with the failure sound and
            // an alert; nothing is written until all of them pass.
            if (type < 0)
            {
                // Failure sound before the alert.
                PlayAudio("f");
                // Asks for the loan type.
                Alert("请选择借调类型");
                // The order is not saved.
                return false;
            }

            // The borrow-in owner is required.
            if (inOwnerId == 0)
            {
                // Failure sound before the alert.
                PlayAudio("f");
                // Asks for the borrow-in owner.
                Alert("请选择借入货主");
                // The order is not saved.
                return false;
            }

            // The lend-out owner is required.
            if (outOwnerId == 0)
            {
                // Failure sound before the alert.
                PlayAudio("f");
                // Asks for the lend-out owner.
                Alert("请选择借出货主");
                // The order is not saved.
                return false;
            }

            // Equal owners are refused only when there are no origin owners to tell the two sides
            // apart.
            if (inOwnerId == outOwnerId && Q("#out_origin_owner_id option") == null)
            {
                // Failure sound before the alert.
                PlayAudio("f");
                // Warns that the owners are the same.
                Alert("借入货主和借出货主不能相同");
                // The order is not saved.
                return false;
            }

            // The lend-out warehouse is required.
            if (outWarehouseId == 0)
            {
                // Failure sound before the alert.
                PlayAudio("f");
                // Asks for the lend-out warehouse.
                Alert("请选择借出仓库");
                // The order is not saved.
                return false;
            }

            // The borrow-in warehouse is required.
            if (inWarehouseId == 0)
            {
                // Failure sound before the alert.
                PlayAudio("f");
                // Asks for the borrow-in warehouse.
                Alert("请选择借入仓库");
                // The order is not saved.
                return false;
            }

            // These locals hide the fields of the same name and read the selects as they are now.
            int inOriginOwnerId = Q("#in_origin_owner_id").IntegerValue;
            int outOriginOwnerId = Q("#out_origin_owner_id").IntegerValue;
            // Equal origin owners are refused only when non-zero: 0 and 0 (no origin owner)
            // passes, 7 and 7 fails.
            if (inOriginOwnerId == outOriginOwnerId && outOriginOwnerId != 0)
            {
                // Failure sound before the alert.
                PlayAudio("f");
                // Warns that the origin owners are the same.
                Alert("借入原货主和借出原货主不能相同");
                // The order is not saved.
                return false;
            }

            // Runs the page's own field validation, for the whole page.
            if (!Validate(null, true))
            {
                // The order is not saved.
                return false;
            }
            // 导入表的SQL语宏参数集，包含输出的单品
            var detailParams = new List<Object>();

            // Any row check below throws AlertException out of the ForEach; the catch shows the
            // message and returns false before anything is written.
            try
            {
                // 处理输出明细
                ForEach((element) =>
                {
                    // 检查库存
                    Decimal storeNum = element.Q("td[field='available_num']").GetValue().ToDecimal();
                    // Lend-out rows must satisfy 0 < num ≤ available_num. With 8 available, 9
                    // fails and 8 passes.
                    Decimal outNum = element.Q("td[field='num']").GetValue().ToDecimal();
                    if (outNum <= 0)
                    {
                        // Highlights the failing row.
                        element.SetStyleAttr("background", "red");
                        // Failure sound before the exception.
                        PlayAudio("f");
                        // Stops on a zero or negative quantity.
                        throw new AlertException("借调数量必须大于零");
                    }
                    // More than the available stock.
                    if (outNum > storeNum)
                    {
                        // Highlights the failing row.
                        element.SetStyleAttr("background", "red");
                        // Failure sound before the exception.
                        PlayAudio("f");
                        // Stops on a quantity above stock.
                        throw new AlertException("不能大于库存数量");
                    }


                    // Under the real loan type, goods with serial-number tracking are refused.
                    if (type == (int)SHIP_ORDER_TYPE.TYPE_REAL)
                    {
                        // The row's goods use serial numbers.
                        if (element.GetData("is_sn_enable", 0) == (int)GOODS_EXIST_BOOL.GOODS_EXIST_BOOL_TRUE)
                        {
                            // Highlights the failing row.
                            element.SetStyleAttr("background", "red");
                            // Failure sound before the exception.
                            PlayAudio("f");
                            // Stops on goods with serial numbers.
                            throw new AlertException("货品启用序列号管理,不支持快速借调");
                        }
                    }

                    //保存stock_loan_detail的字段属性数据
                    var inputs = element.Inputs("[field]:not([not_update]):not([not_insert])");
                    // Marks the row as the lend-out side.
                    inputs["inout_type"] = (int)INOUT_TYPE.OUT;
                    // Adds the spec from the row data.
                    inputs["spec_id"] = element.GetData("spec_id", 0);
                    // Adds the defect from the row data.
                    inputs["defect"] = element.GetData("defect", 0);
                    // Adds the batch from the row data.
                    inputs["batch_id"] = element.GetData("batch_id", 0);
                    // Adds the position from the row data.
                    inputs["position_id"] = element.GetData("position_id", 0);

                    // rec_id 0 marks a row that is not in the database yet.
                    if (element.RecId() == 0)
                    {
                        // New rows are sent as (spec_id, fields, INSERT).
                        detailParams.Add(new object[]{
                        element.GetData("spec_id", 0),//用于导入的条件
                        Window.ToQueryParam(inputs),// detail 字段参数
                        (int)LIST_MODE.INSERT
                        });
                    }
                    else
                    {
                        // Saved rows are sent as (rec_id, fields, UPDATE).
                        detailParams.Add(new object[]{
                        element.RecId(),//用于导入的条件
                        Window.ToQueryParam(inputs),// detail 字段参数
                        (int)LIST_MODE.UPDATE
                        });
                    }

                }, "#out_list > tr:not([deleted]):not(.header)");

                // 处理输入
                ForEach((element) =>
                {
                    // Borrow-in rows only need a positive quantity; no stock limit applies to
                    // them.
                    Decimal outNum = element.Q("td[field='num']").GetValue().ToDecimal();
                    if (outNum <= 0)
                    {
                        // Highlights the failing row.
                        element.SetStyleAttr("background", "red");
                        // Failure sound before the exception.
                        PlayAudio("f");
                        // Stops on a zero or negative quantity.
                        throw new AlertException("借调数量必须大于零");
                    }

                    //校验是否启用了序列号管理
                    if (type == (int)SHIP_ORDER_TYPE.TYPE_REAL)
                    {
                        // The same serial-number rule as on the lend-out side.
                        if (element.GetData("is_sn_enable", 0) == (int)GOODS_EXIST_BOOL.GOODS_EXIST_BOOL_TRUE)
                        {
                            // Highlights the failing row.
                            element.SetStyleAttr("background", "red");
                            // Failure sound before the exception.
                            PlayAudio("f");
                            // Stops on goods with serial numbers.
                            throw new AlertException("货品启用序列号管理,不支持快速借调");
                        }
                    }


                    //保存stock_loan_detail的字段属性数据
                    var inputs = element.Inputs("[field]:not([not_update]):not([not_insert])");
                    // Marks the row as the borrow-in side.
                    inputs["inout_type"] = (int)INOUT_TYPE.IN;
                    // Adds the spec from the row data.
                    inputs["spec_id"] = element.GetData("spec_id", 0);
                    // Adds the defect from the row data.
                    inputs["defect"] = element.GetData("defect", 0);
                    // Adds the batch from the row data.
                    inputs["batch_id"] = element.GetData("batch_id", 0);
                    // Adds the position from the row data.
                    inputs["position_id"] = element.GetData("position_id", 0);

                    // rec_id 0 means a new row.
                    if (element.RecId() == 0)
                    {
                        // New row is sent for INSERT.
                        detailParams.Add(new object[]{
                        element.GetData("spec_id", 0),
                        Window.ToQueryParam(inputs),// detail 字段参数
                        (int)LIST_MODE.INSERT
                        });
                    }
                    else
                    {
                        // Saved row is sent for UPDATE.
                        detailParams.Add(new object[]{
                        element.RecId(),
                        Window.ToQueryParam(inputs),// detail 字段参数
                        (int)LIST_MODE.UPDATE
                        });
                    }
                }, "#in_list > tr:not([deleted]):not(.header)");

                // 处理要删除的内容
                Q("#out_list").ForEach(element =>
                {
                    //保存stock_loan_detail的字段属性数据
                    var inputs = element.Inputs("[field]:not([not_update]):not([not_insert])");
                    //如果记录ID不等于0则是已有借调单，否则是新借调单
                    if (element.RecId() != 0)
                    {
                        // Only deleted rows that already have a rec_id are sent as DELETE; deleted
                        // rows that were never saved are left out.
                        detailParams.Add(new object[]{
                            element.RecId(), //用于导入的条件
                            Window.ToQueryParam(inputs),// detail 字段参数
                            (int)LIST_MODE.DELETE
                        });
                    }
                }, "tr[deleted]");

                Q("#in_list").ForEach(element =>
                {
                    //保存stock_loan_detail的字段属性数据
                    var inputs = element.Inputs("[field]:not([not_update]):not([not_insert])");

                    //如果记录ID不等于0则是已有借调单，否则是新借调单
                    if (element.RecId() != 0)
                    {
                        // Same DELETE rule for the borrow-in list. The tuple order ends as: live
                        // lend-out, live borrow-in, deleted lend-out, deleted borrow-in.
                        detailParams.Add(new object[]{
                            element.RecId(),
                            Window.ToQueryParam(inputs),// detail 字段参数
                            (int)LIST_MODE.DELETE
                        });
                    }
                }, "tr[deleted]");
            }
            catch (Exception ex)
            {
                // Shows the AlertException message from the row that failed.
                Alert(ex.Message);
                // Nothing was written to the database.
                return false;
            }

            //获取当前的input输入框属性数据
            Element info = Q("#loan_info");
            // The order header is taken from the #loan_info field cells, with the same
            // not_update/not_insert filter as the detail rows.
            var mainParams = info.Inputs("[field]:not([not_update]):not([not_insert])");
            // 0, 1 or 2 according to the save button that was clicked in OnClickSave.
            mainParams["is_submit"] = isSubmit; // 设置是否直接确认
            // loan_id 0 asks for a new order; any other value edits that order.
            mainParams["loan_id"] = loanId;
            // Serialised header for the stock_loan_edit call.
            string mainParamsStr = Window.ToQueryParam(mainParams);

            //先将要导入的数据保存到临时表
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));

            //编辑或更新借调单
            Row ret = DB.Row("stock_loan_edit", mainParamsStr);
            // Closes any error list dialog before the result is handled.
            OnUnload();
            // A result code other than LIST_OK shows the returned error and fails the save.
            if (ret != null && ret["code"].ToInteger() != (int)ERROR_LIST.LIST_OK)
            {
                // Shows the error returned by the database.
                Alert(ret["error"].ToString());
                // Failure sound after the alert.
                PlayAudio("f");
                // The save failed.
                return false;
            }
            // Keeps the returned id, so a new order becomes an existing one for any later save in
            // this window.
            loanId = (ret["loan_id"]).ToInteger(); // 借调单ID
            // The save succeeded.
            return true;
        }

        /// <summary>
        /// 复制菜单
        /// </summary>
        [Htmlayout.Command("#mnu_copy")]
        private void OnCommadCopy()
        {
            // The first checked borrow-in row supplies the position, batch and expiry given to
            // every copy.
            Element tr = Q("#in_list > tr:checked");
            // No borrow-in row is checked.
            if (tr == null)
            {
                // Asks the user to select goods.
                Alert("请选择货品");
                // Nothing is copied.
                return;
            }
            // Each checked row is cloned and inserted right after its original.
            ForEach(element =>
            {
                // Clones the checked row.
                Element trNew = element.Clone();
                // Inserts the clone right after its original.
                Q("#in_list").Insert(trNew, element.Index + 1);
                // Copies get rec_id 0, so OrderSave sends them as INSERT.
                trNew.SetAttr("rec_id", 0).SetAttr("changed", 1);
                // Position text comes from the first checked row.
                trNew.Field("position_no").SetValue(tr.Field("position_no").GetValue());
                // Position id comes from the first checked row.
                trNew.SetData("position_id", tr.GetData("position_id", 0));
                // Batch comes from the first checked row.
                trNew.Field("batch_no").SetValue(tr.Field("batch_no").GetValue());
                // Expiry comes from the first checked row.
                trNew.Field("expire_date").SetValue(tr.Field("expire_date").GetValue());
            }, "#in_list > tr:checked");
            // The copies add their quantities to the totals.
            OnUpdateTotal("all");
        }

        /// <summary>
        /// Opens the batch picker for one row: the lend-out side also filters by spec and reloads
        /// stock, while the borrow-in side only takes the batch name.
        /// </summary>
        [Htmlayout.Click("#btn_sel_batch")]
        private void OnBatchChange(Element e)
        {
            // The button's table tells which list the row belongs to.
            Element table = e.SelectParent("table");
            // Set below from the table.
            int inoutType = 0;

            // Lend-out list.
            if (table == Q("#out_list"))
            {
                // Lend-out side.
                inoutType = (int)INOUT_TYPE.OUT;
            }
            else
            {
                // Any other table is the borrow-in side.
                inoutType = (int)INOUT_TYPE.IN;
            }

            // The row whose batch is being changed.
            Element tr = e.SelectParent("tr");

            // No row was found.
            if (tr == null)
            {
                // Nothing to do.
                return;
            }
            // Spec used as the lend-out filter.
            int specId = tr.GetData("spec_id", 0);

            // The picker gets outWarehouseId on both sides.
            Dictionary<String, Object> ret = new Dictionary<string, object>() { { "warehouseId", outWarehouseId } };
            // The borrow-in side filters by owner only.
            if (inoutType == (int)INOUT_TYPE.IN)
            {
                // Borrow-in owner.
                ret["ownerId"] = inOwnerId;
            }
            else
            {
                // The lend-out side filters by spec as well as owner.
                ret["specId"] = specId;
                // Lend-out owner.
                ret["ownerId"] = outOwnerId;
            }

            // 批次选择
            if (DoModal<BatchSelectWindow, Dictionary<String, Object>>(null, ret) == IDOK)
            {
                // Lend-out rows show the batch name in the batch_id cell and keep the id in data
                // for the row key.
                if (inoutType == (int)INOUT_TYPE.OUT)
                {
                    // Shows the picked batch name.
                    tr.Q("[field=batch_id]").SetValue(ret["batch_no"]);
                    // Stores the batch id in the row key.
                    tr.SetData("batch_id", ret["batch_id"]);

                    // One refresh tuple for this row.
                    var detailParams = new List<Object>();
                    // Row key for the refresh.
                    var params_ = new Dictionary<String, object>();
                    // Spec part of the key.
                    params_["spec_id"] = tr.GetData("spec_id", 0);
                    // Position part of the key.
                    params_["position_id"] = tr.GetData("position_id", 0);
                    // Expiry part of the key.
                    params_["expire_date"] = tr.Field("expire_date").GetValue().ToString();
                    // Batch part of the key.
                    params_["batch_id"] = tr.GetData("batch_id", 0);
                    // Defect part of the key.
                    params_["defect"] = tr.GetData("defect", 0);

                    // 入库与出库详情SQL语宏参数集
                    detailParams.Add(new object[]{
                        0,
                        Window.ToQueryParam(params_), // 出库货品库存SQL语宏参数
                        0
                    });
                    // Reloads available stock for the new batch.
                    OnRefreshGoodsStock(detailParams);
                }
                else
                {
                    // Borrow-in rows keep only the batch name.
                    tr.Q("[field=batch_no]").SetValue(ret["batch_no"]);
                }

                // record the cell was changed
                tr.SetAttr("changed", "1");
            }
        }

        /// <summary>
        /// Sets one temporary position on every live lend-out row, then reloads their available
        /// stock.
        /// </summary>
        [Htmlayout.Command("#mnu_stockout_temp_position > li")]
        private void OnCommandTempOutPosition(Element e)
        {
            // The first child of the menu item holds the position number; the item's value
            // attribute holds its position_id.
            string positionNo = e.Children[0].GetValue().ToString();

            // Refresh tuples, one per updated row.
            var detailParams = new List<Object>();
            // An empty position number changes nothing.
            if (!string.IsNullOrEmpty(positionNo))
            {
                // Lend-out list.
                Element listView = Q("#out_list");
                // Updates every live row.
                listView.ForEach((element) =>
                {
                    // Shows the position number.
                    element.Field("position_no").SetValue(positionNo);
                    // Stores the position id in the row key.
                    element.SetData("position_id", e.AttrInt("value"));
                    // Marks the row changed.
                    element.SetAttr("changed", "1");

                    // Row key for the refresh.
                    var ret = new Dictionary<String, object>();
                    // Spec part of the key.
                    ret["spec_id"] = element.GetData("spec_id", 0);
                    // Position part of the key.
                    ret["position_id"] = element.GetData("position_id", 0);
                    // Expiry part of the key.
                    ret["expire_date"] = element.Field("expire_date").GetValue().ToString();
                    // Batch part of the key.
                    ret["batch_id"] = element.GetData("batch_id", 0);
                    // Defect part of the key.
                    ret["defect"] = element.GetData("defect", 0);
                    // 入库与出库详情SQL语宏参数集
                    detailParams.Add(new object[]{
                        0,
                        Window.ToQueryParam(ret), // 出库货品库存SQL语宏参数
                        0
                    });
                }, "tr:not(.header):not([deleted])");
                // Reloads available stock for all updated rows in one query.
                OnRefreshGoodsStock(detailParams);
            }
        }

        /// <summary>
        /// 出库货位分配
        /// </summary>
        [Htmlayout.Command("#out_alloc_position > li")]
        private void OnCommanOutAllocPosition(Element el)
        {
            // The menu item's value is passed on as the position type for
            // stockout_order_alloc_position.
            int defaultPositionType = el.AttrInt("value");

            // Lend-out list.
            Element listView = Q("#out_list");
            // 判断表是否为空
            if (listView.ChildrenCount < 2) //包含了一个表头
            {
                // Warns that the list is empty.
                Alert("借出货品列表为空,请选择货品再进行货位分配");
                // Nothing is allocated.
                return;
            }

            // One tuple per live row.
            var detailParams = new List<Object>();

            // Set when any live row has a quantity of 0.
            bool errorFlag = false;
            // Every live row is sent as (rec_id, fields, 0) and is marked provisionally: saved
            // rows get deleted=2 and new rows bDeleted=1, to be replaced by the rows the
            // allocation returns.
            listView.ForEach((element) =>
            {
                // Defect from the row data.
                int rowDefect = element.GetData("defect", 0);
                // Takes every field cell not marked not_used.
                var inputs = element.Inputs("[field]:not([not_used])");
                // rec_id decides the provisional mark.
                long recId = element.RecId();
                // Adds the defect to the fields.
                inputs["defect"] = rowDefect;
                // Adds the spec to the fields.
                inputs["spec_id"] = element.GetData("spec_id", 0);
                // Adds the batch to the fields.
                inputs["batch_id"] = element.GetData("batch_id", 0);
                // Adds the position to the fields.
                inputs["position_id"] = element.GetData("position_id", 0);

                // The row quantity.
                Decimal num = element.Field("num").GetValue().ToDecimal();
                // Non-zero rows take part in the allocation.
                if (num != 0)
                {
                    // Saved row.
                    if (recId > 0)
                    {
                        // Provisional delete, also unchecked.
                        element.SetAttr("deleted", 2).SetState(0, ElementState.STATE_CHECKED);
                    }
                    else
                    {
                        // New row, tagged for removal.
                        element.SetAttr("bDeleted", 1);
                    }
                }
                else
                {
                    // A zero-quantity row blocks the allocation.
                    errorFlag = true;
                }

                // Sends the row as (rec_id, fields, 0).
                detailParams.Add(new object[]{
                    recId,
                    Window.ToQueryParam(inputs),
                    0
                });
            }, "tr:not([deleted]):not(.header)");

            // A zero quantity anywhere undoes both provisional marks and stops before the database
            // is called.
            if (errorFlag)
            {
                // Undoes the provisional delete.
                S("#out_list tr[deleted=2]").RemoveAttr("deleted");
                // Undoes the removal tag.
                S("#out_list tr[bDeleted=1]").RemoveAttr("bDeleted");
                // Asks for quantities before allocation.
                Alert("货品列表中有数量为0的货品，请填写数量再分配货位");
                // Nothing is allocated.
                return;
            }

            // Lend-out warehouse and owner for the allocation.
            Dictionary<String, Object> condition = new Dictionary<string, object>()
            {
                {"warehouse_id", outWarehouseId},
                {"owner_id", outOwnerId}
            };

            // Serialised condition.
            string conditionStr = Window.ToQueryParam(condition);
            // Writes the rows to the temporary import table that the allocation reads.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            // Filled by the allocation.
            RowSet rows = null;
            // On success, new rows are destroyed and saved rows become deleted=1; on DbException
            // the deleted=2 marks are removed and the error is shown.
            try
            {
                // Returns one row per allocated stock entry with its quantity and an error code.
                rows = DB.Rows("stockout_order_alloc_position", conditionStr, defaultPositionType);
                // Removes the new rows.
                listView.TrDestroy("tr[bDeleted]");
                // Saved rows become deleted=1.
                S("#out_list tr[deleted=2]").SetAttr("deleted", 1);
            }
            catch (DbException ex)
            {
                // Undoes the provisional delete.
                S("#out_list tr[deleted=2]").RemoveAttr("deleted");
                // Shows the database error.
                ShowException(ex);
                // The list keeps its rows.
                return;
            }

            // Loop variables for the row key.
            int spec_id;
            int defect;
            int position_id;
            int batchId;
            string expireDate;

            // Error code of each returned row.
            int errorCode;

            // Template row for new entries.
            Element outTemplate = Q("#out_template > tr");
            // Last row revived, used for selection and scrolling.
            Element currentTr = null;
            // Rows returned with an error code.
            var errorList = new List<Row>();
            // Each returned row is matched or added.
            foreach (Row r in rows)
            {
                // Spec part of the key.
                spec_id = r["spec_id"].ToInteger();
                // Defect part of the key.
                defect = r["defect"].ToInteger();
                // Position part of the key.
                position_id = r["position_id"].ToInteger();
                // Batch part of the key.
                batchId = r["batch_id"].ToInteger();
                // Expiry part of the key.
                expireDate = r["expire_date"].ToString();
                // Error code of this row.
                errorCode = r["error_code"].ToInteger();
                // Rows with an error code are still placed in the list and are also shown in the
                // error window.
                if (errorCode != (int)ERROR_CODE.STOCK_LOAN_OK)
                {
                    // 生成错误列表
                    errorList.Add(r);
                }
                // The selector also matches deleted rows. Example: a saved row with 10 at position
                // A comes back as 6 at A and 4 at B; the A row is revived with 6 and keeps its
                // rec_id for UPDATE, and a new row is added for B.
                Element result = Q(string.Format("#out_list >tr[data-spec_id={0}][data-position_id='{1}'][data-batch_id={2}][data-expire_date='{3}'][data-defect={4}]",
                                                new object[]{
                                                    spec_id,
                                                    position_id,
                                                    batchId,
                                                    expireDate,
                                                    defect
                                                }));
                // No row has this key.
                if (result == null)
                {
                    // New row from the template.
                    Element tr = outTemplate.Clone();
                    tr.AppendTo(listView)
                        .Bind(r, string.Empty, "stock_spec_select_mode_multi")
                        .SetAttr("rec_id", 0)
                        .SetAttr("changed", "1")
                        .SetData("position_id", position_id);
                }
                else
                {
                    // Revives the saved row.
                    result.RemoveAttr("deleted");
                    // Sets the allocated quantity.
                    result.Field("num").SetValue(r["num"].ToString());
                    // Recomputes the box count.
                    String boxNum = UtilsFunction.NumRatioBox(result, r["num"].ToDecimal(), showSpecificNum);
                    // Shows the box count.
                    result.Field("box_num").SetValue(boxNum);
                    // Marks the row changed.
                    result.SetAttr("changed", 1);
                    // Stores the allocated position.
                    result.SetData("position_id", position_id);
                    // Only revived rows set currentTr.
                    currentTr = result;
                }
            }
            // The selection is moved only when a row was revived.
            if (currentTr != null)
            {
                // Clears the selection.
                listView.Xcall("unselect_all");
                // Checks the last revived row and scrolls it into view.
                currentTr.SetState(ElementState.STATE_CHECKED)
                    .ScrollToView(false);
            }
            // Recomputes both totals.
            OnUpdateTotal("all");
            // Any error rows are listed in a separate window.
            if (errorList.Count > 0)
            {
                // Lists the error rows by spec number and message.
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "借出货品分配货位错误列表",
                    Key = "spec_id",
                    Head = new TupleList
                    {
                        {"spec_no", "商家编码"},
                        {"error_message", "错误原因"},
                    },
                    Rows = errorList
                });
            }
        }

        /// <summary>
        /// Sets one temporary position on every non-header borrow-in row; unlike the lend-out menu,
        /// no stock refresh follows.
        /// </summary>
        [Htmlayout.Command("#mnu_stockin_temp_position > li")]
        private void OnCommandTempInPosition(Element e)
        {
            // Position number from the item's first child; position_id from its value attribute.
            string position_no = e.Children[0].GetValue().ToString();
            // An empty position number changes nothing.
            if (!String.IsNullOrEmpty(position_no))
            {
                // Borrow-in list.
                Element listView = Q("#in_list");
                // Updates every non-header row.
                listView.ForEach((element) =>
                {
                    // Shows the position number.
                    element.Field("position_no").SetValue(position_no);
                    // Stores the position id.
                    element.SetData("position_id", e.AttrInt("value"));
                    // Marks the row changed.
                    element.SetAttr("changed", "1");
                }, "tr:not(.header)");
            }
        }

        /// <summary>
        /// 拣货位货位分配
        /// </summary>
        /// <param name="e"></param>
        [Htmlayout.Command("#mnu_pick_position > li")]
        private void OnCommandInPickPosition(Element e)
        {
            // Both allocation menus on the borrow-in side go through inAllocPosition.
            inAllocPosition(e);
        }

        /// <summary>
        /// 入库货位分配
        /// </summary>
        [Htmlayout.Command("#in_alloc_position > li")]
        private void OnCommanInAllocPosition(Element el)
        {
            // Uses the same allocation as the pick-position menu.
            inAllocPosition(el);
        }

        /// <summary>
        /// Allocates positions for the borrow-in rows with the same provisional marking as
        /// OnCommanOutAllocPosition, calling stockin_order_alloc_position with the borrow-in
        /// warehouse and owner.
        /// </summary>
        private void inAllocPosition(Element el)
        {
            // Position type from the menu item's value attribute.
            int defaultPositionType = el.AttrInt("value");
            // Menu values 1 and 9 return without doing anything.
            if (defaultPositionType == 1)
            {
                // Nothing is allocated.
                return;
            }
            // Second value that does nothing.
            if (defaultPositionType == 9)
            {
                // Nothing is allocated.
                return;
            }

            // Borrow-in list.
            Element listView = Q("#in_list");
            // 判断表是否为空
            if (listView.ChildrenCount < 2) //包含了一个表头
            {
                // Warns that the list is empty.
                Alert("货品列表为空,请选择货品再进行货位分配");
                // Nothing is allocated.
                return;
            }

            // One tuple per live row.
            var detailParams = new List<Object>();

            // Set when any live row has a quantity of 0.
            bool errorFlag = false;
            // Each live row is sent as (rec_id, fields with spec and position, 0) and marked
            // deleted=2 if saved or bDeleted=1 if new.
            listView.ForEach((element) =>
            {
                // 获取修改过的字段
                var chinfo = element.Inputs("[field]:not([not_used])");
                // rec_id decides the provisional mark.
                long recId = element.RecId();
                // Adds the spec to the fields.
                chinfo["spec_id"] = element.GetData("spec_id", 0);
                // Adds the position to the fields.
                chinfo["position_id"] = element.GetData("position_id", 0);

                // The row quantity.
                Decimal num = element.Field("num").GetValue().ToDecimal();
                // Non-zero rows take part in the allocation.
                if (num != 0)
                {
                    // Saved row.
                    if (recId > 0)
                    {
                        // Provisional delete, also unchecked.
                        element.SetAttr("deleted", "2").SetState(0, ElementState.STATE_CHECKED);
                    }
                    else
                    {
                        // New row, tagged for removal.
                        element.SetAttr("bDeleted", 1);
                    }
                }
                else if (num == 0)
                {
                    // A zero-quantity row blocks the allocation.
                    errorFlag = true;
                }

                // Sends the row as (rec_id, fields, 0).
                detailParams.Add(new object[]{
                    recId,
                    Window.ToQueryParam(chinfo),
                    0
                });
            }, "tr:not([deleted]):not(.header)");

            // A zero quantity undoes the marks and stops before any database call.
            if (errorFlag)
            {
                // Undoes the provisional delete.
                S("#in_list tr[deleted=2]").RemoveAttr("deleted");
                // Undoes the removal tag.
                S("#in_list tr[bDeleted=1]").RemoveAttr("bDeleted");
                // Asks for quantities before allocation.
                Alert("货品列表中有数量为0的货品，请填写数量再分配货位");
                // Nothing is allocated.
                return;
            }
            // 货位分配条件，基于单据哪方
            Dictionary<String, Object> condition = new Dictionary<string, object>()
            {
                {"warehouse_id", inWarehouseId},
                {"owner_id", inOwnerId}
            };
            // Serialised condition.
            string conditionStr = Window.ToQueryParam(condition);

            // 分配货位
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            // Filled by the allocation.
            RowSet rows = null;
            try
            {
                // Returns one row per allocated entry with an error code.
                rows = DB.Rows("stockin_order_alloc_position", conditionStr,
                defaultPositionType);
                // Removes the new rows.
                listView.TrDestroy("tr[bDeleted]");
                // Saved rows become deleted=1.
                S("#in_list tr[deleted=2]").SetAttr("deleted", 1);
            }
            catch (DbException ex)
            {
                // Undoes the provisional delete.
                S("#in_list tr[deleted=2]").RemoveAttr("deleted");
                // Shows the database error.
                ShowException(ex);
                // The list keeps its rows.
                return;
            }

            int spec_id;
            int defect;
            int position_id;
            string expire_date;
            string batch_no;

            int errorCode;
            // Template row for new entries.
            Element inTemplate = Q("#in_template > tr");
            // Last row added or revived.
            Element currentTr = null;
            // Rows returned with an error code.
            List<Row> errorList = new List<Row>();
            // Each returned row is matched or added.
            foreach (Row r in rows)
            {
                // Spec part of the key.
                spec_id = r["spec_id"].ToInteger();
                // Defect part of the key.
                defect = r["defect"].ToInteger();
                // Position part of the key.
                position_id = r["position_id"].ToInteger();
                // Batch part of the key.
                batch_no = r["batch_no"].ToString();
                // Expiry part of the key.
                expire_date = r["expire_date"].ToString();
                // Error code of this row.
                errorCode = r["error_code"].ToInteger();
                if (errorCode != (int)ERROR_CODE.STOCK_LOAN_OK)
                {
                    // 生成错误列表
                    errorList.Add(r);
                }
                // Borrow-in rows are matched by batch_no rather than batch_id, and deleted rows
                // match too.
                Element result = Q(String.Format("#in_list >tr[data-spec_id={0}][data-position_id='{1}'][data-batch_no='{2}'][data-expire_date='{3}'][data-defect={4}]",
                                                spec_id, position_id, batch_no, expire_date, defect));
                // No row has this key.
                if (result == null)
                {
                    // New row from the template.
                    Element tr = inTemplate.Clone();
                    // New rows get rec_id 0 for INSERT; here currentTr is set for new rows as well
                    // as revived ones.
                    tr.AppendTo(listView).Bind(r, string.Empty, "goods_spec_stockin_select").SetAttr("rec_id", 0).SetAttr("changed", "1");
                    // Remembers the new row.
                    currentTr = tr;
                }
                else
                {
                    // Revives the saved row.
                    result.RemoveAttr("deleted");
                    // Sets the allocated quantity.
                    result.Field("num").SetValue(r["num"].ToString());
                    // Recomputes the box count.
                    String boxNum = UtilsFunction.NumRatioBox(result, r["num"].ToDecimal(), showSpecificNum);
                    // Shows the box count.
                    result.Field("box_num").SetValue(boxNum);
                    // Marks the row changed.
                    result.SetAttr("changed", 1);
                    // Remembers the revived row.
                    currentTr = result;
                }
            }
            // Moves the selection to the last row touched.
            if (currentTr != null)
            {
                // Clears the selection.
                listView.Xcall("unselect_all");
                // Checks the last row and scrolls it into view.
                currentTr.SetState(ElementState.STATE_CHECKED)
                    .ScrollToView(false);
            }
            // Recomputes both totals.
            OnUpdateTotal("all");
            // Any error rows are listed in a separate window.
            if (errorList.Count > 0)
            {
                // Lists the error rows by spec number and message.
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "借入分配货位错误列表",
                    Key = "spec_id",
                    Head = new TupleList
                    {
                        {"spec_no", "商家编码"},
                        {"error_message", "错误原因"},
                    },
                    Rows = errorList
                });
            }
        }

        /// <summary>
        /// 导入货品
        /// </summary>
        /// <param name="btn"></param>
        [Htmlayout.Click("#btn_out_import,#btn_in_import")]
        private void OnImportGoods(Element btn)
        {
            // Starts at 0 and becomes IN only for the borrow-in import button.
            int inoutType = 0;
            // Borrow-in import button.
            if (btn == Q("#btn_in_import"))
            {
                // Borrow-in side.
                inoutType = (int)INOUT_TYPE.IN;
            }
            // Owner and warehouse of the chosen side.
            int ownerId = inoutType == (int)INOUT_TYPE.OUT ? outOwnerId : inOwnerId;
            // Warehouse of the chosen side.
            int warehouseId = inoutType == (int)INOUT_TYPE.OUT ? outWarehouseId : inWarehouseId;

            // Each side needs a positive owner and warehouse before importing.
            if (inoutType == (int)INOUT_TYPE.OUT && outOwnerId <= 0)
            {
                // Asks for the lend-out owner.
                Alert("请选择借出货主");
                // No import.
                return;
            }
            // No lend-out warehouse.
            if (inoutType == (int)INOUT_TYPE.OUT && outWarehouseId <= 0)
            {
                // Asks for the lend-out warehouse.
                Alert("请选择借出仓库");
                // No import.
                return;
            }
            // No borrow-in owner.
            if (inoutType == (int)INOUT_TYPE.IN && inOwnerId <= 0)
            {
                // Asks for the borrow-in owner.
                Alert("请选择借入货主");
                // No import.
                return;
            }
            // No borrow-in warehouse.
            if (inoutType == (int)INOUT_TYPE.IN && inWarehouseId <= 0)
            {
                // Asks for the borrow-in warehouse.
                Alert("请选择借入仓库");
                // No import.
                return;
            }
            // Taken from the lend-out origin-owner select for both sides; 0 when the select has no
            // value.
            int originOwnerId = 0;
            if (Q("#out_origin_owner_id").GetValue() != null)
            {
                // The select has a value.
                originOwnerId = Q("#out_origin_owner_id").IntegerValue;
            }

            // 导入货品
            try
            {
                // Each side has its own import control.
                Element import = inoutType == (int)INOUT_TYPE.OUT ? Q("#out_import") : Q("#in_import");
                // Returns a dictionary carrying an error, or an import id where 0 means failure.
                Object import_res = import.Xcall("import", warehouseId, 1, 0, 0, ownerId);
                // An error dictionary came back.
                if (import_res is Dictionary<string, object>)
                {
                    // Shows the returned error first.
                    Alert((import_res as Dictionary<string, object>)["error"].ToString());
                    // Then reports that the import failed.
                    Alert("导入失败");
                    // Nothing is loaded.
                    return;
                }
                // An id of 0 means nothing was imported.
                if (import_res.ToInteger() == 0)
                {
                    // Reports that the import failed.
                    Alert("导入失败");
                    // Nothing is loaded.
                    return;
                }
                // Loads the imported goods for the import id, warehouse and origin owner.
                RowSet rows = DB.Rows("stock_loan_goods_by_import", import_res, warehouseId, originOwnerId);
                // Replaces the chosen list's rows with the imported ones.
                addSpec(ref rows, inoutType);
            }
            catch (Exception ex)
            {
                // Any exception shows its full text and leaves the list as it was.
                Alert(ex.ToString());
            }
        }

        /// <summary>
        /// 加载外部货品
        /// </summary>
        /// <param name="rows"></param>
        /// <param name="inoutType"></param>
        private void addSpec(ref RowSet rows, int inoutType)
        {
            // Last existing row merged; the selection is cleared only when it is set.
            Element currentTr = null;
            // Template of the chosen side.
            Element eleTemplate = null;
            // List of the chosen side.
            Element listView;
            // Chooses the list and template by side.
            if (inoutType == (int)INOUT_TYPE.OUT)
            {
                // Lend-out list.
                listView = Q("#out_list");
                // Lend-out template.
                eleTemplate = Q("#out_template > tr");
            }
            else
            {
                // Borrow-in list.
                listView = Q("#in_list");
                // Borrow-in template.
                eleTemplate = Q("#in_template > tr");
            }

            // Imports replace the list: a saved order marks every row deleted with num 0, and a
            // new order removes them.
            if (loanId > 0)
            {
                // Marks every row deleted.
                listView.S("tr:not(.header)").SetAttr("deleted");
                // Zeroes every quantity.
                listView.S("tr:not(.header) [field='num']").SetValue(0);
            }
            else
            {
                // New order: the rows are removed.
                listView.ListViewClear();
            }

            // Key parts of the current imported row.
            int rec_spec_id = 0;
            int rec_position_id = 0;
            string rec_expire_date = string.Empty;
            string rec_batch_no = string.Empty;

            // Refresh tuples, one per imported row.
            var params_ = new List<Object>(); // 获取刷新后的单品库存
            // Each imported row is merged or added.
            foreach (Row r in rows)
            {
                var ret = new Dictionary<string, Object>();
                // Spec part of the key.
                rec_spec_id = r["spec_id"].ToInteger();
                // Position part of the key.
                rec_position_id = r["position_id"].ToInteger();
                // Expiry part of the key.
                rec_expire_date = r["expire_date"].ToString();
                // Batch part of the key.
                rec_batch_no = r["batch_no"].ToString();

                // Matches on spec, position, expiry and batch_no, deleted rows included, so a row
                // just marked deleted is revived with the imported quantity added to its zeroed
                // num.
                Element currentElement = listView.Q(String.Format("tr[data-spec_id={0}][data-position_id={1}][data-expire_date='{2}'][data-batch_no='{3}']", rec_spec_id, rec_position_id, rec_expire_date, rec_batch_no));
                // An existing row has this key.
                if (currentElement != null)
                {
                    // Adds the imported quantity.
                    decimal num = currentElement.Q("[field='num']").GetValue().ToDecimal() + r["num"].ToDecimal();
                    // Writes the merged quantity.
                    currentElement.Q("[field='num']").SetValue(num.ToInteger());

                    // Recomputes the box count.
                    String boxNum = UtilsFunction.NumRatioBox(currentElement, num, showSpecificNum);
                    // Shows the box count.
                    currentElement.Field("box_num").SetValue(boxNum);

                    // Revives the row.
                    currentElement.RemoveAttr("deleted");
                    // Remembers the merged row.
                    currentTr = currentElement;
                }
                else
                {
                    // New row from the template.
                    Element tr = eleTemplate.Clone();
                    // Binds the imported row with this query name.
                    tr.AppendTo(listView).Bind(r, string.Empty, "stock_loan_goods_by_import");
                }
                // Cleared once any row was merged.
                if (currentTr != null)
                {
                    // Clears the selection.
                    listView.Xcall("unselect_all");
                }
                // Row key for the refresh.
                ret["spec_id"] = rec_spec_id;
                ret["position_id"] = rec_position_id;
                ret["expire_date"] = rec_expire_date;
                ret["batch_id"] = r["batch_id"].ToInteger();
                ret["defect"] = r["defect"].ToInteger();
                // Refresh tuple in the (0, key, 0) format.
                params_.Add(new object[]{0, Window.ToQueryParam(ret), 0});
            }
            //在未赋予出原货主的情况下导入,避免导入后出货位货品不显示的问题
            onOutOriginOwnerChange();
            //单品可用库存问题
            OnRefreshGoodsStock(params_);
            // Recomputes both totals.
            OnUpdateTotal("all");
        }

        /// <summary>
        /// Locks the page after a successful save; OnReset undoes each of these three calls.
        /// </summary>
        private void Disable()
        {
            // Disables everything outside #loan_info.
            S("body>div:not(#loan_info)").SetState(ElementState.STATE_DISABLED);

            // Disables the #loan_info parts other than the toolbar.
            S("#loan_info > div:not(.tool)").SetState(ElementState.STATE_DISABLED);
            // Disables the toolbar and all buttons except reset.
            S("div.tool >div:not(.tool),btn:not(#btn_reset)").SetState(ElementState.STATE_DISABLED);
        }

        [Htmlayout.Click("#btn_reset")]
        private void OnReset()
        {
            // Clears the disabled state set by Disable, for each of the same three selectors.
            S("body>div:not(#loan_info)").SetState(0, ElementState.STATE_DISABLED);

            // Re-enables the #loan_info parts.
            S("#loan_info > div:not(.tool)").SetState(0, ElementState.STATE_DISABLED);

            // Re-enables the toolbar and buttons.
            S("div.tool >div:not(.tool),btn:not(#btn_reset)").SetState(0, ElementState.STATE_DISABLED);

            // Empties the header edit fields.
            S("#loan_info edit").SetValue(string.Empty);

            // Empties the borrow-in list.
            Q("#in_list").ListViewClear();
            // Empties the lend-out list.
            Q("#out_list").ListViewClear();
            // Back to 0, so the next save creates a new order instead of editing the saved one.
            loanId = 0;
            // Zeroes both counts.
            OnUpdateTotal("reset");
        }

        // 点击保存按钮
        [Htmlayout.Click("#btn_save,#btn_submit,#btn_auto_done")]
        private void OnClickSave(Element e)
        {
            // Both lists need at least one live row before any other check runs.
            if (Q("#out_list >tr:not([deleted]):not(.header)") == null)
            {
                // Failure sound before the alert.
                PlayAudio("f");
                // Asks for lend-out goods.
                Alert("请选择借出货品");
                // Nothing is saved.
                return;
            }
            // No live borrow-in row.
            if (Q("#in_list >tr:not([deleted]):not(.header)") == null)
            {
                // Failure sound before the alert.
                PlayAudio("f");
                // Asks for borrow-in goods.
                Alert("请选择借入货品");
                // Nothing is saved.
                return;
            }

            // 0 for the save button, 1 for submit, 2 for auto done; passed to OrderSave as
            // is_submit.
            int isSubmit = 0;
            if (e == Q("#btn_submit"))
            {
                // Submit button.
                isSubmit = 1;
            }
            else if (e == Q("#btn_auto_done"))
            {
                // Auto done button.
                isSubmit = 2;
            }

            // OrderSave alerts on its own failures, so nothing more is shown here.
            if (OrderSave(isSubmit))
            {
                // Zeroes both counts.
                OnUpdateTotal("reset");
                // Success sound.
                PlayAudio("s");
                // Confirms the save.
                Alert("保存成功");
            }
            else
            {
                // The lists stay as they were after a failed save.
                return;
            }

            // When opened from another window, the dialog closes with IDOK once the save
            // succeeds.
            if (this.args != null)
            {
                // Closes the dialog with IDOK.
                this.EndDialog(IDOK);
            }

            // The saved lists are cleared and the page is locked until the reset button is used.
            Q("#in_list").ListViewClear();
            // Empties the lend-out list.
            Q("#out_list").ListViewClear();
            // Locks the page.
            Disable();
        }

        /// <summary>
        /// Updates the goods counts: "reset" zeroes one or both, "all" recomputes both from live
        /// rows, and "delete" subtracts the checked rows of one side.
        /// </summary>
        private void OnUpdateTotal(string type, int inoutType = -1)
        {
            // Unknown type strings change nothing.
            switch (type)
            {
                // The default inoutType -1 zeroes both counts.
                case "reset":
                    //强制类型定为0,避免某些情况下为null,类型不合法的情况
                    if (inoutType == (int)INOUT_TYPE.IN)
                    {
                        // Zeroes the borrow-in count.
                        Q("#in_goods_count").SetValue(0);
                    }
                    else if (inoutType == (int)INOUT_TYPE.OUT)
                    {
                        // Zeroes the lend-out count.
                        Q("#out_goods_count").SetValue(0);
                    }
                    else
                    {
                        // Any other value zeroes both counts.
                        Q("#in_goods_count").SetValue(0);
                        // Zeroes the lend-out count as well.
                        Q("#out_goods_count").SetValue(0);
                    }
                    // Done.
                    break;
                // Sums num over rows that are neither deleted nor header, so soft-deleted rows
                // never count.
                case "all":
                    // Lend-out running total.
                    decimal outTotal = new Decimal(0);
                    // Borrow-in running total.
                    decimal inTotal = new Decimal(0);
                    // Adds up the lend-out rows.
                    ForEach((element) =>
                    {
                        // Adds the row's num.
                        outTotal += element.Q("[field=num]").GetValue().ToDecimal();
                    }, "#out_list >tr:not([deleted]):not(.header)");
                    // Adds up the borrow-in rows.
                    ForEach((element) =>
                    {
                        // Adds the row's num.
                        inTotal += element.Q("[field=num]").GetValue().ToDecimal();
                    }, "#in_list >tr:not([deleted]):not(.header)");
                    // Shows the lend-out total.
                    Q("#out_goods_count").SetValue(outTotal.ToString());
                    // Shows the borrow-in total.
                    Q("#in_goods_count").SetValue(inTotal.ToString());
                    // Done.
                    break;
                // Must run before the checked rows are zeroed or destroyed: with a count of 15 and
                // checked rows of 4 and 3, the count becomes 8.
                case "delete":
                    // Sum of the checked quantities.
                    decimal deleteCount = new Decimal(0);
                    // List of the chosen side.
                    Element list = null;
                    // Count element of the chosen side.
                    Element count = null;
                    // Borrow-in side.
                    if (inoutType == (int)INOUT_TYPE.IN)
                    {
                        // Borrow-in list.
                        list = Q("#in_list");
                        // Borrow-in count.
                        count = Q("#in_goods_count");
                    }
                    else
                    {
                        // Any other value uses the lend-out list.
                        list = Q("#out_list");
                        // Lend-out count.
                        count = Q("#out_goods_count");
                    }
                    // Starts from the displayed count, not from a fresh sum.
                    decimal currentCount = count.GetValue().ToDecimal();
                    // Adds up the checked rows.
                    list.ForEach((element) =>
                    {
                        // Adds the row's num.
                        deleteCount += element.Q("[field=num]").GetValue().ToDecimal();
                    }, "tr:checked");
                    // Writes the reduced count.
                    count.SetValue((currentCount - deleteCount).ToString());
                    // Done.
                    break;
            }
        }
        #endregion Member Function
    }
}
