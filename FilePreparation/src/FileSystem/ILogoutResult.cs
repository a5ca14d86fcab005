namespace FilePreparation.FileSystem
{
    /// <summary>
    /// Outcome of IFileSystem.Logout.
    /// </summary>
    public interface ILogoutResult : IFileSystemResult
    {
    }
}
