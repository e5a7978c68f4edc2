/*
 * Lists the given stockout orders, all selected at load, for printing. Both buttons check each
 * checked row for a missing logistics number and for a cancelled status. If the checks pass, they
 * close with IDOK and return the selected ids and their logistics ids in args. The force-print
 * button first resets print flags in the database.
 */
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using Htmlayout;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = @"stock_out/stockout_sales/stock_sales_single_sort_print.html", Title = "重新打印",
       Style = Style.WS_OVERLAPPEDWINDOW, Width = 900, Height = 600)]
    class StockSalesSingleSortPrintWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // args["stockoutIds"] must be a List<long>; it is converted with DB.ImportArray before
            // the query is bound.
            string stockoutIds = DB.ImportArray(args["stockoutIds"] as List<long>);
            Element stockout_list = Q("#stockout_list");
            stockout_list.DbBind("stockout_order_single_sort_print_query", stockoutIds);
            stockout_list.Xcall("select_all");
        }

        [Click("#btn_print")]
        private void OnClickPrint()
        {

            List<long> selectedIds = Q("#stockout_list").SelectedRowsId();

            if (selectedIds.Count == 0)
            {
                Alert("请选择单据", false, "旺店通WMS");
                return;
            }
            List<int> logisticsIds = new List<int>();
            var self = this;
            bool isError = false;
            // The return inside the callback only leaves the current row. isError carries the
            // failure out, so the method stops after the loop.
            ForEach(element=>{
                // logisticsIds gets one entry per checked row, added before the checks run, so
                // repeats are kept when several orders share a logistics id.
                logisticsIds.Add(element.GetData("logistics_id", 0));
                string logisticsNo = element.Field("logistics_no").StringValue;
                int logisticsType = element.GetData("logistics_type", 0);
                int status = element.GetData("status", 0);
               
                // A row needs a logistics number unless its logistics_type is 1, and status 5
                // counts as cancelled. For example, type 2 with an empty number fails, while type
                // 1 with an empty number passes.
                if (logisticsType != 1 && string.IsNullOrEmpty(logisticsNo))
                {
                    self.Alert("出库单没有物流单号", false, "旺店通WMS");
                    isError = true;
                    return;
                }

                if (status == 5)
                {
                    self.Alert("出库单已取消", false, "旺店通WMS");
                    isError = true;
                    return;
                }
               
               
            }, "#stockout_list>tr:checked");
            if (isError)
            {
                return;
            }
            
            if (selectedIds.Count == 0)
            {
                Alert("请选择单据", false, "旺店通WMS");
                return;
            }
            args["selectedIds"] = selectedIds;

            args["logisticsIds"] = logisticsIds;

            EndDialog((int)IDOK);
        }

        /// <summary>
        /// 强制打印
        /// </summary>
        [Click("#btn_force_print")]
        private void OnClickRePrint()
        {
            List<long> selectedIds = Q("#stockout_list").SelectedRowsId();

            List<int> logisticsIds = new List<int>();
            var self = this;
            bool isError = false;
            ForEach(element =>
            {
                logisticsIds.Add(element.GetData("logistics_id", 0));
                string logisticsNo = element.Field("logistics_no").StringValue;
                int logisticsType = element.GetData("logistics_type", 0);
                int status = element.GetData("status", 0);
                
                if (logisticsType != 1 && string.IsNullOrEmpty(logisticsNo))
                {
                    self.Alert("出库单没有物流单号", false, "旺店通WMS");
                    isError = true;
                    return;
                }

                if (status == 5)
                {
                    self.Alert("出库单已取消", false, "旺店通WMS");
                    isError = true;
                    return;
                }                

            }, "#stockout_list>tr:checked");
            if (isError)
            {
                return;
            }

            // Here the empty check comes after the row loop, so with nothing checked the loop does
            // no work and only this alert appears.
            if (selectedIds.Count == 0)
            {
                Alert("请选择单据", false, "旺店通WMS");
                return;
            }
            // Unlike the normal print path, this one calls stockout_order_print_set with mask 2
            // and the three status values set to 0 before returning.
            string stockoutIds = DB.ImportArray(selectedIds);
            DB.Exec("stockout_order_print_set", 
                new Dictionary<string, object>() 
                { 
                    { "ids", stockoutIds }, 
                    { "mask", 2 },
                    {"sendbill_status", 0},
                    {"logistics_status", 0},
                    {"picklist_status", 0}
                });

            args["selectedIds"] = selectedIds;

            args["logisticsIds"] = logisticsIds;

            EndDialog((int)IDOK);
        }
    }
}
