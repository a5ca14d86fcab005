using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;

namespace DaldaRa
{
    /// <summary>
    /// Base of the playback units. A feeder thread moves the current item's samples through
    /// InBufferStream into the ring buffer, while the device of the derived class reads
    /// OutBufferStream. Positions are counted in samples of the item's RawSampleStreamFormat.
    /// Every device plays from two buffer halves: the half it reads now is heard after the one it
    /// read before, so what it read before that one has been played.
    /// </summary>
    public abstract class Player : AudioUnit, IVolumeable
    {
        #region Variables

        /// <summary>
        /// Sleep of the feeder while the ring buffer has no room for another block.
        /// </summary>
        private const int FeederSleepDuration = 10;

        /// <summary>
        /// A point of the ring stream: ring byte RingByte holds the item's sample SamplePos.
        /// </summary>
        private struct Segment
        {
            public long RingByte;
            public uint SamplePos;
        }

        private readonly object _feedLock = new object();
        private readonly object _positionLock = new object();
        private readonly int _bufferFillBlockSize;
        private readonly List<Segment> _segments = new List<Segment>();
        private readonly Thread _feederThread;
        private byte[] _feedBuffer;

        private PlayItem _currentItem;
        private PlayItem _nextItem;
        private uint _feedPos;
        private bool _isItemFed;
        private long _ringBytesWritten;
        private long _ringBytesConsumed;
        private long _ringBytesPlayed;
        private long _lastReadRingBytes;
        private long _endRingByte = -1;
        private float _speed = 1;
        private float _volume = 1;

        #endregion

        protected Player(int bufferFillBlockSize, int bufferFillBlockCount, Channel channel, ISynchronizeInvoke eventSynchronizer)
            : base(channel)
        {
            _bufferFillBlockSize = bufferFillBlockSize;
            EventSynchronizer = eventSynchronizer;
            SetVolumeToMeter = true;
            // The device reader never blocks; the feeder sleeps while the ring is full.
            InitializeCircularBuffer(bufferFillBlockSize, bufferFillBlockCount, false, FeederSleepDuration);
            OutBufferStream.ProcessSamples += OutBufferStream_ProcessSamples;
            MeterStream = OutBufferStream;

            _feederThread = new Thread(FeedLoop) { IsBackground = true, Name = "Player feeder" };
            _feederThread.Start();
        }

        #region Properties

        public abstract float MaxSpeed { get; }

        public abstract float MinSpeed { get; }

        /// <summary>
        /// Playback rate, 1 being normal; refused outside MinSpeed..MaxSpeed.
        /// </summary>
        public float Speed
        {
            get { return _speed; }
            set
            {
                if (value < MinSpeed || value > MaxSpeed)
                    throw new ArgumentOutOfRangeException("value", value, "Speed must be between MinSpeed and MaxSpeed.");
                _speed = value;
                OnSpeedChanged(new PlayerEventArgs(_currentItem));
            }
        }

        /// <summary>
        /// Length in samples of the ramp the device uses at discontinuities.
        /// </summary>
        protected int AntiAliaseSampleLength { get; set; }

        /// <summary>
        /// True when the device applies the volume after the meters, so the meters must be scaled
        /// by it too.
        /// </summary>
        protected bool SetVolumeToMeter { get; set; }

        public PlayItem CurrentPlayingItem
        {
            get { return _currentItem; }
        }

        public bool HasMediaLoaded
        {
            get { return _currentItem != null; }
        }

        /// <summary>
        /// Item that Next loads; null when there is none.
        /// </summary>
        public PlayItem NextItem
        {
            get { return _nextItem; }
            set { _nextItem = value; }
        }

        public bool HasNextItem
        {
            get { return _nextItem != null; }
        }

        /// <summary>
        /// Zero with nothing or a live item loaded.
        /// </summary>
        public TimeSpan MediaDuration
        {
            get
            {
                PlayItem item = _currentItem;
                if (item == null || item.IsLive)
                    return TimeSpan.Zero;
                return item.Duration;
            }
        }

        /// <summary>
        /// The format the player takes from its item; a zero-rate default when nothing is loaded.
        /// </summary>
        public override WaveFormat SoundCardFeedSampleFormat
        {
            get { return InStreamBufferFilter.InputFormat; }
        }

        public float Volume
        {
            get { return _volume; }
            set
            {
                if (value < 0 || value > 1)
                    throw new ArgumentException("Invalid Volume value", "value");
                _volume = value;
                DeviceVolumeUpdated(value);
            }
        }

