namespace DaldaRa {

    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Parses a RIFF/WAVE stream, records each chunk's offset, and exposes the samples as a bounded
    /// stream, optionally run through a format converter that can still seek.
    /// </summary>
    public class WavParser : IMediaParser, IDisposable {


        #region Fields

        /// <summary>
        /// This bit is relative. It is relative to whatever stream we open at the declared position.
        /// </summary>
        private uint _firstSamplePosInStream;

        /// <summary>
        /// Format which is preferred by someone who uses this instance.
        /// </summary>
        private WaveFormat _preferredFromat;

        /// <summary>
        /// Wave stream of samples. Wavesamples are samples which we place in <see cref="OpenMedia"/>.
        /// We won't let anyone modify the main stream. This will be used to read sample stream.
        /// </summary>
        private Stream _wavSampleStream;

        /// <summary>
        /// Reference to the unconverted stream. Maintained for seek operation when we wrap the output with converter wrapper.
        /// </summary>
        private Stream _unconvertedSampleStream;

        /// <summary>
        /// Format conversion wrapper instance
        /// </summary>
        private DirectshowConversion.WavFormatConverter _dsConverter;

        private Stream _mediaStream;

        #endregion

        public WavParser() {
            // Stays NoMediaIsParsed until an OpenMedia call sets a result, so reading
            // WavSampleStream before opening throws.
            HighLevelError = ParseHighLevelError.NoMediaIsParsed;
        }

        /// <summary>
        /// Maps a four-character chunk ID to the offset of that ID in the media stream. Add throws
        /// on a repeated ID, and that surfaces as a GeneralError from OpenMedia.
        /// </summary>
        private Dictionary<string, long> chunkPositions = new Dictionary<string, long>();

        #region Properties

        /// <summary>
        /// This gets the low level status of the parser.
        /// </summary>
        public WavParseResult ParseResult { get; private set; }

        /// <summary>
        /// Returns -1 when the chunk was not seen or parsing stopped before reaching it.
        /// </summary>
        public long GetChunkOffset(Chunk chunk) {
            return GetChunkOffset(chunk.ChunkName);
        }

        public long GetChunkOffset(string chunkName) {
            long chunkPos;
            if (chunkPositions.TryGetValue(chunkName, out chunkPos)) {
                return chunkPos;
            } else {
                return -1;
            }
        }

        /// <summary>
        /// Unknown chunk IDs are accepted only if every character is a letter, digit, separator,
        /// '_', '-' or '.'. Anything else is taken as a sign the walk has fallen out of chunk
        /// alignment.
        /// </summary>
        private bool GetValidationOfChunkID(string chunkID) {
            foreach (char c in chunkID) {
                if (!(char.IsLetterOrDigit(c) || char.IsSeparator(c) || c.Equals('_') || c.Equals('-') || c.Equals('.'))) {
                    return false;
                }
            }
            return true;
        }

        private bool GetValidationOfChunkLength(uint chunkLength) {
            // Caps chunk bodies below 10 MiB (10485760 bytes). The data chunk is never checked
            // against this cap, so large audio is still allowed.
            return chunkLength < 10 * 1024 * 1024;
        }

