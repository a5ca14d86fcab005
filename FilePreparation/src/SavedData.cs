/*
 * Holds the users, the saved plugin logins and a string-keyed bag of extra objects. They are
 * stored with BinaryFormatter in FilePreparationSetting.dat, next to the executing assembly. The
 * static Data property loads the file once and caches it. Save stamps the current processor ID
 * into Id, and IsAuthenticatedData compares that ID with the current machine.
 */
namespace FilePreparation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Serialization.Formatters.Binary;

    [Serializable]
    public class SavedData
    {
        public SavedData()
        {
            this.UserCollection = new List<User>();
            this.LoginInfos = new List<LoginInfo>();
            this.ExternalData = new Dictionary<string, object>();
        }

        public List<User> UserCollection { get; set; }

        public List<LoginInfo> LoginInfos { get; set; }

        public string Id { get; set; }

        public Dictionary<string, object> ExternalData { get; set; }

        /// <summary>
        /// Id is set before serializing, so the written file carries the processor ID of the
        /// machine that saved it; any existing file is overwritten.
        /// </summary>
        public void Save()
        {
            string filename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\FilePreparationSetting.dat";
            Stream stream = File.Create(filename);
            BinaryFormatter serializer = new BinaryFormatter();
            this.Id = SavedData.GetProcessorId();
            serializer.Serialize(stream, this);
            stream.Close();
        }

        /// <summary>
        /// Returns false when the data was saved on a machine that reports a different processor
        /// ID.
        /// </summary>
        public bool IsAuthenticatedData()
        {
            return this.Id == SavedData.GetProcessorId();
        }

        #region static section

        private static SavedData _readedSavedData;

        /// <summary>
        /// With no file, autocreateData chooses between throwing and writing a new file with one
        /// Admin user named admin, whose password is hashed by User.HashPassword. An existing file
        /// is deserialized as is, without an IsAuthenticatedData check.
        /// </summary>
        public static SavedData Load(bool autocreateData)
        {
            string filename = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\FilePreparationSetting.dat";
            if (!File.Exists(filename))
            {
                if (!autocreateData)
                {
                    throw new Exception("File Not exists");
                }

                SavedData result = new SavedData();
                result.UserCollection.Add(new User() { UserName = "admin", Password = User.HashPassword("admin"), UserType = UserType.Admin });
                result.Save();
                return result;
            }

            using (Stream stream = File.Open(filename, FileMode.Open))
            {
                BinaryFormatter serializer = new BinaryFormatter();
                SavedData result = (SavedData)serializer.Deserialize(stream);
                return result;
            }
        }

        /// <summary>
        /// Reads ProcessorId from each Win32_Processor result in turn, so with several processors
        /// the last one wins; with none, the result is the empty string.
        /// </summary>
        public static string GetProcessorId()
        {
            string result = "";
            System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            System.Management.ManagementObjectCollection coll = searcher.Get();
            foreach (System.Management.ManagementObject obj in coll)
            {
                result = (string)obj["ProcessorId"];
            }
            return result;
        }

        /// <summary>
        /// The first read loads or creates the file, and later reads return the cached instance
        /// without reading the file again.
        /// </summary>
        public static SavedData Data
        {
            get
            {
                SavedData result = _readedSavedData ?? SavedData.Load(true);
                _readedSavedData = result;
                return result;
            }
        }

        #endregion
    }
}
