/*
 * Shows and edits the alias of a region for the logistics company chosen in #logistics. On load it
 * builds a province and city tree from the local database, and it loads districts only when a city
 * is first selected. Choosing a region or a logistics company both lead to LoadAliasName, which
 * walks from the selected option up through its parents to collect province, city and district
 * ids. OnClickSave walks the tree the same way and builds a comma-joined path, then deletes the
 * record when the alias is blank or inserts it otherwise. Every tree option carries a "value"
 * (region id) and a "level" (1 province, 2 city, 3 district), and all of these methods depend on
 * both.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using RaldeRix.Model;
using CommonUtil;

namespace RaldeRix.Control {
    /// <summary>地区别名设置</summary>
    [Window(View = "setting/strategy/logistics/area_alias.html", Title = "地区别名设置", Width = 500, Height = 420,
        Style = Style.WS_OVERLAPPED | Style.WS_CAPTION | Style.WS_SYSMENU)]
    class AreaAliasWindow : BaseWindow<object> {
        protected override void OnLoad() {
            // The first option of #region_tree is the root. Provinces are appended to it as direct
            // children, so the later ":root > option" lookup finds them.
            var optionroot = Q("#region_tree > option:first-child");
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

            // Cities come sorted by province_id, so the parent province is looked up once for each
            // run of cities in that province, and pop is reused until the id changes.
            int last = 0;   //上次父节点(省份ID)
            Element pop = null;
            RowSet r_citys = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
            foreach (Row r in r_citys) {
                int province_id = r["province_id"].ToInteger();
                int city_id = r["city_id"].ToInteger();
                string cityName = r["name"].ToString();

                if (last != province_id) {
                    // The selector is run from optionroot, so ":root > option[value=N]" matches
                    // only the province option that is a direct child holding id N.
                    pop = optionroot.Q(string.Format(":root > option[value={0}]", province_id));
                    last = province_id;
                }
                Element node = new Element("option", cityName);
                node.SetAttr("value", city_id);
                node.SetAttr("level", "2");
                node.SetState(ElementState.STATE_COLLAPSED, 0, false);
                pop.Append(node);
            }
            // The root is expanded only after all provinces and cities are appended.
            optionroot.SetState(ElementState.STATE_EXPANDED, 0, false);
        }
        protected override void OnUnload() {
        }
        [SelectChanged("#logistics")]
        void OnSelectLogistic() {
            // A change of logistics company reloads the alias only when a region is already
            // selected. Otherwise nothing happens until a region is picked.
            Element curOption = Q("#region_tree option:current");
            if (curOption != null) {
                LoadAliasName(curOption);
            }
        }
        [SelectChanged("#region_tree")]
        void OnDisplayDistrict(Element e) {
            Element curOption = Q("#region_tree option:current");
            // Clears any earlier status text such as the save message.
            Q("#txt_info").SetValue(string.Empty);
            if (curOption.AttrInt("level", 0) == 2) {
                int city_id = curOption.AttrInt("value", 0);
                // The "loaded" flag stops districts from being appended a second time when the
                // same city is selected again.
                if (curOption.AttrInt("loaded", 0) == 0) {
                    curOption.SetAttr("loaded", "1");
                    // 铺 县区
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
            // The alias is loaded for every level, not just for cities.
            LoadAliasName(curOption);
        }
        /// 显示别名
        void LoadAliasName(Element curOption) {
            object logistics_id = Q("#logistics").GetValue();
            // 未选择物流
            if (logistics_id == null) {
                return;
            }
            int designLevel = curOption.AttrInt("level", 0); // 地区级别

            // Keeps the selected level, because designLevel is overwritten as the code climbs to
            // the parent options.
            int _designLevel = designLevel; // 当前选中的地区级别

            // Levels above the selected node get real ids below. Deeper levels stay empty strings.
            Dictionary<string, object> param = new Dictionary<string, object>() {
                { "logistics_id", logistics_id },
                { "province", string.Empty },
                { "city", string.Empty },
                { "district", string.Empty }
            };

            int nodevalue = curOption.AttrInt("value", 0); // 地区ID

            // The ifs fall through on purpose. Example: district 5 under city 3 under province 1
            // gives district=5, then city=3, then province=1.
            if (designLevel == 3) { // 地区级别
                param["district"] = nodevalue;
                curOption = curOption.Parent;
                nodevalue = curOption.AttrInt("value", 0);
                designLevel = 2;
            }
            if (designLevel == 2) {
                param["city"] = nodevalue;
                curOption = curOption.Parent;
                nodevalue = curOption.AttrInt("value", 0);
                designLevel = 1;
            }
            if (designLevel == 1) {
                param["province"] = nodevalue;
            }
            // The returned row's "level" is compared with the selected level below.
            Row r = DB.Row("cfg_logistics_area_alias_query", param);
            Q("#edt_alias").SetValue(r != null ? r["alias_name"] : string.Empty);

            // Inherit is checked, and the inputs are disabled, only when a row was found whose
            // level differs from the selected node's level. When no row is found, the alias is
            // empty and the inputs stay enabled.
            Q("#inherit").SetValue(r != null && _designLevel != r["level"].ToInteger());
            Q("#inputs").ChangeState(r != null && _designLevel != r["level"].ToInteger(), ElementState.STATE_DISABLED);
        }

        [ButtonStateChanged("#inherit")]
        void OnInheritChange(Element e) {
            // A non-null value takes the inherit branch. If the user declines the confirmation,
            // the checkbox is reset and nothing is saved.
            if (e.GetValue() != null) {
                if (!Confirm("确定要使用上一级设置吗？")) {
                    e.SetValue(false);
                    return;
                }

                // Clearing the alias first makes OnClickSave take its delete branch for the
                // current node's path. OnSelectLogistic then reloads whatever the query returns
                // now.
                Q("#edt_alias").SetValue(string.Empty);
                OnClickSave();
                // Clears the success text that OnClickSave has just set.
                Q("#txt_info").SetValue(string.Empty);
                OnSelectLogistic();
            }
            else {
                // Unchecking only re-enables the inputs. Nothing is written until Save is clicked.
                Q("#inputs").ChangeState(false, ElementState.STATE_DISABLED);
            }
        }
        [Click("#btn_save")]
        void OnClickSave() {
            Element curOption = Q("#region_tree option:current");
            if (curOption == null) {
                Alert("请选择地区");
                return;
            }
            object logistics_id = Q("#logistics").GetValue();
            if (logistics_id == null) {
                Alert("请选择物流公司");
                return;
            }
            int level = curOption.AttrInt("level", 0); // 地区级别
            // The walk below changes level, so the selected level is kept here and written to the
            // record.
            int orig_level = level;
            // 生成path
            List<object> path_parts = new List<object>();
            int nodevalue = curOption.AttrInt("value", 0); // 地区ID
            int district_id = 0;
            int city_id = 0;
            int province_id = 0;
            if (level == 3) { // 地区级别
                path_parts.Add(nodevalue);
                district_id = nodevalue;
                curOption = curOption.Parent;
                nodevalue = curOption.AttrInt("value", 0);
                level = 2;
            }
            if (level == 2) {
                path_parts.Add(nodevalue);
                city_id = nodevalue;
                curOption = curOption.Parent;
                nodevalue = curOption.AttrInt("value", 0);
                level = 1;
            }
            if (level == 1) {
                province_id = nodevalue;
                path_parts.Add(nodevalue);
            }

            // The logistics id goes in last and ends up first after Reverse. Example: logistics 7,
            // province 1, city 3, district 5 gives [5,3,1,"7#"], which becomes "7#,1,3,5".
            // Selecting city 3 alone gives "7#,1,3".
            path_parts.Add(logistics_id + "#");
            path_parts.Reverse();
            string path = string.Join(",", path_parts);

            // 别名
            string alias_name = Q("#edt_alias").GetValue().ToString().Trim();
            // An empty or whitespace-only alias deletes the record for this path instead of saving
            // it.
            if (string.IsNullOrEmpty(alias_name)) {
                // 删除记录
                DB.Exec("cfg_logistics_area_alias_delete", path);
            }
            else {
                //// 重新保存记录
                var param = new Dictionary<string, object>
                    {
                        { "path", path},
                        { "logistics_id", logistics_id},
                        { "level", orig_level },
                        { "alias_name", alias_name },
                        { "province_id", province_id },
                        { "city_id", city_id },
                        { "district_id", district_id }
                    };
                DB.Exec("cfg_logistics_area_alias_insert", param);
            }
            // Unchecks inherit after either a delete or an insert.
            Q("#inherit").SetValue(false);
            
            Q("#txt_info").SetValue("保存成功");
        }
    }
}
