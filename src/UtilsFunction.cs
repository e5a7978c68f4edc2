using RaldeRix.Model;
using CommonUtil;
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
        /// The goods rows that a scanned code names (a barcode of any kind, a box code: the row's
        /// type tells which), or null when none does.
        /// </summary>
        public static RowSet GetGoodsByScan<T>(BaseWindow<T> win, string barcode, int ownerId)
        {
            RowSet rows = DB.Rows("goods_barcode_get_by_barcode", ownerId, barcode);
            return rows.Count == 0 ? null : rows;
        }

        /// <summary>
        /// A goods row's quantity as a number of boxes, by the row's unit ratio (data-unit_ratio,
        /// pieces per box): whole boxes, or the exact quotient when showSpecific is set. Empty when
        /// the goods has no ratio.
        /// </summary>
        public static string NumRatioBox(Htmlayout.Element tr, decimal num, bool showSpecific)
        {
            decimal ratio = tr.GetData("unit_ratio", "").ToDecimal(0);
            if (ratio <= 0)
                return string.Empty;
            decimal boxes = num / ratio;
            return showSpecific ? boxes.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture)
                : decimal.Floor(boxes).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A number of boxes as the goods row's quantity, by its unit ratio; empty when the goods
        /// has no ratio.
        /// </summary>
        public static string BoxRatioNum(Htmlayout.Element tr, decimal boxes)
        {
            decimal ratio = tr.GetData("unit_ratio", "").ToDecimal(0);
            if (ratio <= 0)
                return string.Empty;
            return (boxes * ratio).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
