// Part of the stand-in host: what the native program did with files and outside programs
// (README, Stand-ins): the file dialogs answered from the typed command `file PATH`,
// list export to CSV (an EXPORT line), image upload and paste, and the automation objects that
// DynamicScriptObject creates: Excel, whose stand-in reads the chosen file's cells as CSV.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Htmlayout;

namespace Host
{
    public static class Files
    {
        delegate IntPtr OpenFileFn(IntPtr hwnd, IntPtr filter);
        delegate IntPtr HwndFn(IntPtr hwnd);
        delegate IntPtr ProgIdFn(IntPtr progid);
        [return: MarshalAs(UnmanagedType.I1)] delegate bool ExportFn(IntPtr self, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool fromUI);
        delegate void SetCfgFn(IntPtr name, IntPtr value);
        delegate void ElementStrFn(IntPtr e, IntPtr s);
        [return: MarshalAs(UnmanagedType.I1)] delegate bool ExportSqlFn(IntPtr self, IntPtr sql, [MarshalAs(UnmanagedType.I1)] bool selectField, IntPtr p0, IntPtr p1, IntPtr p2, IntPtr p3);
        [return: MarshalAs(UnmanagedType.I1)] delegate bool DirFn(IntPtr dir);
        delegate IntPtr NoArgFn();

        // The folder where the host keeps the goods images it downloads.
        static string imageDir = Path.Combine(Path.GetTempPath(), "wms-images");

        static readonly Queue<string> answers = new Queue<string>();

        /// <summary>
        /// Settings that the code put into the host's settings cache (Cache.Config.Set): read back
        /// before the server's.
        /// </summary>
        public static readonly Dictionary<string, string> Settings = new Dictionary<string, string>();

        /// <summary>
        /// `file PATH`: the answer to the next file dialog.
        /// </summary>
        public static void Answer(string path)
        {
            answers.Enqueue(path);
        }

        // The next file dialog's answer; none given = cancelled.
        public static string Next()
        {
            return answers.Count == 0 ? null : answers.Dequeue();
        }

        static string S(IntPtr p) { return (string)Native.Obj(p); }

        public static void Register()
        {
            Native.Icall("CommonUtil.Utils::GetOpenFile", new OpenFileFn((hwnd, filter) =>
            {
                var file = Next();
                Shell.Print("FILE " + (file ?? "(cancelled)"));
                return Native.Ptr(file);
            }));
            Native.Icall("CommonUtil.Utils::ImageUpload", new HwndFn(hwnd =>
            {
                var path = Next();
                if (path == null)
                    return IntPtr.Zero;
                Shell.Print("HOST ImageUpload " + path);
                return Native.Ptr(new Uri(Path.GetFullPath(path)).AbsoluteUri);
            }));
            // No clipboard here: it holds no images.
            Native.Icall("CommonUtil.Utils::CopyImage", new HwndFn(hwnd => Native.Ptr(new object[0])));
            Native.Icall("CommonUtil.DynamicScriptObject::InternalCreateObject", new ProgIdFn(progid =>
                S(progid) == "new:Excel.Application" ? Marshal.GetIDispatchForObject(new ExcelApplication()) : IntPtr.Zero));
            Native.Icall("Htmlayout.Window::ExportListView", new ExportFn((self, selector, fromUI) => Export((Window)Native.Obj(self), S(selector))));
            // The rows that the server answers to the export's query, header first, as CSV.
            Native.Icall("Htmlayout.Window::ExportBySQL", new ExportSqlFn((self, sql, selectField, p0, p1, p2, p3) =>
            {
                Shell.Print("HOST Htmlayout.Window::ExportBySQL");
                var ps = new[] { p0, p1, p2, p3 }.Select(Native.Obj).Where(p => p != null).ToArray();
                var rs = Server.Rows(Server.Remote, null, S(sql), ps);
                var lines = new List<string>();
                if (rs.Count > 0)
                    lines.Add(Csv(rs[0].Keys));
                lines.AddRange(rs.Select(row => Csv(row.Values.Take(row.Count).Select(v => Convert.ToString(v)))));
                var file = Next() ?? Path.Combine(Path.GetTempPath(), "wms-export-" + Guid.NewGuid().ToString("N") + ".csv");
                File.WriteAllLines(file, lines, Encoding.UTF8);
                Shell.Print("EXPORT " + file + " " + rs.Count);
                return true;
            }));
            // A picture shows the image at the URL (its src); the URL is noted.
            Native.Icall("RaldeRix.Service.ImageService::SetElement", new ElementStrFn((e, url) =>
            {
                Shell.Print("HOST ImageService::SetElement " + S(url));
                Dom.Get(Shell.H((Element)Native.Obj(e)))?.SetAttribute("src", S(url));
            }));
            Native.Icall("RaldeRix.Service.ImageService::GetImageDir", new NoArgFn(() => Native.Ptr(imageDir)));
            Native.Icall("RaldeRix.Service.ImageService::SetImageDir", new DirFn(dir =>
            {
                // Taken when the folder can be made and written to.
                try
                {
                    Directory.CreateDirectory(S(dir));
                    var probe = Path.Combine(S(dir), ".wms-probe");
                    File.WriteAllText(probe, "");
                    File.Delete(probe);
                }
                catch (Exception)
                {
                    return false;
                }
                imageDir = S(dir);
                return true;
            }));
            Native.Icall("RaldeRix.Model.Cache::SetCfg", new SetCfgFn((name, value) => Settings[S(name)] = S(value)));
        }

