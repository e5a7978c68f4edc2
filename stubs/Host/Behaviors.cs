// Part of the stand-in host: the element behaviors that Element.Xcall reaches (bind, refresh,
// attach, unselect_all, import, ...) and the row binding of Element.Bind, over the DOM of Dom.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using AngleSharp.Dom;
using Htmlayout;
using RaldeRix.Model;

namespace Host
{
    public static class Behaviors
    {
        // What a list was bound with, for "refresh".
        class Source
        {
            public string Command;
            public object[] Args = new object[0];
            public bool Options;   // filled by bind_select / bind_tree
        }

        static readonly Dictionary<IElement, Source> sources = new Dictionary<IElement, Source>();
        static readonly HashSet<IElement> viewItems = new HashSet<IElement>();
        const uint Selected = (uint)(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT);

        public static object Xcall(IntPtr h, string method, object[] ps)
        {
            ps = ps ?? new object[0];
            var e = Dom.Get(h);
            try
            {
                switch (method)
                {
                    case "bind_list" when e.LocalName == "menu":
                        BindMenu(e, (string)ps[0], ps.Skip(1).ToArray());
                        return null;
                    case "bind":
                    case "bind2":
                    case "page_bind":
                    case "page_bind2":
                    case "bind_list":
                        // bind2 and page_bind2 take the list's header maps (column titles) before the server's arguments.
                        sources[e] = new Source { Command = (string)ps[0], Args = ps.Skip(1).SkipWhile(p => method.EndsWith("2") && p is System.Collections.IDictionary).ToArray() };
                        Bind(e, sources[e]);
                        return null;
                    case "attach":
                    case "attach2":
                        sources[e] = new Source { Command = (string)ps[0] };
                        return null;
                    case "refresh":
                        Source source;
                        if (!sources.TryGetValue(e, out source))
                            return null;
                        // A menu's refresh argument (-2) closes it; its items reload with their own arguments.
                        if (ps.Length > 0 && e.LocalName != "menu")
                            source.Args = ps;
                        if (e.LocalName == "menu")
                            BindMenu(e, source.Command, source.Args);
                        else if (source.Options)
                            BindSelect(e, new object[] { source.Command }.Concat(source.Args).ToArray());
                        else
                            Bind(e, source);
                        return null;
                    case "bind_select":
                    case "bind_tree":
                        sources[e] = new Source { Command = (string)ps[0], Args = ps.Skip(1).ToArray(), Options = true };
                        BindSelect(e, ps);
                        return null;
                    case "insert":
                    case "update":
                        int affected, insertId;
                        var fields = Inputs(e, method == "insert" ? "not_insert" : "not_update");
                        Server.Exec(Server.Remote, (string)ps[0], ps.Skip(1).Concat(new object[] { fields }).ToArray(), out affected, out insertId);
                        return new Dictionary<string, object> { { "code", 0 }, { "insert_id", insertId } };
                    case "ReOpen":
                        // The main frame's: the screen named ps[0] opens anew, with ps[1] as its arguments.
                        Shell.Print("REOPEN " + ps[0] + " " + Shell.Json(ps.Length > 1 ? ps[1] : null));
                        var open = Shell.Named((string)ps[0]);
                        if (open != null)
                            Shell.Close(open, Window.IDCANCEL);
                        Shell.Open((string)ps[0], ps.Length > 1 ? ps[1] : null);
                        return null;
                    case "load":
                        // A select widget that lists server records itself (its src names the
                        // command): first column the value, second the text, the rest as data-NAME;
                        // the first becomes current and its text the caption.
                        if (e.GetAttribute("src") == null)
                            goto default;
                        BindSelect(e, new object[] { e.GetAttribute("src") });
                        var options = e.QuerySelectorAll("option").ToList();
                        if (options.Count > 0)
                        {
                            Dom.SetValue(Dom.Handle(e), options[0].GetAttribute("value"));
                            var caption = e.QuerySelector("caption");
                            if (caption != null)
                                caption.TextContent = options[0].TextContent;
                        }
                        return null;
                    case "row_template":
                        // A new row from the template that the list names in its row_template
                        // attribute; else an empty row, a cell for each column of its header.
                        var template = Dom.Get(Dom.FindFirst(Dom.Handle(e.Owner.DocumentElement), e.GetAttribute("row_template") ?? ""));
                        if (template != null)
                            return new Htmlayout.Element(Dom.Handle((IElement)template.Clone(true)));
                        var row = e.Owner.CreateElement("tr");
                        var head = e.Children.Where(c => c.LocalName == "tr").Take(FixedRows(e)).LastOrDefault();
                        foreach (var f in head == null ? new List<string>() : head.Children.Select(c => c.GetAttribute("field")).Where(f => f != null))
                        {
                            var cell = e.Owner.CreateElement("td");
                            cell.SetAttribute("field", f);
                            row.AppendChild(cell);
                        }
                        return new Htmlayout.Element(Dom.Handle(row));
                    case "unselect_all":
                        foreach (var tr in Rows(e))
                            Dom.SetState(Dom.Handle(tr), 0, Selected);
                        return null;
                    case "selectAll":
                    case "select_all":
                        foreach (var tr in Rows(e))
                            Dom.SetState(Dom.Handle(tr), (uint)ElementState.STATE_CHECKED, 0);
                        return null;
                    case "import":
                        // The file chosen (read as CSV) goes to the server under the import's code,
                        // after the caller's arguments; the rows it took are the count returned.
                        var file = Files.Next();
                        Shell.Print("FILE " + (file ?? "(cancelled)"));
                        if (file == null)
                            return 0;
                        int count, id;
                        Server.Exec(Server.Remote, e.GetAttribute("import_code"), ps.Concat(new object[] { Shell.Json(Files.ReadCsv(file)) }).ToArray(), out count, out id);
                        return count;
                    default:
                        // video, paging...: no device or pager here; nothing done.
                        Shell.Print("XCALL " + method + " " + Shell.Json(ps));
                        return null;
                }
            }
            catch (DbException ex)
            {
                return new Dictionary<string, object> { { "code", ex.Code }, { "error", ex.Message } };
            }
        }

