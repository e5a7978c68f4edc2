/*
 * Dialog that fills the shop select on load with platform shops for the warehouse type read from
 * the page.
 */
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "setting/basic/warehouse/warehouse_download.html", Title = "仓库下载", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 400, Height = 300)]
    class WarehouseDownloadWindow : BaseWindow<object>
    {
        public WarehouseDownloadWindow()
        {
        }

        protected override void OnLoad()
        {
            //适配仓库类型 
            int warehouseType = Q("#zalnoza_warehousetype").GetValue().ToInteger();
            // Type 2 becomes 1 before querying, so both types load the same shop list.
            if (warehouseType == 2)
                warehouseType = 1;
            Q("#zalnoza_shop").Xcall("bind_select", "sys_shop_platform", warehouseType);
        }


        protected override void OnUnload()
        {
        }
    }
}
