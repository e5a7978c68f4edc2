/*
 * Plain data holders: PrintData pairs order fields with named row tables, and
 * TemplatePrinterSetting holds page size and orientation.
 */
using System.Collections.Generic;
using System.Collections;
using fastJSON;

namespace RaldeRix.Service
{
    public class PrintData
    {
        public IDictionary<string, object> Order;
        public IDictionary<string, IList<IDictionary<string, object>>> Tables;
    }

    public class TemplatePrinterSetting
    {
        public short Width;
        public short Height;
        public bool Landscape;
    }
}
