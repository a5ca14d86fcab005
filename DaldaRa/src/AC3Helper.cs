/*
 * Creates and configures an AC3 DirectShow filter through COM. The filter is instantiated from the
 * Ac3Guid class id and then given a configuration whose settings come from an XML resource
 * embedded in the assembly. CreateDefaultFilter runs these steps in order, and IsRegistered checks
 * availability by creating an instance and releasing it at once.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.IO;
using DirectShowLib;

namespace DaldaRa
{
    internal static class AC3Helper
    {
        /// <summary>
        /// Class id that CreateNewFilter uses to look up and instantiate the COM filter.
        /// </summary>
        public static readonly System.Guid Ac3Guid
            = new System.Guid("A753A1EC-973E-4718-AF8E-A3F554D45C45");
            
        public static readonly System.Guid OriginalAC3GUID
            = new System.Guid("A753A1EC-973E-4718-AF8E-A3F554D45C44");

        public static IBaseFilter CreateDefaultFilter()
        {
            var filter = CreateNewFilter();

            if (filter == null)
                return null;

            ConfigureFilter(filter, GetDefaultConfig());

            return filter;
        }

        /// <summary>
        /// Every exception is swallowed, so this returns null instead of throwing when the class is
        /// not registered or creation fails.
        /// </summary>
        public static IBaseFilter CreateNewFilter()
        {
            try
            {
                Type comType = Type.GetTypeFromCLSID(Ac3Guid);
                IBaseFilter filter = (IBaseFilter)Activator.CreateInstance(comType);

                return filter;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The filter must implement IAC3Filter, or the cast throws InvalidCastException.
        /// </summary>
        public static void ConfigureFilter(IBaseFilter ac3Filter, AC3Config config)
        {
            ((IAC3Filter)ac3Filter).configure(config);
        }

        public static AC3Config GetDefaultConfig()
        {
            var config = new AC3Config();

            config.SetSettingsByXml(GetDefaultConfigXML());

            return config;
        }

        public static string GetDefaultConfigXML()
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("DaldaRa.DefaultAC3Config.xml"))
            {
                var sr = new StreamReader(stream);

                return sr.ReadToEnd();
            }
        }

        public static bool IsRegistered()
        {
            object filter = CreateNewFilter();

            if (filter != null)
            {
                Marshal.ReleaseComObject(filter);
                return true;
            }

            return false;
        }
    }
}
