using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using XStreams;

namespace DaldaRa
{
    /// <summary>
    /// Base of the recording units. The device of the derived class writes what it captures into
    /// InBufferStream; a drain thread reads the ring buffer and, while Recording, writes the PCM
    /// to TargetStream. While Armed the data flows and the meters run, but nothing is written.
    /// </summary>
    public abstract class Recorder : AudioUnit
    {
        /// <summary>
        /// Sleep of the drain thread while the ring buffer is empty.
        /// </summary>
        private const int DrainSleepDuration = 10;

        private static readonly WaveFormat DefaultFormat = new WaveFormat(2, 16, 48000);

        private readonly Thread _drainThread;
        private readonly byte[] _drainBuffer;
        private bool _monitorEnabled;
        private long _recordedBytes;

        protected Recorder(int bufferDrainBlockSize, int bufferDrainBlockCount, Channel channel, ISynchronizeInvoke eventSynchronizer)
            : base(channel)
        {
            EventSynchronizer = eventSynchronizer;
            // The device writer never blocks (data is dropped when the ring is full); the drain
            // reader sleeps while there is nothing to read.
            InitializeCircularBuffer(bufferDrainBlockSize, bufferDrainBlockCount, true, DrainSleepDuration);
            CircularBuffer.NonBlockingReaderThread = NonBlockingReaderMode.BlockOnlyIfNothingAvailable;
            MeterStream = InBufferStream;

            _drainBuffer = new byte[bufferDrainBlockSize];
            _drainThread = new Thread(DrainLoop) { IsBackground = true, Name = "Recorder drain" };
            _drainThread.Start();
        }

        /// <summary>
        /// True when the device itself passes what it records to the output while monitoring.
        /// </summary>
        protected abstract bool ImplementorHandlesMonitorInternally { get; }

        /// <summary>
        /// Whether what is recorded is to be heard; a recorder whose device does not monitor
        /// internally leaves it to a player fed from TargetStream.
        /// </summary>
        public bool MonitorEnabled
        {
            get { return _monitorEnabled; }
            set
            {
                if (_monitorEnabled == value)
                    return;
                _monitorEnabled = value;
                OnMonitorEnabledChanged(EventArgs.Empty);
            }
        }

        public event EventHandler MonitorEnabledChanged;

        protected virtual void OnMonitorEnabledChanged(EventArgs e)
        {
            if (MonitorEnabledChanged != null)
                MonitorEnabledChanged(this, e);
        }

        /// <summary>
        /// The recording format (default stereo 16-bit 48 kHz).
        /// </summary>
        public override WaveFormat SoundCardFeedSampleFormat
        {
            get { return InStreamBufferFilter.InputFormat; }
        }

        /// <summary>
        /// Sets the recording format; only while Stopped.
        /// </summary>
        public void SetSoundCardFeedSampleFormat(WaveFormat format)
        {
            if (Status != AudioUnitStatus.Stopped)
                throw new InvalidOperationException("The recording format can be changed only while the recorder is stopped.");
            InStreamBufferFilter.SetInputFormat(format);
        }

        /// <summary>
        /// Where the recorded PCM goes while Recording.
        /// </summary>
        public Stream TargetStream { get; set; }

        /// <summary>
        /// Armed, Recording, Paused and Stopped are accepted; a recorder cannot play.
        /// </summary>
        public override void SetStatus(AudioUnitStatus status)
        {
            switch (status)
            {
                case AudioUnitStatus.Armed:
                case AudioUnitStatus.Recording:
                case AudioUnitStatus.Paused:
                case AudioUnitStatus.Stopped:
                    // Set here rather than in the constructor, once the derived unit has set its
                    // ProcessDataSampleCount, which the meters are sized from.
                    if (SoundCardFeedSampleFormat.Equals(WaveFormat.Empty))
                        InStreamBufferFilter.SetInputFormat(DefaultFormat);
                    Status = status;
                    break;
                default:
                    throw new NotSupportedException("A recorder cannot be set to " + status + ".");
            }
        }

        /// <summary>
        /// Samples written to TargetStream.
        /// </summary>
        public override uint GetSamplePosition()
        {
            if (SoundCardFeedSampleFormat.BlockAlign == 0)
                return 0;
            return (uint)(Interlocked.Read(ref _recordedBytes) / SoundCardFeedSampleFormat.BlockAlign);
        }

        public override void Dispose()
        {
            base.Dispose();
            // A release can be missed by a read that starts just after it, so it is repeated
            // until the drain thread has ended.
            for (int i = 0; i < 20 && !_drainThread.Join(50); i++)
                CircularBuffer.ReleaseReaderThread(false);
        }

        private void DrainLoop()
        {
            while (!IsDisposed)
            {
                // Nothing is read before the first start has set the recording format and it has
                // reached the output chain.
                int read = OutStreamBufferFilter.InputFormat.BlockAlign == 0 ? 0 : OutBufferStream.Read(_drainBuffer, 0, _drainBuffer.Length);
                Stream target = TargetStream;
                if (read > 0 && Status == AudioUnitStatus.Recording && target != null)
                {
                    target.Write(_drainBuffer, 0, read);
                    Interlocked.Add(ref _recordedBytes, read);
                }
                else if (read == 0)
                {
                    Thread.Sleep(DrainSleepDuration);
                }
            }
        }
    }
}
