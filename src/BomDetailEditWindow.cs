/*
 * Edits one bill of materials: a header form plus two row lists, raw materials (#material_list)
 * and finished products (#product_list), whose added rows are cloned from the same #template row
 * and tagged with a spec_id. When editing, the lists are loaded from stored data. Rows can also be
 * added from the spec picker dialog or from an import, and a spec already in the target list then
 * has its quantity increased instead of getting a second row. Saving runs OnCheckInputs, stages
 * every row through sys_import_tmp and then runs the insert or update with the header fields.
 * ownerId holds the owner the lists were built for and guards imports and owner changes.
 */
using Htmlayout;
using CommonUtil;
using System.Collections.Generic;
using RaldeRix.Model;
using System;

namespace RaldeRix.Control
{
    [Window(View = "goods/goods_process/bom_detail_edit.html", Title = "编辑物料清单", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX, Width = 960, Height = 600)]
    public class BomDetailEditWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Owner the current lists belong to. It is read once on load and changed only when an
        /// owner switch is allowed, and it is also the value written back to the select when the
        /// user cancels a switch.
        /// </summary>
        private Int32 ownerId;
        /**
         * 生成物料清单信息
         * 如果是编辑状态则需要 加载原有的清单和原料信息
        */
        private Int64 bomId;
        public BomDetailEditWindow()
        {
        }
        /// <summary>
        /// The type argument chooses the mode: greater than 0 loads an existing bill for editing, 0
        /// creates a new one and only changes the title.
        /// </summary>
        protected override void OnLoad()
        {
            if (args.ContainsKey("type") && args["type"].ToInteger() > 0)
            {
                this.Q("#header").Bind(args);//绑定 表头数据
                if (args.ContainsKey("bind_owner_id"))
                {
                    this.Q("#owner_id").SetValue(args["bind_owner_id"]);
                }
                // Both lists use the same query; the 0 or 1 argument picks materials or products
                // for the given bom_id.
                this.Q("#material_list").DbPageBind("goods_bom_get_detail", 0, args["bom_id"]);
                this.Q("#product_list").DbPageBind("goods_bom_get_detail", 1, args["bom_id"]);
                this.bomId = args["bom_id"].ToLong();
            }
            if (args["type"].ToInteger() == 0)
            { //类型为0 新建
                this.SetTitle("新建物料清单");
            }
            // This runs after the header is bound, so in edit mode the stored owner is taken up as
            // the starting ownerId.
            this.ownerId = Q("[field='owner_id']").IntegerValue;
        }
        /// <summary>
        /// Both add buttons share this handler, and the clicked button's id decides which list
        /// receives the picked specs.
        /// </summary>
        [Click("#btn_add_bom,#btn_add_product")]
        private void OnAddMaterial(Element e)
        {//原料 和 成品 的加载
            Dictionary<string, object> param = new Dictionary<string, object>();
            param["owner_id"] = this.Q("#owner_id").GetValue();
            String elementId = e.Attr("id");//当前触发 添加按钮的 元素id
            if (elementId.Equals("btn_add_bom"))
            {//添加 原料
                // Only the material button sets the bom key; the product button sends the owner
                // alone.
                param["bom"] = 0;
            }
            Object result = DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, param);
            // A result of 1 means the picker finished, and the chosen specs are then read back
            // from param as two lists, specids and nums, matched by index.
            if (result.ToInteger() == 1)
            {
                for (int i = 0; i < ((List<Object>)param["specids"]).Count; i++)
                {
                    Object specId = ((List<Object>)param["specids"])[i];
                    Object nums = ((List<Object>)param["nums"])[i];

                    if (elementId.Equals("btn_add_bom"))
                    {
                        // If the spec already has a row, its quantity grows instead, e.g. a row
                        // with 2 plus a picked 3 becomes 5, and no new row is cloned.
                        Element exists_element = this.Q(String.Format("#material_list > tr[data-spec_id={0}]", specId));
                        if (exists_element != null)
                        {
                            exists_element.Q("edit[field='num']").SetValue((exists_element.Q("edit[field='num']").DecimalValue + nums.ToDecimal()).ToString());//重新赋值
                            continue;
                        }
                    }
                    else
                    {//成品
                        Element exists_element = this.Q(String.Format("#product_list >tr[data-spec_id={0}]", specId));
                        if (exists_element != null)
                        {
                            exists_element.Q("edit[field='num']").SetValue((exists_element.Q("edit[field='num']").DecimalValue + nums.ToDecimal()).ToString());
                            continue;
                        }
                    }
                    Element tr = this.Q("#template > tr").Clone();
                    Row row = DB.Row("goods_spec_get_info", specId);
                    row["num"] = nums.ToDecimal();
                    if (elementId == "btn_add_bom")
                    {
                        tr.AppendTo(this.Q("#material_list"));
                    }
                    else
                    {//成品
                        tr.AppendTo(this.Q("#product_list"));
                    }
                    // The row is bound to the spec's info with num set, then tagged with spec_id;
                    // that tag is what the duplicate lookups above and the save step read.
                    tr.Bind(row).SetData("spec_id", specId);
                }
            }
        }
        /// <summary>
        /// Imports goods from a file into one of the lists, chosen by the clicked button's id:
        /// btn_im_bom for materials, btn_im_pro for products.
        /// </summary>
        [Click("[import_code='import_goods2'] button")]
        private void OnImportData(Element e)
        {
            // The import call needs an owner, so nothing runs until ownerId is positive.
            if (ownerId <= 0)
            {
                this.Alert("请选择货主");
                return;
            }
            String elementId = e.Attr("id");//当前触发元素id
            // The import returns either a dictionary holding an error text or an import id; a 0 id
            // is treated as failure, and any other id is used to read the imported rows.
            Object importId = this.Q("[import_code='import_goods2']").Xcall("import", bomId, 1, 0, 0, ownerId);
            if (importId is Dictionary<String, Object>)
            {
                this.Alert((String)((Dictionary<String, Object>)importId)["error"]);
                return;
            }
            if (importId.ToInteger() == 0)
            {
                this.Alert("导入失败");
                return;
            }
            RowSet rows = DB.Rows("goods_select_by_import2", importId);
            // Each imported row's target_id is matched against data-spec_id, so an existing row
            // gets the imported quantity added instead of a duplicate row.
            foreach (Row row in rows)
            {
                if (elementId.Equals("btn_im_bom"))
                {
                    Int32 goods_id = row["target_id"].ToInteger();//获取当前货品id
                    Element exists_element = this.Q(String.Format("#material_list > tr[data-spec_id={0}]", goods_id));
                    if (exists_element != null)
                    {//判断列表中是否存在
                        exists_element.Q("edit[field='num']").SetValue(exists_element.Q("edit[field='num']").DecimalValue + row["num"].ToDecimal());
                        continue;
                    }
                }
                else if (elementId.Equals("btn_im_pro"))
                {
                    Int32 goods_id = row["target_id"].ToInteger();
                    Element exists_element = this.Q(String.Format("#product_list > tr[data-spec_id={0}]", goods_id));
                    if (exists_element != null)
                    {
                        exists_element.Q("edit[field='num']").SetValue(exists_element.Q("edit[field='num']").DecimalValue + row["num"].ToDecimal());
                        continue;
                    }
                }
                Element tr = this.Q("#template > tr").Clone();//复制原料清单的模板
                Row r = DB.Row("goods_spec_get_info", row["target_id"]);
                r["num"] = row["num"];
                if (elementId.Equals("btn_im_bom"))
                {
                    tr.AppendTo(this.Q("#material_list"));
                }
                else if (elementId.Equals("btn_im_pro"))
                {
                    tr.AppendTo(this.Q("#product_list"));
                }
                tr.Bind(r).SetData("spec_id", row["target_id"]);
            }
        }
        [SelectChanged("[qp='owner_id']")]
        private void OnSelectChangeOwnerId()
        {//切换货主条件
            // A list with fewer than 2 children holds only its header row, so the owner can change
            // without losing any rows.
            if (this.Q("#material_list").ChildrenCount < 2 && this.Q("#product_list").ChildrenCount < 2)
            {
                // With empty lists, the stored owner follows the selection at once.
                ownerId = Q("#owner_id").IntegerValue;
                return;
            }
            // Declining keeps the lists and puts the select back to the stored owner.
            if (!this.Confirm("更改货主会清空原料与成品列表，是否确认？"))
            {
                this.Q("#owner_id").SetValue(ownerId);
                return;
            }
            // Rows are cleared before ownerId is updated, so the lists and the stored owner change
            // together.
            this.Q("#material_list").ListViewClear();
            this.Q("#product_list").ListViewClear();
            ownerId = Q("#owner_id").IntegerValue;
        }
        /// <summary>
        /// Double-clicking a row in either list deletes that list's checked row after confirmation;
        /// the handler's element is the list itself, so its id picks the list.
        /// </summary>
        [DblClickTR("#material_list,#product_list")]
        private void OnDoubleClick(Element e)
        {
            String elementId = e.Attr("id");//当前元素ID
            Element deleteTR = null;//要删除的行
            if (elementId.Equals("material_list"))
            {
                deleteTR = this.Q("#material_list > tr:checked");
            }
            else
            {
                deleteTR = this.Q("#product_list > tr:checked");
            }
            if (!Confirm("确认删除货品"))
                return;
            deleteTR.Destroy();
        }
        [Command("#bom_num_to_all")]
        private void OnClickBomNumToAll()
        {//原料批量修改
            // Copies the quantity of the checked material row into the num field of every material
            // row.
            Object checkdValue = this.Q("#material_list > tr:checked edit").GetValue();
            this.S("#material_list tr edit[field='num']").SetValue(checkdValue);
        }
        [Command("#product_num_to_all")]
        private void OnCommandProductNumToAll()
        {//成品批量修改
            // Same as the material version, applied to the product list.
            Object checkedValue = this.Q("#product_list > tr:checked edit").GetValue();
            this.S("#product_list > tr edit[field='num']").SetValue(checkedValue);
        }
        [Command("#bom_deleted,#product_deleted")]
        private void OnClickDeletedGoods(Element e)
        {//删除选中的货品
            // The button id picks the list; header rows are excluded so only checked data rows are
            // removed.
            String elementId = e.Attr("id");
            if (elementId.Equals("bom_deleted"))
            {
                this.S("#material_list > tr:checked:not(.header)").Destroy();//删除 原料
            }
            else
            {
                this.S("#product_list > tr:checked:not(.header)").Destroy();//删除 成品
            }
        }
        [Click("#btn_save")]
        private void OnClickSave()
        {//保存信息
            // OnCheckInputs returns true when something is invalid, so save stops there after its
            // alert.
            if (OnCheckInputs()) return;
            Dictionary<string, object> rows = new Dictionary<string, object>();
            List<object> detailbom = new List<object>();
            int type = args["type"].ToInteger();//0:新建 1:编辑
            // Header fields marked not_update or not_insert are left out of the values sent to the
            // insert or update.
            Dictionary<String, Object> param = this.Q("#header").Inputs("[field]:not([not_update]):not([not_insert])");

            //原料清单
            Q("#material_list").ForEach((element) =>
            {
                float num = element.Q("edit").GetValue().ToFloat();
                rows["num"] = num;
                rows["remark"] = element.Q("[field = 'remark']").GetValue();
                // Each row becomes [spec_id, query string of num and remark, kind], where kind is
                // 0 for a material and 1 for a product; rows without spec data fall back to 0.
                detailbom.Add(new Object[] { element.GetData("spec_id", 0), ToQueryParam(rows), 0 });//0:原料
            }, "tr:not(.header)");
            //成品清单
            Q("#product_list").ForEach((element) =>
            {
                float num = element.Q("edit").GetValue().ToFloat();
                rows["num"] = num;
                rows["remark"] = element.Q("[field = 'remark']").GetValue();
                detailbom.Add(new Object[] { element.GetData("spec_id", 0), ToQueryParam(rows), 1 });//1:成品
            }, "tr:not(.header)");

            try
            {
                // The detail rows are staged through sys_import_tmp first; the update or insert
                // call itself receives only the header parameters, plus bom_id when editing.
                if (type == 1)
                {
                    param["bom_id"] = args["bom_id"];//需要重新导入原界面的Bom_Id
                    DB.Exec("sys_import_tmp", JSON.Stringify(detailbom));
                    DB.Exec("goods_bom_update", param);
                }
                else
                {
                    DB.Exec("sys_import_tmp", JSON.Stringify(detailbom));
                    DB.Exec("goods_bom_insert", param);
                }
                Alert("保存成功！");
                EndDialog(1);
            }
            catch (Exception e)
            {
                // Any failure while saving is shown with a duplicate-name message alongside the
                // exception, and the dialog stays open.
                base.ShowException(e, "物料清单名称不能重复！");
            }
        }
        /**
         * 保存信息之前 需要效验用户 填写的信息是否合法
         * 
         **/
        private Boolean OnCheckInputs()
        {
            // Returning true means stop saving; checks run in order, and only the first failure is
            // reported.
            if (!Validate()) return true;//如果验证不通过就不保存
            if (this.Q("#header").Q("edit[field='bom_fee'][invalid]") != null)
            {
                this.Alert("输入数据无效");
                return true;
            }
            // A list with one child or none holds no data rows.
            if (Q("#material_list").ChildrenCount <= 1)
            {
                this.Alert("原料列表不能为空！");
                return true;
            }
            if (Q("#product_list").ChildrenCount <= 1)
            {
                this.Alert("成品列表不能为空！");
                return true;
            }
            // The product loop runs after the material loop, so if both lists have a bad quantity
            // the flag ends as 2 and only the product message is shown.
            int errorFlag = 0;//0:正常 1:原料数量为空||填写的不合法  2:成品数量为空 || 填写的不合法
            Q("#material_list").ForEach((element) => {//原料数量为空
                if (element.Q("edit") == null || element.Q("edit").DecimalValue <= 0)
                {
                    errorFlag = 1;
                }
            }, "tr:not(.header)");
            Q("#product_list").ForEach((element) => {//成品数量为空
                if (element.Q("edit") == null || element.Q("edit").DecimalValue <= 0)
                {
                    errorFlag = 2;
                }
            }, "tr:not(.header)");
            if (errorFlag > 0)
            {
                this.Alert((errorFlag == 1 ? "原料" : "成品") + "的数量不能为0或空");
                return true;
            }
            return false;
        }
    }
}
