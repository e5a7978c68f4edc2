/*
 * Maintains one list of named categories, chosen by the integer args. OnLoad binds the list
 * without disabled entries and sets the title for kinds 0 to 6. The show-disabled toggle rebinds
 * the list, and new rows are cloned from a template. Save stages every changed row and runs
 * information_type_save for that kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using RaldeRix.Model;

namespace RaldeRix.Control
{
    [Window(View = "common/new_class.html", Title = "新建类别", Style = Style.WS_CAPTION | Style.WS_SYSMENU, Width = 500, Height = 500)]
    class NewClassWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            Load(false);
            // Any value outside 0 to 6 keeps the title from the Window attribute.
            switch (args)
            {
                case 0:
                    SetTitle("主要责任部门");
                    break;
                case 1:
                    SetTitle("拣货车类型");
                    break;
                case 2:
                    SetTitle("事务分类");
                    break;
                case 3:
                    SetTitle("其它费用类别");
                    break;
                case 4:
                    SetTitle("工作台分组");
                    break;
                case 5:
                    SetTitle("入库备注");
                    break;
                case 6:
                    SetTitle("出库备注");
                    break;
            }
        }

        [ButtonStateChanged("#sel_disable")]
        void OnSelDisabled()
        {
            var value = (bool)Q("#sel_disable").Value;
            Load(value);
        }

        void Load(bool showDisabled)
        {
            Q("#class_list").DbBind("information_type_list", args, showDisabled);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
                return;
            var table = Q("#class_list");
            var success = true;
            var param = new List<object>();
            var message = string.Empty;
            table.ForEach(e =>
            {
                int recId = 0;
                if (e.AttrExists("rec_id"))
                {
                    // Rows without a rec_id attribute, such as those added by the new button, are
                    // sent with id 0.
                    recId = (int)e.RecId();
                }
                string typeName = e.Field("type_name").StringValue;
                int isDisabled = e.Field("is_disabled").BoolValue ? 1 : 0;
                if (string.IsNullOrEmpty(typeName))
                {
                    message = "名称不能为空";
                    success = false;
                    // This return only leaves the callback for this row. Later rows are still
                    // visited, but success stays false and nothing is saved.
                    return;
                }
                param.Add(new object[] { recId, typeName, isDisabled });
            }, "tr[changed]");
            if (!success)
            {
                Alert(message);
                return;
            }
            try
            {
                DB.Exec("sys_import_tmp", JSON.Stringify(param));
                DB.Exec("information_type_save", args);
            }
            catch (Exception ex)
            {
                // A database error whose message contains "Duplicate" gets the duplicate-rows
                // message; any other error shows its own text. The dialog stays open in both
                // cases.
                if (ex.Message.Contains("Duplicate"))
                {
                    Alert("存在重复的行!");
                    return;
                }
                Alert("保存失败:" + ex.Message);
                return;
            }
            Alert("保存成功");
            EndDialog(1);
        }

        [Click("#btn_new")]
        void OnClickAddTaskDetail()
        {
            var table = Q("#class_list");
            var tmp = Q("#class_list_temp > tr");
            // The changed attribute puts the new row in the tr[changed] set that save reads.
            tmp.Clone().AppendTo(table, true).SetAttr("changed", string.Empty, true).SetAttr("editable", string.Empty, true);
        }
    }
}
