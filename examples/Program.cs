/*
 * Dispatches the command line to one example, chosen by the first argument from a name-to-method
 * table.
 */
using System;
using System.Collections.Generic;

namespace Examples
{
    /// <summary>
    /// Runs one example by name: mono Examples.exe [example] [arguments].
    /// </summary>
    static class Program
    {
        static readonly Dictionary<string, Action<string[]>> examples = new Dictionary<string, Action<string[]>>
        {
            { "registerable", RegisterableExample.Run },
            { "storage", StorageExample.Run },
            { "play", PlayExample.Run },
            { "xmlinfo", XmlInfoExample.Run },
        };

        static int Main(string[] args)
        {
            Action<string[]> example;
            if (args.Length == 0 || !examples.TryGetValue(args[0], out example))
            {
                // A missing or unknown name prints the table's keys and exits with code 1.
                Console.WriteLine("usage: Examples.exe <" + string.Join("|", examples.Keys) + "> [arguments]");
                return 1;
            }
            // Drops the example name so each example gets its own arguments from index 0; e.g.
            // "play song.wav asio" passes {song.wav, asio}.
            string[] rest = new string[args.Length - 1];
            Array.Copy(args, 1, rest, 0, rest.Length);
            example(rest);
            return 0;
        }
    }
}
