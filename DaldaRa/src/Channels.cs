/*
 * Channel counts for audio; each member's value equals its number of channels.
 */
namespace DaldaRa
{
	public enum Channels
	{
		Mono = 1,
		Stereo = 2
	}
}