        /// <summary>
        /// Walks the chunk list. For seekable, non-live media it returns with the stream positioned
        /// at the first sample. A live stream is left just after the data header, so samples can be
        /// read straight on.
        /// </summary>
        private WavParseResult ReadWaveDirectly(Stream s, bool isLive) {
            BinaryReader r = new BinaryReader(s);
            long currentPosition = 0;
            long chunkDataLength;
            long maxPosition;
            bool isLengthValid;
            try {
                if (new String(r.ReadChars(4)) != "RIFF") {
                    return WavParseResult.NotAWaveMedia;
                } else {
                    currentPosition += 4;
                }

                // this is the length of the data only, not including the additional 8 bytes.
                // this is required to know when to stop.
                chunkDataLength = r.ReadInt32() + 8;
                currentPosition += 4;

                // Live streams have no known length, so the loop bound is effectively removed and
                // the walk ends at the data chunk instead.
                maxPosition = isLive ? long.MaxValue : s.Length;
                isLengthValid = true;
                // An oversized RIFF length does not fail the parse. It is only reported through
                // MediaFormat.IsLengthValid.
                if (!isLive && chunkDataLength > s.Length) {
                    isLengthValid = false;
                }

                if (new String(r.ReadChars(4)) != "WAVE") {
                    return WavParseResult.NotAWaveMedia;
                } else {
                    currentPosition += 4;
                }
            } catch (EndOfStreamException) {
                return WavParseResult.NotAWaveMedia;
            }

            //let's try to open the chunks; the positions of an earlier media's chunks go first.
            chunkPositions.Clear();
            byte[] fmtData = null;
            byte[] bextData = null;
            string currentChunkName;
            bool hasInvalidChunks = false;
            long dataChunkLength = 0;

            try {
                // Each branch must advance currentPosition exactly as far as the reader moved.
                // Later branches compute offsets as currentPosition - 4, and the final seek
                // decision depends on it too.
                while (currentPosition < maxPosition) {
                    currentChunkName = new String(r.ReadChars(4));
                    currentPosition += currentChunkName.Length;
                    // ReadChars returns fewer characters at end of stream instead of throwing, so
                    // a short ID ends the walk without error.
                    if (currentChunkName.Length < 4) {
                        // end of stream reached
                        break;
                    }
                    if (currentChunkName == "fmt ") {
                        chunkPositions.Add("fmt ", (currentPosition - 4));
                        int formatChunkBodyLength = r.ReadInt32();
                        currentPosition += 4;
                        if (formatChunkBodyLength < 0 || !GetValidationOfChunkLength((uint)formatChunkBodyLength)) {
                            return WavParseResult.WaveIsCorrupt;
                        }
                        // The buffer keeps 8 unused leading bytes so that PopulateWaveFormat can
                        // index fields as if the chunk header were still present.
                        fmtData = new byte[formatChunkBodyLength + 8];

                        // A short read means the chunk is truncated. Any format chunk shorter than
                        // 16 bytes later fails inside PopulateWaveFormat.
                        if (r.Read(fmtData, 8, formatChunkBodyLength) != formatChunkBodyLength) {
                            return WavParseResult.WaveIsCorrupt;
                        }
                        currentPosition += formatChunkBodyLength;
                        // RIFF pads an odd-sized chunk with one byte.
                        if ((formatChunkBodyLength & 1) == 1 && currentPosition < maxPosition) {
                            r.ReadByte();
                            currentPosition++;
                        }
                    } else if (currentChunkName == "data") {
                        chunkPositions.Add("data", (currentPosition - 4));
                        dataChunkLength = r.ReadInt32();
                        currentPosition += 4;
                        // Live samples begin wherever the caller's stream is now, so the recorded
                        // offset is 0 rather than an absolute position.
                        _firstSamplePosInStream = isLive ? 0 : (uint)currentPosition;

                        if (isLive) {
                            break;
                        }

                        //if over seek or file was corrupt we stop here.
                        if (!s.CanSeek || (currentPosition + dataChunkLength) >= maxPosition) {
                            break;
                        }

                        // Skips the audio to look for chunks that follow it, such as fmt or bext
                        // placed after data.
                        currentPosition = s.Seek(dataChunkLength + (dataChunkLength & 1), SeekOrigin.Current);
                    } else if (currentChunkName == "bext") {
                        chunkPositions.Add("bext", (currentPosition - 4));
                        int chunkLength = r.ReadInt32();
                        currentPosition += 4;
                        if (chunkLength < 0 || !GetValidationOfChunkLength((uint)chunkLength)) {
                            return WavParseResult.WaveIsCorrupt;
                        }
                        // Uses the same 8-byte offset convention as fmtData; BWFChunk.Populate
                        // receives the buffer in that layout.
                        bextData = new byte[8 + chunkLength];
                        if (r.Read(bextData, 8, chunkLength) != chunkLength) {
                            return WavParseResult.WaveIsCorrupt;
                        }
                        currentPosition += chunkLength;
                        if ((chunkLength & 1) == 1 && currentPosition < maxPosition) {
                            r.ReadByte();
                            currentPosition++;
                        }
                    } else {
                        //unsupported data found at an arbitrary position

                        if (!GetValidationOfChunkID(currentChunkName)) {
                            hasInvalidChunks = true;
                            break;
                        }

                        // The length is read before the chunk position is recorded, so an invalid
                        // chunk never enters chunkPositions. The position update just below
                        // accounts for these 4 bytes.
                        uint chunkBodyLength = r.ReadUInt32();
                        if (!GetValidationOfChunkLength(chunkBodyLength)) {
                            hasInvalidChunks = true;
                            break;
                        }

                        // Of two chunks with one ID, such as two LIST chunks, the first is recorded.
                        if (!chunkPositions.ContainsKey(currentChunkName)) {
                            chunkPositions.Add(currentChunkName, (currentPosition - 4));
                        }
                        currentPosition += 4;
                        // Without seeking, the body of an unknown chunk cannot be skipped here, so
                        // the walk ends.
                        if (isLive || !s.CanSeek) {
                            break;
                        }

                        currentPosition += chunkBodyLength + (chunkBodyLength & 1);
                        s.Position = currentPosition;
                    }

                }
            } catch (EndOfStreamException) {
                return WavParseResult.WaveIsCorrupt;
            }

            if (hasInvalidChunks) {
                return WavParseResult.WaveIsCorrupt;
            } else {
                // Both fmt and a data chunk with a non-zero length are required. An empty data
                // chunk counts as missing.
                if (fmtData == null || dataChunkLength == 0) {
                    return WavParseResult.NoDataOrFormatChunk;
                }

                // A seekable stream may have moved past the audio while looking for trailing
                // chunks, so it is rewound to the first sample.
                if (!isLive && s.CanSeek) {
                    if (currentPosition != _firstSamplePosInStream) {
                        s.Seek(_firstSamplePosInStream, SeekOrigin.Begin);
                    }
                }
                WavParseResult r1 = PopulateWaveFormat(fmtData);
                MediaFormat.IsLengthValid = isLengthValid;
                if (r1 != WavParseResult.NoError) {
                    return r1;
                }

                MediaFormat.SamplesByteLength = dataChunkLength;
                MediaFormat.IsLive = isLive;

                if (bextData != null) {
                    // BWF time references are counted in samples, so the sample rate is passed in.
                    // It has to be known before bext is decoded, which is why this runs after
                    // PopulateWaveFormat.
                    var bwfInfo = new BWFChunk(MediaFormat.SamplesPerSecond);
                    bwfInfo.Populate(bextData);
                    MediaFormat.BwfInformation = bwfInfo;
                    MediaFormat.Chunks = new[] { bwfInfo };
                }

                return WavParseResult.NoError;
            }
        }

