using System;
using System.Runtime.CompilerServices;

namespace RaldeRix.Service
{
    /// <summary>
    /// Class providing a TTS interface over a native speech engine.
    /// </summary>
    public class TTS : IDisposable
    {
        /// <summary>
        /// Engine handle from Create; it is IntPtr.Zero after disposal.
        /// </summary>
        private IntPtr tts;

        /// <summary>
        /// InternalCall methods have no managed body, so the hosting runtime must provide and
        /// register each one before this class is first used.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        extern private static IntPtr Create();

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern private static void Destroy(IntPtr tts);

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern private static void SpeakImpl(IntPtr tts, String text);

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern private static void SetRateImpl(IntPtr tts, long text);

        [MethodImpl(MethodImplOptions.InternalCall)]
        extern private static void GetRateImpl(IntPtr tts);

        /// <summary>
        /// Initializes a new instance of the TTS class.
        /// </summary>
        public TTS()
        {
            tts = TTS.Create();
        }

        ~TTS()
        {
            // Passes false because other managed objects may already be finalized when this runs.
            Dispose(false);
        }

        /// <summary>
        /// Releases unmanaged and Disposable resources used.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The instance is already cleaned up here, so the finalizer is told not to run it a
            // second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and Disposable resources used.
        /// </summary>
        /// <param name="disposing">
        /// <c>true</c> to release both managed and unmanaged resources; <c>false</c>
        /// to release only unmanaged resources.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // This check makes repeated calls to Dispose harmless.
            if (tts != IntPtr.Zero)
            {
                TTS.Destroy(tts);
                tts = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Speak the specified text.
        /// </summary>
        /// <param name="text">Text to speak</param>.
        public void Speak(String text)
        {
            TTS.SpeakImpl(tts, text);
        }

        /// <summary>
        /// Sets the speaking rate.
        /// </summary>
        /// <param name="rate">Speed to talk.</param>
        public void SetRate(long rate)
        {
            TTS.SetRateImpl(tts, rate);
        }        

        /// <summary>
        /// Queries the speaking rate.
        /// </summary>
        public void GetRate()
        {
            TTS.GetRateImpl(tts);
        }
    }
}
