using System;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Service;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// The pick list document of a non-sales pick list (StockOutUnsalesPickQueryWindow prints and
    /// reprints it from the stockouts it holds).
    /// </summary>
    partial class StockSalesPrintWindow
    {
        /// <summary>
        /// The picker of the pick list being printed: the caller sets it before each
        /// GetPicklistData call, and the document carries it as picker_id.
        /// </summary>
        public static int PickListpickerId;

        /// <summary>
        /// The single picklist document of these stockouts, as the sales picklist builds it (the
        /// template's optional fields asked for in its tag, the picklist number kept), with
        /// PickListpickerId as the picker.
        /// </summary>
        public static PrintData GetPicklistData(List<long> orders, PrintTemplate template)
        {
            PrintData data = GetPicklistData(orders, template, false);
            data.Order["picker_id"] = PickListpickerId;
            return data;
        }
    }
}
