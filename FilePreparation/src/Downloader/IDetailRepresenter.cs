/*
 * Supplies the list of loaded file items as FileItemExtra entries.
 */
namespace FilePreparation.Downloader
{
    using static FilePreparation.FilePreparationManager;
    using System.Collections.Generic;

    public interface IDetailRepresenter
    {
        IList<FileItemExtra> GetLoadedItems();
    }
}
