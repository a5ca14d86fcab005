namespace DaldaRa.ManagedDirectX
{
    /// <summary>
    /// Capabilities of a playback device (DSCAPS).
    /// </summary>
    public struct DeviceCaps
    {
        public int MinSecondarySampleRate;
        public int MaxSecondarySampleRate;
    }
}
