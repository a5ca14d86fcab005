namespace FilePreparation.FileSystem
{
    using System;

    /// <summary>
    /// Raised by a login token when its sign-in status changes.
    /// </summary>
    public class LoginStatusChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Raised by a login token that asks for the global directory to change.
    /// </summary>
    public class GlobalDirectoryChangeRequest : EventArgs
    {
    }
}

namespace FilePreparation.FileSystem.Interfaces
{
    using System;

    /// <summary>
    /// Raised with a root change request.
    /// </summary>
    public class RootChangedEventArgs : EventArgs
    {
    }
}
