/*
 * Event argument types that carry a play item and related state to handlers of player events.
 * SeekedEventArgs adds sample positions before and after a seek, and converts them to time using
 * the sample rate it is given. SeekingEventArgs adds a Cancel flag that handlers can set. The
 * other types carry a load failure result, a pair of current and previous items, an exception with
 * an extra message, or a previous and new mark sample position.
 */
using System;

namespace DaldaRa
{
    public class PlayerEventArgs : EventArgs
    {
        private PlayItem item;

        public PlayerEventArgs(PlayItem item)
        {
            this.item = item;
        }

        public PlayItem Item
        {
            get { return item; }
        }
    }

    public class SeekedEventArgs : PlayerEventArgs
    {
        private int samplesPerSecond;

        /// <summary>
        /// samplesPerSecond is kept only to turn the two sample positions into TimeSpans. A rate of
        /// 0 makes the division yield infinity or NaN, which TimeSpan.FromSeconds rejects by
        /// throwing.
        /// </summary>
        public SeekedEventArgs(PlayItem item, uint previousPos, uint nextPos, int samplesPerSecond)
            : base(item)
        {
            this.PreviousSamplePosition = previousPos;
            this.NextSamplePosition = nextPos;
            this.samplesPerSecond = samplesPerSecond;
        }

        public uint PreviousSamplePosition { get; internal set; }

        public uint NextSamplePosition { get; internal set; }

        /// <summary>
        /// Divides as a double, so fractions of a second survive: 96000 samples at 48000 per second
        /// gives 2 seconds, and 24000 gives 0.5.
        /// </summary>
        public TimeSpan PrevousPositionDuration
        {
            get { return TimeSpan.FromSeconds((double)this.PreviousSamplePosition / this.samplesPerSecond); }
        }
        public TimeSpan NextPositionDuration
        {
            get { return TimeSpan.FromSeconds((double)this.NextSamplePosition / this.samplesPerSecond); }
        }
    }

    public class SeekingEventArgs : SeekedEventArgs
    {
        /// <summary>
        /// The constructor starts it at false. One instance is passed to every subscribed handler,
        /// so a later handler sees what an earlier one set.
        /// </summary>
        public bool Cancel { get; set; }
        public SeekingEventArgs(PlayItem item, uint previousPos, uint nextPos, int samplesPerSecond)
            : base(item, previousPos, nextPos, samplesPerSecond)
        {
            this.Cancel = false;
        }
    }

    public class LoadFailedEventArgs : EventArgs
    {
        public ProcessMediaResult ProcessResult { get; private set; }
        public bool IsNextItem { get; private set; }

        private PlayItem item;

        public PlayItem Item { get { return item; } }

        public LoadFailedEventArgs(PlayItem item, ProcessMediaResult pResult, bool isNextItem)
        {
            this.item = item;
            this.ProcessResult = pResult;
            this.IsNextItem = isNextItem;
        }
    }

    public class PlayItemEventArgs : EventArgs
    {
        PlayItem currentItem;
        PlayItem previousItem;

        public PlayItem PreviousItem { get { return previousItem; } }
        public PlayItem CurrentItem { get { return currentItem; } }

        /// <summary>
        /// Note the argument order: the current item comes first, then the previous one.
        /// </summary>
        public PlayItemEventArgs(PlayItem currentItem, PlayItem previousItem)
        {
            this.currentItem = currentItem;
            this.previousItem = previousItem;
        }
    }

    public class PlayerErrorEventArgs : EventArgs
    {
        public Exception Exception { get; private set; }
        public string MoreInfoMessage { get; private set; }

        public PlayerErrorEventArgs(Exception ex, string moreInfoMessage)
        {
            this.Exception = ex;
            this.MoreInfoMessage = moreInfoMessage;
        }
    }

    public class MarkInOutChangedEventArgs : EventArgs
    {
        private uint _previousMarkValue;
        private uint _markValue;

        /// <summary>
        /// Both mark values have public setters, so any handler can overwrite them on the shared
        /// instance before later handlers run.
        /// </summary>
        public uint PreviousMarkSamplePos
        {
            get { return _previousMarkValue; }
            set { _previousMarkValue = value; }
        }

        public uint MarkValue
        {
            get { return _markValue; }
            set { _markValue = value; }
        }

        public MarkInOutChangedEventArgs(uint previousValue, uint currentValue)
        {
            _previousMarkValue = previousValue;
            _markValue = currentValue;
        }
    }
}
