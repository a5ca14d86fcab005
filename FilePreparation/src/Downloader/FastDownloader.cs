/*
 * Copies one stream into another on two threads. A reader thread fills 60000-byte blocks from the
 * source and queues them. A writer thread dequeues each block, writes it to the destination and
 * reports progress as a fraction of the source length. Both threads share the queue and the
 * cancel, error, pause and end-of-read flags, and they wait on these by polling with Thread.Sleep.
 * Callers subscribe to the events, call Start once, and may then Pause, Resume or Cancel; Dispose
 * cancels and closes both streams.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace FilePreparation.Downloader
{
    public class FastDownloader : IDisposable
    {
        private const int _maxQueueSize = 1000;
        private const int _blockSize = 60000;
        private readonly Stream _source;
        private readonly Stream _destination;
        private AutoResetEvent autoREReader = new AutoResetEvent(false);
        private AutoResetEvent autoREWriter = new AutoResetEvent(false);
        private AutoResetEvent autoREPause = new AutoResetEvent(false);
        private bool _readFinished;
        private Thread _reader;
        private Thread _writer;
        private Queue<DownloaderBuffer> _bufferQueue = new Queue<DownloaderBuffer>();
        private bool _paused;
        private volatile bool _canceled;
        /// <summary>
        /// Fraction of the source copied so far, starting at 0. It is read and written only under
        /// lock(this), through GetPostion and SetPosition.
        /// </summary>
        private double _postion;
        private long _length;
        private volatile bool _errored;

        public event EventHandler Canceled;
        public event EventHandler Paused;
        public event EventHandler Resumed;
        public event EventHandler Finished;
        public event EventHandler Errored;
        public event EventHandler<PostionChangedEventArgs> PositionChanged;

        public double Position { get { return this.GetPostion(); } }

        /// <summary>
        /// The threads are created here but run only after Start. Length is read once here, so the
        /// source must support Length, and Position can pass 1 if the source yields more bytes than
        /// this.
        /// </summary>
        public FastDownloader(Stream source, Stream destination)
        {
            this._source = source;
            this._destination = destination;

            _reader = new Thread(ReaderStart);
            _writer = new Thread(WriterStart);

            this._readFinished = false;
            this._canceled = false;
            this._length = source.Length;
        }

        private void WriterStart()
        {
            // Keeps running until the reader has finished and the queue is empty, so blocks queued
            // before the end of the stream are still written.
            while (!this._readFinished || this._bufferQueue.Count != 0)
            {
                try
                {
                    // Polls every 100 ms until a block is queued or until end of reading, a cancel
                    // or an error ends the wait.
                    while (this._bufferQueue.Count == 0 && !this._readFinished && !this._canceled && !this._errored)
                        Thread.Sleep(100);

                    if (this._canceled) return;
                    if (this._errored) return;
                    // Reached when the wait ended because reading finished with nothing queued.
                    // Continue then lets the outer condition end the loop.
                    if (this._bufferQueue.Count == 0) continue;

                    DownloaderBuffer buffer;
                    lock (this._bufferQueue)
                    {
                        buffer = this._bufferQueue.Dequeue();
                    }
                    autoREReader.Set();
                    this._destination.Write(buffer.Buffer, 0, buffer.ReadedCount);
                    // Example: with a 150000-byte source, blocks of 60000, 60000 and 30000 bytes
                    // move Position to 0.4, 0.8 and 1.0.
                    this.SetPosition(this.GetPostion() + (double)buffer.ReadedCount / this._length);
                }
                catch (Exception exc)
                {
                    this._errored = true;
                    OnErrored();
                }
            }
            // Finished is raised only when the loop ended by draining every block, not after a
            // cancel or an error.
            if (!this._canceled && !this._errored)
                OnFinished();
        }

        /// <summary>
        /// Reads blocks until Read returns 0. Before each read it checks for a full queue, a pause,
        /// a cancel and an error.
        /// </summary>
        private void ReaderStart()
        {
            while (!this._readFinished)
            {
                try
                {
                    // The queue holds at most 1000 blocks of 60000 bytes, about 60,000,000 bytes.
                    // The reader waits here until the writer drains a block, or a cancel or an
                    // error stops the writer.
                    while (this._bufferQueue.Count >= _maxQueueSize && !this._canceled && !this._errored)
                        Thread.Sleep(100);

                    if (this._canceled)
                    {
                        OnCanceled();
                        return;
                    }
                    if (this._errored) return;

                    // Pause stops only the reader. The writer keeps writing blocks already queued.
                    // The pause is polled every 1000 ms, and a cancel or an error ends it.
                    while (this._paused && !this._canceled && !this._errored)
                        Thread.Sleep(1000);
                    // Continue goes back to the top of the loop, where the cancel or error check
                    // returns.
                    if (this._canceled || this._errored) continue;
                    // A new array for each block, so a queued block is never overwritten while the
                    // writer still holds it.
                    var buffer = new DownloaderBuffer(new byte[_blockSize], 0);
                    buffer.ReadedCount = this._source.Read(buffer.Buffer, 0, _blockSize);
                    // Zero bytes means end of stream. The empty block is not queued, and the
                    // writer ends once the queue empties.
                    if (buffer.ReadedCount == 0)
                    { this._readFinished = true; }
                    else
                    {
                        lock (this._bufferQueue)
                        {
                            this._bufferQueue.Enqueue(buffer);
                        }
                        autoREWriter.Set();
                    }
                }
                catch (Exception exc)
                {
                    // A failed read sets the flag and raises Errored. The next pass returns at the
                    // error check, and the writer stops on the same flag.
                    this._errored = true;
                    OnErrored();
                }
            }
            // Covers a cancel that arrives after the last read, when the loop has already ended. A
            // cancel during reading is reported at the earlier check instead, so the reader raises
            // Canceled once.
            if (this._canceled)
                OnCanceled();
        }

        private double GetPostion()
        {
            lock (this)
            {
                return this._postion;
            }
        }

        private void SetPosition(double value)
        {
            lock (this)
            {
                this._postion = value;
            }
            // The event is raised outside the lock, on the writer thread.
            this.OnPositionChanged(value);
        }

        /// <summary>
        /// One block handed from reader to writer. ReadedCount is how many bytes at the start of
        /// Buffer are valid, at most 60000.
        /// </summary>
        private class DownloaderBuffer
        {
            public byte[] Buffer { get; private set; }
            public int ReadedCount { get; set; }
            public DownloaderBuffer(byte[] buffer, int readedCount)
            {
                this.Buffer = buffer;
                this.ReadedCount = readedCount;
            }
        }

        /// <summary>
        /// Оповещает всех о том, что задача была отменена
        /// </summary>
        private void OnCanceled()
        {
            if (this.Canceled != null)
                this.Canceled(this, EventArgs.Empty);
        }

        /// <summary>
        /// Оповещает всех о том, что задача была поставлена на паузу
        /// </summary>
        private void OnPaused()
        {
            if (this.Paused != null)
                this.Paused(this, EventArgs.Empty);
        }

        /// <summary>
        /// Оповещает всех о том, что задача была возобновлена
        /// </summary>
        private void OnResumed()
        {
            if (this.Resumed != null)
                this.Resumed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Оповещает всех о том, что позиция в файле изменилась
        /// </summary>
        private void OnPositionChanged(double position)
        {
            if (this.PositionChanged != null)
                this.PositionChanged(this, new PostionChangedEventArgs(position));
        }

        /// <summary>
        /// Оповещает всех о том, что задача выполнена
        /// </summary>
        private void OnFinished()
        {
            if (this.Finished != null)
                this.Finished(this, EventArgs.Empty);
        }

        /// <summary>
        /// Оповещает всех о том, что произошла ошибка
        /// </summary>
        private void OnErrored()
        {
            // The delegate is copied first, so a handler removed on another thread between the
            // check and the call cannot leave it null.
            var listeners = this.Errored;
            if (listeners != null)
                listeners(this, EventArgs.Empty);
        }

        /// <summary>
        /// Запускает выполнение задачи
        /// </summary>
        public void Start()
        {
            // A Thread can be started only once, so a second call to Start throws
            // ThreadStateException.
            this._reader.Start();
            this._writer.Start();
        }

        /// <summary>
        /// Ставит задачу на паузу
        /// </summary>
        public void Pause()
        {
            // Only the reader checks this flag, and only between reads. Queued blocks keep being
            // written, and Paused is raised on the caller's thread before the reader actually
            // stops.
            this._paused = true;
            this.OnPaused();
        }

        /// <summary>
        /// Возобновляет выполнение задачи
        /// </summary>
        public void Resume()
        {
            this._paused = false;
            this.OnResumed();
        }

        /// <summary>
        /// Отменяет выполнение задачи
        /// </summary>
        public void Cancel()
        {
            // Each thread notices the flag at its next poll, about 100 ms later, or up to 1000 ms
            // later while paused. The reader then raises Canceled, and the writer returns without
            // raising Finished.
            this._canceled = true;
            autoREWriter.Set();
            this.autoREReader.Set();
        }

        #region IDisposable Members

        private bool _disposed = false;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. Cancelling and closing both streams
        /// runs only from Dispose, never from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    this.Cancel();
                    this._source.Close();
                    this._destination.Close();
                }
                this._disposed = true;
            }
        }

        ~FastDownloader()
        {
            this.Dispose(false);
        }
        #endregion
    }

    /// <summary>
    /// Аргументы события изменения положения
    /// </summary>
    public class PostionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Положение
        /// </summary>
        public double Postion { get; private set; }

        /// <summary>
        /// Создает аргументы со значением положения
        /// </summary>
        /// <param name="postion">Положение</param>
        public PostionChangedEventArgs(double postion)
        {
            this.Postion = postion;
        }
    }
}
