/*
 * Tab view for BWF metadata. Binding accepts only a FileInfoBwfDataObject and makes it the
 * DataContext, so the markup's bindings read that object's properties.
 */
using System;
using System.Windows.Controls;

namespace GeneralUI
{
    public partial class BwfInfo : UserControl , IDataObjectIntegeration
    {
        public BwfInfo()
        {
            InitializeComponent();
           
        }

        #region IDataObjectIntegeration Members

        public void BindToFileInfoItem(FileInfoItemDataObject dataObject)
        {
            if (!(dataObject is FileInfoBwfDataObject)) throw new Exception("Only can bind to FileInfoBwfDataObject");

            DataContext = dataObject;
        }      

        #endregion
    }

   
}
