namespace RaldeRix.Control
{
    // Code sets of the server that the examine and print screens name. Where another screen of
    // these sources passes the number for the same thing, the member has it; the others' numbers
    // are not in these sources and follow in declaration order (as in Codes.cs).

    /// <summary>
    /// Kind of code a scan matched (goods_barcode_get_by_barcode "type"): 0 a plain barcode and 1
    /// a single-goods box code with its quantity (ScanAnyGoodsExamineWindow), 2 a serial number
    /// and 4 a box code of several goods (StockinBatchPurchase).
    /// </summary>
    enum ScanCodeType
    {
        SPEC_NO = 0,
        BATCH_BOX_NO = 1,
        SN_NO = 2,
        GOODS_BOX_NO = 4,
        SN_BOX_NO = 8,
        SUITE_NO,
        GIFT_NO,
        POCKET_NO,
    }

    /// <summary>
    /// Print kinds of the stock-out documents: the numbers that StockSalesPrintSettingWindow
    /// and CommonPrintSettingWindow take for them (1 delivery note, 2 logistics, 6 pack order).
    /// </summary>
    static class Module
    {
        public enum PrintType
        {
            CONSIGN = 1,
            LOGISTICS = 2,
        }

        public enum PrintSubType
        {
            CONSIGN = 1,
            LOGISTICS = 2,
            PACK_ORDER = 6,
        }
    }

    /// <summary>
    /// The stock-out print kinds, as StockSalesPrintSettingWindow numbers them.
    /// </summary>
    enum StockSalesPrintTypeEnum
    {
        SENDBILL = 1,
        LOGISTICS = 2,
    }

    /// <summary>
    /// What of a pack order has been printed (stockout_split_pack_order_chg_status).
    /// </summary>
    enum PrintSalesStatus
    {
        LOGISTICS,
        PACK,
    }
}

namespace RaldeRix.Model
{
    /// <summary>
    /// Warehouse position kinds (cfg_warehouse_position_get_by_warehouse_type): the stock-out
    /// temporary positions are type 1, as ProcessNewWindow asks for them.
    /// </summary>
    static class CfgWarehousePosition
    {
        public enum TypeEnum
        {
            StockOut = 1,
        }
    }
}

namespace RaldeRix.Model.Control
{
    /// <summary>
    /// Status of a serial number.
    /// </summary>
    enum SnStatus
    {
        IN_STOCK,
    }

    /// <summary>
    /// Bits of an examination's state.
    /// </summary>
    enum Inspect
    {
        BAG = 1,
    }
}
