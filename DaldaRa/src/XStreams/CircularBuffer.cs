/*
 * Implements a fixed-size ring of bytes, exposed as a Stream, that one side writes into and
 * another reads from; each side waits, on an AutoResetEvent in ThreadBlock mode or by sleeping
 * otherwise, until the other has made enough room or data. Write copies in at the write head and
 * raises the unread count; Read copies out at the read head, lowers the count, and wakes a writer
 * whose recorded need is now met, just as Write wakes a reader. Notification handles mark
 * positions in written data: a read whose span covers one raises Notify and drops the handle,
 * unless the handle is prevent-locked, in which case the read stops short at that position. A skip
 * is only recorded and is carried out by the next Read. An undo pulls the write head back at once,
 * under a spin flag that Read also holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;


namespace XStreams
{
    public class CircularBuffer : Stream
    {
        /// <summary>
        /// The ring storage. Its length is the capacity, and every head is an index into it, kept
        /// in 0..length-1 by modulo or by adding the length back.
        /// </summary>
        readonly byte[] _internalBuffer;
        int _readHead;
        int _writeHead;
        /// <summary>
        /// Unread byte count. Write, Read, skip and undo each move a head and change this by the
        /// same amount. It is what tells a full ring from an empty one, since both have the read
        /// head equal to the write head.
        /// </summary>
        int _availableBytesToRead;
        bool _hasDataWriteFinished;


        /// <summary>
        /// A ThreadBlock writer waits on this. Reads set it once the space the writer recorded is
        /// free, and ReleaseWriterThread and CallByBlockedWriterThread set it too.
        /// </summary>
        private readonly AutoResetEvent _writeLocker = new AutoResetEvent( false );

        /// <summary>
        /// A ThreadBlock reader waits on this. Writes set it once the data the reader recorded is
        /// there, and ReleaseReaderThread and SetNoMoreDataToWrite set it too.
        /// </summary>
        private readonly AutoResetEvent _readLocker = new AutoResetEvent( false );

        /// <summary>
        /// Held by Read around its head and count updates, except while it waits or nests, and by
        /// Reset while zeroing, so a reset cannot land in the middle of a copy.
        /// </summary>
        private readonly object _resetLock = new object();

        /// <summary>
        /// Free bytes a waiting writer still lacks, or -1 when none waits. Example: a 10-byte ring
        /// holding 8 and a 5-byte write; the writer first fills the 2 free bytes, then records 3
        /// and waits until a read leaves at least 3 free.
        /// </summary>
        private readonly AtomicCheckSetValue< int > _requiredSpaceByWriterThread = -1;

        /// <summary>
        /// Bytes a waiting reader still lacks, or -1 when none waits. In either non-blocking reader
        /// mode it is 1, so any single written byte wakes the reader.
        /// </summary>
        private readonly AtomicCheckSetValue< int > _requiredSpaceByReaderThread = -1;

        SynchronizationMode _synchronizationMode;

        bool _releaseWriterThread;

        bool _releaseReaderThread;

        /// <summary>
        /// When true, a release only ends a Read that has already gathered bytes in earlier passes
        /// of the same call.
        /// </summary>
        bool _boolReleaseReaderIfReaderHasReadSomeData;

        /// <summary>
        /// Milliseconds passed to Thread.Sleep between checks outside ThreadBlock mode; 0 makes the
        /// loop spin without sleeping.
        /// </summary>
        int _readerBusyWaitingSleepDuration = 50;
        int _writerBusyWaitingSleepDuration = 50;

        /// <summary>
        /// Registered handles. Add, Remove, Clear and the notify scans all run under
        /// _notificationCollectionModifyLock.
        /// </summary>
        private readonly List< InternalCircularBufferNotification > _notifications = new List< InternalCircularBufferNotification >();

        /// <summary>
        /// Spin flag (1 held, 0 free) taken by both undo overloads and by Read for its whole run,
        /// apart from its waits and nested reads, so an undo never moves the write head while a
        /// read is working from it.
        /// </summary>
        int _undoBytesLock;
        /// <summary>
        /// Spin flag that keeps SkipBytes from recording a request while ProcessSkip is applying
        /// one.
        /// </summary>
        int _isProcessingSkip;

        /// <summary>
        /// The pending skip: the write head when it was asked for, and how many bytes before that
        /// head to keep. A value of -1 in the second field means no request is pending, and a new
        /// SkipBytes call overwrites a pending one.
        /// </summary>
        private volatile int _writeHeadPositionOnSkipRequest;
        private volatile int _bytesRequestedToBeLeftAfterSkip = -1;

        /// <summary>
        /// Run once by a writer that finds no free space, then cleared; see
        /// CallByBlockedWriterThread.
        /// </summary>
        private volatile Action< object > _callByBlockedWriterThreadCallback;
        private volatile object _writerThreadCallbackParameter;
        private readonly object _notificationCollectionModifyLock = new object();

        /// <summary>
        /// When true, a Write that finds the ring full stores what fits and returns instead of
        /// waiting.
        /// </summary>
        public bool NonBlockingWriterThread { get; set; }

        /// <summary>
        /// Always returns whatever is available, even nothing. BlockOnlyIfNothingAvailable waits
        /// only while nothing can be read. Disabled keeps reading and waiting until the full size
        /// has been read or the reader is released.
        /// </summary>
        public NonBlockingReaderMode NonBlockingReaderThread { get; set; }

        public int ReaderBusyWaitingSleepDuration {
            get { return _readerBusyWaitingSleepDuration; }
            set { _readerBusyWaitingSleepDuration = value; } 
        }

        public int WriterBusyWaitingSleepDuration {
            get { return _writerBusyWaitingSleepDuration; }
            set { _writerBusyWaitingSleepDuration = value; } 
        }
        public SynchronizationMode SynchronizationMode {
            get { return _synchronizationMode; }
            set { _synchronizationMode = value; }
        }

        public bool HasWriteDataFinished {
            get { return _hasDataWriteFinished; }
        }

        /// <summary>
        /// The capacity is fixed here; a size of zero is refused.
        /// </summary>
        public CircularBuffer( long bufferSize )
        {
            if( bufferSize == 0 )
                throw new ArgumentException( "Buffer size cannot be zero", "bufferSize" );

            _internalBuffer = new byte[ bufferSize ];
            _readHead = _writeHead = _availableBytesToRead = 0;
        }

        /// <summary>
        /// Returns false for a handle that is not registered; otherwise returns the handle's own
        /// prevent-lock result. While a handle is prevent-locked, reads and skips cannot pass its
        /// position.
        /// </summary>
        public bool LockNotificationHandle( CircularBufferNotificationHandle handle )
        {
            lock( _notificationCollectionModifyLock )
            {
                var ihandle = (InternalCircularBufferNotification)handle;
                if( !_notifications.Contains( ihandle ) )
                    return false;

                return ihandle.EnterPreventNotifyLock();
            }
        }
        /// <summary>
        /// Quietly ignores null, unknown or not prevent-locked handles. The handle lets go of its
        /// lock only when every thread that entered has exited.
        /// </summary>
        public void UnlockNotificationHandle( CircularBufferNotificationHandle handle )
        {
            var ihandle = (InternalCircularBufferNotification)handle;
            if( ihandle == null || !_notifications.Contains( ihandle ) || !ihandle.LockedForPreventNotify )
                return;

            ihandle.ExitPreventNotification();
        }

        public override bool CanRead {
            get { return true; }
        }

        public override bool CanSeek {
            get { return false; }
        }

        public override bool CanWrite {
            get { return true; }
        }

        /// <summary>
        /// Reports the unread byte count, not the capacity.
        /// </summary>
        public override long Length {
            get { return _availableBytesToRead; }
        }

        public override long Position {
            get { return _readHead; }
            // Moves only the read head; the unread count is left as it is.
            set { _readHead = (int)value; }
        }

        public byte[] InternalBuffer {
            get { return _internalBuffer; }
        }
        public int AvailableBytesToRead {
            get { return _availableBytesToRead; }
        }

        public int BufferLength {
            get { return _internalBuffer.Length; }
        }

        /// <summary>
        /// Takes back the most recently written bytes by moving the write head backwards, limited
        /// to what is still unread. Example: with a 10-byte ring, write head 2 and 5 bytes undone,
        /// the head goes to -3 and then wraps to 7. Returns the number actually removed.
        /// </summary>
        public int UndoWrittenBytes( int byteCount )
        {
            while( Interlocked.CompareExchange( ref _undoBytesLock, 1, 0 ) != 0 )
                ;

            if( _availableBytesToRead < byteCount )
                byteCount = _availableBytesToRead;

            Interlocked.Add( ref _availableBytesToRead, -byteCount );

            _writeHead -= byteCount;

            if( _writeHead < 0 )
                _writeHead += _internalBuffer.Length;

            _undoBytesLock = 0;

            return byteCount;
        }

        /// <summary>
        /// Takes back every byte written after the handle's NotificationPos. Example: with a
        /// 10-byte ring, write head 3 and NotificationPos 8, b is -5, wrapped to 5, and the write
        /// head goes to 8. Throws if the handle is not registered.
        /// </summary>
        public int UndoWrittenBytes( CircularBufferNotificationHandle afterHandle )
        {
            lock( _notificationCollectionModifyLock )
            {
                if( !_notifications.Contains( (InternalCircularBufferNotification)afterHandle ) )
                    throw new ArgumentException( "No such notification handle in circular buffer" );

                while( Interlocked.CompareExchange( ref _undoBytesLock, 1, 0 ) != 0 )
                    ;

                // writeHead ---b--> afterHandle

                var returnValue = 0;
                var b = _writeHead - afterHandle.NotificationPos;

                // A handle sitting exactly at the write head means nothing was written after it,
                // so nothing is removed.
                if( b != 0 )
                {
                    if( b < 0 )
                        b += _internalBuffer.Length;

                    Interlocked.Add( ref _availableBytesToRead, -b );

                    _writeHead -= b;
                    if( _writeHead < 0 )
                        _writeHead += _internalBuffer.Length;

                    returnValue = b;
                }

                _undoBytesLock = 0;

                return returnValue;
            }
        }

        /// <summary>
        /// Records a request that, at the next Read, discards unread data so that only the
        /// bytesToLeaveInBuffer bytes just before the current write head remain. Nothing moves
        /// here.
        /// </summary>
        public void SkipBytes( int bytesToLeaveInBuffer )
        {
            while( Interlocked.CompareExchange( ref _isProcessingSkip, 1, 0 ) != 0 )
                ;
            
             try
             {

                if( bytesToLeaveInBuffer > _internalBuffer.Length )
                    throw new ArgumentException( "Value exceeds total byte length of circular buffer", "bytesToLeaveInBuffer" );

                _writeHeadPositionOnSkipRequest = _writeHead;
                _bytesRequestedToBeLeftAfterSkip = bytesToLeaveInBuffer;
                // note; we need to promise that skip WILL happen eventually regardless of the state the read head is in
            }
            finally 
            {
                _isProcessingSkip = 0;
            }
        }

        /// <summary>
        /// Same as the count-based skip, but the bytes kept are counted from the handle's HandlePos
        /// to the write head, plus offset. Example: with a 10-byte ring, write head 2, HandlePos 7
        /// and offset 1, the sum is -4, wrapped to 6. For an unknown handle no request is made.
        /// </summary>
        public void SkipBytes( CircularBufferNotificationHandle toHandle, int offset, bool deleteHandle )
        {
            while( Interlocked.CompareExchange( ref _isProcessingSkip, 1, 0 ) != 0 )
                ;

            Monitor.Enter(_notificationCollectionModifyLock);
            try
            {
                if( !_notifications.Contains( (InternalCircularBufferNotification)toHandle ) )
                    return;

                var bytesToLeaveInBuffer = _writeHead - toHandle.HandlePos + offset;

                if( bytesToLeaveInBuffer < 0 )
                    bytesToLeaveInBuffer += _internalBuffer.Length;

                _writeHeadPositionOnSkipRequest = _writeHead;
                _bytesRequestedToBeLeftAfterSkip = bytesToLeaveInBuffer;
            }
            finally 
            {
                _isProcessingSkip = 0;
                Monitor.Exit( _notificationCollectionModifyLock );
            }
        }

        public void SkipBytes( CircularBufferNotificationHandle toHandle, bool deleteHandle )
        {
            SkipBytes( toHandle, 0, deleteHandle );
        }


        /// <summary>
        /// Distance from NotificationPos forward to the write head, that is, bytes written after
        /// the handle. Equal positions give 0.
        /// </summary>
        public int AvailableBytesAfterNotificationPosition( CircularBufferNotificationHandle handle )
        {
            var bytes = _writeHead - handle.NotificationPos;
            if( bytes < 0 )
                return bytes + _internalBuffer.Length;

            return bytes;
        }

        /// <summary>
        /// Distance from the read head forward to NotificationPos; equal positions give 0.
        /// </summary>
        public int AvailableBytesToReadToNotificationPosition( CircularBufferNotificationHandle handle )
        {
            var notificationPos = handle.NotificationPos;
            
            if( _readHead > notificationPos )
                return _internalBuffer.Length - ( _readHead - notificationPos );
            else
                return notificationPos - _readHead;
        }

        /// <summary>
        /// A waiting Read checks the flag after it wakes: at once in ThreadBlock mode, since the
        /// event is set, and otherwise after its next sleep. Read clears the flag on entry, so a
        /// release given before a call starts has no effect on it.
        /// </summary>
        public void ReleaseReaderThread( bool ifHasReadData )
        {
            _releaseReaderThread = true;
            _boolReleaseReaderIfReaderHasReadSomeData = ifHasReadData;
            if( _synchronizationMode == SynchronizationMode.ThreadBlock )
                _readLocker.Set();
        }

        /// <summary>
        /// Write clears the flag on entry, so only a writer already in its wait loop sees this.
        /// </summary>
        public void ReleaseWriterThread()
        {
            _releaseWriterThread = true;
            if( _synchronizationMode == SynchronizationMode.ThreadBlock )
                _writeLocker.Set();
        }

        /// <summary>
        /// In ThreadBlock mode the event wakes a waiting writer so that the callback runs now, on
        /// that thread; otherwise it runs when the writer next finds the ring full.
        /// </summary>
        public void CallByBlockedWriterThread( Action< object > callback, object userData )
        {
            _callByBlockedWriterThreadCallback = callback;
            _writerThreadCallbackParameter = userData;
            if( _synchronizationMode == SynchronizationMode.ThreadBlock )
                _writeLocker.Set();
        }

        /// <summary>
        /// Once true, Write throws and Read hands out what is left, then returns 0. The reader
        /// event is set so that a waiting reader checks again.
        /// </summary>
        public void SetNoMoreDataToWrite( bool noMoreDataToWrite )
        {
            _hasDataWriteFinished = noMoreDataToWrite;
            if( noMoreDataToWrite )
                _readLocker.Set();
        }

        /// <summary>
        /// Marks the byte notifyOffset places before the write head. The offset must lie in
        /// 1..unread count; past that, null is returned. Example: with a 10-byte ring, write head 2
        /// and offset 4, the position is -2, wrapped to 8. The handle is built from the current
        /// write head and that position.
        /// </summary>
        public CircularBufferNotificationHandle SetNotification( int notifyOffset, object userData )
        {
            if( notifyOffset <= 0 )
                throw new ArgumentException( "notification offset must be positive and non zero to point to valid written data.", "byteOffsetsBeforeLastWrittenByte" );
            
            if (notifyOffset > _availableBytesToRead)
            {
                return null;
            }

            lock (_notificationCollectionModifyLock)
            {
                var notificationPos = _writeHead - notifyOffset;
                if (notificationPos < 0)
                {
                    notificationPos += _internalBuffer.Length;
                }

                var notification = new InternalCircularBufferNotification(_writeHead, notificationPos, userData);
                _notifications.Add(notification);

                return notification;
            }

        }

        public CircularBufferNotificationHandle SetNotification( int notifyOffset  )
        {
            return SetNotification( notifyOffset, null ) ;
        }

        /// <summary>
        /// Disposes the handle and returns whether it was registered.
        /// </summary>
        public bool RemoveNotification( CircularBufferNotificationHandle handle )
        {
            lock (_notificationCollectionModifyLock)
            {
                var notification = (InternalCircularBufferNotification)handle;
                notification.Dispose();
                return _notifications.Remove(notification);
            }
        }

        public void ClearNotifications()
        {
            lock (_notificationCollectionModifyLock)
            {
                foreach (InternalCircularBufferNotification notification in _notifications)
                {
                    notification.Dispose();
                }
                _notifications.Clear();
            }
        }

        /// <summary>
        /// Clears notifications and any pending writer callback, then zeroes both heads and the
        /// count and clears the finished flag under _resetLock.
        /// </summary>
        public void Reset()
        {
            ClearNotifications();
            
            _callByBlockedWriterThreadCallback = null;

            lock( _resetLock )
            {
                _readHead = _writeHead = _availableBytesToRead = 0;
                _hasDataWriteFinished = false;
            }
        }

        /// <summary>
        /// All data lives in the ring, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// Copies up to size bytes into buffer at offset and returns how many were copied; the
        /// request is capped at the capacity. Pending skips run first. The loop then waits or nests
        /// until enough is available, unless the reader mode, end of data or a release ends it
        /// early. The final copy may be shortened by a prevent-locked handle.
        /// </summary>
        public override int Read( byte[] buffer, int offset, int size )
        {
            if( size > _internalBuffer.Length )
                size = _internalBuffer.Length;

            // Taken before the skip so that an undo cannot move the write head between the skip
            // and the copy.
            while( Interlocked.CompareExchange( ref _undoBytesLock, 1, 0 ) != 0 )
                ;

            try
            {
                ProcessSkip();
            }
            catch
            {
                // A skip refused by a prevent lock lets go of the flag before the exception leaves.
                _undoBytesLock = 0;
                throw;
            }

            // End of data: writing has finished and nothing is left, so 0 is returned.
            if( _hasDataWriteFinished && _availableBytesToRead == 0 )
            {
                _undoBytesLock = 0;

                return 0;
            }

            int bytesRead = 0;

            Monitor.Enter( _resetLock );
            try
            {
                localAvailableBytesToRead = _availableBytesToRead;
                _releaseReaderThread = false;
                // Runs while fewer than size bytes are unread. The first lambda refreshes the
                // sample and the second records this reader's need, both under the value's spin
                // flag; a writer reads that need through the same flag.
                while
                (
                    _requiredSpaceByReaderThread.AtomicIfSet
                    (
                        ()=> ( localAvailableBytesToRead = _availableBytesToRead ) < size, 
                        ()=> NonBlockingReaderThread != NonBlockingReaderMode.Disabled ? 1 : size - localAvailableBytesToRead 
                    )
                )
                {
                    try
                    {
                        // May shorten the sample so that the read ends at a prevent-locked handle,
                        // and marks the handles it will pass for raising.
                        CheckNotify( ref localAvailableBytesToRead );

                        // The early-return branch, taken when the reader mode allows a short read
                        // or writing has finished.
                        if( NonBlockingReaderThread == NonBlockingReaderMode.Always || 
                            NonBlockingReaderThread == NonBlockingReaderMode.BlockOnlyIfNothingAvailable && localAvailableBytesToRead != 0  ||
                            _hasDataWriteFinished 
                        )
                        {
                            // The count was taken before the writer's last write may have
                            // landed; once writing has finished it is final, so it is read again,
                            // up to what was asked for.
                            if( _hasDataWriteFinished )
                                localAvailableBytesToRead = Math.Min( _availableBytesToRead, size );

                            // bail out if there was no employment at all
                            if( localAvailableBytesToRead == 0 )
                            {
                                RaiseNotifies();
                                return bytesRead;
                            }

                            // Copies in one or two pieces. Example: with a 10-byte ring, read head
                            // 8 and 5 bytes to copy, 2 come from 8..9 and 3 from 0..2, and the
                            // head becomes 3.
                            var partialLength = _internalBuffer.Length - _readHead;
                            if( partialLength >= localAvailableBytesToRead )
                                Array.Copy( _internalBuffer, _readHead, buffer, offset, localAvailableBytesToRead );
                            else
                            {
                                Array.Copy( _internalBuffer, _readHead, buffer, offset, partialLength );
                                Array.Copy( _internalBuffer, 0, buffer, offset + partialLength, localAvailableBytesToRead - partialLength );
                            }


                            _readHead = ( _readHead + localAvailableBytesToRead ) % _internalBuffer.Length;

                            RaiseNotifies();

                            // The count drops only after the copy, so a writer cannot reuse these
                            // bytes before they have been taken.
                            Interlocked.Add( ref _availableBytesToRead, -localAvailableBytesToRead );

                            // Wakes a writer once the free space covers what it recorded.
                            if( _synchronizationMode == SynchronizationMode.ThreadBlock &&
                                _requiredSpaceByWriterThread != -1 && size > 0 &&
                                _internalBuffer.Length - _availableBytesToRead >= _requiredSpaceByWriterThread )
                            {
                                _writeLocker.Set();
                            }

                            // What earlier passes of this call read counts too.
                            return bytesRead + localAvailableBytesToRead;
                        }

                        // A release ends the call. Handles that CheckNotify marked are unmarked,
                        // because their bytes were not consumed.
                        if( _releaseReaderThread )
                        {
                            _releaseReaderThread = false;
                            if( !_boolReleaseReaderIfReaderHasReadSomeData || _boolReleaseReaderIfReaderHasReadSomeData && bytesRead > 0 )
                            {
                                UndoCheckNotifies();
                                return bytesRead;
                            }
                        }

                        // Let go so that Reset is not held up while this call nests or waits.
                        Monitor.Exit( _resetLock );


                        // launch a new consuming if there is some remaining data to consume in buffer
                        if( localAvailableBytesToRead != 0 )
                        {
                            _undoBytesLock = 0;
                            var b = Read
                            (
                                buffer,
                                offset,
                                localAvailableBytesToRead
                            );
                            while( Interlocked.CompareExchange( ref _undoBytesLock, 1, 0 ) != 0 )
                                ;

                            bytesRead += b;

                            offset += b;
                            size -= b;

                            Monitor.Enter( _resetLock );
                            continue;
                        }

                        // wait for data in buffer; the flag is let go meanwhile, so the writer can
                        // undo bytes while this waits for it.
                        _undoBytesLock = 0;
                        // Wait for a writer, a release or the finished signal.
                        if( _synchronizationMode == SynchronizationMode.ThreadBlock )
                        {
                            _readLocker.WaitOne();
                        }
                        else if( _readerBusyWaitingSleepDuration != 0 )
                        {
                            Thread.Sleep( _readerBusyWaitingSleepDuration );
                        }
                        while( Interlocked.CompareExchange( ref _undoBytesLock, 1, 0 ) != 0 )
                            ;

                        Monitor.Enter( _resetLock );
                    }
                    finally
                    {
                        // Runs on every exit from the body, including continue and return, so no
                        // need stays recorded once this reader stops waiting.
                        _requiredSpaceByReaderThread.Set( -1 );
                        localAvailableBytesToRead = _availableBytesToRead;
                    }

                }

                // Enough data is there, but a prevent-locked handle can still cut size, so the
                // copy and the return value may be short.
                CheckNotify( ref size );

                var pPartialLength = _internalBuffer.Length - _readHead;
                if( pPartialLength >= size )
                    Array.Copy( _internalBuffer, _readHead, buffer, offset, size );
                else
                {
                    Array.Copy( _internalBuffer, _readHead, buffer, offset, pPartialLength );
                    Array.Copy( _internalBuffer, 0, buffer, offset + pPartialLength, size - pPartialLength );
                }

                _readHead = ( _readHead + size ) % _internalBuffer.Length;

                RaiseNotifies();

                Interlocked.Add( ref _availableBytesToRead, -size );

                if( _synchronizationMode == SynchronizationMode.ThreadBlock &&
                    _requiredSpaceByWriterThread != -1 && size > 0 &&
                    _internalBuffer.Length - _availableBytesToRead >= _requiredSpaceByWriterThread )
                {
                    _writeLocker.Set();
                }


            
                // Bytes copied here plus those the nested passes copied.
                return size + bytesRead;
            }
            finally
            {
                Monitor.Exit( _resetLock );
                _undoBytesLock = 0;
            }
        }

        /// <summary>
        /// Same flow as the array overload, but bytes go to destinationStream through one Write
        /// call, or two when the span crosses the ring's end. The heads move only after those
        /// calls, so an exception from destinationStream leaves the read head and count unchanged.
        /// </summary>
        public int Read( Stream destinationStream, int size )
        {
            if( size > _internalBuffer.Length )
                size = _internalBuffer.Length;

            while( Interlocked.CompareExchange( ref _undoBytesLock, 1, 0 ) != 0 )
                ;

            try
            {
                ProcessSkip();
            }
            catch
            {
                // A skip refused by a prevent lock lets go of the flag before the exception leaves.
                _undoBytesLock = 0;
                throw;
            }

            if( _hasDataWriteFinished && _availableBytesToRead == 0 )
            {
                _undoBytesLock = 0;

                return 0;
            }

            int bytesRead = 0;

            Monitor.Enter( _resetLock );
            try
            {
                localAvailableBytesToRead = _availableBytesToRead;
                _releaseReaderThread = false;
                while
                (
                    _requiredSpaceByReaderThread.AtomicIfSet
                    (
                        ()=> ( localAvailableBytesToRead = _availableBytesToRead ) < size, 
                        ()=> NonBlockingReaderThread != NonBlockingReaderMode.Disabled ? 1 : size - localAvailableBytesToRead 
                    )
                )
                {
                    try
                    {
                        CheckNotify( ref localAvailableBytesToRead );

                        if( NonBlockingReaderThread == NonBlockingReaderMode.Always || 
                            NonBlockingReaderThread == NonBlockingReaderMode.BlockOnlyIfNothingAvailable && localAvailableBytesToRead != 0  ||
                            _hasDataWriteFinished 
                        )
                        {
                            // The count was taken before the writer's last write may have
                            // landed; once writing has finished it is final, so it is read again,
                            // up to what was asked for.
                            if( _hasDataWriteFinished )
                                localAvailableBytesToRead = Math.Min( _availableBytesToRead, size );

                            // bail out if there was no employment at all
                            if( localAvailableBytesToRead == 0 )
                            {
                                RaiseNotifies();
                                return bytesRead;
                            }

                            var partialLength = _internalBuffer.Length - _readHead;
                            if( partialLength >= localAvailableBytesToRead )
                                destinationStream.Write( _internalBuffer, _readHead, localAvailableBytesToRead );
                            else
                            {
                                destinationStream.Write( _internalBuffer, _readHead, partialLength );
                                destinationStream.Write( _internalBuffer, 0, localAvailableBytesToRead - partialLength );
                            }


                            _readHead = ( _readHead + localAvailableBytesToRead ) % _internalBuffer.Length;

                            RaiseNotifies();

                            Interlocked.Add( ref _availableBytesToRead, -localAvailableBytesToRead );

                            if( _synchronizationMode == SynchronizationMode.ThreadBlock &&
                                _requiredSpaceByWriterThread != -1 && size > 0 &&
                                _internalBuffer.Length - _availableBytesToRead >= _requiredSpaceByWriterThread )
                            {
                                _writeLocker.Set();
                            }

                            // What earlier passes of this call read counts too.
                            return bytesRead + localAvailableBytesToRead;
                        }

                        if( _releaseReaderThread )
                        {
                            _releaseReaderThread = false;
                            if( !_boolReleaseReaderIfReaderHasReadSomeData || _boolReleaseReaderIfReaderHasReadSomeData && bytesRead > 0 )
                            {
                                UndoCheckNotifies();
                                return bytesRead;
                            }
                        }

                        Monitor.Exit( _resetLock );


                        // launch a new consuming if there is some remaining data to consume in buffer
                        if( localAvailableBytesToRead != 0 )
                        {
                            _undoBytesLock = 0;
                            var b = Read
                            (
                                destinationStream,
                                localAvailableBytesToRead
                            );
                            while( Interlocked.CompareExchange( ref _undoBytesLock, 1, 0 ) != 0 )
                                ;

                            bytesRead += b;
                            // No offset to advance here; the destination stream's own position
                            // moves.
                            size -= b;

                            Monitor.Enter( _resetLock );
                            continue;
                        }

                        // wait for data in buffer; the flag is let go meanwhile, so the writer can
                        // undo bytes while this waits for it.
                        _undoBytesLock = 0;
                        if( _synchronizationMode == SynchronizationMode.ThreadBlock )
                        {
                            _readLocker.WaitOne();
                        }
                        else if( _readerBusyWaitingSleepDuration != 0 )
                        {
                            Thread.Sleep( _readerBusyWaitingSleepDuration );
                        }
                        while( Interlocked.CompareExchange( ref _undoBytesLock, 1, 0 ) != 0 )
                            ;

                        Monitor.Enter( _resetLock );
                    }
                    finally
                    {
                        localAvailableBytesToRead = _availableBytesToRead;
                        _requiredSpaceByReaderThread.Set( -1 );
                    }

                }

                CheckNotify( ref size );

                var pPartialLength = _internalBuffer.Length - _readHead;
                if( pPartialLength >= size )
                    destinationStream.Write( _internalBuffer, _readHead, size );
                else
                {
                    destinationStream.Write( _internalBuffer, _readHead, pPartialLength );

                    destinationStream.Write( _internalBuffer, 0, size - pPartialLength );
                }

                _readHead = ( _readHead + size ) % _internalBuffer.Length;

                RaiseNotifies();

                Interlocked.Add( ref _availableBytesToRead, -size );

                if( _synchronizationMode == SynchronizationMode.ThreadBlock &&
                    _requiredSpaceByWriterThread != -1 && size > 0 &&
                    _internalBuffer.Length - _availableBytesToRead >= _requiredSpaceByWriterThread )
                {
                    _writeLocker.Set();
                }


            
                return size + bytesRead;
            }
            finally
            {
                Monitor.Exit( _resetLock );
                _undoBytesLock = 0;
            }
        }
        /// <summary>
        /// Stores size bytes at the write head. When space is short it stores what fits through a
        /// nested call and then waits for reads, unless non-blocking mode, a release or the
        /// callback path ends it. Throws once SetNoMoreDataToWrite(true) has been called.
        /// </summary>
        public override void Write( byte[] buffer, int offset, int size )
        {
            if( _hasDataWriteFinished )
                throw new InvalidOperationException( "Cannot write to buffer while set to NoMoreData" );

            if( size == 0 )
                return;

            _releaseWriterThread = false;

            // Runs while free space is below size, recording the shortfall for readers under the
            // value's spin flag.
            while( _requiredSpaceByWriterThread.AtomicIfSet(()=> _internalBuffer.Length - _availableBytesToRead < size, ()=> size - ( _internalBuffer.Length - _availableBytesToRead ) ) )
            {
                try
                {
                    int seizableSpace = _internalBuffer.Length - _availableBytesToRead;
                    if( seizableSpace > 0 )
                    {
                        // Partial progress: fills what is free now, and the loop then waits for
                        // the rest.
                        Write( buffer, offset, seizableSpace = Math.Min( size, seizableSpace ) );
                        size -= seizableSpace;
                        offset += seizableSpace;
                        continue;
                    }

                    // In non-blocking mode the ring is full here, so size becomes 0 and the call
                    // returns; the remaining bytes are not stored, and this overload reports no
                    // count.
                    if( NonBlockingWriterThread )
                    {
                        size = Math.Min( size, _internalBuffer.Length - _availableBytesToRead );
                        if( size == 0 )
                            return;
                        break;
                    }

                    // the thread run callback, if set
                    if( _callByBlockedWriterThreadCallback != null )
                    {
                        _callByBlockedWriterThreadCallback( _writerThreadCallbackParameter );
                        _callByBlockedWriterThreadCallback = null;
                    }

                    // A release returns with only what nested writes have already stored.
                    if( _releaseWriterThread )
                    {
                        _releaseWriterThread = false;
                        return;
                    }

                    // wait for space in buffer
                    if( _synchronizationMode == SynchronizationMode.ThreadBlock )
                    {
                        // Woken by a read that frees the recorded space, or by a release or
                        // callback.
                        _writeLocker.WaitOne();
                    }
                    else if( _writerBusyWaitingSleepDuration != 0 )
                    {
                        Thread.Sleep( _writerBusyWaitingSleepDuration );
                    }
                }
                finally
                {
                    // Runs on every exit from the body, so no need stays recorded once this writer
                    // stops waiting.
                    _requiredSpaceByWriterThread.Set( -1 );
                }
            }

            // Copies in one or two pieces. Example: with a 10-byte ring, write head 8 and 5 bytes,
            // 2 go to 8..9 and 3 to 0..2, and the head becomes 3.
            var partialLength = _internalBuffer.Length - _writeHead;
            if( partialLength >= size )
            {
                Array.Copy( buffer, offset, _internalBuffer, _writeHead, size );
            }
            else
            {
                Array.Copy( buffer, offset, _internalBuffer, _writeHead, partialLength );
                Array.Copy( buffer, offset + partialLength, _internalBuffer, 0, size - partialLength );
            }

            _writeHead = ( _writeHead + size ) % _internalBuffer.Length;
            

            // The count rises only after the copy, so a reader never sees bytes that are not yet
            // in place.
            Interlocked.Add( ref _availableBytesToRead, size );

            // Wakes a reader once the unread count covers what it recorded.
            if( _synchronizationMode == SynchronizationMode.ThreadBlock &&
                _requiredSpaceByReaderThread != -1 && size > 0 &&
                 _availableBytesToRead >= _requiredSpaceByReaderThread )
             {
                 _readLocker.Set();
             }
        }


        /// <summary>
        /// Pulls up to size bytes from sourceStream into the ring, waiting for space as the array
        /// overload does, and returns how many were stored. It stops early when the source runs
        /// dry.
        /// </summary>
        public int Write( Stream sourceStream, int size )
        {
            if( _hasDataWriteFinished )
                throw new InvalidOperationException( "Cannot write to buffer while set to NoMoreData" );

            if( size == 0 )
                return 0;

            _releaseWriterThread = false;
            // What the nested writes below have taken counts in the total returned.
            int written = 0;

            while( _requiredSpaceByWriterThread.AtomicIfSet(()=> _internalBuffer.Length - _availableBytesToRead < size, ()=> size - ( _internalBuffer.Length - _availableBytesToRead ) ) )
            {
                try
                {
                    int seizableSpace = _internalBuffer.Length - _availableBytesToRead;
                    if( seizableSpace > 0 )
                    {
                        written += Write( sourceStream, seizableSpace = Math.Min( size, seizableSpace ) );
                        size -= seizableSpace;
                        continue;
                    }

                    if( NonBlockingWriterThread )
                    {
                        size = Math.Min( size, _internalBuffer.Length - _availableBytesToRead );
                        if( size == 0 )
                            return written;
                        break;
                    }

                    // the thread run callback, if set
                    if( _callByBlockedWriterThreadCallback != null )
                    {
                        _callByBlockedWriterThreadCallback( _writerThreadCallbackParameter );
                        _callByBlockedWriterThreadCallback = null;
                    }

                    if( _releaseWriterThread )
                    {
                        _releaseWriterThread = false;
                        return written;
                    }

                    // wait for space in buffer
                    if( _synchronizationMode == SynchronizationMode.ThreadBlock )
                    {
                        _writeLocker.WaitOne();
                    }
                    else if( _writerBusyWaitingSleepDuration != 0 )
                    {
                        Thread.Sleep( _writerBusyWaitingSleepDuration );
                    }
                }
                finally
                {
                    _requiredSpaceByWriterThread.Set( -1 );
                }
            }

            // The wrapped part is read only if the first part was filled completely; a short first
            // part means the source has ended.
            int readCount;
            var partialLength = _internalBuffer.Length - _writeHead;
            if( partialLength >= size )
            {
                readCount = ReadFromStreamToBuffer( sourceStream, _internalBuffer, _writeHead, size );
            }
            else
            {
                readCount = ReadFromStreamToBuffer( sourceStream, _internalBuffer, _writeHead, partialLength );
                if( readCount == partialLength )
                    readCount += ReadFromStreamToBuffer( sourceStream, _internalBuffer, 0, size - partialLength );
            }

            // The source gave nothing, so the heads and count stay as they are.
            if( readCount == 0 )
                return written;

            _writeHead = ( _writeHead + readCount ) % _internalBuffer.Length;


            Interlocked.Add( ref _availableBytesToRead, readCount );

            if( _synchronizationMode == SynchronizationMode.ThreadBlock &&
                _requiredSpaceByReaderThread != -1 && readCount > 0 &&
                 _availableBytesToRead >= _requiredSpaceByReaderThread )
            {
                _readLocker.Set();
            }

            return written + readCount;
        }

        public override long Seek( long offset, SeekOrigin origin )
        {
            throw new NotSupportedException();
        }

        public override void SetLength( long value )
        {
            throw new NotSupportedException();
        }

        public event EventHandler< NotificationEventArgs > Notify;

        protected virtual void OnNotify( NotificationEventArgs e )
        {
            if( Notify != null )
                Notify( this, e );
        }

        /// <summary>
        /// For each handle whose position lies inside the span about to be read (read head up to
        /// read head plus byteCountToRead), it tries to take the handle's notify lock. If a prevent
        /// lock holds the handle, the count is cut so that the read stops at the position. Example:
        /// with a 10-byte ring, read head 2, write head 8 and 5 bytes, r is 7; a blocked handle at
        /// 5 cuts the count to 3. Later handles see the cut count.
        /// </summary>
        void CheckNotify( ref int byteCountToRead )
        {
            lock( _notificationCollectionModifyLock )
            {
                for( int i = 0; i < _notifications.Count; i++ )
                {
                    // Once the count reaches 0 or less, nothing further can be read, so scanning
                    // stops with 0.
                    if( byteCountToRead <= 0 )
                    {
                        byteCountToRead = 0;
                        return;
                    }

                    _r = ( _readHead + byteCountToRead ) % _internalBuffer.Length;
                    _w = _writeHead;
                    _n = _notifications[ i ].NotificationPos;

                    // The unread data wraps and the span ends before the ring's end; the position
                    // lies between the write head and r.
                    if( _w < _n && _n < _r && _w < _r )
                    {
                        if( !_notifications[ i ].AcquireNotifyLock() )
                        {
                            byteCountToRead -= _r - _n;
                        }
                        
                    }
                    else if( _r <= _w && _w < _n && _r < _n )
                    {
                        if( !_notifications[ i ].AcquireNotifyLock() )
                        {
                            byteCountToRead -= ( _r + _internalBuffer.Length - _n );
                        }
                    }
                    else if( _n < _r && _r <= _w && _n < _w )
                    {
                        if( !_notifications[ i ].AcquireNotifyLock() )
                        {
                            byteCountToRead -= _r - _n;
                        }
                    }
                    else
                    {
                        // A handle that matches no case is not in the read's way; the next one is
                        // examined.
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Raises Notify for each handle whose notify lock was taken, then disposes it and
        /// unregisters it, so each handle fires once.
        /// </summary>
        void RaiseNotifies()
        {
            lock( _notificationCollectionModifyLock )
            {
                for( int i = 0; i < _notifications.Count; i++ )
                {
                    if( _notifications[ i ].LockedForNotify )
                    {
                        OnNotify( new NotificationEventArgs( _notifications[ i ] ) );
                        _notifications[ i ].Dispose();
                        // After RemoveAt the next handle moves into slot i, which is looked at
                        // next.
                        _notifications.RemoveAt( i );
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Lets go of every notify lock taken by CheckNotify, for reads that end without consuming
        /// their span.
        /// </summary>
        void UndoCheckNotifies()
        {
            lock( _notificationCollectionModifyLock )
            {
                for( int i = 0; i < _notifications.Count; i++ )
                {
                    _notifications[ i ].UnAcquireNotifyLock();
                }
            }
        }

        /// <summary>
        /// Scratch fields for CheckNotify, shared by every call on this instance.
        /// </summary>
        int _w;
        int _r;
        int _n;



        int _sizeRead;
        int _totalRead;

        /// <summary>
        /// Read's sample of the unread count. It is a field because the AtomicIfSet lambdas assign
        /// it, and nested Read calls write the same field, so each pass's finally samples it again.
        /// </summary>
        int localAvailableBytesToRead;

        /// <summary>
        /// Calls stream.Read until size bytes are in or the stream returns 0, and returns the
        /// total.
        /// </summary>
        int ReadFromStreamToBuffer( Stream stream, byte[] buffer, int startIndex, int size )
        {
            _totalRead = 0;

            do
            {
                _sizeRead = stream.Read( buffer, startIndex + _totalRead, size - _totalRead );
                _totalRead += _sizeRead;
            }
            while( _sizeRead != 0 && _totalRead != size );

            return _totalRead;
        }

        /// <summary>
        /// Applies a pending skip by moving the read head to the point bytesRequestedToBeLeft
        /// before the recorded write head, and consuming the bytes in between. Example: with a
        /// 10-byte ring, recorded head 8 and 3 to keep, the target is 5; a read head at 1 consumes
        /// 4.
        /// </summary>
        void ProcessSkip()
        {
            while( Interlocked.CompareExchange( ref _isProcessingSkip, 1, 0 ) != 0 )
               ;

            try
            {
                if( _bytesRequestedToBeLeftAfterSkip != -1 )
                {
                    var skipFromPosition = _writeHeadPositionOnSkipRequest - _bytesRequestedToBeLeftAfterSkip;
                    if( skipFromPosition < 0 )
                        skipFromPosition += _internalBuffer.Length;

                    var snapshot = _writeHeadPositionOnSkipRequest;
                    var readHead = _readHead;

                    // True when the read head already lies within the kept span, directly or
                    // across the wrap, so nothing needs skipping and the request is dropped.
                    if( skipFromPosition <= readHead && readHead <= snapshot || snapshot < skipFromPosition && ( skipFromPosition <= readHead || readHead <= snapshot ) )
                    {
                        _bytesRequestedToBeLeftAfterSkip = -1; // noop
                        return;
                    }

                    int bytesToConsume;
                    // Forward distance from the read head to the target, across the wrap if
                    // needed.
                    if( skipFromPosition > _readHead )
                        bytesToConsume = skipFromPosition - _readHead;
                    else
                        bytesToConsume = _internalBuffer.Length - _readHead + skipFromPosition;

                    // Too little data to skip: the request stays pending and is tried again on the
                    // next read. A skip that leaves no byte consumes all there is.
                    if( _availableBytesToRead - bytesToConsume < 0 )
                        return;

                    // A prevent-locked handle inside the skipped span shortens av. The throw then
                    // leaves the request pending, and it is retried on the next read.
                    int av = bytesToConsume;
                    CheckNotify( ref av );
                    if( av != bytesToConsume )
                        throw new InvalidOperationException( "Cannot skip bytes while a handle is locked in skip range." );

                    // Handles passed over by the skip fire just as if they had been read.
                    _readHead = skipFromPosition;

                    RaiseNotifies();
                    Interlocked.Add( ref _availableBytesToRead, -bytesToConsume );

                    if( _availableBytesToRead < 0 )
                        throw new InvalidOperationException();

                    _bytesRequestedToBeLeftAfterSkip = -1;
                }
            }
            finally 
            {
                _isProcessingSkip = 0;
            }
        }


        /// <summary>
        /// Handle state. handlelock is one 0/1 word shared by the notify side, taken when a read
        /// passes the handle, and the prevent side, taken by LockNotificationHandle; whichever
        /// takes it first keeps the other out.
        /// </summary>
        class InternalCircularBufferNotification : CircularBufferNotificationHandle, IDisposable
        {
            private int handlelock;
            private bool lockedForNotify;
            private bool lockedForPreventNotify;
            /// <summary>
            /// Threads that entered the prevent lock; it is let go only when this list is empty.
            /// </summary>
            private readonly List< Thread > preventorThreads = new List< Thread >();
            public InternalCircularBufferNotification(int handlePos, int notificationPos, object userData) : base(handlePos, notificationPos, userData)
            {
            }

            /// <summary>
            /// When the notify side does not hold the handle, the lock is taken by
            /// compare-exchange, and a lock that is already held returns false. Otherwise the
            /// caller is recorded as a preventor.
            /// </summary>
            public bool EnterPreventNotifyLock()
            {
                if( !lockedForNotify && Interlocked.CompareExchange( ref handlelock, 1, 0 ) == 1 )
                        return false;

                if( !preventorThreads.Contains( Thread.CurrentThread ) )
                    preventorThreads.Add( Thread.CurrentThread );

                lockedForPreventNotify = true;
                return true;
            }
            
            /// <summary>
            /// Returns false while other preventor threads remain; when the last one leaves,
            /// handlelock and the flag are cleared.
            /// </summary>
            public bool ExitPreventNotification()
            {
                preventorThreads.Remove( Thread.CurrentThread );

                if( preventorThreads.Count == 0 )
                    handlelock = 0;
                else
                    return false;

                lockedForPreventNotify = false;
                return true;

            }

            /// <summary>
            /// Repeated calls after success return true. If the prevent side holds the word, it
            /// returns false, which is what makes CheckNotify cut the read.
            /// </summary>
            public bool AcquireNotifyLock()
            {
                if( lockedForNotify )
                    return true;

                if( Interlocked.CompareExchange( ref handlelock, 1, 0 ) == 1 )
                    return false;

                return lockedForNotify = true;
            }

            /// <summary>
            /// Only a notify-held handle is unlocked; a prevent-held one is left alone.
            /// </summary>
            public bool UnAcquireNotifyLock()
            {
                if( !lockedForNotify )
                    return false;

                handlelock = 0;
                lockedForNotify = false;

                return true;
            }

            public bool LockedForNotify {
                get { return lockedForNotify; }
            }

            public bool LockedForPreventNotify {
                get { return lockedForPreventNotify; }
            }

            public void Dispose()
            {
                preventorThreads.Clear();
                IsDisposed = true;
            }
        }


        
        /// <summary>
        /// A value whose conditional update runs under its own spin flag, so a check and the write
        /// that depends on it happen together.
        /// </summary>
        class AtomicCheckSetValue< T >
        {
            int locked;
            T value;

            /// <summary>
            /// Evaluates condition and, when it is true, stores newValue(), both under the flag;
            /// returns whether it stored.
            /// </summary>
            public bool AtomicIfSet( Func< bool > condition, Func< T > newValue )
            {
                while( Interlocked.CompareExchange( ref locked, 1, 0 ) != 0 )
                    ;

                try
                {
                    if( condition() )
                    {
                        value = newValue();
                        return true;
                    }

                    return false;
                }
                finally
                {
                    locked = 0;
                }
            }

            /// <summary>
            /// Writes without taking the flag.
            /// </summary>
            public void Set( T newValue )
            {
                value = newValue;
            }

            T Read()
            {
                while( System.Threading.Interlocked.CompareExchange( ref locked, 1, 0 ) != 0 )
                    ;

                try
                {
                    return value;
                }
                finally
                {
                    locked = 0;
                }
            }

            /// <summary>
            /// Lets the value be compared as a plain T, for example against -1, reading it under
            /// the flag.
            /// </summary>
            public static implicit operator T( AtomicCheckSetValue< T > v )
            {
                return v.Read();
            }

            /// <summary>
            /// Wraps a plain T in a new instance; this is how the -1 field initialisers work.
            /// </summary>
            public static implicit operator AtomicCheckSetValue< T >( T v )
            {
                return new AtomicCheckSetValue< T >() { value = v };
            }
        }


    }
}
