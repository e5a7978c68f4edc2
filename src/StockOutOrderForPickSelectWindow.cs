/*
 * Dialog for choosing stockout orders that belong to a pick list. It searches orders, with the
 * current pick list number prefilled, and lets the user copy checked results into a separate
 * selection list. Entries there can be removed or cleared. On save, the selection is returned
 * through args, grouped by logistics id as a string key, and all ids are also listed under
 * select_order_list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using RaldeRix.Model;
using Htmlayout;

namespace RaldeRix.Control
{
    /// <summary>
    /// 快速分拣出库单据选择（可以分页）
    /// </summary>
    [Window(View = @"stock_out/stockout_sales/stockout_order_select_for_pick.html", Title = "选择分拣单中的出库单",
        Style = Style.WS_OVERLAPPEDWINDOW, Width = 1024, Height = 768)]
    public class StockOutOrderForPickSelectWindow : BaseWindow<Dictionary<string, List<long>>>
    {
        protected override void OnLoad()
        {
            // 页面初始化
            SetTitle("选择要打印的出库单");
            // The pick list number comes from the quick-sort window, and the search runs at once,
            // so the list opens already filtered.
            string picklist_no = StockSalesQuickSortWindow.GetPicklistNo();
            Q("[field='picklist_no']").SetValue(picklist_no, true);
            OnClickSearch();
        }

        /// <summary>
        /// 条件查询
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Query parameters are gathered from [qp] elements inside .flat_bar and used for a
            // paged bind of the result list.
            string strQP = ToQueryParam(".flat_bar", "[qp]");
            Q("#order_list").DbPageBind("stockout_order_sales_query_for_pick", strQP);
        }

        /// <summary>
        /// 选择出库单到已选择列表
        /// </summary>
        [DblClickTR("#order_list > tr:not(.header)")]
        [Command("#mnu_select")]
        private void OnSelectOrders()
        {
            // Only checked result rows are copied. A row whose rec_id is already in the selection
            // list is skipped, so selecting the same order twice never duplicates it.
            Q("#order_list").ForEach(el => {
                long id = el.RecId();
                Element tr = Q("#order_select_list").FindFirst("tr[rec_id=" + id + "]");
                if (tr == null) {
                    // New rows are cloned from a hidden template row. Each gets the source rec_id,
                    // copies of five display fields, and logistics_id as data so it can be grouped
                    // on save.
                    tr = Q("#order_select_list_temp > tr").Clone();
                    Q("#order_select_list").Append(tr, true);
                    tr.SetAttr("rec_id", id.ToInteger(), true);
                    tr.FindFirst("[field='src_oms_no']").SetValue(el.FindFirst("[field='src_oms_no']").GetValue(), true);
                    tr.FindFirst("[field='stockout_no']").SetValue(el.FindFirst("[field='stockout_no']").GetValue(), true);
                    tr.FindFirst("[field='src_order_no']").SetValue(el.FindFirst("[field='src_order_no']").GetValue(), true);
                    tr.FindFirst("[field='picklist_no']").SetValue(el.FindFirst("[field='picklist_no']").GetValue(), true);
                    tr.FindFirst("[field='picklist_seq']").SetValue(el.FindFirst("[field='picklist_seq']").GetValue(), true);
                    tr.SetData("logistics_id", el.GetData("logistics_id", 0));
                }
            }, "tr:checked");
        }

        /// <summary>
        /// 清空已选择列表
        /// </summary>
        [Click("#btn_clear")]
        private void OnClickClearSelect()
        {
            if (!Confirm("确认清空当前已选择单据列表?", "旺店通WMS"))
                return;
            Q("#order_select_list").ListViewClear();
        }

        /// <summary>
        /// 从已选择列表中移除某些单据
        /// </summary>
        [Click("#btn_delete")]
        [DblClickTR("#order_select_list > tr:not(.header)")]
        private void OnClickDeleteSelect()
        {
            Element order_select_list = Q("#order_select_list");
            // Nothing happens when no selection row is checked; the confirmation prompt appears
            // only when at least one is.
            if (order_select_list.FindFirst("tr:checked") == null
                || !Confirm("确认删除当前单据?", "旺店通WMS"))
                return;
            Destroy(S("#order_select_list > tr:checked"));
        }

        /// <summary>
        /// 确定按钮事件
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {

            List<long> lStockoutIDs = new List<long>();
            // Rows (id 11, logistics 3), (12, 3) and (13, 5) give args["3"]=[11,12],
            // args["5"]=[13] and select_order_list=[11,12,13]. A row without logistics_id data
            // falls under key "0", and an id already in a group is not added to it again.
            Q("#order_select_list").ForEach(el =>
            {
                long id = el.RecId();
                int logistics_id = el.GetData("logistics_id", 0);
                if (args.ContainsKey(logistics_id.ToString()))
                {
                    if (!args[logistics_id.ToString()].Contains(id))
                        args[logistics_id.ToString()].Add(id);
                }
                else
                {
                    args[logistics_id.ToString()] = new List<long>() {id};
                }
                lStockoutIDs.Add(id);
                return false;
            }, "tr:not(.header)");
            if (lStockoutIDs.Count <= 0)
            {
                Alert("当前选择单据列表为空!", false, "旺店通WMS");
                return;
            }

            args["select_order_list"] = lStockoutIDs;

            EndDialog((int) IDOK);
        }
    }
}
