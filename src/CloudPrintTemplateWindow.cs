/*
 * Manages cloud print templates for one of five template types, chosen by the "mask" argument.
 * OnLoad binds the template list and the logistics select for that type. Double-clicking a row
 * loads the template into the edit bar and shows a preview. The save, delete and download buttons
 * write back through DB procedures and then refresh the list. Types 3 and 4 show a text notice
 * instead of a preview, and type 5 shows its stored preview_url. For other types,
 * buildPrintTemplateContent builds a JSON print request, showPrintTemplate sends it to a local
 * print component over a WebSocket, and getImgUrl turns the reply into an image path.
 */
using System;
using CommonUtil;
using System.Collections.Generic;
using System.IO;
using WebSocketSharp;
using RaldeRix.Model;
using RaldeRix.Service;
using Htmlayout;
using System.Threading;

namespace RaldeRix.Control
{
    /// <summary>
    /// The type argument matches the string-keyed args map that OnLoad reads the mask from.
    /// </summary>
    [Window(View = "setting/print/cloud_print_template.html", Title = "云打印模板", Style = (Style)0x50010000, Width = 800, Height = 600)]
    public class CloudPrintTemplateWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Set only by a double-click on the list. While it is 0 or negative, OnClickSave refuses
        /// to save.
        /// </summary>
        long templateId = 0; //目前操作的模板Id
        /// <summary>
        /// Holds the timestamp of the last preview request that was built.
        /// buildPrintTemplateContent compares a new timestamp against it and returns an empty
        /// request when they match.
        /// </summary>
        long lastTaskId = 0;
        /// <summary>
        /// Holds the id of the template whose preview was last shown. Double-clicking the same row
        /// again returns early, which skips the DB read and the preview round trip.
        /// </summary>
        long lastTemplateId = 0;

        // 1菜鸟模板  2拼多多模板  3云集模板  4京东模板  5抖音模板
        int templateType;
        // 页面加载
        protected override void OnLoad()
        {
            // Each branch checks the mask again. If the key is missing or its value is not 1 to 5,
            // no branch runs, templateType stays 0 and neither list is bound.
            if (args.ContainsKey("mask") && args["mask"].ToInteger() == 1)
            {
                templateType = 1;
                // The second argument is the type filter, passed to the list procedure as a
                // string.
                Q("#template_list").DbBind("cfg_cainiao_print_template_list", new object[] { "1" });
                this.Q("#logistics_list").DbBindSelect("cfg_logistics_list_by_cainiao");
            }
            else if (args.ContainsKey("mask") && args["mask"].ToInteger() == 2)
            {
                templateType = 2;
                // Type 2 passes the comma-separated pair "-2,2", where every other type passes a
                // single value.
                Q("#template_list").DbBind("cfg_cainiao_print_template_list", new object[] { "-2,2" });
                this.Q("#logistics_list").DbBindSelect("cfg_logistics_list_by_pdd");
            }
            else if (args.ContainsKey("mask") && args["mask"].ToInteger() == 3)
            {
                templateType = 3;
                Q("#template_list").DbBind("cfg_cainiao_print_template_list", new object[] { "3" });
                this.Q("#logistics_list").DbBindSelect("cfg_logistics_yj_list");
            }
            else if (args.ContainsKey("mask") && args["mask"].ToInteger() == 4)
            {
                templateType = 4;
                Q("#template_list").DbBind("cfg_cainiao_print_template_list", new object[] { "4" });
                this.Q("#logistics_list").DbBindSelect("cfg_logistics_jd_list");
            }
            else if (args.ContainsKey("mask") && args["mask"].ToInteger() == 5)
            {
                templateType = 5;
                Q("#template_list").DbBind("cfg_cainiao_print_template_list", new object[] { "5" });
                this.Q("#logistics_list").DbBindSelect("cfg_logistics_dy_list");
            }
        }

        // 页面卸载
        protected override void OnUnload()
        {
            // Clearing lastTemplateId means the first double-click after reopening is not treated
            // as a repeat of the previous template.
            this.templateId = 0;
            this.lastTaskId = 0;
            this.lastTemplateId = 0;
        }

