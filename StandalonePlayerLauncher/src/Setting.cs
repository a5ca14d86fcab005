/*
 * Keeps the file-type priority in a lazily loaded single instance, saved as XML next to the
 * executing assembly. The first read of Settings loads that file. If the file is missing, it is
 * created with the default Mp3ThenWave priority. Save writes the current values back to the same
 * file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace StandalonePlayerLauncher
{
    [Serializable]
    public class Setting
    {
        private static Setting _settings;

        Setting()
        {
            // Applies when no settings file exists yet. A deserialized file can replace this
            // value.
            FileTypePriority = FileTypePriorityCollection.Mp3ThenWave; 
        }

        public enum FileTypePriorityCollection
        {
            AsInput,
            WaveOnly,
            Mp3Only,
            Mp3ThenWave,
            WaveThenMp3,
        }

        public FileTypePriorityCollection FileTypePriority { get; set; }


        public void Save()
        {
            string fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\StandAlonePlayerLauncherSetting.xml";

            XmlSerializer serializer = new XmlSerializer(typeof(Setting));

            // File.Create truncates an existing settings file before writing.
            FileStream saveStream = File.Create(fileName);
            serializer.Serialize(saveStream, this);

            saveStream.Close();
        }

        public static Setting Settings
        {
            get
            {
                // The file is read or created only while _settings is null, and later reads return
                // the same instance without touching disk.
                return _settings ??  (_settings = LoadSettings()); 
            }
        }

        static Setting LoadSettings()
        {
            string fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\StandAlonePlayerLauncherSetting.xml";

            XmlSerializer serializer = new XmlSerializer(typeof(Setting));

            if (File.Exists(fileName))
            {
                FileStream loadStream = File.OpenRead(fileName);

                var loadedSetting = (Setting)serializer.Deserialize(loadStream);

                loadStream.Close();

                return loadedSetting;
            }
            else
            {
                // Writes the defaults out at once, so the next start finds the file.
                var setting = new Setting();

                FileStream saveStream = File.Create(fileName);
                serializer.Serialize(saveStream, setting);

                saveStream.Close();

                return setting;
            }
        }
    }
}
