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

    /// <summary>
    /// Configuration interface of the output pin of the generic sample source filter (GSSF).
    /// </summary>
    [ComImport, Guid("CE50FFF9-1BA8-4788-8131-BDE7D4FFC27F"),
    InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IGenericSampleConfig
    {
        [PreserveSig]
        int SetMediaTypeFromBitmap(IntPtr bmi, long lFPS);

        [PreserveSig]
        int SetMediaType([In, MarshalAs(UnmanagedType.LPStruct)] AMMediaType amt);

        [PreserveSig]
        int SetMediaTypeEx([In, MarshalAs(UnmanagedType.LPStruct)] AMMediaType amt, int lBufferSize);

        [PreserveSig]
        int SetBitmapCB(IGenericSampleCB pfn);
    }

    /// <summary>
    /// The generic sample source filter (GSSF.ax), whose samples come from an IGenericSampleCB.
    /// </summary>
    [ComImport, Guid("6F7BCF72-D0C2-4449-BE0E-B12F580D056D")]
    class GenericSampleSourceFilter
    {
    }
}
