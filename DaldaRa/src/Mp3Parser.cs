/*
 * Opens an MP3 source, given as a MediaUri or a Stream, and scans its start for the first valid
 * MPEG audio frame header to record the format. On demand it then decodes the audio into a PCM
 * wave stream. OpenMedia rewinds the stream, calls ParseMediaStream and maps the returned
 * Mp3ParseResult onto HighLevelError; WavSampleStream works only while that error is None. The
 * first read of WavSampleStream builds an Mp3ToWavConverter that pulls from the open media stream.
 * For non-live media it wraps the converter's output in WaveStreamWrapper, which supplies a length
 * and turns seeks into SeekWaveStream calls that move the MP3 stream by its byte rate. CloseMedia,
 * Dispose and closing the wrapper all close the media stream and dispose the converter.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;

using DaldaRa.DirectshowConversion;

namespace DaldaRa
{
    /// <summary>
    /// Holds at most one open media stream at a time; opening a different stream closes the
    /// previous one, with its converter, first.
    /// </summary>
    public class Mp3Parser : IMediaParser, IDisposable
    {
        public Mp3Parser()
        {
            // Until an OpenMedia call succeeds, HighLevelError stays NoMediaIsParsed, and that
            // makes WavSampleStream throw.
            HighLevelError = ParseHighLevelError.NoMediaIsParsed;
        }

        public bool OpenMedia(MediaUri mediaURI)
        {
            return this.OpenMedia(mediaURI, WaveFormat.Empty);
        }

        public bool OpenMedia(Stream mediaStream, bool isLive)
        {
            return OpenMedia(mediaStream, WaveFormat.Empty, isLive);
        }

        public bool OpenMedia(Stream mediaStream)
        {
            // The stream is treated as not live, so it is rewound to position 0 before parsing
            // whenever it can seek.
            return this.OpenMedia(mediaStream, WaveFormat.Empty, false);
        }

        public bool OpenMedia(MediaUri mediaURI, WaveFormat preferredSampleStreamFromat)
        {
            // Only local paths are checked for existence; network URIs go straight to
            // CreateStream.
            if (!mediaURI.IsOverNetwork && !File.Exists(mediaURI.URI))
            {
                this.HighLevelError = ParseHighLevelError.FileNotFound;
                this.ParseResult = Mp3ParseResult.FileNotFound;
                return false;
            }

            ConnectionContext context = default(ConnectionContext);

            // A ReachMediaFailedException is swallowed, so the failure shows up in the MediaStream
            // check below and is reported as FileNotFound rather than thrown.
            try
            {
                context = mediaURI.CreateStream();
            }
            catch (ReachMediaFailedException)
            {
                
            }

            if (context.MediaStream == null)
            {
                this.HighLevelError = ParseHighLevelError.FileNotFound;
                this.ParseResult = Mp3ParseResult.FileNotFound;
                return false;
            }

            // MediaUri is set before parsing. On a parse failure, CloseMedia closes the stream
            // this overload created, whereas the Stream overloads leave the caller's stream open
            // when parsing fails.
            MediaUri = mediaURI;
            OpenMedia(context.MediaStream, preferredSampleStreamFromat, context.IsLive);
            if (ParseResult != Mp3ParseResult.NoError)
            {
                CloseMedia();
                return false;
            }

            return true;
        }

        public bool OpenMedia(Stream mediaStream, WaveFormat preferredSampleStreamFromat, bool isLive)
        {
            _preferredFormat = preferredSampleStreamFromat;

            if (mediaStream == null)
            {
                throw new ArgumentNullException("mediaStream");
            }

            // Media opened before is closed first, with its converter and cached wave stream.
            if (_mediaStream != null && _mediaStream != mediaStream)
            {
                CloseMedia();
            }
            // Passing the stream that is already open skips CloseMedia, so that stream stays open
            // and is parsed again from the start.
            _mediaStream = mediaStream;

            Stream stream = mediaStream;
            // Live and unseekable streams are parsed from where they stand. All others are
            // rewound, so that FirstFramePosInMediaStream and Duration count from byte 0.
            if (!isLive && stream.CanSeek && stream.Position != 0)
            {
                stream.Seek(0, SeekOrigin.Begin);
            }

            try
            {
                ParseResult = ParseMediaStream(stream, isLive);
            }
            catch (Exception ex) // bad unknown parsing exception
            {
                // Any exception thrown while parsing ends up here, including a
                // KeyNotFoundException from the lookup tables. It is kept in ParseError and
                // reported as ErrorInParser, unlike a returned GenericError, which the switch
                // below maps to ErrorInMedia.
                FirstFramePosInMediaStream = 0;
                ParseError = ex;
                this.HighLevelError = ParseHighLevelError.ErrorInParser;
                ParseResult = Mp3ParseResult.GenericError;
                return false;
            }

            // Maps each low-level result to HighLevelError; NoError is the only result that later
            // lets WavSampleStream build a converter.
            switch (ParseResult)
            {
                case Mp3ParseResult.NoError:
                    this.HighLevelError = ParseHighLevelError.None;
                    break;
                case Mp3ParseResult.GenericError:
                    this.HighLevelError = ParseHighLevelError.ErrorInMedia;
                    break;
                case Mp3ParseResult.FormatNotSupported:
                    this.HighLevelError = ParseHighLevelError.FormatNotSupported;
                    break;
                case Mp3ParseResult.FileNotFound:
                    this.HighLevelError = ParseHighLevelError.FileNotFound;
                    break;
            }

            return ParseResult == Mp3ParseResult.NoError;
        }


        /// <summary>
        /// Low level error code
        /// </summary>
        public Mp3ParseResult ParseResult { get; private set; }

        /// <summary>
        /// The interface exposes the same result as the integer value of the enum.
        /// </summary>
        int IMediaParser.ParseResult { get { return (int)ParseResult; } }

        /// <summary>
        /// Built on first access and cached until the media is closed, for live media too, so
        /// that one converter reads the source.
        /// </summary>
        public Stream WavSampleStream
        {
            get
            {
                // A failed or missing parse throws with the message for ParseResult. After
                // CloseMedia the error stays None but _mediaStream is null, which the next check
                // catches.
                if (this.HighLevelError != ParseHighLevelError.None)
                {
                    throw new InvalidOperationException(ParseResultMessage);
                }

                if (_mediaStream == null)
                {
                    throw new InvalidOperationException("No media is open.");
                }

                // Later reads return the cached stream, so all callers share one read position and
                // one converter.
                if (_waveSampleStream != null)
                {
                    return _waveSampleStream;
                }

                // The converter is built from the parsed MP3 format and the preferred format given
                // to OpenMedia; its output format becomes WavSampleStreamFormat.
                _dsConverter = new Mp3ToWavConverter(MediaFormat, _preferredFormat);

                if (_dsConverter.ErrorStatus != DXErrorCode.None)
                {
                    throw new ApplicationException("Could not create directshow converter for the following reason:" + _dsConverter.ErrorStatusDescription);
                }

                this.WavSampleStreamFormat = _dsConverter.OutputFormat;

                // The media stream is positioned just past the first frame's four header bytes,
                // and those bytes are handed to the converter along with the stream. The second
                // argument is half a second of MP3 data, for example 8000 bytes at 128 kbit/s.
                _dsConverter.PullInputFrom(_mediaStream, MediaFormat.ByteRate / 2, false, _bytesConsumedFromMp3ToParseFormat);

                OutputStream outputStream = _dsConverter.CreateOutputStream(0, this.WavSampleStreamFormat.ByteRate);
                outputStream.BlockReaderUntilDataReady = false;
                
                // From here the converter keeps running until SeekWaveStream stops it briefly or
                // CloseMedia disposes it.
                _dsConverter.Run();

                // Live output is returned as it is, with no length and no seeking.
                if (this.MediaFormat.IsLive)
                {
                    return _waveSampleStream = outputStream;
                }

                // Non-live source
                double tStreamInSeconds = MediaFormat.Duration.TotalSeconds;
                // The length is the duration times the output byte rate, cut down to whole sample
                // frames. For example, 100.0001 s at 176400 B/s gives 17640017; with BlockAlign 4
                // the remainder of 1 is dropped, leaving 17640016.
                long lengthOfWaveSample = (long)(tStreamInSeconds * WavSampleStreamFormat.ByteRate);
                lengthOfWaveSample -= lengthOfWaveSample % WavSampleStreamFormat.BlockAlign;
                // I think the block align is more appropriate than tag size (when there is tag size in the stream eg ID3) in interpretting the duration 
                _waveSampleStream = new WaveStreamWrapper(this, outputStream, _mediaStream.CanSeek, lengthOfWaveSample);

                return _waveSampleStream;
            }
        }

        /// <summary>
        /// Clears the open stream and the cached wave stream. MediaFormat, ParseResult and
        /// HighLevelError keep their values, so WavSampleStream afterwards throws for the missing
        /// stream.
        /// </summary>
        public void CloseMedia()
        {
            if (_mediaStream != null)
            {
                this._mediaStream.Close();
            }
            _mediaStream = null;

            if (_dsConverter != null)
            {
                _dsConverter.Dispose();
            }
            // Dropping the cached stream makes the next successful open build a new converter on
            // first access.
            _waveSampleStream = null;
        }

        public MediaUri MediaUri
        {
            get;
            private set;
        }

        public MP3FormatInfo MediaFormat { get; private set; }

        IMediaFormatInfo IMediaParser.MediaFormat
        {
            get
            {
                return MediaFormat;
            }
        }

        public WaveFormat WavSampleStreamFormat { get; private set; }

        /// <summary>
        /// Any result not listed here, NoError included, reads as success.
        /// </summary>
        public string ParseResultMessage
        {
            get
            {
                switch (ParseResult)
                {
                    case Mp3ParseResult.GenericError:
                        return "Generic error in MP3 Parser";

                    case Mp3ParseResult.FormatNotSupported:
                        return "Format not supported by MP3 parser.";

                    case Mp3ParseResult.FileNotFound:
                        return "File not found.";

                    default:
                        return "Media parsed successfully";
                }
            }
        }

        /// <summary>
        /// HighLevel parse error
        /// </summary>
        public ParseHighLevelError HighLevelError { get; private set; }

        public Exception ParseError { get; private set; }

        /// <summary>
        /// Byte offset of the first frame header, counted from where parsing started and therefore
        /// past any ID3v2 tag; SeekWaveStream adds it to every seek position.
        /// </summary>
        public uint FirstFramePosInMediaStream { get; private set; }


        /// <summary>
        /// Implemented explicitly, so callers dispose the parser through IDisposable, as a using
        /// block does, and the media is closed.
        /// </summary>
        void IDisposable.Dispose()
        {
            CloseMedia();
        }

        #region Parser Implementation

        private static readonly BitVector32.Section _secSyncWd, _secVersionID, _secLayer, _secProtection;
        private static readonly BitVector32.Section _secBitrate, _secSampleRate, _secPaddingBit, _secPrivateBit;
        private static readonly BitVector32.Section _secChannel, _secModeExtension, _secCopyRight, _secOriginal, _secEmphasis;

        /// <summary>
        /// Builds the bit layout of the 32-bit frame header and the bitrate and sample-rate tables
        /// that all instances share. Each BitVector32 section starts just above the previous one,
        /// so Emphasis takes the lowest two bits and the sections stack upward from there.
        /// </summary>
        static Mp3Parser()
        {
            _secEmphasis = BitVector32.CreateSection(3);   //b0-b1
            _secOriginal = BitVector32.CreateSection(1, _secEmphasis); //b2
            _secCopyRight = BitVector32.CreateSection(1, _secOriginal); //b3

            _secModeExtension = BitVector32.CreateSection(3, _secCopyRight); //b4-b5;
            _secChannel = BitVector32.CreateSection(3, _secModeExtension); //b6-b7;

            _secPrivateBit = BitVector32.CreateSection(1, _secChannel); //b8;
            _secPaddingBit = BitVector32.CreateSection(1, _secPrivateBit); //b9
            _secSampleRate = BitVector32.CreateSection(3, _secPaddingBit); //b10-b11;
            _secBitrate = BitVector32.CreateSection(15, _secSampleRate);//b12-b15;
            _secProtection = BitVector32.CreateSection(1, _secBitrate);//b16; 
            _secLayer = BitVector32.CreateSection(3, _secProtection);//b17-b18;
            _secVersionID = BitVector32.CreateSection(3, _secLayer);//b19-b20; 
            // A section with maximum 7 spans three bits, b21-b23, which are the low three sync
            // bits in the second header byte; the first byte, 0xFF, lies above every section.
            _secSyncWd = BitVector32.CreateSection(7, _secVersionID);//b21-b31; 

            // bit rates for various bit masks !
            // taken from http://www.mars.org/pipermail/mad-dev/2002-January/000425.html
            // source code for MPEG Audio Decoding

            Dictionary<int, int> _LAYER1_Rates = new Dictionary<int, int> {
	              {0, -1},
                  {1, 32},
	              {2, 64},
	              {3, 96},
	              {4, 128},
	              {5, 160},
	              {6, 192},
	              {7, 224},
	              {8, 256},
	              {9, 288},
	              {10, 320},
	              {11, 352},
	              {12, 384},
	              {13, 416},
	              {14, 448},
	              {15, -2}
            };

            Dictionary<int, int> _LAYER2_Rates = new Dictionary<int, int> {  //(in kbits/sec)
	              {0, -1},
                  {1, 32},
	              {2, 48},
	              {3, 56},
	              {4, 64},
	              {5, 80},
	              {6, 96},
	              {7, 112},
	              {8, 128},
	              {9, 160},
	              {10, 192},
	              {11, 224},
	              {12, 256},
	              {13, 320},
	              {14, 384},
	              {15, -2}
            };

            Dictionary<int, int> _LAYER3_Rates = new Dictionary<int, int> {
	              {0, -1},
                  {1, 32},
	              {2, 40},
	              {3, 48},
	              {4, 56},
	              {5, 64},
	              {6, 80},
	              {7, 96},
	              {8, 112},
	              {9, 128},
	              {10, 160},
	              {11, 192},
	              {12, 224},
	              {13, 256},
	              {14, 320},
	              {15, -2}
            };

            Dictionary<int, int> _LAYER2_LSF_Rates = new Dictionary<int, int> {
	              {0, -1},
                  {1, 32},
	              {2, 48},
	              {3, 56},
	              {4, 64},
	              {5, 80},
	              {6, 96},
	              {7, 112},
	              {8, 128},
	              {9, 144},
	              {10, 160},
	              {11, 176},
	              {12, 192},
	              {13, 224},
	              {14, 256},
	              {15, -2}
            };

            Dictionary<int, int> _LAYER3_LSF_Rates = new Dictionary<int, int> 
			  { 
	              {0, -1},
                  {1, 8},
	              {2, 16},
	              {3, 24},
	              {4, 32},
	              {5, 40},
	              {6, 48},
	              {7, 56},
	              {8, 64},
	              {9, 80},
	              {10, 96},
	              {11, 112},
	              {12, 128},
	              {13, 144},
	              {14, 160},
	              {15, -2}
            };

            // Bitrates are looked up by version, then layer, then index. Only MPEG-1 and MPEG-2
            // have entries, so a header with any other version makes the indexer throw, and
            // OpenMedia reports that as ErrorInParser.
            _bitrateLookupDic = new Dictionary<MpegAudioVersionID, Dictionary<MpegLayer, Dictionary<int, int>>>();

            _bitrateLookupDic.Add(MpegAudioVersionID.MPEGVersion1, new Dictionary<MpegLayer, Dictionary<int, int>> { 
                {MpegLayer.LayerI, _LAYER1_Rates},
                {MpegLayer.LayerII, _LAYER2_Rates},
                {MpegLayer.LayerIII, _LAYER3_Rates}});

                _bitrateLookupDic.Add(MpegAudioVersionID.MPEGVersion2, new Dictionary<MpegLayer, Dictionary<int, int>> { 
                {MpegLayer.LayerI, _LAYER2_LSF_Rates},
                {MpegLayer.LayerII, _LAYER3_LSF_Rates},
                {MpegLayer.LayerIII, _LAYER3_LSF_Rates}});


                // Sample rates are keyed by version and a 2-bit index; index 3 maps to -1, which
                // ends parsing with FormatNotSupported.
                _sampleRateDic = new Dictionary<MpegAudioVersionID, Dictionary<int, int>>();

                _sampleRateDic.Add(MpegAudioVersionID.MPEGVersion1, new Dictionary<int, int> {
                    {0, 44100},
                    {1, 48000},
                    {2, 32000},
                    {3, -1}});
                _sampleRateDic.Add(MpegAudioVersionID.MPEGVersion2, new Dictionary<int, int> { 
                    {0, 22050},
                    {1, 24000},
                    {2, 16000},
                    {3, -1}});
                _sampleRateDic.Add(MpegAudioVersionID.MPEGVersion25, new Dictionary<int, int> { 
                    {0, 11025},
                    {1, 12000},
                    {2, 8000},
                    {3, -1}});
        }

        /// <summary>
        /// Cached result of WavSampleStream: the wrapper for non-live media, or the converter's
        /// output stream for live media.
        /// </summary>
        private Stream _waveSampleStream;
        private Stream _mediaStream;
        /// <summary>
        /// The four header bytes of the first frame found, back in stream order once parsing
        /// succeeds; they are handed to the converter.
        /// </summary>
        private byte[] _bytesConsumedFromMp3ToParseFormat;
        private Mp3ToWavConverter _dsConverter;
        /// <summary>
        /// Preferred output format from the last OpenMedia call, used when the converter is built.
        /// </summary>
        private WaveFormat _preferredFormat = WaveFormat.Empty;

        /// <summary>
        /// Determines the 4 byte frame header, by looking into the stream
        /// </summary>
        private Mp3ParseResult ParseMediaStream(Stream s, bool isLive)
        {
            // 4 bytes to hold the bit fields in header
            _bytesConsumedFromMp3ToParseFormat = new byte[2 + 2];

            // Take each byte till we find a header
            // There might not be a header in the first block because 
            // there is tag info added to the stream ..
            int intReadResult;
            // The scan looks at most 102400 bytes past the start, or past an ID3v2 tag, while tPos
            // counts the bytes consumed since parsing began.
            long streamScanSize = 1024 * 100;
            int tPos = 0;

            // An ID3v2 tag at the start ("ID3", version, flags and a synchsafe size) is passed over
            // by its declared size, as its text and pictures can hold bytes that look like a frame
            // header; the scan limit counts from its end. A stream that cannot seek is not rewound:
            // its first byte tells whether a tag ("I") or a frame header (0xFF, kept for the scan
            // below) can follow, and the bytes of a tag are read and dropped.
            long start = s.CanSeek ? s.Position : 0;
            byte[] tag = new byte[10];
            bool syncByteRead = false;
            // A seekable stream reads up to ten bytes here and is moved back, or past the tag,
            // further down.
            int tagBytesRead = s.CanSeek ? s.Read(tag, 0, 10) : 0;
            if (!s.CanSeek)
            {
                syncByteRead = (intReadResult = s.ReadByte()) == 0xFF;
                // Nine more bytes are read only when the first byte is 'I', so tagBytesRead ends
                // at 1 or 10. A stream that starts with a frame loses only its first byte, which
                // syncByteRead remembers.
                for (tag[0] = (byte)intReadResult, tagBytesRead = 1; tagBytesRead < 10 && tag[0] == 'I'; tagBytesRead++)
                {
                    tag[tagBytesRead] = (byte)s.ReadByte();
                }
            }
            if (tagBytesRead == 10 && tag[0] == 'I' && tag[1] == 'D' && tag[2] == '3')
            {
                // Bytes 6-9 carry seven bits each: 00 00 02 01 gives 2<<7 | 1 = 257, so tPos = 10
                // + 257 = 267. Ten more are added when flag bit 0x10 of byte 5 marks a footer.
                tPos = 10 + (tag[6] << 21 | tag[7] << 14 | tag[8] << 7 | tag[9]) + ((tag[5] & 0x10) != 0 ? 10 : 0);
                streamScanSize += tPos;
            }
            if (s.CanSeek)
            {
                // Moves to just after the tag, or back to the start when there is none.
                s.Seek(start + tPos, SeekOrigin.Begin);
            }
            else
            {
                for (int dropped = tagBytesRead; dropped < tPos; dropped++)
                {
                    s.ReadByte();
                }
                // Bytes already read count as consumed. With no tag, tPos becomes 1; if the first
                // byte was 'I' but the bytes do not form an ID3 tag, tPos becomes 10 and those
                // bytes are not scanned.
                tPos = Math.Max(tPos, tagBytesRead);
            }

            // Search the start of the stream for the 4 bytes and parse them
            MP3FormatInfo mp3FormatInfo = null;
            // Each pass looks for a 0xFF byte and checks the three bytes after it as a frame
            // header. A header that fails a lookup check is dropped and scanning resumes after its
            // four bytes. A bitrate index of 0, a reserved sample rate or the end of the stream
            // ends parsing at once.
            while (tPos < streamScanSize)
            {
                mp3FormatInfo = null;
                // we look for the start of the first 11 bit mask
                while (!syncByteRead && (intReadResult = s.ReadByte()) != -1 && tPos++ < streamScanSize && intReadResult != 0xFF) ;
                syncByteRead = false;

                // get the 2nd part of the header
                intReadResult = s.ReadByte();
                tPos++;

                // Reaching the end of the stream here means no header was found.
                if (intReadResult == -1)
                {
                    return Mp3ParseResult.FormatNotSupported;
                }


                // All of syncword bits are set
                if ((intReadResult >> 4) == 0x0F)
                {
                    // hold 2 byte header
                    _bytesConsumedFromMp3ToParseFormat[0] = 0xff;
                    _bytesConsumedFromMp3ToParseFormat[1] = (byte)(intReadResult);

                    // Guard against infinite loop when file contains random 0xFF without following header
                    if (s.Read(_bytesConsumedFromMp3ToParseFormat, 2, 2) != 2)
                    {
                        return Mp3ParseResult.FormatNotSupported;
                    }
                    tPos += 2;

                    // Example: with tPos at 267, reading the 0xFF makes it 268, the second byte
                    // 269 and the last two bytes 271, so the first frame is recorded at 271 - 4 =
                    // 267.
                    FirstFramePosInMediaStream = (uint)(tPos - 4); // minus 4 as actual header starts before 3rd byte

                    // the bytes are reversed
                    // to convert it into a intelligible int - so that we can read each bit 
                    // as mentioned in MP3 container format !
                    Array.Reverse(_bytesConsumedFromMp3ToParseFormat);

                    // After reversing, the bytes are in little-endian order, so
                    // BitConverter.ToInt32 on a little-endian machine yields the header as one
                    // value, with the first byte in b24-b31.
                    BitVector32 bSet = new BitVector32(BitConverter.ToInt32(_bytesConsumedFromMp3ToParseFormat, 0));

                    // check for Sync is 1 
                    // we have a proper header  for MP3 - we do not handle Bitrate = 1111
                    if (bSet[_secSyncWd] == 0x07 && bSet[_secBitrate] != 0x0F)
                    {
                        // A fresh candidate is built for each header that passes the sync and
                        // bitrate-index checks.
                        mp3FormatInfo = new MP3FormatInfo();

                        if (Enum.IsDefined(typeof(MpegAudioVersionID), (MpegAudioVersionID)bSet[_secVersionID]))
                        {

                            mp3FormatInfo.AudioVersionID = (MpegAudioVersionID)bSet[_secVersionID];

                            if (Enum.IsDefined(typeof(MpegLayer), (MpegLayer)bSet[_secLayer]))
                            {

                                mp3FormatInfo.Layer = (MpegLayer)bSet[_secLayer];

                                // The protection bit is 0 when a CRC follows the header.
                                mp3FormatInfo.IsCrcProtected = bSet[_secProtection] == 0;

                                // check if bit-rates (for mask)
                                if (_bitrateLookupDic[mp3FormatInfo.AudioVersionID][mp3FormatInfo.Layer].ContainsKey(bSet[_secBitrate]))
                                {

                                    mp3FormatInfo.Bitrate = _bitrateLookupDic[mp3FormatInfo.AudioVersionID][mp3FormatInfo.Layer][bSet[_secBitrate]];

                                    // Invalid bitrate
                                    if (mp3FormatInfo.Bitrate == -1)
                                    {
                                        // Index 0 ends the whole parse rather than scanning on to
                                        // the next 0xFF.
                                        return Mp3ParseResult.FormatNotSupported;
                                    }

                                    // free bitrate is not handled
                                    if (mp3FormatInfo.Bitrate != -2)
                                    {

                                        if (_sampleRateDic[mp3FormatInfo.AudioVersionID].ContainsKey(bSet[_secSampleRate]))
                                        {

                                            mp3FormatInfo.SamplesPerSecond = _sampleRateDic[mp3FormatInfo.AudioVersionID][bSet[_secSampleRate]];

                                            if (mp3FormatInfo.SamplesPerSecond == -1)
                                            {
                                                // The reserved sample-rate index 3 also ends the
                                                // parse instead of continuing the scan.
                                                return Mp3ParseResult.FormatNotSupported;
                                            }


                                            // get the channel mode
                                            if (Enum.IsDefined(typeof(MpegChannelMode), (MpegChannelMode)bSet[_secChannel]))
                                            {

                                                mp3FormatInfo.ChannelMode = (MpegChannelMode)bSet[_secChannel];

                                                // set the copyrighted status
                                                mp3FormatInfo.IsCopyrighted = (bSet[_secCopyRight] == 0x01) ? true : false;


                                                // We have got all the data to start MP3 parsing 
                                                if (Enum.IsDefined(typeof(MpegOriginalState), (MpegOriginalState)bSet[_secOriginal]))
                                                {

                                                    mp3FormatInfo.OriginalMode = (MpegOriginalState)bSet[_secOriginal];

                                                    // Restores stream order, the order in which the
                                                    // converter receives these bytes.
                                                    Array.Reverse(_bytesConsumedFromMp3ToParseFormat);

                                                    // Leaves the scan with the candidate still set.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                mp3FormatInfo = null;
            }
            // A candidate that fails a check is cleared at the end of its pass, so when the scan
            // limit runs out just after it, it does not reach the else branch.
            if (mp3FormatInfo == null)
            {
                return Mp3ParseResult.FormatNotSupported;
            }
            else
            {
                // MediaFormat is replaced only here, so a failed parse leaves any earlier
                // MediaFormat in place.
                this.MediaFormat = mp3FormatInfo;
                MediaFormat.IsLive = isLive;
                if (!isLive && s.CanSeek)
                {
                    // Duration assumes a constant bitrate: the bytes from the first header to the
                    // end, divided by ByteRate. At 128 kbit/s ByteRate is 16000, so 1600000 bytes
                    // give 100 s. Live or unseekable streams keep a zero Duration.
                    MediaFormat.Duration = TimeSpan.FromSeconds((s.Length - s.Position + 4) / (double)mp3FormatInfo.ByteRate);
                    //In the mp3 file stream, the 1st 4 bytes (or header) is used to determine the stream length rather than the entire file length.
                }
            }

            return Mp3ParseResult.NoError;
        }

        private static readonly Dictionary<MpegAudioVersionID, Dictionary<MpegLayer, Dictionary<int, int>>> _bitrateLookupDic;
        private static readonly Dictionary<MpegAudioVersionID, Dictionary<int, int>> _sampleRateDic;

        /// <summary>
        /// Converts a byte offset in the PCM output into the MP3 byte position at the same point in
        /// time, assuming a constant bitrate. It returns the PCM offset actually reached, and
        /// through bytesToSkip it reports how many bytes inside the first sample frame the wrapper
        /// must drop.
        /// </summary>
        private long SeekWaveStream(long offset, out int bytesToSkip)
        {
            if (MediaFormat.IsLive || !_mediaStream.CanSeek)
            {
                throw new InvalidOperationException("Media does not support seek operation.");
            }

            try
            {
                // The converter is stopped while its input moves and is restarted in finally, even
                // when the seek throws.
                _dsConverter.Stop();
                // Example: offset 176402 with BlockAlign 4 at 44100 Hz gives sample 44100,
                // bytesToSkip 2 and a time of 1.0 s. At 16000 B/s with the first frame at 267, the
                // MP3 seek goes to 16267.
                double targetSampleIndex = offset / WavSampleStreamFormat.BlockAlign;

                bytesToSkip = (int)(offset % WavSampleStreamFormat.BlockAlign);
                double seekTargetTimeInSeconds = targetSampleIndex / WavSampleStreamFormat.SamplesPerSecond;
                int byteRateInMp3 = MediaFormat.ByteRate;
                // The frames start after any leading tag.
                long seekPos = FirstFramePosInMediaStream + (long)(seekTargetTimeInSeconds * byteRateInMp3);
                long actualSeekPos = _mediaStream.Seek(seekPos, SeekOrigin.Begin);

                // When the stream lands somewhere else, the PCM offset is recomputed from where it
                // landed and aligned to a sample frame, leaving nothing to skip.
                if (actualSeekPos != seekPos)
                {
                    seekTargetTimeInSeconds = (actualSeekPos - FirstFramePosInMediaStream) / (double)byteRateInMp3;
                    offset = (long)(seekTargetTimeInSeconds * WavSampleStreamFormat.ByteRate);
                    offset -= offset % WavSampleStreamFormat.BlockAlign;
                    bytesToSkip = 0;
                }
                return offset;
            }
            finally
            {
                _dsConverter.Run();
            }
        }

        #endregion Parser Implementation based on MP3 container format

        #region WaveStreamWrapper

        /// <summary>
        /// Read-only view of the converter output for non-live media. It has a fixed length taken
        /// from the parsed duration and tracks its own position; seeking goes through the owner's
        /// SeekWaveStream.
        /// </summary>
        class WaveStreamWrapper : Stream
        {
            public WaveStreamWrapper(Mp3Parser owner,
                OutputStream internalStream,
                bool canSeek,
                long length)
            {
                _canSeek = canSeek;
                _length = length;
                _internalStream = internalStream;
                _owner = owner;
            }

            #region Class implementation

            public override void Close()
            {
                // A second close does nothing; the first close also closes the owner's media
                // stream and converter.
                if (_isClosed)
                {
                    return;
                }
                base.Close();
                _owner.CloseMedia();
                _isClosed = true;
            }

            #region Supported operations

            public override bool CanRead
            {
                get
                {
                    return !_isClosed && _internalStream.CanRead;
                }
            }

            public override bool CanSeek
            {
                get
                {
                    return !_isClosed && _canSeek;
                }
            }

            public override bool CanWrite
            {
                get
                {
                    return false;
                }
            }

            public override void Flush()
            {
            }

            public override long Length
            {
                get
                {
                    return _isClosed ? 0 : _length;
                }
            }

            public override long Position
            {
                get
                {
                    return _isClosed ? 0 : _position;
                }
                set
                {
                    // Setting the current position again does nothing, so the converter is not
                    // stopped and restarted needlessly.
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

                // Reads never go past the computed length. With length 100 and position 96, a
                // request for 10 bytes becomes 4, and at the end Read returns 0.
                if (_position + count >= _length)
                {
                    count = (int)(_length - _position);
                }

                if (count == 0)
                {
                    return 0;
                }

                // Bytes left over from a seek into the middle of a sample frame are read and
                // discarded before the caller's data.
                if (_bytesToSkip > 0)
                {
                    byte[] bytesToSkip = new byte[_bytesToSkip];
                    _internalStream.Read(bytesToSkip, 0, _bytesToSkip);
                    _bytesToSkip = 0;
                }

                int read = _internalStream.Read(buffer, offset, count);

                // The position advances by the bytes actually returned, which can be fewer than
                // were asked for.
                _position += read;
                return read;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                if (_isClosed)
                {
                    throw new InvalidOperationException("Stream is closed.");
                }

                long target = offset;

                // With SeekOrigin.Begin the offset is used unchanged.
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

                // truncate it !
                if (target > _length)
                {
                    // A target past the end moves the position to Length without seeking the MP3
                    // stream.
                    _position = Length;
                    return _position;
                }


                // The owner returns the offset it actually reached, which becomes the position,
                // and it sets _bytesToSkip for the next Read.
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

            /// <summary>
            /// Byte length fixed at construction from the parsed duration.
            /// </summary>
            long _length;
            long _position;
            int _bytesToSkip;

            bool _canSeek;
            Mp3Parser _owner;
            OutputStream _internalStream;
            bool _isClosed;
            #endregion
        }

        #endregion
    }
}
