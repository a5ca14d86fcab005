using System;
using System.ComponentModel;

namespace DaldaRa
{
    /// <summary>
    /// Represents a handle of a position event .
    /// </summary>
    public class PositionNotificationHandle : IDisposable
    {
        /// <summary>
        /// Sample count from the start of playback at which PositionReached fires; it is compared
        /// directly with the curPos passed to CheckPosition.
        /// </summary>
        readonly uint _samplePosition;
        bool _positionIsPassed;
        readonly TimeSpan _duration;
        private EventHandler PositionReachedHandler;

        /// <summary>
        /// Samples that passed from the start of the playback when the event will be fired.
        /// </summary>
        public uint SamplePosition { get { return _samplePosition; } }
        /// <summary>
        /// Determines if the event has already been fired.
        /// </summary>
        public bool PositionIsPassed { get { return _positionIsPassed; } }

        /// <summary>
        /// Duration of PositionReached event. Not currently being used.
        /// </summary>
        public TimeSpan Duration { get { return _duration; } }

        /// <summary>
        /// Determins if the PositionReached event should be dispatched by a regular call to Delegate.Invoke() rather than using Invoke() method of ISynchronizeInvoke object that is passed to the CheckPosition() method. Default is false.
        /// </summary>
        internal bool DontSynchronizeInvoke;


        /// <summary>
        /// Duration is only stored here and returned by its property.
        /// </summary>
        internal PositionNotificationHandle(uint samplePosition, TimeSpan duration)
        {
            this._samplePosition = samplePosition;
            this._duration = duration;
        }

        /// <summary>
        /// Occurs when sample position of source stream reaches at a certain point.
        /// </summary>
        /// <remarks>This object should be disposed manually by calling Dispose() method. By being disposed,
        /// the object is going to be invalid and PositionReached event can not be fired any more.
        /// This method would not be called automatically by a finalizer. So forget it not to be unable getting the resources back.</remarks>
        public event EventHandler PositionReached
        {
            add
            {
                // Lock-free subscribe: retry until CompareExchange confirms no other thread
                // replaced the handler list between the read and the swap.
                EventHandler prevHandler, currentHandler = this.PositionReachedHandler;
                do
                {
                    prevHandler = currentHandler;
                    EventHandler newHandler = (EventHandler)Delegate.Combine(prevHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.PositionReachedHandler, newHandler, prevHandler);
                } while (currentHandler != prevHandler);
            }
            remove
            {
                // Same lock-free retry as add, so a concurrent subscribe or unsubscribe is never
                // lost.
                EventHandler prevHandler, currentHandler = this.PositionReachedHandler;
                do
                {
                    prevHandler = currentHandler;
                    EventHandler newHandler = (EventHandler)Delegate.Remove(prevHandler, value);
                    currentHandler = System.Threading.Interlocked.CompareExchange(ref this.PositionReachedHandler, newHandler, prevHandler);
                } while (currentHandler != prevHandler);
            }
        }

        /// <summary>
        /// Fires at most once per forward crossing of SamplePosition; moving back below it re-arms
        /// the handle for the next crossing.
        /// </summary>
        internal void CheckPosition( ISynchronizeInvoke eventSynchronizer, uint curPos)
        {
            if (_positionIsPassed)
            {
                // While still at or past the position, repeated checks stay silent.
                if (curPos >= _samplePosition)
                    return;
                _positionIsPassed = false; // handle is reused (probably after a seek is performed)
            }
            // With no subscriber the handle is not marked passed, so a handler added later still
            // fires on the next check past the position. The handler is read once, as another
            // thread may remove it or dispose the handle meanwhile.
            EventHandler handler = PositionReachedHandler;
            if (curPos >= _samplePosition && handler != null)
            {
                _positionIsPassed = true;
                // BeginInvoke only queues the call and returns; the direct branch runs the handler
                // on the caller's thread before CheckPosition returns.
                if (eventSynchronizer != null && !DontSynchronizeInvoke)
                    eventSynchronizer.BeginInvoke(handler, new object[] { this, EventArgs.Empty });
                else handler(this, EventArgs.Empty);
            }
        }
    

        /// <summary>
        /// Releases all resources used by this <see cref="T:DaldaRa.PositionNotificationHandle"/> instance.
        /// </summary>
        public void Dispose()
        {
            // After this the handler is null, so CheckPosition never fires again; subscribing
            // afterwards would still attach a handler.
            this.PositionReachedHandler = null;
        }

    }
}
