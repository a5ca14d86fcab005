using Registerable;

namespace FilePreparation
{
    /// <summary>
    /// Start-up outcome of the file preparation, with its status. Merging a result with another
    /// error status makes that status the combined one, or MultipleError when both had errors.
    /// </summary>
    public class FilePreparationInitializationResult : InitializationResult
    {
        public FilePreparationStatus FilePreparationStatus { get; set; }

        protected override void ChildAdd(InitializationResult initializationResult)
        {
            var other = initializationResult as FilePreparationInitializationResult;
            if (other == null || other.FilePreparationStatus == FilePreparationStatus.NoError || other.FilePreparationStatus == FilePreparationStatus)
                return;
            FilePreparationStatus = FilePreparationStatus == FilePreparationStatus.NoError
                ? other.FilePreparationStatus
                : FilePreparationStatus.MultipleError;
        }
    }
}
