using System;
using System.IO;
using GALROVEL.LOGGER.Starter;
using GALROVEL.LOGGER.StorageCom;

namespace Examples
{
    /// <summary>
    /// Does a COM host's part with the GALROVEL storage class and prints the line that was saved.
    /// </summary>
    static class StorageExample
    {
        public static void Run(string[] args)
        {
            IStorage storage = new Storage();
            const uint handle = 1;
            storage.CreateLogger(handle, 5, "ExamplePlayer", DateTime.Now, 42);
            storage.CreateLOG(handle, 1, 200, DateTime.Now);
            storage.AddField(handle, 1, "File", "song.wav");
            storage.AddField(handle, 2, "Action", "Play");
            storage.SaveLOG(handle);

            string logFile = Path.Combine(Path.GetDirectoryName(typeof(PStrater).Assembly.Location), "ExamplePlayer.log");
            string[] lines = File.ReadAllLines(logFile);
            Console.WriteLine("saved to " + logFile + ":");
            Console.WriteLine(lines[lines.Length - 1]);
        }
    }
}
