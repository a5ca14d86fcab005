/*
 * Builds a DirectShow graph that converts PCM wave data from one format to another. A PCM input
 * stream described by InputFormat feeds an AC3 filter configured with OutputFormat's channels,
 * bits and rate, and its output is rendered to the output stream. The AC3 filter is inserted even
 * when the two formats match, so if it is not registered the build fails with
 * GalrovelAc3FilterNotRegistered.
 */
using System;
using DirectShowLib;
using System.Runtime.InteropServices;

namespace DaldaRa.DirectshowConversion
{
    public class WavFormatConverter : SingleInSingleOutConverter
    {
        public WavFormatConverter(WaveFormat inputFormat, WaveFormat outputFormat)
        {
            InputFormat = inputFormat;
            OutputFormat = outputFormat;
            Initialize();
        }

        public WaveFormat InputFormat
        {
            get;
            private set;
        }

        public WaveFormat OutputFormat
        {
            get;
            private set;
        }

        public ErrorStatusType ErrorStatus
        {
            get;
            private set;
        }

        protected override string GetErrorStatusDescription(int errorCode)
        {
            ErrorStatusType status = (ErrorStatusType)errorCode;

            switch (status)
            {
                case ErrorStatusType.GalrovelAc3FilterNotRegistered:
                    return "Galrovel Ac3 filter is not registered.";

                default:
                    return string.Empty;
            }
        }

        protected override int BuildGraph(IFilterGraph2 graph, GraphBuildToolbox toolBox)
        {
            //--------adding input
            int hr;

            // The second argument is a quarter of ByteRate, or Channels * BlockAlign *
            // SamplesPerSecond when ByteRate is 0. For 16-bit stereo at 44100 Hz with ByteRate
            // 176400 that gives 44100; with ByteRate 0 it gives 2 * 4 * 44100 = 352800.
            IPin preInPin = toolBox.AddInputStream(CreateMediaType(), InputFormat.ByteRate == 0 ? (InputFormat.Channels * InputFormat.BlockAlign * InputFormat.SamplesPerSecond) : (InputFormat.ByteRate / 4));

            // Registration is checked only after the input stream has been added, so this early
            // return comes after that step.
            if (!AC3Helper.IsRegistered())
            {
                ErrorStatusType error = ErrorStatusType.GalrovelAc3FilterNotRegistered;
                ErrorStatus = error;
                return (int)error;
            }

            IBaseFilter ac3 = AC3Helper.CreateNewFilter();
            AC3Config config = AC3Helper.GetDefaultConfig();


            // Mono gives mask 2 and anything else gives 5; format is bytes per sample, so 24 bits
            // gives 3; the sample rate is copied.
            config.ConfigDictionary["mask"] = OutputFormat.Channels == 1 ? 2 : 5;
            config.ConfigDictionary["format"] = OutputFormat.BitsPerSample / 8;
            config.ConfigDictionary["sample_rate"] = OutputFormat.SamplesPerSecond;
            AC3Helper.ConfigureFilter(ac3, config);

            hr = graph.AddFilter(ac3, "Ac3");
            DsError.ThrowExceptionForHR(hr);

            IPin ac3_in_Pin = DsFindPin.ByDirection(ac3, PinDirection.Input, 0);
            hr = graph.Connect(preInPin, ac3_in_Pin);
            DsError.ThrowExceptionForHR(hr);

            toolBox.ReleaseCom(preInPin);
            preInPin = DsFindPin.ByDirection(ac3, PinDirection.Output, 0);

            toolBox.ReleaseCom(ac3_in_Pin, ac3);

            toolBox.RenderOutputStream(preInPin);
            toolBox.ReleaseCom(preInPin);

            ErrorStatusType noError = ErrorStatusType.NoError;
            ErrorStatus = noError;
            return (int)noError;
        }

        /// <summary>
        /// Describes InputFormat as a PCM WaveFormatEx whose unmanaged copy backs formatPtr; the
        /// block goes out with the returned media type.
        /// </summary>
        private AMMediaType CreateMediaType()
        {
            WaveFormatEx wav = new WaveFormatEx();

            // cbSize counts the extra bytes after the structure, none for PCM; the structure's own
            // size sizes the allocation and formatSize below.
            wav.cbSize = 0;
            // The average byte rate is rate times block align, for example 44100 * 4 = 176400 for
            // 16-bit stereo, whatever InputFormat.ByteRate holds.
            wav.nAvgBytesPerSec = InputFormat.SamplesPerSecond * InputFormat.BlockAlign; 
            wav.nBlockAlign = InputFormat.BlockAlign;
            wav.nChannels = InputFormat.Channels;
            wav.nSamplesPerSec = InputFormat.SamplesPerSecond;
            wav.wBitsPerSample = InputFormat.BitsPerSample;
            wav.wFormatTag = 1;
            
            IntPtr formatPtr = Marshal.AllocHGlobal(Marshal.SizeOf(wav));
            Marshal.StructureToPtr(wav, formatPtr, true);

            AMMediaType mediaType = new AMMediaType();
            mediaType.formatType = FormatType.WaveEx;
            mediaType.majorType = MediaType.Audio;
            mediaType.subType = MediaSubType.PCM;
            mediaType.formatPtr = formatPtr;
            mediaType.formatSize = Marshal.SizeOf(wav);
            mediaType.fixedSizeSamples = true;
            mediaType.temporalCompression = false;
            mediaType.sampleSize = 1;
            mediaType.unkPtr = IntPtr.Zero;

            return mediaType;
        }

         /// <summary>
         /// NoError is 0; the only failure this converter reports is a missing AC3 registration.
         /// </summary>
         public enum ErrorStatusType
        {
            NoError,
            GalrovelAc3FilterNotRegistered
        }
    }
}
