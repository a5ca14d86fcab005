/*
 * Audio output back ends a preview player can be created with.
 */
namespace StandAlonePlayer
{
    public enum PlaybackDeviceType
    {
        WaveOut,
        DirectSound
    }
}
