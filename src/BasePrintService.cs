/*
 * Plain data holders for a print request. ModulePrintParams carries the stockout ids, logistics,
 * print-type and printer numbers, a single sequence and count, and a LogSourceParams naming the
 * source window and button. Every property reads or writes its private field directly, so null
 * lists and zero ids pass through unchecked.
 */
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    public class LogSourceParams
    {
        /// <summary>
        /// Typed as object, so any window instance can be stored here.
        /// </summary>
        public object window;
        public string btn;
    }

    public class ModulePrintParams
    {
        /// <summary>
        /// Stockout ids are long, while every other id in this class is int.
        /// </summary>
        private List<long> stockoutIds;
        private int logisticsId;
        private LogSourceParams logSource;
        private int printType;
        private int printerId;
        private int singleSeq;
        private int singleNum;

        public List<long> StockoutIds { get => stockoutIds; set => stockoutIds = value; }
        public int LogisticsId { get => logisticsId; set => logisticsId = value; }
        public LogSourceParams LogSource { get => logSource; set => logSource = value; }
        public int PrintType { get => printType; set => printType = value; }
        public int PrinterId { get => printerId; set => printerId = value; }
        public int SingleSeq { get => singleSeq; set => singleSeq = value; }
        public int SingleNum { get => singleNum; set => singleNum = value; }
    }
}
