/*
 * Finds another running process named Player, resolves the command-line path to an mp3 or wav file
 * according to the saved file-type priority, and plays it through _pvpMain.PreviewPlayer. Only
 * after a successful load and play is the other Player process killed. A file counts as existing
 * when a media parser chosen by its extension can open it. An exception during construction shows
 * an error and kills this process. Closing the window also kills the process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using DaldaRa;

namespace StandalonePlayerLauncher
{
    public partial class MainWindow
    {
        private Process _oldproc;

        public string MediaPathName { get; set; }

        public MainWindow()
        {
            try
            {
                InitializeComponent();
                DataContext = this;
                _pvpMain.Initialize();
                // Runs after _pvpMain.Initialize, so the player is ready before Load and Play.
                SetPlayerByCommandLineArguments(App.MediaPath);

            }
            catch (Exception)
            {
                MessageBox.Show("Invalid file format.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                Process.GetCurrentProcess().Kill();
            }
        }

        public void SetPlayerByCommandLineArguments(string commandLineArguments)
        {

            Process[] processes = Process.GetProcesses();

            foreach (Process p in processes)
            {
                // Keeps the first process named Player other than this one, then stops searching.
                if (p.ProcessName.Equals("Player") && Process.GetCurrentProcess().Id != p.Id)
                {
                    try
                    {
                        _oldproc = p;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    break;
                }
            }

            // With no single argument the startup has already said so and shuts down.
            if (string.IsNullOrEmpty(commandLineArguments))
            {
                return;
            }

            string path = GetPath(commandLineArguments);

            // Empty means neither fallback file opened and null means an unknown priority, so the
            // raw argument is shown instead of a resolved path.
            if (string.IsNullOrEmpty(path))
            {
                MessageBox.Show(this, string.Format("عدم توانایی در دسترسی به فایل \r\n {0}", App.MediaPath), "اشکال در دسترسی", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // The AsInput, WaveOnly and Mp3Only paths come back unchecked, so they are checked
            // here.
            if (!Exists(path))
            {
                MessageBox.Show(this, string.Format("عدم توانایی در دسترسی به فایل \r\n {0}", path), "اشکال در دسترسی", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            MediaPathName = path;

            _pvpMain.PreviewPlayer.Load(path);
            _pvpMain.PreviewPlayer.Play();

            // On every earlier return the other Player process is left running.
            if (_oldproc != null)
            {
                _oldproc.Kill();
            }
        }

        string GetPath(string arguments)
        {
            if (arguments.Length == 0)
            {
                return null;
            }

            // Replace swaps every occurrence in the lowered path. For example,
            // "D:\Audio\Track.MP3" becomes "d:\audio\track.mp3", with a wav candidate of
            // "d:\audio\track.wav".
            string newArgument = arguments.Replace(@"/\", "/").ToLower();
            string newMp3Path = newArgument.Replace(@".wav", @".mp3");
            string newWavPath = newArgument.Replace(@".mp3", @".wav");

            switch (Setting.Settings.FileTypePriority)
            {
                case Setting.FileTypePriorityCollection.AsInput:
                    return newArgument;

                case Setting.FileTypePriorityCollection.WaveOnly:
                    return newWavPath;

                case Setting.FileTypePriorityCollection.Mp3Only:
                    return newMp3Path;

                // Each candidate is opened through Exists, and an empty string is returned when
                // neither opens.
                case Setting.FileTypePriorityCollection.Mp3ThenWave:
                    if (Exists(newMp3Path))
                    {
                        return newMp3Path;
                    }
                    if (Exists(newWavPath))
                    {
                        return newWavPath;
                    }
                    return string.Empty;

                case Setting.FileTypePriorityCollection.WaveThenMp3:
                    if (Exists(newWavPath))
                    {
                        return newWavPath;
                    }
                    if (Exists(newMp3Path))
                    {
                        return newMp3Path;
                    }
                    return string.Empty;

                default:
                    return null;
            }
        }

        bool Exists(string path)
        {
            try
            {
                // Passes the extension without its dot. A path with no extension makes Remove
                // throw, so the method returns false.
                IMediaParser mediaParser = MediaParserProvider.GetParser(Path.GetExtension(path).Remove(0, 1));
                bool opened = mediaParser.OpenMedia(new MediaUri(path));
                // Reads the sample stream and discards it, so any exception raised while getting
                // it also yields false.
                _ = mediaParser.WavSampleStream;
                mediaParser.CloseMedia();
                return opened;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = false;
            // Ends the process outright instead of a normal application shutdown.
            Process.GetCurrentProcess().Kill();
        }

    }
}
