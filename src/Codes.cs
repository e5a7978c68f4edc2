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
    /// Class of an operation reason (cfg_oper_reason class, reason_type of ReasonListWindow).
    /// </summary>
    enum OperReasonType
    {
        TRADE_FREEZE,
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
}
