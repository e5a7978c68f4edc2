/*
 * Lets the user pick a shop, lists the waybill sender addresses returned for that shop, and passes
 * one chosen address back to the window that opened it. The search button fills the list with one
 * cloned template row per result. Double-clicking a row copies its province, city, district and
 * address into the shared args dictionary and closes with result 1, and the caller reads those
 * keys only on that result.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "setting/basic/warehouse/top_address_query.html", Title = "淘宝热敏发货地址查询", Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 960, Height = 600)]
    class TopAddressQueryWindow : BaseWindow<Dictionary<string, object>>
    {

        public TopAddressQueryWindow()
        {

        }
        protected override void OnLoad()
        {

        }

        [Click("#btn_search")]
        void ClickBtnSearch()
        {
            // The cast expects the shop field to hold a boxed int. Zero means no shop has been
            // chosen yet.
            int shopId = (int)Q("[field='shop_id']").GetValue();
            if (shopId == 0)
            {
                Alert("请先选择店铺", false);
                return;
            }
            RowSet data = DB.Rows("sys_ext_cmd", "logistics", "search_waybill",shopId);
            // The list is cleared first so that a repeated search does not append to the earlier
            // results.
            Q("#logistics_list").ListViewClear();
            foreach (Row row in data)
            {
                // Each result gets its own copy of the hidden template row, bound to that result's
                // fields.
                Element tr = Q("#logistics_temp > tr").Clone().AppendTo(Q("#logistics_list"), true);
                tr.Bind(row);
            }
        }

        [DblClickTR("#logistics_list")]
        void DClickLogisticList()
        {
            Element curTr = Q("#logistics_list >tr:checked");
            if (curTr == null)
                return;

            args["province"] = curTr.Field("province").GetValue();
            args["city"] = curTr.Field("city").GetValue();
            args["district"] = curTr.Field("district").GetValue();
            args["address"] = curTr.Field("address").GetValue();

            // Result 1 tells the caller that args now holds the four address keys.
            EndDialog(1);
        }
    }
}
