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
    }
}
