/*
 * Shows a goods summary for the stock-in orders passed in as a string argument. Each search stages
 * that argument in the temporary import table and binds the summary query with the filter bar plus
 * the detail and shortage flags. It hides the columns that those flags turn off, then sums the num
 * field of the bound rows into the total.
 */
namespace RaldeRix.Control
{
    using System.Collections.Generic;
    using System.Data;
    using RaldeRix.Model;
    using RaldeRix.Service;
    using CommonUtil;
    using ZedGraph;
    using Htmlayout;

    //货品汇总
    [Window(View = "stock_in/stockin_collect.html", Title = "货品汇总", Style = Style.WS_POPUPWINDOW, Width = 1024, Height = 768)]
    class StockinOrderCollectWindow : BaseWindow<string>
    {
        protected override void OnLoad()
        {
            OnSearch();
        }

        //搜索
        [Click("#btn_search")]
        private void OnSearch()
        {
            bool showDetail = Q("[field='show_detail']").BoolValue;
            bool showShortage = Q("[field='show_shortage']").BoolValue;

            string rmAttr = string.Empty;
            // Unchecked flags hide their columns: with both off the list is
            // "batch_id,expire_date,zone_id,position_no,shortage_num", and with only shortage off
            // it is the last three, without a leading comma.
            if (!showDetail) rmAttr += "batch_id,expire_date";
            if (!showShortage) rmAttr += (string.IsNullOrEmpty(rmAttr) ? string.Empty : ",") + "zone_id,position_no,shortage_num";

            if (showDetail && showShortage)
            {
                S("#goods_list").RemoveAttr("hide_column");
            }
            else
            {
                S("#goods_list").SetAttr("hide_column", rmAttr);
            }

            string param = this.ToQueryParam(".flat_bar", new Dictionary<string, object>(){
                {"show_detail", showDetail},
                {"show_shortage", showShortage}
            }, "[qp]");
            // The import table is refilled right before the bind, which itself receives only the
            // query parameters.
            DB.Exec("sys_import_tmp", new object[] { args });
            this.Q("#goods_list").DbBind("stockin_order_collect", new object[] { param });

            decimal totalNum = 0;
            // The sum runs after DbBind so that it covers the rows just bound; a blank or
            // non-numeric num counts as 0.
            ForEach((element) =>
            {
                totalNum += element.Field("num").GetValue().ToDecimal(0);
            }, "#goods_list>tr:not(.header)");
            this.Q("#total_num").SetValue(totalNum);
        }
    }
}