        public float DbfsAttenuationVolume
        {
            get { return _volume > 0.00001f ? 20 * (float)Math.Log10(_volume) : -100f; }
            set
            {
                if (value > 0f)
                    throw new ArgumentException("DbfsAttenuation only accepts negative values.", "value");
                Volume = (float)Math.Pow(10, value / 20);
            }
        }

        #endregion

        #region Events

        public event EventHandler<PlayerEventArgs> StreamLoaded;
        public event EventHandler<LoadFailedEventArgs> LoadFailed;
        public event EventHandler<PlayerEventArgs> SpeedChanged;
        public event EventHandler<SeekingEventArgs> Seeking;
        public event EventHandler<SeekedEventArgs> Seeked;

        protected virtual void OnStreamLoaded(PlayerEventArgs e)
        {
            RaiseEvent(StreamLoaded, e);
        }

        protected virtual void OnLoadFailed(LoadFailedEventArgs e)
        {
            RaiseEvent(LoadFailed, e);
        }

        protected virtual void OnSpeedChanged(PlayerEventArgs e)
        {
            RaiseEvent(SpeedChanged, e);
        }

        protected virtual void OnSeeking(SeekingEventArgs e)
        {
            // Raised inline, so a handler's Cancel is seen before the seek goes on.
            if (Seeking != null)
                Seeking(this, e);
        }

        protected virtual void OnSeeked(SeekedEventArgs e)
        {
            RaiseEvent(Seeked, e);
        }

