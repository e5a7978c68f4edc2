/*
 * Edits three quick-input names, kept on the server as one comma-joined string per type. Loading
 * splits the stored string into the three fields. Saving joins the field values with commas,
 * stores them for the same type, copies each value into args as qt1 to qt3 and closes with result
 * 1. Without a type in args, the save uses type 0.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Htmlayout;
using RaldeRix.Model;
namespace RaldeRix.Control
{
    [Htmlayout.WindowAttribute(View = "common/quick_inputs_set.html", Title = "快捷输入", Width =400,Height=300,Style=Style.WS_VISIBLE|Style.WS_CAPTION|Style.WS_SYSMENU|Style.WS_THICKFRAME|Style.WS_MAXIMIZEBOX)]
    class QuickInputsSetWindow : BaseWindow<Dictionary<string,object>>
    {
        private int type;
        public QuickInputsSetWindow() : base() { }
        protected override void OnLoad()
        {
            if(args.ContainsKey("type"))
            {
                type = (int)args["type"];
                //修改预入库单、入库订单、验货单快捷输入的名称
                //快捷方式同时修改预入库单，入库订单，验货单上
                Row r = DB.Row("cfg_user_data_quick_input", type);
                // Three parts are expected here: with fewer than two commas, the indexing below
                // throws.
                string[] st = ((string)r["data"]).Split(',');
                Q("#qt1").SetValue(st[0]);
                Q("#qt2").SetValue(st[1]);
                Q("#qt3").SetValue(st[2]);
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            List<object> list = new List<object>();
            for (int i = 1; i < 4; i++)
            {
                object val = Q("#qt" + i).GetValue();
                list.Add(val);
                args["qt"+i] = val;
            }
            string data = string.Join(",", (IEnumerable<object>)list);
            DB.Exec("cfg_user_data_update_quick_input", data, type);
            EndDialog(1);
        }
    }
}
