namespace FilePreparation.FileSystem
{
    using System;
    using System.Windows;

    /// <summary>
    /// Base of plug-in file systems.
    /// </summary>
    public abstract class FileSystem : IFileSystem
    {
        public abstract string Name { get; }

        public abstract bool IsYourPath(string extrnalPath);

        public abstract void Initialize(IExternalFileSystemRequest externalFileSystemRequest);

        public abstract ILoginResult Login(string userName, string password, string address);

        public abstract ILogoutResult Logout(ILoginToken extraInfo);

        public abstract bool UserNameRequired { get; }

        public abstract bool PasswordRequired { get; }

        public abstract bool AddressRequired { get; }

        public abstract UIElement PrimaryPreparation { get; }

        public abstract Guid GlobalID { get; }

        public abstract bool ShowTopPanel { get; }

        /// <summary>
        /// The item at an external path, as seen through a signed-in token of this file system.
        /// </summary>
        public virtual IFileItem GetItemFromExternalPath(string externalPath, LoginToken loginToken)
        {
            if (loginToken == null)
                throw new ArgumentNullException("loginToken");
            return loginToken.GetItemFromExternalPath(externalPath);
        }
    }
}
