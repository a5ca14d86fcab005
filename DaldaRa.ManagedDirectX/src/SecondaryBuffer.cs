/*
 * Wraps a native DirectSound8 playback buffer in a disposable object and publishes the volume
 * range that buffers use. Disposal always ends in Release, through Destroy when Dispose is called
 * explicitly.
 */
using System;
using DaldaRa;
using System.Runtime.InteropServices;

namespace DaldaRa.ManagedDirectX
{
    public partial class SecondaryBuffer : IDisposable
    {
        #region Static Fields

        /// <summary>
        /// Volumes are in hundredths of a decibel, as in DirectSound. MinVolume -10000 means -100
        /// dB, and MaxVolume 0 means no attenuation. Both limits are writable public statics.
        /// </summary>
        public static int MaxVolume;
        public static int MinVolume;

        static SecondaryBuffer()
        {
            MinVolume = -10000;
            MaxVolume = 0;
        }

        #endregion

        private unsafe IDirectSoundBuffer8* internalBuffer;

        private unsafe IDirectSoundNotify* internalNotify;

        public unsafe SecondaryBuffer(IDirectSoundBuffer8* buffer)
        {
            internalBuffer = buffer;
            // The buffer starts with no notify interface attached.
            internalNotify = null;
        }

        #region IDisposable Members

        private void Destroy()
        {
            Release();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
            else
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
