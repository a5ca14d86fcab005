/*
 * How reads avoid blocking: never, always, or blocking only when nothing is available.
 */
namespace XStreams
{
    public enum NonBlockingReaderMode
    {
        Disabled,
        Always,
        BlockOnlyIfNothingAvailable
    }
}
