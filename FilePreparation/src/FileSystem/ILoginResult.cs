/*
 * A file system result that also carries the resulting login token.
 */
namespace FilePreparation.FileSystem
{
    public interface ILoginResult: IFileSystemResult
    {
        ILoginToken LoginToken { get; }
    }
}
