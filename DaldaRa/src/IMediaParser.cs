/*
 * Contract for parsers that open media from a MediaUri or a Stream, optionally asking for a
 * preferred WaveFormat or marking the stream live, then expose the format and a WAV sample stream.
 * OpenMedia returns a bool; after a failure, ParseResult, ParseResultMessage, HighLevelError and
 * ParseError describe why.
 */
using System;
using System.IO;

namespace DaldaRa
{
    public interface IMediaParser : IDisposable
    {
        bool OpenMedia(MediaUri mediaURI);
        bool OpenMedia(Stream mediaStream);
        bool OpenMedia(Stream mediaStream, bool isLive);
        bool OpenMedia(MediaUri mediaURI, WaveFormat preferredSampleStreamFromat);
        bool OpenMedia(Stream mediaStream, WaveFormat preferredSampleStreamFromat, bool isLive);
        void CloseMedia();

        MediaUri MediaUri { get;}

        IMediaFormatInfo MediaFormat { get; }

        Stream WavSampleStream { get;}

        WaveFormat WavSampleStreamFormat { get;}

        int ParseResult { get; }       

        string ParseResultMessage { get; }

        ParseHighLevelError HighLevelError { get; }

        Exception ParseError { get; }

        uint FirstFramePosInMediaStream { get; }
    }
}
