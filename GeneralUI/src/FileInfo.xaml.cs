/*
 * Shows a file's audio format, BWF metadata and XML info as tabs built from a list of data items.
 * CreateNew fills that list from whichever inputs are non-null and hands it to
 * BindToFileInfoDataObject. That method makes one tab per item by creating the item's Ui type and
 * binding the item into it. ShowInfo wraps the result in a modal window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FilePreparation;
using DaldaRa;

namespace GeneralUI
{
    public partial class FileInfo : UserControl
    {
        public FileInfo()
        {
            InitializeComponent();
          

        }

        void BindToFileInfoDataObject(FileInfoDataObject fileInfoDataObject) 
        {
            // Tabs appear in list order, which CreateNew fixes as audio, then BWF, then XML.
            foreach (FileInfoItemDataObject fii in fileInfoDataObject.FileInfoItemDataObjects)
            {
                TabItem tabItem = new TabItem();
                tabItem.Header = fii.Title;
                // Creates the view from the first public constructor with no arguments, so every
                // Ui type must expose a parameterless one there. The cast throws if the type is
                // not a UserControl.
                UserControl userControl = (UserControl)fii.Ui.GetConstructors()[0].Invoke(new object[] { });
                
                
                if (null == userControl) throw new Exception("Invalid Ui Type");

                tabItem.Content = userControl;

                IDataObjectIntegeration dataObjectAware = userControl as IDataObjectIntegeration;
                
                // Any view that cannot take its item aborts the whole build with an exception.
                if (null == dataObjectAware) throw new Exception("Invalid Ui Type");

                dataObjectAware.BindToFileInfoItem(fii);

                _tbcMain.Items.Add(tabItem);
            }

            // Hidden rather than collapsed, so the empty tab control still takes its layout space.
            if (fileInfoDataObject.FileInfoItemDataObjects.Count == 0)
            {
                _tbcMain.Visibility = Visibility.Hidden;
            }
           
        }

        public static FileInfo CreateNew(IMediaFormatInfo format, FilePreparationManager.FileItemExtraInfo.XMLInfo xmlInfo)
        {
            FileInfo result = new FileInfo();
            FileInfoDataObject dataObject = new FileInfoDataObject();

            if (null != format)
            {
                dataObject.FileInfoItemDataObjects.Add(new FileInfoMediaFormatDataObject(format));
                // BWF data is added only for a wave format that reports it, so the audio tab can
                // appear on its own.
                if (format is DaldaRa.WaveFormatInfo && ((DaldaRa.WaveFormatInfo)format).HasBwfInformation)
                {
                    dataObject.FileInfoItemDataObjects.Add(new FileInfoBwfDataObject(((DaldaRa.WaveFormatInfo)format).BwfInformation));
                }
            }

            if (null != xmlInfo)
            {
                dataObject.FileInfoItemDataObjects.Add(new FileInfoXmlDataObject(xmlInfo));
            }


            result.BindToFileInfoDataObject(dataObject);

            return result;
        }


        public static bool? ShowInfo(FilePreparationManager.FileItemExtra fileItemExtra)
        {
            return ShowInfo(fileItemExtra.ExtraInfo.MediaFormat, fileItemExtra.ExtraInfo.XML);
        }
        public static bool? ShowInfo(IMediaFormatInfo format, FilePreparationManager.FileItemExtraInfo.XMLInfo xmlInfo)
        {
            Window w = new Window();
            w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            w.Width = 400;
            w.Height = 400;
            w.WindowStyle = WindowStyle.ToolWindow;
            w.Content = CreateNew(format, xmlInfo);

            // Blocks until the window closes and returns its dialog result.
            return w.ShowDialog();

        }
    }
   
}
