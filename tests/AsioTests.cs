using System;
using System.IO;
using System.Linq;
using System.Threading;
using DaldaRa;
using Xunit;

namespace Tests
{
    public class AsioTests : IDisposable
    {
        private readonly string _output = Path.Combine(Path.GetTempPath(), "asio-out-" + Guid.NewGuid().ToString("N") + ".pcm");

        public AsioTests()
        {
            Environment.SetEnvironmentVariable("MANAGEDASIO_STANDIN_OUTPUT", _output);
            AsioAudioManager.InitializeAudioDriver(AsioAudioManager.GetDriverNames()[0]);
        }

        public void Dispose()
        {
            AsioAudioManager.CloseAudioDriver();
            Environment.SetEnvironmentVariable("MANAGEDASIO_STANDIN_OUTPUT", null);
            Environment.SetEnvironmentVariable("MANAGEDASIO_STANDIN_CAPTURE", null);
            File.Delete(_output);
        }

        /// <summary>
        /// The 16-bit values the stand-in played on an output channel (the top half of its 32-bit
        /// samples), from the first non-silent one.
        /// </summary>
        short[] Played(int channel)
        {
            byte[] bytes = TestWav.ReadShared(_output);
            // Each 16-byte record is one frame of 4-byte samples, and channel*4+2 picks the upper
            // two bytes of that channel's sample as BitConverter reads them on a little-endian
            // machine. For example, channel 1 of frame 3 is read at 3*16+4+2 = 54.
            var values = new short[bytes.Length / 16];
            for (int i = 0; i < values.Length; i++)
                values[i] = BitConverter.ToInt16(bytes, i * 16 + channel * 4 + 2);
            return values;
        }

        [Fact]
        public void DriverIsListedAndInitialized()
        {
            Assert.Equal(new[] { "Stand-in ASIO" }, AsioAudioManager.GetDriverNames());
            Assert.True(AsioAudioManager.IsAudioDriverInitialized);
            Assert.Equal(2048, AsioAudioManager.SamplesInEachBufferHalf);
            Assert.Equal(2, AsioPlayer.GetOutputChannels().Length);
        }

        [Theory]
        [InlineData(48000)]
        [InlineData(96000)]
        public void StereoPlayerPlaysBothChannels(int rate)
        {
            // A fifth of a second gives 9600 frames at 48000 Hz and 19200 at 96000. Left gets 1,
            // 2, 3… and right the negatives, all within short range.
            int frames = rate / 5;
            var values = new short[frames * 2];
            for (int i = 0; i < frames; i++)
            {
                values[2 * i] = (short)(i + 1);
                values[2 * i + 1] = (short)-(i + 1);
            }
            string wav = TestWav.WriteTemp(TestWav.Build(2, rate, TestWav.Samples(values)));
            var player = new AsioPlayer(32768, 48, 0, 1);
            try
            {
                Assert.True(player.Load(new PlayItem(new MediaUri(wav))));
                player.Play();
                Assert.True(TestWav.WaitFor(() => player.Status == AudioUnitStatus.Done, 5000));
                Thread.Sleep(200);
                short[] left = Played(0).SkipWhile(v => v == 0).ToArray();
                short[] right = Played(1).SkipWhile(v => v == 0).ToArray();
                // At 96000 Hz the output must hold every second input frame: step 2 gives count
                // 9600 and left values 1, 3, 5…. At 48000, step 1 gives 1, 2, 3…. Leading silence
                // is dropped above so the comparison starts at the first sample played.
                int step = rate / 48000;
                int count = frames / step;
                Assert.Equal(Enumerable.Range(0, count).Select(i => (short)(i * step + 1)), left.Take(count));
                Assert.Equal(Enumerable.Range(0, count).Select(i => (short)-(i * step + 1)), right.Take(count));
            }
            finally
            {
                player.Dispose();
                File.Delete(wav);
            }
        }

        [Fact]
        public void RefusedFormatFailsTheLoad()
        {
            string wav = TestWav.WriteTemp(TestWav.Build(2, 44100, TestWav.StereoRamp(4410, 1)));
            var player = new AsioPlayer(32768, 48, 2, 3);
            try
            {
                Assert.False(player.Load(new PlayItem(new MediaUri(wav))));
                Assert.Null(player.CurrentPlayingItem);
            }
            finally
            {
                player.Dispose();
                File.Delete(wav);
            }
        }

        [Fact]
        public void MonoRecorderWritesTheInputAndChannelsAreEngagedOnce()
        {
            // The driver is closed and opened again so it starts after the capture variable is
            // set. The capture holds 16384 frames of 8 bytes, each with i<<16 in its first four
            // bytes and zeros after, so the top 16 bits of the first sample count 0, 1, 2….
            AsioAudioManager.CloseAudioDriver();
            var capture = new byte[2048 * 8 * 8];
            for (int i = 0; i < capture.Length / 8; i++)
                BitConverter.GetBytes(i << 16).CopyTo(capture, i * 8);
            string capturePath = TestWav.WriteTemp(capture, ".pcm");
            Environment.SetEnvironmentVariable("MANAGEDASIO_STANDIN_CAPTURE", capturePath);
            AsioAudioManager.InitializeAudioDriver("Stand-in ASIO");

            var target = new MemoryStream();
            AsioInputProcessor recorder = AsioAudioManager.CreateMonoRecorder(0, 16, 48000);
            try
            {
                // Channel 0 is held by recorder, so a second recorder on it is refused.
                Assert.Throws<InvalidOperationException>(() => AsioAudioManager.CreateMonoRecorder(0, 16, 48000));
                // A refused processor leaves its free channels free.
                Assert.Throws<InvalidOperationException>(() => AsioAudioManager.CreateStereoRecorder(1, 0, 16, 48000));
                AsioAudioManager.CreateMonoRecorder(1, 16, 48000).Dispose();
                recorder.Streams["Mono"].UnderlyingStream = target;
                // Made and bound, the processor rewinds its stream when it first starts.
                target.WriteByte(0xFF);
                recorder.Status = ProcessorStatus.Processing;
                // 8192 bytes are the 4096 16-bit values of two 2048-sample buffer halves. They
                // must read 0, 1, 2…, the top halves of the captured samples, starting at byte 0.
                Assert.True(TestWav.WaitFor(() => target.Length >= 2048 * 2 * 2, 3000));
                recorder.Status = ProcessorStatus.Stopped;
                short[] recorded = new short[2048 * 2];
                Buffer.BlockCopy(target.ToArray(), 0, recorded, 0, recorded.Length * 2);
                Assert.Equal(Enumerable.Range(0, recorded.Length).Select(i => (short)i), recorded);
            }
            finally
            {
                recorder.Dispose();
                File.Delete(capturePath);
            }
            // Once recorder is disposed, its channel 0 can be taken again.
            AsioAudioManager.CreateMonoRecorder(0, 16, 48000).Dispose();
        }
    }
}
