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
