/*
 * Opens a local file or network location through a UriToWavConverter and exposes its decoded
 * output as a read-only, seekable wave stream. OpenMedia checks that a local file exists and
 * closes any earlier media. ParseMedia then builds the converter and turns its error status into a
 * parse result, which OpenMedia maps to a high-level error. On success it also fills MediaFormat
 * from the converter's output format. Once an open succeeds, WavSampleStream builds the
 * converter's output stream a single time, runs the converter and caches a WaveStreamWrapper,
 * whose seeks go back through SeekWaveStream and whose Close closes the whole media. Stream input
 * is refused by every stream overload.
 */
using System;
using System.IO;
using DaldaRa.DirectshowConversion;

namespace DaldaRa.MediaTypeParsers
{
    public class GenericUriParser : IMediaParser, IDisposable
    {
        #region Variables

        /// <summary>
        /// Created by ParseMedia on each open and disposed by CloseMedia; the reference is kept
        /// after disposal, and WavSampleStream checks IsDisposed.
        /// </summary>
        private UriToWavConverter _dsConverter;
        /// <summary>
        /// The wrapper that WavSampleStream caches. CloseMedia resets it to null so that the next
        /// successful open builds a new one.
        /// </summary>
        private WaveStreamWrapper _waveSampleStream;
        private Stream _mediaStream;
        /// <summary>
        /// Handed to the converter by ParseMedia; the single-argument OpenMedia overload passes
        /// WaveFormat.Empty.
        /// </summary>
        private WaveFormat _preferredFormat = WaveFormat.Empty;

        #endregion

        #region Constructors

        public GenericUriParser()
        {
            // Until an open succeeds, WavSampleStream throws because HighLevelError is not None.
            HighLevelError = ParseHighLevelError.NoMediaIsParsed;
        }

        #endregion

        #region IMediaParser Members

        public bool OpenMedia(MediaUri mediaUri)
        {
            return OpenMedia(mediaUri, WaveFormat.Empty);
        }

        public bool OpenMedia(MediaUri mediaURI, WaveFormat preferredSampleStreamFromat)
        {
            _preferredFormat = preferredSampleStreamFromat;
            // Only local paths are checked here; a network location goes straight to the
            // converter, and its failures come back through ParseMedia's status mapping.
            if (!mediaURI.IsOverNetwork && !File.Exists(mediaURI.URI))
            {
                // This early return does not call CloseMedia, so media opened before stays open
                // and MediaUri keeps its old value.
                HighLevelError = ParseHighLevelError.FileNotFound;
                ParseResult = GeneralURIParseResult.FileNotFound;
                return false;
            }
            // Media opened before is closed first, with its converter and cached wave stream.
            CloseMedia();
            // Must be set before ParseMedia runs, because ParseMedia reads MediaUri.URI for the
            // format extension.
            MediaUri = mediaURI;
            try
            {
                ParseResult = ParseMedia(mediaURI.URI);
                if (ParseResult != GeneralURIParseResult.NoError)
                {
                    // The converter that ParseMedia created is disposed at once when parsing
                    // fails.
                    CloseMedia();
                }

                // Media that cannot be decoded here, for want of the AC3 filter or of any sound, is
                // not supported.
                switch (ParseResult)
                {
                    case GeneralURIParseResult.NoError:
                        HighLevelError = ParseHighLevelError.None; 
                        break;
                    case GeneralURIParseResult.GenericError:
                        HighLevelError = ParseHighLevelError.ErrorInMedia;    
                        break;
                    case GeneralURIParseResult.FormatNotSupported:
                    case GeneralURIParseResult.GalrovelAc3FilterNotRegistered:
                    case GeneralURIParseResult.NoSoundInMedia:
                        HighLevelError = ParseHighLevelError.FormatNotSupported;
                        break;
                    case GeneralURIParseResult.FileNotFound:
                        HighLevelError = ParseHighLevelError.FileNotFound;
                        break;
                }
                return ParseResult == GeneralURIParseResult.NoError;
            }
            catch (Exception e)
            {
                // Reached when the converter's construction or ParseMedia throws; the exception is
                // kept in ParseError for callers.
                FirstFramePosInMediaStream = 0;
                ParseError = e;
                HighLevelError = ParseHighLevelError.ErrorInParser;    
                ParseResult = GeneralURIParseResult.GenericError;
                return false;
            }
        }

