using System.Runtime.CompilerServices;

namespace CommonUtil
{
    /// <summary>
    /// Sounds played by the host program: Load names a sound file by a one-letter key, Play plays
    /// it by that key.
    /// </summary>
    public class WaveOut
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Load(char key, string file);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Open();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Play(string key, bool asynchronous = false);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern void Close();
    }
}
