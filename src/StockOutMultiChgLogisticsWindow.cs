using System;
using System.Collections.Generic;
using CommonUtil;
using System.Linq;
using Htmlayout;
using System.Text.RegularExpressions;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(
        Style = (Style)0x10010000
        , View = "stock_out/stockout_sales/stockout_multi_chg_logistics_after_consign.html",
        Title = "批量发货后物流修改"
        , Width = 1000,
        Height = 700)]
    class StockOutMultiChgLogisticsWindow : BaseWindow<List<long>>
    {
        Dictionary<string, object> templates;
        int logisticsType;
        int billType;
        int logisticsId;
        protected override void OnLoad()
        {
            templates = new Dictionary<string, object>();
            string ids = DB.ImportArray(args);
            Q("#trade_list").DbBind("stockout_order_chg_logistics_after_consing_query", ids);
        }

        private void UnLoad()
        {
            templates = null;
        }

        [Click("#btn_fill")]
        void onClickFill()
        {
            if (this.logisticsId == 0)
            {
                Alert("请选择正确的物流公司", false, "旺店通WMS");
                return;
            }

            bool isJXLogistics = UtilsFunction.isJXLogistics(billType, logisticsType);

            int currentId = Session.UID();
            List<IDictionary<string,object>> errorList = new List<IDictionary<string,object>>();

            Q("#trade_list").ForEach((element) =>
            {
                var recId = element.RecId();
                var stockoutNo = element.Field("stockout_no").StringValue;

                // The row checks below must stay in step with the same checks in OnClickSave.
                // Status 95 is the only status accepted here. The first failing check per row is
                // recorded and the remaining checks for that row are skipped.
                if (element.GetData("status", 0) != 95)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","订单不是已发货状态，不可进行操作"}
                    });
                    return;
                }
                if (element.GetData("platform_id", 0) == 22 && billType != 5)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","唯品会JITX单据只能使用唯品会物流"}
                    });
                    return;
                }

                if (element.GetData("platform_id", 0) == 25 && billType != 9)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","天猫超市平台的单据只能使用菜鸟ASCP物流"}
                    });
                    return;
                }

                if (element.GetData("freeze_reason", 0) > 0)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","该订单已冻结"}
                    });
                    return;
                }
                // The checkout requirement applies only when the stockout_must_checkout setting is
                // 1. A row checked out by another user is rejected whatever the setting.
                if (element.GetData("checkouter_id", 0) == 0 && DB.Cfg.Get("stockout_must_checkout", 0) == 1)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","该出库单必须签出才能操作"}
                    });
                    return;
                }
                if (element.GetData("checkouter_id", 0) != 0 && currentId != element.GetData("checkouter_id", 0))
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","该出库单被他人签出"}
                    });
                    return;
                }
                // Delivery type 4 and the logistics matched by isJXLogistics must go together in
                // both directions, so either one without the other is rejected.
                bool isPreSaleDeliveryType = element.GetData("delivery_type", 0).ToInteger() == 4;
                if (isPreSaleDeliveryType && !isJXLogistics)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","预售订单-物流只能使用极效物流"}
                    });
                    return;
                }
                if (isJXLogistics && !isPreSaleDeliveryType)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","极效物流只能用于预售订单-物流"}
                    });
                    return;
                }
            }, " tr:not(.header)");

            // Nothing is filled if any row fails, so a batch is never partly filled.
            if (errorList.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "发货后修改物流失败列表",
                    Key = "stockout_id",
                    Head = new TupleList() { { "stockout_no", "出库单号" }, { "error", "错误原因" } },
                    Rows = errorList
                });
                return;
            }

            // A nonzero billType means waybills are fetched from the server for every order in
            // args. Otherwise, numbers are generated locally from the one the user typed.
            if (this.billType != 0)
            {
                string ids = String.Join(",", args);
                var rows = DB.Rows("sys_ext_cmd", "logistics", "multi_get_waybill_batch", logisticsId, ids);
                foreach (var row in rows)
                {
                    long id = row["stockout_id"].ToLong();
                    if (row["success"].ToBool())
                    {
                        // The rows are matched by stockout_id. Successful rows keep their new
                        // number even when other rows fail.
                        Q(String.Format("#trade_list > tr[rec_id={0}]",id)).Field("logistics_no").SetValue(row["msg"].ToString(),true);
                    }
                    else
                    {
                        string stockoutNo = Q(String.Format("#trade_list > tr[rec_id={0}]",id)).Field("stockout_no").StringValue;
                        errorList.Add(new Dictionary<string, object>()
                        {
                            {"stockout_id",id},
                            {"stockout_no",stockoutNo},
                            {"error",row["msg"].ToString()}
                        });
                    }
                }
                if (errorList.Count > 0)
                {
                    ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "发货后修改物流失败列表",
                        Key = "stockout_id",
                        Head = new TupleList() { { "stockout_no", "出库单号" }, { "error", "错误原因" } },
                        Rows = errorList
                    });
                    return;
                }
            }
            else
            {

                var tr_list = Q("#trade_list");
                var td = tr_list.Q("td:current");
                if (td == null)
                {
                    Alert("请选择开始填写的位置", false, "旺店通WMS");
                    return;
                }

                // If the focused cell is empty, the row above seeds the sequence instead. That row
                // must hold a number, so filling cannot start on the first data row with nothing
                // typed.
                var start_tr = td.P("tr");
                var logisticsNO = ((string)td.GetValue()).Trim();
                if (String.IsNullOrEmpty(logisticsNO))
                {
                    start_tr = start_tr.Prev();
                    if (start_tr == null || start_tr.Test(".header"))
                    {
                        Alert("请填写第一个物流单号", false, "旺店通WMS");
                        return;
                    }

                    td = start_tr.Field("logistics_no");
                    logisticsNO = ((string)td.GetValue()).Trim();
                    if (String.IsNullOrEmpty(logisticsNO))
                    {
                        Alert("请填写第一个物流单号", false, "旺店通WMS");
                        return;
                    }
                }

                Regex regexp = UtilsFunction.LogisticsRegexp1(this.logisticsId);
                if (regexp != null && !regexp.Match(logisticsNO).Success)
                {
                    Alert("物流单号格式不正确", false, "旺店通WMS");
                    return;
                }

                // Filling starts at the row after the seed row. Index is 0-based, and child 0 is
                // the header row.
                int start_idx = start_tr.Index + 1;

                var stop_tr = tr_list.Q(":root > tr:checked");
                int stop_idx = 0;
                if (stop_tr != null)
                {
                    stop_idx = stop_tr.Index + 1;
                }
                // A checked row marks the last row to fill, inclusive. If no row is checked, or
                // the checked row is not after the start, filling runs to the end of the list.
                if (stop_idx <= start_idx)
                {
                    stop_idx = tr_list.ChildrenCount;
                }

                int delta = 0;
                if (Q("#auto_inc_val[invalid]") != null)
                {
                    Alert("数量不合法，请重新输入！", false, "旺店通WMS");
                    Q("#auto_inc_val").SetValue(0, true);
                    return;
                }
                delta = Q("#auto_inc_val").GetValue().ToInteger();

                int nType = Q("#rule").GetValue().ToInteger();
                for (; start_idx < stop_idx; start_idx++)
                {
                    start_tr = tr_list.Child(start_idx);
                    // Each number is derived from the previous generated one, not from the seed,
                    // so the rows form a chain. If one step fails, the rows already written keep
                    // their values.
                    logisticsNO = GenLogisticsNO(nType, logisticsNO, delta);
                    if (logisticsNO == string.Empty)
                    {
                        Alert("单号格式不正确", false, "旺店通WMS");
                        return;
                    }

                    td = start_tr.Field("logistics_no");
                    td.SetValue(logisticsNO, true);
                }

                //需要刷新一下显示
                tr_list.Update(true);
            }
        }

        /// <summary>
        /// Builds the next tracking number after wsLogisticsNo. nType selects the carrier rule, and
        /// the value comes from #rule. Returns string.Empty when the number does not fit the rule,
        /// and the caller treats that as a format error and stops filling. incVal is used only by
        /// the generic rule at the end; the carrier rules always step by one.
        /// </summary>
        string GenLogisticsNO(int nType, string wsLogisticsNo, int incVal)
        { //判断是否是上海邮政小包，规则为直接对单号+1，最后一个数字为检验位
            if (wsLogisticsNo.Length <= 0)
            {
                return string.Empty;
            }
            if (nType == 3 || nType == 55 || nType == 45 || nType == 2)
            {
                int nLen = wsLogisticsNo.Length;
                if (nLen != 13)
                {
                    return string.Empty;
                }

                // The layout is fixed at 13 characters. Positions 0-1 are the prefix and 11-12 the
                // suffix. Position 10 holds the old check digit, which is dropped and recomputed.
                string Stype = wsLogisticsNo.Substring(0, 2);
                string Etype = wsLogisticsNo.Substring(11, 2);
                string Num = wsLogisticsNo.Substring(2, 8);

                string LogisticsNo1 = StrIntInc(Num, 1);
                int i1 = GetNumByPos(LogisticsNo1, 1);
                int i2 = GetNumByPos(LogisticsNo1, 2);
                int i3 = GetNumByPos(LogisticsNo1, 3);
                int i4 = GetNumByPos(LogisticsNo1, 4);
                int i5 = GetNumByPos(LogisticsNo1, 5);
                int i6 = GetNumByPos(LogisticsNo1, 6);
                int i7 = GetNumByPos(LogisticsNo1, 7);
                int i8 = GetNumByPos(LogisticsNo1, 8);

                // Weighted check digit over the eight serial digits, using weights 8,6,4,2,3,5,9,7
                // from left to right. For example, serial 12345679 gives 8+12+12+8+15+30+63+49 =
                // 197, and 197 % 11 = 10, so 11 - 10 = 1 and the check digit is 1.
                int nmModel = i1 * 8 + i2 * 6 + i3 * 4 + i4 * 2 + i5 * 3 + i6 * 5 + i7 * 9 + i8 * 7;
                nmModel = nmModel % 11;
                nmModel = 11 - nmModel;
                // A result of 10 maps to 0 and a result of 11 maps to 5, so the check always stays
                // a single digit. The number therefore keeps 13 characters: 2 prefix letters, 8
                // serial digits, 1 check digit and 2 suffix letters.
                nmModel = (nmModel == 10 ? 0 : nmModel == 11 ? 5 : nmModel);

                return Stype + LogisticsNo1 + nmModel + Etype;
            }
            else if (nType == 19)
            {
                if (wsLogisticsNo.Length != 10)
                {
                    return string.Empty;
                }

                // The first nine characters are the serial and the tenth is a check that cycles
                // mod 7 from the previous check instead of being recomputed. For example, a
                // previous check of 6 gives (6+1)%7 = 0.
                string Num = wsLogisticsNo.Substring(0, 9);
                string CodeB = wsLogisticsNo.Substring(9, 1);

                int i2 = CodeB.ToInteger();
                string LogisticsNo1 = StrIntInc(Num, 1);
                int i = (i2 + 1) % 7;
                string CodeC = i.ToString();
                return LogisticsNo1 + CodeC;
            }
            else if (nType == 38 && wsLogisticsNo.Length == 12)
            {
                int j = GetNumByPos(wsLogisticsNo, 6);
                int wsLogisticsLength = wsLogisticsNo.Length;
                long i = wsLogisticsNo.ToLong();
                // Steps by 4 when the sixth digit is 6 and by 11 otherwise. The result is
                // zero-padded on the left back to the original 12 characters, so a leading zero is
                // not lost by the ToLong round trip.
                long s = i + (j == 6 ? 4 : 11);
                string ss = s.ToString();
                int cur_wsLogisticsLength = ss.Length;
                string str = string.Empty;
                for (int j2 = 0; j2 < wsLogisticsLength - cur_wsLogisticsLength; j2++)
                {
                    str += "0";
                }
                return str + ss;
            }
            else if (nType == 8)
            {
                if (wsLogisticsNo.Length != 12)
                {
                    return string.Empty;
                }
                string wsLogisticsNoNoLast = wsLogisticsNo.Substring(0, 11);
                string lastString = wsLogisticsNo.Substring(11, 1);
                int lastnum = lastString.ToInteger();
                string LogisticsNo1 = StrIntInc(wsLogisticsNoNoLast, 1);

                int i4 = GetNumByPos(wsLogisticsNoNoLast, 4),
                    i5 = GetNumByPos(wsLogisticsNoNoLast, 5),
                    i6 = GetNumByPos(wsLogisticsNoNoLast, 6),
                    i7 = GetNumByPos(wsLogisticsNoNoLast, 7),
                    i8 = GetNumByPos(wsLogisticsNoNoLast, 8),
                    i9 = GetNumByPos(wsLogisticsNoNoLast, 9),
                    i10 = GetNumByPos(wsLogisticsNoNoLast, 10),
                    i11 = GetNumByPos(wsLogisticsNoNoLast, 11);


                // The new check digit comes from the old check plus an offset that depends on how
                // far the carry ripples through the serial. The branches test the trailing digits
                // of the old serial, position 11 first and then leftward, and the first matching
                // branch wins. The order of these branches must be kept.
                int nmLast = 0;
                if (i11 != 9)
                {
                    nmLast = (lastnum + 9) % 10;
                }
                else if (i10 == 0 || i10 == 1 || i10 == 2 || i10 == 4 || i10 == 5 || i10 == 7 || i10 == 8)
                {
                    nmLast = (lastnum + 6) % 10;
                }
                else if (i10 == 3 || i10 == 6)
                {
                    nmLast = (lastnum + 5) % 10;
                }
                else if (i9 == 0 || i9 == 2 || i9 == 4 || i9 == 6 || i9 == 8)
                {
                    nmLast = (lastnum + 3) % 10;
                }
                else if (i9 == 1 || i9 == 3 || i9 == 5 || i9 == 7)
                {
                    nmLast = (lastnum + 2) % 10;
                }
                else if (i8 == 0 || i8 == 3 || i8 == 6)
                {
                    nmLast = lastnum % 10;
                }
                else if (i8 == 1 || i8 == 2 || i8 == 4 || i8 == 5 || i8 == 7 || i8 == 8)
                {
                    nmLast = (lastnum + 9) % 10;
                }
                else if (i7 == 0)
                {
                    nmLast = (lastnum + 7) % 10;
                }
                else if (i7 == 1 || i7 == 2 || i7 == 3 || i7 == 4 || i7 == 5 || i7 == 6 || i7 == 7 || i7 == 8)
                {
                    nmLast = (lastnum + 6) % 10;
                }
                else if (i6 != 9)
                {
                    nmLast = (lastnum + 3) % 10;
                }
                else if (i5 == 0 || i5 == 1 || i5 == 2 || i5 == 4 || i5 == 5 || i5 == 7 || i5 == 8)
                {
                    nmLast = (lastnum + 9) % 10;
                }
                else if (i5 == 3 || i5 == 6)
                {
                    nmLast = (lastnum + 8) % 10;
                }
                else if (i4 == 0 || i4 == 2 || i4 == 4 || i4 == 6 || i4 == 8)
                {
                    nmLast = (lastnum + 5) % 10;
                }
                else
                {
                    nmLast = (lastnum + 4) % 10;
                }

                return LogisticsNo1 + nmLast;
            }

            // Generic rule: split the number into a leading non-digit prefix, the first run of
            // digits, and the remainder. Only the digit run is incremented by incVal, keeping its
            // width. For example, with incVal 1, "SF0099X" becomes "SF0100X".
            string strNum = string.Empty;
            string suffix = string.Empty;
            for (int j = 0; j < wsLogisticsNo.Length; j++)
            {
                char ch = wsLogisticsNo.Substring(j, 1).ToCharArray()[0];
                if (ch > '9' || ch < '0')
                {
                    strNum += ch;
                }
                else
                {
                    break;
                }
            }
            wsLogisticsNo = wsLogisticsNo.Substring(strNum.Length);

            for (int j = 0; j < wsLogisticsNo.Length; j++)
            {
                char ch = wsLogisticsNo.Substring(j, 1).ToCharArray()[0];
                if (ch <= '9' && ch >= '0')
                {
                    suffix += ch;
                }
                else
                {
                    break;
                }
            }
            wsLogisticsNo = wsLogisticsNo.Substring(suffix.Length);
            // If the number has no digits after the prefix, suffix is empty. It then parses as 0
            // (assuming ToDecimal treats an empty string as 0), so the result gains incVal as new
            // digits.
            suffix = StrIntInc(suffix, incVal);
            return strNum + suffix + wsLogisticsNo;
        }

        private int GetNumByPos(string wsSource, int pos)//获取指定位置的数字
        {
            // Positions are 1-based. This guard still lets pos equal Length+1 through, and
            // Substring would then throw, so callers pass positions within the string.
            if (wsSource.Length < pos - 1)
            {
                return 0;
            }
            return wsSource.Substring(pos - 1, 1).ToInteger();
        }

        private string StrIntInc(string wsNum, int incVal = 1)//字符串数字自动加一
        {
            // Adds incVal numerically, then restores leading zeros only while the original number
            // had zeros at the front. For example, "0099" + 1 = "100", which is padded to "0100".
            // An overflow such as "999" + 1 grows to "1000" instead of wrapping.
            string wsTemp1 = (wsNum.ToDecimal() + incVal).ToString();
            for (int i = wsNum.Length - wsTemp1.Length, j = 0; j < i; j++)//前置0补齐
            {
                string wsFlag = wsNum.Substring(j, 1);
                if (!wsFlag.Equals("0"))
                {
                    break;
                }
                wsTemp1 = "0" + wsTemp1;
            }
            return wsTemp1;
        }

        [Click("#btn_save,#btn_save_print")]
        void OnClickSave(Element e)
        {
            int selectLogisticsId = Q("#logistics_select_list").IntegerValue;
            List<object> tradeList = new List<object>();
            if (logisticsId == 0)
            {
                Alert("未设置物流公司", false,"旺店通WMS");
                return;
            }
            bool isJXLogistics = UtilsFunction.isJXLogistics(billType, logisticsType);

            int currentId = Session.UID();
            List<IDictionary<string,object>> errorList = new List<IDictionary<string,object>>();

            Q("#trade_list").ForEach((element)=>
            {
                var recId = element.RecId();
                var stockoutNo = element.Field("stockout_no").StringValue;

                if (element.GetData("status", 0) != 95)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","订单不是已发货状态，不可进行操作"}
                    });
                    return;
                }
                if (element.GetData("platform_id", 0) == 22 && billType != 5)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","唯品会JITX单据只能使用唯品会物流"}
                    });
                    return;
                }

                if (element.GetData("platform_id", 0) == 25 && billType != 9)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","天猫超市平台的单据只能使用菜鸟ASCP物流"}
                    });
                    return;
                }

                if (element.GetData("freeze_reason", 0) > 0)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","该订单已冻结"}
                    });
                    return;
                }
                if (element.GetData("checkouter_id", 0) == 0 && DB.Cfg.Get("stockout_must_checkout", 0) == 1)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","该出库单必须签出才能操作"}
                    });
                    return;
                }
                if (element.GetData("checkouter_id", 0) != 0 && currentId != element.GetData("checkouter_id", 0))
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","该出库单被他人签出"}
                    });
                    return;
                }
                // Saving also requires every row to have a tracking number. Filling does not check
                // this.
                if (string.IsNullOrEmpty(element.Field("logistics_no").StringValue))
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","物流单号不能为空"}
                    });
                    return;
                }

                bool isPreSaleDeliveryType = element.GetData("delivery_type", 0).ToInteger() == 4;
                if (isPreSaleDeliveryType && !isJXLogistics)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","预售订单-物流只能使用极效物流"}
                    });
                    return;
                }
                if (isJXLogistics && !isPreSaleDeliveryType)
                {
                    errorList.Add(new Dictionary<string,object>()
                    {
                        {"stockout_id",recId},
                        {"stockout_no",stockoutNo},
                        {"error","极效物流只能用于预售订单-物流"}
                    });
                    return;
                }

                tradeList.Add(new object[]{ element.RecId(), element.Field("logistics_no").StringValue});
            }, " tr:not(.header)");

            if (errorList.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "发货后修改物流失败列表",
                    Key = "stockout_id",
                    Head = new TupleList() { { "stockout_no", "出库单号" }, { "error", "错误原因" } },
                    Rows = errorList
                });
                return;
            }

            // Rows are staged through sys_import_tmp, so the two Exec calls must run in this
            // order. Nothing is staged if any row fails.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(tradeList));
            DB.Exec("stockout_order_consign_chg_logistics",this.logisticsId);
            var text = e.Text;
            // Both buttons share this handler and are told apart by the caption text, so renaming
            // the save-and-print button changes this behaviour.
            if (text == "保存并打印")
            {
                OnClickPrint();
            }

            EndDialog(1);
        }

        [SelectChanged("#logistics_select_list")]
        void OnChangeLogisticsId()
        {
            // Any change of carrier clears every tracking number. Declining the prompt keeps the
            // old carrier id, although the dropdown itself is not reset here.
            if (this.logisticsId != 0 && !this.Confirm("切换物流公司会清除物流单号,是否继续？", "旺店通WMS"))
            {
                return;
            }
            S("#trade_list > tr > td[field='logistics_no']").SetValue((string)string.Empty);
            this.logisticsId = Q("#logistics_select_list").IntegerValue;
            Row info = DB.Row("cfg_logistics_get",this.logisticsId);
            this.billType = info["bill_type"].ToInteger();
            this.logisticsType = info["logistics_type"].ToInteger();
            int ruleTypeVal = 0;
            switch (this.logisticsType)
            {
                // Types 3, 45 and 55 share the 13-character check-digit rule, which GenLogisticsNO
                // knows as 2. The other listed types map to rules with the same number, and
                // anything else gets the generic rule 1.
                case 3: 
                case 45: 
                case 55: 
                    ruleTypeVal = 2;
                    break;
                case 8:
                    ruleTypeVal = 8;
                    break;
                case 19:
                    ruleTypeVal = 19;
                    break;
                case 38:
                    ruleTypeVal = 38;
                    break;
                default:
                    ruleTypeVal = 1;
                    break;
            }
            // Electronic-waybill carriers get their numbers from the server, so manual entry and
            // the rule selector are locked and rule 0 is set.
            if (this.billType != 0)
            {
                S("#trade_list > tr > td[field='logistics_no']").SetState(ElementState.STATE_DISABLED);
                Q("#rule").SetState(ElementState.STATE_DISABLED);
                ruleTypeVal = 0;

                this.SetAttr("ebill",string.Empty);
            }
            else
            {
                S("#trade_list > tr > td[field='logistics_no']").SetState(0, ElementState.STATE_DISABLED);
                Q("#rule").SetState(0, ElementState.STATE_DISABLED);

                this.RemoveAttr("ebill");

                int rowCnt = Q("#trade_list").ChildrenCount;
                if (rowCnt > 1)
                {
                    var tr = Q("#trade_list").Child(1);
                    if (tr!= null)
                    {
                        var td = tr.Field("logistics_no");
                        // The short delay lets the re-enabled cell accept focus after the state
                        // change is applied.
                        Window.SetTimeout(()=>{
                            td.SetState(ElementState.STATE_FOCUS, 0, true);
                        }, 10);
                    }
                }
            }
            Q("#rule").SetValue(ruleTypeVal,true);
            // Only the generic rule uses the increment amount, so the field is disabled for every
            // other rule.
            if (ruleTypeVal != 1)
            {
                Q("#auto_inc_val").SetState(ElementState.STATE_DISABLED);
            }
        }

        private void OnClickPrint()
        {
            // Sets print status with mask 2 for all orders in args, not only the rows changed
            // here. The printed flag is then recorded after each successful print.
            DB.Exec("stockout_order_print_set",new Dictionary<string, object>()
            { 
                {"ids", DB.ImportArray(args)},
                {"mask", 2},
                {"sendbill_status", 0},
                {"logistics_status", 0},
                {"picklist_status", 0}
            });

            int scanLogisticsIdVal = Q("#logistics_select_list").IntegerValue;
            if (CloudPrint.IsCloudPrint(scanLogisticsIdVal))
            {
                var cfg_resolve_printer = StockSalesPrintSettingWindow.Get(
                    this, CloudPrint.GetPrintTemplateType(scanLogisticsIdVal, false), scanLogisticsIdVal, true, true);
                if (cfg_resolve_printer == null) return;
                try
                {
                    CloudPrintTemplate tplDoc =  CloudPrint.GetCloudPrintTemplate(cfg_resolve_printer.template, cfg_resolve_printer.printer);

                    List<PrintData> data = PrintDataUtils.GetSalesTradePrintData(args, tplDoc, new RefValue<int>(0), 2);

                    var printMethod = CloudPrint.GetPrintMethod(scanLogisticsIdVal);
                    PrintFactory.getInstance(printMethod).Print(data, tplDoc, cfg_resolve_printer.printer, "物流单");

                    string tradeIdStr = DB.ImportArray(args);
                    DB.Exec("stockout_order_after_consign_printed",tradeIdStr);
                }
                catch (DbException exp)
                {

                    Alert(exp.ToString(), false, "旺店通WMS");
                }
            }
            else
            {
                var cfg_resolve_printer = StockSalesPrintSettingWindow.Get((Window)this, 2, scanLogisticsIdVal, true, true);
                if (cfg_resolve_printer == null) return;
                try
                {
                    PrintTemplate tplDoc = GetDocByTemplate(cfg_resolve_printer.template, cfg_resolve_printer.printer);
                    List<PrintData> data = PrintDataUtils.GetSalesTradePrintData(args, tplDoc, new RefValue<int>(0), 2);

                    var printer = tplDoc.Printer;
                    printer.StartJob("物流单");
                    for (int i = 0; i < data.Count; i++)
                    {
                        PrintData printData = data[i];
                        // Every order is printed as many times as the copies setting on the chosen
                        // printer profile.
                        for (int j = 0; j < cfg_resolve_printer.copies; j++)
                        {
                            tplDoc.PrintPages(printData.Order, printData.Tables);
                        }
                    }
                    printer.EndJob();

                    string tradeIdStr = DB.ImportArray(args);
                    DB.Exec("stockout_order_after_consign_printed",tradeIdStr);
                }
                catch (DbException exp)
                {

                    Alert(exp.ToString(), false, "旺店通WMS");
                }
            }

        }

        PrintTemplate GetDocByTemplate(int id, string printer)
        {
            // Loaded templates are cached per template id and printer name for the life of this
            // window.
            string key = id + "__" + printer;
            if (templates.ContainsKey(id + "__" + printer))
            {
                return (PrintTemplate)templates[key];
            }
            templates[key] = PrintTemplate.Load(id, printer, false);
            return (PrintTemplate)templates[key];
        }
    }


}
