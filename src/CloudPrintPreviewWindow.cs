/*
 * Shows a print preview by sending print data to a local print component over a WebSocket and
 * rendering the images it returns. The type from args, 1 by default, picks the endpoint and the
 * failure text, and types 3 to 5 only show a no-preview notice. Event handlers set the shared
 * message, image list and preview path, then signal an AutoResetEvent that OnLoad waits on for up
 * to two seconds. Type 1 supplies image sources directly, while type 2 supplies a file path that
 * is renamed, shown and then deleted.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;

namespace RaldeRix.Control
{
    [Window(View = "common/cloud_print_preview.html", Title = "第三方打印组件-预览", Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    public class CloudPrintPreviewWindow : BaseWindow<Dictionary<String, Object>>
    {
        public CloudPrintPreviewWindow()
        {

        }

        protected override void OnLoad()
        {
            List<object> imageList = new List<object>();

            string previewUrl = String.Empty;
            //1菜鸟；2拼多多；3云集打印；4京东打印；5抖音打印
            int type = args.ContainsKey("type") ? args["type"].ToInteger() : 1;
            // message starts as the failure text. It is cleared once the connection opens and the
            // request is sent, or by a recognised reply, and an error replaces it with the error
            // text.
            string url = string.Empty, message = string.Empty;
            switch (type)
            {
                case 1:
                    url = "ws://127.0.0.1:13528";
                    message = "使用组件失败，请检查菜鸟打印组件是否正常开启";
                    break;
                case 2:
                    url = "ws://127.0.0.1:5000";
                    message = "使用组件失败，请检查拼多多打印组件是否正常开启";
                    break;
                case 3:
                    Q("#pic").SetValue("云集打印不支持预览");
                    return;
                case 4:
                    Q("#pic").SetValue("京东打印不支持预览");
                    return;
                case 5:
                    Q("#pic").SetValue("抖音打印不支持预览");
                    return;
            }

            // The request is built before connecting; args must hold order, doc and printer.
            string requestStr = PrintFactory.getInstance(type).GetPrintData((List<RaldeRix.Service.PrintData>)args["order"], (CloudPrintTemplate)args["doc"],
                args["printer"].ToString(), "预览", true);
            using (var ws = new WebSocketSharp.WebSocket(url))
            {
                using (var evt = new AutoResetEvent(false))
                {
                    ws.OnOpen += (sender, e) => {
                        ws.Send(requestStr);
                        message = null;
                    };

                    ws.OnMessage += (sender, e) => {
                        // Each reply is decoded as JSON. A reply that does not match the expected
                        // shape for its type is ignored, and the wait continues.
                        IDictionary<String, Object> printResult = (IDictionary<String, Object>)JSON.Decode(e.Data);
                        switch (type)
                        {
                            case 1:
                                if (printResult.ContainsKey("status") && printResult["status"].ToString() == "success" && printResult.ContainsKey("previewImage")
                                    && (!printResult["previewImage"].ToString().Equals(string.Empty)))
                                {
                                    imageList = (List<object>)printResult["previewImage"];
                                    evt.Set();
                                    message = null;
                                }
                                break;
                            case 2:
                                if (printResult.ContainsKey("cmd") && printResult["cmd"].Equals("PrintResultNotify"))
                                {
                                    previewUrl = printResult["previewURL"].ToString();
                                    evt.Set();
                                    message = null;
                                }
                                break;
                            case 4:
                                if (printResult.ContainsKey("code") && printResult["code"].Equals("8") 
                                    && printResult["success"].ToBool())
                                {
                                    previewUrl = printResult["content"].ToString();
                                    evt.Set();
                                    message = null;
                                }
                                break;
                            // For any other type, the first reply ends the wait and its msg
                            // becomes the text shown.
                            default:
                                evt.Set();
                                message = printResult["msg"].ToString();
                                break;
                        }
                    };

                    ws.OnError += (sender, e) => {
                        evt.Set();
                        message = e.Message;
                    };

                    ws.Connect();
                    // Waits at most 2000 ms. After a timeout, whatever the handlers last set
                    // decides the outcome: the failure text if the connection never opened,
                    // otherwise null.
                    if (!evt.WaitOne(2000))
                    {
                        evt.Set();
                    }
                }
            }

            if (message != null)
            {
                Alert(message);
            }
            else
            { 
                Q("#pic").Clear();
                if (type == 1)
                {
                    foreach (object a in imageList)
                    {
                        Element picture = new Element("picture");
                        Q("#pic").Append(picture);
                        picture.SetAttr("src", a);
                    }
                }
                else if (type == 2)
                {
                    Element picture = new Element("picture");
                    Q("#pic").Append(picture);
                    string imgUrl = getImgUrl(previewUrl);
                    picture.SetAttr("src", imgUrl);
                    // getImgUrl returns an empty string for an empty URL, so deletion is attempted
                    // only when a path was produced.
                    if (!previewUrl.IsNullOrEmpty())
                    {
                        File.Delete(imgUrl);
                    }
                }
            }
        }

        /// <summary>
        /// Maps the preview URL to a file of the same name under the roaming application data
        /// folder's PrintClient\HttpRoot directory and changes its extension to .png. Example: a
        /// URL ending in /abc.jpg moves HttpRoot\abc.jpg to HttpRoot\abc.png. File.Move throws if
        /// the source is missing or the target already exists.
        /// </summary>
        private string getImgUrl(string imgUrl)
        {
            if (imgUrl.IsNullOrEmpty())
            {
                return String.Empty;
            }

            string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string path = appData + "\\PrintClient\\HttpRoot\\" + imgUrl.Substring(imgUrl.LastIndexOf("/") + 1);
            string newPath = path.Substring(0, path.LastIndexOf(".")) + ".png";
            File.Move(path, newPath);

            return newPath;
        }
    }
}
