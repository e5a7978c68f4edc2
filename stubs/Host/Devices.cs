// Part of the stand-in host: devices (README, Stand-ins). The electronic scale:
// ElectronicScale.Advise succeeds (noted as a HOST line) and keeps the window's callback; the
// typed command `weigh GRAMS` calls it, as the scale did on each reading.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Host
{
    public static class Devices
    {
        [return: MarshalAs(UnmanagedType.I1)]
        delegate bool AdviseFn(IntPtr hwnd, IntPtr cb);
        delegate void UnadviseFn(IntPtr hwnd, [MarshalAs(UnmanagedType.I1)] bool forceStop);
        delegate int DpiFn([MarshalAs(UnmanagedType.I1)] bool vertical);

        static readonly Dictionary<IntPtr, Action<int>> scales = new Dictionary<IntPtr, Action<int>>();
        public static bool ScaleAttached;

        public static void Register()
        {
            // The display: no pixels here; its logical resolution is Windows' standard 96 per inch.
            Native.Icall("CommonUtil.Utils::PixelsPerInch", new DpiFn(vertical => 96));
            Native.Icall("RaldeRix.Service.ElectronicScale::Advise", new AdviseFn((hwnd, cb) =>
            {
                Shell.Print("HOST RaldeRix.Service.ElectronicScale::Advise");
                scales[hwnd] = (Action<int>)Native.Obj(cb);
                return true;
            }));
            Native.Icall("RaldeRix.Service.ElectronicScale::Unadvise", new UnadviseFn((hwnd, force) => scales.Remove(hwnd)));
        }

        /// <summary>
        /// A reading of the scale, in grams, to every window that advised.
        /// </summary>
        public static void Weigh(int grams)
        {
            Shell.Print("WEIGH " + grams);
            foreach (var cb in new List<Action<int>>(scales.Values))
                cb(grams);
        }
    }
}
