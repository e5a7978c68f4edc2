/*
 * Shows the goods lines of one stockout order. The header comes from the first row, each row is
 * cloned into the goods list, and totals of quantity and unpicked quantity are displayed.
 */
using System.Collections.Generic;
using CommonUtil;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    [Window(View = @"stock_out/stockout_sales/stock_sales_sort_detail.html", Title = "出库单详情", Style = Style.WS_OVERLAPPEDWINDOW, Width = 1100, Height = 600)]
    class StockSalesSortDetailWindow : BaseWindow<List<Row>>
    {
        protected override void OnLoad()
        {
            // args must hold at least one row, because the stockout number and pick sequence are
            // read from its first element.
            string stockout_no = args[0]["stockout_no"].ToString();
            Q("#stockout_no").SetValue(stockout_no, true);
            string picklist_seq = args[0]["picklist_seq"].ToString();
            Q("#picklist_seq").SetValue(picklist_seq, true);
            decimal stock_num = 0;
            decimal un_pick_num = 0;
            Element goods_list = Q("#goods_list");
            Element tr_temp = Q("#goods_list_temp >tr");
            foreach (Row row in args)
            {
                stock_num += row["num"].ToDecimal(0);
                un_pick_num += row["un_pick_num"].ToDecimal(0);
                Element clone = tr_temp.Clone();
                // Rows with num 3/un_pick 1 and num 2/un_pick 0 give totals of 5 and 1, and only
                // the first row gets the un_pick attribute.
                if (row["un_pick_num"].ToDecimal(0) > 0)
                {
                    clone.SetAttr("un_pick", 1, true);
                }
                clone.AppendTo(goods_list, true).Bind(row);
            }
            Q("#total_num").SetValue(stock_num,true);
            Q("#total_un_pick_num").SetValue(un_pick_num,true);

            // Focus moves to the OK button from a 10 ms timer, which runs after OnLoad has
            // returned.
            Window.SetTimeout(()=> { Q("#btn_ok").SetState(ElementState.STATE_FOCUS); }, 10);

        }
        [Click("#btn_ok")]
        private void OnClickOk()
        {
            EndDialog((int)IDOK);
        }

 
    }
}
