/*
 * Contract for UI controls that display a FileInfoItemDataObject handed to them.
 */
namespace GeneralUI {
    interface IDataObjectIntegeration {
        void BindToFileInfoItem(FileInfoItemDataObject dataObject);
    }
}
