/*
 * Child window listing warehouses, with search, add, edit and manual reordering. Add and edit open
 * WarehouseEditWindow modally and refresh the list when it returns 1; edit passes the row's RecId
 * as warehouseId. Moving a row swaps its priority data with a neighbour and marks both rows
 * changed. Save sends only the changed rows, staged through sys_import_tmp before
 * sys_warehouse_update_priority runs.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "setting/basic/warehouse/warehouse_mgr.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Title = "仓库管理", Width = 900, Height = 600)]
    class WarehouseManageWindow : BaseWindow<object>
    {
        public WarehouseManageWindow()
        {
        }

        protected override void OnLoad()
        {
            // Running the search on load fills the list as soon as the window opens.
            OnSearch();
        }
        protected override void OnUnload()
        {

        }
        [Click("#btn_add")]
        void OnClickAddWarehouse()
        {
            Dictionary<string, object> dialogArgs = new Dictionary<string, object>();
            int ret = this.DoModal<WarehouseEditWindow, Dictionary<string, object>>(null, dialogArgs);
            if (ret == 1)
                Q("#warehouse_list").Xcall("refresh");
        }

        /// <summary>
        /// 上移仓库
        /// </summary>
        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            Element selectRow = Q("#warehouse_list> tr:checked");
            if (selectRow == null)
            {
                Alert("请选择行！", false);
                return;
            }
            Element prevRow = selectRow.Prev();
            if (prevRow == null)
                return;
            // The previous row must sit at index 2 or higher. If it is at index 1, the move is
            // refused, so the first two rows never change place.
            if (prevRow.Index < 2)
                return;
            // Priorities are swapped, not renumbered. If the selected row has 5 and the row above
            // has 4, afterwards the selected row carries 4 and the other carries 5, and both are
            // marked changed.
            var priorityTemp = prevRow.GetData("priority", 0);
            prevRow.SetAttr("changed", true).SetData("priority", selectRow.GetData("priority", 0));
            selectRow.SetAttr("changed", true).SetData("priority", priorityTemp);
            selectRow.Swap(prevRow);
            Q("#warehouse_list").Update();

        }

        /// <summary>
        /// 下移仓库
        /// </summary>
        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            Element selectRow = Q("#warehouse_list> tr:checked");
            if (selectRow == null)
            {
                Alert("请选择行！", false);
                return;
            }
            // Moving down has no index floor; only a missing next row stops it.
            Element nextRow = selectRow.Next();
            if (nextRow == null)
                return;
            var priorityTemp = nextRow.GetData("priority", 0);
            nextRow.SetAttr("changed", true).SetData("priority", selectRow.GetData("priority", 0));
            selectRow.SetAttr("changed", true).SetData("priority", priorityTemp);
            selectRow.Swap(nextRow);
            Q("#warehouse_list").Update();
        }

        /// <summary>
        /// 保存顺序
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            List<object> detailParams = new List<object>();
            Q("#warehouse_list").ForEach(element =>
            {
                long warehouseId = element.RecId();
                int Priority = element.GetData("priority", 0);
                // Each entry is [warehouseId, priority], with the id narrowed from long to int.
                detailParams.Add(new int[] { (int)warehouseId, Priority });
            }, "tr[changed]");
            // With no changed rows nothing is written, yet success is still reported.
            if (detailParams.Count == 0)
            {
                Alert("保存成功", false);
                return;
            }
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));

            // Reads the pairs staged by the call above, so the two calls must stay in this order.
            DB.Exec("sys_warehouse_update_priority");

            Alert("保存成功", false);
            Q("#warehouse_list").Xcall("refresh");

        }

        /// <summary>
        /// 编辑仓库
        /// </summary>
        [Click("#btn_chg")]
        [DblClickTR("#warehouse_list")]
        void OnClickChgWarehouse()
        {
            // Bound to both the button and a row double-click. The checked row's RecId goes to the
            // dialog as warehouseId.
            Element Row = Q("#warehouse_list > tr:checked");
            if (Row == null)
            {
                Alert("选择的仓库无效,请重新选择!", false);
                return;
            }

            Dictionary<string, object> dialogArgs = new Dictionary<string, object>() { 
            {"warehouseId",Row.RecId()}};
            int ret = this.DoModal<WarehouseEditWindow, Dictionary<string, object>>(null, dialogArgs);
            if (ret == 1)
                Q("#warehouse_list").Xcall("refresh");
        }



        /// <summary>
        /// 搜索
        /// </summary>
        [Click("#btn_search")]
        void OnSearch()
        {          
            // Collects the [qp] inputs inside .flat_bar into query parameters for the list.
            var query = ToQueryParam(".flat_bar", "[qp]");
            Q("#warehouse_list").DbBind("sys_warehouse_query", query);
        }


    }
}
