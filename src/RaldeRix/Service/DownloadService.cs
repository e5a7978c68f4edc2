/*
 * Exposes a runtime-implemented download of a URL to a file path, reporting success.
 */
using CommonUtil;
using System.Runtime.CompilerServices;

namespace RaldeRix.Service
{
    public static class DownloadService
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern bool DownloadWithUrl(string url, string path);
    }
}
