namespace FilePreparation.Downloader
{
    using FilePreparationManager;
    using System.Collections.Generic;

    public interface IDetailRepresenter
    {
        IList<FileItemExtra> GetLoadedItems();
    }
}
