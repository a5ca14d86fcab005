/*
 * Records from a Windows wave-in device into the base Recorder's input buffer. Status changes
 * drive the device: Stopped, Paused, Armed and Recording stop, pause or start it before the base
 * class handles the change. Arming or recording from Stopped first rebuilds the device if the
 * sound-card feed format changed. Each filled buffer half arrives through DataReady and is written
 * to InBufferStream while writing is allowed, and GetInputChannels lists the devices, with ID -1
 * standing for the primary one.
 */
using System;
using System.ComponentModel;
using DaldaRa.ManagedWM;

namespace DaldaRa
{
    public class WMRecorder : Recorder
    {
        /// <summary>
        /// Samples per wave-in buffer half; passed to every WaveInDevice built here and also set as
        /// ProcessDataSampleCount.
        /// </summary>
        const int BufferHalfSampleSize = 4096;

        /// <summary>
        /// Null until the first arm or record from Stopped; replaced whenever the feed format
        /// changes.
        /// </summary>
        WaveInDevice _waveinDevice;
        /// <summary>
        /// Format the current device was built with, which UpdateWaveinDevice compares to decide
        /// whether to rebuild.
        /// </summary>
        WaveFormat _formatOfWaveinDevice;

        public WMRecorder(int bufferDrainBlockSize, int bufferDrainBlockCount, WMChannel channel, ISynchronizeInvoke eventSynchronizer)
            : base(bufferDrainBlockSize, bufferDrainBlockCount, channel, eventSynchronizer)
        {
            this.ProcessDataSampleCount = BufferHalfSampleSize;
        }

        /// <summary>
        /// Uses device ID -1, which UpdateWaveinDevice opens without an explicit ID, labelled with
        /// the sound mapper's name.
        /// </summary>
        public WMRecorder(int bufferDrainBlockSize, int bufferDrainBlockCount, ISynchronizeInvoke eventSynchronizer)
            : this(bufferDrainBlockSize, bufferDrainBlockCount, new WMChannel(-1, true, "Microsoft Sound Mapper"), eventSynchronizer)
        {
        }

        public WMRecorder(int bufferDrainBlockSize, int bufferDrainBlockCount, WMChannel channel)
            : this(bufferDrainBlockSize, bufferDrainBlockCount, channel, null)
        {
        }

        public WMRecorder(int bufferDrainBlockSize, int bufferDrainBlockCount)
            : this(bufferDrainBlockSize, bufferDrainBlockCount, (ISynchronizeInvoke)null)
        {
        }

        /// <summary>
        /// The base stores the channel untyped; every constructor here passes a WMChannel, so the
        /// cast holds for instances built through them.
        /// </summary>
        public WMChannel Channel { get { return (WMChannel)base.Channel; } }

        /// <summary>
        /// Tells the base Recorder that this class does not handle monitoring itself.
        /// </summary>
        protected override bool ImplementorHandlesMonitorInternally
        {
            get { return false; }
        }

        protected override void OnMonitorEnabledChanged(EventArgs e)
        {
            base.OnMonitorEnabledChanged(e);
        }        

        /// <summary>
        /// The device is driven first, so it already reflects the new status when the base class
        /// handles the change.
        /// </summary>
        protected override void OnStatusChanged(StatusChangedEventArgs e)
        {
            ProcessStatusChanged(e);
            base.OnStatusChanged(e);
        }

        void ProcessStatusChanged(StatusChangedEventArgs e)
        {
            // Playing and Done match no case and leave the device untouched.
            switch (e.CurrentStatus)
            {
                case AudioUnitStatus.Stopped:
                    _waveinDevice.Stop();                    
                    return;                

                case AudioUnitStatus.Armed:
                case AudioUnitStatus.Recording:

                    // Only a start from Stopped rebuilds the device, so a format change made while
                    // paused takes effect only after a stop.
                    if (e.PreviousStatus == AudioUnitStatus.Stopped)
                        UpdateWaveinDevice();

                    _waveinDevice.Record();
                    return;

                case AudioUnitStatus.Paused:
                    _waveinDevice.Pause();
                    return;
            }
        }

        void UpdateWaveinDevice()
        {
            // Keeps the open device when its format still matches; with no device yet, one is
            // always built.
            if (_waveinDevice != null && _formatOfWaveinDevice.Equals(SoundCardFeedSampleFormat))
                return;

            // Unhooks the handler before closing, so the old device can no longer feed the buffer.
            if (_waveinDevice != null)
            {
                _waveinDevice.DataReady -= waveinDevice_DataReady;
                _waveinDevice.Close();
            }

            DaldaRa.ManagedWM.WaveFormat fmt = new ManagedWM.WaveFormat();            
            fmt.BitsPerSample = SoundCardFeedSampleFormat.BitsPerSample;
            fmt.Channels = SoundCardFeedSampleFormat.Channels;
            fmt.SamplesPerSec = SoundCardFeedSampleFormat.SamplesPerSecond;

            // ID -1 selects the primary device through the constructor without an ID; any other ID
            // is cast to uint.
            if (Channel.DeviceID == -1)
            {
                _waveinDevice = new WaveInDevice(fmt, WMRecorder.BufferHalfSampleSize);
            }
            else
            {
                _waveinDevice = new WaveInDevice((uint)Channel.DeviceID, fmt, WMRecorder.BufferHalfSampleSize);
            }

            _formatOfWaveinDevice = SoundCardFeedSampleFormat;

            // Subscribed once per newly built device, after it is stored.
            _waveinDevice.DataReady += new DataReadyEventHandler(waveinDevice_DataReady);
        }

        void waveinDevice_DataReady(object sender, DataReadyEventArgs e)
        {
            // Drops the block when the base class does not accept data.
            if (!CanWriteDateOnBuffer)
                return;

            try
            {
                InBufferStream.Write(e.BufferHalf, 0, e.BufferHalf.Length);
            }
            catch (Exception ex)
            {
                // Write failures are ignored unless recording; then they are rethrown, wrapped
                // with the original as the inner exception.
                if (Status == AudioUnitStatus.Recording)
                {
                    throw new System.InvalidProgramException("Recorder was set to recording mode, while CanWriteDataOnBuffer is false.", ex);
                }
            }
        }

        /// <summary>
        /// Example: with two wave-in devices and includePrimary true, three channels come back:
        /// index 0 is ID -1, named from the default caps, and indexes 1 and 2 are devices 0 and 1.
        /// With includePrimary false, index i is device i.
        /// </summary>
        public static WMChannel[] GetInputChannels(bool includePrimary)
        {
            int primaryCount = includePrimary ? 1 : 0;
            int channelCount = ManagedWM.ManagedWM.GetWaveinDevNum() + primaryCount;
            WMChannel[] channels = new WMChannel[channelCount];

            for (int i = 0; i < channelCount - primaryCount; i++)
            {
                WaveInCaps caps = ManagedWM.ManagedWM.GetWaveInDevCaps(i);
                channels[i + primaryCount] = new WMChannel(i, true, caps.ProductName);
            }

            if (includePrimary)
            {
                WaveInCaps caps = ManagedWM.ManagedWM.GetWaveInDevCaps();
                channels[0] = new WMChannel(-1, true, caps.ProductName);
            }
            return channels;
        }
    }
}
