// Stand-in for the DirectShowLib interop package, which the package registry does not serve.
// COM interop declarations only, written from the Windows SDK's interface definitions (strmif.h,
// control.h, qedit.h, uuids.h): IIDs, CLSIDs and vtable order, for the members the project calls.
// DirectShow itself is a Windows component; under Mono creating any of these COM classes fails.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public enum PinDirection
    {
        Input,
        Output
    }

    public enum FilterState
    {
        Stopped,
        Paused,
        Running
    }

    public enum EventCode
    {
        Complete = 0x01,
        UserAbort = 0x02,
        ErrorAbort = 0x03
    }

    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        [MarshalAs(UnmanagedType.Bool)]
        public bool fixedSizeSamples;
        [MarshalAs(UnmanagedType.Bool)]
        public bool temporalCompression;
        public int sampleSize;
        public Guid formatType;
        public IntPtr unkPtr;
        public int formatSize;
        public IntPtr formatPtr;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public class WaveFormatEx
    {
        public short wFormatTag;
        public short nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public short nBlockAlign;
        public short wBitsPerSample;
        public short cbSize;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FilterInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string achName;
        [MarshalAs(UnmanagedType.Interface)]
        public IFilterGraph pGraph;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PinInfo
    {
        [MarshalAs(UnmanagedType.Interface)]
        public IBaseFilter filter;
        public PinDirection dir;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string name;
    }

    /// <summary>
    /// An empty interface here, while DirectShowLib declares GetTime, AdviseTime, AdvisePeriodic
    /// and Unadvise on it.
    /// </summary>
    [ComImport, Guid("56a86897-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IReferenceClock
    {
    }

    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseFilter
    {
        // IPersist
        [PreserveSig] int GetClassID(out Guid pClassID);
        // IMediaFilter
        [PreserveSig] int Stop();
        [PreserveSig] int Pause();
        [PreserveSig] int Run(long tStart);
        [PreserveSig] int GetState(int dwMilliSecsTimeout, out FilterState filtState);
        [PreserveSig] int SetSyncSource(IReferenceClock pClock);
        [PreserveSig] int GetSyncSource(out IReferenceClock pClock);
        // IBaseFilter
        [PreserveSig] int EnumPins(out IEnumPins ppEnum);
        [PreserveSig] int FindPin([MarshalAs(UnmanagedType.LPWStr)] string Id, out IPin ppPin);
        [PreserveSig] int QueryFilterInfo(out FilterInfo pInfo);
        [PreserveSig] int JoinFilterGraph(IFilterGraph pGraph, [MarshalAs(UnmanagedType.LPWStr)] string pName);
        [PreserveSig] int QueryVendorInfo([MarshalAs(UnmanagedType.LPWStr)] out string pVendorInfo);
    }

    /// <summary>
    /// Ends at EnumMediaTypes. DirectShowLib goes on with QueryInternalConnections, EndOfStream,
    /// BeginFlush, EndFlush and NewSegment.
    /// </summary>
    [ComImport, Guid("56a86891-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPin
    {
        [PreserveSig] int Connect(IPin pReceivePin, [In] AMMediaType pmt);
        [PreserveSig] int ReceiveConnection(IPin pReceivePin, [In] AMMediaType pmt);
        [PreserveSig] int Disconnect();
        [PreserveSig] int ConnectedTo(out IPin ppPin);
        [PreserveSig] int ConnectionMediaType([Out] AMMediaType pmt);
        [PreserveSig] int QueryPinInfo(out PinInfo pInfo);
        [PreserveSig] int QueryDirection(out PinDirection pPinDir);
        [PreserveSig] int QueryId([MarshalAs(UnmanagedType.LPWStr)] out string Id);
        [PreserveSig] int QueryAccept([In] AMMediaType pmt);
        [PreserveSig] int EnumMediaTypes(out IEnumMediaTypes ppEnum);
    }

    /// <summary>
    /// Declares Next only. DirectShowLib also declares Skip, Reset and Clone, and the same holds
    /// for the other enumerators here.
    /// </summary>
    [ComImport, Guid("56a86892-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumPins
    {
        [PreserveSig] int Next(int cPins, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IPin[] ppPins, IntPtr pcFetched);
    }

    [ComImport, Guid("56a86893-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumFilters
    {
        [PreserveSig] int Next(int cFilters, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IBaseFilter[] ppFilter, IntPtr pcFetched);
    }

    [ComImport, Guid("89c31040-846b-11ce-97d3-00aa0055595a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumMediaTypes
    {
        [PreserveSig] int Next(int cMediaTypes, [Out, MarshalAs(UnmanagedType.CustomMarshaler, MarshalTypeRef = typeof(MediaTypeArrayMarshaler), SizeParamIndex = 0)] AMMediaType[] ppMediaTypes, IntPtr pcFetched);
    }

    [ComImport, Guid("56a8689f-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFilterGraph
    {
        [PreserveSig] int AddFilter(IBaseFilter pFilter, [MarshalAs(UnmanagedType.LPWStr)] string pName);
        [PreserveSig] int RemoveFilter(IBaseFilter pFilter);
        [PreserveSig] int EnumFilters(out IEnumFilters ppEnum);
        [PreserveSig] int FindFilterByName([MarshalAs(UnmanagedType.LPWStr)] string pName, out IBaseFilter ppFilter);
        [PreserveSig] int ConnectDirect(IPin ppinOut, IPin ppinIn, [In] AMMediaType pmt);
        [PreserveSig] int Reconnect(IPin ppin);
        [PreserveSig] int Disconnect(IPin ppin);
        [PreserveSig] int SetDefaultSyncSource();
    }

    [ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGraphBuilder : IFilterGraph
    {
        [PreserveSig] new int AddFilter(IBaseFilter pFilter, [MarshalAs(UnmanagedType.LPWStr)] string pName);
        [PreserveSig] new int RemoveFilter(IBaseFilter pFilter);
        [PreserveSig] new int EnumFilters(out IEnumFilters ppEnum);
        [PreserveSig] new int FindFilterByName([MarshalAs(UnmanagedType.LPWStr)] string pName, out IBaseFilter ppFilter);
        [PreserveSig] new int ConnectDirect(IPin ppinOut, IPin ppinIn, [In] AMMediaType pmt);
        [PreserveSig] new int Reconnect(IPin ppin);
        [PreserveSig] new int Disconnect(IPin ppin);
        [PreserveSig] new int SetDefaultSyncSource();
        [PreserveSig] int Connect(IPin ppinOut, IPin ppinIn);
        [PreserveSig] int Render(IPin ppinOut);
        [PreserveSig] int RenderFile([MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFile, [MarshalAs(UnmanagedType.LPWStr)] string lpcwstrPlayList);
    }

    [ComImport, Guid("36b73882-c2c8-11cf-8b46-00805f6cef60"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFilterGraph2 : IGraphBuilder
    {
        [PreserveSig] new int AddFilter(IBaseFilter pFilter, [MarshalAs(UnmanagedType.LPWStr)] string pName);
        [PreserveSig] new int RemoveFilter(IBaseFilter pFilter);
        [PreserveSig] new int EnumFilters(out IEnumFilters ppEnum);
        [PreserveSig] new int FindFilterByName([MarshalAs(UnmanagedType.LPWStr)] string pName, out IBaseFilter ppFilter);
        [PreserveSig] new int ConnectDirect(IPin ppinOut, IPin ppinIn, [In] AMMediaType pmt);
        [PreserveSig] new int Reconnect(IPin ppin);
        [PreserveSig] new int Disconnect(IPin ppin);
        [PreserveSig] new int SetDefaultSyncSource();
        [PreserveSig] new int Connect(IPin ppinOut, IPin ppinIn);
        [PreserveSig] new int Render(IPin ppinOut);
        [PreserveSig] new int RenderFile([MarshalAs(UnmanagedType.LPWStr)] string lpcwstrFile, [MarshalAs(UnmanagedType.LPWStr)] string lpcwstrPlayList);
    }

    /// <summary>
    /// Ends at SetActualDataLength. DirectShowLib continues with GetMediaType, SetMediaType,
    /// IsDiscontinuity, SetDiscontinuity, GetMediaTime and SetMediaTime.
    /// </summary>
    [ComImport, Guid("56a8689a-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaSample
    {
        [PreserveSig] int GetPointer(out IntPtr ppBuffer);
        [PreserveSig] int GetSize();
        [PreserveSig] int GetTime(out long pTimeStart, out long pTimeEnd);
        [PreserveSig] int SetTime(IntPtr pTimeStart, IntPtr pTimeEnd);
        [PreserveSig] int IsSyncPoint();
        [PreserveSig] int SetSyncPoint([MarshalAs(UnmanagedType.Bool)] bool bIsSyncPoint);
        [PreserveSig] int IsPreroll();
        [PreserveSig] int SetPreroll([MarshalAs(UnmanagedType.Bool)] bool bIsPreroll);
        [PreserveSig] int GetActualDataLength();
        [PreserveSig] int SetActualDataLength(int lLen);
    }

    [ComImport, Guid("0579154A-2B53-4994-B0D0-E773148EFF85"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISampleGrabberCB
    {
        [PreserveSig] int SampleCB(double SampleTime, IMediaSample pSample);
        [PreserveSig] int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }

    [ComImport, Guid("6B652FFF-11FE-4fce-92AD-0266B5D7C78F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISampleGrabber
    {
        [PreserveSig] int SetOneShot([MarshalAs(UnmanagedType.Bool)] bool OneShot);
        [PreserveSig] int SetMediaType([In] AMMediaType pmt);
        [PreserveSig] int GetConnectedMediaType([Out] AMMediaType pmt);
        [PreserveSig] int SetBufferSamples([MarshalAs(UnmanagedType.Bool)] bool BufferThem);
        [PreserveSig] int GetCurrentBuffer(ref int pBufferSize, IntPtr pBuffer);
        [PreserveSig] int GetCurrentSample(out IMediaSample ppSample);
        [PreserveSig] int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
    }

    [ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMediaControl
    {
        [PreserveSig] int Run();
        [PreserveSig] int Pause();
        [PreserveSig] int Stop();
        [PreserveSig] int GetState(int msTimeout, out FilterState pfs);
        [PreserveSig] int RenderFile([MarshalAs(UnmanagedType.BStr)] string strFilename);
        [PreserveSig] int AddSourceFilter([MarshalAs(UnmanagedType.BStr)] string strFilename, [MarshalAs(UnmanagedType.IDispatch)] out object ppUnk);
        [PreserveSig] int get_FilterCollection([MarshalAs(UnmanagedType.IDispatch)] out object ppUnk);
        [PreserveSig] int get_RegFilterCollection([MarshalAs(UnmanagedType.IDispatch)] out object ppUnk);
        [PreserveSig] int StopWhenReady();
    }

    /// <summary>
    /// Declares only the first two members. DirectShowLib's IMediaPosition continues with
    /// get_CurrentPosition, the stop time, preroll, rate and CanSeek members.
    /// </summary>
    [ComImport, Guid("56a868b2-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMediaPosition
    {
        [PreserveSig] int get_Duration(out double pLength);
        [PreserveSig] int put_CurrentPosition(double llTime);
    }

    [ComImport, Guid("56a868b6-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IMediaEvent
    {
        [PreserveSig] int GetEventHandle(out IntPtr hEvent);
        [PreserveSig] int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout);
        [PreserveSig] int WaitForCompletion(int msTimeout, out EventCode pEvCode);
        [PreserveSig] int CancelDefaultHandling(EventCode lEvCode);
        [PreserveSig] int RestoreDefaultHandling(EventCode lEvCode);
        [PreserveSig] int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2);
    }

    [ComImport, Guid("e436ebb3-524f-11ce-9f53-0020af0ba770")]
    public class FilterGraph
    {
    }

    [ComImport, Guid("C1F400A0-3F08-11d3-9F0B-006008039E37")]
    public class SampleGrabber
    {
    }

    public static class MediaType
    {
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
    }

    public static class MediaSubType
    {
        public static readonly Guid PCM = new Guid("00000001-0000-0010-8000-00AA00389B71");
        public static readonly Guid MPEG1AudioPayload = new Guid("00000050-0000-0010-8000-00AA00389B71");
    }

    public static class FormatType
    {
        public static readonly Guid WaveEx = new Guid("05589f81-c356-11ce-bf01-00aa0055595a");
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
        }
    }

    public static class DsFindPin
    {
        /// <summary>
        /// Returns the index-th pin (from 0) of the filter with the given direction, or null.
        /// </summary>
        public static IPin ByDirection(IBaseFilter filter, PinDirection direction, int index)
        {
            IEnumPins pins;
            if (filter.EnumPins(out pins) != 0)
                return null;
            try
            {
                IPin[] one = new IPin[1];
                while (pins.Next(1, one, IntPtr.Zero) == 0)
                {
                    PinDirection pinDirection;
                    one[0].QueryDirection(out pinDirection);
                    if (pinDirection == direction && index-- == 0)
                        return one[0];
                    Marshal.ReleaseComObject(one[0]);
                }
                return null;
            }
            finally
            {
                Marshal.ReleaseComObject(pins);
            }
        }
    }

    public static class DsUtils
    {
        /// <summary>
        /// Frees the format block and the IUnknown an AM_MEDIA_TYPE holds, as DeleteMediaType does.
        /// </summary>
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType == null)
                return;
            if (mediaType.formatSize != 0)
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
            if (mediaType.unkPtr != IntPtr.Zero)
                Marshal.Release(mediaType.unkPtr);
            mediaType.formatSize = 0;
            mediaType.formatPtr = IntPtr.Zero;
            mediaType.unkPtr = IntPtr.Zero;
        }

        public static void FreePinInfo(PinInfo pinInfo)
        {
            if (pinInfo.filter != null)
                Marshal.ReleaseComObject(pinInfo.filter);
        }
    }

    /// <summary>
    /// Marshals the AM_MEDIA_TYPE* array that IEnumMediaTypes.Next fills: each element is a
    /// CoTaskMem block the callee allocated, copied into the caller's AMMediaType and freed.
    /// </summary>
    public class MediaTypeArrayMarshaler : ICustomMarshaler
    {
        private AMMediaType[] _managed;

        public static ICustomMarshaler GetInstance(string cookie)
        {
            return new MediaTypeArrayMarshaler();
        }

        public IntPtr MarshalManagedToNative(object managedObj)
        {
            _managed = (AMMediaType[])managedObj;
            return Marshal.AllocCoTaskMem(_managed.Length * IntPtr.Size);
        }

        public object MarshalNativeToManaged(IntPtr pNativeData)
        {
            for (int i = 0; i < _managed.Length; i++)
            {
                IntPtr element = Marshal.ReadIntPtr(pNativeData, i * IntPtr.Size);
                if (element == IntPtr.Zero)
                    break;
                _managed[i] = new AMMediaType();
                Marshal.PtrToStructure(element, _managed[i]);
                Marshal.FreeCoTaskMem(element);
            }
            return null;
        }

        public void CleanUpNativeData(IntPtr pNativeData)
        {
            MarshalNativeToManaged(pNativeData);
            Marshal.FreeCoTaskMem(pNativeData);
        }

        public void CleanUpManagedData(object managedObj)
        {
        }

        public int GetNativeDataSize()
        {
            return -1;
        }
    }
}

namespace DirectShowLib.Utils
{
    public static class FilterGraphTools
    {
        /// <summary>
        /// Returns the first filter of the graph whose class id is filterClsid, or null.
        /// </summary>
        public static IBaseFilter FindFilterByClsid(IGraphBuilder graphBuilder, Guid filterClsid)
        {
            IEnumFilters filters;
            if (graphBuilder.EnumFilters(out filters) != 0)
                return null;
            try
            {
                IBaseFilter[] one = new IBaseFilter[1];
                while (filters.Next(1, one, IntPtr.Zero) == 0)
                {
                    Guid clsid;
                    one[0].GetClassID(out clsid);
                    if (clsid == filterClsid)
                        return one[0];
                    Marshal.ReleaseComObject(one[0]);
                }
                return null;
            }
            finally
            {
                Marshal.ReleaseComObject(filters);
            }
        }

        public static void DisconnectAllPins(IGraphBuilder graphBuilder)
        {
            foreach (IBaseFilter filter in ListFilters(graphBuilder))
            {
                IEnumPins pins;
                if (filter.EnumPins(out pins) == 0)
                {
                    IPin[] one = new IPin[1];
                    while (pins.Next(1, one, IntPtr.Zero) == 0)
                    {
                        graphBuilder.Disconnect(one[0]);
                        Marshal.ReleaseComObject(one[0]);
                    }
                    Marshal.ReleaseComObject(pins);
                }
                Marshal.ReleaseComObject(filter);
            }
        }

        public static void RemoveAllFilters(IGraphBuilder graphBuilder)
        {
            foreach (IBaseFilter filter in ListFilters(graphBuilder))
            {
                graphBuilder.RemoveFilter(filter);
                Marshal.ReleaseComObject(filter);
            }
        }

        /// <summary>
        /// Snapshot of the graph's filters, so the graph can be changed while walking them.
        /// </summary>
        private static System.Collections.Generic.List<IBaseFilter> ListFilters(IGraphBuilder graphBuilder)
        {
            var list = new System.Collections.Generic.List<IBaseFilter>();
            IEnumFilters filters;
            if (graphBuilder.EnumFilters(out filters) != 0)
                return list;
            IBaseFilter[] one = new IBaseFilter[1];
            while (filters.Next(1, one, IntPtr.Zero) == 0)
                list.Add(one[0]);
            Marshal.ReleaseComObject(filters);
            return list;
        }
    }
}
