/*
 * Tests SoundDeskAdapter, which binds serial-port pins to audio units and runs an open or close
 * action on a pin's unit when that pin's level changes. Unit records every status it is set to.
 * Change reaches the private _pins map and FaderChanged by reflection, so a level change can be
 * fed in without serial hardware. The tests cover enabling pins, default and changed actions,
 * FaderOpened, how new units are bound to pins in order, and a debounce callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using DaldaRa;
using Xunit;

namespace Tests
{
    public class SoundDeskAdapterTests
    {
        /// <summary>
        /// A unit that notes the statuses it is set to.
        /// </summary>
        class Unit : AudioUnit
        {
            public readonly List<AudioUnitStatus> Set = new List<AudioUnitStatus>();

            public Unit()
                : base(null)
            {
            }

            public override WaveFormat SoundCardFeedSampleFormat
            {
                get { return WaveFormat.Empty; }
            }

            public override uint GetSamplePosition()
            {
                return 0;
            }

            /// <summary>
            /// Records each status before storing it, so tests can read back the order in which
            /// actions ran.
            /// </summary>
            public override void SetStatus(AudioUnitStatus status)
            {
                Set.Add(status);
                Status = status;
            }
        }

        /// <summary>
        /// What a debounced pin change does: the adapter's own handler for a pin's new level.
        /// </summary>
        static void Change(SoundDeskAdapter adapter, FaderOnPin pin, bool isOpen)
        {
            // _pins maps each FaderOnPin to its pin object, which FaderChanged takes together with
            // the new level.
            object pins = typeof(SoundDeskAdapter).GetField("_pins", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(adapter);
            object p = ((IDictionary)pins)[pin];
            typeof(SoundDeskAdapter).GetMethod("FaderChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(adapter, new[] { p, (object)isOpen });
        }

        [Fact]
        public void PinChangesRunTheActionsOfEnabledPins()
        {
            var cd = new Unit();
            var cts = new Unit();
            var adapter = new SoundDeskAdapter(new[] { FaderOnPin.CD, FaderOnPin.CTS }, cd, cts);
            var opened = new List<FaderOnPin>();
            adapter.FaderOpened += (s, e) => opened.Add(e.Pin);

            Assert.False(adapter.GetEnabled(FaderOnPin.CD));
            // CD is not yet enabled, so the unit is left alone.
            Change(adapter, FaderOnPin.CD, true);
            Assert.Empty(cd.Set);
            adapter.SetEnabled(FaderOnPin.CD, true);
            adapter.SetEnabled(FaderOnPin.CTS, true);

            // The defaults are Play on open and Pause on close.
            Assert.Equal(FaderAction.Play, adapter.GetOpenAction(FaderOnPin.CD));
            Assert.Equal(FaderAction.Pause, adapter.GetCloseAction(FaderOnPin.CD));
            Change(adapter, FaderOnPin.CD, true);
            Change(adapter, FaderOnPin.CD, false);
            Assert.Equal(new[] { AudioUnitStatus.Playing, AudioUnitStatus.Paused }, cd.Set.ToArray());

            // Record sets Recording and Stop sets Stopped.
            adapter.SetOpenAction(FaderOnPin.CTS, FaderAction.Record);
            adapter.SetCloseAction(FaderOnPin.CTS, FaderAction.Stop);
            Change(adapter, FaderOnPin.CTS, true);
            Change(adapter, FaderOnPin.CTS, false);
            Assert.Equal(new[] { AudioUnitStatus.Recording, AudioUnitStatus.Stopped }, cts.Set.ToArray());

            adapter.SetEnabled(FaderOnPin.CD, false);
            Assert.False(adapter.GetEnabled(FaderOnPin.CD));
            Assert.True(adapter.GetEnabled(FaderOnPin.CTS));
            adapter.SetAllFadersDisabled();
            Assert.False(adapter.GetEnabled(FaderOnPin.CTS));
            Change(adapter, FaderOnPin.CD, true);
            Change(adapter, FaderOnPin.CTS, true);
            // Once the pins are disabled, the last two changes add nothing; each unit still holds
            // its two statuses.
            Assert.Equal(2, cd.Set.Count);
            Assert.Equal(2, cts.Set.Count);
            // FaderOpened is raised on every open, enabled or not: CD while disabled, CD, CTS,
            // then CD and CTS after disabling.
            Assert.Equal(new[] { FaderOnPin.CD, FaderOnPin.CD, FaderOnPin.CTS, FaderOnPin.CD, FaderOnPin.CTS }, opened.ToArray());
        }

        [Fact]
        public void DebounceEndAfterThePortClosedReadsNoLevel()
        {
            var unit = new Unit();
            var adapter = new SoundDeskAdapter(new[] { FaderOnPin.CD }, unit);
            Assert.True(adapter.Initialize(new System.IO.Ports.SerialPort("COM1")));
            adapter.SetEnabled(FaderOnPin.CD, true);
            object p = ((IDictionary)typeof(SoundDeskAdapter).GetField("_pins", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(adapter))[FaderOnPin.CD];
            // What the debounce timer runs on a pool thread when its interval ends.
            p.GetType().GetMethod("Callback").Invoke(p, new object[] { null });
            // The callback must not run any action, so the unit records nothing.
            Assert.Empty(unit.Set);
        }

        [Fact]
        public void NewUnitsAreBoundToThePinsInOrder()
        {
            var adapter = new SoundDeskAdapter(new[] { FaderOnPin.DSR, FaderOnPin.CD }, new Unit(), new Unit());
            var first = new Unit();
            var second = new Unit();
            // One unit for two pins is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => adapter.AttachNewAudioUnits(new AudioUnit[] { first }));

            adapter.SetEnabled(FaderOnPin.DSR, true);
            adapter.SetEnabled(FaderOnPin.CD, true);
            // Units are bound in the order of the pins given to the constructor: first to DSR and
            // second to CD. The third unit is kept but gets no pin.
            adapter.AttachNewAudioUnits(new AudioUnit[] { first, second, new Unit() });
            Change(adapter, FaderOnPin.DSR, true);
            Change(adapter, FaderOnPin.CD, true);
            Assert.Equal(new[] { AudioUnitStatus.Playing }, first.Set.ToArray());
            Assert.Equal(new[] { AudioUnitStatus.Playing }, second.Set.ToArray());
            Assert.Equal(3, adapter.AttachedUnits.Length);

            var player = new DirectSoundPlayer(32768, 48);
            try
            {
                adapter.AttachNewAudioUnits(new AudioUnit[] { player, second });
                // DSR is now bound to the player, and opening it runs Next.
                adapter.SetOpenAction(FaderOnPin.DSR, FaderAction.Next);
                string wav = TestWav.WriteTemp(TestWav.Build(2, 48000, TestWav.StereoRamp(48000, 1)));
                player.NextItem = new PlayItem(new MediaUri(wav));
                Change(adapter, FaderOnPin.DSR, true);
                // Next consumed the queued item, loaded it and started it.
                Assert.False(player.HasNextItem);
                Assert.Equal(wav, player.MediaUrl);
                Assert.Equal(AudioUnitStatus.Playing, player.Status);
                // The player is stopped before the WAV it plays is deleted.
                player.Stop(true);
                System.IO.File.Delete(wav);
            }
            finally
            {
                player.Dispose();
            }
        }
    }
}
