/*
 * Asks for a login to the file system with the given global ID.
 */
namespace FilePreparation.FileSystem
{
    using System;

    public interface IExternalFileSystemRequest
    {
        ILoginResult LoginToExternalFileSystem(Guid externalGlobalID);
    }
}
