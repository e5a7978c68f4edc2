/*
 * Edits the contents of one box (pack) split from a stockout order. Rows can be added or
 * incremented by barcode scan, quantities typed in, and rows deleted, and the result is saved in
 * one batch. The in-memory list stockoutOrderDetail tracks, per spec, the ordered "num" and the
 * running "have_pack_num". Every change in the box is mirrored into that counter through
 * OnChangeTr, so remaining capacity is checked without a round trip. Each table row keeps its last
 * accepted quantity in data-oldnum, from which edits compute deltas. The changed and deleted
 * attributes decide what OnSave stages before calling stockout_split_pack_confirm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "stock_out/stockout_sales/edit_stockout_split_order_detail.html"
        , Title = "修改装箱明细", Width = 800, Height = 600,
        Style = Style.WS_DLGFRAME)]
    public class EditStockSplitOrderDetailWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Filled from args in OnLoad; every key read there must be present, because the Dictionary
        /// indexer throws on a missing key.
        /// </summary>
        private long stockoutId = 0;
        private long packId = 0;
        private Int32 ownerId = 0;
        private string packNo = string.Empty;
        private long logisticsId = 0;
        private string logisticsNo = string. Empty;
        private string packCustomNo = string.Empty;
        private string remark = string.Empty;
        /// <summary>
        /// Order detail rows for the whole stockout, loaded once in OnLoad; their have_pack_num
        /// values are adjusted in place by edits and never reloaded while the window is open.
        /// </summary>
        private List<Row> stockoutOrderDetail;
        protected override void OnLoad()
        {
            stockoutId = args["stockoutId"].ToLong();
            packId = args["packId"].ToLong();
            ownerId = args["ownerId"].ToInteger();
            packNo = args["packNo"].ToString();
            logisticsId = args["logisticsId"].ToInteger();
            logisticsNo = args["logisticsNo"].ToString();
            packCustomNo = args["packCustomNo"].ToString();
            remark = args["remark"].ToString();
            stockoutOrderDetail = Model.DB.Rows("stockout_order_detail_get3", stockoutId).ToList();
            // Hide these columns before binding so they never show in this box editor.
            this.Q("#stock_pack_detail_list").SetAttr("hide_column", "price,cost_price,created", true);
            this.Q("#stock_pack_detail_list").DbBind("stockout_split_pack_order_detail_get", packId);
            // Record each existing row's saved quantity as data-oldnum, the baseline that
            // OnEditNumChange and the scan path subtract from; the header row and rows already
            // marked deleted are skipped.
            foreach (var tr in Q("#stock_pack_detail_list").Children)
            {
                if (tr.Test(".header"))
                    continue;
                if (tr.AttrExists("deleted"))
                    continue;
                tr.SetAttr("data-oldnum", tr.Q("[field='num']").DecimalValue);
            }
        }
        /// <summary>
        /// 扫描条码
        /// </summary>
        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            // The input is cleared before the lookup, so a failed or empty scan still leaves the
            // field ready for the next barcode.
            string barCode = Q("#edt_barcode").StringValue.Trim();
            Q("#edt_barcode").SetValue(string.Empty);
            if (string.IsNullOrEmpty(barCode))
            {
                return;
            }
            RowSet specInfo = null;
            try
            {
                // The lookup is limited to this pack's ownerId; a null result means no goods
                // matched, and any exception is shown and ends the scan.
                specInfo = UtilsFunction.GetGoodsByBarcode<Dictionary<string, object>>(this, barCode, ownerId, 47);
                if (specInfo == null)
                {
                    Alert("没找到该条码对应的货品");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
            }
            catch (Exception ex)
            {
                ShowException(ex);
                return;
            }
            Row goods = specInfo.CurrentRow;
            object specId = goods["spec_id"];
            Element stockoutPackDetailList = Q("#stock_pack_detail_list");
            //获取装箱单明细中选择的数据
            Element specSelectInfo = Q(string.Format("#stock_pack_detail_list > tr[data-spec_id={0}]", specId));
            //获取出库单明细

            Row selTr = stockoutOrderDetail.Find((obj) =>
            {
                return obj["spec_id"].ToLong() == specId.ToLong() ? true : false;
            });
            if (selTr != null)
            {
                // Remaining = ordered num minus have_pack_num, for example 5 - 5 = 0. That blocks
                // the scan only when the spec is not yet in the box; if a row exists,
                // ModifyStockoutPackDetailList runs and OnChangeTr rejects the increment instead.
                if (selTr["num"].ToDecimal(0) - selTr["have_pack_num"].ToDecimal(0) == 0
                    && specSelectInfo == null)
                {
                    Alert("该货品已经完成装箱");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                    return;
                }
                this.ModifyStockoutPackDetailList(specSelectInfo, selTr, stockoutPackDetailList);
            }
            else
            {
                Alert("当前出库单不存在该货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0, true);
        }

        /// <summary>
        /// New spec: a template row is cloned with quantity 1 and rec_id 0, so OnSave sends it as a
        /// new line. Existing row: its quantity is raised by 1 and checked against the remaining
        /// amount through OnChangeTr.
        /// </summary>
        private void ModifyStockoutPackDetailList(Element specSelectInfo, Row selTr, Element detailTr)
        {
            if (specSelectInfo == null)
            {
                Element tr = Q("#stock_pack_detail_list_temp > tr")
                                    .Clone()
                                    .AppendTo(detailTr);
                tr.Q("[field='spec_no']").SetValue(selTr["spec_no"].ToString());
                tr.Q("[field='goods_no']").SetValue(selTr["goods_no"].ToString());
                tr.Q("[field='goods_name']").SetValue(selTr["goods_name"].ToString());
                tr.Q("[field='spec_code']").SetValue(selTr["spec_code"].ToString());
                tr.Q("[field='spec_name']").SetValue(selTr["spec_name"].ToString());
                tr.Q("[field='num']").SetValue(1);
                tr.SetAttr("data-spec_id", selTr["spec_id"].ToInteger())
                    .SetAttr("data-goods_id", selTr["goods_id"].ToInteger())
                    .SetAttr("rec_id", 0)
                    .SetAttr("data-oldnum", "1")
                    .SetAttr("changed", "1");
                // Counted without OnChangeTr; the caller has already refused the scan when the
                // remaining amount for a spec absent from the box is zero.
                selTr["have_pack_num"] = selTr["have_pack_num"].ToDecimal(0) + 1;
            }
            else
            {
                // A row deleted earlier had its num set to 0, so reviving it here starts it again
                // at 1.
                specSelectInfo.RemoveAttr("deleted");
                Element numInfo = specSelectInfo.Field("num");
                decimal numPlus = numInfo.DecimalValue + 1;
                numInfo.SetValue(numPlus.ToString());
                // On rejection OnChangeTr leaves have_pack_num untouched, so only the displayed
                // quantity has to be rolled back to data-oldnum.
                if (!this.OnChangeTr(selTr, 1, true))
                {
                    specSelectInfo.Field("num").SetValue(specSelectInfo.Attr("data-oldnum").ToDecimal(0));
                    SetSelection(specSelectInfo, "edit[field='num']");
                    Alert("货品数量超过货品差异量，请重新输入");
                    return;
                }
                // The new quantity becomes the baseline and the row is flagged for OnSave.
                specSelectInfo.SetAttr("data-oldnum", numPlus.ToString())
                                        .SetAttr("changed", "1");
                specSelectInfo.ScrollToView();
            }
        }
        /// <summary>
        /// 删除出库单明细
        /// </summary>
        [Click("#btn_detail_delete")]
        private void OnClickDetailDelete()
        {
            Element tr = Q("#stock_pack_detail_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            // The last item cannot be removed from a box; the whole box has to be deleted
            // elsewhere.
            if (Q("#stock_pack_detail_list").AllRowsId().Count == 1)
            {
                Alert("删除的是箱子的最后一条货品信息，请直接删除该箱！");
                return;
            }
            if (!Confirm("确定从装箱单明细列表中删除该货品吗？"))
            {
                return;
            }
            int specId = tr.GetData("spec_id", 0);
            decimal numPlus = tr.Field("num").DecimalValue;
            // A row already stored (rec_id not 0) stays in the list, marked deleted and zeroed, so
            // OnSave can send a delete for it. A row added in this session is simply destroyed.
            if (tr.RecId() != 0)
            {
                tr.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED, true)
                            .Field("num").SetValue(0);
            }
            else
            {
                tr.Destroy();
            }
            Row selTr = stockoutOrderDetail.Find((obj) =>
            {
                return obj["spec_id"].ToLong() == specId.ToLong() ? true : false;
            });
            // Give the row's quantity back to the order detail. For example, have_pack_num 7 minus
            // a deleted row of 3 leaves 4.
            OnChangeTr(selTr, numPlus, false); 
        }

        /// <summary>
        /// Applies a typed quantity as a delta against data-oldnum. For example, with num 10,
        /// have_pack_num 8 and old 2, typing 5 asks for 3 more. That exceeds the 2 remaining, so
        /// the value is reset to 2 and the alert shown.
        /// </summary>
        [EditValueChanged("#stock_pack_detail_list [field='num']")]
        private void OnEditNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            // Input flagged invalid or left empty is ignored, which keeps data-oldnum and
            // have_pack_num unchanged until a usable number is entered.
            if (tr.Q("td[field='num'][invalid]").ToBool())
            {
                return;
            }
            if (tr.Field("num").StringValue == string.Empty)
            {
                return;
            }
            decimal numPlus = tr.Field("num").DecimalValue;
            int specId = tr.GetData("spec_id", 0);
            Row detailTr = null;
            // Find is used only to capture the matching order row into detailTr; its return value
            // is discarded.
            stockoutOrderDetail.Find((obj) =>
            {
                if (obj["spec_id"].ToLong() == specId.ToLong())
                {
                    detailTr = obj;
                    return true;
                }
                return false;
            });
             // A row without data-oldnum counts as starting from 0.
             decimal oldNum = tr.Attr("data-oldnum") != null ?
                                     tr.Attr("data-oldnum").ToDecimal(0) : 0;
            if (oldNum != numPlus)
            {
                if (oldNum > numPlus)
                {
                    // A decrease is subtracted from have_pack_num; if OnChangeTr reports false,
                    // data-oldnum is not advanced.
                    if (!this.OnChangeTr(detailTr, oldNum - numPlus, false))
                    {
                        return;
                    }
                }
                else
                {
                    if (!this.OnChangeTr(detailTr, numPlus - oldNum, true))
                    {
                        tr.Field("num").SetValue(oldNum);
                        SetSelection(tr, "edit[field='num']");
                        Alert("货品数量超过货品差异量，请重新输入");
                        return;
                    }
                }
            }
            // The accepted value becomes the new baseline for the next edit.
            tr.SetAttr("data-oldnum", numPlus).SetAttr("changed", 1);
            SetSelection(tr, "edit[field='num']");
        }

        /// <summary>
        /// Adjusts have_pack_num on the order row by inNum: type true adds, false subtracts.
        /// numberA is the ordered amount and numberB the remaining amount before the change. An add
        /// larger than numberB returns false without touching the row. For example, num 10,
        /// have_pack_num 4, add 3: numberB 6 ≥ 3, so have_pack_num becomes 7 and true is returned.
        /// The final range test uses the pre-change numberB. tr must not be null, since it is
        /// indexed right away.
        /// </summary>
        private bool OnChangeTr(Row tr, decimal inNum, bool type)
        {
            decimal numberA = tr["num"].ToDecimal(0);
            decimal numberB = tr["num"].ToDecimal(0)
                               - tr["have_pack_num"].ToDecimal(0);
            if (type == true)
            {
                if (numberB < inNum)
                {
                    return false;
                }
                tr["have_pack_num"] = tr["have_pack_num"].ToDecimal(0) + inNum;
            }
            else
            {
                tr["have_pack_num"] = tr["have_pack_num"].ToDecimal(0) - inNum;
            }
            if (numberB < 0 || numberB > numberA)
            {
                return false;
            }
            return true;
        }

        private void SetSelection(Element tr, string str)
        {
            // The caret is moved to the end of the quantity editor by selecting an empty range at
            // its text length.
            Element e2 = tr.Q(str);
            int sizeNum2 = e2.StringValue.Length;
            e2.Xcall("setSelection", sizeNum2, sizeNum2);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // The order status is read fresh from the database at save time; statuses 95 and 5
            // stop the save with the messages shown, before anything is staged.
            Row stockoutInfo = Model.DB.Row("stockout_order_by_stockout_id", stockoutId);
            if (stockoutInfo["status"].ToInteger() == 95)
            {
                this.Alert("出库单状态是已发货，不允许装箱");
                return;
            }
            if (stockoutInfo["status"].ToInteger() == 5)
            {
                this.Alert("出库单状态是已取消，不允许装箱");
                return;
            }
            OnSave();
        }

        private void OnSave()
        {
            Dictionary<string, object> para = new Dictionary<string, object>();
            List<Object> paramsList = new List<object>();
            Element packDetailElem = Q("#stock_pack_detail_list");
            // Any live row with quantity 0 aborts the save before anything is sent.
            foreach (Element tr in packDetailElem.Children)
            {
                if (tr.Test(".header"))
                    continue;
                if (tr.AttrExists("deleted"))
                    continue;
                if(tr.Q("[field='num']").DecimalValue == 0)
                {
                    Alert("数量不能为0或空");
                    return;
                }
            }
            para["pack_id"] = packId;
            para["pack_no"] = packNo;
            para["logistics_id"] = logisticsId;
            para["logistics_no"] = logisticsNo;
            para["remark"] = remark;
            para["pack_custom_no"] = packCustomNo;
            string masterQuery = Htmlayout.Window.ToQueryParam(para);
             // Each changed, non-deleted row becomes [rec_id, field query, 0]; rec_id 0 marks a
             // line added in this session.
             packDetailElem.ForEach((e) =>
             {
                 Dictionary<string, object> fields = e.Inputs("[field]:not([not_update]):not([not_insert])");
                 long rec_id = e.RecId();
                 fields["spec_id"] = e.AttrInt("data-spec_id", 0);
                 fields["goods_id"] = e.AttrInt("data-goods_id", 0);
                 paramsList.Add(new Object[] { rec_id, Htmlayout.Window.ToQueryParam(fields), 0});
             }, "tr[changed]:not([deleted])");

             // Deleted rows become [rec_id, "", 1]. Unsaved rows were destroyed on delete, and any
             // with rec_id 0 are skipped here.
             packDetailElem.ForEach((e) =>
             {
                 long rec_id = e.RecId();
                 if (rec_id == 0)
                 {
                     return;
                 }
                 paramsList.Add(new Object[] { rec_id, string.Empty, 1});
             }, "tr[deleted]");
             try
             {
                 // The rows are staged through sys_import_tmp first; the confirm call then
                 // receives only stockoutId and the master query. A non-zero code leaves the
                 // dialog open without a message, while an exception is shown as an alert.
                 Model.DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(paramsList));
                 Row retInfo = Model.DB.Row("stockout_split_pack_confirm", stockoutId, masterQuery);
                 if (retInfo["code"].ToInteger() == 0)
                 {
                     this.EndDialog(1);
                 }
             }
             catch (Exception error)
             {
                 this.Alert(error.Message);
             }

        }
    }
}
