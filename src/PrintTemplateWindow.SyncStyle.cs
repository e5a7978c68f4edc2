/*
 * Builds the property panel of the print template editor for whichever element is selected.
 * SyncStyle reads the element's CSS styles and attributes, or those of the current cell when the
 * element is a table. It pushes font, colour, alignment and border values into the toolbar
 * controls. It then assembles a list of FieldAttr rows matched to the kind of element: page
 * canvas, text or static field, table, image or shape. SyncProps renders that list into #prop_list
 * and attaches each row's setter callback or CSS property name. CssToMM, PixelToMM and PtToMM
 * convert CSS lengths into millimetre strings.
 */
using Htmlayout;
using System.Drawing;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using CommonUtil;
using System.Linq;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
namespace RaldeRix.Control
{
    /// <summary>
    /// 打印模板编辑器
    /// </summary>
    internal partial class PrintTemplateWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// 同步样式
        /// </summary>
        /// <param name="e"></param>
        private void SyncStyle(Element e, int newSubID = -1)
        {
            // Records the selected element's UID and the sub-element id (default -1) in instance
            // fields before any control is updated, so the stored selection always matches what
            // the panel shows.
            lastElementID = (int)e.UID;
            lastSubElementID = newSubID;
            Element esty = e;
            // For tables the font and alignment controls reflect the cell marked with the current
            // attribute, falling back to the table itself when no cell is marked. Border and the
            // property rows still use the table element e.
            bool etable = false;
            if (e.AttrExists("table"))
            {
                etable = true;
                esty = e.Q("td[current]");
                if (esty == null)
                    esty = e;
            }

            //字体名称
            string sval = esty.StyleAttr("font-family");
            Q("#font_name").SetValue(sval, true);
            //尺寸
            sval = esty.StyleAttr("font-size");
            // A missing font-size shows 10.5. Otherwise the last two characters, the unit, are cut
            // off before parsing, so "12pt" becomes "12". The toolbar value then gets a "pt"
            // prefix, giving "pt12".
            sval = sval == null ? "10.5" : sval.Substring(0, sval.Length - 2).ToDecimal().ToString(-1, true);
            Q("#font_size").SetValue("pt" + sval, true);
            sval = esty.StyleAttr("color");
            sval = sval == null ? "#000000" : sval;
            Q("#font_color").SetValue(sval, true);
            sval = esty.StyleAttr("font-weight");
            // Both the keyword and the numeric weight count as bold, so "bold" and "700" each
            // check the button.
            Q("#btn_bold").SetValue(sval == "bold" || sval == "700", true);
            sval = esty.StyleAttr("text-decoration");
            Q("#btn_underline").SetValue(sval == "underline", true);
            sval = esty.StyleAttr("font-style");
            Q("#btn_italic").SetValue(sval == "italic", true);
            // Alignment is read from the text_align attribute, not from CSS. Images default to
            // center and everything else to left, and the matching radio is picked by a name/value
            // selector.
            sval = esty.Attr("text_align");
            if (sval == null)
                sval = esty.AttrExists("image") || esty.Attr("field") == "Image" ? "center" : "left";
            Q(string.Format("[name=text_align][value={0}]", sval)).SetValue(true, true);
            string etextField = e.Attr("field");
            // Border style is taken from e even for tables. Line and rectangle shapes default to
            // solid because they are drawn by their border, and all other fields default to none.
            sval = e.Attr("bstyle");
            if (sval == null)
            {
                if (etextField == "Horizontal" || etextField == "Vertical" || etextField == "Rectangle")
                    sval = "solid";
                else sval = "none";
            }
            Q("#border_style").SetValue(sval, true);
            // The #content element is the page canvas, so it gets page-setup rows instead of
            // element rows.
            bool iscontent = e.Test("#content");
            List<FieldAttr> adhFields = null;
            if (iscontent)
            {
                // 256 is the page value paired with the custom label. The width and height rows
                // below are disabled whenever another paper size is chosen, so those dimensions
                // can only be typed for a custom page.
                int page = panel.AttrInt("page", 256);
                int lhtmp = panel.AttrInt("orient", 0);
                int single_page = panel.AttrInt("single_page", 0);
                string width = StyleAttr(panel, "width", string.Empty), height = StyleAttr(panel, "height", string.Empty);
                adhFields = new List<FieldAttr>()
                {
                        new FieldAttr("横向打印",lhtmp,(dval,de)=>{SetOrient(dval.ToBool());},"bool"),
                        new FieldAttr("单页模板",single_page,(dval,de)=>{panel.SetAttr("single_page",dval.ToBool()?"1":null);},"bool"),
                        new FieldAttr("纸张",page,(dval,de)=>{SelectPage(dval.ToInteger(),de);},new List<KeyValuePair<object, string>>(){new KeyValuePair<object, string>(256,"自定义"),new KeyValuePair<object, string>(8,"A3"),new KeyValuePair<object, string>(9,"A4"),new KeyValuePair<object, string>(11,"A5"),new KeyValuePair<object, string>(12,"B4"),new KeyValuePair<object, string>(13,"B5")}),
                        new FieldAttr("宽度",width,(dval,de)=>{SetDocWidth(dval.ToString());},"decimal",page!=256),
                        new FieldAttr("高度",height,(dval,de)=>{SetDocHeight(dval.ToString());},"decimal",page!=256),
                    };
                // The clip option is only offered when the isFloat field is set, and it is stored
                // on the panel as 1 or 0.
                if (isFloat)
                {
                    int clip = panel.AttrInt("clip", 0);
                    adhFields.Add(new FieldAttr("单页纸",clip,(dval,de)=>panel.SetAttr("clip",dval.ToBool()?1:0),"bool"));
                }
            }
            else
            {
                // Elements carrying abs get no floating toggle. All others get one whose checked
                // state is position: absolute.
                if (e.AttrExists("abs"))
                {
                    adhFields = new List<FieldAttr>();
                }
                else
                {
                    adhFields = new List<FieldAttr>()
                {
                            new FieldAttr("浮动",e.StyleAttr("position")=="absolute",(dval,de)=>ChangePosition(dval.ToBool()),"bool",e.Test("#content")),
                    };
                }
                // nv elements and StaticText share the caption, size and vertical-align rows.
                if (e.AttrExists("nv") || etextField == "StaticText")
                {
                    string title;
                    // For nv elements the caption comes from the child div that is not the
                    // size_box. Static text reads its root-level text child.
                    if (e.AttrExists("nv"))
                        title = e.Q("div:not([size_box])").GetText();
                    else title = e.Q(":root > text").GetText();
                    // The caption is inserted at index 0 so it sits above the floating toggle
                    // added earlier.
                    adhFields.Insert(0, new FieldAttr("标题",title,(dval,de)=>ChangeCaption(dval.ToString()),"edit"));
                    // FieldAttr instances built with a CSS property name and no callback are
                    // edited through that property. SyncProps stores the name in the row's expando
                    // when no callback exists.
                    adhFields.AddRange(new FieldAttr[]{new FieldAttr("宽度",StyleAttr(e,"width",string.Empty),"width","decimal"),
                    new FieldAttr("高度",StyleAttr(e,"height",string.Empty),"height","decimal"),
                    new FieldAttr("垂直定位",StyleAttrStr(e,"vertical-align","baseline"),"vertical-align",new List<KeyValuePair<object, string>>(){new KeyValuePair<object, string>("baseline","默认"),new KeyValuePair<object, string>("middle","居中"),new KeyValuePair<object, string>("top","顶部"),new KeyValuePair<object, string>("bottom","底部")})});
                    // Page index, count and position fields skip the display-mode and barcode
                    // rows.
                    if (etextField != "PageIndex" && etextField != "PageCount" && etextField != "PagePosition")
                    {
                        int barcode = e.AttrInt("barcode", 0);
                        // With no barcode attribute, an element carrying image maps to -1, the
                        // picture option. For example, barcode absent plus image present shows the
                        // picture entry.
                        if (barcode == 0 && e.AttrExists("image"))
                            barcode = -1;
                        // The rows tagged "bc" get a bc attribute on their cell in SyncProps,
                        // which marks them as the barcode-specific rows.
                        adhFields.AddRange(new FieldAttr[]{new FieldAttr("显示方式",barcode,(dval,de)=>SetShowMode(dval.ToInteger()),new List<KeyValuePair<object, string>>(){new KeyValuePair<object, string>(0,"文字"),new KeyValuePair<object, string>(-1,"图片"),new KeyValuePair<object, string>(8,"Code 39"),new KeyValuePair<object, string>(9,"Code 39+"),
                        new KeyValuePair<object, string>(13,"EAN"),new KeyValuePair<object, string>(20,"Code 128"),new KeyValuePair<object, string>(60,"Code 128B"),new KeyValuePair<object, string>(25,"Code 93"),new KeyValuePair<object, string>(58,"QR Code"),new KeyValuePair<object, string>(69,"ISBN")}),

                    new FieldAttr("条码-无文字",e.AttrInt("bc-notext", 0),(dval,de)=>SetBarcodeNotext(dval.ToBool()),"bool",false,"bc"),
                    new FieldAttr("条码-高度",e.AttrInt("bc-height", 0),(dval,de)=>SetBarcodeHeight(dval),"number",false,"bc"),
                    new FieldAttr("条码-比例",string.IsNullOrEmpty(e.Attr("bc-scale"))?"1.00":e.Attr("bc-scale"),(dval,de)=>SetBarcodeScale(dval.ToString()),"decimal",false,"bc"),
               new FieldAttr("条码-小字",e.AttrInt("bc-small", 0),(dval,de)=>SetBarcodeSmall(dval.ToBool()),"bool",false,"bc"),
               new FieldAttr("条码-旋转",e.AttrInt("bc-rotate", 0),(dval,de)=>SetBarcodeRotate(dval.ToInteger()),new List<KeyValuePair<object, string>>(){new KeyValuePair<object, string>(0,"无"),new KeyValuePair<object, string>(90,"90"),new KeyValuePair<object, string>(180,"180"),new KeyValuePair<object, string>(270,"270")},  false, "bc")});
                    }
                    // Both flags are stored by attribute presence, so the checkbox state is simply
                    // whether the attribute exists.
                    adhFields.AddRange(new FieldAttr[]{new FieldAttr("超长不显示",e.AttrExists("trim"),(dval,de)=>SetCurAttr("trim",dval),"bool"),
                    new FieldAttr("禁止文字自由折行",e.AttrExists("autobreak"),(dval,de)=>SetCurAttr("autobreak",dval),"bool")});
                }
                else if (etable)//是否是表格
                {
                    int page_i = e.AttrInt("page_line", 0);
                    // On a single-page template a table with no positive page_line shows 10 as its
                    // maximum row count. For example, page_line 0 with single_page 1 displays 10.
                    if (panel.AttrInt("single_page", 0) != 0 && page_i <= 0)
                        page_i = 10;
                    adhFields.AddRange(new FieldAttr[]{
                        new FieldAttr("宽度",StyleAttr(e,"width",string.Empty),"width","decimal"),new FieldAttr("高度",StyleAttr(e,"height",string.Empty),"height","decimal"),new FieldAttr("显示表头",e.AttrExists("header"),(val,de)=>SetCurAttr("header",val),"bool"),new FieldAttr("显示网格",e.AttrExists("grid"),(val,de)=>SetCurAttr("grid",val),"bool"),
                        new FieldAttr("自由格式",e.AttrExists("free"),(val,de)=>SetCurAttr("free",val),"bool"),new FieldAttr("最大行数",page_i,(val,de)=>SetCurAttr("page_line",val),"number")});
                    Element esut = e.Q("td[current]");
                    if (esut != null)
                    {
                        Element er = esut.Parent;
                        // A cell in a .header row exposes a read-only column name (empty CSS name
                        // and format) and an editable header caption. Body cells get the display,
                        // barcode and cell layout rows instead.
                        if (er.Test(".header"))
                        {
                            adhFields.AddRange(new FieldAttr[]{new FieldAttr("列名",esut.Attr("desc"),string.Empty,string.Empty),new FieldAttr("表头",esut.GetText(),(dval,de)=>SetTabColText(dval.ToString()),"edit")});
                        }
                        else
                        {
                            // Same picture fallback as for text fields: no barcode but an image
                            // attribute maps to -1.
                            int barcode = esut.AttrInt("barcode", 0);
                        if (barcode == 0 && esut.AttrExists("image"))
                            barcode = -1;
                        //表格的属性
                        adhFields.AddRange(new FieldAttr[]{new FieldAttr("显示方式",barcode,(dval,de)=>SetShowMode(dval.ToInteger()),new List<KeyValuePair<object, string>>(){new KeyValuePair<object, string>(0,"文字"),new KeyValuePair<object, string>(-1,"图片"),new KeyValuePair<object, string>(8,"Code 39"),new KeyValuePair<object, string>(9,"Code 39+"),
                        new KeyValuePair<object, string>(13,"EAN"),new KeyValuePair<object, string>(20,"Code 128"),new KeyValuePair<object, string>(60,"Code 128B"),new KeyValuePair<object, string>(25,"Code 93"),new KeyValuePair<object, string>(58,"QR Code"),new KeyValuePair<object, string>(69,"ISBN")}),

                    new FieldAttr("条码-无文字",esut.AttrInt("bc-notext", 0),(dval,de)=>SetBarcodeNotext(dval.ToBool()),"bool",false,"bc"),
                    new FieldAttr("条码-高度",esut.AttrInt("bc-height", 0),(dval,de)=>SetBarcodeHeight(dval),"number",false,"bc"),
                    new FieldAttr("条码-比例",string.IsNullOrEmpty(esut.Attr("bc-scale"))?"1.00":esut.Attr("bc-scale"),(dval,de)=>SetBarcodeScale(dval.ToString()),"decimal",false,"bc"),
               new FieldAttr("条码-小字",esut.AttrInt("bc-small", 0),(dval,de)=>SetBarcodeSmall(dval.ToBool()),"bool",false,"bc"),
               new FieldAttr("条码-旋转",esut.AttrInt("bc-rotate", 0),(dval,de)=>SetBarcodeRotate(dval.ToInteger()),new List<KeyValuePair<object, string>>(){new KeyValuePair<object, string>(0,"无"),new KeyValuePair<object, string>(90,"90"),new KeyValuePair<object, string>(180,"180"),new KeyValuePair<object, string>(270,"270")},  false, "bc"),

                        new FieldAttr("单元格宽度",StyleAttr(esut,"width",string.Empty),(dval,de)=>SetTabTdStyle("width",dval+"mm"),"decimal"),
                        new FieldAttr("单元格高度",StyleAttr(esut.P("tr",0),"height",string.Empty),(dval,de)=>SetTabTrStyle("height",dval+"mm"),"decimal"),
                        new FieldAttr("禁止文字自由折行",esut.AttrExists("autobreak"),(dval,de)=>SetTabTdAttr("autobreak",dval.ToString()),"bool"),
                        new FieldAttr("单元格另起一行",esut.AttrExists("newline"),(dval,de)=>SetTabTdAttr("newline",dval.ToString()),"bool"),
                        new FieldAttr("前缀",esut.Attr("prefix"),(dval,de)=>SetTabTdAttr("prefix",dval.ToString()),"edit")
                        });
                        }
                    }
                }
                else if (etextField == "Image")
                {
                    adhFields.AddRange(new FieldAttr[]{new FieldAttr("宽度",StyleAttr(e,"width",string.Empty),"width","decimal"),
                    new FieldAttr("高度",StyleAttr(e,"height",string.Empty),"height","decimal") });
                }
                else if (etextField == "SingleRow" || etextField == "MultipleRow")
                {
                    // Row fields offer width only when they carry the float attribute, while
                    // height is always editable.
                    if (e.AttrExists("float"))
                        adhFields.Add(new FieldAttr("宽度",StyleAttr(e,"width",string.Empty),"width","decimal"));
                    adhFields.Add(new FieldAttr("高度",StyleAttr(e,"height",string.Empty),"height","decimal"));
                }
                // Non-table fields may offer a format choice. The choices are parsed from the t
                // attribute of the matching toolbar sprite.
                if (!etable)
                {
                    //对于有格式说明的元素，提供说明
                    Element efo = Q(string.Format("#toolbar div.sprite[field={0}]",etextField));
                    if (efo != null)
                    {
                        string format = efo.Attr("t");
                        if (format != null)
                        {
                            // Matches one leading "(type,description)" group, where type is
                            // lowercase letters, digits or hyphens.
                            Regex reg = new Regex(@"^\(([a-z0-9\-]*)\,([^\)]+)\)");
                            List<KeyValuePair<object, string>> rels = new List<KeyValuePair<object, string>>();

                            Match matchCh;
                            // Each match is consumed from the front of the string, and parsing
                            // stops at the first text that does not match. For example,
                            // "(a,X)(b,Y)" yields the pairs a/X and b/Y.
                            while ((matchCh = reg.Match(format)) != null && matchCh.Success)
                            {
                                string formatType = matchCh.Groups[1].Value;
                                string formatDesc = matchCh.Groups[2].Value;
                                rels.Add(new KeyValuePair<object, string>(formatType, formatDesc));
                                format = format.Substring(matchCh.Length);
                            }
                            // A single parsed option gives nothing to choose between, so the
                            // format row needs at least two.
                            if (rels.Count > 1)
                            {
                                //添加格式选项
                                adhFields.Add(new FieldAttr("格式", e.Attr("t"), (dval, de) => SetTransform(string.IsNullOrEmpty(dval as string) ? null : dval.ToString()), rels));
                            }
                        }
                    }
                }
            }

            //继续边距等
            List<FieldAttr> fields = new List<FieldAttr>()
            {
                   new FieldAttr("边框宽度",StyleAttrPt(e,"border-top-width",string.Empty),(dval,de)=>SetStylePt( "border-width", dval),"number")
            };
            // Only rectangles get a corner radius, read from the top-left horizontal radius with a
            // default of 0.
            if (etextField == "Rectangle")
                fields.Add(new FieldAttr("圆角大小",StyleAttrPt(e,"border-top-left-radius-x","0"),(dval,de)=>SetStylePt("border-radius",dval),"number"));

            if (iscontent)
            {
                //画布边距
                Element view = Q("#viewport");
                // On the canvas the inner margins are the content element's own margins, edited by
                // CSS name. The outer margins belong to #viewport and are written directly in
                // millimetres by the callbacks.
                fields.AddRange(new FieldAttr[]{  new FieldAttr("内上边距",StyleAttr(e,"margin-top","0"),"margin-top","number"),
                   new FieldAttr("内右边距",StyleAttr(e,"margin-right","0"),"margin-right","number"),
                    new FieldAttr("内下边距",StyleAttr(e,"margin-bottom","0"),"margin-bottom","number"),
                    new FieldAttr("内左边距",StyleAttr(e,"margin-left","0"),"margin-left","number"),
                
                new FieldAttr("外上边距",StyleAttr(view,"margin-top","0"),(dval,de)=>view.SetStyleAttr("margin-top",dval+"mm",true),"number"),
                   new FieldAttr("外右边距",StyleAttr(view,"margin-right","0"),(dval,de)=>view.SetStyleAttr("margin-right",dval+"mm",true),"number"),
                    new FieldAttr("外下边距",StyleAttr(view,"margin-bottom","0"),(dval,de)=>view.SetStyleAttr("margin-bottom",dval+"mm",true),"number"),
                    new FieldAttr("外左边距",StyleAttr(view,"margin-left","0"),(dval,de)=>view.SetStyleAttr("margin-left",dval+"mm",true),"number"),
                });
            }
            else if (etextField != "Rectangle" && etextField != "Vertical" && etextField != "Horizontal")
            {
                // Shapes get no padding rows. Other elements edit padding through SpritePadding
                // and SetSpritePadding, passing the value as text.
                fields.AddRange(new FieldAttr[]{  new FieldAttr("内上边距",SpritePadding(e,"padding-top"),(dval,de)=>SetSpritePadding("padding-top", ToStr( dval)),"number"),
                   new FieldAttr("内右边距",SpritePadding(e,"padding-right"),(dval,de)=>SetSpritePadding("padding-right", ToStr( dval)),"number"),
                    new FieldAttr("内下边距",SpritePadding(e,"padding-bottom"),(dval,de)=>SetSpritePadding("padding-bottom", ToStr( dval)),"number"),
                    new FieldAttr("内左边距",SpritePadding(e,"padding-left"),(dval,de)=>SetSpritePadding("padding-left", ToStr( dval)),"number"),
                });
                // Only elements in normal flow get outer margins, which default to 2. Absolutely
                // positioned elements are placed by coordinates instead.
                if (e.StyleAttr("position") != "absolute")//文字
                {
                    fields.AddRange(new FieldAttr[]{new FieldAttr("外上边距",StyleAttr(e,"margin-top","2"),"margin-top","number"),
                            new FieldAttr("外右边距",StyleAttr(e,"margin-right","2"),"margin-right","number"),
                            new FieldAttr("外下边距",StyleAttr(e,"margin-bottom","2"),"margin-bottom","number"),
                            new FieldAttr("外左边距",StyleAttr(e,"margin-left","2"),"margin-left","number") });
                }
            }
            // Final row order is the read-only element name, then the type-specific rows, then the
            // border, padding and margin rows.
            List<FieldAttr> vals = new List<FieldAttr>() { new FieldAttr("元素名", e.Attr("desc"), string.Empty, string.Empty) };

            vals.AddRange(adhFields); vals.AddRange(fields);
            SyncProps(e, vals);
        }
        private void SyncProps(Element e, List<FieldAttr> vals)
        {
            // The list is cleared first, so every call rebuilds all rows from scratch rather than
            // updating existing ones.
            Element ul = Q("#prop_list");
            ul.ListViewClear();
            foreach (FieldAttr dval in vals)
            {
                Element tr = new Element("tr").Append(new Element("td", dval.Name));
                Element td = new Element("td").AppendTo(tr);
                // Any field with an option map renders as a dropdown, whatever its Format string
                // says.
                if (dval.FormatMap == null)
                    td.SetAttr("type", dval.Format);
                else td.SetAttr("type", "dropdown");
                if (dval.CssName != null || dval.ValueChanged != null)
                {
                    // Each row keeps a dictionary keyed by the field name. It holds the change
                    // callback when one exists, otherwise the CSS property name. Rows with neither
                    // get no entry.
                    Dictionary<string, object> expando = (Dictionary<string, object>)tr.Expando;
                    if (expando == null)
                    {
                        expando = new Dictionary<string, object>();
                        tr.Expando = expando;
                    }
                    expando[dval.Name] = (object)dval.ValueChanged ?? dval.CssName;
                }
                ul.Append(tr);
                // Disabled cells still show their value but are put in the disabled state.
                if (dval.Disabled)
                    td.SetState(ElementState.STATE_DISABLED);
                if (dval.WithAttr != null)
                    td.SetAttr(dval.WithAttr, string.Empty);
                switch (dval.Format)
                {
                    case "":
                    case "text":
                    case "edit":
                    case "number":
                    case "decimal":
                    case "bool":
                        // Null or empty values leave the editor blank instead of writing an empty
                        // string into it.
                        if (dval.Value != null && ToStr(dval.Value) != string.Empty)
                            td.SetValue(dval.Value);
                        break;
                    default:
                        // Dropdown options are appended to the cell's popup child with the map key
                        // as each option's value. The current value is then selected. A non-plain
                        // format with no map sets nothing.
                        if (dval.FormatMap != null)
                        {
                            Element popt = td.Q("popup");
                            foreach (var kvp in dval.FormatMap)
                            {
                                popt.Append(new Element("option", kvp.Value).SetAttr("value", kvp.Key));
                            }
                            td.SetValue(dval.Value);
                        }
                        break;
                }
            }
        }


