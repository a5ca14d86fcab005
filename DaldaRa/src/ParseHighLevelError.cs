namespace DaldaRa
{
    /// <summary>
    /// Coarse summary of a parse outcome. None is zero, so a default value reads as no error.
    /// </summary>
    public enum ParseHighLevelError
    {
        /// <summary>
        /// There was no error.
        /// </summary>
        None,

        /// <summary>
        /// Media is invalid (corrupt).
        /// </summary>
        ErrorInMedia,
        
        /// <summary>
        /// Media format is not supported.
        /// </summary>
        FormatNotSupported,

        /// <summary>
        /// An unexpected error occured while parsing media - exception is available.
        /// </summary>
        ErrorInParser,

        /// <summary>
        /// No parsing has occured yet.
        /// </summary>
        NoMediaIsParsed,
        
        /// <summary>
        /// No media is found.
        /// </summary>
        FileNotFound

    }
}
