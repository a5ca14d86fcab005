namespace FilePreparation.FileSystem
{
    using DaldaRa;
    using System;
    using System.IO;

    /// <summary>
    /// Base of the file items of plug-in file systems; the file preparation reads an item's
    /// archive XML and format through it.
    /// </summary>
    public abstract class FileItem : IFileItem
    {
        /// <summary>
        /// The directory holding this item; null for an item outside any listed directory.
        /// </summary>
        public abstract IDirectoryItem Parent { get; }

        public abstract string Name { get; }

        public abstract string FullName { get; }

        public abstract string ExternalName { get; }

        public abstract string ShownExternalName { get; }

        public abstract IFileSystem FileSystem { get; }

        public abstract bool IsLocal { get; }

        public abstract FileAccess FileAccess { get; }

        public abstract event EventHandler Changed;

        public abstract void Refresh();

        public abstract Stream GetFileStream();

        public abstract object GetVirtualItem();

        public abstract Uri NetworkPath { get; }

        public abstract bool IgnoreXmlLoad { get; }

        public abstract bool IgnoreWaveFormatLoad { get; }

        public abstract bool SelfFormat { get; }

        public abstract IMediaFormatInfo MediaFormat { get; }
    }
}
