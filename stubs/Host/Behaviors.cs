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
        }

        static readonly Dictionary<IElement, Source> sources = new Dictionary<IElement, Source>();
        const uint Selected = (uint)(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT);

        public static object Xcall(IntPtr h, string method, object[] ps)
        {
            ps = ps ?? new object[0];
            var e = Dom.Get(h);
            try
            {
                switch (method)
                {
                    case "bind":
                    case "bind2":
                    case "page_bind":
                    case "page_bind2":
                    case "bind_list":
                        sources[e] = new Source { Command = (string)ps[0], Args = ps.Skip(1).ToArray() };
                        Bind(e, sources[e]);
                        return null;
                    case "attach":
                        sources[e] = new Source { Command = (string)ps[0] };
                        return null;
                    case "refresh":
                        Source source;
                        if (!sources.TryGetValue(e, out source))
                            return null;
                        if (ps.Length > 0)
                            source.Args = ps;
                        Bind(e, source);
                        return null;
                    case "bind_select":
                    case "bind_tree":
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
                    case "unselect_all":
                        foreach (var tr in Rows(e))
                            Dom.SetState(Dom.Handle(tr), 0, Selected);
                        return null;
                    case "selectAll":
                    case "select_all":
                        foreach (var tr in Rows(e))
                            Dom.SetState(Dom.Handle(tr), (uint)ElementState.STATE_CHECKED, 0);
                        return null;
                    default:
                        // import, video, paging...: no file, device or pager here; nothing done.
                        Shell.Print("XCALL " + method + " " + Shell.Json(ps));
                        return method == "import" ? (object)0 : null;
                }
            }
            catch (DbException ex)
            {
                return new Dictionary<string, object> { { "code", ex.Code }, { "error", ex.Message } };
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
                BindRow(e, Server.Row(Server.Remote, source.Command, source.Args), null);
                return;
            }
            var rows = Server.Rows(Server.Remote, null, source.Command, source.Args);
            var header = e.Children.Where(c => c.LocalName == "tr").Take(FixedRows(e)).LastOrDefault();
            var columns = header == null ? new List<string>() : header.Children.Select(c => c.GetAttribute("field")).Where(f => f != null).ToList();
            foreach (var tr in Rows(e))
                tr.Remove();
            foreach (var row in rows)
            {
                var tr = e.Owner.CreateElement("tr");
                var names = columns.Count > 0 ? columns : row.Keys.ToList();
                object id;
                if (row.TryGetValue("rec_id", out id) || row.Count > 0 && (id = row.First().Value) != null)
                    tr.SetAttribute("rec_id", Convert.ToString(id));
                // The values that no column shows ride on the row as data-NAME (Element.GetData).
                foreach (var key in row.Keys.Where(k => !names.Contains(k, StringComparer.OrdinalIgnoreCase) && k != "rec_id"))
                    tr.SetAttribute("data-" + key.ToLowerInvariant(), Convert.ToString(row[key]));
                foreach (var name in names)
                {
                    var td = e.Owner.CreateElement("td");
                    object v;
                    var text = row.TryGetValue(name, out v) && v != null ? Convert.ToString(v) : "";
                    // A column whose header is marked `edit` holds an edit box (td > edit[field]), as the
                    // native list made for editable columns.
                    var th = header == null ? null : header.Children.FirstOrDefault(c => c.GetAttribute("field") == name);
                    if (th != null && th.HasAttribute("edit"))
                    {
                        var edit = e.Owner.CreateElement("edit");
                        edit.SetAttribute("field", name);
                        td.AppendChild(edit);
                        tr.AppendChild(td);
                        Dom.SetValue(Dom.Handle(edit), text);
                        continue;
                    }
                    td.SetAttribute("field", name);
                    td.TextContent = text;
                    tr.AppendChild(td);
                }
                e.AppendChild(tr);
            }
        }

        /// <summary>
        /// Options from a command's rows: the first column is the value, the second the text.
        /// </summary>
        static void BindSelect(IElement e, object[] ps)
        {
            var command = ps.Length > 0 ? ps[0] as string : null;
            if (command == null)
                return;
            var holder = e.QuerySelector("popup") ?? e;
            foreach (var option in holder.Children.Where(c => c.LocalName == "option").ToList())
                option.Remove();
            foreach (var row in Server.Rows(Server.Remote, null, command, ps.Skip(1).ToArray()))
            {
                var values = row.Values.Take(row.Count).ToList();
                var option = e.Owner.CreateElement("option");
                option.SetAttribute("value", Convert.ToString(values.FirstOrDefault()));
                option.TextContent = Convert.ToString(values.Count > 1 ? values[1] : values.FirstOrDefault());
                holder.AppendChild(option);
            }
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
            // A table row alone keeps, as a list row does, the values that no field shows as data-NAME.
            if (e.LocalName == "tr")
                foreach (var key in row.Keys.Where(k => !k.Equals("rec_id", StringComparison.OrdinalIgnoreCase) && !e.QuerySelectorAll("[field]").Any(x => k.Equals(x.GetAttribute("field"), StringComparison.OrdinalIgnoreCase))))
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
