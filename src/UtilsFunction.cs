using CommonUtil;
using RaldeRix.Model;
namespace RaldeRix.Control
{
    public static class UtilsFunction
    {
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
        /// The box count for num units of the goods row tr, by the row's unit_ratio (units per
        /// box, its data attribute); empty when the row has no ratio. showSpecificNum (the
        /// goods_box_show_specific_num setting) keeps all four decimals, else trailing zeros go.
        /// </summary>
        public static string NumRatioBox(this Htmlayout.Element tr, decimal num, bool showSpecificNum)
        {
            decimal unitRatio = tr.GetData("unit_ratio", string.Empty).ToDecimal();
            if (unitRatio == 0)
                return string.Empty;
            return (num / unitRatio).ToString(4, !showSpecificNum);
        }

        /// <summary>
        /// The unit count for boxNum boxes of the goods row tr, by its unit_ratio; empty when the
        /// row has no ratio.
        /// </summary>
        public static string BoxRatioNum(this Htmlayout.Element tr, decimal boxNum)
        {
            decimal unitRatio = tr.GetData("unit_ratio", string.Empty).ToDecimal();
            if (unitRatio == 0)
                return string.Empty;
            return (boxNum * unitRatio).ToString(4, true);
        }
    }
}
