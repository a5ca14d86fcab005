namespace DaldaRa
{
    /// <summary>
    /// Stopped is zero, so a default value reads as stopped.
    /// </summary>
    public enum ProcessorStatus
    {
        Stopped,
        Paused,
        Processing
    }
}
