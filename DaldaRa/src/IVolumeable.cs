/*
 * Contract for units whose volume can be read and set, plainly or as dBFS attenuation.
 */
namespace DaldaRa
{
    public interface IVolumeable
    {
        float DbfsAttenuationVolume { get; set; }
        float Volume { get; set; }
    }
}
