namespace RaldeRix.Control
{
    // Code sets of the server that the windows name. The numbers the server gives them are not in
    // these sources, so the members keep their declaration order.

    /// <summary>
    /// Class of a colour flag (cfg_flags.flag_class).
    /// </summary>
    enum FlagClass
    {
        POSITION_TYPE,
    }

    /// <summary>
    /// Kind of bill a logistics authorization is for.
    /// </summary>
    enum D_BillType
    {
        PURCHASE,
        WAYBILL,
    }

    /// <summary>
    /// Logistics company types.
    /// </summary>
    enum D_LogisticsType
    {
        LOT_EMS, LOT_ZJS, LOT_ZTO, LOT_HTKY, LOT_UC, LOT_STO, LOT_YTO, LOT_TTKDEX, LOT_QFKD, LOT_SF,
        LOT_POSTB, LOT_YUNDA, LOT_JBD, LOT_GTO, LOT_FAST, LOT_EYB, LOT_DBKD, LOT_ANKD,
    }

    /// <summary>
    /// Kinds of sales documents in a print job or print queue. A queue ORs them together, so they
    /// are the print order mask bits (PrintDefine.PRINT_ORDER_MASK_*): send bill 1, logistics 2,
    /// pick list 4, as the print plan reads its order mask.
    /// </summary>
    static class OrderType
    {
        public const int STOCK_SALES_SEND_BILL = 1;
        public const int STOCK_SALES_LOGISTICS = 2;
        public const int STOCK_PICKLIST = 4;
    }

    /// <summary>
    /// Print order mask bits (as above) and the print status of a document; the status numbers
    /// are not in these sources and keep their declaration order.
    /// </summary>
    static class PrintDefine
    {
        public const int PRINT_ORDER_MASK_SEND_BILL = 1;
        public const int PRINT_ORDER_MASK_LOGISTICS = 2;
        public const int PRINT_ORDER_MASK_PICK_LIST = 4;
        public const int UNPRINT = 0;
        public const int PRINTED = 1;
    }

    /// <summary>
    /// Stock-out order code sets.
    /// </summary>
    static class StockOutOrder
    {
        /// <summary>
        /// Logistics number rules of the fill-in dialog (its #rule choice).
        /// </summary>
        public enum LOGISTICS_TYPE
        {
            LOGISTICS_AUTO, LOGISTICS_STO, LOGISTICS_YUN, LOGISTICS_POST, LOGISTICS_BAISHI,
            LOGISTICS_ZHONGTONG, LOGISTICS_YUNDA, LOGISTICS_ANXINDA,
        }
    }
}
