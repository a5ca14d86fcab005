/*
 * Tests check peak extraction from 16-bit PCM WAV data in three ways: from a file through
 * WaveFormHelper, from a stream wrapped by WaveStreamListener, and by windowing a peak stream with
 * WaveForm.GetSpkData. Peaks are laid out per block, then per channel, as a maximum followed by a
 * minimum. In the expected values each 256-frame block gets one such group. GetSpkDataPosition is
 * checked for mapping a pointer in the visible window to a fraction of the recording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DaldaRa;
using WaveForm;
using Xunit;

namespace Tests
{
    public class WaveFormTests
    {
        /// <summary>
        /// Peaks of a stereo ramp of 512 frames: frame i is (10 i, -10 i), so each 256-frame block
        /// has its own extremes.
        /// </summary>
        static readonly short[] RampPeaks = { 2550, 0, 0, -2550, 5110, 2560, -2560, -5110 };

        /// <summary>
        /// Reads the peak bytes back as 16-bit values; an odd trailing byte would be dropped.
        /// </summary>
        static short[] Shorts(byte[] bytes)
        {
            var values = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, values, 0, bytes.Length);
            return values;
        }

        [Fact]
        public void PeaksOfAWavFileHoldMaxAndMinPerBlockAndChannel()
        {
            string path = TestWav.WriteTemp(TestWav.Build(2, 48000, TestWav.StereoRamp(512, 10)));
            try
            {
                SpkStream spk = WaveFormHelper.GetSpkFromWaveFileName(path, true);
                // The peak header carries the source format: 2 channels, 16 bits, 48000 Hz.
                Assert.Equal(new WaveFormat(2, 16, 48000), spk.SpkHeader.WaveFormat);
                // The header time stamp comes from the file's last write time.
                Assert.Equal(File.GetLastWriteTime(path), spk.SpkHeader.TimeStamp);
                var samples = new MemoryStream();
                spk.SpkSampleStream.CopyTo(samples);
                // Block 0 covers frames 0 to 255, so the left channel gives max 2550 and min 0 and
                // the right gives 0 and -2550. Block 1 covers frames 256 to 511 and gives 5110,
                // 2560, -2560, -5110.
                Assert.Equal(RampPeaks, Shorts(samples.ToArray()));

                WaveFormatInfo info = WaveHelper.ToWaveFormatInfo(spk.SpkHeader.WaveFormat);
                Assert.Equal(Channels.Stereo, info.Channels);
                // BlockAlign 4 is 2 channels times 2 bytes per sample.
                Assert.Equal(4, info.BlockAlign);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AFileThatIsNotWavGivesNoPeaks()
        {
            // Eight bytes with an .mp3 extension, not a RIFF WAVE file.
            string path = TestWav.WriteTemp(new byte[] { 0xFF, 0xFB, 0x90, 0x64, 0, 0, 0, 0 }, ".mp3");
            try
            {
                SpkStream spk = WaveFormHelper.GetSpkFromWaveFileName(path, true);
                // A file that is not WAV gives an empty sample stream, yet its header still
                // reports a 16-bit format.
                Assert.Equal(0, spk.SpkSampleStream.Length);
                Assert.Equal(16, spk.SpkHeader.WaveFormat.BitsPerSample);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ListenerTakesPeaksPastAChunkBeforeTheData()
        {
            // Chunk pads the 17-byte LIST body to 18 bytes, so the listener must skip an odd-sized
            // chunk and its pad byte before it reaches the data.
            byte[] wav = TestWav.Riff(TestWav.Fmt(1, 2, 48000, 16), TestWav.Chunk("LIST", new byte[17]), TestWav.Chunk("data", TestWav.StereoRamp(512, 10)));
            var peaks = new MemoryStream();
            bool enabled;
            Stream reader = WaveStreamListener.CreateReader(new MemoryStream(wav), peaks, out enabled);
            Assert.True(enabled);
            // Peaks are gathered only as bytes pass through the reader, so the reader is drained
            // before the peaks are checked.
            reader.CopyTo(Stream.Null);
            Assert.Equal(RampPeaks, Shorts(peaks.ToArray()));
        }

        [Fact]
        public void ListenerPassesBytesThroughAndCollectsTheSamePeaks()
        {
            byte[] wav = TestWav.Build(2, 48000, TestWav.StereoRamp(512, 10));
            var peaks = new MemoryStream();
            bool enabled;
            Stream reader = WaveStreamListener.CreateReader(new MemoryStream(wav), peaks, out enabled);
            Assert.True(enabled);
            Assert.Equal(wav.Length, reader.Length);
            var copy = new MemoryStream();
            // Reads of 100 bytes end in the middle of chunks, frames and blocks, yet the copy must
            // match byte for byte and the peaks must match.
            var buffer = new byte[100];
            int n;
            while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
                copy.Write(buffer, 0, n);

            Assert.Equal(wav, copy.ToArray());
            Assert.Equal(RampPeaks, Shorts(peaks.ToArray()));

            // Builds a peak stream from the collected peaks, with the format the listener read
            // from the fmt chunk.
            SpkStream spk = WaveFormHelper.GetSpkFromSpkSampleStream(peaks, new DateTime(2020, 1, 2), ((WaveStreamListener)reader).WaveFormat);
            var whole = new MemoryStream();
            spk.CopyTo(whole);
            Assert.Equal(spk.Length, whole.Length);
            // The whole stream copies to its stated Length, and its sample part holds exactly the
            // collected peaks.
            Assert.Equal(peaks.Length, spk.SpkSampleStream.Length);

            bool notWav;
            // For 1000 zero bytes, which hold no RIFF header, the out flag reports that peak
            // collection is off.
            WaveStreamListener.CreateReader(new MemoryStream(new byte[1000]), new MemoryStream(), out notWav);
            Assert.False(notWav);
        }

        /// <summary>
        /// A mono peak stream of 4000 blocks; block k holds (k, -k).
        /// </summary>
        static MemoryStream Blocks()
        {
            // 8000 values make 4000 blocks, each a max then a min.
            var values = new short[8000];
            for (int k = 0; k < 4000; k++)
            {
                values[2 * k] = (short)k;
                values[2 * k + 1] = (short)-k;
            }
            var bytes = new byte[values.Length * 2];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return new MemoryStream(bytes);
        }

        /// <summary>
        /// One list per channel is passed, and GetSpkData fills channel 0's maxima and minima.
        /// </summary>
        static List<short> Data(int zoom, double position, out List<short> min)
        {
            IList<IList<short>> max = new List<IList<short>> { new List<short>() };
            IList<IList<short>> mins = new List<IList<short>> { new List<short>() };
            global::WaveForm.WaveForm.GetSpkData(Blocks(), 1, zoom, position, max, mins);
            min = (List<short>)mins[0];
            return (List<short>)max[0];
        }

        [Fact]
        public void GetSpkDataReadsTheWindowOfZoomAndPosition()
        {
            List<short> min;
            List<short> max = Data(1, 0, out min);
            Assert.Equal(1000, max.Count);
            // At zoom 1, 1000 points span all 4000 blocks, so each point merges 4 blocks: blocks 0
            // to 3 give 3 and -3, and the last point ends at block 3999.
            Assert.Equal(3, max[0]);
            Assert.Equal(-3, min[0]);
            Assert.Equal(3999, max[999]);

            max = Data(2, 0.5, out min);
            Assert.Equal(1000, max.Count);
            // At zoom 2 and position 0.5, 1000 points cover blocks 2000 to 3999, two per point:
            // blocks 2000 and 2001 give 2001 and -2001.
            Assert.Equal(2001, max[0]);
            Assert.Equal(-2001, min[0]);
            Assert.Equal(3999, max[999]);
        }

        [Fact]
        public void GetSpkDataPositionMapsThePointerIntoTheRecording()
        {
            Assert.Equal(0.3, global::WaveForm.WaveForm.GetSpkDataPosition(16000, 1, 1, 0, 0.3), 6);
            Assert.Equal(0.25, global::WaveForm.WaveForm.GetSpkDataPosition(16000, 1, 4, 0.25, 0), 6);
            // At zoom 4 the window is a quarter of the recording, so a pointer at 1 from position
            // 0.25 maps to 0.25 + 0.25 = 0.5.
            Assert.Equal(0.5, global::WaveForm.WaveForm.GetSpkDataPosition(16000, 1, 4, 0.25, 1), 6);
            // With position 1 the result is 1, not 1.25, so the mapped value stays within the
            // recording.
            Assert.Equal(1, global::WaveForm.WaveForm.GetSpkDataPosition(16000, 1, 4, 1, 1), 6);
        }
    }
}
