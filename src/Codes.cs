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
    /// Stock-out order code sets: the logistics type of a company (cfg_logistics_setting.logistics_type).
    /// </summary>
    static class StockOutOrder
    {
        public enum LOGISTICS_TYPE
        {
            LOGISTICS_AUTO, LOGISTICS_STO, LOGISTICS_YUN, LOGISTICS_POST, LOGISTICS_BAISHI,
            LOGISTICS_ZHONGTONG, LOGISTICS_YUNDA, LOGISTICS_ANXINDA,
        }
    }

    /// <summary>
    /// Kinds of sales document a print queue holds: the bits of a print plan's queues
    /// (StockSalesPrintPlanWindow: 1 send bill, 2 logistics bill, 4 pick list).
    /// </summary>
    static class OrderType
    {
        public const int STOCK_SALES_SEND_BILL = 1;
        public const int STOCK_SALES_LOGISTICS = 2;
        public const int STOCK_PICKLIST = 4;
    }

    /// <summary>
    /// Print queue codes: the document bits of a print plan (as OrderType) and a document's print
    /// status (unprinted, printed: their order).
    /// </summary>
    static class PrintDefine
    {
        public const int PRINT_ORDER_MASK_SEND_BILL = OrderType.STOCK_SALES_SEND_BILL;
        public const int PRINT_ORDER_MASK_LOGISTICS = OrderType.STOCK_SALES_LOGISTICS;
        public const int PRINT_ORDER_MASK_PICK_LIST = OrderType.STOCK_PICKLIST;
        public const int UNPRINT = 0;
        public const int PRINTED = 1;
    }

    /// <summary>
    /// Print order types of the sales print settings (StockSalesPrintSettingWindow.TypeToName).
    /// </summary>
    static class p_o_type
    {
        public const int SENDBILL = 1;
        public const int LOGISTICS = 2;
        public const int PICKLIST = 4;
    }

    /// <summary>
    /// Print setting types of CommonPrintSettingWindow that the windows name (numbers not in
    /// these sources: declaration order).
    /// </summary>
    static class RuleType
    {
        public const int BatchCertificate = 0;
    }
}
