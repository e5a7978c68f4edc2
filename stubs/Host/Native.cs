// Part of the stand-in host: binds InternalCall members and DllImports to managed code through Mono's embedding API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Host
{
    static class Native
    {
        [DllImport("__Internal")] static extern void mono_add_internal_call([MarshalAs(UnmanagedType.LPStr)] string name, IntPtr fn);
        [DllImport("__Internal")] static extern uint mono_gchandle_new(IntPtr obj, [MarshalAs(UnmanagedType.I1)] bool pinned);
        [DllImport("__Internal")] static extern IntPtr mono_gchandle_get_target(uint handle);
        [DllImport("__Internal")] static extern void mono_gchandle_free(uint handle);
        [DllImport("__Internal")] static extern IntPtr mono_dl_fallback_register(LoadFn load, SymbolFn symbol, CloseFn close, IntPtr user);
        [DllImport("__Internal")] static extern void mono_dl_fallback_unregister(IntPtr handler);

        delegate IntPtr LoadFn(IntPtr name, int flags, IntPtr err, IntPtr user);
        delegate IntPtr SymbolFn(IntPtr handle, IntPtr name, IntPtr err, IntPtr user);
        delegate IntPtr CloseFn(IntPtr handle, IntPtr user);

        static readonly List<object> alive = new List<object>();           // delegates handed to native code
        static readonly GCHandle[] returned = new GCHandle[4096];         // objects returned from icalls, recycled in a ring
        static int next;
        static readonly List<IntPtr> fallbacks = new List<IntPtr>();
        static readonly List<string> libs = new List<string>();
        static readonly List<Func<string, Delegate>> symbols = new List<Func<string, Delegate>>();
        static readonly Dictionary<string, IntPtr> symbolCache = new Dictionary<string, IntPtr>();

        public static readonly HashSet<string> Bound = new HashSet<string>();  // icall names registered

        public static void Icall(string name, Delegate d)
        {
            Bound.Add(name);
            alive.Add(d);
            mono_add_internal_call(name, Marshal.GetFunctionPointerForDelegate(d));
        }

        public static object Obj(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            uint h = mono_gchandle_new(p, false);
            object o = GCHandle.FromIntPtr((IntPtr)h).Target;
            mono_gchandle_free(h);
            return o;
        }

        public static IntPtr Ptr(object o)
        {
            if (o == null) return IntPtr.Zero;
            lock (returned)
            {
                if (returned[next].IsAllocated) returned[next].Free();
                GCHandle g = GCHandle.Alloc(o);
                returned[next] = g;
                next = (next + 1) % returned.Length;
                return mono_gchandle_get_target((uint)(long)GCHandle.ToIntPtr(g));
            }
        }

        // "/x/libhtmlayout.so" -> "htmlayout", "user32.dll" -> "user32"
        static string Bare(string name)
        {
            string n = Path.GetFileName(name ?? "").ToLowerInvariant();
            int dot = n.IndexOf('.');
            if (dot >= 0) n = n.Substring(0, dot);
            if (n.StartsWith("lib")) n = n.Substring(3);
            return n;
        }

        [DllImport("libc")] static extern IntPtr dlopen(string file, int mode);
        [DllImport("libc")] static extern IntPtr dlsym(IntPtr handle, string name);

        /// <summary>
        /// Entry points served by a native function that does nothing of note (getpid): element
        /// finalizers call them while the runtime shuts down, when no managed code can run.
        /// </summary>
        public static readonly HashSet<string> NoOps = new HashSet<string> { "HTMLayout_UseElement", "HTMLayout_UnuseElement" };

        public static void ServeLibrary(string libName, Func<string, Delegate> symbol)
        {
            string want = Bare(libName);
            int id = libs.Count + 1;
            libs.Add(want);
            symbols.Add(symbol);
            LoadFn load = (name, flags, err, user) => Bare(Marshal.PtrToStringAnsi(name)) == want ? (IntPtr)id : IntPtr.Zero;
            SymbolFn sym = (handle, name, err, user) =>
            {
                int lib = (int)(long)handle;
                if (lib < 1 || lib > libs.Count) return IntPtr.Zero;
                string s = Marshal.PtrToStringAnsi(name);
                string key = lib + ":" + s;
                lock (symbolCache)
                {
                    IntPtr fn;
                    if (symbolCache.TryGetValue(key, out fn)) return fn;
                    if (NoOps.Contains(s))
                        return symbolCache[key] = dlsym(dlopen(null, 2), "getpid");
                    Delegate d = symbols[lib - 1](s);
                    if (d == null) return IntPtr.Zero;
                    alive.Add(d);
                    fn = Marshal.GetFunctionPointerForDelegate(d);
                    symbolCache[key] = fn;
                    return fn;
                }
            };
            CloseFn close = (handle, user) => IntPtr.Zero;
            alive.Add(load); alive.Add(sym); alive.Add(close);
            fallbacks.Add(mono_dl_fallback_register(load, sym, close, IntPtr.Zero));
        }

        public static void Unregister()
        {
            foreach (IntPtr f in fallbacks) mono_dl_fallback_unregister(f);
            fallbacks.Clear();
        }
    }
}
