/*
 * Lists stock per goods spec for one warehouse, with totals, and shows details of the clicked spec
 * in bottom tabs. The warehouse choice is saved to Cfg on change and restored on load, and each
 * change or search click reruns the paged list and the totals with the same query string. Clicking
 * a row passes its spec, warehouse, owner and image url to BindTab, and a menu command opens
 * StockChangeWindow for the checked row.
 */
using System;
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;

using RaldeRix.Control;
using RaldeRix.Model;
using RaldeRix.Service;

using static RaldeRix.Model.LDB;

namespace RaldeRix.Control
{
    [Window(View = "stock/stock_mgr/stock_detail.html", Title = "库存详情",
    Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_SYSMENU | Style.WS_THICKFRAME,
    Width = 1024, Height = 768)]
    internal class StockDetailQueryWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Restores the warehouse saved by OnWarehouseChange, 0 when none was saved, before the
            // first search so that query is already filtered by it.
            Q("#warehouse_id").SetValue(Cfg.Get("stock_detail_warehouse_id", 0));
            OnClickSearch();
        }

        [GotFocus(".more_search  [delay_fill]")]
        private void OnLoadGoodsSpecProp(Element e)
        {
            // The delay value is the element's src attribute plus 50; an element without src gets
            // 50.
            e.FillDelay(e.AttrInt("src", 0)+50);
        }

        protected override void OnUnload()
        {

        }

        [SelectChanged("#warehouse_id")]
        private void OnWarehouseChange()
        {
            Cfg["stock_detail_warehouse_id"] = Q("#warehouse_id").GetValue().ToInteger();
            OnClickSearch();
        }

        /// <summary>
        /// Totals are queried with the same string as the list, so they match the current filters.
        /// </summary>
        private void OnTotalInit(string queryParams)
        {
            Row rowSum = DB.Row("stock_spec_total_query", queryParams);

            Q("#total_stock").SetValue(rowSum["total_stock_num"]);
            Q("#total_defect").SetValue(rowSum["total_defect_num"]);
        }

        [ClickTR("#all_goods_list")]
        private void OnClickGoodsList()
        {
            Element e = Q("#all_goods_list>tr:checked");
            if ( e == null )
            {
                return;
            }

            int specId = e.GetData("spec_id", 0);
            int warehouseId = e.GetData("warehouse_id", 0);
            int ownerId = e.GetData("owner_id", 0);
            string picUrl = e.GetData("img_url", String.Empty);

            this.BindTab("#bottom_tabs", OnBindTab, specId, warehouseId, ownerId, picUrl);
        }

        /// <summary>
        /// Re-reads the checked row so that a newly opened tab is bound for it; with no checked row
        /// nothing is bound.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            this.OnClickGoodsList();
        }

        private void OnBindTab(string name, Element el, long specId, int warehouseId, int ownerId, string picUrl)
        {
            switch (name)
            {
                case "goods_position_stock":
                    el.Q("#goods_position_stock_list").DbBind("stock_spec_get_position_stock", specId, warehouseId, ownerId);
                    break;
                case "goods_stock_detail":
                    el.Q("#goods_stock_detail_list").DbBind("stock_spec_get_stock_detail", specId, warehouseId, ownerId);
                    break;
                case "goods_pic":
                    // An empty url is replaced by a single space before it is passed to
                    // ImageService.
                    ImageService.SetElement(Q("picture"), picUrl.Length > 0 ? picUrl : " ");
                    break;
                case "stock_spec_log":
                    el.Q("#stock_spec_log_list").DbBind("stock_spec_log_query", specId, warehouseId, ownerId);
                    break;
                default:
                    break;
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Either number field marked invalid blocks the search, so neither the list nor the
            // totals are queried.
            if (Q("#stock_num[invalid],#available_num[invalid]") != null)
            {
                Alert("录入数字不是有效数字");
                return;
            }

            // 获取queryparams的json字符串，查询条件在div.flat_bar和div.more_search中
            string queryParams = this.ToQueryParam(".flat_bar", "[qp]");

            Q("#all_goods_list").DbPageBind("stock_spec_detail_query", queryParams);
            OnTotalInit(queryParams);
        }

        [Command("#mnu_stock_change")]
        private void OnCommandStockChange()
        {
            Element e = Q("#all_goods_list > tr:checked");
            if (e == null)
            {
                return;
            }

            Dictionary<string, object> dict = new Dictionary<string, object>();
            long specId = e.RecId();
            // The warehouse comes from the filter select, while the owner comes from the row.
            // startDay and endDay are present as keys, so StockChangeWindow uses these values
            // rather than its own default dates.
            int warehouseId = Q("#warehouse_id").GetValue().ToInteger();

            dict["spec_id"] = specId;
            dict["warehouse_id"] = warehouseId;
            dict["owner_id"] = e.GetData("owner_id", 0);
            dict["startDay"] = 0;
            dict["endDay"] = 0;
            this.DoModal<StockChangeWindow, Dictionary<string, object>>(null, dict);
        }
    }
}
