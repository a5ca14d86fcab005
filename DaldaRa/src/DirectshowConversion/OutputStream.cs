using System;
using System.IO;
using XStreams;

namespace DaldaRa.DirectshowConversion
{
    /// <summary>
    /// Read-only stream of the converter's output, the read side twin of <see cref="InputStream"/>.
    /// Reads end (return 0) once the converter has signalled the end of the media and the buffer is
    /// drained.
    /// </summary>
    public class OutputStream : Stream
    {
        private CircularBuffer _internalStream;
        private DirectShowConvertor _convertor;

        internal OutputStream(CircularBuffer buffer, DirectShowConvertor convertor)
        {
            _internalStream = buffer;
            _convertor = convertor;
        }

        /// <summary>
        /// True: a read waits until it can fill the whole request. False: a read returns what is
        /// buffered and waits only while nothing is.
        /// </summary>
        public bool BlockReaderUntilDataReady
        {
            get { return _internalStream.NonBlockingReaderThread == NonBlockingReaderMode.Disabled; }
            set { _internalStream.NonBlockingReaderThread = value ? NonBlockingReaderMode.Disabled : NonBlockingReaderMode.BlockOnlyIfNothingAvailable; }
        }

        public override bool CanRead
        {
            get { return !_convertor.IsDisposed; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override void Flush()
        {
        }

        public override long Length
        {
            get { throw new NotSupportedException("Length is not supported by Output Stream"); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException("Position is not supported by Output Stream");
            }
            set
            {
                throw new NotSupportedException("Position is not supported by Output Stream");
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _internalStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("Output stream does not support seeking.");
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("Output stream does not support SetLength");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("Write() is not supported by Output Stream");
        }

        /// <summary>
        /// Two OutputStreams are equal when they wrap the same buffer, which keeps this consistent
        /// with GetHashCode.
        /// </summary>
        public override bool Equals(object obj)
        {
            OutputStream outS = obj as OutputStream;
            if (outS == null)
                return false;

            return _internalStream.Equals(outS._internalStream);
        }

        public override int GetHashCode()
        {
            return _internalStream.GetHashCode();
        }
    }
}