        // 删除按钮被点击
        [Htmlayout.Click("#btn_delete")]
        void OnClickDelete()
        {
            // Holds the ids of all checked rows. An empty list stops with a prompt before the
            // confirmation is asked.
            var ids = Q("#template_list").SelectedRowsId();

            if (ids.Count == 0)
            {
                Alert("请选择要删除的模板");
                return;
            }
            if (!Confirm("确定要删除所选模板？删除模板前请确定模板已在模板后台中删除！"))
                return;
            try
            {
                // sys_import_tmp first stores the ids as a JSON array. The delete procedure takes
                // no arguments, so it relies on the set imported just before and the two calls
                // must stay in this order.
                DB.Exec("sys_import_tmp", JSON.Stringify(ids));
                DB.Exec("cfg_cainiao_print_template_delete");
            }
            catch (Exception ex)
            {
                // On failure the function returns here, so the list is not refreshed and the
                // preview pane keeps its content.
                this.ShowException(ex);
                return;
            }
            // After the list refresh, the children of the preview pane are destroyed so no image
            // of a deleted template stays visible.
            Q("#template_list").Xcall("refresh");
            var children = Q("#pic").ChildrenCount;
            for (var i = 0; i < children; ++i)
            {
                Q("#pic").Child(i).Destroy(true);
            }
            Alert("删除成功");
        }

        // 保存按钮被点击
        [Htmlayout.Click("#btn_save")]
        void OnClickSave()
        {
            // Only a double-click sets templateId, so a plain single selection does not enable
            // saving.
            if (templateId <= 0)
            {
                Alert("请双击选择要保存的模板！");
                return;
            }
            var row = new Dictionary<string, object>();
            var newValues = new Dictionary<string, object>();
            // Collects the inputs that carry a field attribute and have neither not_update nor
            // not_insert, as a map from field name to value.
            row = Q("#middle .flat_bar").Inputs("[field]:not([not_update]):not([not_insert])");
            foreach (var item in row)
            {
                // Each value is normalised before saving. Null becomes an empty string, an int
                // array such as {1,3,5} becomes "1,3,5", and anything else goes through ToInteger.
                if (item.Value == null)
                {
                    newValues[item.Key] = "";
                }
                else if (item.Value.GetType().Name.ToString().Contains("Int32[]"))
                {
                    newValues[item.Key] = string.Join(",", (int[])item.Value);
                }
                else
                {
                    newValues[item.Key] = item.Value.ToInteger();
                }
            }
            // rec_id is written after the loop, so it overrides any input that used the same field
            // name.
            newValues["rec_id"] = templateId;

            try
            {
                // ToQueryParam turns the dictionary into the parameter string of the save
                // procedure. An exception is shown and stops the function before the success
                // alert.
                DB.Exec("cfg_cainiao_print_template_save", Window.ToQueryParam(newValues));
            }
            catch (Exception ex)
            {
                this.ShowException(ex);
                return;
            }

            Alert("保存成功");
            Q("#template_list").Xcall("refresh");
        }

