/*
 * Base class for audio units that move samples through a circular buffer. A subclass calls
 * InitializeCircularBuffer, which attaches the input and output filtered streams to one shared
 * CircularBuffer. Whenever the input filter chain's output format changes, the output chain's
 * input format is set to match it. A meter stream assigned by the subclass feeds the left and
 * right MeterOutputs on each ProcessSamples event. Each status change enables or disables the
 * meters and raises StatusChanged, marshalled through an ISynchronizeInvoke when one is set.
 */
using System;
using System.ComponentModel;
using XStreams;
using DirectShowLib;

namespace DaldaRa
{
    public abstract class AudioUnit : IDisposable
    {
        /// <summary>
        /// Null until a subclass calls InitializeCircularBuffer, so CanWriteDateOnBuffer and the
        /// streams' reads and writes depend on that call.
        /// </summary>
        protected CircularBuffer CircularBuffer;

        private readonly FilteredStream _inBufferStream;
        private readonly FilteredStream _outBufferStream;
        private readonly FilterCollection _inStreamBufferFilter;
        private readonly FilterCollection _outStreamBufferFilter;
        private readonly MeterOutput _leftMeter;
        private readonly MeterOutput _rightMeter;
        private readonly Channel _channel;
        private AudioUnitStatus _status;
        private ISynchronizeInvoke _eventSynchronizer;
        private string _mediaUrl;
        private FilteredStream _meterStream;
        private int _processDataSampleCount;

        protected FilteredStream MeterStream
        {
            get
            {
                return _meterStream;
            }
            // Unhooks both handlers from the previous meter stream before hooking the new one, so
            // a replaced stream stops feeding the meters and handlers never attach twice. The
            // value must be non-null and its Filter a FilterCollection.
            set
            {
                if (_meterStream != null)
                {
                    _meterStream.ProcessSamples -= meterStream_ProcessSamples;
                    ((FilterCollection)_meterStream.Filter).OutputFormatChanged -= meterFilter_OutputFormatChanged;
                }

                _meterStream = value;
                _meterStream.ProcessSamples += meterStream_ProcessSamples;
                ((FilterCollection)_meterStream.Filter).OutputFormatChanged += meterFilter_OutputFormatChanged;
            }
        }



        public abstract WaveFormat SoundCardFeedSampleFormat { get; }

        protected int ProcessDataSampleCount
        {
            get { return _processDataSampleCount; }
            set { _processDataSampleCount = value; }
        }

        public Channel Channel
        {
            get { return _channel; }
        }

        public bool HasEventSynchronizer
        {
            get { return _eventSynchronizer != null; }
        }

        public ISynchronizeInvoke EventSynchronizer
        {
            get { return _eventSynchronizer; }
            protected set { _eventSynchronizer = value; }
        }

        public MeterOutput RightMeter
        {
            get { return _rightMeter; }
        }

        public MeterOutput LeftMeter
        {
            get { return _leftMeter; }
        }

        public string MediaUrl
        {
            get { return _mediaUrl; }
            protected set { _mediaUrl = value; }
        }

        public AudioUnitStatus Status
        {
            get { return _status; }
            // An unchanged value is ignored. Otherwise the event args capture the old and new
            // values before the field is overwritten, so OnStatusChanged sees both.
            protected set
            {
                if (_status == value)
                    return;
                var e = new StatusChangedEventArgs(_status, value);
                _status = value;

                OnStatusChanged(e);
            }
        }

        public FilterCollection InStreamBufferFilter { get { return _inStreamBufferFilter; } }

        public FilterCollection OutStreamBufferFilter { get { return _outStreamBufferFilter; } }

        protected WaveFormat BufferWaveFormat
        {
            get { return _inBufferStream.Filter.OutputFormat; }
        }

        internal virtual FilteredStream OutBufferStream { get { return _outBufferStream; } }

        internal virtual FilteredStream InBufferStream { get { return _inBufferStream; } }


        protected bool CanWriteDateOnBuffer { get { return !CircularBuffer.HasWriteDataFinished; } }

