namespace FilePreparation.FileSystem
{
    /// <summary>
    /// Prohibited comes first, so the default is Prohibited; ReadWrite is its own value, not
    /// Read|Write flags.
    /// </summary>
    public enum FileAccess
    {
        /// <summary>
        /// Files of this filesystem are prohibited
        /// </summary>
        Prohibited,

        /// <summary>
        /// files under this file system are readable
        /// </summary>
        Read,

        /// <summary>
        /// files under this file system are writable
        /// </summary>
        Write,

        /// <summary>
        /// Files under this file system are readable & writable
        /// </summary>
        ReadWrite
    }
}
