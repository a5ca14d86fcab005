/*
 * Gives a byte range of another stream its own zero-based position. Before each read the base
 * stream is moved to start plus that position, so several windows can read one shared base.
 */
using System;
using System.IO;

namespace XStreams
{
    /// <summary>
    /// A read-only, seekable window [start, start + length) of a base stream. Positions are
    /// relative to the window's start; reads stop at its end and seeks are kept inside it. The base
    /// stream is not owned: closing the window leaves it open.
    /// </summary>
    public class SubStream : Stream
    {
        private readonly Stream _baseStream;
        private readonly long _start;
        private readonly long _length;
        private long _position;

        /// <summary>
        /// Start and length are taken as given; nothing checks them against the base stream's
        /// length.
        /// </summary>
        public SubStream(Stream baseStream, long start, long length)
        {
            if (baseStream == null)
                throw new ArgumentNullException("baseStream");
            _baseStream = baseStream;
            _start = start;
            _length = length;
        }

        public override bool CanRead
        {
            get { return _baseStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return _baseStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override long Length
        {
            get { return _length; }
        }

        public override long Position
        {
            get { return _position; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The count is cut to what is left of the window; e.g. length 100, position 90 and
            // count 4096 read at most 10 bytes.
            long left = _length - _position;
            if (left <= 0)
                return 0;
            if (count > left)
                count = (int)left;
            // Setting the base position only when it differs lets reads run on a base that cannot
            // seek, as long as it already stands at the right place.
            if (_baseStream.Position != _start + _position)
                _baseStream.Position = _start + _position;
            int read = _baseStream.Read(buffer, offset, count);
            _position += read;
            return read;
        }

        /// <summary>
        /// Returns the position reached, clamped to [0, Length].
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            long target;
            switch (origin)
            {
                case SeekOrigin.Current:
                    target = _position + offset;
                    break;
                case SeekOrigin.End:
                    target = _length + offset;
                    break;
                default:
                    target = offset;
                    break;
            }
            // Out-of-range targets are clamped rather than rejected; e.g. offset -5 from Begin
            // gives 0 and offset 10 from End gives Length.
            _position = Math.Max(0, Math.Min(_length, target));
            // Unlike Read, Seek always sets the base position, so it needs a seekable base.
            _baseStream.Position = _start + _position;
            return _position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("SubStream is read-only.");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("SubStream is read-only.");
        }
    }
}
