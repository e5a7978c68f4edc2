using CommonUtil;
using RaldeRix.Model;
namespace RaldeRix.Control
{
    public static class UtilsFunction
    {
        /// <summary>
        /// The shops chosen in a shop select (several ids when it takes more than one) as the
        /// shop_list parameter of a query; null when none is chosen.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, object> GetShopList(Htmlayout.Element shopEl)
        {
            var v = shopEl == null ? null : shopEl.Value;
            string list = v is int[] ? string.Join(",", (int[])v) : v is object[] ? string.Join(",", (object[])v) : System.Convert.ToString(v);
            if (string.IsNullOrEmpty(list))
                return null;
            return new System.Collections.Generic.Dictionary<string, object> { { "shop_list", list } };
        }

        /// <summary>
        /// The lookup returns a row only when the barcode matches exactly one goods entry. When the
        /// barcode matches no entries or several, it returns null.
        /// </summary>
        public static Row GetGoodsByBarcode<T>(BaseWindow<T> win, string barcode, int ownerId)
        {
            RowSet rows = DB.Rows("goods_barcode_get_by_barcode", ownerId, barcode); ;
            int rowCount = rows.Count;
            if (rowCount == 1)
            {
                return rows[0];
            }
            else if (rowCount > 1)
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// The goods whose barcodes of the given kinds (a bit mask) match, or null when none does.
        /// </summary>
        public static RowSet GetGoodsByBarcode<T>(BaseWindow<T> win, string barcode, int ownerId, int types)
        {
            RowSet rows = DB.Rows("goods_barcode_get_by_barcode", ownerId, barcode, types);
            return rows.Count == 0 ? null : rows;
        }

        /// <summary>
        /// The goods rows that a scanned code names (a barcode of any kind, a box code: the row's
        /// type tells which), or null when none does.
        /// </summary>
        public static RowSet GetGoodsByScan<T>(BaseWindow<T> win, string barcode, int ownerId)
        {
            RowSet rows = DB.Rows("goods_barcode_get_by_barcode", ownerId, barcode);
            return rows.Count == 0 ? null : rows;
        }

        /// <summary>
        /// The box count of a goods row for a number of pieces, from the row's unit ratio (pieces
        /// per box, data unit_ratio): empty when the row has no ratio. With showSpecificNum the
        /// exact count (10 pieces at 4 a box: "2.5"), else the whole boxes ("2").
        /// </summary>
        public static string NumRatioBox(this Htmlayout.Element tr, decimal num, bool showSpecificNum)
        {
            decimal ratio = CommonUtil.ExtensionMethods.ToDecimal(tr.GetData("unit_ratio", "0"));
            if (ratio == 0)
                return string.Empty;
            decimal boxes = num / ratio;
            if (!showSpecificNum)
                boxes = decimal.Truncate(boxes);
            return CommonUtil.ExtensionMethods.ToString(boxes, 4, true);
        }

        /// <summary>
        /// The number of pieces for a box count, from the row's unit ratio: empty when the row has
        /// no ratio.
        /// </summary>
        public static string BoxRatioNum(this Htmlayout.Element tr, decimal boxNum)
        {
            decimal ratio = CommonUtil.ExtensionMethods.ToDecimal(tr.GetData("unit_ratio", "0"));
            if (ratio == 0)
                return string.Empty;
            return CommonUtil.ExtensionMethods.ToString(boxNum * ratio, 4, true);
        }

        /// <summary>
        /// Whether a weighed package is outside the tolerance around its estimated weight: more
        /// than stockout_weight_over above it or more than stockout_weight_low below it (the
        /// settings of that warehouse and owner). With an estimate of 2, over 0.2 and low 0.1,
        /// 1.9 to 2.2 are inside.
        /// </summary>
        public static bool IsBeyondWeightRange(decimal weight, decimal estimateWeight, int warehouseId, int ownerId)
        {
            decimal over = Cache.Config.Get("stockout_weight_over", "0", warehouseId, ownerId).ToDecimal();
            decimal low = Cache.Config.Get("stockout_weight_low", "0", warehouseId, ownerId).ToDecimal();
            decimal diff = weight - estimateWeight;
            return diff > over || diff < -low;
        }

        /// <summary>
        /// Whether some of these pack orders can't have their waybill printed: the server checks
        /// the print information of each pack (its stockout, carrier and receiver) and returns a
        /// row for each pack that fails, with the reason. Those are shown in an error list beside
        /// the window (errorWin, a list the window may already show, is left open) and the answer
        /// is true; none failing: false.
        /// </summary>
        public static bool IsInvalidForPackLogisticsPrintInfo<T>(System.Collections.Generic.List<long> packIds, BaseWindow<T> win, Htmlayout.Window errorWin)
        {
            RowSet rows = DB.Rows("stockout_split_pack_order_check_print_info", DB.ImportArray(packIds));
            if (rows.Count == 0)
                return false;
            ErrorListWindow.Show(win, new ErrorListParams
            {
                Title = "物流单打印信息错误",
                Key = "pack_id",
                Head = new TupleList { { "pack_no", "装箱单号" }, { "error", "错误原因" } },
                Rows = rows
            });
            return true;
        }

        /// <summary>
        /// The pattern that a hand-typed waybill number of this logistics company must match: the
        /// one of its logistics type (dict_logistics_regex), ignoring case; null when the company
        /// is set not to check numbers (cfg_logistics_setting.uncheck_regexp) or its type has no
        /// pattern.
        /// </summary>
        public static System.Text.RegularExpressions.Regex LogisticsRegexp(int logisticsId)
        {
            if (Cache.GetItem("cfg_logistics_setting.uncheck_regexp", logisticsId).ToBool())
                return null;
            int logisticsType = Cache.GetItem("cfg_logistics_setting.logistics_type", logisticsId).ToInteger();
            string pattern = Cache.GetItem("dict_logistics_regex", logisticsType);
            if (string.IsNullOrEmpty(pattern))
                return null;
            return new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Builds the next tracking number after wsLogisticsNo. nType selects the carrier rule, and
        /// the value comes from #rule. Returns string.Empty when the number does not fit the rule,
        /// and the caller treats that as a format error and stops filling. incVal is used only by
        /// the generic rule at the end; the carrier rules always step by one.
        /// </summary>
        public static string GenLogisticsNO(int nType, string wsLogisticsNo, int incVal)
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
                // from left to right. For example, serial 12345677 gives 8+12+12+8+15+30+63+49 =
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

        static int GetNumByPos(string wsSource, int pos)//获取指定位置的数字
        {
            // Positions are 1-based. This guard still lets pos equal Length+1 through, and
            // Substring would then throw, so callers pass positions within the string.
            if (wsSource.Length < pos - 1)
            {
                return 0;
            }
            return wsSource.Substring(pos - 1, 1).ToInteger();
        }

        static string StrIntInc(string wsNum, int incVal = 1)//字符串数字自动加一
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
    }
}
