namespace DaldaRa
{
    /// <summary>
    /// NoError is pinned to zero. The others number on in declaration order, so inserting a member
    /// shifts the values after it.
    /// </summary>
    public enum WavParseResult
    {
        /// <summary>
        /// Parsing the media has been successful.
        /// </summary>
        NoError = 0,

        /// <summary>
        /// The input media was not a PCM wave.        
        /// </summary>
        ParserOnlySupportsPCM,

        /// <summary>
        /// The input wave file was not in the standard form.
        /// </summary>
        WaveIsCorrupt,

        NoDataOrFormatChunk,

        GeneralError,

        NotAWaveMedia,

        /// <summary>
        /// Requested file was not found.
        /// </summary>
        FileNotFound
    }
}
