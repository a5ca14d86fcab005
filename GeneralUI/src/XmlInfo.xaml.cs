/*
 * The view that FileInfoXmlDataObject.Ui names; binding fills its text box with that object's
 * field-per-line text.
 */
using System.Windows.Controls;

namespace GeneralUI {
    public partial class XmlInfo : UserControl,IDataObjectIntegeration {
        public XmlInfo() {
            InitializeComponent();
        }

        /// <summary>
        /// Null or any other item type throws before the text changes.
        /// </summary>
        public void BindToFileInfoItem(FileInfoItemDataObject dataObject) {
            if(!(dataObject is FileInfoXmlDataObject))
                throw new System.Exception("Only can bind to FileInfoXmlDataObject");
            this._tbxMain.Text = dataObject.ToString();
        }
    }
}
