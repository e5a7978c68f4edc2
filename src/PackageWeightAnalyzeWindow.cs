/*
 * Shows a paged package-weight report between two dates, split into up to five weight ranges that
 * persist in local configuration. On load both dates default to today and each saved range bound
 * is put back into its field; the first search runs straight after. Search validates every
 * non-empty bound, relabels the weight and post-cost column headers, writes the ranges back to
 * configuration and binds the list from the [qp] fields.
 */
using System;
using System.Linq;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(Title = "包裹重量分析", View = "statistic/sta_data/sta_package_weight.html",
        Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_POPUPWINDOW | Htmlayout.Style.WS_MINIMIZEBOX 
                | Htmlayout.Style.WS_MAXIMIZEBOX | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_THICKFRAME,
        Width = 900, Height = 700)]
    class PackageWeightAnalyzeWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            String now = Session.Now.ToString("yyyy-MM-dd");
            // The same date is also stored as the field's "defval" attribute.
            Q("#start_day").SetValue(now, true).SetAttr("defval", now, true);
            String now2 = Session.Now.ToString("yyyy-MM-dd");
            Q("#end_day").SetValue(now2, true).SetAttr("defval", now2, true);
            for (int i = 1; i <= 5; i++)
            {
                // Keys follow the pattern "sta_package_weight" + i + "_from" or "_to", for example
                // "sta_package_weight3_to" for range 3.
                String from = LDB.Cfg.Get("sta_package_weight" + i + "_from", String.Empty);
                String to = LDB.Cfg.Get("sta_package_weight" + i + "_to", String.Empty);
                // Only non-empty saved values are written into the fields, so empty entries leave
                // the fields as the view defines them.
                if (!String.IsNullOrEmpty(from))
                {
                    Q("[qp=weight" + i + "_from]").SetValue(from, true);
                }
                if (!String.IsNullOrEmpty(to))
                {
                    Q("[qp=weight" + i + "_to]").SetValue(to, true);
                }
            }
            
            OnClickSearch();
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            for (int i = 1; i <= 5; i++)
            {
                String from = Q("[qp=weight" + i + "_from]").StringValue;
                String to = Q("[qp=weight" + i + "_to]").StringValue;
                // A blank bound is allowed; a filled one must not carry the invalid attribute. The
                // first invalid bound stops the whole search, and no range is saved.
                if (!String.IsNullOrEmpty(from) && Q("[qp=weight" + i + "_from][invalid]") != null)
                {
                    Alert("重量区间数字不合法", false, "旺店通WMS");
                    return;
                }
                if (!String.IsNullOrEmpty(to) && Q("[qp=weight" + i + "_to][invalid]") != null)
                {
                    Alert("重量区间数字不合法", false, "旺店通WMS");
                    return;
                }
                // If either bound is filled, the headers show the range and both bounds are saved:
                // from "1" with an empty to gives "重量区间(1kg--kg)" and stores "" for to. When both
                // are empty, the header falls back to its numbered title and both keys are
                // cleared.
                if (!String.IsNullOrEmpty(from) || !String.IsNullOrEmpty(to))
                {
                    Q("#weight" + i).SetText("重量区间(" + from + "kg--" + to + "kg)", true);
                    Q("#post_cost" + i).SetText("邮资成本(" + from + "kg--" + to + "kg)", true);
                    LDB.Cfg["sta_package_weight" + i + "_from"] = from;
                    LDB.Cfg["sta_package_weight" + i + "_to"] = to;
                }
                else
                {
                    Q("#weight" + i).SetText("重量区间" + i, true);
                    Q("#post_cost" + i).SetText("邮资成本" + i, true);
                    LDB.Cfg["sta_package_weight" + i + "_from"] = String.Empty;
                    LDB.Cfg["sta_package_weight" + i + "_to"] = String.Empty;
                }
            }
            // The parameters are read only after the loop, so they carry the values that were just
            // validated.
            String qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#sta_package_weight_list").DbPageBind("stockout_order_sta_package_weight_query", qp); 
        }
    }
}
