/*
 * Shows how pre-sale orders have shipped, as a paged list. Loading runs the search at once. A
 * normal search builds parameters from the .flat_bar filters and binds the paged
 * pre_sales_stockout_order_query result to the list. The two batch buttons instead open a modal
 * Excel column import, stage the imported numbers through sys_import_tmp, and search again with a
 * flag naming which kind of number was imported.
 */
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using System;
using System.Collections.Generic;

namespace RaldeRix.Control
{
    [Window(View = "statistic/pre_sales_stockout_order_query.html",
        Title = "预售订单发货情况", Style = Style.WS_OVERLAPPED | Style.WS_CAPTION | Style.WS_SYSMENU,
        Width = 900, Height = 600)]
    public class PreSalesStockout0rderWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Runs the search at once, so the list is filled when the window opens.
        /// </summary>
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#effective_order_list").DbPageBind("pre_sales_stockout_order_query", qp);
        }

        [MouseClick("#btn_print_search_by_src_nos,#btn_print_search_by_logistics_nos")]
        void OnSearchByMore(Element e)
        {
            string colName = string.Empty;
            string paramName = string.Empty;
            // One handler serves both buttons. The button id picks the column header that the
            // import window shows and the flag parameter that the query receives.
            string srcElement = e.Attr("id");
            if (srcElement.Equals("btn_print_search_by_logistics_nos"))
            {
                colName = "物流单号";
                paramName = "more_logistics_no";
            }
            else if (srcElement.Equals("btn_print_search_by_src_nos"))
            {
                colName = "仓储单号";
                paramName = "more_src_order_no";
            }

            Dictionary<string, object> param = new Dictionary<string, object>();
            param["column_name"] = colName;
            // The modal shares this param dictionary. A return of 1 means it stored the imported
            // values under params_list, which is read below.
            int iRet = DoModal<ExcelColumnImportWindow, Dictionary<string, object>>(null, param);
            if (iRet == 1)
            {
                // The numbers are staged before the query runs. The parameters come from .flat_bar
                // with paramName set to 1.
                DB.Exec("sys_import_tmp", JSON.Stringify(param["params_list"]));
                var qp = ToQueryParam(".flat_bar", new Dictionary<string, object> { { paramName, 1 } });
                Q("#effective_order_list").DbPageBind("pre_sales_stockout_order_query", qp);
            }
        }
    }
}
