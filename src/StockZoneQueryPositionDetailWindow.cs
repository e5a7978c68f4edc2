/*
 * Shows position-level stock for the rows chosen in the zone query; args go through sys_import_tmp
 * before the list is bound. From here a relocation order can be opened in two ways. One uses the
 * checked rows, each with spec, expiry, batch, defect and its position. The other takes one
 * checked item to a position picked in a dialog, with batch 0 and the zero date.
 */
using System.Windows.Forms;
using RaldeRix.Model;
using Htmlayout;
using System.Collections.Generic;
using CommonUtil;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "stock/stock_zone/stock_zone_query_position_detail.html", Title = "货区库存管理-货位明细", Style = (Style.WS_THICKFRAME | Style.WS_SYSMENU), Width = 1500, Height = 768)]
    class StockZoneQueryPositionDetailWindow : BaseWindow<List<object>>
    {
        protected override void OnLoad()
        {
            DB.Exec("sys_import_tmp", JSON.Stringify(args));
            Q("#goods_position_stock_list").DbBind("stock_detail_query_by_zone");
        }

        [Command("#mnu_new_order")]
        private void OnComNewOrder()
        {
            List<object> detailParams = new List<object>();
            // Each checked row becomes [spec_id, filter query string, position_id], the list
            // StockZoneQueryNewOrderWindow imports in its OnLoad. With nothing checked, an empty
            // list is still passed.
            ForEach(element =>
            {
                Dictionary<string, object> filterParams = new Dictionary<string, object>();
                filterParams["expire_date"] = element.Field("expire_date").StringValue;
                filterParams["batch_id"] = element.GetData("batch_id", 0);
                filterParams["defect"] = element.GetData("defect", 0);

                detailParams.Add(new object[] { 
                    element.GetData("spec_id",0),
                    Window.ToQueryParam(filterParams),
                    element.GetData("position_id",0)
                });
            }, "#goods_position_stock_list>tr:not(.header):checked");
            DoModal<StockZoneQueryNewOrderWindow, List<object>>(null, detailParams);
        }
        [Click("#empty_position")]
        private void onClickEmptyPosition()
        {
            // Only one checked row is used, whichever one Q returns.
            Element tr = Q("#goods_position_stock_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择货品");
                return;
            }
            int warehouseId = tr.GetData("warehouse_id", 0);
            int specId = tr.GetData("spec_id", 0);
            int defect = tr.GetData("defect", 0);
            Dictionary<string,object> modalParams = new Dictionary<string,object>(){
                { "warehouseId", warehouseId },
                { "spec_id",specId},
                { "show_type", 2 }
            };
            int result = DoModal<PositionSelectWindow, Dictionary<string, object>>(null, modalParams);
            // On result 1, the chosen position_id is read back from modalParams. The order entry
            // uses batch 0 and the zero date but keeps the row's defect.
            if (result == 1)
            {
                Dictionary<string, object> filterParams = new Dictionary<string, object>();
                filterParams["expire_date"] = "0000-00-00 00:00:00";
                filterParams["batch_id"] = 0;
                filterParams["defect"] = defect;

                List<object> detailParams = new List<object>(){
                    new object[] { specId,
                    Window.ToQueryParam(filterParams),
                    modalParams["position_id"]
                    }
                };
                DoModal<StockZoneQueryNewOrderWindow, List<object>>(null, detailParams);
            }
        }
    }
}
