/*
 * Wraps the Utils video recorder calls that record video for an order, and shows recorder and
 * upload status in the page. NewRecord makes sure the recorder is configured and can hook a text
 * callback and a preview. It then registers the recording in the database and starts writing the
 * file. SetSubTitle and CloseRecord act on that running recording. MsgChanged and VideoCB turn
 * status messages into lamp colours and message text, and getVideoError rewrites one server error
 * into a readable hint.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using RaldeRix.Model;

namespace RaldeRix.Service
{
    /// <summary>
    ///  录制视频
    /// </summary>
    public static class VideoRecorder
    {
        /// <summary>
        /// 开始新录制
        /// </summary>
        /// <param name="orderType">订单类型 1：销售单 2：采购单 3：采购退货</param>
        /// <param name="orderId">订单ID</param>
        /// <param name="window"></param>
        /// <param name="VideoCB">实时文本回调委托</param>
        /// <param name="previewElement">预览控件</param>
        /// <param name="width">预览窗口宽度</param>
        /// <param name="height">预览窗口高度</param>
        /// <returns></returns>
        public static bool NewRecord(int orderType, long orderId, Htmlayout.Window window,
            Action<String> VideoCB = null, Element previewElement = null, int width = 0, int height = 0,string remark = "")
        {
            try
            {
                // When the recorder is not running, the settings window opens in test mode; any
                // result other than 1 ends here with false, before any database row is written.
                if (!Utils.VideoGetIsWorking())
                {
                    if (window.DoModal("VideoSettingWindow", new Dictionary<string, object> { { "just_test", 1 } }) != 1)
                    {
                        window.Alert("请配置视频,点击视频配置界面的【确定】按钮完成配置！");
                        return false;
                    }
                }

                if (VideoCB != null)
                {
                    window.SetVideoCB(VideoCB);
                }

                if (previewElement != null)//需要预览
                {
                    // The preview is shown only when an element is passed, sized by width and
                    // height, which default to 0.
                    Utils.PreviewVideo(previewElement, width, height);
                }

                // The database row supplies the file name, so the recording is registered before
                // Utils starts writing. With video_tmp_path "D:\v" and file_name "abc", the file
                // is "D:\v\abc.mp4"; without that setting the folder is ".".
                Row row = DB.Row("video_insert", new object[] { orderType, orderId, remark });
                Utils.VideoNewRecord(LDB.Cfg.Get("video_tmp_path", ".") + "\\" + row["file_name"].ToString() + ".mp4");
                return true;
            }
            catch (Exception )
            {
                // A failure from the dialog, the database or the recorder ends in an alert
                // carrying the recorder's last message, and the method returns false.
                window.Alert(Utils.VideoGetMsg()+" 请重试！");
                return false;
            }
        }

        /// <summary>
        ///  更新上传状态(UploadVideoUtil)
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="uploadLamp">待上传灯</param>
        /// <param name="uploadMsg">上传文本</param>
        public static void MsgChanged(string msg,Element uploadLamp,Element uploadMsg)
        {
            // The first four characters act as a status code, so msg needs at least four
            // characters or Substring throws. Any other code changes nothing in the page.
            var s = msg.Substring(0, 4);
            if (s == "upds") //上传中
            {
                uploadLamp.SetStyleAttr("background-color", "blue");
            }
            else if (s == "updf")//上传失败
            {
                // Only the failure code writes text; the in-progress code only recolours the lamp.
                uploadMsg.SetValue("视频上传失败：" + getVideoError(msg));
            }
        }

        /// <summary>
        ///  视频录制实时文本
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="recordLamp">录制灯</param>
        /// <param name="videoMsg">视频消息框</param>
        public static void VideoCB(string msg, Element recordLamp, Element videoMsg)
        {
            // Matching is by substring. A message containing the recording text turns the lamp
            // red, one containing the saved text turns it gray, and anything else goes to the
            // message box instead.
            if (msg.Contains("视频录制中"))
            {
                recordLamp.SetStyleAttr("background-color", "red");
            }
            else if (msg.Contains("视频已保存"))
            {
                recordLamp.SetStyleAttr("background-color", "gray");
            }
            else
            {
                videoMsg.SetText(msg);
            }
        }

        /// <summary>
        ///  录制视频场景备注
        /// </summary>
        /// <param name="subtitle">备注文本，最好在20字以内</param>
        public static void SetSubTitle(String subtitle) 
        {
             // A subtitle sent while nothing is recording is dropped without notice.
             if (Utils.VideoGetIsWorking())
             {
                 Utils.SetSubTitle(subtitle);
             }
        }

        /// <summary>
        /// 停止录制
        /// </summary>
        /// <param name="window"></param>
        public static void CloseRecord(Htmlayout.Window window)
        {
            try
            { 
                // A failure to stop is shown in an alert but not rethrown, so the caller sees no
                // difference from success.
                Utils.VideoCloseRecord();
            }
            catch (Exception )
            {
                window.Alert(Utils.VideoGetMsg() + " 请重试！");
            }
        }

        public static string getVideoError(string msg)
        { 
          // Only this one server error is translated; any other message comes back unchanged.
          if (msg.Contains("no anwser from server"))
          {
              return  "服务器无响应，请检查服务器";
          }
          return msg;
        }
    }
}
