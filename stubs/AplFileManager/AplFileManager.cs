// Stand-in for the playout-list (.apl) manager of the automation system, which is not shipped.
// Lists are INI text files (*.apl) in the folder named by the environment variable APL_FOLDER
// (default: the folder of this assembly). Each section is one item:
//   [Item]
//   Globalid=12
//   SourcePath=ftp://host/music/a.wav
//   FilePath=
//   Downloaded=False
// The conductor (playout) row of an item is kept in the same section (Download, FileName).
// Save writes a list back in the same form.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Registerable;

namespace AplFileManager
{
    public class AplManager
    {
        private static readonly AplManager _intance = new AplManager();
        private static readonly object _lockObject = new object();
        private readonly List<AplFile> _aplFiles = new List<AplFile>();

        public static AplManager Intance
        {
            get { return _intance; }
        }

        /// <summary>
        /// Held while the lists are read or changed.
        /// </summary>
        public static object LockObject
        {
            get { return _lockObject; }
        }

        public ReadOnlyCollection<AplFile> AplFiles
        {
            get { return _aplFiles.AsReadOnly(); }
        }

        public static string AplFolder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("APL_FOLDER");
                return string.IsNullOrEmpty(folder) ? Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) : folder;
            }
        }

        /// <summary>
        /// Loads every .apl file of AplFolder; a list that cannot be read is reported.
        /// </summary>
        public static InitializationResult Initialize()
        {
            var result = new InitializationResult();
            lock (_lockObject)
            {
                _intance._aplFiles.Clear();
                if (!Directory.Exists(AplFolder))
                {
                    result.Ok = false;
                    result.ProblemMessages.Add("Playout list folder not found: " + AplFolder);
                    return result;
                }
                foreach (string fileName in Directory.GetFiles(AplFolder, "*.apl"))
                {
                    try
                    {
                        _intance._aplFiles.Add(AplFile.Load(fileName));
                    }
                    catch (Exception e)
                    {
                        result.Ok = false;
                        result.ProblemMessages.Add("Can not load playout list " + fileName + ": " + e.Message);
                    }
                }
            }
            return result;
        }
    }

    public class AplFile
    {
        private readonly List<AplItem> _aplItems;

        private AplFile(string fileName, List<AplItem> aplItems)
        {
            FileName = fileName;
            _aplItems = aplItems;
        }

        public string FileName { get; private set; }

        public IEnumerable<AplItem> AplItems
        {
            get { return _aplItems; }
        }

        public static AplFile Load(string fileName)
        {
            var items = new List<AplItem>();
            Dictionary<string, string> values = null;
            foreach (string raw in File.ReadAllLines(fileName))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";"))
                    continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    items.Add(new AplItem(line.Substring(1, line.Length - 2), values));
                    continue;
                }
                int equals = line.IndexOf('=');
                if (values != null && equals > 0)
                    values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return new AplFile(fileName, items);
        }

        public void Save()
        {
            var lines = new List<string>();
            foreach (AplItem item in _aplItems)
            {
                lines.Add("[" + item.Section + "]");
                lines.AddRange(item.Values.Select(v => v.Key + "=" + v.Value));
            }
            File.WriteAllLines(FileName, lines);
        }
    }

    public class AplItem
    {
        internal AplItem(string section, Dictionary<string, string> values)
        {
            Section = section;
            Values = values;
        }

        internal string Section { get; private set; }

        internal Dictionary<string, string> Values { get; private set; }

        internal CondactorItem CondactorItem { get; set; }

        public int Globalid
        {
            get { return int.Parse(Get("Globalid") ?? "0"); }
        }

        public string SourcePath
        {
            get { return Get("SourcePath"); }
        }

        public string FilePath
        {
            get { return Get("FilePath"); }
            set { Values["FilePath"] = value; }
        }

        public bool Downloaded
        {
            get { return string.Equals(Get("Downloaded"), "True", StringComparison.OrdinalIgnoreCase); }
            set { Values["Downloaded"] = value.ToString(); }
        }

        private string Get(string key)
        {
            string value;
            return Values.TryGetValue(key, out value) ? value : null;
        }
    }

    /// <summary>
    /// The conductor (playout) row of an item.
    /// </summary>
    public class CondactorItem
    {
        private readonly AplItem _aplItem;

        internal CondactorItem(AplItem aplItem)
        {
            _aplItem = aplItem;
        }

        public bool Download { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// Writes the named columns (Download, FileName) to the row.
        /// </summary>
        public void UpdateValues(params string[] columns)
        {
            foreach (string column in columns)
            {
                if (column == "Download")
                    _aplItem.Values["Download"] = Download.ToString();
                else if (column == "FileName")
                    _aplItem.Values["FileName"] = FileName;
                else
                    throw new ArgumentException("Unknown conductor column: " + column, "columns");
            }
        }
    }

    public static class Helper
    {
        /// <summary>
        /// The item's conductor row, the same row on every call; it is read from the item's
        /// section on the first.
        /// </summary>
        public static CondactorItem GetCondactorItem(AplItem aplItem)
        {
            if (aplItem.CondactorItem == null)
            {
                string download, fileName;
                aplItem.Values.TryGetValue("Download", out download);
                aplItem.Values.TryGetValue("FileName", out fileName);
                aplItem.CondactorItem = new CondactorItem(aplItem)
                {
                    Download = string.Equals(download, "True", StringComparison.OrdinalIgnoreCase),
                    FileName = fileName
                };
            }
            return aplItem.CondactorItem;
        }
    }

    /// <summary>
    /// The automation's FTP server; null until the host sets it.
    /// </summary>
    public static class Condactor
    {
        public class FtpServerInfo
        {
            public Uri Host { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
        }

        public static FtpServerInfo FtpInfo { get; set; }
    }
}
