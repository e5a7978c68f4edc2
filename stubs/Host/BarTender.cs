// Part of the stand-in host: BarTender, the label-printing program that the barcode, box-code and
// tag windows drive by automation (DynamicScriptObject.GetObject("BarTender.Application")), an
// outside program (README, Stand-ins). Its stand-in answers just the members the
// callers use: the label formats open in it, a format's print setup, named substrings, copies and
// PrintOut, which prints a `PRINT <printer> label "<format>" xN: name=value ...` line. A run
// starts it with its formats by the typed command `bartender NAME[,NAME...]` (`bartender off`
// stops it); while it does not run, GetObject finds nothing, as without BarTender.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Host
{
    public static class BarTenderHost
    {
        delegate IntPtr GetObjectFn(IntPtr progId);

        static BarTenderApplication running;

        public static void Register()
        {
            Native.Icall("CommonUtil.DynamicScriptObject::InternalGetObject", new GetObjectFn(progId =>
            {
                if ((string)Native.Obj(progId) == "BarTender.Application" && running != null)
                    return Marshal.GetIDispatchForObject(running);
                Shell.Print("HOST CommonUtil.DynamicScriptObject::InternalGetObject");
                return IntPtr.Zero;
            }));
        }

        /// <summary>
        /// `bartender NAMES`: BarTender runs with these label formats open; `bartender off` stops it.
        /// </summary>
        public static void Command(string rest)
        {
            rest = rest.Trim();
            running = rest == "off" || rest == "" ? null : new BarTenderApplication(rest.Split(',').Select(n => n.Trim()).Where(n => n != ""));
        }
    }

    [ComVisible(true)]
    public class BarTenderApplication
    {
        public BarTenderFormats Formats { get; private set; }

        public BarTenderApplication(IEnumerable<string> titles)
        {
            Formats = new BarTenderFormats(titles.Select(t => new BarTenderFormat(t)).ToList());
        }
    }

    [ComVisible(true)]
    public class BarTenderFormats
    {
        readonly List<BarTenderFormat> formats;

        public BarTenderFormats(List<BarTenderFormat> formats)
        {
            this.formats = formats;
        }

        public int Count { get { return formats.Count; } }

        /// <summary>
        /// The format numbered from 1, as BarTender numbers them.
        /// </summary>
        public BarTenderFormat GetFormat(int index)
        {
            return formats[index - 1];
        }
    }

    [ComVisible(true)]
    public class BarTenderPrintSetup
    {
        public string Printer { get; set; }
        public int IdenticalCopiesOfLabel { get; set; }
    }

    [ComVisible(true)]
    public class BarTenderFormat
    {
        readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();

        public BarTenderFormat(string title)
        {
            Title = title;
            PrintSetup = new BarTenderPrintSetup();
        }

        public string Title { get; private set; }
        public BarTenderPrintSetup PrintSetup { get; private set; }
        public int UseDatabase { get; set; }
        // The format's copies are its print setup's.
        public int IdenticalCopiesOfLabel
        {
            get { return PrintSetup.IdenticalCopiesOfLabel; }
            set { PrintSetup.IdenticalCopiesOfLabel = value; }
        }

        public void SetNamedSubStringValue(string name, string value)
        {
            values.RemoveAll(v => v.Key == name);
            values.Add(new KeyValuePair<string, string>(name, value));
        }

        public int PrintOut(object showStatus, object waitForCompletion)
        {
            Shell.Print("PRINT " + PrintSetup.Printer + " label \"" + Title + "\" x" + Math.Max(1, IdenticalCopiesOfLabel) + ": "
                + string.Join(" ", values.Select(v => v.Key + "=" + v.Value)));
            return 0;
        }
    }
}
