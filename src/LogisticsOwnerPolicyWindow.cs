/*
 * Drives a freight-settings window with four linked areas: the warehouse-owner list, the logistics
 * rows of the checked owner, the freight policy list, and the detail panel of one policy. Checking
 * an owner rebuilds its logistics rows from the database, and each row's policy drop-down offers
 * only policies of that row's logistics type. Choosing a policy, in a row or in the policy list,
 * checks the matching policy row and redraws its area and weight details. Edited rows carry a
 * changed attribute and are written together on save. Adding, editing or deleting a policy patches
 * the drop-downs of loaded rows in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [WindowAttribute(View = "setting/strategy/owner_fee/owner_logistics_setting.html",
        Title = "物流运费策略",
        Style = Style.WS_CAPTION | Style.WS_OVERLAPPED | Style.WS_MINIMIZEBOX,
        Width = 800,
        Height = 650)]
    class LogisticsOwnerPolicyWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The owner list binds the query with a leading 0 and zero ids, while ClickTrList
            // calls the same query with 1 and the checked owner's warehouse and owner ids.
            Q("#owner_logistics_list").DbBind("owner_logistics_query", 0, 0, 0);
            Q("#policy_list").DbBind("owner_logistics_policy_query");
        }

        #region 货主物流
        /// <summary>
        /// 点选货主物流
        /// </summary>
        [ClickTR("#owner_logistics_list")]
        void ClickTrList()
        {
            Element selTr = Q("#owner_logistics_list > tr:checked");
            if (selTr == null) return;

            // All policies are loaded once and grouped by logistics type, so each row below can
            // offer only its own type's policies; for example, two policies of type 2 give dic[2]
            // two entries.
            RowSet rs1 = DB.Rows("owner_logistics_detail_type");
            Dictionary<int, List<Dictionary<string, object>>> dic = new Dictionary<int, List<Dictionary<string, object>>>();
            foreach (Row row in rs1)
            {
                int type = row["logistics_type"].ToInteger();
                Dictionary<string, object> dic1 = new Dictionary<string, object>();
                dic1.Add("policy_id", row["policy_id"].ToInteger());
                dic1.Add("policy_name", row["policy_name"].ToString());

                if (dic.ContainsKey(type))
                {
                    dic[type].Add(dic1);
                }
                else
                {
                    dic[type] = new List<Dictionary<string, object>>() { dic1 };
                }
            }
            // Clearing first keeps rows of the previously checked owner, including unsaved ones,
            // from mixing with the rows loaded now.
            Q("#logistics_list").ListViewClear();

            RowSet rs = DB.Rows("owner_logistics_query",
                1,
                selTr.GetData("warehouse_id", 0),
                selTr.GetData("owner_id", 0));

            foreach (Row row in rs)
            {
                int recId = row["rec_id"].ToInteger();
                int logisticsId = row["logistics_id"].ToInteger();
                int type = row["logistics_type"].ToInteger();

                // Each row is cloned from the hidden template; rec_id holds the saved record id
                // used later by delete and save, and logistics_type is kept as data so policy add,
                // edit and delete can find rows of one type.
                Element tr = Q("#logistics_temp > tr").Clone();
                tr.AppendTo(Q("#logistics_list"), true)
                    .SetAttr("rec_id", recId, true)
                    .SetData("logistics_type", type)
                    .Field("logistics_id").SetValue(logisticsId, true);

                List<Dictionary<string, object>> ls = dic[type];
                for (int i = 0; i < ls.Count; i++)
                {
                    // Entries with a policy id of 0 or below are not offered as options.
                    if (ls[i]["policy_id"].ToInteger() <= 0) continue;

                    Element option = new Element("option", ls[i]["policy_name"]);
                    option.SetAttr("value", ls[i]["policy_id"], true);
                    tr.Q("[field='policy_id'] popup").Append(option, true);
                }
                // The saved policy is selected only after its options exist, so the value can
                // match one of them.
                tr.Field("policy_id").SetValue(row["policy_id"].ToInteger(), true);
            }
        }

        /// <summary>
        /// 添加物流
        /// </summary>
        [Click("#btn_add_logistics")]
        void ClickAddLogistics()
        {
            Element selTr = Q("#owner_logistics_list > tr:checked");
            if (selTr == null)
            {
                Alert("请先选择仓库货主", false, "旺店通WMS");
                return;
            }

            // The new row is flagged changed so OnClickSave includes it once a policy is chosen.
            Element tr = Q("#logistics_temp > tr").Clone();
            Q("#logistics_list").Append(tr.SetAttr("changed", String.Empty, true), true);
            // Runs the type lookup for the template's default logistics id; with 0 it returns at
            // once and the policy options wait until a logistics is picked.
            OnChangedLogistics(tr.Field("logistics_id"));
            tr.ScrollToView();
        }

        /// <summary>
        /// 物流改变的时候触发
        /// </summary>
        [ButtonStateChanged("#logistics")]
        void OnChangedLogistics(Element e)
        {
            int logisticsId = e.IntegerValue;
            // An id of 0 means no logistics is chosen, so the row's type and policy options stay
            // as they are.
            if (logisticsId == 0)
            {
                return;
            }

            Element tr = e.SelectParent("tr", 0);
            Row row = DB.Row("cfg_logistics_get", logisticsId);
            int type = row["logistics_type"].ToInteger();
            // A new logistics may have another type, so the row is flagged for save, its policy
            // cleared and its options rebound to policies of the new type.
            tr.SetData("logistics_type", type);
            tr.SetAttr("changed", String.Empty, true);
            tr.Q("[field='policy_id']").SetValue(String.Empty, true);
            tr.Q("[field='policy_id']").DbBindSelect("owner_logistics_policy_get_by_type", type);
            // If the rebound select holds no usable value, it is cleared again so the row shows no
            // policy.
            if (!tr.Q("[field='policy_id']").GetValue().ToBool())
            {
                tr.Q("[field='policy_id']").SetValue(String.Empty, true);
            }
        }

        /// <summary>
        /// 点选物流列表
        /// </summary>
        [ClickTR("#logistics_list")]
        void ClickTrLogisticsList()
        {
            Element selTr = Q("#logistics_list > tr:checked");
            if (selTr == null) return;

            int policyId = selTr.Field("policy_id").IntegerValue;
            // A row without a policy leaves the policy list and the detail panel unchanged.
            if (policyId == 0) return;

            // Only the matching policy row is left checked before the detail panel is redrawn for
            // it.
            Q("#policy_list").Xcall("unselect_all");
            Q(String.Format("#policy_list > tr[rec_id={0}]", policyId)).SetState(ElementState.STATE_CHECKED, 0, true);
            InitPolicyDetail(policyId);
        }
        #endregion

        #region 物流详情策略
        /// <summary>
        /// 点选物流详情策略列表
        /// </summary>
        [ClickTR("#policy_list")]
        void ClickTrPolicyList()
        {
            Element selTr = Q("#policy_list > tr:checked");
            if (selTr == null) return;

            // RecId is a long; it is narrowed to int because InitPolicyDetail takes an int id.
            int policyId = (int)selTr.RecId();
            InitPolicyDetail(policyId);
        }

        /// <summary>
        /// 删除物流策略
        /// </summary>
        [Click("#btn_del_policy")]
        void OnDeletePolicy()
        {
            Element selTr = Q("#policy_list > tr:checked");
            if (selTr == null) return;

            // Type and id are read before the list refresh below; the type limits the option
            // cleanup to rows that could hold this policy.
            int logisticsType = selTr.GetData("logistics_type", 0);
            int policyId = (int)selTr.RecId();
            if (!Confirm("确定要删除此策略吗？", "旺店通WMS"))
            {
                return;
            }

            DB.Exec("owner_logistics_policy_delete", policyId);
            Alert("删除成功", false, "旺店通WMS");
            Q("#policy_list").Xcall("refresh");
            // Loaded rows keep their options until reloaded, so the deleted policy is removed from
            // each row of its type: a row showing it has value and caption cleared, and the option
            // is destroyed. Header and filter rows are skipped by the selector.
            Q("#logistics_list").ForEach((Element element) =>
            {
                if (element.GetData("logistics_type", 0) != logisticsType)
                {
                    return;
                }

                if (element.Q("[field='policy_id']").IntegerValue == policyId)
                {
                    element.Q("[field='policy_id']").SetValue(String.Empty, true);
                    element.Q("[field='policy_id'] caption").SetValue(String.Empty, true);
                }

                Element option = element.Q(String.Format("[field='policy_id'] option[value={0}]", policyId));
                if (option == null)
                {
                    return;
                }

                option.Destroy();

            }, "tr:not(.header):not(.lv_filter)");
        }

        /// <summary>
        /// 物流策略改变时触发，根据物流更新策略详情
        /// </summary>
        [SelectChanged("#logistics_list [field='policy_id']")]
        void SelectChangePolicyId(Element e)
        {
            int recId = e.IntegerValue;
            // Whatever was checked in the policy list is dropped first, so at most the chosen
            // policy stays checked.
            Q("#policy_list").Xcall("unselect_all");

            // A value of 0 means the policy was cleared, so the detail panel is emptied instead of
            // redrawn.
            if (recId == 0)
            {
                S("#policy_detail > div").Destroy();
            }
            else
            {
                Q(String.Format("#policy_list > tr[rec_id={0}]", recId)).SetState(ElementState.STATE_CHECKED, 0, true);
                InitPolicyDetail(recId);
            }
        }

        /// <summary>
        /// 根据物流公司策略id，初始化物流策略详情，
        /// </summary>
        void InitPolicyDetail(int policyId)
        {
            // Area rows are grouped by detail id; each group becomes one detail block, and weight
            // rows are then attached to the block with the same id.
            Dictionary<long, List<object>> dic = new Dictionary<long, List<object>>();

            RowSet rs1 = DB.Rows("owner_logistics_policy_area",
                policyId);

            RowSet rs2 = DB.Rows("owner_logistics_policy_weight",
                policyId);

            foreach (Row row in rs1)
            {
                long detailId = row["detail_id"].ToLong();
                Dictionary<string, object> dic1 = new Dictionary<string, object>();
                dic1.Add("province_id", row["province_id"]);
                dic1.Add("province", row["province"]);
                dic1.Add("city_id", row["city_id"]);
                dic1.Add("city", row["city"]);
                dic1.Add("is_all_check", row["is_all_check"]);

                if (dic.ContainsKey(detailId))
                {
                    dic[detailId].Add(dic1);
                }
                else
                {
                    dic[detailId] = new List<object>() { dic1 };
                }
            }

            // Old blocks are removed before new ones are added, so switching policies never stacks
            // details.
            S("#policy_detail > div").Destroy();

            Element areaTemp = Q("#area_temp > div");
            foreach (KeyValuePair<long, List<object>> pair in dic)
            {
                Element area = areaTemp.Clone();
                Q("#policy_detail").Append(area, true);
                // The detail id on the block is how weight rows below find their block.
                area.SetAttr("rec_id", pair.Key, true);

                string str = areaToString(pair.Value);
                // areaToString puts a comma before every entry, so the first character is cut; an
                // empty result shows the placeholder text instead.
                if (String.IsNullOrEmpty(str))
                {
                    area.Q(".area").SetValue("未选择", true);
                }
                else
                {
                    area.Q(".area").SetValue(str.Substring(1), true);
                }
            }

            Element weightTemp = Q("#weight_temp > div");
            foreach (Row row in rs2)
            {
                long detailId = row["detail_id"].ToLong();
                Element div = Q(String.Format("#policy_detail > div[rec_id={0}]", detailId));
                // Weight rows whose detail id has no area block are skipped.
                if (div == null)
                {
                    continue;
                }
                Element weight = weightTemp.Clone();
                div.Q(".tr").Append(weight, true);
                // Fills the cloned weight template's fields from the row's columns.
                weight.Bind(row);
            }
        }

        /// <summary>
        /// 省市区转字符串
        /// </summary>
        string areaToString(List<object> area)
        {
            // Builds a comma-led text where a whole province shows as its name and a partial one
            // as name(city,city). Only the previous row's province is compared, so rows of one
            // province merge only when consecutive. Example: P1/A partial, P1/B partial, P2 whole
            // gives ",P1(A,B),P2".
            String result = String.Empty;
            String provinceTemp = String.Empty;
            foreach (Dictionary<String, Object> dic in area)
            {
                // A whole-province row after that province is already listed adds nothing.
                if (dic["is_all_check"].ToBool() && provinceTemp == dic["province"].ToString())//全省的，但是省已经添加了  
                {
                    continue;
                }
                if (dic["is_all_check"].ToBool() == false && provinceTemp == dic["province"].ToString())//不是全省的，省已经添加了
                {
                    // Inserts before the closing parenthesis: ",P1(A)" with city B becomes
                    // ",P1(A,B)".
                    result = result.Insert(result.Length - 1, "," + dic["city"].ToString());
                }
                if (dic["is_all_check"].ToBool() == false && provinceTemp != dic["province"].ToString())//不是全省的，省没添加
                {
                    result += "," + dic["province"].ToString() + "(" + dic["city"].ToString() + ")";
                }
                if (dic["is_all_check"].ToBool() && provinceTemp != dic["province"].ToString())//全省的，但是省没有添加   
                {
                    result += "," + dic["province"].ToString();
                }
                // Remembered so the next row can tell whether it continues the same province.
                provinceTemp = dic["province"].ToString();
            }
            return result;
        }
        #endregion

        #region 货主物流
        /// <summary>
        /// 添加物流策略按钮点击
        /// </summary>
        [Click("#btn_add")]
        void OnClickAdd()
        {
            long id = 0;
            // Id 0 opens the dialog for a new record; the owner list refreshes only when the
            // dialog returns 1.
            if (DoModal<LogisticsOwnerWindow, long>(null, id) == 1)
            {
                Q("#owner_logistics_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// 修改物流策略按钮点击
        /// </summary>
        [Click("#btn_chg")]
        [DblClickTR("#owner_logistics_list")]
        void OnClickChg()
        {
            Element selTr = Q("#owner_logistics_list > tr:checked");
            if (selTr == null) return;

            long recId = selTr.RecId();
            // Opens the same dialog with the checked row's record id, refreshing only on a return
            // of 1.
            if (DoModal<LogisticsOwnerWindow, long>(null, recId) == 1)
            {
                Q("#owner_logistics_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// 删除物流
        /// </summary>
        [Click("#btn_del_logistics")]
        void OnDelLogistics()
        {
            Element selTr = Q("#logistics_list > tr:checked");
            if (selTr == null) return;

            if (!Confirm("确定要删除此物流公司吗？", "旺店通WMS"))
            {
                return;
            }

            long recId = selTr.RecId();
            // A rec_id of 0 marks a row added but never saved, so it only needs removing from the
            // page.
            if (recId != 0)
            {
                DB.Exec("owner_logistics_delete", recId);
            }

            selTr.Destroy();
        }

        /// <summary>
        /// 保存物流页面上的物流设置
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            Element ownerLogisticsTr = Q("#owner_logistics_list > tr:checked");
            if (ownerLogisticsTr == null)
            {
                Alert("请先选择仓库货主", false, "旺店通WMS");
                return;
            }

            int warehouseId = ownerLogisticsTr.GetData("warehouse_id", 0);
            int ownerId = ownerLogisticsTr.GetData("owner_id", 0);
            // The weight type comes from the owner row's data and is passed to the update along
            // with the owner's ids.
            int weightType = ownerLogisticsTr.GetData("weight_type_value", 0);
            List<object> detailParam = new List<object>();
            // Only rows flagged changed and holding a non-zero policy are collected, each as
            // rec_id, logistics id and policy id; a changed row without a policy is not saved.
            Q("#logistics_list").ForEach((Element element) =>
            {
                if (element.Field("policy_id").IntegerValue == 0)
                {
                    return;
                }

                detailParam.Add(new object[]{
                    element.RecId(),
                    element.Field("logistics_id").IntegerValue,
                    element.Field("policy_id").IntegerValue
                });
            }, "tr[changed]:not(.header):not(.lv_filter)");

            try
            {
                // The collected rows go to the staging call first; the update after it receives
                // only warehouse, owner and weight type.
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParam));
                DB.Exec("owner_logistics_update_policy",
                    warehouseId,
                    ownerId,
                    weightType);
            }
            catch (DbException ex)
            {
                // An error naming the unique key on owner logistics fees is shown as a
                // duplicate-logistics message; on any database error the method returns without
                // reloading, so edits stay on screen.
                ShowException(ex, new Dictionary<string, string>()
                    {
                        {"UNI_cfg_owner_logistics_fee_un", "存在重复的物流公司"}
                    }
                );
                return;
            }
            // Reloading rebuilds rows from the template, which drops the changed flags of the rows
            // just saved.
            ClickTrList();
            Alert("保存成功", false, "旺店通WMS");
        }
        #endregion

        #region 物流运费策略
        /// <summary>
        /// 添加物流策略详情
        /// </summary>
        [Click("#btn_add_policy")]
        void OnClickAddPolicy()
        {
            long recId = 0;
            Dictionary<string, long> argv = new Dictionary<string, long>()
            {
                {"policy_id", recId}
            };

            // The dialog gets policy id 0 for a new policy; after it returns 1 the new id is read
            // back from the same dictionary.
            if (DoModal<LogisticsOwnerDetailWindow, Dictionary<string, long>>(null, argv) == 1)
            {
                Q("#policy_list").Xcall("refresh");

                recId = argv["policy_id"];
                // The refreshed policy list supplies the new policy's type and name.
                Element policyTemp = Q(String.Format("#policy_list > tr[rec_id={0}]", recId));
                int logisticsType = policyTemp.GetData("logistics_type", 0);
                string policyName = policyTemp.Field("policy_name").StringValue;

                // Every loaded row of that type gets the new policy as an option, so it can be
                // chosen without reloading the owner.
                Q("#logistics_list").ForEach((Element element) =>
                {
                    if (element.GetData("logistics_type", 0) != logisticsType)
                    {
                        return;
                    }
                    Element option = new Element("option", policyName);
                    option.SetAttr("value", recId, true);
                    element.Q("[field='policy_id'] popup").Append(option, true);
                }, "tr:not(.header):not(.lv_filter)");
            }
        }

        /// <summary>
        /// 修改物流策略详情
        /// </summary>
        [Click("#btn_chg_policy")]
        [DblClickTR("#policy_list")]
        void OnClickChgPolicy()
        {
            Element selTr = Q("#policy_list > tr:checked");
            if (selTr == null) return;

            long recId = selTr.RecId();

            Dictionary<string, long> argv = new Dictionary<string, long>();
            argv.Add("policy_id", recId);

            if (DoModal<LogisticsOwnerDetailWindow, Dictionary<string, long>>(null, argv) == 1)
            {
                Q("#policy_list").Xcall("refresh");

                // The refreshed row supplies the policy's name and type after the edit.
                Element policyTemp = Q(String.Format("#policy_list > tr[rec_id={0}]", recId));
                int logisticsType = policyTemp.GetData("logistics_type", 0);
                string policyName = policyTemp.Field("policy_name").StringValue;

                // Renames the option in rows of the policy's type and, where the caption shows
                // this policy, the caption too.
                Q("#logistics_list").ForEach((Element element) =>
                {
                    if (element.GetData("logistics_type", 0) != logisticsType)
                    {
                        return;
                    }

                    Element option = element.Q(String.Format("[field='policy_id'] option[value={0}]", recId));
                    if (option == null)
                    {
                        return;
                    }

                    option.SetText(policyName, true);
                    Element caption = element.Q(String.Format("[field='policy_id'] caption[value={0}]", recId));

                    if (caption != null)
                    {
                        caption.SetText(policyName, true);
                    }

                }, "tr:not(.header):not(.lv_filter)");
            }
        }

        /// <summary>
        /// 导入物流策略
        /// </summary>
        [Click("[import_code='owner_logistics_policy'] button")]
        void OnImportPolicy(Element btn)
        {
            // The import returns either a map whose error text is shown as is, or a number where 0
            // means failure; any other number refreshes the policy list.
            Object result = Q("[import_code=owner_logistics_policy]").Xcall("import", 0);
            if (result is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)result)["error"], false, "旺店通WMS");
            }
            else
            {
                if (result.ToInteger() == 0)
                {
                    Alert("导入失败", false, "旺店通WMS");
                    return;
                }
                Q("#policy_list").Xcall("refresh");
            }
        }
        #endregion

        #region 其它操作
        /// <summary>
        /// 物流运费复制
        /// </summary>
        [Click("#btn_copy")]
        void OnClickCopy()
        {
            Dictionary<string, object> queryParam = new Dictionary<string, object>();

            Element ownerLogisticsTr = Q("#owner_logistics_list > tr:checked");
            // Source warehouse and owner prefill the copy dialog only when an owner row is
            // checked; otherwise the map goes out empty.
            if (ownerLogisticsTr != null)
            {
                queryParam["warehouse_id"] = ownerLogisticsTr.GetData("warehouse_id", 0);
                queryParam["owner_id"] = ownerLogisticsTr.GetData("owner_id", 0);
            }

            DoModal<OnwerLogisticsCopyWindow, Dictionary<string, object>>(null, queryParam);
            // The owner list refreshes whatever the dialog returns.
            Q("#owner_logistics_list").Xcall("refresh");
        }

        /// <summary>
        /// 导出物流策略
        /// </summary>
        [Click("#btn_export")]
        void OnClickExportFee()
        {
            // The export is driven by the named query, with false passed as given.
            ExportBySQL("owner_logistics_policy_export", false);
        }

        /// <summary>
        /// 导入货主物流港运费
        /// </summary>
        [Click("[import_code='owner_logistics_fee'] button")]
        void OnImportFee(Element btn)
        {
            // Same result handling as the policy import, but success refreshes the owner list.
            Object result = Q("[import_code=owner_logistics_fee]").Xcall("import", 0);
            if (result is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)result)["error"], false, "旺店通WMS");
            }
            else
            {
                if (result.ToInteger() == 0)
                {
                    Alert("导入失败", false, "旺店通WMS");
                    return;
                }
                Q("#owner_logistics_list").Xcall("refresh");
            }
        }
        #endregion
    }
}
