/*
 * Main stock screen: lists goods specs in stock for the selected warehouses and owners, shows
 * totals and per-spec detail tabs, and lets the user add specs to warehouses or remove them. Each
 * search validates the filters, clears every table, page-binds the list and snapshots the
 * warehouse and owner selections into fields and Cfg. Those snapshots then drive the detail tabs
 * and the stock change window. A delete returns the specs that could not be removed; they are
 * shown in an error list window that is closed when this window unloads.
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
    [Window(View = "stock/stock_mgr/stock_query.html", Title = "库存管理",
    Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_SYSMENU | Style.WS_THICKFRAME,
    Width = 1024, Height = 768)]
    internal class StockQueryWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the error list opened by OnDelSpec so CloseErrorList can end it on unload; null
        /// when none is open.
        /// </summary>
        private ErrorListWindow errorWin;
        /// <summary>
        /// Selections as of the last completed search, kept so that detail tabs and the stock
        /// change window use the filters the list was built with rather than edits not yet
        /// searched.
        /// </summary>
        private string currentOwnerIds = string.Empty;
        private string currentWarehouseIds = string.Empty;
        
        protected override void OnLoad()
        {
            errorWin = null;
            
            // Restores the selections saved by the previous search; an empty saved value leaves
            // the list as the view sets it.
            string warehouseIds = Cfg.Get("stock_query_sel_warehouse", string.Empty);
            if (warehouseIds != string.Empty)
            {
                Q("#warehouse_list").SetValue(warehouseIds);
            }

            string ownerIds = Cfg.Get("stock_query_sel_owner", string.Empty);
            if (ownerIds != string.Empty)
            {
                Q("#owner_list").SetValue(ownerIds);
            }

            OnClickSearch();
        }

        private void CloseErrorList()
        {
            // A DbException from ending the dialog is swallowed, and the field is cleared either
            // way, so a second call does nothing.
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException)
            {
            }

            errorWin = null;
        }

        private void OnTotalInit()
        {
            // Unlike the list, the totals query is run without the filter string; each total is
            // converted to decimal and formatted with ToString(4, false).
            Row rowSum = DB.Row("stock_spec_total_query");

            Q("#total").SetValue(rowSum["total_num"].ToDecimal().ToString(4, false));
            Q("#total_stock").SetValue(rowSum["total_stock_num"].ToDecimal().ToString(4, false));
            Q("#total_defect").SetValue(rowSum["total_defect_num"].ToDecimal().ToString(4, false));
        }

        protected override void OnUnload()
        {
            CloseErrorList();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Only the two low-stock inputs under .more_search are checked; if either is invalid,
            // nothing is cleared or queried.
            if (Q(".more_search").Q("widget[qp='available_low_num'][invalid],widget[qp='low_num'][invalid]") != null)
            {
                Alert("查询条件中的库存数字不是有效数字");
                return;
            }

            // 获取queryparams的json字符串，查询条件在div.flat_bar和div.more_search中
            string queryParams = this.ToQueryParam(".flat_bar", "[qp]");

            // 清空货品列表和相关列表/文本框等控件内容
            this.ForEach((element) => element.ListViewClear(), "table");
            Q("#all_goods_list").DbPageBind("stock_spec_query", queryParams);
            OnTotalInit();
            
            // The snapshot is taken after the list is bound and also written to Cfg, so the next
            // OnLoad restores it.
            currentWarehouseIds = Q("#warehouse_list").StringValue;
            currentOwnerIds = Q("#owner_list").StringValue;

            Cfg.Set("stock_query_sel_warehouse", currentWarehouseIds);
            Cfg.Set("stock_query_sel_owner", currentOwnerIds);
        }

        [ClickTR("#all_goods_list")]
        private void OnClickGoodsList()
        {
            Element e = Q("#all_goods_list>tr:checked");
            if (e == null)
            {
                return;
            }

            long specId = e.RecId();
            string picUrl = e.GetData("img_url", String.Empty);
            string warehouseIds = Q("#warehouse_list").StringValue;
            string ownerIds = Q("#owner_list").StringValue;

            BindTab("#bottom_tabs", OnBindTab, specId, warehouseIds, ownerIds, picUrl);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            this.OnClickGoodsList();
        }

        private void OnBindTab(string name, Element el, long specId, string warehouseIds, string ownerIds, string picUrl)
        {
            // The selections passed in by OnClickGoodsList are replaced by the last search's
            // snapshot, so the tabs agree with the rows in the list.
            warehouseIds = currentWarehouseIds;
            ownerIds = currentOwnerIds;
            switch (name)
            {
                case "goods_position_stock":
                    el.Q("#goods_position_stock_list").DbBind("stock_spec_get_position_stock", specId, warehouseIds, ownerIds);
                    break;
                case "goods_stock_detail":
                    el.Q("#goods_stock_detail_list").DbBind("stock_spec_get_stock_detail", specId, warehouseIds, ownerIds);
                    break;
                case "goods_pic":
                    ImageService.SetElement(Q("picture"), picUrl.Length > 0 ? picUrl : " ");
                    break;
                case "stock_spec_log":
                    el.Q("#stock_spec_log_list").DbBind("stock_spec_log_query", specId, warehouseIds, ownerIds);
                    break;
                default:
                    break;
            }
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

            dict["spec_id"] = specId;
            // These are the snapshot strings, passed on as text; StockChangeWindow applies each
            // only when it is non-empty. No dates are given, so it uses the first of the current
            // month through today.
            dict["warehouse_id"] = currentWarehouseIds;
            dict["owner_id"] = currentOwnerIds;

            this.DoModal<StockChangeWindow, Dictionary<string, object>>(null, dict);
        }

        [Click("#btn_addspec")]
        private void OnAddSpec()
        {
            string warehouseIds = Q("#warehouse_list").StringValue;
            // An empty selection means the specs go to every warehouse, so the confirmation says
            // so.
            if (warehouseIds.ToString() == string.Empty)
            {
                if (!Confirm("确定将货品添加到所有仓库吗?"))
                {
                    return;
                }
            }
            else
            {
                if (!Confirm("确定将货品添加到所选择仓库吗?"))
                {
                    return;
                }
            }

            Dictionary<string, object> dict = new Dictionary<string, object>();

            // GoodsSpecSelectWindow fills dict["specids"] when it returns 1. The ids are imported
            // into the temp table first, and stock_spec_add_goodsspec then runs with only the
            // warehouse string, not the ids.
            if (this.DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, dict) == 1)
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(dict["specids"]));
                DB.Exec("stock_spec_add_goodsspec", warehouseIds);

                OnClickSearch();
            }
        }

        [Click("#btn_delspec")]
        private void OnDelSpec()
        {
            string warehouseIds = Q("#warehouse_list").StringValue;
            List<long> specIds = Q("#all_goods_list").SelectedRowsId();
            
            int specCount = specIds.Count;

            if (specCount == 0)
            {
                Alert("请选择要删除的库存货品");
                return;
            }

            if (!Confirm("确定要删除货品吗?"))
            {
                return;
            }

            // Rows returned by the delete are the specs that could not be removed; they are listed
            // by spec_id with spec code and name, and the list is refreshed either way.
            string specStr = DB.ImportArray(specIds);
            RowSet rows = DB.Rows("stock_spec_del_goodsspec", specStr, warehouseIds);
            int rawCount = rows.Count;
            if (rows.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "不可删除货品列表",
                    Key = "spec_id",
                    Head = new TupleList() { 
                        { "spec_no", "商家编码"},
                        { "goods_name", "货品名称"}
                    },
                    Rows = rows
                });
            }

            OnClickSearch();
        }
    }
}
