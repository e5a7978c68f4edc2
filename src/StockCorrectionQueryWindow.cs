/*
 * Browses stock correction orders in a paged, filterable list whose checked row binds its details
 * into a bottom tab. A menu command changes the sync state of the selected orders. That command
 * requires all selected orders to share one owner and stages their ids in sys_import_tmp. It then
 * runs stock_correction_chg_sync with the chosen state and that owner, and opens an error list for
 * orders that failed. The error window is kept in a field so OnUnload can close it when this
 * window unloads.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control
{
    [Window(Title = "纠错单管理", View = "stock/stock_correction/stock_correction_query.html", Style = Style.WS_DLGFRAME, Width = 960, Height = 640)]
    class StockCorrectionQueryWindow : BaseWindow<Dictionary<string, Object>>
    {
        /// <summary>
        /// Holds the error list last opened by OnChgSync; it is null until then and is cleared
        /// again on unload.
        /// </summary>
        private ErrorListWindow errorWin;
        
        public StockCorrectionQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#order_detail_list").Xcall("attach", "stock_correction_detail_get");            
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            // A DbException from closing the error window is swallowed so it cannot stop the field
            // from being cleared.
            try
            {
                if (errorWin != null)
                    errorWin.EndDialog(1);
            }
            catch (DbException dbex)
            {
                //ignore
            }
            errorWin = null;
        }


        [Click("#btn_search")]
        private void OnClickSearch()
        {
            string qp = ToQueryParam(".flat_bar", "[qp]");
            Q("#order_list").DbPageBind("stock_correction_query", qp);
        }

        [ClickTR("#order_list")]
        private void OnClickOrderList()
        {
            Element tr = Q("#order_list>tr:checked");
            if (tr == null)
                return;
            // The rec id is narrowed to int to fit OnBindTab's orderId.
            int id = (int)tr.RecId();
            BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), id);
        }

        private void OnBindTab(string name, Element el, int orderId)
        {
            switch (name)
            {
                case "order_detail":
                    el.Q("#order_detail_list").DbBind("stock_correction_detail_get", orderId);
                    break;
                default:
                    break;
            }
        }

        //修改回传状态
        [Command("#mnu_chg_sync > li")]
        private void OnChgSync(Element e)
        {
            List<long> listId = Q("#order_list").SelectedRowsId(false);
            int selOrderCount = listId.Count;
            if (selOrderCount == 0)
            {
                Alert("请选择要修改的纠错单", false, "仓储管理系统");
                return;
            }
            bool differentOwnerFlag = false;
            // The owner of the row SelectedRow returns becomes the reference, and every checked
            // non-header row is compared with it; for example, owners 5, 5, 7 set the flag.
            int firstOwnerId = Q("#order_list").SelectedRow().GetData("owner_id", 0);
            ForEach((Element tr) => {
                if (firstOwnerId != tr.GetData("owner_id", 0))
                    differentOwnerFlag = true;
            }, "#order_list > tr:checked:not(.header)");

            if (differentOwnerFlag)
            {
                Alert("所选单据货主不一致，请重新选择", false, "仓储管理系统");
                return;
            }

            if (!Confirm("确定要修改回传状态吗？", "仓储管理系统"))
                return;

            // Menu items give an int from their value attribute; any other element passes its raw
            // value.
            object status = e.TagName == "li" ? (object)e.AttrInt("value", 0) : e.GetValue();
            DB.Exec("sys_import_tmp", JSON.Stringify(listId));
            // The procedure works on the staged ids, and each returned row is an order that could
            // not be changed.
            RowSet errRows = DB.Rows("stock_correction_chg_sync", status, firstOwnerId);
            if (errRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this,
                    new ErrorListParams
                    {
                        Title = "纠错单修改回传状态错误列表",
                        Key = "rec_id",
                        Head = new TupleList() { 
                            { "correction_no", "纠错单" },
                            { "error", "错误原因" }
                        },
                        Rows = errRows
                    });
            }

            // Refreshed even after errors so the orders that did change show it.
            Q("#order_list").Xcall("refresh");
        }
    }
}
