/*
 * Named integer and string codes for printing, stock-in and stock-out, picking, zones, barcodes
 * and tracking, grouped one static class per code family. The classes hold no state and have no
 * methods; callers compare or combine these values with the numbers carried in rows and
 * parameters. Some families are single-bit masks meant to be OR'd together, and the rest are plain
 * enumerations. The same number means different things in different families, so a value is only
 * meaningful next to the class it came from.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// Print channel codes numbered 0 to 5; these are a separate numbering from BillType and
    /// logisticsAuthType.
    /// </summary>
    internal class PrintMethod
    {
        public const int LOCAL_PRINT = 0;
        public const int CAINIAO_PRINT = 1;
        public const int PDD_PRINT = 2;
        public const int YUNJI_PRINT = 3;
        public const int JD_PRINT = 4; //快印
        public const int TikTok_PRINT = 5;
    }

    /// <summary>
    /// Bit masks: SENDBILL, LOGISTICS and PICKLIST each use one bit, so they can be OR'd together,
    /// e.g. 0x0001 | 0x0004 = 0x0005.
    /// </summary>
    public class PrintType
    {
        public const int ORDER_MASK_SENDBILL = 0x0001;
        public const int ORDER_MASK_LOGISTICS = 0x0002;
        public const int ORDER_MASK_PICKLIST = 0x0004;
        /// <summary>
        /// 0x000A is 0x0008 | 0x0002, so a bitwise test against ORDER_MASK_LOGISTICS also matches
        /// this value.
        /// </summary>
        public const int ORDER_MASK_LACK_LOGISTICS = 0x000A;
    }

    /// <summary>
    /// Bill type codes 0 to 10. CLOUD_THERMAL is 2 here but 0 in logisticsAuthType, so the two
    /// families must not be mixed.
    /// </summary>
    class BillType
    {
        public const int NORMAL = 0;
        public const int OFFLINE_ELECTRONIC = 1;
        public const int CLOUD_THERMAL = 2;
        public const int JD_ALPHA = 3;//快印
        public const int PDD = 4; //拼多多热敏面单商城
        public const int JIT = 5;//唯品会快印
        public const int QYLS = 6;//企业联邦
        public const int IMPORT_ELECTRONIC = 7;//自定义电子面单
        public const int YUNJI = 8;//云机
        public const int ASCP = 9;//国际电子面单
        public const int DY = 10;//抖音快印
    };
    /// <summary>
    /// Stock-out order status codes. They are sparse values, not a 0-based sequence, and CHECKED
    /// (55) and CONSIGN (95) match SalesTradeStatus.
    /// </summary>
    public class StockoutOrderStatus
    {
        public const int CANCEL = 5;
        public const int IN_EDIT = 48;
        public const int WAIT_CHECK = 50;
        public const int GAIN_LOGISTICS_NO = 54;
        public const int CHECKED = 55;
        public const int CONSIGN = 95;
    }

    /// <summary>
    /// Stock-out type codes. 5, 6, 12, 13, 14 and 15 recur in StockinType with the matching inbound
    /// meaning.
    /// </summary>
    public class StockoutType
    {
        public const int SALES = 1;//销售
        public const int UNSALES = 2;//售后
        public const int PURCHASE_REFUND = 3;//采退
        public const int PD_OUT = 5;//盘点
        public const int TRANSFER_OUT = 6;//调拨
        public const int OTHER_OUT = 8;//其他出库
        public const int UNKNOW_OUT = 10;//未知
        public const int DEFECT_TRANSFER_OUT = 12;
        public const int PRODUCT_OUT = 13;
        public const int JIT_OUT = 14;//JIT出库
        public const int LOAN_OUT = 15;
    };

    /// <summary>
    /// Stock-in type codes. 2 and 4 are inbound-only and have no StockoutType counterpart.
    /// </summary>
    internal class StockinType
    {
        public const int PURCHASE_IN = 2;//采购入库
        public const int REFUND_IN = 4;//退货入库
        public const int PD_IN = 5;//盘点入库
        public const int TRANSFER_IN = 6;//调拨单
        public const int OTHER_IN = 7;//其他入库
        public const int UNKNOW_IN = 9;//未知
        public const int PREORDER_IN = 11;//先发
        public const int DEFECT_TRANSFER_IN = 12;
        public const int PRODUCT_IN = 13;//组装
        public const int JIT_IN = 14;//JIT入库
        public const int LOAN_IN = 15;
    }

    /// <summary>
    /// Stock-in status codes in steps of ten from 10 to 90, with CANCEL at the lowest value and
    /// DONE at the highest.
    /// </summary>
    internal class StockinOrderStatus
    {
        public const int CANCEL = 10;
        public const int IN_EDIT = 20;
        public const int WAIT_CHECK = 30;
        public const int WAIT_QUALITY_TESTING = 40;
        public const int WAIT_PUTAWAY = 50;
        public const int PART_PUTAWAY = 60;
        public const int DONE = 90;
    }

    /// <summary>
    /// Order log type codes. Several of them (2, 5, 6, 7, 11, 12, 13) reuse the numbers of the
    /// same-named stock-in or stock-out types.
    /// </summary>
    internal class OrderLogType
    {
        public const int PURCHASE = 2;//采购入库
        public const int PURCHASE_REFUND = 3;//采退出库
        public const int REFUND = 4;//退货入库
        public const int PD = 5;//盘点
        public const int TRANSFER = 6;//调拨单
        public const int OTHER_IN = 7;//其他入库
        public const int OTHER_OUT = 8;//其他出库
        public const int POSITION_ADJUST = 9;//库位调整
        public const int LOAN = 10;
        public const int PREORDER_IN = 11;//先发入库
        public const int DEFECT_TRANSFER = 12;
        public const int PRODUCT = 13;//组装
        public const int ARRIVAL = 14;//到货
    }

    /// <summary>
    /// Zone type codes starting at 1; there is no zero entry.
    /// </summary>
    internal class ZoneType
    {
        public const int ZANCUN = 1;
        public const int PICK = 2;
        public const int STOCK = 3;
        public const int DEFECT = 4;
    }

    /// <summary>
    /// Zone attribute codes, with NORMAL as 0.
    /// </summary>
    internal class ZoneAttribute
    {
        public const int NORMAL = 0;
        public const int HOT = 1;
        public const int PRE_PACKAGE = 2;
        public const int SAME_GOODS = 3;
        public const int MOVE = 4;//机械手库区
        public const int WAREHOUSE_AUTO = 5;//(分拣)仓口库区
    }

    internal class VideoType
    {
        public const int EXAMINE = 1;
        public const int PACKAGE_REGISTER = 2;
        public const int SMART_REFUND_IN = 3;
        public const int SINGLE_EXAMINE = 4;
        public const int FASTER_PACK = 5;
    }

    /// <summary>
    /// Print state codes 0 to 3; NO_NEED_PRINT is kept apart from HAVE_PRINT.
    /// </summary>
    internal class PrintStatus
    {
        public const int NOT_PRINT = 0;
        public const int IN_PRINT = 1;
        public const int HAVE_PRINT = 2;
        public const int NO_NEED_PRINT = 3;
    }

    /// <summary>
    /// String keys for print template types. The picklist keys also index picklistName below.
    /// </summary>
    internal class PrintTemplateTypeName
    {
        public const string SENDBILL = "sendbill";
        public const string LOGISTICS = "logistics";
        public const string PICKLIST = "picklist";
        public const string CAINIAO_LOGISTICS = "cainiao_logistics";
        public const string PDD_LOGISTICS = "pdd_logistics";
        public const string YUNJI_LOGISTICS = "yunji_logistics";
        public const string JD_LOGISTICS = "jd_logistics";
        public const string TIKTOK_LOGISTICS = "tiktok_logistics";       
        public const string SAMPLE_PICKLIST = "sample_picklist";
        public const string SINGLE_PICKLIST = "single_picklist";
        public const string MULTIPLE_PICKLIST = "multiple_picklist";
        public const string TWICE_PICKLIST = "twice_picklist";
        public const string DEFAULT_PICKLIST = "default_picklist";


        /// <summary>
        /// Maps each of the five picklist template keys to its display label. A key outside these
        /// five is not in the map, so an indexer lookup would throw KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, object> picklistName = new Dictionary<string, object>()
        {
            {DEFAULT_PICKLIST, "默认模板" }, {SAMPLE_PICKLIST, "相同货品"},{SINGLE_PICKLIST, "一单一货"},
            {MULTIPLE_PICKLIST, "一单多货"},{ TWICE_PICKLIST,"二次分拣"}
        };
    }

    /// <summary>
    /// Single-bit template masks. 0x0008 is not assigned, so the cainiao value starts at 0x0010;
    /// each name keeps its own bit, so an OR of several types can be tested with &amp;.
    /// </summary>
    public class PrintTemplateType
    {
        public const int SENDBILL = 0x0001;
        public const int LOGISTICS = 0x0002;
        public const int PICKLIST = 0x0004;
        public const int CAINIAO_LOGISTICS = 0x0010;
        public const int CAINIAO_LOGISTICS2 = 0x0020;
        public const int PDD_LOGISTICS = 0x0040;
        public const int YUNJI_LOGISTICS = 0x0080;
        public const int JD_LOGISTICS = 0x0100;
        public const int TIKTOK_LOGISTICS = 0x0200;
    }
    /// <summary>
    /// Tip severity levels: FAIL 0, NORMAL 1, SUCCESS 2.
    /// </summary>
    internal class ErrorTipType
    {
        public const int FAIL = 0;
        public const int NORMAL = 1;
        public const int SUCCESS = 2;
    }

    /// <summary>
    /// Push message kind codes, compared against the type carried by an incoming message.
    /// </summary>
    internal class PushMessageType
    {
        public const int NMT_EXPORT_TASK = 8;//下载文件(任务)提示
        public const int NMT_TIP_MSG = 10;//消息推送列表弹出提示
        public const int NMT_PRINT_MSG = 12;
    }

    /// <summary>
    /// Authorization channel codes 0 to 4, numbered independently from BillType.
    /// </summary>
    internal class logisticsAuthType
    {
        public const int CLOUD_THERMAL = 0;
        public const int JD_ALPHA = 1;
        public const int PDD = 2;
        public const int JIT = 3;
        public const int DY = 4;
    }
  
    /// <summary>
    /// Barcode kind codes. Value 6 is not defined; WEAK_SN is 7.
    /// </summary>
    internal class barcodeType
    {
        public const int BARCODE = 0;
        public const int SINGLE_BOXCODE = 1;
        public const int SN = 2;
        public const int SALVER = 3;
        public const int MULTIPLE_BOXCODE = 4;
        public const int GOODS_SALVER = 5; // 货品托盘（用于混合库）
        public const int WEAK_SN = 7;  // 不通用SN

    }
    class TrackPlatform
    {
        public const int ZALNOZA = 1;
        public const int KDYB = 2;
        public const int TRACKINGMORE = 3;
        public const int DIRECT_QUERY = 4;
    }
    /// <summary>
    /// Picklist status codes. SPLITING (35) sits between PICK_END (30) and SPLIT_END (40).
    /// </summary>
    class PicklistStatus
    {
        public const int CANCEL = 5;
        public const int WAIT_PICK = 10;
        public const int PICKING = 20;
        public const int PICK_END = 30;
        public const int SPLITING = 35;
        public const int SPLIT_END = 40;
        public const int END = 50;
    }
    /// <summary>
    /// Sales trade status codes; CANCEL 5, CHECKED 55 and CONSIGN 95 equal the StockoutOrderStatus
    /// values.
    /// </summary>
    class SalesTradeStatus
    {
        public const int CANCEL = 5;
        public const int WAIT_SUBMIT = 10;
        public const int WAIT_CHECK = 30;
        public const int CHECKED = 55;
        public const int CONSIGN = 95;
        public const int END = 110;
    }

    class StockoutPickType
    {
        public const int UNSTOCKOUT_ORDER = 1;
        public const int PICK_ORDER = 2;
        public const int UNPICK_ORDER = 3;
    }
    /// <summary>
    /// Picking status codes. These differ from PicklistStatus for the same names, e.g. CANCEL is 10
    /// here and 5 there.
    /// </summary>
    class StockoutPickStatus
    {
        public const int CANCEL = 10;
        public const int WAIT_PICK = 20;
        public const int PICKING = 30;
        public const int PICK_END = 32;
        public const int SPLITING = 35;
        public const int END = 40;
    }

    /// <summary>
    /// Label source kinds. MIXED is -1, a value outside the non-negative ones.
    /// </summary>
    class SourceType
    {
        public const int MIXED = -1;
        public const int DEFAULT = 0;
        public const int INTERNATIONAL_PDF = 1;
        public const int INTERNATIONAL_DIY = 2;
    }

    /// <summary>
    /// Print masks; the first five bits have the same values as in PrintLogMask.
    /// </summary>
    class PrintMask
    {
        public const int SENDBILL = 0x0001;
        public const int LOGISTICS = 0x0002;
        public const int PICKLIST = 0x0004;
        public const int UNSALES_PICKLIST = 0x0008;
        public const int UNSALES_LOGISTICS = 0x0010;
    }

    /// <summary>
    /// Log masks. BEHIND (0x100) is far above the five low bits, so it can be OR'd with any of them
    /// without overlap.
    /// </summary>
    class PrintLogMask
    {
        public const int SENDBILL = 0x0001;//发货单
        public const int LOGISTICS = 0x0002;//快递单
        public const int PICKLIST = 0x0004;//拣货单
        public const int UNSALES_PICKLIST = 0x0008;//售后拣货单
        public const int UNSALES_LOGISTICS = 0x0010;//售后快递单
        public const int BEHIND = 0x100;
    }

    /// <summary>
    /// Special position ids, all negative, from -1 to -5.
    /// </summary>
    class SpecialPositionType
    {
        public const int UNKNOW_POSITION = -1;
        public const int CONSIGN_ZANCUN = -2;
        public const int PD_ZANCUN = -3;
        public const int TRANSFER_ZANCUN = -4;
        public const int REPLENISH_ZANCUN = -5;
    };
}
