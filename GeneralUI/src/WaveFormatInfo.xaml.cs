/*
 * Text-only control that shows a media-format data object through its ToString output and rejects
 * other object types.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace GeneralUI
{
    /// <summary>
    /// Interaction logic for WaveFormatInfo.xaml
    /// </summary>
    public partial class WaveFormatInfo : UserControl, IDataObjectIntegeration
    {
        public WaveFormatInfo()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A null or any non-FileInfoMediaFormatDataObject argument throws before the text box is
        /// changed.
        /// </summary>
        public void BindToFileInfoItem(FileInfoItemDataObject dataObject)
        {
            if(!(dataObject is FileInfoMediaFormatDataObject))
                throw new System.Exception("Only can bind to FileInfoWaveFormatDataObject");
            this._tbxMain.Text = dataObject.ToString();
        }




    }
}
