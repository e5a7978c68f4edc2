/*
 * Lists electronic waybill numbers page by page and offers two bulk actions on the checked rows:
 * recycling and manual voiding. Each action first checks every checked row's status from its data
 * and stops with a message if any row fails. It then sends the selected ids through sys_import_tmp
 * before calling the database. Afterwards the selected rows are refreshed through
 * RefreshSelectedTrades instead of reloading the page.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// [页面] 电子面单号管理
    /// </summary>
    [Window(Title = "电子面单号管理", View = "stock_out/stockout_sales/stockout_eorder/stock_logistics_no_mgr.html", Style = Htmlayout.Style.WS_THICKFRAME, Width = 900, Height = 700)]
    class StockLogisticsNoMgrWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#logistics_no_list").DbPageBind("stock_logistics_no_mgr", qp);
        }

        [Command("#mnu_li_logistics_recyle")]
        void OnCmdLogisticsNoRecyle()
        {
            string error_msg = string.Empty;
            Q("#logistics_no_list").ForEach((Htmlayout.Element element) =>
            {
                int status = element.GetData("status", 0);
                // Only status 5 may be recycled. The return leaves just this row's callback, while
                // error_msg stays set and stops the action after the loop.
                if (status != 5)
                {
                    error_msg = "只有待回收的物流单号才可以回收";
                    return;
                }
            }, ":root > tr:checked:not(.header)");
            if (error_msg.Length != 0)
            {
                Alert(error_msg, false, "旺店通WMS");
                return;
            }
            List<long> recIds = Q("#logistics_no_list").SelectedRowsId();
            DB.Exec("sys_import_tmp", JSON.Stringify(recIds));
            // The same ids also go to the extension command as a comma-joined string; for example,
            // [3, 8] becomes "3,8".
            string rec_ids = string.Join(",", recIds);
            try
            {
                Row row = DB.Row("sys_ext_cmd", "logistics", "cancel_waybill", rec_ids);
            }
            catch (DbException e)
            {
                // On failure the rows are not refreshed, so the list keeps showing their earlier
                // state.
                Alert(e.Message, false, "旺店通WMS");
                return;
            }

            RefreshSelectedTrades();
        }

        [Command("#mnu_li_logistics_Invalid")]
        void OnCmdSetInvalid()
        {
            bool IsInvalid = false;
            string error_msg = string.Empty;
            Q("#logistics_no_list").ForEach((Htmlayout.Element element) =>
            {
                int status = element.GetData("status", 0);
                // Only status 0 may be voided; IsInvalid records that at least one checked row
                // failed.
                if (status != 0) {
                    error_msg = "只有待使用状态才可以手动作废";
                    IsInvalid = true;
                    return;
                }
            }, ":root > tr:checked:not(.header)");
            if (IsInvalid)
            {
                Alert(error_msg, false, "旺店通WMS");
                return;
            }

            List<long> recIds = Q("#logistics_no_list").SelectedRowsId();
            DB.Exec("sys_import_tmp", JSON.Stringify(recIds));
            DB.Exec("stock_logistics_no_set_invalid");

            RefreshSelectedTrades();
        }

        void RefreshSelectedTrades()
        {
            // Both actions end here, refreshing the selected rows of #logistics_no_list through
            // RebindSelected with rec_id as the key.
            RebindSelected("#logistics_no_list", "stock_logistics_mgr_cur_select", "rec_id", "stock_logistics_no_mgr");
        }
    }
}
