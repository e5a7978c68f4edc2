// Part of the stand-in host: printers and the host's file dialogs (README, Stand-ins).
// A printer is a device: Htmlayout.Printer and Htmlayout.PrintDocument (the native print documents
// that the project's PrintTemplate engine fills) are served here; a document is a DOM of Dom.cs
// loaded from views/, and each page printed gives a `PRINT <printer> ...` line with the text that
// reached it. No layout: a measured document has one page. The save dialog of CommonUtil.Utils
// answers with the path that the typed command `file PATH` gave (none = cancelled).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using Htmlayout;

namespace Host
{
    public static class Printing
    {
        delegate void PrinterCtorFn(IntPtr self, IntPtr name, short width, short height, [MarshalAs(UnmanagedType.I1)] bool landscape);
        delegate int SelfStrToIntFn(IntPtr self, IntPtr s);
        delegate void SelfFn(IntPtr self);
        delegate int SelfToIntFn(IntPtr self);
        delegate IntPtr SelfToPtrFn(IntPtr self);
        delegate void SelfIntFn(IntPtr self, int n);
        delegate uint SelfIntToUintFn(IntPtr self, int n);
        delegate int SelfIntToIntFn(IntPtr self, int n);
        delegate void SelfStrFn(IntPtr self, IntPtr s);
        delegate void PrintPageFn(IntPtr self, int pageNo, IntPtr fg);
        delegate IntPtr CreateFn(IntPtr printer, IntPtr setting);
        delegate IntPtr OpenFileFn(IntPtr hwnd, IntPtr filter);
        [return: MarshalAs(UnmanagedType.I1)] delegate bool ExportFn(IntPtr self, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool fromUI);
        [return: MarshalAs(UnmanagedType.I1)] delegate bool PdfPrintFn(IntPtr file, IntPtr printer);
        delegate IntPtr SaveFileFn(IntPtr hwnd, IntPtr filter, IntPtr dir, IntPtr name);

        class PrinterState
        {
            public string Name;
            public string Job;
            public int Pages;
        }

        class DocState
        {
            public Printer Printer;
            public IntPtr Root;
        }

        static readonly Dictionary<Printer, PrinterState> printers = new Dictionary<Printer, PrinterState>();
        static readonly Dictionary<int, DocState> docs = new Dictionary<int, DocState>();
        static readonly FieldInfo docField = typeof(PrintDocument).GetField("doc", BindingFlags.NonPublic | BindingFlags.Instance);
        static int lastDoc, lastJob, lastWatch;
        // The printer watchers of windows (Window.WatchPrinter): each printer's job status call-backs.
        static readonly List<KeyValuePair<string, Action<int, int, int>>> watchers = new List<KeyValuePair<string, Action<int, int, int>>>();
        delegate int WatchFn(IntPtr self, IntPtr name, IntPtr cb);

        static string S(IntPtr p) { return (string)Native.Obj(p); }

        static PrinterState P(IntPtr self)
        {
            var printer = (Printer)Native.Obj(self);
            PrinterState st;
            if (!printers.TryGetValue(printer, out st))
                printers[printer] = st = new PrinterState { Name = "" };
            return st;
        }

        static DocState D(IntPtr self)
        {
            DocState st;
            docs.TryGetValue((int)(IntPtr)docField.GetValue(Native.Obj(self)), out st);
            return st;
        }

        static IntPtr NextFile(string kind, string filter)
        {
            var path = Files.Next();
            Shell.Print("FILE " + kind + " " + (path ?? "(cancelled)"));
            return Native.Ptr(path);
        }

        /// <summary>
        /// The text of a page as it reached the printer: the body's text, blanks collapsed, and
        /// the barcode/image sources its pictures carry.
        /// </summary>
        static string PageText(IntPtr root)
        {
            var e = Dom.Get(root);
            var body = e.QuerySelector("body") ?? e;
            var text = string.Join(" ", body.Descendants<IText>().Select(t => Regex.Replace(t.Data, @"\s+", " ").Trim()).Where(t => t != ""));
            var pictures = body.QuerySelectorAll("picture[src],img[src]").Select(p => p.GetAttribute("src")).Where(s => !string.IsNullOrEmpty(s));
            return string.Join(" ", new[] { text }.Concat(pictures.Select(s => "[" + s + "]")).Where(s => s.Length > 0));
        }

