namespace RaldeRix.Control
{
    // Code sets of the server that the production and consumables windows name. Where these
    // sources give a number it is kept; the others are not in these sources, so their members
    // keep their declaration order (as in Codes.cs).

    /// <summary>
    /// Kind of document a print setting is for (CommonPrintSettingWindow.Get: 8 is "consume_stockout").
    /// </summary>
    enum DocumentType
    {
        ConsumeStockOut = 8,
    }

    /// <summary>
    /// Class of a colour flag (cfg_flags.flag_class) for the consumables stock-out orders.
    /// </summary>
    enum FlagType
    {
        ConsumeStockout,
    }

    /// <summary>
    /// Kind of production order (goods_process.process_type).
    /// </summary>
    enum ProcessType
    {
        QuickProcess,
    }

    /// <summary>
    /// Status of a production order; 20 is the editable one (ProcessNewWindow). The rest keep the
    /// order of the workflow (cancelled, edited, to check, checked, materials out, products in,
    /// done, finished), which ProcessMgrWindow compares against Finished.
    /// </summary>
    enum ProcessOrderStatus
    {
        Cancel,
        Edit = 20,
        Uncheck,
        Check,
        Stockout,
        Stockouted,
        Stepin,
        Stepined,
        Done,
        Finished,
    }

    /// <summary>
    /// Direction of a consumables stock change; the tabs of ConsumeStockSpecChangeWindow carry it
    /// as their type attribute.
    /// </summary>
    enum ConsumeIOType
    {
        ALL,
        IN,
        OUT,
    }
}
