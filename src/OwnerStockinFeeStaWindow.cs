/*
 * Shows stock-in fee records for the owner, warehouse and date range the caller passes in args.
 * OnLoad copies those four values into the filter bar, builds the query from its [qp] fields, and
 * binds the pages from owner_stockin_fee_query into #owner_stockin_fee_list.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;


namespace RaldeRix.Control
{
    [Window(View = "statistic/sta_owner_fee/owner_stockin_fee_sta.html", Title = "入库费用明细",
                     Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_DLGFRAME, Width = 1024, Height = 768)]
   public class OwnerStockinFeeStaWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            string start = args["start_date"].ToString();
            string end = args["end_date"].ToString();

            Q("#warehouse_id").SetValue(args["warehouse_id"]);
            Q("#owner_id").SetValue(args["owner_id"]);
            Q("#start_date").SetValue(start).SetAttr("defval", start);
            Q("#end_date").SetValue(end).SetAttr("defval", end);

            string queryParam = ToQueryParam(".flat_bar", "[qp]");
            Q("#owner_stockin_fee_list").DbPageBind("owner_stockin_fee_query", queryParam);
        }
    }
}
