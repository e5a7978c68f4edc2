/*
 * Builds an "other stock-out" order in a child window. The user picks an owner and a warehouse,
 * which are remembered in Cfg, then fills the goods list from a spec selection dialog or an
 * import, and edits quantities. Each row carries spec_id, batch_id, expire_date and defect data,
 * which identify it. Rows also carry "changed" and "deleted" attributes, which decide what
 * OrderSave sends. otherOutId is 0 until the first successful insert, and it switches deletes and
 * saves from new-order behaviour to edit behaviour. After a save the form stays disabled until
 * reset, and #goods_count keeps a running total of quantities through OnUpdateTotal.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Service;
using RaldeRix.Model;
using static RaldeRix.Model.LDB;
using CommonUtil;

namespace RaldeRix.Control
{
    /// <summary>
    /// Window arguments are a dictionary; when they are non-null the window is treated as a dialog
    /// and ends with result 1 after a successful save or submit.
    /// </summary>
    [Window(View = "orders/other/other_stockout_new.html", Title = "其它出库单", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_MAXIMIZEBOX, Width = 900, Height = 600)]
    public class OtherStockoutNewWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Cached in OnLoad; every list handler relies on it being set before events arrive.
        /// </summary>
        Element goodsList;
        /// <summary>
        /// UID of the row field that last lost focus, so "apply all" knows which cell's value to
        /// copy.
        /// </summary>
        uint lastChangeUid;
        /// <summary>
        /// Last accepted owner selection, used to put the combo back when the user cancels a
        /// change.
        /// </summary>
        int ownerId;
        int warehouseId;
        /// <summary>
        /// Zero means the order has not been inserted yet. OrderSave sets it from the insert
        /// result, and OnReset sets it back to 0.
        /// </summary>
        int otherOutId;
        /// <summary>
        /// Kept so OnUnload can close an error list that is still open.
        /// </summary>
        ErrorListWindow errorWin;

        public OtherStockoutNewWindow()
        {
        }

        protected override void OnLoad()
        {
            goodsList = Q("#goods_list");

            // Restores the last owner and warehouse from Cfg, with 0 when nothing is stored.
            Q("#warehouse_id").SetValue(Cfg.Get("other_stockout_new_warehouse", 0), true);
            Q("#owner_id").SetValue(Cfg.Get("other_stockout_new_owner", 0), true);

            ownerId = Q("#owner_id").GetValue().ToInteger();
            warehouseId = Q("#warehouse_id").GetValue().ToInteger();

            // Runs the owner handler once so the list starts empty and the current owner is
            // written back to Cfg.
            OnSelectOwnerChanged();
        }

        [SelectChanged("#owner_id")]
        void OnSelectOwnerChanged()
        {
            // The list depends on the owner, so a change with data rows present needs
            // confirmation; declining restores ownerId and keeps the rows.
            if (goodsList.FindFirst("tr:not(.header)") != null && !Confirm("更改货主将会清空当前单品列表,是否继续？", "示例仓储"))
            {
                Q("#owner_id").SetValue(ownerId, true);
                return;
            }
            goodsList.ListViewClear();
            ownerId = Q("#owner_id").GetValue().ToInteger();

            Cfg["other_stockout_new_owner"] = ownerId;
        }

        [SelectChanged("#warehouse_id")]
        void OnSelectWarehouseChanged()
        {
            // Same rule as for the owner: changing the warehouse either clears the list or is
            // reverted to warehouseId.
            if (goodsList.FindFirst("tr:not(.header)") != null && !Confirm("更改仓库将会清空当前单品列表，是否继续?", "示例仓储"))
            {
                Q("#warehouse_id").SetValue(warehouseId, true);
                return;
            }
            goodsList.ListViewClear();
            warehouseId = Q("#warehouse_id").GetValue().ToInteger();

            Cfg["other_stockout_new_warehouse"] = warehouseId;
        }

        [Click("#btn_add_spec")]
        [MouseClick("#btn_add_spec_good")]
        void OnClickAddSpec()
        {
            // AddSpecToList later reads "recIds" and "numArr" from this same dictionary, so the
            // dialog must fill them before it returns 1.
            var pars = new Dictionary<string, object>();
            pars["owner_id"] = ownerId;
            pars["warehouse_id"] = warehouseId;
            pars["mode"] = 3;
            pars["multiple"] = 1;

            if (DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, pars) != 1)
            {
                return;
            }
            AddSpecToList(ref pars);
        }

        [MouseClick("#btn_add_spec_bad")]
        void OnClickAddSpecBad()
        {
            var pars = new Dictionary<string, object>();
            pars["owner_id"] = ownerId;
            pars["warehouse_id"] = warehouseId;
            pars["mode"] = 3;
            pars["multiple"] = 1;
            // The only difference from the normal add is the defect flag passed to the selection
            // dialog.
            pars["defect"] = 1;

            if (DoModal<WareSpecSelectWindow, Dictionary<string, object>>(null, pars) != 1)
            {
                return;
            }
            AddSpecToList(ref pars);
        }

        /// <summary>
        /// Pairs recIds[i] with numArr[i], so numArr must hold at least as many entries as recIds.
        /// The pairs are staged as a JSON array of [spec id, num] through sys_import_tmp, and then
        /// stock_spec_select_mode_multi with mode 3 returns the rows to show.
        /// </summary>
        void AddSpecToList(ref Dictionary<string, object> pars)
        {
            var countList = new List<object>();
            for (var i = 0; i < ((List<long>)pars["recIds"]).Count; i++)
            {
                var sid = (int)((List<long>)pars["recIds"])[i];
                var num = ((List<object>)pars["numArr"])[i].ToDecimal();
                countList.Add(new object[] { sid, num });
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(countList));

            var rows = DB.Rows("stock_spec_select_mode_multi", 3);

            Element tr = Q("#goods_list_template>tr");

            Element updateEl = null;
            int specId = 0, batchId = 0, defect = 0;
            decimal unitRatio = 0;
            string expireDate = string.Empty;
            foreach (var row in rows)
            {
                specId = row["spec_id"].ToInteger();
                batchId = row["batch_id"].ToInteger();
                expireDate = row["expire_date"].ToString();
                defect = row["defect"].ToInteger();
                unitRatio = row["unit_ratio"].ToDecimal();

                // A row counts as a duplicate only when all four data attributes match.
                // expire_date is quoted because it is a string.
                Element tmp = Q(string.Format("#goods_list>tr[data-spec_id={0}][data-batch_id={1}][data-expire_date='{2}'][data-defect={3}]"
                    , specId, batchId, expireDate, defect));

                if (tmp != null)
                {
                    // Merges into the existing row. For example, num 10 plus 5 gives 15, and with
                    // unit_ratio 6 box_num becomes 15/6 = 2.5. The division is skipped when the
                    // ratio is 0.
                    var tmpNum = tmp.Q("edit[field='num']").GetValue().ToDecimal();
                    tmpNum = tmpNum + row["num"].ToDecimal();
                    tmp.Q("edit[field='num']").SetValue(tmpNum, true);
                    if (unitRatio != 0)
                        tmp.Field("box_num").SetValue((tmpNum / unitRatio).ToString(4), true);
                    // Re-adding a row that was marked deleted revives it and flags it changed, so
                    // OrderSave sends it again.
                    tmp.RemoveAttr("deleted", true);
                    tmp.SetAttr("changed", "1", true);
                    updateEl = tmp;
                }
                else
                {
                    // Only the bound display value of defect is transformed; the data attribute
                    // set below keeps the raw integer, which the duplicate lookup compares
                    // against.
                    row["defect"] = Session.Transform("defect_transform", defect);
                    Element newTr = tr.Clone();
                    // rec_id 0 makes OrderSave send this row as a new detail with tag 1.
                    newTr.AppendTo(goodsList, true).Bind(row, null).SetAttr("rec_id", 0, true).SetAttr("changed", "1", true);
                    newTr.SetData("defect", defect).SetData("spec_id", specId).SetData("batch_id", batchId).SetData("expire_date", expireDate);
                }

                // Once any row has been merged, updateEl stays set, so unselect_all also runs for
                // every later row in the loop.
                if (updateEl != null)
                {
                    goodsList.Xcall("unselect_all");
                }
            }
            OnUpdateTotal("all");
        }

        [Click("#btn_del")]
        [DblClickTR("#goods_list tr:not(.header)")]
        void OnClickDeleteRow()
        {
            // Both buttons act on checked rows, and nothing happens without a checked row and a
            // confirmation.
            if (goodsList.FindFirst("tr:checked") == null || !Confirm("确认删除当前单品?", "示例仓储"))
            {
                return;
            }
            // Must run before the rows are removed, because the "delete" total sums the quantities
            // of the checked rows.
            OnUpdateTotal("delete");
            // Unsaved rows can simply be destroyed. In a saved order they are only marked deleted,
            // so OrderSave sends them with tag 3.
            if (otherOutId == 0)
            {
                S("#goods_list > tr:checked").Destroy();
            }
            else
            {
                S("#goods_list > tr:checked").SetAttr("deleted");
            }
        }

        [Click("#btn_clear")]
        void OnClickClear()
        {
            if (goodsList.FindFirst("tr:not(.header)") != null && !Confirm("确认清空当前单品列表?", "示例仓储"))
            {
                return;
            }
            // Uses the same destroy-or-mark rule as row deletion; the total is then reset to 0
            // either way.
            if (otherOutId == 0)
            {
                goodsList.ListViewClear();
            }
            else
            {
                S("#goods_list > tr:not(.header)").SetAttr("deleted");
            }
            OnUpdateTotal("reset");
        }

        [LostFocus("#goods_list > tr [field]")]
        void OnLostFocus(Element el)
        {
            this.lastChangeUid = el.UID;
        }

        [Click("#btn_apply_all")]
        void OnClickApplyAll()
        {
            // The stored element may no longer exist, for example after the list was cleared, so a
            // null result ends the action.
            Element element = Element.ElementByUID(Hwnd(), this.lastChangeUid);
            if (element == null)
            {
                return;
            }
            string field = element.Attr("field");
            if (field == null)
            {
                return;
            }
            if (field.Equals("remark"))
            {
                // Remarks are copied as text to every live row, without the quantity arithmetic
                // below.
                S("#goods_list>tr:not([deleted]):not(.header) [field=remark]").SetValue(element.GetValue());
                return;
            }

            var tmpNum = element.GetValue().ToDecimal();
            
            ForEach(delegate (Element el)
            {
                // Numeric fields keep num and box_num consistent. Copying num recomputes box_num
                // as num/ratio. Copying any other field sets num to value times ratio, so a box
                // value of 2 with ratio 12 gives num 24.
                el.Q("[field=" + field + "]").SetValue(tmpNum, true);
                if (field.Equals("num"))
                {
                    if (el.Field("unit_ratio").GetValue().ToDecimal() != 0)
                        el.Field("box_num").SetValue((tmpNum / el.Field("unit_ratio").GetValue().ToDecimal()).ToString(4), true);
                }
                else
                {
                    el.Field("num").SetValue((tmpNum * el.Field("unit_ratio").GetValue().ToDecimal()).ToString(4), true);
                }
            }, "#goods_list>tr:not([deleted]):not(.header)");
            // Every live row is marked changed so that OrderSave includes it in the details.
            S("#goods_list>tr:not([deleted]):not(.header)").SetAttr("changed", "1");
            OnUpdateTotal("all");
        }

        [EditValueChanged("#goods_list edit[field=num]")]
        void OnGoodsCountChanged(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            // The edited row is flagged changed so it is saved, then box_num is derived again from
            // the new num unless the ratio is 0.
            tr.SetAttr("changed", "1", true);
            if (tr.Field("unit_ratio").GetValue().ToDecimal() != 0)
                tr.Field("box_num").SetValue((tr.Field("num").GetValue().ToDecimal() / tr.Field("unit_ratio").GetValue().ToDecimal()).ToString(4), true);
            OnUpdateTotal("all");
        }

        /// <summary>
        /// "reset" sets the count to 0, "all" recomputes it from live rows, "scan" adds 1 and
        /// "delete" subtracts the checked rows. For example, a count of 30 with checked rows of 10
        /// and 5 leaves 15. Any other type changes nothing.
        /// </summary>
        void OnUpdateTotal(string type)
        {
            switch (type)
            {
                case "reset":
                    Q("#goods_count").SetValue(0, true);
                    break;
                case "all":
                    decimal total = 0;
                    ForEach(delegate (Element element)
                    {
                        total = total + element.Q("[field=num]").GetValue().ToDecimal();
                    }, "#goods_list >tr:not([deleted]):not(.header)");
                    Q("#goods_count").SetValue(total, true);
                    break;
                case "scan":
                    decimal singleCount = Q("#goods_count").GetValue().ToDecimal() + 1;
                    Q("#goods_count").SetValue(singleCount, true);
                    break;
                case "delete":
                    decimal goodsCount = Q("#goods_count").GetValue().ToDecimal();
                    decimal deleteCount = 0;
                    ForEach(delegate (Element element)
                    {
                        deleteCount = deleteCount + element.Q("[field=num]").GetValue().ToDecimal();
                    }, "#goods_list > tr:checked");
                    Q("#goods_count").SetValue(goodsCount - deleteCount, true);
                    break;
            }
        }

        [Click("[import_code=owner_goodslist_for_add] button")]
        void OnClickImportSpec()
        {
            // Confirmation is asked even when the list is already empty.
            if (!Confirm("导入后,将会清空现有单品列表,继续？", "示例仓储"))
            {
                return;
            }

            var ret = 0;
            // The import control returns either an int import id or an object carrying an error
            // message; the error is shown and the import stops.
            dynamic dret = Q("[import_code=owner_goodslist_for_add]").Xcall("import", ownerId);
            
            if (dret is int)
            {
                ret = (int)dret;
            }
            else if (dret is object)
            {
                Alert(dret["error"].ToString());
                return;
            }
            
            // A non-positive id or an empty result leaves the current list untouched, so it is
            // cleared only when rows were actually returned.
            if (ret <= 0)
            {
                return;
            }
            var rows = DB.Rows("stockout_new_get_import_specids", ret);
            if (rows.Count <= 0)
            {
                return;
            }
            goodsList.ListViewClear();

            // Builds the same recIds/numArr keys that the selection dialog provides, so the import
            // reuses AddSpecToList. The remarks list is not read there.
            var pars = new Dictionary<string, object>();
            var specids = new List<long>();
            var nums = new List<object>();
            var remarks = new List<object>();

            foreach (var r in rows)
            {
                specids.Add(r["spec_id"].ToInteger());
                nums.Add(r["num"].ToDecimal());
                remarks.Add(r["remark"].ToString());
            }
            pars["recIds"] = specids;
            pars["numArr"] = nums;
            pars["remarks"] = remarks;
            AddSpecToList(ref pars);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // At least one live data row is required before saving.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") == null)
            {
                Alert("请选择移位货品");
                return;
            }
            if (OrderSave(0))
            {
                OnUpdateTotal("reset");
                Alert("保存成功");
            }
            else
            {
                return;
            }
            // The list is cleared and the form disabled after success, so a further edit needs
            // OnReset first. otherOutId stays set until then.
            if (args != null)
            {
                EndDialog(1);
            }
            Q("#goods_list").ListViewClear();
            Disable();
        }

        [Click("#btn_submit")]
        void OnClickSubmit(Element e)
        {
            if (Q("#goods_list >tr:not([deleted]):not(.header)") == null)
            {
                Alert("请选择移位货品");
                return;
            }
            // Identical to save except that is_submit is 1.
            if (OrderSave(1))
            {
                OnUpdateTotal("reset");
                Alert("保存成功");
            }
            else
            {
                return;
            }
            if (args != null)
            {
                EndDialog(1);
            }
            Q("#goods_list").ListViewClear();
            Disable();
        }

        /// <summary>
        /// Returns false after showing a message when validation fails or the server reports an
        /// error. A zero or negative quantity throws AlertException, which leaves this method at
        /// once.
        /// </summary>
        bool OrderSave(int isSubmit)
        {
            if (ownerId == 0)
            {
                Alert("请选择货主");
                return false;
            }
            if (warehouseId == 0)
            {
                Alert("请选择仓库");
                return false;
            }
            if (!Validate(null))
            {
                return false;
            }

            var detailParams = new List<object>();

            // Only changed, live rows are sent. Rows with rec id 0 get tag 1 keyed by spec id;
            // other rows get tag 2 keyed by their rec id.
            Q("#goods_list").ForEach(delegate (Element element)
            {
                var num = element.Q("edit[field='num']").GetValue().ToDecimal();
                if (num <= 0)
                {
                    throw new AlertException("数量必须大于零");
                }

                // Fields marked not_update or not_insert are left out. The identity data is added
                // from the row's data attributes, with a fixed default date when none is set.
                var p = element.Inputs("[field]:not([not_update]):not([not_insert])");
                p["spec_id"] = element.GetData("spec_id", 0);
                p["defect"] = element.GetData("defect", 0);
                p["batch_id"] = element.GetData("batch_id", 0);
                p["expire_date"] = element.GetData("expire_date", "0000-00-00 00:00:00");

                if (element.RecId() == 0)
                {
                    detailParams.Add(new object[] { element.GetData("spec_id", 0), ToQueryParam(p), 1 });
                }
                else
                {
                    detailParams.Add(new object[] { element.RecId(), ToQueryParam(p), 2 });
                }
            }, "tr[changed]:not([deleted]):not(.header)");

            // Every row marked deleted is sent with tag 3, whether or not it was changed.
            Q("#goods_list").ForEach(delegate (Element element)
            {
                var p = element.Inputs("[field]:not([not_update]):not([not_insert])");
                detailParams.Add(new object[] { element.RecId(), ToQueryParam(p), 3 });
            }, "tr[deleted]");

            var pars = Q("#basic_info").Inputs("[field]:not([not_update]):not([not_insert])");
            pars["is_submit"] = isSubmit;

            string s = ToQueryParam(pars);

            Row ret = null;
            // Details must be staged before the insert or update call, which reads them alongside
            // the header parameters.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            if (otherOutId == 0)
            {
                ret = DB.Row("stock_other_out_insert", s);
                otherOutId = ret["otherout_id"].ToInteger();
            }
            else
            {
                ret = DB.Row("stock_other_out_update", otherOutId, s);
            }
            // A non-zero code shows the returned row in an error list and counts as failure; a
            // null result counts as success.
            if (ret != null && ret["code"].ToInteger() != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = isSubmit == 1 ? "提交业务出库单失败" : "保存业务出库单失败",
                    Key = "rec_id",
                    Head = new TupleList {
                    	{"error", "错误原因"}
                    },
                    Rows = new List<Row> { ret }
                });
                return false;
            }
            return true;
        }

        /// <summary>
        /// Locks every section and button except #btn_reset, which is the only way back to editing.
        /// </summary>
        void Disable()
        {
            S("body>div:not(#basic_info)").SetState(ElementState.STATE_DISABLED);
            S("#basic_info > div:not(.tool)").SetState(ElementState.STATE_DISABLED);
            S("btn:not(#btn_reset)").SetState(ElementState.STATE_DISABLED);
        }

        [Click("#btn_reset")]
        void OnReset()
        {
            // Undoes Disable, clears the header edits and the list, and zeroes otherOutId so the
            // next save inserts a new order. ownerId and warehouseId keep their values.
            S("body>div:not(#basic_info)").SetState(0, ElementState.STATE_DISABLED);
            S("#basic_info > div:not(.tool)").SetState(0, ElementState.STATE_DISABLED);
            S("btn:not(#btn_reset)").SetState(0, ElementState.STATE_DISABLED);
            S("#basic_info edit").SetValue(string.Empty);
            Q("#goods_list").ListViewClear();
            otherOutId = 0;
            OnUpdateTotal("reset");
        }

        protected override void OnUnload()
        {
            try
            {
                // Closes the error list if one is still open; a DbException while closing is
                // ignored and the reference is dropped either way.
                if (this.errorWin != null)
                {
                    this.errorWin.EndDialog(1);
                }
            }
            catch (DbException)
            { }
            this.errorWin = null;
        }
    }
}
