namespace DaldaRa {

    using System;

    /// <summary>
    /// A different class is required since we have not implemented Object ID file definitions. 
    /// </summary>
    [Serializable]
    public class WaveFormatInfo : IMediaFormatInfo {


        /// <summary>
        /// Creates a new instance of this class from <see cref="WavParser.ReadWaveDirectly"/>
        /// </summary>
        internal WaveFormatInfo() {

        }

        /// <summary>
        /// Creates a new instance of <see cref="WaveFormatInfo"/>.
        /// You can pass in extra chunks to append to existing wave file. WARNING: not all chunks are supported.
        /// </summary>
        /// <param name="channels"></param>
        /// <param name="bitsPerSample"></param>
        /// <param name="samplesPerSecond"></param>
        /// <param name="chunks"></param>
        public WaveFormatInfo(Channels channels, int bitsPerSample, int samplesPerSecond, int formatTagCode, params Chunk[] chunks) {
            this.Channels = channels;
            this.Chunks = chunks;
            this.SamplesPerSecond = samplesPerSecond;
            this.FormatTagCode = formatTagCode;
            this.BitsPerSample = bitsPerSample;
            // Derived values assume whole bytes per sample. For example, stereo 16-bit gives 4
            // bytes per frame, and at 44100 Hz that is a ByteRate of 176400.
            this.BlockAlign = (int)channels * bitsPerSample / 8;
            this.ByteRate = samplesPerSecond * BlockAlign;
        }


        public virtual string FormatExtension {
            get { return ".wav"; }
        }

        public int FormatTagCode { get; internal set; }
        public int SamplesPerSecond { get; internal set; }
        public bool IsLive { get; internal set; }
        public int BitsPerSample { get; internal set; }
        public int BlockAlign { get; internal set; }
        public int ByteRate { get; internal set; }
        public long SamplesByteLength { get; set; }
        public BWFChunk BwfInformation { get; internal set; }
        public bool HasBwfInformation {
            get { return BwfInformation != null; }
        }
        public TimeSpan Duration {
            get {
                // Parsed media with ByteRate 0 reports zero duration instead of dividing by zero.
                if (ByteRate == 0) {
                    return TimeSpan.Zero;
                }
                else{
                    // Truncates to whole milliseconds. For example, 176400 bytes at 176400 bytes
                    // per second is 1000 ms.
                    return TimeSpan.FromMilliseconds(Math.Floor((double)SamplesByteLength * 1000 / ByteRate));
                }
            }
        }
        public Channels Channels { get; internal set; }
        public Chunk[] Chunks { get; internal set; }
        public bool IsLengthValid { get; set; }
    }
}
