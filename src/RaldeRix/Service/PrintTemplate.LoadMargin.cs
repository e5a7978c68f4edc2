/*
 * Copies margin and padding settings from a dynamic object onto an Htmlayout element's style;
 * padding keys become hyphenated CSS names with millimetre values.
 */
using System;
using Htmlayout;
using CommonUtil;
using System.Data.SqlClient;
using fastJSON;
using System.Windows.Forms;

namespace RaldeRix.Service
{
    public partial class PrintTemplate
    {
        private void LoadMargin(Element e, dynamic o)
        {
            // A combined "margin" entry takes precedence; the four sides are loaded only when
            // LoadStyle returns false for it.
            if (LoadStyle(e,o,"margin"))
                return;
            LoadStyle(e,o, "margin_top");
            LoadStyle(e,o, "margin_left");
            LoadStyle(e,o, "margin_right");
            LoadStyle(e,o, "margin_bottom");
        }

        private bool LoadOnePadding(Element e, dynamic o, string name)
        {
            // Returns false when the key is absent, leaving the element unchanged.
            if (!name.In((object)o))
                return false;

            // With a true "tab" flag the style goes on e.S("td") instead of e; for example
            // padding_left 5 becomes padding-left 5mm.
            if ("tab".In((object)o) && ToBool(o["tab"]))
                e.S("td").SetStyleAttr((name as string).Replace("_", "-"), o[name] + "mm");
            else
                e.SetStyleAttr((name as string).Replace("_", "-"), o[name] + "mm");
            return true;
        }
    }
}
