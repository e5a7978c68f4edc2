/*
 * Registers a window for weight callbacks through runtime-implemented calls, and the decimal
 * Advise wraps the int one, scaling each raw reading by 1000.
 */
using System;

namespace RaldeRix.Service
{
    public static class ElectronicScale
    {
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern static bool Advise(IntPtr hwnd, Action<int> cb);

        public static bool Advise(IntPtr hwnd, Action<decimal> cb)
        {
            return Advise(hwnd, (int weight) =>
            {
                // Decimal division keeps the fraction, so a raw reading of 1250 becomes 1.25.
                cb(weight / 1000m);
            });
        }

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern static void Unadvise(IntPtr hwnd, bool forceStop = false);
    }
}
