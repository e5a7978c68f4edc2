using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using CommonUtil;
using fastJSON;
using Htmlayout;
using HL = Htmlayout.Logger;
using WS= RaldeRix.Static;
using WSU = RaldeRix.Service.Utils;

namespace RaldeRix.Service {
    public partial class PrintTemplate {
        int templateId;
        #region html settings
        PrintDocument doc;
        Element dom;
        Element body;
        RECT docMargin;
        RECT docPadding;
        short docWidth, docHeight;
        bool landscape, clip;
        List<TableInfo> tables;
        string bgImg;
        #endregion

        #region runtime
        bool isSinglePage;
        int curPage;
        int totalPage;
        PrintDocument fgDoc;
        List<TableInfo> fgTables;
        #endregion

        public PrintTemplate () {}

        static bool ToBool(object o) {
            return o.ToBool();
        }

        /// <summary>
        /// Moves the element under xbody as a floating element; images and tables get no inner
        /// size_box div.
        /// </summary>
        void ToFloat(Element e, Element xbody) {
            e.SetAttr("float", string.Empty);
            xbody.Append(e);
            if (e.Attr("field") == "Image") return;
            if (e.AttrExists("table")) return;
            e.Insert(new Element("div").SetAttr("size_box", string.Empty));
        }

        /// <summary>
        /// Applies a template dimension as a CSS-style attribute; underscores in the key become
        /// hyphens, so "margin_top" sets "margin-top". Returns false when the key is absent or the
        /// callback yields null.
        /// </summary>
        bool LoadStyle(Element e, dynamic o, string name, Func<dynamic, string> cb = null) {
            if (!name.In((object)o)) return false;
            // Without a callback the raw value gets "mm" appended, so 12 becomes "12mm".
            dynamic wo = cb == null ? o[name] + "mm" : cb(o[name]);
            if (wo == null) return false;
            e.SetStyleAttr(name.Replace("_", "-"), wo);
            return true;
        }

        /// <summary>
        /// Same as LoadStyle but passes the value unchanged, for non-length styles.
        /// </summary>
        bool LoadStyleRaw(Element e, dynamic o, string name, Func<dynamic, string> cb = null) {
            if (!name.In((object)o)) return false;
            dynamic wo = cb == null ? o[name] : cb(o[name]);
            if (wo == null) return false;
            e.SetStyleAttr(name.Replace("_", "-"), wo);
            return true;
        }
    }
}
