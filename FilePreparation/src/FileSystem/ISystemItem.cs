namespace FilePreparation.FileSystem
{
    using System;

    /// <summary>
    /// می باشند IFileItem و IDirectoryItem سربرگ تمام عضو های محیط جاری برای پیاده سازی این عضو ها
    /// </summary>
    public interface ISystemItem
    {
        string Name { get; }

        string FullName { get; }

        string ExternalName { get; }

        string ShownExternalName { get; }

        IFileSystem FileSystem { get; }

        bool IsLocal { get; }

        /// <summary>
        /// Check FileAccess before opening; Prohibited items must not be read or written.
        /// </summary>
        FileAccess FileAccess { get; }

        event EventHandler Changed;

        void Refresh();
    }
}