        // 模板列表被双击
        [Htmlayout.DblClickTR("#template_list")]
        void OnClickOneItem()
        {
            // Reads the checked row. When there is none, a prompt is shown and templateId keeps
            // its old value.
            var el = Q("#template_list > tr:checked");
            if (el == null)
            {
                Alert("请选择模板");
                return;
            }
            // templateId is updated before the repeat check, so saving targets this row even when
            // the preview is skipped.
            templateId = el.RecId();
            if (lastTemplateId == templateId)
            {
                return;
            }
            lastTemplateId = templateId;

            // 取出模板打印内容
            var row = DB.Row("cfg_cainiao_print_template_get", el.RecId());

            // 绑定并显示数据
            this.Q("#middle .flat_bar").Bind(row);

            // Types 3 and 4 stop after binding. The edit fields are still filled, but the preview
            // pane only shows a text notice.
            if (templateType == 3 || templateType == 4)
            {
                // 云集or京东物流暂不支持预览
                Q("#pic").SetValue("此打印组件暂不支持预览");
                return;
            }

            if (templateType == 5)
            {
                // Type 5 needs no local component. The pane is cleared, a picture element is
                // added, and the stored preview_url becomes its source.
                var url = row["preview_url"].ToString();
                var myImage = new Element("picture");
                Q("#pic").Clear();
                Q("#pic").Append(myImage);
                myImage.SetAttr("src", url);
                return;
            }

            // The standard URL, the custom URL and the custom field JSON are passed to
            // buildPrintTemplateContent, which decides which parts go into the request.
            var userStdTemplateUrl = row["user_std_template_url"].ToString();
            var userStdTemplateCustomUrl = row["user_std_template_custom_url"].ToString();
            var customFields = row["custom_fields"].ToString();

            string printStr = buildPrintTemplateContent(userStdTemplateUrl, userStdTemplateCustomUrl, customFields);
            // Sends the request and fills the preview pane with the returned image, or shows an
            // alert with the error text.
            showPrintTemplate(printStr);
        }
        // 展示模板
        private void showPrintTemplate(string requestStr)
        {
            // imageUrl and message are captured by the socket handlers below and read after the
            // using block ends.
            string imageUrl = null;
            var message = string.Empty;

            string url = string.Empty;
            // Each type maps to a fixed local WebSocket endpoint and a "component not running"
            // alert text. For any other type, both the endpoint and the text stay empty. The alert
            // text stays in message unless the socket opens or a reply clears it.
            switch (templateType)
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
                    url = "ws://127.0.0.1:56322";
                    message = "使用组件失败，请检查云集打印组件是否正常开启";
                    break;
                case 4:
                    url = "ws://127.0.0.1:9113";
                    message = "使用组件失败，请检查京东打印组件是否正常开启";
                    break;
                case 5:
                    url = "ws://127.0.0.1:13888";
                    message = "使用组件失败，请检查抖音打印组件是否正常开启";
                    break;
            }

            // The socket and the wait handle are both disposed at the end of this block, before
            // the result is shown.
            using (var ws = new WebSocket(url, new string[0]))
            using (var evt = new AutoResetEvent(false))
            {
                // Once connected, the request is sent and the default failure text is cleared. If
                // no reply then arrives, message stays null and the preview gets an empty source.
                ws.OnOpen += (sender, e) =>
                {
                    ws.Send(requestStr);
                    message = null;
                };

                // A reply with status "success" and a non-empty previewImage supplies the first
                // URL of that list. A PrintResultNotify command supplies previewURL. Any other
                // reply sets message from msg. A success reply without previewImage neither
                // signals the event nor changes message.
                ws.OnMessage += (sender, e) =>
                {
                    var data = JSON.Decode(e.Data) as IDictionary<string, object>;
                    if (data.ContainsKey("status") && data["status"].ToString() == "success")
                    {
                        if (data.ContainsKey("previewImage") && !data["previewImage"].ToString().Equals(string.Empty))
                        {
                            // previewImage is cast to a list, and only its first entry is used.
                            var imgUrls = (IList<object>)(data["previewImage"]);
                            imageUrl = (string)(imgUrls[0]);
                            evt.Set();
                            message = null;
                        }
                    }
                    else if (data.ContainsKey("cmd") && data["cmd"].Equals("PrintResultNotify"))
                    {
                        imageUrl = data["previewURL"].ToString();
                        evt.Set();
                        message = null;
                    }
                    else
                    {
                        evt.Set();
                        message = data["msg"].ToString();
                    }
                };

                // A socket error replaces message with the error text and releases the wait.
                ws.OnError += (sender, e) =>
                {
                    evt.Set();
                    message = e.Message;
                };

                // In websocket-sharp, Connect blocks until the handshake succeeds or fails, and
                // the OnOpen handler sends the request.
                ws.Connect();

                // Waits at most 2000 ms for a handler to signal. After a timeout, the result is
                // whatever the handlers have set so far.
                if (!evt.WaitOne(2000))
                {
                    evt.Set();
                }
            }

