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
        TRADE,
        PACKAGE_BY_COMPOSITION,
    }

    /// <summary>
    /// Class of an operation reason (cfg_oper_reason class, reason_type of ReasonListWindow): the
    /// order freeze reasons are class 2, as TradeQueryWindow and TradeMgrWindow pass them.
    /// </summary>
    enum OperReasonType
    {
        TRADE_FREEZE = 2,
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

    // Code sets of the stock screens (queries, loans, transfers, defect transfers). As above, the
    // server's numbers are not in these sources: the members keep their declaration order, but
    // where the callers say more (a flag mask, a yes/no flag, "OUT equals 0", the number other
    // screens pass for the same query).

    /// <summary>
    /// Kind of order that images are kept for (stock_order_correlate_img_get).
    /// </summary>
    enum StockOrderType
    {
        STO_ORDER_TYPE_BATCH,
    }

    /// <summary>
    /// Source of an order note (common_order_note_get).
    /// </summary>
    enum NoteSource
    {
        SOURCE_STOCK_LOAN,
    }

    /// <summary>
    /// Side of a loan: what goes out (lent) and what comes in (borrowed). OUT is 0, as the loan
    /// screen's clear button reads it.
    /// </summary>
    enum INOUT_TYPE
    {
        OUT,
        IN,
    }

    /// <summary>
    /// Kind of goods line: the real goods (against a virtual one).
    /// </summary>
    enum SHIP_ORDER_TYPE
    {
        TYPE_REAL,
    }

    /// <summary>
    /// A yes/no flag of a goods spec (is_sn_enable ...).
    /// </summary>
    enum GOODS_EXIST_BOOL
    {
        GOODS_EXIST_BOOL_FALSE,
        GOODS_EXIST_BOOL_TRUE,
    }

    /// <summary>
    /// What is done with an imported detail line: 1 insert, 2 update, 3 delete, as the other
    /// order screens number the same [key, fields, mode] entries.
    /// </summary>
    enum LIST_MODE
    {
        INSERT = 1,
        UPDATE = 2,
        DELETE = 3,
    }

    /// <summary>
    /// The code of a saved list: 0 is no error.
    /// </summary>
    enum ERROR_LIST
    {
        LIST_OK,
    }

    /// <summary>
    /// The error code of a loan line: 0 is no error.
    /// </summary>
    enum ERROR_CODE
    {
        STOCK_LOAN_OK,
    }

    /// <summary>
    /// Kind of warehouse zone whose positions are listed: the temporary-position menus of the
    /// other screens ask cfg_warehouse_position_get_by_warehouse_type for 1.
    /// </summary>
    enum ZONE_TYPE
    {
        WAREHOUSE_TYPE_NORMAL = 1,
    }

    /// <summary>
    /// Status of a defect transfer: a submitted one and later ones are no longer edited.
    /// </summary>
    enum WMS_STOCK_DEFECTT_TRANSFER_STATUS
    {
        OPEN_ORDER,
        ALLOCATED,
        SUBMIT,
    }

    /// <summary>
    /// Direction of a defect transfer.
    /// </summary>
    enum STOCK_DEFECT_TRANSFER_TYPE
    {
        AVAILABLE_TO_DEFECT,
        DEFECT_TO_AVAILABLE,
    }

    /// <summary>
    /// Kind of warehouse position: the temporary one is 1, as the other screens ask
    /// cfg_warehouse_position_get_by_warehouse_type for it.
    /// </summary>
    enum WAREHOUSE_POSITION_TYPE
    {
        TEMP_POSITION = 1,
        ONE_PICK,
        MULTI_PICK,
    }

    /// <summary>
    /// Kinds of barcode a lookup matches: bits of a mask that the callers combine.
    /// </summary>
    enum BARCODE_BY_BOX
    {
        GLODS_BARCODE_BY_SPEC = 1,
        GLODS_BARCODE_BY_SUITE = 2,
    }

    /// <summary>
    /// How a single spec's stock is looked up (stock_spec_select_mode_single).
    /// </summary>
    enum SPEC_SELECT_MODE
    {
        BY_POSITION,
    }

    /// <summary>
    /// The error code of a defect transfer line: 0 is no error.
    /// </summary>
    enum SpecDeffctError
    {
        NO_ERR,
    }

    /// <summary>
    /// Kind of order whose stock log is read (stock_inout_log_get_by_order).
    /// </summary>
    enum StockLogFormType
    {
        StockTransfer,
    }

    /// <summary>
    /// Kind of order a note belongs to.
    /// </summary>
    enum ServiceCaseType
    {
        调拨单,
    }

    /// <summary>
    /// Status of a transfer order.
    /// </summary>
    enum OrderState
    {
        未审核,
        需审核,
        审核未通过,
        等待接收,
        取消未通过,
        发货未通过,
    }

    /// <summary>
    /// Kind of order a refund or fee is for.
    /// </summary>
    enum RefundType
    {
        Transfer,
    }

    /// <summary>
    /// Kind of counterpart (a customer, a logistics company...).
    /// </summary>
    enum CustomerType
    {
        Logistics,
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

        // Kinds of order that order notes and stock-in/out lists are kept for (the consumables,
        // production and counting screens); their server numbers are not in these sources.
        public const int ConsumeStockOut = 0;
        public const int Process = 1;
        public const int ProcessOut = 2;
        public const int StockPdOrder = 3;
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
