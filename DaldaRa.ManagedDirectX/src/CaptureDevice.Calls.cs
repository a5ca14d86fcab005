/*
 * Opens a DirectSound capture device, either the default one or one given by GUID, creates PCM
 * capture buffers on it and lists the capture devices present. The IDirectSoundCapture pointer is
 * kept until Release, and each created buffer interface is handed to a new CaptureBuffer.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DaldaRa.ManagedDirectX
{
    /// <summary>
    /// Calls of the capture device through its IDirectSoundCapture.
    /// </summary>
    public partial class CaptureDevice
    {
        /// <summary>
        /// Opens the default capture device.
        /// </summary>
        public unsafe CaptureDevice()
        {
            IDirectSoundCapture* device;
            // A null GUID pointer picks the default capture device. A failed HRESULT becomes the
            // exception's error code.
            int hr = DSound.DirectSoundCaptureCreate8(null, &device, null);
            if (hr < 0)
                throw new ExternalException("DirectSoundCaptureCreate8 failed.", hr);
            internalDevice = device;
        }

        public unsafe CaptureDevice(Guid deviceGuid)
        {
            IDirectSoundCapture* device;
            int hr = DSound.DirectSoundCaptureCreate8((_GUID*)&deviceGuid, &device, null);
            if (hr < 0)
                throw new ExternalException("DirectSoundCaptureCreate8 failed.", hr);
            internalDevice = device;
        }

        ~CaptureDevice()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns null when DirectSound cannot create the buffer.
        /// </summary>
        public unsafe CaptureBuffer CreateCaptureBuffer(CaptureBufferDescription description)
        {
            // Pcm with 2 channels, 16 bits and 44100 samples a second gives 4-byte blocks and
            // 176400 bytes a second. The format sits on the stack and only has to live through the
            // CreateCaptureBuffer call.
            WAVEFORMATEX wfx = NativeFormat.Pcm(description.Channels, description.BitsPerSample, description.SamplesPerSec);
            DSCBUFFERDESC desc = new DSCBUFFERDESC();
            desc.dwSize = (uint)sizeof(DSCBUFFERDESC);
            desc.dwFlags = (uint)description.Flags;
            desc.dwBufferBytes = (uint)description.BufferBytes;
            desc.lpwfxFormat = &wfx;
            IDirectSoundCaptureBuffer8* buffer;
            if (internalDevice->CreateCaptureBuffer(&desc, &buffer, null) < 0)
                return null;
            return new CaptureBuffer(buffer);
        }

        public static unsafe DeviceInfo[] GetDeviceNames()
        {
            deviceList = new List<DeviceInfo>();
            CallBackDelegate callback = DSEnumProc;
            DSound.DirectSoundCaptureEnumerate(Marshal.GetFunctionPointerForDelegate(callback), null);
            // The function pointer does not root the delegate, so the delegate is kept alive until
            // DirectSound has finished calling back. The static list is replaced at each call.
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
