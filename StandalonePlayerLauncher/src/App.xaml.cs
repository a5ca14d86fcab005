/*
 * Reads the single command-line argument into a static media path that MainWindow reads; any other
 * argument count shows an error and shuts the application down.
 */
using System.Windows;

namespace StandalonePlayerLauncher
{
    public partial class App : Application
    {
        /// <summary>
        /// Set only in Application_Startup, and only when exactly one argument was given.
        /// </summary>
        public static string MediaPath { get; private set; }

        void Application_Startup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length != 1)
            {
                MessageBox.Show("Invalid Input Parameters", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                Application.Current.Shutdown();
                return;
            }

            // Stays null if the argument check failed, and the window then loads nothing.
            MediaPath = e.Args[0];
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
        }
    }
}
