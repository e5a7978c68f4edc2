/*
 * A dialog for renaming the custom property labels of three groups: goods, single items and
 * logistics. Each group is a tab of #cfg_info with a type from 1 to 3. Binding a tab reads its
 * labels from cached config keys made of the group prefix plus a 1-based index. Saving sends the
 * names of each tab marked changed to the database, blanks the unused slots up to six, and reads
 * the keys back through the cache. The delete button clears one property column's data after
 * confirmation.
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
    /// 设置自定义属性名称。
    /// </summary>
    [Window(Title = "编辑自定义属性名称", View = "setting/prop/setting_prop.html", Style = Style.WS_DLGFRAME, Width = 490, Height = 300)]
    class SettingPropWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnSwitchTabs();
        }

        /// <summary>
        /// 切换tabs，载入页签数据。
        /// </summary>
        [Expanded("#cfg_info")]
        void OnSwitchTabs()
        {
            BindTab("#cfg_info", OnBindTab, 0);
        }

        /// <summary>
        /// 清空列数据。
        /// </summary>
        /// <param name="e">事件。</param>
        [Click("#btn_del")]
        void OnClickDel(Element e)
        {
            var goodsPropNames = new List<string>() { "货品", "单品", "物流" };
            // The current tab's type is 1-based, so type 1 selects goodsPropNames[0].
            var type = Q("#cfg_info > div.strip > div:current").AttrInt("type");
            var editName = e.Parent.Q("edit").GetValue().ToString();
            if (!Confirm("本操作将会清空" + goodsPropNames[type-1] + "表中" + editName + "列的内容，且清空操作不可恢复，是否继续？", "云仓管理"))
                return;
            var num = e.Parent.Attr("name").ToString().Right(1).ToInteger();  //获取编辑框控件的序号（取名称的最后一位）。
            DB.Exec("sys_setting_prop_clear", type, num);    // 执行数据库清空操作。
            Alert("操作成功！", false, "云仓管理");
        }

        /// <summary>
        /// 保存自定义属性名称。
        /// </summary>
        [Click("#btn_save")]
        void OnClassSave()
        {
            var saved = false;
            var cfgNames = new string[] { "goods_prop", "goods_spec_prop", "logistics_prop" };
            bool flag = true;
            // Only tabs marked changed are visited. The callback returns true when a name contains
            // "(" and false after saving a tab; flag and saved carry the outcome out of the
            // lambda.
            ForEach(element =>
            {
                var changed = new Dictionary<string, object>() { { "type", element.AttrInt("type", 0) } };
                var childDivCount = element.ChildrenCount;
                int i;
                for (i = 0; i < childDivCount; i++)
                {
                    var child = element.Child(i);
                    var value = child.Q("edit").GetValue().ToString().Trim();
                    // A name containing "(" stops the save of this tab. Tabs saved earlier in the
                    // same walk stay saved.
                    if (value.Contains("("))
                    {
                        flag = false;
                        return true;
                    }
                    // A blank name becomes the default label with its 1-based slot number. For
                    // example, an empty third box is saved as 自定义属性3.
                    if (value == string.Empty)
                        value = "自定义属性" + (i + 1);
                    changed[child.Attr("name")] = value;
                }
                // Slots from the tab's child count up to prop6 are sent as empty. For example, a
                // tab with 3 children sends prop4 to prop6 as empty strings.
                for (; i < 6; i++)
                {
                    changed["prop" + (i + 1)] = string.Empty;
                }

                DB.Exec("sys_setting_prop_update", changed);
                // Removing the changed mark stops a later save from sending this tab again.
                element.RemoveAttr("changed", true);
                var cfgName = cfgNames[(int)changed["type"] - 1];
                for (i = 0; i < childDivCount; i++)
                {
                    // Each saved key of this group is read again through Cache.GetCfg with true as
                    // its last argument, whereas OnBindTab passes false.
                    Cache.GetCfg(cfgName + (i + 1), string.Empty, true);
                }
                saved = true;
                return false;
            },
                "#cfg_info > div[name][changed]");
            if (!flag)
            {
                Alert("自定义属性中不能有'(),'符号", false, "云仓管理");
                return;
            }
            Alert(saved ? "保存成功" : "没有修改,无需保存", false, "云仓管理");
        }

        void OnBindTab(string name, Element el, int dummy)
        {
            // Type 1 to 3 selects the config prefix. Child i maps to the key prefix+i and the
            // element #prop{i}, and falls back to 自定义属性i when the key is unset.
            var type = el.AttrInt("type", 0);
            var cfgNames = new string[] { "goods_prop", "goods_spec_prop", "logistics_prop" };
            var cfgName = cfgNames[type - 1];
            var childDivCount = el.ChildrenCount;
            for (int i = 1; i <= childDivCount; i++)
            {
                el.Q("#prop" + i).SetText(Cache.GetCfg(cfgName + i, "自定义属性" + i, false), true);
            }
        }
    }
}
