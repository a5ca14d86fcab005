using System;

namespace DaldaRa
{
    /// <summary>
    /// Thrown when the ASIO driver is used before AsioAudioManager.InitializeAudioDriver.
    /// </summary>
    public class NotInitializedException : Exception
    {
        public NotInitializedException()
            : base("The audio driver is not initialized.")
        {
        }
    }
}
