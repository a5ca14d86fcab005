/*
 * A notification handle records two positions and a caller-supplied object, all fixed at
 * construction, and NotificationEventArgs carries one such handle to event subscribers.
 */
using System;

namespace XStreams
{
    public class CircularBufferNotificationHandle
    {
        private readonly int _handlePos;
        private readonly int _notificationPos;

        /// <summary>
        /// Protected, so handles come only from derived types, which alone can also set IsDisposed.
        /// </summary>
        protected CircularBufferNotificationHandle(int handlePos, int notificationPos, object userData)
        {
            _handlePos = handlePos;
            _userData = userData;
            _notificationPos = notificationPos;
        }

        public int HandlePos { get { return _handlePos; } }
        public int NotificationPos { get { return _notificationPos; } }

        private readonly object _userData;
        public object UserData { get { return _userData; } }

        private bool _isDisposed;
        public bool IsDisposed
        {
            get { return _isDisposed; }
            protected set { _isDisposed = value; }
        }
    }

    public class NotificationEventArgs : System.EventArgs
    {
        private readonly CircularBufferNotificationHandle _handle;
        public CircularBufferNotificationHandle Handle { get { return _handle; } }

        public NotificationEventArgs(CircularBufferNotificationHandle handle)
        {
            _handle = handle;
        }

    }
}
