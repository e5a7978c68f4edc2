/*
 * Lists virtual warehouses and opens VirtualWarehouseEditWindow to add or change one. Loading runs
 * the toolbar search, and when an edit dialog ends with 1 the list is refreshed through its
 * refresh script call rather than searched again.
 */
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Control;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/warehouse/virtual_warehouse_mgr.html",
    Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_MINIMIZE,
    Title = "仓库管理",
    Width = 900,
    Height = 600)]
    partial class VirtualWarehouseManageWindow : BaseWindow<object>
    {
        public VirtualWarehouseManageWindow() { }

        #region 事件处理        
        protected override void OnLoad()
        {
            OnSearch();
        }

        protected override void OnUnload() {}

        /// <summary>
        /// 添加虚拟仓库
        /// </summary>
        [Click("#btn_add")]
        void OnClickAddWarehouse()
        {
            // A new dictionary local to this handler, with no warehouseId key, so the edit window
            // opens in add mode.
            Dictionary<string, object> args = new Dictionary<string, object>();
            if (DoModal<VirtualWarehouseEditWindow, Dictionary<string, object>>(null, args) == 1)
            {
                Q("#virtual_warehouse_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// 修改虚拟仓库
        /// </summary>
        [Click("#btn_chg"), DblClickTR("#virtual_warehouse_list")]
        void OnClickChgWarehouse()
        {
            // Also reached by double-clicking a row; the checked row's id is passed as warehouseId
            // so the edit window opens in edit mode.
            Element rItem = Q("#virtual_warehouse_list > tr:checked");    
            if (rItem == null)
            {
                Alert("选择的虚拟仓无效,请重新选择!");
                return;
            }

            Dictionary<string, object> args = new Dictionary<string, object>();
            args.Add("warehouseId",rItem.RecId());
            if (DoModal<VirtualWarehouseEditWindow, Dictionary<string, object>>(null,args) == 1)
            {
                Q("#virtual_warehouse_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// 搜索
        /// </summary>
        [Click("#btn_search")]
        void OnSearch()
        {
            string queryParama = ToQueryParam(".flat_bar", "[qp]");
            Q("#virtual_warehouse_list").DbBind("sys_virtual_warehouse_query", queryParama);
        }
        #endregion
    }
}
