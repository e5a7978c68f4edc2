// Part of the stand-in host: file dialogs, list exports and the Excel automation server of
// shared/HOST.md's last section. A file dialog is answered from the typed command `file PATH`
// (none given = cancelled); an export writes the rows, header first, as CSV to the file that
// `file` gave (else a temporary one) and prints EXPORT; Excel ("new:Excel.Application") is a
// stand-in that reads the opened file's cells from CSV.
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
        static readonly Queue<string> chosen = new Queue<string>();

        delegate IntPtr OpenFileFn(IntPtr hwnd, IntPtr filter);
        delegate IntPtr CreateObjectFn(IntPtr progid);
        [return: MarshalAs(UnmanagedType.I1)] delegate bool ExportListFn(IntPtr self, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool fromUI);
        [return: MarshalAs(UnmanagedType.I1)] delegate bool ExportSqlFn(IntPtr self, IntPtr sql, [MarshalAs(UnmanagedType.I1)] bool selectField, IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3);

        static string S(IntPtr p) { return (string)Native.Obj(p); }

        /// <summary>
        /// The typed command `file PATH`: the answer to the next file dialog.
        /// </summary>
        public static void Choose(string path)
        {
            chosen.Enqueue(path.Trim().Trim('"'));
        }

        static string Next()
        {
            return chosen.Count == 0 ? null : chosen.Dequeue();
        }

        public static void Register()
        {
            Native.Icall("CommonUtil.Utils::GetOpenFile", new OpenFileFn((hwnd, filter) =>
            {
                var file = Next();
                Shell.Print("FILE " + (file ?? "(cancelled)"));
                return Native.Ptr(file);
            }));
            Native.Icall("CommonUtil.DynamicScriptObject::InternalCreateObject", new CreateObjectFn(progid =>
                S(progid) == "new:Excel.Application" ? Marshal.GetIDispatchForObject(new ExcelApplication()) : IntPtr.Zero));
            // The call is noted (HOST) as before, then the export is written.
            Native.Icall("Htmlayout.Window::ExportListView", new ExportListFn((self, sel, fromUI) =>
            {
                Shell.Print("HOST Htmlayout.Window::ExportListView");
                var table = Dom.Get(Dom.FindFirst(Shell.H((Window)Native.Obj(self)), S(sel)));
                if (table == null)
                    return false;
                var rows = table.Children.Where(c => c.LocalName == "tr" && !c.HasAttribute("hidden"))
                    .Select(tr => tr.Children.Where(c => c.LocalName == "th" || c.LocalName == "td").Select(c => c.TextContent.Trim()).ToList()).ToList();
                Write(rows);
                return true;
            }));
            Native.Icall("Htmlayout.Window::ExportBySQL", new ExportSqlFn((self, sql, selectField, p0, p1, p2, p3) =>
            {
                Shell.Print("HOST Htmlayout.Window::ExportBySQL");
                var ps = new[] { p0, p1, p2, p3 }.Select(Native.Obj).Where(p => p != null).ToArray();
                var rs = Server.Rows(Server.Remote, null, S(sql), ps);
                var rows = new List<List<string>>();
                if (rs.Count > 0)
                    rows.Add(rs[0].Keys.ToList());
                foreach (var row in rs)
                    rows.Add(row.Values.Take(row.Count).Select(v => Convert.ToString(v)).ToList());
                Write(rows);
                return true;
            }));
        }

        // The rows (header first) as CSV, to the chosen file or a temporary one.
        static void Write(List<List<string>> rows)
        {
            var file = Next() ?? Path.Combine(Path.GetTempPath(), "wms-export-" + Guid.NewGuid().ToString("N") + ".csv");
            var sb = new StringBuilder();
            foreach (var row in rows)
                sb.AppendLine(string.Join(",", row.Select(v => v.IndexOfAny(new[] { ',', '"', '\n' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v)));
            File.WriteAllText(file, sb.ToString(), Encoding.UTF8);
            Shell.Print("EXPORT " + file + " " + Math.Max(0, rows.Count - 1));
        }

        /// <summary>
        /// One CSV line as its cells (quoted cells may hold commas and doubled quotes).
        /// </summary>
        public static List<string> SplitCsv(string line)
        {
            var cells = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                    else if (c == '"') quoted = false;
                    else cell.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { cells.Add(cell.ToString()); cell.Clear(); }
                else cell.Append(c);
            }
            cells.Add(cell.ToString());
            return cells;
        }
    }

    /// <summary>
    /// Excel's automation server as the import reads it: Workbooks.Open, the active sheet's used
    /// range and its cells (1-based), Quit. The workbook is read from CSV.
    /// </summary>
    public class ExcelApplication
    {
        List<List<string>> cells = new List<List<string>>();

        public bool DisplayAlerts { get; set; }
        public bool Visible { get; set; }
        public ExcelWorkbooks Workbooks { get { return new ExcelWorkbooks(this); } }
        public ExcelSheet ActiveSheet { get { return new ExcelSheet(this); } }
        public ExcelCells Cells { get { return new ExcelCells(this); } }

        internal void Load(string file)
        {
            cells = File.ReadAllLines(file).Select(Files.SplitCsv).ToList();
            Shell.Print("EXCEL OPEN " + file + " " + cells.Count);
        }

        internal int RowCount { get { return cells.Count; } }
        internal int ColumnCount { get { return cells.Count == 0 ? 0 : cells.Max(r => r.Count); } }

        internal ExcelCell Cell(int row, int column)
        {
            var value = row >= 1 && row <= cells.Count && column >= 1 && column <= cells[row - 1].Count ? cells[row - 1][column - 1] : "";
            return new ExcelCell { Value = value == "" ? null : value };
        }

        public void Quit()
        {
            Shell.Print("EXCEL QUIT");
        }

        public object Call(string member)
        {
            if (member == "Quit")
                Quit();
            return null;
        }
    }

    public class ExcelWorkbooks
    {
        readonly ExcelApplication app;
        public ExcelWorkbooks(ExcelApplication app) { this.app = app; }

        public void Open(string file, int updateLinks, bool readOnly)
        {
            app.Load(file);
        }
    }

    public class ExcelSheet
    {
        readonly ExcelApplication app;
        public ExcelSheet(ExcelApplication app) { this.app = app; }
        public ExcelRange UsedRange { get { return new ExcelRange { Rows = new ExcelCount { Count = app.RowCount }, Columns = new ExcelCount { Count = app.ColumnCount } }; } }
    }

    public class ExcelRange
    {
        public ExcelCount Rows { get; set; }
        public ExcelCount Columns { get; set; }
    }

    public class ExcelCount
    {
        public int Count { get; set; }
    }

    public class ExcelCells
    {
        readonly ExcelApplication app;
        public ExcelCells(ExcelApplication app) { this.app = app; }
        public ExcelCells Item { get { return this; } }
        [System.Runtime.CompilerServices.IndexerName("At")]
        public ExcelCell this[int row, int column] { get { return app.Cell(row, column); } }
    }

    public class ExcelCell
    {
        public object Value { get; set; }
    }
}
