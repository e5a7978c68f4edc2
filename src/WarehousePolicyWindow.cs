/*
 * Edits which regions a selected warehouse covers, using a tree of root, provinces, cities and
 * districts, and saves the changes as per-node inserts and deletes. Selecting a warehouse row
 * stores its id, binds the bottom tabs, rebuilds the tree and checks the nodes stored for that
 * warehouse. Districts are loaded only when a city is selected. An option carrying the "p"
 * attribute marks a node that currently has a stored coverage record, and saving compares each
 * node's checked state with that marker to decide what to write. The priority button opens the
 * priority window modally.
 */
using CommonUtil;
using Htmlayout;
using System;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(Title = "选仓策略", View = "setting/strategy/warehouse/warehouse_policy.html", Style = Style.WS_OVERLAPPED, Width = 700, Height = 600)]
    class WarehousePolicyWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Id of the selected warehouse row; it stays 0 until a row is selected, and saving refuses
        /// to run while it is 0.
        /// </summary>
        long warehouseId;
        protected override void OnLoad()
        {
            // Selecting the third row and calling the click handler directly loads the tree as if
            // the user had clicked that row; with fewer rows nothing is loaded.
            Element e = Q("#warehouse_coverage_list > tr:nth-child(3)");
            if (null != e)
            {
                e.SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED, 0);
                OnClickSelectWarehouse();
            }
        }

        protected override void OnUnload()
        {

        }

        /// <summary>
        /// Rebuilds the tree with provinces and cities only; districts are added later, one city at
        /// a time.
        /// </summary>
        private void LoadArea()
        {
            Element curOption = Q("#area_tree > option:first-child");
            curOption.S(":root > option").Destroy();
            curOption.RemoveAttr("p", true);
            // 清除之前的或选
            curOption.SetState(ElementState.STATE_COLLAPSED, ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE, true);
            RowSet rows = LDB.Rows("select province_id,name from province");
            foreach (Row r in rows)
            {
                Element option = new Element("option", r["name"]);
                option.SetAttr("value", r["province_id"]);
                option.SetAttr("level", "1");
                option.SetState(ElementState.STATE_COLLAPSED);
                curOption.Append(option);
            }

            // 生成第2、3级菜单项
            rows = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
            // Sorting by province_id lets each province option be looked up once and reused for
            // all of its cities.
            int provinceId = 0;
            Element option0 = null;
            foreach (Row r in rows)
            {
                int pId = r["province_id"].ToInteger();
                int id = r["city_id"].ToInteger();
                string name = r["name"].ToString();
                if (provinceId != pId)
                {
                    option0 = curOption.Q(string.Format(":root > option[value={0}]", pId));
                    provinceId = pId;
                }
                Element option = new Element("option", name);
                option.SetAttr("value", id);
                option.SetAttr("level", "2");
                option0.Append(option);
            }
            curOption.SetState(ElementState.STATE_EXPANDED, 0, true);         // 展开支持单击
        }

        [ClickTR("#warehouse_coverage_list")]
        private void OnClickSelectWarehouse()
        {
            Element e = Q("#warehouse_coverage_list>tr:checked");
            if (e == null)
            {
                return;
            }
            warehouseId = e.RecId();
            BindTab("#bottom_tabs", new Action<string, Element, long>(OnBindTab), warehouseId);
            // Order matters here. The tree is rebuilt first, which clears every checked state and
            // p marker, and only then is it marked from this warehouse's stored records.
            LoadArea();
            ShowAreaByWarehouseId(warehouseId);
        }

        private void ShowAreaByWarehouseId(long warehouseId)
        {
            Element curOption = Q("#area_tree > option:first-child");
            // Each row is one stored record; its level says whether it covers a city (2), a whole
            // province (1) or the whole country (0).
            RowSet rows = DB.Rows("cfg_warehouse_area_get_level2", warehouseId);
            foreach(Row r in rows)
            {
                int provinceId = r["province_id"].ToInteger();
                int cityId = r["city_id"].ToInteger();
                int level = r["level"].ToInteger();
                // A stored city is checked and marked as saved; its province and the root only
                // become incomplete.
                if(level == 2)
                {
                    Element cityElement = curOption.Q(string.Format(":root > option[value={0}] > option[value={1}]", provinceId, cityId));
                    if(null != cityElement)
                    {
                        cityElement.SetState(ElementState.STATE_CHECKED).SetAttr("p", string.Empty);
                        cityElement.P("option", 0).SetState(ElementState.STATE_INCOMPLETE);
                        curOption.SetState(ElementState.STATE_INCOMPLETE);
                    }
                }else if(level == 1)
                {
                    // A stored province is checked and marked. Its cities are checked too but get
                    // no p, because the province record already covers them.
                    Element provinceElement = curOption.Q(string.Format(":root > option[value={0}]", provinceId));
                    if (null != provinceElement)
                    {
                        provinceElement.SetState(ElementState.STATE_CHECKED).SetAttr("p", string.Empty);
                        curOption.SetState(ElementState.STATE_INCOMPLETE);
                        provinceElement.ForEach((Element element) =>
                        {
                            element.SetState(ElementState.STATE_CHECKED);
                        }, ":root > option");
                    }
                }else if(level == 0)
                {
                    // The whole country is stored, so every province and city is checked without a
                    // p of its own. The loop then stops, and rows after this one are not applied.
                    curOption.SetState(ElementState.STATE_CHECKED).SetAttr("p", string.Empty);
                    curOption.ForEach((Element element) =>
                    {
                        element.SetState(ElementState.STATE_CHECKED);
                        element.ForEach((Element e) =>
                        {
                            e.SetState(ElementState.STATE_CHECKED);
                        }, ":root > option");
                    }, ":root > option");
                    break;
                }
            }
        }

        private void RemoveParentP(Element e)
        {
            // Walks up through every enclosing option and clears p on each, so once a narrower
            // record is inserted no ancestor still claims a stored record.
            Element parent = e.P("option", 0);
            if (null == parent)
            {
                return;
            }
            parent.RemoveAttr("p", true);
            RemoveParentP(parent);
        }

        private bool OnSaveWarehouseCoverage()
        {
            // Returns false with an alert when no warehouse is selected; a true result tells the
            // caller to report success.
            if(this.warehouseId == 0)
            {
                Alert("请选择仓库", false, "仓储WMS");
                return false;
            }
            Element root = Q("#area_tree > option:first-child");
            // Root was saved as whole-country coverage and is now unchecked or partly checked. A
            // single delete at level 0 covers everything, and the "p" markers below are cleared
            // too. A partly checked root then saves its checked parts below.
            if (!root.GetState(ElementState.STATE_CHECKED) && root.AttrExists("p"))
            {
                // 清除
                DB.Exec("cfg_warehouse_area_delete", warehouseId, 0, 0, 0);
                root.RemoveAttr("p", true);
                if (!root.GetState(ElementState.STATE_INCOMPLETE))
                {
                    return true;
                }
            }
            // Example: the whole country was stored and one province was unchecked. The block
            // above deletes the level-0 record, and since the root is incomplete, saving continues
            // here. The remaining provinces were checked without p when loaded, so each one gets
            // its own insert.
            if (root.GetState(ElementState.STATE_CHECKED))
            {
                // A checked root that is already stored means nothing changed, so false is
                // returned and no success message appears.
                if (!root.AttrExists("p"))
                {
                    // A new whole-country record replaces the narrower markers: p is removed from
                    // every descendant option that had it and then set on the root.
                    DB.Exec("cfg_warehouse_area_insert", warehouseId, 0, 0, 0);
                    root.S("option[p]").RemoveAttr("p");
                    root.SetAttr("p", string.Empty);
                    return true;
                }
                else
                {
                    return false;
                }
            }else
            {
                // Each level's loop starts at child index 1, so the first child of every option is
                // not visited here.
                for (int i = 1; i < root.ChildrenCount; ++i)
                {
                    Element provinceElement = root.Child(i);
                    int province_id = provinceElement.Attr("value").ToInteger();
                    // Rules per node: unchecked but stored is deleted and unmarked; checked and
                    // not stored is inserted and marked; checked and stored is left alone;
                    // unchecked nodes are walked one level deeper.
                    if (!provinceElement.GetState(ElementState.STATE_CHECKED) && provinceElement.AttrExists("p"))
                    {
                        // 清除
                        DB.Exec("cfg_warehouse_area_delete", warehouseId, province_id, 0, 0);
                        provinceElement.RemoveAttr("p", true);
                    }
                    if (provinceElement.GetState(ElementState.STATE_CHECKED))
                    {
                        if (!provinceElement.AttrExists("p"))
                        {
                            DB.Exec("cfg_warehouse_area_insert", warehouseId, province_id, 0, 0);
                            provinceElement.S("option[p]").RemoveAttr("p");
                            RemoveParentP(provinceElement);
                            provinceElement.SetAttr("p", string.Empty);
                        }
                    }
                    else
                    {
                        // Cities under an unchecked province follow the same rules, with each
                        // record keyed by province and city.
                        for (int j = 1; j < provinceElement.ChildrenCount; ++j)
                        {
                            Element cityElement = provinceElement.Child(j);
                            int city_id = cityElement.Attr("value").ToInteger();
                            if (!cityElement.GetState(ElementState.STATE_CHECKED) && cityElement.AttrExists("p"))
                            {
                                // 清除
                                DB.Exec("cfg_warehouse_area_delete", warehouseId, province_id, city_id, 0);
                                cityElement.RemoveAttr("p", true);
                            }
                            if (cityElement.GetState(ElementState.STATE_CHECKED))
                            {
                                if (!cityElement.AttrExists("p"))
                                {
                                    DB.Exec("cfg_warehouse_area_insert", warehouseId, province_id, city_id, 0);
                                    cityElement.S("option[p]").RemoveAttr("p");
                                    RemoveParentP(cityElement);
                                    cityElement.SetAttr("p", string.Empty);
                                }
                            }
                            else
                            {
                                // Districts exist only under cities whose districts were loaded by
                                // OnDisplayDistrict, so for any other city nothing is saved or
                                // deleted at district level.
                                for (int k = 1; k < cityElement.ChildrenCount; ++k)
                                {
                                    Element districtElement = cityElement.Child(k);
                                    int district_id = districtElement.Attr("value").ToInteger();
                                    // A stored district is deleted when GetState reports neither
                                    // checked nor incomplete; otherwise a checked district that is
                                    // not yet stored is inserted and marked.
                                    if (!districtElement.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE))
                                    {
                                        if (districtElement.AttrExists("p"))
                                        {
                                            // 清除
                                            DB.Exec("cfg_warehouse_area_delete", warehouseId, province_id, city_id, district_id);
                                            districtElement.RemoveAttr("p", true);
                                        }
                                    }
                                    else if (districtElement.GetState(ElementState.STATE_CHECKED))
                                    {
                                        if (!districtElement.AttrExists("p"))
                                        {
                                            DB.Exec("cfg_warehouse_area_insert", warehouseId, province_id, city_id, district_id);
                                            districtElement.SetAttr("p", string.Empty);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return true;
            }
        }

        private void OnBindTab(string name, Element el, long warehouseId)
        {
            // Only the log tab binds data, using the warehouse id passed through BindTab; any
            // other tab name does nothing.
            switch (name)
            {
                case "cfg_warehouse_area_log":
                    Q("#cfg_warehouse_area_log_list").DbBind("cfg_warehouse_area_log_query", warehouseId);
                    break;
                default:
                    break;
            }
        }

        [Click("#btn_save")]
        private void OnClickeSave()
        {
            // A false result shows no success message; for an unchanged whole-country selection
            // nothing at all is shown.
            if(OnSaveWarehouseCoverage())
            {
                Alert("保存成功！", false, "仓储WMS");
            }
        }

        [Click("#btn_set_warehouse_priority")]
        private void OnClickSetWarehousePriority()
        {
            DoModal(typeof(WarehousePolicyPriorityWindow).Name);
        }

        [SelectChanged("#area_tree")]
        private void OnDisplayDistrict(Element e)
        {
            Element curOption = Q("#area_tree option:current");
            // Only city options (level 2) load districts; the root, provinces and districts return
            // here.
            if (curOption == null || (curOption.AttrInt("level", 0) != 2))
            {
                return;
            }
            int city_id = curOption.AttrInt("value", 0);
            int province_id = curOption.P("option", 0).AttrInt("value", 0);
            // The loaded attribute makes this run once per city. LoadArea destroys the city
            // options, so a newly selected warehouse loads its districts again.
            if (curOption.AttrInt("loaded", 0) != 0)
            {
                return;
            }
            RowSet rows = LDB.Rows("select district_id,name from district where city_id=:city_id", city_id);
            foreach (Row r in rows)
            {
                Element option = new Element("option", r["name"]);
                option.SetAttr("value", r["district_id"]);
                option.SetAttr("level", "3");
                curOption.Append(option);
            }
            // A checked city checks all of its new districts without p, since the city record
            // covers them.
            if(curOption.GetState(ElementState.STATE_CHECKED))
            {
                curOption.ForEach((Element element) =>
                {
                    element.SetState(ElementState.STATE_CHECKED);
                }, ":root > option");
            }else if(curOption.GetState(ElementState.STATE_INCOMPLETE))
            {
                // The pattern joins the ids with commas and ends in a wildcard, for example
                // province 13 and city 1301 give "13,1301,%". Each stored district the query
                // returns is checked and marked as saved.
                string whereCondition = string.Empty + province_id + "," + city_id + ",%";
                RowSet rowss = DB.Rows("cfg_warehouse_area_get_level3", warehouseId, whereCondition);
                foreach(Row row in rowss)
                {
                    int districtId = row["district_id"].ToInteger();
                    Element element = curOption.Q(string.Format(":root > option[value={0}]", districtId));
                    if(null != element)
                    {
                        element.SetState(ElementState.STATE_CHECKED).SetAttr("p", string.Empty);
                    }
                }
            }
            // Districts of a city that is neither checked nor incomplete stay unchecked. In every
            // case the city is expanded and marked as loaded.
            curOption.SetState(ElementState.STATE_EXPANDED).SetAttr("loaded", "1");         // 展开支持单击
        }
    }
}
