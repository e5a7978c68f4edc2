using System;
using System.Runtime.CompilerServices;
using Htmlayout;

namespace CommonUtil
{
    /// <summary>
    /// Services of the host program (shell, camera recorder, ...), reached through internal
    /// calls like the other host services.
    /// </summary>
    public static class Utils
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool VideoGetIsWorking();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string VideoGetMsg();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void PreviewVideo(Element previewElement, int width, int height);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void VideoNewRecord(string fileName);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void VideoCloseRecord();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void SetSubTitle(string subtitle);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void ShellExec(string cmd);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void LaunchQQ(string qq);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string GetAppVersion();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string GetAppPushHost();
    

        // File dialogs of the host program: the chosen file's path, or null when cancelled.
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string GetOpenFile(IntPtr hwnd, string filter);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string GetSaveFile(IntPtr hwnd, string filter, string initialDir, string fileName = null);

        /// <summary>
        /// The text's UTF-8 bytes in Base64 (the form template files are exported in).
        /// </summary>
        public static string Base64Encode(string text)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text ?? ""));
        }

        /// <summary>
        /// The screen's logical pixels per inch, across (or down when vertical): the host's display.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static int PixelsPerInch(bool vertical);
    

        public static bool ExistsFile(string path)
        {
            return System.IO.File.Exists(path);
        }

        /// <summary>
        /// Prints a PDF file on the named printer (a device of the host); false when it failed.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool PDFPrint(string filePath, string printer);

        /// <summary>
        /// The name of the window's class, as the print logs record where a print came from.
        /// </summary>
        public static string GetWindowName(object window)
        {
            return window == null ? string.Empty : window.GetType().Name;
        }

        /// <summary>
        /// This machine's first IPv4 address on the network (loopback when it has none).
        /// </summary>
        public static string GetLocalIp()
        {
            foreach (var a in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
                if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a))
                    return a.ToString();
            return System.Net.IPAddress.Loopback.ToString();
        }

        /// <summary>
        /// A port to listen on at ip: the given one when it is free, else one that the system
        /// gives; -1 when the address cannot be listened on.
        /// </summary>
        public static int PortOccupancy(string ip, int port = 0)
        {
            System.Net.IPAddress address;
            if (!System.Net.IPAddress.TryParse(ip, out address))
                return -1;
            foreach (var p in port > 0 ? new[] { port, 0 } : new[] { 0 })
            {
                try
                {
                    var listener = new System.Net.Sockets.TcpListener(address, p);
                    // As on Windows, a port whose last connections are still closing can be listened on.
                    listener.Server.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);
                    listener.Start();
                    int got = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
                    listener.Stop();
                    return got;
                }
                catch (System.Net.Sockets.SocketException)
                {
                }
            }
            return -1;
        }

        /// <summary>
        /// A mobile number with its middle four digits hidden: 13812345678 gives 138****5678.
        /// </summary>
        public static string fuzzyMobile(string mobile)
        {
            if (string.IsNullOrEmpty(mobile) || mobile.Length < 7)
                return mobile;
            return mobile.Substring(0, 3) + "****" + mobile.Substring(mobile.Length - 4);
        }

        /// <summary>
        /// The text's length as a label printer counts it: a character beyond ASCII takes two.
        /// </summary>
        public static int GetStrLength(string s)
        {
            int n = 0;
            foreach (var c in s ?? string.Empty)
                n += c > 127 ? 2 : 1;
            return n;
        }
    }
}
