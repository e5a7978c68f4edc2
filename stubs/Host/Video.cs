// Part of the stand-in host: the video recorder services of the native program (CommonUtil.VideoUtils,
// the camera on this machine). There is no camera here: the members print what they were asked
// (a HOST line, as the other unbound host services do); the folder the program runs from and the
// folder dialog (answered by `file PATH`) are served as the native program served them.
using System;
using Htmlayout;

namespace Host
{
    public static class Video
    {
        delegate IntPtr PtrFn();
        delegate IntPtr HwndToStrFn(IntPtr hwnd);
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.I1)] delegate bool StrToBoolFn(IntPtr s);

        public static void Register()
        {
            Native.Icall("CommonUtil.VideoUtils::GetCurPath", new PtrFn(() => Native.Ptr(AppDomain.CurrentDomain.BaseDirectory)));
            Native.Icall("CommonUtil.Utils::ExistsFile", new StrToBoolFn(path => System.IO.File.Exists((string)Native.Obj(path))));
            Native.Icall("CommonUtil.VideoUtils::VideoGetSavePath", new HwndToStrFn(hwnd =>
            {
                Shell.Print("HOST CommonUtil.VideoUtils::VideoGetSavePath");
                return Native.Ptr(Files.Next());
            }));
        }
    }
}
