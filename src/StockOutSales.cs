/*
 * Three small outbound-stock windows. The goods summary window defaults its date range to the
 * first of the current month through the end of today, then binds and exports a paged summary. The
 * SN detail window switches both its visible panel and its query on the order-type selector. The
 * print-status dialog takes a list of stockout ids, builds a mask from the chosen logistics status
 * and applies it to all of them in one call.
 */
namespace RaldeRix.Control
{
    using System.Collections.Generic;
    using RaldeRix.Model;
    using RaldeRix.Service;
    using CommonUtil;
    using ZedGraph;
    using Htmlayout;

    //导出货品摘要
    [Window(Title = "导出货品摘要", View = "stock_out/stockout_sales/stockout_sales_detail_goods_summary.html", Style = Style.WS_POPUPWINDOW, Width = 1024, Height = 768)]
    public class ExportGoodsSummaryWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Only the day and time are fixed; a session time on the 17th gives the 1st at
            // 00:00:00 through the 17th at 23:59:59 of that month.
            string curTime = Session.Now.ToString("yyyy-MM-01 00:00:00");
            // The start and end values are also stored as defval, so they act as each field's
            // default.
            Q("[qp='ft_from']").SetValue(curTime).SetAttr("defval", curTime);
            string toTime = Session.Now.ToString("yyyy-MM-dd 23:59:59");
            Q("[qp='ft_to']").SetValue(toTime).SetAttr("defval", toTime);
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string param = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#stockout_sales_list").DbPageBind("stockout_sales_detail_goods_summary", new object[] { param });
        }

        [Click("#btn_export")]
        void OnExport()
        {
            this.ExportListView("#stockout_sales_list");
        }
    }

    //出库SN码明细
    [Window(Title = "出库SN码明细", View = "stock_out/stockout_sales/stock_out_sn_detail.html", Style = Style.WS_POPUPWINDOW, Width = 960, Height = 640)]
    public class StockoutSnDetailWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        /// <summary>
        /// A type change reruns the search, and that search also switches the visible panel.
        /// </summary>
        [SelectChanged("[qp='order_type']")]
        private void OnChangeSrcOrderType()
        {
            OnClickSearch();
        }

        //根据decode组件的内容来显示不同的界面
        private void OnSelectChangedOrderType()
        {
            // Only types 1 and 2 change the panels; any other value leaves both panels as they
            // were.
            int orderType = this.Q("[qp='order_type']").IntegerValue;
            if (orderType == 1)
            {
                Q("#sales_order_info").SetStyleAttr("display", "block", true);
                Q("#unsales_order_info").SetStyleAttr("display", "none", true);
            }
            else if (orderType == 2)
            {
                Q("#sales_order_info").SetStyleAttr("display", "none", true);
                Q("#unsales_order_info").SetStyleAttr("display", "block", true);
            }
            
        }

        //搜索
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The panel switch runs before binding; for types other than 1 or 2 the grid is not
            // rebound and keeps its previous rows.
            OnSelectChangedOrderType();
            int orderType = this.Q("[qp='order_type']").IntegerValue;
            string param = this.ToQueryParam(".flat_bar", "[qp]");
            if (orderType == 1)
            {
                this.Q("#goods_sn_detail_list").DbPageBind("stockout_order_sales_detail_sn_query", new object[] { param });
            }
            else if (orderType == 2)
            {
                this.Q("#goods_sn_detail_list").DbPageBind("stockout_order_unsales_detail_sn_query", new object[] { param });
            }
        } 
    }

    //打印状态设置
    [Window(View = "stock_out/stockout_unsales/stockout_print_status.html", Title = "打印状态设置", Style = Style.WS_DLGFRAME, Width = 600, Height = 300)]
    class StockUnSalesPrintStatusWindow : BaseWindow<List<long>>
    {
        protected override void OnLoad()
        {
        }

        [Click("#btn_ok")]
        private void OnClickOK()
        {
            // Any checked value of 0 or more sets bit 16, while a negative value leaves the mask
            // at 0 and triggers the alert below.
            int logistics_status = Q("[name=logistics_status]:checked").AttrInt("value", 0);
            int mask = 0;

            if (logistics_status >= 0)
            {
                mask |= 16;
            }

            if (mask == 0)
            {
                Alert("至少要修改一种单据打印状态", false);
                return;
            }

            // The ids from the window argument are imported into a parameter string and updated in
            // one call, and the dialog closes with IDOK only after that call returns.
            string ids = DB.ImportArray(args);
            DB.Exec("stockout_unsales_print_set", new Dictionary<string, object>{ {"ids", ids}, {"mask", mask}, {"logistics_status", logistics_status} });
            EndDialog(IDOK);
        }
    }
}