        /// <summary>
        /// Moves to absolute position p, by seeking when possible or by reading and discarding
        /// bytes. A read that ends early returns quietly and leaves the stream short of p.
        /// </summary>
        private void SeekOrSkip(Stream s, long p) {
            long currentPosition = s.Position;
            if (currentPosition == p) {
                return;
            }

            // if stream thinks it's seekable, it'll probably implement seek without throwing
            if (s.CanSeek) {
                s.Seek(p, SeekOrigin.Begin);
                return;
            }

            // if stream is not seekable but position is behind us, then we can't do anything
            // without Seek capability
            if (currentPosition > p) {
                throw new InvalidOperationException("Stream already passed the position and is not seekable.");
            }

            long skipCount = p - currentPosition;
            // Gaps larger than 10 bytes are read through a buffer of at most 1024 bytes, and
            // smaller ones byte by byte.
            if (skipCount > 10) {
                // skip chunk-wise until we reach the position we want to go
                byte[] b = new byte[Math.Min(skipCount, 1024)];
                while (skipCount > 0) {
                    int read = s.Read(b, 0, b.Length);
                    if (read == 0) {
                        // potential end of stream
                        return;
                    }
                    skipCount -= read;
                }
                return;
            }

            for (int i = 0; i < skipCount; ++i) {
                // this is safe because we're reading 1 byte at a time
                // otherwise we would need a buffer
                if (s.ReadByte() == -1) {
                    // we've reached end of stream
                    return;
                }
            }
        }

