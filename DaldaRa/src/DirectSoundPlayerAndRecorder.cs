/*
 * Plays and records audio through DirectSound, each unit using a device buffer split into two
 * halves of 4096 sample frames. Each half ends in a position notification tied to one of two
 * auto-reset events. A background thread waits on both events: when a half has been passed, the
 * player writes the next audio from OutBufferStream into it, and the recorder copies the captured
 * half into InBufferStream. Status changes from the base classes start and stop the device buffer,
 * which is built or rebuilt from the current output or feed format before use. Static helpers list
 * the devices as channels, numbering duplicate names.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
using DaldaRa.ManagedDirectX;

namespace DaldaRa
{

    #region Directsound player

    /// <summary>
    /// A DirectSound unit for playback.
    /// </summary>
    public class DirectSoundPlayer : Player
    {
        /// <summary>
        /// Sample frames per half of the device buffer. The byte size follows from the format's
        /// BlockAlign: 16-bit stereo (BlockAlign 4) gives 16384 bytes per half and 32768 in all.
        /// </summary>
        private const int BufferHalfSampleSize = 4096;

        /// <summary>
        /// Current device volume in the buffer's units, starting at full volume. It is kept here so
        /// that a rebuilt secondary buffer gets it again.
        /// </summary>
        private int _volume = SecondaryBuffer.MaxVolume;
        private SecondaryBuffer _secondaryBuffer;
        /// <summary>
        /// Signalled by the buffer's position notifications. Index 0 is the first half and index 1
        /// the second, so WaitAny's result is used directly as the half number.
        /// </summary>
        private readonly AutoResetEvent[] _aResetEvent = new[] { new AutoResetEvent(false), new AutoResetEvent(false) };
        /// <summary>
        /// Format the current secondary buffer was built for, compared on each load to decide
        /// whether the buffer can be reused.
        /// </summary>
        private WaveFormat _formatOfSecondaryBuffer;
        private int _bufferHalfLength;
        /// <summary>
        /// Scratch space of exactly one half, cleared before each read so that any part the stream
        /// does not fill is written as silence.
        /// </summary>
        private byte[] _buffer;
        /// <summary>
        /// Set when the next switch to Playing must first rewrite both halves from the stream
        /// position rather than resume the audio already queued.
        /// </summary>
        private bool _refillOnPlay;
        // Held while a half is read into _buffer and written to the device, by the fill thread
        // and by a refill on the caller's thread alike.
        private readonly object _fillLock = new object();

        private readonly PlaybackDevice _dxDevice;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        public DirectSoundPlayer(int bufferFillBlockSize, int bufferFillBlockCount, DirectSoundChannel channel, ISynchronizeInvoke eventSynchronizer)
            : base(bufferFillBlockSize, bufferFillBlockCount, channel, eventSynchronizer)
        {
            // The desktop window is the window handed to SetCooperativeLevel below.
            IntPtr desktop = GetDesktopWindow();
            // An empty Guid selects the default playback device; any other Guid opens that
            // specific device.
            if(channel.DeviceGuid.Equals(Guid.Empty))
            {
                _dxDevice = new PlaybackDevice();
            }
            else
            {
                _dxDevice = new PlaybackDevice(channel.DeviceGuid);
            }
            // Ties the processing block size to the sample count of one half of the device buffer.
            ProcessDataSampleCount = BufferHalfSampleSize;
            _dxDevice.SetCooperativeLevel(desktop, CooprativeLevel.Priority);
            // The fill loop runs for the life of the player and waits on the half-buffer events,
            // which only fire once a secondary buffer exists and is playing. It has a background
            // thread of its own, as the recorder's drain loop has: a pool thread held for the
            // player's life would delay the loops of players made later.
            new Thread(FillSecondaryBuffer) { IsBackground = true }.Start();
            AntiAliaseSampleLength = 480;
        }

        public DirectSoundPlayer(int bufferFillBlockSize, int bufferFillBlockCount, DirectSoundChannel channel)
            : this(bufferFillBlockSize, bufferFillBlockCount, channel, null)
        {

        }

        public DirectSoundPlayer(int bufferFillBlockSize, int bufferFillBlockCount, ISynchronizeInvoke eventSynchronizer)
            : this(bufferFillBlockSize, bufferFillBlockCount, new DirectSoundChannel(Guid.Empty, false, string.Empty), eventSynchronizer)
        {
            
        }

        public DirectSoundPlayer(int bufferFillBlockSize, int bufferFillBlockCount)
            : this(bufferFillBlockSize, bufferFillBlockCount, new DirectSoundChannel(Guid.Empty, false, string.Empty), null)
        {
        }

        public override float MaxSpeed
        {
            get
            {
                // The fastest speed is the highest rate the device accepts for a secondary buffer
                // divided by the output rate. For example, a maximum of 88200 against 44100 output
                // gives 2.0; MinSpeed is worked out the same way from the minimum rate.
                return (float)_dxDevice.GetCaps().MaxSecondarySampleRate / OutStreamBufferFilter.OutputFormat.SamplesPerSecond;
            }
        }

        public override float MinSpeed
        {
            get
            {
                return (float)_dxDevice.GetCaps().MinSecondarySampleRate / OutStreamBufferFilter.OutputFormat.SamplesPerSecond;
            }
        }

        public new DirectSoundChannel Channel
        {
            get
            {
                return (DirectSoundChannel)base.Channel;
            }
        }

        // I: IDisposable
        public override void Dispose()
        {
            // The device is released before the base, and any exception from either is caught
            // here, so Dispose does not throw.
            try
            {
                _dxDevice.Dispose();
                base.Dispose();
            }
            catch
            {
            }
        }

        protected override void OnSpeedChanged(PlayerEventArgs e)
        {
            // Speed is applied by changing the buffer's playback frequency, so speed 1.5 at 44100
            // Hz gives 66150. Math.Max keeps the frequency at least 1 when speed times rate
            // truncates to 0.
            _secondaryBuffer.SetFrequncy(Math.Max(1, (int)(Speed * OutStreamBufferFilter.OutputFormat.SamplesPerSecond)));
            base.OnSpeedChanged(e);
        }

        protected override void OnSeeked(SeekedEventArgs e)
        {
            // While paused, the new position is written into both halves at once so that resuming
            // plays from it. While stopped, the refill waits for the next play through
            // _refillOnPlay; while playing, nothing is done here.
            if(Status == AudioUnitStatus.Paused)
            {
                RefillSecondaryBuffer();
            }
            else if(Status != AudioUnitStatus.Playing)
            {
                _refillOnPlay = true;
            }
            base.OnSeeked(e);
        }
        
        protected override void OnStatusChanged(StatusChangedEventArgs e)
        {
            // Base handlers run first. A switch to Playing with no media loaded is not passed on
            // to the device buffer.
            base.OnStatusChanged(e);
            if(e.CurrentStatus == AudioUnitStatus.Playing && !HasMediaLoaded)
            {
                return;
            }
            ProcessStatusChanged(e);
        }

        // H: Player
        protected override void OnStreamLoaded(PlayerEventArgs e)
        {
            // The buffer must match the new stream's output format before the flag forces both
            // halves to be filled from the new stream on play.
            UpdateSecondaryBuffer();
            _refillOnPlay = true;
            base.OnStreamLoaded(e);
        }

        // H: Player
        public override void Next(bool pauseOnNext)
        {
            base.Next(pauseOnNext);
            // If the player is paused after moving on, the new item's audio is queued now so that
            // resuming starts with it.
            if(Status == AudioUnitStatus.Paused)
            {
                RefillSecondaryBuffer();
            }
        }
        
        // H: Player
        internal override void DeviceVolumeUpdated(float factor)
        {
            // Converts the factor to gain in hundredths of a decibel (20·log10 dB times 100) below
            // MaxVolume. A factor of 0.5 gives 2000 * -0.301, truncated to -602, so MaxVolume -
            // 602. Factors at or below 0.00001 map straight to MinVolume.
            _volume = (factor > 0.00001f) ?
                (int)(2000 * Math.Log10(factor)) + SecondaryBuffer.MaxVolume :
                SecondaryBuffer.MinVolume;
            // Before the first load there is no buffer, so the stored value is applied when one is
            // created.
            if(_secondaryBuffer != null)
            {
                _secondaryBuffer.SetVolume(_volume);
            }
            base.DeviceVolumeUpdated(factor);
        }

        // recorder uses different method so not common but similar processing in both playe and recorder
        private void ProcessStatusChanged(StatusChangedEventArgs e)
        {
            switch(e.CurrentStatus)
            {
                // After a load, or a seek while neither paused nor playing, the buffer is refilled;
                // after a pause it plays on from where it stopped.
                case AudioUnitStatus.Playing:
                    if(_refillOnPlay)
                    {
                        RefillSecondaryBuffer();
                    }
                    _secondaryBuffer.Play(0, true);
                    break;
                case AudioUnitStatus.Paused:
                    // Pause and stop both only halt the device buffer. They differ in how later
                    // seeks and plays treat it through _refillOnPlay.
                    _secondaryBuffer.Stop();
                    break;
                case AudioUnitStatus.Stopped:
                    _secondaryBuffer.Stop();
                    break;
                default:
                    break;
            }
        }
        
        private void RefillSecondaryBuffer()
        {
            lock(_fillLock)
            {
                // Rewinds the buffer and writes the next two halves from the stream, first half
                // then second, so they play in order from position 0. Holding _fillLock keeps the
                // fill thread from writing a half in between, and clearing the flag stops the
                // Playing case from repeating the refill.
                _refillOnPlay = false;
                _secondaryBuffer.SetPosition(0);
                Array.Clear(_buffer, 0, _bufferHalfLength);
                OutBufferStream.Read(_buffer, 0, _bufferHalfLength);
                _secondaryBuffer.Write(0, _buffer, 0, _bufferHalfLength);

                Array.Clear(_buffer, 0, _bufferHalfLength);
                OutBufferStream.Read(_buffer, 0, _bufferHalfLength);
                _secondaryBuffer.Write(_bufferHalfLength, _buffer, 0, _bufferHalfLength);
            }
        }
        
        private void UpdateSecondaryBuffer()
        {
            if(_secondaryBuffer != null)
            {
                // A buffer whose format matches the new output is kept as it is. Otherwise it is
                // stopped and released before a new one is made.
                if(_formatOfSecondaryBuffer.Equals(OutStreamBufferFilter.OutputFormat))
                {
                    return;
                }
                _secondaryBuffer.Stop();
                _secondaryBuffer.Dispose();
                _secondaryBuffer = null;
            }

            SecondaryBufferDescription desc;
            WaveFormat secondaryFormat = OutStreamBufferFilter.OutputFormat;
            desc.BitsPerSample = secondaryFormat.BitsPerSample;
            _bufferHalfLength = secondaryFormat.BlockAlign * BufferHalfSampleSize;
            desc.BufferBytes = _bufferHalfLength * 2;
            _buffer = new byte[_bufferHalfLength];
            desc.Channels = secondaryFormat.Channels;
            // Position notify is needed for the half-buffer events, and volume and frequency
            // control for SetVolume and SetFrequncy; GlobalFocus is also requested.
            desc.Flags = SecondaryBufferCaps.GlobalFocus | SecondaryBufferCaps.CtrlPositionNotify | SecondaryBufferCaps.ControlVolume | SecondaryBufferCaps.ControlFrequency;
            desc.SamplesPerSec = secondaryFormat.SamplesPerSecond;
            desc.ThDAlgorithm = ThreeDAlgorithm.Default;

            _secondaryBuffer = _dxDevice.CreateSoundBuffer(desc);
            if(_secondaryBuffer == null)
            {
                // A null result from the device is turned into an exception, leaving
                // _secondaryBuffer null.
                throw new ApplicationException("Unable to create secondary buffer for DirectSoundPlayer");
            }

            PositionNotify[] posNotify = new[] { new PositionNotify(), new PositionNotify() };
            // Each notification sits on the last byte of a half, so its event fires once that half
            // has played and is free to refill. With a 16384-byte half the offsets are 16383 and
            // 32767.
            posNotify[0].dwOffset = _bufferHalfLength - 1;
            posNotify[1].dwOffset = _bufferHalfLength * 2 - 1;
            posNotify[0].hEventNotify = _aResetEvent[0].SafeWaitHandle.DangerousGetHandle();
            posNotify[1].hEventNotify = _aResetEvent[1].SafeWaitHandle.DangerousGetHandle();
            _secondaryBuffer.SetNotificationPositions(posNotify);
            // A new buffer starts at the volume stored by DeviceVolumeUpdated.
            _secondaryBuffer.SetVolume(_volume);
            _formatOfSecondaryBuffer = secondaryFormat;
        }
        
        private void FillSecondaryBuffer(object dummy)
        {
            int fillNr;
            int inactiveCounter = 0;
            // Each signalled event names the half just played. That half is refilled under
            // _fillLock while the other half plays.
            while((fillNr = WaitHandle.WaitAny(_aResetEvent)) >= 0)
            {
                lock(_fillLock)
                {
                    Array.Clear(_buffer, 0, _bufferHalfLength);
                    // A half that played out as the buffer was paused is filled too: the buffer plays
                    // it next when it plays on.
                    if(Status == AudioUnitStatus.Playing || Status == AudioUnitStatus.Paused)
                    {
                        inactiveCounter = 0;
                        OutBufferStream.Read(_buffer, 0, _bufferHalfLength);
                    }
                    else
                    {
                        inactiveCounter++;
                        // Zeroed halves keep being written while the player is neither playing nor
                        // paused (done). Stopping on the third inactive notification lets the silence
                        // already queued in both halves play out first, and since the counter only
                        // equals 3 once, Stop is called just once per inactive stretch.
                        if(inactiveCounter == 3) // ensure empty buffers are played out
                        {
                            _secondaryBuffer.Stop();
                        }
                    }
                    // Whatever the status, the half is written back: audio when playing or paused,
                    // silence otherwise.
                    _secondaryBuffer.Write(fillNr * _bufferHalfLength, _buffer, 0, _bufferHalfLength);
                }
            }
        }
        
        public static DirectSoundChannel[] GetOutputChannels(bool includePrimary)
        {
            DeviceInfo[] infos = PlaybackDevice.GetDeviceNames();
            // Without the primary entry, the first device info is skipped and the array is one
            // element shorter.
            var res = new DirectSoundChannel[infos.Length - (includePrimary ? 0 : 1)];
            var descriptionCounter = new Dictionary<string, int>();
            for(int i = includePrimary ? 0 : 1; i < infos.Length; i++)
            {
                string deviceDescription = infos[i].Description;
                // Repeated descriptions get a running count appended, so two devices named
                // Speakers become Speakers and Speakers(2).
                if(descriptionCounter.ContainsKey(deviceDescription))
                {
                    descriptionCounter[deviceDescription]++;
                }
                else
                {
                    descriptionCounter.Add(deviceDescription, 1);
                }
                if(descriptionCounter[deviceDescription] > 1)
                {
                    deviceDescription += "(" + descriptionCounter[deviceDescription] + ")";
                }

                // Output channels are built with false as the second argument, while input
                // channels use true.
                res[i - (includePrimary ? 0 : 1)] = new DirectSoundChannel(infos[i].Guid, false, deviceDescription);
            }
            return res;
        }
        
    }

    #endregion

    #region Directsound recorder

    /// <summary>
    /// A DirectSound unit for recording.
    /// </summary>
    public class DirectSoundRecorder : Recorder
    {
        /// <summary>
        /// Sample frames per half of the capture buffer; the byte size is BlockAlign times this
        /// count.
        /// </summary>
        private const int BufferHalfSampleSize = 4096;

        private readonly CaptureDevice _dxDevice;
        private CaptureBuffer _captureBuffer;
        private WaveFormat _formatOfCaptureBuffer;
        private int _bufferHalfLength;
        private byte[] _buffer;

        /// <summary>
        /// Signalled by the capture buffer's notifications, with index 0 for the first half and
        /// index 1 for the second.
        /// </summary>
        private readonly AutoResetEvent[] _aResetEvent = new[] { new AutoResetEvent(false), new AutoResetEvent(false) };

        public DirectSoundRecorder(int bufferDrainBlockSize, int bufferDrainBlockCount, DirectSoundChannel channel, ISynchronizeInvoke eventSynchronizer)
            : base(bufferDrainBlockSize, bufferDrainBlockCount, channel, eventSynchronizer)
        {
            // An empty Guid selects the default capture device; any other Guid opens that specific
            // device.
            if(channel.DeviceGuid.Equals(Guid.Empty))
            {
                _dxDevice = new CaptureDevice();
            }
            else
            {
                _dxDevice = new CaptureDevice(channel.DeviceGuid);
            }
            ProcessDataSampleCount = BufferHalfSampleSize;
            // The drain loop waits on the capture events and ends after Dispose wakes it.
            new Thread(DrainSecondaryBuffer) { IsBackground = true }.Start();
        }

        public DirectSoundRecorder(int bufferDrainBlockSize, int bufferDrainBlockCount, ISynchronizeInvoke eventSynchronizer)
            : this(bufferDrainBlockSize, bufferDrainBlockCount, new DirectSoundChannel(Guid.Empty, true, ""), eventSynchronizer)
        {
        }

        public new DirectSoundChannel Channel
        {
            get
            {
                return (DirectSoundChannel)base.Channel;
            }
        }

        // H: Recorder
        protected override bool ImplementorHandlesMonitorInternally
        {
            get
            {
                // Reports that this recorder does no monitoring of its own.
                return false;
            }
        }

        protected override void OnStatusChanged(StatusChangedEventArgs e)
        {
            // The capture buffer is started or stopped before the base handlers run.
            ProcessStatusChanged(e);
            base.OnStatusChanged(e);
        }

        public override void Dispose()
        {
            base.Dispose();
            if(_captureBuffer != null)
            {
                _captureBuffer.Dispose();
            }
            _dxDevice.Dispose();
            // Event 0 is signalled after everything is released, so the drain thread wakes, sees
            // IsDisposed and returns instead of staying blocked in WaitAny.
            _aResetEvent[0].Set();
        }

        private void ProcessStatusChanged(StatusChangedEventArgs e)
        {
            switch(e.CurrentStatus)
            {
                case AudioUnitStatus.Armed:
                case AudioUnitStatus.Recording:
                    // The capture buffer is made (or kept, when its format is unchanged) on each
                    // start from Stopped. Other transitions reuse the existing buffer.
                    if(e.PreviousStatus == AudioUnitStatus.Stopped)
                    {
                        UpdateCaptureBuffer();
                    }
                    // Both Armed and Recording start capturing. What reaches InBufferStream then
                    // depends on CanWriteDateOnBuffer in the drain loop.
                    _captureBuffer.Start();
                    break;
                case AudioUnitStatus.Paused:
                    _captureBuffer.Stop();
                    break;
                case AudioUnitStatus.Stopped:
                    _captureBuffer.Stop();
                    break;
                default:
                    break;
            }
        }

        private void UpdateCaptureBuffer()
        {
            // An existing buffer is kept only while SoundCardFeedSampleFormat is unchanged.
            if(_captureBuffer != null && _formatOfCaptureBuffer.Equals(SoundCardFeedSampleFormat))
            {
                return;
            }
            if(_captureBuffer != null)
            {
                _captureBuffer.Dispose();
            }
            CaptureBufferDescription desc;
            desc.BitsPerSample = SoundCardFeedSampleFormat.BitsPerSample;
            _bufferHalfLength = SoundCardFeedSampleFormat.BlockAlign * BufferHalfSampleSize;
            desc.BufferBytes = _bufferHalfLength * 2;
            _buffer = new byte[_bufferHalfLength];
            desc.Channels = SoundCardFeedSampleFormat.Channels;
            desc.Flags = CaptureBufferDescFlags.None;
            desc.SamplesPerSec = SoundCardFeedSampleFormat.SamplesPerSecond;
            _captureBuffer = _dxDevice.CreateCaptureBuffer(desc);
            if(_captureBuffer == null)
            {
                throw new ApplicationException("Unable to create capture buffer.");
            }
            _formatOfCaptureBuffer = SoundCardFeedSampleFormat;
            PositionNotify[] posNotify = new[] { new PositionNotify(), new PositionNotify() };
            // Notifications sit on each half's last byte, so an event fires once that half has
            // been filled.
            posNotify[0].dwOffset = _bufferHalfLength - 1;
            posNotify[1].dwOffset = _bufferHalfLength * 2 - 1;

            posNotify[0].hEventNotify = _aResetEvent[0].SafeWaitHandle.DangerousGetHandle();
            posNotify[1].hEventNotify = _aResetEvent[1].SafeWaitHandle.DangerousGetHandle();
            _captureBuffer.SetNotificationPositions(posNotify);
        }

        private void DrainSecondaryBuffer(object dummy)
        {
            int fillNr;
            while((fillNr = WaitHandle.WaitAny(_aResetEvent)) >= 0)
            {
                // Checked before the buffer is touched, because Dispose signals event 0 to end
                // this loop.
                if(IsDisposed)
                {
                    return;
                }

                Array.Clear(_buffer, 0, _bufferHalfLength);
                // Reads the half the notification just marked full: fillNr 1 with a 16384-byte
                // half reads from offset 16384.
                _captureBuffer.Read(fillNr * _bufferHalfLength, _buffer, 0, _bufferHalfLength);

                // Captured data is passed on only while writing is allowed.
                if(CanWriteDateOnBuffer)
                {
                    try
                    {
                        InBufferStream.Write(_buffer, 0, _bufferHalfLength);
                    }
                    catch(Exception e)
                    {
                        // A failed write is raised only if writing is still allowed afterwards, so
                        // a failure while writing is being shut off is dropped.
                        if(CanWriteDateOnBuffer)
                        {
                            throw new ApplicationException("Unable to write to InBufferStream. Check inner exception.", e);
                        }
                    }
                }
            }
        }

        public static DirectSoundChannel[] GetInputChannels(bool includePrimary)
        {
            DeviceInfo[] infos = CaptureDevice.GetDeviceNames();
            // Built the same way as GetOutputChannels, but from capture devices and with true as
            // the channel flag.
            var res = new DirectSoundChannel[infos.Length - (includePrimary ? 0 : 1)];
            var descriptionCounter = new Dictionary<string, int>();
            for(int i = includePrimary ? 0 : 1; i < infos.Length; i++)
            {
                string deviceDescription = infos[i].Description;
                if(descriptionCounter.ContainsKey(deviceDescription))
                {
                    descriptionCounter[deviceDescription]++;
                }
                else
                {
                    descriptionCounter.Add(deviceDescription, 1);
                }
                if(descriptionCounter[deviceDescription] > 1)
                {
                    deviceDescription += "(" + descriptionCounter[deviceDescription] + ")";
                }

                res[i - (includePrimary ? 0 : 1)] = new DirectSoundChannel(infos[i].Guid, true, deviceDescription);
            }
            return res;
        }
    }

    #endregion




}
