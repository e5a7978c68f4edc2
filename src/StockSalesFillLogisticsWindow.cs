/*
 * Drives a dialog that lists the given stock-out orders and fills in their logistics numbers. The
 * user can type a first number and generate the rest in sequence, or, when the carrier's bill_type
 * setting is nonzero, request numbers through a backend command. SelectOrders is the argument
 * object. OnLoad binds the grid and picks the numbering rule from the cached carrier settings. The
 * fill button runs GenLogisticsNO row by row, with each result seeding the next. The save buttons
 * run SaveLogisticsNO, which stages every number through a temporary import and checks for
 * duplicates, and which may run again in force mode from an error-list dialog.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Control;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    //参数
    class SelectOrders
    {
        /// <summary>
        /// Order ids, imported with DB.ImportArray as the filter that binds the #trade_list grid in
        /// OnLoad.
        /// </summary>
        public List<Int64> orders;
        /// <summary>
        /// Carrier id: the key for every cfg_logistics_setting lookup, for the name transform and
        /// for the waybill and allocation queries.
        /// </summary>
        public int logistics;
        public int ownerId;
        public bool printBtn; //自动打印
        /// <summary>
        /// May be null; when set, it runs just before the dialog closes with 1 from either save
        /// button or the print button.
        /// </summary>
        public Action printCb;//打印回调
    }
}

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stock_sales_print_logistics_no.html", Title = "填写物流单号",
        Width = 900, Height = 600, Style = Style.WS_DLGFRAME
        | Style.WS_MAXIMIZEBOX | Style.WS_MINIMIZEBOX)]
    class StockSalesFillLogisticsWindow : BaseWindow<SelectOrders>
    {
        protected override void OnLoad()
        {
            // Without printBtn, both buttons whose ids mention print are hidden.
            if (!args.printBtn)
            {
                S("#btn_save_print,#btn_print")
                    .SetStyleAttr("display", "none");
            }

            //初始化填充
            var filter = DB.ImportArray(args.orders);
            // Rows come from stockout_order_print_simple_query filtered by the imported id array;
            // later code reads each row's rec_id, logistics_no and logistics_print_status.
            Q("#trade_list").DbBind("stockout_order_print_simple_query", filter);

            //物流公司
            string texLogistics = Session.Transform("logistics_name", args.logistics);
            Q("#logisitcs_name").SetValue(texLogistics, true);

            //物流打印
            int nType = Cache.GetItem("cfg_logistics_setting.logistics_type", args.logistics).ToInteger();
            // Maps the cached carrier type to a value for the #rule selector: LOGISTICS_YUN,
            // LOGISTICS_POST and LOGISTICS_BAISHI share the LOGISTICS_STO check-digit rule, three
            // types keep their own, and any unlisted type falls back to LOGISTICS_AUTO, the
            // generic prefix-digits-suffix increment.
            switch (nType)
            {
                case (int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_YUN://圆通
                case (int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_POST://邮政
                case (int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_BAISHI://百世（EMS）
                    nType = (int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_STO;
                    break;
                case (int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_ZHONGTONG://中通
                case (int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_YUNDA://韵达
                case (int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_ANXINDA://安信达
                    break;
                default:
                    nType = (int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_AUTO;
                    break;
            }
            //申通（A 规则）,圆通（yto）,30物流单分配
            int nBillType = Cache.GetItem("cfg_logistics_setting.bill_type", args.logistics).ToInteger();
            // A nonzero bill_type means numbers are allocated rather than typed, so the rule is
            // forced to 0 and the selector is locked; the fill and save handlers test this same
            // setting again.
            if (nBillType != 0)
            {
                //先清除界面上的物流单，防止误判
                SetAttr("ebill", string.Empty);
                nType = 0;
                //规则禁用
                Q("#rule").SetState(ElementState.STATE_DISABLED);
            }
            //选中规则
            Q("#rule").SetValue(nType);
            //非单号格式规则类型禁用自增值
            if ((int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_AUTO != nType)
            {
                // Only the generic branch of GenLogisticsNO uses the step from #auto_inc_val, so
                // the field is disabled for every rule other than LOGISTICS_AUTO.
                Q("#auto_inc_val").SetState(ElementState.STATE_DISABLED);
            }

            //分配物流单禁用焦点不需要填充物流单规则
            if (0 == nBillType)
            {
                // The row at index 0 is treated as the header elsewhere, so a count above 1 means
                // there is at least one order row whose number cell can receive focus.
                var nRowCount = Q("#trade_list").ChildrenCount;
                if (nRowCount > 1)
                {
                    var nRow = Q("#trade_list").Child(1);
                    if (null != nRow)
                    {
                        var td = nRow.Field("logistics_no");
                        Window.SetTimeout(() =>
                        {
                            td.SetState(ElementState.STATE_FOCUS);
                        }, 10);
                    }
                }
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_fill")]
        private void OnFillLogisticsNO()
        {
            int logistics = args.logistics;
            // The settings are read again from the cache on each click rather than kept from
            // OnLoad; only a positive bill_type diverts to allocation.
            int nBillType = Cache.GetItem("cfg_logistics_setting.bill_type", logistics).ToInteger();
            int nType = Cache.GetItem("cfg_logistics_setting.logistics_type", logistics).ToInteger();

            if (nBillType > 0)
            {
                AllocELogisticsNO();
                return;
            }

            var tr_body = Q("#trade_list");
            // td:current is the current cell, and its row decides where filling starts.
            var td = tr_body.Q("td:current");
            if (td == null)
            {
                Alert("请选择开始填写的位置");
                return;
            }
            var tr = td.P("tr");
            var wsLogisticsNo = ((string)td.GetValue()).Trim();
            // With an empty current cell, both the seed and tr move to the row above, so filling
            // then starts at the clicked row itself; a header row above is rejected.
            if (string.IsNullOrEmpty(wsLogisticsNo))
            {
                tr = tr.Prev();
                if (null == tr || tr.Test(".header"))
                {
                    Alert("请填写第一个物流单号");
                    return;
                }
                td = tr.Field("logistics_no");
                wsLogisticsNo = ((string)td.GetValue()).Trim();
                if (string.IsNullOrEmpty(wsLogisticsNo))
                {
                    Alert("请填写第一个物流单号");
                    return;
                }
            }

            //单号规则检查
            var nUnChecked = Cache.GetItem("cfg_logistics_setting.uncheck_regexp", logistics).ToBool();
            // Unless uncheck_regexp is set or no pattern exists for the carrier type, the seed
            // must match the dict_logistics_regex pattern, case-insensitive; Regex.Match accepts a
            // match anywhere unless the pattern is anchored.
            if (!nUnChecked)
            {
                string strLogisticsRegEx = Cache.GetItem("dict_logistics_regex", nType);
                if (!string.IsNullOrEmpty(strLogisticsRegEx))
                {
                    var objRegex = new System.Text.RegularExpressions.Regex(
                        strLogisticsRegEx,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    var objMath = objRegex.Match(wsLogisticsNo);
                    if (!objMath.Success)
                    {
                        Alert("物流单号格式不正确");
                        return;
                    }
                }
            }

            //获取范围
            var index = tr.Index + 1;
            // Filling runs from the row after the seed up to and including the first checked row;
            // with no checked row, or one at or before the seed, it runs to the last row. Example:
            // seed at index 2, checked row at index 5 → index 3, end 6, so rows 3 to 5 are filled.
            var cur = tr_body.Q(":root > tr:checked");
            var end = 0;
            if (cur != null)
            {
                end = cur.Index + 1;
            }
            if (end <= index)
            {
                end = tr_body.ChildrenCount;
            }

            int nIncVal = Q("#auto_inc_val").GetValue().ToInteger();
            // Generation follows the #rule selector, while the regex check above uses the raw
            // carrier type from the cache.
            int logistics_msh_rule = Q("#rule").GetValue().ToInteger();
            for (; index < end; index ++)
            {
                tr = tr_body.Child(index);
                // A row with a print status above 0 stops the run: status 1 is reported as
                // printing and anything higher as printed. Rows filled before it keep their new
                // values, and the grid is still updated.
                int status = tr.GetData("logistics_print_status", 0).ToInteger();
                if (status > 0)
                {
                    Alert("订单" + tr.Field("src_order_no").GetValue().ToString() + (status == 1 ? "正在打印" : "已打印") + "物流单，不可修改物流单号");
                    break;
                }
                // Each generated number is the input for the next row, so the chain continues from
                // the seed. An empty result alerts and returns, which keeps the rows already set
                // but skips the final Update.
                wsLogisticsNo = GenLogisticsNO(logistics_msh_rule, wsLogisticsNo, nIncVal);
                if (wsLogisticsNo == string.Empty)
                {
                    Alert("单号格式不正确");
                    return;
                }
                td = tr.Field("logistics_no");
                td.SetValue(wsLogisticsNo, true);
            }
            tr_body.Update(true);
        }

        //自动分配物流单
        private void AllocELogisticsNO()
        {
            var stockout_ids = new List<Int64>();

            var tbody = Q("#trade_list");
            // Collects the rec ids of non-header rows whose logistics number is empty; rows that
            // already have a number are left alone.
            tbody.ForEach(element =>
            {
                if (element.Field("logistics_no").GetValue().ToString() == "")
                {
                    stockout_ids.Add(element.RecId());
                }
            }, ":root > tr:not(.header)");
            
            // With no empty rows, no backend call is made.
            if (stockout_ids.Count == 0)
            {
                return;
            }

            var wsOrderIds = String.Join(",", stockout_ids);
            try
            {
                // Requests as many waybills as there are empty rows and passes the ids as one
                // comma-separated string; a failure is only shown in an alert, and the allocation
                // query below still runs.
                DB.Row("sys_ext_cmd", "logistics", "get_waybill", args.logistics, stockout_ids.Count, wsOrderIds);
            }
            catch(Exception e)
            {
                Alert(e.Message);
            }
            
            var paramList = DB.ImportArray(stockout_ids);
            // The allocation query takes the same ids as an imported array and returns stockout_id
            // and logistics_no pairs; each number is written into the grid row whose rec_id
            // matches.
            var logistics_list = DB.Rows("stockout_order_alloc_logisticsno", args.logistics, paramList);

            int nResultConut = logistics_list.Count;
            if (nResultConut > 0)
            {
                foreach(var row in logistics_list)
                {
                    Int64 stockout_id = row["stockout_id"].ToLong();
                    tbody.Q(String.Format(":root > tr[rec_id={0}]", stockout_id)).Field("logistics_no").SetValue(row["logistics_no"], true);
                }
                tbody.Update(true);
            }
        }

        [Click("#btn_save,#btn_save_print")]
        private void OnClickSave(Element e)
        {
            // A false result covers a declined confirmation, a format error, or a duplicate dialog
            // that did not end with 1; in each case the dialog stays open.
            if (!SaveLogisticsNO(false))
            {
                return;
            }
            var whitch = e.Attr("id");
            // Both save buttons act the same way: they run printCb if it is set and close with 1.
            // Any other id closes with 2.
            if (whitch == "btn_save_print")
            {
                if (args.printCb != null)
                {
                    args.printCb();
                }
                EndDialog(1);
            }
            else if (whitch == "btn_save")
            {
                if (args.printCb != null)
                {
                    args.printCb();
                }
                EndDialog(1);
            }
            else
            {
                EndDialog(2);
            }
        }

        private bool SaveLogisticsNO(bool force)
        {
            var logistics = args.logistics;

            //获取公司配置
            var logistics_msh_rule = Cache.GetItem("cfg_logistics_setting.bill_type", logistics).ToInteger();
            int nType = Cache.GetItem("cfg_logistics_setting.logistics_type", logistics).ToInteger();

            //非指定单号申通没有判断
            if (logistics_msh_rule != 0)
            {
                return true;
            }

            //填写单号格式验证
            var nUnChecked = Cache.GetItem("cfg_logistics_setting.uncheck_regexp", logistics).ToBool();
            // The regex is built once and reused for every row; it stays null when checking is off
            // or no pattern is configured, and then the per-row format check is skipped.
            System.Text.RegularExpressions.Regex objRegex = null;
            if (!nUnChecked)
            {
                string strLogisticsRegEx = Cache.GetItem("dict_logistics_regex", nType);
                if (!string.IsNullOrEmpty(strLogisticsRegEx))
                {
                    objRegex = new System.Text.RegularExpressions.Regex(
                        strLogisticsRegEx,
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                }
            }

            //物流单验证
            var importParam = new List<Object>();
            var tr_body = Q("#trade_list");
            // ask limits the empty-number confirmation to once per call; declining it aborts the
            // whole save.
            bool ask = true;
            foreach (var tr in tr_body.Rows())
            {
                string logistics_no = tr.Field("logistics_no").GetValue().ToString().Trim();
                if (string.IsNullOrEmpty(logistics_no) && ask)
                {
                    if (!Confirm("有物流单号未填，是否继续保存？"))
                    {
                        return false;
                    }
                    ask = false;
                }

                //格式验证
                if (!string.IsNullOrEmpty(logistics_no) && objRegex != null)
                {
                    var objMth = objRegex.Match(logistics_no);
                    if (!objMth.Success)
                    {
                        Alert("物流单号“" + logistics_no + "”格式不正确");
                        return false;
                    }
                }
                // Every row is staged as a [rec_id, number] pair, including rows whose number is
                // empty.
                importParam.Add(new Object[] { tr.RecId(), logistics_no });
            }
            // This import must run before stockout_order_fill_logistics, which receives only the
            // force flag.
            DB.Exec("sys_import_tmp", JSON.Stringify(importParam));

            //重复验证
            var dup_logistics_list = DB.Rows("stockout_order_fill_logistics", force);
            // Returned rows are clashes with existing numbers, listed by order_no and
            // logistics_no.
            if (dup_logistics_list.Count > 0)
            {
                Int64 ask_yn = 1;
                var input = new ErrorListParams();
                input.Title = "物流单号已存在";
                input.Key = "order_no";
                input.Head = new TupleList() {
                    { "order_no", "订单编号" },
                    { "logistics_no", "物流单号" },
                };
                input.Buttons = new TupleList() {
                    { "btn_force_fill", "允许重复物流单号" },
                };
                input.Rows = dup_logistics_list;
                input.Click = SaveLogisticsNoCallback;
                // The error list is modal. Its force button calls SaveLogisticsNoCallback, and
                // this save counts as successful only when the modal ends with 1.
                return ask_yn == DoModal<ErrorListWindow, ErrorListParams>(null, input);
            }
            return true;
        }

        private void SaveLogisticsNoCallback(Window self, string btn)
        {
            // Reruns the whole save with force set to true: the grid is read and staged again, and
            // the empty-number confirmation can appear again because ask is local. Only a
            // successful run closes the error list with 1.
            if (SaveLogisticsNO(true))
            {
                self.EndDialog(1);
            }
        }

        [Click("#btn_print")]
        private void OnClickPrint(Element e)
        {
            // Printing does not call SaveLogisticsNO; it only runs the callback and closes with 1.
            if (args.printCb != null)
            {
                args.printCb();
            }
            EndDialog(1);
        }

        //单号规则
        [SelectChanged("#rule")]
        private void OnSelectChange(Element e)
        {
            // Unlike OnLoad, which leaves the field enabled only for LOGISTICS_AUTO, this handler
            // decides by the ToBool result of the selected value.
            if (e.GetValue().ToBool()) //单号格式
            {
                Q("#auto_inc_val").SetState(0, ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#auto_inc_val").SetState(ElementState.STATE_DISABLED);
            }
        }

        private int GetNumByPos(string wsSource, int pos)
        {
            // pos is 1-based: ("12345679", 8) reads index 7 and returns 9. A string shorter than
            // pos - 1 gives 0.
            if (wsSource.Length < pos - 1)
            {
                return 0;
            }
            return wsSource.Substring(pos - 1, 1).ToInteger();
        }

        private string StrIntInc(string wsNum, int incVal = 1)
        {
            // The sum is computed as a decimal, which drops leading zeros; then at most as many of
            // the input's leading zeros are restored as the text got shorter. Example: "00000999"
            // + 1 → "1000", four characters short, and all four leading characters are 0, so the
            // result is "00001000". "9999" + 1 → "10000", with no padding.
            string wsVal = (wsNum.ToDecimal() + incVal).ToString();
            int nLenDiff = wsNum.Length - wsVal.Length;
            for (int i = 0; i < nLenDiff; ++i)
            {
                string wsNumber = wsNum.Substring(i, 1);
                if (!wsNumber.Equals("0"))
                {
                    break;
                }
                wsVal = "0" + wsVal;
            }
            return wsVal;
        }

        /// <summary>
        /// 生成物流单号
        /// </summary>
        private string GenLogisticsNO(int nType, string wsLogisticsNo, int incVal)
        {
            // An empty result is treated by OnFillLogisticsNO as a format error; the fixed-length
            // branches also return empty on a wrong length.
            if (wsLogisticsNo.Length <= 0)
            {
                return string.Empty;
            }
            //申通
            if ((int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_STO == nType
                || (int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_YUN == nType
                || (int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_POST == nType
                || (int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_BAISHI == nType)
            {
                // 13 characters: a 2-character front, an 8-digit serial, one check digit at index
                // 10 that is discarded and recomputed, and a 2-character tail. The serial always
                // steps by 1; incVal is not used here.
                if (wsLogisticsNo.Length != 13)
                {
                    return string.Empty;
                }
                //截取Front
                string wsFront = wsLogisticsNo.Substring(0, 2);
                //截取Last
                string wsLast = wsLogisticsNo.Substring(11, 2);
                //中间8位
                string wsCenter = wsLogisticsNo.Substring(2, 8);
                //自增
                string wsValueInc = StrIntInc(wsCenter);
                //1
                int nValue1 = this.GetNumByPos(wsValueInc, 1);
                //2
                int nValue2 = this.GetNumByPos(wsValueInc, 2);
                //3
                int nValue3 = this.GetNumByPos(wsValueInc, 3);
                //4
                int nValue4 = this.GetNumByPos(wsValueInc, 4);
                //5
                int nValue5 = this.GetNumByPos(wsValueInc, 5);
                //6
                int nValue6 = this.GetNumByPos(wsValueInc, 6);
                //7
                int nValue7 = this.GetNumByPos(wsValueInc, 7);
                //8
                int nValue8 = this.GetNumByPos(wsValueInc, 8);

                //算法求值
                int nAlog = (nValue1 * 8 + nValue2 * 6 + nValue3 * 4 + nValue4 * 2 + nValue5 * 3 + nValue6 * 5 + nValue7 * 9 + nValue8 * 7) % 11;
                //再次算法
                nAlog = 11 - nAlog;
                // Check digit = 11 - (weighted sum mod 11), with 10 written as 0 and 11 as 5.
                // Example: "EA123456780CN" → serial 12345679; sum 8+12+12+8+15+30+63+63 = 211; 211
                // mod 11 = 2; 11 - 2 = 9 → "EA123456799CN". If the serial carries to 9 digits,
                // only its first 8 are weighted and the result has 14 characters.
                nAlog = nAlog == 10 ? 0 : (nAlog == 11 ? 5 : nAlog);
                wsLogisticsNo = wsFront + wsValueInc + nAlog.ToString() + wsLast;
            }
            //韵达
            else if ((int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_YUNDA == nType)
            {
                // 10 characters: the 9-digit body steps by 1, and the last digit advances by 1
                // modulo 7 independently of the body. Example: "1234567895" → "1234567906"; a last
                // digit of 6 wraps to 0.
                if (wsLogisticsNo.Length != 10)
                {
                    return string.Empty;
                }
                //截取Value
                string wsValue = wsLogisticsNo.Substring(0, 9);
                //截取Last1位
                string wsLast = wsLogisticsNo.Substring(9, 1);
                int nLast = wsLast.ToInteger();

                //自增
                string wsValueInc = StrIntInc(wsValue);
                int nLast2 = (nLast + 1) % 7;
                string wsLast2 = nLast2.ToString();
                wsLogisticsNo = wsValueInc + wsLast2;
            }
            //安信达
            else if ((int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_ANXINDA == nType && wsLogisticsNo.Length == 12)
            {
                // This branch is reached only by 12-character numbers; other lengths fall to the
                // generic branch. The value grows by 4 when its 6th digit is 6, otherwise by 11,
                // and is then left-padded with zeros to 12 characters. Example: "000001000000" →
                // 1000011 → "000001000011".
                int nLastPos = this.GetNumByPos(wsLogisticsNo, 6);
                int nLen = wsLogisticsNo.Length;

                //转成数字值
                long nVaule = wsLogisticsNo.ToLong();
                long nRetailVal = nVaule + (nLastPos == 6 ? 4 : 11);
                string natValue = nRetailVal.ToString();
                int sLen = natValue.Length;
                string wsPrefix = string.Empty;
                for (int i = 0; i < nLen - sLen; ++i)
                {
                    wsPrefix += "0";
                }
                wsLogisticsNo = wsPrefix + natValue;
            }
            else if ((int)StockOutOrder.LOGISTICS_TYPE.LOGISTICS_ZHONGTONG == nType)
            {
                if (wsLogisticsNo.Length != 12)
                {
                    return string.Empty;
                }
                //截取Value
                string strValue = wsLogisticsNo.Substring(0, 11);
                //截取Last1位
                string wsLast = wsLogisticsNo.Substring(11, 1);
                int nLast = wsLast.ToInteger();
                //自增
                string wsValueInc = StrIntInc(strValue);
                // The 11-digit body steps by 1, but the new last digit is derived from the old one
                // using the digits of the original, unincremented body.
                int nValue1 = this.GetNumByPos(strValue, 1);
                int nValue2 = this.GetNumByPos(strValue, 2);
                int nValue3 = this.GetNumByPos(strValue, 3);
                int nValue4 = this.GetNumByPos(strValue, 4);
                int nValue5 = this.GetNumByPos(strValue, 5);
                int nValue6 = this.GetNumByPos(strValue, 6);
                int nValue7 = this.GetNumByPos(strValue, 7);
                int nValue8 = this.GetNumByPos(strValue, 8);
                int nValue9 = this.GetNumByPos(strValue, 9);
                int nValue10 = this.GetNumByPos(strValue, 10);
                int nValue11 = this.GetNumByPos(strValue, 11);

                int nLast2 = 0;
                // The cascade walks left from digit 11 past trailing 9s. The first digit that is
                // not 9, and for some positions its value, picks the offset added to the old last
                // digit mod 10. Example: "123456789015" → digit 11 is 1, so (5 + 9) % 10 = 4 →
                // "123456789024". "123456789094" → digit 10 is 0, so (4 + 6) % 10 = 0 →
                // "123456789100".
                if (nValue11 != 9)
                {
                    nLast2 = (nLast + 9) % 10;
                }
                else if ( (nValue10 == 0 || nValue10 == 1 || nValue10 == 2 || nValue10 == 4 || nValue10 == 5 || nValue10 == 7 || nValue10 == 8))
                {
                    nLast2 = (nLast + 6) % 10;
                }
                else if (nValue10 == 3 || nValue10 == 6)
                {
                    nLast2 = (nLast + 5) % 10;
                }
                else if (nValue9 == 0 || nValue9 == 2 || nValue9 == 4 || nValue9 == 6 || nValue9 == 8)
                {
                    nLast2 = (nLast + 3) % 10;
                }
                else if (nValue9 == 1 || nValue9 == 3 || nValue9 == 5 || nValue9 == 7)
                {
                    nLast2 = (nLast + 2) % 10;
                }
                else if (nValue8 == 0 || nValue8 == 3 || nValue8 == 6)
                {
                    nLast2 = nLast % 10;
                }
                else if (nValue8 == 1 || nValue8 == 2 || nValue8 == 4 || nValue8 == 5 || nValue8 == 7 || nValue8 == 8)
                {
                    nLast2 = (nLast + 9) % 10;
                }
                else if (nValue7 == 0)
                {
                    nLast2 = (nLast + 7) % 10;
                }
                else if (nValue7 == 1 || nValue7 == 2 || nValue7 == 3 || nValue7 == 4 || nValue7 == 5 || nValue7 == 6 || nValue7 == 7 || nValue7 == 8)
                {
                    nLast2 = (nLast + 6) % 10;
                }
                else if (nValue6 != 9)
                {
                    nLast2 = (nLast + 3) % 10;
                }
                else if ((nValue5 == 0 || nValue5 == 1 || nValue5 == 2 || nValue5 == 4 || nValue5 == 5 || nValue5 == 7 || nValue5 == 8))
                {
                    nLast2 = (nLast + 9) % 10;
                }
                else if (nValue5 == 3 || nValue5 == 6)
                {
                    nLast2 = (nLast + 8) % 10;
                }
                else if (nValue4 == 0 || nValue4 == 2 || nValue4 == 4 || nValue4 == 6 || nValue4 == 8)
                {
                    nLast2 = (nLast + 5) % 10;
                }
                else
                {
                    nLast2 = (nLast + 4) % 10;
                }
                string wsLast2 = nLast2.ToString();

                wsLogisticsNo = wsValueInc + wsLast2;
            }
            else
            {
                //截取纯数字开始的位置
                string wsPrefix = string.Empty, wsNumSec = string.Empty;
                // Generic rule: split into a leading run of non-digits, the digit run that follows
                // and the remainder, then step only the digit run by incVal. Example: "SF00123AB"
                // with incVal 2 → "SF", "00123", "AB" → "SF00125AB".
                for (int i = 0; i < wsLogisticsNo.Length; i++)
                {
                    char wcNum = wsLogisticsNo.Substring(i, 1).ToCharArray()[0];
                    if (wcNum > '9' || wcNum < '0')
                    {
                        wsPrefix += wcNum;
                    }
                    else
                    {
                        break;
                    }
                }
                wsLogisticsNo = wsLogisticsNo.Substring(wsPrefix.Length);
                //截取数字后缀
                for (int i = 0; i < wsLogisticsNo.Length; ++i)
                {
                    char wsChar = wsLogisticsNo.Substring(i, 1).ToCharArray()[0];
                    if (wsChar <= '9' && wsChar >= '0')
                    {
                        wsNumSec += wsChar;
                    }
                    else
                    {
                        break;
                    }
                }
                wsLogisticsNo = wsLogisticsNo.Substring(wsNumSec.Length);

                //自增
                wsNumSec = StrIntInc(wsNumSec, incVal);
                wsLogisticsNo = wsPrefix + wsNumSec + wsLogisticsNo;
            }
            return wsLogisticsNo;
        }
    }
}
