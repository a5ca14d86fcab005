/*
 * Signature for handlers receiving FaderChangedEventArgs when a fader changes.
 */
namespace DaldaRa
{
    public delegate void FaderChangedHandler(object sender, FaderChangedEventArgs e);
}
