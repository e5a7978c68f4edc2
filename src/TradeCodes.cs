namespace RaldeRix.Control
{
    // Code sets of the server that the trade screens name. Their numbers are not in these
    // sources: the members keep their declaration order (as in Codes.cs), and where the screens
    // compare them (a trade status "before" another) that order follows the trade's course.
    // Trade statuses count from 10, the first number of the trade list's example ({10,30}):
    // the list sends 0 for no status, and 5 is a cancelled trade on the stock screens.

    /// <summary>
    /// Status of a sales trade, in the order a trade goes through them.
    /// </summary>
    enum TradeStatusEnum
    {
        FROZEN = 10,
        WAIT_CHECK_ON_DISTRIBUTION,
        PARTIAL_DISTRIBUTED,
        PARTIAL_RESERVED,
        FULL_RESERVED,
        GOODS_ALLOCATED,
        WAIT_SCAN,
        SELLER_SEND_GOODS,
        FINISHED,
    }

    /// <summary>
    /// Carrier kinds whose tracking pages the trade list can open (cfg_logistics_setting.logistics_type).
    /// </summary>
    enum LogisticsTypeEnum
    {
        POST_YUNDA, POST_HUITONG, POST_YUANTONG, POST_SF, POST_ZHONGTONG, POST_SHENTONG, POST_SHUNTONG,
    }

    /// <summary>
    /// Kind of order a service case or note belongs to.
    /// </summary>
    enum OrderTypeEnum
    {
        TRADE,
    }

    /// <summary>
    /// Kind of party a service case is about.
    /// </summary>
    enum CsObjectTypeEnum
    {
        CUSTOMER,
    }

    /// <summary>
    /// Classes of trade freeze policies (cfg_trade_freeze_policy_all): the policy dialog calls
    /// class 1 the service remark policy, the other the customer remark one.
    /// </summary>
    enum TradeFreezePolicyType
    {
        SERVICE_REMARK_FREEZE = 1,
        CUSTOMER_REMARK_FREEZE,
    }

    /// <summary>
    /// Invoice kinds of a trade.
    /// </summary>
    enum TradeInvoiceType
    {
        UNKNOW,
    }

    /// <summary>
    /// Classes of colour flags (FlagWindow).
    /// </summary>
    enum GoodsFlag
    {
        TRADE,
    }
}