        public bool OpenMedia(Stream mediaStream)
        {
            return OpenMedia(mediaStream, WaveFormat.Empty, false);
        }

        public bool OpenMedia(Stream mediaStream, bool isLive)
        {
            return OpenMedia(mediaStream, WaveFormat.Empty, isLive);
        }

        public bool OpenMedia(Stream mediaStream, WaveFormat preferredSampleStreamFromat, bool isLive)
        {
            // The other stream overloads all delegate here, so this parser opens only URIs.
            throw new NotSupportedException("General URI parser does not support parsing streams.");
        }
        public GeneralURIParseResult ParseResult
        {
            get;
            private set;
        }
        /// <summary>
        /// The interface sees the enum as its integer value.
        /// </summary>
        int IMediaParser.ParseResult
        {
            get { return (int) ParseResult; }
        }

        public Stream WavSampleStream
        {
            get
            {
                // Checks run in this order: a failed or missing parse reports its parse message,
                // and a closed converter reports that no media is open.
                if (HighLevelError != ParseHighLevelError.None)
                {
                    throw new InvalidOperationException(ParseResultMessage);
                }
                if (_dsConverter == null || _dsConverter.IsDisposed)
                {
                    throw new InvalidOperationException("No media is open.");
                }
                if (_waveSampleStream != null)
                {
                    return _waveSampleStream;
                }
                // WavSampleStreamFormat here is still the format ParseMedia stored; it is read
                // from the converter again just below, after the output stream exists.
                OutputStream stream = _dsConverter.CreateOutputStream(0, WavSampleStreamFormat.ByteRate);
                stream.BlockReaderUntilDataReady = false;

                WavSampleStreamFormat = _dsConverter.OutputFormat;                
                
                // The converter is started only after its output stream exists, and Duration is
                // read after Run.
                _dsConverter.Run();
                var seconds = _dsConverter.Duration.TotalSeconds;
                // The cast truncates. For example, 2.3456 s at 192000 bytes/s with BlockAlign 6
                // gives 450355, which the next step cuts to 450354.
                var length = (long) (seconds*WavSampleStreamFormat.ByteRate);
                // Length of stream is not exactly duration*byteRate
                // Shrink it to be multiple of BlockAlign
                length -= length%WavSampleStreamFormat.BlockAlign;
                // Built once per open with seeking enabled. Later calls return this same instance,
                // at whatever position the last reader left it.
                return _waveSampleStream = new WaveStreamWrapper(this, stream, true, length);
            }
        }

        /// <summary>
        /// Also called by WaveStreamWrapper.Close, so closing the stream from WavSampleStream ends
        /// the whole media. ParseResult and HighLevelError are left unchanged.
        /// </summary>
        public void CloseMedia()
        {
            if (_mediaStream != null)
            {
                _mediaStream.Close();
            }
            _mediaStream = null;
            if (_dsConverter != null)
            {
                _dsConverter.Dispose();
            }
            // Dropping the cached wrapper makes the next successful open build a fresh wrapper
            // over its new converter.
            _waveSampleStream = null;

        }

        public MediaUri MediaUri
        {
            get;
            private set;
        }

        IMediaFormatInfo IMediaParser.MediaFormat
        {
            get { return MediaFormat; }
        }

        public GenericFormatInfo MediaFormat
        {
            get;
            private set;
        }

        public WaveFormat WavSampleStreamFormat
        {
            get; private set;
        }



