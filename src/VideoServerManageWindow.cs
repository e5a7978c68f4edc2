/*
 * Lists video servers for the configured recording plan and opens VideoServerEditWindow to add or
 * change them. OnLoad reads the plan into videoRecordPlan, shows it in a disabled control and runs
 * the first search from the .flat_bar [qp] filters. Add and change both pass the plan to the
 * dialog, and change also passes the checked row's id. The list refreshes only when the dialog
 * returns 1.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/video/video_server_manage.html", Title = "视频服务器管理", Width = 1024, Height = 768)]
    public class VideoServerManageWindow : BaseWindow<object>
    {
	    private int videoRecordPlan ;//视频方案
        protected override void OnLoad()
        {
            videoRecordPlan = RaldeRix.Model.Cache.Config.Get("video_record_plan", 0, false); 
	        Q("#video_record_plan").SetValue(videoRecordPlan).SetState(ElementState.STATE_DISABLED,0);
            OnSearch();
        }

        [Click("#btn_add")]
        private void OnClickAddServer()
        {
			var dic = new Dictionary<String,Object>(); 
			dic["video_record_plan"] = videoRecordPlan;
            if (DoModal<VideoServerEditWindow, Dictionary<String, Object>>(null, dic) == 1)
            {
                Q("#video_server_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg")]
        [DblClickTR("#video_server_list")]
        private void OnClickChgVideoServer()
        {
            // Both the change button and a double-click on a row arrive here. With no checked row,
            // an alert is shown instead of opening the dialog.
            Element e = Q("#video_server_list > tr:checked");
            if (e == null)
            {
                Alert("选择的服务器无效,请重新选择!", false, "云仓WMS");
                return;
            }

			var param = new Dictionary<String, Object>()
			{
				{"serverId", e.RecId()}
			};
			param["video_record_plan"] = videoRecordPlan;
            if (DoModal<VideoServerEditWindow, Dictionary<String, Object>>(null, param) == 1)
            {
                Q("#video_server_list").Xcall("refresh");
            } 
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
	        var param = this.ToQueryParam(".flat_bar", "[qp]");
	        Q("#video_server_list").DbPageBind("sys_video_server_query", param);
        }
    }
}
