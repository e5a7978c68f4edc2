/*
 * Three dialog windows maintain owner fee strategies through named database queries.
 * LogisticsOwnerWindow inserts or updates one logistics fee record, and its long argument decides
 * which. LogisticsOwnerDetailWindow edits one strategy made of area blocks, each holding chosen
 * provinces and cities plus weight rows. In that window, areaList keeps the areas for each block
 * id, while the DOM keeps the weight rows and the changed or deleted flags, and OnSave turns both
 * into one staged list before saving the policy. StockoutOwnerPolicyWindow lists stockout
 * strategies, opens StockoutOwnerPolicyDetailWindow to add or edit them, runs bulk enable, disable
 * and delete on staged ids, and shows the checked row's details in a bottom tab.
 */
#region 使用命名空间

using System;
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using RaldeRix.Model;
using RaldeRix.Service;

#endregion

namespace RaldeRix.Control
{
    /// <summary>
    /// The long argument is the record id to edit, and zero means a new record. The dialog returns
    /// 1 only after a successful save.
    /// </summary>
    [Window(View = "setting/strategy/owner_fee/owner_logistics_edit.html", Title = "物流运费策略", Style = Style.WS_SIZABLE_DLG | Style.WS_MINIMIZEBOX, Width = 500, Height = 450)]
    class LogisticsOwnerWindow : BaseWindow<long>

    {
        public LogisticsOwnerWindow()
        {
        }

        protected override void OnLoad()
        {
            // Fills the form from owner_logistics_detail for the record id in args, which is 0 for
            // a new record.
            Q("#detail").DbBind("owner_logistics_detail", args);
        }

        #region 事件处理

        #region 按钮

        [Click("#btn_save")]
        private void OnSave()
        {
            try
            {
                // A zero id means the window was opened for a new record, so the form is inserted
                // instead of updated by rec_id.
                if (args == 0)
                {
                    Q("#detail").DbInsert("owner_logistics_add");
                }
                else
                {
                    Q("#detail").DbUpdate("owner_logistics_update", new Dictionary<string, object> { { "rec_id", args } });
                }
            }
            catch (DbException e)
            {
                // A unique-key violation is shown with its own message, and returning here keeps
                // the dialog open so the user can correct the input.
                ShowException(e, new Dictionary<string, string> { { "UNI_cfg_owner_logistics_fee_un", "该货主、仓库已存在" } });
                return;
            }
            EndDialog(1);
        }

        #endregion

        #endregion
    }

    /// <summary>物流运费策略详情 </summary>
    [Window(View = "setting/strategy/owner_fee/owner_logistics_detail.html", Title = "物流运费策略详情", Style = Style.WS_MINIMIZEBOX, Width = 1500, Height = 900)]
    class LogisticsOwnerDetailWindow : BaseWindow<Dictionary<string, long>>
    {
        //通过rec_id和省市区地址关联
        private Dictionary<long, List<object>> areaList = new Dictionary<long, List<object>>();
        /// <summary>
        /// Ids for blocks not yet saved count down from -1, so each unsaved block gets a distinct
        /// negative id that cannot collide with the positive ids loaded from the database. OnSave
        /// and OnFeeDelete use the sign to tell new blocks from stored ones.
        /// </summary>
        private int newRecId = -1;

        public LogisticsOwnerDetailWindow()
        {
        }

        protected override void OnLoad()
        {
            // args must carry a policy_id key. A positive id loads the stored strategy; otherwise
            // the template's first block gets -1, matching newRecId's starting value, so the next
            // added block gets -2.
            if (args["policy_id"] > 0)
            {
                initInfo(args["policy_id"]);
            }
            else
            {
                Q("#policy_detail .fee_info").SetAttr("rec_id", newRecId);//新建策略复制div时，是没有rec_id属性的
            }
        }

