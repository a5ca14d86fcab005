/*
 * Actions a fader can name, with None for no action.
 */
namespace DaldaRa
{
    public enum FaderAction
    {
        None,
        Play,
        Pause,
        Stop,
        Next,
        PauseOnNext,
        Record
    }
}
