/*
 * Creates replenishment orders in one batch. The warehouse and owner filters are prefilled from
 * args when present, and saving sends every [qp] field inside #info to stock_batch_replenish,
 * which returns how many orders it created.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(
    View = "stock/stock_position_adjust/batch_replenish.html",
    Title = "批量创建补货单",
    Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_MINIMIZE,
    Width = 450,
    Height = 350)]
    partial class StockBatchReplenishWindow : BaseWindow<Dictionary<string, object>>
    {
        public StockBatchReplenishWindow()
        {
        }

        protected override void OnLoad()
        {
            if (args.ContainsKey("warehouse_id"))
            {
                Q("[qp='warehouse_id']").SetValue(args["warehouse_id"]);
            }
            if (args.ContainsKey("owner_id"))
            {
                Q("[qp='owner_id']").SetValue(args["owner_id"]);
            }
        }

        /// <summary>
        /// 生成补货单
        /// </summary>
        [Click("#btn_save")]
        void OnSave()
        {
            Row row = DB.Row("stock_batch_replenish", ToQueryParam("#info", "[qp]"));
            int create_order_num = row["create_order_num"].ToInteger();
            // A count of 0 keeps the dialog open with a nothing-to-replenish alert; any other
            // count is reported and the dialog ends with 1.
            if (create_order_num == 0)
            {
                Alert("没有要补货的货品");
                return;
            }
            Alert("创建成功,移位单创建成功" + create_order_num + "个");
            EndDialog(1);
        }
    }
}