        /// <summary>
        /// Converts the wave format header to <see cref="WaveFormatInfo"/>.
        /// </summary>
        /// <param name="header"></param>
        private WavParseResult PopulateWaveFormat(byte[] header) {
            // Offsets are 8 more than the fmt layout because of the reserved header bytes. The
            // format tag is stored as FormatTagCode; a tag other than PCM (1) is refused.
            // WAVE_FORMAT_EXTENSIBLE (0xFFFE) holds the tag at the start of its sub-format.
            Int16 formatTag = BitConverter.ToInt16(header, 8);
            if (formatTag == -2 && header.Length >= 34) {
                formatTag = BitConverter.ToInt16(header, 32);
            }

            WaveFormatInfo waveFormatInfo = new WaveFormatInfo();
            try {
                waveFormatInfo.FormatTagCode = formatTag;
                waveFormatInfo.Channels = (Channels)BitConverter.ToInt16(header, 10);
                waveFormatInfo.SamplesPerSecond = BitConverter.ToInt32(header, 12);
                waveFormatInfo.ByteRate = BitConverter.ToInt32(header, 16);
                waveFormatInfo.BlockAlign = BitConverter.ToInt16(header, 20);
                waveFormatInfo.BitsPerSample = BitConverter.ToInt16(header, 22);
                MediaFormat = waveFormatInfo;
                return formatTag == 1 ? WavParseResult.NoError : WavParseResult.ParserOnlySupportsPCM;
            } catch {
                return WavParseResult.GeneralError;
            }
        }

        /// <summary>
        /// Seek the wave stream according to the given offset.
        /// </summary>
        /// <param name="offset"></param>
        /// <param name="bytesToSkip">If you still need to read after the new seeked position you should call skipping manually</param>
        /// <returns></returns>
        private long SeekWaveStream(long offset, out int bytesToSkip) {
            if (MediaFormat.IsLive || !_mediaStream.CanSeek) {
                throw new InvalidOperationException("Media does not support seek operation.");
            }

            //we stop the work since Graph cannot guarantee to process all the requested input
            try {
                // The converter is stopped while the input is repositioned and is always restarted
                // in finally, even if the seek throws.
                _dsConverter.Stop();

                //offset in converted stream
                //converter did not complete the job and wanted something after this seek.
                var convertedOffset = (double)(offset / WavSampleStreamFormat.BlockAlign
                                      * MediaFormat.SamplesPerSecond / WavSampleStreamFormat.SamplesPerSecond);

                //this way we will be sure that our reader  will read from the beggining of a sample
                bytesToSkip = (int)(offset % WavSampleStreamFormat.BlockAlign);

                //seek underlying stream to original position.
                //output is not aligned with input since the reading rate is different from SamplesPerSecond
                //e.g. 22050 -> 48000
                long inputPosition = (long)(convertedOffset * (double)MediaFormat.BlockAlign);
                long inputPosition2 = _unconvertedSampleStream.Seek(inputPosition, SeekOrigin.Begin);
                // If the input cannot land exactly, the result is moved back to the output frame
                // matching the frame actually reached, and no bytes are skipped.
                if (inputPosition2 != inputPosition) {
                    //push possible position to the left
                    long possibleFrame = inputPosition2 / MediaFormat.BlockAlign;
                    offset = possibleFrame * WavSampleStreamFormat.BlockAlign;
                    bytesToSkip = 0;
                }

                return offset;
            } finally {
                _dsConverter.Run();
            }

        }

        #endregion

        #region IMediaParser member implementations

