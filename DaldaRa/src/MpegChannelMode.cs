/*
 * Channel modes as coded in the two-bit MPEG audio header field.
 */
namespace DaldaRa
{
    public enum MpegChannelMode
    {
        Stereo = 0,
        JointStereo = 1,
        TwoMonoChannels = 2,
        Mono = 3        
    }
}