        /// <summary>
        /// 将css尺寸装换为实际尺寸
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        private string CssToMM(string v)
        {
            // Only the last two characters decide the unit. Pixel values must be whole numbers
            // because they are parsed as integers.
            if (v.Right(2) == "px")
            {
                return PixelToMM(v.Substring(0, v.Length - 2).ToInteger());
            }
            else if (v.Right(2) == "pt")
            {
                // For example, "72pt" gives 72 × 25.4 / 72 = 25.4.
                return PtToMM(v.Substring(0, v.Length - 2));
            }
            else if (v == "max-intrinsic" || v == "min-intrinsic")
                return v;
            else
                return v.Substring(0, v.Length - 2).ToDecimal().ToString(1, true);
        }
        /// <summary>
        /// 像素转换尺寸
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        private string PixelToMM(int n)
        {
            // Converts through inches, at 25.4 mm per inch divided by the screen's pixels per
            // inch. For example, 96 px at 96 ppi gives 25.4.
            decimal s = (decimal)n * (decimal)25.4 / (decimal)Utils.PixelsPerInch(false);
            return s.ToString(1, true);
        }
        private string PtToMM(string n)
        {
            // Points are 1/72 inch, so the value is scaled by 25.4 / 72. For example, 36pt gives
            // 12.7.
            decimal s = n.ToDecimal() * (decimal)25.4 / (decimal)72;
            return s.ToString(1, true);
        }

    }
}
