/*
 * Lists per-order fee details for an owner, warehouse and date range given by the caller in args.
 * OnLoad copies the four values into the filter bar. It disables the owner and warehouse fields
 * when their ids are above zero, then searches once. A search binds the pages from
 * owner_order_fee_detail_query into #owner_fee_list, using the [qp] fields of .flat_bar. A second
 * path lets the user import a column of logistics numbers through a modal dialog. Those numbers go
 * into sys_import_tmp, and the search is rerun with a more_logistics_no flag ahead of the usual
 * filters.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;


namespace RaldeRix.Control
{
    [Window(View = "statistic/sta_owner_fee/owner_order_fee_sta.html", Title = "订单费用明细",
                     Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_DLGFRAME, Width = 1024, Height = 768)]
   public class OwnerOrderFeeStaWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            string start = args["start_date"].ToString();
             string end = args["end_date"].ToString();

             Q("#warehouse_id").SetValue(args["warehouse_id"]);
             Q("#owner_id").SetValue(args["owner_id"]);
             Q("#start_date").SetValue(start).SetAttr("defval", start);
             Q("#end_date").SetValue(end).SetAttr("defval", end);
             // An id of 0, which the parent sends when its row had no value, leaves the field
             // editable. A positive id disables the field and is also stored as defval.
             if (args["owner_id"].ToInteger()>0)
             {
                 Q("#owner_id").SetValue(args["owner_id"]).SetState(ElementState.STATE_DISABLED).SetAttr("defval", args["owner_id"]);
             }
             if (args["warehouse_id"].ToInteger() > 0) {
                Q("#warehouse_id").SetValue(args["warehouse_id"]).SetState(ElementState.STATE_DISABLED).SetAttr("defval", args["warehouse_id"]);
             }
            OnClickSearch();

        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            string queryParam = ToQueryParam(".flat_bar", "[qp]");

            Q("#owner_fee_list").DbPageBind("owner_order_fee_detail_query", queryParam);
        }

        [MouseClick("#btn_owner_fee_search_by_logistics_nos")]
        void OnSearchByMore(Element e)
        {
            string column_name = string.Empty;
            string by_item = string.Empty;

            string aid = e.Attr("id");
            // column_name and by_item stay empty unless the clicked element is this button.
            if (aid.Equals("btn_owner_fee_search_by_logistics_nos"))
            {
                column_name = "物流单号";
                by_item = "more_logistics_no";
            }
            var ret = new Dictionary<string, object>();
            ret["column_name"] = column_name;
            int code = DoModal<ExcelColumnImportWindow, Dictionary<string, object>>(null, ret);
            if (code == IDOK)
            {
                // params_list is read from the same ret dictionary that the import dialog filled,
                // and is stored as JSON.
                DB.Exec("sys_import_tmp", JSON.Stringify(ret["params_list"]));
                //ids 是通过excel导入的弄到sys_import_tmp表里面的
                //多个物流单号检索
                var more_logistics_no = ToQueryParam(new Dictionary<string, object>()
            {
                { by_item, 1 }
            });

                // The parts are joined with ';', with the flag first and the bar filters after it,
                // so both are sent to the query together.
                more_logistics_no += ";" + ToQueryParam(".flat_bar", "[qp]");
                Q("#owner_fee_list").DbPageBind("owner_order_fee_detail_query", more_logistics_no);

            }
        }
    }
}
