/*
 * Three display states of a play/pause button, including nothing loaded yet.
 */
namespace PlayerUI
{
    public enum PlayPauseState
    {
        NotLoaded,
        Paused,
        Playing
    }
}
