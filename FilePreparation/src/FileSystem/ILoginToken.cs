namespace FilePreparation.FileSystem
{
    using System;
    using System.Windows;

    public interface ILoginToken
    {
        /// <summary>
        /// Returns Null is Logout is called
        /// </summary>
        IDirectoryItem Root { get; }

        /// <summary>
        /// Root may be null after Logout, so RootChanged handlers must check it before reading
        /// items.
        /// </summary>
        UIElement FinalPreparation { get; }

        string Message { get; }

        string LoggedInAddress { get; }

        string LoggedInUserName { get; }

        /// <summary>
        /// The password stays readable from the token for as long as it is held.
        /// </summary>
        string LoggedInPassword { get; }

        /// <summary>
        /// Use this event when Get Root method must be called 
        /// </summary>
        event EventHandler RootChanged;
        event EventHandler<LoginStatusChangedEventArgs> LoginStatusChanged;
        event EventHandler<GlobalDirectoryChangeRequest> GlobalDirectoryChangeRequest;

        /// <summary>
        /// The path must be in http://host/path format
        /// </summary>
        IFileItem GetItemFromExternalPath(string externalPath);
    }
}
