using System;

namespace DaldaRa
{
    /// <summary>
    /// Thrown when a unit cannot handle the wave format of what it is given.
    /// </summary>
    public class InvalidWaveFormatException : Exception
    {
        public InvalidWaveFormatException(string message)
            : base(message)
        {
        }
    }
}
