/*
 * A window listing split stock-out orders, with a tab strip below showing details of the checked
 * order. On load, the detail list is attached to a query and the order list is searched. Both
 * clicking an order row and switching tabs go through the same handler: it takes the checked row's
 * rec id and rebinds the tabs through OnBindTab. The export button opens ExportStockPackWindow as
 * a modal dialog.
 */
using System;
using Htmlayout;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "stock_out/stockout_sales/stockout_order_split.html", Title = "已拆出库单", Style = Style.WS_OVERLAPPEDWINDOW | Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    public class StockOutOrderSplitWindow : BaseWindow<object>
    {
        #region Window事件
        public StockOutOrderSplitWindow()
        {
        }

        protected override void OnLoad()
        {
            // This is the same query name that OnBindTab later binds with a pack id.
            Q("#stockout_order_pack_detail_list").Xcall("attach", "stockout_split_pack_order_get");

            OnSearch();
        }
        #endregion

        #region 标准事件
        // 查询
        [Click("#btn_search")]
        void OnSearch()
        {
            string q = ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_order_list").DbPageBind("stockout_order_for_pack_query", q);
        }
        #endregion

        #region #stockout_order_list事件
        // 单击已拆出库单单行
        [ClickTR("#stockout_order_list")]
        void OnClickTrStockOutOrderList()
        {
            var checked_tr = Q("#stockout_order_list > tr:checked");
            // If no row is checked, the tab content is left as it was.
            if (checked_tr == null)
                return;
            // This rec id reaches OnBindTab as its pack_id argument.
            var rec_id = checked_tr.RecId();
            // 切换下方标签内容
            BindTab("#bottom_tabs", new Action<string, Element, long>(OnBindTab), rec_id);
        }
        #endregion

        #region #bottom_tabs(下方橱窗标签)事件
        // 切换下方标签时触发
        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Reusing the row handler means a newly expanded tab is filled for the row that is
            // currently checked.
            OnClickTrStockOutOrderList();
        }

        void OnBindTab(string name, Element el, long pack_id)
        {
            // Only the split pack detail tab has a binding, so other tab names fall through and do
            // nothing.
            switch (name)
            {
                case "stockout_order_split_pack_detail":
                    el.Q("#stockout_order_pack_detail_list").DbBind("stockout_split_pack_order_get", pack_id);
                    break;
            }
        }
        #endregion

        void UnLoad()
        {
        }

        [Click("#btn_export")]
        void OnClickBtnExport()
        {
            // The dialog gets no arguments and runs its own search when it loads.
            DoModal("ExportStockPackWindow", null, null);
        }
    }
}
