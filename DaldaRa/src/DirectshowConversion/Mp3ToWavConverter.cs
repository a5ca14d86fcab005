/*
 * Decodes MP3 into PCM by building a DirectShow graph: input stream pin, then decoder, then an
 * optional Ac3 filter, then the rendered output stream. BuildGraph returns a DXErrorCode cast to
 * int, which becomes both ErrorStatus and the code that GetErrorStatusDescription turns into text.
 * Zero means success. When no output format is preferred, the decoder's own format is adopted as
 * OutputFormat. Each pin and filter taken is released through the toolbox once it is connected or
 * no longer needed, including before the early error returns.
 */
using System;
using DirectShowLib;

namespace DaldaRa.DirectshowConversion
{
    /// <summary>
    /// Decodes MP3 input to PCM: source, MP3 decoder, then an Ac3 filter only when a preferred
    /// format is given that the decoder output does not already have.
    /// </summary>
    public class Mp3ToWavConverter : SingleInSingleOutConverter
    {
        public Mp3ToWavConverter(MP3FormatInfo inputFormat, WaveFormat preferredOutputFormat)
        {
            InputFormat = inputFormat;
            OutputFormat = preferredOutputFormat;
            // BuildGraph reads both InputFormat and OutputFormat, so both are set before
            // Initialize runs.
            Initialize();
        }

        public MP3FormatInfo InputFormat
        {
            get;
            private set;
        }

        /// <summary>
        /// The PCM format of the output: the preferred one, or the decoder's when none was
        /// preferred.
        /// </summary>
        public WaveFormat OutputFormat
        {
            get;
            private set;
        }

        public DXErrorCode ErrorStatus
        {
            get;
            private set;
        }

        protected override string GetErrorStatusDescription(int errorCode)
        {
            // None and any unknown code give an empty description.
            switch ((DXErrorCode)errorCode)
            {
                case DXErrorCode.GalrovelAc3FilterNotRegistered:
                    return "Galrovel Ac3 filter is not registered.";

                case DXErrorCode.ElecardDecoderNotRegistered:
                    return "Elecard Audio Decoder filter is not registered.";

                default:
                    return string.Empty;
            }
        }

        protected override int BuildGraph(IFilterGraph2 graph, GraphBuildToolbox toolBox)
        {
            int hr;

            //Add Input
            IPin preInPin = toolBox.AddInputStream(Mp3FormatConverter.CreateMediaType(InputFormat),
                InputFormat.ByteRate / 4);

            IBaseFilter decoder = Mp3FormatConverter.GetDecoder();
            if (decoder == null)
            {
                // The input pin is released before the early return, so a failed build does not
                // keep the reference.
                toolBox.ReleaseCom(preInPin);
                ErrorStatus = DXErrorCode.ElecardDecoderNotRegistered;
                return (int)ErrorStatus;
            }

            hr = graph.AddFilter(decoder, "Decoder");
            DsError.ThrowExceptionForHR(hr);

            IPin in_Pin = DsFindPin.ByDirection(decoder, PinDirection.Input, 0);
            hr = graph.Connect(preInPin, in_Pin);
            DsError.ThrowExceptionForHR(hr);
            toolBox.ReleaseCom(preInPin, in_Pin);

            // preInPin now means the pin to connect next: here the decoder output, later possibly
            // the Ac3 output.
            preInPin = DsFindPin.ByDirection(decoder, PinDirection.Output, 0);
            // The graph still holds the decoder after AddFilter, so the local reference can go
            // once its output pin is taken.
            toolBox.ReleaseCom(decoder);

            WaveFormatEx decoderFormat = Mp3FormatConverter.GetDecoderOutputPinFormat(preInPin);
            var decoderOutputFormat = new WaveFormat(decoderFormat.nChannels, decoderFormat.wBitsPerSample, decoderFormat.nSamplesPerSec);

            // WaveFormat.Empty stands for no preferred format, so no conversion filter is needed.
            if (OutputFormat.Equals(WaveFormat.Empty))
            {
                OutputFormat = decoderOutputFormat;
            }
            else if (!OutputFormat.Equals(decoderOutputFormat))
            {
                //--------adding AC3
                if (!AC3Helper.IsRegistered())
                {
                    toolBox.ReleaseCom(preInPin);
                    ErrorStatus = DXErrorCode.GalrovelAc3FilterNotRegistered;
                    return (int)ErrorStatus;
                }
                IBaseFilter ac3 = AC3Helper.CreateNewFilter();
                AC3Config config = AC3Helper.GetDefaultConfig();

                config.ConfigDictionary["mask"] = OutputFormat.Channels == 1 ? 2 : 5;
                // The format value is bytes per sample: 16 bits gives 2.
                config.ConfigDictionary["format"] = OutputFormat.BitsPerSample / 8;
                config.ConfigDictionary["sample_rate"] = OutputFormat.SamplesPerSecond;
                AC3Helper.ConfigureFilter(ac3, config);

                hr = graph.AddFilter(ac3, "Ac3");
                DsError.ThrowExceptionForHR(hr);

                IPin ac3_in_Pin = DsFindPin.ByDirection(ac3, PinDirection.Input, 0);
                hr = graph.Connect(preInPin, ac3_in_Pin);
                DsError.ThrowExceptionForHR(hr);

                // The decoder output pin is released only after it is connected, and preInPin then
                // moves on to the Ac3 output.
                toolBox.ReleaseCom(preInPin);
                preInPin = DsFindPin.ByDirection(ac3, PinDirection.Output, 0);

                toolBox.ReleaseCom(ac3_in_Pin, ac3);
            }

            // Whichever pin ends the chain becomes the converter's output stream.
            toolBox.RenderOutputStream(preInPin);
            toolBox.ReleaseCom(preInPin);

            ErrorStatus = DXErrorCode.None;
            return (int)ErrorStatus;
        }
    }
}