        /// <summary>
        /// Connects each filter chain to its stream. The OutputFormatChanged subscription keeps the
        /// output chain's input format equal to the input chain's output format. Base streams are
        /// attached later, in InitializeCircularBuffer.
        /// </summary>
        public AudioUnit(Channel channel)
        {
            _inStreamBufferFilter = new FilterCollection();
            _inBufferStream = new FilteredStream(false);
            _inBufferStream.Filter = InStreamBufferFilter;
            _inStreamBufferFilter.OutputFormatChanged += inStreamBufferFilter_ParametersChanged;
            _outStreamBufferFilter = new FilterCollection();
            _outBufferStream = new FilteredStream(true);
            _outBufferStream.Filter = _outStreamBufferFilter;

            _leftMeter = new MeterOutput();
            _rightMeter = new MeterOutput();
            _channel = channel;

        }

        /// <summary>
        /// Dispose calls GC.SuppressFinalize, so an explicit Dispose stops this finalizer from
        /// running again.
        /// </summary>
        ~AudioUnit()
        {
            Dispose();
        }

        public bool IsDisposed { get; private set; }

        public abstract uint GetSamplePosition();
        public abstract void SetStatus(AudioUnitStatus status);

        /// <summary>
        /// Capacity is computed in long, so 4096 × 1048576 = 4294967296 does not overflow int. When
        /// confineReaderNotWriter is true, the writer never blocks and the reader busy-waits with
        /// the given sleep. When it is false, the reader never blocks and the writer waits instead.
        /// </summary>
        protected virtual void InitializeCircularBuffer(int bufferBlockSize, int bufferBlockCount, bool confineReaderNotWriter, int busyWaitingSleepDuration)
        {
            CircularBuffer = new CircularBuffer(bufferBlockSize * (long)bufferBlockCount);
            CircularBuffer.SynchronizationMode = SynchronizationMode.ThreadBusyWaiting;
            if (confineReaderNotWriter)
            {
                CircularBuffer.NonBlockingWriterThread = true;
                CircularBuffer.ReaderBusyWaitingSleepDuration = busyWaitingSleepDuration;
            }
            else
            {
                CircularBuffer.NonBlockingReaderThread = NonBlockingReaderMode.Always;
                CircularBuffer.WriterBusyWaitingSleepDuration = busyWaitingSleepDuration;
            }

            InBufferStream.SetBaseStream(CircularBuffer);
            OutBufferStream.SetBaseStream(CircularBuffer);
        }


        private void inStreamBufferFilter_ParametersChanged(object sender, EventArgs e)
        {
            _outStreamBufferFilter.SetInputFormat(_inStreamBufferFilter.OutputFormat);
        }

        private void meterFilter_OutputFormatChanged(object sender, EventArgs e)
        {
            // Bytes per sample is bits / 8, so 16-bit audio gives 2. Both meters get identical
            // parameters taken from the input chain's output format.
            _leftMeter.SetParameters(_inStreamBufferFilter.OutputFormat.BitsPerSample / 8, _inStreamBufferFilter.OutputFormat.SamplesPerSecond, _processDataSampleCount, 576);
            _rightMeter.SetParameters(_inStreamBufferFilter.OutputFormat.BitsPerSample / 8, _inStreamBufferFilter.OutputFormat.SamplesPerSecond, _processDataSampleCount, 576);
        }

