/*
 * Wraps a native HTTP server and its connections, with the real work done by runtime-implemented
 * InternalCall methods. Each class keeps a native handle in an IntPtr field that managed code only
 * ever clears. Disposal, explicit or through the finalizer, calls Destroy while the handle is
 * nonzero and then zeroes it. The generic Open forwards to the native Open with typeof(W).Name as
 * its connection string.
 */
using System;
using System.Runtime.CompilerServices;

namespace CommonUtil
{
    public class HttpConnection : IDisposable
    {
        /// <summary>
        /// Managed code only assigns this to clear it, so it is nonzero only if native code set it.
        /// </summary>
        private IntPtr httpconnection;

        [MethodImpl(MethodImplOptions.InternalCall)]
        public  extern HttpConnection(object connect);

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern void Destroy();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Close();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Response(string content, string contentFormat);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Send(string message);

        ~HttpConnection()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            // Destroy has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // A repeated Dispose finds zero here and skips Destroy.
            if (httpconnection != IntPtr.Zero)
            {
                Destroy();
                httpconnection = IntPtr.Zero;
            }
        }
    }

    public class HttpServer : IDisposable
    {
        IntPtr httpserver;

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern HttpServer();

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern void Destroy();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Open(int port, string host, string connection, Htmlayout.Window owner);

        public void Open<W>(int port, string host, W w, Htmlayout.Window owner) where W:HttpConnection
        {
            // Name gives the simple type name without namespace; for W = HttpConnection the string
            // is "HttpConnection".
            Open(port, host, typeof(W).Name, owner);
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Close();

        public int port
        {
            // Every read calls into native code; nothing is cached.
            get { return GetPort(); }
        }

        public int connsize
        {
            get { return ConnSize(); }
        }
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern int ConnSize();

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern int GetPort();

        ~HttpServer()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (httpserver != IntPtr.Zero)
            {
                Destroy();
                httpserver = IntPtr.Zero;
            }
        }
    }
}
