/*
 * Lets the user pick one sales trade from a paged, filterable list and hands its id back to the
 * caller in the shared args dictionary under "orderId". The search reads filter values from the
 * "[qp]" inputs in ".flat_bar". It runs once on load and again on each click of the search button.
 * A double-click on a row or the OK button confirms the choice and closes the dialog with IDOK.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;


namespace RaldeRix.Control
{
    [Window(View = "orders/sales/sales_trade_select.html", Title = "订单选择", Width = 960, Height = 640)]
    class SalesTradeSelectWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// This field is only read in this class, so as an int it keeps its default 0, which equals
        /// SrcType.os_task.
        /// </summary>
        private int type;

        protected override void OnLoad()
        {
            Q("#bottom_tabs").SetStyleAttr("display", "none");
            OnClickSearch();    
        }
        protected override void OnUnload()
        {
            
        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            string query = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#trade_list").DbPageBind("sales_trade_query_select", query);
        }

        [DblClickTR("#trade_list")]
        void OnDblClickSelectTradeOk()
        {
            Element sel = Q("#trade_list > tr:checked");
            if (sel == null)
            {
                Alert("请选择订单");
                return;
            }
            long tradeId = sel.RecId();
            // For the os_task case, a trade that already has a linked task needs confirmation.
            // Answering no keeps the window open and leaves args unchanged.
            if (type == (int)SrcType.os_task)  //关联订单
            {
                Row row = DB.Row("oa_task_correlate_sales_trade", tradeId);
                if (row != null && row.Count > 0)
                {
                    if (Confirm("订单:" + row["order_no"].ToString() + "已经存在关联事务，是否继续创建？") == false)
                    {
                        return;
                    }
                }
            }
            // args must be a dictionary supplied by the caller, which reads the chosen id from
            // "orderId" after IDOK.
            args["orderId"] = tradeId;
            EndDialog(IDOK);
        }

        [Click("#btn_ok")]
        void OnClickOK()
        {
            // OK reuses the double-click path only for os_task; for any other type the click does
            // nothing.
            if (type == (int)SrcType.os_task)  //关联订单
            {
                OnDblClickSelectTradeOk();
            }
        }

        enum SrcType
        {
            os_task = 0,
        }
    }
}
