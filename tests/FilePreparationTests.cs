using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using FilePreparation;
using FilePreparation.FileSystem;
using FilePreparation.ListProviding;
using AplFileManager;
using Xunit;
using XMLInfo = FilePreparation.FilePreparationManager.FileItemExtraInfo.XMLInfo;

namespace Tests
{
    public class FilePreparationTests
    {
        const string Fields = "<AhangSaz>a</AhangSaz><Halat>b</Halat><NoeMoosighi>c</NoeMoosighi><Mozoo>d</Mozoo>" +
                              "<NoeManba>e</NoeManba><onvan>f</onvan><AddreseArchive>g</AddreseArchive><Moddat>h</Moddat>" +
                              "<GhabeliatePakhsh>i</GhabeliatePakhsh><ID>j</ID>";

        [Theory]
        [InlineData("")]
        [InlineData("\n  ")]
        public void XmlInfoReadsAllTenArchiveFields(string whitespace)
        {
            string xml = "<Archive>" + whitespace + Fields.Replace("><", ">" + whitespace + "<") + whitespace + "</Archive>";
            string path = TestWav.WriteTemp(Encoding.UTF8.GetBytes(xml), ".xml");
            try
            {
                XMLInfo info = XMLInfo.Load(path);
                Assert.Equal(new[] { "a", "b", "c", "d", "e", "f", "g", "h", "i", "j" },
                    new[] { info.AhangSaz, info.Halat, info.NoeMoosighi, info.Mozoo, info.NoeManba, info.Onvan, info.AddreseArchive, info.Moddat, info.GhabeliatePakhsh, info.ID });
            }
            finally
            {
                File.Delete(path);
            }
            Assert.Null(XMLInfo.Load(path));
        }

        [Fact]
        public void GlobalSettingsAreWrittenWithDefaultsAndReadBack()
        {
            string path = Path.GetDirectoryName(typeof(GlobalSettings).Assembly.Location) + "\\FPSettings.xml";
            FieldInfo cache = typeof(GlobalSettings).GetField("_settings", BindingFlags.Static | BindingFlags.NonPublic);
            File.Delete(path);
            cache.SetValue(null, null);
            try
            {
                GlobalSettings settings = GlobalSettings.Instance;
                Assert.True(File.Exists(path));
                Assert.Contains("<ServerName>192.168.10.50</ServerName>", File.ReadAllText(path));
                Assert.Equal(10, settings.FileRemainDayAfterDownload);
                Assert.Equal(new[] { "wav" }, settings.LegitimateFileExtensions);

                settings.FileRemainDayAfterDownload = 3;
                settings.AutomationVersion = AutomationVersion.V3;
                settings.LegitimateFileExtensions = new List<string> { "mp3" };
                settings.Save();
                cache.SetValue(null, null);
                Assert.Equal(3, GlobalSettings.Instance.FileRemainDayAfterDownload);
                Assert.Equal(AutomationVersion.V3, GlobalSettings.Instance.AutomationVersion);
                // The lists read from the file are the file's lists.
                Assert.Equal(new[] { "mp3" }, GlobalSettings.Instance.LegitimateFileExtensions);
                Assert.Single(GlobalSettings.Instance.LegitimateAudioFormats);
            }
            finally
            {
                File.Delete(path);
                cache.SetValue(null, null);
            }
        }

        [Fact]
        public void NetworkPathServesItsStreamOverLoopback()
        {
            var content = new byte[5000];
            new Random(3).NextBytes(content);
            using (var networkPath = new NetworkPath(new MemoryStream(content)))
            {
                Assert.StartsWith("http://localhost:8080/", networkPath.ToString());
                using (var client = new WebClient())
                {
                    Assert.Equal(content, client.DownloadData(networkPath.Path));
                    Assert.Equal(content, client.DownloadData(networkPath.Path));
                    var error = Assert.Throws<WebException>(() => client.DownloadData("http://localhost:8080/nobody"));
                    Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
                }
            }
        }

        [Fact]
        public void ListLeavesOutAnItemNoPlugInResolves()
        {
            string folder = Path.Combine(Path.GetTempPath(), "apl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "list.apl"), "[Item]\nGlobalid=662\nSourcePath=nowhere://archive/a.wav\nFilePath=\nDownloaded=False\n");
            Environment.SetEnvironmentVariable("APL_FOLDER", folder);
            EventHandler<FileSystemLoginRequestEventArgs> login = (s, e) => e.Succeded = true;
            ListProvider.LoginRequest += login;
            Condactor.FtpInfo = new Condactor.FtpServerInfo { Host = new Uri("ftp://localhost/") };
            try
            {
                Assert.True(AplManager.Initialize().Ok);
                Assert.Empty(new ListProvider().GetLoadedItems());
            }
            finally
            {
                Condactor.FtpInfo = null;
                ListProvider.LoginRequest -= login;
                Environment.SetEnvironmentVariable("APL_FOLDER", null);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void InitializationResultMergesFailedStatus()
        {
            var combined = new FilePreparationInitializationResult();
            combined.Add(new FilePreparationInitializationResult());
            Assert.Equal(FilePreparationStatus.NoError, combined.FilePreparationStatus);

            var failed = new FilePreparationInitializationResult { Ok = false, FilePreparationStatus = FilePreparationStatus.FtpError };
            failed.ProblemMessages.Add("ftp");
            combined.Add(failed);
            Assert.False(combined.Ok);
            Assert.Equal(FilePreparationStatus.FtpError, combined.FilePreparationStatus);

            combined.Add(new FilePreparationInitializationResult { FilePreparationStatus = FilePreparationStatus.ServerError });
            Assert.Equal(FilePreparationStatus.MultipleError, combined.FilePreparationStatus);
        }
    }
}
