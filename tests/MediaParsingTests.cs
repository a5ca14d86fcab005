/*
 * Checks the media parsers. WavParser reads format, BWF bext metadata and samples from files and
 * streams, returns error results for bad input, and walks chunks. Mp3Parser finds the first MPEG
 * audio frame after an ID3 tag, and MediaParserProvider looks parsers up by extension. Inputs are
 * built in memory: Bext lays out a bext chunk body, Id3Tag a minimal ID3v2.3 tag, and Mp3Frames a
 * buffer with frame headers at fixed spacing, while TestWav supplies the RIFF and chunk helpers.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using DaldaRa;
using Xunit;

namespace Tests
{
    public class MediaParsingTests
    {
        /// <summary>
        /// Fields sit at the BWF bext offsets: description (256 bytes) at 0, originator (32) at
        /// 256, origination date (10) at 320, time (8) at 330, version at 346, and coding history
        /// from 602 to the end. The gaps, such as the originator reference and time reference, stay
        /// zero.
        /// </summary>
        static byte[] Bext(string description, string originator, string date, string time, short version, string history)
        {
            // 602 fixed bytes plus the history, with no terminating zero.
            var bext = new byte[602 + history.Length];
            Encoding.ASCII.GetBytes(description).CopyTo(bext, 0);
            Encoding.ASCII.GetBytes(originator).CopyTo(bext, 256);
            Encoding.ASCII.GetBytes(date).CopyTo(bext, 320);
            Encoding.ASCII.GetBytes(time).CopyTo(bext, 330);
            BitConverter.GetBytes(version).CopyTo(bext, 346);
            Encoding.ASCII.GetBytes(history).CopyTo(bext, 602);
            return bext;
        }

        static byte[] ReadAll(Stream s)
        {
            var ms = new MemoryStream();
            // Copies from the stream's current position to its end.
            s.CopyTo(ms);
            return ms.ToArray();
        }

        [Fact]
        public void WavWithBextOpensThroughTheProvider()
        {
            // 4800 frames at 48000 Hz is 100 ms, the duration asserted below.
            byte[] samples = TestWav.StereoRamp(4800, 3);
            string path = TestWav.WriteTemp(TestWav.Build(2, 48000, samples,
                Bext("Morning news", "Studio 2", "2019-03-04", "05:06:07", 1, "A=PCM,F=48000")));
            try
            {
                // Looked up by the upper-case extension.
                IMediaParser parser = MediaParserProvider.GetParser("WAV");
                Assert.True(parser.OpenMedia(new MediaUri(path)));

                var format = (WaveFormatInfo)parser.MediaFormat;
                Assert.Equal(Channels.Stereo, format.Channels);
                Assert.Equal(48000, format.SamplesPerSecond);
                Assert.Equal(16, format.BitsPerSample);
                Assert.Equal(TimeSpan.FromMilliseconds(100), format.Duration);
                Assert.Equal("Morning news", format.BwfInformation.Description);
                Assert.Equal("Studio 2", format.BwfInformation.Originator);
                // The date and time strings combine into one DateTime.
                Assert.Equal(new DateTime(2019, 3, 4, 5, 6, 7), format.BwfInformation.Origination);
                Assert.Equal(1, format.BwfInformation.Version);
                Assert.Equal("A=PCM,F=48000", format.BwfInformation.CodingHistory);
                Assert.Equal(48000, format.BwfInformation.SampleRate);

                // The sample stream yields exactly the data chunk, with no header or bext bytes.
                Assert.Equal(samples, ReadAll(parser.WavSampleStream));
                Assert.Equal(new WaveFormat(2, 16, 48000), parser.WavSampleStreamFormat);
                parser.CloseMedia();

                // The same parser opens media again after closing.
                Assert.True(parser.OpenMedia(new MediaUri(path)));
                parser.CloseMedia();
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void LiveWavStreamGivesFormatAndSamples()
        {
            byte[] samples = TestWav.Samples(1, -2, 300, -400);
            var parser = new WavParser();
            // true marks the stream as live; the format still comes from the header.
            Assert.True(parser.OpenMedia(new MemoryStream(TestWav.Build(1, 22050, samples)), true));

            Stream sampleStream = parser.WavSampleStream;
            Assert.Equal(new WaveFormat(1, 16, 22050), parser.WavSampleStreamFormat);
            // Four mono 16-bit samples, 8 bytes, come back unchanged.
            Assert.Equal(samples, ReadAll(sampleStream));
        }

        [Fact]
        public void BadWavFilesGiveTheirErrors()
        {
            var notRiff = new WavParser();
            Assert.False(notRiff.OpenMedia(new MemoryStream(Encoding.ASCII.GetBytes("This is not a RIFF file at all"))));
            Assert.Equal(WavParseResult.NotAWaveMedia, notRiff.ParseResult);

            // A valid header with an empty data chunk counts as an error in the media, not as an
            // unsupported format.
            byte[] noData = TestWav.Build(1, 8000, new byte[0]);
            var empty = new WavParser();
            Assert.False(empty.OpenMedia(new MemoryStream(noData)));
            Assert.Equal(ParseHighLevelError.ErrorInMedia, empty.HighLevelError);
            Assert.Equal(WavParseResult.NoDataOrFormatChunk, empty.ParseResult);

            var missing = new WavParser();
            // A missing file is reported as FileNotFound at the high level.
            Assert.False(missing.OpenMedia(new MediaUri(Path.Combine(Path.GetTempPath(), "no-such-file.wav"))));
            Assert.Equal(ParseHighLevelError.FileNotFound, missing.HighLevelError);
        }

        [Fact]
        public void OddSizedAndRepeatedChunksAreWalked()
        {
            byte[] samples = TestWav.StereoRamp(100, 5);
            var parser = new WavParser();
            // The LIST chunks come between fmt and data: the first has an odd 17-byte body, and
            // the second repeats its ID.
            Assert.True(parser.OpenMedia(new MemoryStream(TestWav.Riff(TestWav.Fmt(1, 2, 48000, 16),
                TestWav.Chunk("LIST", new byte[17]), TestWav.Chunk("LIST", new byte[4]), TestWav.Chunk("data", samples)))));
            // 36 is the 12-byte RIFF header plus fmt's 8-byte header and 16-byte PCM body, which
            // is where the first LIST chunk starts.
            Assert.Equal(36, parser.GetChunkOffset("LIST"));
            // Walking past both LIST chunks still reaches the whole data chunk.
            Assert.Equal(samples, ReadAll(parser.WavSampleStream));

            var oddData = new WavParser();
            // Mono 8-bit at 8000 Hz, with an odd 801-byte data chunk followed by another chunk.
            Assert.True(oddData.OpenMedia(new MemoryStream(TestWav.Riff(TestWav.Fmt(1, 1, 8000, 8),
                TestWav.Chunk("data", new byte[801]), TestWav.Chunk("LIST", new byte[4])))));
            // The sample length is the data chunk's own size, 801, neither rounded up nor counting
            // the trailing LIST.
            Assert.Equal(801, oddData.MediaFormat.SamplesByteLength);
        }

        [Fact]
        public void FloatAndNonWavMediaAreNotSupported()
        {
            var floatWav = new WavParser();
            // Format tag 3 is IEEE float in WAVE, and the parser reports that it accepts only PCM.
            Assert.False(floatWav.OpenMedia(new MemoryStream(TestWav.Riff(TestWav.Fmt(3, 2, 48000, 32), TestWav.Chunk("data", new byte[64])))));
            Assert.Equal(WavParseResult.ParserOnlySupportsPCM, floatWav.ParseResult);
            Assert.Equal(ParseHighLevelError.FormatNotSupported, floatWav.HighLevelError);

            var reused = new WavParser();
            Assert.True(reused.OpenMedia(new MemoryStream(TestWav.Build(1, 8000, TestWav.Samples(1, 2)))));
            // After one good open, a failed open on the same instance reports FormatNotSupported
            // at the high level.
            Assert.False(reused.OpenMedia(new MemoryStream(Encoding.ASCII.GetBytes("This is not a RIFF file at all"))));
            Assert.Equal(ParseHighLevelError.FormatNotSupported, reused.HighLevelError);
        }

        /// <summary>
        /// An ID3v2.3 tag holding a title in UTF-16 with its byte-order mark (FF FE).
        /// </summary>
        static byte[] Id3Tag(string title)
        {
            // Encoding byte 1 means UTF-16 with a byte-order mark; then come FF FE and the
            // little-endian text from Encoding.Unicode.
            byte[] text = new byte[] { 1, 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes(title)).ToArray();
            var tag = new MemoryStream();
            tag.Write(Encoding.ASCII.GetBytes("ID3"), 0, 3);
            // Version 3.0 with no flags, then a four-byte tag size counting everything after the
            // 10-byte header: the 10-byte frame header plus the text. Only the last byte is set,
            // so sizes must stay below 128, the range of one synchsafe byte. "Morning news" gives
            // 3 + 24 = 27 text bytes and a size of 37.
            tag.Write(new byte[] { 3, 0, 0, 0, 0, 0, (byte)(10 + text.Length) }, 0, 7);
            tag.Write(Encoding.ASCII.GetBytes("TIT2"), 0, 4);
            // The frame size counts the text alone and is held in its last byte, followed by two
            // zero flag bytes.
            tag.Write(new byte[] { 0, 0, 0, (byte)text.Length, 0, 0 }, 0, 6);
            tag.Write(text, 0, text.Length);
            return tag.ToArray();
        }

        /// <summary>
        /// length bytes: head, then a four-byte MPEG audio frame header every frameSize bytes.
        /// </summary>
        static byte[] Mp3Frames(byte[] head, int length, int frameSize, byte versionAndLayer, byte rateBits, byte modeBits)
        {
            var data = new byte[length];
            head.CopyTo(data, 0);
            // A header is placed only where all four of its bytes fit; the bytes between headers
            // stay zero.
            for (int frame = head.Length; frame + 4 <= data.Length; frame += frameSize)
            {
                // 0xFF begins the frame sync, which continues in the top bits of versionAndLayer.
                data[frame] = 0xFF;
                data[frame + 1] = versionAndLayer;
                data[frame + 2] = rateBits;
                data[frame + 3] = modeBits;
            }
            return data;
        }

        [Theory]
        [InlineData(0x00, MpegChannelMode.Stereo, Channels.Stereo)]
        [InlineData(0xC0, MpegChannelMode.Mono, Channels.Mono)]
        public void Mp3HeaderIsParsed(byte modeBits, MpegChannelMode mode, Channels channels)
        {
            // An ID3 tag, then frames of MPEG-1 Layer III, 128 kbit/s, 44100 Hz.
            byte[] tag = Id3Tag("Morning news");
            // At 128 kbit/s and 44100 Hz, an MPEG-1 Layer III frame without padding is 144 ×
            // 128000 / 44100 = 417 bytes, and 16000 bytes at 128 kbit/s play for 16000 × 8 /
            // 128000 = 1 s, the asserted duration.
            byte[] data = Mp3Frames(tag, tag.Length + 16000, 417, 0xFB, 0x90, modeBits);
            var parser = new Mp3Parser();
            Assert.True(parser.OpenMedia(new MemoryStream(data)));

            MP3FormatInfo format = parser.MediaFormat;
            Assert.Equal(MpegAudioVersionID.MPEGVersion1, format.AudioVersionID);
            Assert.Equal(MpegLayer.LayerIII, format.Layer);
            Assert.Equal(128, format.Bitrate);
            Assert.Equal(44100, format.SamplesPerSecond);
            // The channel mode is the top two bits of the fourth header byte: 00 is stereo and 11
            // (0xC0) is mono.
            Assert.Equal(mode, format.ChannelMode);
            Assert.Equal(channels, format.Channels);
            // The first frame begins right after the 47-byte ID3 tag (10 + 10 + 27).
            Assert.Equal((uint)tag.Length, parser.FirstFramePosInMediaStream);
            Assert.Equal(TimeSpan.FromSeconds(1), format.Duration);
        }

        [Fact]
        public void Mp3TagIsSkippedInAStreamThatCannotSeek()
        {
            // MPEG-1 Layer III, 160 kbit/s, 48000 Hz behind a UTF-16 title, as read from an http URL.
            byte[] tag = Id3Tag("Evening news");
            // 480 bytes is 144 × 160000 / 48000, the Layer III frame size at 160 kbit/s and 48000
            // Hz.
            byte[] data = Mp3Frames(tag, tag.Length + 8000, 480, 0xFB, 0xA4, 0);
            var zipped = new MemoryStream();
            // The gzip round trip gives a stream that cannot seek; leaveOpen keeps zipped usable
            // after the compressor is closed.
            using (var zip = new GZipStream(zipped, CompressionMode.Compress, true))
            {
                zip.Write(data, 0, data.Length);
            }
            // Rewound so the decompressor reads from the start.
            zipped.Position = 0;

            var parser = new Mp3Parser();
            // With live set, the tag must be skipped by reading forward, since the stream cannot
            // seek back.
            Assert.True(parser.OpenMedia(new GZipStream(zipped, CompressionMode.Decompress), true));
            Assert.Equal(MpegLayer.LayerIII, parser.MediaFormat.Layer);
            Assert.Equal(160, parser.MediaFormat.Bitrate);
            Assert.Equal((uint)tag.Length, parser.FirstFramePosInMediaStream);

            // Not live, such a stream has no length to reckon a duration from.
            zipped.Position = 0;
            // Parsed again, not live, from a rewound source; the bitrate is still found, and no
            // duration is asserted.
            parser = new Mp3Parser();
            Assert.True(parser.OpenMedia(new GZipStream(zipped, CompressionMode.Decompress), false));
            Assert.Equal(160, parser.MediaFormat.Bitrate);
        }

        [Theory]
        [InlineData(0xFD, 44100, 417)]
        [InlineData(0xF3, 22050, 208)]
        public void Mp3FrameSizeFollowsLayerAndVersion(byte versionAndLayer, int sampleRate, int frameSize)
        {
            // MPEG-1 Layer II at 128 kbit/s, or MPEG-2 Layer III at 64 kbit/s.
            var parser = new Mp3Parser();
            // With no head, a frame header sits at byte 0 and then every frameSize bytes; 0x80 is
            // bitrate index 8 with sample-rate bits 00.
            Assert.True(parser.OpenMedia(new MemoryStream(Mp3Frames(new byte[0], 16000, frameSize, versionAndLayer, 0x80, 0))));
            Assert.Equal(sampleRate, parser.MediaFormat.SamplesPerSecond);
            // MPEG-1 Layer II gives 144 × 128000 / 44100 = 417; MPEG-2 Layer III uses 72 in place
            // of 144, giving 72 × 64000 / 22050 = 208.
            Assert.Equal(frameSize, parser.MediaFormat.FrameSize);
        }

        [Fact]
        public void Mp3GarbageIsRefused()
        {
            var parser = new Mp3Parser();
            // ASCII text never holds a 0xFF byte, so no frame sync can be found.
            Assert.False(parser.OpenMedia(new MemoryStream(Encoding.ASCII.GetBytes("no frame header in here"))));
            Assert.Equal(ParseHighLevelError.FormatNotSupported, parser.HighLevelError);

            // A header of the reserved layer is the last thing the scan reads.
            var data = new byte[1024 * 100 + 1000];
            // 0xF9 sets the layer bits to 00, the reserved layer; the four bytes end at offset
            // 102400, with 1000 zero bytes after them.
            new byte[] { 0xFF, 0xF9, 0x90, 0x00 }.CopyTo(data, 1024 * 100 - 4);
            parser = new Mp3Parser();
            Assert.False(parser.OpenMedia(new MemoryStream(data)));
            Assert.Equal(ParseHighLevelError.FormatNotSupported, parser.HighLevelError);
        }

        [Fact]
        public void ProviderLooksUpExtensionsAndRefusesDuplicates()
        {
            // Extensions match regardless of case.
            Assert.IsType<WavParser>(MediaParserProvider.GetParser("Wav"));
            Assert.IsType<Mp3Parser>(MediaParserProvider.GetParser("MP3"));
            // An extension with no registered parser gives null.
            Assert.Null(MediaParserProvider.GetParser("ogg"));
            // wav is already registered, so registering it again throws.
            Assert.Throws<InvalidOperationException>(() => MediaParserProvider.RegisterParser("wav", typeof(WavParser)));
        }
    }
}
