/*
 * Exposes session values and startup parameters through runtime-implemented calls, and supplies a
 * SynchronizationContext that hands callbacks to a runtime release queue. Post queues a callback
 * without waiting. Send runs the callback inline on the thread that first initialised
 * SynchronizationContextImpl; on any other thread it queues the callback and blocks until it has
 * run. Typed GetInitParam and Transform overloads convert values to or from strings around the
 * extern string versions.
 */
using System;
using System.Threading;

namespace RaldeRix.Service
{
    class SynchronizationContextImpl : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state)
        {
            AddReleaseQueue(() => { d.Invoke(state); });
        }
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == mainThreadId)
            {
                d.Invoke(state);
            }
            else
            {
                object evt = new object();
                // The lock is taken before queuing so the callback's Pulse cannot fire before Wait
                // starts, and Wait releases the lock while it blocks.
                lock (evt)
                {
                    AddReleaseQueue(() =>
                    {
                        d.Invoke(state);
                        lock (evt)
                        {
                            Monitor.Pulse(evt);
                        }
                    });
                    Monitor.Wait(evt);
                }
            }
        }
        /// <summary>
        /// Set during static initialisation, so it names the thread that first touched this type.
        /// </summary>
        static int mainThreadId = Thread.CurrentThread.ManagedThreadId;
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern static void AddReleaseQueue(Action cb);
    }

    public static class Session
    {
        /// <summary>
        /// Created once, so every caller of the SynchronizationContext property gets the same
        /// instance.
        /// </summary>
        private static SynchronizationContext synchronizationContext = new SynchronizationContextImpl();
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern static int UID();
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern static string Username();
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern static string SID();
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern static string GetInitParam(string key);
        public static int GetInitParam(string key, int def)
        {
            string val = GetInitParam(key);
            if (val == null)
            {
                return def;
            }
            // A non-numeric value makes int.Parse throw rather than fall back to def.
            return int.Parse(val);
        }
        public static bool GetInitParam(string key, bool def)
        {
            string val = GetInitParam(key);
            if (val == null)
            {
                return def;
            }
            // Any integer other than 0 reads as true, for example "2", while "0" reads as false.
            return (int.Parse(val) != 0);
        }
        public static SynchronizationContext SynchronizationContext
        {
            get { return synchronizationContext; }
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern static string Transform(string name, string val);
        public static string Transform(string name, int val)
        {
            return Transform(name, val.ToString());
        }
        public static string Transform(string name, decimal val)
        {
            return Transform(name, val.ToString());
        }
        /// <summary>
        /// Calls ToString on val, so a null val throws NullReferenceException.
        /// </summary>
        public static string Transform(string name, object val)
        {
            return Transform(name, val.ToString());
        }
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern static string GetAppDir();
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        public extern static long Timestamp();
        static DateTime baseTime = new DateTime(1970, 1, 1);
        public static DateTime Now
        {
            get
            {
                // Treats Timestamp() as seconds since baseTime and adds eight hours, so a
                // timestamp of 0 yields 08:00 on baseTime's day.
                return baseTime.AddSeconds(Timestamp() + 3600 * 8);
            }
        }
    }
}
