/*
 * Builds a DirectShow graph that turns anything DirectShow can render from a file or URI into wave
 * output. RenderFile builds a full playback graph; two filters are stripped by CLSID, along with a
 * video renderer, and then the audio renderer is cut out while the pin that fed it is kept. That
 * pin first moves upstream past a stock AC3 filter if one is there. It then either sets
 * OutputFormat or, when a preferred format differs, is routed through an AC3 filter configured for
 * that format before being rendered to the output. The input is the URI alone, so the stream-index
 * overloads are narrowed to output 0 and the input methods throw.
 */
using System;
using System.Linq;
using DirectShowLib;
using System.Runtime.InteropServices;
using DirectShowLib.Utils;
using System.ComponentModel;
using System.IO;

namespace DaldaRa.DirectshowConversion
{
    public class UriToWavConverter : DirectShowConvertor
    {
        /// <summary>
        /// WaveFormat.Empty means no preference; BuildGraph then adopts whatever format the decoded
        /// audio has.
        /// </summary>
        public UriToWavConverter(string inputURI)
            : this(inputURI, WaveFormat.Empty)
        {

        }

        public UriToWavConverter(string inputURI, WaveFormat preferredFormat)
        {
            InputURI = inputURI;
            OutputFormat = preferredFormat;
            Initialize();
        }

        public string InputURI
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

        /// <summary>
        /// Set at the end of a successful BuildGraph from IMediaPosition, and zero when the build
        /// returns early.
        /// </summary>
        private TimeSpan _duration;

        public TimeSpan Duration
        {
            get { return _duration; }
        }

        /// <summary>
        /// A running graph is stopped first, the position is set in seconds (90.5 s passes 90.5),
        /// and the graph is then always run, so seeking also starts a graph that was stopped.
        /// </summary>
        public void Seek(TimeSpan pos)
        {
            if (IsRunning)
                Stop();
            IMediaPosition mp = (IMediaPosition)Graph;
            mp.put_CurrentPosition(pos.TotalSeconds);
            Run();
        }

        #region stream things
        /// <summary>
        /// Hidden; the converter has a single output, use the overload without a stream index.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new void PushOutputTo(int outputStreamIndex, Stream destination, int writeChunkSize, bool closeDestinationOnDispose)
        {
            base.PushOutputTo(outputStreamIndex, destination, writeChunkSize, closeDestinationOnDispose);
        }
        /// <summary>
        /// Hidden; the converter has a single output, use the overload without a stream index.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new void PushOutputTo(int outputStreamIndex, Stream destination, int writeChunkSize)
        {
            base.PushOutputTo(outputStreamIndex, destination, writeChunkSize);
        }
       
        /// <summary>
        /// Hidden; the converter has a single output, use the overload without a stream index.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new OutputStream CreateOutputStream(int outputStreamIndex, int bufferSize, byte[] bytesToPrependOutput)
        {
            return base.CreateOutputStream(outputStreamIndex, bufferSize, bytesToPrependOutput);
        }
        /// <summary>
        /// Hidden; the converter has a single output, use the overload without a stream index.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new OutputStream CreateOutputStream(int outputStreamIndex, int bufferSize)
        {
            return base.CreateOutputStream(outputStreamIndex, bufferSize);
        }

        /// <summary>
        /// This method is not supported
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new InputStream CreateInputStream(int inputStreamIndex, int bufferSize)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// This method is not supported
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new void PullInputFrom(int inputStreamIndex, Stream source, int readChunkSize, bool closeOnDispose, byte[] bytesToPrependSource)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// This method is not supported
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new void PullInputFrom(int inputStreamIndex, Stream source, int readChunkSize)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Output index 0 is the only output stream, so these overloads supply it for the caller.
        /// </summary>
        public OutputStream CreateOutputStream(int bufferSize, byte[] bytesToPrependOutput)
        {
            return base.CreateOutputStream(0, bufferSize, bytesToPrependOutput);
            }

        public OutputStream CreateOutputStream(int bufferSize)
        {
            return base.CreateOutputStream(0, bufferSize);
        }

        public void PushOutputTo(Stream destination, int writeChunkSize, bool closeDestinationOnDispose)
        {
            base.PushOutputTo(0, destination, writeChunkSize, closeDestinationOnDispose);
        }

        public void PushOutputTo(Stream destination, int writeChunkSize)
        {
            base.PushOutputTo(0, destination, writeChunkSize);
        }
        #endregion

