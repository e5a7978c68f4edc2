/*
 * A static bridge to image functions that the host runtime implements. Every method is an
 * InternalCall extern, so only the signatures are declared here: setting an element's image, and
 * getting or setting the image directory.
 */
using System.Runtime.CompilerServices;
using Htmlayout;

namespace RaldeRix.Service
{
    public static class ImageService
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void SetElement(Element e, string url);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool SetImageDir(string dir);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string GetImageDir();
        /// <summary>
        /// Fetches the picture at url into the host's image store.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void DownloadPic(string url);
    }
}
