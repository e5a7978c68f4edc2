/*
 * Shows how one consumable's stock changed over a date range, with separate tabs for stock-in,
 * stock-out and all changes. OnLoad reads consume_id from the argument dictionary into consumeId,
 * which every later query reuses. Searching, expanding a tab or changing the owner all run
 * OnClickSearch. That method hands the toolbar's [qp] parameters to BindTab, and OnBindTab adds
 * the tab's change type and the consume id before binding the history query. Double-clicking a row
 * opens the matching stock-in or stock-out window as a modal.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using ZedGraph;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RaldeRix.Control
{
    /// <summary>
    /// 耗材品库存变化
    /// </summary>
    [Window(View = "consume/consume_stock_change.html",
        Style = (
        Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_VISIBLE), Title = "耗材品库存变化", Width = 900, Height = 600)]
    public class ConsumeStockSpecChangeWindow : BaseWindow<Dictionary<String, object>>
    {
        /// <summary>
        /// Set once in OnLoad and read by OnBindTab, so it must hold the id before any search runs.
        /// </summary>
        private int consumeId;

        //界面加载
        protected override void OnLoad()
        {
            consumeId = args["consume_id"].ToInteger();
            // A zero id shows an alert and returns before the dates, the info panel and the first
            // search are set up.
            if (consumeId == 0)
            {
                Alert("选择耗材品有误!");
                return;
            }
            // Start date is the first day of the current month and end date is today; on the 17th
            // the range runs from the 1st to the 17th.
            String date = Session.Now.ToString("yyyy-MM-01");
            Q("#start_date").SetValue(date, true).SetAttr("defval", date);
            date = Session.Now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(date, true);

            Q("#consume_info").Bind("consume_goods_get", consumeId);

            //查询
            OnClickSearch();
        }

        //查询
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            String queryParams = this.ToQueryParam(".flat_bar", "[qp]");

            BindTab("#bottom_tabs", OnBindTab, queryParams);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            OnClickSearch();
        }

        /// <summary>
        /// Maps the tab name to a change type and a list selector; an unknown name returns without
        /// binding. For the stock-out tab, the string gets ";" plus type set to the OUT value and
        /// consume_id, and "consume_change_history_query" is bound to #consume_out_change_list. The
        /// all tab passes -1 as the type.
        /// </summary>
        private void OnBindTab(String name, Element el, String queryParams)
        {
            int changeType = 0;
            String elName = string.Empty;
            switch (name)
            {
                case "consume_in_change_list":
                    changeType = (int)ConsumeIOType.IN;
                    elName = "#consume_in_change_list";
                    break;
                case "consume_out_change_list":
                    changeType = (int)ConsumeIOType.OUT;
                    elName = "#consume_out_change_list";
                    break;
                case "consume_all_change_list":
                    changeType = -1;
                    elName = "#consume_all_change_list";
                    break;
                default:
                    return;
            }
            queryParams += ";" + ToQueryParam(new Dictionary<String, object>() {
                 { "type", changeType },
                 { "consume_id", consumeId },
             });
            Q(elName).DbPageBind("consume_change_history_query", queryParams);
        }

        //双击库存变动详情
        [DblClickTR("#consume_in_change_list,#consume_out_change_list,#consume_all_change_list")]
        private void OnDclickStockChange()
        {
            // Chooses the list from the selected panel's type attribute, not from the clicked
            // element.
            Element current = Q(".panel[selected]");
            Element trEl;
            switch (current.AttrInt("type"))
            {
                case (int)ConsumeIOType.IN:
                    trEl = Q("#consume_in_change_list > tr:checked");
                    break;
                case (int)ConsumeIOType.OUT:
                    trEl = Q("#consume_out_change_list > tr:checked");
                    break;
                case (int)ConsumeIOType.ALL:
                    trEl = Q("#consume_all_change_list > tr:checked");
                    break;
                default:
                    return;
            }

            if (trEl == null)
            {
                return;
            }
            // Missing data falls back to 0. Any type other than the IN value, including 0, opens
            // the stock-out window.
            int type = trEl.GetData("type", 0);
            int consumeioId = trEl.GetData("consumeio_id", 0);

            if (type == (int)ConsumeIOType.IN)
            {
                Dictionary<String, long> item = new Dictionary<string, long>() { { "consumeinId", consumeioId } };
                DoModal<ConsumeStockInWindow, Dictionary<String, long>>(null, item);
            }
            else
            {
                Dictionary<String, long> item = new Dictionary<string, long>() { { "consumeoutId", consumeioId } };
                DoModal<ConsumeStockOutWindow, Dictionary<String, long>>(null, item);
            }

        }

        //切换货主
        [SelectChanged("#owner_list")]
        private void OnOwnerChange()
        {
            OnClickSearch();
        }

    }
}
