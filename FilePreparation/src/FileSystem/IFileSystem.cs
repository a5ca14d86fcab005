/*
 * Describes a pluggable file system. IsYourPath tells whether an external path belongs to it,
 * Initialize hands it an external login requester, and Login and Logout handle sessions. The
 * Required flags say which credentials Login needs.
 */
namespace FilePreparation.FileSystem
{
    using System;
    using System.Windows;

    public interface IFileSystem
    {
        string Name { get; }

        bool IsYourPath(string extrnalPath);

        void Initialize(IExternalFileSystemRequest externalFileSystemRequest);

        ILoginResult Login(string userName, string password, string address);

        ILogoutResult Logout(ILoginToken extraInfo);

        bool UserNameRequired { get; }

        bool PasswordRequired { get; }

        bool AddressRequired { get; }

        System.Windows.UIElement PrimaryPreparation { get; }

        Guid GlobalID { get; }

        bool ShowTopPanel { get; }
    }
}
