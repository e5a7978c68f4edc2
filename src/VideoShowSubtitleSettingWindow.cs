/*
 * Edits subtitle settings for video, one row each, in a table bound to video_show_subtitle_query.
 * Add clones a template row and marks it changed. Save turns each changed row into a record,
 * stages all of them through sys_import_tmp and then runs video_show_subtitle_update. A duplicate
 * key shows a message, and the list stays as edited. Delete removes the checked row from the
 * database when it has a record id, then from the table.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "setting/video/video_show_subtitle_setting.html",
        Title = "字幕设置", Style = Style.WS_OVERLAPPED | Style.WS_CAPTION | Style.WS_SYSMENU,
        Width = 900, Height = 600)]
    class VideoShowSubtitleSettingWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q("#show_subtitle_list").DbBind("video_show_subtitle_query");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Holds one [record id, encoded fields] pair for each changed row.
            List<object> tempArr = new List<object>();
            Q("#show_subtitle_list").ForEach(e =>
            {
                Dictionary<string, object> json = new Dictionary<string, object>();
                int position = e.Field("show_position").IntegerValue;
                int x = 0, y = 0;
                int screenWidth = 0;
                int screenHeight = 0;
                // Maps position codes to coordinates: 1 gives (0,0), 2 gives (0,height), 3 gives
                // (width,0), 4 gives (width,height) and 5 gives the centre. Any other code keeps
                // (0,0).
                switch (position)
                {
                    case 1:
                        x = 0; y = 0;
                        break;
                    case 2:
                        x = 0; y = screenHeight;
                        break;
                    case 3:
                        x = screenWidth; y = 0;
                        break;
                    case 4:
                        x = screenWidth; y = screenHeight;
                        break;
                    case 5:
                        x = screenWidth / 2; y = screenHeight / 2;
                        break;
                }

                json["order_type"] = e.Field("order_type").IntegerValue;
                json["subtitle"] = e.Field("subtitle").StringValue;
                json["show_position"] = e.Field("show_position").IntegerValue;
                json["topleft_x"] = x;
                json["topleft_y"] = y;
                // The row's checked field is saved as is_disabled.
                json["is_disabled"] = e.Field("checked").IntegerValue;
                tempArr.Add(new object[] { e.RecId(), Htmlayout.Window.ToQueryParam(json) });
            }, "tr[changed]:not(.header):not(.lv_filter)");

            try
            {
                // Staging runs first, so the update runs after the rows are in place.
                DB.Exec("sys_import_tmp", JSON.Stringify(tempArr));
                DB.Exec("video_show_subtitle_update");
            }
            catch(DbException e)
            {
                // A UK_video_show_subtitle violation becomes a duplicate-setting message.
                // Returning skips the refresh, so the user's edits stay on screen.
                ShowException(e, new Dictionary<string, string> {
                    { "UK_video_show_subtitle", "存在重复的字幕设置, 请检查！" }
                });

                return;
            }

            Alert("保存成功！", false, "云仓WMS");

            Q("#show_subtitle_list").Xcall("refresh");
        }

        [Click("#btn_add")]
        void OnClickAdd()
        {
            // Clones the template row and marks it changed, so the next save includes it.
            Element el = Q("#show_subtitle_temp > tr").Clone();
            Q("#show_subtitle_list").Append(el.SetAttr("changed", string.Empty, true), true);
            el.ScrollToView();
        }

        [Click("#btn_delete")]
        void OnClickDelete()
        {
            Element checkedElement = Q("#show_subtitle_list > tr:checked");
            if (checkedElement == null)
            {
                Alert("请选中要删除的字幕设置", false, "云仓WMS");
                return;
            }

            if (!Confirm("确定删除字幕设置吗？", "云仓WMS"))
            {
                return;
            }

            long recId = checkedElement.RecId();
            // A zero record id skips the database delete, but the row is still removed from the
            // table.
            if (recId != 0)
            {
                DB.Exec("video_show_subtitle_delete", recId);
            }

            checkedElement.Destroy(true);
        }
    }
}
