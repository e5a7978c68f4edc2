/*
 * Shows a pop-up list of outgoing order detail rows. On load, it reads three configured property
 * headers, keyed prop1 to prop3, and attaches the list to the detail query along with those
 * headers. It then runs the first search. Each search rebinds the list with the filter-bar values
 * plus a fixed detail flag.
 */
using Htmlayout;
using CommonUtil;
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(Title = "导出出库业务单明细",View = "orders/other/otherout_order_detail.html",Style = Style.WS_POPUPWINDOW | Style.WS_OVERLAPPEDWINDOW | Style.WS_MINIMIZE | Style.WS_MAXIMIZE | Style.WS_THICKFRAME,Width = 1024,Height = 768)]
    public class OtherOutOrderDetailWindow : BaseWindow<Object>
    {
        Dictionary<string, string> OtherOutPropHeaders;

        public OtherOutOrderDetailWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            this.OtherOutPropHeaders = new Dictionary<string, string>();
            for (int i = 1; i <= 3; i++)
            {
                // A header with no configured value maps to an empty string, so all three keys are
                // always present in the map.
                OtherOutPropHeaders["prop" + i] = Cache.GetCfg("other_out_prop" + i, string.Empty);
            }
            Q("#otherkout_order_detail_list").Xcall("attach2",new object[]{ "stock_other_out_order_detail_query", OtherOutPropHeaders});
            OnClickSearch();
        }


        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The fixed is_detail value of 1 is merged with the values read from the [qp] fields
            // inside .flat_bar.
            var queryParam = this.ToQueryParam(".flat_bar", new Dictionary<string, object>() { { "is_detail", 1 } }, "[qp]");
            Q("#otherkout_order_detail_list").DbPageBind("stock_other_out_order_detail_query", new object[] { queryParam });
        }

    }
}
