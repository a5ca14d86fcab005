/*
 * A disposable system item whose Items list holds its child items.
 */
namespace FilePreparation.FileSystem
{
    using System;
    using System.Collections.Generic;

    public interface IDirectoryItem : ISystemItem, IDisposable
    {
        IList<ISystemItem> Items { get; }
    }
}
