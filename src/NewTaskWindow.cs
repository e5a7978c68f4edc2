/*
 * Drives a dialog that creates or edits a task record, optionally linked to a sales trade, an
 * other-stockout order or a stockin order, plus a linked object, up to ten images and a list of
 * detail rows. OnLoad reads the args dictionary to choose between plain new, batch new (order info
 * hidden) and modify mode, filling fields from database rows. The picker, image and detail
 * handlers keep the orderId, objectId and imageId fields and the DOM in step, and OnSave later
 * reads all of these. OnSave first sends the changed detail rows as JSON, then calls either the
 * batch or the single-task procedure, then resets the form and closes only when the dialog was
 * opened with args.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Htmlayout;
using CommonUtil;
using RaldeRix.Model;
using RaldeRix.Service;
using RaldeRix.Control;

namespace RaldeRix.Control
{
    /// <summary>
    /// The dialog is typed on a string-to-object dictionary; keys read from it are order_id,
    /// new_batch, is_modify and rec_id, and a null args means a standalone new-task window that
    /// stays open after each save.
    /// </summary>
    [Window(View = "office_automation/new_task.html", Title = "新建事务", Style = Style.WS_THICKFRAME | Style.WS_POPUPWINDOW, Width = 1280, Height = 700)]
    public class NewTaskWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// The numbers 1, 2 and 3 are compared against the integer value of the order_type field,
        /// so they must match that select's option values.
        /// </summary>
        enum OrderType { trade = 1, unsales_stockout, stockin };

        /// <summary>
        /// Id of the linked document; sent as order_id only when the order number field is
        /// non-empty at save time.
        /// </summary>
        int orderId;  //关联单据ID
        /// <summary>
        /// Set by the object picker and cleared when the object type changes or the form resets;
        /// OnSave copies it into object_id because it is not read from any input.
        /// </summary>
        int objectId; //关联对象ID
        /// <summary>
        /// Running counter giving each picture and its delete button the same sign value; it only
        /// grows until the delete-all handler sets it back to 0.
        /// </summary>
        int imageId;  //图片ID
        /// <summary>
        /// Stays 0 for a new task and is set from rec_id in modify mode; passed as the first
        /// argument of oa_task_edit.
        /// </summary>
        int taskId;   //事务ID

        Element contentsList;  //事务明细

        protected override void OnLoad()
        {
            if (args != null)
            {
                if (args.ContainsKey("order_id"))
                {
                    // With new_batch equal to 1 the order section is hidden and orderId stays 0;
                    // OnSave then uses the raw order_id argument instead.
                    if (args["new_batch"].ToInteger() == 1) 
                        this.Q("#order_info").SetStyleAttr("display", "none"); //在批量任务界面隐藏关联单据信息
                    else
                    {
                        // A single linked trade: the fields are filled from the sales trade row
                        // and the order type and picker button are disabled so the link cannot be
                        // changed.
                        orderId = args["order_id"].ToInteger();
                        Row tradeRow = DB.Row("sales_trade_get", orderId);

                        Q("[field='order_type']").SetValue((int)OrderType.trade).SetState(ElementState.STATE_DISABLED);
                        Q("[field='shop_name']").SetValue(tradeRow["shop_name"]);
                        Q("[field='warehouse_id']").SetValue(tradeRow["warehouse_id"]);
                        Q("[field='owner_id']").SetValue(tradeRow["owner_id"]);
                        Q("[field='order_amount']").SetValue(tradeRow["total_amount"]);
                        Q("[field='order_no']").SetValue(tradeRow["trade_no"].ToString());
                        Q("[field='src_oms_no']").SetValue(tradeRow["src_tids"]);
                        Q("[field='goods_count']").SetValue(Session.Transform("goods_count", tradeRow["goods_count"].ToString()));
                        Q("[field='goods_type_count']").SetValue(tradeRow["goods_type_count"]);
                        // The no_reset attribute makes OnReset skip these fields, so the trade
                        // link survives a save that leaves the window open.
                        Q("[field='shop_name']").SetAttr("no_reset", string.Empty);
                        Q("[field='order_no']").SetAttr("no_reset", string.Empty);
                        Q("[field='warehouse_id']").SetAttr("no_reset", string.Empty);
                        Q("[field='owner_id']").SetAttr("no_reset", string.Empty);
                        Q("#btn_order_no").SetState(ElementState.STATE_DISABLED);
                    }
                }

                if (args.ContainsKey("is_modify") && args["is_modify"].ToInteger() == 1)
                {
                    // Modify mode: the task row is bound to #task_info first, so order_type
                    // already holds the stored type when LoadOrderInfo reads it below.
                    taskId = args["rec_id"].ToInteger();
                    SetTitle("修改事务");
                    Row task = DB.Row("oa_task_get_info", taskId);
                    Q("#task_info").Bind(task);
                    if (task["order_id"].ToInteger() > 0)
                    {
                        orderId = task["order_id"].ToInteger();
                    }
                    // Called even when the task has no order; orderId then stays at its earlier
                    // value, 0 unless an order_id argument set it.
                    LoadOrderInfo(orderId);
                    if (task["image"].ToString() != string.Empty)
                    {
                        // Images are stored as a comma-joined list ending in a comma, e.g.
                        // "a.png,b.png," splits into three entries, and the empty last entry is
                        // skipped at the check below.
                        string[] imgs = task["image"].ToString().Split(',');
                        foreach (var img in imgs)
                        {
                            if (img != string.Empty)
                                LoadPicture(img);
                        }
                    }
                    Q("[field='order_type']").SetState(ElementState.STATE_DISABLED);
                    for (int i = 1; i <= 3; i++)
                    {
                        Q("#sel_prop" + i).SetValue(task["prop" + i]);
                    }
                    this.Q("#detail_list").DbBind("oa_task_get_detail", taskId);
                }
            }

            // Runs in every mode: labels the three custom properties from config and fills each
            // select with the property type 100 + i, e.g. 101 for the first.
            for (int i = 1; i <= 3; i++)
            {
                Q("#prop" + i).SetText(Cache.GetCfg("oa_task_prop" + i));
                Q("#sel_prop" + i).DbBindSelect("cfg_custom_prop_abled_get_by_type", 100 + i);
            }

            Q("#sel_item").Xcall("bind_select", "cfg_oper_reason_get_by_class", 11);
        }

        private void LoadOrderInfo(int orderId)
        {
            // Chooses the query by the current order type; each branch fills order number and
            // source number, and only the trade branch fills shop name and amount.
            int orderType = Q("[field='order_type']").IntegerValue;
            Row tradeRow = null;
            switch (orderType)
            {
                case (int)OrderType.trade:   //销售出库单
                    tradeRow = DB.Row("sales_trade_get", orderId);
                    Q("[field='order_no']").SetValue(tradeRow["trade_no"]);
                    Q("[field='shop_name']").SetValue(tradeRow["shop_name"]);
                    Q("[field='src_oms_no']").SetValue(tradeRow["src_tids"]);

                    string total_amount = tradeRow["total_amount"].ToString();
                    // When total_amount equals the literal text at this line, the amount field is
                    // left as it was instead of showing that text.
                    if (total_amount != "无权限")
                        Q("[field='order_amount']").SetValue(total_amount);
                    break;
                case (int)OrderType.unsales_stockout:   //其他出库单
                    tradeRow = DB.Row("stockout_order_unsales_get", orderId);
                    Q("[field='order_no']").SetValue(tradeRow["stockout_no"]);
                    Q("[field='src_oms_no']").SetValue(tradeRow["src_oms_no"]);
                    break;
                case (int)OrderType.stockin:            //入库单
                    tradeRow = DB.Row("stockin_order_get_by_stockin_id", orderId);
                    Q("[field='order_no']").SetValue(tradeRow["stockin_no"]);
                    Q("[field='src_oms_no']").SetValue(tradeRow["src_oms_no"]);
                    break;
                default: break;
            }

            // An order type outside 1 to 3 leaves tradeRow null, so none of the shared fields
            // below are touched.
            if (tradeRow == null)
                return;

            // Fields common to all three document queries: warehouse, owner and goods counts;
            // goods_count goes through Session.Transform before display.
            Q("[field='warehouse_id']").SetValue(tradeRow["warehouse_id"]);
            Q("[field='owner_id']").SetValue(tradeRow["owner_id"]);
            Q("[field='goods_count']").SetValue(Session.Transform("goods_count", tradeRow["goods_count"].ToString())); 
            Q("[field='goods_type_count']").SetValue(tradeRow["goods_type_count"]);
        }

        [SelectChanged("[field='order_type']")]
        void OnSelectOrderType()
        {
            // Changing the order type clears the shown order data; orderId itself is not cleared,
            // but with an empty order number OnSave sends order_id 0.
            OnResetOrder();
        }

        private void OnResetOrder()
        {
            // Clears display values only; orderId and the disabled states set by OnLoad are left
            // unchanged.
            Q("[field='shop_name']").SetValue(string.Empty);
            Q("[field='order_amount']").SetValue(string.Empty);
            Q("[field='order_no']").SetValue(string.Empty);
            Q("[field='src_oms_no']").SetValue(string.Empty);
            Q("[field='warehouse_id']").SetValue(0);
            Q("[field='owner_id']").SetValue(0);
            Q("[field='goods_count']").SetValue(string.Empty); 
            Q("[field='goods_type_count']").SetValue(string.Empty);
            
        }

        [Click("#btn_order_no")]
        void OnClickSelectOrder()
        {
            int orderType = Q("[field='order_type']").IntegerValue;
            // An order type of 0 means no linked business is chosen, so there is nothing to pick
            // from.
            if (orderType == 0)
            {
                Alert("请先选择关联业务");
                return;
            }
            
            Dictionary<string, object> data = new Dictionary<string, object>();

            switch (orderType)
            {
                case (int)OrderType.trade:
                    // Each picker fills data with an orderId key on OK; a cancel returns before
                    // any field is cleared.
                    if (DoModal<SalesTradeSelectWindow, Dictionary<string, object>>(null, data) != IDOK)
                        return;
                    break;
                case (int)OrderType.unsales_stockout:
                    if (DoModal<StockOutOrderSelectWindow, Dictionary<string, object>>(null, data) != IDOK)
                        return;
                    break;
                case (int)OrderType.stockin:
                    if (DoModal<StockintSelectWindow, Dictionary<string, object>>(null, data) != IDOK)
                        return;
                    break;
                default:break;
            }

            // Old values are cleared before loading because the trade branch fills shop and amount
            // while the other two branches do not.
            OnResetOrder();
            orderId = data["orderId"].ToInteger();
            LoadOrderInfo(orderId);
        }

        [Click("#btn_object_name")]
        void OnChoseObjectName(Element e)
        {
            // The picker is chosen by the object type; each picker returns objectId and objectName
            // in data, and a cancel keeps the previous choice.
            int objectType = this.Q("widget[field='object_type']").IntegerValue;

            if (objectType == 0)
            {
                Alert("请选择关联对象");
                return;
            }

            Dictionary<string, object> data = new Dictionary<string, object>();

            if (objectType == (int)EnumOaObject.provider)
            {
                if (DoModal<ProvidersSelectWindow, Dictionary<string, object>>(null, data) != IDOK)
                    return;
                objectId = data["objectId"].ToInteger();
                Q("[field='object_name']").SetValue(data["objectName"]);
            }
            else if (objectType == (int)EnumOaObject.clerk)
            {
                if (DoModal<EmployeeSelectWindow, Dictionary<string, object>>(null, data) != IDOK)
                    return;
                objectId = data["objectId"].ToInteger();
                Q("[field='object_name']").SetValue(data["objectName"]);
            }
            else if (objectType == (int)EnumOaObject.express)
            {
                if (DoModal<LogisticsSelectedWindow, Dictionary<string, object>>(null, data) != IDOK)
                    return;
                objectId = data["objectId"].ToInteger();
                Q("[field='object_name']").SetValue(data["objectName"].ToString());
            }
            else
            {
                // Any other object type clears the name, the hidden #object_id field and the
                // stored id.
                Q("edit[field='object_name']").SetValue(string.Empty);
                Q("#object_id").SetValue(0);
                objectId = 0;
            }
            
        }

         [SelectChanged("widget[field='object_type']")]
         void OnObjectTypeChange()
         {
             Q("edit[field='object_name']").SetValue(string.Empty);
             Q("#object_id").SetValue(0);
             objectId = 0;
         }

        [Click("#btn_add_class")]
        void OnClickNewClass()
        {
            // Refreshes the class selector only when the new-class dialog returns OK, so the new
            // class shows up in it.
            if (DoModal<NewClassWindow,int>(null,(int)EnumOaClass.task) == IDOK)
            {
                Q("[field='class_id']").Xcall("refresh");
            }
        }

        [Click("#btn_add_detail")]
        void OnClickAddTaskDetail()
        {
            CreateDetailTr();
        }

        void CreateDetailTr(string content = "")
        {
            // Clones the hidden template row into the list; rec_id 0 marks it as new, and changed
            // makes OnSave include it.
            contentsList = this.Q("#detail_list");
            Element temp = this.Q("#detail_list_temp > tr");
            Element newDetail = temp.Clone().AppendTo(contentsList).SetAttr("rec_id", 0).SetAttr("editable").SetAttr("changed");
            
            if (content != string.Empty)
            {
                newDetail.Q("[field='body']").SetValue(content);
            }
        }

        [Click("#btn_del_detail")]
        void OnClickDelTaskDetail()
        {
            var list = Q("#detail_list");
            
            // A null result means no detail row is checked, so the user is told to select one
            // first.
            if (list.Q("tr:checked") == null)
            {
                Alert("请选择事务明细");
                return;
            }

            if (!Confirm("确定删除事务内容？"))
                return;

            list.ForEach(delegate(Element element)
            {
                // Rows already saved (rec_id above 0) are only hidden, flagged changed and
                // unchecked, so OnSave sends them with deleted set to 1; unsaved rows are tagged
                // for removal.
                if (element.RecId() > 0)
                {
                    element.SetAttr("hidden").SetAttr("changed").SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    element.SetAttr("bDeleted", 1);
                }
            }, "tr:not(.header):checked");

            // Rows tagged above are removed from the DOM entirely, since they have no stored
            // record to delete.
            S("#detail_list tr[bDeleted]").Destroy();
        }

        [Click("#btn_add_dept")]
        void OnClickNewDept()
        {
            if (DoModal<NewClassWindow,int>(null,(int)EnumOaClass.dept) == IDOK)
            {
                Q("[field='dept_id']").Xcall("refresh");
            }
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // The flag list is refreshed after the dialog whatever its result.
            DoModal<FlagWindow,int>(null,(int)EnumOaClass.flag);
            Q("#task_flag").Xcall("refresh");
        }

        [Click("#btn_add_image")]
        void OnAddPicture(Element e)
        {
            // Each image adds two children, a picture and a delete button, so half the child count
            // is the image count; e.g. 20 children means 10 images and the add is refused.
            int count = Q("#image_area").ChildrenCount / 2; //计算已经插入的图片格数
            if (count >= 10)
            {
                Alert("图片数量不能超过10张");
                return;
            }

            Dictionary<string, object> data = new Dictionary<string, object>()
			{
				{"title","请输入图片URL"}
			};
            string url = String.Empty;
            if (DoModal<TextInputWindow, Dictionary<string, object>>(null, data) != IDOK)
                return;
            
            url = data["body"].ToString();
            // Fewer than seven characters cannot hold a scheme prefix, and this check also keeps
            // the Substring below in range.
            if(url.Length<7)
            {
                Alert("格式不正确");
                return;
            }
             string preUrl = url.Substring(0,7);
             if (preUrl != "http://" && preUrl != "https:/")
             {
                 Alert("URL只支持HTTP或HTTPS");
                 return;
             }
             
            // Three-letter extensions are compared on the last three characters, and jpeg is
            // checked separately with EndsWith because it has four.
            string suffix = url.Substring(url.Length - 3);
            bool isImage = false;
            if (suffix == "jpg" || suffix == "png" || suffix == "bmp" || url.EndsWith("jpeg") )
            {
                isImage = true;
            }
            if(!isImage)
            {
                Alert("请选择'jpg,png,bmp,jpeg'类型文档！");
                return;
            }
            LoadPicture(url);
        }

        [Click("#btn_upload_image")]
        void OnUploadImage()
        {
            int count = Q("#image_area").ChildrenCount / 2; //计算已经插入的图片格数
            if (count >= 10)
            {
                Alert("图片数量不能超过10张");
                return;
            }
            // An empty or null result from the upload is treated as cancelled or failed, and
            // nothing is added.
            var url = CommonUtil.Utils.ImageUpload(Hwnd(true));
            if (!string.IsNullOrEmpty(url))
            {
                LoadPicture(url);
                Alert("上传成功");
            }
        }

        [KeyDown("#image_area")]
        void OnKeyDown2(Element e, KeyArguments evt)
        {
            // When the key test matches, images come from CopyImage; the whole batch is refused if
            // it would push the total above ten, e.g. 8 present plus 3 pasted.
            if ((evt.AltState & 1) != 0 && evt.KeyCode == 86)
            {
                var urls = CommonUtil.Utils.CopyImage(Hwnd(true));
                if (urls.Length == 0) return;

                int count = Q("#image_area").ChildrenCount / 2; //计算已经插入的图片格数
                if (count + urls.Length  > 10)
                {
                    Alert("图片数量不能超过10张");
                    return;
                }
                foreach (var url in urls)
                {
                    LoadPicture((string)url);
                }
            }
        }

        private void LoadPicture(string url)
        {
            var area = Q("#image_area");
            // The same incremented sign is set on the picture and its button so the click handler
            // can remove them as a pair.
            imageId++;

             Element img = new Element("picture");
             ImageService.SetElement(img, url);
             // src_url keeps the original address because OnSave builds image_urls from this
             // attribute.
             area.Append(img.SetAttr("src_url", url).SetAttr("sign", imageId));
             area.Append(new Element("btn").SetAttr("style","color:red").SetAttr("value", "删除").SetAttr("sign", imageId));
        }

        [Click("#btn_delete_image")]
        void OnDeleteImage()
        {
            // Removes every picture and button and restarts the sign counter at 0.
            S("#image_area > picture").Destroy();
            S("#image_area > btn").Destroy();
            imageId = 0;
        }

        [Click("[sign]")]
        void OnClickDeleteImage(Element e)
        {
            // Deletes both elements sharing the clicked element's sign value.
            int sign = e.Attr("sign").ToInteger();
            Q(string.Format("#image_area > picture[sign={0}]", sign)).Destroy();
            Q(string.Format("#image_area > btn[sign={0}]", sign)).Destroy();
        }

        bool OnCheckDecimal()
        {
            // True when the order_amount field has no invalid attribute.
            return !Field("order_amount").AttrExists("invalid");
        }

		[Click("#btn_save")]
        void OnSave()
        {
            string title = Q("#edt_title").StringValue;
            if (title == string.Empty)
            {
                Alert("事务标题不能为空");
                return;
            }

            if (Q("[field='class_id']").IntegerValue == 0)
            {
                Alert("请选择事务类别");
                return;
            }

            // Collects every field input except those marked not_update or not_insert; the title
            // length check uses this collected value.
            var param = Inputs("[field]:not([not_update]):not([not_insert])");

            if (((string)param["title"]).Length > 1024) 
            {
                Alert("事务标题不能超过1024个字！");
                return;
            }

            param["image_urls"] = string.Empty;
            ForEach(delegate(Element element)
            {
                var url = element.Attr("src_url");
                // Each URL is followed by a comma, so the stored list ends with one; OnLoad skips
                // the resulting empty entry.
                param["image_urls"] += url+",";
            }, "#image_area > picture");

            //保存事务明细
            List<object> contentList = new List<object>();
            
            // Only rows marked changed are sent; rows with an empty body are skipped, including
            // hidden ones, and each entry pairs the row's rec_id with its query-string form.
            Q("#detail_list").ForEach(delegate(Element element)
            { 
                var form = element.Inputs("[field]:not([not_update]):not([not_insert])");

                if (form["body"].ToString() == string.Empty)
                    return false; 

                long detail_rec_id = element.RecId();
 
                if (element.AttrExists("hidden"))
                {
                    // Hidden rows are those removed in the delete handler; the flag is sent so the
                    // stored detail is deleted.
                    form["deleted"] = 1;
                }

                contentList.Add(new object[] {detail_rec_id, Window.ToQueryParam(form)});

                return false;
            }, "tr[changed]:not(.header)");

            // The detail JSON is sent before both the batch and the single-task call.
            DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(contentList));



            if (args != null && args.ContainsKey("new_batch") && args["new_batch"].ToInteger() == 1) //批量建立事务
            {
                // Batch mode passes the raw order_id argument as a string to the batch procedure;
                // the order and amount checks below do not run in this branch.
                string order_id = args["order_id"].ToString();
                try
                {
                    DB.Exec("sales_oa_task_new_batch", order_id, Window.ToQueryParam(param));
                }
                catch (Exception ex)
                {
                    ShowException(ex);
                    return;
                }
            }
            else
            { 
                int orderType = Q("[field='order_type']").IntegerValue;
                string orderNo = Q("[field='order_no']").StringValue;

                // A chosen order type with no order number is refused.
                if (orderType > 0 && String.IsNullOrEmpty(orderNo))
                {
                    Alert("请选择关联单据");
                    return;
                }

                if (!this.OnCheckDecimal())
                {
                    // An invalid amount is replaced with zero formatted to four decimals, both in
                    // the field and in the saved parameters.
                    decimal dec = 0.0000M;
                    Field("order_amount").SetValue(dec.ToString(4), true);
                    param["order_amount"] = dec.ToString(4);
                }

                // An empty amount is saved as 0.
                if (String.IsNullOrEmpty((string)param["order_amount"]))
                {
                    Q("[field='order_amount']").SetValue(0);
                    param["order_amount"] = 0;
                }
                
                // An empty order number sends 0 even when orderId still holds an earlier id.
                param["order_id"] = String.IsNullOrEmpty(orderNo) ? 0 : orderId;
                param["object_id"] = objectId;

                try
                {
                    DB.Exec("oa_task_edit", taskId, Window.ToQueryParam(param));
                }
                catch (Exception ex)
                {
                    ShowException(ex);
                    return;
                }
            }

            Alert("保存成功！");

            // Resets the form after a successful save; with no args the window stays open for the
            // next task.
            OnReset();

            if (args != null)
                EndDialog(IDOK);
        }

        [Click("#btn_reset")]
        void OnReset()
        {
            // Edits carrying no_reset, such as the trade link fields from OnLoad, keep their
            // values.
            S("edit:not([no_reset])").SetValue(string.Empty);
            ForEach(delegate(Element element)
            {
                // Each resettable dropdown is set to the value of its first option, or 0 if that
                // option has none.
                element.SetValue(element.Q("option").GetData("value", 0));
            }, "widget[type='select-dropdown']:not([no_reset])");

            // Clears images from the DOM; imageId is not reset here, so later signs keep counting
            // up.
            Q("#image_area").Clear(); //重置图片列表
            Q("widget[type=date]").SetValue(string.Empty);
            Q("widget[type=time]").SetValue(string.Empty);
            Q("widget[field='flag_id']").SetValue("0");
            Q("edit[field='title']").SetValue(string.Empty);
            Q("#object_id").SetValue("0");
            objectId = 0;

            // Empties the detail list, including rows not yet saved.
            Q("#detail_list").ListViewClear();

            for (int i = 1; i <= 3; i++)
            {
                Q("#sel_prop" + i).SetValue(string.Empty);
            }
        }

        [Click("#btn_add")]
        void OnClickAdd()
        {
            Dictionary<string, object> data = new Dictionary<string, object>();
            data["reason_type"] = (int)EnumOaReasonType.task;
            // The reason list dialog is opened for the task reason type, and the selector is
            // refreshed afterwards whatever its result.
            this.DoModal<ReasonListWindow, Dictionary<string, object>>(null, data);
            Q("#sel_item").Xcall("refresh");
        }

        [SelectChanged("#sel_item")]
        void OnChangedItem(Element e)
        {
            object id = e.GetValue();
            // Looks up the chosen reason and, when a row is found, adds a new detail row prefilled
            // with its title.
            Row reasonDo = DB.Row("cfg_oper_reason_get_name", id);
            if (reasonDo != null)
                CreateDetailTr(reasonDo["title"].ToString());
        }
	}
}
