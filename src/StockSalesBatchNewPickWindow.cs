/*
 * Creates pick orders in batch for chosen logistics companies. On load, the cart-type setting for
 * the selected warehouse and owner decides whether the cart type picker shows. The list then binds
 * to per-company order counts using the #search_info query fields. Creating collects the
 * logistics_id of every checked row and requires a nonzero order count per pick. It passes the ids
 * through DB.ImportArray with the #info fields to stock_sales_batch_new_pick, then re-runs the
 * search and reports how many were made.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;
namespace RaldeRix.Control
{
    [WindowAttribute(View = "stock_out/stockout_sales/stock_sales_batch_new_pick.html", Title = "批量创建分拣单", Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX, Width = 1100, Height = 600)]
    class StockSalesBatchNewPickWindow : BaseWindow<int>
    {
        /// <summary>
        /// Recomputed on every warehouse or owner change and decides whether the cart type picker
        /// is shown.
        /// </summary>
        bool isMustCartType;
        public StockSalesBatchNewPickWindow() { }
        protected override void OnLoad()
        {
            // Runs the change handler once so the cart type control matches the initial selections
            // before the first search.
            warehouseOrOwnerChange();
            OnClickSearch();
        }
        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Builds a query string from the [qp] elements inside #search_info.
            String searchInfo = ToQueryParam("#search_info", "[qp]");
            Q("#logistics_list").DbBind("stock_sales_logistics_trade_count", searchInfo);
        }
        /// <summary>
        /// 新建分拣单
        /// </summary>
        [Click("#new_pick")]
        void OnNewPick()
        {
            string info = ToQueryParam("#info", "[qp]");
            List<Int64> logisticsIds = new List<Int64>();
            Int64 def = 0;
            object pickNum = Q("#pick_num").GetValue();
            // A missing value or one converting to 0 stops creation before any row is read.
            if (pickNum == null || pickNum.ToInteger() == 0)
            {
                Alert("请输入分拣单包含订单数", false, "仓储管理系统");
                return;
            }
            Q("#logistics_list").ForEach(tr =>
            {
                bool isCheck = tr.Q(".is_check").GetValue().ToBool();
                if (isCheck)
                {
                    // A row without logistics_id data contributes 0 rather than being skipped.
                    Int64 logisticsId = tr.GetData("logistics_id", def);
                    logisticsIds.Add(logisticsId);
                }
            }, "tr:not(.header)");
            if (logisticsIds.Count == 0)
            {
                Alert("请至少选择一个物流公司", false, "仓储管理系统");
                return;
            }
            if (!Confirm("确定要批量创建分拣单吗?", "仓储管理系统")) return;
            String idArray = DB.ImportArray(logisticsIds);
            Row row = DB.Row("stock_sales_batch_new_pick", info, idArray);
            // The list is refreshed before the result alert, so the counts shown already reflect
            // the new pick orders.
            OnClickSearch();
            Alert("创建成功，创建" + row["pick_count"].ToInteger() + "个分拣单", false, "仓储管理系统");
        }
        [SelectChanged("#warehouse_id, #owner_id")]
        void warehouseOrOwnerChange()
        {
            Int32 warehouseId = Q("#warehouse_id").IntegerValue;
            Int32 ownerId = Q("#owner_id").IntegerValue;
            // The setting is looked up per warehouse and owner, defaulting to false.
            isMustCartType = DB.Cfg.Get("create_batch_must_set_cart_type", warehouseId, ownerId, false);
            if (!isMustCartType)
            {
                Q("#cart_type").SetStyleAttr("display", "none");
                // Hiding also clears the list, so no cart types chosen under the previous
                // warehouse or owner remain.
                Q("#cart_type").ListViewClear();
            }
            else
            {
                Q("#cart_type").SetStyleAttr("display", "block");
                Q("#sel_cart_type_item").Xcall("bind_select", "cart_type_list");
            }
        }
    }
}
