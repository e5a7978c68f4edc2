/*
 * Shows the tracking history for a shipment. The tracking number and the logistics company id come
 * from the argument dictionary and default to empty and 0; both are shown in the form. The
 * company's configured logistics type is looked up and passed with the number to the track-detail
 * query.
 */
namespace RaldeRix.Control
{
    using System.Collections.Generic;
    using RaldeRix.Model;
    using Htmlayout;
    using CommonUtil;
    using RaldeRix.Service;

    //物流信息
    [Window(View = "stock_out/stockout_sales/stockout_search_logistics_info.html", Title = "查询物流信息", Style = Style.WS_OVERLAPPED, Width = 800, Height = 650)]
    class StockoutSearchLogisticsInfoWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            int logisticsId = 0;
            string logistics_no = string.Empty;
            if (args.ContainsKey("logistics_no"))
            {
                logistics_no = args["logistics_no"].ToString();
            }
            if (args.ContainsKey("logistics_id"))
            {
                logisticsId = args["logistics_id"].ToInteger();
            }
            Field("logistics_no").SetValue(logistics_no, true);
            Field("logistics_id").SetValue(logisticsId, true);
            // The type comes from the company's cached logistics setting; when no id was given,
            // the lookup uses 0.
            int logisticsType = Cache.GetItem("cfg_logistics_setting.logistics_type",logisticsId).ToInteger();

            Q("#logistics_track_detail").DbBind("logistics_track_detail_get_for_stockout", new object[] { logistics_no, logisticsType });     
        }
    }
}
