using System;

namespace DaldaRa 
{
    /// <summary>
    /// Format of the first frame header found by Mp3Parser; the values are assumed to hold for the
    /// whole stream.
    /// </summary>
    [Serializable]
    public class MP3FormatInfo : IMediaFormatInfo
    {
        public MP3FormatInfo() { }


        // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/wcemedia5/html/sound_formats.asp


        // E-Formats.File Types - IMediaDet Concepts - DirectX Media - MSDN
        // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/directshow/htm/efilefomatstypes.asp

        public string FormatExtension
        {
            get { return "mp3"; }
        }

        public TimeSpan Duration { get; internal set; }

        public bool IsLive { get; internal set; }

        public Channels Channels
        {
            get
            {
                // Every mode other than Mono, including dual channel, is reported as Stereo.
                return ChannelMode != MpegChannelMode.Mono ? Channels.Stereo : Channels.Mono;
            }
        }

        public Chunk[] Chunks { get; internal set; }

        /// <summary>
        /// Kilobits per second
        /// </summary>
        public int Bitrate { get; set; }

        public int ByteRate
        {
            // Bitrate is in kbit/s; for example, 128 gives 128 * 1000 / 8 = 16000 bytes/s.
            get { return Bitrate * 1000 / 8; }
        }

        /// <summary>
        /// Compressed data has no fixed bit depth, so this is 0 and any assigned value is ignored.
        /// </summary>
        public int BitsPerSample { get { return 0; } set { } }

        /// <summary>
        /// Samples per second, which is different than ByteRate
        /// </summary>
        public int SamplesPerSecond { get; set; }

        public MpegAudioVersionID AudioVersionID { get; set; }

        public MpegLayer Layer { get; set; }

        public bool IsCrcProtected { get; set; }

        public bool IsCopyrighted { get; set; }

        public MpegChannelMode ChannelMode { get; set; }

        public MpegOriginalState OriginalMode { get; set; }

        public int FrameSize
        {
            get
            {
                // A frame holds 1152 samples, or 576 in MPEG-2 and 2.5 Layer III. Example: Layer III
                // at 128 kbit/s and 44100 Hz gives floor(1152000 * 128 / 352800) = 417 bytes;
                // padding is not added.
                return (int)Math.Floor((Layer == MpegLayer.LayerIII && AudioVersionID != MpegAudioVersionID.MPEGVersion1 ? 576000d : 1152000d) * Bitrate / (SamplesPerSecond * 8d));
            }
        }
    }
}
