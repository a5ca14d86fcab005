/*
 * Whether a write goes to the Spk sample stream or the Spk stream.
 */
namespace WaveForm
{
    public enum SpkStreamWriteStatus
    {
        WriteToSpkSampleStream,
        WriteToSpkStream,
    }
}
