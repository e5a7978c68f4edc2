/*
 * Shows the export list for the car trip ids passed in args: the ids are staged as JSON through
 * sys_import_tmp, consign_car_manage_export_query then fills the paged list, and the button
 * exports it.
 */
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(Title = "发货车次导出", View = "stock_out/stockout_sales/stock_consign_car_manage_export.html", Width = 1024, Height = 768, Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_DLGFRAME | Htmlayout.Style.WS_TABSTOP)]
    public class ConsignCarManageExportWindow : BaseWindow<List<long>>
    {
        public ConsignCarManageExportWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            DB.Exec("sys_import_tmp", JSON.Stringify(args));//用来给表格传参数
            Q("#consign_car_manage_export_list").DbPageBind("consign_car_manage_export_query");
        }
        [Click("#btn_export_detail")]
        private void OnClickExportDetail()
        {
            ExportListView("#consign_car_manage_export_list");
        }

    }
}
