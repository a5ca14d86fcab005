namespace StandAlonePlayer
{
    /// <summary>
    /// The serial-port pin a fader is wired to: Pin1 is CD, Pin6 DSR and Pin7 CTS; Low means no
    /// pin.
    /// </summary>
    public enum FaderOnPin
    {
        Low,
        Pin1,
        Pin6,
        Pin7
    }
}
