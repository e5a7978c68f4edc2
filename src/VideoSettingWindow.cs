/*
 * Runs a video settings dialog in one of two plans, chosen by the cached video_record_plan value.
 * Plan 0 drives a local capture device through VideoUtils, and plan 1 previews channels of a video
 * server through HikvisionVideo objects. OnLoad shows the matching control group (.spv or .hik)
 * and fills it from LDB.Cfg. Select and click handlers then restart capture, change encoding,
 * record, or start and stop preview. HikvisionVideo instances are cached per server id and shared
 * by refreshChannel and the preview handlers, and saving writes the plan's fields back to LDB.Cfg
 * before ending the dialog with 1.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service.ServiceNode;

namespace RaldeRix.Control
{
    [Window(
        View = "setting/video/video_setting.html",
        Title = "视频配置",
        Style = Style.WS_VISIBLE | Style.WS_CAPTION,
        Width = 800,
        Height = 400
    )]
    public class VideoSettingWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Stays true until the first capture-plan load finishes, so only the ReStart inside OnLoad
        /// restores the saved resolution from LDB.Cfg.
        /// </summary>
        private bool firstLoad = true;      // 初始标志
        /// <summary>
        /// Cleared while OnClickNew runs and set back afterwards, whether or not the record call
        /// threw.
        /// </summary>
        private bool clickFlag = true;      // 防止连击标志

        int serverId;                       // 视频服务器ID
        int videoRecordPlan;                // 远程录像方案
        /// <summary>
        /// Device index whose resolutions are currently listed; InitSolution rebuilds the list only
        /// when the selected index differs, and device options start at 1, so 0 always forces a
        /// rebuild.
        /// </summary>
        int lastVideoDeviceId;              // 最近一次录制设备ID
        /// <summary>
        /// HikvisionVideo objects keyed by server id, filled lazily by getHikvisionInstance.
        /// </summary>
        Dictionary<int, HikvisionVideo> hikvisionVideoMap;  // 海康视频
        HikvisionVideo hikvisionVideo;      // 海康视频
        /// <summary>
        /// Set only after Preview returns without throwing; OnClickClosePreview calls StopPreview
        /// only while it is true.
        /// </summary>
        bool isPreview;                     // 预览状态
        /// <summary>
        /// Channel passed to Preview; 0 is the none option that refreshChannel puts first.
        /// </summary>
        int channelId;                      // 通道

        public VideoSettingWindow()
        {
        }

        /// <summary>
        /// Any video_record_plan other than 0 or 1 loads neither plan.
        /// </summary>
        protected override void OnLoad()
        {
            hikvisionVideoMap = new Dictionary<int, HikvisionVideo>();
            
            // Value 0 means no upload server; saveZalnozaVideoConfig asks for confirmation before
            // saving that choice.
            var option = new Element("option", "无").SetAttr("value", 0);
            this.Q("#server_id popup").Append(option);
            serverId = LDB.Cfg.Get("video_server_id", 0);
            videoRecordPlan = Cache.Config.Get("video_record_plan", 0);

            if (videoRecordPlan == 0)
            {
                // 旺店通远程录像
                loadZalnozaVideoPlan();
            }
            else if(videoRecordPlan == 1)
            {
                // 海康远程录像
                loadHikvisionVideoPlan();
            }
        }

        /// <summary>
        /// Returns the cached instance for serverId, creating it on first use; 0 yields null. If
        /// the constructor throws, its message is alerted, nothing is stored, and the next call
        /// tries again.
        /// </summary>
        private HikvisionVideo getHikvisionInstance(int serverId = 0)
        {
            if(serverId == 0)
            {
                return null;
            }
            if (hikvisionVideoMap.ContainsKey(serverId))
            {
                return hikvisionVideoMap[serverId];
            }
            try
            {
                hikvisionVideoMap[serverId] = new HikvisionVideo(this, serverId);
            }
            catch(Exception e)
            {
                Alert(e.Message, false, "旺店通WMS");
                return null;
            }
            return hikvisionVideoMap[serverId];
        }

        /// <summary>
        /// Shows the capture controls, fills them from LDB.Cfg, lists capture devices, then starts
        /// capture on the chosen device and applies fps and preset.
        /// </summary>
        private void loadZalnozaVideoPlan()
        {
            S(".hik").SetStyleAttr("display", "none");
            S(".spv").SetStyleAttr("display", "block");
            if (serverId >= 0)
            {
                this.Q("#server_id").SetValue(serverId);
            }

            // An empty saved path shows VideoUtils.GetCurPath() instead; nothing is written to
            // LDB.Cfg until save.
            string tmpPath = LDB.Cfg.Get("video_tmp_path", string.Empty);
            if (string.IsNullOrEmpty(tmpPath))
            {
                this.Q("#video_tmp_path_zalnoza").SetText(VideoUtils.GetCurPath());
            }
            else
            {
                this.Q("#video_tmp_path_zalnoza").SetText(tmpPath);
            }
            this.Q("#video_encode_preset").SetValue(LDB.Cfg.Get("video_encode_preset", 2));
            this.Q("#video_encode_fps").SetValue(LDB.Cfg.Get("video_encode_fps", 999));
            // The element returned by Q("") is disabled only when args hold the just_test key.
            if (args != null && args.ContainsKey("just_test"))
            {
                this.Q("").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
            }

            // Messages reported by VideoUtils are shown through VideoCB in #video_msg.
            SetVideoCB((string msg) => {
                VideoCB(msg);
            });
            try
            {
                // Zeroing the device id makes InitSolution rebuild resolutions, and OnClickClose
                // ends any open recording and unlocks the device and resolution selects.
                lastVideoDeviceId = 0;
                OnClickClose();

                var video_devs = this.Q("#video_devs popup");
                var data = VideoUtils.GetVideoDeviceList();
                // With no device list the method returns before ReStart, so capture is not started
                // and firstLoad stays true.
                if (data == null)
                {
                    Alert("未检测到录像设备！", false, "旺店通WMS");
                    return;
                }

                // pos numbers every entry across all dictionaries from 1, so option values are
                // positions, not ids; two dictionaries with one and two entries give options 1, 2
                // and 3.
                int pos = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    var tmp = (Dictionary<string, object>)data[i];
                    foreach (var item in tmp)
                    {
                        pos += 1;
                        Element option = new Element("option", item.Value).SetAttr("value", pos);
                        video_devs.Append(option);
                    }
                }
                // A saved device beyond the listed count, such as 4 with 3 options, falls back to
                // option 1.
                if (LDB.Cfg.Get("video_device_id", 1) <= pos)
                {
                    this.Q("#video_devs").SetValue(LDB.Cfg.Get("video_device_id", 1));
                }
                else
                {
                    this.Q("#video_devs").SetValue(1);
                }
                // Runs while firstLoad is still true, so the saved resolution is restored; fps and
                // preset are applied only after capture restarts.
                ReStart();
                
                // 编码帧率
                int fps = this.Q("#video_encode_fps").IntegerValue;
                VideoUtils.VideoSetFps(fps);
                // 编码预置
                int preset = this.Q("#video_encode_preset").IntegerValue;
                VideoUtils.VideoSetPreset(preset);

                firstLoad = false;
            }
            catch (System.Exception)
            {
                Alert(VideoUtils.VideoGetMsg() + " 请重试！", false, "旺店通WMS");
            }
        }

        /// <summary>
        /// Shows the server-camera controls and fills server, path and channel from LDB.Cfg.
        /// </summary>
        private void loadHikvisionVideoPlan()
        {
            S(".hik").SetStyleAttr("display", "block");
            S(".spv").SetStyleAttr("display", "none");
            if (serverId >= 0)
            {
                this.Q("#hik_server_id").SetValue(serverId);
            }

            // 视频暂存目录
            string tmpPath = LDB.Cfg.Get("video_tmp_path", string.Empty);
            if (string.IsNullOrEmpty(tmpPath))
            {
                this.Q("#video_tmp_path_hiv").SetText(VideoUtils.GetCurPath());
            }
            else
            {
                this.Q("#video_tmp_path_hiv").SetText(tmpPath);
            }

            // 视频服务器列表
            serverId = this.Q("#hik_server_id").IntegerValue;
            if (serverId > 0)
            {
                refreshChannel(serverId);
            }

            // Applied after refreshChannel, which leaves the select on 0, so the saved channel
            // overrides that reset.
            channelId = LDB.Cfg.Get("video_channel_id", 0);
            if (channelId >= 0)
            {
                this.Q("#channel").SetValue(channelId);
            }
        }

        /// <summary>
        /// Clears #channel's options, then refills them from GetChannel rows behind a leading none
        /// option of value 0, using each channel_id as both text and value. A missing instance, a
        /// thrown error (alerted) or a null result leaves the list empty. It finishes with the
        /// select on 0.
        /// </summary>
        private void refreshChannel(int serverId)
        {
            Element option;
            var select = this.Q("#channel popup");
            select.Clear();

            hikvisionVideo = getHikvisionInstance(serverId);
            if (hikvisionVideo == null)
            {
                return;
            }
            List<Dictionary<string, Object>> result = null;
            try
            {
                result = hikvisionVideo.GetChannel();
            }
            catch (Exception e)
            {
                Alert(e.Message, false, "旺店通WMS");
            }
            if (result == null)
            {
                return;
            }
            option = new Element("option", "无").SetAttr("value", 0);
            select.Append(option);
            foreach (Dictionary<string, Object> row in result)
            {
                int channelId = row["channel_id"].ToInteger();
                option = new Element("option", channelId).SetAttr("value", channelId);
                select.Append(option);
            }
            this.Q("#channel").SetValue(0);
        }

        [SelectChanged("#hik_server_id")]
        void OnSelectServer(Element e)
        {
            // Runs before serverId changes because OnClickClosePreview looks up the instance by
            // the current serverId, so the old server's preview is stopped.
            OnClickClosePreview();
            serverId = e.IntegerValue;
            refreshChannel(serverId);
        }

        [SelectChanged("#channel")]
        void OnSelectChannel(Element e)
        {
            // Stopping first means the new channel is shown only after another preview click.
            OnClickClosePreview();
            channelId = e.IntegerValue;
        }

        [Click("#btn_preview")]
        public void OnClickPreview()
        {
            // Plays channelId of the current server in the PlaybackVideoWindow widget. An
            // ArgumentException's message goes into that widget and any other exception shows an
            // unsupported-camera message in #video_msg; in both cases isPreview is not set.
            hikvisionVideo = getHikvisionInstance(serverId);
            if (hikvisionVideo == null)
            {
                return;
            }   
            
            PreviewVideoParam param = new PreviewVideoParam
            {
                previewElement = this.Q("widget[wnd_class=PlaybackVideoWindow]"),
            };
            try
            {
                hikvisionVideo.Preview(param.previewElement, channelId);
            }
            catch (ArgumentException e)
            {
                param.previewElement.SetValue(e.Message);
                return;
            }
            catch(Exception)
            {
                this.Q("#video_msg").SetValue("此摄像头不支持预览");
                return;
            }
            isPreview = true;
            this.Q("#video_msg").SetValue("预览成功");
        }

        [Click("#btn_close_preview")]
        public void OnClickClosePreview()
        {
            // With no instance it returns without touching isPreview; if StopPreview throws it
            // returns early, so isPreview stays true and a later call tries to stop again.
            hikvisionVideo = getHikvisionInstance(serverId);
            if (hikvisionVideo == null)
            {
                return;
            }
            if(isPreview)
            {
                try
                {
                    hikvisionVideo.StopPreview();
                }
                catch (Exception)
                {
                    return;
                }
            }
            isPreview = false;
        }

        public void VideoCB(string msg)
        {
            // Registered through SetVideoCB in loadZalnozaVideoPlan; shows the message as plain
            // text.
            this.Q("#video_msg").SetText(msg);
        }

        protected override void OnUnload()
        {
            // 关闭窗口做一些扫尾工作 (Window.Q(x) Window相关元素将会失效)
            firstLoad = false;
            // Drops the cached HikvisionVideo instances when the window unloads.
            hikvisionVideoMap = null;
        }

        // 重启视频
        private void ReStart()
        {
            // Releases the capture handle and reselects the device before starting again; the
            // resolution list must be current (InitSolution) before the selected resolution is
            // read and applied. Preview renders into #dv at 384 by 288.
            try
            {
                VideoUtils.ReleaseVideo();  // 释放视频句柄
                InitSolution();

                // Later restarts keep InitSolution's default after a device change, or the user's
                // pick after a resolution change.
                if (firstLoad)
                {
                    this.Q("#video_resolutions").SetValue(LDB.Cfg.Get("video_resolutions", 0));
                }

                int resolutions = this.Q("#video_resolutions").IntegerValue;
                VideoUtils.SetVideoResolution(resolutions);
                VideoUtils.StartVideo();
                VideoUtils.PreviewVideo(this.Q("#dv"), 384, 288);
            }
            catch (System.Exception)
            {
                Alert(VideoUtils.VideoGetMsg() + " 请重试！", false, "旺店通WMS");
            }
        }

        private void InitSolution()
        {
            try
            {
                
                // The caption text, the device name, is passed on rather than the option's numeric
                // position.
                string videoDeviceName = this.Q("#video_devs > caption").GetText();
                VideoUtils.SetVideoDevice(videoDeviceName);

                if (lastVideoDeviceId != this.Q("#video_devs").IntegerValue)
                {
                    var video_resolutions = this.Q("#video_resolutions popup");
                    video_resolutions.Clear();

                    var data1 = VideoUtils.GetVideoResolutionList();
                    int defaultResolution= 0;
                    int id = 0;
                    // Entries are read in enumeration order: an id entry sets id and a name entry
                    // adds an option with the latest id. defaultResolution keeps the first nonzero
                    // id, so entries {id 3, 640x480} and {id 5, 1280x720} give options 3 and 5
                    // with 3 selected.
                    for (int i = 0; i < data1.Length; i++)
                    {
                        var tmp = (Dictionary<string, object>)data1[i];
                        foreach (var item in tmp)
                        {
                            if(item.Key == "id")
                            {
                                id = item.Value.ToInteger();
                                defaultResolution = (defaultResolution == 0) ? id : defaultResolution;
                            }
                            if (item.Key == "name")
                            {
                                Element option = new Element("option", item.Value).SetAttr("value", id);
                                video_resolutions.Append(option);
                            }
                        }
                    }

                    // When no nonzero id was found, the select's value is left unchanged.
                    if(defaultResolution != 0)
                    {
                        this.Q("#video_resolutions").SetValue(defaultResolution);
                    }

                    // Stored only after a successful rebuild; an exception above leaves the old
                    // index, so the next call rebuilds again.
                    lastVideoDeviceId = this.Q("#video_devs").IntegerValue;
                }
            }
            catch (System.Exception)
            {
                Alert(VideoUtils.VideoGetMsg() + " 请重试！", false, "旺店通WMS");
            }
        }

        // 切换选项
        [SelectChanged("#video_devs")]
        private void OnChangeDev(Element e)
        {
            try
            {
                // A device change makes InitSolution rebuild the list and select its first
                // resolution before capture restarts.
                ReStart();
            }
            catch (System.Exception)
            {
                Alert(VideoUtils.VideoGetMsg() + " 请重试！", false, "旺店通WMS");
            }
        }

        // 切换分辨率
        [SelectChanged("#video_resolutions")]
        private void OnChangeResolution(Element e)
        {
            try
            {
                // The device index is unchanged, so InitSolution keeps the list and ReStart
                // applies the newly picked resolution.
                ReStart();
            }
            catch (System.Exception)
            {
                Alert(VideoUtils.VideoGetMsg() + " 请重试！", false, "旺店通WMS");
            }
        }

        [SelectChanged("#video_encode_preset")]
        private void OnChangePreset(Element e)
        {
            try
            {
                // Applied at once without restarting capture; it is stored in LDB.Cfg only on
                // save.
                int preset = this.Q("#video_encode_preset").IntegerValue;
                VideoUtils.VideoSetPreset(preset);
            }
            catch (System.Exception)
            {
                Alert(VideoUtils.VideoGetMsg() + " 请重试！", false, "旺店通WMS");
            }
        }

        [SelectChanged("#video_encode_fps")]
        private void OnChangeFps(Element e)
        {
            try
            {
                // Applied at once without restarting capture; it is stored in LDB.Cfg only on
                // save.
                int fps = this.Q("#video_encode_fps").IntegerValue;
                VideoUtils.VideoSetFps(fps);
            }
            catch (System.Exception)
            {
                Alert(VideoUtils.VideoGetMsg() + " 请重试！", false, "旺店通WMS");
            }
        }

        // 开始录像
        [Click("#btn_new")]
        private void OnClickNew()
        {
            // Locks the device and resolution selects before recording so capture settings stay
            // fixed; OnClickClose unlocks them. They stay locked if VideoNewRecord throws.
            if (clickFlag)
            {
                clickFlag = false;
                try
                {
                    this.Q("#video_devs").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                    this.Q("#video_resolutions").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                    VideoUtils.VideoNewRecord(string.Empty, Hwnd());
                }
                catch (System.Exception)
                {
                    Alert(VideoUtils.VideoGetMsg() + " 请重试！", false, "旺店通WMS");
                }
                clickFlag = true;
            }
        }

        // 结束录像
        [Click("#btn_close")]
        private void OnClickClose()
        {
            try
            {
                // If this throws, the selects stay locked and the error is alerted.
                VideoUtils.VideoCloseRecord();
                this.Q("#video_devs").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                this.Q("#video_resolutions").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
            }
            catch (System.Exception)
            {
                Alert(VideoUtils.VideoGetMsg() + " 请重试！", false, "旺店通WMS");
            }
        }

        // 配置存储路径
        [Click("#btn_video_path_zalnoza")]
        private void OnClickVideoPath()
        {
            try
            {
                // A null result leaves the shown path unchanged; it is stored only on save.
                string tmpPath = VideoUtils.VideoGetSavePath(Hwnd());
                if (tmpPath != null)
                {
                    this.Q("#video_tmp_path_zalnoza").SetText(tmpPath);
                }
            }
            catch (System.Exception)
            {
                Alert(VideoUtils.VideoGetMsg() + " 请重试！", false, "旺店通WMS");
            }
        }

        [Click("#btn_video_path_hik")]
        private void OnClickHikVideoPath()
        {
            try
            {
                // Same flow as OnClickVideoPath, but the result goes into the #video_tmp_path_hiv
                // label.
                string tmpPath = VideoUtils.VideoGetSavePath(Hwnd());
                if (tmpPath != null)
                {
                    this.Q("#video_tmp_path_hiv").SetText(tmpPath);
                }
            }
            catch (System.Exception)
            {
                Alert(VideoUtils.VideoGetMsg() + " 请重试！", false, "旺店通WMS");
            }
        }

        // 关闭窗口
        protected override bool OnWindowClosing()
        {
            // Stops capture preview and recording for plan 0, or server preview for plan 1, and
            // allows the close in every case by returning true.
            if (videoRecordPlan == 0)
            {
                VideoUtils.StopPreviewVideo();
                OnClickClose();
            }else if(videoRecordPlan == 1)
            {
                OnClickClosePreview();
            }
            return true;
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            if(videoRecordPlan == 0)
            {
                // Returning false here, when the local-only confirmation is declined, keeps the
                // dialog open; plan 1 always closes with 1.
                if (!saveZalnozaVideoConfig()) return;
            }else if(videoRecordPlan == 1)
            {
                saveHikvisionVideoConfig();
            }
            EndDialog(1);
        }

        private bool saveZalnozaVideoConfig()
        {
            // Closes recording first, then saves every capture setting. It returns false only when
            // the local-only confirmation is declined; VideoUtils errors are alerted but still
            // return true.
            OnClickClose();

            // 不提交视频确认
            if (this.Q("#server_id").IntegerValue == 0 && !Confirm("录制的视频将保存在本地，不上传到服务器，确定吗？", "旺店通WMS"))
            {
                return false;
            }

            // 如果没有存储路径、服务器改动，就停止当前后台任务(重启视频功能)
            bool flag = false;
            // Compared before the writes below; true means the stored server and path match the
            // form, so ChangeUploadServer is skipped. Stored server 2 and form server 3 make flag
            // false.
            if (LDB.Cfg.Get("video_server_id", 0) == this.Q("#server_id").IntegerValue
                 && LDB.Cfg.Get("video_tmp_path", string.Empty).Equals(this.Q("#video_tmp_path_zalnoza").GetText().ToString())
              )
            {
                flag = true;
            }

            LDB.Cfg["video_device_id"] = this.Q("#video_devs").GetValue();
            LDB.Cfg["video_server_id"] = this.Q("#server_id").GetValue();
            LDB.Cfg["video_tmp_path"] = this.Q("#video_tmp_path_zalnoza").GetText();
            LDB.Cfg["video_resolutions"] = this.Q("#video_resolutions").GetValue();
            LDB.Cfg["video_encode_preset"] = this.Q("#video_encode_preset").GetValue();
            LDB.Cfg["video_encode_fps"] = this.Q("#video_encode_fps").GetValue();

            try
            {
                int fps = this.Q("#video_encode_fps").IntegerValue;
                int preset = this.Q("#video_encode_preset").IntegerValue;
                VideoUtils.VideoSetFps(fps);
                VideoUtils.VideoSetPreset(preset);

                VideoUtils.StopPreviewVideo();
                VideoUtils.VideoSetIsWorking();

                if (!flag)
                {
                    // A selected server has its host, user, password and port loaded through
                    // sys_video_server_get_simple; the none option passes empty strings and port
                    // 21.
                    if (this.Q("#server_id").BoolValue)
                    {
                        Row row = DB.Row("sys_video_server_get_simple", this.Q("#server_id").IntegerValue);
                        VideoUtils.ChangeUploadServer(
                            this.Q("#server_id").IntegerValue,
                            row["host"].ToString(),
                            row["user"].ToString(),
                            row["password"].ToString(),
                            row["port"].ToInteger()
                        );
                    }
                    else
                    {
                        VideoUtils.ChangeUploadServer(this.Q("#server_id").IntegerValue, string.Empty, string.Empty, string.Empty, 21);
                    }
                }

            }
            catch (System.Exception)
            {
                Alert(VideoUtils.VideoGetMsg() + " 请重试！", false, "旺店通WMS");
            }
            return true;
        }

        /// <summary>
        /// Saves channel, server and path from the server-camera controls with no confirmation,
        /// then stops any preview; this plan never keeps the dialog open.
        /// </summary>
        private void saveHikvisionVideoConfig()
        {
            // 摄像头通道
            LDB.Cfg["video_channel_id"] = this.Q("#channel").GetValue();
            // 视频服务器
            LDB.Cfg["video_server_id"] = this.Q("#hik_server_id").GetValue();
            // 存储路径
            LDB.Cfg["video_tmp_path"] = this.Q("#video_tmp_path_hiv").GetText();
            // 关闭预览
            OnClickClosePreview();
        }
    }
}
