/*
 * Builds a DirectShow graph that re-encodes MPEG audio as MP3. A compressed input stream feeds a
 * decoder; an AC3 filter is added only when the decoded output is not 16-bit at the requested
 * rate; a Lame encoder set up from the conversion settings then feeds the output stream. Each step
 * that cannot create its filter sets ErrorStatus and returns the same value as an int, which
 * GetErrorStatusDescription turns into text. CreateMediaType and GetDecoderOutputPinFormat are
 * internal static helpers that marshal format blocks into and out of unmanaged memory.
 */
using System;
using System.Text;
using DirectShowLib;
using System.Runtime.InteropServices;

namespace DaldaRa.DirectshowConversion
{
    public class Mp3FormatConverter : SingleInSingleOutConverter
    {
        public Mp3FormatConverter(MP3FormatInfo inputFormat, Mp3ConversionSettings conversionSettings)
        {
            InputFormat = inputFormat;
            ConversionSettings = conversionSettings;
            Initialize();
        }

        public MP3FormatInfo InputFormat
        {
            get;
            private set;
        }

        public Mp3ConversionSettings ConversionSettings
        {
            get;
            private set;
        }

        /// <summary>
        /// Result of the last BuildGraph run; it is NoError only after a build that reached the
        /// end.
        /// </summary>
        public ErrorStatusType ErrorStatus
        {
            get;
            private set;
        }

        /// <summary>
        /// Turns a BuildGraph return code back into text; NoError and any unknown code give an
        /// empty string.
        /// </summary>
        protected override string GetErrorStatusDescription(int errorCode)
        {
            ErrorStatusType status = (ErrorStatusType)errorCode;

            switch (status)
            {
                case ErrorStatusType.GalrovelAc3FilterNotRegistered:
                    return "Galrovel Ac3 filter is not registered.";

                case ErrorStatusType.LameFilterNotRegistered:
                    return "Lame Mp3 Encoder filter is not registered.";

                case ErrorStatusType.ElecardDecoderNotRegistered:
                    return "Elecard Audio Decoder filter is not registered.";

                default:
                    return string.Empty;
            }
        }