        /// <summary>
        /// The printers of this machine (WMS_PRINTERS, comma-separated; else one, "Printer").
        /// </summary>
        public static string[] Names
        {
            get { return (Environment.GetEnvironmentVariable("WMS_PRINTERS") ?? "Printer").Split(',').Select(n => n.Trim()).Where(n => n != "").ToArray(); }
        }

        /// <summary>
        /// A printer list of a view (an element marked [printers]) lists the printers, as the
        /// native program's printer list did.
        /// </summary>
        public static void FillPrinters(IntPtr root)
        {
            // A list of rows, one per printer ([printers=rows]): its first row repeats for each,
            // with the printer's name in its [field=printer].
            foreach (var e in Dom.Get(root).QuerySelectorAll("[printers=rows]").ToList())
            {
                var first = e.FirstElementChild;
                foreach (var name in Names)
                {
                    var row = (AngleSharp.Dom.IElement)first.Clone(true);
                    Dom.SetValue(Dom.Handle(row.QuerySelector("[field=printer]")), name);
                    e.AppendChild(row);
                }
                first.Remove();
            }
            foreach (var e in Dom.Get(root).QuerySelectorAll("[printers]:not([printers=rows])").ToList())
                foreach (var name in Names)
                {
                    var option = e.Owner.CreateElement("option");
                    option.SetAttribute("value", name);
                    option.TextContent = name;
                    (e.QuerySelector("popup") ?? e).AppendChild(option);
                }
        }

        /// <summary>
        /// A frame of a view (an element with frame="PAGE"): the page's document is loaded into it,
        /// its head and body as the element's children, as a frame holds its own document (the
        /// print preview shows the print page so).
        /// </summary>
        public static void LoadFrames(IntPtr root)
        {
            foreach (var e in Dom.Get(root).QuerySelectorAll("[frame]").ToList())
            {
                var path = Path.Combine(Shell.ViewsDir, e.GetAttribute("frame").TrimStart('/'));
                if (!System.IO.File.Exists(path))
                    continue;
                var page = Dom.Get(Dom.Load(path));
                foreach (var child in page.Children.ToList())
                    e.AppendChild(child);
            }
        }

        /// <summary>
        /// A frame given its src at run time: the page, from the current window's view folder,
        /// is loaded into it as its document.
        /// </summary>
        public static void LoadFrame(AngleSharp.Dom.IElement e, string src)
        {
            var path = Path.Combine(Path.GetDirectoryName(Shell.Current.View), src);
            if (System.IO.File.Exists(path))
                e.AppendChild(Dom.Get(Dom.Load(path)));
        }

