/*
 * Lists tracking numbers for returned goods, filtered by the flat bar, and loads the list on open
 * and on every search. Add opens the edit dialog and refreshes the list only when the dialog
 * returns 1. Unpack sends the selected row ids to a database call and then refreshes the list.
 */
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(View = "stock_in/refund_logistics_mgr.html", Title = "退货物流单号管理",
        Style = Style.WS_MAXIMIZEBOX | Style.WS_MINIMIZEBOX | Style.WS_THICKFRAME,
        Width = 700, Height = 350)]
    class RefundLogistiscsWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            string query = ToQueryParam(".flat_bar");

            Q("#logistics_list").DbPageBind("stock_refund_logistics_query", query);
        }

        [Click("#btn_add")]
        void OnBtnAdd()
        {
            // 1 is the code the edit dialog closes with after a successful save; any other result
            // leaves the list unchanged.
            int code = DoModal("RefundLogisticsEditWindow");
            if (code == 1)
                Q("#logistics_list").Xcall("refresh");
        }

        [Click("#btn_unpack")]
        void OnBtnUnpack()
        {
            var idList = Q("#logistics_list").SelectedRowsId();
            // With nothing selected, the user gets a warning and the database is not called.
            if (idList.Count == 0)
            {
                Alert("请选择单据", false, "仓储管理系统");
                return;
            }

            string ids = DB.ImportArray(idList);
            DB.Exec("stock_refund_logistics_unpack", ids);
            Q("#logistics_list").Xcall("refresh");
        }
    }
}
