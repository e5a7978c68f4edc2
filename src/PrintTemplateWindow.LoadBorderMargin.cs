/*
 * Copies border, margin and padding settings from a template dictionary onto an element, turning
 * each key that is present into an attribute or a style.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RaldeRix.Model;
using Htmlayout;
using CommonUtil;
using ZedGraph;
using fastJSON;

namespace RaldeRix.Control
{
    partial class PrintTemplateWindow : BaseWindow<Dictionary<string, object>>
    {
        void LoadBorder(Element e, dynamic o)
        {
            if (ExtensionMethods.In("bstyle", o))
            {
                // A "none" style sets no bstyle attribute, but the border width below is still
                // loaded.
                if ((string)o["bstyle"] != "none")
                {
                    e.SetAttr("bstyle", o["bstyle"]);
                }
            }
            LoadStyleRaw(e, o, "border_width");
        }

        void LoadMargin(Element e, dynamic o)
        {
            // A true result for the shorthand margin skips the four side keys.
            if (LoadStyle(e, o, "margin"))
            {
                return;
            }
            LoadStyle(e, o, "margin_top");
            LoadStyle(e, o, "margin_left");
            LoadStyle(e, o, "margin_right");
            LoadStyle(e, o, "margin_bottom");
        }

        bool LoadOnePadding(Element e, Dictionary<string, object> o, string name)
        {
            if (!o.ContainsKey(name))
            {
                return false;
            }
            // With a truthy tab flag the style goes onto the result of S("td") rather than onto
            // the element itself.
            if (o.ContainsKey("tab") && o["tab"].ToBool())
            {
                // For example, name "padding_top" with value 5 becomes padding-top: 5mm.
                e.S("td").SetStyleAttr(name.Replace("_", "-"), o[name] + "mm");
            }
            else
            {
                e.SetStyleAttr(name.Replace("_", "-"), o[name] + "mm", true);
            }
            // Returns true whenever the key exists, whatever its value.
            return true;
        }
    }
}