            // A non-null message is shown as an alert, and the preview pane is left as it was.
            if (message != null)
            {
                Alert(message);
            }
            else
            {
                var myImage = new Element("picture");
                Q("#pic").Clear();
                Q("#pic").Append(myImage);
                // For non-type-1 templates, getImgUrl renames the file that the component wrote.
                // For type 2, the renamed file is deleted right after its path is set as the
                // picture source.
                var url1 = getImgUrl(imageUrl);
                myImage.SetAttr("src", url1);
                if (templateType == 2 && !string.IsNullOrEmpty(imageUrl))
                {
                    File.Delete(url1);
                }
            }
        }

        //菜鸟/拼多多/云集的打印组件打印指定图片路径，统一tms标准
        private string getImgUrl(string imgUrl)
        {
            // Empty input gives an empty path, and type 1 URLs are returned unchanged.
            if (string.IsNullOrEmpty(imgUrl))
            {
                return string.Empty;
            }
            if (templateType == 1)
            {
                return imgUrl;
            }
            // Other types take the last path segment of the URL and place it under
            // PrintClient\HttpRoot in the roaming application data folder. For example, a URL
            // ending in /b.jpg maps to ...\PrintClient\HttpRoot\b.jpg.
            string myDocumentsPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            string oldfileName = myDocumentsPath + "\\PrintClient\\HttpRoot\\" + imgUrl.Substring(imgUrl.LastIndexOf("/") + 1);
            // The extension is cut at the last dot and replaced by .png, so b.jpg becomes b.png.
            // File.Move throws if the source is missing or the target already exists.
            string newfileName = oldfileName.Substring(0, oldfileName.LastIndexOf(".")) + ".png";
            File.Move(oldfileName, newfileName);
            return newfileName;
        }

        //构建标准模板的contens数据字段
        private Dictionary<string, object> GetStanderShowData(string userStdTemplateUrl)
        {
            // Builds a fixed sample document in which only templateURL comes from the argument.
            // For type 2, templateURL and signature are nested inside data and the routing fields
            // differ. For all other types, templateURL and signature sit at the top level.
            var standerContarent = new Dictionary<string, object>();

            // 拼多多
            if (templateType == 2)
            {
                standerContarent = new Dictionary<string, object>()
                {
                    {"data", new Dictionary<String,object>(){
                        {  "recipient",  new Dictionary<String,object>(){
                            { "address", new Dictionary<String,object>(){
                                { "city","北京市"},
                                { "detail","花家地社区卫生服务站三层楼我也不知道是哪儿了"},
                                { "district","朝阳区"},
                                { "province","北京"}
                            }}  //收件人地址
                        }},
                        {  "routingInfo",  new Dictionary<String,object>(){
                            { "bigShotCode", "100"},
                            { "bigShotName","100"},
                            { "endBranchCode","100470"},
                            { "endBranchName","北京市内包"},
                            { "objectId","1"},
                            { "threeSegmentCode","100 F073 000"}
                        }},  //热敏面单内容
                        {  "sender",  new Dictionary<String,object>(){
                            { "address", new Dictionary<String,object>(){
                                { "city","北京市"},
                                { "detail","花家地社区卫生服务站二层楼我也不知道是哪儿了"},
                                { "district","朝阳区"},
                                { "province","北京"}
                            }},  //发件人地址
                            { "mobile", "1300000000" }, //发件人手机号
                            { "name", "张三"}, //发件人姓名
                            { "phone", "057100000"} //发件人电话
                        }},
                        {  "packageInfo",  new Dictionary<String,object>(){
                            { "items",""}
                        }},  //商品包裹信息，菜鸟内部
                        { "waybillCode", "9890000160004" }, //面单号
                        { "wpCode", "9890000160004"},  //包裹ID，可改为系统订单编号
                        {  "templateURL",userStdTemplateUrl},  //已下载下来的模板地址
                        {  "signature", "97EADE076C333D0C3346121DD6B91810"}  //面单验证字符串，String，校验面单合法性。渠道需等真实面单到达后，每次打印时需用正式面单信息进行替换
                     }
                    }
                };
            }
            else
            {
                // In the non-type-2 shape, data also adds town to both addresses, a routing block
                // with consolidation, origin and sortation, and a shippingOption block.
                standerContarent = new Dictionary<string, object>()
                {
                    {"templateURL",  userStdTemplateUrl},
                    {"signature",  "ALIBABACAINIAOWANGLUO"},
                    {"data",  new Dictionary<String,object>(){
                        {  "recipient",  new Dictionary<String,object>(){
                            { "address", new Dictionary<String,object>(){
                                { "city","北京市"},
                                { "detail","花家地社区卫生服务站三层楼我也不知道是哪儿了"},
                                { "district","朝阳区"},
                                { "province","北京"},
                                { "town","望京街道"}
                            }}  //收件人地址
                        }},
                        {  "routingInfo",  new Dictionary<String,object>(){
                            { "consolidation",new Dictionary<String,object>(){
                                { "name","杭州"},
                                { "code","hangzhou"}
                            }},
                            { "origin", new Dictionary<String,object>(){
                                { "code","POSTB"}
                            }},
                            { "sortation", new Dictionary<String,object>(){
                                { "name","杭州"}
                            }},
                            { "routeCode","380D-56-04"}
                        }},  //路由信息
                        {  "sender",  new Dictionary<String,object>(){
                            {"address", new Dictionary<String,object>(){
                                { "city","北京市"},
                                { "detail","花家地社区卫生服务站二层楼我也不知道是哪儿了"},
                                { "district","朝阳区"},
                                { "province","北京"},
                                { "town","望京街道"}
                            }},  //发件人地址
                            { "mobile", "1300000000" }, //发件人手机号
                            { "name", "张三"}, //发件人姓名
                            { "phone", "057100000"} //发件人电话
                        }},
                        {  "shippingOption",  new Dictionary<String,object>(){
                            { "shippingOption", new Dictionary<String,object>(){
                                { "code","COD"},
                                { "services", new  Dictionary<String,object>(){
                                    { "SVC-COD", new  Dictionary<String,object>(){
                                        { "value","200"}
                                    } }
                                }}
                            }},
                            { "title", "代收货款"}
                        }},
                        { "waybillCode", "9890000160004" }
                     }
                    }
                };
            }

            return standerContarent;
        }

        //构建自定义模板的contens数据字段
        private Dictionary<string, object> GetCustomShowData(string userStdTemplateCustomUrl, string customFields)
        {
            // Returns null when customFields is exactly two double-quote characters or decodes to
            // an empty list. Otherwise every entry that has a key_name becomes a placeholder
            // field.
            var customContarent = new Dictionary<string, object>();
            var content = new Dictionary<string, object>();
            var detail = new Dictionary<string, object>();
            var goodes = new List<object>();
            if (customFields.Equals("\"\""))
            {
                return null;
            }
            //获取的自定义节点
            var jsonList = (List<object>)JSON.Decode(customFields);
            // The decoded value is cast straight to a list of dictionaries, so customFields must
            // be a JSON array of objects.
            if (jsonList.Count == 0)
            {
                return null;
            }
            foreach (var item in jsonList)
            {
                var jsonItem = (Dictionary<string, object>)item;
                if (!jsonItem.ContainsKey("key_name"))
                {
                    continue;
                }
                var key = jsonItem["key_name"].ToString();
                // Detail keys lose their first 22 characters, so "_data.goods.detail[i].qty"
                // becomes "qty". Other "_data." keys lose 6, so "_data.remark" becomes "remark".
                // The cut is by position, so a key only maps correctly when the prefix is at its
                // start.
                if (key.Contains("_data.goods.detail[i]"))
                {
                    // 自定义节点是详情节点
                    var customField = key.Substring(22);
                    // Detail fields and other fields get different fixed placeholder texts, so the
                    // two kinds can be told apart in the preview image.
                    var customValue = "xxxxxx";
                    detail[customField] = customValue;
                }
                else if (key.Contains("_data."))
                {
                    // 自定义节点是其他节点
                    var customField = key.Substring(6);
                    var customValue = "XXXXXXXX";
                    customContarent[customField] = customValue;
                }
            }
            // All detail fields together form a single goods row, stored as data.goods.detail =
            // [detail].
            if (detail.Count > 0)
            {
                goodes.Add(detail);
            }
            if (goodes != null && goodes.Count > 0)
            {
                content["detail"] = goodes;
                customContarent["goods"] = content;
            }
            // The result always has two entries, templateURL and data. It is therefore non-empty
            // even when no key matched, and the caller's Count check still adds it.
            var resultData = new Dictionary<string, object>()
            {
                {  "templateURL",userStdTemplateCustomUrl},  //已下载下来的模板地址
                {  "data",customContarent }
             };
            return resultData;
        }

        private string buildPrintTemplateContent(string userStdTemplateUrl, string userStdTemplateCustomUrl, string customFields)
        {
            // The session timestamp is used as the task id. If it equals the previous one, an
            // empty string is returned before the pane is cleared or lastTaskId changes.
            var taskId = Session.Timestamp().ToString();
            if (taskId.Equals(lastTaskId.ToString()))
            {
                return "";
            }
            // 清空图片
            var pic = Q("#pic");
            // Old preview children are destroyed before the new request is built.
            for (var i = 0; i < pic.ChildrenCount; ++i)
            {
                pic.Child(i).Destroy(true);
            }
            // The timestamp is recorded only after the equality check, so the next build compares
            // against it.
            lastTaskId = taskId.ToLong();

            var contents = new List<object>();

            // 标准模板
            if (!string.IsNullOrEmpty(userStdTemplateUrl))
            {
                // The standard part is added only when a standard template URL exists.
                var standerResultData = GetStanderShowData(userStdTemplateUrl);
                contents.Add(standerResultData);
            }
            // The custom part needs both a custom URL and custom fields. GetCustomShowData may
            // return null, and the check below skips that case.
            var customResultData = new Dictionary<string, object>();
            // 格式：标准模版和自定义模版存放在一个账号里，且输入的模版格式是自定义模板时
            if (!String.IsNullOrEmpty(userStdTemplateCustomUrl) && !String.IsNullOrEmpty(customFields))
            {
                // 获取自定义模板节点
                customResultData = GetCustomShowData(userStdTemplateCustomUrl, customFields);
                if (customResultData != null && customResultData.Count > 0)
                {
                    contents.Add(customResultData);
                }
            }

            // The print command has preview set and previewType "image", so the component returns
            // a preview link instead of printing. requestID and taskID reuse the timestamp.
            // contents holds zero, one or two template documents under a fixed document id.
            var printData = new Dictionary<string, object>()
                {
                    { "cmd", "print"},
                    { "requestID", taskId},
                    { "version", "1.0"},
                    { "task",  new Dictionary<String,object>(){
                        {  "taskID",  "预览_" + taskId + ""},
                        {  "preview",  true},
                        {  "previewType",  "image"},  //预览结果类型:重量:weight image：预览图链接 base64:预览base64传
                        {  "printer",  ""},  //打印机名
                        {  "documents" ,new List<Object>{
                            new Dictionary<String,object>(){
                                {"documentID","9890000076011" }, //单据ID
                                {  "contents", contents}
                            }
                         }
                       } }
                    }
                };
            return JSON.Stringify(printData);
        }
        // 模板下载
        [Htmlayout.Click("#btn_download")]
        void OnClickDownload()
        {
            // The current templateType is passed so the download dialog shows the matching
            // section.
            var args = new Dictionary<string, object>();
            args["templateType"] = templateType;
            // Only a result of 1, which the dialog returns after handling a download, refreshes
            // the list.
            if (this.DoModal<CloudPrintTemplateDownloadWindow, Dictionary<string, object>>(null, args) == 1)
            {
                Q("#template_list").Xcall("refresh");
                Alert("下载成功");
            }
        }
    }

    /// <summary>
    /// A dialog that shows the section for the given template type, runs that type's download
    /// command, and closes with result 1.
    /// </summary>
    [Window(View = "setting/print/cloud_print_template_download.html", Title = "第三方组件模板下载", Style = Style.WS_DLGFRAME, Width = 300, Height = 200)]
    class CloudPrintTemplateDownloadWindow : BaseWindow<Dictionary<string, object>>
    {
        int templateType;
        protected override void OnLoad()
        {
            // Defaults to type 1 when the caller passes no templateType.
            templateType = args.ContainsKey("templateType") ? args["templateType"].ToInteger() : 1;
            // Types 1, 2, 4 and 5 only reveal their own section, and all of them except type 1
            // also change the title. Type 3 additionally hides #normal and shows its logistics
            // selector.
            if (templateType == 1)
            {
                this.Q("#cainiao").SetStyleAttr("display", "block");
            }
            else if (templateType == 2)
            {
                this.Q("#pdd").SetStyleAttr("display", "block");
                SetTitle("拼多多模板下载");
            }
            else if (templateType == 3)
            {
                Q("#normal").SetStyleAttr("display", "none");
                this.Q("#yj").SetStyleAttr("display", "block");
                this.Q("#yj_logistics").SetStyleAttr("display", "block");
                SetTitle("云集模板下载");
            }
            else if (templateType == 4)
            {
                Q("#jd").SetStyleAttr("display", "block");
                SetTitle("京东模板下载");
            }
            else if (templateType == 5)
            {
                Q("#dy").SetStyleAttr("display", "block");
                SetTitle("抖音模板下载");
            }
        }
        [Htmlayout.Click("#btn_download")]
        void OnClickBtnDownLoad()
        {
            int shopId = 0;
            // Types 1, 2, 4 and 5 require a shop chosen in shop_name. Type 3 uses the logistics id
            // instead, held in the same shopId variable. Any other type skips this check with
            // shopId 0.
            if (templateType == 1 || templateType == 2 || templateType == 4 || templateType == 5)
            {
                shopId = Q("[field='shop_name']").IntegerValue;
                if (shopId <= 0)
                {
                    Alert("请选择店铺");
                    return;
                }
            }
            else if (templateType == 3)
            {
                shopId = Q("[field='logistics_id']").IntegerValue;
                if (shopId <= 0)
                {
                    Alert("请选择物流");
                    return;
                }
            }

            // Each type reads its own type field and sends its own download command through
            // sys_ext_cmd, together with the selected id and that type value.
            if (templateType == 1)
            {
                /*菜鸟模板和装潢*/
                var type = Q("[field='cainiao_type']").IntegerValue;
                DB.Exec("sys_ext_cmd", "logistics", "download_top_logistics_template", shopId, type);
            }
            else if (templateType == 2)
            {
                /*拼多多模板下载*/
                var type = Q("[field='pdd_type']").IntegerValue;
                DB.Exec("sys_ext_cmd", "logistics", "download_pdd_logistics_template", shopId, type);
            }
            else if (templateType == 3)
            {
                /*云集物流下载*/
                var type = Q("[field='yj_type']").IntegerValue;
                DB.Exec("sys_ext_cmd", "logistics", "download_yj_logistics_template", shopId, type);
            }
            else if (templateType == 4)
            {
                /*京东物流下载*/
                var type = Q("[field='jd_type']").IntegerValue;
                DB.Exec("sys_ext_cmd", "logistics", "download_jd_logistics_template", shopId, type);
            }
            else if (templateType == 5)
            {
                /*抖音物流下载*/
                var type = Q("[field='dy_type']").IntegerValue;
                DB.Exec("sys_ext_cmd", "logistics", "download_dy_logistics_template", shopId, type);
            }
            // Reached only when no DB.Exec threw. It is also reached for a type outside 1 to 5,
            // where no command runs at all.
            this.EndDialog(1);
        }
    }
}
