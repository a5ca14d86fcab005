/*
 * Wraps a native DirectSound capture buffer pointer in a disposable object. Explicit Dispose goes
 * through Destroy, while the non-disposing path calls Release directly.
 */
using System;
using DaldaRa;
using System.Runtime.InteropServices;

namespace DaldaRa.ManagedDirectX
{
    public partial class CaptureBuffer : IDisposable
    {
        /// <summary>
        /// Holds the pointer exactly as the constructor received it, with no null check.
        /// </summary>
        private unsafe IDirectSoundCaptureBuffer8* internalBuffer;

        private unsafe IDirectSoundNotify* internalNotify;

        public unsafe CaptureBuffer(IDirectSoundCaptureBuffer8* cBuffer)
        {
            internalBuffer = cBuffer;
        }

        #region IDisposable Members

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
            // Runs after cleanup so a finalizer does not repeat it.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
