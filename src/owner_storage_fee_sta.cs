/*
 * Two windows show storage fees for one owner, warehouse and date range. OwnerStorageFeeStaWindow
 * copies args into its filter bar and binds the pages from owner_storage_fee_query into
 * #owner_storage_fee_list. Its detail button reads the bar fields back into a new dictionary with
 * the same four keys and opens OwnerStorageFeeDetailStaWindow modally. That window repeats the
 * same load steps with owner_storage_fee_detail_query, so both windows need warehouse_id,
 * owner_id, start_date and end_date in args.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
using CommonUtil;


namespace RaldeRix.Control
{
    [Window(View = "statistic/sta_owner_fee/owner_storage_fee_sta.html", Title = "仓储费用明细",
                     Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_DLGFRAME, Width = 1024, Height = 768)]
   public class OwnerStorageFeeStaWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // Each key is indexed directly, so the caller has to supply all four.
            string start = args["start_date"].ToString();
            string end = args["end_date"].ToString();

            Q("#warehouse_id").SetValue(args["warehouse_id"]);
            Q("#owner_id").SetValue(args["owner_id"]);
            Q("#start_date").SetValue(start).SetAttr("defval", start);
            Q("#end_date").SetValue(end).SetAttr("defval", end);

            string queryParam = ToQueryParam(".flat_bar", "[qp]");
            Q("#owner_storage_fee_list").DbPageBind("owner_storage_fee_query", queryParam);
        }

        [Click("#btn_detail")]
        void OnClickDetail()
        {
            // The values are read from the bar fields, not from args, so the detail window gets
            // whatever the fields show when the button is clicked.
            var ret = new Dictionary<string, object>() { { "warehouse_id", Q("#warehouse_id").GetValue() }, { "owner_id", Q("#owner_id").GetValue() }, { "start_date", Q("#start_date").GetValue() }, { "end_date", Q("#end_date").GetValue() } };
            DoModal<OwnerStorageFeeDetailStaWindow, Dictionary<string, object>>(null, ret);
        }
    }

    [Window(View = "statistic/sta_owner_fee/owner_storage_fee_detail_sta.html", Title = "仓储费用明细详情",
                     Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_DLGFRAME, Width = 1024, Height = 768)]
   public class OwnerStorageFeeDetailStaWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // This uses the same four keys that OwnerStorageFeeStaWindow.OnClickDetail builds from
            // its fields.
            string start = args["start_date"].ToString();
            string end = args["end_date"].ToString();

            Q("#warehouse_id").SetValue(args["warehouse_id"]);
            Q("#owner_id").SetValue(args["owner_id"]);
            Q("#start_date").SetValue(start).SetAttr("defval", start);
            Q("#end_date").SetValue(end).SetAttr("defval", end);

            string queryParam = ToQueryParam(".flat_bar", "[qp]");
            Q("#owner_storage_fee_list").DbPageBind("owner_storage_fee_detail_query", queryParam);
        }
    }
}
