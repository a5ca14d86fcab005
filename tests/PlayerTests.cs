using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DaldaRa;
using Xunit;

namespace Tests
{
    /// <summary>
    /// What a caller of the Player base hears through the DirectSound and waveOut stand-ins, on
    /// ramps whose frames tell where they are in the file.
    /// </summary>
    public class PlayerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes to its own output file.
        /// </summary>
        private readonly string _output = Path.Combine(Path.GetTempPath(), "player-out-" + Guid.NewGuid().ToString("N") + ".pcm");
        private readonly List<string> _files = new List<string>();

        public PlayerTests()
        {
            Environment.SetEnvironmentVariable("DSOUND_STANDIN_OUTPUT", _output);
            Environment.SetEnvironmentVariable("MANAGEDWM_STANDIN_OUTPUT", _output);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DSOUND_STANDIN_OUTPUT", null);
            Environment.SetEnvironmentVariable("MANAGEDWM_STANDIN_OUTPUT", null);
            // The output is appended to the ramp files so one loop deletes all of them;
            // File.Delete does not throw for a file that was never written.
            foreach (string file in _files.Concat(new[] { _output }))
                File.Delete(file);
        }

        private static Player Make(string device)
        {
            // Any device string other than "waveout" gives DirectSound; the cast gives the
            // conditional a common type.
            return device == "waveout" ? new WMPlayer(32768, 48) : (Player)new DirectSoundPlayer(32768, 48);
        }

        /// <summary>
        /// A stereo 48 kHz item whose frame i holds (i + 1, -(i + 1)), so silence stands apart.
        /// </summary>
        private PlayItem Ramp(int frames)
        {
            // Two shorts per frame, left then right.
            var values = new short[frames * 2];
            for (int i = 0; i < frames; i++)
            {
                // The cast wraps values above 32767: frame 57599 stores 57600 as -7936. Played
                // reads the sample back as ushort, which undoes the wrap for frames below 65535.
                values[2 * i] = (short)(i + 1);
                values[2 * i + 1] = (short)-(i + 1);
            }
            // Two channels at 48000 Hz; the file is tracked so Dispose removes it.
            string path = TestWav.WriteTemp(TestWav.Build(2, 48000, TestWav.Samples(values)));
            _files.Add(path);
            return new PlayItem(new MediaUri(path));
        }

        /// <summary>
        /// The file frames the device played, silence left out.
        /// </summary>
        private int[] Played()
        {
            byte[] bytes = TestWav.ReadShared(_output);
            var frames = new List<int>();
            // Steps one 16-bit stereo frame (4 bytes) at a time, and the loop condition leaves out
            // a trailing partial frame.
            for (int i = 0; i + 4 <= bytes.Length; i += 4)
            {
                // Only the left channel is read. For example, frame 40000 wrote 40001, stored as
                // -25535; the ushort cast gives 40001, and 40000 is what gets listed.
                int value = (ushort)BitConverter.ToInt16(bytes, i);
                // The ramp's left channel is never 0 for the frame counts used here, so a zero
                // frame can only be silence.
                if (value != 0)
                    frames.Add(value - 1);
            }
            return frames.ToArray();
        }

        /// <summary>
        /// The first frame of each run of consecutive frames.
        /// </summary>
        private static List<int> RunStarts(int[] frames)
        {
            var starts = new List<int>();
            for (int i = 0; i < frames.Length; i++)
            {
                // A frame that does not follow its predecessor starts a new run: [0, 1, 2, 48000,
                // 48001, 0] gives [0, 48000, 0].
                if (i == 0 || frames[i] != frames[i - 1] + 1)
                    starts.Add(frames[i]);
            }
            return starts;
        }