        /// <summary>
        /// Turns a BuildGraph return code back into text; NoError and unknown codes give an empty
        /// string.
        /// </summary>
        protected override string GetErrorStatusDescription(int errorCode)
        {
            ErrorStatusType status = (ErrorStatusType)errorCode;

            switch (status)
            {
                case ErrorStatusType.GalrovelAc3FilterNotRegistered:
                    return "Galrovel Ac3 filter is not registered.";

                case ErrorStatusType.CannotRenderMedia:
                    return "Directshow cannot render a graph for the media.";

                case ErrorStatusType.NoSoundInMedia:
                    return "Media has no audio.";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// CLSID used to find the audio renderer that RenderFile added; if it is absent, the media
        /// is treated as having no sound.
        /// </summary>
        private static readonly Guid _directSoundGuid = new Guid("{79376820-07D0-11CF-A24D-0020AFD79767}");

        protected override int BuildGraph(IFilterGraph2 graph, GraphBuildToolbox toolBox)
        {
            // Only a failing HRESULT fails; a success code above zero, such as a partial render
            // where the video cannot be shown but the audio can, goes on.
            int hr = graph.RenderFile(InputURI, InputURI);
            if (hr < 0) 
            {
                ErrorStatusType error = ErrorStatusType.CannotRenderMedia;
                ErrorStatus = error;
                return (int)error;  
            }
                
            
            // Two filters are dropped by CLSID if RenderFile added them; RemoveFilter returns
            // quietly when one is absent.
            RemoveFilter(graph, "{B87BEB7B-8D29-423F-AE4D-6582C10175AC}");
            RemoveFilter(graph, "{FEB50740-7BEF-11CE-9BD9-0000E202599C}");

            #region Removing the video renderer

            // A filter with this CLSID is removed only when its name contains "video", compared in
            // lower case, so a filter of that class with another name stays in the graph.
            IBaseFilter tVideoRend = FilterGraphTools.FindFilterByClsid(graph, new Guid("{94297043-BD82-4DFD-B0DE-8177739C6D20}"));

            if(tVideoRend != null)
            {
                FilterInfo fInfo;
                tVideoRend.QueryFilterInfo(out fInfo);

                if (fInfo.achName.ToLower().Contains("video"))
                {
                    graph.RemoveFilter(tVideoRend);
                }

                // fInfo goes to ReleaseCom with the filter because QueryFilterInfo returns a graph
                // reference inside it.
                toolBox.ReleaseCom(tVideoRend, fInfo);
            }
            
            #endregion

            // Without the audio renderer there is no audio path to reuse, so the build stops with
            // NoSoundInMedia.
            IBaseFilter directSound = FilterGraphTools.FindFilterByClsid(graph, _directSoundGuid);

            if (directSound == null)
            {
                ErrorStatusType error = ErrorStatusType.NoSoundInMedia;
                ErrorStatus = error;
                return (int)error;
            }

            // The renderer's first input pin leads back to the pin that fed it. That upstream pin
            // is kept as the new end of the chain before the renderer is removed.
            IPin directSoundInPin = DsFindPin.ByDirection(directSound, PinDirection.Input, 0);
            IPin pinWeNeedToSaveForLater;
            directSoundInPin.ConnectedTo(out pinWeNeedToSaveForLater);

            // Removing the renderer from the graph disconnects it, which frees the kept pin for a
            // new connection.
            graph.RemoveFilter(directSound);
            toolBox.ReleaseCom(directSound);

            #region pulling out the AC3
          
             // If the kept pin belongs to a filter of the class AC3Helper.OriginalAC3GUID, that
             // filter is removed and the kept pin moves back to whatever fed its input. pInfo1 and
             // the class id are then refreshed, because the format step below relies on them.
             PinInfo pInfo1;
             Guid pinFilterClassId;
            pinWeNeedToSaveForLater.QueryPinInfo(out pInfo1);

            pInfo1.filter.GetClassID(out pinFilterClassId);
            if (pinFilterClassId.Equals(AC3Helper.OriginalAC3GUID))
            {
                IPin originalAc3InPin = DsFindPin.ByDirection(pInfo1.filter, PinDirection.Input, 0);
                toolBox.ReleaseCom(pinWeNeedToSaveForLater);
                
                originalAc3InPin.ConnectedTo(out pinWeNeedToSaveForLater);

                graph.RemoveFilter(pInfo1.filter);
                // The old PinInfo is freed before QueryPinInfo fills it again.
                DsUtils.FreePinInfo(pInfo1);

                pinWeNeedToSaveForLater.QueryPinInfo(out pInfo1);

                pInfo1.filter.GetClassID(out pinFilterClassId);
            }
            #endregion

            // The kept pin's format decides the path. With no preference, OutputFormat copies its
            // channels, bits and rate; otherwise a matching format leaves the chain unchanged.
            WaveFormatEx pcmWfx = GetPCMPinFormat(pinWeNeedToSaveForLater);
            if (OutputFormat.Equals(WaveFormat.Empty))
            {
                OutputFormat = new WaveFormat(pcmWfx.nChannels,pcmWfx.wBitsPerSample,pcmWfx.nSamplesPerSec);
            }
            else
            {
                if (!AreWaveFormatsEqual(pcmWfx, OutputFormat))
                {
                    AC3Config conf = AC3Helper.GetDefaultConfig();
                    
                    
                    // Mono gives mask 2 and any other channel count gives 5; format is bytes per
                    // sample, so 16 bits gives 2 and 24 gives 3; sample_rate is copied as is.
                    conf.ConfigDictionary["mask"] = OutputFormat.Channels == 1 ? 2 : 5;
                    conf.ConfigDictionary["format"] = OutputFormat.BitsPerSample / 8;
                    conf.ConfigDictionary["sample_rate"] = OutputFormat.SamplesPerSecond;


                    // If the kept pin already comes from a filter of the Ac3Guid class, that
                    // filter is reconfigured in place. Otherwise a new AC3 filter is inserted,
                    // which first needs it to be registered.
                    if (!pinFilterClassId.Equals(AC3Helper.Ac3Guid))
                    {
                        if (!AC3Helper.IsRegistered())
                        {
                            ErrorStatusType error = ErrorStatusType.GalrovelAc3FilterNotRegistered;
                            ErrorStatus = error;
                            return (int)error;
                        }
                        IBaseFilter ac3 = AC3Helper.CreateNewFilter();

                        AC3Helper.ConfigureFilter(ac3, conf);

                        hr = graph.AddFilter(ac3, "Ac3");
                        DsError.ThrowExceptionForHR(hr);


                        IPin ac3_in_Pin = DsFindPin.ByDirection(ac3, PinDirection.Input, 0);
                        hr = graph.Connect(pinWeNeedToSaveForLater, ac3_in_Pin);
                        DsError.ThrowExceptionForHR(hr);

                        // The old end pin is released, and the kept pin moves to the new filter's
                        // output.
                        toolBox.ReleaseCom(pinWeNeedToSaveForLater);

                        pinWeNeedToSaveForLater = DsFindPin.ByDirection(ac3, PinDirection.Output, 0);
                        toolBox.ReleaseCom(ac3_in_Pin,ac3);
                    }
                    else
                    {
                        AC3Helper.ConfigureFilter(pInfo1.filter, conf);
                    }
                }
            }
            // Freed once both the class id and the filter it holds are no longer needed.
            DsUtils.FreePinInfo(pInfo1);
           


            // The kept pin, carrying either the raw decoded format or the converted one, is joined
            // to the output stream and then released.
            toolBox.RenderOutputStream(pinWeNeedToSaveForLater);
            toolBox.ReleaseCom(pinWeNeedToSaveForLater);

            // The duration comes from the built graph in seconds, so 125.5 becomes 2 minutes 5.5
            // seconds.
            double dur;
            ((IMediaPosition)graph).get_Duration(out dur);
            
            _duration = TimeSpan.FromSeconds(dur);
            
            ErrorStatusType noError = ErrorStatusType.NoError;
            ErrorStatus = noError;
            return (int)noError;
        }

        /// <summary>
        /// Compares only channels, bits per sample and sample rate; other fields, such as block
        /// align, are ignored.
        /// </summary>
        private bool AreWaveFormatsEqual(WaveFormatEx wfx, WaveFormat OutputFormat)
        {
            return wfx.nChannels == OutputFormat.Channels &&
                wfx.wBitsPerSample == OutputFormat.BitsPerSample &&
                wfx.nSamplesPerSec == OutputFormat.SamplesPerSecond;
        }

        /// <summary>
        /// An absent CLSID is ignored; a filter that is found is removed from the graph and its
        /// reference released.
        /// </summary>
        private void RemoveFilter(IFilterGraph2 graph, string guid)
        {
            IBaseFilter filter = FilterGraphTools.FindFilterByClsid(graph, new Guid(guid));

            if (filter == null)
                return;

            graph.RemoveFilter(filter);
            Marshal.ReleaseComObject(filter);
        }

        /// <summary>
        /// Works like the MP3 converter's helper: the pin must enumerate at least one type, whose
        /// format block is copied before the media type and enumerator are freed.
        /// </summary>
        private WaveFormatEx GetPCMPinFormat(IPin prePin)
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
        /// Returned from BuildGraph as an int; NoError is 0.
        /// </summary>
        public enum ErrorStatusType
        {
            NoError,
            GalrovelAc3FilterNotRegistered,
            CannotRenderMedia,
            NoSoundInMedia,
        }
    }
}
