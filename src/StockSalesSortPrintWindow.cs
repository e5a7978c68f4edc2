/*
 * Modal dialog that lists the stockout orders passed in args["stockoutIds"], with every row
 * preselected, so the user can choose which ones to reprint. Both buttons collect the checked
 * rows' ids and logistics ids. They refuse an empty selection or any checked row without a
 * logistics number, write the results back into args and close with result 1. The forced variant
 * first updates the chosen orders through "stockout_order_print_set".
 */
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/stock_sales_sort_print.html", Title = "重新打印", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 900, Height = 600)]
    class StockSalesSortPrintWindow : BaseWindow<Dictionary<string, object>>
    {
        public StockSalesSortPrintWindow()
        {
        }

        /// <summary>加载窗体时调用</summary>
        protected override void OnLoad()
        {
            // The caller must store a List<long> under "stockoutIds", or this cast throws;
            // DB.ImportArray packs the ids into the string argument the bind query takes.
            string stockoutIds = DB.ImportArray((List<long>)args["stockoutIds"]);

            Element stockOutList = Q("#stockout_list");
            stockOutList.DbBind("stockout_order_sort_print_query", stockoutIds);
            stockOutList.Xcall("select_all");
        }

        [Click("#btn_print")]
        void OnClickPrint()
        {
            List<long> ids = Q("#stockout_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择单据", false, "仓储管理系统");
                return;
            }

            List<int> logisticsIds = new List<int>();
            bool noLogisticsNo = false;
            ForEach(element =>
            {
                // Rows without logistics_id data contribute 0, and a single checked row with an
                // empty logistics number blocks the whole selection.
                logisticsIds.Add(element.GetData("logistics_id", 0));
                string logisticsNo = element.Field("logistics_no").GetValue().ToString();
                if (string.IsNullOrEmpty(logisticsNo))
                {
                    noLogisticsNo = true;
                }
            }, "#stockout_list>tr:checked");

            if (ids.Count == 0)
            {
                Alert("请选择单据", false, "仓储管理系统");
                return;
            }

            if (noLogisticsNo)
            {
                Alert("出库单没有物流单号", false, "仓储管理系统");
                return;
            }

            // StockSalesSortWindow.OnClickReprint reads these two lists by shared index, pairing
            // selectedIds[i] with logisticsIds[i].
            args["selectedIds"] = ids;
            args["logisticsIds"] = logisticsIds;

            // Result 1 is the only value the sort window accepts as confirmation; any other result
            // makes it skip printing.
            EndDialog(1);
        }

        [Click("#btn_force_print")]
        void OnClickRePrint()
        {
            List<long> ids = Q("#stockout_list").SelectedRowsId(false);
            List<int> logisticsIds = new List<int>();
            bool noLogisticsNo = false;
            ForEach(element =>
            {
                logisticsIds.Add(element.GetData("logistics_id", 0));
                string logisticsNo = element.Field("logistics_no").GetValue().ToString();
                if (string.IsNullOrEmpty(logisticsNo))
                {
                    noLogisticsNo = true;
                }
            }, "#stockout_list>tr:checked");

            if (ids.Count == 0)
            {
                Alert("请选择单据", false, "仓储管理系统");
                return;
            }

            if (noLogisticsNo)
            {
                Alert("出库单没有物流单号", false, "仓储管理系统");
                return;
            }

            // Unlike the plain print button, this path writes to the database before closing,
            // passing the ids with fixed mask and status values to stockout_order_print_set.
            string stockout_ids = DB.ImportArray(ids);
            DB.Exec("stockout_order_print_set", new Dictionary<string, object>()
            {
                { "ids", stockout_ids },
                { "mask", 2 },
                { "sendbill_status", 0 },
                { "logistics_status", 0 },
                { "picklist_status", 0 }
            });

            args["selectedIds"] = ids;
            args["logisticsIds"] = logisticsIds;

            EndDialog(1);
        }
    }
}
