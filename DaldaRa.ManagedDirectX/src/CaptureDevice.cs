/*
 * Wraps a native DirectSound capture device and collects capture devices into one static list.
 * DSEnumProc turns each GUID, description and driver name it is handed into a DeviceInfo and
 * appends it. Both Dispose paths end in Release, the explicit one by way of Destroy.
 */
using System;
using DaldaRa;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DaldaRa.ManagedDirectX
{
    public partial class CaptureDevice : IDisposable
    {
        private unsafe IDirectSoundCapture* internalDevice;

        /// <summary>
        /// Shared by every instance. It must exist before DSEnumProc runs, because Add on a null
        /// list throws.
        /// </summary>
        private static List<DeviceInfo> deviceList;

        private unsafe delegate int CallBackDelegate(_GUID* lpGUID, char* lpszDesc, char* lpszDrvName, void* lpContext);
        /// <summary>
        /// The context pointer is ignored, so results reach callers only through deviceList.
        /// </summary>
        private unsafe static int DSEnumProc(_GUID* lpGUID, char* lpszDesc, char* lpszDrvName, void* lpContext)
        {
            DeviceInfo device = new DeviceInfo(lpGUID, lpszDesc, lpszDrvName);

            deviceList.Add(device);

            // A nonzero return asks the DirectSound enumerator to continue with the next device.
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