        /// <summary>
        /// A list, select or menu whose view names its server command in src (a command name; its
        /// arguments as a JSON array in args) loads when its view opens, and again on refresh,
        /// after the options or items that the view gives it (no flag, all...). A select widget
        /// with a caption loads when the code calls its load.
        /// </summary>
        public static void LoadSources(IntPtr root)
        {
            foreach (var e in Dom.Get(root).QuerySelectorAll("table[src],select[src],menu[src],widget[src],div[src],button[src]").Where(x => System.Text.RegularExpressions.Regex.IsMatch(x.GetAttribute("src"), "^[a-z][a-z0-9_]*$") && x.QuerySelector("caption") == null).ToList())
            {
                var args = e.GetAttribute("args") == null ? new object[0] : ((List<object>)CommonUtil.JSON.Decode(e.GetAttribute("args"))).ToArray();
                sources[e] = new Source { Command = e.GetAttribute("src"), Args = args, Options = e.LocalName != "table" };
                viewItems.UnionWith(e.QuerySelectorAll("option,li"));
                Xcall(Dom.Handle(e), "refresh", null);
            }
        }

        static int FixedRows(IElement table)
        {
            int n;
            if (int.TryParse(table.GetAttribute("fixedrows"), out n))
                return n;
            var first = table.Children.FirstOrDefault(c => c.LocalName == "tr");
            return first != null && first.Children.Any(c => c.LocalName == "th") ? 1 : 0;
        }

        static IEnumerable<IElement> Rows(IElement table)
        {
            return table.Children.Where(c => c.LocalName == "tr").Skip(FixedRows(table)).ToList();
        }

        static bool IsList(IElement e)
        {
            return e.LocalName == "table" || e.Children.Any(c => c.LocalName == "tr");
        }

