using System.IO;

namespace DaldaRa
{
    /// <summary>
    /// An opened media source. A default context has a null MediaStream.
    /// </summary>
    public struct ConnectionContext
    {
        public Stream MediaStream { get; set; }

        /// <summary>
        /// True when the stream has no known length and cannot seek, as an HTTP response.
        /// </summary>
        public bool IsLive { get; set; }
    }
}
