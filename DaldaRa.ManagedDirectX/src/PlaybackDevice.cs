/*
 * Wraps a native DirectSound8 playback device and collects playback devices into one static list.
 * DSEnumProc converts each enumerated GUID, description and driver name into a DeviceInfo and
 * appends it. Explicit disposal runs Destroy, which calls Release, while the non-disposing path
 * calls Release directly.
 */
using System;
using DaldaRa;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DaldaRa.ManagedDirectX
{
    public partial class PlaybackDevice : IDisposable
    {
        private unsafe IDirectSound8* internalDevice;

        /// <summary>
        /// Static, so every enumeration run appends to the same list; it must be non-null when
        /// callbacks arrive.
        /// </summary>
        private static List<DeviceInfo> deviceList;

        private unsafe delegate int CallBackDelegate(_GUID* lpGUID, char* lpszDesc, char* lpszDrvName, void* lpContext);
        /// <summary>
        /// Matches CallBackDelegate's signature and ignores lpContext.
        /// </summary>
        private unsafe static int DSEnumProc(_GUID* lpGUID, char* lpszDesc, char* lpszDrvName, void* lpContext)
        {
            DeviceInfo device = new DeviceInfo(lpGUID, lpszDesc, lpszDrvName);

            deviceList.Add(device);

            // Returning 1 keeps the DirectSound enumeration going, so every device gets listed.
            return 1;
        }

        #region IDisposable Members

        private void Destroy()
        {
            Release();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Destroy();
            }
            else
            {
                Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
