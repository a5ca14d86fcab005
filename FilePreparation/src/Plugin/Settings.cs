/*
 * Keeps the list of plug-in entries in PluginSettings.xml, in the folder of the running assembly.
 * Setting loads the file on first access and caches it. A missing file yields an empty list, which
 * is written to disk at once. Save overwrites the file with the current entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace FilePreparation.Plugin
{

    [Serializable]
    public class Settings
    {
        static Settings _settings;
        public List<PluginItem> PluginItems { get; set; }

        private Settings()
        {
            // Deserialisation starts from this empty list and adds the entries of the file to it.
            PluginItems = new List<PluginItem>();
        }

        public static Settings Setting
        {
            get
            {
                if (_settings == null)
                {
                    _settings = LoadSettings();
                }
                return _settings;
            }
        }

        private static Settings LoadSettings()
        {
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location ?? "") +
                "\\PluginSettings.xml";
            var serializer = new XmlSerializer(typeof (Settings));
            Settings settings;
            if (File.Exists(path))
            {
                var fs = File.OpenRead(path);
                settings = (Settings) serializer.Deserialize(fs);
                fs.Close();
            }
            else
            {
                settings = new Settings();
                var fs = File.Create(path);
                serializer.Serialize(fs, settings);
                fs.Close();
            }
            return settings;
        }

        public void Save()
        {
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location ?? "") +
                "\\PluginSettings.xml";
            var serializer = new XmlSerializer(typeof(Settings));

            // File.Create truncates the old file, so entries removed from PluginItems disappear
            // from disk too.
            var fs = File.Create(path);
            serializer.Serialize(fs, this);
            fs.Close();

        }


    }
}
