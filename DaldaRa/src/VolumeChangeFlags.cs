/*
 * 16-bit flags of a Win32 volume broadcast: media or network volume.
 */
using System;

namespace DaldaRa
{
	[Flags]
	internal enum VolumeChangeFlags : ushort {
		DBTF_MEDIA = 0x0001,
		DBTF_NET = 0x0002
	}
}
