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
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string GetAppPushHost();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool PDFPrint(string file, string printer);

        public static bool ExistsFile(string path)
        {
            return !string.IsNullOrEmpty(path) && System.IO.File.Exists(path);
        }

        /// <summary>
        /// A phone number with its middle hidden for printing: the first three and the last four
        /// digits stay ("13812345678" gives "138****5678"); a shorter number is left as it is.
        /// </summary>
        public static string fuzzyMobile(string mobile)
        {
            if (string.IsNullOrEmpty(mobile) || mobile.Length < 8)
                return mobile;
            return mobile.Substring(0, 3) + new string('*', mobile.Length - 7) + mobile.Substring(mobile.Length - 4);
        }

        /// <summary>
        /// The title that a window's [Window] attribute gives it (the print log names the page).
        /// </summary>
        public static string GetWindowName(object window)
        {
            if (window == null)
                return null;
            var attr = (WindowAttribute)Attribute.GetCustomAttribute(window.GetType(), typeof(WindowAttribute));
            return attr == null ? window.GetType().Name : attr.Title;
        }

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
    }
}
