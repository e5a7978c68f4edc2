/*
 * Saves the print template form to the database and refreshes the scrollbars. OnClickSave
 * validates the fields under #middle .flat_bar and collects their values. It adds the document
 * serialized by SaveDoc, then inserts a new template when templateId is zero, keeping the returned
 * id so later saves update it. Otherwise it updates the existing template, and it then refreshes
 * the template list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using RaldeRix.Model;
using RaldeRix.Control;

namespace RaldeRix.Control
{
    internal partial class PrintTemplateWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// 更新滚动条
        /// </summary>
        private void UpdateScrollbar()
        {
            Window.SetTimeout(() =>
            {
                var scrollbar = Q("#vscrollbar");
                scrollbar.Xcall("refresh");
                scrollbar.Update(true);
            }, 10);
            Window.SetTimeout(() =>
            {
                var scrollbar = Q("#hscrollbar");
                scrollbar.Xcall("refresh");
                scrollbar.Update(true);
            }, 20);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {

            if (!this.Validate("#middle .flat_bar", true)) return;
            var d = Q("#middle .flat_bar").Inputs("[field]:not([not_update]):not([not_insert])");
            // Keys are copied first because assigning d[key] while enumerating d.Keys would
            // invalidate the enumerator; nulls become empty strings and int arrays such as {1,2,3}
            // become "1,2,3".
            var keys = new string[d.Count];
            d.Keys.CopyTo(keys, 0);
            foreach (var key in keys)
                if (d[key] == null) d[key] = string.Empty;
                else if (d[key] is int[])
                    d[key] = string.Join(",", (int[])d[key]);

            var t = SaveDoc();
            // An empty serialization aborts the save before any database call.
            if (string.IsNullOrEmpty(t)) return;
            d["json"] = t;
            if (templateId == 0)
            {
                d["temp_type"] = templateType;
                var ret = DB.Exec("cfg_print_template_insert", d);
                templateId = ret.InsertId;
            }
            else
            {
                d["temp_id"] = templateId;
                DB.Exec("cfg_print_template_update", d);
            }
            Q("#template_list").Xcall("refresh");
        }
    }
}
