/*
 * Handles the print template editor's menu commands and the property-list edits that restyle the
 * selected sprite in the layout panel. The template commands run `cfg_print_template_*` DB
 * procedures and then refresh `#template_list`. `OnPropChange` maps each edited property row
 * either to a CSS style name or to a setter delegate stored in the row's `Expando`. Most setters
 * locate the selected sprite with the `.sprite:current` selector and, for table sprites, target
 * the current cell or its row instead. Barcode settings are kept as `bc-*` attributes, and
 * `RefreshBarcode` rebuilds a `barcode:` background URL from them.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    internal partial class PrintTemplateWindow : BaseWindow<Dictionary<String, Object>>
    {
        /// <summary>
        /// Copies the checked template under a new title asked for in a modal text window; the name
        /// is read back from the same input dictionary under "body", and only when the modal
        /// returns 1.
        /// </summary>
        [Command("#mnu_copy_temp")]
        private void OnCopyTemp()
        {
            Element currElem = Q("#template_list > tr:checked");
            if (currElem == null){
                Alert("请选择模板");
                return;
            }
            var input = new Dictionary<String, Object> {
                { "title", "请输入新模板名称："}
            };
            var ret = DoModal<TextInputWindow, Dictionary<String, Object>>(null, input); 
            if(ret == 1)
            {
                RaldeRix.Model.DB.Exec("cfg_print_template_copy", new Object[]{new Dictionary<String, Object>{
                    { "rec_id", currElem.RecId() },
                    { "title", input["body"] }
                }});
                // Reloads the list so the new copy appears in it.
                Q("#template_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// Deletes the checked template after confirmation; if it is the one being edited, the
        /// editor is reset so it no longer holds the id of a deleted record.
        /// </summary>
        [Command("#mnu_del_temp")]
        private void OnDelTemp()
        {
            Element currElem = Q("#template_list > tr:checked");
            if (currElem == null){
                Alert("请选择模板");
                return;
            }
            if (!Confirm("确定删除此模板？")) return;
            Int64 id = currElem.RecId();
            RaldeRix.Model.DB.Exec("cfg_print_template_delete", id);
            if (id == templateId)
            {
                OnNewTemp();
            }
            Q("#template_list").Xcall("refresh");
        }

        /// <summary>
        /// Puts the editor into a blank, unsaved state: both ids go to 0, the content area is
        /// emptied, the clip attribute follows `isFloat` and the title field is cleared.
        /// </summary>
        [Click("#btn_new")]
        private void OnNewTemp()
        {
            templateId = 0;
            lastElementID = 0;
            panel.Q("#content").Clear();
            panel.SetAttr("clip", isFloat ? 1 : 0);
            Q("#middle .flat_bar [field=title]").SetValue(String.Empty);
        }

        [Command("#mnu_del_bg")]
        private void OnDeleteBgImg()
        {
            panel.Q("picture.bg").SetAttr("src", String.Empty);
        }

        /// <summary>
        /// Applies one property-row edit to the current sprite. The row's `Expando` dictionary maps
        /// the row label to either a style name or an `Action&lt;Object, Element&gt;`. Rows marked
        /// invalid are ignored, as is an edit made with no sprite selected.
        /// </summary>
        [EditValueChanged("#prop_list td"), ButtonStateChanged("#prop_list td"), SelectChanged("#prop_list td")]
        private void OnPropChange(Element e)
        {
            if (e.AttrExists("invalid")) return;
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
          
            Element tr = e.P("tr", 0);
            var dict = (Dictionary<String, Object>)tr.Expando;
            if (dict == null) return;

            // The key is the text of the row's first cell, so a label missing from the dictionary
            // throws `KeyNotFoundException`.
            Object prop = dict[e.Parent.Child(0).GetText()];
            if (prop is String)
            {
                string name = (string)prop;
                Object val = e.GetValue();

                var ct = e.CtrlType();
                // The position row holds a boolean: true becomes "absolute" and false becomes
                // "relative". An empty value becomes null so the style is cleared rather than set
                // to an empty string.
                if (name == "position")
                {
                    val = val.ToBool() ? "absolute" : "relative";
                }
                else if (val == null || String.Empty.Equals(val.ToString()))
                {
                    val = null;
                }
                else if (ct == CtlType.CTL_NUMERIC || ct == CtlType.CTL_DECIMAL)
                {
                    // Numeric and decimal editors give bare numbers, so they get a millimetre
                    // unit: 12 becomes "12mm".
                    val += "mm";
                }
                sprite.SetStyleAttr(name, val);
                sprite.Update();
            }
            else if (prop is Action<Object, Element>)
            {
                (prop as Action<Object, Element>)(e.GetValue(), e);
            }
        }
    }

    partial class PrintTemplateWindow
    {
        
        /// <summary>
        /// Reads a style value converted to millimetres by `CssToMM`. A missing style yields `def`,
        /// and "100%%" yields an empty string.
        /// </summary>
        private String StyleAttr(Element e, String name, String def = "")
        {
            String val = e.StyleAttr(name);
            if (val == null) return def;
            if (val == "100%%") return String.Empty;
            return CssToMM(val);
        }

        /// <summary>
        /// Returns the style text unconverted, so point sizes stay as written; a missing style
        /// yields `def`.
        /// </summary>
        private String StyleAttrPt(Element e, String name, String def = "")
        {
            String val = e.StyleAttr(name);
            if (val == null) return def;
            return val;
        }

        /// <summary>
        /// Returns the raw style text, or `def` when it is null.
        /// </summary>
        private String StyleAttrStr(Element e, String name, String def = "")
        {
            String val = e.StyleAttr(name);
            return val ?? def;
        }

        /// <summary>
        /// Booleans become presence attributes: true sets an empty value and false passes null. Any
        /// other value is set as given.
        /// </summary>
        private void SetCurAttr(String name, Object val)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (val is bool)
                sprite.SetAttr(name, (bool)val ? String.Empty : null);
            else
                sprite.SetAttr(name, val);
        }

        /// <summary>
        /// Produces the sample text shown in a field sprite. "PrintTime" gets the session's current
        /// time. Any other field looks up the toolbar sprite with the same field: if its `t`
        /// attribute matches "(name,args)" and contains "toupper", the method returns "12.3";
        /// otherwise it returns "XXXXXX".
        /// </summary>
        private String GetSpriteValue(String field)
        {
            if (field == "PrintTime")
            {
                return Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                var div = Q(String.Format("#toolbar div.sprite[field={0}]", field));
                if (div != null)
                {
                    var t = div.Attr("t");
                    if (!String.IsNullOrEmpty(t))
                    {
                        // Matches text such as "(toupper,2)": an opening parenthesis, lowercase
                        // letters, digits or hyphens, a comma, then at least one more character
                        // and a closing parenthesis.
                        var re = new System.Text.RegularExpressions.Regex(@"^\(([a-z0-9\-]*)\,(.+)\)");
                        var m = re.Match(t);
                        if(t.Contains("toupper") && m.Success)
                        {
                            return "12.3";
                        }
                    }
                }
                return "XXXXXX";
            }
        }

        /// <summary>
        /// Stores the transform expression in `t`, then recomputes the displayed text.
        /// `Session.Transform` runs only when both the sample text and the transform are non-empty.
        /// </summary>
        private void SetTransform(String val)
        {
            var sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            sprite.SetAttr("t", val);

            var field = sprite.Attr("field");
            var txt = GetSpriteValue(field);
            if (!String.IsNullOrEmpty(txt) && !String.IsNullOrEmpty(val))
            {
                txt = Session.Transform(val, txt);
            }
            // The text goes to child 1 of an nv sprite, or child 2 when it is also float. For a
            // table sprite it goes to the current cell, and a table with no current cell is left
            // unchanged. Any other sprite takes the text itself.
            if (sprite.AttrExists("nv"))
            {
                sprite.Child(sprite.AttrExists("float") ? 2 : 1).SetText(txt);
            }
            else if (sprite.AttrExists("table"))
            {
                var currTd = sprite.Q("td[current]");
                if(currTd != null)
                {
                    currTd.SetText(txt);
                }
            }
            else
            {
                sprite.SetText(txt);
            }
        }

        /// <summary>
        /// Appends a point unit, so 10 becomes "10pt"; null passes null to clear the style.
        /// </summary>
        private void SetStylePt(String name, Object val)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            sprite.SetStyleAttr(name, val == null ? null : val + "pt");
        }

        /// <summary>
        /// Absolute positioning floats the sprite with -1, -1 and true; anything else docks it.
        /// </summary>
        private void ChangePosition(bool absolute)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (absolute){
                ToFloat(sprite, -1, -1, true);
            }
            else{
                ToDock(sprite);
            }
        }

        /// <summary>
        /// For nv sprites the caption goes to the first div that is not a size box, and for
        /// "StaticText" to the root's text child. Other sprites keep their text.
        /// </summary>
        private void ChangeCaption(String txt)
        {
            Element sprite = panel.Q(".sprite:current");
            if (sprite == null) return;
            if (sprite.AttrExists("nv")){
                sprite.Q("div:not([size_box])").SetText(txt);
            }
            else if (sprite.Attr("field") == "StaticText"){
                sprite.Q(":root > text").SetText(txt);
            }
        }

        /// <summary>
        /// Switches how the target shows its content. A positive `enc` selects a barcode encoding,
        /// -1 selects image mode with a goods picture background, and any other value is plain text
        /// with no background. On a table sprite the target is the current cell, or the table
        /// itself when no cell is current.
        /// </summary>
        private void SetShowMode(int enc)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            var el = s;
            bool isTable = false;
            if (s.AttrExists("table"))
            {
                isTable = true;
                el = s.Q("td[current]");
                if (el == null) el = s;
            }
            if (enc > 0)
            {
                // Cells switched to barcode start with the barcode text hidden.
                if(isTable) el.SetAttr("bc-notext", 1);
                el.SetAttr("barcode", enc);
                el.RemoveAttr("image");
                // Encoding 58 is the only one that also gets the `d2` flag; switching to another
                // encoding removes it.
                if (enc == 58)
                    el.SetAttr("d2", String.Empty);
                else
                    el.RemoveAttr("d2");
            }
            else
            {
                el.RemoveAttr("barcode");
                if (enc == -1)
                {
                    el.SetAttr("image", String.Empty);
                    SetSpriteBg(el, "url(../../theme/goods.png)");
                }
                else
                {
                    el.RemoveAttr("image");
                    SetSpriteBg(el, "none");
                }
            }
            // The parent rows of the `td[bc]` cells in the property list are shown only while a
            // barcode encoding is active.
            Q("#prop_list").ForEach(element => element.Parent.SetStyleAttr("display", enc > 0 ? "block" : "none"), "td[bc]");
            if (enc > 0){
                RefreshBarcode(el);
            }
            // `SyncStyle` runs on a 10 ms timer rather than inside this handler.
            Htmlayout.Window.SetTimeout(() =>
            {
                SyncStyle(s);
            }, 10);
        }

        /// <summary>
        /// This and the following barcode setters share one pattern: they store a `bc-*` attribute
        /// on the current cell of a table sprite, or on the sprite itself, then rebuild the barcode
        /// image.
        /// </summary>
        private void SetBarcodeNotext(bool notext)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            if (s.AttrExists("table"))
            {
                var el = s.Q("td[current]");
                if (el != null) s = el;
            }
            s.SetAttr("bc-notext", notext ? 1 : 0);
            RefreshBarcode(s);
        }

        private void SetBarcodeHeight(Object height)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            if (s.AttrExists("table"))
            {
                var el = s.Q("td[current]");
                if (el != null) s = el;
            }
            // A null height is stored as 0, and `RefreshBarcode` then leaves out the height
            // parameter.
            if (height == null) s.SetAttr("bc-height", 0);
            else s.SetAttr("bc-height", height);
            RefreshBarcode(s);
        }

        private void SetBarcodeScale(String scale)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            if (s.AttrExists("table"))
            {
                var el = s.Q("td[current]");
                if (el != null) s = el;
            }   
            s.SetAttr("bc-scale", scale);
            RefreshBarcode(s);
        }

        private void SetBarcodeSmall(bool small)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            if (s.AttrExists("table"))
            {
                var el = s.Q("td[current]");
                if (el != null) s = el;
            }
            s.SetAttr("bc-small", small ? 1 : 0);
            RefreshBarcode(s);
        }

        private void SetBarcodeRotate(int rotate)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            if (s.AttrExists("table"))
            {
                var el = s.Q("td[current]");
                if (el != null) s = el;
            }
            s.SetAttr("bc-rotate", rotate);
            RefreshBarcode(s);
        }

        /// <summary>
        /// Builds the barcode background from the element's attributes and does nothing unless
        /// `barcode` is positive. For example, barcode=20 with no other attributes gives
        /// "url(barcode:encoding=20;notext=0;smalltext=0;rotate=0;value=0123456789)".
        /// </summary>
        private void RefreshBarcode(Element e)
        {
            int enc = e.AttrInt("barcode", 0);
            if (enc <= 0) return;
            int notext = e.AttrInt("bc-notext", 0);
            int height = e.AttrInt("bc-height", 0);
            String scale = e.Attr("bc-scale");
            int smalltext = e.AttrInt("bc-small", 0);
            int rotate = e.AttrInt("bc-rotate", 0);
            String url = "url(barcode:encoding=" + enc + ";notext=" + notext + ";smalltext=" + smalltext + ";rotate=" + rotate;
            if (height != 0) url += ";height=" + height;
            // A scale of "." (a decimal point typed alone) or a value that does not parse to a
            // positive number adds no scale parameter.
            if (!String.IsNullOrEmpty(scale) && scale != ".")
            {
                decimal d = scale.ToDecimal();
                if(d > 0) 
                {
                    url += ";scale=" + d.ToString(-1, true);
                }
            }
            // Encoding 58 gets a web address as its sample value, while every other encoding gets
            // the digit string.
            if (enc == 58)
            {
                url += ";value=http://www.shop-demo.example/)";
            }
            else
            {
                url += ";value=0123456789)";
            }
            SetSpriteBg(e, url);
        }

        /// <summary>
        /// An nv sprite draws its background on the element after the root's first non-size-box
        /// child; other elements take it directly.
        /// </summary>
        private void SetSpriteBg(Element s, String url)
        {
            if (s.AttrExists("nv"))
            {
                s.Q(":root > :not([size_box])").Next().SetStyleAttr("background-image", url);
            }
            else
            {
                s.SetStyleAttr("background-image", url);
            }
        }

        /// <summary>
        /// The value is assumed to be millimetres: "210" becomes "210mm".
        /// </summary>
        private void SetDocWidth(String val)
        {
            panel.SetStyleAttr("width", val + "mm");
        }

        private void SetDocHeight(String val)
        {
            panel.SetStyleAttr("height", val + "mm");
        }

        /// <summary>
        /// For table sprites the padding is read from the first cell, since `SetSpritePadding`
        /// writes all cells alike. A missing value reads as "0".
        /// </summary>
        private String SpritePadding(Element s, String name)
        {
            bool isTable = s.AttrExists("table");
            String val = isTable ? s.Q("td").StyleAttr(name) : s.StyleAttr(name);
            if (val == null) return "0";
            return CssToMM(val);
        }

        /// <summary>
        /// Table sprites take the padding on their cells, not on the table element.
        /// </summary>
        private void SetSpritePadding(String name, String val)
        {
            Element s = panel.Q(".sprite:current");
            if (s == null) return;
            if (s.AttrExists("table"))
            {
                s.S("td").SetStyleAttr(name, val + "mm");
            }
            else
            {
                s.SetStyleAttr(name, val + "mm");
            }
        }

        /// <summary>
        /// Only applies to table sprites with a current cell; a value that is false by `ToBool`
        /// passes null instead of the text.
        /// </summary>
        private void SetTabTdAttr(String name,String val)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            if (!s.AttrExists("table")) return;
            var el = s.Q("td[current]");
            if(el != null) el.SetAttr(name, val.ToBool() ? val : null);
        }

        /// <summary>
        /// "mm" alone comes from an empty numeric field that still got its unit, so it clears the
        /// style. Without a current cell the style goes to the table.
        /// </summary>
        private void SetTabTdStyle(String name, String val)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            if (!s.AttrExists("table")) return;
            if (val == "mm") val = null;
            var el = s.Q("td[current]");
            if(el != null)
            {
                el.SetStyleAttr(name, val);
            }
            else
            {
                s.SetStyleAttr(name, val);
            }
        }

        /// <summary>
        /// Styles the row holding the current cell, or the whole table when no cell is current.
        /// </summary>
        private void SetTabTrStyle(String name, string val)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            if (!s.AttrExists("table")) return;
            if (val == "mm") val = null;
            var currTd = s.Q("td[current]");
            var el = currTd != null ? currTd.P("tr", 0) : null;
            if(el != null)
            {
                el.SetStyleAttr(name, val);
            }else
            {
                s.SetStyleAttr(name, val);
            }
            
        }

        private void SetSpriteStyle(String name, String val)
        {
            Element s = panel.Q(".sprite:current");
            if (s == null) return;
            Element el = s;
            if (s.AttrExists("table"))
            {
                el = s.Q("td[current]");
                if (el == null) el = s;
            }
            el.SetStyleAttr(name, val);
        }

        /// <summary>
        /// Alignment is stored as the `text_align` attribute, not as a CSS style.
        /// </summary>
        private void SetTextAlign(String val)
        {
            Element s = panel.Q(".sprite:current");
            if (s == null) return;
            Element el = s;
            if (s.AttrExists("table"))
            {
                el = s.Q("td[current]");
                if (el == null) el = s;
            }
            el.SetAttr("text_align", val);
        }

        /// <summary>
        /// Renames a column only when the current cell is in the header row; a current body cell
        /// changes nothing.
        /// </summary>
        private void SetTabColText(String val)
        {
            var s = panel.Q(".sprite:current");
            if (s == null) return;
            if (!s.AttrExists("table")) return;
            var el = s.Q("tr.header > td[current]");
            if(el != null) el.SetText(val);
        }

        /// <summary>
        /// Stores the page code on the panel. Any code other than 256 takes fixed millimetre sizes
        /// from the table and disables the width and height editors. Those sizes are swapped when
        /// `orient` is non-zero, so A4 (9) in landscape gives 297 by 210. Code 256 leaves the size
        /// fields enabled and unchanged.
        /// </summary>
        private void SelectPage(int  val, Element e)
        {
            panel.SetAttr("page", val);
            bool customize = val != 256;
            Dictionary<int, Tuple<int, int>> pages = new Dictionary<int, Tuple<int, int>>
            {
                {8, new Tuple<int, int>(297, 420)},  //A3
                {9, new Tuple<int, int>(210, 297)},  //A4
                {11,new Tuple<int, int>(148, 210)},  //A5
                {12,new Tuple<int, int>(250, 354)},  //B4
                {13,new Tuple<int, int>(182, 257)},  //B5
            };
            Int32 width = 0, height = 0;
            if (customize)
            {
                int orient = panel.AttrInt("orient", 0); //0竖 1横
                // Codes other than 256 must be one of the five keys, or the lookup throws.
                width = pages[val].Item1;
                height = pages[val].Item2;
                if (orient != 0)
                {
                    int t = width;
                    width = height;
                    height = t;
                }
            }
            // The width editor is the second child of the row after `e`'s row, and the height
            // editor is in the row after that.
            var size_st = e.Parent.Next();
            var layout = size_st.Child(1);
            layout.ChangeState(customize, ElementState.STATE_DISABLED);
            if (customize)
            {
                layout.SetValue(width);
            }
            layout = size_st.Next().Child(1);
            layout.ChangeState(customize, ElementState.STATE_DISABLED);
            if (customize)
            {
                layout.SetValue(height);
                SetDocWidth(width.ToString());
                SetDocHeight(height.ToString());
            }
        }

        /// <summary>
        /// Records the orientation and swaps the panel's width and height, so 210mm by 297mm
        /// becomes 297mm by 210mm. The content's styles are then re-synced on a 10 ms timer.
        /// </summary>
        private void SetOrient(bool val)
        {
            panel.SetAttr("orient", val ? 1 : 0);
            var width = StyleAttr(panel, "width", String.Empty);
            var height = StyleAttr(panel, "height", String.Empty);
            var t = width; width = height; height = t;
            panel.SetStyleAttr("width", width + "mm");
            panel.SetStyleAttr("height", height + "mm");
            Htmlayout.Window.SetTimeout(() =>
            {
                SyncStyle(panel.Q("#content"));
            }, 10);
        }

        /// <summary>
        /// Null stays null; any other value becomes its string form.
        /// </summary>
        static String ToStr(Object val)
        {
            return val == null ? null : val + "";
        }
    }
}
