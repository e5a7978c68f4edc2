/*
 * Lists recorded videos for the configured recording plan, and lets the user play, download,
 * replay, stop replay, upload, delete and annotate the checked rows. OnLoad reads the plan into
 * videoRecordPlan, attaches the list and runs OnClickSearch. OnClickSearch picks the query and the
 * visible index options from the order-type selector. Row actions read server_id, file_name,
 * channel_id and the created and time fields from the checked row. Rows with a positive server_id
 * go through a per-server client cache; other rows are read from the local temp folder. Bulk
 * actions first stage the selected row ids with sys_import_tmp, then run a second statement.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;
using static RaldeRix.Model.LDB;

namespace RaldeRix.Control{
   [Window(View = "setting/video/video_manage.html", Title = "视频管理", Width = 1024, Height = 768)]
	public class VideoManageWindow : BaseWindow<object>
	{
		/// <summary>
		/// Selects where GetVideoPath looks for a local file: SUCCESS uses the temp folder itself,
		/// and FAILS tries its fails subfolder first, then falls back to the temp folder.
		/// </summary>
		private enum PATH : int
		{
			SUCCESS=0,
			FAILS
		}

	    /// <summary>
	    /// Read once in OnLoad and used by OnClickPlayVideo; OnClickSearch and OnInitPopupMenu read
	    /// the plan back from the #video_record_plan control instead.
	    /// </summary>
	    private int videoRecordPlan ;//视频方案
	    /// <summary>
	    /// Set when a delete reports failures; OnUnload closes it if it is still set.
	    /// </summary>
	    private ErrorListWindow errorWin =null;
	    /// <summary>
	    /// Client objects keyed by server id, filled lazily by getHikvisionInstance. A client is
	    /// reused once it has been created, but a failed creation is not stored, so it is tried
	    /// again on the next action.
	    /// </summary>
	    private Dictionary<int,HikvisionVideo> hikvisionVideoMap = null;
	    /// <summary>
	    /// Client used by the most recent download, playback or stop action; OnUnload sets it to
	    /// null.
	    /// </summary>
	    private HikvisionVideo hikvisionVideo = null;

	    protected override void OnLoad()
	    {
            // A missing setting yields plan 0.
            videoRecordPlan = RaldeRix.Model.Cache.Config.Get("video_record_plan", 0, false); 
	        // The control shows the plan but is disabled, so the user cannot change it; the other
	        // handlers read it back from here.
	        Q("#video_record_plan").SetValue(videoRecordPlan).SetState(ElementState.STATE_DISABLED,0);
		    hikvisionVideoMap = new Dictionary<int,HikvisionVideo>();
	        Q("#video_list").Xcall("attach","video_query");
		    // The first search fills the list using whatever order type the selector starts with.
		    OnClickSearch();
	    }
        
	    /// <summary>
	    /// Returns the cached client for serverId, creating and caching one on first use. A
	    /// serverId of 0 returns null with no alert. If the constructor throws, the message is
	    /// alerted and null is returned without caching, so callers only need a null check.
	    /// Example: two playbacks on server 7 share one client, but if the first creation for
	    /// server 7 throws, the next call tries again.
	    /// </summary>
	    private HikvisionVideo getHikvisionInstance(int serverId = 0) 
		{
			if (serverId == 0) {
				return null;
			}
			if (hikvisionVideoMap.ContainsKey(serverId)) {
				return hikvisionVideoMap[serverId];
			}
			try {
				hikvisionVideoMap[serverId] = new HikvisionVideo(this,serverId);
			}catch( Exception e) {
                Alert(e.Message, false, "云仓WMS");
				return null;
			}
			return hikvisionVideoMap[serverId];
		}


	    protected override void OnUnload()
	    {
	        // Closes any open error list with result 1; a DbException from EndDialog is swallowed
	        // so unloading still finishes.
	        try
	        {
	            if (errorWin != null)
	                errorWin.EndDialog(1);
	        }
	        catch (DbException)
	        {
	        }
	        // Only the error window and the last client reference are dropped; the per-server
	        // cache is left as it is.
	        errorWin = null;
		    //停止回放事件
		    hikvisionVideo=null;
	    }
	
	    //选项变化事件
	    [SelectChanged("[qp='order_type']")]
	    private void OnSelectChangedOrderType()
	    {
	        // Resets the index selector to 0 and clears the key before searching, because the set
	        // of visible index options depends on the order type.
	        Q("[qp='index']").SetValue(0);
	        Q("[qp='key']").SetValue(String.Empty);  
	        OnClickSearch(); //内部的查询

	    }

	    [Click("#btn_search")]
	    private void OnClickSearch()
	    {
	        // Parameters are taken from the [qp] controls inside .flat_bar before the option
	        // visibility below is changed.
	        var param = this.ToQueryParam(".flat_bar", "[qp]");
		    int modelType = Q("[qp='order_type']").IntegerValue;
			// Order types 1, 2 and 4 show index options 1, 2, 3, 5 and 6 and use
			// stockout_order_video_query. Type 3 shows only options 3 and 4 and uses
			// smart_refunt_video_query. Type 5 shows options 1 and 3 and uses
			// stockout_order_video_query. Any other type changes no options and binds nothing, so
			// the list keeps its previous contents.
			if (modelType == 1 || modelType == 2 || modelType == 4)
			{
		        Q("[qp='index']").Q("option[value='1']").SetStyleAttr("display", "block");
		        Q("[qp='index']").Q("option[value='2']").SetStyleAttr("display", "block");
		        Q("[qp='index']").Q("option[value='3']").SetStyleAttr("display", "block");
                Q("[qp='index']").Q("option[value='4']").SetStyleAttr("display", "none");			
		        Q("[qp='index']").Q("option[value='5']").SetStyleAttr("display", "block");
		        Q("[qp='index']").Q("option[value='6']").SetStyleAttr("display", "block");
		        Q("#video_list").DbPageBind("stockout_order_video_query", param );
			}
			else if (modelType == 3) {
		        Q("[qp='index']").Q("option[value='1']").SetStyleAttr("display", "none");
		        Q("[qp='index']").Q("option[value='2']").SetStyleAttr("display", "none");
		        Q("[qp='index']").Q("option[value='3']").SetStyleAttr("display", "block");
                Q("[qp='index']").Q("option[value='4']").SetStyleAttr("display", "block");
		        Q("[qp='index']").Q("option[value='5']").SetStyleAttr("display", "none");
		        Q("[qp='index']").Q("option[value='6']").SetStyleAttr("display", "none");
		        Q("#video_list").DbPageBind("smart_refunt_video_query", param );
			}
			else if (modelType == 5) {
		        Q("[qp='index']").Q("option[value='1']").SetStyleAttr("display", "block");
		        Q("[qp='index']").Q("option[value='2']").SetStyleAttr("display", "none");
		        Q("[qp='index']").Q("option[value='3']").SetStyleAttr("display", "block");
                Q("[qp='index']").Q("option[value='4']").SetStyleAttr("display", "none");
		        Q("[qp='index']").Q("option[value='5']").SetStyleAttr("display", "none");
		        Q("[qp='index']").Q("option[value='6']").SetStyleAttr("display", "none");
		        Q("#video_list").DbPageBind("stockout_order_video_query", param);
			}
			// Under plan 1 the file-size and full-file-name columns are hidden and the time column
			// is relabelled as an end time. For other plans the columns are left as they are.
			int videoRecordPlan = Q("[qp='video_record_plan']").IntegerValue;
			if (videoRecordPlan == 1) {
				S("[hf='file_size']").SetStyleAttr("display", "none");
		        S("[hf='full_file_name']").SetStyleAttr("display", "none");
                Q("[hf='time']").SetText("结束时间");
			}
		}

        /**
        * 下载录像记录
        */
        [Command("#mnu_download_video")]
        private void OnCommondDownloadVideo()
        {
        	// Acts on the first checked non-header row. The download goes through the server
        	// client, so a row without a positive server_id is rejected here.
        	Element download = Q("#video_list >tr:checked:not(.header)");
        	int server_id = download.GetData("server_id", 0);
		    if (server_id <= 0)
		    {
				Alert("播放失败，视频未成功上传至服务器", false, "云仓WMS");
                return;
		    }
		    String filepath = GetDownloadFilePath(download);
		    int serverId = download.GetData("server_id", 0);
		    try {
		    	// A null client means the server id was 0, or creation failed and was already
		    	// alerted, so the handler returns quietly.
		    	hikvisionVideo = getHikvisionInstance(serverId);
                if(hikvisionVideo == null)
		        {
		        	return;
		        }
                // The progress area is shown before Download starts. OnProgress hides it when
                // progress reaches 100, and the catch hides it on an exception.
                Q("#progress_div").SetStyleAttr("display", "block");
		        // Passes the created and time fields as the same start and end pair that playback
		        // uses, together with the target path, the channel and OnProgress as the callback.
		        hikvisionVideo.Download(download.Field("created").StringValue,download.Field("time").StringValue,filepath, download.GetData("channel_id", 0), OnProgress);
		     }catch(Exception e){
				 Alert(e.Message, false, "云仓WMS");
				 HideProgress();
		     }
        }

        /// <summary>
        /// Download callback: each value moves the bar, and only exactly 100 also reports
        /// completion and resets the bar.
        /// </summary>
        private void OnProgress(int pos)
        {
			Q("#progress").SetValue(pos);
			if (pos == 100) 
			{
				Alert("下载完成", false, "云仓WMS");
                HideProgress();
			}
		}

		private void HideProgress()
		{
			// Hides the area and resets the bar to 0, so the next download starts from empty.
			Q("#progress_div").SetStyleAttr("display", "none");
			Q("#progress").SetValue(0);
		}

        //选择视频需要下载到的文件路径
        private String GetDownloadFilePath(Element element)
		{
			// Uses the video_tmp_path setting, falling back to VideoUtils.GetCurPath() when that
			// setting is empty.
			String filepath = Cfg.Get("video_tmp_path", string.Empty);
			if(string.IsNullOrEmpty(filepath))
			{
				filepath = VideoUtils.GetCurPath();
			}
		  	// The name is order_no, a dash, then the time field with spaces, colons and dashes
		  	// removed. For example, order A1 with time 10:20:30 gives A1-102030.mp4 in that
		  	// folder.
		  	String fileName = element.Field("order_no").StringValue +"-"+ element.Field("time").StringValue.Replace(" ", string.Empty).Replace(":", string.Empty).Replace("-", string.Empty);
			return filepath + "\\" + fileName + ".mp4";
		}


        //播放录像弹出的菜单中播放按钮不可用时，右键弹出列表中的菜单项也要不可用
        [UpdatePopupUI("#ctx_menu")]
        private void OnInitPopupMenu(Element e)
        {
        	// Runs as the context menu opens. Plan 1 disables the local-file items (play, open
        	// folder, delete, upload) and enables the server items (download, playback, stop
        	// playback); plan 0 does the reverse. Any other plan leaves every item in its previous
        	// state.
        	int videoRecordPlan = Q("[qp='video_record_plan']").IntegerValue;
        	if (videoRecordPlan == 1) {
		        Q("#mnu_play_video").SetState(ElementState.STATE_DISABLED, 0);
		       	Q("#mnu_open_folder").SetState(ElementState.STATE_DISABLED, 0);
		       	Q("#mnu_delete").SetState(ElementState.STATE_DISABLED, 0);
		       	Q("#mnu_upload_video").SetState(ElementState.STATE_DISABLED, 0);
		       	Q("#mnu_download_video").SetState(0, ElementState.STATE_DISABLED);
		       	Q("#mnu_playback_video").SetState(0, ElementState.STATE_DISABLED);
		       	Q("#mnu_stop_playback_video").SetState(0, ElementState.STATE_DISABLED);
        	} else if (videoRecordPlan == 0) {
				Q("#mnu_play_video").SetState(0, ElementState.STATE_DISABLED);
				Q("#mnu_open_folder").SetState(0, ElementState.STATE_DISABLED);
				Q("#mnu_delete").SetState(0, ElementState.STATE_DISABLED);
				Q("#mnu_upload_video").SetState(0, ElementState.STATE_DISABLED);
				Q("#mnu_download_video").SetState(ElementState.STATE_DISABLED, 0);
				Q("#mnu_playback_video").SetState(ElementState.STATE_DISABLED, 0);
				Q("#mnu_stop_playback_video").SetState(ElementState.STATE_DISABLED, 0);
        	}
        }

        //修改备注
        [Command("#mnu_set_remark")]
        private void OnClickSetRemark()
        {
            // At least one row must be selected. The dialog is prefilled from the first checked
            // row only, but the saved remark is applied to every selected id.
            var selectRowsIds = Q("#video_list").SelectedRowsId(); 
            if (selectRowsIds.Count == 0)
            {
                Alert("请选择要修改备注的视频", false, "云仓WMS"); 
                return;
            }
            Element e = Q("#video_list >tr:checked:not(.header)");
            var param = new Dictionary<String, Object>
            {
                {"title","视频备注"},
                {"message", e.Field("remark").StringValue}
            };
            // On result 1 the ids are staged, and video_remark_update runs with param["message"],
            // which VideoRemarkWindow writes when saving; the list is then searched again. Any
            // other result leaves the data untouched.
            if (DoModal<VideoRemarkWindow, Dictionary<String, Object>>(null, param) == 1)
            {
		        DB.Exec("sys_import_tmp", JSON.Stringify(selectRowsIds)); 
		        DB.Exec("video_remark_update",param["message"]); 
		        OnClickSearch();
            }
        }

        //获取视频路径,0成功视频,1失败视频
        private String GetVideoPath(int type = (int) PATH.SUCCESS)
        {
			// Resolves a local path for the first checked row, or string.Empty when none is found.
			// Without a server id, SUCCESS looks for <tmp>\<file_name>.mp4 and FAILS for
			// <tmp>\fails\<file_name>.mp4, with the temp path defaulting to ".". With a server id,
			// VideoUtils.DownloadVideo fetches the file using the server row's host, user,
			// password and port.
			Element video = Q("#video_list > tr:checked:not(.header)");
			String filename = video.GetData("file_name", string.Empty);
			int serverId = video.GetData("server_id", 0);
            int filesize = video.GetData("file_size", 0);
            String path = string.Empty;
			if (serverId <= 0) {
				if (type == (int)PATH.SUCCESS) {
					path = Cfg.Get("video_tmp_path", ".") + "\\"+filename+".mp4";
				}else{
					path = Cfg.Get("video_tmp_path", ".") + "\\fails\\" +filename+".mp4";
				}
				if (!Utils.ExistsFile(path)) {
					path = string.Empty;
				}
				// FAILS example: if v1.mp4 is not in <tmp>\fails but exists as <tmp>\v1.mp4, the
				// latter is returned.
				if (type == (int)PATH.FAILS && path == string.Empty) {
					path = Cfg.Get("video_tmp_path", ".") + "\\"+filename+".mp4";
					if (!Utils.ExistsFile(path)) {
						path = string.Empty;
					}
				}
			}else {
				// Unlike the local branch, the returned path is not checked for existence here.
				var row = DB.Row("sys_video_server_get_simple",serverId);
				//调用公共方法，下载视频到本地
				path = VideoUtils.DownloadVideo(serverId, filename+".mp4",filesize,Hwnd(),row["host"].ToString(),row["user"].ToString(),row["password"].ToString(),row["port"].ToInteger());
			}
			return path;
		}

        [Command("#mnu_open_folder")]
	    private void OnClickOpenFolder()
	    {
		  	// For server rows this downloads the file first.
		  	string path = GetVideoPath();
		    if (path == string.Empty)
		    {
				Alert("视频获取失败", false, "云仓WMS"); 
		    	return;
		    }
			Element element = Q("#video_list > tr:checked:not(.header)");
		    String file_name = element.GetData("file_name", string.Empty)+".mp4";
		    // Strips "<file_name>.mp4" from the path to leave its folder, so C:\tmp\v1.mp4 becomes
		    // C:\tmp\.
		    path = path.Replace(file_name, string.Empty);
		    Utils.OpenFileFolder(path);
	    }

	    //点击播放视频
		[Command("#mnu_play_video")]
		private void OnClickPlayVideo() 
		{
			Element element = Q("#video_list >tr:checked:not(.header)");
			int serverId = element.GetData("server_id", 0);
			// Outside plan 0, playing needs a server id, so rows without one cannot be played
			// here; under plan 0 they are played from the local file.
			if (serverId <= 0 && videoRecordPlan != 0) {
				Alert("播放失败，视频数据关联的服务器为空", false, "云仓WMS"); 
		    	return;
			}
			// For a server row the file is downloaded first, then the resulting path is handed to
			// Utils.ShellExec.
			string path = GetVideoPath();
			if (path == string.Empty) {
				Alert("视频获取失败", false, "云仓WMS"); 
		    	return;
			}
			Utils.ShellExec(path);
		}

		//服务器录像 回放
		[Command("#mnu_playback_video")]
		private void OnClickPlaybackVideo()
		{
			Element element = Q("#video_list >tr:checked:not(.header)");
			int serverId = element.GetData("server_id", 0);
			if (serverId <= 0) {
				Alert("播放失败，视频数据关联的服务器为空", false, "云仓WMS"); 
		    	return;
			}
			hikvisionVideo = getHikvisionInstance(serverId); 
			if(hikvisionVideo == null)
		    {
		    	return;
		    }
			int channel = element.GetData("channel_id",0);
			string startTime = element.Field("created").StringValue;
			string stopTime = element.Field("time").StringValue;
	        // The video is drawn into the PlaybackVideoWindow widget. #playback_video is shown
	        // before Playback is called and stays visible even if Playback throws.
	        Element play = Q("widget[wnd_class=PlaybackVideoWindow]");
		    Q("#playback_video").SetStyleAttr("display", "block");
		    try{
		    	hikvisionVideo.Playback(startTime,stopTime,play,channel);
		    }catch(Exception e){
				 Alert(e.Message, false, "云仓WMS");
		    }
		}

		//停止回放
		[Command("#mnu_stop_playback_video")]
		private void OnClickStopPlaybackVideo()
		{
		    Element element = Q("#video_list >tr:checked:not(.header)");
		    int serverId = element.GetData("server_id",0);
			if (serverId <= 0) {
				Alert("停止回放失败，视频数据关联的服务器为空", false, "云仓WMS"); 
		    	return;
			}
			// Stop acts on the client of the row checked at that moment, so it reaches a running
			// playback only when that row has the same server id.
			hikvisionVideo = getHikvisionInstance(serverId); 
			if(hikvisionVideo == null)
		    {
		    	return;
		    }
			try{
		    	hikvisionVideo.StopPlayback();
		    }catch(Exception e){
				 Alert(e.Message, false, "云仓WMS");
				 return;
		    }
		    // The playback area is hidden and the widget refreshed only after StopPlayback
		    // succeeds; on an exception both are left as they are.
		    Q("#playback_video").SetStyleAttr("display", "none");
		    Q("widget[wnd_class='PlaybackVideoWindow']").Refresh();
		    Alert("停止回放成功", false, "云仓WMS");
		}

	    //删除
	    [Command("#mnu_delete")]
	    private void OnCommondDelete(Element e)
	    {
	        // Ids are staged with sys_import_tmp, then any rows returned by video_record_delete
	        // are shown as failure reasons, keyed by rec_id, in an error list kept in errorWin.
	        // The checked rows are removed from the list only when nothing is returned.
	        var selectRowsIds = Q("#video_list").SelectedRowsId();
	        if (selectRowsIds.Count == 0)
	        {
	            Alert("请选择要删除的异常视频记录", false, "云仓WMS");
	            return;
	        }
	        DB.Exec("sys_import_tmp", JSON.Stringify(selectRowsIds)); 
		    var rowSet = DB.Rows("video_record_delete");
	        if (rowSet.Count > 0)
	        {
	            errorWin = ErrorListWindow.Show(this, new ErrorListParams
	            {
	                Title = "删除视频记录失败原因",
	                Key = "rec_id",
	                Head = new TupleList
	                {
						{"stockout_no","出库单号"},
						{"error","错误原因"}
	                },
	                Rows = rowSet
	            });
	        }else {
		    	// Rows are removed from the list directly instead of running the search again.
		    	S("#video_list > tr:checked").Destroy();//移除指定元素
	            Alert("删除异常视频记录成功", false, "云仓WMS"); 
	        }
	    }

	    /// <summary>
	    /// 上传视频
	    /// </summary>
	    [Command("#mnu_upload_video")]
	    private void OnClickUploadVideo(Element e)
	    {
	    	// Rows without a server id are passed one by one to VideoUtils.ManualUpload by
	    	// file_name, and rows with a server id are skipped in that loop. All selected ids are
	    	// then staged, video_record_update_upload runs, and the list refreshes.
	    	var selectRowsIds = Q("#video_list").SelectedRowsId();
	    	if (selectRowsIds.Count == 0) {
				Alert("请选择要上传的视频", false, "云仓WMS"); 
		    	return;
	    	}
	    	ForEach(selectTr =>
            {
				int serverId = selectTr.GetData("server_id", 0);
				if (serverId <= 0) {
					string fileName = selectTr.GetData("file_name", string.Empty);
					VideoUtils.ManualUpload(fileName);
				}
            }, "#video_list > tr:checked:not(.header)");
            DB.Exec("sys_import_tmp", JSON.Stringify(selectRowsIds)); 
		    DB.Exec("video_record_update_upload");
	        Q("#video_list").Xcall("refresh");
	    }
   }
}
