namespace DaldaRa
{
    /// <summary>
    /// Stopped is zero, so a default value reads as stopped.
    /// </summary>
    public enum ProcessorStatus
    {
        Stopped,
        Paused,
        Processing,
        /// <summary>
        /// Made and bound, not yet processed: the first start rewinds seekable streams.
        /// </summary>
        Initialized
    }
}
