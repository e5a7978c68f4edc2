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
        /// <summary>
        /// The host's file-open dialog: the chosen path, or null/empty when cancelled. filter is
        /// "description|name;*.ext;...|".
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string GetOpenFile(IntPtr hwnd, string filter);
        /// <summary>
        /// Prints a PDF file on the named printer through the host (a device); false when it
        /// could not.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool PDFPrint(string file, string printer);

        public static bool ExistsFile(string path)
        {
            return System.IO.File.Exists(path);
        }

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
