/*
 * Dialog that adds logistics companies to one owner logistics ticket. It lists the companies for
 * args owner_id and turns the chosen comma-separated ids into longs. It sends those ids through
 * sys_import_tmp and then inserts the details for owner_id and ticket_id. Rows that the insert
 * returns are shown as failures.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/basic/owner_logistics/owner_logistics_select_logistics.html", Title = "选择物流公司", Width = 400, Height = 200)]
    class SelectLogisticsWindow : BaseWindow<Dictionary<string, object>>
    {

        protected override void OnLoad()
        {
            Q("#logistics_id").DbBindSelect("cfg_logistics_list_by_owner_id", args["owner_id"]);
        }



        [Click("#btn_save")]
        void OnClickSave()
        {
            string logisticsIds = Q("#logistics_id").StringValue;
            // Nothing chosen gives an empty string, and the dialog stays open.
            if (logisticsIds == string.Empty)
            {
                Alert("请选择物流公司");
                return;
            }
            // A value of "3,7" yields the ids 3 and 7.
            List<string> list = new List<string>(logisticsIds.Split(','));
            List<long> lgIds = new List<long>();
            foreach (string id in list)
            {
                lgIds.Add(id.ToLong());
            }
            // The insert below takes only owner_id and ticket_id, so the chosen ids are sent here
            // first.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(lgIds));
            RowSet info = DB.Rows("owner_logistics_ticket_detail_insert", args["owner_id"], args["ticket_id"]);
            if (info.Count > 0)
            {
                ErrorListParams param = new ErrorListParams();
                param.Title = "失败原因";
                param.Head = new TupleList() { { "logistics_name", "名称" }, { "message", "错误原因" } };
                param.Rows = info;
                this.DoModal<ErrorListWindow, ErrorListParams>(null, param);
            }
            else
            {
                Alert("保存成功！");
            }
            // Ends with 1 even when some companies failed, so OwnerLogisticsTicketsWindow still
            // refreshes its detail list.
            EndDialog(1);
        }
    }
}
