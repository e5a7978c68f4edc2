/*
 * Dialog that copies logistics freight settings from a source warehouse and owner to a target
 * warehouse and one or more owners. The opening map may prefill the source fields; on copy the
 * inputs are checked, then every qp-marked field is gathered into one JSON string for the copy
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "setting/strategy/owner_fee/owner_logistics_copy.html",
        Title = "货主物流运费复制",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_DLGFRAME,
        Width = 450,
        Height = 300)]
    class OnwerLogisticsCopyWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // Each key is applied only if present, so an empty map leaves the source fields blank.
            if (args.ContainsKey("warehouse_id"))
            {
                Q("[qp='from_warehouse_id']").SetValue(args["warehouse_id"], true);
            }
            if (args.ContainsKey("owner_id"))
            {
                Q("[qp='from_owner_id']").SetValue(args["owner_id"], true);
            }
        }


        /// <summary>
        /// 物流运费复制操作
        /// </summary>
        [Click("#btn_copy")]
        void OnClickLogisticsCopy(Element e)
        {
            int fromWarehouseId = Q("[qp='from_warehouse_id']").IntegerValue;
            string fromOwnerId = Q("[qp='from_owner_id']").StringValue;
            int toWarehouseId = Q("[qp='to_warehouse_id']").IntegerValue;
            string toOwnerId = Q("[qp='to_owner_id']").StringValue;

            // Commas on both sides make this a whole-id match in the comma-separated target list:
            // source 12 matches targets 3,12 but not 112.
            if (fromWarehouseId == toWarehouseId && ("," + toOwnerId + ",").Contains("," + fromOwnerId + ","))
            {
                Alert("目标仓库货主中不能包含源仓库货主", false, "旺店通WMS");
                return;
            }
            // With equal warehouses and both owner fields empty, the check above fires before this
            // one.
            if (String.IsNullOrEmpty(toOwnerId))
            {
                Alert("请选择目标货主", false, "旺店通WMS");
                return;
            }

            // Every qp field inside #info, source ones included, is sent as one JSON string.
            string json = Htmlayout.Window.ToQueryParam(Q("#info"),"[qp]");
            DB.Exec("cfg_owner_logistics_fee_copy", json);
            Alert("复制成功", false, "旺店通WMS");
        }
    }
}
