/*
 * Layer codes from the MPEG audio header; a higher code means a lower layer.
 */
namespace DaldaRa
{
    public enum MpegLayer
    {
        LayerI = 3,
        LayerII = 2,
        LayerIII = 1
    }
}
