/*
 * A host-implemented subscription: Advise registers a callback for a type and returns an int, and
 * Unadvise takes an int index.
 */
using System;
using System.Runtime.CompilerServices;
using Htmlayout;

namespace RaldeRix.Service
{
    public static class PushMessage
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static int Advise(int type, Action<object> cb);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void Unadvise(int index);
    }
}
