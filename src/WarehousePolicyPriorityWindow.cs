/*
 * Shows the warehouses that match a chosen region and stores each warehouse's priority as soon as
 * it is changed. On load the region tree is rebuilt from the local province and city tables. Its
 * first option is then made current and the warehouse list is bound for it, and each later
 * selection in the tree rebinds the list the same way. After each bind, rows whose data-inherit
 * attribute equals the fixed match value are disabled. A priority change goes straight to the
 * database with the row's rec_id, with no separate save step.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Data;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(Title = "选仓优先级", View = "setting/strategy/warehouse/warehouse_policy_priority.html", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class WarehousePolicyPriorityWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            LoadArea();
            // The first option is the tree root, which LoadArea gives no level attribute, so read
            // with the default of 0 it binds the list with empty province and city.
            Element e = Q("#area_tree option:nth-child(1)");
            if (null != e)
            {
                e.SetState(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, 0);
                OnDisplayWarehouse();
            }
            ShowWindow(3);
        }

        [SelectChanged("#area_tree")]
        private void OnDisplayWarehouse()
        {
            Element curOption = Q("#area_tree option:current");
            if (null == curOption)
            {
                return;
            }
            LoadLogisticsMatch(curOption);
        }

        private void LoadLogisticsMatch(Element curOption)
        {
            int level = curOption.AttrInt("level", 0);
            // The level entry is fixed here, before the level-2 branch lowers the local variable,
            // so a city query still sends level 2.
            Dictionary<string, Object> parms = new Dictionary<string, object>
            {
                {"province", string.Empty },
                {"city", string.Empty },
                {"level", level }
            };
            int value = curOption.AttrInt("value", 0);
            // Example: a city option with value 1301 under a province with value 13 sets
            // city=1301, then the parent's value is read and the level-1 branch sets province=13.
            if (level == 2)
            {
                parms["city"] = value;
                curOption = curOption.Parent;
                value = curOption.AttrInt("value", 0);
                level = 1;
            }
            if (level == 1)
            {
                parms["province"] = value;
            }
            Q("#warehouse_coverage_list").DbBind("warehouse_list_query_by_address", parms);
            // 有些列表不允许被修改，添加dataset extend-inherit
            string matchValue = "是";
            dynamic obj = S(string.Format("#warehouse_coverage_list > tr[data-inherit={0}]", matchValue));
            if (null != obj)
            {
                obj.SetState(ElementState.STATE_DISABLED);
            }
        }

        [SelectChanged("[field='warehouse_priority']")]
        private void OnSelectChanged(Element e)
        {
            string val = e.StringValue;
            // The rec_id is read from the element two levels above the changed field; if it is
            // missing the default 0 is still sent to the update.
            int rowIndex = e.Parent.Parent.GetData("rec_id", 0);
            DB.Exec("cfg_warehouse_area_update_priority", rowIndex, val);
        }

        private void LoadArea()
        {
            // Province options from the previous build are destroyed under the root, and the
            // root's states and p markers are reset before rebuilding.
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
            // Cities arrive sorted by province_id, so the province option is looked up once per
            // run of equal ids and reused for the cities that follow. Provinces are appended first
            // so that these lookups can find them.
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
    }
}
