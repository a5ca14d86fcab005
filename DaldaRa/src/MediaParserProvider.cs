/*
 * Maps file extensions to media parser types and opens media by choosing a parser from the
 * extension in the URI. The static constructor registers the wav and mp3 parsers before any
 * lookup. OpenMedia creates a new parser for the matched extension and asks it to open the media.
 * It falls back to a GenericUriParser when no extension matches, none is registered or opening
 * fails. The GetMediaInfo overloads open the media, close it and hand back its format.
 */
namespace DaldaRa {
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    public static class MediaParserProvider {
        /// <summary>
        /// Keys are stored lowercased, and GetParserType lowercases its argument too, so lookups
        /// ignore case.
        /// </summary>
        private static Dictionary<string, Type> parsers;

        static MediaParserProvider() {
            parsers = new Dictionary<string, Type>();
            RegisterParser("wav", typeof(WavParser));
            RegisterParser("mp3", typeof(Mp3Parser));
        }

        public static ParseHighLevelError OpenMedia(MediaUri uri, out IMediaParser openedParser) {
            return OpenMedia(uri, WaveFormat.Empty, out openedParser);
        }

        public static ParseHighLevelError OpenMedia(MediaUri uri, WaveFormat preferredSampleStreamFromat, out IMediaParser openedParser) {
            string expanded = uri.URI;
            // A URI with no dot throws here rather than reaching the generic fallback.
            int i = expanded.LastIndexOf('.');
            if (i == -1) {
                throw new NotSupportedException("Could not deduct the extension from the MediaURI.");
            }
            // The extension must end the URI or be followed by '?', so "song.mp3?id=1" yields
            // "mp3".
            Match m = Regex.Match(uri.URI, @".\.(?<Ext>\w+)($|\?)");
            if (m.Success) {
                string ext = m.Groups["Ext"].Value;
                openedParser = GetParser(ext);
                // && binds tighter than ||, so a registered GenericUriParser returns its error
                // even when opening failed.
                if (openedParser != null && openedParser.OpenMedia(uri, preferredSampleStreamFromat) || openedParser is MediaTypeParsers.GenericUriParser) {

                    return openedParser.HighLevelError;
                }
            }

            openedParser = new MediaTypeParsers.GenericUriParser();
            openedParser.OpenMedia(uri, preferredSampleStreamFromat);
            return openedParser.HighLevelError;

        }

        /// <summary>
        /// Any error gives null; the other overload returns the error code instead.
        /// </summary>
        public static IMediaFormatInfo GetMediaInfo(MediaUri uri) {
            IMediaParser parser;
            ParseHighLevelError result = OpenMedia(uri, out parser);
            if (result != ParseHighLevelError.None) {
                return null;
            }
            // MediaFormat is read after CloseMedia, so a parser must keep its format once closed.
            parser.CloseMedia();
            return parser.MediaFormat;
        }

        public static ParseHighLevelError GetMediaInfo(MediaUri uri, out IMediaFormatInfo mediaFormat) {
            mediaFormat = null;
            IMediaParser parser;
            ParseHighLevelError result = OpenMedia(uri, out parser);
            if (result != ParseHighLevelError.None) {
                return result;
            }
            parser.CloseMedia();
            mediaFormat = parser.MediaFormat;
            return ParseHighLevelError.None;
        }

        public static IMediaParser GetParser(string formatExt) {
            var type = GetParserType(formatExt);
            if (type == null) {
                return null;
            }
            // Each call builds a new instance, which needs a parameterless constructor.
            return (IMediaParser)Activator.CreateInstance(type);

        }

        public static Type GetParserType(string formatExt) {

            Type value;
            if (parsers.TryGetValue(formatExt.ToLower(), out value)) {
                return value;
            }
            else {
                return null;
            }

        }
        public static void RegisterParser(string formatExt, Type parserType) {
            // Since the check lowercases, registering "WAV" after "wav" throws.
            if (GetParserType(formatExt) != null) {
                throw new InvalidOperationException("A parser is already registered for:" + formatExt);
            } else if (!typeof(IMediaParser).IsAssignableFrom(parserType)) {
                throw new ArgumentException("The specified parser does not implement IMediaParser.");
            }

            parsers.Add(formatExt.ToLower(), parserType);
        }

        public static void RegisterParser(string formatExt, string parserTypeName) {
            if (GetParserType(formatExt) != null) {
                throw new InvalidOperationException("A parser is already registered for:" + formatExt);
            }
            // The lookup ignores case and returns null instead of throwing when the name is not
            // found.
            Type t = Type.GetType(parserTypeName, false, true);

            if (t == null) {
                throw new ArgumentException("The specified parserTypeName could not be resolved.");
            } else {
                RegisterParser(formatExt, t);
            }
        }


    }
}
