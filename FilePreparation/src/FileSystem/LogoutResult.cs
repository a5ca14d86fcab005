/*
 * Carries a logout's success flag and message, both passed unchanged to the base result.
 */
namespace FilePreparation.FileSystem
{
	public class LogoutResult : FileSystemResult, ILogoutResult
	{
		public LogoutResult(bool succeeded, string message)
			: base(succeeded, message)
		{
		}
	}
}
