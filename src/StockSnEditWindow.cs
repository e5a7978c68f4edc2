/*
 * Edits one SN's code and warehouse, opened with recId and status in args. On load it binds the
 * SN's current data and disables saving unless the status is 10, 15 or 20. Saving trims the code,
 * rejects an empty one, calls stock_goods_sn_update and closes with result 1, which the caller
 * treats as success.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using Htmlayout;
using System.Linq;
namespace RaldeRix.Control
{
    [Window(Title = "编辑SN码", View = "stock/sn/stock_sn_edit.html", Style = Style.WS_DLGFRAME, Width = 460, Height = 270)]
    public class StockSnEditWindow : BaseWindow<Dictionary<string, Object>>
    {
        public StockSnEditWindow(){ }

        protected override void OnLoad()
        {
            if(args.Count > 0)
            {
                Q("#sn_info").DbBind("stock_goods_sn_get", args["recId"]);
                int status = args["status"].ToInteger();
                if (status != 10 && status != 15 && status != 20)
                {
                    Q("#btn_save").SetState(ElementState.STATE_DISABLED, 0);
                }
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Opened without arguments, the dialog has nothing to save.
            if(args.Count <= 0)
            {
                return;
            }
            long recId = args["recId"].ToLong();
            int warehouseId= Q("[field='warehouse_id']").IntegerValue;
            string sn = Q("[field='sn']").StringValue.Trim();
            if(String.IsNullOrEmpty(sn))
            {
                Alert("序列号不能为空", false, "仓储管理系统");
                return;
            }
            try
            {
                DB.Exec("stock_goods_sn_update", sn, warehouseId, recId);
            }
            catch (DbException dbex)
            {
        
                // A violation of the UK_stock_goods_sn key is shown as a duplicate-SN message, and
                // the dialog stays open for another try.
                ShowException(dbex, new Dictionary<string, string> { { "UK_stock_goods_sn", "序列号不能重复" } });
                return;
            }
            EndDialog(1);
        }
    }
}
