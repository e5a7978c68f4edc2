/*
 * Defines groups of named integer codes as public constants with no behavior: automatic task
 * status, user-data kinds, video record plans, serial-number status and sales trade delivery
 * types.
 */
using CommonUtil;
using Htmlayout;

namespace RaldeRix.Control
{
    class AutoTaskStatus
    {
        //待处理
        public const int WAIT_PROCESS = 10;
        //生成中
        public const int IN_PROCESS = 20;
        //生成成功
        public const int COMPLETED = 30;
        //生成失败
        public const int FAIL = 40;
        //中止
        public const int CANCEL = 50;
    }

    class UserData
    {
        public const int PAGE_TABLE = 1;
        public const int SEARCH_LAYOUT = 2;
        public const int SEARCH_CONDITION = 3;
        public const int TRADE_SPLIT = 4;
        // 货主出库费用
        public const int OWNER_STOCKOUT_FEE = 5;
        // 货主入库费用
        public const int OWNER_STOCKIN_FEE = 6;
    }

    class VideoRecordPlan
    {
        public const int ZALNOZA = 0;
        public const int HIKVISION = 1;
    }

    /// <summary>
    /// Serial-number status codes rise in the order of the steps noted beside them, with 15 placed
    /// between the recorded and in-stock values.
    /// </summary>
    class SNStatus
    {
        public const int INIT = 0; //初始化
        public const int FIRST_INSERT = 10; //已录入
        public const int SECOND_INSERT = 15; //已扫描
        public const int WAREHOUSED = 20; //在库SN
        public const int OCCUPIED = 30;   //已占用
        public const int ISSUED = 40;   //已发出
    }

    /// <summary>
    /// No code 2 is defined here; the values 3 to 5 form the offline-order group.
    /// </summary>
    class SalesTradeDeliveryType
    {
        public const int PTPS = 0; // 仓库物流
        public const int LLPS = 1; // 三方物流

        // 线下单
        public const int TMZS = 3; // 自取
        public const int YSDD = 4; // 货到物流
        public const int YSDD_CK = 5; // 货到仓库
    }
}