        /// <summary>
        /// The list's rows, header first, as CSV to the file that `file` gave (else a temporary one).
        /// </summary>
        static bool Export(Window window, string selector)
        {
            // The host service asked (as the stand-in noted it before it wrote the file).
            Shell.Print("HOST Htmlayout.Window::ExportListView");
            var table = Dom.Get(Dom.FindFirst(Shell.H(window), selector));
            if (table == null)
                return false;
            var rows = table.Children.Where(c => c.LocalName == "tr").ToList();
            var header = rows.FirstOrDefault(r => r.Children.Any(c => c.LocalName == "th") || r.ClassList.Contains("header"));
            var lines = new List<string>();
            if (header != null)
                lines.Add(Csv(header.Children.Select(Cell)));
            var body = rows.Where(r => r != header && r.Children.Any(c => c.LocalName == "td") && !r.HasAttribute("hidden")).ToList();
            lines.AddRange(body.Select(r => Csv(r.Children.Select(Cell))));
            var file = Next() ?? Path.Combine(Path.GetTempPath(), "wms-export-" + Guid.NewGuid().ToString("N") + ".csv");
            File.WriteAllLines(file, lines, Encoding.UTF8);
            Shell.Print("EXPORT " + file + " " + body.Count);
            return true;
        }

        // A cell's text, or the value of the control it holds.
        static string Cell(AngleSharp.Dom.IElement cell)
        {
            return Convert.ToString(Dom.GetValue(Dom.Handle(cell.QuerySelector("[field]") ?? cell)) ?? cell.TextContent).Trim();
        }

        static string Csv(IEnumerable<string> cells)
        {
            return string.Join(",", cells.Select(c => c == null ? "" : c.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? c : "\"" + c.Replace("\"", "\"\"") + "\""));
        }

        /// <summary>
        /// The cells of a CSV file, row by row.
        /// </summary>
        public static List<List<string>> ReadCsv(string file)
        {
            var rows = new List<List<string>>();
            var text = File.ReadAllText(file);
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (quoted)
                {
                    if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else if (ch == '"') quoted = false;
                    else cell.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') { row.Add(cell.ToString()); cell.Clear(); }
                else if (ch == '\n' || ch == '\r')
                {
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(cell.ToString()); cell.Clear();
                    rows.Add(row); row = new List<string>();
                }
                else cell.Append(ch);
            }
            if (cell.Length > 0 || row.Count > 0)
            {
                row.Add(cell.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }

    // Excel (an outside program reached by COM automation): the members the import calls, over the
    // cells of the workbook it opens, read as CSV.
    public class ExcelApplication
    {
        internal List<List<string>> Cells_ = new List<List<string>>();

        public bool DisplayAlerts { get; set; }
        public bool Visible { get; set; }
        public ExcelWorkbooks Workbooks { get { return new ExcelWorkbooks(this); } }
        public ExcelWorksheet ActiveSheet { get { return new ExcelWorksheet(this); } }
        public ExcelRange Cells { get { return new ExcelRange(this); } }

        public void Quit()
        {
            Cells_ = new List<List<string>>();
            Shell.Print("EXCEL QUIT");
        }
    }

    public class ExcelWorkbooks
    {
        readonly ExcelApplication app;
        public ExcelWorkbooks(ExcelApplication app) { this.app = app; }

        public void Open(string filename, int updateLinks, bool readOnly)
        {
            app.Cells_ = Files.ReadCsv(filename);
            Shell.Print("EXCEL OPEN " + filename + " " + app.Cells_.Count);
        }
    }

    public class ExcelWorksheet
    {
        readonly ExcelApplication app;
        public ExcelWorksheet(ExcelApplication app) { this.app = app; }
        public ExcelRange UsedRange { get { return new ExcelRange(app); } }
    }

    public class ExcelRange
    {
        readonly ExcelApplication app;
        public ExcelRange(ExcelApplication app) { this.app = app; }
        public ExcelCount Rows { get { return new ExcelCount(app.Cells_.Count); } }
        public ExcelCount Columns { get { return new ExcelCount(app.Cells_.Count == 0 ? 0 : app.Cells_.Max(r => r.Count)); } }
        public ExcelCells Item { get { return new ExcelCells(app); } }
    }

    public class ExcelCount
    {
        public ExcelCount(int count) { Count = count; }
        public int Count { get; private set; }
    }

    public class ExcelCells
    {
        readonly ExcelApplication app;
        public ExcelCells(ExcelApplication app) { this.app = app; }

        // 1-based, as Excel's; an empty cell's Value is null.
        public ExcelCell this[int row, int column]
        {
            get
            {
                var r = row - 1 < app.Cells_.Count ? app.Cells_[row - 1] : null;
                var v = r != null && column - 1 < r.Count ? r[column - 1] : null;
                return new ExcelCell { Value = string.IsNullOrEmpty(v) ? null : v };
            }
        }
    }

    public class ExcelCell
    {
        public object Value { get; set; }
    }
}
