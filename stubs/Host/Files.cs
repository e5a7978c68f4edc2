// Part of the stand-in host: file dialogs, list exports and PDF printing (shared/HOST.md, last section).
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
    public static class Files
    {
        [return: MarshalAs(UnmanagedType.I1)] delegate bool ExportFn(IntPtr self, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool fromUI);
        [return: MarshalAs(UnmanagedType.I1)] delegate bool PdfPrintFn(IntPtr file, IntPtr printer);

        static readonly Queue<string> answers = new Queue<string>();

        /// <summary>
        /// The typed command `file PATH`: the answer to the next file dialog.
        /// </summary>
        public static void Answer(string path)
        {
            answers.Enqueue(path);
        }

        /// <summary>
        /// The next file dialog's answer; null (cancelled) when none was given.
        /// </summary>
        public static string Next()
        {
            return answers.Count == 0 ? null : answers.Dequeue();
        }

        public static void Register()
        {
            // A PDF sent to a printer (a device): the stand-in prints what it was handed.
            Native.Icall("CommonUtil.Utils::PDFPrint", new PdfPrintFn((file, printer) =>
            {
                Shell.Print("PRINT " + (string)Native.Obj(printer) + " " + (string)Native.Obj(file));
                return true;
            }));
            Native.Icall("Htmlayout.Window::ExportListView", new ExportFn((self, sel, fromUI) =>
            {
                // The line that the earlier stand-in printed for this call stays (tests read it).
                Shell.Print("HOST Htmlayout.Window::ExportListView");
                var root = Shell.H((Window)Native.Obj(self));
                var table = Dom.FindFirst(root, (string)Native.Obj(sel));
                return table != IntPtr.Zero && Export(Dom.Get(table), Next());
            }));
        }

        /// <summary>
        /// What the native list export did: the list's rows, header first, as CSV to the file
        /// chosen (else a temporary one); prints EXPORT with the file and the number of rows.
        /// </summary>
        public static bool Export(IElement table, string path)
        {
            path = path ?? Path.Combine(Path.GetTempPath(), "wms-export-" + Guid.NewGuid().ToString("N") + ".csv");
            var rows = table.Children.Where(c => c.LocalName == "tr").ToList();
            var csv = new StringBuilder();
            foreach (var tr in rows)
                csv.AppendLine(string.Join(",", tr.Children.Where(c => c.LocalName == "td" || c.LocalName == "th")
                    .Select(c => Quote(Dom.GetValue(Dom.Handle(c)) as string ?? c.TextContent))));
            File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
            var header = rows.Count > 0 && rows[0].Children.Any(c => c.LocalName == "th") ? 1 : 0;
            Shell.Print("EXPORT " + path + " " + (rows.Count - header));
            return true;
        }

        static string Quote(string s)
        {
            s = s ?? "";
            return s.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }
    }
}
