/*
 * Manages picking-area shortages: search binds the shortage rows, and the user sets a quantity per
 * row either in units (num) or boxes (box_num), which are linked by the row's unit_ratio data.
 * Rows whose num exceeds store_num are painted red, and footer totals are kept in step by
 * OnUpdateTotal. Apply-all copies the value of the last cell the user left into every row. Save
 * sends rows with a positive num to the replenish procedure, using the warehouse and owner
 * captured at the last search.
 */
using System.Collections.Generic;
using System;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "stock/stock_position_adjust/stock_shortage_mgr.html", Title = "拣货区缺货管理", Style = Style.WS_OVERLAPPEDWINDOW, Width = 1200, Height = 640)]
    class StockShortageMgrWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Set only in OnClickSearch from the filter inputs, so save uses the warehouse and owner
        /// of the last search, not the current filter; 0 makes OrderSave refuse.
        /// </summary>
        private int warehouseId;
        private int ownerId;
        /// <summary>
        /// UID of the last list cell that lost focus, read by apply-all to find the source value.
        /// </summary>
        private uint lastChangeUid;
        private ErrorListWindow errorWin;
		protected override void OnLoad()
        {
            OnClickSearch();
		}

        /// <summary>
        /// Closes the error list window if one is held, ignores a DbException raised while closing,
        /// and drops the reference either way.
        /// </summary>
        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException)
            {
            }
            errorWin = null;
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var condition = ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbBind("stock_shortage_query", condition);
            // Totals are reset after binding because the reset case sums store, lack and num over
            // the new rows.
            OnUpdateTotal("reset");
            warehouseId = Q("[qp=warehouse_id]").GetValue().ToInteger();
            ownerId = Q("[qp=owner_id]").GetValue().ToInteger();
        }

        [Click("#btn_copy_stock")]
        private void OnClickCopyStock()
        {
            // Copies stock_num into num for each data row and derives box_num to 4 places, e.g.
            // stock 25 with ratio 12 gives 2.0833; rows with ratio 0 keep their box_num.
            foreach (var tr in Q("#goods_list").Rows())
            {
                tr.Field("num").SetValue(tr.Field("stock_num").GetValue());
                decimal unitRatio = tr.GetData("unit_ratio", string.Empty).ToDecimal();
                if (unitRatio != 0)
                {
                    tr.Field("box_num").SetValue((tr.Field("num").GetValue().ToDecimal() / unitRatio).ToString(4));
                }
                CheckStockAvalable(tr);
            }
            OnUpdateTotal("all");
        }

        [EditValueChanged("[field=num]")]
        private void OnNumChange(Element e)
        {
            // The edited cell's row holds the ratio data and the sibling fields.
            Element tr = e.SelectParent("tr", 0);
            CheckStockAvalable(tr);
            decimal unitRatio = tr.GetData("unit_ratio", string.Empty).ToDecimal();
            if (unitRatio != 0)
            {
                tr.Field("box_num").SetValue((tr.Field("num").GetValue().ToDecimal() / unitRatio).ToString(4));
            }
            OnUpdateTotal("all");
        }

        [EditValueChanged("[field=box_num]")]
        private void OnBoxNumChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            decimal unitRatio = tr.GetData("unit_ratio", string.Empty).ToDecimal();
            // Ratio 0 means the row has no box conversion, so box edits leave num alone; otherwise
            // box 1.5 with ratio 12 gives num 18.0000.
            if (tr.GetData("unit_ratio", string.Empty).ToDecimal() == 0)
            {
                return;
            }
            tr.Field("num").SetValue((tr.Field("box_num").GetValue().ToDecimal() * unitRatio).ToString(4));
            CheckStockAvalable(tr);
            OnUpdateTotal("all");
        }
		
		[Click("#btn_use_box")]
		private void onClickUseBox(){
			// Rounds each row down to whole boxes and resets num to match, e.g. box 2.0833 with
			// ratio 12 becomes box 2 and num 24; rows with ratio 0 or no box value are left
			// unchanged.
			ForEach((element) => {
            	decimal unitRatio = element.GetData("unit_ratio","0").ToDecimal();
            	if (unitRatio == 0)
            	{
            		return;
            	}
            	var boxNum=element.Field("box_num").GetValue();
            	if (boxNum == null)
            	{
            		return;
            	}
            	// Splitting at '.' drops the fraction without rounding, so 2.9 boxes becomes 2.
            	int boxNumInt=boxNum.ToString().Split('.')[0].ToInteger();
            	element.Field("box_num").SetValue(boxNumInt.ToString());
				element.Field("num").SetValue((boxNumInt.ToDecimal() * unitRatio).ToString());
            },"#goods_list>tr:not(.header)");
		}

        /// <summary>
        /// Equal num and store_num counts as available (white); only num above store_num turns the
        /// row red. A null row is ignored.
        /// </summary>
        private void CheckStockAvalable(Element tr)
        {
            if (tr == null)
            {
                return;
            }
            decimal num = tr.Field("num").GetValue().ToDecimal();
            decimal store = tr.Field("store_num").GetValue().ToDecimal();
            if (num > store)
            {
                tr.SetStyleAttr("background", "red");
            }
            else
            {
                tr.SetStyleAttr("background", "white");
            }
        }

        /// <summary>
        /// Clicking the apply-all button takes focus from the cell being edited, so this UID points
        /// at the value the user just typed.
        /// </summary>
        [LostFocus("#goods_list > tr [field]")]
        private void OnLostFocus(Element el)
        {
            lastChangeUid = el.UID;
        }

        [Click("#btn_apply_all")]
        private void OnClickApplyAll()
        {
            // A null result, such as when the cell's row has been destroyed, makes apply-all do
            // nothing.
            var el = Element.ElementByUID(Hwnd(), lastChangeUid);
            if (el == null)
            {
                return;
            }
            // Only remark, num and box_num are copied to all rows; any other field is ignored.
            switch (el.Attr("field"))
            {
                case "remark":
                    // Remark goes only to rows not marked deleted.
                    S("#goods_list>tr:not([deleted]):not(.header) [field=remark]").SetValue(el.GetValue());
                    break;
                case "num":
                case "box_num":
                    {
                        // The value is read once and every row gets it; the other unit is then
                        // derived from each row's own ratio, e.g. num 24 gives box 2 at ratio 12
                        // and box 4 at ratio 6.
                        decimal tmpNum = el.GetValue().ToDecimal();
                        var selfUpperNum = this;
                        var tmpField = el.Attr("field");
                        ForEach((element) =>
                        {
                            element.Q("[field=" + tmpField + "]").SetValue(tmpNum);
                            decimal unitRatio = element.GetData("unit_ratio","0").ToDecimal();
                            // The stock check runs before the ratio test, so rows with ratio 0 are
                            // still highlighted when num is applied.
                            if(tmpField.Equals("num")){
                            	selfUpperNum.CheckStockAvalable(element);
                            }
                            if (unitRatio == 0)
                            {
                                return;
                            }
                            if (tmpField.Equals("num"))
                            {
                                element.Field("box_num").SetValue((tmpNum / unitRatio).ToString(4));
                            }
                            else
                            {
                                element.Field("num").SetValue((tmpNum * unitRatio).ToString(4));
                            }
                        }, "#goods_list>tr:not(.header)");
                        OnUpdateTotal("all");
                    }
                    break;
            }
        }

        [Click("#btn_delete")]
		[DblClickTR("#goods_list")]
        private void OnClickDelete()
        {
            // Nothing happens when no undeleted data rows exist or the user declines.
            if (Q("#goods_list >tr:not([deleted]):not(.header)") == null || !Confirm("确认删除当前单品?"))
            {
                return;
            }
            // Totals must be reduced before Destroy, because the delete case sums the checked rows
            // and those rows are gone afterwards.
            OnUpdateTotal("delete");
            S("#goods_list > tr:checked").Destroy();
        }

        /// <summary>
        /// The reset case recomputes all three totals from the rows, "all" recomputes only the num
        /// total, and "delete" subtracts the checked rows from the displayed totals, e.g. store
        /// total 100 minus a checked row with 30 shows 70.
        /// </summary>
        private void OnUpdateTotal(string type)
        {
            switch (type)
            {
                case "reset":
                    {
                        decimal storeTotal = 0;
                        decimal lackTotal = 0;
                        decimal numTotal = 0;
                        ForEach((element) =>
                        {
                            storeTotal += element.Q("[field=store_num]").GetValue().ToDecimal();
                            lackTotal += element.Q("[field=lack_num]").GetValue().ToDecimal();
                            numTotal += element.Q("[field=num]").GetValue().ToDecimal();
                        }, "#goods_list >tr:not([deleted]):not(.header)");
                        Q("#all_store_count").SetValue(storeTotal);
                        Q("#all_lack_count").SetValue(lackTotal);
                        Q("#all_count").SetValue(numTotal);
                    }
                    break;
                case "all":
                    {
                        decimal numTotal = 0;
                        ForEach((element) =>
                        {
                            numTotal += element.Q("[field=num]").GetValue().ToDecimal();
                        }, "#goods_list >tr:not([deleted]):not(.header)");
                        Q("#all_count").SetValue(numTotal);
                    }
                    break;
                case "delete":
                    {
                        decimal storeTotal = Q("#all_store_count").GetValue().ToDecimal();
                        decimal lackTotal = Q("#all_lack_count").GetValue().ToDecimal();
                        decimal numTotal = Q("#all_count").GetValue().ToDecimal();
                        decimal storeDeleteTotal = 0;
                        decimal lackDeleteTotal = 0;
                        decimal numDeleteTotal = 0;
                        ForEach(
                            (element) =>
                            {
                                storeDeleteTotal += element.Q("[field=store_num]").GetValue().ToDecimal();
                                lackDeleteTotal += element.Q("[field=lack_num]").GetValue().ToDecimal();
                                numDeleteTotal += element.Q("[field=num]").GetValue().ToDecimal();
                            }, "#goods_list > tr:checked");
                        Q("#all_store_count").SetValue(storeTotal - storeDeleteTotal);
                        Q("#all_lack_count").SetValue(lackTotal - lackDeleteTotal);
                        Q("#all_count").SetValue(numTotal - numDeleteTotal);
                    }
                    break;
            }
        }
		
		[Click("#btn_save")]
        private void OnClickSave()
        {
        	if (Q("#goods_list >tr:not(.header)") == null)
        	{
        		Alert("请选择移位货品");
        		return;
        	}
            if (OrderSave( 0))
            {
                Alert("保存成功");
            }
            else
            {
				return;
            }
            // When the window was opened with args, it closes with 1 after a successful save;
            // otherwise the list is cleared and the totals fall to zero for the next search.
            if (args != null)
            {
                EndDialog(1);
            }
            Q("#goods_list").ListViewClear();
            OnUpdateTotal("reset");
        }

        /// <summary>
        /// Alerts on each failure and returns false, so OnClickSave shows success only when this
        /// returns true.
        /// </summary>
        private bool OrderSave( int isSubmit)
        {
            if (warehouseId == 0)
            {
                Alert("请选择仓库");
                return false;
            }
            if (!Validate())
            {
                return false;
            }
            var detailParams = new List<object>();
            //读取并生成库存移位商品信息
            Q("#goods_list").ForEach(
                (element) =>
                {
                    decimal num = element.Q("edit[field='num']").GetValue().ToDecimal();
                    // Rows with num 0 or less are skipped, so only rows with a positive quantity
                    // are sent.
                    if (num <= 0)
                    {
                        return;
                    }
                    var diffData = element.Inputs("[field]:not([not_update]):not([not_insert])");
                    diffData["spec_id"] = element.GetData("spec_id", 0);
                    // Each detail is a triple of spec_id, num and position_id.
                    detailParams.Add(new object[]{
                        element.GetData("spec_id",0),
                        num,
                        element.GetData("position_id",0)
                    });
                }, "tr:not(.header)");
            if (detailParams.Count == 0)
            {
                Alert("没有要移位的货品");
                return false;
            }
            //生成货位移动补货单
            var head = new Dictionary<string, object>{
            	{"warehouse_id",warehouseId},
            	{"owner_id",ownerId}
            };
			string headStr=ToQueryParam(head);
			
            Row ret = null;
            // The details are staged first as a JSON array; the replenish call itself is given
            // only the head query string with warehouse and owner.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            ret = DB.Row("stock_position_adjust_replenish", headStr);
            // A non-zero code is a failure, and its message is shown; a null row or a code of 0
            // counts as success.
            if (ret != null && ret["code"].ToInteger() != 0)
            {
                Alert(ret["message"].ToString());
                return false;
            }
            return true;
        }
    }
}
