using System;

namespace DaldaRa
{
    /// <summary>
    /// Carries the status an audio unit had and the one it has now.
    /// </summary>
    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(AudioUnitStatus previousStatus, AudioUnitStatus currentStatus)
        {
            PreviousStatus = previousStatus;
            CurrentStatus = currentStatus;
        }

        public AudioUnitStatus PreviousStatus { get; private set; }

        public AudioUnitStatus CurrentStatus { get; private set; }
    }
}
