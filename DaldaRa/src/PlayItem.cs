/*
 * Holds one playable audio item: its source, mark-in and mark-out range, fades, looping, position
 * notifications and a filter chain. The source is a media URI, an encoded stream, or an already
 * decoded sample stream with a known format. Items from a URI or an encoded stream stay
 * unprocessed until ProcessMedia picks a parser and takes its decoded wave stream. That stream is
 * wrapped in a FilteredStream over the item's FilterCollection; the sample-stream constructors do
 * the same at once. Marks are stored in input samples, before the filters, and the mark properties
 * convert them through the filter collection's sample-count queries. CloseIfCanReopen closes the
 * decoded stream of URI items so that a later ProcessMedia can open them again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using DaldaRa.MediaTypeParsers;

namespace DaldaRa
{
    public class PlayItem 
    {
        #region Variables

        private readonly MediaUri _uri;
        /// <summary>
        /// Held in input samples, before any filter; MarkInSamplePos converts it to filter output
        /// samples.
        /// </summary>
        private uint _markInSamplePos;
        /// <summary>
        /// UInt32.MaxValue means no mark-out. The MarkOutSamplePos getter caps it at
        /// _originalSampleCount.
        /// </summary>
        private uint _markOutSamplePos = UInt32.MaxValue;
        /// <summary>
        /// The number of input samples in the decoded media, set when the media is processed; it
        /// stays zero for live items.
        /// </summary>
        private uint _originalSampleCount;
        private bool _loop;
        private bool _isLive;

        /// <summary>
        /// The decoded stream taken from the parser; CloseIfCanReopen closes it.
        /// </summary>
        private Stream _sampleStream;
        /// <summary>
        /// Encoded input given to the stream constructors, which ProcessMedia hands to the WAV
        /// parser and then to the MP3 parser.
        /// </summary>
        private readonly Stream _mediaStream;
        private IMediaFormatInfo _mediaInfo;
        /// <summary>
        /// Null until the media is processed; the sample-count, duration and raw-stream properties
        /// read through it.
        /// </summary>
        private FilteredStream _filteredSampleStream;

        private readonly FilterCollection _filters = new FilterCollection();
        private readonly List<PositionNotificationHandle> _notifications = new List<PositionNotificationHandle>();
        
        /// <summary>
        /// Becomes true once a decoded stream exists. The sample-stream constructors set it at
        /// once, and CloseIfCanReopen clears it.
        /// </summary>
        private bool _isMediaProcessed;
        private TimeSpan _fadeInDuration = TimeSpan.Zero;
        private TimeSpan _fadeOutDuration = TimeSpan.Zero;

        /// <summary>
        /// MinValue means no time mark was given. A time mark is turned into samples only after
        /// processing, when the input sample rate is known.
        /// </summary>
        private TimeSpan _ctorMarkin = TimeSpan.MinValue;
        private TimeSpan _ctorMarkout = TimeSpan.MinValue;

        #endregion

        #region Constructors

        public PlayItem(MediaUri uri)
            : this(uri, 0, UInt32.MaxValue)
        {
        }

        /// <summary>
        /// Rejects a mark-in that is not below the mark-out. A null URI is accepted here and only
        /// later reported by ProcessMedia as "No media URI".
        /// </summary>
        public PlayItem(MediaUri uri, uint markInSamplePos, uint markOutSamplePos)
        {
            if (markInSamplePos >= markOutSamplePos)
            {
                throw new ArgumentException("Markout value must be greater than Markin.", "markOutSamplePos");
            }
            _markInSamplePos = markInSamplePos;
            _markOutSamplePos = markOutSamplePos;
            _uri = uri;
        }

        /// <summary>
        /// Time marks are only stored here; the sample fields keep 0 and UInt32.MaxValue until
        /// ProcessMedia converts the times at the input rate.
        /// </summary>
        public PlayItem(MediaUri uri, TimeSpan markIn, TimeSpan markOut)
        {
            if (markIn < TimeSpan.Zero)
            {
                throw  new ArgumentException("MarkIn value must be positive", "markIn");
            }

            if (markOut < TimeSpan.Zero)
            {
                throw new ArgumentException("MarkOut value must be positive", "markOut");
            }
            if (markIn >= markOut)
            {
                throw new ArgumentException("Markout value must be greater than Markin.", "markOut");
            }
            _ctorMarkin = markIn;
            _ctorMarkout = markOut;
            _uri = uri;
        }

        public PlayItem(Stream mediaStream)
            : this(mediaStream, 0, UInt32.MaxValue)
        {
        }

        /// <summary>
        /// This constructor stores the stream but leaves _uri null. ProcessMedia opens the stream
        /// itself, and CloseIfCanReopen returns false.
        /// </summary>
        public PlayItem(Stream mediaStream, uint markInSamplePos, uint markOutSamplePos)
        {
            if (markInSamplePos >= markOutSamplePos)
            {
                throw new ArgumentException("Markout value must be greater than Markin.", "markOutSamplePos");
            }
            if (mediaStream == null)
            {
                throw new ArgumentNullException("mediaStream");
            }
            _markInSamplePos = markInSamplePos;
            _markOutSamplePos = markOutSamplePos;
            _mediaStream = mediaStream;
        }

        /// <summary>
        /// Like the URI time constructor, but the marks apply to a decoded encoded stream, which
        /// ProcessMedia must first parse.
        /// </summary>
        public PlayItem(Stream mediaStream, TimeSpan markIn, TimeSpan markOut)
        {
            if (markIn < TimeSpan.Zero)
            {
                throw new ArgumentException("MarkIn value must be positive", "markIn");
            }

            if (markOut < TimeSpan.Zero)
            {
                throw new ArgumentException("MarkOut value must be positive", "markOut");
            }
            if (markIn >= markOut)
            {
                throw new ArgumentException("Markout value must be greater than Markin.", "markOut");
            }
            if (mediaStream == null)
            {
                throw new ArgumentNullException("mediaStream");
            }
            _ctorMarkin = markIn;
            _ctorMarkout = markOut;
            _mediaStream = mediaStream;
        }

        public PlayItem(Stream sampleStream, WaveFormat format)
            : this(sampleStream, format, 0, UInt32.MaxValue)
        {
        }

        public PlayItem(Stream sampleStream, WaveFormat format, uint markInSamplePos, uint markOutSamplePos)
            : this(sampleStream, format, markInSamplePos, markOutSamplePos, false)
        {
        }

        /// <summary>
        /// Sets the filter input format and builds the filtered stream at once, so the item counts
        /// as processed without ProcessMedia. For a non-live item the sample count is the stream
        /// length over BlockAlign; for example, 960000 bytes with BlockAlign 4 gives 240000. A live
        /// item never reads Length, and its count stays zero.
        /// </summary>
        internal PlayItem(Stream sampleStream, WaveFormat format, uint markInSamplePos, uint markOutSamplePos, bool isLive)
        {
            if (sampleStream == null)
            {
                throw new ArgumentNullException("sampleStream");
            }
            _isLive = isLive;
            _markInSamplePos = markInSamplePos;
            _markOutSamplePos = markOutSamplePos;
            _filters.SetInputFormat(format);
            _filteredSampleStream = new FilteredStream(_filters, sampleStream, true);
            
            if (!isLive)
            {
                _originalSampleCount = (uint)(sampleStream.Length / format.BlockAlign);
            }

            // Any channel count other than 1 is recorded as Stereo.
            _mediaInfo = new WaveFormatInfo(format.Channels == 1 ? Channels.Mono : Channels.Stereo, format.BitsPerSample, format.SamplesPerSecond, 1, new Chunk[0]);
            _isMediaProcessed = true;
        }
        
        #endregion

        #region Properties

        public object UserData
        {
            get;
            set;
        }

        public bool IsLive
        {
            get
            {
                return _isLive;
            }
        }

        /// <summary>
        /// Counts the input samples in the decoded stream and, when filters exist, converts them to
        /// output samples. It returns zero before processing and throws for live items. For
        /// example, 960000 bytes with BlockAlign 4 and no filters gives 240000.
        /// </summary>
        public uint SampleCount
        {
            get 
            {
                if (IsLive)
                {
                    throw new NotSupportedException("Cannot Get SampleCount of Live Play Item");
                }
                if (_filteredSampleStream == null)
                {
                    return 0;
                }
                if (_filters.Count == 0)
                {
                    return (uint)(_filteredSampleStream.BaseStream.Length / _filters.InputFormat.BlockAlign);
                }
                return _filters.QueryOutputSampleCount((uint)(_filteredSampleStream.BaseStream.Length / _filters.InputFormat.BlockAlign));
            }
        }

        public IMediaFormatInfo MediaInfo
        {
            get 
            {
                return _mediaInfo;
            }
        }
        /// <summary>
        /// Divides the filtered stream's translated length by the output byte rate. For example, a
        /// translated length of 1920000 bytes at 192000 bytes/s gives 10 s.
        /// </summary>
        public TimeSpan Duration
        {
            get 
            {
                if (IsLive)
                {
                    throw new NotSupportedException("Cannot Get Duration of Live Play Item");
                }
                if (_filteredSampleStream == null)
                {
                    return TimeSpan.Zero;
                }
                return TimeSpan.FromSeconds((double)_filteredSampleStream.TranslateBaseStreamLen(_filteredSampleStream.BaseStream.Length)/(double)_filters.OutputFormat.ByteRate);
            }
        }

        /// <summary>
        /// Null before processing. With no filters the decoded stream itself is returned, bypassing
        /// the FilteredStream wrapper.
        /// </summary>
        public Stream RawSampleStream
        {
            get 
            {
                if (!_isMediaProcessed)
                {
                    return null;
                }
                if (_filters.Count == 0)
                {
                    return _filteredSampleStream.BaseStream;
                }
                return _filteredSampleStream;
            }
        }

        /// <summary>
        /// The mark setters treat a SamplesPerSecond of zero in this format as media not yet
        /// processed.
        /// </summary>
        public WaveFormat RawSampleStreamFormat
        {
            get { return _filters.OutputFormat; }
        }

        /// <summary>
        /// A live item refuses only true, so clearing Loop always succeeds. LoopChanged fires only
        /// on a real change.
        /// </summary>
        public bool Loop
        {
            get { return _loop; }
            set
            {
                if (value && IsLive)
                {
                    throw new NotSupportedException("Live play item does not support loop.");
                }
                if (_loop == value)
                {
                    return;
                }
                _loop = value;
                OnLoopChanged(EventArgs.Empty);
            }
        }

        /// <summary>
        /// The getter converts the stored input-sample mark to output samples; a live item always
        /// reports zero.
        /// </summary>
        public uint MarkInSamplePos
        {
            get
            {
                if (_isLive)
                {
                    return 0;
                }
                return _filters.QueryOutputSampleCount(_markInSamplePos);
            }
            set
            {
                if (_isLive)
                {
                    throw new NotSupportedException("Live Play Item does not support Mark in/out");
                }
                if (RawSampleStreamFormat.SamplesPerSecond == 0)
                {
                    throw new InvalidOperationException("Cannot set  Mark In/Out when media is not yet processed.");
                }
                // The new mark is converted to input samples and checked against the stored
                // mark-out in those units, so any mark-in passes while the mark-out is
                // UInt32.MaxValue.
                uint newmark = _filters.QueryInputSampleCount(value);
                if (newmark > _markOutSamplePos)
                {
                    throw new ArgumentException("markin value cannot be greater than markout value.", "value");
                }
                if (_markInSamplePos == newmark)
                {
                    return;
                }

                // The old value is read through the getter before the field changes, so it is in
                // output samples, while the new value is the one given.
                MarkInOutChangedEventArgs e = new MarkInOutChangedEventArgs(MarkInSamplePos, value);
                _markInSamplePos = newmark;
                OnMarkinChanged(e);
            }
        }

        public uint MarkOutSamplePos
        {
            get
            {
                if (_isLive)
                {
                    return UInt32.MaxValue;
                }
                // An unlimited mark-out is first capped at the media's sample count. For example,
                // UInt32.MaxValue with 240000 input samples gives 240000 before the filter
                // conversion.
                return _filters.QueryOutputSampleCount(Math.Min(_markOutSamplePos, _originalSampleCount));
            }
            set
            {
                if (_isLive)
                {
                    throw new NotSupportedException("Live Play Item does not support Mark in/out");
                }
                if (RawSampleStreamFormat.SamplesPerSecond == 0)
                {
                    throw new InvalidOperationException("Cannot set  Mark In/Out when media is not yet processed.");
                }
                uint newmark = _filters.QueryInputSampleCount(value);
                if (newmark < _markInSamplePos)
                {
                    throw new ArgumentException("markout value cannot be less than markoin value.", "value");
                }
                if (_markOutSamplePos == newmark)
                {
                    return;
                }
                MarkInOutChangedEventArgs e = new MarkInOutChangedEventArgs(MarkOutSamplePos, value);
                _markOutSamplePos = newmark;
                OnMarkoutChanged(e);
            }
        }

        /// <summary>
        /// The time comes from the output-sample mark over the output rate; for example, 72000 at
        /// 48000 Hz gives 1.5 s. The setter clamps the time to the last sample.
        /// </summary>
        public TimeSpan MarkIn
        {
            get
            {
                return TimeSpan.FromSeconds(MarkInSamplePos/(double)RawSampleStreamFormat.SamplesPerSecond);
            }
            set
            {
                if (RawSampleStreamFormat.SamplesPerSecond == 0)
                {
                    throw new InvalidOperationException("Cannot set  Mark In/Out when media is not yet processed.");
                }
                MarkInSamplePos = GetSamplePosFromDuration(value);
            }
        }

        /// <summary>
        /// Assigning TimeSpan.MaxValue skips the clamp to the last sample, so the mark-out returns
        /// to unlimited.
        /// </summary>
        public TimeSpan MarkOut
        {
            get
            {
                return TimeSpan.FromSeconds(MarkOutSamplePos / (double)RawSampleStreamFormat.SamplesPerSecond);
            }
            set
            {
                if (value == TimeSpan.MaxValue)
                {
                    MarkOutSamplePos = UInt32.MaxValue;
                    return;
                }
                if (RawSampleStreamFormat.SamplesPerSecond == 0)
                {
                    throw new InvalidOperationException("Cannot set  Mark In/Out when media is not yet processed.");
                }
                MarkOutSamplePos = GetSamplePosFromDuration(value);
            }
        }
        
        public MediaUri MediaURI
        {
            get
            {
                return _uri;
            }
        }

        /// <summary>
        /// Fade durations are only stored and reported through their change events, which fire only
        /// on a real change.
        /// </summary>
        public TimeSpan FadeInDuration
        {
            get
            {
                return _fadeInDuration;
            }
            set
            {
                if (value == _fadeInDuration)
                {
                    return;
                }
                _fadeInDuration = value;
                OnFadeInDurationChanged(EventArgs.Empty);
                
            }
        }

        public TimeSpan FadeOutDuration
        {
            get
            {
                return _fadeOutDuration;
            }
            set
            {
                if (value == _fadeOutDuration)
                {
                    return;
                }
                _fadeOutDuration = value;
                OnFadeOutDurationChanged(EventArgs.Empty);
            }
        }
        #endregion

        #region Events
        public event EventHandler<MarkInOutChangedEventArgs> MarkinChanged;
        public event EventHandler<MarkInOutChangedEventArgs> MarkoutChanged;
        public event EventHandler FadeInDurationChanged;
        public event EventHandler FadeOutDurationChanged;
        public event EventHandler LoopChanged;

        /// <summary>
        /// Each raiser copies the delegate to a local so that an unsubscribe between the null check
        /// and the call cannot leave it null.
        /// </summary>
        protected virtual void OnMarkoutChanged(MarkInOutChangedEventArgs e)
        {
            EventHandler<MarkInOutChangedEventArgs> handler = MarkoutChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnMarkinChanged(MarkInOutChangedEventArgs e)
        {
            EventHandler<MarkInOutChangedEventArgs> handler = MarkinChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnFadeOutDurationChanged(EventArgs e)
        {
            EventHandler handler = FadeOutDurationChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnFadeInDurationChanged(EventArgs e)
        {
            EventHandler handler = FadeInDurationChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnLoopChanged(EventArgs e)
        {
            EventHandler handler = LoopChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion
        #region Internal

        public bool IsMediaProcessed
        {
            get
            {
                return _isMediaProcessed;
            }
        }
        /// <summary>
        /// Returns OK at once for an item that is already processed. When nextItemFunctionEnabled
        /// is true a fixed preferred WaveFormat is asked of the parser, and otherwise
        /// WaveFormat.Empty is used.
        /// </summary>
        internal ProcessMediaResult ProcessMedia(bool nextItemFunctionEnabled)
        {
            if (_isMediaProcessed)
            {
                return ProcessMediaResult.CreateOK();
            }
            try
            {
                if (_uri == null && _mediaStream == null)
                {
                    return ProcessMediaResult.CreateFailed("No media URI");
                }
                IMediaParser parser;
                ParseHighLevelError error;
                WaveFormat preferredFormat = nextItemFunctionEnabled ? new WaveFormat(2, 24, 48000) : WaveFormat.Empty;
                if (_uri == null)
                {
                    // A media stream has no extension to pick its parser by: WAV is tried first,
                    // then MP3 from the same place in the stream.
                    long start = _mediaStream.CanSeek ? _mediaStream.Position : 0;
                    parser = new WavParser();
                    if (!parser.OpenMedia(_mediaStream, preferredFormat, false) && _mediaStream.CanSeek)
                    {
                        _mediaStream.Position = start;
                        parser = new Mp3Parser();
                        parser.OpenMedia(_mediaStream, preferredFormat, false);
                    }
                    // If the WAV parser fails on a stream that cannot seek, MP3 is not tried and
                    // the WAV parser's error is kept.
                    error = parser.HighLevelError;
                }
                else
                    error = MediaParserProvider.OpenMedia(_uri, preferredFormat, out parser);
                // This can only happen on the URI path. The exception is caught below and returned
                // as an "Unknown error." exception result.
                if (parser == null)
                {
                    throw new NotSupportedException("No parser is registered for media at:" + _uri.ToString());
                }
                switch (error)
                {
                    case ParseHighLevelError.None:
                        _sampleStream = parser.WavSampleStream;
                        // The filter input format must be set before the FilteredStream is built
                        // over the decoded stream.
                        _filters.SetInputFormat(parser.WavSampleStreamFormat);
                        _filteredSampleStream = new FilteredStream(_filters, _sampleStream, true);
                        // Estimated from duration times rate; for example, 10.5 s at 44100 Hz
                        // gives 463050. A WAV parser's info replaces this with the exact value of
                        // byte length over BlockAlign.
                        _originalSampleCount = (uint)(parser.MediaFormat.Duration.TotalSeconds * parser.WavSampleStreamFormat.SamplesPerSecond);
                        var info = parser.MediaFormat as WaveFormatInfo;
                        if (info != null)
                        {
                            _originalSampleCount = (uint) Math.Floor(
                                info.SamplesByteLength/
                                (double) info.BlockAlign);
                        }
                        _mediaInfo = parser.MediaFormat;
                        // The live flag comes from the parser's media info, so an item from a URI
                        // or an encoded stream can also be live.
                        _isLive = _mediaInfo.IsLive;
                        _isMediaProcessed = true;
                        // Runs last because it reads _filters.InputFormat, which was set just
                        // above.
                        ApplyCtorMarkInOutIfAvailable();
                        return ProcessMediaResult.CreateOK();
                    case ParseHighLevelError.ErrorInMedia:
                        // On every failure result _isMediaProcessed stays false, so a later call
                        // parses again.
                        return ProcessMediaResult.CreateFailed(parser.ParseResultMessage, parser.ParseError);
                    case ParseHighLevelError.FormatNotSupported:
                        return ProcessMediaResult.CreateFormatError(parser.ParseResultMessage);
                    case ParseHighLevelError.ErrorInParser:
                        return ProcessMediaResult.CreateException(parser.ParseError, "Error in parser:" + parser.ParseResultMessage);
                    case ParseHighLevelError.FileNotFound:
                        return ProcessMediaResult.CreateFailed("File not found or URL is unreachable.");
                    default:
                        return ProcessMediaResult.CreateFailed("Failed to parse media due to an unknown reason.", parser.ParseError);
                }
            } 
            catch (ReachMediaFailedException e)
            {
                // Exceptions are turned into results instead of escaping: a failure to reach the
                // media gives a failed result, and anything else gives an exception result.
                return ProcessMediaResult.CreateFailed(e.Message, e);
            }
            catch (Exception e)
            {
                return ProcessMediaResult.CreateException(e, "Unknown error.");
            }
        }
        
        /// <summary>
        /// Only URI items can be reopened. For them the streams are closed and the item is marked
        /// unprocessed, so that ProcessMedia parses again. Stream-based items, and any exception
        /// while closing, give false.
        /// </summary>
        internal bool CloseIfCanReopen()
        {
            try
            {
                if (_uri != null)
                {
                    if (_mediaStream != null)
                    {
                        _mediaStream.Close();
                    }
                    if (_sampleStream != null)
                    {
                        _sampleStream.Close();
                    }
                    _isMediaProcessed = false;
                    return true;
                }
            }
            catch
            { }
            return false;
        }
        #endregion

        #region Private

        /// <summary>
        /// Every registered handle checks the position in list order.
        /// </summary>
        internal void CheckNotifications(ISynchronizeInvoke eventSynchronizer, uint samplePos)
        {
            for (int i = 0; i < _notifications.Count; i++)
            {
                _notifications[i].CheckPosition(eventSynchronizer, samplePos);
            }
        }

        internal bool RemoveFilter(ISoundFilter filter)
        {
            return _filters.Remove(filter); 
        }

        internal void InsertFilterUniquely(int index, ISoundFilter filter)
        {
            _filters.UniquelyInsert(index, filter);
        }

        internal void AddFilter(ISoundFilter filter)
        {
            _filters.Add(filter);
        }

        /// <summary>
        /// Exceptions while closing are swallowed, including the one raised before processing, when
        /// RawSampleStream is null.
        /// </summary>
        internal void CloseMedia()
        {
            try
            {
                RawSampleStream.Close();
            }
            catch
            { }
        }

        /// <summary>
        /// This writes the fields directly, bypassing the setters. No range check and no change
        /// events take place; the fields hold input units, so the times are counted at the input
        /// rate. Example: 1.5 s at 48000 Hz gives sample 72000.
        /// </summary>
        private void ApplyCtorMarkInOutIfAvailable()
        {
            if (_ctorMarkin != TimeSpan.MinValue)
            {
                _markInSamplePos = (uint)(_ctorMarkin.TotalSeconds * _filters.InputFormat.SamplesPerSecond);
            }
            if (_ctorMarkout != TimeSpan.MinValue)
            {
                _markOutSamplePos = (uint)(_ctorMarkout.TotalSeconds * _filters.InputFormat.SamplesPerSecond);
            }
        }
        /// <summary>
        /// Live items take no notifications. Each handle is kept in the list that
        /// CheckNotifications walks.
        /// </summary>
        private PositionNotificationHandle RegisterNotify(uint samplePosition, TimeSpan duration)
        {
            if (IsLive)
            {
                throw new NotSupportedException("Live Play Item does not support Notification");
            }
            var handle = new PositionNotificationHandle(samplePosition, duration);
            _notifications.Add(handle);
            return handle;
        }

        /// <summary>
        /// Converts a time to output samples and clamps it to the last sample. For example, 12 s at
        /// 48000 Hz with 480000 samples gives 576000, clamped to 479999.
        /// </summary>
        private uint GetSamplePosFromDuration(TimeSpan duration)
        {
            uint retVal = (uint)(duration.TotalSeconds * RawSampleStreamFormat.SamplesPerSecond);
            if (retVal >= SampleCount)
            {
                return SampleCount - 1;
            }
            return retVal;
        }
        #endregion

        #region Public
        /// <summary>
        /// Both marks go through their setters, so the processing check and the change events
        /// apply. Mark-in goes first, and 0 passes its check against any mark-out.
        /// </summary>
        public void ClearMarkinOut()
        {
            MarkInSamplePos = 0;
            MarkOutSamplePos = UInt32.MaxValue;
        }

        public PositionNotificationHandle RegisterNotify(TimeSpan duration)
        {
            if (!_isMediaProcessed)
            {
                throw new InvalidOperationException("Cannot Set notification on play item while it is not processed.");
            }
            // Converts milliseconds to samples at the output rate; for example, 2500 ms at 48000
            // Hz gives 120000.
            return RegisterNotify((uint)((duration.TotalMilliseconds * RawSampleStreamFormat.SamplesPerSecond)/1000), duration);
        }

        public PositionNotificationHandle RegisterNotify(uint samplePosition)
        {
            if (!_isMediaProcessed)
            {
                throw new InvalidOperationException("Cannot Set notification on play item while it is not processed.");
            }
            // The time comes from dividing the sample position by the rate in thousands; for
            // example, 96000 at 48000 Hz gives 2000 ms.
            return RegisterNotify(samplePosition, TimeSpan.FromMilliseconds((samplePosition/(RawSampleStreamFormat.SamplesPerSecond/1000))));
        }

        /// <summary>
        /// The handle is disposed even when it is not in this item's list; the return value says
        /// whether it was removed.
        /// </summary>
        public bool UnregisterNotification(PositionNotificationHandle h)
        {
            h.Dispose();
            return _notifications.Remove(h);
        }

        #endregion

    }

    
    
}
