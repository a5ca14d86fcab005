using System;
using System.Threading;
using DirectShowLib;

namespace DaldaRa.DirectshowConversion
{
    /// <summary>
    /// Graph life cycle of the converter: creation and build, tear-down, and the watcher of the
    /// graph's media events that marks the outputs ended when the conversion completes.
    /// </summary>
    public abstract partial class DirectShowConvertor
    {
        private const int WAIT_OBJECT_0 = 0;
        private const int EventWaitTimeout = 500;

        private IntPtr _graphEventHandle;
        private volatile bool _stopWatchingEvents;

        /// <summary>
        /// Creates the graph and lets the inheritor build it; the result is kept as the error
        /// status. Runs synchronously, so ErrorStatus can be read right after construction.
        /// </summary>
        private void InternalInitialize()
        {
            Graph = CreateGraph();
            using (var toolBox = new GraphBuildToolbox(this))
            {
                ErrorStatusCode = BuildGraph(Graph, toolBox);
            }

            if (ErrorStatusCode == 0)
                StartMediaEventWatcher();
        }

        /// <summary>
        /// Safe to call more than once: the finaliser calls it again after Dispose.
        /// </summary>
        private void InternalDispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;

            foreach (SampleGrabberCallback cb in _outputStreams)
            {
                cb.BeginStoppingGraph();
            }
            foreach (SampleSourceCB source in _inputStreams)
            {
                source.BeginStoppingGraph();
            }
            if (Graph != null)
                ((IMediaControl)Graph).Stop();
            IsRunning = false;

            StopMediaEventWatcher();

            foreach (SampleGrabberCallback cb in _outputStreams)
            {
                if (cb.CloseStreamToPushBytesOnDispose && cb.StreamToPushBytes != null)
                    cb.StreamToPushBytes.Close();
            }
            foreach (SampleSourceCB source in _inputStreams)
            {
                if (source.CloseStreamToPullFromOnDispose && source.StreamToPullFrom != null)
                    source.StreamToPullFrom.Close();
            }

            RemoveAllFilters();
            Graph = null;
        }

        private void StartMediaEventWatcher()
        {
            ((IMediaEvent)Graph).GetEventHandle(out _graphEventHandle);
            _stopWatchingEvents = false;
            _changestatusEventThread = new Thread(WatchMediaEvents);
            _changestatusEventThread.IsBackground = true;
            _changestatusEventThread.Name = "DirectShowConvertor media events";
            _changestatusEventThread.Start();
        }

        /// <summary>
        /// Wakes the watcher through the graph's event handle and waits for it to end, unless it
        /// is the watcher itself that disposes (from a ConversionCompleted handler).
        /// </summary>
        private void StopMediaEventWatcher()
        {
            Thread watcher = _changestatusEventThread;
            if (watcher == null)
                return;
            _stopWatchingEvents = true;
            SetEvent(_graphEventHandle);
            if (Thread.CurrentThread != watcher)
                watcher.Join();
            _changestatusEventThread = null;
        }

        private void WatchMediaEvents()
        {
            var mediaEvent = (IMediaEvent)Graph;
            while (!_stopWatchingEvents)
            {
                if (WaitForSingleObject(_graphEventHandle, EventWaitTimeout) != WAIT_OBJECT_0)
                    continue;

                EventCode code;
                IntPtr param1, param2;
                while (!_stopWatchingEvents && mediaEvent.GetEvent(out code, out param1, out param2, 0) == 0)
                {
                    mediaEvent.FreeEventParams(code, param1, param2);
                    if (code == EventCode.Complete)
                    {
                        SignalMediaEnded(null);
                        OnConversionCompleted(new ConverterStoppedEventArgs(ConverterStopType.ConversionCompleted));
                    }
                }
            }
        }
    }
}