        public static void Register()
        {
            Native.Icall("Htmlayout.Printer::.ctor(string,int16,int16,bool)", new PrinterCtorFn((self, name, w, h, landscape) =>
                printers[(Printer)Native.Obj(self)] = new PrinterState { Name = S(name) ?? "" }));
            Native.Icall("Htmlayout.Printer::Name", new SelfToPtrFn(self => Native.Ptr(P(self).Name)));
            Native.Icall("Htmlayout.Printer::PixelPerInchX", new SelfToIntFn(self => 96));
            Native.Icall("Htmlayout.Printer::PixelPerInchY", new SelfToIntFn(self => 96));
            Native.Icall("Htmlayout.Printer::StartJob", new SelfStrToIntFn((self, name) =>
            {
                var p = P(self);
                p.Job = S(name);
                p.Pages = 0;
                return ++lastJob;
            }));
            Native.Icall("Htmlayout.Printer::EndJob", new SelfFn(self =>
            {
                var p = P(self);
                Shell.Print("PRINT " + p.Name + " job \"" + p.Job + "\" " + p.Pages + " page(s)");
                p.Job = null;
                // The printer reports the job printed (JOB_NOTIFY_FIELD_STATUS, JOB_STATUS_PRINTED).
                var job = lastJob;
                foreach (var w in watchers.Where(w => w.Key == p.Name).ToList())
                    Services.Later(() => w.Value(job, (int)Printer.JOB_NOTIFY_FIELD_STATUS, (int)Printer.JOB_STATUS_PRINTED));
            }));
            Native.Icall("Htmlayout.Printer::GetJobStatus", new SelfIntToUintFn((self, job) => Printer.JOB_STATUS_PRINTED | Printer.JOB_STATUS_COMPLETE));
            foreach (var name in new[] { "PauseJob", "ResumeJob", "DeleteJob", "RestartJob" })
            {
                var n = name;
                Native.Icall("Htmlayout.Printer::" + n, new SelfIntFn((self, job) => Shell.Print("PRINT " + P(self).Name + " " + n + " " + job)));
            }
            Native.Icall("Htmlayout.Printer::Destroy", new SelfFn(self => { }));

            Native.Icall("Htmlayout.PrintDocument::Create", new CreateFn((printer, setting) =>
            {
                docs[++lastDoc] = new DocState { Printer = (Printer)Native.Obj(printer) };
                return (IntPtr)lastDoc;
            }));
            Native.Icall("Htmlayout.PrintDocument::Load", new SelfStrFn((self, url) =>
            {
                var d = D(self);
                var path = Path.Combine(Shell.ViewsDir, S(url).TrimStart('/'));
                d.Root = System.IO.File.Exists(path) ? Dom.Load(path) : Dom.LoadHtml("<html><body></body></html>");
            }));
            Native.Icall("Htmlayout.PrintDocument::DOM", new SelfToPtrFn(self =>
            {
                var d = D(self);
                return d == null || d.Root == IntPtr.Zero ? IntPtr.Zero : Native.Ptr(new Htmlayout.Element(d.Root));
            }));
            Native.Icall("Htmlayout.PrintDocument::Measure", new SelfFn(self => { }));
            Native.Icall("Htmlayout.PrintDocument::PageCount", new SelfToIntFn(self => 1));
            Native.Icall("Htmlayout.PrintDocument::OffsetY", new SelfIntToIntFn((self, page) => 0));
            Native.Icall("Htmlayout.PrintDocument::PrintPage", new PrintPageFn((self, pageNo, fg) =>
            {
                var d = D(self);
                PrinterState p;
                if (!printers.TryGetValue(d.Printer, out p))
                    p = new PrinterState { Name = "" };
                p.Pages++;
                var text = PageText(d.Root);
                var fore = fg == IntPtr.Zero ? null : D(fg);
                if (fore != null && fore.Root != IntPtr.Zero)
                    text += " | " + PageText(fore.Root);
                Shell.Print("PRINT " + p.Name + " page " + (pageNo + 1) + ": " + text);
            }));
            Native.Icall("Htmlayout.PrintDocument::Destroy", new SelfFn(self => docs.Remove((int)(IntPtr)docField.GetValue(Native.Obj(self)))));

            Native.Icall("Htmlayout.Window::WatchPrinter", new WatchFn((self, name, cb) =>
            {
                // A closed window watches no more.
                var window = (Window)Native.Obj(self);
                var watch = (Action<int, int, int>)Native.Obj(cb);
                watchers.Add(new KeyValuePair<string, Action<int, int, int>>(S(name), (job, field, status) => { if (Shell.Of(window) != null) watch(job, field, status); }));
                return ++lastWatch;
            }));
            Native.Icall("CommonUtil.Utils::PDFPrint", new PdfPrintFn((file, printer) =>
            {
                var exists = System.IO.File.Exists(S(file));
                Shell.Print("PRINT " + S(printer) + " pdf " + S(file) + (exists ? "" : " (no such file)"));
                return exists;
            }));
            Native.Icall("CommonUtil.Utils::GetSaveFile", new SaveFileFn((hwnd, filter, dir, name) => NextFile("save", S(filter))));
        }
    }
}
