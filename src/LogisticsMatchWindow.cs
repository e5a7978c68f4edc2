/*
 * Main logistics matching screen. It has the same region tree as the alias window, plus a
 * match-mode selector, a fee list and an operation-log list for the selected region. curMatchMode
 * is read from config on load. It chooses whether a warehouse target is used (GetTargetID reads
 * one only in mode 1) and the "0-", "1-" or "2-" prefix of log paths. Selecting a region or a
 * warehouse goes to LoadLogisticsMatch, which rebinds both lists. Adding and changing fees open
 * LogisticsFeeWindow and refresh when it returns 1. Changing the mode clears all match rules.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control {
    /// <summary>物流匹配</summary>
	[Window(View = "setting/strategy/logistics/logistics_match.html", Title = "物流匹配", Width = 500, Height = 420,
        Style = Style.WS_OVERLAPPED | Style.WS_CAPTION | Style.WS_SYSMENU)]
    class LogisticsMatchWindow : BaseWindow<object> {
        /// <summary>
        /// Current match mode, shared by target lookup, path prefixes and the copy and fee dialogs.
        /// </summary>
        private int curMatchMode;
        protected override void OnLoad() {
            Element optionroot = Q("#region_tree > option:first-child");
            optionroot.SetState(ElementState.STATE_COLLAPSED, 0, false);
            // 铺 省 市
            RowSet r_provs = LDB.Rows("select province_id,name from province");
            foreach (Row r in r_provs) {
                Element node = new Element("option", r["name"]);
                node.SetAttr("value", r["province_id"]);
                node.SetAttr("level", "1");
                node.SetState(ElementState.STATE_COLLAPSED, 0, false);
                optionroot.Append(node);
            }

			#region 构建地址树
            // Cities are ordered by province_id, so the parent province lookup runs only when the
            // province changes.
            int last = 0;//上次父节点(省份ID)
            Element pop = null;
            RowSet r_citys = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
            foreach (Row r in r_citys) {
                int province_id = r["province_id"].ToInteger();
                int city_id = r["city_id"].ToInteger();
                string cityName = r["name"].ToString();

                if (last != province_id) {
                    // 换省
                    pop = optionroot.Q(string.Format(":root > option[value={0}]", province_id));
                    last = province_id;
                }
                Element node = new Element("option", cityName);
                node.SetAttr("value", city_id);
                node.SetAttr("level", "2");
                node.SetState(ElementState.STATE_COLLAPSED, 0, false);
                pop.Append(node);
            }
            optionroot.SetState(ElementState.STATE_EXPANDED, 0, false);
			#endregion
			//获取匹配设置
            curMatchMode = DB.Cfg.Get("logistics_match_mode", 0);
            Q("#logistics_match_mode").SetValue(curMatchMode);
            Q("#header").SetAttr("type", curMatchMode);
			//显示设置列表
            Q("#logistics_fee_list").Xcall("attach", "cfg_logistics_fee_query");//设置项
            Q("#logistics_opt_logs_list").Xcall("attach", "sys_log_other_logistics_query");//相关操作
        }

        protected override void OnUnload() {
        }

        /// <summary>
        /// Returns the selected warehouse id in mode 1 and 0 in every other mode.
        /// </summary>
        private int GetTargetID() { //得到 设置里 当前查看  设置ID 
            int curTargetId = 0;
            if (curMatchMode == 1) {
                //如果是按仓库匹配
                curTargetId = Q("#warehouse_list").GetValue().ToInteger();
            }
            return curTargetId;
        }
        // 导出
        [Click("#btn_export_fee")]
        void OnClickExportFee() {
            ExportBySQL("cfg_logistics_fee_export");
        }
        [SelectChanged("#logistics_match_mode")]
        void OnMatchModeChange(Element e) {
            // Two confirmations are needed. Cancelling either one puts the selector back to the
            // stored mode.
            if (!Confirm("改变匹配模式将清除原有的设置，确定改变物流模式吗？")) {
                e.SetValue(curMatchMode);
                return;
            }
            if (!Confirm("改变匹配模式将清除原有的设置，请再次确认！")) {
                e.SetValue(curMatchMode);
                return;
            }

            // Existing rules are cleared before the new mode is stored in config and in
            // curMatchMode.
            DB.Exec("cfg_logistics_match_clear"); //清除原有匹配规则

            int mode = e.GetValue().ToInteger();
            Q("#header").SetAttr("type", mode);
            DB.Cfg["logistics_match_mode"] = mode;
            curMatchMode = mode;
        }

        [SelectChanged("#warehouse_list")]
        void OnTargetChanged() {
            Element curOption = Q("#region_tree option:current");   //地区Element
            if (curOption != null) {
                LoadLogisticsMatch(curOption);
            }
        }
        [SelectChanged("#region_tree")]
        void OnDisplayDistrict(Element e) {
            Element curOption = Q("#region_tree option:current");
            // Districts are appended to a city only the first time it is selected, tracked by the
            // "loaded" attribute.
            if (curOption.AttrInt("level", 0) == 2) {
                int city_id = curOption.AttrInt("value", 0);
                if (curOption.AttrInt("loaded", 0) == 0) {
                    curOption.SetAttr("loaded", "1");
					//铺 县区
                    RowSet r_districts = LDB.Rows("select district_id,name from district where city_id=:city_id", city_id);
                    foreach (Row r in r_districts) {
                        Element node = new Element("option", r["name"]);
                        node.SetAttr("value", r["district_id"]);
                        node.SetAttr("level", "3");
                        curOption.Append(node);
                    }
                    curOption.SetState(ElementState.STATE_EXPANDED, 0, false);
                }
            }
            LoadLogisticsMatch(curOption);
        }
		/// <summary>显示物流匹配信息</summary>
        void LoadLogisticsMatch(Element curOption) {
			//获取物流费用设置
            int level = curOption.AttrInt("level", 0);
            // The dictionary is built before the walk below changes level, so "level" keeps the
            // selected node's level.
            Dictionary<string, object> param = new Dictionary<string, object> { 
                {"target_id", GetTargetID()},
                {"province",String.Empty},
                {"city",String.Empty},
                {"district",String.Empty},
                {"level",level} //取得地区级别
            };
            int value = curOption.AttrInt("value", 0);  //取得地区ID
            // Same fall-through walk as in GetPath. A district fills district, city and province.
            // A city fills city and province.
            if (level == 3) { // 地区级别
                param["district"] = value; //设置查询条件
                curOption = curOption.Parent;
                value = curOption.AttrInt("value", 0);
                level = 2;
            }
            if (level == 2) {
                param["city"] = value;
                curOption = curOption.Parent;
                value = curOption.AttrInt("value", 0);
                level = 1;
            }
            if (level == 1) {
                param["province"] = value;
            }

            Q("#logistics_fee_list").DbBind("cfg_logistics_fee_query", param);
			#region 物流操作记录
            // Mode 0 gives "0-", mode 1 gives "1-", and any other mode gives "2-".
            string type = curMatchMode == 0 ? "0-" : (curMatchMode == 1 ? "1-" : "2-");
            // Example in mode 1 with warehouse 4 and district 5 under city 3 under province 1:
            // "1-4#,1,3,5". The same type is also passed separately.
            string path = type + GetPath(Q("#region_tree option:current"), GetTargetID() + "#");
            Q("#logistics_opt_logs_list").DbPageBind("sys_log_other_logistics_query", path, type);
			#endregion
        }

        /// <summary>
        /// Builds "prefix,province,city,district", down to the option's own level. The option must
        /// sit at level 1–3, with parents that are the matching tree options.
        /// </summary>
        private string GetPath(Element option, string prefix) {
            int level = option.AttrInt("level", 0); // 取得级别(1省 2市 3区)
            List<object> pathParts = new List<object>();
            int nodevalue = option.AttrInt("value", 0);  //取得节点值
            // path的组成: 前缀,省ID,市ID,区ID
            if (level == 3) {
                // 地区级别
                pathParts.Add(nodevalue);
                option = option.Parent;
                nodevalue = option.AttrInt("value", 0);
                level = 2;
            }
            if (level == 2) {
                pathParts.Add(nodevalue);
                option = option.Parent;
                nodevalue = option.AttrInt("value", 0);
                level = 1;
            }
            if (level == 1) { //省
                pathParts.Add(nodevalue);
            }

            // The prefix is added last so that Reverse puts it first, followed by the ids from
            // province downward.
            pathParts.Add(prefix);
            pathParts.Reverse();
            return string.Join(",", pathParts);
        }

		/// 物流复制
        [Click("#btn_logistics_copy")]
        void OnClickLogisticsCopy() {
            // The copy dialog gets the current mode to decide between warehouse and shop fields.
            DoModal<LogisticsCopyWindow, int>(null, curMatchMode);
        }
        // 增加新资费
        [Click("#btn_add_fee")]
        void OnClickAddFee() {
            Element curOption = Q("#region_tree option:current");
            if (curOption == null) {
                Alert("请选择地址");
                return;
            }
            int targetId = GetTargetID();   //取得 设置显示ID （非 匹配模式）
            // Example for city 3 in province 1 with warehouse 4: "4#,1,3". The mode prefix is sent
            // separately as curMode.
            string path = GetPath(curOption,targetId+"#");  //得到地区的 path

            var param = new Dictionary<string, object> {
			    {"path",path},
			    {"target_id",targetId},
			    {"level",curOption.AttrInt("level", 0)}
			};
            // Uses the same mode-to-prefix rule as the log path.
            param["curMode"] = curMatchMode == 0 ? "0-" : (curMatchMode == 1 ? "1-" : "2-");
            
            // 打开 配置新资费 窗口
            if (DoModal<LogisticsFeeWindow, Dictionary<string, object>>(null,param) == 1) {
                //刷新
                Q("#logistics_fee_list").Xcall("refresh");
            }
        }
        // 修改资费
        [Click("#btn_chg_fee")]
        [DblClickTR("#logistics_fee_list")]
        void OnClickChgFee() {
            Element tr = Q("#logistics_fee_list > tr:checked");
            if (tr == null) {
                Alert("请选择物流资费");
                return;
            }
            // Rows marked is_inherit cannot be edited here, and deletion below refuses them the
            // same way.
            if (tr.GetData("is_inherit", 0).ToBool()){
                Alert("该项继承自上级，不可修改");
                return;
            }

            var param = new Dictionary<string, object>
			{
				{ "rec_id",tr.RecId()},
			};

            if (DoModal<LogisticsFeeWindow, Dictionary<string, object>>(null,param) == 1) {
                //刷新
                Q("#logistics_fee_list").Xcall("refresh");
            }
        }
        // 删除资费
        [Click("#btn_del_fee")]
        void OnClickDelFee() {
            Element tr = Q("#logistics_fee_list > tr:checked");
            if (tr == null) {
                Alert("请选择物流资费");
                return;
            }
            if (tr.GetData("is_inherit", 0).ToBool()) {
                Alert("该项继承自上级，不可删除");
                return;
            }
            if (!Confirm("确定删除该条资费设置？")) {
                return;
            }
            // Deletes by the row's RecId, then refreshes the list.
            DB.Exec("cfg_logistics_fee_delete", tr.RecId());
            Q("#logistics_fee_list").Xcall("refresh");
        }
    }
}
