/*
 * Describes one file-system plug-in: the path of its DLL, the display and input flags stored in
 * the plug-in settings, and the IFileSystem object loaded from it. Load resolves the path, loads
 * the assembly and creates an instance of its first IFileSystem type. It returns false instead of
 * throwing on any failure. The loaded instance is never serialised, so Load must run again after
 * the settings are read.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Xml.Serialization;
using FilePreparation.FileSystem;
using System.IO;
using Registerable;
using FilePreparation.Downloader;

namespace FilePreparation.Plugin
{
    [Serializable] 
    public class PluginItem
    {
        public string DllPath { set; get; }
        [NonSerialized]
        private IFileSystem _fileSystem;

        [XmlIgnore]
        public IFileSystem FileSystem { get{ return _fileSystem; }
            private set
            {
                _fileSystem = value;
            } 
        }
        public bool UserNameEnable { get; set; }
        public bool PasswordEnable { get; set; }
        public bool AddressEnable { get; set; }

        public bool UserNameVisible { get; set; }
        public bool PasswordVisible { get; set; }
        public bool AddressVisible { get; set; }
        public bool AutoLoggin { get; set; }

        public string DefualtAddress { get; set; }

        public string DownloadPath { set; get; }
        public string DisplayName { set; get; }

        public PluginItem()
        {
            DisplayName = string.Empty;
        }

        public bool Load()
        {

            try
            {
                if (!Path.IsPathRooted(DllPath))
                {
                    // A relative path is resolved against the running assembly's folder, and
                    // DllPath is overwritten, so a later save stores the absolute path.
                    DllPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location ?? "")
                        , DllPath);
                }
                if (!File.Exists(DllPath))
                {
                    return false;   
                }
                var assembly = Assembly.LoadFile(DllPath);
                // Only the first type that implements IFileSystem is used. An abstract type or one
                // without a parameterless constructor makes CreateInstance throw, and Load returns
                // false.
                var fileSystemType =
                    assembly.GetTypes().FirstOrDefault(o => typeof(IFileSystem).IsAssignableFrom(o));
                if (fileSystemType != null)
                {
                    FileSystem = Activator.CreateInstance(fileSystemType) as IFileSystem;
                }
                else
                {
                    throw new Exception("Invalid Dll File");
                }
                if (FileSystem==null)
                {
                    throw new Exception("Invalid Dll File");
                }
            }
            catch (Exception)
            {
                return false;
                
            }
            return true;




        }

        public override string ToString()
        {
            // Before a successful Load, or after a failed one, the text shows the DLL path instead
            // of the plug-in's name.
            if (_fileSystem != null)
                return _fileSystem.Name;
            return "Invalid DLL:(" + DllPath + ")";
             
        }
    }
}
