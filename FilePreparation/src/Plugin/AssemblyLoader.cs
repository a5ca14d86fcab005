/*
 * Loads a plug-in assembly together with every loadable assembly in its folder, and records them
 * by folder path. An AssemblyResolve handler uses that record: when an assembly loaded from a
 * recorded folder asks for a dependency the runtime can't find, it is served from the same
 * folder's list. UnloadAssembly only changes this bookkeeping; the assemblies stay loaded in the
 * AppDomain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace FilePreparation.Plugin
{
    public static class AssemblyLoader
    {
        private static readonly Dictionary<string, AssemblyDirectoryInfo> _assemblyDirectoryInfos =
            new Dictionary<string, AssemblyDirectoryInfo>();

        private static List<Assembly> _requestedAssemblies = new List<Assembly>();

        static AssemblyLoader()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>{
                                                       
                // Returns null when the requesting assembly is unknown or its folder was never
                // recorded, so the runtime goes on with its normal failure.
                if (args.RequestingAssembly == null)
                    return null;
                var path = Path.GetDirectoryName(args.RequestingAssembly.Location);
                if (!_assemblyDirectoryInfos.ContainsKey(path))
                    return null;

                // The match uses the full display name that Assembly.ToString returns, so version,
                // culture and key must all agree.
                var result =
                    _assemblyDirectoryInfos[path].Assemblies.FirstOrDefault(
                        assembly => assembly.ToString().Equals(args.Name));
                return result;
            };
        }


        public static Assembly LoadAssembly(string path)
        {
            var loadAssembly = Assembly.LoadFile(path);

            var dir = Path.GetDirectoryName(path);

            // Loading the same location again first drops its earlier entry, so each location is
            // listed only once.
            var requestedAssembly = _requestedAssemblies.FirstOrDefault(assembly => assembly.Location.Equals(loadAssembly.Location));
            if (requestedAssembly != null)
            {
                UnloadAssembly(requestedAssembly);
            }
            _requestedAssemblies.Add(loadAssembly);


            // Every file in the folder is tried, and files that fail to load as assemblies are
            // silently dropped. The folder's list is then replaced, not merged.
            var assemblies =
                Directory.GetFiles(dir).Select(s =>
                                               {
                                                   try
                                                   {
                                                       return Assembly.LoadFile(s);
                                                   }
                                                   catch (System.Exception)
                                                   {

                                                       return null;
                                                   }
                                               }).Where(assembly => assembly != null).ToList();


            if (_assemblyDirectoryInfos.ContainsKey(dir))
            {
                _assemblyDirectoryInfos[dir].Assemblies = assemblies;
            }
            else
            {
                _assemblyDirectoryInfos.Add(dir, new AssemblyDirectoryInfo {Assemblies = assemblies, Path = dir});
            }
            return loadAssembly;
        }

        public static void UnloadAssembly(Assembly assembly)
        {
            var path = Path.GetDirectoryName(assembly.Location);
            var requestedInPath =
                _requestedAssemblies.Where(requested => path.Equals(Path.GetDirectoryName(requested.Location))).ToList();
            // The folder record is removed only when this is the last requested assembly from that
            // folder; otherwise the other plug-ins there still need it.
            if (requestedInPath.Count == 1 && _assemblyDirectoryInfos.ContainsKey(path))
            {
                _assemblyDirectoryInfos.Remove(path);
            }
            _requestedAssemblies.Remove(assembly);

        }

        private class AssemblyDirectoryInfo
        {
            public string Path { get; set; }
            public List<Assembly> Assemblies { get; set; }
        }
    }
}
