/*
 * Applies padding values from a dynamic settings object to an element. The document variant turns
 * each key into a margin style in millimetres, and skips the four per-side keys once the combined
 * padding key has been applied.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CommonUtil;

namespace RaldeRix.Control
{
    partial class PrintTemplateWindow : BaseWindow<Dictionary<string, object>>
    {

        // 加载页边距
        private void LoadPadding(Element e, dynamic o)
        {
            // A true result for the combined key ends loading here, so per-side keys are then
            // ignored.
            if (this.LoadOnePadding(e, o, "padding")) return;
            this.LoadOnePadding(e, o, "padding_left");
            this.LoadOnePadding(e, o, "padding_top");
            this.LoadOnePadding(e, o, "padding_right");
            this.LoadOnePadding(e, o, "padding_bottom");
        }

        // 打印单据页边距
        private Boolean LoadDocOnePadding(Element e, dynamic o, String name)
        {
            if (!name.In((object)o)) return false;
            // For example, a padding_top value of 5 gives the string "5mm".
            dynamic s = o[name] + "mm";
            // Replacing padding_ first keeps the hyphen: padding_top becomes margin-top, not
            // margin_top.
            name = name.Replace("padding_", "margin-");
            name = name.Replace("padding", "margin");
            e.SetStyleAttr(name, s);
            return true;
        }

        // 加单据页边距
        private void LoadDocPadding(Element e, dynamic o)
        {
            if (this.LoadDocOnePadding(e, o, "padding")) return;
            this.LoadDocOnePadding(e, o, "padding_left");
            this.LoadDocOnePadding(e, o, "padding_top");
            this.LoadDocOnePadding(e, o, "padding_right");
            this.LoadDocOnePadding(e, o, "padding_bottom");
        }
    }
}
