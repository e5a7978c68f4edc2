/*
 * Creates or edits a box code that holds several goods. On load it reads three settings and, in
 * modify mode, binds the saved header and detail rows. Goods rows are added through a spec
 * selection dialog and marked or destroyed on delete. Save checks the form and every live row,
 * then builds a list of detail operations (deletions of saved rows, then every live row) and
 * stages it through sys_import_tmp before calling the insert or update procedure with the header
 * fields. A row's rec_id of 0 means it has never been saved.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    //多货品箱码新建与编辑界面
    [Htmlayout.Window(View = "goods/goods_boxcode/goods_boxcode_more_goods_add.html", Title = "新建多货品箱码", Width = 1024, Height = 768)]
    internal class GoodsBoxCodeMoreGoodsAddWindow : BaseWindow<Dictionary<string, object>>
    {
        //记录切换之前的货主
        int ownerId;
        //操作类型-新建
        private enum operatorType
        {
            /// <summary>
            /// args["type"] is compared with these values as integers in OnLoad and OnClickSave;
            /// any other value falls through both branches.
            /// </summary>
            ADD_BOXCODE = 0,        //新建
            MODIFY_BOXCODE = 1,     //编辑
        }

        //箱码ID
        int boxcodeId;
        /// <summary>
        /// LoadConfig runs first so the flags that save reads are set before any user action.
        /// </summary>
        protected override void OnLoad()
        {
            LoadConfig();
            //新建
            if (args["type"].ToInteger() == (int)operatorType.ADD_BOXCODE)
            {
                SetTitle("新建多货品箱码");
            }
            //修改
            else if (args["type"].ToInteger() == (int)operatorType.MODIFY_BOXCODE && args.ContainsKey("boxcode_id"))
            {
                // Modify mode is entered only when args also carries boxcode_id; boxcodeId is then
                // reused by the update call in OnClickSave.
                SetTitle("修改多货品箱码");
                //修改情况下boxcode_id必须为传入
                boxcodeId = args["boxcode_id"].ToInteger();
                //加载商品箱码基本信息
                LoadBoxcodeInfo(boxcodeId);
            }

            // This is read after any binding, so in modify mode the baseline owner is the loaded
            // one, which OnSelectChangedOwner restores on cancel.
            ownerId = Q("#owner_id").IntegerValue;
        }

        /// <summary>
        /// When true, save rejects quantities with a fractional part.
        /// </summary>
        bool isGoodsIntCount;
        /// <summary>
        /// Nonzero turns on the weight check in save, which also needs boxcodeWeightNum above zero.
        /// </summary>
        int isBoxcodeWeight;
        /// <summary>
        /// The weight ceiling is kept as text and converted with ToDecimal at each use; the default
        /// "0" leaves the check off.
        /// </summary>
        string boxcodeWeightNum = "0";
        private void LoadConfig()
        {
            isGoodsIntCount = DB.Cfg.Get("gbl_goods_int_count", 0).ToBool();
            isBoxcodeWeight = DB.Cfg.Get("open_goods_boxcode_weight", 0);
            boxcodeWeightNum = DB.Cfg.Get("goods_boxcode_weight_num", "0");
        }

        //加载商品箱码基本信息
        private void LoadBoxcodeInfo(int boxcodeId)
        {
            // Header fields bind into #boxcode_info and detail rows into #goods_list, both keyed
            // by the same box code id.
            Row rowBoxcode = DB.Row("goods_boxcode_more_goods_get", boxcodeId);//查询商品箱码信息
            Q("#boxcode_info").Bind(rowBoxcode);//绑定商品箱码信息
            Q("#goods_list").DbBind("goods_boxcode_detail_get", boxcodeId);

        }

        //保存
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }

            // Only live data rows count, so a list whose rows are all marked deleted cannot be
            // saved.
            if (Q("#goods_list > tr:not(.header):not([deleted])") == null)
            {
                Alert("没有选择货品", false, "旺店通WMS");
                return;
            }

            if (string.IsNullOrEmpty(Q("[field='boxcode_no']").StringValue))
            {
                Alert("箱码不能为空", false, "旺店通WMS");
                return;
            }


            var goodsListDom = Q("#goods_list");

            try
            {
                // Row checks throw to leave the ForEach at the first bad row; the catch shows that
                // message and stops the save. For example, in integer mode num 2 passes because
                // num minus num.ToInteger() is 0, while any leftover fraction fails.
                goodsListDom.ForEach(element =>
                {
                    //检查数量有效性
                    if (element.Q("td[field='num'][invalid]") != null)
                    {
                        throw new Exception("数量录入不是有效数字");
                    }

                    //检查数量是否不为0
                    var num = element.Field("num").DecimalValue;
                    if (num.Equals(0))
                    {
                        throw new Exception("录入数量不能为0");
                    }

                    //如果开启整数配置，检查是否输入数字是整数
                    if (isGoodsIntCount)
                    {
                        var isInt = (num - num.ToInteger()).Equals(0);
                        if (!isInt)
                        {
                            throw new Exception("整数配置下，不允许输入小数");
                        }
                    }

                }, "tr:not([deleted]):not(.header)");
            }
            catch (Exception ex)
            {
                Alert(ex.Message, false, "旺店通WMS");
                return;
            }

            // Only header inputs without the not_update and not_insert flags are serialized, and
            // the same string serves both insert and update.
            string boxinfoParams = Window.ToQueryParam(Q("#boxcode_info").Inputs("[field]:not([not_update]):not([not_insert])"));
            List<object> detailParams = new List<object>();
            decimal totalWeight = 0;
            bool errorWeightFlag = false;
            bool errorWeightNumFlag = false;

            //删除的货品明细ID
            goodsListDom.ForEach(element =>
            {
                // A rec_id of 0 marks a row that was never saved; OnClickDelete already destroys
                // those, so this skips any that remain.
                var recId = element.RecId();
                if (recId == 0)
                {
                    //新增的单品不会保存
                    return;
                }

                // Each entry is [id, detail_param, flag]; flag 1 asks for deletion, so
                // detail_param stays empty.
                detailParams.Add(new object[] { 
                    element.RecId(),//id
                    string.Empty, //detail_param
                    1   //di_id=1表示删除
                });
            }, "tr[deleted]");

            // Live rows come after the deletions; an id of 0 means a new detail and a positive id
            // means that existing detail.
            goodsListDom.ForEach(element =>
            {
                var dict = new Dictionary<string, object>();
                var specId = element.AttrInt("data-spec_id", 0);
                var num = element.Field("num").DecimalValue;
                dict["spec_id"] = specId;
                dict["num"] = num;

                //如果使用存在def_id 则取已存在的 不存在则为空
                var defId = element.RecId();

                detailParams.Add(new object[] { 
                    defId,//id
                    Window.ToQueryParam(dict), //detail_param
                    0   //di_id=1表示删除
                });

                //箱码重量限制
                if (isBoxcodeWeight != 0 && boxcodeWeightNum.ToDecimal() > 0)
                {
                    var specRow = DB.Row("goods_spec_get", specId);
                    decimal specGrossWeight = 0;
                    if (specRow != null)
                    {
                        specGrossWeight = specRow["gross_weight"].ToDecimal();
                        // A zero gross weight sets the missing-weight flag, which blocks the save
                        // below.
                        if (specGrossWeight == 0)
                        {
                            errorWeightFlag = true;
                            return;
                        }
                    }

                    totalWeight += num * specGrossWeight;
                    if (totalWeight > boxcodeWeightNum.ToDecimal())
                    {
                        errorWeightNumFlag = true;
                        // The return only leaves this row's lambda. Later rows are still added to
                        // detailParams, so the staged list stays complete.
                        return;
                    }
                }
            }, "tr:not([deleted]):not(.header)");

            // Missing weight stops the save outright, while overweight only asks for confirmation.
            if (errorWeightFlag)
            {
                Alert("存在未维护重量货品，请先维护货品重量！", false, "旺店通WMS");
                return;
            }

            if (errorWeightNumFlag)
            {
                var dlg = Confirm("箱码内货品超重，是否继续？", "旺店通WMS");
                if (!dlg)
                {
                    return;
                }
            }

            try
            {
                // The detail list is staged separately from the header, so this call comes before
                // the insert or update call in the same try block.
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
                //新建则调用插入存储过程
                if (args["type"].ToInteger() == (int)operatorType.ADD_BOXCODE)
                {
                    //正常调用新增存储过程
                    var row = DB.Row("goods_boxcode_more_goods_insert", boxinfoParams);
                    boxcodeId = row["boxcode_id"].ToInteger();
                    if (row["code"].ToInteger() != 0)
                    {
                        Alert("新建多货品箱码失败:" + row["message"], false, "旺店通WMS");
                        return;
                    }
                    Alert("新建成功", false, "旺店通WMS");
                }
                //修改则调用修改存储过程
                else if (args["type"].ToInteger() == (int)operatorType.MODIFY_BOXCODE)
                {
                    var row = DB.Row("goods_boxcode_more_goods_update", boxcodeId, boxinfoParams);
                    if (row["code"].ToInteger() != 0)
                    {
                        Alert("修改多货品箱码失败:" + row["message"], false, "旺店通WMS");
                        return;
                    }
                    Alert("修改成功", false, "旺店通WMS");
                }
            }
            catch (DbException ex)
            {
                // A DbException ends the save without closing the window.
                ShowException(ex);
                return;
            }

            // Result 1 tells the caller the save finished; every failure path above returns before
            // this point.
            EndDialog(1);

        }


        /// <summary>
        /// 单击生成箱码
        /// </summary>
        [Click("#btn_create")]
        private void OnClickCreate()
        {
            // The number generator is keyed by goods_boxcode, and its name column overwrites any
            // typed box code.
            Row row = DB.Row("gain_fn_sys_no_value", "goods_boxcode");
            Q("[field='boxcode_no']").SetValue(row["name"].ToString());
        }

        [SelectChanged("#owner_id")]
        void OnSelectChangedOwner()
        {
            // Any data row, including rows marked deleted, triggers the confirmation before the
            // list is cleared.
            if (Q("#goods_list > tr:not(.header)") != null)
            {
                var isOK = Confirm("更改货主之后，需要重新选择货品，是否继续?", "旺店通WMS");
                if (isOK)
                {
                    Q("#goods_list").ListViewClear();
                }
                else
                {
                    // Declining puts back the previous owner from ownerId and keeps the list
                    // unchanged.
                    Q("#owner_id").SetValue(ownerId);
                    return;
                }
            }

            ownerId = Q("#owner_id").IntegerValue;


        }

        //双击删除掉货品
        [Htmlayout.Click("#btn_delete")]
        [DblClickTR("#goods_list")]
        void OnClickDelete()
        {
            // The first checked row only shows that a selection exists; the ForEach below handles
            // every checked row.
            Element checkedEle = Q("#goods_list > tr:checked");
            if (checkedEle == null)
            {
                Alert("请选择要删除的单品", false, "旺店通WMS");
                return;
            }
            if (!Confirm("确定要删除所选单品吗?", "旺店通WMS"))
            {
                return;
            }
            Q("#goods_list").ForEach(element =>
            {
                // Saved rows are only marked deleted and unchecked, so save can send their
                // deletion. Unsaved rows are tagged bDeleted and destroyed right after.
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    element.SetAttr("bDeleted", 1);
                }
            }, "tr:not(.header):checked");

            S("#goods_list tr[bDeleted]").Destroy();

        }

        /// <summary>
        /// 添加按钮
        /// </summary>
        [Htmlayout.Click("#btn_add_spec")]
        void OnClickAddSpec()
        {
            // dict carries owner_id into the dialog and, on result 1, brings back specids and nums
            // lists matched by index.
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict["owner_id"] = ownerId;
            if (DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, dict) != 1)
            {
                return;
            }

            var listDom = Q("#goods_list");
            var tempDom = Q("#goods_list_temp > tr");
            Element selectDom = null;

            var specids = (List<object>)dict["specids"];
            var nums = (List<object>)dict["nums"];
            for (int i = 0; i < specids.Count; i++)
            {
                #region 从添加界面返回的参数到添加一批单品
                var specId = (int)specids[i];

                //当前单品有重复，则数量加1
                Element itemDom = Q(string.Format("#goods_list > tr[data-spec_id={0}]", specId));
                if (itemDom == null)
                {
                    Row row = DB.Row("goods_spec_get_by_spec_id", new Dictionary<string, object> { { "spec_id", specId } });
                    if (row == null)
                    {
                        Alert("查询货品出错", false, "旺店通WMS");
                        return;
                    }

                    // New rows are cloned from the hidden template row, bound to the spec data and
                    // given rec_id 0, so save treats them as new details.
                    Element newDom = tempDom.Clone();

                    newDom.AppendTo(listDom)
                        .Bind(row, string.Empty, "goods_spec_get_by_spec_id")
                        .SetAttr("rec_id", 0)
                        .Field("num")
                        .SetValue(nums[i]);

                    selectDom = newDom;
                }
                else
                {
                    //清除删除状态
                    itemDom.RemoveAttr("deleted");
                    //添加原有的数量
                    decimal num = itemDom.Field("num").DecimalValue;

                    // Quantities add up: for example, an existing 2 plus a selected 3 gives 5,
                    // written with four decimal places.
                    itemDom.Field("num").SetValue((num + nums[i].ToDecimal()).ToString(4));
                    selectDom = itemDom;
                }
                #endregion
            }
            // Only the last added or updated row ends up checked and scrolled into view.
            if (selectDom != null)
            {
                //需要将原有选中的选中状态取消
                listDom.Xcall("unselect_all");
                //设置为选中状态
                selectDom.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
            }
        }
    }

}
