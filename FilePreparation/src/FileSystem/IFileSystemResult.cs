/*
 * The outcome of a file system operation: a success flag and a message.
 */
namespace FilePreparation.FileSystem
{
    public interface IFileSystemResult
    {
        bool Succeeded { get; }

        string Message { get; }
    }
}
