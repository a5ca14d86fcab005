/*
 * Original bit of the MPEG audio header: 1 marks original media, 0 a copy.
 */
namespace DaldaRa
{
    public enum MpegOriginalState
    {
        CopyOfOriginalMedia = 0,
        OriginalMedia = 1
    }
}