        public bool OpenMedia(MediaUri mediaUri) {
            return OpenMedia(mediaUri, WaveFormat.Empty);
        }

        public bool OpenMedia(MediaUri mediaUri, WaveFormat preferredSampleStreamFromat) {
            // Only local paths are checked on disk. Network URIs go straight to CreateStream.
            if (!mediaUri.IsOverNetwork) {
                if (!File.Exists(mediaUri.URI)) {
                    HighLevelError = ParseHighLevelError.FileNotFound;
                    ParseResult = WavParseResult.FileNotFound;
                    return false;
                }
            }

            // A failed connection leaves the empty context, so the null MediaStream check below
            // reports it as FileNotFound.
            ConnectionContext context = new ConnectionContext();
            try {
                context = mediaUri.CreateStream();
            } catch (ReachMediaFailedException) {

            }

            if (context.MediaStream == null) {
                HighLevelError = ParseHighLevelError.FileNotFound;
                ParseResult = WavParseResult.FileNotFound;
                return false;
            }

            this.MediaUri = mediaUri;

            OpenMedia(context.MediaStream, preferredSampleStreamFromat, context.IsLive);
            if (ParseResult != WavParseResult.NoError) {
                // After a failed parse the stream is closed, so a failed open never holds the
                // file.
                CloseMedia();
                return false;
            }

            return true;
        }

        public bool OpenMedia(Stream mediaStream) {
            return OpenMedia(mediaStream, WaveFormat.Empty, false);
        }

        public bool OpenMedia(Stream mediaStream, bool isLive) {
            return OpenMedia(mediaStream, WaveFormat.Empty, isLive);
        }

        public bool OpenMedia(Stream mediaStream, WaveFormat preferredSampleStreamFromat, bool isLive) {
            //save this. we'll need this for later when Output stream is opened.
            _preferredFromat = preferredSampleStreamFromat;

            if (mediaStream == null) {
                throw new ArgumentNullException("mediaStream");
            } else {
                _mediaStream = mediaStream;
            }

            Stream waveStream = mediaStream;

            //make sure the stream is sought to the beginning
            if (!isLive && waveStream.CanSeek && (waveStream.Position != 0)) {
                waveStream.Seek(0, SeekOrigin.Begin);
            }

            //read the format. If this is not a valid Wav, this should throw
            try {
                ParseResult = ReadWaveDirectly(waveStream, isLive);
            } catch (Exception e) {
                // Any exception from parsing ends up here as GeneralError and is kept in
                // ParseError.
                _firstSamplePosInStream = 0;
                ParseError = e;
                HighLevelError = ParseHighLevelError.ErrorInParser;
                ParseResult = WavParseResult.GeneralError;
                return false;
            }

            //Set the error
            switch (ParseResult) {
                case WavParseResult.NoError:
                    HighLevelError = ParseHighLevelError.None;
                    break;
                case WavParseResult.NotAWaveMedia:
                case WavParseResult.ParserOnlySupportsPCM:
                    _firstSamplePosInStream = 0;
                    HighLevelError = ParseHighLevelError.FormatNotSupported;
                    break;
                case WavParseResult.WaveIsCorrupt:
                    _firstSamplePosInStream = 0;
                    HighLevelError = ParseHighLevelError.ErrorInMedia;
                    break;
                case WavParseResult.NoDataOrFormatChunk:
                    _firstSamplePosInStream = 0;
                    HighLevelError = ParseHighLevelError.ErrorInMedia;
                    break;
                case WavParseResult.GeneralError:
                    _firstSamplePosInStream = 0;
                    HighLevelError = ParseHighLevelError.ErrorInMedia;
                    break;
            }

            return ParseResult == WavParseResult.NoError;
        }

        /// <summary>
        /// Leaves HighLevelError, MediaFormat and chunk offsets in place, so format details can
        /// still be read after closing.
        /// </summary>
        public void CloseMedia() {
            if (_mediaStream != null) {
                _mediaStream.Close();
            }
            _mediaStream = null;
            if (_dsConverter != null) {
                _dsConverter.Dispose();
            }
            _wavSampleStream = null;
        }

