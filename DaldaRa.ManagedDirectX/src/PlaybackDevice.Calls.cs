/*
 * Opens a DirectSound playback device, either the default one or one given by GUID, sets its
 * cooperative level, reads its sample-rate limits, creates PCM secondary buffers on it and lists
 * the playback devices. The IDirectSound8 pointer is kept until Release. SetCooperativeLevel has
 * to be called before buffers made here are played.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DaldaRa.ManagedDirectX
{
    /// <summary>
    /// Calls of the playback device through its IDirectSound8.
    /// </summary>
    public partial class PlaybackDevice
    {
        /// <summary>
        /// Opens the default playback device.
        /// </summary>
        public unsafe PlaybackDevice()
        {
            IDirectSound8* device;
            // A null GUID pointer picks the default playback device. On failure the HRESULT is
            // thrown as the exception's error code.
            int hr = DSound.DirectSoundCreate8(null, &device, null);
            if (hr < 0)
                throw new ExternalException("DirectSoundCreate8 failed.", hr);
            internalDevice = device;
        }

        public unsafe PlaybackDevice(Guid deviceGuid)
        {
            IDirectSound8* device;
            int hr = DSound.DirectSoundCreate8((_GUID*)&deviceGuid, &device, null);
            if (hr < 0)
                throw new ExternalException("DirectSoundCreate8 failed.", hr);
            internalDevice = device;
        }

        ~PlaybackDevice()
        {
            Dispose(false);
        }

        public unsafe void SetCooperativeLevel(IntPtr hwnd, CooprativeLevel level)
        {
            // The window handle ties audibility to that window's focus unless a buffer has
            // GlobalFocus. The enum values pass straight through as DSSCL flags.
            int hr = internalDevice->SetCooperativeLevel(hwnd, (uint)level);
            if (hr < 0)
                throw new ExternalException("SetCooperativeLevel failed.", hr);
        }

        public unsafe DeviceCaps GetCaps()
        {
            DSCAPS caps = new DSCAPS();
            // DirectSound checks dwSize before filling the structure, so it is set first.
            caps.dwSize = (uint)sizeof(DSCAPS);
            int hr = internalDevice->GetCaps(&caps);
            if (hr < 0)
                throw new ExternalException("GetCaps failed.", hr);
            DeviceCaps result;
            // Only the secondary-buffer sample-rate range of DSCAPS is copied out.
            result.MinSecondarySampleRate = (int)caps.dwMinSecondarySampleRate;
            result.MaxSecondarySampleRate = (int)caps.dwMaxSecondarySampleRate;
            return result;
        }

        /// <summary>
        /// Returns null when DirectSound cannot create the buffer.
        /// </summary>
        public unsafe SecondaryBuffer CreateSoundBuffer(SecondaryBufferDescription description)
        {
            WAVEFORMATEX wfx = NativeFormat.Pcm(description.Channels, description.BitsPerSample, description.SamplesPerSec);
            DSBUFFERDESC desc = new DSBUFFERDESC();
            desc.dwSize = (uint)sizeof(DSBUFFERDESC);
            // Flags pass through as DSBCAPS bits, so SetFrequncy, SetVolume and
            // SetNotificationPositions on the new buffer each need their control flag set here.
            desc.dwFlags = (uint)description.Flags;
            desc.dwBufferBytes = (uint)description.BufferBytes;
            desc.lpwfxFormat = &wfx;
            // ThreeDAlgorithm.Default is GUID_NULL, which the zeroed field already holds.
            IDirectSoundBuffer8* buffer;
            // Failure returns null and drops the HRESULT.
            if (internalDevice->CreateSoundBuffer(&desc, &buffer, null) < 0)
                return null;
            return new SecondaryBuffer(buffer);
        }

        public static unsafe DeviceInfo[] GetDeviceNames()
        {
            deviceList = new List<DeviceInfo>();
            CallBackDelegate callback = DSEnumProc;
            DSound.DirectSoundEnumerate(Marshal.GetFunctionPointerForDelegate(callback), null);
            // Keeps the delegate alive until DirectSound has finished calling back, since the
            // function pointer alone does not root it.
            GC.KeepAlive(callback);
            return deviceList.ToArray();
        }

        private unsafe void Release()
        {
            if (internalDevice != null)
            {
                internalDevice->Release();
                internalDevice = null;
            }
        }
    }
}
