/*
 * Shows live performance per employee from a start time that defaults to the beginning of today.
 * Menu commands open detail windows for the checked employee. Four of them go through SkipWindow,
 * which opens StaPerfromOperatorOrderWindow with the employee, the time range and an order type.
 * The adjust-order command opens StaPerfromOperatorAdjustOrderWindow with the same data but no
 * order type.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(Title = "实时绩效", 
            View = "statistic/sta_perform/sta_per_live_view.html",
            Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_BORDER | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_OVERLAPPEDWINDOW,
            Width = 900, Height = 700)]
    public class StaPerfromLiveViewWindow : BaseWindow<object>
    {
        /// <summary>
        /// These numbers are sent as order_type and match the OrderType values that
        /// StaPerfromOperatorOrderWindow switches on, so both enums must be changed together.
        /// </summary>
        enum OrderType
        {
            SALES_TRADE = 1,           //销售出库单
            UNSALES_STOCKOUT_ORDER = 2,//非销售出库单
            STOCKIN_ORDER = 3,         //入库单
            SPLIT_PACK_ORDER = 4       //装箱单
        }

        public StaPerfromLiveViewWindow() 
            : base() 
        { }

        protected override void OnLoad()
        {
            // Only the start time is preset and no defval is stored; the end time keeps whatever
            // the view gives it.
            String ct_from = Session.Now.ToString("yyyy-MM-dd 00:00:00");
            Q("#ct_from").SetValue(ct_from);
            OnClickSearch();
        }

        [Click("#is_show_deleted_employee")]
        private void OnClickShowDeletedEmployee()
        { 
            if (Q("#is_show_deleted_employee").BoolValue == true)
            {
                Q("[qp='employee_id']").DbBindSelect("hr_employee_list3");
            }
            else
            {
                Q("[qp='employee_id']").DbBindSelect("hr_employee_list");
            }
        }

        /// <summary>
        /// Empty override, so unloading does nothing extra here.
        /// </summary>
        protected override void OnUnload() { }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Unlike the other statistic windows here, this search uses a single query and no
            // DB.Protect scope.
            string filter = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#perform_list").DbBind("sta_performance_live_query", filter);
        }

        /// <summary>
        /// 查询员工操作的销售出库数据
        /// </summary>
        [Command("#mnu_operator_stockout_order")]
        private void OnClickOperatorStockoutOrder()
        {
            SkipWindow((int)OrderType.SALES_TRADE);
        }

        /// <summary>
        /// 查询员工操作的非销售出库数据
        /// </summary>
        [Command("#mnu_operator_stockout_order_unsales")]
        private void OnClickOperatorStockoutOrderUnsales()
        {
            SkipWindow((int)OrderType.UNSALES_STOCKOUT_ORDER);
        }

        /// <summary>
        /// 查询员工操作的入库单数据
        /// </summary>
        [Command("#mnu_operator_stockin_order")]
        private void OnClickOperatorStockInOrder()
        {
            SkipWindow((int)OrderType.STOCKIN_ORDER);
        }

        /// <summary>
        /// 查询员工操作的装箱数据
        /// </summary>
        [Command("#mnu_operator_split_pack_order")]
        private void OnClickOperatorSplitPackOrder()
        {
            SkipWindow((int)OrderType.SPLIT_PACK_ORDER);
        }

        private void SkipWindow(int orderType)
        {
            // A checked employee row is required; without one, the user is asked to pick an
            // employee and no window opens.
            Element tr = Q("#perform_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择员工", false);
                return;
            }

            Dictionary<string, Object> p = new Dictionary<string, object>();
            // employee_id comes from the row's data with 0 as the fallback. The time range comes
            // from the current filter fields, so the detail window uses the same range as this
            // list.
            p["employee_id"] = tr.GetData("employee_id", 0);
            p["ct_from"] = Q("[qp='ct_from']").GetValue();
            p["ct_to"] = Q("[qp='ct_to']").GetValue();
            p["order_type"] = orderType;
            DoModal<StaPerfromOperatorOrderWindow, Dictionary<string, Object>>(null, p);
        }
        /// <summary>
        /// 查询员工操作的调整单数据
        /// </summary>
        [Command("#mnu_operator_stock_adjust")]
        private void OnOperatorStockAdjust()
        {
            // Same check and parameters as SkipWindow, but no order_type is sent, because the
            // adjust-order window does not read one.
            Element tr = Q("#perform_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择员工", false);
                return;
            }

            Dictionary<string, Object> p = new Dictionary<string, object>();
            p["employee_id"] = tr.GetData("employee_id", 0);
            p["ct_from"] = Q("[qp='ct_from']").GetValue();
            p["ct_to"] = Q("[qp='ct_to']").GetValue();
            DoModal<StaPerfromOperatorAdjustOrderWindow, Dictionary<string, Object>>(null, p);
        }
    }
}
