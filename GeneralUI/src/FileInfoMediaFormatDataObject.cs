/*
 * Snapshot of an audio format for the Audio Info tab, copied from an IMediaFormatInfo at
 * construction, plus a text summary. Fields common to all formats are copied directly and
 * BlockAlign is computed. The format tag is read only when the source is a wave format.
 */
namespace GeneralUI
{
    using System;
    using System.Text;
    using DaldaRa;

    class FileInfoMediaFormatDataObject : FileInfoItemDataObject
    {
        public FileInfoMediaFormatDataObject(IMediaFormatInfo mediaFormat)
            : base("Audio Info")
        {
            // -1 marks a non-wave source, and ToString tests for it to leave out the format line.
            this.FormatTagCode = -1;
            this.BitsPerSample = mediaFormat.BitsPerSample;
            // Bytes per sample frame, worked out from the header values, e.g. 16 bits / 8 * 2
            // channels = 4. A partly used byte still takes a whole one, so 12 bits gives 2 bytes per
            // channel.
            this.BlockAlign = (mediaFormat.BitsPerSample + 7) / 8 * (Int16)mediaFormat.Channels;

            if (mediaFormat is DaldaRa.WaveFormatInfo)
            {
                DaldaRa.WaveFormatInfo waveFormatInfo = (DaldaRa.WaveFormatInfo)mediaFormat;
                this.FormatTagCode = waveFormatInfo.FormatTagCode;
            }

            // ByteRate is copied from the source, not derived from BlockAlign and the sample rate.
            this.ByteRate = mediaFormat.ByteRate;
            this.Channels = mediaFormat.Channels;
            this.Duration = mediaFormat.Duration;
            this.FormatExtension = mediaFormat.FormatExtension;
            this.SamplesPerSecond = mediaFormat.SamplesPerSecond;
        }
        public int BitsPerSample { get; set; }
        public int BlockAlign { get; set; }
        public int ByteRate { get; set; }
        public Channels Channels { get; set; }
        public TimeSpan Duration { get; set; }
        public string FormatExtension { get; set; }
        public int SamplesPerSecond { get; set; }
        public int FormatTagCode { get; set; }

        #region FileInfoItemDataObject Members

        public override Type Ui
        {
            get { return typeof(WaveFormatInfo); }
            protected set { throw new NotImplementedException(); }
        }

        #endregion

        /// <summary>
        /// Builds one line per field in a fixed order: rate, bits, channels, optional format,
        /// duration, block align, byte rate. For example, a 16-bit stereo wave with tag 1 gives
        /// "Format: Windows PCM" and "Sample Size(BlockAlign) : 4".
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Sampling Rate : " + SamplesPerSecond.ToString());
            sb.AppendLine("Bits Per Sample : " + BitsPerSample.ToString());
            sb.AppendLine("Channels : " + Channels.ToString());
            // Only wave formats carry a tag; PCM's tag 1 is shown as Windows PCM and any other value
            // as None PCM.
            if (this.FormatTagCode != -1)
            {
                sb.AppendLine("Format: " + (this.FormatTagCode == 1 ? "Windows PCM" : "None PCM"));
            }
            // Duration goes through the shared TimeSpanToStr helper rather than TimeSpan's own
            // formatting.
            sb.AppendLine("Duration : " + GlobalFunctions.TimeSpanToStr(this.Duration));
            sb.AppendLine("Sample Size(BlockAlign) : " + BlockAlign.ToString());
            sb.AppendLine("Byte Rate : " + ByteRate.ToString());

            return sb.ToString();
        }
    }
}
