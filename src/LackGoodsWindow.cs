/*
 * Lists goods that are short in stock, optionally limited to the orders the caller passed in, and
 * lets the user create replenishment orders for the ticked rows, or assign and unassign them. When
 * args carries selected_order, each query adds selected_order=1, and every action that writes to
 * sys_import_tmp is followed by writing the caller's trade_ids back through it. Row actions read
 * per-row data from the checked rows of #goods_gather_list and block the whole batch when any
 * checked row fails a check. Creating and assigning refresh the list only when they succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using RaldeRix.Service;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = "stock_out/stockout_sales/lack_goods.html", Title = "缺货货品", Style = Style.WS_SYSMENU, Width = 1024, Height = 768)]
    class LackGoodsWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Filled from the cached warehouse_auto_task setting in OnLoad; when it is false, the
        /// auto-task controls are hidden.
        /// </summary>
        private bool warehouseAutoTask;
        protected override void OnLoad()
        {
            warehouseAutoTask = Cache.Config.Get("warehouse_auto_task", false);
            // Without auto tasks, the shortage-area filter is forced to 0 so the first query does
            // not filter on an area the user cannot see or change.
            if (!warehouseAutoTask)
            {
                S("[warehouse_auto_task]").SetStyleAttr("display", "none");
                Q("[qp='shortage_area_type']").SetValue(0);
            }
            // The hint changes only in selected-order mode; the list query in OnClickSearch
            // switches on the same key.
            if (args.ContainsKey("selected_order"))
            {
                Q("#tips").SetValue("小提示(1)：分析当前选中的订单(不包括预留货品单)在拣货区中的总缺货量");
            }
            // The collect type is stored in local config by OnChangeCollectType, so it carries
            // over to the next time the window opens.
            int collectType = LDB.Cfg.Get("lack_goods_collect_type", 0);
            Q("[qp='collect_type']").SetValue(collectType);
            // Runs last so the first query sees the filter values set above.
            OnClickSearch();
        }

        /// <summary>
        /// 点击查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Both branches collect the [qp] fields under .flat_bar; the selected-order branch
            // also merges in selected_order=1.
            var queryParams = args.ContainsKey("selected_order")?this.ToQueryParam(".flat_bar", new Dictionary<string, object>{
                {"selected_order",1}
            },
            "[qp]"):this.ToQueryParam(".flat_bar", "[qp]");
            // Binds the paged list through the stockout_order_detail_lack_goods procedure; the
            // other handlers refresh this same list after they change rows.
            Q("#goods_gather_list").DbPageBind("stockout_order_detail_lack_goods", queryParams);
        }

        /// <summary>
        /// 批量生成补货单
        /// </summary>
        [Click("#btn_batch_create")]
        void OnClickBatchCreate()
        {
            //选择仓库
            var param = new Dictionary<string, object> { { "owner_id", Q("[qp='owner_id']").StringValue }, { "warehouse_id",Q("[qp='warehouse_id']").IntegerValue }};
            // Only the owner and warehouse filters are passed, and the dialog result is not
            // checked, so the list is not refreshed here.
            this.DoModal<StockBatchReplenishWindow, Dictionary<string, object>>(null, param);
            if (args.ContainsKey("selected_order"))
            {
                // Passes the caller's trade ids back through sys_import_tmp after the dialog
                // closes.
                DB.Exec("sys_import_tmp", JSON.Stringify(args["trade_ids"]));
            }
        }

        /// <summary>
        /// 缺货统计方式改变
        /// </summary>
        [SelectChanged("[qp='collect_type']")]
        void OnChangeCollectType()
        {
            // Saves on every change, which is the value OnLoad reads back next time.
            LDB.Cfg["lack_goods_collect_type"] = Q("[qp='collect_type']").IntegerValue;
        }


        /// <summary>
        /// 生成补货单 并分配人员
        /// </summary>
        [Click("#btn_create")]
        void OnClickCreate()
        {
            var param = new Dictionary<string, object>();
            var spec_ids = Q("#goods_gather_list").SelectedRowsId();
            // Only the count is used; the row data below is read from the checked rows themselves.
            if (spec_ids.Count == 0)
            {
                Alert("请选择需要生成补货单的货品");
                return;
            }
            // An empty owner string or a warehouse id of 0 or below means nothing was chosen.
            if (Q("[qp='owner_id']").StringValue.Length <= 0 || Q("[qp='warehouse_id']").IntegerValue <= 0)
            {
                Alert("请选择仓库货主");
                return;
            }
            //生成补货单只能选择同一的货主
            if (Q("[qp='owner_id']").StringValue.Contains(","))
            {
                Alert("生成补货单只能选择同一货主");
                return;
            }
            // These ten lists run in parallel: index i in each one describes the same checked row,
            // so they must be filled together and in the same order.
            List<Object> specIds = new List<object>();
            List<Object> positionAttributes = new List<object>();
            List<Object> pickPositionIds = new List<Object>();
            List<Object> pickStockNums = new List<Object>();
            List<Object> tempStockNums = new List<Object>();
            List<Object> stockMaxNums = new List<Object>();
            List<Object> warehouseIds = new List<Object>();
            List<Object> ownerIds = new List<Object>();
            List<Object> lackNums = new List<Object>();
            List<Object> stockPositionIds = new List<Object>();
            // The flags are set while scanning every checked row and are checked only afterwards,
            // so one bad row blocks the whole batch.
            bool isAssign = false;      //是否有已经指定的或者补货中的
            bool isEmptyPosition = false;   //拣货位为空的
            bool isStockEmptyPosition = false;
            bool isUnSameWarehouse = false; //是否不同仓库的
            bool isUnSameOwner = false;     //是否有不同货主的
            Q("#goods_gather_list").ForEach(element =>
            {
                var recId = element.RecId();      //规格id
                var position_attribute = element.Field("position_attribute").StringValue;       //货位属性
                var pick_position_id = element.GetData("pick_position_id", 0);        //拣货位id
                var stock_position_id = element.GetData("stock_position_id", 0);        //库存位id
                var pick_stock_num = element.Field("pick_stock_num").DecimalValue;
                var temp_stock_num = element.Field("temp_stock_num").DecimalValue;
                var stock_max_num = element.Field("stock_max_num").DecimalValue;
                var warehouse_id = element.GetData("warehouse_id", 0);
                var owner_id = element.GetData("owner_id", 0);
                var status = element.GetData("status", 0);      //状态是否已经生成补货单
                var lack_num = element.Field("lack_num").DecimalValue;
                // A status above 1 marks a row that is already assigned or being replenished.
                if (status > 1)
                {
                    isAssign = true;
                }
                if (pick_position_id <= 0)
                {
                    isEmptyPosition = true;
                }
                // A stock position id of 0 or below sets this flag; its alert reports a stock
                // shortage in the stocking area.
                if (stock_position_id <= 0) {
                    isStockEmptyPosition = true;
                }
                if (warehouse_id != Q("[qp='warehouse_id']").IntegerValue)
                {
                    isUnSameWarehouse = true;
                }
                // The row's numeric owner id is compared as text with the owner filter, which the
                // comma check above has already limited to one owner.
                if (owner_id.ToString() != Q("[qp='owner_id']").StringValue)
                {
                    isUnSameOwner = true;
                }
                specIds.Add(recId);
                positionAttributes.Add(position_attribute);
                pickPositionIds.Add(pick_position_id);
                pickStockNums.Add(pick_stock_num);
                tempStockNums.Add(temp_stock_num);
                stockMaxNums.Add(stock_max_num);
                warehouseIds.Add(warehouse_id);
                ownerIds.Add(owner_id);
                lackNums.Add(lack_num);
                stockPositionIds.Add(stock_position_id);
            }, "tr:not(.header):checked");
            // The alerts run in a fixed order, so when a row breaks several rules only the first
            // matching message appears.
            if (isAssign)
            {
                Alert("选择的货品中有已指定或补货中的货品");
                return;
            }
            if (isEmptyPosition)
            {
                Alert("选择的货品中有缺货货位为空的货品");
                return;
            }
            if (isStockEmptyPosition)
            {
                Alert("选择的货品中有备货区库存不足的货品");
                return;
            }
            if (isUnSameWarehouse) {
                Alert("货品所在仓库与所选仓库不一致");
                return;
            }
            if (isUnSameOwner)
            {
                Alert("货品所属货主与所选货主不一致");
                return;
            }
            param["spec_ids"] = specIds;
            param["position_attributes"] = positionAttributes;
            param["pick_position_ids"] = pickPositionIds;
            param["pick_stock_nums"] = pickStockNums;
            param["temp_stock_nums"] = tempStockNums;
            param["stock_max_nums"] = stockMaxNums;
            param["warehouse_ids"] = warehouseIds;
            param["owner_ids"] = ownerIds;
            param["lack_nums"] = lackNums;
            param["stock_position_ids"] = stockPositionIds;
            // Besides the per-row lists, the dialog gets the current group, warehouse and owner
            // filters.
            param["group_id"] = Q("[qp = 'group_id']").IntegerValue;
            param["warehouse_id"] = Q("[qp = 'warehouse_id']").IntegerValue;
            param["owner_id"] = Q("[qp = 'owner_id']").StringValue;
            //显示生成补货单窗口
            var diagResult = this.DoModal<LackGoodsCreateOrderWindow, Dictionary<string, object>>(null, param);
            // Runs whatever the dialog returned, before the refresh.
            if (args.ContainsKey("selected_order"))
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(args["trade_ids"]));
            }
            // A result of 1 is the only case that reloads the list.
            if (diagResult == 1)
            {
                Q("#goods_gather_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// 指定货品
        /// </summary>
        [Command("#mnu_assign")]
        void OnMnuAssign()
        {
            var spec_ids = Q("#goods_gather_list").SelectedRowsId();
            if (spec_ids.Count == 0)
            {
                Alert("请选择需要指定的货品");
                return;
            }
            // Each entry becomes one row of the import table read by stock_assign_shortage_goods.
            List<object> detailParams = new List<object>();
            bool isAssign = false;
            Q("#goods_gather_list").ForEach(element =>
            {
                // The per-row values are packed into one query-param string, which becomes the
                // second item of the entry.
                var param = new Dictionary<string, object> { };
                param["pick_position_id"] = element.GetData("pick_position_id", 0);
                param["stock_position_id"] = element.GetData("stock_position_id", 0);
                param["warehouse_id"] = element.GetData("warehouse_id", 0);
                param["owner_id"] = element.GetData("owner_id", 0);
                param["lack_num"] = element.Field("lack_num").DecimalValue;
                param["stock_max_num"] = element.Field("stock_max_num").DecimalValue;
                param["spec_id"] = element.RecId();
                int status = element.GetData("status", 0);
                if (status > 1)
                {
                    isAssign = true;
                }
                // Entry layout is spec id, packed parameters, then 0.
                detailParams.Add(new object[] { element.RecId(), Window.ToQueryParam(param), 0 });
            }, "tr:not(.header):checked");
            // The batch is rejected before anything is written if any checked row has a status
            // above 1.
            if (isAssign)
            {
                Alert("选择的货品中有已指定或补货中的货品");
                return;
            }
            // The detail rows go into sys_import_tmp first; stock_assign_shortage_goods is then
            // called with no arguments.
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            var results = DB.Rows("stock_assign_shortage_goods");
            // This runs before the error check, so the trade ids are passed back whether or not
            // the assignment failed.
            if (args.ContainsKey("selected_order"))
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(args["trade_ids"]));
            }
            // Any returned rows are failures, listed by spec_id with spec number, warehouse and
            // reason.
            if (results.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "指定货品错误列表",
                    Key = "spec_id",
                    Head = new TupleList(){
                    {"spec_no", "商家编码"},
                    {"warehouse_name", "仓库"},
                    {"error", "错误原因"}
                },
                    Rows = results
                });
                // After failures, the list is left unrefreshed and no success message is shown.
                return;
            }
            Alert("指定成功");
            Q("#goods_gather_list").Xcall("refresh");
        }

        /// <summary>
        /// 取消指定货品
        /// </summary>
        [Command("#mnu_clear_assign")]
        void OnMnuClearAssign()
        {
            var spec_ids = Q("#goods_gather_list").SelectedRowsId();
            if (spec_ids.Count == 0)
            {
                Alert("请选择需要取消指定的货品");
                return;
            }
            // Unlike assigning, clearing does not check row status.
            List<object> detailParams = new List<object> { };
            Q("#goods_gather_list").ForEach(element =>
            {
                // The row's [field] inputs are used only as a dictionary to hold values; only the
                // three ids below are sent.
                var param = element.Inputs("[field]");
                param["pick_position_id"] = element.GetData("pick_position_id", 0);
                param["stock_position_id"] = element.GetData("stock_position_id", 0);
                param["spec_id"] = element.RecId();
                // Entry layout is spec id, stock position id, pick position id.
                detailParams.Add(new object[] { param["spec_id"], param["stock_position_id"], param["pick_position_id"] });
            }, "tr:not(.header):checked");
            DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
            // The success alert follows without inspecting the rows this call returns.
            DB.Rows("stock_clear_assign_shortage_goods");
            Alert("取消指定成功");
            if (args.ContainsKey("selected_order"))
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(args["trade_ids"]));
            }
            // The refresh runs after the trade ids have been passed back through sys_import_tmp.
            Q("#goods_gather_list").Xcall("refresh");
        }
    }
}
