/*
 * Bridges .NET streams and a DirectShow filter graph. A subclass builds the graph in BuildGraph
 * through a GraphBuildToolbox, which adds GenericSampleSourceFilter inputs whose SampleSourceCB
 * callbacks feed samples from a CircularBuffer or a pulled Stream, and renders outputs through a
 * sample grabber and null renderer whose SampleGrabberCallback copies each buffer to a
 * CircularBuffer, a pushed Stream, or both. The callbacks live in _inputStreams and
 * _outputStreams, and their list positions are the stream indexes that the public methods take.
 * Streams are wired after Initialize and before Run, since those methods refuse while IsRunning is
 * set. Stop first releases threads blocked in the buffers, then stops the graph, then purges
 * callback state.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DirectShowLib;
using System.Threading;
using DirectShowLib.Utils;
using XStreams;

namespace DaldaRa.DirectshowConversion
{
    public abstract partial class DirectShowConvertor : IDisposable
    {
        /// <summary>
        /// Receives each output sample from a sample grabber and forwards its bytes to a
        /// CircularBuffer read by an OutputStream, to a pushed Stream in batches of PushChunkSize
        /// bytes, or to both.
        /// </summary>
        sealed class SampleGrabberCallback : ISampleGrabberCB
        {
            /// <summary>
            /// Staging array. In push mode it gathers samples until the next one would not fit, and
            /// then it is flushed to StreamToPushBytes.
            /// </summary>
            private byte[] _internalBuffer;
            /// <summary>
            /// Count of bytes batched in _internalBuffer and not yet written to the push stream. It
            /// is also the offset where the next sample is copied.
            /// </summary>
            private int _lastEmptyPosInBuffer;
            public CircularBuffer OutputStream;
            public Stream StreamToPushBytes;
            public bool CloseStreamToPushBytesOnDispose;

            public int PushChunkSize
            {
                get
                {
                    if (_internalBuffer == null)
                        return 0;
                    return _internalBuffer.Length;
                }
                // Setting allocates a fresh array of that size. A value of 0 leaves BufferCB to
                // grow the array to the first sample's size.
                set { _internalBuffer = new byte[value]; }
            }

            /// <summary>
            /// Called by the grabber for every sample, because SetCallback selected mode 1. Samples
            /// arriving while _isStopping is set are dropped. Example in push mode with
            /// PushChunkSize 4096 and 1000-byte samples: four samples fill offsets 0 to 3999; the
            /// fifth sees only 96 free bytes, so the 4000 batched bytes are written out and the
            /// sample lands at offset 0. Returns 0 on every path.
            /// </summary>
            public int BufferCB(double SampleTime, IntPtr pBuffer, int bufferLen)
            {
                if (_isStopping)
                    return 0;

                // Growing keeps the bytes already batched for the push stream.
                if (_internalBuffer == null || _internalBuffer.Length < bufferLen)
                    Array.Resize(ref _internalBuffer, bufferLen);

                // Without a push stream the sample goes straight to the circular buffer, if there
                // is one. With neither destination set, the bytes are discarded.
                if (StreamToPushBytes == null)
                {
                    if (OutputStream != null)
                    {
                        Marshal.Copy(pBuffer, _internalBuffer, 0, bufferLen);
                        OutputStream.Write(_internalBuffer, 0, bufferLen);
                    }
                }
                else
                {
                    // Flush the batch before it would overflow. After this the whole array is
                    // free, and the resize above ensures it can hold bufferLen bytes.
                    if (_internalBuffer.Length - _lastEmptyPosInBuffer < bufferLen)
                    {
                        StreamToPushBytes.Write(_internalBuffer, 0, _lastEmptyPosInBuffer);
                        _lastEmptyPosInBuffer = 0;
                    }
                    Marshal.Copy(pBuffer, _internalBuffer, _lastEmptyPosInBuffer, bufferLen);

                    // The circular buffer is fed from the staging array at the sample's own
                    // offset, so both destinations receive the same bytes.
                    if (OutputStream != null)
                        OutputStream.Write(_internalBuffer, _lastEmptyPosInBuffer, bufferLen);

                    _lastEmptyPosInBuffer += bufferLen;
                }

                return 0;
            }

            public int SampleCB(double SampleTime, IMediaSample pSample)
            {
                return 0;
            }

            /// <summary>
            /// Toggles the end-of-data state of the circular buffer so its reader can tell whether
            /// more bytes will come. On end it also flushes the partial batch to the push stream,
            /// which otherwise is only written when a later sample would not fit. Run calls it with
            /// false before starting, and SignalMediaEnded calls it with true.
            /// </summary>
            public void SetMediaEnded(bool isEnded)
            {
                if (isEnded)
                {
                    if (OutputStream != null)
                        OutputStream.SetNoMoreDataToWrite(true);

                    if (_lastEmptyPosInBuffer > 0 && StreamToPushBytes != null)
                        StreamToPushBytes.Write(_internalBuffer, 0, _lastEmptyPosInBuffer);
                    _lastEmptyPosInBuffer = 0;
                }
                else
                {
                    if (OutputStream != null)
                        OutputStream.SetNoMoreDataToWrite(false);
                }
            }


            /// <summary>
            /// Volatile because Stop sets it on the caller's thread while BufferCB runs on the
            /// graph's streaming thread.
            /// </summary>
            private volatile bool _isStopping;
            /// <summary>
            /// First half of stopping. From here on BufferCB drops samples, and any thread blocked
            /// writing to or reading from the circular buffer is released so the graph can stop.
            /// </summary>
            public void BeginStoppingGraph()
            {
                _isStopping = true;
                if (OutputStream != null)
                {
                    OutputStream.ReleaseWriterThread();
                    OutputStream.ReleaseReaderThread(true);
                }
            }

            /// <summary>
            /// Second half, after the graph has stopped. It re-enables BufferCB, discards any
            /// batched bytes not yet pushed, and resets the circular buffer for the next run.
            /// </summary>
            public void PurgeBufferOnGraphStopped()
            {
                _isStopping = false;
                _lastEmptyPosInBuffer = 0;
                if (OutputStream != null)
                    OutputStream.Reset();
            }
        }

        /// <summary>
        /// One grabber callback per rendered output, in the order RenderOutputStream added them;
        /// the position is the output stream index.
        /// </summary>
        private readonly List<SampleGrabberCallback> _outputStreams = new List<SampleGrabberCallback>();
        /// <summary>
        /// Supplies the data for each sample a GenericSampleSourceFilter requests. The data comes
        /// either from a CircularBuffer written through an InputStream or from a pulled Stream, and
        /// optional prepend bytes are delivered before the stream's own data.
        /// </summary>
        sealed class SampleSourceCB : IGenericSampleCB
        {
            public CircularBuffer InputStream;
            public Stream StreamToPullFrom;
            public bool CloseStreamToPullFromOnDispose;

            public int PullChunkSize
            {
                get
                {
                    if (_internalBuffer == null)
                        return 0;
                    return _internalBuffer.Length;
                }
                // Setting allocates the array used to read from StreamToPullFrom. SampleCallback
                // pulls only when this array exists, and PullInputFrom always sets it.
                set { _internalBuffer = new byte[value]; }
            }

            private byte[] _bytesToPrependSource;
            public byte[] BytesToPrependSource
            {
                get { return _bytesToPrependSource; }
                // Setting also marks every byte of the new array as still to be sent; null means
                // there are none.
                set
                {
                    _bytesToPrependSource = value;
                    _bytesReadableFromBytesToPrependSource = value != null ? value.Length : 0;
                }
            }

            /// <summary>
            /// Offset in _internalBuffer of the next pulled byte not yet copied into a sample.
            /// </summary>
            private int _firstByteToSendInBuffer;
            /// <summary>
            /// Bytes pulled from the source and not yet sent. Both -1 and 0 mean nothing is
            /// buffered, so the first callback reads from the source.
            /// </summary>
            private int _bytesReadableFromInternalBuffer = -1;
            /// <summary>
            /// Bytes of the prepend array still to send. They are taken from the array's tail,
            /// starting at offset Length minus this count.
            /// </summary>
            private int _bytesReadableFromBytesToPrependSource;
            private byte[] _internalBuffer;
            /// <summary>
            /// Fills one media sample and returns 0, or returns 1 when there is nothing to deliver.
            /// The sample's actual length is first set to its full size and then reduced to the
            /// bytes copied. The sample's COM reference is released in finally on every path,
            /// including exceptions.
            /// </summary>
            int IGenericSampleCB.SampleCallback(IMediaSample pSample)
            {
                try
                {
                    int maxSize = pSample.GetSize();
                    IntPtr actualPtr;
                    pSample.GetPointer(out actualPtr);

                    int bytesCopiedInThisOp = 0;
                    pSample.SetActualDataLength(maxSize);

                    // A circular buffer takes precedence over a pull stream. CreateInputStream and
                    // PullInputFrom each clear the other, so only one is set.
                    if (InputStream != null)
                    {
                        if (_internalBuffer == null || _internalBuffer.Length < maxSize)
                            _internalBuffer = new byte[maxSize];

                        // Zero bytes read means the buffer yielded nothing, so the sample is left
                        // unfilled.
                        bytesCopiedInThisOp = InputStream.Read(_internalBuffer, 0, maxSize);
                        if (bytesCopiedInThisOp == 0)
                            return 1;

                        if (bytesCopiedInThisOp < maxSize)
                            pSample.SetActualDataLength(bytesCopiedInThisOp);

                        Marshal.Copy(_internalBuffer, 0, actualPtr, bytesCopiedInThisOp);
                    }
                    else
                    {
                        // Each pass of this loop copies one sample's worth from the prepend bytes,
                        // or else from the pulled buffer, or else refills the buffer and tries
                        // again. Example with 44 prepend bytes, PullChunkSize 10000 and a sample
                        // size of 4096: the first sample carries the 44 bytes alone, the next
                        // refills with 8192 bytes and sends 4096, the one after sends the
                        // remaining 4096, and then the buffer refills.
                        if (StreamToPullFrom != null && _internalBuffer != null)
                        while (true)
                        {
                            if (_bytesReadableFromBytesToPrependSource > 0)
                            {
                                bytesCopiedInThisOp = Math.Min(_bytesReadableFromBytesToPrependSource, maxSize);
                                Marshal.Copy(_bytesToPrependSource, _bytesToPrependSource.Length - _bytesReadableFromBytesToPrependSource, actualPtr, bytesCopiedInThisOp);
                                _bytesReadableFromBytesToPrependSource -= bytesCopiedInThisOp;
                                pSample.SetActualDataLength(bytesCopiedInThisOp);
                                break;
                            }
                            if (_bytesReadableFromInternalBuffer > 0)
                            {
                                bytesCopiedInThisOp = Math.Min(_bytesReadableFromInternalBuffer, maxSize);
                                Marshal.Copy(_internalBuffer, _firstByteToSendInBuffer, actualPtr, bytesCopiedInThisOp);
                                _firstByteToSendInBuffer += bytesCopiedInThisOp;
                                _bytesReadableFromInternalBuffer -= bytesCopiedInThisOp;
                                pSample.SetActualDataLength(bytesCopiedInThisOp);
                                break;
                            }
                            // Grow the array to at least one sample, so the read length below is
                            // never zero.
                            if (_internalBuffer.Length < maxSize)
                                _internalBuffer = new byte[maxSize];
                            try
                            {
                                // Requests a whole number of samples' worth: for a 10000-byte
                                // buffer and 4096-byte samples, 10000 - 1808 = 8192 bytes.
                                _bytesReadableFromInternalBuffer = StreamToPullFrom.Read(_internalBuffer, 0,
                                                                                         _internalBuffer.Length - (_internalBuffer.Length % maxSize));
                            }
                            catch
                            {
                                // A read that throws is treated the same as a read that returns no
                                // bytes.
                                _bytesReadableFromInternalBuffer = 0;
                            }
                            _firstByteToSendInBuffer = 0;
                            // The source returned nothing, so there is nothing to deliver.
                            // bytesCopiedInThisOp is still 0 here, because both copy branches
                            // leave the loop.
                            if (_bytesReadableFromInternalBuffer == 0 && bytesCopiedInThisOp == 0)
                                return 1;
                        }
                        else
                        {
                            // There is no circular buffer and no pull stream with its chunk array,
                            // so there is nothing to deliver.
                            return 1;
                        }
                    }
                    return 0;
                }
                finally
                {
                    Marshal.ReleaseComObject(pSample);
                }
            }

            /// <summary>
            /// Switches the circular buffer's reader to non-blocking and releases it, so a
            /// SampleCallback waiting in Read returns and the graph can stop.
            /// </summary>
            public void BeginStoppingGraph()
            {
                if (InputStream != null)
                {
                    InputStream.NonBlockingReaderThread = NonBlockingReaderMode.Always;
                    InputStream.ReleaseReaderThread(false);
                }
            }

            /// <summary>
            /// Runs after the graph stops. It drops pulled bytes not yet sent and, if the prepend
            /// bytes were partly sent, the rest of them too; prepend bytes never started stay
            /// queued for the next run. Example: of 44 prepend bytes with 24 left, none are sent
            /// again, but with all 44 left, all 44 still go out. The circular buffer is then made
            /// blocking again and emptied.
            /// </summary>
            public void PurgeBufferOnGraphStopped()
            {
                _bytesReadableFromInternalBuffer = 0;
                if (_internalBuffer != null)
                    _firstByteToSendInBuffer = _internalBuffer.Length;
                if (_bytesToPrependSource != null && _bytesReadableFromBytesToPrependSource < _bytesToPrependSource.Length)
                    _bytesReadableFromBytesToPrependSource = 0;

                if (InputStream != null)
                {
                    InputStream.NonBlockingReaderThread = NonBlockingReaderMode.Disabled;
                    InputStream.Reset();
                }
            }
        }
        /// <summary>
        /// CLSID from which CreateNullRendererFilter creates the null renderer through COM.
        /// </summary>
        static readonly Guid _nullRendererGuid = new Guid("C1F400A4-3F08-11D3-9F0B-006008039E37");
        private readonly List<SampleSourceCB> _inputStreams = new List<SampleSourceCB>();

        private Thread _changestatusEventThread;

        [DllImport("kernel32.dll")]
        private static extern int SetEvent(IntPtr hEvent);
        [DllImport("kernel32.dll")]
        private static extern int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);
        /// <summary>
        /// Creates the COM object registered under _nullRendererGuid. A creation failure is
        /// rethrown as InvalidComObjectException, with the original exception as the inner one.
        /// </summary>
        private IBaseFilter CreateNullRendererFilter()
        {
            Type cType = Type.GetTypeFromCLSID(_nullRendererGuid);
            try
            {
                return (IBaseFilter)Activator.CreateInstance(cType);
            }
            catch (Exception ex)
            {
                throw new InvalidComObjectException("Cannot create Null renderer filter. ActiveX may not be registered on the system.", ex);
            }
        }

        /// <summary>
        /// Sets the grabber to call BufferCB (callback mode 1) for every sample rather than
        /// stopping after the first (SetOneShot false).
        /// </summary>
        private IBaseFilter CreateSampleGrabber(SampleGrabberCallback callback)
        {
            var sampleGrabber = (ISampleGrabber)new SampleGrabber();
            sampleGrabber.SetCallback(callback, 1);
            sampleGrabber.SetOneShot(false);
            sampleGrabber.SetBufferSamples(true);

            return (IBaseFilter)sampleGrabber;
        }
        protected abstract int BuildGraph(IFilterGraph2 graph, GraphBuildToolbox toolBox);
        protected abstract string GetErrorStatusDescription(int errorCode);

        protected IFilterGraph2 Graph { get; private set; }

        public bool IsRunning { get; private set; }
        public bool IsDisposed { get; private set; }
        public int ErrorStatusCode { get; private set; }
        /// <summary>
        /// The text comes from the subclass's GetErrorStatusDescription for the current
        /// ErrorStatusCode.
        /// </summary>
        public string ErrorStatusDescription { get { return GetErrorStatusDescription(ErrorStatusCode); } }

        protected DirectShowConvertor()
        {
        }

        /// <summary>
        /// Set by Initialize. CheckState refuses all stream setup and Run until a subclass has
        /// called it.
        /// </summary>
        private bool _inheritorCalledInitialize;
        /// <summary>
        /// Guards the public operations, checking in this order: Initialize was called,
        /// ErrorStatusCode is 0, the object is not disposed, and a graph exists.
        /// </summary>
        private void CheckState()
        {
            if (!_inheritorCalledInitialize)
                throw new InvalidOperationException("Inheritor did not call Initialize Method.");
            if (ErrorStatusCode != 0)
                throw new ApplicationException("Convertor initialization has failed with error code:" + ErrorStatusCode);
            if (IsDisposed)
                throw new ObjectDisposedException("DirectShowConvertor");
            if (Graph == null)
                throw new InvalidOperationException("No filter created.");
        }

        protected virtual IFilterGraph2 CreateGraph()
        {
            return (IFilterGraph2)new FilterGraph();
        }

        /// <summary>
        /// Stops every filter the graph enumerates, disconnects all pins, removes all filters and
        /// releases the graph's COM reference. It also forgets all stream callbacks, so indexes
        /// handed out earlier no longer apply.
        /// </summary>
        private void RemoveAllFilters()
        {
            if (Graph == null)
                return;

            IEnumFilters enums;
            IBaseFilter[] getOne = new IBaseFilter[1];
            var fetched = IntPtr.Zero;
            Graph.EnumFilters(out enums);
            while (enums.Next(1, getOne, fetched) == 0)
            {
                getOne[0].Stop();
            }
            FilterGraphTools.DisconnectAllPins(Graph);
            FilterGraphTools.RemoveAllFilters(Graph);
            ReleaseCom(Graph);
            _inputStreams.Clear();
            _outputStreams.Clear();
        }

        private void ReleaseCom(params object[] comObjects)
        {
            foreach (var obj in comObjects)
            {
                if (obj != null)
                    Marshal.ReleaseComObject(obj);
            }
        }

        /// <summary>
        /// Appends an output branch: the given pin feeds a new sample grabber, and the grabber
        /// feeds a null renderer. Filters are named with the branch index, which is the position
        /// the callback takes in _outputStreams, so the first output is index 0. Local pin and
        /// filter references are released once the graph holds them. Only disposal and graph
        /// presence are checked, not the full CheckState.
        /// </summary>
        private void RenderOutputStream(IPin pin)
        {
            if (IsDisposed)
                throw new ObjectDisposedException("DirectShowConvertor");
            if (Graph == null)
                throw new InvalidOperationException("No filter created.");

            int hr;
            IPin sampleGrabberOutputPin;
            var prevPin = pin;
            var sampleSource = _outputStreams.Count;
            var sgCb = new SampleGrabberCallback();
            IBaseFilter sampleGrabber = CreateSampleGrabber(sgCb);
            hr = Graph.AddFilter(sampleGrabber, string.Format("Audio Grabber[{0}]", sampleSource));
            DsError.ThrowExceptionForHR(hr);

            var grabberInputPin = DsFindPin.ByDirection(sampleGrabber, PinDirection.Input, 0);
            // Graph.Connect may insert intermediate filters when the pin cannot connect to the
            // grabber directly.
            hr = Graph.Connect(prevPin, grabberInputPin);
            DsError.ThrowExceptionForHR(hr);
            ReleaseCom(grabberInputPin);

            sampleGrabberOutputPin = DsFindPin.ByDirection(sampleGrabber, PinDirection.Output, 0);

            IBaseFilter nullFilter = CreateNullRendererFilter();
            hr = Graph.AddFilter(nullFilter, string.Format("Null Renderer[{0}]", sampleSource));
            DsError.ThrowExceptionForHR(hr);
            IPin nullRendererInput = DsFindPin.ByDirection(nullFilter, PinDirection.Input, 0);
            
            hr = Graph.Connect(sampleGrabberOutputPin, nullRendererInput);
            DsError.ThrowExceptionForHR(hr);

            ReleaseCom(nullFilter, sampleGrabberOutputPin, nullRendererInput);

            _outputStreams.Add(sgCb);
        }

        /// <summary>
        /// Adds a GenericSampleSourceFilter configured with the media type and buffer size, and
        /// attaches a new SampleSourceCB as its sample callback. It returns the filter's output pin
        /// for the subclass to connect; the pin reference is not released here. The callback's
        /// position in _inputStreams is the input stream index.
        /// </summary>
        private IPin AddInputStream(AMMediaType amt, int bufferSize)
        {
            CheckState();
            int inputStreamIndex = _inputStreams.Count;
            int hr;
            var sampleSourceFilter = (IBaseFilter)new GenericSampleSourceFilter();
            hr = Graph.AddFilter(sampleSourceFilter, string.Format("GenericSampleSourceFilter[{0}]", inputStreamIndex));
            DsError.ThrowExceptionForHR(hr);

            IPin sampleSourceOutput = DsFindPin.ByDirection(sampleSourceFilter, PinDirection.Output, 0);
            hr = ((IGenericSampleConfig)sampleSourceOutput).SetMediaTypeEx(amt, bufferSize);
            var sCallback = new SampleSourceCB();
            ((IGenericSampleConfig)sampleSourceOutput).SetBitmapCB(sCallback);
            ReleaseCom(sampleSourceFilter);

            _inputStreams.Add(sCallback);
            return sampleSourceOutput;
        }
        
        /// <summary>
        /// Raises ConverterStopped if there are subscribers.
        /// </summary>
        protected virtual void OnConversionCompleted(ConverterStoppedEventArgs e)
        {
            if (ConverterStopped != null)
                ConverterStopped(this, e);
        }

        /// <summary>
        /// Subclasses must call this. It records that initialization happened and runs
        /// InternalInitialize at once.
        /// </summary>
        protected virtual void Initialize()
        {
            _inheritorCalledInitialize = true;
            QueueAction(InternalInitialize, true);
        }

        /// <summary>
        /// Returns null for an index past the last output. The circular buffer is created once per
        /// output, and only while stopped; later calls wrap the same buffer in a new OutputStream
        /// and ignore bufferSize and bytesToPrependOutput. Prepend bytes are written into the
        /// buffer, so the reader sees them before any sample.
        /// </summary>
        public OutputStream CreateOutputStream(int outputStreamIndex, int bufferSize, byte[] bytesToPrependOutput)
        {
            CheckState();
            if (outputStreamIndex >= _outputStreams.Count)
                return null;
            var cb = _outputStreams[outputStreamIndex];
            if (cb.OutputStream == null)
            {
                if (IsRunning)
                    throw new InvalidOperationException("Cannot create output stream while converter is running.");
                cb.OutputStream = new CircularBuffer(bufferSize);
                if (bytesToPrependOutput != null)
                    cb.OutputStream.Write(bytesToPrependOutput, 0, bytesToPrependOutput.Length);
            }
            return new OutputStream(cb.OutputStream, this);
        }

        public OutputStream CreateOutputStream(int outputStreamIndex, int bufferSize)
        {
            return CreateOutputStream(outputStreamIndex, bufferSize, null);
        }

        public void PushOutputTo(int outputStreamIndex, Stream destination, int writeChunkSize)
        {
            PushOutputTo(outputStreamIndex, destination, writeChunkSize, false);
        }

        /// <summary>
        /// Sets the stream that BufferCB writes batched output to. writeChunkSize becomes the batch
        /// size, so samples are held until the next one would overflow the batch or media ends.
        /// </summary>
        public void PushOutputTo(int outputStreamIndex, Stream destination, int writeChunkSize, bool closeDestinationOnDispose)
        {
            CheckState();
            if (outputStreamIndex >= _outputStreams.Count)
                throw new IndexOutOfRangeException("Specified output stream index does not exist.");
            if (IsRunning)
                throw new InvalidOperationException("Cannot set output push stream while converter is running.");

            var cb = _outputStreams[outputStreamIndex];
            cb.StreamToPushBytes = destination;
            cb.CloseStreamToPushBytesOnDispose = closeDestinationOnDispose;
            cb.PushChunkSize = writeChunkSize;
        }

        /// <summary>
        /// Replaces any previous buffer with a new one of bufferSize bytes and clears the pull
        /// stream, so SampleCallback reads from this buffer. It must be called while stopped.
        /// </summary>
        public InputStream CreateInputStream(int inputStreamIndex, int bufferSize)
        {
            CheckState();
            if (inputStreamIndex >= _inputStreams.Count)
                throw new IndexOutOfRangeException("Specified output stream index does not exist.");
            if (IsRunning)
                throw new InvalidOperationException("Cannot create input stream while converter is running.");
            var cb = _inputStreams[inputStreamIndex];
            cb.InputStream = new CircularBuffer(bufferSize);
            cb.StreamToPullFrom = null;
            return new InputStream(cb.InputStream, this);
        }

        /// <summary>
        /// Configures the pull path and clears the circular buffer, which would otherwise take
        /// precedence in SampleCallback. The prepend bytes are sent, in pieces no larger than a
        /// sample, before anything read from source.
        /// </summary>
        public void PullInputFrom(int inputStreamIndex, Stream source, int readChunkSize, bool closeOnDispose, byte[] bytesToPrependSource)
        {
            CheckState();
            if (inputStreamIndex >= _inputStreams.Count)
                throw new IndexOutOfRangeException("Specified output stream index does not exist.");
            if (IsRunning)
                throw new InvalidOperationException("Cannot set input pull stream while converter is running.");
            var cb = _inputStreams[inputStreamIndex];
            cb.StreamToPullFrom = source;
            cb.PullChunkSize = readChunkSize;
            cb.CloseStreamToPullFromOnDispose = closeOnDispose;
            cb.BytesToPrependSource = bytesToPrependSource;
            cb.InputStream = null;
        }

        public void PullInputFrom(int inputStreamIndex, Stream source, int readChunkSize)
        {
            PullInputFrom(inputStreamIndex, source, readChunkSize, false, null);
        }
        
        /// <summary>
        /// Clears the end-of-data flag on every output buffer, then runs the graph. IsRunning
        /// becomes true only if IMediaControl.Run returns without throwing.
        /// </summary>
        public void Run()
        {
            CheckState();
            foreach (SampleGrabberCallback cb in _outputStreams)
            {
                cb.SetMediaEnded(false);
            }
            
            QueueAction(() =>
                            {
                                if (Graph == null)
                                    throw new InvalidOperationException("No filter initialized. Plug in(In strict way, this stage is optional) and plug out(This stage is required) at least.");
                                ((IMediaControl)Graph).Run();

                                IsRunning = true;
                            }, false);
        }
        
        /// <summary>
        /// The order matters. The callbacks are told to stop first, which releases threads blocked
        /// on the circular buffers so the graph can stop; then the graph is stopped; only then is
        /// callback state purged. ConverterStopped is raised with UserStop only if the converter
        /// was running.
        /// </summary>
        public void Stop()
        {
            bool wasRunning = IsRunning;
            foreach (SampleGrabberCallback cb in _outputStreams)
            {
                cb.BeginStoppingGraph();
            }
            foreach (SampleSourceCB source in _inputStreams)
            {
                source.BeginStoppingGraph();
            }
            QueueAction(() =>
                            {
                                if (Graph != null)
                                {
                                    ((IMediaControl)Graph).StopWhenReady();
                                }
                            }, true);

            IsRunning = false;

            foreach (SampleSourceCB source in _inputStreams)
            {
                source.PurgeBufferOnGraphStopped();
            }
            foreach (SampleGrabberCallback cb in _outputStreams)
            {
                cb.PurgeBufferOnGraphStopped();
            }
            if (wasRunning)
                OnConversionCompleted(new ConverterStoppedEventArgs(ConverterStopType.UserStop));
        }

        /// <summary>
        /// Runs InternalDispose and swallows any exception, since an exception escaping a finalizer
        /// would end the process.
        /// </summary>
        ~DirectShowConvertor()
        {
            try
            {
                QueueAction(InternalDispose, true);
            }
            catch { }
        }

        
        public event EventHandler<ConverterStoppedEventArgs> ConverterStopped;

        /// <summary>
        /// Disposes, then raises ConverterStopped with UserStop if the converter was running when
        /// the call began.
        /// </summary>
        public void Dispose()
        {
            var wasRunning = IsRunning;
            QueueAction(InternalDispose, true);
            if (wasRunning)
                OnConversionCompleted(new ConverterStoppedEventArgs(ConverterStopType.UserStop));
        }

        /// <summary>
        /// Runs the action at once on the calling thread. The wait argument is not consulted, so
        /// every caller's action has finished when this returns.
        /// </summary>
        private void QueueAction(Action a, bool wait)
        {
            a();
        }

        /// <summary>
        /// Marks end of data on every output buffer and flushes partial push batches; the state
        /// argument is not read.
        /// </summary>
        private void SignalMediaEnded(object state)
        {
            foreach (SampleGrabberCallback cb in _outputStreams)
            {
                cb.SetMediaEnded(true);
            }
        }

        /// <summary>
        /// Handed to BuildGraph so a subclass can add inputs, render outputs and release COM
        /// objects through the converter's private methods. Disposing it detaches it from the
        /// owner, after which AddInputStream and ReleaseCom throw ObjectDisposedException.
        /// </summary>
        protected sealed class GraphBuildToolbox : IDisposable
        {
            private DirectShowConvertor _owner;
            public GraphBuildToolbox(DirectShowConvertor owner)
            {
                _owner = owner;
            }

            public void RenderOutputStream(IPin pin)
            {
                _owner.RenderOutputStream(pin);
            }

            public IPin AddInputStream(AMMediaType amt, int bufferSize)
            {
                CheckDisposed();
                return _owner.AddInputStream(amt, bufferSize);
            }

            public void ReleaseCom(params object[] comObjects)
            {
                CheckDisposed();
                _owner.ReleaseCom(comObjects);
            }

            private bool IsDisposed;

            private void CheckDisposed()
            {
                if (IsDisposed)
                    throw new ObjectDisposedException("GraphBuildToolbox");
            }

            #region IDisposable Members

            void IDisposable.Dispose()
            {
                _owner = null;
                IsDisposed = true;
            }

            #endregion
        }
    }
}
