/*
 * Opens as a dialog that adds to (type 1) or deducts from (type 2) the counts of the owner
 * logistics tickets whose ids the caller passes in args["ids"], using a count and a remark. The
 * ids are sent through sys_import_tmp before the change call runs. Any rows the change returns are
 * shown as failures.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/owner_logistics/owner_logistics_tickets_change.html", Title = "货主物流单数量", Width = 400, Height = 200)]
    class LogisticsTicketsChangeWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // Any type other than 1 or 2 keeps the title from the Window attribute.
            if (args["type"].ToInteger() == 1)
            {
                SetTitle("充值物流单");
            }
            else if (args["type"].ToInteger() == 2)
            {
                SetTitle("扣减物流单");
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            int num = Q("#num").IntegerValue;
            string remark = Q("#remark").StringValue;
            // The change call below is passed only type, count and remark, so the selected ids are
            // sent here, before it runs.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify((List<long>)args["ids"]));
            RowSet info = DB.Rows("owner_logistics_tickets_change", args["type"], num, remark);
            // A non-empty result lists the failed tickets by ticket_name with a message for each.
            if (info.Count > 0)
            {
                ErrorListParams param = new ErrorListParams();
                param.Title = "失败原因";
                param.Head = new TupleList() { { "ticket_name", "单量管理名称" }, { "message", "错误原因" } };
                param.Rows = info;
                this.DoModal<ErrorListWindow, ErrorListParams>(null, param);
            }
            else
            {
                Alert("保存成功！");
            }
            // Ends with 1 even after failures, so the caller's refresh still runs.
            EndDialog(1);
        }
    }
}