        public WaveFormatInfo MediaFormat { get; private set; }

        public uint FirstFramePosInMediaStream {
            get { return _firstSamplePosInStream; }
        }

        /// <summary>
        /// Gets a stream for samples that are open by the parser and is read f the first frame start.
        /// It is a separate readable stream and will not have an effect on the other streams.
        /// </summary>
        public Stream WavSampleStream {
            // Built once and cached. Later reads return the same instance along with its current
            // position.
            get {
                if (HighLevelError != ParseHighLevelError.None) {
                    throw new InvalidOperationException(ParseResultMessage);
                } else if (_mediaStream == null) {
                    throw new InvalidOperationException("No media is open.");
                } else if (_wavSampleStream != null)
                    return _wavSampleStream;
                if (MediaFormat.IsLive) {
                    // A live stream is handed out directly and is never converted, even when a
                    // preferred format was given.
                    WavSampleStreamFormat = new WaveFormat((short)MediaFormat.Channels, (short)MediaFormat.BitsPerSample, MediaFormat.SamplesPerSecond);
                    return _wavSampleStream = _mediaStream;
                } else {
                    //this will prevent any external function to take actions outside our serial stream.
                    _wavSampleStream = new XStreams.SubStream(_mediaStream, _firstSamplePosInStream, MediaFormat.SamplesByteLength);
                    WavSampleStreamFormat = new WaveFormat((short)MediaFormat.Channels, (short)MediaFormat.BitsPerSample, MediaFormat.SamplesPerSecond);


                    //enable format conversions
                    if (!_preferredFromat.Equals(WaveFormat.Empty) && !_preferredFromat.Equals(WavSampleStreamFormat)) {
                        _dsConverter = new DirectshowConversion.WavFormatConverter(WavSampleStreamFormat, _preferredFromat);
                        WavSampleStreamFormat = _dsConverter.OutputFormat;

                        //pull some input.
                        _dsConverter.PullInputFrom(0, _wavSampleStream, 2097152);

                        DirectshowConversion.OutputStream os = _dsConverter.CreateOutputStream(0, 2097152);
                        // A read does not block waiting for converted data.
                        os.BlockReaderUntilDataReady = false;

                        //save this for seek.
                        _unconvertedSampleStream = _wavSampleStream;
                        _wavSampleStream = os;

                        _dsConverter.Run();

                        //recalculate the length of the stream
                        if (!MediaFormat.IsLive) {
                            // The output length is estimated from the rate ratio. For example,
                            // 88200 bytes with BlockAlign 4 is 22050 frames; at 22050 to 48000 Hz
                            // that gives 48000 frames, which at output BlockAlign 4 is 192000
                            // bytes.
                            long inputFrames = MediaFormat.SamplesByteLength / MediaFormat.BlockAlign;
                            long outputFrames = inputFrames * WavSampleStreamFormat.SamplesPerSecond / MediaFormat.SamplesPerSecond;
                            _wavSampleStream = new WaveStreamWrapper(this, (DirectshowConversion.OutputStream)_wavSampleStream, _mediaStream.CanSeek, outputFrames * WavSampleStreamFormat.BlockAlign);
                        }
                    }

                    return _wavSampleStream;
                }
            }
        }

        /// <summary>
        /// Format of the stream.
        /// </summary>
        public WaveFormat WavSampleStreamFormat { get; private set; }

        /// <summary>
        /// If parser raises an unhandled exception it will be stored here.
        /// </summary>
        public Exception ParseError { get; private set; }

