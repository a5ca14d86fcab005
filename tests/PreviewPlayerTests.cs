/*
 * Tests PreviewPlayer loading a 300 ms stereo WAV that is built once per test instance, both by
 * path and from a stream. They check its load, play, pause, unload and speed calls, and the status
 * events they raise. Reflection builds GeneralUI's audio format info object to check the format
 * text it produces. Reflection also clears Setting's cached static, so that the settings file is
 * written fresh with its defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DaldaRa;
using StandAlonePlayer;
using Xunit;

namespace Tests
{
    public class PreviewPlayerTests : IDisposable
    {
        /// <summary>
        /// 14400 frames at 48000 Hz are 300 ms, the Duration and end Position asserted below.
        /// </summary>
        private readonly string _wav = TestWav.WriteTemp(TestWav.Build(2, 48000, TestWav.StereoRamp(14400, 1)));

        public void Dispose()
        {
            File.Delete(_wav);
        }

        [Fact]
        public void LoadsAWavByPathAndPlaysItToTheEnd()
        {
            var player = new PreviewPlayer(PlaybackDeviceType.DirectSound);
            var statuses = new List<AudioUnitStatus>();
            int loadStatusChanges = 0;
            player.StatusChanged += (s, e) => statuses.Add(e.CurrentStatus);
            player.LoadStatusChanged += (s, e) => loadStatusChanges++;
            try
            {
                Assert.True(player.Load(_wav));
                Assert.True(player.IsLoaded);
                Assert.Equal(_wav, player.LoadedUri);
                Assert.Equal(TimeSpan.FromMilliseconds(300), player.Duration);
                // One Load raises exactly one load-status change.
                Assert.Equal(1, loadStatusChanges);

                Assert.True(player.Play());
                Assert.True(TestWav.WaitFor(() => statuses.Contains(AudioUnitStatus.Done), 5000));
                // At Done the position sits exactly at the end, equal to the duration.
                Assert.Equal(TimeSpan.FromMilliseconds(300), player.Position);
                // Play reports Playing before anything else.
                Assert.Equal(AudioUnitStatus.Playing, statuses[0]);

                // After Done the play button shows paused: Pause refuses, Play plays it again.
                statuses.Clear();
                Assert.False(player.Pause());
                Assert.True(player.Play());
                Assert.True(TestWav.WaitFor(() => statuses.Contains(AudioUnitStatus.Done), 5000));
                Assert.Contains(AudioUnitStatus.Playing, statuses);

                Assert.True(player.Unload());
                Assert.False(player.IsLoaded);
                Assert.Equal(string.Empty, player.LoadedUri);
                Assert.Equal(TimeSpan.Zero, player.Duration);
                // With nothing loaded, a second Unload returns false.
                Assert.False(player.Unload());
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void FileInfoOfALoadedWavNamesItPcm()
        {
            var player = new PreviewPlayer(PlaybackDeviceType.DirectSound);
            try
            {
                Assert.True(player.Load(_wav));
                // The file info panel's audio part, as FileInfo.CreateNew builds it.
                Type audioInfo = Type.GetType("GeneralUI.FileInfoMediaFormatDataObject, GeneralUI", true);
                // NonPublic is included so that a constructor that is not public is also found;
                // the constructor receives the loaded file's MediaFormatInfo.
                object info = Activator.CreateInstance(audioInfo, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { player.MediaFormatInfo }, null);
                Assert.Contains("Format: Windows PCM", info.ToString());
                // A PCM format made with its tag, 1, as a file system's own format is.
                info = Activator.CreateInstance(audioInfo, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { new WaveFormatInfo(Channels.Stereo, 16, 48000, 1) }, null);
                Assert.Contains("Format: Windows PCM", info.ToString());
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void LoadsAWavStreamSetsSpeedAndRefusesUnknownFiles()
        {
            var player = new PreviewPlayer(PlaybackDeviceType.DirectSound);
            try
            {
                Assert.True(player.LoadWaveStream(new MemoryStream(File.ReadAllBytes(_wav))));
                Assert.True(player.IsLoaded);
                // A stream has no path, so LoadedUri stays empty while the player is loaded.
                Assert.Equal(string.Empty, player.LoadedUri);

                Assert.True(player.SetSpeed(50));
                // 50 is accepted and 100000 is refused.
                Assert.False(player.SetSpeed(100000));

                // Neither file exists. This one has another extension, and the next one ends in
                // .wav but is missing; both loads must fail.
                Assert.False(player.Load(Path.ChangeExtension(_wav, ".ogg")));
                Assert.False(player.Load(_wav + ".missing.wav"));
            }
            finally
            {
                player.Dispose();
            }
        }

        [Fact]
        public void SettingFileIsCreatedWithDefaults()
        {
            // The settings file is expected beside the assembly that holds Setting.
            string path = Path.GetDirectoryName(typeof(Setting).Assembly.Location) + "\\StandAlonePlayerSetting.xml";
            // _settings is the static cache behind Setting.Settings; nulling it forces the next
            // access to build the settings again and write the file.
            FieldInfo cache = typeof(Setting).GetField("_settings", BindingFlags.Static | BindingFlags.NonPublic);
            File.Delete(path);
            cache.SetValue(null, null);
            try
            {
                Setting settings = Setting.Settings;
                Assert.True(File.Exists(path));
                Assert.Equal(PlaybackDeviceType.DirectSound, settings.PlaybackDeviceType);
                Assert.Equal(StandAlonePlayer.FaderOnPin.Low, settings.FaderOnPin);
                Assert.Contains("<ComPort>Com1</ComPort>", File.ReadAllText(path));
            }
            finally
            {
                // Removing the file and the cache again leaves later tests with the same fresh
                // state.
                File.Delete(path);
                cache.SetValue(null, null);
            }
        }
    }
}
