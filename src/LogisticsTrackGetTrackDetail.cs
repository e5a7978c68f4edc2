/*
 * Lists the logistics tracks whose ids the caller passes in args["ids"] and shows the detail of
 * the clicked one. On load the ids are written to the temporary import store before the paged
 * query runs, so they are in place when the query binds. The get-track button sends the same ids,
 * joined with commas, to an external logistics command together with args["authorization_id"].
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(Title = "物流轨迹查询",
        View = "statistic/sta_send/logistics_track_get_track_detail.html",
        Style = (Style)0x52000000,
        Width = 1024,
        Height = 640
        )]
    class LogisticsTrackGetTrackDetail : BaseWindow<Dictionary<string, object>>
    {
        public LogisticsTrackGetTrackDetail()
        {
        }

        protected override void OnLoad()
        {
            // The window title is replaced only when args holds a non-empty title.
            if (args.ContainsKey("title") && !string.IsNullOrEmpty(args["title"].ToString()))
            {
                SetTitle(args["title"].ToString());
            }

            DB.Exec("sys_import_tmp", JSON.Stringify(args["ids"]));
            Q("#logistics_track_list").DbPageBind("logistics_track_query_by_ids");
        }

        [ClickTR("#logistics_track_list > tr:not(.header)")]
        private void OnClickTrackList()
        {
            Element el = Q("#logistics_track_list>tr:checked");

            if (el == null)
            {
                return;
            }

            Q("#logistics_track_detail").DbBind("logistics_track_detail_get", el.RecId(), 0);
        }

        /// <summary>
        /// 获取轨迹
        /// </summary>
        [Click("#get_track")]
        private void OnClickGetTrack()
        {
            // args["ids"] must be a List<long>, otherwise this cast throws outside the try; ids 3
            // and 7 give the string "3,7".
            string logisticsNoStr = string.Join(",", (List<long>)args["ids"]);

            try
            {
                DB.Exec("sys_ext_cmd", "logistics", "get_logistics_track_detail", args["authorization_id"].ToInteger(), logisticsNoStr);
            }
            catch (Exception ex)
            {
                // A failed command shows its message and skips the success alert.
                Alert(ex.Message);
                return;
            }

            Alert("查询成功");
        }

    }
}
