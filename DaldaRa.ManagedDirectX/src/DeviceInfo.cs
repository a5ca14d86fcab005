using System;

namespace DaldaRa.ManagedDirectX
{
    /// <summary>
    /// A DirectSound device as the enumeration reports it. The primary device has no GUID and
    /// gets Guid.Empty.
    /// </summary>
    public class DeviceInfo
    {
        internal unsafe DeviceInfo(_GUID* lpGUID, char* desc, char* drvName)
        {
            Guid = lpGUID == null ? Guid.Empty : *(Guid*)lpGUID;
            Description = new string(desc);
            DriverName = new string(drvName);
        }

        public Guid Guid { get; private set; }

        public string Description { get; private set; }

        public string DriverName { get; private set; }
    }
}