        static void Bind(IElement e, Source source)
        {
            if (!IsList(e))
            {
                // A form bound to a record keeps its id as rec_id, as a list row does.
                BindRow(e, Server.Row(Server.Remote, source.Command, source.Args), "rec_id");
                return;
            }
            var rows = Server.Rows(Server.Remote, null, source.Command, source.Args);
            var header = e.Children.Where(c => c.LocalName == "tr").Take(FixedRows(e)).LastOrDefault();
            var columns = header == null ? new List<string>() : header.Children.Select(c => c.GetAttribute("field")).Where(f => f != null).ToList();
            // A header cell marked editor="TYPE" (or edit="TYPE") makes that column's cells edits of
            // TYPE (or a select), holding the row's value, as the list's editable columns did.
            var editors = header == null ? new Dictionary<string, string>() : header.Children.Where(c => c.GetAttribute("field") != null && (c.HasAttribute("editor") || c.HasAttribute("edit")))
                .ToDictionary(c => c.GetAttribute("field"), c => c.GetAttribute("editor") ?? c.GetAttribute("edit"));
            foreach (var tr in Rows(e))
                tr.Remove();
            // A list whose view names a row template (template="SELECTOR", or the row_template that
            // the code sets) gets rows cloned from it, their [field] controls filled, as the native
            // list did for rows with editors.
            var named = e.GetAttribute("template") ?? e.GetAttribute("row_template");
            var proto = named == null ? null : e.Owner.QuerySelector(named);
            foreach (var row in rows)
            {
                if (proto != null)
                {
                    var copy = (IElement)proto.Clone(true);
                    object key;
                    if (row.TryGetValue("rec_id", out key) || row.Count > 0 && (key = row.First().Value) != null)
                        copy.SetAttribute("rec_id", Convert.ToString(key));
                    e.AppendChild(copy);
                    BindRow(copy, row, null);
                    continue;
                }
                var tr = e.Owner.CreateElement("tr");
                var names = columns.Count > 0 ? columns : row.Keys.ToList();
                object id;
                if (row.TryGetValue("rec_id", out id) || row.Count > 0 && (id = row.First().Value) != null)
                    tr.SetAttribute("rec_id", Convert.ToString(id));
                // Every value of the row rides on it as data-NAME (Element.GetData), rec_id too.
                foreach (var key in row.Keys)
                    tr.SetAttribute("data-" + key.ToLowerInvariant(), Convert.ToString(row[key]));
                var edits = new List<KeyValuePair<IElement, object>>();
                foreach (var name in names)
                {
                    var td = e.Owner.CreateElement("td");
                    object v;
                    string editor;
                    if (editors.TryGetValue(name, out editor))
                    {
                        var edit = e.Owner.CreateElement(editor == "select" ? "select" : "edit");
                        if (editor != "select")
                            edit.SetAttribute("type", editor);
                        edit.SetAttribute("field", name);
                        td.AppendChild(edit);
                        tr.AppendChild(td);
                        edits.Add(new KeyValuePair<IElement, object>(edit, row.TryGetValue(name, out v) ? v : null));
                        continue;
                    }
                    var text = row.TryGetValue(name, out v) && v != null ? Convert.ToString(v) : "";
                    // A header cell that holds a control marked [cell] (an edit, a check box):
                    // each row's cell gets a copy of it, holding the row's value.
                    var th = header == null ? null : header.Children.FirstOrDefault(c => c.GetAttribute("field") == name);
                    var template = th == null ? null : th.QuerySelector("[cell]");
                    if (template != null)
                    {
                        var control = (IElement)template.Clone(true);
                        control.RemoveAttribute("cell");
                        td.AppendChild(control);
                        tr.AppendChild(td);
                        Dom.SetValue(Dom.Handle(control), v);
                        continue;
                    }
                    // A column whose header names a control (cell="edit" / "checkbox") holds that
                    // control with the value, as the list's cell template did.
                    var cell = header?.Children.FirstOrDefault(c => c.GetAttribute("field") == name)?.GetAttribute("cell");
                    if (cell != null)
                    {
                        var ctl = e.Owner.CreateElement(cell == "checkbox" ? "input" : cell);
                        ctl.SetAttribute("field", name);
                        if (cell == "checkbox") { ctl.SetAttribute("type", "checkbox"); if (text == "1" || text == "true") ctl.SetAttribute("checked", ""); }
                        else ctl.SetAttribute("value", text);
                        td.AppendChild(ctl);
                    }
                    else
                    {
                        td.SetAttribute("field", name);
                        td.TextContent = text;
                    }
                    tr.AppendChild(td);
                }
                e.AppendChild(tr);
                foreach (var edit in edits)
                    Dom.SetValue(Dom.Handle(edit.Key), edit.Value);
            }
        }

