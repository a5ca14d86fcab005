/*
 * Tests drive Storage through IStorage in the order CreateLogger, CreateLOG, AddField, SaveLOG,
 * all keyed by one integer handle. The first test checks the single tab-separated line that
 * SaveLOG appends to a file named after the program, beside the assembly holding PStrater. The
 * second test checks that a handle can be created only once and that unknown handles throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GALROVEL.LOGGER.Starter;
using GALROVEL.LOGGER.StorageCom;
using Xunit;

namespace Tests
{
    public class StorageTests
    {
        [Fact]
        public void SaveLogAppendsOneLineToTheProgramLogFile()
        {
            // The Guid suffix gives each run its own log file, so lines left by an earlier run
            // cannot be read back.
            string program = "StorageTest" + Guid.NewGuid().ToString("N");
            string logFile = Path.Combine(Path.GetDirectoryName(typeof(PStrater).Assembly.Location), program + ".log");
            IStorage storage = new Storage();
            var date = new DateTime(2020, 5, 6, 7, 8, 9);

            try
            {
                Assert.Equal(1, storage.CreateLogger(7, 12, program, date, 99));
                Assert.Equal(1, storage.CreateLOG(7, 3, 44, date));
                Assert.Equal(1, storage.AddField(7, 1, "File", "a.wav"));
                Assert.Equal(1, storage.AddField(7, 2, "User", "admin"));
                Assert.Equal(1, storage.SaveLOG(7));

                string[] lines = File.ReadAllLines(logFile);
                // The expected line is the date as yyyy-MM-dd HH:mm:ss, then 12, the program, 99,
                // then CreateLOG's 3 and 44, then each field as name=value.
                Assert.Equal(new[] { "2020-05-06 07:08:09\t12\t" + program + "\t99\t3\t44\tFile=a.wav\tUser=admin" }, lines);
            }
            finally
            {
                // Deleting in finally removes the log file even when an assertion fails.
                File.Delete(logFile);
            }
        }

        [Fact]
        public void HandleMustBeCreatedOnce()
        {
            IStorage storage = new Storage();
            storage.CreateLogger(1, 1, "StorageTestHandles", DateTime.Now, 1);

            // Reusing handle 1 throws ArgumentException, while handle 2 was never created, so both
            // calls on it throw KeyNotFoundException.
            Assert.Throws<ArgumentException>(() => storage.CreateLogger(1, 1, "StorageTestHandles", DateTime.Now, 1));
            Assert.Throws<KeyNotFoundException>(() => storage.CreateLOG(2, 1, 1, DateTime.Now));
            Assert.Throws<KeyNotFoundException>(() => storage.SaveLOG(2));
        }
    }
}
