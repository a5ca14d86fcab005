/*
 * Declares the abstract sign-in token each plug-in file system supplies: the signed-in root,
 * address and credentials, a final preparation UI, and change events.
 */
namespace FilePreparation.FileSystem
{
    using System;
    using System.Windows;

    /// <summary>
    /// Base of the sign-in tokens of plug-in file systems.
    /// </summary>
    public abstract class LoginToken : ILoginToken
    {
        public abstract IDirectoryItem Root { get; }

        public abstract UIElement FinalPreparation { get; }

        public abstract string Message { get; }

        public abstract string LoggedInAddress { get; }

        public abstract string LoggedInUserName { get; }

        public abstract string LoggedInPassword { get; }

        public abstract event EventHandler RootChanged;

        public abstract event EventHandler<LoginStatusChangedEventArgs> LoginStatusChanged;

        public abstract event EventHandler<GlobalDirectoryChangeRequest> GlobalDirectoryChangeRequest;

        /// <summary>
        /// FileSystem.GetItemFromExternalPath checks the token for null and forwards its lookup
        /// here.
        /// </summary>
        public abstract IFileItem GetItemFromExternalPath(string externalPath);
    }
}
