/*
 * Shows the stock movements of one goods spec in a popup. OnLoad reads spec_id, warehouse, owner
 * and the optional date range from the caller's dictionary, fills the filter bar, binds the spec
 * header and runs the first search. Each search collects the [qp] filters and rebinds the bottom
 * tabs, where OnBindTab adds the tab's movement type and the spec id before page-binding that
 * tab's list. Double-clicking a movement row opens the stock-in or stock-out record it came from.
 */
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;

using RaldeRix.Control;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(View = "stock/stock_mgr/stock_change.html", Title = "库存变化",
    Style = Style.WS_SYSMENU | Style.WS_POPUPWINDOW,
    Width = 1200, Height = 600)]
    internal class StockChangeWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Set once in OnLoad and appended to every tab query by OnBindTab; 0 means no valid spec
        /// was passed.
        /// </summary>
        private long spec_id;

        protected override void OnLoad()
        {
            spec_id = args["spec_id"].ToLong();
            // With no spec the window stays open but empty, because the search at the end of
            // OnLoad is skipped.
            if (spec_id == 0)
            {
                Alert("选择货品有误!");
                return;
            }

            string warehouseIds = args["warehouse_id"].ToString();
            string ownerIds = args["owner_id"].ToString();

            if (!string.IsNullOrEmpty(warehouseIds))
            {
                Q("#warehouse_list").SetValue(warehouseIds);
            }

            if (!string.IsNullOrEmpty(ownerIds))
            {
                Q("#owner_list").SetValue(ownerIds);
            }

            // A start date from the caller wins; otherwise the field defaults to the first day of
            // the current month, and that day is also stored as its defval attribute.
            if (args.ContainsKey("startDay"))
            {
                string day = args["startDay"].ToString();
                Q("#start_date").SetValue(day).SetAttr(day);
            }
            else
            {
                string day = Session.Now.ToString("yyyy-MM-01");
                Q("#start_date").SetValue(day).SetAttr("defval", day);
            }

            // The end date defaults to today when the caller gives none.
            if (args.ContainsKey("endDay"))
            {
                string day = args["endDay"].ToString();
                Q("#end_date").SetValue(day);
            }
            else
            {
                string day = Session.Now.ToString("yyyy-MM-dd");
                Q("#end_date").SetValue(day);
            }

            Q("#spec_info").Bind("goods_spec_get_by_spec_id", spec_id);

            // Runs only after every filter field is filled, so the first query already uses the
            // caller's warehouse, owner and dates.
            OnClickSearch();
        }

        private void UnLoad()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string queryParams = this.ToQueryParam(".flat_bar", "[qp]");

            this.BindTab("#bottom_tabs", OnBindTab, queryParams);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            this.OnClickSearch();
        }

        /// <summary>
        /// BindTab calls this with the tab's name, its element and the query string built by
        /// OnClickSearch. Example: for the stock-out tab the query gets ";" plus type=2 and
        /// spec_id, so its list shows only outbound movements of this spec. The all-movements tab
        /// sends -1, and an unknown tab name binds nothing.
        /// </summary>
        private void OnBindTab(string name, Element el, string queryParams)
        {
            int type = 0;
            string target = string.Empty;
            switch (name)
            {
                case "stock_in_change_list":
                    type = 1;
                    target = "#stock_in_change_list";
                    break;
                case "stock_out_change_list":
                    type = 2;
                    target = "#stock_out_change_list";
                    break;
                case "stock_all_change_list":
                    type = -1;
                    target = "#stock_all_change_list";
                    break;
                default:
                    return;
            }

            queryParams = queryParams + ";" + ToQueryParam(new Dictionary<string, object> { 
                                                            { "type", type },
                                                            { "spec_id", spec_id }});
            Q(target).DbPageBind("stock_change_history_query", queryParams);
        }

        [DblClickTR("#stock_in_change_list,#stock_out_change_list,#stock_all_change_list")]
        private void OnDclickStockChange()
        {
            // The selected panel's type attribute, not the clicked list, decides which list's
            // checked row is read; any value other than 1, 2 or 3 ends the handler.
            Element panel = Q(".panel[selected]");
            Element e;
            switch( panel.AttrInt("type", 0))
            {
                case 1:
                    e = Q("#stock_in_change_list > tr:checked");
                    break;
                case 2:
                    e = Q("#stock_out_change_list > tr:checked");
                    break;
                case 3:
                    e = Q("#stock_all_change_list > tr:checked");
                    break;
                default:
                    return;
            }
            if ( e == null)
            {
                return;
            }

            int type = e.GetData("type", 0);
            int ioRecId = e.GetData("stockio_id", 0);
            // Row type 1 opens the stock-in record by stockinId; every other type is treated as a
            // stock-out and passed as a long stockoutId.
            if (type == 1)
            {
                Dictionary<string, object> dict = new Dictionary<string, object> { 
                                                { "stockinId", ioRecId}
                                        };
                this.DoModal<StockInNewWindow, Dictionary<string, object>>(null, dict);   
            }
            else
            {
                Dictionary<string, long> dict = new Dictionary<string, long> { 
                                                { "stockoutId", (long)ioRecId}
                                        };
                this.DoModal<StockOutNewWindow, Dictionary<string, long>>(null, dict);
            }
        }

        [SelectChanged("#owner_list,#sel_warehouse_list")]
        private void OnOwnerWarehouseChange()
        {
            OnClickSearch();
        }

    }
}
