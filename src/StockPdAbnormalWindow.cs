/*
 * Shows stock-count profit and loss, filtered by a confirm-date range that defaults to the first
 * of this month through today. The #detail checkbox chooses between two queries: one with
 * per-count detail rows and one summary query. Clicking the checkbox only shows or hides the
 * #pder_id filter, so the list keeps its old query until the next search. Double-clicking a row
 * opens CommonDetailWindow as a modal, with parameters built to match the current mode.
 */
using Htmlayout;
using CommonUtil;
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    [Window(
       View = "stock/stock_pd/stock_pd_abnormal.html",
       Title = "盘点盈亏统计",
       Style = Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_OVERLAPPEDWINDOW | Style.WS_POPUPWINDOW,
       Width = 1060,
       Height = 670)]
    class StockPdAbnormalWindow : BaseWindow<Object>
    {
        public StockPdAbnormalWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            // The literal 01 in the format pins the day to the first of the current month.
            string firstDay = Session.Now.ToString("yyyy-MM-01");
            // The same value is also written to defval, so the field's default matches its initial
            // value.
            Q("#pd_affirm_from").SetValue(firstDay, true).SetAttr("defval", firstDay, true);
            string today = Session.Now.ToString("yyyy-MM-dd");
            Q("#pd_affirm_to").SetValue(today, true).SetAttr("defval", today, true);
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qparam = this.ToQueryParam(".flat_bar", "[qp]");

            // The list is rebound only here. Toggling #detail without searching leaves rows from
            // the other query in the list.
            if (Q("#detail").BoolValue)
            {
                Q("#pd_exceed_list").DbPageBind("stock_pd_detail_profit_and_loss", new object[] { qparam });
            }
            else
            {
                Q("#pd_exceed_list").DbPageBind("stock_pd_profit_and_loss", new object[] { qparam });
            }
        }

        [Click("#detail")]
        void OnClickShowDetail()
        {
            var detail = Q("#detail").BoolValue;

            if(detail)
            {
                Q("#pder_id").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#pder_id").SetStyleAttr("display", "none", true);
            }
        }

        [DblClickTR("#pd_exceed_list")]
        void OnDClickExceedList()
        {
            var curRow = Q("#pd_exceed_list > tr:checked");

            // A null row means no row is checked, and nothing opens.
            if (curRow == null)
            {
                return;
            }

            // The count id is read in both modes but used only in detail mode.
            var pdId = curRow.GetData("pd_id", 0);

            Dictionary<string, Object> para = new Dictionary<string, object>();

            // In summary mode, the row's spec_id is added to the current filter-bar parameters, so
            // the detail window keeps the same filters. Detail mode passes only the count id.
            if (!Q("#detail").BoolValue)
            {
                int specId = curRow.GetData("spec_id", 0);
                para["ids"] = this.ToQueryParam(".flat_bar", new Dictionary<string, object>()
			{
				{"spec_id",specId},
			}, "[qp]");
                para["sqls"] = new Dictionary<int, string> { { 0, "stock_pd_goods_detail_specifics" } };
                para["type"] = 2;
                para["title"] = "货品盘点详情";
            }
            else
            {
                para["ids"] = pdId;
                para["title"] = "盘点单详情";
                para["sqls"] = new Dictionary<int, string> { { 0, "stock_pd_detail_specifics" } };
                para["type"] = 2;
            }

            // Both modes pass type 2 and a single query name at index 0. They differ in their ids,
            // title and query.
            DoModal<CommonDetailWindow, Dictionary<string, object>>(null, para, null);
        }
    }
}
