using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using CommonUtil;
using fastJSON;
using Htmlayout;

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

        /// <summary>
        /// A table laid out from a "tab" node: name is the node's field, the key of its rows in
        /// the print data; row is the detached data row that each record is bound into a copy of;
        /// pageLine is the number of records per page in a single-page template.
        /// </summary>
        class TableInfo {
            public string name;
            public Element table;
            public Element row;
            public int pageLine;
        }

        /// <summary>
        /// Free for the caller: the print data builders cache here what they found in the template.
        /// </summary>
        public object Tag { get; set; }

        public Htmlayout.Printer Printer {
            get { return doc.Printer; }
        }

        /// <summary>
        /// Page size in tenths of a millimetre as stored in the template, width before height.
        /// </summary>
        public TemplatePrinterSetting PrinterSetting() {
            return new TemplatePrinterSetting { Width = docWidth, Height = docHeight, Landscape = landscape };
        }

        /// <summary>
        /// The CSS url() of the template's background image, or null when it has none.
        /// </summary>
        public string BackgroundImage {
            get { return bgImg; }
        }

        public PrintTemplate () {}

        static bool ToBool(object o) {
            return o.ToBool();
        }

        /// <summary>
        /// Prints copies of one document as a single print job named title.
        /// </summary>
        public static void SimplePrint(PrintTemplate tpl, string title, IDictionary<string, object> order,
            IDictionary<string, IList<IDictionary<string, object>>> data, int copies = 1) {
            Htmlayout.Printer printer = tpl.Printer;
            printer.StartJob(title);
            for (int i = 0; i < copies; i++)
                tpl.PrintPages(order, data);
            printer.EndJob();
        }

        /// <summary>
        /// Prints every page of one document into the print job the caller has started. A
        /// single-page template prints the whole page once per pageLine records of its tables;
        /// otherwise all records go into the body and the pages come from the layout.
        /// </summary>
        public void PrintPages(IDictionary<string, object> order, IDictionary<string, IList<IDictionary<string, object>>> data) {
            if (isSinglePage) {
                totalPage = 1;
                foreach (TableInfo ti in tables) {
                    if (ti.pageLine <= 0 || data == null || !data.ContainsKey(ti.name)) continue;
                    int n = (data[ti.name].Count + ti.pageLine - 1) / ti.pageLine;
                    if (n > totalPage) totalPage = n;
                }
                for (int i = 0; i < totalPage; i++) {
                    curPage = i + 1;
                    Bind(body, order);
                    FillTables(tables, data);
                    doc.Measure();
                    PrintPage(0, order, data);
                }
                return;
            }

            curPage = totalPage = 1;
            Bind(body, order);
            FillTables(tables, data);
            doc.Measure();
            totalPage = doc.PageCount();
            for (int i = 0; i < totalPage; i++) {
                curPage = i + 1;
                PrintPage(i, order, data);
            }
        }

        /// <summary>
        /// Prints one page of the measured body; the page block, when there is one, is bound
        /// again for this page so its page fields show curPage, and printed over it.
        /// </summary>
        void PrintPage(int pageNo, IDictionary<string, object> order, IDictionary<string, IList<IDictionary<string, object>>> data) {
            if (fgDoc != null) {
                Bind(fgDoc.DOM().Q("body"), order);
                FillTables(fgTables, data);
                fgDoc.Measure();
            }
            doc.PrintPage(pageNo, fgDoc);
        }

        /// <summary>
        /// Binds one document into the body for showing on screen, all on one page.
        /// </summary>
        public void FillMainDoc(IDictionary<string, object> order, IDictionary<string, IList<IDictionary<string, object>>> data) {
            curPage = totalPage = 1;
            Bind(body, order);
            FillTables(tables, data);
        }

        /// <summary>
        /// Replaces the records of each table with a bound copy of its row per record; in a
        /// single-page template only the records of page curPage, pageLine of them, are taken.
        /// Runs after the body is bound, since Bind would also bind the cells of these rows.
        /// </summary>
        void FillTables(List<TableInfo> list, IDictionary<string, IList<IDictionary<string, object>>> data) {
            foreach (TableInfo ti in list) {
                // Rows after the header row are the records of the previous document.
                int first = ti.table.Q(":root > tr.header") != null ? 1 : 0;
                for (int i = ti.table.ChildrenCount - 1; i >= first; i--)
                    ti.table.Child(i).Destroy();

                if (data == null || !data.ContainsKey(ti.name)) continue;
                IList<IDictionary<string, object>> rows = data[ti.name];
                int start = 0, end = rows.Count;
                if (isSinglePage && ti.pageLine > 0) {
                    start = (curPage - 1) * ti.pageLine;
                    end = Math.Min(end, start + ti.pageLine);
                }
                for (int i = start; i < end; i++) {
                    Element tr = ti.row.Clone();
                    ti.table.Append(tr);
                    Bind(tr, rows[i]);
                }
            }
        }

        IEnumerable<TableInfo> AllTables() {
            return tables.Concat(fgTables);
        }

        /// <summary>
        /// Whether the template has a table whose rows come from data[name].
        /// </summary>
        public bool ContainTable(string name) {
            return AllTables().Any(ti => ti.name == name);
        }

        /// <summary>
        /// Whether the data row of table name has an element matching selector.
        /// </summary>
        public bool TableRowTest(string name, string selector) {
            return AllTables().Any(ti => ti.name == name && ti.row.Q(selector) != null);
        }

        /// <summary>
        /// Whether anything in the template, table rows and page block included, matches selector.
        /// </summary>
        public bool TemplateTest(string selector) {
            if (body.Q(selector) != null) return true;
            if (fgDoc != null && fgDoc.DOM().Q(selector) != null) return true;
            return AllTables().Any(ti => ti.row.Q(selector) != null);
        }

        /// <summary>
        /// Whether the template shows total_boxnum, which the print data carries only on request.
        /// </summary>
        public bool ContainsTotalBoxNum() {
            return TemplateTest("[field='total_boxnum']");
        }

        /// <summary>
        /// Frees the print documents and then their printer, which the documents do not free.
        /// </summary>
        public void releaseResource() {
            Htmlayout.Printer printer = doc.Printer;
            if (fgDoc != null) {
                fgDoc.Dispose();
                fgDoc = null;
            }
            doc.Dispose();
            doc = null;
            printer.Dispose();
        }

        /// <summary>
        /// The body of the document printed over every page, which holds the template's page
        /// blocks; it is created on first use with the main document's printer. On screen there
        /// is none and null is returned, so page blocks stay in the body.
        /// </summary>
        Element GetFgDoc() {
            if (doc == null) return null;
            if (fgDoc == null) {
                fgDoc = new PrintDocument(doc.Printer, GetDocSetting(doc.Printer.Name(), false));
                fgDoc.Load("/common/print.html");
            }
            return fgDoc.DOM().Q("body");
        }

        /// <summary>
        /// Page layout for a document on printer dev: the template margin plus its padding on each
        /// side, converted from tenths of a millimetre to the printer's pixels. With offset, the
        /// offset saved for this template and printer (in mm, see PrinterOffsetWindow) is added;
        /// the page block goes without, since it is printed onto the main document's page.
        /// </summary>
        DocumentSetting GetDocSetting(string dev, bool offset) {
            DocumentSetting setting = new DocumentSetting();
            using (Htmlayout.Printer printer = new Htmlayout.Printer(dev, docWidth, docHeight, landscape)) {
                int dpiX = printer.PixelPerInchX(), dpiY = printer.PixelPerInchY();
                // 254 tenths of a millimetre make an inch.
                setting.marginLeft = (docMargin.left + docPadding.left) * dpiX / 254;
                setting.marginTop = (docMargin.top + docPadding.top) * dpiY / 254;
                setting.marginRight = (docMargin.right + docPadding.right) * dpiX / 254;
                setting.marginBottom = (docMargin.bottom + docPadding.bottom) * dpiY / 254;
                if (offset) {
                    string val = RaldeRix.Model.LDB.Cfg.Get("print_temp_offset_" + templateId + "_" + dev);
                    if (val != null) {
                        dynamic o = CommonUtil.JSON.Parse(val);
                        setting.offsetLeft = himetric(o["left"]) * dpiX / 254;
                        setting.offsetTop = himetric(o["top"]) * dpiY / 254;
                    }
                }
            }
            setting.clip = clip;
            return setting;
        }

        /// <summary>
        /// Lays one template node out as a div under container, as the template editor shows it;
        /// a floating node goes to xbody (see ToFloat), a table is added to tables and the child
        /// nodes of a container follow in it. Only data-bound parts get what Bind looks for:
        /// "nv" for name-value fields, whose last child takes the value, and "cell" for table
        /// cells.
        /// </summary>
        void LoadSprite(Element container, dynamic o, Element xbody, List<TableInfo> tables) {
            string field = (string)o["field"];
            Element div = new Element("div").SetAttr("field", field).SetAttr("t", (string)o["t"]);
            container.Append(div);
            LoadBorder(div, o);

            bool tab = "tab".In((object)o) && ToBool(o["tab"]);
            Element row = null;
            if ("nv".In((object)o) && ToBool(o["nv"])) {
                div.Append(new Element("div", (string)o["text"])).Append(new Element("div")).SetAttr("nv", string.Empty);
                if ("trim".In((object)o) && ToBool(o["trim"])) div.SetAttr("trim", string.Empty);
                if ("autobreak".In((object)o) && ToBool(o["autobreak"])) div.SetAttr("autobreak", string.Empty);
                LoadFont(div, o);
                LoadShowMode(div, o);
            }
            else if (tab) {
                div.SetAttr("table", string.Empty);
                LoadFont(div, o);
                if ("grid".In((object)o) && ToBool(o["grid"])) div.SetAttr("grid", string.Empty);
                if ("free".In((object)o) && ToBool(o["free"])) div.SetAttr("free", string.Empty);
                int pageLine = "page_line".In((object)o) ? ((object)o["page_line"]).ToInteger() : 0;
                // As in the editor, a single-page template gives a table 10 records per page
                // unless it says otherwise.
                if (isSinglePage && pageLine <= 0) pageLine = 10;

                Element table = new Element("table");
                div.Append(table);
                Element header = null;
                if ("header".In((object)o) && ToBool(o["header"])) {
                    header = new Element("tr").SetAttr("class", "header");
                    table.Append(header);
                }
                row = new Element("tr");
                table.Append(row);
                if ("line_height".In((object)o) && ToBool(o["line_height"]))
                    row.SetStyleAttr("height", o["line_height"] + "mm");

                // Hidden columns are left out, so the tests on the row see only printed fields.
                foreach (dynamic col in o["cols"]) {
                    if (ToBool(col["hide"])) continue;
                    if (header != null) {
                        Element th = new Element("td", (string)col["title"]);
                        header.Append(th);
                        if ("hfont".In((object)col)) LoadFont(th, col["hfont"]);
                    }
                    Element td = new Element("td").SetAttr("cell", string.Empty)
                        .SetAttr("field", (string)col["field"]).SetAttr("t", (string)col["t"]);
                    if ("autobreak".In((object)col) && ToBool(col["autobreak"])) td.SetAttr("autobreak", string.Empty);
                    if ("newline".In((object)col) && ToBool(col["newline"])) td.SetAttr("newline", string.Empty);
                    if ("prefix".In((object)col)) td.SetAttr("prefix", (string)col["prefix"]);
                    row.Append(td);
                    if ("vfont".In((object)col)) LoadFont(td, col["vfont"]);
                    LoadSize(td, col);
                    LoadShowMode(td, col);
                }
                tables.Add(new TableInfo { name = field, table = table, row = row, pageLine = pageLine });
            }

            // Lines take only their one dimension and tables only a width.
            if (field == "Rectangle") {
                if ("radius".In((object)o)) div.SetStyleAttr("border-radius", o["radius"] + "mm");
                LoadSize(div, o);
            }
            else if (field == "StaticText") {
                // The text is fixed, so a barcode or image of it is drawn here; Bind never
                // touches it.
                string text = "value".In((object)o) ? (string)o["value"] : string.Empty;
                LoadFont(div, o);
                LoadShowMode(div, o);
                if (div.AttrExists("barcode"))
                    div.Q("picture").SetAttr("src", BarcodeUrl(div, text));
                else if (div.AttrExists("image"))
                    ImageService.SetElement(div.Q("picture"), text);
                else
                    div.SetText(text);
                LoadSize(div, o);
            }
            else if (field == "Horizontal") {
                LoadStyle(div, o, "width");
            }
            else if (field == "Vertical" || field == "SingleRow" || field == "MultipleRow") {
                LoadStyle(div, o, "height");
            }
            else if (tab) {
                LoadStyle(div, o, "width");
            }
            else {
                LoadSize(div, o);
            }

            if (field == "Image") {
                div.Append(new Element("picture").SetAttr("src", (string)o["image_url"]));
                LoadFont(div, o);
            }

            if (field != "Rectangle" && field != "Vertical" && field != "Horizontal") {
                // Table padding goes to every cell, so the data row is detached only after it.
                LoadPadding(div, o);
                if (container.StyleAttr("position") != "absolute")
                    LoadMargin(div, o);
            }
            if (row != null) row.Detach();

            bool cont = "cont".In((object)o) && ToBool(o["cont"]);
            if (cont) LoadFont(div, o);

            if ("abs".In((object)o) && ToBool(o["abs"])) {
                LoadStyle(div, o, "left");
                LoadStyle(div, o, "top");
                ToFloat(div, xbody);
                // ToFloat puts the size box first; it holds the text indent of a floating field.
                Element ind = div.Q(":root > div[size_box]");
                if (ind != null) {
                    if ("ind_x".In((object)o)) ind.SetStyleAttr("width", o["ind_x"] + "mm");
                    if ("ind_y".In((object)o)) ind.SetStyleAttr("height", o["ind_y"] + "mm");
                }
                if (field == "SingleRow" || field == "MultipleRow")
                    LoadStyle(div, o, "width");
            }

            // Children come last, so their margin check sees this div's final position.
            if (cont) {
                foreach (dynamic node in o["nodes"])
                    LoadSprite(div, node, xbody, tables);
            }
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
            e.Insert(new Element("div").SetAttr("size_box", string.Empty), 0);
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
