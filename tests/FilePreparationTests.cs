/*
 * Exercises the file-preparation side: the archive XML reader, the GlobalSettings file and its
 * static cache, the loopback HTTP server in NetworkPath, and the plug-in assembly resolvers. It
 * also covers FastDownloader's finish, error and cancel paths, ListProvider's FTP login and
 * plug-in lookup, and how initialization results merge. Tests that touch static state (the
 * settings cache, Condactor.FtpInfo, the LoginRequest event, APL_FOLDER) set it up themselves and
 * undo it in finally, so later tests see none of it. TestStream supplies an endless source or a
 * blocking or failing sink, so the downloader can be stopped at chosen points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using FilePreparation;
using FilePreparation.Downloader;
using FilePreparation.FileSystem;
using FilePreparation.ListProviding;
using FilePreparation.Plugin;
using AplFileManager;
using Xunit;
using XMLInfo = FilePreparation.FilePreparationManager.FileItemExtraInfo.XMLInfo;

namespace Tests
{
    public class FilePreparationTests
    {
        /// <summary>
        /// Ten archive elements with the single-letter values a to j, in the order the XML test
        /// checks them.
        /// </summary>
        const string Fields = "<AhangSaz>a</AhangSaz><Halat>b</Halat><NoeMoosighi>c</NoeMoosighi><Mozoo>d</Mozoo>" +
                              "<NoeManba>e</NoeManba><onvan>f</onvan><AddreseArchive>g</AddreseArchive><Moddat>h</Moddat>" +
                              "<GhabeliatePakhsh>i</GhabeliatePakhsh><ID>j</ID>";

        [Theory]
        [InlineData("")]
        [InlineData("\n  ")]
        public void XmlInfoReadsAllTenArchiveFields(string whitespace)
        {
            // Replace puts the whitespace between every pair of adjacent elements, and it is also
            // added after the opening Archive tag and before the closing one. The empty case packs
            // the elements together; the other case indents them on new lines.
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
            // Loading a path that no longer exists gives null rather than an exception.
            Assert.Null(XMLInfo.Load(path));
        }

        [Fact]
        public void GlobalSettingsAreWrittenWithDefaultsAndReadBack()
        {
            // The settings file sits beside the assembly that holds GlobalSettings.
            string path = Path.GetDirectoryName(typeof(GlobalSettings).Assembly.Location) + "\\FPSettings.xml";
            // The private static _settings field caches the loaded instance; setting it to null
            // makes Instance read or create the file again.
            FieldInfo cache = typeof(GlobalSettings).GetField("_settings", BindingFlags.Static | BindingFlags.NonPublic);
            // Deleting the file first makes Instance start from defaults and write them out.
            File.Delete(path);
            cache.SetValue(null, null);
            try
            {
                GlobalSettings settings = GlobalSettings.Instance;
                Assert.True(File.Exists(path));
                // The default server name is in the written file, and the defaults keep files 10
                // days and allow only the wav extension.
                Assert.Contains("<ServerName>192.168.10.50</ServerName>", File.ReadAllText(path));
                Assert.Equal(10, settings.FileRemainDayAfterDownload);
                Assert.Equal(new[] { "wav" }, settings.LegitimateFileExtensions);

                settings.FileRemainDayAfterDownload = 3;
                settings.AutomationVersion = AutomationVersion.V3;
                settings.LegitimateFileExtensions = new List<string> { "mp3" };
                settings.Save();
                // Clearing the cache again makes the reads below come from the saved file rather
                // than from the object in memory.
                cache.SetValue(null, null);
                Assert.Equal(3, GlobalSettings.Instance.FileRemainDayAfterDownload);
                Assert.Equal(AutomationVersion.V3, GlobalSettings.Instance.AutomationVersion);
                // The lists read from the file are the file's lists.
                Assert.Equal(new[] { "mp3" }, GlobalSettings.Instance.LegitimateFileExtensions);
                // Exactly one audio format comes back from the file.
                Assert.Single(GlobalSettings.Instance.LegitimateAudioFormats);
            }
            finally
            {
                // Removed and uncached in finally, so no other test reads these changed settings.
                File.Delete(path);
                cache.SetValue(null, null);
            }
        }

        [Fact]
        public void NetworkPathServesItsStreamOverLoopback()
        {
            // 5000 random bytes from a fixed seed.
            var content = new byte[5000];
            new Random(3).NextBytes(content);
            using (var networkPath = new NetworkPath(new MemoryStream(content)))
            {
                // The served path is on the local host at port 8080.
                Assert.StartsWith("http://localhost:8080/", networkPath.ToString());
                using (var client = new WebClient())
                {
                    Assert.Equal(content, client.DownloadData(networkPath.Path));
                    // A second download of the same path gets the same bytes, so one NetworkPath
                    // serves repeated requests.
                    Assert.Equal(content, client.DownloadData(networkPath.Path));
                    // Any other path gets 404, read from the HttpWebResponse carried by the
                    // WebException.
                    var error = Assert.Throws<WebException>(() => client.DownloadData("http://localhost:8080/nobody"));
                    Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)error.Response).StatusCode);
                }
            }
        }

        [Fact]
        public void NetworkPathServesClientsAtOnce()
        {
            // 4 << 20 is 4194304 bytes, 4 MiB, so one response spans many reads.
            var content = new byte[4 << 20];
            new Random(5).NextBytes(content);
            using (var networkPath = new NetworkPath(new MemoryStream(content)))
            {
                // The first client reads a little and waits while a second one takes the whole file.
                var request = (HttpWebRequest)WebRequest.Create(networkPath.Path);
                using (var response = request.GetResponse())
                using (var first = response.GetResponseStream())
                {
                    var head = new byte[65536];
                    int got = 0;
                    // Read may return fewer bytes than asked for, so the loop keeps reading until
                    // all 65536 are in.
                    while (got < head.Length)
                        got += first.Read(head, got, head.Length - got);
                    // The first response is left open and idle while the second client runs.
                    Thread.Sleep(300);
                    using (var client = new WebClient())
                        Assert.Equal(content, client.DownloadData(networkPath.Path));
                    var rest = new MemoryStream();
                    rest.Write(head, 0, head.Length);
                    // The first client then reads the rest, and head plus rest must be the whole
                    // content, so the two responses did not share a read position.
                    first.CopyTo(rest);
                    Assert.Equal(content, rest.ToArray());
                }
            }
        }

        [Fact]
        public void ResolversPassOverALoadWithNoRequestingAssembly()
        {
            // The plug-in manager and the plug-in assembly loader each add a resolver.
            FilePreparationManager.PluginManager.Initialize();
            AssemblyLoader.UnloadAssembly(typeof(AssemblyLoader).Assembly);
            // A load by a name that nothing resolves must end in FileNotFoundException; a plain
            // Assembly.Load gives the resolvers no requesting assembly, and they must let the load
            // fall through.
            Assert.Throws<FileNotFoundException>(() => Assembly.Load("NoSuchPlugIn"));
        }

        [Fact]
        public void FastDownloaderFinishesOnlyACopyThatWasWholeAndStopsOnCancel()
        {
            // 150000 random bytes; the copy must finish within 5 s and match byte for byte.
            var content = new byte[150000];
            new Random(7).NextBytes(content);
            var copy = new MemoryStream();
            var finished = new ManualResetEvent(false);
            var downloader = new FastDownloader(new MemoryStream(content), copy);
            downloader.Finished += (s, e) => finished.Set();
            downloader.Start();
            Assert.True(finished.WaitOne(5000));
            Assert.Equal(content, copy.ToArray());

            // A failed write of the last block is an error, not a finished copy.
            finished.Reset();
            var errored = new ManualResetEvent(false);
            // A 100-byte source, and a sink that waits 300 ms and then throws IOException on every
            // write.
            downloader = new FastDownloader(new MemoryStream(content, 0, 100), new TestStream(null, () => { Thread.Sleep(300); throw new IOException("disk full"); }));
            downloader.Finished += (s, e) => finished.Set();
            downloader.Errored += (s, e) => errored.Set();
            downloader.Start();
            Assert.True(errored.WaitOne(5000));
            // After Errored, Finished must not follow within half a second.
            Assert.False(finished.WaitOne(500));

            // Cancel while paused.
            var canceled = new ManualResetEvent(false);
            downloader = new FastDownloader(new MemoryStream(content), new MemoryStream());
            downloader.Canceled += (s, e) => canceled.Set();
            // Paused before Start, so Cancel arrives while the copy is held paused.
            downloader.Pause();
            downloader.Start();
            Thread.Sleep(300);
            downloader.Cancel();
            Assert.True(canceled.WaitOne(5000));

            // Cancel while the queue is full and the writer is held in a write.
            canceled.Reset();
            int reads = 0;
            var gate = new ManualResetEvent(false);
            // The source never ends and counts its reads; the sink blocks every write until the
            // gate is set, so reads pile up behind the first write.
            downloader = new FastDownloader(new TestStream(() => Interlocked.Increment(ref reads), null), new TestStream(null, () => gate.WaitOne()));
            downloader.Canceled += (s, e) => canceled.Set();
            downloader.Start();
            // More than 1000 reads shows the reader ran ahead while the writer was held.
            Assert.True(TestWav.WaitFor(() => reads > 1000, 10000));
            Thread.Sleep(300);
            // Cancel comes while the writer is still blocked, and only then is the gate opened, so
            // Canceled must be raised once the held write returns.
            downloader.Cancel();
            gate.Set();
            Assert.True(canceled.WaitOne(5000));
        }

        [Fact]
        public void ListAsksForTheFtpLoginAgainAfterAFailedOne()
        {
            int requests = 0;
            // The handler never sets Succeded, so each login request fails.
            EventHandler<FileSystemLoginRequestEventArgs> login = (s, e) => requests++;
            ListProvider.LoginRequest += login;
            // FtpInfo is static, so it is reset to null in finally together with removing the
            // handler.
            Condactor.FtpInfo = new Condactor.FtpServerInfo { Host = new Uri("ftp://localhost/") };
            try
            {
                var provider = new ListProvider();
                Assert.Empty(provider.GetLoadedItems());
                // The second call asks for the login again instead of remembering the failure, so
                // the count is 2 and both lists are empty.
                Assert.Empty(provider.GetLoadedItems());
                Assert.Equal(2, requests);
            }
            finally
            {
                Condactor.FtpInfo = null;
                ListProvider.LoginRequest -= login;
            }
        }

        [Fact]
        public void ListLeavesOutAnItemNoPlugInResolves()
        {
            string folder = Path.Combine(Path.GetTempPath(), "apl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // One item whose source path uses a scheme no plug-in handles.
            File.WriteAllText(Path.Combine(folder, "list.apl"), "[Item]\nGlobalid=662\nSourcePath=nowhere://archive/a.wav\nFilePath=\nDownloaded=False\n");
            // APL_FOLDER points AplManager at this folder; it is cleared in finally.
            Environment.SetEnvironmentVariable("APL_FOLDER", folder);
            // This handler accepts every login, so the list gets past FTP.
            EventHandler<FileSystemLoginRequestEventArgs> login = (s, e) => e.Succeded = true;
            ListProvider.LoginRequest += login;
            Condactor.FtpInfo = new Condactor.FtpServerInfo { Host = new Uri("ftp://localhost/") };
            try
            {
                Assert.True(AplManager.Initialize().Ok);
                // The item loads into AplManager, yet the list leaves it out.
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
            // Merging a default result into a default result keeps NoError.
            Assert.Equal(FilePreparationStatus.NoError, combined.FilePreparationStatus);

            var failed = new FilePreparationInitializationResult { Ok = false, FilePreparationStatus = FilePreparationStatus.FtpError };
            failed.ProblemMessages.Add("ftp");
            // A failed result makes Ok false and passes on its status.
            combined.Add(failed);
            Assert.False(combined.Ok);
            Assert.Equal(FilePreparationStatus.FtpError, combined.FilePreparationStatus);

            combined.Add(new FilePreparationInitializationResult { FilePreparationStatus = FilePreparationStatus.ServerError });
            // A second, different error status makes the merged status MultipleError.
            Assert.Equal(FilePreparationStatus.MultipleError, combined.FilePreparationStatus);
        }

        /// <summary>
        /// An endless source or a sink whose reads and writes call the given actions, for the copy
        /// tests.
        /// </summary>
        class TestStream : Stream
        {
            /// <summary>
            /// Called on each Read; it may be null for a stream used only as a sink.
            /// </summary>
            readonly Action onRead;
            /// <summary>
            /// Called on each Write; it may be null for a stream used only as a source.
            /// </summary>
            readonly Action onWrite;

            public TestStream(Action onRead, Action onWrite)
            {
                this.onRead = onRead;
                this.onWrite = onWrite;
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            /// <summary>
            /// Reports the largest possible length, since reads never end.
            /// </summary>
            public override long Length { get { return long.MaxValue; } }
            public override long Position { get; set; }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }

            public override int Read(byte[] buffer, int offset, int count)
            {
                this.onRead();
                // The buffer is left untouched and the full count is reported, so a reader never
                // sees the end of the stream.
                return count;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // Throws, blocks or returns as onWrite does; the bytes themselves are dropped.
                this.onWrite();
            }
        }
    }
}
