/*
 * Outcomes of processing media: success, failure, format error or exception.
 */
namespace DaldaRa
{
    public enum ProcessMediaState
    {
        Ok,
        Failed,
        FormatError,
        ExceptionOccured,
    }
}
