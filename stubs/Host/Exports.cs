// Part of the stand-in host: what the native program did with files for the screens (HOST.md,
// last section). File dialogs are answered from the typed command `file PATH`; list exports
// write the rows as CSV, header first, to the file given (else a temporary one) and print
// `EXPORT <file> <rows>` after the HOST line that names the service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AngleSharp.Dom;
using Htmlayout;

namespace Host
{
    public static class Exports
    {
        delegate IntPtr OpenFileFn(IntPtr hwnd, IntPtr filter);
        [return: MarshalAs(UnmanagedType.I1)] delegate bool ExportListFn(IntPtr self, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool fromUI);
        [return: MarshalAs(UnmanagedType.I1)] delegate bool ExportSqlFn(IntPtr self, IntPtr sql, [MarshalAs(UnmanagedType.I1)] bool selectField, IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3);

        /// <summary>The answers to the next file dialogs (`file PATH`).</summary>
        public static readonly Queue<string> Files = new Queue<string>();

        static string S(IntPtr p) { return (string)Native.Obj(p); }

        public static void Register()
        {
            Native.Icall("CommonUtil.Utils::GetOpenFile", new OpenFileFn((hwnd, filter) => Native.Ptr(Files.Count > 0 ? Files.Dequeue() : null)));
            Native.Icall("Htmlayout.Window::ExportListView", new ExportListFn((self, sel, fromUI) =>
            {
                Shell.Print("HOST Htmlayout.Window::ExportListView");
                var table = Dom.Get(Dom.FindFirst(Shell.H((Window)Native.Obj(self)), S(sel)));
                if (table == null)
                    return false;
                var lines = table.Children.Where(c => c.LocalName == "tr")
                    .Select(tr => tr.Children.Where(c => c.LocalName == "th" || c.LocalName == "td").Select(c => c.TextContent.Trim()));
                return Write(lines.ToList());
            }));
            Native.Icall("Htmlayout.Window::ExportBySQL", new ExportSqlFn((self, sql, selectField, p0, p1, p2, p3) =>
            {
                Shell.Print("HOST Htmlayout.Window::ExportBySQL");
                var ps = new[] { p0, p1, p2, p3 }.Select(Native.Obj).Where(p => p != null).ToArray();
                var rows = Server.Rows(Server.Remote, null, S(sql), ps);
                var lines = new List<IEnumerable<string>>();
                if (rows.Count > 0)
                    lines.Add(rows[0].Keys);
                lines.AddRange(rows.Select(r => r.Values.Take(r.Count).Select(v => Convert.ToString(v))));
                return Write(lines);
            }));
        }

        static bool Write(List<IEnumerable<string>> lines)
        {
            var file = Files.Count > 0 ? Files.Dequeue() : Path.GetTempFileName();
            File.WriteAllLines(file, lines.Select(l => string.Join(",", l.Select(Csv))));
            Shell.Print("EXPORT " + file + " " + Math.Max(0, lines.Count - 1));
            return true;
        }

        static string Csv(string v)
        {
            return v.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
        }
    }
}