        private void initInfo(long policyId)
        {
            //快递公司无法编辑
            Q("[field='logistics_type']").SetState(ElementState.STATE_DISABLED);
            //初始化基础信息
            Q("#policy_info").DbBind("owner_logistics_policy_info", policyId);
            // Area rows and weight rows both carry detail_id, which ties each of them to the block
            // whose rec_id attribute equals it.
            RowSet areaRows = DB.Rows("owner_logistics_policy_area", policyId);
            RowSet weightRows = DB.Rows("owner_logistics_policy_weight", policyId);

            //数据结构变成key=detailId,Value=对应的省市区
            foreach (Row areaRow in areaRows)
            {
                long detailId = areaRow["detail_id"].ToLong();
                Dictionary<string, object> map = new Dictionary<string, object>
                {
                    {"province_id", areaRow["province_id"]},
                    {"province", areaRow["province"]},
                    {"city_id", areaRow["city_id"]},
                    {"city", areaRow["city"]},
                    {"is_all_check", areaRow["is_all_check"]}
                };
                // Rows for one detail are appended in query order, and areaToString merges a
                // province only with the row directly before it, so rows of one province must be
                // adjacent.
                if (areaList.ContainsKey(detailId)) //这里多个，是因为选择城市时，省下面的城市可能不是全部
                {
                    areaList[detailId].Add(map);
                }
                else
                {
                    areaList[detailId] = new List<object> { map };
                }
            }

            //清空dialog中内容，重新渲染，因为有删除操作
            S("#policy_detail >div").Destroy();
            //将渲染好的省市区和重量段渲染到对应的div
            Element areaTemp = Q("#area_temp >div");
            //重量段的渲染记不住是在策略地区还是在重量段，所以重新渲染
            foreach (KeyValuePair<long, List<object>> area in areaList)
            {
                // Each detail becomes a clone of the area template tagged with its detail id, so
                // the weight loop below can find it by rec_id.
                Element policyDiv = areaTemp.Clone();
                Q("#policy_detail").Append(policyDiv, true);
                policyDiv.SetAttr("rec_id", area.Key);
                string areaName = areaToString(area.Value);
                if (string.IsNullOrEmpty(areaName))
                {
                    policyDiv.Q(".area").SetValue("未选择");
                }
                else
                {
                    // Substring(1) drops the leading comma that areaToString puts before every
                    // entry.
                    policyDiv.Q(".area").SetValue(areaName.Substring(1));
                }
            }
            //！！！这里顺序不能改变，需要渲染完省市区和重量段的div，最后将重量段塞进去，而不是边渲染省市区边塞边塞进入
            Element weightTemp = Q("#weight_temp >div");
            foreach (Row weightRow in weightRows)
            {
                long detailId = weightRow["detail_id"].ToLong();
                // A weight row whose detail has no area rows has no block, so it is skipped.
                Element policyDiv = Q($"#policy_detail > div[rec_id={detailId}]");
                if (policyDiv == null) continue;
                Element detail = weightTemp.Clone();
                policyDiv.Q(".tr").Append(detail, true);
                detail.Bind(weightRow);
            }
        }

        /// <summary>
        /// Builds the display text with a comma before every entry. For the rows A/X partial, A/Y
        /// partial and B all-checked, the steps give ',A(X)', then ',A(X,Y)', then ',A(X,Y),B'. An
        /// all-checked row that repeats the previous province adds nothing. An empty list returns
        /// an empty string.
        /// </summary>
        private string areaToString(List<object> area)
        {
            string str = string.Empty;
            string lastProvince = string.Empty;
            //主要判断北京(中心)(昌平区,通州区),这种括号区分不出，因为这个区在几个省市中都有，所以使用数组然后list展示出来
            foreach (Dictionary<string, object> row in area)
            {
                if (row["is_all_check"].ToBool() && lastProvince == row["province"].ToString())
                {
                    continue;
                }
                else if (!row["is_all_check"].ToBool() && lastProvince == row["province"].ToString())
                {
                    // Inserting at Length-1 puts the city just inside the ')' left by the previous
                    // partial entry for this province.
                    str = str.Insert(str.Length - 1, "," + row["city"]);
                }
                else if (!row["is_all_check"].ToBool() && lastProvince != row["province"].ToString())
                {
                    str = str + "," + row["province"] + "(" + row["city"] + ")";
                }
                else if (row["is_all_check"].ToBool() && lastProvince != row["province"].ToString())
                {
                    str = str + "," + row["province"];
                }
                lastProvince = row["province"].ToString();
            }
            return str;
        }

        #region 事件处理

        #region 按钮

