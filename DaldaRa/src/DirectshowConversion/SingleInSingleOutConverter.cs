/*
 * Gives a one-input, one-output converter a simpler API: the overloads without an index address
 * input 0 and output 0. The inherited indexed overloads are redeclared with new and
 * EditorBrowsable Never, so they drop out of code completion but still forward to the base class
 * unchanged.
 */
using System.ComponentModel;
using System.IO;

namespace DaldaRa.DirectshowConversion
{
    public abstract class SingleInSingleOutConverter:DirectShowConvertor
    {
        /// <summary>
        /// Hiding with new only affects calls made through a SingleInSingleOutConverter-typed
        /// reference. Through a DirectShowConvertor reference the base method is called, which
        /// behaves the same, since this one only forwards.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new void PushOutputTo(int outputStreamIndex, Stream destination, int writeChunkSize, bool closeDestinationOnDispose)
        {
            base.PushOutputTo(outputStreamIndex, destination, writeChunkSize, closeDestinationOnDispose);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public new void PushOutputTo(int outputStreamIndex, Stream destination, int writeChunkSize)
        {
            base.PushOutputTo(outputStreamIndex, destination, writeChunkSize);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public new OutputStream CreateOutputStream(int outputStreamIndex, int bufferSize, byte[] bytesToPrependOutput)
        {
            return base.CreateOutputStream(outputStreamIndex, bufferSize, bytesToPrependOutput);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public new OutputStream CreateOutputStream(int outputStreamIndex, int bufferSize)
        {
            return base.CreateOutputStream(outputStreamIndex, bufferSize);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public new InputStream CreateInputStream(int inputStreamIndex, int bufferSize)
        {
            return base.CreateInputStream(inputStreamIndex, bufferSize);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public new void PullInputFrom(int inputStreamIndex, Stream source, int readChunkSize, bool closeOnDispose, byte[] bytesToPrependSource)
        {
            base.PullInputFrom(inputStreamIndex, source, readChunkSize, closeOnDispose, bytesToPrependSource);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public new void PullInputFrom(int inputStreamIndex, Stream source, int readChunkSize)
        {
            base.PullInputFrom(inputStreamIndex, source, readChunkSize);
        }

        /// <summary>
        /// Pulls input 0 from source with no prepend bytes and without closing the source on
        /// dispose.
        /// </summary>
        public void PullInputFrom(Stream source, int readChunkSize)
        {
            base.PullInputFrom(0, source, readChunkSize);
        }

        public void PullInputFrom(Stream source, int readChunkSize, bool closeOnDispose, byte[] bytesToPrependSource)
        {
            base.PullInputFrom(0, source, readChunkSize, closeOnDispose, bytesToPrependSource);
        }

        /// <summary>
        /// Returns null if the subclass rendered no output, since the base returns null for a
        /// missing index.
        /// </summary>
        public OutputStream CreateOutputStream(int bufferSize, byte[] bytesToPrependOutput)
        {
            return base.CreateOutputStream(0, bufferSize, bytesToPrependOutput);
        }

        public OutputStream CreateOutputStream(int bufferSize)
        {
            return base.CreateOutputStream(0, bufferSize);
        }

        public void PushOutputTo(Stream destination, int writeChunkSize, bool closeDestinationOnDispose)
        {
            base.PushOutputTo(0, destination, writeChunkSize, closeDestinationOnDispose);
        }

        /// <summary>
        /// Output 0 is pushed to destination in batches of writeChunkSize bytes, and the
        /// destination is left open on dispose.
        /// </summary>
        public void PushOutputTo(Stream destination, int writeChunkSize)
        {
            base.PushOutputTo(0, destination, writeChunkSize);
        }

        /// <summary>
        /// Replaces input 0's buffer. Throws IndexOutOfRangeException if the subclass added no
        /// input.
        /// </summary>
        public InputStream CreateInputStream(int bufferSize)
        {
            return base.CreateInputStream(0, bufferSize);
        }
    }
}
