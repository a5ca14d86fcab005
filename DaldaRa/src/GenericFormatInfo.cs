/*
 * Holds the format details of a media stream behind IMediaFormatInfo. The setters are internal, so
 * only this assembly fills them in, and Chunks always returns null.
 */
using System;

namespace DaldaRa
{
    [Serializable]
    public class GenericFormatInfo : IMediaFormatInfo
    {
        internal GenericFormatInfo() { }

        public int SamplesPerSecond { get; internal set; }

        public int BitsPerSample { get; internal set; }

        public string FormatExtension { get; internal set; }

        public TimeSpan Duration { get; internal set; }

        public bool IsLive { get; internal set; }

        public Channels Channels { get; internal set; }

        public Chunk[] Chunks { get { return null; } }

        public int ByteRate { get; internal set; }

    }
}