        /// <summary>增加或编辑地区 </summary>
        [Click(".fee_edit")]
        private void OnClickAddArea(Element e)
        {
            // Each block handler finds its block through the nearest .fee_info ancestor and uses
            // that block's rec_id as the key into areaList.
            Element p = e.SelectParent(".fee_info");

            long recId = p.RecId();

            // A block with no chosen area yet passes an empty list to the picker.
            List<object> area = new List<object>();
            if (areaList.ContainsKey(recId))
            {
                area = areaList[recId];
            }

            Dictionary<string, object> a = new Dictionary<string, object> { { "area", area } };
            // The list travels inside a dictionary so the picker can hand back its result under
            // the same 'area' key. The result is applied only when the picker returns 1.
            if (DoModal<AreaSelectWindow, Dictionary<string, object>>(null, a) == 1)
            {
                area = (List<object>)a["area"];
                areaList[recId] = area;
                //全部
                string str = areaToString(area);

                //将省市拼成字符串
                if (string.IsNullOrEmpty(str))
                {
                    p.Q(".area").SetValue("未选择");
                }
                else
                {
                    p.Q(".area").SetValue(str.Substring(1));
                }

                // Marks the block so OnSave sends its areas and weights; stored blocks without
                // this flag are skipped.
                p.SetAttr("changed", true);
            }
        }

        [Click(".add_weight")]
        private void OnAddWeight(Element e)
        {
            Element weightTemp = Q("#weight_temp >div");
            Element detail = weightTemp.Clone();
            // The new empty weight row goes into the .tr container of the block that was clicked.
            e.SelectParent(".tr").Append(detail, true);
        }

        /// <summary>增加省市删除后省市区回复 </summary>
        [Click("#btn_add_area")]
        private void OnAddArea(Element e)
        {
            Element area_temp = Q("#area_temp >div");
            Element detailEl = area_temp.Clone().AppendTo(Q("#policy_detail"), true);
            // The counter is decremented before use because the first block of a new strategy
            // already holds -1, so added blocks take -2, -3 and so on.
            newRecId--;
            // New blocks start marked changed so their weight rows are saved even if untouched. A
            // block enters areaList only once an area is picked for it.
            detailEl.SetAttr("rec_id", newRecId).SetAttr("changed", true);

            Element weightTemp = Q("#weight_temp >div");
            Element detail = weightTemp.Clone();
            detailEl.Q(".tr").Append(detail, true);
        }

        /// <summary>增加重量段删除 </summary>
        [Click(".weight_delete")]
        private void OnWeightDelete(Element e)
        {
            Element p = e.SelectParent(".fee_info");
            p.SetAttr("changed", true);//选择策略没变化，重量段发生了变化

            // Removing the row from the DOM is enough, because OnSave resends every remaining
            // weight row of a changed block.
            Element content = e.SelectParent(".hori");//tr>div
            content.Destroy();
        }

        /// <summary>增加省市策略删除 </summary>
        [Click(".fee_delete")]
        private void OnFeeDelete(Element e)
        {
            Element p = e.SelectParent(".fee_info");
            //要删除的策略如果数据库中存在，
            if (args["policy_id"] > 0 && p.RecId() > 0)
            {
                p.SetAttr("deleted", string.Empty);
            }
            else
            {
                // Unsaved blocks have nothing on the server, so they are simply dropped from
                // areaList and the DOM.
                long recId = p.RecId();
                areaList.Remove(recId);
                p.Destroy();
            }
        }

        /// <summary>input,select value change触发保存按钮 </summary>
        [EditValueChanged(".tr edit")]
        private void ValueChangeEdit(Element e)
        {
            // Any edit inside a weight row marks its block, and that mark is what makes OnSave
            // include the block's weights.
            Element p = e.SelectParent(".fee_info");
            p.SetAttr("changed", true);
        }

        #endregion 按钮

        #region 菜单

