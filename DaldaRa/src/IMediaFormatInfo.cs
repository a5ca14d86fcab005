/*
 * Read-only description of a media's format: sample rate, bit depth, channels, duration, chunks,
 * byte rate, extension, and whether it is live.
 */
using System;
using System.Xml.Serialization;

namespace DaldaRa
{
    public interface IMediaFormatInfo
    {
        int SamplesPerSecond { get; }
        int BitsPerSample { get; }
        string FormatExtension { get; }
        bool IsLive { get; }
        TimeSpan Duration { get;}
        Channels Channels { get; }
        Chunk[] Chunks { get; }

        /// <summary>
        /// Bitrate/8 * Channels * BitsPerSample * SamplesPerSecond / BytePerSample (frame size)
        /// </summary> 
        int ByteRate { get; }
    }
}