        [Theory]
        [InlineData("directsound")]
        [InlineData("waveout")]
        public void SeekWhilePausedAndStopPlayFromTheirPoint(string device)
        {
            Player player = Make(device);
            try
            {
                // 57600 frames are 1.2 s at 48 kHz, so the 1 s seek lands inside the file.
                Assert.True(player.Load(Ramp(57600)));
                player.Play();
                Thread.Sleep(250);
                player.Pause();
                player.Seek(TimeSpan.FromSeconds(1));
                // 1 s at 48000 frames a second is sample 48000, reported while still paused.
                Assert.Equal(48000u, player.GetSamplePosition());
                player.Play();
                Thread.Sleep(250);
                player.Stop(false);
                // Stop(false) rewinds, so the next Play starts again at frame 0.
                Assert.Equal(0u, player.GetSamplePosition());
                player.Play();
                Thread.Sleep(250);
                player.Pause();

                // Three runs: the first play from 0, the resume from the seek point, and the play
                // after Stop. About 250 ms is roughly 12000 frames, so the first and last runs
                // stay well clear of 48000.
                Assert.Equal(new[] { 0, 48000, 0 }, RunStarts(Played()));
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void ShortPausesSkipNoFrame()
        {
            var player = new DirectSoundPlayer(32768, 48);
            try
            {
                Assert.True(player.Load(Ramp(48000)));
                player.Play();
                // Three cycles of 150 ms playing and a 20 ms pause.
                for (int i = 0; i < 3; i++)
                {
                    Thread.Sleep(150);
                    player.Pause();
                    Thread.Sleep(20);
                    player.Play();
                }
                Assert.True(TestWav.WaitFor(() => player.Status == AudioUnitStatus.Done, 5000));

                int[] played = Played();
                // The last frame 47999 being heard shows the file played through to its end.
                Assert.Equal(47999, played.Last());
                // A frame may repeat or go back, but none may jump ahead, so no frame is lost
                // across a pause.
                for (int i = 1; i < played.Length; i++)
                    Assert.True(played[i] <= played[i - 1] + 1, "skipped from " + played[i - 1] + " to " + played[i]);
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void WaveOutPositionWhilePausedIsWhatWasPlayed()
        {
            var player = new WMPlayer(32768, 48);
            try
            {
                Assert.True(player.Load(Ramp(48000)));
                player.Play();
                Thread.Sleep(300);
                player.Pause();
                Thread.Sleep(100);
                // The paused position must equal the number of non-silent frames written out,
                // which is what was actually heard rather than what was queued.
                Assert.Equal((uint)Played().Length, player.GetSamplePosition());
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void LoopingPositionStaysBetweenTheMarks()
        {
            var player = new DirectSoundPlayer(32768, 48);
            try
            {
                PlayItem item = Ramp(36000);
                Assert.True(player.Load(item));
                // The mark-in and the loop are set on the item after Load, and Stop(false)
                // precedes Play, so the very first position read is already expected at or above
                // 24000.
                item.MarkInSamplePos = 24000;
                item.Loop = true;
                player.Stop(false);
                player.Play();
                var positions = new List<uint>();
                // The reads span over 1 s, and the loop from 24000 to 36000 lasts 0.25 s, so the
                // position wraps several times while being checked.
                for (int i = 0; i < 100; i++)
                {
                    positions.Add(player.GetSamplePosition());
                    Thread.Sleep(10);
                }
                Assert.All(positions, p => Assert.InRange(p, 24000u, 36000u));
                // A looping item never reaches Done.
                Assert.Equal(AudioUnitStatus.Playing, player.Status);
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void LoopOffAndMarkOutAfterLoadEndPlayAtTheMarkOut()
        {
            var player = new DirectSoundPlayer(32768, 48);
            try
            {
                // 24000 frames last 0.5 s, so the 750 ms sleep ends inside the second pass.
                PlayItem looped = Ramp(24000);
                Assert.True(player.Load(looped));
                looped.Loop = true;
                player.Play();
                Thread.Sleep(750);
                looped.Loop = false;
                Assert.True(TestWav.WaitFor(() => player.Status == AudioUnitStatus.Done, 700));
                // The last frame heard exactly twice means the loop stopped after the pass in
                // which Loop was turned off.
                Assert.Equal(2, Played().Count(f => f == 23999));

                PlayItem cut = Ramp(48000);
                Assert.True(player.Load(cut));
                // The mark-out is set after Load, so playback must end at frame 11999. Played
                // covers both items, and Last belongs to the second.
                cut.MarkOutSamplePos = 12000;
                player.Play();
                Assert.True(TestWav.WaitFor(() => player.Status == AudioUnitStatus.Done, 700));
                Assert.Equal(11999, Played().Last());
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void DoneComesWhenTheEndIsHeardAndNextPlaysBothWhole()
        {
            var player = new DirectSoundPlayer(32768, 48);
            bool endHeardAtDone = false;
            player.StatusChanged += (s, e) =>
            {
                // Played is read inside the handler, at the moment Done is raised, to check that
                // the last frame was already output by then.
                if (e.CurrentStatus == AudioUnitStatus.Done)
                    endHeardAtDone = Played().Contains(23999);
            };
            try
            {
                Assert.True(player.Load(Ramp(24000)));
                // The next item is only queued; it plays when Next(false) is called after Done.
                player.NextItem = Ramp(12000);
                player.Play();
                // Waits for the handler itself, which runs just after Status turns Done.
                Assert.True(TestWav.WaitFor(() => endHeardAtDone, 3000));
                player.Next(false);
                Assert.True(TestWav.WaitFor(() => player.Status == AudioUnitStatus.Done, 3000));

                int[] played = Played();
                // Two runs that both start at 0 and add up to 36000 frames mean each item played
                // once, whole and without a gap.
                Assert.Equal(new[] { 0, 0 }, RunStarts(played));
                Assert.Equal(24000 + 12000, played.Length);
            }
            finally
            {
                player.Dispose();
            }
        }
    }
}
