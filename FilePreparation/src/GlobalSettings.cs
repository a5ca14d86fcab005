/*
 * Holds the application-wide settings and persists them as XML in FPSettings.xml, in the folder of
 * the running assembly. Instance loads the file on first use and caches the result; if the file is
 * missing, defaults are built, written to disk and returned. Save writes the current object back
 * to the same path, overwriting the file. AudioFormat describes an accepted audio format inside
 * these settings. User holds a login with plug-in rights, and its HashPassword turns a password
 * into a salted hash string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Xml.Serialization;

namespace FilePreparation
{
    /// <summary>
    /// XmlSerializer needs no [Serializable]; it writes the public read/write properties of this
    /// class.
    /// </summary>
    [Serializable]
    public class GlobalSettings
    {
        static GlobalSettings _settings;

        /// <summary>
        /// These defaults apply to a fresh object and to any element missing from a loaded file,
        /// since deserialisation starts from this constructor.
        /// </summary>
        public GlobalSettings()
        {
            MaxDay = 30;
            ServerName = "192.168.10.50";
            DatabaseName = "Radio-ERPv3";
            Studio = 1;
            FileRemainDayAfterDownload = 10;
            InitializeListProvider = true;
            CreateSpk = false;


        }

        public string DatabaseName
        { 
            get; 
            set; }
        public AutomationVersion AutomationVersion
        {
            get;
            set;
        }
        public int MaxDay
        {
            get;
            set;
        }

        public string ServerName
        {
            get;
            set;
        }

        public int Studio{ get; set; }

        public bool CreateSpk
        {
            get;
            set;
        }

        public int FileRemainDayAfterDownload{ get; set; }


        public bool InitializeListProvider { get; set; }

        public List<AudioFormat> LegitimateAudioFormats { get; set; }

        public List<string> LegitimateFileExtensions { get; set; }


        public void Save()
        {
            // The backslash is added by hand, so the path is built Windows-style next to the
            // executable.
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location ?? "") +
                       "\\FPSettings.xml";
            var serializer = new XmlSerializer(typeof (GlobalSettings));

            // File.Create truncates any existing file, so the whole settings object is rewritten
            // each time.
            var fs = File.Create(path);
            serializer.Serialize(fs, this);
            fs.Close();
        }

        public static GlobalSettings Instance
        {
            get
            {
                // The file is read only on the first access; later changes to the file are not
                // seen until the process restarts.
                return _settings ?? (_settings = LoadSettings());
            }
        }

        private static GlobalSettings LoadSettings()
        {
            var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location ?? "") +
                "\\FPSettings.xml";
            var serializer = new XmlSerializer(typeof (GlobalSettings));
            GlobalSettings settings;
            // A file that exists but has no list elements leaves both list properties null,
            // because only this else branch assigns them.
            if (File.Exists(path))
            {
                var fs = File.OpenRead(path);
                settings = (GlobalSettings) serializer.Deserialize(fs);
                fs.Close();
            }
            else
            {
                settings = new GlobalSettings();
                // The lists get their defaults here rather than in the constructor, as
                // XmlSerializer adds a file's entries to the lists that the constructor made.
                settings.LegitimateAudioFormats = new List<AudioFormat> { new AudioFormat
                {
                    // The default accepts only stereo audio at 48000 Hz and 24 bits per sample.
                    SampleRate = 48000,
                    BitPerSample = 24,
                    MonoAllowd = false,
                    StereoAllowd = true,
                } };
                settings.LegitimateFileExtensions  = new List<string> {"wav"};
                // The defaults are written at once, so the next start deserialises this file
                // instead of rebuilding them.
                var fs = File.Create(path);
                serializer.Serialize(fs, settings);
                fs.Close();
            }
            return settings;
        }
    }

    [Serializable]
    public class AudioFormat
    {
        public int SampleRate { get; set; }

        public int BitPerSample { get; set; }
        
        public bool StereoAllowd { get; set; }

        public bool MonoAllowd { get; set; }
    }

    [Serializable]
    public class User
    {
        public string UserName { get; set; }

        public string Password { get; set; }

        public UserType UserType { get; set; }

        public List<Guid> LegitimatePlugins { get; set; }

        public bool AllPluggins  { get; set; }

        /// <summary>
        /// New users start as Regular, with every plug-in allowed and an empty list of specific
        /// plug-ins.
        /// </summary>
        public User()
        {
            UserType = UserType.Regular;
            AllPluggins = true;
            LegitimatePlugins = new List<Guid>();
        }

        /// <summary>
        /// A salted PBKDF2 hash of the password, as Base64 salt and hash joined by a colon, so
        /// that saved data holds no password in plain form.
        /// </summary>
        public static string HashPassword(string password)
        {
            // A random 16-byte salt and 10000 SHA-256 iterations give a 32-byte hash. The result
            // is 24 Base64 characters of salt, a colon, then 44 characters of hash.
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, 16, 10000, HashAlgorithmName.SHA256))
                return Convert.ToBase64String(pbkdf2.Salt) + ":" + Convert.ToBase64String(pbkdf2.GetBytes(32));
        }
    }
}