        /// <summary>
        /// A menu's items from a command's rows: one li a row, the first column its value, a
        /// span[field] a column its text.
        /// </summary>
        static void BindMenu(IElement e, string command, object[] args)
        {
            sources[e] = new Source { Command = command, Args = args };
            foreach (var li in e.Children.Where(c => c.LocalName == "li" && !viewItems.Contains(c)).ToList())
                li.Remove();
            foreach (var row in Server.Rows(Server.Remote, null, command, args))
            {
                var li = e.Owner.CreateElement("li");
                li.SetAttribute("value", Convert.ToString(row.Values.Take(row.Count).FirstOrDefault()));
                foreach (var key in row.Keys.ToList())
                {
                    var span = e.Owner.CreateElement("span");
                    span.SetAttribute("field", key);
                    span.TextContent = Convert.ToString(row[key]);
                    li.AppendChild(span);
                }
                e.AppendChild(li);
            }
        }

        /// <summary>
        /// Options from a command's rows: the first column is the value, the second the text, the
        /// rest as data-NAME.
        /// </summary>
        static void BindSelect(IElement e, object[] ps)
        {
            var command = ps.Length > 0 ? ps[0] as string : null;
            if (command == null)
                return;
            var holder = e.QuerySelector("popup") ?? e;
            // The value the select held stays chosen when its option comes in.
            var held = Dom.GetValue(Dom.Handle(e));
            foreach (var option in holder.Children.Where(c => c.LocalName == "option" && !viewItems.Contains(c)).ToList())
                option.Remove();
            foreach (var row in Server.Rows(Server.Remote, null, command, ps.Skip(1).ToArray()))
            {
                var values = row.Values.Take(row.Count).ToList();
                var option = e.Owner.CreateElement("option");
                option.SetAttribute("value", Convert.ToString(values.FirstOrDefault()));
                option.TextContent = Convert.ToString(values.Count > 1 ? values[1] : values.FirstOrDefault());
                foreach (var key in row.Keys.Skip(2))
                    option.SetAttribute("data-" + key.ToLowerInvariant(), Convert.ToString(row[key]));
                holder.AppendChild(option);
            }
            if (held != null && holder.Children.Any(o => o.LocalName == "option" && o.GetAttribute("value") == Convert.ToString(held)))
                Dom.SetValue(Dom.Handle(e), held);
        }

        static Dictionary<string, object> Inputs(IElement e, string skip)
        {
            var fields = new Dictionary<string, object>();
            foreach (var x in e.QuerySelectorAll("[field]").Where(x => !x.HasAttribute(skip)))
                fields[x.GetAttribute("field")] = Dom.GetValue(Dom.Handle(x));
            return fields;
        }

        /// <summary>
        /// The row's values go into the element's [field] descendants (and itself), matched by
        /// name whatever the case.
        /// </summary>
        public static void BindRow(IElement e, IDictionary<string, object> row, string recIdKey)
        {
            if (row == null)
                return;
            var values = new Dictionary<string, object>(row, StringComparer.OrdinalIgnoreCase);
            object v;
            if (recIdKey != null && values.TryGetValue(recIdKey, out v))
                e.SetAttribute("rec_id", Convert.ToString(v));
            // The bound element keeps, as a list row does, every value as data-NAME.
            foreach (var key in row.Keys)
                e.SetAttribute("data-" + key.ToLowerInvariant(), Convert.ToString(row[key]));
            foreach (var x in new[] { e }.Concat(e.QuerySelectorAll("[field]")))
            {
                var field = x.GetAttribute("field");
                if (field != null && values.TryGetValue(field, out v))
                    Dom.SetValue(Dom.Handle(x), v);
            }
        }

        public static void Bind1(IntPtr h, string rowJson, string recIdKey)
        {
            BindRow(Dom.Get(h), (IDictionary<string, object>)CommonUtil.JSON.Decode(rowJson), recIdKey);
        }

        public static void Bind2(IntPtr h, string sql, string psJson)
        {
            var ps = CommonUtil.JSON.Decode(psJson);
            var args = ps is List<object> ? ((List<object>)ps).ToArray() : new[] { ps };
            BindRow(Dom.Get(h), Server.Row(Server.Remote, sql, args), null);
        }
    }
}
