using System;
using System.Runtime.CompilerServices;
using Htmlayout;

namespace CommonUtil
{
    /// <summary>
    /// The host program's video recorder (the camera on this machine, the recordings it keeps and
    /// uploads), reached through internal calls like the other host services. The members that
    /// Utils already has stand there; these hand on to them.
    /// </summary>
    public static class VideoUtils
    {
        /// <summary>The folder the program runs from, where recordings go when no folder is set.</summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string GetCurPath();
        /// <summary>The cameras found, each a dictionary of one entry (its name).</summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static object[] GetVideoDeviceList();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void SetVideoDevice(string deviceName);
        /// <summary>The resolutions of the chosen camera, each a dictionary of one entry.</summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static object[] GetVideoResolutionList();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void SetVideoResolution(int resolution);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void StartVideo();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void StopPreviewVideo();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void ReleaseVideo();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void VideoSetFps(int fps);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void VideoSetPreset(int preset);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void VideoSetIsWorking();
        /// <summary>The folder chosen in the host's folder dialog, null when cancelled.</summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string VideoGetSavePath(IntPtr hwnd);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void ChangeUploadServer(int serverId, string host, string user, string password, int port);
        /// <summary>Fetches a recording from the video server to a local file; its path.</summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string DownloadVideo(int serverId, string fileName, int fileSize, IntPtr hwnd, string host, string user, string password, int port);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void ManualUpload(string fileName);

        public static string VideoGetMsg()
        {
            return Utils.VideoGetMsg();
        }

        public static void PreviewVideo(Element previewElement, int width, int height)
        {
            Utils.PreviewVideo(previewElement, width, height);
        }

        /// <summary>A new recording to fileName (empty: the recorder names it); hwnd gets its messages.</summary>
        public static void VideoNewRecord(string fileName, IntPtr hwnd)
        {
            Utils.VideoNewRecord(fileName);
        }

        public static void VideoCloseRecord()
        {
            Utils.VideoCloseRecord();
        }

        /// <summary>
        /// The recorder a window records and previews with: the host program's camera recorder
        /// (HostVideo), whose messages go to that window.
        /// </summary>
        public static IVideo GetVideoInstance(Window window)
        {
            return new HostVideo(window);
        }
    }
}