        private void RaiseEvent<T>(EventHandler<T> handler, T e) where T : EventArgs
        {
            if (handler == null)
                return;
            if (HasEventSynchronizer)
                BeginInvokeDelegateOnEventSynchronizer(handler, this, e);
            else
                handler(this, e);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Loads an item, stopping what plays; null unloads. Returns false, and raises LoadFailed,
        /// when the item cannot be processed or the device refuses its format.
        /// </summary>
        public bool Load(PlayItem item)
        {
            return Load(item, false);
        }

        private bool Load(PlayItem item, bool isNextItem)
        {
            if (item != null)
            {
                ProcessMediaResult result = item.ProcessMedia(false);
                if (result.State != ProcessMediaState.Ok)
                {
                    OnLoadFailed(new LoadFailedEventArgs(item, result, isNextItem));
                    return false;
                }
            }

            if (Status != AudioUnitStatus.Stopped)
                Status = AudioUnitStatus.Stopped;

            lock (_feedLock)
            {
                PlayItem previous = _currentItem;
                _currentItem = null;
                if (previous != null)
                {
                    previous.LoopChanged -= CurrentItem_LoopOrMarkoutChanged;
                    previous.MarkoutChanged -= CurrentItem_LoopOrMarkoutChanged;
                }
                if (previous != null && previous != item)
                    previous.CloseIfCanReopen();
                ResetRing();

                if (item == null)
                {
                    MediaUrl = null;
                    return true;
                }

                InStreamBufferFilter.SetInputFormat(item.RawSampleStreamFormat);
                MediaUrl = item.MediaURI != null ? item.MediaURI.URI : null;
                _currentItem = item;
                item.LoopChanged += CurrentItem_LoopOrMarkoutChanged;
                item.MarkoutChanged += CurrentItem_LoopOrMarkoutChanged;
                PositionFeeder(item.IsLive ? 0 : item.MarkInSamplePos);

                // Still under the feed lock: the device may add filters for the format here, and
                // nothing is fed before it has.
                try
                {
                    OnStreamLoaded(new PlayerEventArgs(item));
                }
                catch (InvalidWaveFormatException ex)
                {
                    Load(null);
                    OnLoadFailed(new LoadFailedEventArgs(item, ProcessMediaResult.CreateFormatError(ex.Message), isNextItem));
                    return false;
                }
                if (_speed != 1)
                    OnSpeedChanged(new PlayerEventArgs(item));

                // Filled now, so Play right after Load has data.
                FeedWhileRoom();
            }
            return true;
        }

        public void Play()
        {
            if (HasMediaLoaded)
                SetStatus(AudioUnitStatus.Playing);
        }

        public void Pause()
        {
            if (HasMediaLoaded)
                SetStatus(AudioUnitStatus.Paused);
        }

        /// <summary>
        /// Stops and goes back to the item's mark-in; with unload the item is unloaded as well.
        /// </summary>
        public void Stop(bool unload)
        {
            if (unload)
            {
                Load(null);
                return;
            }
            SetStatus(AudioUnitStatus.Stopped);
            if (HasMediaLoaded && !_currentItem.IsLive)
                SeekToSample(_currentItem.MarkInSamplePos);
        }

        /// <summary>
        /// Moves to a position of the item, kept between its marks; works while paused too.
        /// </summary>
        public void Seek(TimeSpan position)
        {
            PlayItem item = _currentItem;
            if (item == null || item.IsLive)
                return;
            double samples = Math.Max(0, position.TotalSeconds * item.RawSampleStreamFormat.SamplesPerSecond);
            uint target = (uint)Math.Min(Math.Max(samples, item.MarkInSamplePos), item.MarkOutSamplePos);
            SeekToSample(target);
        }

        /// <summary>
        /// Loads the next item and plays it, or pauses on it when pauseOnNext is true.
        /// </summary>
        public virtual void Next(bool pauseOnNext)
        {
            PlayItem next = _nextItem;
            if (next == null)
                return;
            _nextItem = null;
            if (Load(next, true))
            {
                if (pauseOnNext)
                    Pause();
                else
                    Play();
            }
        }

        /// <summary>
        /// Playing, Paused and Stopped are accepted; a player cannot record.
        /// </summary>
        public override void SetStatus(AudioUnitStatus status)
        {
            switch (status)
            {
                case AudioUnitStatus.Playing:
                case AudioUnitStatus.Paused:
                    if (!HasMediaLoaded)
                        return;
                    if (Status == AudioUnitStatus.Done)
                    {
                        // Played to the end: start again from the mark-in.
                        Status = AudioUnitStatus.Stopped;
                        SeekToSample(_currentItem.MarkInSamplePos);
                    }
                    Status = status;
                    break;
                case AudioUnitStatus.Stopped:
                    Status = status;
                    break;
                default:
                    throw new NotSupportedException("A player cannot be set to " + status + ".");
            }
        }

        /// <summary>
        /// Samples of the item the device has played.
        /// </summary>
        public override uint GetSamplePosition()
        {
            lock (_positionLock)
            {
                if (_segments.Count == 0 || SoundCardFeedSampleFormat.BlockAlign == 0)
                    return 0;
                // Segments are added in ring order; those the device has played past are dropped,
                // so a looping item does not make the list (and this hot path) grow.
                while (_segments.Count > 1 && _segments[1].RingByte <= _ringBytesPlayed)
                    _segments.RemoveAt(0);
                return SampleAt(_ringBytesPlayed);
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            _feederThread.Join(1000);
        }

        #endregion

        #region Device side

        /// <summary>
        /// The device applied a new volume factor (0..1); the meters follow it when
        /// SetVolumeToMeter is set.
        /// </summary>
        internal virtual void DeviceVolumeUpdated(float factor)
        {
            if (SetVolumeToMeter)
            {
                LeftMeter.Volume = factor;
                RightMeter.Volume = factor;
            }
        }

        /// <summary>
        /// Counts what the device read and played, checks the item's position notifications and
        /// ends the media once all of it has been played.
        /// </summary>
        private void OutBufferStream_ProcessSamples(object sender, ProcessSamplesEventArgs e)
        {
            PlayItem item = _currentItem;
            bool ended;
            lock (_positionLock)
            {
                _ringBytesPlayed = _ringBytesConsumed - _lastReadRingBytes;
                _lastReadRingBytes = OutBufferStream.TranslateToBaseStreamLen(e.Count);
                _ringBytesConsumed += _lastReadRingBytes;
                ended = _endRingByte >= 0 && _ringBytesPlayed >= _endRingByte;
            }
            if (item == null)
                return;
            item.CheckNotifications(EventSynchronizer, GetSamplePosition());
            if (ended && Status == AudioUnitStatus.Playing)
                Status = AudioUnitStatus.Done;
        }

        #endregion

        #region Feeder

        private void SeekToSample(uint target)
        {
            PlayItem item = _currentItem;
            if (item == null)
                return;
            uint previous = GetSamplePosition();
            int rate = item.RawSampleStreamFormat.SamplesPerSecond;
            var seeking = new SeekingEventArgs(item, previous, target, rate);
            OnSeeking(seeking);
            if (seeking.Cancel)
                return;

            lock (_feedLock)
            {
                ResetRing();
                PositionFeeder(target);
                FeedWhileRoom();
            }
            OnSeeked(new SeekedEventArgs(item, previous, target, rate));
        }

        /// <summary>
        /// Empties the ring and both buffer streams; callers hold the feed lock.
        /// </summary>
        private void ResetRing()
        {
            lock (_positionLock)
            {
                _segments.Clear();
                _ringBytesConsumed = 0;
                _ringBytesPlayed = 0;
                _lastReadRingBytes = 0;
                DropUnreadData();
            }
        }

        /// <summary>
        /// Drops what the ring holds and the device has not read, so that feeding goes on from
        /// there; callers hold both locks.
        /// </summary>
        private void DropUnreadData()
        {
            CircularBuffer.Reset();
            InBufferStream.BeginWritingANewSoundStream();
            OutBufferStream.SetBaseStream(CircularBuffer);
            _segments.RemoveAll(segment => segment.RingByte >= _ringBytesConsumed);
            _ringBytesWritten = _ringBytesConsumed;
            _endRingByte = -1;
            _isItemFed = false;
        }

        /// <summary>
        /// The item's sample at a byte of the ring; callers hold the position lock.
        /// </summary>
        private uint SampleAt(long ringByte)
        {
            int i = _segments.Count - 1;
            while (i > 0 && _segments[i].RingByte > ringByte)
                i--;
            Segment segment = _segments[i];
            long inputBytes = InBufferStream.TranslateBaseStreamLen(Math.Max(0, ringByte - segment.RingByte));
            return segment.SamplePos + (uint)(inputBytes / SoundCardFeedSampleFormat.BlockAlign);
        }

        /// <summary>
        /// What the ring holds past the device's reading point was fed under the item's old loop
        /// and mark-out: it is dropped and fed again from there.
        /// </summary>
        private void CurrentItem_LoopOrMarkoutChanged(object sender, EventArgs e)
        {
            lock (_feedLock)
            {
                if (sender != _currentItem)
                    return;
                uint next;
                lock (_positionLock)
                {
                    next = SampleAt(_ringBytesConsumed);
                    DropUnreadData();
                }
                PositionFeeder(next);
                FeedWhileRoom();
            }
        }

        /// <summary>
        /// Sets the item's stream to samplePos and records it as the start of the ring's data;
        /// callers hold the feed lock.
        /// </summary>
        private void PositionFeeder(uint samplePos)
        {
            Stream stream = _currentItem.RawSampleStream;
            if (stream.CanSeek)
                stream.Position = samplePos * (long)_currentItem.RawSampleStreamFormat.BlockAlign;
            _feedPos = samplePos;
            lock (_positionLock)
            {
                _segments.Add(new Segment { RingByte = _ringBytesWritten, SamplePos = samplePos });
            }
        }

        private void FeedLoop()
        {
            while (!IsDisposed)
            {
                bool fed;
                lock (_feedLock)
                {
                    fed = FeedWhileRoom();
                }
                if (!fed)
                    Thread.Sleep(FeederSleepDuration);
            }
        }

        /// <summary>
        /// Writes blocks of the current item while the ring has room for them. At the mark-out a
        /// looping item starts again from its mark-in; otherwise the end of the media is noted.
        /// Returns whether anything was written. Callers hold the feed lock.
        /// </summary>
        private bool FeedWhileRoom()
        {
            PlayItem item = _currentItem;
            bool fed = false;
            while (item != null && !_isItemFed && !IsDisposed)
            {
                int blockAlign = item.RawSampleStreamFormat.BlockAlign;
                int count = _bufferFillBlockSize - _bufferFillBlockSize % blockAlign;
                if (!item.IsLive)
                    count = (int)Math.Min(count, (long)(item.MarkOutSamplePos - Math.Min(_feedPos, item.MarkOutSamplePos)) * blockAlign);
                long ringBytes = InBufferStream.TranslateToBaseStreamLen(count);
                if (CircularBuffer.BufferLength - CircularBuffer.AvailableBytesToRead < ringBytes)
                    break;

                if (_feedBuffer == null || _feedBuffer.Length < count)
                    _feedBuffer = new byte[count];
                int read = count == 0 ? 0 : item.RawSampleStream.Read(_feedBuffer, 0, count);
                read -= read % blockAlign;
                if (read == 0)
                {
                    if (item.Loop && _feedPos > item.MarkInSamplePos)
                    {
                        PositionFeeder(item.MarkInSamplePos);
                        continue;
                    }
                    lock (_positionLock)
                    {
                        _isItemFed = true;
                        _endRingByte = _ringBytesWritten;
                    }
                    break;
                }

                InBufferStream.Write(_feedBuffer, 0, read);
                _feedPos += (uint)(read / blockAlign);
                lock (_positionLock)
                {
                    _ringBytesWritten += InBufferStream.TranslateToBaseStreamLen(read);
                }
                fed = true;
            }
            return fed;
        }

        #endregion
    }
}
