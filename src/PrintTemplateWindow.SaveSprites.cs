/*
 * Turns the print-template designer's element tree into nested dictionaries and then a JSON
 * document, and applies saved values back to element styles. SaveDoc reads the page settings from
 * `panel` and passes each direct `.sprite` child of `#content` to SaveSprite. SaveSprite chooses a
 * branch from the element's attributes and `field`, then calls the smaller Save* helpers. These
 * helpers write into the same dictionary, and most of them skip values equal to a default.
 * Container sprites are handled by calling SaveSprite again on their children. BuildTableSprite
 * creates the header-row/content-row table markup, and the table branch of SaveSprite reads that
 * markup back by column position. LoadStyle goes the other way and copies one saved value onto an
 * element style.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using RaldeRix.Service;

namespace RaldeRix.Control
{
    internal partial class PrintTemplateWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Builds a table sprite from an element whose `table` attribute holds a JSON array of
        /// column arrays. Each column array is read by position: [0] column key, [1] header
        /// text/desc, [2] mode, [3] cell text, and optionally [4] dtype and [5] t. The result is a
        /// dashed, header-and-grid `div` wrapping a table. That table has one `tr.header` row and
        /// one content row, and cell i of one row pairs with cell i of the other.
        /// </summary>
        private Element BuildTableSprite(Element e)
        {
            var ret = new Element("div").SetAttr("table", string.Empty).SetAttr("class", "sprite").SetAttr("bstyle", "dashed").SetAttr("header", string.Empty).SetAttr("grid", string.Empty).SetAttr("dtype", e.Attr("dtype")).SetAttr("t", e.Attr("t"));
            ret.SetAttr("field", e.Attr("field"));
            // If the source has no `desc` attribute, its visible text becomes the description.
            ret.SetAttr("desc", e.Attr("desc") ?? e.GetText());

            var header = new Element("tr").SetAttr("class", "header");
            var content = new Element("tr");
            var table = new Element("table").Append(header).Append(content);
            ret.Append(table);

            // Each decoded entry is cast to List<object>, so every element of the JSON array must
            // itself be an array with at least four items.
            var table_ex = (List<object>)CommonUtil.JSON.Decode(e.Attr("table"));
            foreach (List<object> it in table_ex)
            {
                var th = new Element("td", it[1]).SetAttr("col", it[0]).SetAttr("desc", it[1]);
                header.Append(th);
                var td = new Element("td", it[3]).SetAttr("col", it[0]);
                // A mode of -1 marks the column as an image cell. For example,
                // ["Pic","Photo",-1,""] gives a content td that carries the `image` attribute.
                if (it[2].ToInteger() == -1)
                {
                    td.SetAttr("image", string.Empty);
                }
                // The optional fifth and sixth items are copied only when present, so a four-item
                // column gets no dtype or t on its cell.
                var len = it.Count;
                if (len > 4)
                {
                    td.SetAttr("dtype", it[4]);
                }
                if (len > 5)
                {
                    td.SetAttr("t", it[5]);
                }
                content.Append(td);
            }
            return ret;
        }

        /// <summary>
        /// Copies one style into `o` under the style name with hyphens turned into underscores.
        /// Nothing is written when the style is absent or equals `def`. For example, font-weight
        /// "400" against def "400" writes nothing, while "700" writes font_weight = "700".
        /// </summary>
        private void SaveStyle(Element e, Dictionary<string, object> o, string name, string def = "")
        {
            string val = e.StyleAttr(name);
            if (val == null || def == val)
            {
                return;
            }
            o[name.Replace("-", "_")] = val;
        }

        /// <summary>
        /// Stores the style as a 1/0 flag from the callback, but only when the style is present.
        /// For example, text-decoration "underline" with the underline test gives text_decoration =
        /// 1, and "none" gives 0.
        /// </summary>
        private void SaveStyle(Element e, Dictionary<string, object> o, string name, Func<string, bool> cb)
        {
            var val = e.StyleAttr(name);
            if (val == null)
            {
                return;
            }
            o[name.Replace("-", "_")] = cb(val) ? 1 : 0;
        }

        /// <summary>
        /// Works like SaveStyle, except the value is stored under the explicit key `name2` instead
        /// of a key derived from the style name.
        /// </summary>
        private void SaveStyleEx(Element e, Dictionary<string, object> o, string name, string name2, string def = "")
        {
            string val = e.StyleAttr(name);
            if (val == null || def == val)
            {
                return;
            }
            o[name2] = val;
        }

        /// <summary>
        /// Flag variant of SaveStyleEx: stores 1/0 from the callback under `name2`, only when the
        /// style exists.
        /// </summary>
        private void SaveStyleEx(Element e, Dictionary<string, object> o, string name, string name2, Func<string, bool> cb)
        {
            var val = e.StyleAttr(name);
            if (val == null)
            {
                return;
            }
            o[name2] = cb(val) ? 1 : 0;
        }

        /// <summary>
        /// Always writes all four keys, even when the attributes are missing, so every saved sprite
        /// carries t, dtype, field and desc.
        /// </summary>
        private void SaveCommon(Element e, Dictionary<string, object> o)
        {
            o["t"] = e.Attr("t");
            o["dtype"] = e.Attr("dtype");
            o["field"] = e.Attr("field");
            o["desc"] = e.Attr("desc");
        }

        /// <summary>
        /// Width and height are handled the same way. The intrinsic keywords are kept as they are.
        /// Any other value goes through CssToMM and is kept only when the result parses as a
        /// positive decimal, so zero, empty or negative sizes leave the key unset.
        /// </summary>
        private void SaveSize(Element e, Dictionary<string , object> o)
        {
            var val = e.StyleAttr("width");
            if (val != null)
            {
                if (val == "max-intrinsic" || val == "min-intrinsic")
                {
                    o["width"] = val;
                }
                else if (val != "100%%")
                {
                    val = CssToMM(val);
                    if (!string.IsNullOrEmpty(val) && val.ToDecimal() > 0)
                    {
                        o["width"] = val;
                    }
                }
            }
            val = e.StyleAttr("height");
            if (val != null)
            {
                if (val == "max-intrinsic" || val == "min-intrinsic")
                {
                    o["height"] = val;
                }
                else if (val != "100%%")
                {
                    val = CssToMM(val);
                    if (!string.IsNullOrEmpty(val) && val.ToDecimal() > 0)
                    {
                        o["height"] = val;
                    }
                }
            }
        }

        /// <summary>
        /// Writes font settings only where they differ from fixed defaults: SimSun, 10.5pt, black,
        /// weight 400, baseline. `def` is the text alignment treated as default, which lets centred
        /// image cells and left-aligned text each omit their usual alignment.
        /// </summary>
        private void SaveFont(Element e, Dictionary<string, object> o, string def = "left")
        {
            SaveStyle(e, o, "font-family", "SimSun");

            string val = e.StyleAttr("font-size");
            if (!string.IsNullOrEmpty(val))
            {
                // Drops the last two characters (the unit) before parsing. For example, "12pt"
                // becomes 12 and is stored as "12pt", while "10.5pt" is left out as the default
                // size.
                val = val.Substring(0, val.Length - 2).ToDecimal().ToString(-1, true);
                if (val != "10.5")
                {
                    o["font_size"] = val + "pt";
                }
            }

            val = e.StyleAttr("color");
            if (!string.IsNullOrEmpty(val) && val != "#000000")
            {
                o["color"] = val;
            }

            SaveStyle(e, o, "font-weight", "400");
            SaveStyle(e, o, "text-decoration", (dval) => dval == "underline");
            SaveStyle(e, o, "font-style", (dval) => dval == "italic");

            // Alignment comes from the `text_align` attribute rather than a style, and is stored
            // only when it differs from `def`.
            val = e.Attr("text_align");
            if (!string.IsNullOrEmpty(val) && val != def)
            {
                o["text_align"] = val;
            }

            SaveStyle(e, o, "vertical-align", "baseline");
        }

        /// <summary>
        /// A `bstyle` of "none" or empty is omitted. The top border width stands for the whole
        /// border and is stored as border_width unless it is "0".
        /// </summary>
        private void SaveBorder(Element e, Dictionary<string, object> o)
        {
            var val = e.Attr("bstyle");
            if (!string.IsNullOrEmpty(val) && val != "none")
            {
                o["bstyle"] = val;
            }
            SaveStyleEx(e, o, "border-top-width", "border_width", "0");
        }

        /// <summary>
        /// If all four margins are equal, one `margin` key is written, and nothing at all when they
        /// equal `def`. Otherwise all four sides are written separately. For example, 3/3/3/3 gives
        /// margin = 3, and 2/2/2/2 with def "2" writes nothing.
        /// </summary>
        private void SaveMargin(Element e, Dictionary<string, object> o, string def = "2")
        {
            var top = StyleAttr(e, "margin-top", def);
            var left = StyleAttr(e, "margin-left", def);
            var right = StyleAttr(e, "margin-right", def);
            var bottom = StyleAttr(e, "margin-bottom", def);
            if (top == right && right == bottom && bottom == left)
            {
                if (top.ToString() == def.ToString()) 
                {
                    return;
                }
                o["margin"] = top;
            }
            else
            {
                o["margin_top"] = top;
                o["margin_left"] = left;
                o["margin_bottom"] = bottom;
                o["margin_right"] = right;
            }
        }

        /// <summary>
        /// Follows the same collapse rule as SaveMargin, using SpritePadding values. When the sides
        /// are all equal, nothing is written only if they are all null.
        /// </summary>
        private void SavePadding(Element e, Dictionary<string, object> o)
        {
            var top = SpritePadding(e, "padding-top");
            var right = SpritePadding(e, "padding-right");
            var bottom = SpritePadding(e, "padding-bottom");
            var left = SpritePadding(e, "padding-left");
            if (top == right && right == bottom && bottom == left)
            {
                if (top == null)
                {
                    return;
                }
                o["padding"] = top;
            }
            else
            {
                o["padding_top"] = top;
                o["padding_left"] = left;
                o["padding_bottom"] = bottom;
                o["padding_right"] = right;
            }
        }

        /// <summary>
        /// Reads the content area's margins, defaulting to "0", and stores them under padding keys
        /// in the document. One `padding` key is used when all four sides match.
        /// </summary>
        private void SaveDocPadding(Element e, Dictionary<string, object> o)
        {
            var top = StyleAttr(e, "margin-top", "0");
            var left = StyleAttr(e, "margin-left", "0");
            var right = StyleAttr(e, "margin-right", "0");
            var bottom = StyleAttr(e, "margin-bottom", "0");
            if (top == right && right == bottom && bottom == left)
            {
                if (top == null)
                {
                    return;
                }
                o["padding"] = top;
            }
            else
            {
                o["padding_top"] = top;
                o["padding_left"] = left;
                o["padding_bottom"] = bottom;
                o["padding_right"] = right;
            }
        }

        /// <summary>
        /// Barcode options are always written, with 0 for missing integer attributes. The scale is
        /// copied as a raw string.
        /// </summary>
        private void SaveBarcode(Element e, Dictionary<string, object> o)
        {
            o["bc_notext"] = e.AttrInt("bc-notext", 0);
            o["bc_height"] = e.AttrInt("bc-height", 0);
            o["bc_scale"] = e.Attr("bc-scale");
            o["bc_small"] = e.AttrInt("bc-small", 0);
            o["bc_rotate"] = e.AttrInt("bc-rotate", 0);
        }

        /// <summary>
        /// Fills `o` for one sprite. Common fields and border come first, then positioning, then
        /// one branch chosen by `nv`/StaticText, table, or field name. After that come image,
        /// padding and margin handling, and finally the children of container sprites.
        /// </summary>
        private void SaveSprite(Element e, Dictionary<string, object> o)
        {
            SaveCommon(e, o);
            SaveBorder(e, o);

            // `abs` forces absolute placement and also sets must_abs. `float` only sets abs. In
            // both cases left/top are stored, defaulting to "0".
            if (e.AttrExists("abs"))
            {
                o["must_abs"] = 1;
                o["abs"] = 1;
            }
            else if (e.AttrExists("float"))
            {
                o["abs"] = 1;
            }
            if (o.ContainsKey("abs") && o["abs"].ToBool())
            {
                o["left"] = StyleAttr(e, "left", "0");
                o["top"] = StyleAttr(e, "top", "0");
            }
            if (e.AttrExists("cont"))
            {
                o["cont"] = 1;
            }

            var field = e.Attr("field");
            // Text sprites. An `nv` sprite is a label/value pair: the label HTML comes from the
            // first non-size-box div and the value from the div after it. Plain static text takes
            // its value from the `text` child.
            if (e.AttrExists("nv") || e.Attr("field") == "StaticText")
            {
                if (e.AttrExists("nv"))
                {
                    var div = e.Q("div:not([size_box])");
                    var text = div.Q("text");
                    o["text"] = text != null ? text.GetHtml() : string.Empty;
                    o["nv"] = 1;
                    o["value"] = div.Next().GetText();
                    o["trim"] = e.AttrExists("trim");
                }
                else
                {
                    o["value"] = e.Q("text").GetText();
                }

                if (e.AttrExists("autobreak"))
                {
                    o["autobreak"] = true;
                }

                var barcode = 0;
                // The page index, count and position fields never get a show mode. Other sprites
                // use the `barcode` attribute, and an `image` attribute with no barcode gives mode
                // -1.
                if (field != "PageIndex" && field != "PageCount" && field != "PagePosition")
                {
                    barcode = e.AttrInt("barcode", 0);
                    if (barcode == 0 && e.AttrExists("image"))
                    {
                        barcode = -1;
                    }
                    if (barcode != 0)
                    {
                        o["show_mode"] = barcode;
                    }

                    if (barcode > 0 && e.AttrExists("d2"))
                    {
                        o["d2"] = 1;
                    }
                }

                SaveSize(e, o);
                // Image mode (-1) treats centre alignment as the default. Text and barcode modes
                // treat left as the default.
                SaveFont(e, o, barcode >= 0 ? "left" : "center");

                if (barcode > 0)
                {
                    SaveBarcode(e, o);
                }

                // For absolutely placed text, the size of the `size_box=9` div is stored as
                // ind_x/ind_y, but only when it converts to true; values such as "0" are skipped.
                if (o.ContainsKey("abs") && o["abs"].ToBool())
                {
                    var ind = e.Q("div[size_box=9]");
                    if (ind != null)
                    {
                        string v = StyleAttr(ind, "width", "0");
                        if (v.ToBool())
                        {
                            o["ind_x"] = v;
                        }
                        v = StyleAttr(ind, "height", "0");
                        if (v.ToBool())
                        {
                            o["ind_y"] = v;
                        }
                    }
                }
            }
            else if (e.AttrExists("table"))
            {
                // Table sprites store their flags as 1/0 so the reader always finds all three
                // keys.
                o["tab"] = 1;
                o["header"] = e.AttrExists("header") ? 1 : 0;
                o["grid"] = e.AttrExists("grid") ? 1 : 0;
                o["free"] = e.AttrExists("free") ? 1 : 0;

                int line = e.AttrInt("page_line", 0);

                // On a single-page layout, a missing or non-positive page_line becomes 10.
                if (panel.AttrInt("single_page", 0) != 0 && line <= 0)
                {
                    line = 10;
                }
                o["page_line"] = line;
                var width = StyleAttr(e, "width", string.Empty);
                if (!string.IsNullOrEmpty(width))
                {
                    o["width"] = width;
                }
                SaveFont(e, o, "left");

                // The table's padding is taken from the top padding of the first visible cell, not
                // from the sprite itself. This is why the general padding step further down skips
                // tables.
                var first = e.Q("td:not([hide])");
                if (first != null)
                {
                    var val = SpritePadding(first, "padding-top");
                    if (!string.IsNullOrEmpty(val))
                    {
                        o["padding"] = val;
                    }
                }

                // The content row is found as the sibling right after the header row, the same
                // layout BuildTableSprite produces.
                var header = e.Q("tr.header");
                var content = header.Next();
                var height = content.StyleAttr("height");
                if (height != null)
                {
                    // An intrinsic table width means no line height is saved. Otherwise the row
                    // height is converted to mm and dropped if it is not positive. On a
                    // single-page layout a missing height falls back to "10".
                    if (width == "max-intrinsic" || width == "min-intrinsic")
                    {
                        height = null;
                    }
                    else
                    {
                        height = CssToMM(height);
                        if (string.IsNullOrEmpty(height) || height.ToDecimal() <= 0)
                        {
                            height = null;
                        }
                    }
                }
                if (height == null && panel.AttrInt("single_page", 0) != 0)
                {
                    height = "10";
                }
                if (height != null)
                {
                    o["line_height"] = height;
                }

                var cols = new List<object>();
                // Header cell i and content cell i together describe one column. The content row
                // must therefore have at least as many children as the header row.
                for (int i = 0; i < header.ChildrenCount; i++)
                {
                    var th = header.Child(i);
                    var it = new Dictionary<string, object> { { "field", th.Attr("col") }, { "desc", th.Attr("desc") } };
                    it["title"] = th.GetText();
                    it["hide"] = th.AttrExists("hide") ? 1 : 0;
                    var hfont = new Dictionary<string, object>();
                    // Header and value fonts go into separate dictionaries, and each is attached
                    // only when it differs from the defaults.
                    SaveFont(th, hfont, "left");
                    if (hfont.Count > 0)
                    {
                        it["hfont"] = hfont;
                    }

                    var td = content.Child(i);
                    var barcode = td.AttrInt("barcode", 0);
                    if (barcode == 0 && td.AttrExists("image"))
                    {
                        barcode = -1;
                    }
                    if (barcode != 0)
                    {
                        it["show_mode"] = barcode;
                        if (barcode > 0 && td.AttrExists("d2"))
                        {
                            it["d2"] = 1;
                        }

                        if (barcode > 0)
                        {
                            SaveBarcode(td, it);
                        }
                    }

                    if (td.AttrExists("autobreak"))
                    {
                        it["autobreak"] = true;
                    }
                    if (td.AttrExists("newline"))
                    {
                        it["newline"] = true;
                    }
                    if (td.AttrExists("prefix"))
                    {
                        it["prefix"] = td.Attr("prefix");
                    }
                    it["value"] = td.GetText();
                    it["dtype"] = td.Attr("dtype");
                    it["t"] = td.Attr("t");
                    var vfont = new Dictionary<string, object>();
                    SaveFont(td, vfont, td.AttrExists("image") ? "center" : "left");
                    if (vfont.Count > 0)
                    {
                        it["vfont"] = vfont;
                    }

                    SaveSize(td, it);
                    // A per-column height is discarded because row height is saved once for the
                    // table as line_height.
                    it.Remove("height");
                    cols.Add(it);
                }
                o["cols"] = cols;
            }
            else if (field == "Rectangle")
            {
                // The horizontal radius of the top-left corner stands for the rectangle's corner
                // radius, and is stored only when it converts to true.
                var val = StyleAttr(e, "border-top-left-radius-x", "0");
                if (val.ToBool())
                {
                    o["radius"] = val;
                }
                SaveSize(e, o);
            }
            else if (field == "Horizontal")
            {
                // Horizontal lines keep only their width and vertical lines only their height,
                // read as given without CssToMM.
                var width = StyleAttr(e, "width", string.Empty);
                if (!string.IsNullOrEmpty(width))
                {
                    o["width"] = width;
                }
            }
            else if (field == "Vertical")
            {
                var height = StyleAttr(e, "height", string.Empty);
                if (!string.IsNullOrEmpty(height))
                {
                    o["height"] = height;
                }
            }
            else if ((field == "SingleRow" || field == "MultipleRow") && !e.AttrExists("float"))
            {
                var height = StyleAttr(e, "height", string.Empty);
                if (!string.IsNullOrEmpty(height))
                {
                    o["height"] = height;
                }
            }
            else
            {
                SaveSize(e, o);
            }

            // Image sprites also store the `picture` source, and their font settings use centre as
            // the default alignment.
            if (field == "Image")
            {
                o["image_url"] = e.Q("picture").Attr("src");
                SaveFont(e, o, "center");
            }

            // Line and rectangle shapes skip padding and margin. Tables skip padding here because
            // it was taken from their first cell. Absolutely positioned sprites skip margin.
            if (field != "Rectangle" && field != "Vertical" && field != "Horizontal")
            {
                if (!e.AttrExists("table"))
                {
                    SavePadding(e, o);
                }

                if (e.StyleAttr("position") != "absolute")
                {
                    SaveMargin(e, o, "2");
                }
            }

            // Container sprites save their font, then call SaveSprite on each direct `.sprite`
            // child, building nested `nodes` lists to any depth.
            if (e.AttrExists("cont"))
            {
                SaveFont(e, o, "left");
                var nodes = new List<object>();
                e.ForEach((element) =>
                {
                    var it = new Dictionary<string, object>();
                    SaveSprite(element, it);
                    nodes.Add(it);
                }, ":root > .sprite");
                o["nodes"] = nodes;
            }
        }

        /// <summary>
        /// Returns the template as JSON, or null after an alert when a page dimension is missing.
        /// The orient flag swaps axes: when it is set, the panel's width is stored as the document
        /// height and its height as the width.
        /// </summary>
        private string SaveDoc()
        {
            var content = panel.Q("#content");
            var doc = new Dictionary<string, object> { { "title", "文档" }, { "clip", panel.AttrInt("clip", 0) } };
            doc["orient"] = panel.AttrInt("orient", 0);
            doc["single_page"] = panel.AttrInt("single_page", 0);
            var width = StyleAttr(panel, "width", string.Empty);
            if (width == null)
            {
                Alert("请输入页面" + (doc["orient"].ToBool() ? "高度" : "宽度"), false, "Contoso仓储");
                return null;
            }

            if (doc["orient"].ToBool())
            {
                doc["height"] = width;
            }
            else
            {
                doc["width"] = width;
            }
            width = StyleAttr(panel, "height", string.Empty);
            if (width == null)
            {
                Alert("请输入页面" + (doc["orient"].ToBool() ? "宽度" : "高度"), false, "Contoso仓储");
                return null;
            }

            if (doc["orient"].ToBool())
            {
                doc["width"] = width;
            }
            else
            {
                doc["height"] = width;
            }
            // Missing page value defaults to 256.
            doc["page"] = panel.AttrInt("page", 256);

            var viewport = panel.Q("#viewport");
            // Viewport margins are saved with "0" as the default, so a page with no margins adds
            // no margin key.
            SaveMargin(viewport, doc, "0");
            SaveDocPadding(content, doc);
            SaveFont(content, doc, "left");

            var title_image = panel.Q("picture.bg").Attr("src");
            if (!string.IsNullOrEmpty(title_image))
            {
                string prefix = "file://" + Session.GetAppDir() + "images\\express\\";
                title_image = title_image.Substring(prefix.Length);
                doc["image"] = title_image;
            }

            var nodes = new List<object>();
            // Only direct `.sprite` children of the content area are visited here. Nested sprites
            // are reached through the `cont` recursion in SaveSprite.
            content.ForEach((element) =>
            {
                var it = new Dictionary<string, object>();
                SaveSprite(element, it);
                nodes.Add(it);
            }, ":root > .sprite");
            doc["nodes"] = nodes;

            return JSON.Stringify(doc);
        }

        /// <summary>
        /// Applies saved key `name` to the element's style, with underscores turned back into
        /// hyphens. Returns false when the key is absent or the callback returns null. With no
        /// callback, "mm" is appended, so width = 50 becomes style width "50mm".
        /// </summary>
        private bool LoadStyle(Element e, dynamic o, string name, Func<string, string> cb = null)
        {
            if (!name.In((object)o))
            {
                return false;
            }
            var val = cb != null ? cb(ToStr(o[name])) : o[name] + "mm";
            if (val == null)
            {
                return false;
            }
            e.SetStyleAttr(name.Replace("_", "-"), val);
            return true;
        }
    }
}
