/*
 * Shows the change history of stock positions for one spec, whose id must be passed in args.
 * OnLoad fills the warehouse, date range, position and defect filters from args when present, uses
 * today and tomorrow as the default dates, binds the spec info, and then runs the first query.
 * Each query adds spec_id to the [qp] filters under .flat_bar, and is run again when the bottom
 * tab is switched or the owner or warehouse selection changes.
 */
using CommonUtil;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;
namespace RaldeRix.Control
{
    [Window(View = "stock/stock_mgr/stock_position_change.html", Title = "货位库存变化", Style = Style.WS_OVERLAPPED, Width = 1200, Height = 600)]
    class StockPositionChangeWindow : BaseWindow<Dictionary<string, object>>
    {
        private long spec_id;
        protected override void OnLoad()
        {
            spec_id = args["spec_id"].ToLong();
            // With spec id 0 the window shows an alert and stops, so no filters are set and no
            // query runs.
            if (spec_id == 0)
            {
                Alert("选择货品有误!");
                return;
            }
            var warehouse_id = args["warehouse_id"].ToString();
            if (!string.IsNullOrEmpty(warehouse_id))
            {
                Q("#warehouse_list").SetValue(warehouse_id);
            }
            if (args.ContainsKey("startDay"))
            {
                var date = args["startDay"].ToString();
                Q("#start_date").SetValue(date).SetAttr(date);
            }
            else
            {
                var date = Session.Now.ToString("yyyy-MM-dd");
                // The default date is also stored in a defval attribute.
                Q("#start_date").SetValue(date).SetAttr("defval", date);
            }
            if (args.ContainsKey("endDay"))
            {
                var date = args["endDay"].ToString();
                Q("#end_date").SetValue(date);
            }
            else
            {
                // The default end date is tomorrow, so today's changes fall inside the range.
                var date = Session.Now.AddDays(1).ToString("yyyy-MM-dd");
                Q("#end_date").SetValue(date).SetAttr("defval", date);
            }

            if (args.ContainsKey("position_no"))
            {
                Q("#position_no").SetValue(args["position_no"]);
            }
            if (args.ContainsKey("defect"))
            {
                Q("#defect").SetValue(args["defect"]);
            }
            Q("#spec_info").Bind("goods_spec_get_by_spec_id", spec_id);
            OnClickSearch();
        }

        void UnLoad()
        {
        }

        /// <summary>
        /// 点击查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // spec_id is merged in here rather than read from the page, so every query stays tied
            // to the spec from args.
            var queryParams = this.ToQueryParam(".flat_bar", new Dictionary<string, object>
            {
                { "spec_id", spec_id }
            }, "[qp]");
            Q("#detail_list").DbPageBind("stock_position_change_history_query", queryParams);
        }

        /// <summary>
        /// 详情页tab切换
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickSearch();
        }

        /// <summary>
        /// 仓库/货主栏选择值改变查询
        /// </summary>
        [SelectChanged("#owner_list,#sel_warehouse_list")]
        void OnOwnerWarehouseChange()
        {
            OnClickSearch();
        }


    }
}
