/*
 * Application settings, kept as a single lazily loaded instance and stored as XML beside the
 * executing assembly. The first read of Settings loads that file, or creates it from the
 * constructor's defaults when it is missing. Save writes the current values back to the same path.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using DaldaRa;

namespace StandAlonePlayer
{
    [Serializable]
    public class Setting
    {
        #region Must be shared between instances

        private static Setting _settings = null;

        /// <summary>
        /// Defaults: a debounce interval of 400, DirectSound output, the fader port off with pin
        /// Low, and port Com1.
        /// </summary>
        private Setting()
        {
            DebounceTimeInterval = 400;
            PlaybackDeviceType = PlaybackDeviceType.DirectSound;
            UseFaderPort = false;
            FaderOnPin = FaderOnPin.Low;
            ComPort = "Com1";
        }

       

        public int DebounceTimeInterval { get; set; }
        public PlaybackDeviceType PlaybackDeviceType { get; set; }
        public bool UseFaderPort { get; set; }
        public FaderOnPin FaderOnPin { get; set; }
        public string ComPort { get; set; }

        #endregion
        /// <summary>
        /// Called to save current instance of settings
        /// </summary>
        public void Save()
        {
            // File.Create overwrites any existing file at this path.
            string filePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) +
                              "\\StandAlonePlayerSetting.xml";
            XmlSerializer xmlSerializer = new XmlSerializer(typeof (Setting));
            var fStream = File.Create(filePath);
            xmlSerializer.Serialize(fStream, this);
            fStream.Close();
        }

        public static Setting Settings
        {
            // The instance is loaded on first access and reused for the rest of the process.
            get { return _settings ?? (_settings = LoadSettings()); }
        }

        private static Setting LoadSettings()
        {
            string filePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) +
                              "\\StandAlonePlayerSetting.xml";
            XmlSerializer xmlSerializer = new XmlSerializer(typeof (Setting));
            Setting settings;
            if (File.Exists(filePath))
            {
                //if exist 
                using (var fStream = File.OpenRead(filePath))
                    settings = (Setting) xmlSerializer.Deserialize(fStream);
            }
            else
            {
                //not exist
                settings = new Setting();
                // Writing the defaults out leaves a file that can be edited before the next start.
                var fStream = File.Create(filePath);
                xmlSerializer.Serialize(fStream, settings);
                fStream.Close();
            }
            return settings;
        }
    }
}
