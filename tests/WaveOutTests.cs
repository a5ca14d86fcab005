/*
 * Tests run WMPlayer and WMRecorder against files named by the MANAGEDWM_STANDIN_OUTPUT and
 * MANAGEDWM_STANDIN_CAPTURE environment variables. Played bytes are read back from the output
 * file, and recorded bytes come from the capture file. xUnit builds a new instance for each test,
 * so each test gets its own output path and half-second WAV. Dispose clears both variables and
 * deletes both files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DaldaRa;
using Xunit;

namespace Tests
{
    public class WaveOutTests : IDisposable
    {
        /// <summary>
        /// A unique file per test instance keeps one test's played bytes out of another's.
        /// </summary>
        private readonly string _output = Path.Combine(Path.GetTempPath(), "wm-out-" + Guid.NewGuid().ToString("N") + ".pcm");
        private readonly string _wav;
        /// <summary>
        /// 24000 stereo frames of (i, -i) make 96000 bytes, half a second at 48000 Hz.
        /// </summary>
        private readonly byte[] _samples = TestWav.StereoRamp(24000, 1);

        public WaveOutTests()
        {
            // The variable is set here, before any test creates a player.
            Environment.SetEnvironmentVariable("MANAGEDWM_STANDIN_OUTPUT", _output);
            _wav = TestWav.WriteTemp(TestWav.Build(2, 48000, _samples));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MANAGEDWM_STANDIN_OUTPUT", null);
            Environment.SetEnvironmentVariable("MANAGEDWM_STANDIN_CAPTURE", null);
            File.Delete(_output);
            File.Delete(_wav);
        }

        [Fact]
        public void WavPlaysThroughWaveOutToTheEnd()
        {
            var player = new WMPlayer(32768, 48);
            try
            {
                Assert.True(player.Load(new PlayItem(new MediaUri(_wav))));
                player.Play();
                // The test waits up to 5 seconds for the player to reach Done.
                Assert.True(TestWav.WaitFor(() => player.Status == AudioUnitStatus.Done, 5000));
                // The output file can lag behind the Done status, so its length is awaited
                // separately, and it is read with sharing because it may still be open for
                // writing.
                Assert.True(TestWav.WaitFor(() => TestWav.ReadShared(_output).Length >= _samples.Length, 2000));
                byte[] played = TestWav.ReadShared(_output);
                // Only the first 96000 bytes are compared, since the output may be longer than the
                // samples.
                Assert.Equal(_samples, played.Take(_samples.Length).ToArray());
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void PauseHoldsAndSeekMovesThePosition()
        {
            var player = new WMPlayer(32768, 48);
            try
            {
                Assert.True(player.Load(new PlayItem(new MediaUri(_wav))));
                player.Play();
                Thread.Sleep(250);
                player.Pause();
                TimeSpan paused = player.GetPositionDuration();
                Thread.Sleep(200);
                // While paused, the position must not move over 200 ms.
                Assert.Equal(paused, player.GetPositionDuration());

                player.Seek(TimeSpan.FromSeconds(0.1));
                // Seeking to 0.1 s must report 0.1 s to three decimals.
                Assert.Equal(0.1, player.GetPositionDuration().TotalSeconds, 3);
                player.Play();
                Thread.Sleep(100);
                Assert.InRange(player.GetPositionDuration().TotalSeconds, 0.1, 0.25);
                // Setting Speed to 0.5 must throw ArgumentOutOfRangeException.
                Assert.Throws<ArgumentOutOfRangeException>(() => player.Speed = 0.5f);
            }
            finally
            {
                // Stop runs before Dispose even when an assertion fails.
                player.Stop(false);
                player.Dispose();
            }
        }

        [Fact]
        public void RecorderRecordsTheCaptureFile()
        {
            // The capture file holds the raw ramp bytes with no WAV header.
            string capturePath = TestWav.WriteTemp(_samples, ".pcm");
            Environment.SetEnvironmentVariable("MANAGEDWM_STANDIN_CAPTURE", capturePath);
            var recorder = new WMRecorder(32768, 48);
            var target = new MemoryStream();
            recorder.TargetStream = target;
            try
            {
                recorder.SetStatus(AudioUnitStatus.Recording);
                // The test waits up to 6 seconds until the recorder reports at least 4096 samples.
                Assert.True(TestWav.WaitFor(() => recorder.GetSamplePosition() >= 4096, 6000));
                recorder.SetStatus(AudioUnitStatus.Stopped);
                Thread.Sleep(100);
                byte[] recorded = target.ToArray();
                // Whatever was recorded must equal the same-length start of the capture file.
                Assert.Equal(_samples.Take(recorded.Length).ToArray(), recorded);
            }
            finally
            {
                recorder.Dispose();
                File.Delete(capturePath);
            }
        }

        [Fact]
        public void InputChannelsAreListedWithTheMapperOnlyWhenAsked()
        {
            // Passing true puts Microsoft Sound Mapper first, ahead of the two input devices.
            Assert.Equal(new[] { "MME:Microsoft Sound Mapper", "MME:Stand-in Microphone", "MME:Stand-in Line In" },
                WMRecorder.GetInputChannels(true).Select(c => c.ToString()));
            WMChannel[] inputs = WMRecorder.GetInputChannels(false);
            // Without the mapper, the two devices carry IDs 0 and 1.
            Assert.Equal(new[] { 0, 1 }, inputs.Select(c => c.DeviceID));
        }
    }
}
