using System;
using System.ComponentModel;
using DaldaRa.ManagedWM;

namespace DaldaRa
{
    /// <summary>
    /// A waveOut unit for playback, the twin of DirectSoundPlayer. The device keeps buffer halves
    /// queued and asks for the next one when a half has played.
    /// </summary>
    public class WMPlayer : Player
    {
        /// <summary>
        /// Sample count of each device buffer half; processing blocks use the same count.
        /// </summary>
        const int BufferHalfSampleSize = 4096;

        WaveOutDevice _waveoutDevice;
        WaveFormat _formatOfWaveoutDevice;
        float _volume = 1;

        public WMPlayer(int bufferFillBlockSize, int bufferFillBlockCount, WMChannel channel, ISynchronizeInvoke eventSynchronizer)
            : base(bufferFillBlockSize, bufferFillBlockCount, channel, eventSynchronizer)
        {
            this.ProcessDataSampleCount = BufferHalfSampleSize;
            this.AntiAliaseSampleLength = 480;
        }

        public WMPlayer(int bufferFillBlockSize, int bufferFillBlockCount, WMChannel channel)
            : this(bufferFillBlockSize, bufferFillBlockCount, channel, null)
        {
        }

        /// <summary>
        /// Device ID -1 selects the sound mapper rather than a numbered output.
        /// </summary>
        public WMPlayer(int bufferFillBlockSize, int bufferFillBlockCount, ISynchronizeInvoke eventSynchronizer)
            : this(bufferFillBlockSize, bufferFillBlockCount, new WMChannel(-1, false, "Microsoft Sound Mapper"), eventSynchronizer)
        {
        }

        public WMPlayer(int bufferFillBlockSize, int bufferFillBlockCount)
            : this(bufferFillBlockSize, bufferFillBlockCount, (ISynchronizeInvoke)null)
        {
        }

        /// <summary>
        /// waveOut plays at the rate of the format only.
        /// </summary>
        public override float MaxSpeed
        {
            get { return 1; }
        }

        public override float MinSpeed
        {
            get { return 1; }
        }

        public new WMChannel Channel
        {
            get { return (WMChannel)base.Channel; }
        }

        public override void Dispose()
        {
            if (_waveoutDevice != null)
                _waveoutDevice.Close();
            base.Dispose();
        }

        protected override void OnStatusChanged(StatusChangedEventArgs e)
        {
            base.OnStatusChanged(e);
            if (_waveoutDevice == null)
                return;
            switch (e.CurrentStatus)
            {
                case AudioUnitStatus.Playing:
                    _waveoutDevice.Play();
                    break;
                case AudioUnitStatus.Paused:
                    _waveoutDevice.Pause();
                    break;
                case AudioUnitStatus.Stopped:
                    _waveoutDevice.Stop();
                    break;
            }
        }

        protected override void OnStreamLoaded(PlayerEventArgs e)
        {
            UpdateWaveoutDevice();
            base.OnStreamLoaded(e);
        }

        /// <summary>
        /// What the device holds from before the seek is dropped; while playing, the queue is
        /// refilled at once.
        /// </summary>
        protected override void OnSeeked(SeekedEventArgs e)
        {
            if (_waveoutDevice != null && Status != AudioUnitStatus.Stopped)
            {
                _waveoutDevice.Stop();
                if (Status == AudioUnitStatus.Playing)
                    _waveoutDevice.Play();
            }
            base.OnSeeked(e);
        }

        internal override void DeviceVolumeUpdated(float factor)
        {
            _volume = factor;
            if (_waveoutDevice != null)
                _waveoutDevice.SetVolume(factor);
            base.DeviceVolumeUpdated(factor);
        }

        /// <summary>
        /// Opens the device for the output format; an open device with that format is kept.
        /// </summary>
        void UpdateWaveoutDevice()
        {
            if (_waveoutDevice != null && _formatOfWaveoutDevice.Equals(OutStreamBufferFilter.OutputFormat))
                return;

            if (_waveoutDevice != null)
            {
                _waveoutDevice.DataRequested -= waveoutDevice_DataRequested;
                _waveoutDevice.Close();
            }

            var fmt = new ManagedWM.WaveFormat();
            fmt.BitsPerSample = OutStreamBufferFilter.OutputFormat.BitsPerSample;
            fmt.Channels = OutStreamBufferFilter.OutputFormat.Channels;
            fmt.SamplesPerSec = OutStreamBufferFilter.OutputFormat.SamplesPerSecond;

            _waveoutDevice = Channel.DeviceID == -1
                ? new WaveOutDevice(fmt, BufferHalfSampleSize)
                : new WaveOutDevice((uint)Channel.DeviceID, fmt, BufferHalfSampleSize);
            _waveoutDevice.SetVolume(_volume);
            _formatOfWaveoutDevice = OutStreamBufferFilter.OutputFormat;
            _waveoutDevice.DataRequested += waveoutDevice_DataRequested;
        }

        /// <summary>
        /// Fills a half the device asks for; silence unless playing.
        /// </summary>
        void waveoutDevice_DataRequested(object sender, DataReadyEventArgs e)
        {
            if (Status == AudioUnitStatus.Playing)
                OutBufferStream.Read(e.BufferHalf, 0, e.BufferHalf.Length);
        }

        /// <summary>
        /// With includePrimary, index 0 is the mapper and device i sits at i + 1.
        /// </summary>
        public static WMChannel[] GetOutputChannels(bool includePrimary)
        {
            int primaryCount = includePrimary ? 1 : 0;
            int channelCount = ManagedWM.ManagedWM.GetWaveoutDevNum() + primaryCount;
            var channels = new WMChannel[channelCount];
            for (int i = 0; i < channelCount - primaryCount; i++)
                channels[i + primaryCount] = new WMChannel(i, false, ManagedWM.ManagedWM.GetWaveOutDevCaps(i).ProductName);
            if (includePrimary)
                channels[0] = new WMChannel(-1, false, ManagedWM.ManagedWM.GetWaveOutDevCaps().ProductName);
            return channels;
        }
    }
}
