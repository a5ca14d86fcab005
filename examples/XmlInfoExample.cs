using System;
using FilePreparation;

namespace Examples
{
    /// <summary>
    /// Prints the archive fields of the .xml sidecar file given as argument.
    /// </summary>
    static class XmlInfoExample
    {
        public static void Run(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Examples.exe xmlinfo <file.xml>");
                return;
            }
            var info = FilePreparationManager.FileItemExtraInfo.XMLInfo.Load(args[0]);
            Console.WriteLine(info == null ? "cannot read " + args[0] : info.ToString());
        }
    }
}
