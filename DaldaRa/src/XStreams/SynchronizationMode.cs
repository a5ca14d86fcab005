/*
 * How a waiting thread waits: by blocking, or by busy-waiting.
 */
namespace XStreams
{
    public enum SynchronizationMode
    {
        ThreadBlock,
        ThreadBusyWaiting        
    }
}
