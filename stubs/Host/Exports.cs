// Part of the stand-in host: the file dialogs and list exports that the native program did.
// A file dialog is answered from the typed command `file PATH` (none given: cancelled); a list
// export writes the table's rows, header first, as CSV to the file given (else a temporary one)
// and prints `EXPORT <file> <rows>`.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using AngleSharp.Dom;
using Htmlayout;

namespace Host
{
    public static class Exports
    {
        [return: MarshalAs(UnmanagedType.I1)] delegate bool ExportListFn(IntPtr self, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool fromUI);

        static readonly Queue<string> files = new Queue<string>();

        /// <summary>
        /// `file PATH`: the answer to the next file dialog.
        /// </summary>
        public static void File(string path)
        {
            files.Enqueue(path);
        }

        /// <summary>
        /// The path the next file dialog answers, or null (cancelled).
        /// </summary>
        public static string NextFile()
        {
            return files.Count == 0 ? null : files.Dequeue();
        }

        delegate IntPtr OpenFileFn(IntPtr hwnd, IntPtr filter);

        public static void Register()
        {
            Native.Icall("CommonUtil.Utils::GetOpenFile", new OpenFileFn((hwnd, filter) => Native.Ptr(NextFile())));
            Native.Icall("Htmlayout.Window::ExportListView", new ExportListFn((self, sel, fromUI) =>
            {
                // The call is still noted as before (HOST), then the export's result is printed.
                Shell.Print("HOST Htmlayout.Window::ExportListView");
                var window = (Window)Native.Obj(self);
                var table = Dom.Get(Dom.FindFirst(Shell.H(window), (string)Native.Obj(sel)));
                return table != null && ExportTable(table);
            }));
        }

        static bool ExportTable(IElement table)
        {
            var rows = table.Children.Where(c => c.LocalName == "tr").ToList();
            var header = rows.FirstOrDefault(r => r.Children.Any(c => c.LocalName == "th"));
            var data = rows.Where(r => r != header).ToList();
            var path = NextFile() ?? Path.Combine(Path.GetTempPath(), "wms-export-" + Guid.NewGuid().ToString("N") + ".csv");
            var csv = new StringBuilder();
            if (header != null)
                csv.AppendLine(Line(header));
            foreach (var tr in data)
                csv.AppendLine(Line(tr));
            System.IO.File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
            Shell.Print("EXPORT " + path + " " + data.Count);
            return true;
        }

        static string Line(IElement tr)
        {
            return string.Join(",", tr.Children.Where(c => c.LocalName == "td" || c.LocalName == "th").Select(c => Cell(c)));
        }

        static string Cell(IElement cell)
        {
            var v = Convert.ToString(Dom.GetValue(Dom.Handle(cell.QuerySelector("[field]") ?? cell)) ?? cell.TextContent).Trim();
            return v.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
        }
    }
}
