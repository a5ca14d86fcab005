/*
 * Holds the ordered list of items that become tabs. The constructor starts it empty.
 */
namespace GeneralUI
{
    using System.Collections.Generic;
    using FilePreparation;
    class FileInfoDataObject
    {
        public List<FileInfoItemDataObject> FileInfoItemDataObjects { get; set; }

        public FileInfoDataObject()
        {
            FileInfoItemDataObjects = new List<FileInfoItemDataObject>();
        }        
    }
}
