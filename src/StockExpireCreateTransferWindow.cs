/*
 * Quick transfer dialog for expiry-managed stock. The source warehouse and owner come from args
 * and are shown disabled, the user picks a target warehouse and a remark, and saving stages
 * args["detail_infos"] before calling stock_transfer_quick with those header fields.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// 效期管理，快速调拨
    /// </summary>
    [Window(
    View = "stock/stock_expire/stock_expire_create_transfer.html",
    Title = "快速调拨",
    Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_MINIMIZE,
    Width = 360,
    Height = 340)]
    partial class StockExpireCreateTransferWindow : BaseWindow<Dictionary<string, object>>
    {
        public StockExpireCreateTransferWindow()
        { }

        protected override void OnLoad()
        {
            if (args.ContainsKey("warehouse_id"))
            {
                Q("#from_warehouse_id").SetValue(args["warehouse_id"]).SetState(ElementState.STATE_DISABLED);
            }

            if (args.ContainsKey("owner_id"))
            {
                Q("#owner_id").SetValue(args["owner_id"]).SetState(ElementState.STATE_DISABLED);
            }
        }

        #region 事件处理

        [Click("#btn_save")]
        void OnClickSave()
        {
            //1.调出\目标\调拨货品明细
            int to_warehouse_id = Q("#to_warehouse_id").IntegerValue;
            string remark = Q("#remark").StringValue;
            Dictionary<string, object> queryParams = new Dictionary<string, object>();
            queryParams["owner_id"] = args["owner_id"];
            queryParams["from_warehouse_id"] = args["warehouse_id"];
            queryParams["to_warehouse_id"] = to_warehouse_id;
            queryParams["remark"] = remark;

            if (to_warehouse_id == 0)
            {
                Alert("请选择目标仓库");
                return;
            }
            // Target 0 means none was picked; equal ids such as 3 to 3 are refused before any
            // database call.
            if (args["warehouse_id"].ToInteger() == to_warehouse_id)
            {
                Alert("同仓库间不能调拨");
                return;
            }

            //2.创建调拨单，并生成调拨单号
            string queryParam = ToQueryParam(queryParams);
            try
            {
                // stock_transfer_quick receives only header fields, so the detail lines reach it
                // solely through this staging call, which has to run first.
                DB.Exec("sys_import_tmp", JSON.Stringify(args["detail_infos"]));
                DB.Exec("stock_transfer_quick", queryParam);
            }
            catch (DbException ex)
            {
                // A database error shows its message and leaves the dialog open for another try.
                Alert(ex.Message);
                return;
            }

            Alert("调拨成功！");
            EndDialog(1);
        }
        #endregion
    }
}
