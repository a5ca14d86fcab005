namespace DaldaRa
{
    /// <summary>
    /// Enumerates the statuses of audio units.
    /// </summary>
    public enum AudioUnitStatus
    {
        /// <summary>
        /// Stopped is zero, so a default status reads as stopped.
        /// </summary>
        Stopped,
        Paused,
        Playing,
        Armed,
        Recording,
        /// <summary>
        /// A player has played its media to the end.
        /// </summary>
        Done
    }
}
