/*
 * Supplies the list of loaded download items as DownloadItem entries.
 */
namespace FilePreparation.Downloader
{
    using System.Collections.Generic;

    public interface IDownloadItemsRepresenter
    {
        IList<DownloadItem> GetLoadedItems();
    }
}
