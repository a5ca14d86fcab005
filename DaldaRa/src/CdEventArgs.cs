using System;

namespace DaldaRa
{
    /// <summary>
    /// Argument of <see cref="CdDataReadEventHandler"/>.
    /// </summary>
    public class DataReadEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Argument of <see cref="CdReadProgressEventHandler"/>.
    /// </summary>
    public class ReadProgressEventArgs : EventArgs
    {
    }
}
