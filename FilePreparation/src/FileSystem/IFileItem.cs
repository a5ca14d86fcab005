namespace FilePreparation.FileSystem
{
    using DaldaRa;
    using System;
    using System.IO;

    public interface IFileItem: ISystemItem
    {
        Stream GetFileStream();

        /// <summary>
        /// Returns object, so callers cast to the expected type and must handle other types.
        /// </summary>
        object GetVirtualItem();

        Uri NetworkPath { get; }

        bool IgnoreXmlLoad { get; }

        bool IgnoreWaveFormatLoad { get; }

        /// <summary>
        /// its actually representing True:FileStream must be readed. False: MediaFile must be readed
        /// </summary>
        bool SelfFormat { get; }

        IMediaFormatInfo MediaFormat { get; }
    }
}
