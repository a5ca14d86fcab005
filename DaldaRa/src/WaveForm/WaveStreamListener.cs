/*
 * Passes a source's bytes to the caller unchanged and, when the source parses as a WAV whose
 * format PeakBuilder supports, also feeds the sample-data bytes to a PeakBuilder that writes into
 * the caller's stream. The constructor buffers a prefix of the source, parses it and records where
 * the data starts and how long it is. Read replays that prefix first and then reads the source, so
 * positions count from the source's first byte.
 */
using System;
using System.IO;
using DaldaRa;

namespace WaveForm
{
    /// <summary>
    /// Passes a source stream's bytes through unchanged while, for a PCM WAV source, collecting
    /// the SPK peak samples of its data chunk.
    /// </summary>
    public class WaveStreamListener : Stream
    {
        /// <summary>
        /// How much of the source is looked at for the chunks before the data.
        /// </summary>
        private const int HeaderSearchLength = 65536;

        private readonly Stream _source;
        private readonly byte[] _prefix;
        private int _prefixPosition;
        private readonly long _dataStart;
        private readonly long _dataLength;
        private long _position;
        private readonly PeakBuilder _peaks;

        private WaveStreamListener(Stream source, MemoryStream spkSampleStream)
        {
            _source = source;
            var prefix = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            // The size check runs before each read, so the prefix can pass HeaderSearchLength by
            // less than one buffer, or be shorter when the source ends first.
            while (prefix.Length < HeaderSearchLength && (read = source.Read(buffer, 0, buffer.Length)) > 0)
                prefix.Write(buffer, 0, read);
            _prefix = prefix.ToArray();

            var header = new MemoryStream(_prefix);
            var parser = new WavParser();
            // When parsing fails or the format is not supported, _peaks stays null, WaveFormat
            // keeps its default and Read only passes bytes through.
            if (parser.OpenMedia(header, false))
            {
                WaveFormat = new WaveFormat((short)parser.MediaFormat.Channels, (short)parser.MediaFormat.BitsPerSample, parser.MediaFormat.SamplesPerSecond);
                if (PeakBuilder.Supports(WaveFormat))
                {
                    // The parse stream's position after OpenMedia is taken as the data start; this
                    // matches a source offset because the prefix is replayed from byte 0.
                    _dataStart = header.Position;
                    _dataLength = parser.MediaFormat.SamplesByteLength;
                    _peaks = new PeakBuilder(WaveFormat, spkSampleStream);
                }
            }
        }

        /// <summary>
        /// The reader of source; spkEnabled tells whether it collects peaks (the source is a PCM
        /// WAV it can read).
        /// </summary>
        public static Stream CreateReader(Stream source, MemoryStream spkSampleStream, out bool spkEnabled)
        {
            var listener = new WaveStreamListener(source, spkSampleStream);
            spkEnabled = listener._peaks != null;
            return listener;
        }

        /// <summary>
        /// The source's format; Empty when it is not a WAV.
        /// </summary>
        public WaveFormat WaveFormat { get; private set; }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read;
            if (_prefixPosition < _prefix.Length)
            {
                // A call that serves prefix bytes never also reads the source, so it can return
                // fewer than count.
                read = Math.Min(count, _prefix.Length - _prefixPosition);
                Array.Copy(_prefix, _prefixPosition, buffer, offset, read);
                _prefixPosition += read;
            }
            else
            {
                read = _source.Read(buffer, offset, count);
            }

            if (_peaks != null)
            {
                // The block's overlap with the data range goes to the builder; e.g. data at 44 for
                // 1000 bytes, position 0 and 4096 read gives from 44, to 1044, so 1000 bytes from
                // buffer offset 44.
                long from = Math.Max(_position, _dataStart);
                long to = Math.Min(_position + read, _dataStart + _dataLength);
                if (to > from)
                    _peaks.Add(buffer, offset + (int)(from - _position), (int)(to - from));
                // Flushes at end of stream as well, so a data length larger than the source still
                // ends the peaks.
                if (read == 0 || _position + read >= _dataStart + _dataLength)
                    _peaks.Flush();
            }
            _position += read;
            return read;
        }

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { return _source.Length; }
        }

        public override long Position
        {
            get { return _position; }
            set { throw new NotSupportedException("WaveStreamListener cannot seek."); }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("WaveStreamListener cannot seek.");
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("WaveStreamListener is read-only.");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("WaveStreamListener is read-only.");
        }

        public override void Close()
        {
            // The source is owned: closing the reader closes it.
            _source.Close();
            base.Close();
        }
    }
}
