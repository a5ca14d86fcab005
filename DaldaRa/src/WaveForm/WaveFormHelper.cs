using System;
using System.IO;
using DaldaRa;

namespace WaveForm
{
    /// <summary>
    /// Builds SPK peak data.
    /// </summary>
    public static class WaveFormHelper
    {
        /// <summary>
        /// The peaks of a WAV file. With useSpkFile an SPK file beside it (same name, extension
        /// SPK) is read instead, when its time stamp is the WAV's last write time. A file that is
        /// not WAV gives a stream with no peaks.
        /// </summary>
        public static SpkStream GetSpkFromWaveFileName(string fileName, bool useSpkFile)
        {
            DateTime stamp = File.GetLastWriteTime(fileName);
            string spkFile = Path.ChangeExtension(fileName, "SPK");
            if (useSpkFile && File.Exists(spkFile))
            {
                SpkStream saved = SpkStream.FromFile(spkFile);
                if (saved != null && saved.SpkHeader.TimeStamp == stamp)
                    return saved;
            }

            var parser = new WavParser();
            // A file that does not open as WAV gives no peaks, under a plain PCM header.
            if (!parser.OpenMedia(new MediaUri(fileName)))
                return new SpkStream(new SpkHeader(new WaveFormat(2, 16, 48000), stamp, PeakBuilder.FramesPerPeak), new byte[0]);
            try
            {
                // The sample stream is made first: it sets the format read after it.
                Stream samples = parser.WavSampleStream;
                WaveFormat format = parser.WavSampleStreamFormat;
                if (!PeakBuilder.Supports(format))
                    throw new NotSupportedException("No peaks can be taken from " + format + ".");
                var peaks = new MemoryStream();
                var builder = new PeakBuilder(format, peaks);
                var buffer = new byte[65536];
                int read;
                while ((read = samples.Read(buffer, 0, buffer.Length)) > 0)
                    builder.Add(buffer, 0, read);
                builder.Flush();
                return new SpkStream(new SpkHeader(format, stamp, PeakBuilder.FramesPerPeak), peaks.ToArray());
            }
            finally
            {
                parser.CloseMedia();
            }
        }

        /// <summary>
        /// Wraps peak samples collected by a WaveStreamListener with a header.
        /// </summary>
        public static SpkStream GetSpkFromSpkSampleStream(MemoryStream spkSampleStream, DateTime timeStamp, WaveFormat format)
        {
            return new SpkStream(new SpkHeader(format, timeStamp, PeakBuilder.FramesPerPeak), spkSampleStream.ToArray());
        }
    }

    public static class WaveHelper
    {
        /// <summary>
        /// The PCM format info of a format; its sample byte length is left for the caller.
        /// </summary>
        public static WaveFormatInfo ToWaveFormatInfo(WaveFormat format)
        {
            return new WaveFormatInfo(format.Channels == 1 ? Channels.Mono : Channels.Stereo, format.BitsPerSample, format.SamplesPerSecond, 1);
        }
    }
}