        /// <summary>
        /// Any ParseResult not listed, including NoError, gives the success text.
        /// </summary>
        public string ParseResultMessage
        {
            get
            {
                switch (ParseResult)
                {
                    case GeneralURIParseResult.GenericError:
                        return "Generic error in URI parser";
                    case GeneralURIParseResult.FormatNotSupported:
                        return "Format is not supported by Generic URI parser.";
                    case GeneralURIParseResult.GalrovelAc3FilterNotRegistered:
                        return "Galrovel Ac3 filter is not registered or not found.";
                    case GeneralURIParseResult.FileNotFound:
                        return "File not found";
                    case GeneralURIParseResult.NoSoundInMedia:
                        return "No sound found in media.";
                    default:
                        return "Media was parsed successfully.";
                }
            }
        }

        public ParseHighLevelError HighLevelError
        {
            get;
            private set;
        }

        public Exception ParseError
        {
            get;
            private set;
        }

        /// <summary>
        /// Assigned only on the exception path of OpenMedia, where it is set to zero.
        /// </summary>
        public uint FirstFramePosInMediaStream
        {
            get;
            private set;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Any converter status not listed counts as success. On success the output format is
        /// stored and copied into a new GenericFormatInfo that is marked as not live.
        /// </summary>
        private GeneralURIParseResult ParseMedia(string uri)
        {
            _dsConverter = new UriToWavConverter(uri, _preferredFormat);
            switch (_dsConverter.ErrorStatus)
            {
                case UriToWavConverter.ErrorStatusType.GalrovelAc3FilterNotRegistered:
                    return GeneralURIParseResult.GalrovelAc3FilterNotRegistered;
                case UriToWavConverter.ErrorStatusType.CannotRenderMedia:
                    return GeneralURIParseResult.FormatNotSupported;
                case UriToWavConverter.ErrorStatusType.NoSoundInMedia:
                    return GeneralURIParseResult.NoSoundInMedia;
                default:
                    WavSampleStreamFormat = _dsConverter.OutputFormat;
                    MediaFormat = new GenericFormatInfo();
                    MediaFormat.BitsPerSample = WavSampleStreamFormat.BitsPerSample;
                    // Any channel count other than 1 is reported as Stereo; a 6-channel output,
                    // for example, becomes Stereo.
                    MediaFormat.Channels = WavSampleStreamFormat.Channels == 1 ? Channels.Mono : Channels.Stereo;
                    // Path.GetExtension keeps the leading period, so a path ending in "song.mkv"
                    // gives ".mkv".
                    MediaFormat.FormatExtension = Path.GetExtension(MediaUri.URI);
                    MediaFormat.SamplesPerSecond = WavSampleStreamFormat.SamplesPerSecond;
                    MediaFormat.ByteRate = WavSampleStreamFormat.ByteRate;
                    MediaFormat.IsLive = false;
                    MediaFormat.Duration = _dsConverter.Duration;
                    return GeneralURIParseResult.NoError; 
            }
        }

        /// <summary>
        /// Maps a byte offset in the wave stream to a time and seeks the converter there, then
        /// returns the offset unchanged so it becomes the wrapper's position.
        /// </summary>
        private long SeekWaveStream(long offset, out int bytesToSkip)
        {
            // Once the converter is disposed, nothing seeks and the wrapper's position becomes
            // zero.
            if (_dsConverter.IsDisposed)
            {
                return bytesToSkip = 0;
            }
            try
            {
                double samplesPos = offset/WavSampleStreamFormat.BlockAlign;
                // An offset that falls inside a block leaves a remainder for the wrapper to
                // discard on its next read. For example, offset 1000 with BlockAlign 6 leaves 4.
                bytesToSkip = (int) (offset%WavSampleStreamFormat.BlockAlign);
                
                var secondsPos = samplesPos/WavSampleStreamFormat.SamplesPerSecond;
                _dsConverter.Seek(TimeSpan.FromSeconds(secondsPos));
                return offset;              
            }
            finally
            {
                // In the finally block the converter is restarted after every seek attempt,
                // including one that throws.
                _dsConverter.Run();
            }
        }

        #endregion

        #region IDisposable Members

        void IDisposable.Dispose()
        {
           CloseMedia();
        }

        #endregion

        #region Wave Stream Wrapper

        /// <summary>
        /// A read-only stream over the converter's output, with a length fixed when it is built.
        /// Reads are clipped at that length, and seeks are handed to the owning parser.
        /// </summary>
        class WaveStreamWrapper : Stream
        {
            private long _length;
            private long _position;
            /// <summary>
            /// Bytes left over from a seek into the middle of a block, discarded before the next
            /// read returns data.
            /// </summary>
            private int _bytesToSkip;
            private bool _canSeek;
            /// <summary>
            /// Used for seeking the converter and for closing the media when this stream closes.
            /// </summary>
            private GenericUriParser _owner;
            private OutputStream _internalStream;
            private bool _isClosed;

            public WaveStreamWrapper(GenericUriParser owner, OutputStream internalStream, bool canSeek, long length)
            {
                _canSeek = canSeek;
                _length = length;
                _internalStream = internalStream;
                _owner = owner;
            }

            /// <summary>
            /// Repeated calls do nothing. The first call closes the owning parser's media as well
            /// as this stream.
            /// </summary>
            public override void Close()
            {
                if (_isClosed)
                {
                    return;
                }
                base.Close();
                _owner.CloseMedia();
                _isClosed = true;
            }

            #region Stream Methods

            public override bool CanRead
            {
                get { return !_isClosed && _internalStream.CanRead; }
            }

            public override bool CanSeek
            {
                get { return !_isClosed && _canSeek; }
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override void Flush()
            {
            }

            /// <summary>
            /// Once closed, Length and Position report zero rather than throwing.
            /// </summary>
            public override long Length
            {
                get
                {
                    if (!_isClosed)
                    {
                        return _length;
                    }
                    return 0;
                }
            }

            public override long Position
            {
                get
                {
                    if (!_isClosed)
                    {
                        return _position;
                    }
                    return 0;
                }
                set
                {
                    // Assigning the current position, or any position after closing, does nothing.
                    // Any other value seeks from the beginning.
                    if (_position == value || _isClosed)
                    {
                        return;
                    }
                    Seek(value, SeekOrigin.Begin);
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_isClosed)
                {
                    throw new InvalidOperationException("Stream is closed.");
                }
                // Clips the request at the fixed length. For example, with length 1000 and
                // position 990, a count of 64 becomes 10.
                if (_position + count >= _length)
                {
                    count = (int) (_length - _position);
                }
                if (count == 0)
                {
                    return 0;
                }
                // The discarded bytes do not advance _position, because Seek has already set it to
                // the target offset.
                if (_bytesToSkip > 0)
                {
                    var skipbuffer = new byte[_bytesToSkip];
                    _internalStream.Read(skipbuffer, 0, _bytesToSkip);
                    _bytesToSkip = 0;
                }
                // The internal stream may return fewer bytes than asked, so the position advances
                // by the count actually read.
                var retVal = _internalStream.Read(buffer, offset, count);
                _position += retVal;
                return retVal;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                if (_isClosed)
                {
                    throw new InvalidOperationException("Stream is closed.");
                }
                // With SeekOrigin.Begin the offset is used as the target unchanged.
                long target = offset;
                switch (origin)
                {
                    case SeekOrigin.Current:
                        target = offset + _position;
                        break;
                    case SeekOrigin.End:
                        // As streams do, a negative offset moves back from the end.
                        target = _length + offset;
                        break;
                }
                // A target past the end only moves the position to the end without touching the
                // converter. The next Read then clips its count to zero and returns 0.
                if (target > _length)
                {
                    _position = Length;
                    return _position;
                }
                // The owner seeks the converter and returns the target, or zero when the converter
                // is already disposed. It also sets how many bytes the next read must discard.
                return _position = _owner.SeekWaveStream(target, out _bytesToSkip);
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException("Stream does not support setting length.");
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException("Stream does not support writing.");
            }

            #endregion
        }
  

        #endregion
    }
}
