/*
 * Shows position adjustment detail lines with a paged query driven by the filter bar. Columns
 * marked warehouse_auto_task are hidden unless that config flag is on. Two buttons open a column
 * import dialog for adjustment numbers or merchant codes. They stage the imported values through
 * sys_import_tmp, then re-query with a flag that points the query at the staged list.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using static RaldeRix.Model.Cache;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 移位单明细
    /// </summary>
    [Window(Title = "移位单明细",
        View = "stock/stock_position_adjust/stock_position_adjust_detail.html",
        Style = Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 960, Height = 640)]
    class StockPositionAdjustDetailWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            bool warehouse_auto_task = Cache.Config.Get("warehouse_auto_task", false);
            if (!warehouse_auto_task)
            {
                S("[warehouse_auto_task]").SetStyleAttr("display", "none");
            }
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var query_params = ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_position_adjust_detail_list").DbPageBind(
                "stock_position_adjust_detail_query", query_params);
        }

        [MouseClick("#btn_search_by_adjust_no,#btn_search_by_spec_no")]
        private void OnSearchByMore(Element e)
        {
            string column_name = string.Empty;
            string search = string.Empty;
            string id = e.Attr("id");
            // The clicked button decides both the column label shown in the import dialog and the
            // query flag set afterwards. For example, btn_search_by_spec_no gives "商家编码" and
            // more_spec_no.
            if (id.Equals("btn_search_by_adjust_no"))
            {
                column_name = "移位单号";
                search = "more_adjust_no";
            }
            if (id.Equals("btn_search_by_spec_no"))
            {
                column_name = "商家编码";
                search = "more_spec_no";
            }
            var msg = new Dictionary<string, object>();
            msg["column_name"] = column_name;
            // The dialog reads column_name from msg. On a result of 1, the code expects the dialog
            // to have written params_list back into the same dictionary.
            if (DoModal<ExcelColumnImportWindow, Dictionary<string, object>>(null, msg) == 1)
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(msg["params_list"]));
				// The flag is set to 1 so the query uses the values just staged through
				// sys_import_tmp, on top of the normal filter fields.
				var query_params = ToQueryParam(".flat_bar", new Dictionary<string, object> { { search, 1 } }, "[qp]");
                Q("#stock_position_adjust_detail_list").DbPageBind(
                "stock_position_adjust_detail_query", query_params);
            }
        }
    }
}
