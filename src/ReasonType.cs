/*
 * Reason codes with explicit unsigned values. The cancellation reasons run from 1 to 6, and
 * freezing stock is 100.
 */
using CommonUtil;
using RaldeRix.Service;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    public enum ReasonType : uint  //紧紧是用于库存的，并且必须是正数
    {
        SALES_TRADE_CANCEL = 1,   //取消销售单
        SALES_RETURN_TRADE_ORDER = 2,//取消
        PURCHASE_TRADE_CANCEL = 3,//采购取消
        PURCHASE_RETURN_TRADE_CANCEL = 4,//采退取消
        STOUCKIN_MANAGEMENT_CANCEL = 5, //取消入库
        STOUCKOUT_MANAGEMENT_CANCEL = 6, //取消出库
        STOCKOUT_FROZEN = 100,    //冻结库存
    }
}
