using System.Runtime.InteropServices;

namespace DaldaRa.ManagedDirectX
{
    /// <summary>
    /// Helpers of the buffer calls: the WAVEFORMATEX of a PCM buffer, HRESULT checks and
    /// notifications.
    /// </summary>
    internal static class NativeFormat
    {
        public static WAVEFORMATEX Pcm(short channels, short bitsPerSample, int samplesPerSec)
        {
            WAVEFORMATEX wfx;
            wfx.wFormatTag = 1;
            wfx.nChannels = (ushort)channels;
            wfx.nSamplesPerSec = (uint)samplesPerSec;
            wfx.wBitsPerSample = (ushort)bitsPerSample;
            wfx.nBlockAlign = (ushort)(channels * bitsPerSample / 8);
            wfx.nAvgBytesPerSec = wfx.nSamplesPerSec * wfx.nBlockAlign;
            wfx.cbSize = 0;
            return wfx;
        }

        /// <summary>
        /// Throws for a failed HRESULT of a DirectSound call.
        /// </summary>
        public static void Check(int hr, string call)
        {
            if (hr < 0)
                throw new ExternalException(call + " failed.", hr);
        }

        /// <summary>
        /// Sets the notifications through the buffer's IDirectSoundNotify.
        /// </summary>
        public static unsafe int SetNotificationPositions(IDirectSoundNotify* notify, PositionNotify[] positions)
        {
            var native = new DSBPOSITIONNOTIFY[positions.Length];
            for (int i = 0; i < positions.Length; i++)
            {
                native[i].dwOffset = (uint)positions[i].dwOffset;
                native[i].hEventNotify = positions[i].hEventNotify;
            }
            fixed (DSBPOSITIONNOTIFY* p = native)
            {
                return notify->SetNotificationPositions((uint)native.Length, p);
            }
        }
    }
}
