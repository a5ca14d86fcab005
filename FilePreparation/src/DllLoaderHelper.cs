/*
 * Lets assemblies the runtime cannot find be loaded from the folder of the assembly that asked for
 * them. Initialize hooks the resolve handler into the current AppDomain once; the handler builds
 * the file path from the requested name.
 */
using System;
using System.IO;
using System.Reflection;

namespace FilePreparation
{
    internal static class DllLoaderHelper
    {
        #region Methods (2) 

        // Public Methods (1) 

        public static void Initialize()
        {
            if(! _isLoaded)
            {
                // The _isLoaded flag keeps repeated calls from adding the handler twice, which
                // would run the lookup twice per failed load.
                AppDomain.CurrentDomain.AssemblyResolve += OnCurrentDomainOnAssemblyResolve;
                _isLoaded = true;
            }
        }

        // Private Methods (1) 

        private static Assembly OnCurrentDomainOnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // A load by name or a type lookup from a string has no requesting assembly to look
            // beside.
            if (args.RequestingAssembly == null)
                return null;
            var splitedName = args.Name.Split(',');
            var dllPath = Path.Combine(Path.GetDirectoryName(args.RequestingAssembly.Location), splitedName[0] + ".dll");
            if(File.Exists(dllPath))
            {
                return Assembly.LoadFrom(dllPath);
            }

            // Returning null leaves the load failing as it would without the handler.
            return null;
        }

        #endregion Methods 

        #region Fields (1) 

        private static bool _isLoaded = false;

        #endregion Fields 
    }
}
