// Part of the stand-in host: HTMLayout's DOM on AngleSharp (handles, parsing, selectors, states, values, the screen).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using AngleSharp;
using AngleSharp.Css;
using AngleSharp.Css.Dom;
using AngleSharp.Css.Parser;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace Host
{
    public static partial class Dom
    {
        // Htmlayout.ElementState / Htmlayout.CtlType codes used here
        const uint CHECKED = 0x40, CURRENT = 0x20, DISABLED = 0x80, FOCUS = 0x8;
        const uint CTL_NO = 0, CTL_UNKNOWN = 1, CTL_EDIT = 2, CTL_NUMERIC = 3, CTL_BUTTON = 4, CTL_CHECKBOX = 5, CTL_RADIO = 6,
            CTL_SELECT_SINGLE = 7, CTL_SELECT_MULTIPLE = 8, CTL_DD_SELECT = 9, CTL_TEXTAREA = 10, CTL_HTMLAREA = 11, CTL_PASSWORD = 12,
            CTL_DECIMAL = 15, CTL_CURRENCY = 16, CTL_CALENDAR = 22, CTL_DATE = 23, CTL_TIME = 24, CTL_HIDDEN = 32;

        // One name per state bit (bit 0 = STATE_LINK ...), as printed by Show and matched as :name
        static readonly string[] StateNames = { "link", "hover", "active", "focus", "visited", "current", "checked", "disabled",
            "readonly", "expanded", "collapsed", "incomplete", "animating", "focusable", "anchor", "synthetic", "owns-popup",
            "tab-focus", "empty", "busy", "drag-over", "drop-target", "moving", "copying", "drag-source", "drop-marker",
            "pressed", "popup", "ltr", "rtl" };

        class Info { public IElement E; public IntPtr H; public uint State; public string Value; public object Expando; }

        class RefEq : IEqualityComparer<IElement>
        {
            public bool Equals(IElement a, IElement b) { return ReferenceEquals(a, b); }
            public int GetHashCode(IElement e) { return RuntimeHelpers.GetHashCode(e); }
        }

        static readonly List<Info> table = new List<Info> { null };
        static readonly Dictionary<IElement, Info> infos = new Dictionary<IElement, Info>(new RefEq());
        static readonly Dictionary<string, ISelector> selectors = new Dictionary<string, ISelector>();
        static readonly IBrowsingContext context;
        static readonly HtmlParser parser;
        static readonly ICssSelectorParser selectorParser;
        static readonly IDocument scratch;   // owner of elements made by Create
        static IntPtr focus;

        // A pseudo-class that follows the state bits
        class StateSelector : ISelector
        {
            readonly string name; readonly uint bits; readonly bool negate;
            public StateSelector(string name, uint bits, bool negate) { this.name = name; this.bits = bits; this.negate = negate; }
            public string Text { get { return ":" + name; } }
            public Priority Specificity { get { return Priority.OneClass; } }
            public bool Match(IElement e, IElement scope) { return ((Of(e).State & bits) != 0) != negate; }
            public void Accept(ISelectorVisitor v) { v.PseudoClass(name); }
        }

        // HTMLayout's :root inside an element's search is that element
        class RootSelector : ISelector
        {
            public string Text { get { return ":root"; } }
            public Priority Specificity { get { return Priority.OneClass; } }
            public bool Match(IElement e, IElement scope) { return scope != null ? e == scope : e.Owner != null && e.Owner.DocumentElement == e; }
            public void Accept(ISelectorVisitor v) { v.PseudoClass("root"); }
        }

        static Dom()
        {
            var f = new DefaultPseudoClassSelectorFactory();
            var names = StateNames.Select((n, i) => new KeyValuePair<string, uint>(n, 1u << i)).Where(p => p.Key != "empty").ToList();
            names.Add(new KeyValuePair<string, uint>("read-only", 0x100));
            foreach (var p in names) { f.Unregister(p.Key); f.Register(p.Key, new StateSelector(p.Key, p.Value, false)); }
            f.Unregister("enabled"); f.Register("enabled", new StateSelector("enabled", DISABLED, true));
            f.Unregister("root"); f.Register("root", new RootSelector());
            context = BrowsingContext.New(Configuration.Default.WithOnly<IPseudoClassSelectorFactory>(f));
            parser = new HtmlParser(new HtmlParserOptions { IsKeepingSourceReferences = true }, context);
            selectorParser = context.GetService<ICssSelectorParser>();
            scratch = parser.ParseDocument("");
        }

        // ---- handles ----

        static Info Of(IElement e)
        {
            Info i;
            if (infos.TryGetValue(e, out i)) return i;
            i = new Info { E = e, H = (IntPtr)table.Count };
            table.Add(i);
            infos[e] = i;
            uint t = CtrlType(e);
            if ((t == CTL_CHECKBOX || t == CTL_RADIO) && e.HasAttribute("checked")) i.State |= CHECKED;
            if (e.LocalName == "option" && e.HasAttribute("selected")) i.State |= CHECKED | CURRENT;
            if (e.HasAttribute("disabled")) i.State |= DISABLED;
            return i;
        }

        static Info InfoOf(IntPtr h)
        {
            long n = (long)h;
            return n > 0 && n < table.Count ? table[(int)n] : null;
        }

        public static IElement Get(IntPtr h) { Info i = InfoOf(h); return i == null ? null : i.E; }

        public static IntPtr Handle(IElement e) { return e == null ? IntPtr.Zero : Of(e).H; }

        // ---- parsing ----

        // The HTML5 parser drops unknown tags inside <select> (HTMLayout keeps e.g. <popup>): parse it under another name.
        static readonly Regex SelectTag = new Regex(@"<(/?)select\b", RegexOptions.IgnoreCase);
        const string SelectAlias = "hl-select";

        static string Prepare(string html) { return OptionTag.Replace(CaptionTag.Replace(SelectTag.Replace(html ?? "", "<$1" + SelectAlias), "<$1" + CaptionAlias), "<$1" + OptionAlias); }

        // Likewise an <option> in an <option> (a tree's folder), which the parser closes first.
        static readonly Regex OptionTag = new Regex(@"<(/?)option\b", RegexOptions.IgnoreCase);
        const string OptionAlias = "hl-option";

        // Likewise a <caption> outside a table (a widget's caption), which the parser drops.
        static readonly Regex CaptionTag = new Regex(@"<(/?)caption\b", RegexOptions.IgnoreCase);
        const string CaptionAlias = "hl-caption";

        // Undo what the HTML5 parser adds: implied tbody (not in the source text) and the aliases.
        static void Fix(IEnumerable<INode> roots, string src)
        {
            var all = new List<IElement>();
            foreach (INode n in roots)
            {
                var e = n as IElement;
                if (e == null) continue;
                all.Add(e);
                all.AddRange(e.Descendants<IElement>());
            }
            foreach (IElement e in all)
            {
                if (e.LocalName == "tbody")
                {
                    var r = e.SourceReference;
                    int p = r == null ? -1 : r.Position.Position - 1;   // Position is 1-based; an implied tbody has 0
                    bool inSource = p >= 0 && p + 6 <= src.Length && string.Compare(src, p, "<tbody", 0, 6, StringComparison.OrdinalIgnoreCase) == 0;
                    if (!inSource && e.Parent != null)
                    {
                        foreach (INode c in e.ChildNodes.ToArray()) e.Parent.InsertBefore(c, e);
                        e.Parent.RemoveChild(e);
                    }
                }
                else if (e.LocalName == SelectAlias || e.LocalName == CaptionAlias || e.LocalName == OptionAlias)
                {
                    IElement s = e.Owner.CreateElement(e.LocalName.Substring(3));
                    foreach (IAttr a in e.Attributes.ToArray()) s.SetAttribute(a.Name, a.Value);
                    foreach (INode c in e.ChildNodes.ToArray()) s.AppendChild(c);
                    if (e.Parent != null) e.Parent.ReplaceChild(s, e);
                }
            }
        }

        public static IntPtr LoadHtml(string html)
        {
            string src = Prepare(html);
            IDocument doc = parser.ParseDocument(src);
            Fix(new INode[] { doc.DocumentElement }, src);
            return Handle(doc.DocumentElement);
        }

        public static IntPtr Load(string path) { return LoadHtml(File.ReadAllText(path)); }

        // Parse html as content of parent (a <select> parent is parsed as a div: see Prepare)
        static INode[] Fragment(string html, IElement parent)
        {
            string src = Prepare(html);
            IElement ctx = parent == null || parent.LocalName == "select" ? scratch.CreateElement("div") : parent;
            INode[] nodes = parser.ParseFragment(src, ctx).ToArray();
            var holder = scratch.CreateElement("div");
            foreach (INode n in nodes) holder.AppendChild(n);
            Fix(new INode[] { holder }, src);
            return holder.ChildNodes.ToArray();
        }

        public static IntPtr Create(string tag, string text)
        {
            IElement e = scratch.CreateElement(tag);
            if (text != null) BlockText(e, text);
            return Handle(e);
        }

        // ---- selectors ----

        // HTMLayout syntax -> CSS: "[rec_id = 5]" -> [rec_id="5"]
        static string Normalize(string sel)
        {
            var sb = new StringBuilder();
            int i = 0;
            while (i < sel.Length)
            {
                char c = sel[i];
                if (c != '[') { sb.Append(c); i++; continue; }
                int end = i + 1; char q = '\0';
                for (; end < sel.Length; end++)
                {
                    char d = sel[end];
                    if (q != '\0') { if (d == q) q = '\0'; }
                    else if (d == '"' || d == '\'') q = d;
                    else if (d == ']') break;
                }
                string body = sel.Substring(i + 1, Math.Min(end, sel.Length) - i - 1).Trim();
                int k = 0;
                while (k < body.Length && (char.IsLetterOrDigit(body[k]) || body[k] == '-' || body[k] == '_')) k++;
                string name = body.Substring(0, k), rest = body.Substring(k).TrimStart(), op = null;
                if (rest.Length >= 2 && "~|^$*".IndexOf(rest[0]) >= 0 && rest[1] == '=') op = rest.Substring(0, 2);
                else if (rest.StartsWith("=")) op = "=";
                if (rest.Length == 0) sb.Append('[').Append(name).Append(']');
                else if (op == null) sb.Append('[').Append(body).Append(']');
                else
                {
                    string val = rest.Substring(op.Length).Trim();
                    if (!(val.StartsWith("\"") || val.StartsWith("'")))
                        val = "\"" + val.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                    sb.Append('[').Append(name).Append(op).Append(val).Append(']');
                }
                i = end + 1;
            }
            return sb.ToString();
        }

        static ISelector Selector(string sel)
        {
            ISelector s;
            if (selectors.TryGetValue(sel, out s)) return s;
            try { s = selectorParser.ParseSelector(Normalize(sel)); } catch (Exception) { s = null; }
            if (s == null) Console.Error.WriteLine("DOM: selector not understood: " + sel);
            selectors[sel] = s;
            return s;
        }

        static List<IElement> Search(IElement root, string sel)
        {
            ISelector s = Selector(sel);
            if (root == null || s == null) return new List<IElement>();
            return root.Descendants<IElement>().Where(e => s.Match(e, root)).ToList();
        }

        public static IntPtr FindFirst(IntPtr h, string sel) { return Handle(Search(Get(h), sel).FirstOrDefault()); }

        public static void FindAll(IntPtr h, string sel, Func<IntPtr, bool> cb)
        {
            foreach (IElement e in Search(Get(h), sel))
                if (cb(Handle(e))) return;
        }

        public static bool Matches(IntPtr h, string sel)
        {
            ISelector s = Selector(sel);
            IElement e = Get(h);
            return s != null && e != null && s.Match(e, null);
        }

        public static IntPtr SelectParent(IntPtr h, string sel, int depth)
        {
            ISelector s = Selector(sel);
            if (s == null) return IntPtr.Zero;
            int n = 0;
            for (IElement e = Get(h); e != null && (depth <= 0 || n < depth); e = e.ParentElement, n++)
                if (s.Match(e, null)) return Handle(e);
            return IntPtr.Zero;
        }

        // ---- states ----

        public static uint GetState(IntPtr h) { Info i = InfoOf(h); return i == null ? 0 : i.State; }

        public static void SetState(IntPtr h, uint set, uint clear)
        {
            Info i = InfoOf(h);
            if (i == null) return;
            if ((set & FOCUS) != 0 && focus != h)
            {
                Info old = InfoOf(focus);
                if (old != null) old.State &= ~FOCUS;
                focus = h;
            }
            else if ((clear & FOCUS) != 0 && focus == h) focus = IntPtr.Zero;
            i.State = (i.State & ~clear) | set;
        }

        // ---- control types and values ----

        static uint CtrlType(IElement e)
        {
            string tag = e.LocalName, type = (e.GetAttribute("type") ?? "").ToLowerInvariant();
            if (tag == "select") return e.HasAttribute("multiple") ? CTL_SELECT_MULTIPLE : CTL_SELECT_SINGLE;
            if (tag == "textarea") return CTL_TEXTAREA;
            // A menu button holds the value of the menu item picked, as a dropdown holds its option's.
            if (tag == "button") return type == "checkbox" ? CTL_CHECKBOX : type == "radio" ? CTL_RADIO : type == "menu" ? CTL_DD_SELECT : CTL_BUTTON;
            // A checkable menu item holds a checked state, as a check box does.
            if (tag == "li" && type == "check") return CTL_CHECKBOX;
            // Another element is the control that its style's behavior names (a list cell with behavior:decimal edits).
            if (tag != "input" && tag != "edit" && tag != "widget") type = (GetStyle(e, "behavior") ?? "none").Trim().ToLowerInvariant();
            if (type == "none") return CTL_NO;
            switch (type)
            {
                case "": return tag == "widget" ? CTL_NO : CTL_EDIT;
                case "text": return CTL_EDIT;
                case "number": case "integer": case "numeric": return CTL_NUMERIC;
                case "decimal": return CTL_DECIMAL;
                case "currency": return CTL_CURRENCY;
                case "checkbox": return CTL_CHECKBOX;
                case "radio": return CTL_RADIO;
                case "select": return e.HasAttribute("multiple") ? CTL_SELECT_MULTIPLE : CTL_SELECT_SINGLE;
                case "dropdown": case "select-dropdown": return CTL_DD_SELECT;
                case "textarea": return CTL_TEXTAREA;
                case "htmlarea": return CTL_HTMLAREA;
                case "password": return CTL_PASSWORD;
                case "calendar": return CTL_CALENDAR;
                case "date": return CTL_DATE;
                case "time": return CTL_TIME;
                case "button": case "submit": case "reset": return CTL_BUTTON;
                case "hidden": return CTL_HIDDEN;
                default: return tag == "widget" ? CTL_NO : CTL_UNKNOWN;
            }
        }

        public static uint CtrlType(IntPtr h) { IElement e = Get(h); return e == null ? CTL_NO : CtrlType(e); }

        static bool IsText(uint t)
        {
            return t == CTL_EDIT || t == CTL_NUMERIC || t == CTL_DECIMAL || t == CTL_CURRENCY || t == CTL_TEXTAREA || t == CTL_HTMLAREA
                || t == CTL_PASSWORD || t == CTL_DATE || t == CTL_TIME || t == CTL_HIDDEN || t == CTL_UNKNOWN;
        }

        static bool IsSelect(uint t) { return t == CTL_SELECT_SINGLE || t == CTL_SELECT_MULTIPLE || t == CTL_DD_SELECT; }

        // Current text of a text-like control: what was set, else the markup's
        static string TextValue(Info i)
        {
            if (i.Value != null) return i.Value;
            return i.E.LocalName == "textarea" || CtrlType(i.E) == CTL_TEXTAREA ? i.E.TextContent : i.E.GetAttribute("value") ?? "";
        }

        static IEnumerable<IElement> Options(IElement e) { return e.Descendants<IElement>().Where(o => o.LocalName == "option"); }

        static string OptionValue(IElement o) { return o.GetAttribute("value") ?? o.TextContent; }

        static IElement CurrentOption(IElement e)
        {
            return Options(e).FirstOrDefault(o => (Of(o).State & CURRENT) != 0) ?? Options(e).FirstOrDefault(o => (Of(o).State & CHECKED) != 0);
        }

        public static object GetValue(IntPtr h)
        {
            Info i = InfoOf(h);
            if (i == null) return null;
            uint t = CtrlType(i.E);
            if (t == CTL_CHECKBOX || t == CTL_RADIO) return (i.State & CHECKED) != 0;
            if (IsSelect(t)) return SelectValue(i.E, t);
            if (!IsText(t)) return i.E.TextContent;
            string s = TextValue(i);
            if (t == CTL_NUMERIC)
            {
                int n; decimal d;
                if (s.Trim() == "") return null;
                if (int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
                if (decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return (int)d;
                return s;   // text that is no number stays text (and the edit is [invalid])
            }
            if (t == CTL_DECIMAL || t == CTL_CURRENCY)
            {
                decimal d;
                if (decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out d)) return d;
                // Empty, an edit or input has no value (the forms ask for one); a list cell that is the
                // editor by its style gives its text "", which the count lines read as not counted.
                return s.Trim() == "" && (i.E.LocalName == "input" || i.E.LocalName == "edit" || i.E.LocalName == "widget") ? null : s;
            }
            if ((t == CTL_DATE || t == CTL_TIME) && s == "") return null;
            return s;
        }

        // As HTMLayout gave it: a whole number as int, a multiple select as int[] of its checked
        // options (null when none).
        static object SelectValue(IElement e, uint t)
        {
            Func<string, object> num = s => { int n; return int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n) && n.ToString(CultureInfo.InvariantCulture) == s ? (object)n : s; };
            // A menu button with no item picked yet holds its markup's value.
            if (t != CTL_SELECT_MULTIPLE) { IElement o = CurrentOption(e); return o != null ? num(OptionValue(o)) : e.LocalName == "button" && e.HasAttribute("value") ? num(e.GetAttribute("value")) : null; }
            var values = Options(e).Where(o => (Of(o).State & CHECKED) != 0).Select(o => num(OptionValue(o))).ToList();
            if (values.Count == 0) return null;
            return values.All(v => v is int) ? (object)values.Cast<int>().ToArray() : string.Join(",", values);
        }

        /// <summary>
        /// An empty select stands for a list of server records that the native program filled
        /// (owners, warehouses, employees...), whose ids are above 0: an id set into it, by the
        /// code or the user ("2", or "1,3" in a multiple one), becomes its option (as does a later
        /// id, while it holds only such options); so does a name (a place that Session.Transform named).
        /// </summary>
        public static void AddOptions(IntPtr h, string value)
        {
            IElement e = Get(h);
            if (e == null || value == null || !IsSelect(CtrlType(e)) || Options(e).Any(o => !addedOptions.Contains(o)))
                return;
            int id;
            decimal number;
            foreach (string one in (CtrlType(e) == CTL_SELECT_MULTIPLE ? value.Split(',') : new[] { value }).Where(x => int.TryParse(x, out id) && id > 0 && id.ToString() == x || x.Trim() != "" && !decimal.TryParse(x, out number)))
            {
                if (Options(e).Any(o => OptionValue(o) == one))
                    continue;
                IElement option = e.Owner.CreateElement("option");
                option.SetAttribute("value", one);
                option.TextContent = one;
                e.AppendChild(option);
                addedOptions.Add(option);
            }
        }
        static readonly HashSet<IElement> addedOptions = new HashSet<IElement>(new RefEq());

        static string Format(object v, uint t)
        {
            if (v == null) return "";
            if (v is int[]) return string.Join(",", (int[])v);
            if (v is System.Collections.Generic.IEnumerable<int>) return string.Join(",", (System.Collections.Generic.IEnumerable<int>)v);
            if (v is DateTime) return ((DateTime)v).ToString(t == CTL_TIME ? "HH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (v is bool) return (bool)v ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static void SetValue(IntPtr h, object v)
        {
            Info i = InfoOf(h);
            if (i == null) return;
            uint t = CtrlType(i.E);
            if (t == CTL_CHECKBOX || t == CTL_RADIO)
            {
                string s = Format(v, t).ToLowerInvariant();
                bool on = v is bool ? (bool)v : s != "" && s != "0" && s != "false";
                if (on && t == CTL_RADIO && i.E.GetAttribute("name") != null)
                {
                    IElement top = i.E; while (top.ParentElement != null) top = top.ParentElement;
                    foreach (IElement r in top.Descendants<IElement>())
                        if (r != i.E && CtrlType(r) == CTL_RADIO && r.GetAttribute("name") == i.E.GetAttribute("name")) Of(r).State &= ~CHECKED;
                }
                i.State = on ? i.State | CHECKED : i.State & ~CHECKED;
            }
            else if (IsSelect(t))
            {
                string s = v == null ? null : Format(v, t);
                AddOptions(h, s);
                foreach (IElement o in Options(i.E))
                {
                    Info oi = Of(o);
                    bool on = s != null && (t == CTL_SELECT_MULTIPLE ? s.Split(',').Contains(OptionValue(o)) : OptionValue(o) == s);
                    oi.State = on ? oi.State | CURRENT | CHECKED : oi.State & ~(CURRENT | CHECKED);
                }
            }
            else if (IsText(t))
            {
                i.Value = Format(v, t);
                // A number edit given a number by the program is valid again (typed text is
                // checked by the `set` command).
                decimal number;
                if ((t == CTL_NUMERIC || t == CTL_DECIMAL || t == CTL_CURRENCY) && i.E.HasAttribute("invalid")
                    && (v == null || v is IConvertible && !(v is string) || decimal.TryParse(i.Value.Trim(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out number)))
                    i.E.RemoveAttribute("invalid");
            }
            else i.E.TextContent = Format(v, t);
        }

        // ---- text and the screen ----

        public static string GetText(IntPtr h)
        {
            Info i = InfoOf(h);
            if (i == null) return null;
            return IsText(CtrlType(i.E)) ? TextValue(i) : i.E.TextContent;
        }

        public static void SetText(IntPtr h, string text)
        {
            Info i = InfoOf(h);
            if (i == null) return;
            if (IsText(CtrlType(i.E))) i.Value = text ?? "";
            else BlockText(i.E, text ?? "");
        }

        // HTMLayout holds the text given to a div (a block of blocks) as a <text> run.
        static void BlockText(IElement e, string text)
        {
            e.TextContent = text;
            if (e.LocalName == "div") TextRuns(e);
        }

        static string StateText(uint bits)
        {
            var names = new List<string>();
            for (int b = 0; b < StateNames.Length; b++) if ((bits & (1u << b)) != 0) names.Add(StateNames[b]);
            return string.Join(" ", names);
        }

        // Outer HTML of h with current values (value="...") and states (state="..."; it replaces checked/selected attributes)
        public static string Show(IntPtr h)
        {
            IElement e = Get(h);
            if (e == null) return "";
            var copy = (IElement)e.Clone(true);
            var from = new List<IElement> { e }; from.AddRange(e.Descendants<IElement>());
            var to = new List<IElement> { copy }; to.AddRange(copy.Descendants<IElement>());
            for (int k = 0; k < from.Count && k < to.Count; k++)
            {
                Info i = Of(from[k]);
                uint t = CtrlType(i.E);
                if (t == CTL_CHECKBOX || t == CTL_RADIO) to[k].RemoveAttribute("checked");
                if (i.E.LocalName == "option") to[k].RemoveAttribute("selected");
                if (i.State != 0) to[k].SetAttribute("state", StateText(i.State));
                if (IsSelect(t)) { object v = GetValue(i.H); if (v != null) to[k].SetAttribute("value", Format(v, t)); }
                else if (IsText(t) && i.Value != null)
                {
                    if (i.E.LocalName == "textarea") to[k].TextContent = i.Value;
                    else to[k].SetAttribute("value", i.Value);
                }
            }
            return copy.OuterHtml;
        }

        // ---- tree edits ----

        static void InsertAt(IElement parent, IElement child, int index)
        {
            if (child.Parent != null) child.Parent.RemoveChild(child);
            var kids = parent.Children;
            if (index < 0 || index >= kids.Length) parent.AppendChild(child);
            else parent.InsertBefore(child, kids[index]);
        }

        static void Detach(IElement e) { if (e != null && e.Parent != null) e.Parent.RemoveChild(e); }

        // HTMLayout keeps the text runs of an element that holds elements too as <text> elements.
        static void TextRuns(IElement e)
        {
            foreach (INode n in e.ChildNodes.Where(n => n.NodeType == NodeType.Text && n.TextContent.Trim() != "").ToList())
            {
                IElement text = e.Owner.CreateElement("text");
                e.ReplaceChild(text, n);
                text.AppendChild(n);
            }
        }

        // An option's caption is its first child, a <text> (empty in an option being edited that has none).
        static IElement Caption(IElement e)
        {
            if (e == null || e.LocalName != "option") return e;
            TextRuns(e);
            if (e.HasAttribute("edit") && e.Children.Length == 0) e.AppendChild(e.Owner.CreateElement("text"));
            return e;
        }

        static void SetHtml(IElement e, string html, int where)
        {
            IElement parent = where >= 3 ? e.ParentElement : e;
            if (parent == null) return;
            INode[] nodes = Fragment(html, parent);
            switch (where)
            {
                case 0:
                    while (e.FirstChild != null) e.RemoveChild(e.FirstChild);
                    foreach (INode n in nodes) e.AppendChild(n);
                    break;
                case 1: { INode first = e.FirstChild; foreach (INode n in nodes) e.InsertBefore(n, first); break; }
                case 2: foreach (INode n in nodes) e.AppendChild(n); break;
                case 3: foreach (INode n in nodes) parent.InsertBefore(n, e); parent.RemoveChild(e); break;
                case 4: foreach (INode n in nodes) parent.InsertBefore(n, e); break;
                case 5: { INode next = e.NextSibling; foreach (INode n in nodes) parent.InsertBefore(n, next); break; }
            }
        }

        static List<KeyValuePair<string, string>> Styles(IElement e)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (string part in (e.GetAttribute("style") ?? "").Split(';'))
            {
                int c = part.IndexOf(':');
                if (c > 0) list.Add(new KeyValuePair<string, string>(part.Substring(0, c).Trim().ToLowerInvariant(), part.Substring(c + 1).Trim()));
            }
            return list;
        }

        /// <summary>
        /// Reads only the element's own inline style attribute, so a property that comes from a
        /// style sheet gives null in this stub, whereas HTMLayout resolves style properties such as
        /// behavior and display through its style sheets. As a result, CtrlType and IsVisible see
        /// only inline styles here.
        /// </summary>
        static string GetStyle(IElement e, string name)
        {
            name = name.ToLowerInvariant();
            foreach (var p in Styles(e)) if (p.Key == name) return name.EndsWith("color") ? Colour(p.Value) : p.Value;
            return null;
        }

        // HTMLayout gives a colour back as #rrggbb, whatever name it was set with.
        static string Colour(string v)
        {
            var c = System.Drawing.Color.FromName(v);
            return c.IsKnownColor ? string.Format("#{0:x2}{1:x2}{2:x2}", c.R, c.G, c.B) : v;
        }

        static void SetStyle(IElement e, string name, string val)
        {
            // No name: all the element's own styles go.
            if (name == null) { e.RemoveAttribute("style"); return; }
            name = name.ToLowerInvariant();
            var list = Styles(e).Where(p => p.Key != name).ToList();
            if (val != null) list.Add(new KeyValuePair<string, string>(name, val));
            if (list.Count == 0) e.RemoveAttribute("style");
            else e.SetAttribute("style", string.Join("; ", list.Select(p => p.Key + ": " + p.Value)));
        }

        public static bool IsEnabled(IElement e)
        {
            for (; e != null; e = e.ParentElement) if ((Of(e).State & DISABLED) != 0) return false;
            return true;
        }

        static bool IsVisible(IElement e)
        {
            for (; e != null; e = e.ParentElement)
                if (e.HasAttribute("hidden") || (GetStyle(e, "display") ?? "").Trim().ToLowerInvariant() == "none") return false;
            return true;
        }
    }
}
