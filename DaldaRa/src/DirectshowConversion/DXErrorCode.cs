namespace DaldaRa.DirectshowConversion
{
    /// <summary>
    /// Error status of <see cref="Mp3ToWavConverter"/>; the value is its ErrorStatusCode.
    /// </summary>
    public enum DXErrorCode
    {
        None,
        GalrovelAc3FilterNotRegistered,
        ElecardDecoderNotRegistered
    }
}
