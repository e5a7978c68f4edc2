/*
 * Lists zone stock with paged binding. A search runs once on load and again from the search
 * button, using query parameters gathered from the [qp] fields inside .flat_bar.
 */
using System.Windows.Forms;
using RaldeRix.Model;
using Htmlayout;
using System.Collections.Generic;
using CommonUtil;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "stock/stock_zone/stock_zone_query.html", Title = "货区库存管理", Style = (Htmlayout.Style.WS_MINIMIZEBOX | Htmlayout.Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME | Style.WS_SYSMENU), Width = 1024, Height = 768)]
    class StockZoneQueryWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string queryParam = ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_zone_list").DbPageBind("stock_zone_query", queryParam);
        }
        [Command("#mnu_position_detail")]
        private void OnPositionDetail()
        {
            List<object> detailParams = new List<object>();
            // Each checked row is passed as [stock_spec_id, zone_id, defect] to the position
            // detail window, which imports the list in its OnLoad.
            ForEach(element =>
            {
                detailParams.Add(new object[] { 
                    element.GetData("stock_spec_id",0),
                    element.GetData("zone_id", 0),
                    element.GetData("defect", 0)
                });
            }, "#stock_zone_list>tr:not(.header):checked");
            DoModal<StockZoneQueryPositionDetailWindow, List<object>>(null, detailParams);
        }
        [SelectChanged("#warehouse_id")]
        private void OnSelectWarehouse() 
        {
            // Changing the warehouse reloads the zone choices for that warehouse id.
            int warehouse_id = Q("#warehouse_id").IntegerValue;
            Q("#zone_no").DbBindSelect("cfg_warehouse_zone_get_list", warehouse_id);
        }
    }
}
