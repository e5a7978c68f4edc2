/*
 * Fills an HTML print layout from a data record and builds the objects that hold that layout. Bind
 * walks every element carrying a "field" attribute and hands it to BindField, which resolves a
 * value, optionally translates and prefixes it, and writes it as text, an image or a barcode
 * descriptor. ClearBind empties the same targets. The static factories create a template, call
 * LoadSettings, open either a printer-backed document or an existing element, and then load
 * content, so that doc, dom and body are set before any binding.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing.Printing;
using System.Drawing.Imaging;
using CommonUtil;

namespace RaldeRix.Service
{
    public partial class PrintTemplate
    {
        /// <summary>
        /// Scales by ten and rounds with decimal Math.Round's default to-even rule, so 2.54 gives
        /// 25 and 2.45 gives 24.
        /// </summary>
        private int himetric(object val)
        {
            return Math.Round(val.ToDecimal() * 10).ToInteger();
        }

        /// <summary>
        /// Builds a semicolon-separated descriptor from the element's bc-* attributes; for encoding
        /// 20, notext 1, the rest 0 and value "AB12" it yields
        /// "barcode:encoding=20;notext=1;smalltext=0;rotate=0;value=AB12".
        /// </summary>
        private string BarcodeUrl(Htmlayout.Element e, object val)
        {
            var encoding = e.AttrInt("barcode");
            var notext = e.AttrInt("bc-notext");
            var height = e.AttrInt("bc-height");
            var scale = e.Attr("bc-scale");
            var small = e.AttrInt("bc-small");
            var rotate = e.AttrInt("bc-rotate");

            var data = "barcode:encoding=" + encoding
                + ";notext=" + notext
                + ";smalltext=" + small
                + ";rotate=" + rotate
                ;

            // Height and scale are appended only when set, and scale only when it parses above
            // zero.
            if (height != 0) data += ";height=" + height;
            if (!String.IsNullOrEmpty(scale))
            {
                var n = scale.ToDecimal();
                if (n > 0) data += ";scale=" + n.ToString(-1, true);
            }

            var str = val.ToString();

            if (encoding == 20 || encoding == 60) // CODE128, PDF417
            {
                // check special charactors (chinese)
                var i = 0;
                // Scans from both ends toward the middle, so each character is checked once; for
                // "A中", j=0 and k=1, and the second character stops the loop.
                for (int j = 0, k = str.Length - 1; j <= k; j++, k--)
                {
                    if (str[j] > 127 || str[k] > 127)
                    {
                        i = 1;
                        break;
                    }
                }

                // Any character above 127 blanks the whole value instead of dropping just that
                // character.
                if (i == 1) str = String.Empty;
            }

            data += ";value=" + str;
            return data;
        }

        /// <summary>
        /// The "[field]" selector limits the callback to elements with a field attribute.
        /// </summary>
        private void Bind(Htmlayout.Element e, dynamic o)
        {
            e.ForEach((element) =>
            {
                BindField(element, o);
            }, "[field]");
        }

        // Attr('t', 'PickingTaskStatus') ==> enum translation
        private void BindField(Htmlayout.Element e, dynamic o)
        {
            string fd = e.Attr("field");
            string val = string.Empty;
            // Record fields are checked first, so a record column named PrintTime or PageIndex
            // overrides the built-in value, and an unknown field leaves val empty.
            if (fd.In((object)o))
            {
                object obj = o[fd];
                if (obj != null)
                {
                    val = obj.ToString();
                }
            }
            else if (fd == "PrintTime")
            {
                val = Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else if (fd == "PrintOperator")
            {
                val = Session.Username();
            }
            else if (fd == "PageIndex")
            {
                // curPage and totalPage must already hold the current paging state when binding
                // runs.
                val = curPage.ToString();
            }
            else if (fd == "PageCount")
            {
                val = totalPage.ToString();
            }
            else if (fd == "PagePosition")
            {
                val = curPage + "/" + totalPage;
            }

            // translate
            string t = e.Attr("t");
            // Translation happens before the prefix, so the prefix itself is never transformed.
            if (!string.IsNullOrEmpty(t))
            {
                val = Session.Transform(t, val);
            }

            // prefix
            if (e.AttrExists("prefix"))
            {
                // The prefix is added even to an empty value and becomes part of any barcode data
                // built below.
                val = e.Attr("prefix") + val;
            }

            // The three layout modes differ only in the target: nv writes to the last child, cell
            // to the element itself, and mb puts pictures under the element but text in its last
            // child; an element with none of these attributes is left unchanged.
            if (e.AttrExists("nv"))
            {
                var len = e.ChildrenCount;
                var vlb = e.Child(len - 1);
                // When both are present, image wins over barcode.
                if (e.AttrExists("image"))
                {
                    ImageService.SetElement(vlb.Q("picture"), val);
                }
                else if (e.AttrExists("barcode"))
                {
                    var url = BarcodeUrl(e, val);
                    vlb.Q("picture").SetAttr("src", url);
                }
                else
                {
                    vlb.SetText(val);
                }
            }
            else if (e.AttrExists("cell"))
            {
                if (e.AttrExists("image"))
                {
                    ImageService.SetElement(e.Q("picture"), val);
                }
                else if (e.AttrExists("barcode"))
                {
                    var url = BarcodeUrl(e, val);
                    e.Q("picture").SetAttr("src", url);
                }
                else
                {
                    e.SetText(val);
                }
            }
            else if (e.AttrExists("mb")) // mixed both image and text, for <th>
            {
                if (e.AttrExists("image"))
                {
                    ImageService.SetElement(e.Q("picture"), val);
                }
                else if (e.AttrExists("barcode"))
                {
                    var url = BarcodeUrl(e, val);
                    e.Q("picture").SetAttr("src", url);
                }
                else
                {
                    var len = e.ChildrenCount;
                    var vlb = e.Child(len - 1);
                    vlb.SetText(val);
                }
            }
        }

        /// <summary>
        /// Mirrors BindField's targets so a template can be reused for the next record: picture
        /// sources are emptied for image and barcode fields, and text otherwise.
        /// </summary>
        private void ClearBind(Htmlayout.Element e)
        {
            e.ForEach((element) =>
            {
                if (element.AttrExists("nv"))
                {
                    var len = element.ChildrenCount;
                    var vlb = element.Child(len - 1);
                    if (element.AttrExists("image") || element.AttrExists("barcode"))
                    {
                        vlb.Q("picture").SetAttr("src", String.Empty);
                    }
                    else
                    {
                        vlb.SetText(String.Empty);
                    }
                }
                else if (element.AttrExists("cell"))
                {
                    if (element.AttrExists("image") || element.AttrExists("barcode"))
                    {
                        element.Q("picture").SetAttr("src", String.Empty);
                    }
                    else
                    {
                        element.SetText(String.Empty);
                    }
                }
                else if (element.AttrExists("mb")) // mixed both image and text, for <th>
                {
                    if (element.AttrExists("image") || element.AttrExists("barcode"))
                    {
                        element.Q("picture").SetAttr("src", String.Empty);
                    }
                    else
                    {
                        var len = element.ChildrenCount;
                        var vlb = element.Child(len - 1);
                        vlb.SetText(String.Empty);
                    }
                }
            }, "[field]");
        }

        /// <summary>
        /// LoadSettings runs before Open, because Open(dev) reads docWidth, docHeight and landscape
        /// when creating the printer.
        /// </summary>
        public static PrintTemplate Load(int id, string dev, bool showBgImg = false)
        {
            PrintTemplate tpl = new PrintTemplate();
            dynamic tpld = tpl.LoadSettings(id);

            tpl.Open(dev);
            tpl.LoadDoc(tpld, showBgImg);

            return tpl;
        }

        /// <summary>
        /// Binds to an existing element rather than a printer, so doc is left null in this
        /// template.
        /// </summary>
        public static PrintTemplate Load(int id, Htmlayout.Element el, bool showBgImg = false)
        {
            PrintTemplate tpl = new PrintTemplate();
            dynamic tpld = tpl.LoadSettings(id);

            tpl.Open(el);
            tpl.LoadDoc(tpld, showBgImg);
            return tpl;
        }

        /// <summary>
        /// Same order as Load, but content comes from LoadTemplate with the given name instead of
        /// LoadDoc.
        /// </summary>
        public static PrintTemplate NewDoc(string name, int id, string dev)
        {
            PrintTemplate tpl = new PrintTemplate();
            dynamic tpld = tpl.LoadSettings(id);

            tpl.Open(dev);
            tpl.LoadTemplate(name, tpld);
            return tpl;
        }

        private void Open(string dev)
        {
            var printer = new Htmlayout.Printer(dev, docWidth, docHeight, landscape);
            var setting = GetDocSetting(dev, true);
            doc = new Htmlayout.PrintDocument(printer, setting);
            // The DOM only exists after this load, so dom and body are read afterwards.
            doc.Load("/common/print.html");
            dom = doc.DOM();
            body = dom.Q("body"); // only first item
        }

        private void Open(Htmlayout.Element el)
        {
            doc = null;
            dom = el;
            body = dom.Q("body");
            // An element with no body inside it serves as the body itself.
            if (body == null)
            {
                body = el;
            }
        }
    }
}
