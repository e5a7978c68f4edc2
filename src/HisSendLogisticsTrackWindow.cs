/*
 * Shows historical shipment logistics tracks. A search over the filter bar fills a paged list, and
 * checking a row loads that track's detail and log into the bottom tabs. Every search sends
 * is_history set to 1, whether it is built from the filter bar alone, from the chosen shops, or
 * from an imported list of tracking numbers. The two tab lists are attached to their queries on
 * load. After that, a row click or a tab switch rebinds only the tab shown, through BindTab. Any
 * error list window still held is closed on unload.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(Title = "物流追踪",
        View = "statistic/sta_send/his_send_logistics_track.html",
        Style = (Style)0x52000000,
        Width = 960,
        Height = 640
        )]
    class HisSendLogisticsTrackWindow : BaseWindow<dynamic>
    {
        private ErrorListWindow errorWin;

        public HisSendLogisticsTrackWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#logistics_track_detail").Xcall("attach", "logistics_track_detail_get");
            Q("#logistics_track_log").Xcall("attach", "logistics_track_log_get");
        }

        protected override void OnUnload()
        {
            // Errors from closing the child dialog are swallowed so they never stop this window
            // from unloading.
            try
            {
                if (null != errorWin)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (Exception)
            {
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // GetShopList reads the shop selector. On a null result the first branch runs, and the
            // query gets only the filter-bar values plus is_history.
            Dictionary<string, object> hisShopParams = UtilsFunction.GetShopList(Q("[qp=shop_id]"));
            string paramStr;
            if (null == hisShopParams)
            {
                hisShopParams = new Dictionary<string, object> { { "is_history", 1 } };

                paramStr = ToQueryParam(".flat_bar", new Dictionary<string, object> { { "is_history", 1 } }, "[qp]");
            }
            else
            {
                hisShopParams.Add("is_history", 1);
                paramStr = ToQueryParam(".flat_bar", hisShopParams, "[qp]");
            }
            Q("#send_logistics_track_list").DbPageBind("his_logistics_track_query", paramStr);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // A tab switch reuses the row-click handler, so the newly shown tab is bound for the
            // row that is checked now; with no checked row nothing happens.
            OnClickTrackList();
        }

        [ClickTR("#send_logistics_track_list")]
        private void OnClickTrackList()
        {
            Element el = Q("#send_logistics_track_list>tr:checked");

            if (el == null)
            {
                return;
            }

            long tracktId = el.RecId();

            // BindTab calls OnBindTab with the tab's name and element, and passes the row's record
            // id through as the track id.
            BindTab("#bottom_tabs", OnBindTab, tracktId);
        }

        private void OnBindTab(string name, Element el, long tracktId)
        {
            switch (name)
            {
                case "logistics_track_detail":
                    el.Q("#logistics_track_detail").DbBind("logistics_track_detail_get", tracktId, 1);
                    break;
                case "logistics_track_log":
                    el.Q("#logistics_track_log").DbBind("logistics_track_log_get", tracktId);
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// 通过物流单号批量导入搜索
        /// </summary>
        /// <param name="e"></param>
        [MouseClick("#btn_track_query_by_logistic_nos")]
        private void OnSearchByLogisticsNos(Element e)
        {
            string columnName = "物流单号";

            Dictionary<string, object> outParam = new Dictionary<string, object>();
            outParam["column_name"] = columnName;

            // Result 1 means the import dialog was confirmed and filled params_list in outParam;
            // any other result leaves the list unchanged.
            int ret = DoModal<ExcelColumnImportWindow, Dictionary<string, object>>(null, outParam);
            if (1 == ret)
            {
                // The imported numbers are written to the temporary import store first, so the
                // query that follows, flagged with more_logistics_no, can use them.
                DB.Exec("sys_import_tmp", JSON.Stringify(outParam["params_list"]));

                Q("#send_logistics_track_list").DbPageBind("his_logistics_track_query", ToQueryParam(".flat_bar", new Dictionary<string, object> { { "more_logistics_no", 1 }, { "is_history", 1 } }, "[qp]"));
            }

        }

    }
}
