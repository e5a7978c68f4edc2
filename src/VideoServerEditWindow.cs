/*
 * Adds or edits one video server record in a dialog. A positive serverId in args loads the form
 * from sys_video_server_get, and video_record_plan chooses the title for plans 1 and 0. Saving
 * validates the form, then either updates the record by server id or inserts it with the plan as
 * its type. Duplicate-name and duplicate host-and-user errors are turned into messages, and only a
 * successful save ends the dialog with 1.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/video/video_server_edit.html", Title = "视频服务器管理", Style = Htmlayout.Style.WS_DLGFRAME, Width = 400, Height = 350)]
    public class VideoServerEditWindow : BaseWindow<Dictionary<String, Object>>
    {
        protected override void OnLoad()
        {
            if (args.ContainsKey("serverId"))
            {
                int serverId = args["serverId"].ToInteger();
                if (serverId > 0)
                {
                    Q("#video_server_info").DbBind("sys_video_server_get",
                        serverId); 
                }
			}
			if (args.ContainsKey("video_record_plan")) {
				if(args["video_record_plan"].ToInteger() == 1){
					SetTitle("海康威视账号设置");
				}else if (args["video_record_plan"].ToInteger() == 0) {
					SetTitle("视频服务器设置");
				}
			}
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            if (!Validate(null, true) )
                return; 

            try
            {
                // Whether the key is present, not its value, decides between update and insert.
                if (args.ContainsKey("serverId"))
                {
                    int serverId = args["serverId"].ToInteger(); 
                    Q("#video_server_info").DbUpdate("sys_video_server_update",
                        new Dictionary<String, Object>() 
                        {{"server_id",serverId}
                    }); 
                }
                else
                {
                    // An insert needs video_record_plan in args; VideoServerManageWindow supplies
                    // it in both of its calls.
                    Q("#video_server_info").DbInsert("sys_video_server_insert",new Dictionary<String, Object>()
                    {
                    	{"type",args["video_record_plan"].ToInteger()}
                    });
                }
            }
            catch (DbException ex)
            {
                ShowException(ex, new Dictionary<string, string>
                {
                    { "UK_sys_video_server_name", "服务器名不能重复" },
                    { "UK_sys_video_server_host_user", "主机和用户名不能重复" }
                });
                return;
            }
            EndDialog(1);
        }
    }
}