        /// <summary>
        /// Message from parse result.
        /// </summary>
        public string ParseResultMessage {
            get {
                switch (ParseResult) {
                    case WavParseResult.ParserOnlySupportsPCM:
                        return "Passed media was not PCM Wave. Parser only supports PCM.";
                    case WavParseResult.WaveIsCorrupt:
                        return "Media is corrupt.";
                    case WavParseResult.NoDataOrFormatChunk:
                        return "Parser detected RIFF chunk but no data or format chunk was found.";
                    case WavParseResult.GeneralError:
                        return "General error occurred.";
                    case WavParseResult.NotAWaveMedia:
                        return "Media is not Wave";
                    case WavParseResult.FileNotFound:
                        return "File not found";
                    default:
                        return "Media was parsed successfully.";
                }
            }
        }

        /// <summary>
        /// Any critical error will be stored in here. This is the preferred way of handling errors.
        /// </summary>
        public ParseHighLevelError HighLevelError { get; private set; }

        public MediaUri MediaUri { get; private set; }

        IMediaFormatInfo IMediaParser.MediaFormat {
            get { return MediaFormat; }
        }

        int IMediaParser.ParseResult {
            get { return (int)ParseResult; }
        }


        void IDisposable.Dispose() {
            this.CloseMedia();
        }

        #endregion

        #region Wave stream implementation for actions to the <see cref="DirectshowConversion.OutputStream"/>

        /// <summary>
        /// Gives the converter output a fixed Length and Position so callers can bound and seek it.
        /// Seeks are routed through the owner, which repositions the unconverted input.
        /// </summary>
        class WaveStreamWrapper : Stream {
            private long _length;

            private long _position;

            /// <summary>
            /// In case we perform a seek we need to skip these amount of bytes.
            /// </summary>
            private int _bytesToSkip;

            private bool _canSeek;

            private WavParser _owner;

            private DirectshowConversion.OutputStream _internalStream;

            public WaveStreamWrapper(WavParser owner, DirectshowConversion.OutputStream internalStream, bool canSeek, long length) {
                this._canSeek = canSeek;
                this._length = length;
                this._internalStream = internalStream;
                this._owner = owner;
            }



            public override bool CanRead {
                get { return _internalStream.CanRead; }
            }

            public override bool CanSeek {
                get { return _canSeek; }
            }

            public override bool CanWrite {
                get { return false; }
            }

            public override void Flush() {

            }

            public override long Length {
                get { return _length; }
            }

            public override long Position {
                get {
                    return _position;
                }
                set {
                    if (_position == value) {
                        return;
                    }
                    Seek(value, SeekOrigin.Begin);
                }
            }

            public override int Read(byte[] buffer, int offset, int count) {
                //Since this is non-standard do not let any read, beyond the calculated length.
                if ((_position + count) >= _length) {
                    count = (int)(_length - _position);
                }

                // Also returns 0 when the position is already past the length, in which case count
                // becomes zero or negative.
                if (count == 0) {
                    return 0;
                }

                //let's skip the extra bytes
                if (_bytesToSkip > 0) {
                    // Drops the within-frame remainder left by the last seek so the data lines up
                    // with the requested byte.
                    byte[] emptyArr = new byte[_bytesToSkip];
                    _internalStream.Read(emptyArr, 0, _bytesToSkip);
                    _bytesToSkip = 0;
                }

                int read = _internalStream.Read(buffer, offset, count);

                _position += read;

                return read;
            }

            public override long Seek(long offset, SeekOrigin origin) {
                long actualOffset = offset;

                switch (origin) {
                    case SeekOrigin.Current:
                        actualOffset = offset + _position;
                        break;
                    case SeekOrigin.End:
                        // Takes a positive offset as a distance back from the end, so Seek(10,
                        // End) lands at Length - 10.
                        actualOffset = _length - offset;
                        break;
                }

                //do not seek streams beyond the length.
                if (actualOffset > _length) {
                    _position = Length;
                    return _position;
                } else {
                    return _position = _owner.SeekWaveStream(actualOffset, out _bytesToSkip);
                }
            }

            public override void SetLength(long value) {
                throw new NotSupportedException("Stream does not support setting length.");
            }

            public override void Write(byte[] buffer, int offset, int count) {
                throw new NotSupportedException("Stream does not support writing.");
            }
        }

        #endregion
    }
}
