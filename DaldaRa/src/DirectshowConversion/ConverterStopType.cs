/*
 * Reasons a conversion stopped: a user stop or a completed conversion.
 */
namespace DaldaRa.DirectshowConversion
{
    public enum ConverterStopType
    {
        UserStop,
        ConversionCompleted
    }
}
