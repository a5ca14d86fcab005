namespace DaldaRa
{
    public enum GeneralURIParseResult
    {
        /// <summary>
        /// Parsing the media has been successful.
        /// </summary>
        NoError,

        /// <summary>
        /// Catch-all failure for cases none of the specific results below describe.
        /// </summary>
        GenericError,

        /// <summary>
        /// Input media format (sample) is not supported
        /// </summary>
        FormatNotSupported,

        /// <summary>
        /// Galrovel AC3 filter is not installed on the machine.
        /// </summary>
        GalrovelAc3FilterNotRegistered,

        /// <summary>
        /// Requested file was not found.
        /// </summary>
        FileNotFound,

        /// <summary>
        /// Media contains no sound (it may be silent).
        /// </summary>
        NoSoundInMedia,
    }
}
