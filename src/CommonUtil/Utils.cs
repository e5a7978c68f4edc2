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
        public extern static void LaunchWangWang(string nick);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string GetAppVersion();
        /// <summary>
        /// The host asks for an image file and uploads it as one of the order's images (type: the
        /// kind of order); true when one was uploaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool OrderImageUpload(IntPtr hwnd, int type, long orderId);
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

        /// <summary>
        /// The host lets the user choose an image file and uploads it to the image service: the
        /// uploaded image's url, or null/empty when cancelled.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string ImageUpload(IntPtr hwnd);

        /// <summary>
        /// The host uploads the images on the clipboard: their urls (none when it holds none).
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static object[] CopyImage(IntPtr hwnd);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool ExistsFile(string path);
        /// <summary>Shows the folder that holds path in the system's file browser.</summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void OpenFileFolder(string path);

        /// <summary>
        /// This machine's IPv4 address on the local network (loopback when it has none).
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
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string HttpDownload(IntPtr hwnd, string url, string file);

        /// <summary>
        /// The width of a text in single-byte characters: a character beyond ASCII (a Chinese
        /// one) counts 2.
        /// </summary>
        public static int GetStrLength(string s)
        {
            int n = 0;
            foreach (char c in s ?? "")
                n += c < 0x80 ? 1 : 2;
            return n;
        }

        /// <summary>
        /// Prints a PDF file on the named printer through the host (a device); false when it
        /// could not.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool PDFPrint(string file, string printer);

        /// <summary>
        /// The title of a window (its [Window] attribute), for logs; empty for anything else.
        /// </summary>
        public static string GetWindowName(object window)
        {
            var attr = window == null ? null : (WindowAttribute)Attribute.GetCustomAttribute(window.GetType(), typeof(WindowAttribute));
            return attr == null ? string.Empty : attr.Title;
        }

        /// <summary>
        /// A mobile number with its middle hidden for printing: 13812345678 gives 138****5678;
        /// one shorter than 7 characters is returned as it is.
        /// </summary>
        public static string fuzzyMobile(string mobile)
        {
            if (string.IsNullOrEmpty(mobile) || mobile.Length < 7)
                return mobile;
            return mobile.Substring(0, 3) + "****" + mobile.Substring(mobile.Length - 4);
        }
    }
}
