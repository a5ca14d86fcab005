using System;
using System.Runtime.InteropServices;
using DirectShowLib;

namespace DaldaRa
{
    // Define the callback duties
    [Guid("33B9EE57-1067-45fa-B12D-C37517F09FC0"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IGenericSampleCB
    {
        /// <summary>
        /// PreserveSig returns the HRESULT directly instead of throwing on failure.
        /// </summary>
        [PreserveSig]
        int SampleCallback(IMediaSample pSample);
    }
}
