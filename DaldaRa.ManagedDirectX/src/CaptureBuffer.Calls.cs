/*
 * Drives a DirectSound capture buffer: Start and Stop run it, Read copies captured bytes out of a
 * locked span, and SetNotificationPositions asks for events at chosen offsets. The object holds
 * the buffer interface and, once requested, a notify interface, and Release frees both.
 */
using System;
using System.Runtime.InteropServices;

namespace DaldaRa.ManagedDirectX
{
    /// <summary>
    /// Calls of the capture buffer through its IDirectSoundCaptureBuffer8 and IDirectSoundNotify.
    /// </summary>
    public partial class CaptureBuffer
    {
        private const uint DSCBSTART_LOOPING = 1;

        ~CaptureBuffer()
        {
            Dispose(false);
        }

        /// <summary>
        /// Starts capturing round the buffer.
        /// </summary>
        public unsafe void Start()
        {
            NativeFormat.Check(internalBuffer->Start(DSCBSTART_LOOPING), "Start");
        }

        public unsafe void Stop()
        {
            NativeFormat.Check(internalBuffer->Stop(), "Stop");
        }

        /// <summary>
        /// Copies count captured bytes from bufferOffset, wrapping round the buffer's end, into
        /// data at dataOffset.
        /// </summary>
        public unsafe void Read(int bufferOffset, byte[] data, int dataOffset, int count)
        {
            void* p1, p2;
            uint b1, b2;
            // Lock splits a span that wraps past the end: in a 1000-byte buffer, offset 900 and
            // count 200 give b1 = 100 at 900 and b2 = 100 at 0. Without a wrap, p2 is null.
            NativeFormat.Check(internalBuffer->Lock((uint)bufferOffset, (uint)count, &p1, &b1, &p2, &b2, 0), "Lock");
            Marshal.Copy((IntPtr)p1, data, dataOffset, (int)b1);
            if (p2 != null)
                Marshal.Copy((IntPtr)p2, data, dataOffset + (int)b1, (int)b2);
            // Unlock takes back exactly the pointers and sizes that Lock gave.
            NativeFormat.Check(internalBuffer->Unlock(p1, b1, p2, b2), "Unlock");
        }

        public unsafe void SetNotificationPositions(PositionNotify[] positions)
        {
            // The notify interface is queried on first use and kept until Release.
            if (internalNotify == null)
            {
                Guid iid = DSound.IID_IDirectSoundNotify;
                IDirectSoundNotify* notify;
                NativeFormat.Check(internalBuffer->QueryInterface((_GUID*)&iid, (void**)&notify), "QueryInterface");
                internalNotify = notify;
            }
            NativeFormat.Check(NativeFormat.SetNotificationPositions(internalNotify, positions), "SetNotificationPositions");
        }

        private void Destroy()
        {
            Release();
        }

        private unsafe void Release()
        {
            // The notify interface was obtained from the buffer, so it is released first. Nulling
            // both pointers makes repeated calls do nothing.
            if (internalNotify != null)
            {
                internalNotify->Release();
                internalNotify = null;
            }
            if (internalBuffer != null)
            {
                internalBuffer->Release();
                internalBuffer = null;
            }
        }
    }
}
