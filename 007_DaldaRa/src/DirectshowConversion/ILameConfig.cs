using System;
using System.Runtime.InteropServices;
using System.Security;

namespace DaldaRa.DirectshowConversion
{
    /// <summary>
    /// COM settings interface of the LAME encoder filter. All members return HRESULTs through
    /// PreserveSig, and getters fill a caller-supplied ref value.
    /// </summary>
    [System.Runtime.InteropServices.Guid("ca7e9ef0-1cbe-11d3-8d29-00a0c94bbfee")]
    [SuppressUnmanagedCodeSecurity]
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ILameConfig
    {
        /// <summary>
        /// Each setting is a get and set pair sharing one name. Keep both halves in this
        /// declaration order.
        /// </summary>
        [PreserveSig]
        int get_PESOutputEnabled([In, Out] ref long dwEnabled);

        [PreserveSig]
        int set_PESOutputEnabled(long dwEnabled);

        [PreserveSig]
        int get_Bitrate([In, Out] ref long dwBitrate);

        [PreserveSig]
        int set_Bitrate(long dwBitrate);

        [PreserveSig]
        int get_Variable([In, Out] ref long dwVariable);

        [PreserveSig]
        int set_Variable(long dwVariable);

        [PreserveSig]
        int get_VariableMin([In, Out] ref long dwmin);

        [PreserveSig]
        int set_VariableMin(long dwmin);

        [PreserveSig]
        int get_VariableMax([In, Out] ref long dwmax);

        [PreserveSig]
        int set_VariableMax(long dwmax);

        [PreserveSig]
        int get_Quality([In, Out] ref long dwQuality);

        [PreserveSig]
        int set_Quality(long dwQuality);

        [PreserveSig]
        int get_VariableQ([In, Out] ref long dwVBRq);

        [PreserveSig]
        int set_VariableQ(long dwVBRq);

        /// <summary>
        /// The source rate and channel count are get-only, since they describe the incoming stream.
        /// </summary>
        [PreserveSig]
        int get_SourceSampleRate([In, Out] ref long dwSampleRate);

        [PreserveSig]
        int get_SourceChannels([In, Out] ref long dwChannels);

        [PreserveSig]
        int get_SampleRate([In, Out] ref long dwSampleRate);

        [PreserveSig]
        int set_SampleRate(long dwSampleRate);

        [PreserveSig]
        int get_ChannelMode([In, Out] ref long dwChannelMode);

        [PreserveSig]
        int set_ChannelMode(long dwChannelMode);

        [PreserveSig]
        int get_CRCFlag([In, Out] ref long dwFlag);

        [PreserveSig]
        int set_CRCFlag(long dwFlag);

        [PreserveSig]
        int get_ForceMono([In, Out] ref long dwFlag);

        [PreserveSig]
        int set_ForceMono(long dwFlag);

        [PreserveSig]
        int get_SetDuration([In, Out] ref long dwFlag);

        [PreserveSig]
        int set_SetDuration(long dwFlag);

        [PreserveSig]
        int get_OriginalFlag([In, Out] ref long dwFlag);

        [PreserveSig]
        int set_OriginalFlag(long dwFlag);

        [PreserveSig]
        int get_CopyrightFlag([In, Out] ref long dwFlag);

        [PreserveSig]
        int set_CopyrightFlag(long dwFlag);

        [PreserveSig]
        int get_EnforceVBRmin([In, Out] ref long dwFlag);

        [PreserveSig]
        int set_EnforceVBRmin(long dwFlag);

        [PreserveSig]
        int get_VoiceMode([In, Out] ref long dwFlag);

        [PreserveSig]
        int set_VoiceMode(long dwFlag);

        [PreserveSig]
        int get_KeepAllFreq([In, Out] ref long dwFlag);

        [PreserveSig]
        int set_KeepAllFreq(long dwFlag);

        [PreserveSig]
        int get_StrictISO([In, Out] ref long dwFlag);

        [PreserveSig]
        int set_StrictISO(long dwFlag);

        [PreserveSig]
        int get_NoShortBlock([In, Out] ref long dwDisable);

        [PreserveSig]
        int set_NoShortBlock(long dwDisable);

        [PreserveSig]
        int get_XingTag([In, Out] ref long dwXingTag);

        [PreserveSig]
        int set_XingTag(long dwXingTag);

        [PreserveSig]
        int get_ForceMS([In, Out] ref long dwFlag);

        [PreserveSig]
        int set_ForceMS(long dwFlag);

        [PreserveSig]
        int get_ModeFixed([In, Out] ref long dwFlag);

        [PreserveSig]
        int set_ModeFixed(long dwFlag);

        /// <summary>
        /// pcBlock is passed by ref as the first byte of the block, and the size travels
        /// separately.
        /// </summary>
        [PreserveSig]
        int get_ParameterBlockSize([In, Out] ref Byte pcBlock, [In, Out] ref long pdwSize);

        [PreserveSig]
        int set_ParameterBlockSize([In, Out] ref Byte pcBlock, long dwSize);

        /// <summary>
        /// These act on the whole property set rather than on a single value.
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

        [PreserveSig]
        int set_SampleOverlap(long dwFlag);

        [PreserveSig]
        int get_SampleOverlap([In, Out] ref long dwFlag);
    }
}
