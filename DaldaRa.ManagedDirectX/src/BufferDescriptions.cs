using System;

namespace DaldaRa.ManagedDirectX
{
    /// <summary>
    /// DirectSound cooperative levels (DSSCL_*).
    /// </summary>
    public enum CooprativeLevel
    {
        Normal = 1,
        Priority = 2,
        Exclusive = 3,
        WritePrimary = 4
    }

    /// <summary>
    /// Secondary buffer capability flags (DSBCAPS_*).
    /// </summary>
    [Flags]
    public enum SecondaryBufferCaps
    {
        ControlFrequency = 0x20,
        ControlVolume = 0x80,
        CtrlPositionNotify = 0x100,
        GlobalFocus = 0x8000
    }

    /// <summary>
    /// 3D algorithm of a secondary buffer; Default is DS3DALG_DEFAULT (GUID_NULL).
    /// </summary>
    public enum ThreeDAlgorithm
    {
        Default
    }

    /// <summary>
    /// Capture buffer flags (DSCBCAPS_*).
    /// </summary>
    [Flags]
    public enum CaptureBufferDescFlags
    {
        None = 0
    }

    /// <summary>
    /// Format, size and capabilities of a secondary buffer to create.
    /// </summary>
    public struct SecondaryBufferDescription
    {
        public short BitsPerSample;
        public int BufferBytes;
        public short Channels;
        public SecondaryBufferCaps Flags;
        public int SamplesPerSec;
        public ThreeDAlgorithm ThDAlgorithm;
    }

    /// <summary>
    /// Format and size of a capture buffer to create.
    /// </summary>
    public struct CaptureBufferDescription
    {
        public short BitsPerSample;
        public int BufferBytes;
        public short Channels;
        public CaptureBufferDescFlags Flags;
        public int SamplesPerSec;
    }

    /// <summary>
    /// An offset of a buffer and the event to set when the cursor passes it (DSBPOSITIONNOTIFY).
    /// </summary>
    public struct PositionNotify
    {
        public int dwOffset;
        public IntPtr hEventNotify;
    }
}
