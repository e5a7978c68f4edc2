/*
 * Edits one print batch policy in a form window. It loads the stored policy or sets defaults,
 * keeps the condition panels under #condition in step with the checked options of #sel_policy, and
 * manages an included-goods table and an excluded-goods table. Hidden panels and removed rows
 * carry a 'deleted' attribute, and rows to be saved carry 'changed'. On save, OnClickSave checks
 * the value ranges, turns the selected condition types into a 33-character 0/1 string that
 * conditionValidate reads, and joins multi-select lists into comma strings. It then stages the
 * changed goods rows in sys_import_tmp and updates or inserts the policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    /// <summary>
    /// The dialog argument dictionary drives the mode. A RecId above 0 loads the stored policy,
    /// operateType 0 disables the policy form, and operateType 2 makes save insert instead of
    /// update.
    /// </summary>
    [Window(Title = "编辑打印批次策略", View = "setting/strategy/printbatch/print_batch_policy_edit.html", Style = Style.WS_MAXIMIZE, Width = 960, Height = 640)]
    class PrintBatchPolicyEditWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// UID of the last included-goods field that lost focus, read by OnApplyToAll; it stays 0
        /// until some field loses focus.
        /// </summary>
        private uint lastChangeUid = 0;
        /// <summary>
        /// Same role as lastChangeUid, for the excluded-goods table and OnAppToAllUngoods.
        /// </summary>
        private uint unGoodsLastChangeUid = 0;
        /// <summary>
        /// Length of the policy_type flag string. Condition type t is stored at index conditionNum
        /// - t, so types from 1 to 33 fit.
        /// </summary>
        private const int conditionNum = 33;

        protected override void OnLoad()
        {
            // Edit mode only when a positive RecId is passed; otherwise the form starts as a new
            // policy.
            if (this.args != null && this.args.ContainsKey("RecId") && this.args["RecId"].ToInteger() > 0)
            {
                int recId = this.args["RecId"].ToInteger();
                // The loop below reads the options that are checked after this bind and shows the
                // matching condition panels.
                this.Q("#policy_info").Bind("cfg_print_batch_policy_get", recId);
                this.ForEach(element => {
                    int type = element.AttrInt("value", 0);
                    this.Q(string.Format("#condition div[type={0}]", type)).RemoveAttr("deleted");
                }, "#sel_policy > popup > widget > option:checked");
                this.S("[not_bind]").RemoveAttr("not_bind");

                // The goods_type argument 1 fills #goods_list, the included goods, and 0 fills
                // #ungoods_list, the excluded goods.
                int goodsType = 1;
                this.Q("#goods_list").DbBind("cfg_print_batch_policy_goods_get", recId, goodsType);
                goodsType = 0;
                this.Q("#ungoods_list").DbBind("cfg_print_batch_policy_goods_get", recId, goodsType);
                // With operateType 0, every field and button inside #policy_info is disabled.
                if (this.args["operateType"].ToInteger() == 0)
                {
                    this.S("#policy_info [field]").SetState(ElementState.STATE_DISABLED);
                    this.S("#policy_info btn").SetState(ElementState.STATE_DISABLED);
                }
            }
            else
            {
                // A new policy starts with condition types 1, 2 and 32 shown and preselected, the
                // three that conditionValidate requires before save.
                this.Q("#condition div[type=1]").RemoveAttr("deleted");
                this.Q("#condition div[type=2]").RemoveAttr("deleted");
                this.Q("#condition div[type=32]").RemoveAttr("deleted");
                this.Q("#sel_policy").SetValue(new List<int>{1,2,32});
            }
            this.S("[not_bind]").RemoveAttr("not_bind");
            // Applies the batch-type rules once, so the panels and the gtc fields match the loaded
            // or default batch type before any user change.
            this.ChangeBatchType();
        }

        protected override void OnUnload()
        {
        }


        /// <summary>
        /// Batch type 4 always shows the type-28 panel; any other type hides it unless option 28 is
        /// checked, so a user's own choice is kept. Batch type 2 pins the goods-type-count range to
        /// 1..1 and locks it; other types unlock it and keep its current values.
        /// </summary>
        [SelectChanged("#batch_type")]
        private void ChangeBatchType()
        {
            int temp = this.Q("#batch_type").IntegerValue;
            if (temp == 4)
            {
                this.Q("#condition div[type=28]").RemoveAttr("deleted");
            }
            else
            {
                bool isChecked = this.Q("#sel_policy option[value='28']").GetState(ElementState.STATE_CHECKED);
                if (!isChecked)
                {
                    this.Q("#condition div[type=28]").SetAttr("deleted", string.Empty);
                }
            }
            if(temp == 2)
            {
                this.S("#gtc_from,#gtc_to").SetValue("1");//批次订单货品种类数
                this.S("#gtc_from,#gtc_to").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                this.S("#gtc_from,#gtc_to").SetState(0, ElementState.STATE_DISABLED);
            }

        }

        /// <summary>
        /// Keeps one condition panel in step with one option of #sel_policy. Unchecking type 22 or
        /// 24 also destroys every data row of the included or excluded table, so the later checks
        /// and add handlers no longer see those goods.
        /// </summary>
        [SelectChanged("#sel_policy")]
        private void ChangepolicyType(Element e, BehaviorArguments evt)
        {
            // The option's value attribute is the condition type, the same number as the type
            // attribute of its panel under #condition.
            int type = evt.Source.AttrInt("value", 0);
            if (evt.Source.GetState(ElementState.STATE_CHECKED))
            {
                this.Q(string.Format("#condition div[type={0}]", type)).RemoveAttr("deleted");
            }
            else
            {
                if(type == 22)
                    this.S("#goods_list > tr:not(.header)").Destroy();
                if (type == 24)
                    this.S("#ungoods_list > tr:not(.header)").Destroy();
                this.Q(string.Format("#condition div[type={0}]", type)).SetAttr("deleted", string.Empty);
            }
        }

        /// <summary>
        /// Shows every condition panel and leaves the checked options as they are.
        /// </summary>
        [Click("#sel_policy>popup>div>button:first-child")]
        private void ClickSelAll()
        {
            this.S("#condition> div[type]").RemoveAttr("deleted");
        }


        [Click("#sel_policy>popup>div>button:nth-child(2)")]
        private void ClickInverse()
        {
            // Hides every panel first, then shows again only those whose option is checked, so the
            // panels end up matching #sel_policy exactly.
            this.S("#condition div[type]").SetAttr("deleted", string.Empty);

            this.ForEach(element => {
                int type = element.AttrInt("value", 0);
                this.Q(string.Format("#condition div[type={0}]", type)).RemoveAttr("deleted");
            } , "#sel_policy > popup > widget > option:checked");
        }


        [Click("#sel_policy>popup>div>button:nth-child(3)")]
        private void ClickReset()
        {
            // Hides every condition panel; the checked options in #sel_policy are not changed.
            this.S("#condition div[type]").SetAttr("deleted", string.Empty);
        }


        /// <summary>
        /// Returns true when saving must stop, after showing an alert. policyType holds one 0/1
        /// flag per condition type at index 33 - type, so index 32 is type 1, 31 is type 2, 30 is
        /// type 3, 29 is type 4, 9 is type 24 and 1 is type 32. The range and date checks return at
        /// the first failure; the goods checks set breakflag instead.
        /// </summary>
        private bool conditionValidate(List<int> policyType)
        {
            //生成批次 
            if (policyType[31] == 0 || policyType[32] == 0 || policyType[1] == 0)
            {
                // Reached when type 2, type 1 or type 32 is not selected.
                this.Alert("必须设置间隔时间和批次订单数、分拣序号排序方式", false, "旺店通WMS");
                return true;
            }
            //检查间隔时间
            string spanTime = this.Q("#interval_time").StringValue;
            // Only emptiness is checked; the value's format is not.
            if (string.IsNullOrEmpty(spanTime))
            {
                this.Alert("间隔时间不能为空", false, "旺店通WMS");
                return true;
            }
            //批次订单数
            if (this.Q("#bn_from").IntegerValue > this.Q("#bn_to").IntegerValue)
            {
                // Reached only when the lower order-count bound is above the upper one, e.g. 50 to
                // 20; equal bounds pass.
                this.Alert("批次订单数上限不能小于下限", false, "旺店通WMS");
                return true;
            }
            //执行时间
            if (policyType[30] == 1 && string.Compare(this.Q("#exec_start").StringValue, this.Q("#exec_end").StringValue) > 0)
            {
                // Reached when type 3 is selected and the start sorts after the end as a string,
                // which matches time order only while both values share one fixed-width format.
                this.Alert("执行开始时间不能大于执行结束时间", false, "旺店通WMS");
                return true;
            }
            //有效期
            if (policyType[29] == 1 && this.Q("#effect_start").StringValue == "0000-00-00 00:00:00" && this.Q("#effect_end").StringValue == "0000-00-00 00:00:00")
            {
                // Type 4 is selected and both ends hold the all-zero timestamp, which this check
                // treats as empty.
                this.Alert("有效期的开始时间和结束时间不能为空", false, "旺店通WMS");
                return true;
            }
            // With only one end set, no order check applies. With both set, 'yyyy-MM-dd HH:mm:ss'
            // strings compare in time order.
            if (policyType[29] == 1 && this.Q("#effect_start").StringValue != "0000-00-00 00:00:00" && this.Q("#effect_end").StringValue != "0000-00-00 00:00:00"
                && string.Compare(this.Q("#effect_start").StringValue, this.Q("#effect_end").StringValue) > 0)
            {
                this.Alert("有效期开始时间不能大于结束时间", false, "旺店通WMS");
                return true;
            }
            //包含货品
            bool breakflag = false;
            // Index 11 is condition type 22, the included-goods list. Rows marked deleted do not
            // count as goods.
            if (policyType[11] == 1)
            {
                // Null here means no live data row is left, e.g. every row was marked deleted in
                // edit mode.
                if (this.Q("#goods_list > tr:not(.header):not([deleted])") == null)
                {
                    this.Alert("请添加货品", false, "旺店通WMS");
                    return true;
                }
                // Rows are checked in order, skipping deleted ones. The first failure sets
                // breakflag and ends the loop, so this table raises at most one alert.
                foreach (Element element in this.Q("#goods_list").Rows())
                {
                    if (element.AttrExists("deleted"))
                        continue;
                    // A row whose RecId converts to false, such as 0, counts as invalid goods.
                    if (!element.RecId().ToBool())
                    {
                        this.Alert("存在无效货品！", false, "旺店通WMS");
                        breakflag = true;
                        break;
                    }
                    if (string.IsNullOrEmpty(element.Field("goods_count").StringValue))
                    {
                        this.Alert("货品数量不能为空！", false, "旺店通WMS");
                        breakflag = true;
                        break;
                    }
                    // goods_type 0 rejects a count of 0, and goods_type 2 (next check) rejects any
                    // count of 1 or less, e.g. 1 fails and 2 passes.
                    if (element.Field("goods_type").GetValue().ToInteger() == 0 && element.Field("goods_count").GetValue().ToInteger() == 0)
                    {
                        this.Alert("选择货品数量不能为0", false, "旺店通WMS");
                        breakflag = true;
                        break;
                    }
                    if (element.Field("goods_type").GetValue().ToInteger() == 2 && element.Field("goods_count").GetValue().ToInteger() <= 1)
                    {
                        this.Alert("选择货品数量不能小于1", false, "旺店通WMS");
                        breakflag = true;
                        break;
                    }
                }
            }
            //不包含货品
            if (policyType[9] == 1)
            {
                // The same checks run for the excluded-goods table, with goods_type 3 and 5 in
                // place of 0 and 2.
                if (this.Q("#ungoods_list > tr:not(.header):not([deleted])") == null)
                {
                    this.Alert("请添加货品", false, "旺店通WMS");
                    return true;
                }
                foreach (Element element in this.Q("#ungoods_list").Rows())
                {
                    if (element.AttrExists("deleted"))
                        continue;
                    if (!element.RecId().ToBool())
                    {
                        this.Alert("存在无效货品！", false, "旺店通WMS");
                        breakflag = true;
                        break;
                    }
                    if (string.IsNullOrEmpty(element.Field("goods_count").StringValue))
                    {
                        this.Alert("货品数量不能为空！", false, "旺店通WMS");
                        breakflag = true;
                        break;
                    }
                    // goods_type 3 rejects a count of 0, and goods_type 5 (next check) rejects any
                    // count of 1 or less.
                    if (element.Field("goods_type").GetValue().ToInteger() == 3 && element.Field("goods_count").GetValue().ToInteger() == 0)
                    {
                        this.Alert("选择货品数量不能为0！", false, "旺店通WMS");
                        breakflag = true;
                        break;
                    }
                    if (element.Field("goods_type").GetValue().ToInteger() == 5 && (1 >= element.Field("goods_count").GetValue().ToInteger()))
                    {
                        this.Alert("选择货品数量不能小于1！", false, "旺店通WMS");
                        breakflag = true;
                        break;
                    }
                }
            }
            // True here means a goods row failed; the earlier checks have already returned on
            // their own failures.
            return breakflag;
        }





        /// <summary>
        /// Nothing is written until Validate, the range checks, the policy_type checks and
        /// conditionValidate all pass. The goods staging call and the update or insert share one
        /// try, so a failure in either shows one error and keeps the window open.
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (!this.Validate())
            {
                return;
            }
            Element form = this.Q("#policy_info");
            // Fields marked not_update or not_insert stay out of the query; multi-select fields
            // arrive as int arrays or null.
            Dictionary<string, object> query = form.Inputs("[field]:not([not_update]):not([not_insert])");
            List<int> policyType = new List<int>();
            // A range fails when either end carries the form's invalid flag or the lower end is
            // above the upper one; equal ends pass.
            if ((this.Q("[field='ta_from'][invalid]") != null || this.Q("[field='ta_to'][invalid]") != null)
                || (this.Q("[field='ta_from']").DecimalValue > this.Q("[field='ta_to']").DecimalValue))
            {
                this.Alert("总金额不合法", false, "旺店通WMS");
                return;
            }
            // For the goods-type-count range only the order of the two ends is checked.
            if (this.Q("[field='gtc_from']").DecimalValue > this.Q("[field='gtc_to']").DecimalValue)
            {
                this.Alert("货品种类数不合法", false, "旺店通WMS");
                return;
            }
            if ((this.Q("[field='gc_from'][invalid]") != null || this.Q("[field='gc_to'][invalid]") != null)
                || (this.Q("[field='gc_from']").DecimalValue > this.Q("[field='gc_to']").DecimalValue))
            {
                this.Alert("货品总数不合法", false, "旺店通WMS");
                return;
            }
            if ((this.Q("[field='gv_from'][invalid]") != null || this.Q("[field='gv_to'][invalid]") != null)
                || (this.Q("[field='gv_from']").DecimalValue > this.Q("[field='gv_to']").DecimalValue))
            {
                this.Alert("货品体积不合法", false, "旺店通WMS");
                return;
            }
            if ((this.Q("[field='gw_from'][invalid]") != null || this.Q("[field='gw_to'][invalid]") != null)
                || (this.Q("[field='gw_from']").DecimalValue > this.Q("[field='gw_to']").DecimalValue))
            {
                this.Alert("预估重量不合法", false, "旺店通WMS");
                return;
            }
            if (this.Q("[field='batch_goods_count'][invalid]") != null)
            {
                this.Alert("批次总货品种类数不合法", false, "旺店通WMS");
                return;
            }
            // Starts with 33 zero flags; the selected types set their indexes below.
            for (int i = 0; i < conditionNum; i++)
                policyType.Add(0);
            // Null means no generation condition is selected.
            if (query["policy_type"] == null)
            {
                this.Alert("请选择生成批次的条件", false, "旺店通WMS");
                return;
            }
            // Priority must be 127 or less; a larger value stops the save before anything is
            // written.
            if (query["policy_priority"].ToInteger() > 127)
            {
                this.Alert("优先级不能超过127！", false, "旺店通WMS");
                return;
            }
            // Each selected type t sets index 33 - t, so a type must lie in 1..33 to fit the list.
            foreach (int type in (int[])query["policy_type"])
            {
                policyType[conditionNum - type] = 1;
            }
            if (this.conditionValidate(policyType)) return;        //生成批次策略类型

            // Example: types {1, 2, 32} set indexes 32, 31 and 1, giving '01', then 29 zeros, then
            // '11'. The rightmost character is type 1 and the leftmost is type 33.
            query["policy_type"] = string.Join(string.Empty, policyType);
            //仓库
            query["warehouse_list"] = query["warehouse_list"] == null ? string.Empty : string.Join(",", (int[])query["warehouse_list"]);
            //货主
            query["owner_list"] = query["owner_list"] == null ? string.Empty : string.Join(",", (int[])query["owner_list"]);
            //省份
            query["province_list"] = query["province_list"] == null ? string.Empty : string.Join(",", (int[])query["province_list"]);
            //店铺
            query["shop_list"] = query["shop_list"] == null ? string.Empty : string.Join(",", (int[])query["shop_list"]);
            //物流公司
            query["logistics_list"] = query["logistics_list"] == null ? string.Empty : string.Join(",", (int[])query["logistics_list"]);
            //订单类型
            query["group_list"] = query["group_list"] == null ? string.Empty : string.Join(",", (int[])query["group_list"]);
            //库位属性 
            query["position_attribute"] = query["position_attribute"] == null ? string.Empty : string.Join(",", (int[])query["position_attribute"]);
            //订单旗帜
            query["flag_id"] = query["flag_id"] == null ? string.Empty : string.Join(",", (int[])query["flag_id"]);
            //禁用订单旗帜
            query["not_flag_id"] = query["not_flag_id"] == null ? string.Empty : string.Join(",", (int[])query["not_flag_id"]);
            //包含货品旗帜
            query["goods_flag_id"] = query["goods_flag_id"] == null ? string.Empty : string.Join(",", (int[])query["goods_flag_id"]);
            //不包含货品旗帜 
            query["ungoods_flag_id"] = query["ungoods_flag_id"] == null ? string.Empty : string.Join(",", (int[])query["ungoods_flag_id"]);

            // Each list field here and above turns an int array into a comma string such as '3,5',
            // and null into an empty string.
            query["platform_list"] = query["platform_list"] == null ? string.Empty : string.Join(",", (int[])query["platform_list"]);

            // One entry per changed row of both tables: the row id, the row's inputs as a query
            // parameter, and 1 when the row is marked deleted. New rows carry the spec id as their
            // rec_id.
            List<object> detailParams = new List<object>();
            //包含货品
            Q("#goods_list").ForEach(element => {
                // Fields marked not_used are left out of the row parameters.
                Dictionary<string, object> query1 = element.Inputs("[field]:not([not_used])");
                int deleted = 0;
                // Only edit mode marks rows deleted; for a new policy the delete handlers destroy
                // rows, so this flag stays 0.
                if (element.AttrExists("deleted"))
                {
                    deleted = 1;
                }

                long recId = element.RecId();
                detailParams.Add(new object[] { recId, Window.ToQueryParam(query1), deleted });
            }, "tr[changed]");
            //不包含货品
            Q("#ungoods_list").ForEach(element => {
                Dictionary<string, object> query1 = element.Inputs("[field]:not([not_used])");
                int deleted = 0;
                if (element.AttrExists("deleted")) deleted = 1;
                long recId = element.RecId();
                detailParams.Add(new object[] { recId, Window.ToQueryParam(query1), deleted });
            }, "tr[changed]");

            try
            {
                // The changed goods rows of both tables go out as one JSON array before the policy
                // update or insert.
                DB.Exec("sys_import_tmp", CommonUtil.JSON.Stringify(detailParams));
                // Any operateType other than 2 updates the policy named by RecId. operateType 2,
                // or no operateType key at all, inserts a new policy.
                if (args != null && args.ContainsKey("operateType") && args["operateType"].ToInteger() != 2) //修改
                {
                    int recId = args["RecId"].ToInteger();
                    DB.Exec("cfg_print_batch_policy_update", Window.ToQueryParam(query), recId);
                }
                else
                {
                    DB.Exec("cfg_print_batch_policy_insert", Window.ToQueryParam(query));
                }
            }
            catch (Exception ex)
            {
                // A database error naming UX_cfg_gift_rule_no is shown as a duplicate policy-code
                // message, and the window stays open.
                this.ShowException(ex, new Dictionary<string, string>
                {
                    {"UX_cfg_gift_rule_no","存在重复的策略编码"},
                });
                return;
            }

            this.Alert("保存成功", false, "旺店通WMS");
            // Dialog result 1 reports a completed save to the caller.
            this.EndDialog(1);
        }

        /// <summary>
        /// Adds specs chosen in GoodsSpecSelectWindow to the included table. While the type-24
        /// panel is shown, a spec that is live in #ungoods_list is skipped with an alert. A spec
        /// already in #goods_list has its count raised, and any other spec gets a new row cloned
        /// from the .temp template.
        /// </summary>
        [Click("#btn_new_goods")]
        private void OnClickAddSpec()
        {

            Dictionary<string, object> replyInfo = new Dictionary<string, object>();
            // Result 1 means the user confirmed. replyInfo then holds the 'specids' and 'nums'
            // lists, which are read by the same index.
            int nRet = this.DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, replyInfo,null);
            if(nRet != 1)
                return;
            Element goodsList = this.Q("#goods_list");
            Element template = this.Q(".temp > tr");

            List<object> specIds = (List<object>) replyInfo["specids"];
            List<object> specNums = (List<object>) replyInfo["nums"];

            for(int i=0; i<specIds.Count; i++)
            {
                // The cast unboxes, so each id in the reply must be a boxed int.
                int specId = (int)specIds[i];
                // A hidden panel carries 'deleted', so the cross-table check applies only while
                // the excluded-goods condition is shown.
                if (!this.Q("#condition div[type = 24]").AttrExists("deleted").ToBool())
                {
                    Element inUngoodsSpec = this.Q(string.Format("#ungoods_list > tr:not([deleted])[rec_id = {0}]", specId));
                    if(null != inUngoodsSpec)
                    {
                        string specNO = inUngoodsSpec.Field("spec_no").GetValue().ToString();
                        this.Alert("商家编码为 " + specNO + " 的单品已经存在“不包含货品”列表中！", false, "旺店通WMS");
                        continue;
                    }
                }
                // Deleted rows are ignored, so a spec that was removed and is added again gets a
                // fresh row.
                Element inGoodsSpec = this.Q(string.Format("#goods_list > tr:not([deleted])[rec_id={0}]", specId));
                if(inGoodsSpec == null)
                {
                    Row specInfo = DB.Row("goods_spec_get_by_spec_id", specId);
                    Element newSpec = template.Clone();
                    // rec_id is set to the spec id so that the duplicate lookups and the save step
                    // find the row, and 'changed' makes save send it.
                    newSpec.AppendTo(goodsList).Bind(specInfo).SetAttr("spec_id", specId).SetAttr("rec_id", specId).
                            SetAttr("changed", string.Empty).Field("goods_count").SetValue(specNums[i], true);
                }
                else
                {
                    object oldNum = inGoodsSpec.Field("goods_count").GetValue();
                    // Counts add up: an existing 2 plus a chosen 3 leaves 5.
                    inGoodsSpec.Field("goods_count").SetValue(specNums[i].ToInteger() + oldNum.ToInteger(), true);
                }
            }
        }

        /// <summary>
        /// Removes the checked included-goods rows, from the button or a row double-click. In edit
        /// mode the rows are only marked deleted and changed, so save sends them with the deleted
        /// flag. For a new policy the goods tables were never loaded from the database, so the rows
        /// are destroyed.
        /// </summary>
        [Click("#btn_del_goods")]
        [DblClickTR("#goods_list")]
        private void OnClickDelGoods()
        {
            // Only the count of the selected ids is used, to refuse an empty selection.
            List<long> recIds = this.Q("#goods_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                this.Alert("请选择单品!", false, "旺店通WMS");
                return;
            }
            if (!this.Confirm("确定要删除所选单品吗？", "旺店通WMS")) return;
            if (this.args != null && this.args.ContainsKey("RecId") && this.args["RecId"].ToInteger() > 0)
            {
                this.S("#goods_list > tr:checked").SetAttr("deleted", string.Empty);
                this.S("#goods_list > tr:checked").SetAttr("changed", string.Empty);
            }
            else
            {
                this.S("#goods_list > tr:checked").Destroy();
            }
        }

        [LostFocus("#goods_list > tr [field]")]
        private void OnLostFocus(Element el)
        {
            // Runs for any field in a goods row, so the last one left is the field that
            // apply-to-all copies from.
            this.lastChangeUid = el.UID;
        }

        [Click("#btn_to_all")]
        private void OnApplyToAll()
        {
            // The remembered field is looked up again by UID; when no element is found, nothing
            // happens.
            Element el = Element.ElementByUID(this.Hwnd(true), this.lastChangeUid);
            if(el == null)
            {
                return;
            }
            string field  = el.Attr("field");
            // Every included-goods element with the same field attribute gets the value, e.g. a
            // goods_count of 3 is copied to all rows.
            this.S(string.Format("#goods_list [field = '{0}']", field)).SetValue(el.GetValue());
            // All data rows are marked changed, so save sends each of them even if its value was
            // already equal.
            this.S("#goods_list > tr:not(.header)").SetAttr("changed");
        }

        #region 不包含货品
        /// <summary>
        /// 选择不包含货品
        /// </summary>
        [Click("#btn_new_ungoods")]
        private void OnClickAddUnSpec()
        {

            // Works like OnClickAddSpec for the excluded table. While the type-22 panel is shown,
            // specs that are live in #goods_list are refused, and new rows come from the
            // .ungoodsdetail template.
            Dictionary<string, object> replyInfo = new Dictionary<string, object>();
            int nRet = this.DoModal<GoodsSpecSelectWindow, Dictionary<string, object>>(null, replyInfo, null);
            if (nRet != 1)
                return;
            Element ungoodsList = this.Q("#ungoods_list");
            Element template = this.Q(".ungoodsdetail > tr");

            List<object> specIds = (List<object>)replyInfo["specids"];
            List<object> specNums = (List<object>)replyInfo["nums"];

            for (int i = 0; i < specIds.Count; i++)
            {
                int specId = (int)specIds[i];
                if (!this.Q("#condition div[type = 22]").AttrExists("deleted").ToBool())
                {
                    Element inUngoodsSpec = this.Q(string.Format("#goods_list > tr:not([deleted])[rec_id = {0}]", specId));
                    if (null != inUngoodsSpec)
                    {
                        string specNO = inUngoodsSpec.Field("spec_no").GetValue().ToString();
                        this.Alert("商家编码为 " + specNO + " 的货品已经存在于“包含货品”列表中！", false, "旺店通WMS");
                        continue;
                    }
                }
                // inGoodsSpec here is the matching live row of the excluded table; a hit raises
                // its count instead of adding a row.
                Element inGoodsSpec = this.Q(string.Format("#ungoods_list > tr:not([deleted])[rec_id = {0}]", specId));
                if (null == inGoodsSpec)
                {
                    Row specInfo = DB.Row("goods_spec_get_by_spec_id", specId);
                    Element newSpec = template.Clone();
                    newSpec.AppendTo(ungoodsList).Bind(specInfo).SetAttr("spec_id", specId).SetAttr("rec_id", specId).
                            SetAttr("changed", string.Empty).Field("goods_count").SetValue(specNums[i], true);
                }
                else
                {
                    object oldNum = inGoodsSpec.Field("goods_count").GetValue();
                    inGoodsSpec.Field("goods_count").SetValue(specNums[i].ToInteger() + oldNum.ToInteger(), true);
                }
            }
        }

        /// <summary>
        /// 不包含货品删除
        /// </summary>
        [Click("#btn_del_ungoods")]
        [DblClickTR("#ungoods_list")]
        private void OnClickDeleteUngoods()
        {
            // Uses the same empty-selection rule and the same edit-mode marking as
            // OnClickDelGoods, applied to #ungoods_list.
            List<long> recIds = this.Q("#ungoods_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                this.Alert("请选择单品！", false, "旺店通WMS");
                return;
            }
            if (!this.Confirm("确定要删除选择的单品吗？", "旺店通WMS")) return;
            if (this.args != null && this.args.ContainsKey("RecId") && this.args["RecId"].ToInteger() > 0)
            {
                this.S("#ungoods_list > tr:checked").SetAttr("deleted", string.Empty);
                this.S("#ungoods_list > tr:checked").SetAttr("changed", string.Empty);
            }
            else
            {
                this.S("#ungoods_list > tr:checked").Destroy();
            }
        }

        [LostFocus("#ungoods_list > tr [field]")]
        private void OnLostFocusUngoods(Element el)
        {
            // Kept apart from lastChangeUid, so each table's apply-to-all copies from its own last
            // field.
            this.unGoodsLastChangeUid = el.UID;
        }

        [Click("#btn_to_all_ungoods")]
        private void OnAppToAllUngoods()
        {
            // Copies the last excluded-goods field left by focus into that field of every row and
            // marks every data row changed, as OnApplyToAll does for the included table.
            Element el = Element.ElementByUID(this.Hwnd(true), this.unGoodsLastChangeUid);
            if (el == null)
            {
                return;
            }
            string field = el.Attr("field");
            this.S(string.Format("#ungoods_list [field = '{0}']", field)).SetValue(el.GetValue());
            this.S("#ungoods_list > tr:not(.header)").SetAttr("changed");
        }
        #endregion
    }
}
