/*
 * Source and target of a read, from a wave stream or wave sample stream into a Spk stream or
 * sample stream, or from Spk directly.
 */
namespace WaveForm
{
    public enum SpkStreamReadStatus
    {
        ReadFromWaveStreamToSpkStream,
        ReadFromWaveStreamToSpkSampleStream,
        ReadFromWaveSampleStreamToSpkStream,
        ReadFromWaveSampleStreamToSpkSampleStream,
        ReadFromSpkStream,
        ReadFromSpkSampleStream
    }
}