        protected override int BuildGraph(IFilterGraph2 graph, GraphBuildToolbox toolBox)
        {
            // The input pin comes from AddInputStream, with a quarter of the byte rate as its
            // second argument: 16000 bytes/s gives 4000. From here on, preInPin always names the
            // output pin at the current end of the chain.
            int hr;

            //Add Input
            IPin preInPin = toolBox.AddInputStream(CreateMediaType(InputFormat),
                InputFormat.ByteRate / 4);

            // The decoder is created from its CLSID. Null means it could not be created, and the
            // build stops with ElecardDecoderNotRegistered before any filter is added to the
            // graph.
            IBaseFilter decoder = GetDecoder();
            if (decoder == null)
            {
                ErrorStatusType error = ErrorStatusType.ElecardDecoderNotRegistered;
                ErrorStatus = error;
                return (int)error;
            }

            hr = graph.AddFilter(decoder, "Decoder");
            DsError.ThrowExceptionForHR(hr);

            // Pins are looked up by direction and index 0, so each filter's first input pin and
            // first output pin are used.
            IPin in_Pin = DsFindPin.ByDirection(decoder, PinDirection.Input, 0);
            hr = graph.Connect(preInPin, in_Pin);
            DsError.ThrowExceptionForHR(hr);

            // Once the pins are connected, both local pin references are released; the graph keeps
            // its own references to the filters it holds.
            toolBox.ReleaseCom(preInPin, in_Pin);

            preInPin = DsFindPin.ByDirection(decoder, PinDirection.Output, 0);
            toolBox.ReleaseCom(decoder);
            //--------checking output pin's format

            WaveFormatEx decoderOutputPinFormat = GetDecoderOutputPinFormat(preInPin);
            // The decoder's output format is read before anything is attached to it. AC3 is
            // inserted only when samples are not 16-bit or the rate differs from the settings:
            // 16-bit at 44100 with a 44100 setting skips it, while 48000 output adds it.
            if (decoderOutputPinFormat.wBitsPerSample != 16
                || decoderOutputPinFormat.nSamplesPerSec != (int)ConversionSettings.SampleRate)
            {
                //--------adding AC3
                if (!AC3Helper.IsRegistered())
                {
                    ErrorStatusType error = ErrorStatusType.GalrovelAc3FilterNotRegistered;
                    ErrorStatus = error;
                    return (int)error;
                }
                IBaseFilter ac3 = AC3Helper.CreateNewFilter();
                AC3Config config = AC3Helper.GetDefaultConfig();

                // Only the format and sample_rate keys change from the default configuration, and
                // the filter is configured before it joins the graph.
                config.ConfigDictionary["format"] = 2;
                config.ConfigDictionary["sample_rate"] = (int)ConversionSettings.SampleRate;
                AC3Helper.ConfigureFilter(ac3, config);

                hr = graph.AddFilter(ac3, "Ac3");
                DsError.ThrowExceptionForHR(hr);

                IPin ac3_in_Pin = DsFindPin.ByDirection(ac3, PinDirection.Input, 0);
                hr = graph.Connect(preInPin, ac3_in_Pin);
                DsError.ThrowExceptionForHR(hr);

                // preInPin moves to the AC3 output, so the encoder below connects after AC3 when
                // it was added and straight after the decoder otherwise.
                toolBox.ReleaseCom(preInPin);
                preInPin = DsFindPin.ByDirection(ac3, PinDirection.Output, 0);

                toolBox.ReleaseCom(ac3_in_Pin, ac3);
            }

            //--------adding Lame
            IBaseFilter lame = CreateLameFilter();
            // As with the decoder, null means the encoder could not be created; the current end
            // pin is released before returning LameFilterNotRegistered.
            if (lame == null)
            {
                toolBox.ReleaseCom(preInPin);
                ErrorStatusType error = ErrorStatusType.LameFilterNotRegistered;
                ErrorStatus = error;
                return (int)error;
            }

            hr = graph.AddFilter(lame, "Lame Mp3 Encoder");
            DsError.ThrowExceptionForHR(hr);

            IPin lame_in_Pin = DsFindPin.ByDirection(lame, PinDirection.Input, 0);
            hr = graph.Connect(preInPin, lame_in_Pin);
            DsError.ThrowExceptionForHR(hr);

            // Settings go to the encoder through ILameConfig after its input is connected and
            // before its output is rendered.
            ConversionSettings.ApplyTo((ILameConfig)lame);

            toolBox.ReleaseCom(preInPin);
            // The encoder output becomes the last pin, which RenderOutputStream joins to the
            // output stream.
            preInPin = DsFindPin.ByDirection(lame, PinDirection.Output, 0);

            //--------connecting Lame to output pin
            toolBox.RenderOutputStream(preInPin);

            // All remaining local references are released; the graph holds the filters from here
            // on.
            toolBox.ReleaseCom(lame_in_Pin, lame, preInPin);

            ErrorStatusType noError = ErrorStatusType.NoError;
            ErrorStatus = noError;
            return (int)noError;
        }

