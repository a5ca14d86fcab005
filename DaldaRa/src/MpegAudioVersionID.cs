/*
 * Version IDs as coded in the MPEG audio frame header; value 1 is reserved.
 */
namespace DaldaRa
{
    public enum MpegAudioVersionID
    {
        MPEGVersion25 = 0,
        MPEGVersion2 = 2,
        MPEGVersion1 = 3
    }
}
