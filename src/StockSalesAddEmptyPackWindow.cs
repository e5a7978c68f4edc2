/*
 * Dialog that adds empty packs either to one stockout or to a batch, chosen by args["type"]. Type
 * 1 pre-fills the logistics company when one is given and adds packs to args["stockout_id"]. Type
 * 2 hides the logistics field, stages args["ids"] in the temporary import table, adds packs to
 * each order and lists the failures. The requested count must lie between 1 and 100.
 */
namespace RaldeRix.Control
{
    using System;
    using System.Collections.Generic;
    using RaldeRix.Model;
    using CommonUtil;
    using Htmlayout;
    using RaldeRix.Service;

    //出库单添加空箱
    [Window(View = "stock_out/stockout_sales/stockout_sales_add_empty_pack.html", Title = "添加空箱", Style = Style.WS_BORDER, Width = 325, Height = 150)]
    class StockSalesAddEmptyPackWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // The logistics id is pre-filled only in single mode, and only when the caller passed
            // one.
            if (args["type"].ToInteger() == 1 && args.ContainsKey("logistics_id"))
            {
                Q("#logistics_id").SetValue(args["logistics_id"], true);
            }
            else if (args["type"].ToInteger() == 2)
            {
                SetTitle("批量添加空箱");
                Q("#logistics").SetStyleAttr("display", "none");
            }
        }

        //保存
        [Click("#btn_ok")]
        private void OnClickSave()
        {
            // The allowed range is 1 to 100 inclusive; 0 and 101 are both rejected before any
            // database call.
            int numVal = Q("#increment_val").IntegerValue;
            if (numVal <= 0)
            {
                Alert("生成空箱数不能低于1个", false);
                return;
            }
            else if (numVal > 100)
            {
                Alert("一次性生成空箱数不能大于100个", false);
                return;
            }
            if (args["type"].ToInteger() == 1)
            {
                try
                {
                    // If this call throws, the message is shown and the dialog stays open so the
                    // count or company can be changed.
                    DB.Exec("stockout_split_order_add_empty_pack", new object[] { args["stockout_id"], Q("#logistics_id").IntegerValue, numVal });
                }
                catch (Exception e)
                {
                    Alert(e.Message, false);
                    return;
                }
            }
            else if (args["type"].ToInteger() == 2)
            {
                // args["ids"] must be a List<long>; it is staged right before the batch call,
                // which receives only the count.
                DB.Exec("sys_import_tmp", new object[] { JSON.Stringify((List<long>)args["ids"]) });
                // Each returned row is a failure with a warehouse order number and a reason; an
                // empty set is reported as success.
                RowSet res = DB.Rows("stockout_split_order_batch_add_empty_pack", new object[] { numVal });
                if (res.Count > 0)
                {
                    ErrorListParams param = new ErrorListParams();
                    param.Title = "添加失败原因";
                    param.Head =new TupleList() { {"src_order_no", "仓储单号"}, {"message", "错误原因"} };
                    param.Rows = res;
                    this.DoModal<ErrorListWindow, ErrorListParams>(null, param);
                }
                else
                {
                    Alert("添加成功！");
                }
            }
            // Cancel below also ends with 1, so the result is the same whichever button closed the
            // dialog.
            EndDialog(1);
        }

        //取消
        [Click("#btn_cancel")]
        private void OnClickCancel()
        {
            EndDialog(1);
        }
    }
}
