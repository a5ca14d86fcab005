namespace FilePreparation.FileSystem
{
	/// <summary>
	/// Outcome of a file-system call: whether it succeeded and its message.
	/// </summary>
	public class FileSystemResult : IFileSystemResult
	{
		public FileSystemResult(bool succeeded, string message)
		{
			Succeeded = succeeded;
			Message = message;
		}

		public bool Succeeded { get; private set; }

		public string Message { get; private set; }
	}
}
