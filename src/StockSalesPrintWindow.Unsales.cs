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
            object tag = template != null ? template.Tag : 7;
            if (tag == null)
            {
                int type = 0;
                if (template.TemplateTest("[field='position_no']")) type |= 1;
                if (template.TemplateTest("[field='batch_no']")) type |= 2;
                if (template.TemplateTest("[field='expire_date']")) type |= 4;
                if (template.TemplateTest("[field='logistics_no_list']")) type |= 8;
                template.Tag = type;
                tag = type;
            }
            RowSet rows = DB.Rows("stockout_order_detail_sales_new_picklist", DB.ImportArray(orders), tag.ToInteger(), false, 0);
            var detail = new List<IDictionary<string, object>>();
            decimal goodsCount = 0;
            string no = string.Empty, batch = string.Empty;
            foreach (Row row in rows)
            {
                if (detail.Count == 0)
                {
                    no = row["picklist_no"].ToString();
                    batch = row["print_batch_no"].ToString();
                }
                detail.Add(row);
                goodsCount += row["num"].ToDecimal();
            }
            return new PrintData
            {
                Order = new Dictionary<string, object>()
                {
                    { "picklist_no", no },
                    { "print_batch_no", batch },
                    { "order_count", orders.Count },
                    { "average_count", orders.Count > 0 ? goodsCount / orders.Count : 0 },
                    { "goods_count", goodsCount },
                    { "picker_id", PickListpickerId },
                },
                Tables = new Dictionary<string, IList<IDictionary<string, object>>>()
                {
                    { "goods_orders", detail }
                }
            };
        }
    }
}