        /// <summary>
        /// Type.GetTypeFromCLSID returns a type even for an unregistered CLSID, so a missing
        /// encoder shows up as an exception from CreateInstance, which is turned into null here.
        /// </summary>
        private IBaseFilter CreateLameFilter()
        {
            Type lameType = Type.GetTypeFromCLSID(_lameGuid);
            try
            {
                IBaseFilter lame = (IBaseFilter)Activator.CreateInstance(lameType);
                return lame;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads only the first media type the pin enumerates and copies its format block into a
        /// WaveFormatEx, then frees the media type and releases the enumerator. The pin must offer
        /// at least one type, or the array slot stays null.
        /// </summary>
        internal static WaveFormatEx GetDecoderOutputPinFormat(IPin prePin)
        {
            IEnumMediaTypes enumType;
            int hr = prePin.EnumMediaTypes(out enumType);
            DsError.ThrowExceptionForHR(hr);

            AMMediaType[] outPinTypes = new AMMediaType[1];
            enumType.Next(1, outPinTypes, IntPtr.Zero);
            WaveFormatEx decoderOutputPinForamt = new WaveFormatEx();
            Marshal.PtrToStructure(outPinTypes[0].formatPtr, decoderOutputPinForamt);
            DsUtils.FreeAMMediaType(outPinTypes[0]);
            Marshal.ReleaseComObject(enumType);
            return decoderOutputPinForamt;
        }

        /// <summary>
        /// The sequential layout mirrors an MPEG-1 wave format block field by field, so field order
        /// and field sizes must not change. The fields after cbSize take 2+4+2+2+2+2+4+4 = 22
        /// bytes, the cbSize value set in CreateMediaType. The readonly wBitsPerSample always stays
        /// 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class Mpeg1WaveFormat
        {
            // Fields
            [MarshalAs(UnmanagedType.I2)]
            public readonly short wFormatTag = 80;
            [MarshalAs(UnmanagedType.I2)]
            public short nChannels;
            [MarshalAs(UnmanagedType.I4)]
            public int nSamplesPerSec;
            [MarshalAs(UnmanagedType.I4)]
            public int nAvgBytesPerSec;
            [MarshalAs(UnmanagedType.I2)]
            public short nBlockAlign;
            [MarshalAs(UnmanagedType.I2)]
            public readonly short wBitsPerSample;
            [MarshalAs(UnmanagedType.I2)]
            public short cbSize;
            [MarshalAs(UnmanagedType.I2)]
            public Constants fwHeadLayer;
            [MarshalAs(UnmanagedType.I4)]
            public int dwHeadBitrate;
            [MarshalAs(UnmanagedType.I2)]
            public Constants fwHeadMode;
            [MarshalAs(UnmanagedType.I2)]
            public short fwHeadModeExt;
            [MarshalAs(UnmanagedType.I2)]
            public short wHeadEmphasis;
            [MarshalAs(UnmanagedType.I2)]
            public short fwHeadFlags;
            [MarshalAs(UnmanagedType.I4)]
            public int dwPTSLow;
            [MarshalAs(UnmanagedType.I4)]
            public int dwPTSHigh;
        }

        /// <summary>
        /// Values overlap across names (LAYER1 and STEREO are both 1, LAYER2 and JOINTSTEREO both
        /// 2, LAYER3 and DUALCHANNEL both 4), so only the number reaches the format block.
        /// </summary>
        private enum Constants : short
        {
            // Fields
            ID_MPEG1 = 16,
            JOINTSTEREO = 2,
            LAYER1 = 1,
            LAYER2 = 2,
            LAYER3 = 4,
            PRIVATEBIT = 1,
            PROTECTIONBIT = 8,
            STEREO = 1,
            ORIGINALHOME = 4,
            COPYRIGHT = 2,
            DUALCHANNEL = 4,
            SINGLECHANNEL = 8,
        }

        /// <summary>
        /// Codes returned by BuildGraph; NoError is 0, so any other return value is a failure.
        /// </summary>
        public enum ErrorStatusType
        {
            NoError,
            GalrovelAc3FilterNotRegistered,
            ElecardDecoderNotRegistered,
            LameFilterNotRegistered
        }

        private enum MpegLayer3Padding
        {
            // Fields
            ISO = 0,
            ON = 1,
            OFF = 2
        }

        /// <summary>
        /// CLSIDs used to create the decoder and the encoder through COM activation.
        /// </summary>
        private static readonly Guid _elecardDecoder = new Guid("F6C4C97D-FBFF-433F-B099-B96A12D32391");
        private static readonly Guid _lameGuid = new Guid("B8D27088-FF5F-4B7C-98DC-0E91A1696286");

        /// <summary>
        /// Returns null instead of throwing when the decoder cannot be created, which is the case
        /// BuildGraph reports as ElecardDecoderNotRegistered.
        /// </summary>
        internal static IBaseFilter GetDecoder()
        {
            Type elecardType = Type.GetTypeFromCLSID(_elecardDecoder);
            try
            {
                IBaseFilter decoder = (IBaseFilter)Activator.CreateInstance(elecardType);
                return decoder;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the input media type from parsed MP3 header info. The unmanaged format block from
        /// AllocHGlobal is referenced only by the returned media type, and nothing in this method
        /// frees it.
        /// </summary>
        internal static AMMediaType CreateMediaType(MP3FormatInfo fi)
        {


            Mpeg1WaveFormat mpegWavFormat = new Mpeg1WaveFormat();

            mpegWavFormat.cbSize = 22;
            mpegWavFormat.nAvgBytesPerSec = fi.ByteRate;
            // Block alignment takes the frame size, cast to short.
            mpegWavFormat.nBlockAlign = (short)fi.FrameSize;
            mpegWavFormat.nSamplesPerSec = fi.SamplesPerSecond;

            switch (fi.Layer)
            {
                case MpegLayer.LayerI:
                    mpegWavFormat.fwHeadLayer = Constants.LAYER1;
                    break;
                case MpegLayer.LayerII:
                    mpegWavFormat.fwHeadLayer = Constants.LAYER2;
                    break;
                case MpegLayer.LayerIII:
                    mpegWavFormat.fwHeadLayer = Constants.LAYER3;
                    break;
            }
            switch (fi.ChannelMode)
            {
                // Through the overlapping enum values, Stereo writes 1, JointStereo 2,
                // TwoMonoChannels 4 and Mono 8, with a channel count of 2 for every mode except
                // Mono.
                case MpegChannelMode.Stereo:
                    mpegWavFormat.fwHeadMode = Constants.LAYER1;
                    mpegWavFormat.nChannels = 2;
                    break;
                case MpegChannelMode.JointStereo:
                    mpegWavFormat.fwHeadMode = Constants.LAYER2;
                    mpegWavFormat.nChannels = 2;
                    break;
                case MpegChannelMode.Mono:
                    mpegWavFormat.fwHeadMode = Constants.SINGLECHANNEL;
                    mpegWavFormat.nChannels = 1;
                    break;
                case MpegChannelMode.TwoMonoChannels:
                    mpegWavFormat.fwHeadMode = Constants.LAYER3;
                    mpegWavFormat.nChannels = 2;
                    break;
            }
            mpegWavFormat.dwHeadBitrate = fi.Bitrate;
            mpegWavFormat.fwHeadModeExt = 15;
            mpegWavFormat.wHeadEmphasis = 1;
            mpegWavFormat.dwPTSLow = 0;
            mpegWavFormat.dwPTSHigh = 0;


            // The unmanaged copy is sized by Marshal.SizeOf, and formatSize below repeats that
            // size so readers of the block stay in bounds.
            IntPtr formatPtr = Marshal.AllocHGlobal(Marshal.SizeOf(mpegWavFormat));
            Marshal.StructureToPtr(mpegWavFormat, formatPtr, true);

            AMMediaType mediaType = new AMMediaType();
            mediaType.formatType = FormatType.WaveEx;
            mediaType.majorType = MediaType.Audio;
            mediaType.subType = MediaSubType.MPEG1AudioPayload;
            mediaType.formatPtr = formatPtr;
            mediaType.formatSize = Marshal.SizeOf(mpegWavFormat);
            mediaType.fixedSizeSamples = true;
            mediaType.temporalCompression = true;
            mediaType.sampleSize = 1;
            mediaType.unkPtr = IntPtr.Zero;

            return mediaType;
        }
    }
}
