/*
 * Declares the LAME MP3 encoder filter's settings interface, so managed code can read and change
 * encoder options by casting the filter's COM object to it. That cast makes the runtime query the
 * object for this interface's GUID.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace DaldaRa.DirectshowConversion
{
    /// <summary>
    /// COM settings interface of the LAME encoder filter. All members return HRESULTs through
    /// PreserveSig, and getters fill a caller-supplied ref value; values are 32-bit DWORDs.
    /// </summary>
    [System.Runtime.InteropServices.Guid("ca7e9ef0-1cbe-11d3-8d29-00a0c94bbfee")]
    [SuppressUnmanagedCodeSecurity]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILameConfig
    {
        /// <summary>
        /// Methods map to vtable slots in declaration order, so no member may be reordered,
        /// inserted or removed unless the native interface matches. Each call reports failure only
        /// through its returned HRESULT, which the caller must check, since nothing throws.
        /// </summary>
        [PreserveSig]
        int get_PESOutputEnabled([In, Out] ref int dwEnabled);

        [PreserveSig]
        int set_PESOutputEnabled(int dwEnabled);

        /// <summary>
        /// Getters take [In, Out] ref, so the caller's current value is also marshalled in;
        /// initialize the variable before the call.
        /// </summary>
        [PreserveSig]
        int get_Bitrate([In, Out] ref int dwBitrate);

        [PreserveSig]
        int set_Bitrate(int dwBitrate);

        [PreserveSig]
        int get_Variable([In, Out] ref int dwVariable);

        [PreserveSig]
        int set_Variable(int dwVariable);

        [PreserveSig]
        int get_VariableMin([In, Out] ref int dwmin);

        [PreserveSig]
        int set_VariableMin(int dwmin);

        [PreserveSig]
        int get_VariableMax([In, Out] ref int dwmax);

        [PreserveSig]
        int set_VariableMax(int dwmax);

        [PreserveSig]
        int get_Quality([In, Out] ref int dwQuality);

        [PreserveSig]
        int set_Quality(int dwQuality);

        [PreserveSig]
        int get_VariableQ([In, Out] ref int dwVBRq);

        [PreserveSig]
        int set_VariableQ(int dwVBRq);

        /// <summary>
        /// Source sample rate and source channels have getters only, so they cannot be changed
        /// through this interface.
        /// </summary>
        [PreserveSig]
        int get_SourceSampleRate([In, Out] ref int dwSampleRate);

        [PreserveSig]
        int get_SourceChannels([In, Out] ref int dwChannels);

        [PreserveSig]
        int get_SampleRate([In, Out] ref int dwSampleRate);

        [PreserveSig]
        int set_SampleRate(int dwSampleRate);

        [PreserveSig]
        int get_ChannelMode([In, Out] ref int dwChannelMode);

        [PreserveSig]
        int set_ChannelMode(int dwChannelMode);

        [PreserveSig]
        int get_CRCFlag([In, Out] ref int dwFlag);

        [PreserveSig]
        int set_CRCFlag(int dwFlag);

        [PreserveSig]
        int get_ForceMono([In, Out] ref int dwFlag);

        [PreserveSig]
        int set_ForceMono(int dwFlag);

        [PreserveSig]
        int get_SetDuration([In, Out] ref int dwFlag);

        [PreserveSig]
        int set_SetDuration(int dwFlag);

        [PreserveSig]
        int get_OriginalFlag([In, Out] ref int dwFlag);

        [PreserveSig]
        int set_OriginalFlag(int dwFlag);

        [PreserveSig]
        int get_CopyrightFlag([In, Out] ref int dwFlag);

        [PreserveSig]
        int set_CopyrightFlag(int dwFlag);

        [PreserveSig]
        int get_EnforceVBRmin([In, Out] ref int dwFlag);

        [PreserveSig]
        int set_EnforceVBRmin(int dwFlag);

        [PreserveSig]
        int get_VoiceMode([In, Out] ref int dwFlag);

        [PreserveSig]
        int set_VoiceMode(int dwFlag);

        [PreserveSig]
        int get_KeepAllFreq([In, Out] ref int dwFlag);

        [PreserveSig]
        int set_KeepAllFreq(int dwFlag);

        [PreserveSig]
        int get_StrictISO([In, Out] ref int dwFlag);

        [PreserveSig]
        int set_StrictISO(int dwFlag);

        [PreserveSig]
        int get_NoShortBlock([In, Out] ref int dwDisable);

        [PreserveSig]
        int set_NoShortBlock(int dwDisable);

        [PreserveSig]
        int get_XingTag([In, Out] ref int dwXingTag);

        [PreserveSig]
        int set_XingTag(int dwXingTag);

        [PreserveSig]
        int get_ForceMS([In, Out] ref int dwFlag);

        [PreserveSig]
        int set_ForceMS(int dwFlag);

        [PreserveSig]
        int get_ModeFixed([In, Out] ref int dwFlag);

        [PreserveSig]
        int set_ModeFixed(int dwFlag);

        /// <summary>
        /// The block is passed as a reference to its first byte, so the caller hands over the first
        /// element of a byte buffer; the size is passed by reference in both directions.
        /// </summary>
        [PreserveSig]
        int get_ParameterBlockSize([In, Out] ref Byte pcBlock, [In, Out] ref int pdwSize);

        /// <summary>
        /// The setter takes the same first-byte reference but passes the size by value.
        /// </summary>
        [PreserveSig]
        int set_ParameterBlockSize([In, Out] ref Byte pcBlock, int dwSize);

        /// <summary>
        /// These five methods take no arguments and report only an HRESULT.
        /// </summary>
        [PreserveSig]
        int DefaultAudioEncoderProperties();

        [PreserveSig]
        int LoadAudioEncoderPropertiesFromRegistry();

        [PreserveSig]
        int SaveAudioEncoderPropertiesToRegistry();

        [PreserveSig]
        int InputTypeDefined();

        [PreserveSig]
        int ApplyChanges();

        /// <summary>
        /// Unlike the other pairs, the setter comes before the getter; keep this order, since slot
        /// positions follow declaration order.
        /// </summary>
        [PreserveSig]
        int set_SampleOverlap(int dwFlag);

        [PreserveSig]
        int get_SampleOverlap([In, Out] ref int dwFlag);
    }
}
