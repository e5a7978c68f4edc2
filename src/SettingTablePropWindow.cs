/*
 * Edits the value lists of custom properties. On load, the tree labels are filled from cached
 * config names: six goods, six spec and three logistics. Selecting a tree node sets tableProp;
 * values that are multiples of 10 act as group nodes and load nothing, and any other value loads
 * that property's list. Rows can be added from a template and reordered by swapping their priority
 * data, and both actions mark rows changed. Save sends the changed rows as JSON through
 * sys_import_tmp, then applies them for tableProp with cfg_custom_prop_save.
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
    /// 设置自定义属性列表。
    /// </summary>
    [Window(View = "setting/prop/setting_table_prop.html", Title = "编辑自定义属性列表", Style = Style.WS_DLGFRAME, Width = 1024, Height = 768)]
    class SettingTablePropWindow : BaseWindow<object>
    {
        /// <summary>
        /// 自定义属性表类型。
        /// </summary>
        int tableProp = 0;

        protected override void OnLoad()
        {
            for (int i = 1; i <= 6; i++)
            {
                // Logistics has only three label slots, so it is filled for i from 1 to 3, while
                // goods and spec go up to 6.
                if (i <= 3)
                {
                    Q("#logistics_prop" + i).SetText(Cache.GetCfg("logistics_prop" + i, string.Empty, false), true);  // 从配置变量中获取属性名称。
                }
                Q("#goods_prop" + i).SetText(Cache.GetCfg("goods_prop" + i, string.Empty, false), true);  // 从配置变量中获取属性名称。
                Q("#goods_spec_prop" + i).SetText(Cache.GetCfg("goods_spec_prop" + i, string.Empty, false), true);  // 从配置变量中获取属性名称。
            }
        }

        /// <summary>
        /// 切换当前设置的属性。
        /// </summary>
        /// <param name="e">事件。</param>
        [SelectChanged("#prop_tree")]
        void OnSelectChange(Element e)
        {
            tableProp = (int)e.GetValue();
            // For example, 10 or 20 returns without loading anything, while 11 loads the list for
            // property 11.
            if ((tableProp % 10) == 0)  // 判断看选定是不是子项。
                return;
            Q("#prop_list").DbBind("cfg_custom_prop_get_by_type", tableProp);
        }

        /// <summary>
        /// 添加条目。
        /// </summary>
        [Click("#btn_add")]
        void OnClickAdd()
        {
            if ((tableProp % 10) == 0)
            {
                Alert("请正确选择属性", false, "云仓管理");
                return;
            }
            var tr = Q("#prop_list_temp > tr").Clone();
            // The new row and the list are both marked changed, so that OnClickSave picks up the
            // row.
            Q("#prop_list").Append(tr.SetAttr("changed", string.Empty, true)).SetAttr("changed", true);
        }


        /// <summary>
        /// 保存列表设置。
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate(null))
                return;
            if ((tableProp % 10) == 0)
            {
                Alert("请正确选择属性", false, "云仓管理");
                return;
            }
            var propList = Q("#prop_list");
            var changeNum = false;
            propList.ForEach(element =>
            {
                // Only existing rows (rec_id > 0) with a blank name block the save; the return
                // leaves just this callback. Blank new rows are skipped later instead.
                if (element.Field("prop_name").GetValue().ToString().Trim() == string.Empty && element.AttrInt("rec_id") > 0)
                {
                    changeNum = true;
                    return;
                }
            },
            "tr:not(.header)");
            if (changeNum)
            {
                Alert("修改内容不能为空", false, "云仓管理");
                return;
            }

            try
            {
                var detailParams = new List<object>();
                propList.ForEach(element =>
                {
                    if (element.Field("prop_name").GetValue().ToString().Trim() == string.Empty)
                        return;
                    // Fields flagged not_update or not_insert are excluded, and priority is added
                    // from the row's data, defaulting to 0.
                    var inputs = element.Inputs("[field]:not([not_update]):not([not_insert])");
                    var recId = element.RecId();
                    inputs["priority"] = element.GetData("priority", 0);
                    // Each staged entry pairs the row's record id with its fields as query
                    // parameters.
                    detailParams.Add(new object[] { recId, ToQueryParam(inputs) });
                }, "tr[changed]");

                // If no changed row has a name, the method returns without any message.
                if (detailParams.Count == 0)
                    return;
                DB.Exec("sys_import_tmp", JSON.Stringify(detailParams));  // 保存数据
                DB.Exec("cfg_custom_prop_save", tableProp);
                Alert("保存成功", false, "云仓管理");
                Q("#prop_list").Xcall("refresh");
            }
            catch (DbException ex)
            {
                // Any database error during the save is reported as duplicate property values.
                ShowException(ex, "属性值不能重复");
            }
        }

        /// <summary>
        /// 上移。
        /// </summary>
        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            var tr = Q("#prop_list> tr:checked");
            if (tr == null)
            {
                Alert("请选择行！", false, "云仓管理");
                return;
            }
            var prevTr = tr.Prev();
            if (prevTr == null)
            {
                return;
            }
            // Stops when the previous row is at index 0, so no row moves into index 0.
            if (prevTr.Index < 1)
            {
                return;
            }
            // The two rows swap priority values, for example 2 and 3 become 3 and 2, and both are
            // marked changed so the save writes both.
            var tmp = prevTr.GetData("priority", 0);
            prevTr.SetAttr("changed", true, true).SetData("priority", tr.GetData("priority", 0));
            tr.SetAttr("changed", true, true).SetData("priority", tmp);
            tr.Swap(prevTr);
            Q("#prop_list").Update(true);
        }

        /// <summary>
        /// 下移。
        /// </summary>
        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            var tr = Q("#prop_list> tr:checked");
            if (tr == null)
            {
                Alert("请选择行！", false, "云仓管理");
                return;
            }
            var nextTr = tr.Next();
            // The last row has no next row, so moving it down does nothing.
            if (nextTr == null)
            {
                return;
            }
            var tmp = nextTr.GetData("priority", 0);
            nextTr.SetAttr("changed", true, true).SetData("priority", tr.GetData("priority", 0));
            tr.SetAttr("changed", true, true).SetData("priority", tmp);
            tr.Swap(nextTr);
            Q("#prop_list").Update(true);
        }
    }
}
