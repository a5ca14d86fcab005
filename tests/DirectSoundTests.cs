/*
 * Drives DirectSoundPlayer and DirectSoundRecorder end to end against devices whose output and
 * capture go through files named by environment variables. Each player test writes a ramp WAV with
 * TestWav, loads it, drives Play, Pause, Seek, Stop, Speed and Volume, and checks positions,
 * status events and the bytes the device wrote to the output file. The constructor points the
 * output variable at a per-instance temp file. Dispose clears both variables and deletes every
 * file the test made, so each test begins with no leftover output or capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DaldaRa;
using Xunit;

namespace Tests
{
    public class DirectSoundTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance gives each test its own output file; xUnit builds a new
        /// instance for every test, so played bytes never mix between tests.
        /// </summary>
        private readonly string _output = Path.Combine(Path.GetTempPath(), "ds-out-" + Guid.NewGuid().ToString("N") + ".pcm");
        /// <summary>
        /// Files made by Wav or by the recorder test, deleted in Dispose along with the output
        /// file.
        /// </summary>
        private readonly List<string> _files = new List<string>();

        public DirectSoundTests()
        {
            // Set before any player is built, so the device writes to this test's file.
            Environment.SetEnvironmentVariable("DSOUND_STANDIN_OUTPUT", _output);
        }

        public void Dispose()
        {
            // Both variables are process-wide, so they are cleared here to keep a later test from
            // writing to, or capturing from, a deleted file.
            Environment.SetEnvironmentVariable("DSOUND_STANDIN_OUTPUT", null);
            Environment.SetEnvironmentVariable("DSOUND_STANDIN_CAPTURE", null);
            // File.Delete does nothing for a path that was never created, so a test that wrote no
            // output still disposes without error.
            foreach (string file in _files.Concat(new[] { _output }))
                File.Delete(file);
        }

        /// <summary>
        /// A stereo 16-bit 48 kHz WAV of a ramp, written to a file; returns its path.
        /// </summary>
        private string Wav(int frames, out byte[] samples)
        {
            // samples holds only the interleaved PCM bytes, with no header, so it can be compared
            // byte for byte with what the device wrote.
            samples = TestWav.StereoRamp(frames, 1);
            string path = TestWav.WriteTemp(TestWav.Build(2, 48000, samples));
            // Recorded so Dispose removes the WAV.
            _files.Add(path);
            return path;
        }

        private byte[] Played()
        {
            // Reads everything written to the output file so far; it is called repeatedly while
            // the device may still be writing.
            return TestWav.ReadShared(_output);
        }

        [Fact]
        public void LoadedWavPlaysToTheEnd()
        {
            byte[] samples;
            // 14400 frames at 48000 Hz is 0.3 s, which is why the duration and the final position
            // below are both 300 ms.
            string path = Wav(14400, out samples);
            var player = new DirectSoundPlayer(32768, 48);
            var statuses = new List<AudioUnitStatus>();
            // Subscribed after construction, so only statuses raised from this point on are
            // collected.
            player.StatusChanged += (s, e) => statuses.Add(e.CurrentStatus);
            try
            {
                Assert.True(player.Load(new PlayItem(new MediaUri(path))));
                Assert.Equal(TimeSpan.FromMilliseconds(300), player.MediaDuration);
                player.Play();

                Assert.True(TestWav.WaitFor(() => statuses.Contains(AudioUnitStatus.Done), 5000));
                // The exact array requires that Load adds no status and that nothing comes between
                // Playing and Done.
                Assert.Equal(new[] { AudioUnitStatus.Playing, AudioUnitStatus.Done }, statuses.ToArray());
                Assert.Equal(TimeSpan.FromMilliseconds(300), player.GetPositionDuration());

                // The device plays what it holds to the end, then silence until it stops.
                int length = -1;
                // Each round sleeps 300 ms and compares the length with the previous round's;
                // starting at -1 means the first round can never count as stable, so it returns
                // true only once two reads 300 ms apart agree, that is, when the device has
                // stopped writing.
                Assert.True(TestWav.WaitFor(() => { Thread.Sleep(300); int now = Played().Length; bool stable = now == length; length = now; return stable; }, 5000));
                byte[] played = Played();
                // Strictly longer, so some bytes were written after the last sample.
                Assert.True(played.Length > samples.Length);
                Assert.Equal(samples, played.Take(samples.Length).ToArray());
                Assert.All(played.Skip(samples.Length), b => Assert.Equal(0, b));

                // An item made from the file's stream opens the same media.
                Assert.True(player.Load(new PlayItem(new MemoryStream(File.ReadAllBytes(path)))));
                // The same 300 ms shows the stream item is parsed like the file.
                Assert.Equal(TimeSpan.FromMilliseconds(300), player.MediaDuration);
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void PauseHoldsPositionAndSeekMovesIt()
        {
            byte[] samples;
            // 96000 frames is 2 s of audio, long enough that the seek to 1.5 s and the 200 ms of
            // play after it stay inside the media.
            string path = Wav(96000, out samples);
            var player = new DirectSoundPlayer(32768, 48);
            try
            {
                Assert.True(player.Load(new PlayItem(new MediaUri(path))));
                player.Play();
                Thread.Sleep(400);
                player.Pause();
                TimeSpan paused = player.GetPositionDuration();
                // The lower bound is half of the 400 ms that was played.
                Assert.True(paused > TimeSpan.FromMilliseconds(200), paused.ToString());
                Thread.Sleep(300);
                // Still equal after 300 ms of pause, so the position is frozen, not merely slowed.
                Assert.Equal(paused, player.GetPositionDuration());
                player.Play();
                Thread.Sleep(100);
                // Play resumes from the paused position; the 0.5 s upper bound covers the 100 ms
                // sleep plus timing slack.
                Assert.InRange(player.GetPositionDuration().TotalSeconds, paused.TotalSeconds, paused.TotalSeconds + 0.5);
                player.Pause();

                player.Seek(TimeSpan.FromSeconds(1.5));
                // Seek keeps the paused status instead of starting play.
                Assert.Equal(AudioUnitStatus.Paused, player.Status);
                TimeSpan seeked = player.GetPositionDuration();
                // Compared to three decimal places, that is, within a millisecond of 1.5 s.
                Assert.Equal(1.5, seeked.TotalSeconds, 3);

                player.Play();
                Thread.Sleep(200);
                // 1.5 s plus 200 ms gives about 1.7 s; the bound of 2.2 leaves 0.5 s of slack.
                Assert.InRange(player.GetPositionDuration().TotalSeconds, 1.5, 2.2);

                player.Stop(false);
                Assert.Equal(AudioUnitStatus.Stopped, player.Status);
                // Stop(false) returns the position to zero.
                Assert.Equal(TimeSpan.Zero, player.GetPositionDuration());
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void SpeedAndVolumeChangeWhatTheDevicePlays()
        {
            byte[] samples;
            string path = Wav(96000, out samples);
            var player = new DirectSoundPlayer(32768, 48);
            try
            {
                Assert.True(player.Load(new PlayItem(new MediaUri(path))));
                // MaxSpeed * 2 is above the allowed range and 0 is below it; both throw and leave
                // the default speed of 1.
                Assert.Throws<ArgumentOutOfRangeException>(() => player.Speed = player.MaxSpeed * 2);
                Assert.Throws<ArgumentOutOfRangeException>(() => player.Speed = 0);
                Assert.Equal(1f, player.Speed);

                player.Speed = 0.5f;
                player.Volume = 0.5f;
                // The volume is passed on to both channel meters.
                Assert.Equal(0.5f, player.LeftMeter.Volume);
                Assert.Equal(0.5f, player.RightMeter.Volume);

                player.Play();
                Thread.Sleep(1000);
                player.Pause();
                byte[] played = Played();

                // Half speed: about half a second of samples in a second.
                Assert.InRange(played.Length, 48000 * 4 * 3 / 10, 48000 * 4 * 7 / 10);
                // 8192 shorts are 16384 bytes, well under the asserted floor of 48000*4*3/10 =
                // 57600 bytes (0.3 s of 4-byte stereo frames; the ceiling is 0.7 s), so the copy
                // never runs past played.
                short[] values = new short[8192];
                Buffer.BlockCopy(played, 0, values, 0, values.Length * 2);
                // Interleaving puts frame i/2 at short i, and at half speed each source frame is
                // played twice, so output frame i/2 carries source frame i/4. For example, short
                // 4000 must hold about 1000, within ±1. Only even indexes, the left channel, are
                // checked, starting at 2000.
                for (int i = 2000; i < values.Length; i += 2)
                    Assert.InRange(values[i], i / 2 / 2 - 1, i / 2 / 2 + 1);
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void UnloadEmptiesTheItem()
        {
            byte[] samples;
            // 4800 frames is 100 ms; only loading is exercised here.
            string path = Wav(4800, out samples);
            var player = new DirectSoundPlayer(32768, 48);
            try
            {
                Assert.True(player.Load(new PlayItem(new MediaUri(path))));
                Assert.NotNull(player.CurrentPlayingItem);
                // Load(null) returns true and empties the player, leaving no item and a zero
                // duration.
                Assert.True(player.Load(null));
                Assert.Null(player.CurrentPlayingItem);
                Assert.Equal(TimeSpan.Zero, player.MediaDuration);
                // A path that does not exist makes Load return false.
                Assert.False(player.Load(new PlayItem(new MediaUri(path + ".missing.wav"))));
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void DevicesAreListedWithDuplicatesNumbered()
        {
            // With true, the list starts with the primary driver entry, and the second device with
            // the same description gets "(2)" appended.
            Assert.Equal(new[] { "Primary Sound Driver", "Stand-in Speakers", "Stand-in Speakers(2)" },
                DirectSoundPlayer.GetOutputChannels(true).Select(c => c.Description));
            DirectSoundChannel[] outputs = DirectSoundPlayer.GetOutputChannels(false);
            // Without it, only the two devices remain, and each has its own GUID even though their
            // base names match.
            Assert.Equal(2, outputs.Length);
            Assert.NotEqual(outputs[0].DeviceGuid, outputs[1].DeviceGuid);
            // Input channels are numbered the same way.
            Assert.Equal(new[] { "Stand-in Microphone", "Stand-in Microphone(2)" },
                DirectSoundRecorder.GetInputChannels(false).Select(c => c.Description));
        }

        [Fact]
        public void RecorderRecordsTheCaptureAndArmedOnlyMeters()
        {
            // 96000 frames, 2 s of capture, written raw with no WAV header as the capture source.
            byte[] capture = TestWav.StereoRamp(96000, 7);
            string capturePath = TestWav.WriteTemp(capture, ".pcm");
            _files.Add(capturePath);
            // Set before the recorder is built, so it captures from this file; Dispose clears it.
            Environment.SetEnvironmentVariable("DSOUND_STANDIN_CAPTURE", capturePath);

            var recorder = new DirectSoundRecorder(32768, 48, null);
            var target = new MemoryStream();
            recorder.TargetStream = target;
            try
            {
                recorder.SetStatus(AudioUnitStatus.Recording);
                // Waits up to 6 s for the recorder to reach sample position 4096.
                Assert.True(TestWav.WaitFor(() => recorder.GetSamplePosition() >= 4096, 6000));
                recorder.SetStatus(AudioUnitStatus.Stopped);
                Thread.Sleep(100);
                byte[] recorded = target.ToArray();
                // 8192 * 4 is 32768 bytes, the same as the first constructor argument, and the
                // recording must be at least that long.
                Assert.True(recorded.Length >= 8192 * 4);
                // The recording must be a byte-exact prefix of the capture file.
                Assert.Equal(capture.Take(recorded.Length).ToArray(), recorded);
            }
            finally
            {
                recorder.Dispose();
            }

            var armed = new DirectSoundRecorder(32768, 48, null);
            var nothing = new MemoryStream();
            armed.TargetStream = nothing;
            try
            {
                // Armed captures and meters without recording.
                armed.SetStatus(AudioUnitStatus.Armed);
                Assert.True(TestWav.WaitFor(() => armed.LeftMeter.GetRmsValue() > 0, 3000));
                armed.SetStatus(AudioUnitStatus.Stopped);
                // The meter showed signal, yet the target stream stays empty.
                Assert.Equal(0, nothing.Length);
            }
            finally
            {
                armed.Dispose();
            }
        }
    }
}
