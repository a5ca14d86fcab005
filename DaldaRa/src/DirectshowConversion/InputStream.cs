/*
 * Wraps a CircularBuffer as the write side of a DirectShowConvertor's input. Writes go straight
 * into the buffer, and reading, seeking, position and length all throw NotSupportedException. The
 * stream and the converter share the buffer, so closing the stream is what ends input. In the
 * drain case Close subscribes to the converter's stopped event, and the handler later unsubscribes
 * itself and disposes the converter.
 */
using System;
using System.IO;
using XStreams;

namespace DaldaRa.DirectshowConversion
{
    /// <summary>
    /// Write-only stream that feeds the converter's input. On close it either discards the
    /// remaining data and disposes the converter, or marks the end of data and disposes the
    /// converter once the conversion has completed.
    /// </summary>
    public class InputStream : Stream
    {
        private CircularBuffer _internalStream;
        private DirectShowConvertor _convertor;

        internal InputStream(CircularBuffer buffer,DirectShowConvertor convertor)
        {
            _internalStream = buffer;
            _convertor = convertor;
        }
       
        /// <summary>
        /// Read only by Close: true stops and disposes the converter at once, false lets buffered
        /// data be converted first; an auto-property, so it starts false.
        /// </summary>
        public bool DiscardBufferResidueOnClose
        {
            get;
            set;
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            // Writing is allowed only while the buffer has not been marked finished and the
            // converter is not disposed.
            get { return !_internalStream.HasWriteDataFinished && !_convertor.IsDisposed; }
        }

        public override void Flush()
        {
           
        }

        public override long Length
        {
            get { throw new NotSupportedException("Length is not supported by Input Stream"); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException("Position is not supported by Input Stream");
            }
            set
            {
                throw new NotSupportedException("Position is not supported by Input Stream");
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException("Read() is not supported by Input Stream");
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException("Input stream does not support seeking.");
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("Input stream does not support SetLength");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _internalStream.Write(buffer, offset, count);
        }


        /// <summary>
        /// Passes the source stream and byteCount to the buffer and returns whatever count the
        /// buffer reports.
        /// </summary>
        public int Write(Stream fromStream, int byteCount)
        {
            return _internalStream.Write(fromStream, byteCount);
        }

        public override void Close()
        {
            base.Close();
            if (DiscardBufferResidueOnClose)
            {
                _convertor.Stop();
                _convertor.Dispose();
            }
            else
            {
                // The handler is attached before the end-of-data mark is set, so a stop raised as
                // soon as the buffer drains still finds it.
                _convertor.ConverterStopped +=
                    new EventHandler<ConverterStoppedEventArgs>(_convertor_ConverterStoppedAfterDispose);

                _internalStream.SetNoMoreDataToWrite(true);
            }
        }

        private void _convertor_ConverterStoppedAfterDispose(object sender, ConverterStoppedEventArgs e)
        {
            // A stop of any other type leaves the handler attached and the converter alive; only a
            // completed conversion detaches it and disposes the converter.
            if (e.CompletionType == ConverterStopType.ConversionCompleted)
            {
                // A new delegate instance still removes the one added in Close, because delegates
                // compare equal by target and method.
                _convertor.ConverterStopped -=
                    new EventHandler<ConverterStoppedEventArgs>(_convertor_ConverterStoppedAfterDispose);

                _convertor.Dispose();
            }
        }

        /// <summary>
        /// Equality follows the wrapped buffer: two input streams over equal buffers are equal, and
        /// a stream with no buffer falls back to reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (_internalStream == null)
                return base.Equals(obj);

            InputStream inpS = obj as InputStream;
            if (base.Equals(inpS))
                return true;

            if (inpS == null)
                return false;

            return _internalStream.Equals(inpS._internalStream);
        }

        /// <summary>
        /// Hashes the same buffer that Equals compares, so equal streams hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            if (_internalStream == null)
                return base.GetHashCode();

            return _internalStream.GetHashCode();
        }
    }
}