        /// <summary>
        /// With more than one channel, frames = Count / BlockAlign. The left meter starts at
        /// StartPos and the right meter one sample width later, each with the extra argument 2. For
        /// 16-bit stereo with BlockAlign 4 and Count 4096, that is 1024 frames, with the left meter
        /// at offset 0 and the right at offset 2. Mono data goes to both meters unchanged.
        /// </summary>
        private void meterStream_ProcessSamples(object sender, ProcessSamplesEventArgs e)
        {
            if (_meterStream.Filter.OutputFormat.Channels > 1)
            {
                if (_leftMeter != null)
                    _leftMeter.WriteToBufferHalf(e.Samples, e.StartPos, e.Count / OutStreamBufferFilter.OutputFormat.BlockAlign, 2);

                if (_rightMeter != null)
                    _rightMeter.WriteToBufferHalf(e.Samples, e.StartPos + (OutStreamBufferFilter.OutputFormat.BitsPerSample / 8), e.Count / OutStreamBufferFilter.OutputFormat.BlockAlign, 2);
            }
            else
            {
                if (_rightMeter != null)
                    _rightMeter.WriteToBufferHalf(e.Samples, e.StartPos, e.Count / OutStreamBufferFilter.OutputFormat.BlockAlign);

                if (_leftMeter != null)
                    _leftMeter.WriteToBufferHalf(e.Samples, e.StartPos, e.Count / OutStreamBufferFilter.OutputFormat.BlockAlign);
            }
        }

        public event EventHandler<StatusChangedEventArgs> PreStatusChanged;
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        /// <summary>
        /// The meters are reset and disabled for any status except Playing, Recording or Armed, and
        /// enabled for those three. Handlers then run asynchronously through the synchronizer if
        /// one is set, otherwise synchronously on the calling thread.
        /// </summary>
        protected virtual void OnStatusChanged(StatusChangedEventArgs e)
        {
            if (_leftMeter != null)
            {
                if ((e.CurrentStatus != AudioUnitStatus.Playing) && (e.CurrentStatus != AudioUnitStatus.Recording) && (e.CurrentStatus != AudioUnitStatus.Armed))
                {
                    _rightMeter.Reset();
                    _leftMeter.Reset();
                    _leftMeter.Enabled = _rightMeter.Enabled = false;
                }
                else
                {
                    _leftMeter.Enabled = _rightMeter.Enabled = true;
                }
            }

            if (StatusChanged != null)
            {
                if (HasEventSynchronizer)
                    BeginInvokeDelegateOnEventSynchronizer(StatusChanged, this, e);
                else StatusChanged(this, e);
            }
        }

        /// <summary>
        /// Runs del on the synchronizer and waits for it to finish. An ObjectDisposedException, or
        /// an InvalidOperationException whose message contains "handle", makes the call return
        /// quietly. Any other InvalidOperationException is rethrown.
        /// </summary>
        protected void InvokeDelegateOnEventSynchronizer(Delegate del, params object[] parameters)
        {
            try
            {
                _eventSynchronizer.Invoke(del, parameters);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (InvalidOperationException ex)
            {
                if (ex.Message.IndexOf("handle", StringComparison.OrdinalIgnoreCase) != -1)
                    return;
                else
                    throw;
            }
        }

        /// <summary>
        /// Applies the same exception filtering as InvokeDelegateOnEventSynchronizer, but queues
        /// the call without waiting for it.
        /// </summary>
        protected void BeginInvokeDelegateOnEventSynchronizer(Delegate del, params object[] parameters)
        {
            try
            {
                _eventSynchronizer.BeginInvoke(del, parameters);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (InvalidOperationException ex)
            {
                if (ex.Message.IndexOf("handle", StringComparison.OrdinalIgnoreCase) != -1)
                    return;
                else
                    throw;
            }
        }

        public virtual void Dispose()
        {
            if (_leftMeter != null)
                _leftMeter.Dispose();

            if (_rightMeter != null)
                _rightMeter.Dispose();

            IsDisposed = true;

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Seconds = sample position / sample rate, so 88200 samples at 44100 Hz gives 2 seconds. A
        /// zero rate returns zero instead of passing an infinite value to TimeSpan.FromSeconds.
        /// </summary>
        public virtual TimeSpan GetPositionDuration()
        {
            if (SoundCardFeedSampleFormat.SamplesPerSecond == 0)
                return TimeSpan.Zero;

            return TimeSpan.FromSeconds(GetSamplePosition() / (double)(SoundCardFeedSampleFormat.SamplesPerSecond));
        }
        
    }
}