        [Click("#btn_save")]
        private void OnSave()
        {
            // Both form validation and any edit flagged invalid stop the save before anything is
            // sent.
            if (!Validate())
            {
                return;
            }

            if (Q("edit[invalid]") != null)
            {
                Alert("请输入有效数据");
                return;
            }

            // Policy fields come from #policy_info, leaving out those marked not_update or
            // not_insert. policy_id is passed through as given, so it is not positive for a new
            // strategy.
            Dictionary<string, object> param = Q("#policy_info")
                .Inputs("[field]:not([not_update]):not([not_insert])");
            param.Add("policy_id", args["policy_id"]);
            // Each entry is [detail id, query string, kind]. Kind 0 carries one area row and kind
            // 1 one weight row. Kind 2 carries an empty string and is used both for a block with
            // no areas and for a deleted block.
            List<object> detailParams = new List<object>();



            //存策略地区
            foreach (KeyValuePair<long, List<object>> area in areaList)
            {
                // Stored blocks are resent only when flagged changed, while unsaved blocks with
                // negative ids are always sent.
                if (area.Key > 0 && Q($".fee_info[rec_id={area.Key}][changed]") == null)
                {
                    continue;
                }
                if (area.Value.Count == 0)
                {
                    detailParams.Add(new object[]{area.Key, string.Empty, 2});
                }
                else
                {
                    foreach (Dictionary<string, object> row in area.Value)
                    {
                        detailParams.Add(new object[] { area.Key, ToQueryParam(row), 0 });
                    }
                }
            }

            //更新修改的重量端
            ForEach(element =>
            {
                long detailId = element.SelectParent(".fee_info").RecId();
                // Every weight row of a changed block is sent, not only the edited ones, since a
                // deleted row shows up only by being absent.
                detailParams.Add(new object[] { detailId, ToQueryParam(element.Inputs("[field]:not([not_update]):not([not_insert])")), 1 });
            }, "#policy_detail>.fee_info[changed] .tr >div");

            //重量端删除
            ForEach(element =>
            {
                long detailId = element.RecId();
                detailParams.Add(new object[] { detailId, string.Empty, 2 });
            }, ".fee_info[deleted]");


            try
            {
                // The detail list is written to sys_import_tmp before the policy call runs. Both
                // calls sit in one try, so a failure in either leaves the dialog open.
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));
                //保存更新数据
                Row row = DB.Row("owner_logistics_policy_insert", ToQueryParam(param));
                args["policy_id"] = row["policy_id"].ToLong();
            }
            catch (DbException e)
            {
                // Unique-key violations on the policy name and on detail areas each get their own
                // message, and the dialog stays open.
                ShowException(e, new Dictionary<string, string>{
                    {"UNI_cfg_owner_logistics_policy", "策略名称已存在"},{"UNI_cfg_owner_logistics_policy_detail_un", "存在重复的地区"}
                });
                return;
            }
            Alert("保存成功！");
            EndDialog(1);
        }

        #endregion 菜单

        #endregion
    }

    ///<summary>出库费用策略</summary>
    [Window(View = "setting/strategy/owner_fee/owner_stockout.html", Title = "出库费用策略", Width = 800, Height = 650,
        Style = Style.WS_SIZABLE_DLG | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX)]
    class StockoutOwnerPolicyWindow : BaseWindow<Dictionary<string, object>>
    {
        public StockoutOwnerPolicyWindow()
        {
        }
        /// <summary>
        /// The list is filled as soon as the window opens, using the current filter bar values.
        /// </summary>
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        #region 事件处理

        #region 按钮

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Only inputs inside .flat_bar that carry the qp attribute become query parameters for
            // the paged list.
            string queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#owner_stockout_list").DbPageBind("owner_stockout_query", queryParam);
        }

        [Click("#btn_add_policy")]
        private void OnClickAddPolicy()
        {
            long policyId = 0;
            // Id 0 opens the detail dialog for a new policy. The list refreshes only when the
            // dialog returns 1.
            if (DoModal<StockoutOwnerPolicyDetailWindow, long>(null, policyId) == 1)
            {
                Q("#owner_stockout_list").Xcall("refresh");
            }
        }

        [Click("#btn_chg_policy")]
        [DblClickTR("#owner_stockout_list")]
        private void OnChgPolicy()
        {
            // Both the button and a row double-click act on the checked row.
            Element tr = Q("#owner_stockout_list >tr:checked");
            if (tr == null)
            {
                Alert("请选择要修改的策略");
                return;
            }
            if (DoModal<StockoutOwnerPolicyDetailWindow, long>(null, tr.RecId()) == 1)
            {
                Q("#owner_stockout_list").Xcall("refresh");
            }
        }

        [Click("#btn_disable_policy")]
        private void OnDisabledPolicy()
        {
            List<long> ids = Q("#owner_stockout_list").SelectedRowsId(false);
            if (!JudgeSelectedPolicy(ids, "停用"))
            {
                return;
            }
            // Selected ids are staged through sys_import_tmp first, and the disable call that
            // follows takes no arguments of its own. The enable and delete handlers follow the
            // same order.
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));

            DB.Exec("owner_stockout_policy_disable");
            Alert("停用策略成功");
            Q("#owner_stockout_list").Xcall("refresh");
        }

        [Click("#btn_able_policy")]
        private void OnAblePolicy()
        {
            List<long> ids = Q("#owner_stockout_list").SelectedRowsId(false);
            if (!JudgeSelectedPolicy(ids, "启用"))
            {
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));

            DB.Exec("owner_stockout_policy_enable");
            Alert("启用策略成功");
            Q("#owner_stockout_list").Xcall("refresh");
        }

        /// <summary>
        /// Returns false when nothing is selected or when the user declines the confirmation.
        /// Operator is the action word placed in both messages.
        /// </summary>
        private bool JudgeSelectedPolicy(List<long> ids, string Operator)
        {
            if (ids.Count == 0)
            {
                Alert($"请选择要{Operator}的策略");
                return false;
            }
            if (!Confirm($"是否确认{Operator}选中的策略"))
            {
                return false;
            }

            return true;
        }

        /// <summary>删除出库策略</summary>
        [Click("#btn_del_policy")]
        private void OnClickDelPolicy()
        {
            List<long> ids = Q("#owner_stockout_list").SelectedRowsId(false);
            if (!JudgeSelectedPolicy(ids, "删除"))
            {
                return;
            }
            DB.Exec("sys_import_tmp", JSON.Stringify(ids));

            DB.Exec("owner_stockout_policy_delete");
            Alert("删除策略成功");
            Q("#owner_stockout_list").Xcall("refresh");
            // Clearing the bottom detail rows stops a deleted policy's details from staying on
            // screen.
            S(".tr >div").Destroy();
        }

        //点击或者切换的时候，底部会出现对应策略的policyId
        [ClickTR("#owner_stockout_list")]
        private void OnClickTrPrePackagedList()
        {
            Element tr = Q("#owner_stockout_list > tr:checked");
            if (tr == null) return;
            long policyId = tr.RecId();
            // charging_type falls back to 0 when the row has no such data, and 0 selects the
            // weight template.
            int chargingType = tr.GetData("charging_type", 0);
            // BindTab hands policyId and chargingType on to OnBindTab for the tab being shown.
            BindTab("#bottom_tabs", new Action<string, Element, long, int>(OnBindTab), policyId, chargingType);
        }

        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            // Switching tabs rebinds them with the row that is currently checked.
            OnClickTrPrePackagedList();
        }

        //切换tab
        private void OnBindTab(string name, Element el, long policyId, int chargingType)
        {
            // Only the detail-list tab is filled here; other tab names do nothing.
            switch (name)
            {
                case "owner_stockout_detail_list":
                    // Old rows are removed first so details from a previously checked policy never
                    // mix in.
                    S(".tr >div").Destroy();
                    //策略是公式
                    if (chargingType == 4)
                    {
                        // Charging type 4 shows the checked row's formula as text, passed through
                        // Session.Transform with owner_stockinout_formula, instead of detail rows.
                        Element formulaEl = new Element("div");
                        formulaEl.AppendTo(Q(".tr"), true);
                        formulaEl.SetStyleAttr("font-size", "10pt");
                        string formula = Q("#owner_stockout_list >tr:checked").GetData("formula", string.Empty);
                        formulaEl.SetValue("公式：" + Session.Transform("owner_stockinout_formula", formula));
                    }
                    else
                    {
                        //策略不是公式
                        string template = string.Empty;
                        // Types 0 to 3 pick the weight, goods count, goods type or volume row
                        // template. Each detail row from owner_stockout_policy_detail is cloned
                        // from that template and bound.
                        if (0 == chargingType)
                        {
                            template = "#weight_temp";
                        }
                        else if (1 == chargingType)
                        {
                            template = "#goods_count_temp";
                        }
                        else if (2 == chargingType)
                        {
                            template = "#goods_type_temp";
                        }
                        else if (3 == chargingType)
                        {
                            template = "#volume_temp";
                        }
                        RowSet rows = DB.Rows("owner_stockout_policy_detail", policyId);
                        foreach (Row row in rows)
                        {
                            Element detail = Q(template + " >div").Clone();
                            detail.AppendTo(Q(".tr"), true);
                            detail.Bind(row);
                        }
                    }
                    break;
            }
        }

        #endregion 按钮

        #region 菜单

        [Click("[import_code='owner_stockout_policy'] button")]
        private void OnImport(Element btn)
        {
            // The import control returns a dictionary with an error message when it fails.
            // Otherwise it returns a value where 0 is treated as failure, and any other value
            // refreshes the list.
            object result = Q("[import_code=owner_stockout_policy]").Xcall("import", 0);
            if (result is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)result)["error"]);
                return;
            }
            if (CommonUtil.ExtensionMethods.ToInteger(result) == 0)
            {
                Alert("导入失败");
                return;
            }
            Q("#owner_stockout_list").Xcall("refresh");
        }

        [Click("#btn_export")]
        private void OnClickExportFee()
        {
            ExportListView("#owner_stockout_list");
        }

        #endregion 菜单

        #endregion
    }
}
