// Part of the stand-in host: the video recorder services of the native program (CommonUtil.VideoUtils,
// the camera on this machine). There is no camera here: the members print what they were asked
// (a HOST line with its arguments, as the other host services are noted); the recorder reports
// working once started, the folder the program runs from and the folder dialog (answered by
// `file PATH`) are served as the native program served them.
using System;
using Htmlayout;

namespace Host
{
    public static class Video
    {
        delegate IntPtr PtrFn();
        delegate IntPtr HwndToStrFn(IntPtr hwnd);
        delegate void IntFn(int n);
        delegate void StrFn(IntPtr s);
        delegate void UploadFn(int serverId, IntPtr host, IntPtr user, IntPtr password, int port);
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] delegate bool StrToBoolFn(IntPtr s);
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] delegate bool BoolFn();
        delegate void VoidFn();
        delegate void SelfObjFn(IntPtr self, IntPtr o);
        delegate IntPtr DownloadVideoFn(int serverId, IntPtr fileName, int fileSize, IntPtr hwnd, IntPtr host, IntPtr user, IntPtr password, int port);

        // The recorder works once started; the window that set its callback hears, while open, when a recording starts and is saved.
        static bool working;
        static Action<string> videoCb;

        static string S(IntPtr p) { return (string)Native.Obj(p); }

        static void Note(string member, params object[] args)
        {
            Shell.Print("HOST CommonUtil.VideoUtils::" + member + " " + string.Join(" ", args));
        }

        public static void Register()
        {
            Native.Icall("CommonUtil.VideoUtils::SetVideoDevice", new StrFn(name => Note("SetVideoDevice", S(name))));
            Native.Icall("CommonUtil.VideoUtils::SetVideoResolution", new IntFn(n => Note("SetVideoResolution", n)));
            Native.Icall("CommonUtil.VideoUtils::VideoSetFps", new IntFn(n => Note("VideoSetFps", n)));
            Native.Icall("CommonUtil.VideoUtils::VideoSetPreset", new IntFn(n => Note("VideoSetPreset", n)));
            Native.Icall("CommonUtil.VideoUtils::ManualUpload", new StrFn(file => Note("ManualUpload", S(file))));
            Native.Icall("CommonUtil.VideoUtils::ChangeUploadServer", new UploadFn((id, host, user, password, port) => Note("ChangeUploadServer", id, S(host), S(user), port)));
            Native.Icall("CommonUtil.VideoUtils::GetCurPath", new PtrFn(() => Native.Ptr(AppDomain.CurrentDomain.BaseDirectory)));
            Native.Icall("CommonUtil.Utils::ExistsFile", new StrToBoolFn(path => System.IO.File.Exists((string)Native.Obj(path))));
            Native.Icall("CommonUtil.VideoUtils::StartVideo", new VoidFn(() => { Note("StartVideo"); working = true; }));
            Native.Icall("CommonUtil.VideoUtils::VideoSetIsWorking", new VoidFn(() => { Note("VideoSetIsWorking"); working = true; }));
            Native.Icall("CommonUtil.VideoUtils::ReleaseVideo", new VoidFn(() => { Note("ReleaseVideo"); working = false; }));
            Native.Icall("CommonUtil.Utils::VideoGetIsWorking", new BoolFn(() => working));
            Native.Icall("Htmlayout.Window::SetVideoCB", new SelfObjFn((self, cb) =>
            {
                var window = (Window)Native.Obj(self);
                var call = (Action<string>)Native.Obj(cb);
                videoCb = msg => { if (Shell.Of(window) != null) call(msg); };
            }));
            Native.Icall("CommonUtil.Utils::VideoNewRecord", new StrFn(file => { Shell.Print("HOST CommonUtil.Utils::VideoNewRecord " + S(file)); videoCb?.Invoke("视频录制中"); }));
            Native.Icall("CommonUtil.Utils::VideoCloseRecord", new VoidFn(() => { Shell.Print("HOST CommonUtil.Utils::VideoCloseRecord"); videoCb?.Invoke("视频已保存"); }));
            // A recording on the video server, fetched by FTP to the temporary folder (its path, else empty).
            Native.Icall("CommonUtil.VideoUtils::DownloadVideo", new DownloadVideoFn((id, name, size, hwnd, host, user, password, port) =>
                Native.Ptr(Services.Download("ftp://" + S(host) + ":" + port + "/" + S(name), System.IO.Path.Combine(System.IO.Path.GetTempPath(), S(name)),
                    new System.Net.NetworkCredential(S(user), S(password))) ?? "")));
            Native.Icall("CommonUtil.VideoUtils::VideoGetSavePath", new HwndToStrFn(hwnd =>
            {
                Shell.Print("HOST CommonUtil.VideoUtils::VideoGetSavePath");
                return Native.Ptr(Files.Next());
            }));
        }
    }
}
