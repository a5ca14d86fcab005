using System;

namespace DaldaRa
{
    /// <summary>
    /// Thrown by <see cref="MediaUri.CreateStream"/> when the media cannot be reached.
    /// </summary>
    public class ReachMediaFailedException : Exception
    {
        public ReachMediaFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
