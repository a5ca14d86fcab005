/*
 * Names the pin a fader sits on: CD, DSR or CTS.
 */
namespace DaldaRa
{
    public enum FaderOnPin
    {
        CD,
        DSR,
        CTS
    }
}
