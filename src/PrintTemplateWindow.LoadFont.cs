/*
 * Copies font settings from a dynamic object onto an Htmlayout element: LoadFont calls a style
 * loader per key, and each present, non-null value becomes a style attribute whose name has
 * underscores turned into hyphens.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Media;
using System.Security.Cryptography;
using CommonUtil;

namespace RaldeRix.Control {
    partial class PrintTemplateWindow : BaseWindow<Dictionary<string, object>> {

        private bool LoadStyleRaw(Htmlayout.Element e, dynamic o, string name, Func<string, string> cb = null) {

            // Returns false without touching the element when the key is absent or the value is
            // null; a callback gets the value as a string.
            if (!name.In((object)o)) {
                return false;
            }

            var val = cb == null ? o[name] : cb(ToStr(o[name]));
            if (val == null) {
                return false;
            }

            // For example, "font_weight" becomes the "font-weight" style.
            e.SetStyleAttr(name.Replace("_", "-"), val);

            return true;
        }

        private void LoadFont(Htmlayout.Element e, dynamic o) {
            // Quotes the family name, so Arial becomes "Arial".
            LoadStyleRaw(e, o, "font_family", (Func<string, string>)((string val) => {
                return ("\"" + val + "\"");
            }));
            LoadStyle(e, o, "font_size");
            LoadStyleRaw(e, o, "font_weight");
            LoadStyleRaw(e, o, "color");

            // Turns a boolean flag into a keyword, so true gives underline.
            LoadStyleRaw(e, o, "text_decoration", (Func<string, string>)((string val) => {
                return (val.ToBool() ? "underline" : "none");
            }));

            LoadStyleRaw(e, o, "font_style", (Func<string, string>)((string val) => {
                return (val.ToBool() ? "italic" : "none");
            }));

            // Alignment is set as an element attribute, not a style, and keeps its underscore
            // name.
            if ("text_align".In((object)o)) {
                e.SetAttr("text_align", o["text_align"]);
            }
            LoadStyleRaw(e, o, "vertical_align");
        }
    }
}
