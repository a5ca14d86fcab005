/*
 * Controls a DirectSound secondary buffer: playing, stopping, cursor position, frequency and
 * volume, writing bytes into a locked span, and events at chosen offsets. It holds the buffer
 * interface and, once requested, a notify interface. Release frees the notify one first.
 */
using System;
using System.Runtime.InteropServices;

namespace DaldaRa.ManagedDirectX
{
    /// <summary>
    /// Calls of the secondary buffer through its IDirectSoundBuffer8 and IDirectSoundNotify.
    /// </summary>
    public partial class SecondaryBuffer
    {
        private const uint DSBPLAY_LOOPING = 1;

        ~SecondaryBuffer()
        {
            Dispose(false);
        }

        public unsafe void SetFrequncy(int frequency)
        {
            NativeFormat.Check(internalBuffer->SetFrequency((uint)frequency), "SetFrequency");
        }

        public unsafe void Play(int priority, bool looping)
        {
            // The first Play argument is reserved and stays 0. Without looping the buffer stops at
            // its end; with it the buffer plays round until Stop.
            NativeFormat.Check(internalBuffer->Play(0, (uint)priority, looping ? DSBPLAY_LOOPING : 0), "Play");
        }

        public unsafe void Stop()
        {
            NativeFormat.Check(internalBuffer->Stop(), "Stop");
        }

        public unsafe void SetPosition(int position)
        {
            // The position is a byte offset from the buffer's start.
            NativeFormat.Check(internalBuffer->SetCurrentPosition((uint)position), "SetCurrentPosition");
        }

        public unsafe void SetVolume(int volume)
        {
            // Volume is in hundredths of a decibel: 0 is full level and negative values attenuate.
            NativeFormat.Check(internalBuffer->SetVolume(volume), "SetVolume");
        }

        /// <summary>
        /// Copies count bytes of data from dataOffset into the buffer at bufferOffset, wrapping
        /// round its end.
        /// </summary>
        public unsafe void Write(int bufferOffset, byte[] data, int dataOffset, int count)
        {
            void* p1, p2;
            uint b1, b2;
            // A span that wraps comes back in two parts, and p2 is null otherwise. data must hold
            // count bytes from dataOffset.
            NativeFormat.Check(internalBuffer->Lock((uint)bufferOffset, (uint)count, &p1, &b1, &p2, &b2, 0), "Lock");
            Marshal.Copy(data, dataOffset, (IntPtr)p1, (int)b1);
            if (p2 != null)
                Marshal.Copy(data, dataOffset + (int)b1, (IntPtr)p2, (int)b2);
            // Unlock gets exactly the pointers and sizes Lock returned.
            NativeFormat.Check(internalBuffer->Unlock(p1, b1, p2, b2), "Unlock");
        }

        public unsafe void SetNotificationPositions(PositionNotify[] positions)
        {
            if (internalNotify == null)
            {
                Guid iid = DSound.IID_IDirectSoundNotify;
                IDirectSoundNotify* notify;
                // Queried only once. DirectSound gives this interface only for buffers created
                // with CtrlPositionNotify.
                NativeFormat.Check(internalBuffer->QueryInterface((_GUID*)&iid, (void**)&notify), "QueryInterface");
                internalNotify = notify;
            }
            NativeFormat.Check(NativeFormat.SetNotificationPositions(internalNotify, positions), "SetNotificationPositions");
        }

        private unsafe void Release()
        {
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
