namespace RaldeRix.Control
{
    // Code sets of the server that the stock-in screens name. Where another screen of these
    // sources passes the number for the same thing, the member has it; the others' numbers are
    // not in these sources, and they keep their declaration order (as in Codes.cs).

    /// <summary>
    /// Kind of order a note belongs to (common_order_note_get). A purchase receipt is a stock-in
    /// order, whose notes StockInQueryWindow reads as type 7.
    /// </summary>
    enum ENoteOrderType
    {
        采购入库 = 7,
    }

    /// <summary>
    /// Kind of order a picture belongs to (stock_order_correlate_img_get).
    /// </summary>
    enum EImgType
    {
        采购入库单,
    }

    /// <summary>
    /// Print template types (CommonPrintSettingWindow.Get).
    /// </summary>
    enum EPrintTemplate
    {
        采购订单,
    }

    /// <summary>
    /// Codes that the quality-check screen names. The stock-in type, source-order statuses and
    /// transfer type numbers are those that StockInNewWindow passes for the same choices.
    /// </summary>
    static class Constant
    {
        /// <summary>Stock-in types (the #stock_in_type choice).</summary>
        public enum VENDOR_TYPE
        {
            CGRK = 2,     // 采购入库
            XSTHRK = 4,   // 销售退货入库
            DBRK = 6,     // 调拨入库
            QTRK = 7,     // 其它入库
            SCRK,         // 生产入库
            JHRK,         // 借货入库
            JCGHRK,       // 借出归还入库
            MDJHRK,       // 门店借货入库
        }

        /// <summary>Statuses of a source order that can still be received.</summary>
        public enum STOCKIN_ORDER
        {
            WCF = 40,
            JHJSZ = 50,
        }

        /// <summary>Statuses of a transfer order that can still be received.</summary>
        public enum STOCKTRANSFER_ORDER
        {
            WCF = 50,
            YJSDC = 60,
            YCFS = 70,
        }

        public enum STOCK_TRANSFER_TYPE
        {
            IA_TRANSFER = 2,
        }

        public enum GOODS_PROCESS
        {
            WPD,
            BFGDHZK,
            BFGRKYJS,
            BFGBHG,
        }

        public enum OTHER_STOCKIN_ORDER_TYPE
        {
            JHRK,
        }

        public enum STOCK_LOAN_ORDER
        {
            SHZ,
            DCF,
            YCF,
        }

        public enum STOCK_LOAN_TYPE
        {
            LOAN_IN,
        }

        public enum STOCKIN_ARRIVAL
        {
            DRKJS,
            YWC,
        }
    }
}
